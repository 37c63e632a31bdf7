/*
 * Builds the downloads page from the hub's job queue and its ready updates. Changed() first
 * reduces what is listed to a signature string. It calls Build, which clears and refills the list,
 * only when that signature differs. Build sorts rows into "Now" for active jobs, ready updates
 * with their own buttons, and "Earlier" for inactive jobs. Each job row is a JobLine kept in
 * _lines by app id, and Progress() hands it the latest job so its bar, text and buttons follow the
 * job without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static NorreDex.Chrome.Glyphs;
using NorreDex.Ui;
using BelveTo.Core;
using static BelveTo.Ui.Kit;

namespace BelveTo.Ui;

/// <summary>
/// What is moving: downloads, installs, repairs, and the updates that are ready to press a button
/// for. A row lives until it is dismissed, so a failed download can be retried rather than being
/// gone before you could read what happened.
/// </summary>
public partial class DownloadsPage : Page
{
    /// <summary>
    /// Keyed by app id, so a second job for the same app overwrites the first entry here. Emptied
    /// on every Build, so it only ever holds rows that are on screen.
    /// </summary>
    readonly Dictionary<string, JobLine> _lines = new();

    readonly VBoxContainer _list;
    readonly Btn _all;
    readonly Btn _clear;
    /// <summary>
    /// Signature of the last built list. It starts null, so the first Changed always builds.
    /// </summary>
    string _shown;

    public DownloadsPage(App app) : base(app)
    {
        _all = new Btn("Update all", G.Refresh, () => app.UpdateAll(), accent: true, height: 36);
        _clear = new Btn("Clear finished", null, () => app.Hub.Queue.ClearFinished(), height: 36);
        Title("Downloads", _clear, _all);
        _list = Kit.Col(10);
        Col.AddChild(Inset(_list, Left, 8, Right, 40));
    }

    public override void Opened() => Changed();

    public override void Changed()
    {
        var jobs = App.Hub.Queue.All;
        // An update is hidden while any job for that app is not Done. For example, a failed update
        // job removes the Update row, and the job's Retry row stands in for it.
        var updates = App.Hub.Updates().Where(a => jobs.All(j => j.AppId != a.Id || j.State == JobState.Done))
            .ToList();
        _all.Visible = updates.Count > 0;
        // Shown once any job has stopped, whether it is done or failed.
        _clear.Visible = jobs.Any(j => !j.Active);
        // Comparing what is listed, not how far along it is, keeps the list still while a download
        // is moving: rebuilding it then would reset every scrollbar.
        var sig = string.Join(",", jobs.Select(j => j.AppId + j.Version + j.Active)) +
                  "|" + string.Join(",", updates.Select(a => a.Id + a.Version));
        // The signature includes Active, so a job finishing moves from "Now" to "Earlier" through
        // a rebuild. The share of work done is left out.
        if (sig != _shown)
        {
            _shown = sig;
            Build(jobs, updates);
        }
        // Runs whether or not a rebuild happened, so rows that were kept still get the job's
        // current state.
        Progress();
    }

    void Build(List<Job> jobs, List<CatalogApp> updates)
    {
        Kit.Clear(_list);
        _lines.Clear();
        var now = jobs.Where(j => j.Active).ToList();
        // Inactive jobs are listed in reverse queue order, so the last one in the queue is shown
        // first.
        var rest = jobs.Where(j => !j.Active).Reverse().ToList();

        if (now.Count > 0)
        {
            Head("Now");
            foreach (var j in now) Add(j);
        }
        if (updates.Count > 0)
        {
            Head(updates.Count == 1 ? "One update is ready" : $"{updates.Count} updates are ready");
            foreach (var a in updates)
            {
                var row = Pane(a);
                // Takes the first note of the changelog entry for the target version. With no such
                // entry, notes is null and the text ends at the size.
                var notes = a.Changelog.Find(c => c.Version == a.Version)?.Notes.FirstOrDefault();
                // The current version comes from the registry. If the app is not registered, the
                // text starts directly with " to".
                var info = Kit.Col(2, Text(a.Name, 15, 600, false, false),
                    Text($"{App.Hub.Registry.Find(a.Id)?.Current.Version} to {a.Version}, {Words.Bytes(a.Package.Size)}" +
                         (notes != null ? ". " + notes : ""), 13, 450, true, true));
                info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                info.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                row.AddChild(info);
                row.AddChild(new Btn("What's new", null, () => App.OpenApp(a.Id), false, false, "", 36, true, false));
                row.AddChild(new Btn("Update", G.Refresh, () => App.Install(a), height: 36));
            }
        }
        if (rest.Count > 0)
        {
            Head("Earlier");
            foreach (var j in rest) Add(j);
        }
        // No children means no heading was added, so there are no jobs and no updates. The wording
        // depends on whether anything is registered at all.
        if (_list.GetChildCount() == 0)
        {
            _list.AddChild(Text(App.Hub.Registry.All.Count == 0
                ? "Nothing is being downloaded."
                : "Nothing is being downloaded, and everything is up to date.", 15, 450, true, false));
            _list.AddChild(Gap(0, 4));
            _list.AddChild(new Btn("Look around", G.Door, () => App.Open("home"), height: 36)
                { SizeFlagsHorizontal = SizeFlags.ShrinkBegin });
        }

        void Head(string n)
        {
            // A gap goes only between sections, so the first heading sits at the top.
            if (_list.GetChildCount() > 0) _list.AddChild(Gap(0, 10));
            _list.AddChild(Text(n, 18, 620, false, false));
        }
    }

    HBoxContainer Pane(CatalogApp a)
    {
        var pane = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass };
        pane.AddThemeStyleboxOverride("panel", Look.Pane(16, 0.05f, 14));
        var row = Kit.Row(14);
        // Add passes the hub's lookup, which may be null, and then the row simply has no icon.
        if (a != null) row.AddChild(new AppIcon(App, a, 52));
        pane.AddChild(row);
        _list.AddChild(pane);
        return row;
    }

    /// <summary>
    /// Pane adds the panel to _list before JobLine fills it, so rows appear in the order Add is
    /// called.
    /// </summary>
    void Add(Job j) => _lines[j.AppId] = new JobLine(App, j, Pane(App.Hub.Find(j.AppId)));

    /// <summary>
    /// Jobs without a line are skipped. These are jobs that appeared since the last Build, and the
    /// next signature change covers them.
    /// </summary>
    public override void Progress()
    {
        // The rows are written to in place between rebuilds, so the bars move without the list
        // being redone.
        foreach (var j in App.Hub.Queue.All) _lines.GetValueOrDefault(j.AppId)?.Show(j);
    }

    /// <summary>
    /// One row in the queue, drawing itself. Written to rather than rebuilt, so the bar keeps
    /// moving between the refreshes Changed() does and setting a label does not redo its colour.
    /// </summary>
    sealed class JobLine
    {
        readonly App _app;
        readonly Label _say;
        readonly Bar _bar;
        readonly Btn _pause;
        readonly Btn _cancel;
        readonly Btn _retry;
        readonly Btn _play;

        public JobLine(App app, Job j, HBoxContainer row)
        {
            _app = app;
            var id = j.AppId;
            _say = Kit.Text("", 13, 450, true, true);
            _bar = new Bar(Tint.Of(app.Hub.Find(id)));
            var col = Kit.Col(5, Kit.Text(j.Name + " " + j.Version, 15, 600, false, false), _bar, _say);
            col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _pause = new Btn("", G.Pause, () => app.PauseOrResume(id), height: 36, tip: "Pause");
            _cancel = new Btn("", G.Close, () => app.Cancel(id), height: 36, tip: "Cancel");
            // Retry goes through the same PauseOrResume call as the pause button.
            _retry = new Btn("Retry", G.Refresh, () => app.PauseOrResume(id), height: 36);
            _play = new Btn("Play", G.Play, () => app.Play(app.Hub.Find(id)), height: 36);
            row.AddChild(col);
            // Order is fixed here. Show decides which of the four buttons are visible.
            foreach (var b in new Btn[] { _retry, _play, _pause, _cancel })
                row.AddChild(b);
            Show(j);
        }

        public void Show(Job j)
        {
            _bar.Visible = j.Active;
            // The bar is set even while hidden, so it holds the current share if the job becomes
            // active again.
            _bar.Set((float)j.Share, dim: j.State == JobState.Paused);
            // Failed shows the job's error, and Done names the finished kind, with any other kind
            // reading "Updated". Every other state asks App for its progress text.
            var say = j.State switch
            {
                JobState.Failed => j.Error,
                JobState.Done => j.Kind switch { "Install" => "Installed", "Repair" => "Repaired", _ => "Updated" },
                _ => _app.Progress(j.AppId),
            };
            // Text and colour are rewritten only on change, so each Progress tick does not
            // re-apply the override.
            if (_say.Text != say)
            {
                _say.Text = say;
                _say.AddThemeColorOverride("font_color",
                    j.State == JobState.Failed ? Look.Red : UiLook.Muted);
            }
            _retry.Visible = j.State == JobState.Failed;
            // Play needs a finished job, an app the hub can still find, and CanPlay agreeing.
            _play.Visible = j.State == JobState.Done && _app.Hub.Find(j.AppId) is { } app && _app.CanPlay(app);
            // While installing, neither pause nor cancel is offered. For stopped jobs, cancel
            // stays visible with the "Remove from the list" tooltip.
            _pause.Visible = j.Active && j.State != JobState.Installing;
            _cancel.Visible = j.State != JobState.Installing;
            var glyph = j.State == JobState.Paused ? G.Play : G.Pause;
            // Glyph, tooltip and accessible name change only when paused state flips, and only
            // then is a redraw requested.
            if (_pause.Glyph != glyph)
            {
                _pause.Glyph = glyph;
                _pause.TooltipText = _pause.AccessibilityName = glyph == G.Play ? "Resume" : "Pause";
                _pause.QueueRedraw();
            }
            // Tooltips work from hovering, which a screenreader never does.
            var tip = j.Active ? "Cancel" : "Remove from the list";
            if (_cancel.TooltipText != tip) _cancel.AccessibilityName = _cancel.TooltipText = tip;
        }
    }

    /// <summary>
    /// A download's own progress line, and nothing else: a filled track, dimmed while paused, that
    /// only asks to be redrawn when the share has moved or the dimming has changed.
    /// </summary>
    sealed partial class Bar : Control
    {
        readonly Color _fill;
        float _share;
        bool _dim;

        /// <summary>
        /// Godot builds script nodes through a parameterless constructor. This one leaves the fill
        /// at the default colour and sets no minimum height.
        /// </summary>
        public Bar() { }
        public Bar(Tint t)
        {
            _fill = t.Button;
            CustomMinimumSize = new Vector2(0, 8);
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public void Set(float share, bool dim)
        {
            // Moves smaller than 0.0005 with unchanged dimming are ignored. For example, 0.4001 to
            // 0.4003 asks for no redraw, but pausing at the same share does.
            if (Math.Abs(share - _share) < 0.0005f && dim == _dim) return;
            _share = share; _dim = dim;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // The whole width is the track; the share fills it in the app's face, faded while paused.
            float r = Size.Y / 2;
            Rounded(this, new Rect2(Vector2.Zero, Size), UiLook.Ink(0.08f), r);
            if (_share > 0) Rounded(this, new Rect2(0, 0, Math.Max(Size.Y, Size.X * Math.Min(_share, 1)), Size.Y), _dim ? new Color(_fill, 0.4f) : _fill, r);
        }
    }
}
