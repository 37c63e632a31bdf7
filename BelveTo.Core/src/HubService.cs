/*
 * Holds the portal's shared state and routes every user action through it. The constructor reads
 * settings, finishes half-done installs and shows either the cached catalog or the local builds.
 * SetSource and Refresh then swap in a live catalog or a fresh build list, and under the _showing
 * lock only the newest request's answer is applied. Install hands work to the JobQueue, whose
 * worker calls FetchAndInstall to download, install and add shortcuts. Launch and AppClosed decide
 * whether a new version has proven itself. Every visible change bumps Revision, which the window
 * reads again instead of subscribing to events.
 */
namespace BelveTo.Core;

using System.Collections.Concurrent;

public sealed class HubService : IDisposable
{
    private readonly CatalogStore _store;
    private readonly Uri _base;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _quit = new();
    /// <summary>
    /// Maps a catalog app id to an executable found outside the hub's installs. LookOutside refills
    /// it after each catalog swap.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _outside = new();
    /// <summary>
    /// Used as a set, so the byte value means nothing. It holds ids started from a local build, and
    /// AppClosed removes an id to tell those runs apart from installed copies.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _fromBuild = new();
    /// <summary>
    /// The token source of the newest Refresh, or null when no check is pending. A finished fetch
    /// applies its result only while this still refers to its own source. Guarded by _showing.
    /// </summary>
    private CancellationTokenSource? _check;
    private LocalBuilds? _local;
    /// <summary>
    /// Only Changed increments this, with Interlocked, and Revision reads it with Volatile. Any
    /// thread can bump it, and the window can read it without a lock.
    /// </summary>
    private int _revision;

    public HubPaths Paths { get; }
    public HubSettings Settings { get; }
    public Registry Registry { get; }
    public Runner Runner { get; } = new();
    public Installer Installer { get; }
    public Shortcuts Shortcuts { get; }
    public MediaCache Media { get; }
    public Web Web { get; }
    public JobQueue Queue { get; }
    public Catalog Catalog { get; private set; } = new();

    /// <summary>True when the current catalog is live. False when it is the cache,
    /// or when there is no catalog at all.</summary>
    public bool Online { get; private set; }
    public bool Checking { get; private set; }
    public string? Trouble { get; private set; }
    /// <summary>The last fetch found a catalog that was filled in. <see cref="Trouble"/>
    /// carries the plain-English reason for the status strip; this tells a caller
    /// what to do about it.</summary>
    public bool Distrusted { get; private set; }
    /// <summary>
    /// Set once in the constructor from what Installer.Mend returns.
    /// </summary>
    public List<string> Forgotten { get; }

    /// <summary>Answers "is this premium app unlocked for you?" for the shop and for
    /// anything that installs. While it holds no, a premium app shows as locked
    /// and can't be installed.</summary>
    public Func<string, bool> IsUnlocked = _ => false;

    /// <summary>Raised on a worker thread when an app closes too soon. The flag
    /// is whether there is a version here to roll back to.</summary>
    public event Action<string, bool>? StartedBadly;

    /// <summary>Anything this changes. The window asks again and redraws, so no
    /// component has to know who is listening.</summary>
    public int Revision => Volatile.Read(ref _revision);

    public HubService(HubPaths paths, KeyRing keys, UrlPolicy policy,
        Uri baseUrl, Action<string>? log = null, Shortcuts? shortcuts = null,
        string version = "1.0")
    {
        Paths = paths;
        _log = log ?? (_ => { });
        Settings = Json.Read<HubSettings>(paths.Settings) ?? new HubSettings();
        // Any other value, including null or a typo, is normalised to the stable channel.
        if (Settings.Channel != "beta") Settings.Channel = "stable";
        // A saved folder is only honoured while it is a real absolute path. A
        // hand-edited entry that parses as relative would otherwise quietly be
        // resolved against whatever this process's folder happens to be.
        if (Settings.InstallRoot != null && !Path.IsPathFullyQualified(Settings.InstallRoot))
            Settings.InstallRoot = null;
        if (Settings.BuildsFolder != null && !Path.IsPathFullyQualified(Settings.BuildsFolder))
            Settings.BuildsFolder = null;

        Registry = new(paths.Installed);
        Installer = new(Registry, _log);
        Shortcuts = shortcuts ?? new();
        // Kilobytes become bytes per second using long arithmetic, so large settings can't
        // overflow an int. For example, 512 gives 524288.
        Web = new(policy, version) { Limit = { BytesPerSecond = Settings.BandwidthKB * 1024L } };

        // The saved base URL is used only when it parses as absolute and the policy allows it.
        // Otherwise the constructor's own URL is used.
        _base = Settings.BaseUrl is { } s && Uri.TryCreate(s, UriKind.Absolute, out var u) && policy.Allows(u)
            ? u : baseUrl;
        _store = new(paths, Web, keys, _base, _log);
        Media = new(paths, Web, _base, _log);
        // Finish anything a crash left half-done before anything runs. The PC
        // works with no server, so this has to happen unconditionally.
        Forgotten = Installer.Mend(AppsRoot);

        Runner.Closed += AppClosed;
        // The queue runs FetchAndInstall as its work and calls Changed to notify. Finished and
        // Failed both rewrite the waiting file, so completed or failed jobs drop out of it.
        Queue = new(FetchAndInstall, Changed, _log);
        Queue.Finished += _ => SaveQueue();
        Queue.Failed += _ => SaveQueue();

        // Read from disk only, with no network. RestoreQueue below uses this cache even in this-PC
        // mode.
        var cached = _store.Cached(Settings.Channel);

        // In this-PC mode the builds folder is read synchronously. Otherwise the cache is shown if
        // there is one. With neither, Catalog stays empty.
        if (ThisPC) ReadBuilds();
        else if (cached != null) Use(cached);

        // Started before anyone has looked, so nothing has to wait on the network.
        if (cached != null) RestoreQueue(cached);
    }

    /// <summary>
    /// Falls back to the default folder when no root is set or the constructor cleared one that
    /// wasn't fully qualified.
    /// </summary>
    public string AppsRoot => Settings.InstallRoot ?? Paths.DefaultApps;
    private void Changed() => Interlocked.Increment(ref _revision);

    public void SaveSettings()
    {
        // The bandwidth limit is reapplied only here, so a change to BandwidthKB takes effect when
        // this is called.
        Web.Limit.BytesPerSecond = Settings.BandwidthKB * 1024L;
        Json.Write(Paths.Settings, Settings);
        Changed();
    }

    /// <summary>
    /// Swaps the shown catalog, then starts the media prefetch and an outside-copy scan on the
    /// thread pool. The scan bumps Revision again when it finishes.
    /// </summary>
    private void Use(Catalog c)
    {
        Catalog = c;
        Changed();
        Media.Prefetch(c);
        _ = Task.Run(() => LookOutside(c));
    }

    /// <summary>What else is on this PC under the same name. Outside programs are
    /// never installed on top; <see cref="BelveTo.Core.OutsideCopies"/> decides.</summary>
    private void LookOutside(Catalog c)
    {
        // Each listed id is either recorded or removed, so an earlier copy that has gone is
        // forgotten. Entries for ids absent from c are left as they were.
        foreach (var app in c.Apps)
        {
            var found = OutsideCopies.Find(app);
            if (found != null) _outside[app.Id] = found;
            else _outside.TryRemove(app.Id, out _);
        }
        Changed();
    }

    // ---- Run these straight from your own builds --------------------------

    public bool ThisPC => Settings.ThisPC;

    /// <summary>The build on this PC, or null. Also null when this PC isn't what
    /// we're looking at: a build is only offered while it is the thing being shown.</summary>
    public LocalBuild? BuildOf(string id) =>
        ThisPC ? _local?.Ready.GetValueOrDefault(id) : null;

    /// <summary>Why there is no build, when it says so and there isn't one. Lets
    /// the row explain itself instead of saying <i>Coming soon</i>.</summary>
    public string? NoBuild(string id) =>
        ThisPC ? _local?.Missing.GetValueOrDefault(id) : null;

    /// <summary>Builds actually found while this PC is shown.</summary>
    public int Builds => ThisPC ? _local?.Ready.Count ?? 0 : 0;

    /// <summary>Read the build folder as it is now.</summary>
    private void ReadBuilds()
    {
        // The folder is read outside the lock, so a slow disk doesn't block SetSource or Refresh.
        LocalBuilds? local = null;
        string? error = null;
        try
        {
            local = LocalBuilds.Read(Settings.BuildsFolder, _quit.Token);
            foreach (var problem in local.Problems) _log("Left out: " + problem);
            // One problem is shown as it is. Several become a count plus the first one. For
            // example, three problems read "3 apps were left out. The first: …".
            if (local.Problems.Count > 0)
                error = local.Problems.Count == 1
                    ? local.Problems[0]
                    : $"{local.Problems.Count} apps were left out. The first: {local.Problems[0]}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            error = ex.Message;
            _log("Builds: " + ex.Message);
        }

        // Only take the answer if this PC is still what is being shown.
        lock (_showing)
        {
            // If someone switched to the online catalog while the folder was being read, this
            // result is dropped.
            if (!ThisPC) return;
            Online = false;
            Distrusted = false;
            Trouble = error;
            if (local != null)
            {
                _local = local;
                // When the same local catalog serial is already shown, only _local and Trouble
                // change, which skips a repeat media prefetch and outside scan.
                if (Catalog.Channel != "local" || Catalog.Serial != local.Catalog.Serial)
                    Use(local.Catalog);
            }
            Changed();
        }
    }

    /// <summary>
    /// Guards _check, Checking, Online, Distrusted, Trouble and _local, along with the switch
    /// between sources.
    /// </summary>
    private readonly object _showing = new();

    // A typed catalog answers late sometimes, and whichever call asked last has
    // to win. Each caller holds its own token and keeps it private, so nothing
    // outside this class can cancel a check someone else is relying on.
    public Task SetSource(bool thisPC, string? builds = null)
    {
        lock (_showing)
        {
            // Cancels any pending check so a late online answer can't overwrite the source being
            // chosen now.
            _check?.Cancel();
            _check = null;
            Checking = false;

            Settings.ThisPC = thisPC;
            // Resolved against the current directory at the time of the call and stored as an
            // absolute path.
            if (builds != null) Settings.BuildsFolder = Path.GetFullPath(builds);
            Online = false;
            Distrusted = false;
            Trouble = null;
            _local = null;

            Catalog shown;
            // The online view shows its cache at once, or an empty catalog of that channel. This
            // PC shows an empty local catalog until ReadBuilds fills it.
            if (!thisPC)
            {
                shown = _store.Cached(Settings.Channel) ?? new() { Channel = Settings.Channel };
            }
            else
            {
                shown = new() { Channel = "local" };
            }

            Use(shown);
        }
        // Settings are saved and the next step started after the lock is released, so the folder
        // scan never runs while _showing is held.
        SaveSettings();
        // The online view returns the refresh task to await. The local read has already finished
        // by the time the completed task is returned.
        if (!thisPC) return Refresh();
        ReadBuilds();
        return Task.CompletedTask;
    }

    public async Task Refresh()
    {
        // This PC has nothing to fetch: its builds folder is read again, off the caller's thread.
        if (ThisPC) { await Task.Run(ReadBuilds).ConfigureAwait(false); return; }
        // Each call creates its own token source and replaces _check, which makes any earlier
        // pending call stale.
        CancellationTokenSource mine;
        lock (_showing)
        {
            _check?.Cancel();
            _check = mine = new();
            Checking = true;
            Changed();
        }

        // Applies a result only while _check is still this call's source. When a newer Refresh or
        // SetSource has replaced or cleared it, show returns early and the result is dropped
        // without calling Changed.
        void show(Action apply)
        {
            lock (_showing)
            {
                if (_check != mine) return;
                _check = null;
                Checking = false;
                apply();
            }
            Changed();
        }

        try
        {
            // ConfigureAwait(false) continues on the thread pool, which is why show takes the lock
            // itself.
            var c = await _store.Fetch(Settings.Channel, mine.Token).ConfigureAwait(false);
            show(() => { Online = true; Trouble = null; Distrusted = false; Use(c); });
        }
        catch (CatalogRejected e)
        {
            // A refused catalog leaves the previously shown catalog in place. It only sets the
            // flags and the reason.
            show(() =>
            {
                Online = false;
                Distrusted = true;
                Trouble = e.Message;
                _log($"Catalog refused ({e.Why}): {e.Message}");
            });
        }
        catch (Exception e)
        {
            // Any other failure also keeps the current catalog, marked offline with the message as
            // the reason.
            show(() => { Online = false; Distrusted = false; Trouble = e.Message; _log("Catalog: " + e.Message); });
        }
    }

    public Task SetChannel(string channel)
    {
        // Changing channel always switches to the online view, leaving this-PC mode.
        Settings.Channel = channel == "beta" ? "beta" : "stable";
        return SetSource(false);
    }

    // ---- State -------------------------------------------------------------

    public CatalogApp? Find(string id)
    {
        if (Catalog.Find(id) is { } c) return c;
        // A catalog with a typo in it must not take someone's app away from them.
        if (Registry.Find(id) is not { } i) return null;
        return new()
        {
            Id = i.Id, Name = i.Name, Tagline = ThisPC
                ? "Installed from the online gallery."
                : "No longer in the catalog. It still runs as before.",
            Version = i.Current.Version, UserData = i.UserData, Category = "", ComingSoon = true,
        };
    }

    /// <summary>The catalog, then anything installed that the catalog no longer
    /// lists. Nothing that was installed is ever taken away.</summary>
    public List<CatalogApp> Everything() =>
        [.. Registry.All.Where(i => Catalog.Find(i.Id) == null).Select(i => Find(i.Id)!), .. Catalog.Apps];

    /// <summary>
    /// The order decides the state. A local build beats everything. An active job beats the
    /// registry. For example, an installed 1.5 with catalog 2.0 shows UpdateAvailable only while
    /// CanInstall holds, and a locked premium app simply shows Installed.
    /// </summary>
    public AppState StateOf(CatalogApp a)
    {
        if (BuildOf(a.Id) != null) return AppState.Local;
        if (Queue.Find(a.Id) is { Active: true }) return AppState.Busy;
        if (Registry.Find(a.Id) is { } i)
            return CanInstall(a) && SemVer.IsNewer(a.Version, i.Current.Version)
                ? AppState.UpdateAvailable : AppState.Installed;
        // Checked after the hub's own installs: the same folder is this PC's.
        if (_outside.ContainsKey(a.Id)) return AppState.Outside;
        if (a.ComingSoon) return AppState.ComingSoon;
        if (a.Distribution == "external") return AppState.External;
        // Premium apps have no download for anyone who isn't unlocked. Said here,
        // not discovered as a failed install: the shop is where people get them.
        return CanInstall(a) ? AppState.NotInstalled : AppState.Locked;
    }

    /// <summary>Whether this PC is allowed to install it. Free apps always; premium
    /// apps only while the unlock is active; nothing while the catalog withholds a
    /// package outright. <see cref="Install"/> refuses exactly when this says no.</summary>
    public bool CanInstall(CatalogApp a) =>
        a.Package is not null && !a.ComingSoon &&
        (a.Distribution == "free" || a.Distribution == "premium" && IsUnlocked(a.Id));

    /// <summary>Something to play. Installed, a build here, or already there.</summary>
    public bool Has(string id) => BuildOf(id) != null || Registry.Find(id) != null || OutsideExe(id) != null;

    /// <summary>
    /// Only catalog apps are checked, so apps that are installed but no longer listed never appear
    /// here.
    /// </summary>
    public List<CatalogApp> Updates() =>
        [.. Catalog.Apps.Where(a => StateOf(a) == AppState.UpdateAvailable)];

    /// <summary>A copy that was here before this portal installed anything.</summary>
    public string? OutsideExe(string id) => _outside.GetValueOrDefault(id);

    // ---- Waiting -----------------------------------------------------------

    private sealed class WaitingList
    {
        public List<string> Apps { get; set; } = [];
    }

    /// <summary>
    /// Only active jobs are written. Write errors are logged, not thrown, because this runs from
    /// queue events and from Dispose.
    /// </summary>
    private void SaveQueue()
    {
        try
        {
            Json.Write(Paths.Queue, new WaitingList
            {
                Apps = [.. Queue.All.Where(j => j.Active).Select(j => j.AppId)],
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log(e.Message); }
    }

    /// <summary>Use the saved file, but only what it can vouch for: each entry is
    /// checked against <i>this</i> catalog, and anything already installed stays
    /// out. Nothing here can add an app that the catalog would refuse to list.</summary>
    private void RestoreQueue(Catalog online)
    {
        // A missing or unreadable file gives an empty list.
        var waiting = Json.Read<WaitingList>(Paths.Queue)?.Apps ?? [];
        foreach (var id in waiting)
        {
            var a = online.Find(id);
            if (a is null || !CanInstall(a)) continue;
            // For example, with a saved id whose catalog version is 2.0: installed 2.0 is skipped,
            // installed 1.0 is queued as a paused Update, and not installed at all is queued as a
            // paused Install. Nothing restored starts until Resume.
            if (Registry.Find(id)?.Current.Version != a.Version) Add(a, paused: true);
        }
    }

    /// <summary>
    /// The file name combines the id with the first 16 characters of the package hash, so a
    /// different package for the same app gets its own part file.
    /// </summary>
    private string PartOf(CatalogApp a) =>
        Path.Combine(Paths.Downloads, a.Id + "-" + a.Package!.Sha256[..16] + ".part");

    /// <summary>How much of the package is already here, so asking again carries on
    /// rather than downloading a second copy. Only where it could be the same file.</summary>
    private long Here(CatalogApp a)
    {
        // Capped at the package size. For example, a 120 MB part file for a 100 MB package reports
        // 100 MB. No file reports 0.
        var part = PartOf(a);
        return File.Exists(part) ? Math.Min(new FileInfo(part).Length, a.Package!.Size) : 0;
    }

    /// <summary>
    /// The job label compares versions: no registry entry means Install, the same version means
    /// Repair, and anything else means Update. The bytes already on disk are passed so progress
    /// starts from them.
    /// </summary>
    private void Add(CatalogApp a, bool paused)
    {
        var existing = Registry.Find(a.Id);
        Queue.Add(a, existing == null ? "Install" : existing.Current.Version == a.Version ? "Repair" : "Update",
            Here(a), paused);
    }

    /// <summary>Asking again leaves whatever is running alone. Free and harmless.</summary>
    public void Install(CatalogApp a)
    {
        // The message tells a locked premium app apart from every other refusal.
        if (!CanInstall(a))
            throw new InvalidOperationException(a.Distribution == "premium" && !a.ComingSoon
                ? a.Name + " has to be unlocked first."
                : a.Name + " can't be installed yet.");

        // Checked only on Windows and only when the catalog gives a positive minimum build.
        if (a.MinWindowsBuild > 0 && OperatingSystem.IsWindows()
            && Environment.OSVersion.Version.Build < a.MinWindowsBuild)
            throw new InvalidOperationException($"{a.Name} needs a newer Windows (build {a.MinWindowsBuild} or later).");

        // Returns before the running and space checks, so repeated requests for an active job do
        // nothing.
        if (Queue.Find(a.Id) is { Active: true }) return;
        // Checked here as well as after the download, so a running app is
        // never what we go and find out about. The download keeps what it
        // has; the swap is what waits.
        var existing = Registry.Find(a.Id);
        if (existing != null && Runner.IsRunning(existing))
            throw new InvalidOperationException(a.Name + " is running. Close it first.");
        // Somewhere along the way a package has to be written out, there again
        // when it is unpacked, and once more to switch it over. The note says
        // so rather than failing on a boundary that was never real.
        Installer.CheckSpace(a, AppsRoot, Paths.Downloads, Here(a));

        // Queued unpaused and saved at once, so the request survives a crash.
        Add(a, paused: false);
        SaveQueue();
    }

    /// <summary>
    /// Pausing doesn't rewrite the waiting file. Resume does.
    /// </summary>
    public void Pause(string id) => Queue.Pause(id);
    public void Resume(string id) { Queue.Resume(id); SaveQueue(); }

    /// <summary>Stop waiting, and throw away what was downloaded so far.</summary>
    public void Cancel(string id)
    {
        // Queue.Cancel gives back the job's app, or null when there was no job, in which case
        // there is nothing to delete.
        if (Queue.Cancel(id) is not { } a) return;
        SaveQueue();
        var part = PartOf(a);
        // Windows holds a file briefly after the stream on the worker is
        // closed, so this retries.
        for (var i = 0; i < 20; i++)
        {
            // Deletes the part file and its .json sidecar. A missing downloads folder ends the
            // loop. An IOException is retried up to 20 times, 25 ms apart, about half a second in
            // all, then given up without error.
            try { if (File.Exists(part)) File.Delete(part); File.Delete(part + ".json"); break; }
            catch (DirectoryNotFoundException) { break; }
            catch (IOException) { Thread.Sleep(25); }
        }
    }

    // ---- The work itself --------------------------------------------------

    /// <summary>Download to disk, then install. The queue has already decided this
    /// one may proceed; <paramref name="stop"/> lets it change its mind.</summary>
    private async Task FetchAndInstall(Job j, CatalogApp a, CancellationToken stop)
    {
        // The loop runs at most twice. `again` records that the one extra download has already
        // been spent.
        var part = PartOf(a);
        var again = false;
        while (true)
        {
            // Checked on every pass, credited with the bytes already in the part file.
            Installer.CheckSpace(a, AppsRoot, Paths.Downloads, Here(a));
            // A dead link keeps what it has, so the next Retry carries on
            // instead of starting over. A file that won't unpack is different:
            // the next copy down is probably better, so it is fetched once more.
            var done = await Web.Fetch(Web.Policy.Resolve(_base, a.Package!.Url), part, a.Package.Size,
                a.Package.Sha256, n => Queue.Progress(j, n), stop).ConfigureAwait(false);
            // Verified, and the network has no further say in it. Everything
            // from here is something we are choosing to do.
            Queue.BeginInstall(j, stop);
            // The same check again, because Retry waits longer than this and
            // means it: the place someone was inside has to be free before
            // anything is done to it.
            if (Registry.Find(a.Id) is { } busy && Runner.IsRunning(busy))
                throw new InvalidOperationException(a.Name + " is running. Close it, then choose Retry.");
            try
            {
                // Worked out before Install writes the registry, so AddShortcuts can choose
                // between adding shortcuts and refreshing them.
                var first = Registry.Find(a.Id) == null;
                // Uses _quit.Token rather than stop, so once installing has begun only disposing
                // the hub can cancel it, not the job.
                var installed = Installer.Install(a, part, AppsRoot,
                    (stage, share) => Queue.Stage(j, stage, share), _quit.Token);
                // Finished downloads are deleted as soon as the install succeeds.
                File.Delete(part);
                AddShortcuts(installed, first);
            }
            catch (PackageRejected ex)
            {
                File.Delete(part);
                // Rethrown unless the rejection is WrongHash or BadArchive, Fetch returned true,
                // and no retry has happened yet. For example, a first BadArchive calls StartOver
                // and loops, and a second one reaches the queue as a failure.
                if (ex.Why is not (Rejection.WrongHash or Rejection.BadArchive) || !done || again) throw;
                Queue.StartOver(j);
                again = true;
                continue;
            }
            break;
        }
    }

    /// <summary>On the worker only; never while holding any lock.</summary>
    private void AddShortcuts(InstalledApp a, bool first)
    {
        // Shell and file errors are logged, so a failed shortcut never fails an install that
        // already finished.
        try
        {
            // An update doesn't change where it lives.
            if (!first) { Shortcuts.Refresh(a); return; }
            if (Settings.MenuShortcut) Shortcuts.AddToMenu(a);
            // The desktop shortcut needs an explicit true. Null counts as off.
            if (Settings.DesktopShortcut == true) Shortcuts.AddToDesktop(a);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            _log("Shortcut: " + e.Message);
        }
    }

    /// <summary>Starts the build on this PC, the installed copy, or the copy that
    /// was already here, in that order.</summary>
    public void Launch(string id)
    {
        // A build already running is left alone without error.
        if (BuildOf(id) is { } build)
        {
            if (Runner.IsRunning(id)) return;
            if (!File.Exists(build.Exe))
                throw new InvalidOperationException("The build isn't there any more: " + build.Exe);
            // Marked before Start so AppClosed, which may fire on a worker, sees it. It is removed
            // if Start throws, so a later close of the installed copy isn't treated as a build
            // run.
            _fromBuild[id] = 0;
            try { Runner.Start(id, build.Exe); }
            catch
            {
                _fromBuild.TryRemove(id, out _);
                throw;
            }
            Changed();
            return;
        }

        // Only an install in progress blocks launching. A job that is still waiting or downloading
        // leaves the current version playable.
        if (Queue.Find(id) is { State: JobState.Installing })
            throw new InvalidOperationException("It is being updated. Give it a moment.");

        if (Registry.Find(id) is { } app)
        {
            Runner.Start(id, app.ExePath);
            // Written through Change, so the time is saved to disk under the registry lock, in
            // UTC.
            Registry.Change(() => app.LastPlayed = DateTime.UtcNow);
        }
        else if (OutsideExe(id) is { } exe)
        {
            // Outside copies are started, but nothing is recorded for them.
            Runner.Start(id, exe);
        }
        else
        {
            throw new InvalidOperationException("It isn't installed.");
        }
        Changed();
    }

    /// <summary>On the worker once the outcome is known. Never on the UI thread,
    /// so <see cref="Changed"/> is the thing the window listens to.</summary>
    private void AppClosed(string id, int code, TimeSpan ran)
    {
        // One of ours. The catalog and the registry have nothing to say about
        // something that was never installed, so there is no roll back or
        // "proven" for it: failing to start is just failing to start.
        if (_fromBuild.TryRemove(id, out _))
        {
            // A build run is only logged, and only when the exit code is nonzero.
            if (code != 0) _log($"{id}: the build on this PC closed with code {code} after {ran.TotalSeconds:0} s");
        }
        else
        {
            var app = Registry.Find(id);
            // A program is only judged if we are still waiting on its first
            // clean run. Anything after that is just using the app.
            if (app is { Current.Proven: false })
            {
                // For example, exit code 1 after 5 s raises StartedBadly, with the flag true when
                // a previous version exists. Exit code 1 after 30 s, or any exit code 0, marks the
                // version proven.
                if (code == 0 || ran > TimeSpan.FromSeconds(20))
                    Registry.Change(() => app.Current.Proven = true);
                else
                    StartedBadly?.Invoke(id, app.Previous != null);
            }
        }
        Changed();
    }

    /// <summary>
    /// Refuses while a job is Waiting, Downloading or Installing, or while the app runs. Other job
    /// states pass.
    /// </summary>
    private void MustBeIdle(InstalledApp a)
    {
        // A version still being fetched is not one to roll back to, and
        // must not be removed while it is being written.
        if (Queue.Find(a.Id) is { State: JobState.Waiting or JobState.Downloading or JobState.Installing })
            throw new InvalidOperationException(a.Name + " is being updated. Cancel that first.");
        if (Runner.IsRunning(a))
            throw new InvalidOperationException(a.Name + " is running. Close it first.");
    }

    public void RollBack(string id)
    {
        // An unknown id does nothing.
        if (Registry.Find(id) is not { } a) return;
        MustBeIdle(a);
        Installer.RollBack(id);
        // Refreshes the shortcuts using the entry read before the rollback, so they point at the
        // restored version.
        AddShortcuts(a, first: false);
        Changed();
    }

    public void Uninstall(string id)
    {
        if (Registry.Find(id) is not { } a) return;
        MustBeIdle(a);
        // The saved progress goes too, or the next app with this id would
        // inherit somebody else's download.
        Cancel(id);
        Installer.Uninstall(id);
        // Shortcuts go after the files. Failures are logged, so the uninstall still completes.
        try { Shortcuts.Remove(a); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { _log("Shortcut: " + e.Message); }
        Changed();
    }

    /// <summary>Opens the app's own folder. Nothing outside AppData is opened.</summary>
    public static string? UserDataFolder(string? relative)
    {
        // Returns null for a null path, a path SafePath rejects, or a folder that doesn't exist,
        // so callers open nothing in those cases.
        if (relative == null || !SafePath.IsUserData(relative)) return null;
        var p = SafePath.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), relative);
        return Directory.Exists(p) ? p : null;
    }

    public long ClearCache()
    {
        // In this-PC mode the shown catalog is the local one, so media is trimmed against both
        // cached online catalogs instead.
        var freed = Media.Trim(ThisPC
            ? new[] { _store.Cached("stable"), _store.Cached("beta") }.Where(c => c != null).ToArray()!
            : [Catalog]);

        // Finished downloads are never kept on purpose. A part-finished one is.
        var wanted = Queue.All.Where(j => j.Active).Select(j => j.AppId + "-").ToList();
        // Keeps any file whose name starts with an active job's id plus a hyphen, which covers the
        // part files and their .json sidecars. Files that can't be deleted are skipped and not
        // counted in freed.
        if (Directory.Exists(Paths.Downloads))
            foreach (var f in new DirectoryInfo(Paths.Downloads).GetFiles()
                         .Where(f => !wanted.Any(w => f.Name.StartsWith(w))))
            {
                try { var n = f.Length; f.Delete(); freed += n; }
                catch (IOException) { }
            }

        // A previous version is dropped only once the current one is proven, so a version that
        // hasn't yet started cleanly keeps its rollback. The size comes from the registry, not
        // from the disk.
        foreach (var a in Registry.All.Where(a => a.Previous != null && a.Current.Proven))
        {
            freed += a.Previous!.Size;
            Installer.DropPrevious(a.Id);
        }
        Changed();
        return freed;
    }

    public void Dispose()
    {
        // Shutdown cancels in-progress installs first, stops the queue before saving so the
        // waiting list is final, then disposes the network client.
        _quit.Cancel();
        Queue.Dispose();
        SaveQueue();
        Web.Dispose();
    }
}

/// <summary>
/// Every path derives from one root, resolved once, so data and apps sit side by side.
/// </summary>
public sealed class HubPaths
{
    /// <summary>Everything the hub keeps: the catalog, the cache and the settings.
    /// Apps live in <see cref="DefaultApps"/> or wherever the folder was changed to.</summary>
    public string Data { get; }
    public string DefaultApps { get; }

    public string Installed => Path.Combine(Data, "installed.json");
    public string Settings => Path.Combine(Data, "settings.json");
    public string Downloads => Path.Combine(Data, "downloads");
    public string Queue => Path.Combine(Data, "queue.json");
    public string Media => Path.Combine(Data, "cache", "media");
    /// <summary>
    /// Any channel other than "beta" maps to the stable cache folder.
    /// </summary>
    public string Catalog(string channel) => Path.Combine(Data, "cache", channel == "beta" ? "beta" : "stable");

    /// <param name="root">The folder that sits beside the portal program.</param>
    public HubPaths(string root)
    {
        // Resolve first, so anything derived from this is held to the same standard.
        root = Path.GetFullPath(root);
        Data = Path.Combine(root, "Portal");
        DefaultApps = Path.Combine(root, "Apps");
    }

    /// <summary>A folder under this user's local application data.</summary>
    public static string LocalRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Surreal");
}
