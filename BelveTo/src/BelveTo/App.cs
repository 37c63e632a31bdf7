/*
 * Runs the launcher's single window as a Godot node. _Ready loads Trust, quits if another instance
 * already runs, then builds the hub service and the window and subscribes to queue and launch
 * events. Those handlers are not run where the events fire: they are queued in _later and drained
 * at the start of each _Process. _Process also ticks pictures, redraws pages when the hub's
 * revision changes, counts down to the six-hourly check and sets the frame cap. Pages are built
 * lazily through Go, which keeps history, rail and visibility together. Try and Off turn expected
 * failures into toasts, and Leave tears everything down in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using NorreDex;
using NorreDex.Chrome;
using NorreDex.Gallery;
using NorreDex.Ui;
using BelveTo.Core;
using BelveTo.Ui;
using G = NorreDex.Chrome.Glyphs.G;

namespace BelveTo;

/// <summary>The one window. The rail and the toast stand above every page, and
/// the glass, the mouse and the hall are one thing across all of it.</summary>
public partial class App : Node
{
    /// <summary>
    /// Work raised by hub events is queued here instead of being run where the event fires.
    /// _Process runs it on the window thread at the start of each frame, before any page is
    /// redrawn.
    /// </summary>
    private readonly ConcurrentQueue<System.Action> _later = new();
    /// <summary>
    /// _Process reads this and restarts it every frame. The step is capped at 0.25 s, so after a 3
    /// s stall the progress and check countdowns move on by only 0.25 s.
    /// </summary>
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    /// <summary>
    /// The last Hub.Revision the pages were told about. Starting at -1 makes the first frame call
    /// HubChanged, unless the revision is itself -1.
    /// </summary>
    private int _seen = -1;
    /// <summary>
    /// The number of waiting updates last announced. An automatic check speaks only when the count
    /// differs from this one, and starting at 0 keeps a first check with no updates quiet.
    /// </summary>
    private int _told;
    /// <summary>
    /// Countdowns in seconds. _progressIn paces progress redraws (0.15 s). _checkIn times the
    /// automatic check (6 × 60 × 60 = 21600 s). _wakeIn delays the return of the page's resting
    /// colours.
    /// </summary>
    private double _progressIn, _checkIn = 60 * 60 * 6, _wakeIn;
    /// <summary>
    /// _looked makes the builds-folder search run at most once, and _found holds its result.
    /// _leaving is set by Leave, and _Process and several awaited continuations return early once
    /// it is set.
    /// </summary>
    private string _found; private bool _looked, _leaving;
    private readonly object _logging = new();
    /// <summary>
    /// Each page built so far, keyed by place id. The single "app" page is reused for every app and
    /// reloaded by Go.
    /// </summary>
    private readonly Dictionary<string, Page> _pageById = new();
    /// <summary>
    /// Rail buttons by the same ids. "app" has none, so no rail button is selected while an app
    /// page is open.
    /// </summary>
    private readonly Dictionary<string, RailButton> _rail = new();
    /// <summary>
    /// The back history. Only openings of the app page push onto it and opening any other place
    /// clears it, so Back only ever returns from app pages.
    /// </summary>
    private readonly Stack<(string Page, string App)> _past = new();
    /// <summary>
    /// _dialog is the shade of the open dialog, or null. Input handling and Quit test it to know
    /// whether a dialog is up.
    /// </summary>
    private Control _ui, _pages, _railBox, _dialog;
    private Hall _hall;
    private WindowFrame _frame;
    private Toast _toast;
    private Btn _notice;
    private TextureRect _lintel;
    private string _page = "";
    /// <summary>
    /// Whoever last claimed the hall's colours through Dream. Only that same object can end the
    /// claim through Wake.
    /// </summary>
    private object _dreamer;
    /// <summary>
    /// On Windows, holding this named mutex marks the running instance. _knock is the named event a
    /// second instance sets to call the first one forward.
    /// </summary>
    private System.Threading.Mutex _single;
    private EventWaitHandle _knock;

    /// <summary>
    /// True while the window is focused and not minimised, or always when AlwaysWatched is set.
    /// UpdateWindow keeps it current and ApplyMotion reads it.
    /// </summary>
    public bool Watched { get; private set; } = true;
    public bool AlwaysWatched;

    /// <summary>
    /// The rail's width in pixels. The rail column sits 8 pixels inside it on each side.
    /// </summary>
    public const int Rail = 88;
    /// <summary>
    /// The smallest window at 100% scale. Place multiplies it by the screen's scale.
    /// </summary>
    private const int MinW = 1060, MinH = 680;

    public HubService Hub { get; private set; }
    public Pictures Pictures { get; private set; }
    public Trust Trust { get; private set; }
    public static string Version => (string)ProjectSettings.GetSetting("application/config/version");

    public override void _Ready()
    {
        Look.Apply();
        Trust = Trust.Load();
        // A second instance stops here, before the hub exists, after OnlyOne has knocked on the
        // first one. Hub stays null, which is why _Process and _Input test it before doing
        // anything.
        if (!OnlyOne()) { GetTree().Quit(); return; }
        Hub = new(Trust.Paths, Trust.Keys, Trust.Urls, Trust.Base, Log, TestShortcuts(), Version);
        Pictures = new(Hub);
        // Both queue handlers go through _later, so the toast and the Play action it offers are
        // made during the next _Process.
        Hub.Queue.Finished += j => _later.Enqueue(() => Finished(j));
        // The failure verb comes from the job's kind. "Update" gives updated, "Repair" gives
        // repaired, and anything else gives installed. The toast's Show button opens Downloads,
        // and the toast lasts ten seconds.
        Hub.Queue.Failed += j => _later.Enqueue(() => Toast(j.Name + " couldn't be " +
            (j.Kind == "Update" ? "updated" : j.Kind == "Repair" ? "repaired" : "installed") + ". " + j.Error,
            "Show", () => Open("downloads"), 10));
        Hub.StartedBadly += (id, back) => _later.Enqueue(() => StartedBadly(id, back));
        BuildWindow();
        // Hub.Forgotten lists apps whose folders are gone. Two names read "A and B aren't in the
        // folder any more… install them", and one name reads "A isn't… install it".
        if (Hub.Forgotten.Count > 0)
            Toast(string.Join(" and ", Hub.Forgotten) + (Hub.Forgotten.Count == 1 ? " isn't" : " aren't") +
                " in the folder any more, so you can install " + (Hub.Forgotten.Count == 1 ? "it" : "them") +
                " again.", seconds: 10);
        // The first check runs when automatic checks are on. It also runs while the catalog's
        // serial is still 0, even with automatic checks turned off.
        if (Hub.Settings.AutoCheck || Hub.Catalog.Serial == 0) _ = Check(false);
    }

    /// <summary>Tests name the folder where the shortcuts should go, so they never
    /// touch the user's real Start menu.</summary>
    private Shortcuts TestShortcuts() =>
        Trust.Development && Boot.Arg("home") is { } home
            ? new(Path.Combine(home, "menu"), Path.Combine(home, "desktop")) : null;

    /// <summary>The boundary between the calls the code expects to fail and every
    /// other one.</summary>
    private static bool Expected(System.Exception e) => e is InvalidOperationException or IOException
        or UnauthorizedAccessException or PackageRejected or COMException or System.ComponentModel.Win32Exception
        or System.Security.SecurityException;

    /// <summary>Runs an action the app knows how to explain, and says why when it fails.</summary>
    public bool Try(System.Action what)
    {
        // Only the exception types listed in Expected are caught, and any other exception reaches
        // the caller unchanged. A caught one is logged and toasted for eight seconds, and false
        // tells the caller to stop.
        try { what(); return true; }
        catch (System.Exception e) when (Expected(e))
        {
            Log(e.Message);
            Toast(e.Message, seconds: 8);
            return false;
        }
    }

    /// <summary>The same, for the calls that produce a value.</summary>
    public T Try<T>(System.Func<T> what, T otherwise)
    {
        // Unlike the Action form, this one logs but shows no toast, and returns the given
        // fallback. BuildsFolder passes null and UninstallNow passes null or 0.
        try { return what(); }
        catch (System.Exception e) when (Expected(e)) { Log(e.Message); return otherwise; }
    }

    /// <summary>The hub calls this from its worker threads too, so one line is written at a time.</summary>
    public void Log(string message) { lock (_logging) GD.Print(message); }

    /// <summary>Once at the start and then every six hours, and whenever the owner
    /// asks.</summary>
    public async Task Check(bool asked)
    {
        // The countdown is reset before the await. A manual check therefore pushes the next
        // automatic one six hours out, and _Process can't start a second check while this one
        // runs.
        _checkIn = 6 * 60 * 60;
        await Hub.Refresh();
        // Leave may have run during the await and disposed the hub, so nothing more is read from
        // it.
        if (_leaving) return;
        if (Hub.ThisPC)
        {
            // The local world has no updates, so the announcement counts the builds instead.
            if (Hub.Trouble is { } failed) { if (asked) Toast(failed, seconds: 12); }
            else if (asked) Toast(Hub.Builds + (Hub.Builds == 1 ? " app has" : " apps have") + " a build on this PC.", seconds: 4.5);
            return;
        }
        // In the online world a trouble message wins, and it appears unasked only when the catalog
        // was distrusted. Otherwise an automatic check speaks only when the count differs from
        // _told: finding 2 after announcing 2 stays quiet, while finding 3 speaks.
        int waiting = Hub.Updates().Count;
        if (Hub.Trouble is { } trouble) { if (asked || Hub.Distrusted) Toast(trouble, seconds: 9); }
        else if (waiting > 0 && (asked || waiting != _told))
            Toast(waiting == 1 ? "There is an update for " + Hub.Updates()[0].Name + "."
                : $"There are {waiting} updates.", "Show", () => Open("downloads"), 9);
        else if (asked) Toast("Everything is up to date.", seconds: 4.5);
        // This is stored after every online check, silent or troubled ones included.
        _told = waiting;
    }

    public async Task SetChannel(string channel)
    {
        // Once the channel change completes, any trouble replaces the confirmation. Only "beta"
        // gets the wider wording, and every other channel gets the finished-only message.
        await Hub.SetChannel(channel);
        if (_leaving) return;
        if (Hub.Trouble is { } problem) Toast(problem, seconds: 9);
        else Toast(channel == "beta" ? "The gallery now also shows apps that aren't finished."
            : "The gallery now shows finished apps only.", seconds: 4.5);
    }

    /// <summary>Where the project's builds folder is: the saved one, or else the one
    /// found beside the program.</summary>
    public string BuildsFolder
    {
        get
        {
            string saved = Hub.Settings.BuildsFolder;
            // A saved folder wins only while it still passes LocalBuilds.IsBuilds. Otherwise the
            // search beside the program is used.
            if (saved is not null && LocalBuilds.IsBuilds(saved)) return saved;
            if (!_looked)
            {
                // Set before searching, so a search that throws also isn't repeated. Try turns
                // that failure into null.
                _looked = true;
                // Once, because this is called while the Library is being drawn.
                _found = Try(() => LocalBuilds.Find(Path.GetDirectoryName(OS.GetExecutablePath()),
                    OS.HasFeature("editor") ? ProjectSettings.GlobalizePath("res://") : null), null);
            }
            // With nothing found, the saved setting is returned as it is, null included.
            // PickBuildsFolder tests the result with Directory.Exists before using it.
            return _found ?? Hub.Settings.BuildsFolder;
        }
    }

    public async Task SetSource(bool thisPC, string builds = null)
    {
        Task work = null;
        // A local source takes the given folder, or else BuildsFolder, and the online source
        // passes null. work is captured inside Try so that a throw from Hub.SetSource stops here.
        // The returned task is awaited only after the settings page has been rebuilt.
        if (!Try(() => work = Hub.SetSource(thisPC, thisPC ? builds ?? BuildsFolder : null))) return;
        (Current as SettingsPage)?.Build();
        await work;
        if (_leaving) return;
        // The local message counts catalog apps and built ones separately. With 12 apps and 9
        // builds it reads "the 12 apps on this PC, 9 of them ready to play".
        if (Hub.Trouble is { } problem) Toast(problem, seconds: 12);
        else Toast(thisPC ? $"The gallery now shows the {Hub.Catalog.Apps.Count} apps on this PC, {Hub.Builds} of them ready to play."
            : "The gallery now shows the online catalog.", seconds: 4.5);
    }

    public void PickBuildsFolder()
    {
        // The picker opens in the current builds folder when that folder exists, and in Documents
        // otherwise.
        FileDialog dialog = new() { Title = "Where is the project's builds folder?",
            FileMode = FileDialog.FileModeEnum.OpenDir, Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true, CurrentDir = Directory.Exists(BuildsFolder) ? BuildsFolder
                : OS.GetSystemDir(OS.SystemDir.Documents) };
        // Both outcomes free the dialog, which stays a child of App until then.
        dialog.Canceled += () => dialog.QueueFree();
        dialog.DirSelected += p =>
        {
            dialog.QueueFree();
            // The pick may be the builds folder itself or the folder that holds it. The pick is
            // tried first, then its "builds" subfolder, and only a folder that passes IsBuilds
            // changes the source.
            string picked = Path.GetFullPath(p);
            string inside = Path.Combine(picked, "builds");
            if (LocalBuilds.IsBuilds(picked)) _ = SetSource(true, picked);
            else if (LocalBuilds.IsBuilds(inside)) _ = SetSource(true, inside);
            else Toast("That isn't a builds folder: there is no hub.json in it.", seconds: 8);
        };
        AddChild(dialog);
        dialog.Popup();
    }

    /// <summary>The one button an app's state calls for.</summary>
    public readonly record struct Offer(string Text, G Glyph, bool Enabled, float Share = -1);

    public Offer Main(CatalogApp a)
    {
        var state = Hub.StateOf(a);
        // A downloading app shows its job. Paused, waiting and installing are shown as words, and
        // otherwise the share is shown as a whole percent, so 0.427 gives "42%". Paused jobs get
        // the Play glyph and all others get Close, and the share feeds the button's bar.
        if (state == AppState.Busy && Hub.Queue.Find(a.Id) is { } job)
        {
            string text = job.State == JobState.Paused ? "Paused" : job.State == JobState.Waiting ? "Waiting"
                : job.State == JobState.Installing ? "Installing" : $"{(int)(job.Share * 100)}%";
            return new(text, job.State == JobState.Paused ? G.Play : G.Close, true, (float)job.Share);
        }
        // A present build that is running gets a disabled Running button in place of Play.
        if ((state is AppState.Installed or AppState.Outside or AppState.Local) && Hub.Runner.IsRunning(a.Id))
            return new("Running", G.Play, false);
        // Store links are tried in a fixed order before the website. Any state not named falls to
        // Install, NotInstalled included. A Busy app whose job can't be found also falls to
        // Install.
        return state switch
        {
            AppState.Installed or AppState.Outside or AppState.Local => new("Play", G.Play, true),
            AppState.UpdateAvailable => new("Update", G.Refresh, true),
            AppState.Locked => new("Unlock", G.Lock, true),
            AppState.External => new(a.Links.Steam is not null ? "Get on Steam"
                : a.Links.Itch is not null ? "Get on itch.io" : "Open website", G.Outside, true),
            AppState.ComingSoon => new(Hub.ThisPC ? "No build yet" : "Coming soon", G.Clock, false),
            _ => new("Install", G.Download, true),
        };
    }

    /// <summary>Every place a card's button leads. An app that is sold elsewhere
    /// opens its store page.</summary>
    public void Do(CatalogApp a)
    {
        // Runs what Main's button promises. UpdateAvailable uses the same Install as a first
        // install, and ComingSoon matches no case, so it does nothing.
        switch (Hub.StateOf(a))
        {
            case AppState.Busy: Open("downloads"); break;
            case AppState.Installed or AppState.Outside or AppState.Local: Play(a); break;
            case AppState.NotInstalled or AppState.UpdateAvailable: Install(a); break;
            // Browse opens only absolute https addresses, so a link in any other form is ignored.
            case AppState.External: Browse(a.Links.Steam ?? a.Links.Itch ?? a.Links.Website); break;
            case AppState.Locked: ShowDialog(a.Name + " is a premium app",
                [Para("It can't be bought or unlocked yet. When that opens, this button will take your key."),
                 Buttons(("Close", CloseDialog))], 460); break;
        }
    }

    /// <summary>What the bar beside a card says while the app is going in or coming out.</summary>
    public string Progress(string id)
    {
        // No job means no text. size joins the done and total byte counts through Words.Bytes.
        if (Hub.Queue.Find(id) is not { } job) return "";
        string size = Words.Bytes(job.Done) + " of " + Words.Bytes(job.Total);
        // Time left is the remaining bytes over the speed: 180,000,000 bytes left at 6,000,000 a
        // second gives 30 seconds for Txt.Duration. At 1 byte a second or less only the size is
        // shown, which also keeps the division clear of zero.
        return job.State switch
        {
            JobState.Waiting => "Waiting for the one before it",
            JobState.Paused => "Paused at " + size,
            JobState.Installing => (job.Stage.Length > 0 ? job.Stage : "Installing") + "…",
            JobState.Downloading => job.Speed > 1
                ? $"{size}, {Words.Bytes((long)job.Speed)} a second, {Txt.Duration((job.Total - job.Done) / job.Speed)} left"
                : size,
            _ => "",
        };
    }

    /// <summary>Whether Play is worth clicking: a build is on the disk, isn't already
    /// open, and isn't being replaced this second.</summary>
    public bool CanPlay(CatalogApp a) => a is not null && Hub.Has(a.Id) && !Hub.Runner.IsRunning(a.Id)
        && (Hub.BuildOf(a.Id) is not null
            || Hub.Queue.Find(a.Id) is not { State: JobState.Installing });

    public void Play(CatalogApp a)
    {
        // The toast appears only when Launch returned without an expected exception.
        if (Try(() => Hub.Launch(a.Id))) Toast("Opening " + a.Name + "…", seconds: 4.5);
    }

    public void Install(CatalogApp a)
    {
        // Read before Install runs. The desktop question is asked only for an app that was not
        // registered beforehand, and only while the desktop choice is still null.
        bool firstTime = Hub.Registry.Find(a.Id) is null;
        if (!Try(() => Hub.Install(a))) return;
        if (firstTime && Hub.Settings.DesktopShortcut is null) AskDesktop(a.Id);
    }

    public void UpdateAll()
    {
        // The loop stops at the first update that fails to queue, and Downloads opens either way.
        foreach (var a in Hub.Updates()) if (!Try(() => Hub.Install(a))) break;
        Open("downloads");
    }

    private void AskDesktop(string id)
    {
        // The answer becomes the setting for all later installs. A Yes also adds this app's
        // desktop shortcut, if the registry has the app when the button is pressed.
        ShowDialog("Shortcuts on your desktop?", [Para(
            "The apps you install get a place in the Start menu. Would you like them on the desktop as well? You can change this in the settings."),
            Buttons(("No thanks", () => Answer(false)), ("Yes, add them", () => Answer(true)))], 460);
        return;

        void Answer(bool yes)
        {
            CloseDialog();
            // No longer null after either answer, so Install never asks again.
            Hub.Settings.DesktopShortcut = yes;
            Try(Hub.SaveSettings);
            if (yes && Hub.Registry.Find(id) is { } here) Try(() => Hub.Shortcuts.AddToDesktop(here));
        }
    }

    private void Finished(Job j)
    {
        // A job whose app the hub no longer knows gets no toast. The Play action uses the app
        // found at completion.
        if (Hub.Find(j.AppId) is not { } a) return;
        string text = j.Kind == "Update" ? j.Name + " is now version " + j.Version + "."
            : j.Kind == "Repair" ? j.Name + " is repaired." : j.Name + " is installed.";
        Toast(text, "Play", () => Play(a), 8);
    }

    public void PauseOrResume(string id)
    {
        // Paused and failed jobs resume, and every other state pauses, a waiting job included.
        if (Hub.Queue.Find(id) is not { } job) return;
        Try(() => { if (job.State is JobState.Paused or JobState.Failed) Hub.Resume(id); else Hub.Pause(id); });
    }

    public async void Cancel(string id)
    {
        // The name and activity are read before cancelling, while the job can still be looked up.
        // Only an active job that was cancelled gets the "Stopped fetching" toast.
        string name = Hub.Queue.Find(id)?.Name; bool active = Hub.Queue.Find(id)?.Active == true;
        if (await Off(() => Hub.Cancel(id)) && active) Toast("Stopped fetching " + name + ".", seconds: 4.5);
    }

    /// <summary>Runs work off the window thread and reports what went wrong in words
    /// instead of a stack trace; the answer is the same one
    /// <see cref="Try(System.Action)"/> gives.</summary>
    private async Task<bool> Off(System.Action work)
    {
        // Returns false when Leave ran during the work, so callers skip their follow-up toasts and
        // dialogs. A failure is shown only while the app is not leaving.
        try { await Task.Run(work); return !_leaving; }
        catch (System.Exception e) when (Expected(e))
        {
            if (!_leaving) { Log(e.Message); Toast(e.Message, seconds: 9); }
            return false;
        }
    }

    /// <summary>A build has closed too soon; <paramref name="back"/> is whether going
    /// back to the previous version is offered.</summary>
    private void StartedBadly(string id, bool back)
    {
        // This arrives through _later, and by then the app may have left the registry, in which
        // case nothing is asked.
        if (Hub.Registry.Find(id) is not { } here) return;
        // Both versions are quoted from the registry entry, for example "Game 1.4 didn't start …
        // go back to version 1.3".
        if (back) Ask(here.Name + " " + here.Current.Version + " didn't start", "It closed right away with an error. "
            + "You can go back to version " + here.Previous.Version + ", which worked. Your saves and settings stay.",
            "Go back", () => RollBackNow(here));
        else Ask(here.Name + " didn't start", "It closed right away with an error. Checking its files is a good first step.",
            "Verify files", () => Verify(here));
    }

    public void RollBack(InstalledApp i) => Ask($"Go back to {i.Name} {i.Previous.Version}?",
        $"Version {i.Current.Version} is kept, so you can change your mind. Your saves and settings stay as they are.",
        "Go back", () => RollBackNow(i));

    private async void RollBackNow(InstalledApp i)
    {
        // The version in the toast is read from i.Current after the rollback has finished.
        if (await Off(() => Hub.RollBack(i.Id))) Toast(i.Name + " is back at version " + i.Current.Version + ".", seconds: 4.5);
    }

    public void Uninstall(InstalledApp i)
    {
        // The freed size counts the current version plus the previous one when one is kept:
        // 2,000,000,000 + 1,800,000,000 bytes gives 3,800,000,000.
        long size = i.Current.Size + (i.Previous?.Size ?? 0);
        Ask("Uninstall " + i.Name + "?", $"This removes the app and frees {Words.Bytes(size)}. Your saves and settings aren't touched.",
            "Uninstall", () => UninstallNow(i), true);
    }

    private async void UninstallNow(InstalledApp i)
    {
        // The saves question follows only a successful uninstall.
        if (!await Off(() => Hub.Uninstall(i.Id))) return;
        // If the user-data folder can't be resolved, the flow ends with a plain "uninstalled"
        // toast.
        string folder = Try(() => HubService.UserDataFolder(i.UserData), null);
        if (folder is null) { Toast(i.Name + " is uninstalled.", seconds: 4.5); return; }
        // Summed off the window thread, skipping inaccessible entries. A failure counts as 0
        // bytes.
        long kept = await Task.Run(() => Try(() => new DirectoryInfo(folder)
            .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Sum(f => f.Length), 0L));
        if (_leaving) return;
        ShowDialog(i.Name + " is uninstalled. Keep its saves and settings?", [
            Para($"They take {Words.Bytes(kept)}. If you keep them, everything is as you left it when you install {i.Name} again."),
            Para(folder),
            Buttons(("Move them to the recycle bin", () =>
                {
                    CloseDialog();
                    // MoveToTrash returns a Godot Error, and anything but Ok is reported as a file
                    // possibly in use.
                    if (OS.MoveToTrash(folder) == Error.Ok) Toast("The saves and settings are in the recycle bin.", seconds: 4.5);
                    else Toast("They couldn't be moved. A file in there may be in use.", seconds: 4.5);
                }),
                ("Keep them", () => { CloseDialog(); Toast(i.Name + " is uninstalled. Its saves and settings are kept.", seconds: 4.5); }))], 460);
    }

    /// <summary>Checks every installed file. A damaged app is better reinstalled
    /// than hunted through, so that is what the button then does.</summary>
    public async void Verify(InstalledApp i)
    {
        Toast("Checking the files of " + i.Name + "…", seconds: 600);
        List<string> bad = null;
        // bad is assigned on the worker thread and read only after Off returned true.
        if (!await Off(() => bad = Hub.Installer.Verify(i.Id))) return;
        if (bad.Count == 0) { Toast($"All {i.Current.Files.Count} files of {i.Name} are as they should be.", seconds: 4.5); return; }
        Toast((bad.Count == 1 ? "One file is" : $"{bad.Count} files are") + " damaged or missing.", seconds: 4.5);
        // Repair is offered only while the catalog still lists the app and the hub allows
        // installing it. It goes through Install, like a first install. Otherwise the dialog
        // offers the folder.
        if (Hub.Catalog.Find(i.Id) is { } online && Hub.CanInstall(online))
            Ask(i.Name + " is damaged", (bad.Count == 1 ? "One file is" : $"{bad.Count} files are")
                + " damaged or missing, " + bad[0] + " for example. Downloading the app again repairs it. Your saves and settings stay.",
                "Repair", () => Install(online));
        else Ask(i.Name + " is damaged", (bad.Count == 1 ? "One file is" : $"{bad.Count} files are")
            + " damaged or missing, and the app isn't in the catalog to fetch again.", "Open folder", () => OpenFolder(i));
    }

    public void OpenFolder(InstalledApp i)
    {
        // The folder's existence is checked, but the file manager is pointed at the exe inside it.
        if (Directory.Exists(i.Folder)) OS.ShellShowInFileManager(i.ExePath);
        else Toast("The folder isn't there any more.", seconds: 4.5);
    }

    public void OpenFolder(LocalBuild b)
    {
        if (File.Exists(b.Exe)) OS.ShellShowInFileManager(b.Exe);
        else Toast("The build isn't there any more.", seconds: 4.5);
    }

    /// <summary>
    /// desktop chooses where the shortcut goes and on chooses add or remove. Expected failures
    /// become toasts through Try.
    /// </summary>
    public void SetShortcut(InstalledApp i, bool desktop, bool on)
        => Try(() => { if (desktop) { if (on) Hub.Shortcuts.AddToDesktop(i); else Hub.Shortcuts.RemoveFromDesktop(i); }
            else { if (on) Hub.Shortcuts.AddToMenu(i); else Hub.Shortcuts.RemoveFromMenu(i); } });

    /// <summary>Only https links are opened.</summary>
    public void Browse(string url) { if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps) OS.ShellOpen(u.AbsoluteUri); }

    public async void ClearCache()
    {
        long freed = 0;
        // freed is set by the worker and read after the await. A result of zero reports nothing to
        // clear.
        if (await Off(() => freed = Hub.ClearCache()))
            Toast(freed > 0 ? "That freed " + Words.Bytes(freed) + "." : "There was nothing to clear.", seconds: 4.5);
    }

    public void PickInstallFolder()
    {
        FileDialog dialog = new()
        {
            Title = "Where should apps be installed?",
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            CurrentDir = Directory.Exists(Hub.AppsRoot) ? Hub.AppsRoot : OS.GetSystemDir(OS.SystemDir.Documents),
        };
        dialog.Canceled += () => dialog.QueueFree();
        dialog.DirSelected += p =>
        {
            dialog.QueueFree();
            string full = Path.GetFullPath(p);
            // Names the apps folder itself. Choosing D:\Games gives D:\Games\Surreal Apps, while a
            // folder already named that, in any case and ignoring a trailing slash, is kept.
            if (!Path.GetFileName(full.TrimEnd('\\', '/')).Equals("Surreal Apps", StringComparison.OrdinalIgnoreCase))
                full = Path.Combine(full, "Surreal Apps");
            // A test file proves the folder can be written to before it is kept.
            if (!Try(() =>
            {
                // The probe is deleted at once. If creating or writing fails, Try shows why and
                // the setting stays as it was.
                Directory.CreateDirectory(full);
                string probe = Path.Combine(full, ".belveto-test");
                File.WriteAllText(probe, ""); File.Delete(probe);
            })) return;
            // Saved only after the probe passed. A failed save is toasted, but the new root stays
            // set in memory.
            Hub.Settings.InstallRoot = full;
            Try(Hub.SaveSettings);
            (Current as SettingsPage)?.Build();
        };
        AddChild(dialog);
        dialog.Popup();
    }

    // ---------------------------------------------------------------------------
    // Per frame: the install queue, the watches, and the one animation that runs
    // across every page.
    // ---------------------------------------------------------------------------

    public override void _Process(double delta)
    {
        // Nothing runs before the hub exists or once leaving has begun.
        if (Hub is null || _leaving) return;
        double dt = Math.Min(_watch.Elapsed.TotalSeconds, 0.25);
        _watch.Restart();
        while (_later.TryDequeue(out var act)) act();
        Pictures.Tick();
        // A new revision redraws everything. Otherwise progress alone refreshes every 0.15 s, and
        // only while some job is active, so the two never happen in the same frame.
        if (Hub.Revision != _seen) { _seen = Hub.Revision; HubChanged(); }
        else if ((_progressIn -= dt) <= 0)
        {
            _progressIn = 0.15;
            if (Hub.Queue.All.Any(j => j.Active)) { Current?.Progress(); RailProgress(); }
        }
        // The countdown runs only while AutoCheck is on, and Check resets it to six hours.
        if (Hub.Settings.AutoCheck && (_checkIn -= dt) <= 0) _ = Check(false);
        UpdateWindow(dt);
    }

    /// <summary>
    /// In a second instance that is quitting, Hub was never made and input is ignored.
    /// </summary>
    public override void _Input(InputEvent e) { if (Hub is not null) WindowInput(e); }

    // ---------------------------------------------------------------------------
    // Leaving.
    // ---------------------------------------------------------------------------

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(nint process, uint code);

    /// <summary>Saves, stops the hub and frees the pages; two frames pass before the
    /// garbage collector is asked to run, and one more before the process ends.</summary>
    public async void Leave(int code = 0)
    {
        // A second call, for example a close request during the awaits below, returns at once.
        if (_leaving) return;
        _leaving = true;
        // Settings are saved before the hub is disposed. Processing and input then stop, so no
        // frame touches the disposed hub.
        Try(Hub.SaveSettings);
        Hub.Dispose();
        SetProcess(false);
        SetProcessInput(false);
        // The page table and dialog reference are dropped before the children are queued for
        // freeing.
        _pageById.Clear(); _dialog = null;
        foreach (Node child in GetChildren()) child.QueueFree();
        // Two frames pass so the queued frees take place before the collections.
        for (int i = 0; i < 2; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // On Windows the process is ended directly with the given code, and elsewhere Godot's quit
        // is used.
        if (OperatingSystem.IsWindows()) TerminateProcess(GetCurrentProcess(), (uint)code);
        GetTree().Quit(code);
    }

    public override void _ExitTree()
    {
        // This runs only when the tree is torn down without Leave, which would already have saved
        // the settings and disposed the hub.
        if (!_leaving && Hub is not null)
        {
            Try(Hub.SaveSettings);
            Hub.Dispose();
        }
    }

    // ===========================================================================
    // The window: one glass pane, the hall behind it, and five places inside.
    // ===========================================================================

    private static readonly (string Id, string Label, G Glyph)[] Tabs =
    [
        ("home", "Home", G.Door),
        ("library", "Library", G.Grid),
        ("downloads", "Downloads", G.Download),
        ("settings", "Settings", G.Gear),
    ];

    /// <summary>
    /// Null until the first page opens, because _page starts empty.
    /// </summary>
    public Page Current => _pageById.GetValueOrDefault(_page);
    public string PageId => _page;
    public bool HasDialog => _dialog is not null;

    private void BuildWindow()
    {
        Window window = GetWindow();
        window.Title = "BelveTo";
        // With automatic quit off, a close request reaches _Notification, so Quit can warn about
        // an install in progress.
        GetTree().AutoAcceptQuit = false;

        Tint tint = Tint.Hub;
        _hall = new(tint.Deep, tint.Main, tint.Light);
        AddChild(_hall);
        // Ignoring the mouse lets clicks pass through this full-window container to the controls
        // beneath.
        _ui = new() { Name = "Ui", Theme = Look.Theme(), MouseFilter = Control.MouseFilterEnum.Ignore };
        _ui.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_ui);

        _pages = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        _pages.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _frame = new() { CloseRequested = Quit, DragHeight = 44 };
        _railBox = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        _railBox.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        // The pages live under the rail and the glass.
        _ui.AddChild(_pages);
        // The gradient runs top to bottom: 96% ground colour, then 80% at 55% of the height, then
        // transparent. The lintel starts fully transparent.
        Gradient lintel = new()
        {
            Offsets = [0f, 0.55f, 1f],
            Colors = [new(Look.Ground, 0.96f), new(Look.Ground, 0.8f), new(Look.Ground, 0f)],
        };
        _lintel = new()
        {
            Texture = new GradientTexture2D { Gradient = lintel, Width = 4, Height = 64, FillFrom = Vector2.Zero, FillTo = new(0, 1) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore, Modulate = Colors.Transparent,
        };
        _lintel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
        // 64 pixels tall, stopping 10 pixels short of the right edge.
        _lintel.OffsetBottom = 64; _lintel.OffsetRight = -10;
        _ui.AddChild(_lintel);
        // Child order is drawing order: pages, lintel, drag strip, rail, frame, then the toast on
        // top.
        _ui.AddChild(_frame.MakeDragStrip());
        _ui.AddChild(_railBox);

        VBoxContainer column = Kit.Col(4);
        column.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.LeftWide);
        // Inset 8 pixels inside each side of the rail width, 56 pixels from the top and 14 from
        // the bottom.
        column.OffsetLeft = 8; column.OffsetRight = Rail - 8; column.OffsetTop = 56; column.OffsetBottom = -14;
        column.MouseFilter = Control.MouseFilterEnum.Ignore;
        _railBox.AddChild(column);
        foreach ((string id, string label, G glyph) in Tabs)
        {
            // An expanding spacer before Settings pushes that button to the bottom of the rail.
            if (id == "settings") column.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
            RailButton b = new(glyph, label);
            b.Pressed += () => Open(id);
            column.AddChild(b);
            _rail[id] = b;
        }
        // Said, so a developer running against a local catalog knows it.
        Label brand = Kit.Text(Trust.Development ? "BelveTo, local test server" : "BelveTo", 12, 600, true);
        brand.Position = new Vector2(18, 13);
        brand.MouseFilter = Control.MouseFilterEnum.Ignore;
        _railBox.AddChild(brand);
        // Hidden until HubChanged has something to say.
        _notice = new("Offline", G.Info, () => Open("settings"), false) { Visible = false };
        _notice.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
        // Anchored top right and growing leftward, so its right edge stays 156 pixels in from the
        // window's edge.
        _notice.GrowHorizontal = Control.GrowDirection.Begin; _notice.OffsetRight = -156; _notice.OffsetTop = 7;
        _railBox.AddChild(_notice);

        _ui.AddChild(_frame);
        _toast = new();
        _ui.AddChild(_toast);

        window.MinSize = new(MinW, MinH);
        // A size argument such as 1280x800 sets the window directly and skips Place. With that
        // argument LeaveNow also saves no geometry.
        string[] size = Boot.Arg("size")?.Split('x');
        if (size is { Length: 2 }) window.Size = new(int.Parse(size[0]), int.Parse(size[1]));
        else Place(window);
        // A cards argument overrides the saved card shape.
        PortalCard.Shape = PortalCard.ShapeOf(Boot.Arg("cards") ?? Hub.Settings.CardShape);
        ApplyMotion();
        string open = Boot.Arg("page");
        // A page argument is used only when it names a rail place, and Home otherwise.
        Open(open is not null && _rail.ContainsKey(open) ? open : "home");
    }

    private void Place(Window w)
    {
        Rect2I screen = DisplayServer.ScreenGetUsableRect(w.CurrentScreen);
        // A screen whose working area is smaller than the window's minimum at the
        // scale it reports falls back to 100%.
        float scale = Math.Clamp(DisplayServer.ScreenGetScale(w.CurrentScreen), 1f, 2.5f);
        // Example: a 1920×1040 work area at scale 2 needs 2120×1360, which doesn't fit, so the
        // scale falls to 1.
        if (screen.Size.X < MinW * scale || screen.Size.Y < MinH * scale) scale = 1;
        w.ContentScaleFactor = scale;
        // The scaled minimum is clipped to the work area.
        Vector2I min = new((int)(MinW * scale), (int)(MinH * scale)); min = new(Math.Min(min.X, screen.Size.X), Math.Min(min.Y, screen.Size.Y));
        w.MinSize = min;
        bool placed = false;
        if (Hub.Settings.Window is { Length: 4 } keep)
        {
            // Saved geometry is [x, y, width, height], grown to at least the minimum. It is used
            // only while some screen's work area overlaps it by more than 60000 square pixels.
            Rect2I rect = new(keep[0], keep[1], Math.Max(min.X, keep[2]), Math.Max(min.Y, keep[3]));
            if (Enumerable.Range(0, DisplayServer.GetScreenCount()).Any(i => DisplayServer.ScreenGetUsableRect(i).Intersection(rect).Area > 60000))
            {
                w.Size = rect.Size; w.Position = rect.Position; placed = true;
            }
        }
        if (!placed)
        {
            // The default is 1400×880 scaled, clipped to the work area and centred on it.
            w.Size = new(Math.Min((int)(1400 * scale), screen.Size.X), Math.Min((int)(880 * scale), screen.Size.Y));
            w.Position = screen.Position + (screen.Size - w.Size) / 2;
        }
        if (Hub.Settings.Maximised) _frame.SetMaximised(true);
    }

    // ===========================================================================
    // One instance of the program at a time; a second one knocks on the first.
    // ===========================================================================

    private bool OnlyOne()
    {
        // On other systems every launch counts as the first.
        if (!OperatingSystem.IsWindows()) return true;
        // The session-local name comes from the data folder: its path is lower-cased, hashed with
        // SHA-256, and the first 16 hex characters are kept. Installs with different data folders
        // therefore don't block each other.
        string name = "Local\\BelveTo-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Trust.Paths.Data.ToLowerInvariant()))).Substring(0, 16);
        // fresh is true only when this call created the mutex.
        _single = new(false, name, out bool fresh);
        // The auto-reset event shares the name with "-knock" added. A second instance sets it once
        // and quits, and UpdateWindow's poll in the first instance consumes it.
        _knock = new(false, EventResetMode.AutoReset, name + "-knock");
        if (!fresh) _knock.Set();
        return fresh;
    }

    // ---------------------------------------------------------------------------
    // Motion. The hall and the pages stop when motion is reduced or the window
    // isn't being watched.
    // ---------------------------------------------------------------------------

    public void ApplyMotion()
    {
        bool still = Hub.Settings.ReduceMotion;
        // The hall and doorway move only when motion is allowed and the window is watched. Page
        // scrolling follows the setting alone.
        _hall.Motion = !still && Watched;
        Doorway.Motion = !still && Watched;
        foreach (Page p in _pageById.Values) p.Scroll.Still = still;
    }

    /// <summary>Another control may set the tone for a while (the card the cursor is
    /// on); losing the claim hands the tone back.</summary>
    public void Dream(object who, Tint t) { _dreamer = who; _hall.Colours(t.Deep, t.Main, t.Light); }
    /// <summary>
    /// Only the current claimant can release the claim. The hall then waits 0.45 s before
    /// UpdateWindow restores the page's tint, so a Dream from the next card within that time takes
    /// over without a return in between.
    /// </summary>
    public void Wake(object who) { if (_dreamer == who) { _dreamer = null; _wakeIn = 0.45; } }

    /// <summary>
    /// Ends the wait early when no one holds a claim. Math.Min leaves an already negative countdown
    /// as it is.
    /// </summary>
    public void Rested() { if (_dreamer is null) _wakeIn = Math.Min(_wakeIn, 0); }

    /// <summary>
    /// An unknown id makes a Home page, stored under that unknown id.
    /// </summary>
    private Page Make(string id) => id switch
    {
        "library" => new LibraryPage(this),
        "downloads" => new DownloadsPage(this),
        "settings" => new SettingsPage(this),
        "app" => new AppPage(this),
        _ => new HomePage(this),
    };

    /// <summary>Opens a place. Pages are built the first time they are asked for.</summary>
    public void Open(string id) => Go(id, null, true);

    public void OpenApp(string app)
    {
        // Ids the hub doesn't know are ignored.
        if (Hub.Find(app) is null) return;
        Go("app", app, true);
    }

    /// <summary>Shows another app in place of this one, without adding to the history.</summary>
    public void SwitchApp(string app) { if (Hub.Find(app) is not null) Go("app", app, false); }

    /// <summary>The one door every way of opening goes through, so the history and
    /// the rail stay as one thing.</summary>
    private void Go(string id, string app, bool remember)
    {
        string now = (Current as AppPage)?.Id;
        if (id == _page && app == now) return;                 // opening the place you're in doesn't repeat it
        // The very first opening remembers nothing. Opening a place clears the history, and
        // opening an app pushes where the user was. Library, then App A, then App B stacks
        // (library, null) and then (app, A).
        if (remember && _page != "")
        {
            if (id != "app") _past.Clear();
            else _past.Push((_page, now));
        }
        // The old page is told it closed before the new one is built or shown.
        Current?.Closed();
        if (!_pageById.TryGetValue(id, out Page page))
        {
            _pageById[id] = page = Make(id);
            // A new page takes the motion setting when it is made.
            page.Scroll.Still = Hub.Settings.ReduceMotion;
            _pages.AddChild(page);
        }
        _page = id;
        // The one app page is reloaded with the chosen app every time.
        if (app is not null) ((AppPage)page).Load(Hub.Find(app));
        foreach ((string key, Page p) in _pageById) p.Visible = key == id;
        foreach ((string key, RailButton b) in _rail) b.Selected = key == id;
        // Focus and any hall claim are dropped. With _wakeIn at 0, the new page's resting tint
        // returns on the next frame.
        GetViewport().GuiReleaseFocus();
        _dreamer = null; _wakeIn = 0;
        page.Opened();
    }

    /// <summary>Backwards along the way the user came: from an app to the place it
    /// was opened from. An app that has since gone is skipped.</summary>
    public void Back()
    {
        // An entry whose app has vanished is discarded and the next one is tried. With the stack
        // empty, an app page falls back to Home and other places stay where they are.
        if (_past.TryPop(out var past))
        {
            if (past.App is null || Hub.Find(past.App) is not null) Go(past.Page, past.App, false);
            else Back();
            return;
        }
        if (_page == "app") Go("home", null, false);
    }

    private void HubChanged()
    {
        int waiting = Hub.Updates().Count;
        // The library badge counts waiting updates, and is an empty string when there are none.
        _rail["library"].Badge = waiting > 0 ? waiting.ToString() : "";
        RailProgress();
        // The first match wins: the local source; nothing while a check runs; a refused catalog;
        // then "Offline", only when the hub is offline, has trouble, and has a catalog with a
        // serial other than 0.
        string offline = Hub.ThisPC ? "This PC"
            : Hub.Checking ? null
            : Hub.Distrusted ? "The new catalog was refused"
            : !Hub.Online && Hub.Trouble is not null && Hub.Catalog.Serial != 0 ? "Offline" : null;
        _notice.Visible = offline is not null;
        // ResetSize runs only when the text changes, so the button fits the new text.
        if (offline is not null && _notice.Text != offline) { _notice.Text = offline; _notice.ResetSize(); }
        _notice.TooltipText = Hub.ThisPC ? "You see the builds on this PC, not the online gallery. Click to change that."
            : Hub.Distrusted ? Hub.Trouble + " BelveTo goes on with the last catalog it could trust."
            : "You see the gallery as it was. Installed apps work as always.";
        Current?.Changed();
    }

    private void RailProgress()
    {
        List<Job> active = Hub.Queue.All.Where(j => j.Active).ToList();
        // The ring is the mean share of active jobs, so 0.2 and 0.6 give 0.4, and it is -1 when
        // none are active. Any failed job marks the button with "!".
        _rail["downloads"].Ring = active.Count == 0 ? -1f : (float)active.Average(j => j.Share);
        _rail["downloads"].Badge = Hub.Queue.All.Any(j => j.State == JobState.Failed) ? "!" : "";
    }

    /// <summary>
    /// The null check drops toasts made before BuildWindow created the toast.
    /// </summary>
    public void Toast(string text, string action = null, System.Action onAction = null, double seconds = 4.5) =>
        _toast?.Show(text, action, onAction, seconds, 44);

    /// <summary>A row of buttons. The last one is the primary unless it only cancels
    /// or closes; with <paramref name="danger"/> it is also marked as dangerous.</summary>
    public HBoxContainer Buttons(params (string Text, System.Action Then)[] list) => Buttons(false, list);

    private HBoxContainer Buttons(bool danger, params (string Text, System.Action Then)[] list)
    {
        // The last button is primary unless it reads Cancel or Close, and danger marks only that
        // last one. Ask puts Cancel first and the action last, so the action is the primary.
        HBoxContainer row = Kit.Row(8);
        row.Alignment = BoxContainer.AlignmentMode.End;
        for (int i = 0; i < list.Length; i++)
            row.AddChild(new Btn(list[i].Text, pressed: list[i].Then,
                accent: i == list.Length - 1 && list[i].Text is not ("Cancel" or "Close"), danger: danger && i == list.Length - 1));
        return row;
    }

    // ---------------------------------------------------------------------------
    // Dialogs
    // ---------------------------------------------------------------------------

    public void ShowDialog(string title, Control[] content, int width = 460)
    {
        // Only one dialog exists at a time: any open one is closed first.
        CloseDialog();
        ColorRect shade = new() { Color = new(0.01f, 0.005f, 0.03f, 0.62f) };
        shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A left click on the shade closes the dialog. The card stops mouse events, so clicks
        // inside it don't reach the shade.
        shade.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) CloseDialog(); };
        CenterContainer center = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        shade.AddChild(center);
        PanelContainer card = new() { CustomMinimumSize = new(width + 52, 0), MouseFilter = Control.MouseFilterEnum.Stop };
        StyleBoxFlat look = Look.Pane(20, 0.09f, 26);
        look.BgColor = new(look.BgColor, 0.985f);
        look.ShadowSize = 30;
        card.AddThemeStyleboxOverride("panel", look);
        center.AddChild(card);
        Label heading = Kit.Text(title, 19, 640, false, true);
        card.AddChild(Kit.Col(14, [heading, .. content]));
        _ui.AddChild(shade);
        // The toast is moved back above the new shade.
        _ui.MoveChild(_toast, -1);
        _dialog = shade;
        // Focus goes to the last enabled Btn, which in a Buttons row is the primary, or Ask's
        // action.
        card.FindChildren("*", "", true, false).OfType<Btn>().LastOrDefault(b => !b.Disabled)?.GrabFocus();
    }

    public void CloseDialog()
    {
        // The field is cleared before the free is queued, so HasDialog is false at once even
        // though the node lives until the frame ends.
        Control was = _dialog; _dialog = null;
        was?.QueueFree();
    }

    private static Label Para(string text)
    {
        // Paragraphs are at least 440 pixels wide, just inside the default 460 width.
        Label label = Kit.Text(text, 14, 450, true, true);
        label.CustomMinimumSize = new(440, 0);
        return label;
    }

    /// <summary>
    /// The action runs only after the dialog is closed, so an action that opens a new dialog isn't
    /// undone by the close.
    /// </summary>
    public void Ask(string title, string text, string yes, System.Action onYes, bool danger = false)
        => ShowDialog(title, [Para(text), Buttons(danger, ("Cancel", CloseDialog), (yes, () => { CloseDialog(); onYes(); }))]);

    public void ShowShortcuts()
    {
        GridContainer sheet = new() { Columns = 2 };
        sheet.AddThemeConstantOverride("h_separation", 28);
        sheet.AddThemeConstantOverride("v_separation", 8);
        foreach ((string keys, string does) in new (string, string)[]
        {
            ("Ctrl+F", "Search"), ("Arrows, Tab", "Move between apps"), ("Enter", "Play the app, or open its page if it isn't installed"),
            ("Space", "Open the app's page"), ("Esc, Alt+←", "Back"), ("Ctrl+1 to 4", "Home, Library, Downloads, Settings"),
            ("F5", "Check for updates"),
        })
        {
            sheet.AddChild(Kit.Text(keys, 13, 620));
            sheet.AddChild(Kit.Text(does, 13, 450, true));
        }
        ShowDialog("Keyboard shortcuts", [sheet, Buttons(("Close", CloseDialog))]);
    }

    /// <summary>The licence notices the build ships.</summary>
    public void ShowLicences()
    {
        // The notices are read from the packed resources each time the dialog opens.
        string notices = Godot.FileAccess.GetFileAsString("res://LICENSES.md");
        // The height is at most 460, or the UI's height minus 260 when that is smaller.
        RichTextLabel page = new()
        {
            Text = notices,
            CustomMinimumSize = new(720, Math.Min(460, _ui.Size.Y - 260)),
            SelectionEnabled = true, FocusMode = Control.FocusModeEnum.All,
        };
        page.AddThemeFontOverride("normal_font", UiLook.Body(440));
        page.AddThemeFontSizeOverride("normal_font_size", 13);
        page.AddThemeColorOverride("default_color", UiLook.Muted);
        ShowDialog("Licences", [page, Buttons(("Close", CloseDialog))], 720);
    }

    // ---------------------------------------------------------------------------
    // Input: the mouse, its back button and the keyboard.
    // ---------------------------------------------------------------------------

    private void WindowInput(InputEvent e)
    {
        // After a click on a page's button it would otherwise keep the focus, and the
        // keyboard would keep moving it through the page.
        if (e is InputEventMouseButton { Pressed: false } && GetViewport().GuiGetFocusOwner() is { } owner
            && owner is not LineEdit && _dialog is null) Callable.From(() => { if (GodotObject.IsInstanceValid(owner) && owner.IsInsideTree()) owner.ReleaseFocus(); }).CallDeferred();
        // A mouse's own back button goes back.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Xbutton1 } && _dialog is null) { Back(); GetViewport().SetInputAsHandled(); }
        // A key spent on a shortcut is marked handled, so the focused control doesn't also act on
        // it.
        if (e is InputEventKey { Pressed: true } key && Shortcut(key)) GetViewport().SetInputAsHandled();
    }

    /// <returns>True when the key was spent on the window.</returns>
    private bool Shortcut(InputEventKey k)
    {
        // While a dialog is open only Escape is taken, to close the dialog, and other keys go to
        // the dialog's controls.
        if (_dialog is not null) { if (k.Keycode == Key.Escape) { CloseDialog(); return true; } return false; }
        Control focus = GetViewport().GuiGetFocusOwner();
        // Ctrl shortcuts ignore key repeat. Ctrl+1 to 4 index Tabs, so Ctrl+3 gives Tabs[2],
        // Downloads.
        if (k.CtrlPressed && !k.AltPressed && !k.Echo)
        {
            // The cast holds because Open just made the library page current.
            if (k.Keycode == Key.F) { Open("library"); ((LibraryPage)Current).Find(); return true; }
            if (k.Keycode == Key.R) { _ = Check(true); return true; }
            if (k.Keycode is >= Key.Key1 and <= Key.Key4) { Open(Tabs[k.Keycode - Key.Key1].Id); return true; }
        }
        if (k.Keycode == Key.F5 && !k.Echo) { _ = Check(true); return true; }
        if (k.Keycode == Key.F1 && !k.Echo) { ShowShortcuts(); return true; }
        if (k.AltPressed && k.Keycode == Key.Left) { Back(); return true; }
        // In a search field, Escape first clears the text and signals the empty text as a change,
        // and a second Escape leaves the field. Down submits the text, and all other keys stay
        // with the field.
        if (focus is LineEdit search)
        {
            if (k.Keycode == Key.Escape) { if (search.Text.Length > 0) { search.Clear(); search.EmitSignal(LineEdit.SignalName.TextChanged, ""); } else search.ReleaseFocus(); return true; }
            if (k.Keycode == Key.Down) { search.EmitSignal(LineEdit.SignalName.TextSubmitted, search.Text); return true; }
            return false;
        }
        // Keys still carrying a modifier are not used.
        if (k.CtrlPressed || k.AltPressed || k.MetaPressed) return false;
        // With nothing focused, an arrow key focuses the first usable control. Every other key
        // goes to the page.
        if (focus is null && k.Keycode is Key.Up or Key.Down or Key.Left or Key.Right) { if (First(Current) is { } c) { c.GrabFocus(); return true; } }
        return Current?.Press(k) ?? false;
    }

    /// <summary>
    /// Walks the page in tree order and takes the first visible, enabled, focusable main button,
    /// card or button whose top isn't above the viewport.
    /// </summary>
    private static Control First(Node page) => page?.FindChildren("*", "", true, false).OfType<Control>()
        .FirstOrDefault(c => c.FocusMode == Control.FocusModeEnum.All && c is MainBtn or PortalCard or Btn
            && c.IsVisibleInTree() && (c as BaseButton)?.Disabled != true && c.GlobalPosition.Y >= 0);

    /// <summary>Every frame: what the window is, what the frame rate should be, and
    /// what the shared motion should do.</summary>
    private void UpdateWindow(double dt)
    {
        Window window = GetWindow();
        bool asleep = Glass.IsMinimised(window);
        // Minimised counts as asleep. Watched also needs focus, unless AlwaysWatched is set.
        bool watched = AlwaysWatched || !asleep && window.HasFocus();
        // Regaining attention in local mode runs a quiet Check.
        if (watched != Watched) { Watched = watched; ApplyMotion(); if (watched && Hub.ThisPC) _ = Check(false); }
        // A knock from a second instance is polled without waiting. It restores a minimised window
        // and focuses it.
        if (_knock?.WaitOne(0) == true) { if (asleep) Glass.Restore(window); window.GrabFocus(); }
        // The frame cap is 5 when minimised, 60 when watched and 20 otherwise. It changes only
        // while the cap is already one of these three values.
        int target = asleep ? 5 : watched ? 60 : 20;
        if (Engine.MaxFps != target && Engine.MaxFps is 5 or 20 or 60) Engine.MaxFps = target;
        // A minimised window skips page frames and the hall's colour work.
        if (asleep) return;
        Current?.Frame(dt);
        if (Current is not null)
        {
            _hall.Drift = Current.Scroll.ScrollVertical;
            // The lintel's alpha follows the scroll: 30 pixels scrolled gives 0.5, and 60 or more
            // shows it fully.
            Color want = new(1, 1, 1, Math.Clamp(Current.Scroll.ScrollVertical / 60f, 0, 1));
            if (_lintel.Modulate != want) _lintel.Modulate = want;
        }
        // With no claim and the wake delay spent, the hall takes the page's resting tint every
        // frame.
        if (_dreamer is null && (_wakeIn -= dt) <= 0 && Current is { } page)
        { Tint t = page.Rest; _hall.Colours(t.Deep, t.Main, t.Light); }
    }

    private void Quit()
    {
        // An installing job makes closing ask first, unless a dialog is already open, in which
        // case the app closes at once.
        if (Hub.Queue.All.Find(j => j.State == JobState.Installing) is { } installing && _dialog is null)
        {
            ShowDialog(installing.Name + " is being installed", [
                Para("It takes a moment. If you close BelveTo now, that step is undone; the download is kept and you can finish it next time."),
                Buttons(("Close anyway", LeaveNow), ("Wait", CloseDialog))]);
            return;
        }
        LeaveNow();
    }

    private void LeaveNow()
    {
        // Geometry is saved only when no size argument was given. The restore rect is used, so a
        // maximised window keeps its normal size for next time.
        if (Boot.Arg("size") is null)
        {
            Rect2I rect = _frame.RestoreRect;
            Hub.Settings.Window = [rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y];
            Hub.Settings.Maximised = _frame.Maximised;
        }
        Leave();
    }

    public override void _Notification(int what)
    {
        // Reaches here because automatic quit is off. The request is ignored before the UI exists
        // and while leaving.
        if (what == NotificationWMCloseRequest && _ui is not null && !_leaving) Quit();
    }
}
