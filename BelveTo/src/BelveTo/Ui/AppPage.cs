/*
 * Shows one catalog app as a page and keeps it current without rebuilding on every tick. Load
 * picks the app, then Opened and Changed refetch it and rebuild the whole column only when a
 * signature of catalog, version, install and state facts differs from the one last built. Progress
 * then updates the main button, the status line and the pause/cancel row in place, and does
 * nothing until a build has set _main. The screenshot viewer is moved into each new layout rather
 * than recreated, and Closed clears the column and drops the viewer and the signature so the next
 * open builds from scratch.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using BelveTo.Core;
using NorreDex.Chrome;
using static NorreDex.Chrome.Glyphs;
using NorreDex.Ui;

namespace BelveTo.Ui;

/// <summary>One app, and everything BelveTo knows about it. The app is open right
/// where you are, and you can switch to another without going back first.</summary>
public partial class AppPage : Page
{
    /// <summary>
    /// Load must set this before Opened, since Changed reads _a.Id without a null check.
    /// </summary>
    private CatalogApp _a;
    /// <summary>
    /// Signature of the facts the last Build used; null forces the next Changed to rebuild.
    /// </summary>
    private string _shown;
    /// <summary>
    /// When this is set, Build reuses it instead of constructing a new Viewer; only Closed clears
    /// it.
    /// </summary>
    private Viewer _viewer;
    /// <summary>
    /// Set by Build and cleared by Closed; Progress does nothing while it is null.
    /// </summary>
    private MainBtn _main;
    private Label _under;
    /// <summary>
    /// The inset row holding the pause and cancel buttons, shown or hidden by Progress.
    /// </summary>
    private Control _doing;
    private Btn _pause;

    public AppPage(App app) : base(app) { }

    public override Tint Rest => Tint.Of(_a);
    public string Id => _a?.Id;
    public Viewer Viewer => _viewer;

    public void Load(CatalogApp a)
    {
        // A different app starts at the top.
        if (_a?.Id != a.Id) { _shown = null; Scroll.ScrollVertical = 0; }
        _a = a;
    }

    public override void Opened() => Changed();

    public override void Closed()
    {
        // Clearing Col also removes the viewer, so it is dropped here and a fresh one is made on
        // the next build; nulling _shown guarantees that build happens.
        if (_viewer != null) { Kit.Clear(Col); _viewer = null; _main = null; _shown = null; }
    }

    // ------------------------------------------------------------------ build

    public override void Changed()
    {
        // The hub copy replaces the cached one, so the page always builds from the latest catalog
        // entry.
        var a = App.Hub.Find(_a.Id);
        if (a == null)
        {
            // The catalog now says this app doesn't exist, or there is no catalog at all.
            if (App.Hub.Catalog.Apps.Count > 0) Callable.From(App.Back).CallDeferred();
            // Going back is deferred so navigation runs after Changed returns rather than in the
            // middle of it; with an empty catalog the page just stays as it is.
            return;
        }
        _a = a;
        var i = App.Hub.Registry.Find(a.Id);
        var state = App.Hub.StateOf(a);
        // Any change in catalog serial or channel, offered version, current or previous installed
        // version, install time, last played or state yields a different string. Busy is written
        // as an empty part, and every other state by its name.
        var shown = $"{App.Hub.Catalog.Serial}|{App.Hub.Catalog.Channel}|{a.Version}|{i?.Current.Version}|{i?.Previous?.Version}|{i?.Current.InstalledAt}|{i?.LastPlayed}|{(state == AppState.Busy ? "" : state.ToString())}";
        if (shown != _shown) { _shown = shown; Build(a, i, state); }
        // Runs whether or not a rebuild happened, so progress text is fresh either way.
        Progress();
    }

    private void Build(CatalogApp a, InstalledApp i, AppState state)
    {
        var old = _viewer;
        // The kept viewer is detached first so Kit.Clear doesn't take it with the rest, and the
        // same instance can go into the new row.
        if (old != null) old.GetParent().RemoveChild(old);

        Kit.Clear(Col);
        var hub = App.Hub;
        var back = new Btn("Back", G.Back, App.Back, bare: true) { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        Col.AddChild(Kit.Inset(back, 102, 46, Right, 6));

        // The row of apps along the top is how you get between them. It sits above the preview and
        // the facts both, so moving between two apps doesn't jump around.
        Col.AddChild(Kit.Inset(Switcher(a), Left, 0, Right, 14));

        // The screenshots, as a carousel; the details on the right. They share the width, so
        // the details start at the same x whichever page you are on.
        _viewer = old ?? new Viewer(App, a) { SizeFlagsStretchRatio = 1.75f };
        var side = Kit.Col(0);
        side.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        side.CustomMinimumSize = new Vector2(330, 0);
        // The 330 minimum and the 1.75 stretch ratio match the lower row, so both rows split the
        // width alike.
        Col.AddChild(Kit.Inset(Kit.Row(34, _viewer, side), Left, 0, Right, 26));

        side.AddChild(Kit.Row(16, new AppIcon(App, a, 72), Kit.Title(a.Name)));
        side.AddChild(Kit.Gap(0, 12));
        side.AddChild(Kit.Text(a.Tagline, 16, 480, false, true));
        side.AddChild(Kit.Gap(0, 20));

        if (state == AppState.UpdateAvailable)
        {
            // This reads i.Current without a null check, so the Update state relies on an
            // installed record being present.
            side.AddChild(Kit.Text($"Version {a.Version} is ready. You have {i.Current.Version}.", 13, 560, false, true)
                .Also(t => t.AddThemeColorOverride("font_color", Look.Accent)));
            side.AddChild(Kit.Gap(0, 10));
        }

        // A new MainBtn each build; Progress calls its Refresh on every update.
        _main = new MainBtn(App, a, large: true) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        side.AddChild(_main);
        // Starts empty; Progress fills it and hides its inset when there is nothing to say.
        _under = Kit.Text("", 13, 450, true, true);
        side.AddChild(Kit.Inset(_under, 0, 10, 0, 0));

        // Progress swaps this label and glyph to Resume when the job is paused.
        _pause = new Btn("Pause", G.Pause, () => App.PauseOrResume(a.Id));
        _doing = Kit.Inset(Kit.Row(8, _pause, new Btn("Cancel", null, () => App.Cancel(a.Id))), 0, 10, 0, 0);
        side.AddChild(_doing);

        // The version you already have sits under the one on offer: a quiet choice, not the
        // primary action.
        if (state == AppState.UpdateAvailable)
            side.AddChild(Kit.Inset(Second("Play " + i.Current.Version + " instead", G.Play,
                () => App.Play(a)), 0, 10, 0, 0));
        // A copy BelveTo didn't install: it can start it, but it can't take over.
        if (state == AppState.Outside && hub.CanInstall(a))
            side.AddChild(Kit.Inset(Second("Install through BelveTo", G.Download, () => App.Install(a)), 0, 10, 0, 0));
        side.AddChild(Kit.Gap(0, 20));

        var facts = Kit.Col(9);
        // A fact with nothing to say is left out.
        void Fact(string name, string value)
        {
            // For example, a Category id the catalog doesn't list makes Find return null, ?.Name
            // passes null on, and the row is skipped.
            if (string.IsNullOrEmpty(value)) return;
            var label = Kit.Text(name, 13, 450, true, false);
            label.CustomMinimumSize = new Vector2(92, 0);
            label.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            facts.AddChild(Kit.Row(10, label, Kit.Text(value, 13, 520, false, true)));
        }
        Fact("Version", a.Version);
        Fact("Released", Look.Day(a.Released));
        // No package means no Download row at all, not an empty one.
        if (a.Package != null)
            Fact("Download", Words.Bytes(a.Package.Size) + ", " + Words.Bytes(a.Package.InstalledSize) + " installed");
        Fact("Category", hub.Catalog.Categories.Find(c => c.Id == a.Category)?.Name);
        Fact("Needs", a.Requirements);
        side.AddChild(facts);

        if (a.Links.Website != null)
            side.AddChild(Kit.Inset(new Btn("Website", G.Outside, () => App.Browse(a.Links.Website)) { SizeFlagsHorizontal = SizeFlags.ShrinkBegin }, 0, 16));

        var left = Kit.Col(28); left.SizeFlagsHorizontal = SizeFlags.ExpandFill; left.SizeFlagsStretchRatio = 1.75f;
        var right = Kit.Col(18); right.SizeFlagsHorizontal = SizeFlags.ExpandFill; right.CustomMinimumSize = new Vector2(330, 0);
        Col.AddChild(Kit.Inset(Kit.Row(34, left, right), Left, 0, Right, 50));

        if (!string.IsNullOrWhiteSpace(a.Description))
            left.AddChild(Kit.Col(10, Kit.Text("About"), Kit.Text(a.Description, 15, 440, false, true).Also(t => t.AddThemeConstantOverride("line_spacing", 6))));
        if (a.Features.Count > 0)
        {
            var box = Kit.Col(10, Kit.Text("Inside"));
            foreach (var f in a.Features)
                box.AddChild(Kit.Row(12, new Spark(Tint.Of(a).Button), Kit.Text(f, 14, 450, false, true)));
            left.AddChild(box);
        }

        if (a.Changelog.Count > 0)
        {
            var log = Kit.Col(8, Kit.Text("What's new"));
            // Only the first six entries in list order are shown, each with its dated heading and
            // notes.
            foreach (var e in a.Changelog.Take(6))
            {
                log.AddChild(Kit.Text($"{e.Version}, {Look.Day(e.Date)}", 14, 600, false, false));
                foreach (var n in e.Notes) log.AddChild(Kit.Text(n, 14, 440, true, true));
                log.AddChild(Kit.Gap(0, 4));
            }
            left.AddChild(log);
        }

        // What is on disk. It is the whole point of that line: a build exported through Godot
        // is the current version of an app that is still in progress, and it plays from
        // where Godot wrote it.
        var build = hub.BuildOf(a.Id);
        if (build != null)
        {
            var card = Kit.Card(right, "The build on this PC", $"Exported {Look.When(build.Built)}, {Words.Bytes(build.Size)}. It plays right where it was exported to, so a new export counts at once.");
            card.AddChild(Kit.Text(build.Exe, 12, 450, true, true));
            card.AddChild(Kit.Flow(8, new Btn("Open folder", G.Folder, () => App.OpenFolder(build))));
        }
        // The installed-copy card appears only when the registry has a record for this app.
        if (i != null) Here(right, i);
    }

    /// <summary>The row along the top of the app page. Each group in the catalog gets its own
    /// heading, and the current app is switched on rather than disabled: it still reads as a
    /// button.</summary>
    private Control Switcher(CatalogApp current)
    {
        var c = App.Hub.Catalog;
        // Apps sort by SortOrder, and ties sort by name, so two apps with equal SortOrder appear
        // alphabetically.
        var apps = c.Apps.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
        var flow = Kit.Flow(8);

        // The groups, then anything no group holds, so no app goes missing.
        void Section(string name, List<CatalogApp> apps)
        {
            if (apps.Count == 0) return;
            var label = Kit.Text(name.ToUpperInvariant(), 11, 650, true, false);
            label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            // A heading gets a left inset of 14 only when something comes before it, so the first
            // one sits flush.
            flow.AddChild(Kit.Inset(label, flow.GetChildCount() > 0 ? 14 : 0, 0, 2, 0));
            foreach (var x in apps)
            {
                var id = x.Id;
                // The current app's button is shown pressed, and pressing it does nothing, since
                // SwitchApp is called only for other ids.
                flow.AddChild(new Btn(x.Name, null, () => { if (id != current.Id) App.SwitchApp(id); }, true, false, "", 32) { ButtonPressed = id == current.Id });
            }
        }
        foreach (var k in c.Categories) Section(k.Name, apps.Where(x => x.Category == k.Id).ToList());
        // Apps whose Category matches no catalog category; when there are none, Section returns
        // early and no More heading appears.
        Section("More", apps.Where(x => c.Categories.All(k => k.Id != x.Category)).ToList());

        return flow;
    }

    /// <summary>The copy of an app that is on this PC, and what to do with it.</summary>
    private void Here(Container into, InstalledApp i)
    {
        // The card heading depends on App.Hub.ThisPC; the summary falls back to "Not played yet."
        // when LastPlayed has no value.
        var card = Kit.Card(into, App.Hub.ThisPC ? "The installed copy" : "On this computer",
            $"Version {i.Current.Version}, {Words.Bytes(i.Current.Size)}. " +
            (i.LastPlayed is { } at ? $"Last played {Look.When(at)}." : "Not played yet."));
        // Shortcuts in both places: in the Start menu, and on the desktop.
        Kit.Switch(card, "In the Start menu", null, App.Try(() => App.Hub.Shortcuts.InMenu(i), false),
            on => App.SetShortcut(i, false, on));
        Kit.Switch(card, "On the desktop", null, App.Try(() => App.Hub.Shortcuts.OnDesktop(i), false),
            on => App.SetShortcut(i, true, on));
        var row = Kit.Flow(8,
            new Btn("Open folder", G.Folder, () => App.OpenFolder(i)),
            new Btn("Verify files", G.Shield, () => App.Verify(i)));
        // Rolling back is offered only when a previous version is recorded.
        if (i.Previous != null)
            row.AddChild(new Btn("Go back to " + i.Previous.Version, G.Undo, () => App.RollBack(i)));
        row.AddChild(new Btn("Uninstall", G.Trash, () => App.Uninstall(i), danger: true));
        card.AddChild(row);
    }

    /// <summary>The second thing on offer, when there is one: playing the version you already
    /// have while the new one comes, when playing it is safe; installing a copy BelveTo
    /// didn't put there.</summary>
    private Btn Second(string text, G glyph, Action go) =>
        new Btn(text, glyph, go, false, false, "", 40) { SizeFlagsHorizontal = SizeFlags.ExpandFill };

    /// <summary>The line under the big button, and the pause/cancel row, for whatever state the
    /// app is in. <see cref="Changed"/> rebuilds only when the answers could have changed; the
    /// wording here is recomputed on every refresh and compared, so progress doesn't rebuild
    /// the page.</summary>
    public override void Progress()
    {
        // Nothing exists to update before the first Build or after Closed.
        if (_main == null || _a == null) return;
        _main.Refresh();
        var state = App.Hub.StateOf(_a);
        var job = App.Hub.Queue.Find(_a.Id);
        // A missing job also counts as not Done: job?.State is then null, so a Busy app with no
        // queued job still shows the row.
        _doing.Visible = state == AppState.Busy && job?.State != JobState.Done;
        if (job != null)
        {
            var paused = job.State == JobState.Paused;
            // Comparing first means the label, glyph and redraw change only on a transition, not
            // on every refresh.
            if (_pause.Text != (paused ? "Resume" : "Pause"))
            {
                _pause.Text = paused ? "Resume" : "Pause";
                _pause.Glyph = paused ? G.Play : G.Pause;
                _pause.QueueRedraw();
            }
        }
        var failed = job is { State: JobState.Failed };
        // A failed job's error takes the place of the state's wording, whatever the state.
        var text = failed ? job.Error : state switch
        {
            AppState.Busy => App.Progress(_a.Id),
            AppState.Locked => "A premium app. Unlocking isn't open yet.",
            AppState.ComingSoon => App.Hub.ThisPC ? App.Hub.NoBuild(_a.Id) ?? "There is no build of it on this PC yet."
                : "It isn't finished yet. When it is, you can install it right here.",
            AppState.Outside => "You already have a copy that BelveTo didn't install. BelveTo can start it, but it can't update it.",
            AppState.External => "Opens in your browser.",
            _ => "",
        };
        // Assigning only on a difference avoids restyling the label on every refresh; the colour
        // follows the same test, red for a failure.
        if (_under.Text != text)
        {
            _under.Text = text;
            _under.AddThemeColorOverride("font_color", failed ? Look.Red : UiLook.Muted);
        }
        // Hiding the inset wrapper rather than the label also removes its top margin.
        _under.GetParent<Control>().Visible = text.Length > 0;
    }

    public override bool Press(InputEventKey k)
    {
        switch (k.Keycode)
        {
            // Other keys return false so the press isn't treated as handled here.
            case Key.Backspace or Key.Escape:
                App.Back(); return true;
            default: return false;
        }
    }

    /// <summary>A small four-pointed star that marks each feature, in the app's button colour.</summary>
    private sealed partial class Spark : Control
    {
        private readonly Color _c;
        /// <summary>
        /// Leaves the colour at its default and sets no minimum size.
        /// </summary>
        public Spark() { }

        public Spark(Color c)
        {
            _c = c;
            CustomMinimumSize = new Vector2(14, 20);
            // Ignoring the mouse lets clicks fall through to whatever is beneath the star.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            var pts = new Vector2[8];
            for (int i = 0; i < 8; i++)
                pts[i] = new Vector2(7, 10) + Vector2.Up.Rotated(i * Mathf.Pi / 4) * (i % 2 == 0 ? 7 : 2.1f);
            DrawColoredPolygon(pts, _c);
            // The first point is appended so the outline closes; the thin antialiased line softens
            // the polygon's edge.
            DrawPolyline(pts.Append(pts[0]).ToArray(), _c, 0.8f, true);
        }
    }
}
