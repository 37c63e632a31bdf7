/*
 * One test for each job the core carries, started through HubService the way the window starts it,
 * against the stand-in catalog server.
 */
using System.Text.Json;

namespace BelveTo.Core.Tests;

/// <summary>
/// Each test builds its own Fix, with a fresh data root and a catalog server on a free port,
/// publishes a signed catalog and drives a HubService through one job: Refresh, Install, Launch,
/// RollBack, Pause and Resume, Cancel, Uninstall, Verify or SetSource. Results are checked on the
/// live hub and also on disk, through a new Registry over Paths.Installed or a second f.Open over
/// the same root. Several tests dispose the first hub and open another to show what a restart
/// keeps. Waits poll the job queue through Fix.Wait and Fix.Until, which fail after 30 seconds and
/// print the hub's log.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task CheckCatalog_FreshThenKeptWhenTheServerIsGone()
    {
        using var f = new Fix();
        // Serial 3 is what the second hub must show from disk before it fetches anything.
        f.Publish(3, Fix.App("alpha", "1.0.0", f.Pack("alpha", "1.0.0")));
        var hub = f.Open();
        await hub.Refresh();
        Assert.True(hub.Online);
        Assert.Null(hub.Trouble);
        Assert.NotNull(hub.Catalog.Find("alpha"));
        hub.Dispose();

        // With the server closed, Refresh can't reach it: the hub goes offline with Trouble set
        // but is not Distrusted, because nothing was refused, and it keeps showing the catalog it
        // had.
        f.StopServer();
        var again = f.Open();
        Assert.Equal(3, again.Catalog.Serial);
        Assert.NotNull(again.Catalog.Find("alpha"));
        await again.Refresh();
        Assert.False(again.Online);
        Assert.False(again.Distrusted);
        Assert.NotNull(again.Trouble);
        Assert.NotNull(again.Catalog.Find("alpha"));
    }

    [Theory]
    [InlineData("byte")]
    [InlineData("replay")]
    [InlineData("channel")]
    public async Task CheckCatalog_RefusesAChangedReplayedOrOtherChannelCatalog(string how)
    {
        using var f = new Fix();
        var app = Fix.App("alpha", "1.0.0", f.Pack("alpha", "1.0.0"));
        // In the "channel" case serial 5 is signed for beta, so the signature holds but the
        // channel differs from the stable one the hub reads.
        f.Publish(5, how == "channel" ? "beta" : "stable", app);
        var hub = f.Open();
        // In the "replay" case serial 5 is accepted first; then serial 4 is published with a valid
        // signature, lower than the serial already held.
        if (how == "replay")
        {
            await hub.Refresh();
            Assert.True(hub.Online);
            f.Publish(4, app);
        }
        var file = Path.Combine(f.Site, "catalog.json");
        // In the "byte" case one letter of the signed JSON changes after signing, so the file
        // still parses but no longer matches catalog.json.sig.
        if (how == "byte") File.WriteAllBytes(file, Fix.Edit(File.ReadAllBytes(file), "App alpha", "App alphA"));

        await hub.Refresh();
        Assert.True(hub.Distrusted);
        Assert.False(hub.Online);
        Assert.NotNull(hub.Trouble);
        // A refused catalog never replaces the one shown, nor the one kept.
        Assert.Equal(how == "replay" ? 5 : 0, hub.Catalog.Serial);
        // Serial 0 means no catalog was ever accepted; only "replay" had one, serial 5, from its
        // first Refresh.
        Assert.Equal(how == "replay" ? 5 : 0, f.Open().Catalog.Serial);
    }

    [Fact]
    public async Task Install_PutsFilesAndRecord_ThenPlays()
    {
        using var f = new Fix();
        // Installed publishes alpha at 1.0.0, refreshes, installs it and waits for JobState.Done.
        var hub = await f.Installed(("alpha", 0));
        var exe = Path.Combine(hub.AppsRoot, "alpha", "app.exe");
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(hub.AppsRoot, "alpha", "data.bin")));
        Assert.Equal("1.0.0", new Registry(hub.Paths.Installed).Find("alpha")?.Current.Version);
        // No *.part file may be left in Downloads once the install is done.
        Assert.Empty(Directory.GetFiles(hub.Paths.Downloads, "*.part"));
        Assert.Equal(AppState.Installed, hub.StateOf(hub.Catalog.Find("alpha")!));

        // The zip carries no execute bit, so the script must be marked before Launch on Linux.
        Fix.Executable(exe);
        // Subscribing before Launch means the Closed event can't fire before anything listens.
        var closed = Fix.Closed(hub);
        hub.Launch("alpha");
        Assert.Equal(("alpha", 0), await closed);
        var saved = new Registry(hub.Paths.Installed).Find("alpha")!;
        // A run that closes with code 0 marks the current version Proven and sets LastPlayed, both
        // read back from disk.
        Assert.True(saved.Current.Proven);
        Assert.NotNull(saved.LastPlayed);
    }

    /// <summary>Alpha installed at 1.0.0 (exits 0), then updated to 2.0.0 (exits 1).</summary>
    private static async Task<HubService> Updated(Fix f)
    {
        var hub = await f.Installed(("alpha", 0));
        // Serial 2 carries 2.0.0, whose script exits 1; with 1.0.0 installed, StateOf reports
        // UpdateAvailable and Install on the same id runs the update.
        f.Publish(2, Fix.App("alpha", "2.0.0", f.Pack("alpha", "2.0.0", exit: 1)));
        await hub.Refresh();
        var app = hub.Catalog.Find("alpha")!;
        Assert.Equal(AppState.UpdateAvailable, hub.StateOf(app));
        hub.Install(app);
        Assert.Equal(JobState.Done, await f.Wait(hub, "alpha"));
        return hub;
    }

    [Fact]
    public async Task Update_KeepsTheEarlierVersion()
    {
        using var f = new Fix();
        var hub = await Updated(f);
        var saved = new Registry(hub.Paths.Installed).Find("alpha")!;
        Assert.Equal(("2.0.0", "1.0.0"), (saved.Current.Version, saved.Previous?.Version));
        // The earlier version's files sit under AppsRoot/.previous/alpha, the new ones under
        // AppsRoot/alpha.
        Assert.Contains("exit 0", File.ReadAllText(Path.Combine(hub.AppsRoot, ".previous", "alpha", "app.exe")));
        Assert.Contains("exit 1", File.ReadAllText(Path.Combine(hub.AppsRoot, "alpha", "app.exe")));
    }

    [Fact]
    public async Task StartedBadly_ThenRollBackSwapsTheVersions()
    {
        using var f = new Fix();
        var hub = await Updated(f);
        var exe = Path.Combine(hub.AppsRoot, "alpha", "app.exe");
        Fix.Executable(exe);
        // Version 2.0.0 exits with code 1, and the hub reports StartedBadly with canGoBack true,
        // since 1.0.0 is kept as Previous.
        var badly = new TaskCompletionSource<(string, bool)>();
        hub.StartedBadly += (id, canGoBack) => badly.TrySetResult((id, canGoBack));
        hub.Launch("alpha");
        Assert.Equal(("alpha", true), await badly.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // RollBack exchanges Current and Previous in the record and in the folders, so the same
        // exe path now holds the exit 0 script.
        hub.RollBack("alpha");
        var saved = new Registry(hub.Paths.Installed).Find("alpha")!;
        Assert.Equal(("1.0.0", "2.0.0"), (saved.Current.Version, saved.Previous?.Version));
        Assert.Contains("exit 0", File.ReadAllText(exe));
        Assert.Contains("exit 1", File.ReadAllText(Path.Combine(hub.AppsRoot, ".previous", "alpha", "app.exe")));
    }

    /// <summary>A 400 KB package at 100 KB/s, asked for and caught once its first bytes are on disk.</summary>
    private static async Task<HubService> Slow(Fix f)
    {
        // 400,000 noise bytes stored without compression make a zip just over 400 KB, which at
        // BandwidthKB 100 takes about four seconds: time to catch the job mid-download.
        f.Publish(1, Fix.App("big", "1.0.0", f.Pack("big", "1.0.0", data: 400_000)));
        var hub = f.Open();
        await hub.Refresh();
        // The limit is set and saved before Install is called.
        hub.Settings.BandwidthKB = 100;
        hub.SaveSettings();
        hub.Install(hub.Catalog.Find("big")!);
        await f.Until(() => hub.Queue.Find("big") is { State: JobState.Downloading, Done: > 0 });
        return hub;
    }

    [Fact]
    public async Task Download_PausedMidway_ResumesFromItsBytesAfterARestart()
    {
        using var f = new Fix();
        var hub = await Slow(f);
        hub.Pause("big");
        Assert.Equal(JobState.Paused, hub.Queue.Find("big")!.State);
        await Task.Delay(300);   // the worker lets go of the part file
        var part = Assert.Single(Directory.GetFiles(hub.Paths.Downloads, "*.part"));
        var held = new FileInfo(part).Length;
        // The part file must hold at least one byte and less than the whole package, so it is a
        // real partial download.
        Assert.InRange(held, 1, hub.Catalog.Find("big")!.Package!.Size - 1);
        // The part's sidecar, its name plus ".json", sits beside it.
        Assert.True(File.Exists(part + ".json"));

        // The server's copy loses the bytes the part file holds: only a download that carries on
        // from them, with a Range, still comes out whole.
        var served = Path.Combine(f.Site, "big-1.0.0.zip");
        // The length stays the same, so Size still matches; only the hash against Sha256 shows
        // whether the leading zeros were downloaded again.
        File.WriteAllBytes(served, [.. new byte[held], .. File.ReadAllBytes(served)[(int)held..]]);
        // A paused download survives a restart, still paused.
        hub.Dispose();
        var again = f.Open();
        // The new hub reads the queue back from disk and shows the job as paused, not running.
        Assert.Equal(JobState.Paused, again.Queue.Find("big")?.State);
        again.Resume("big");
        Assert.Equal(JobState.Done, await f.Wait(again, "big"));
        Assert.NotNull(again.Registry.Find("big"));
    }

    [Fact]
    public async Task Cancel_DeletesThePartAndItsSidecar()
    {
        using var f = new Fix();
        var hub = await Slow(f);
        Assert.NotEmpty(Directory.GetFiles(hub.Paths.Downloads));
        // Cancel drops the job from the queue at once.
        hub.Cancel("big");
        Assert.Null(hub.Queue.Find("big"));
        await Task.Delay(300);
        // Both the part and its sidecar are gone once the 300 ms have passed.
        Assert.Empty(Directory.GetFiles(hub.Paths.Downloads));
        Assert.Equal(AppState.NotInstalled, hub.StateOf(hub.Catalog.Find("big")!));
    }

    [Fact]
    public async Task Uninstall_RemovesFolderAndRecord()
    {
        using var f = new Fix();
        var hub = await f.Installed(("alpha", 0));
        // Uninstall removes the app folder and the saved record, and StateOf falls back to
        // NotInstalled.
        hub.Uninstall("alpha");
        Assert.False(Directory.Exists(Path.Combine(hub.AppsRoot, "alpha")));
        Assert.Null(new Registry(hub.Paths.Installed).Find("alpha"));
        Assert.Equal(AppState.NotInstalled, hub.StateOf(hub.Catalog.Find("alpha")!));
    }

    [Fact]
    public async Task Verify_NamesAChangedFile()
    {
        using var f = new Fix();
        var hub = await f.Installed(("alpha", 0));
        // Verify returns the names of files that differ from the installed package; right after
        // install the list is empty.
        Assert.Empty(hub.Installer.Verify("alpha"));
        // One added byte changes data.bin's size and content, so only that name comes back.
        File.AppendAllText(Path.Combine(hub.AppsRoot, "alpha", "data.bin"), "x");
        Assert.Equal(["data.bin"], hub.Installer.Verify("alpha"));
    }

    [Fact]
    public async Task Start_MendsAnInterruptedUpdate_AndForgetsALostApp()
    {
        using var f = new Fix();
        var hub = await f.Installed(("alpha", 0), ("beta", 0), ("gamma", 0));
        var (alpha, gamma) = (hub.Registry.Find("alpha")!, hub.Registry.Find("gamma")!);
        hub.Dispose();
        // An update cut off right after the old folder was set aside: only its tagged copy is left.
        Directory.CreateDirectory(Path.Combine(hub.AppsRoot, ".staging"));
        // The tagged copy is named id.old. followed by Current.InstalledAt in ticks, under
        // AppsRoot/.staging.
        Directory.Move(alpha.Folder, Path.Combine(hub.AppsRoot, ".staging", $"alpha.old.{alpha.Current.InstalledAt.Ticks}"));
        // And one whose files are gone, with nothing to go back to.
        Directory.Delete(Path.Combine(hub.AppsRoot, "beta"), true);
        // And one whose tagged copy can't be moved back, a file being in its place: kept for the next start.
        var aside = Path.Combine(hub.AppsRoot, ".staging", $"gamma.old.{gamma.Current.InstalledAt.Ticks}");
        Directory.Move(gamma.Folder, aside);
        File.WriteAllText(gamma.Folder, "in the way");

        // Opening mends what it finds: alpha moves back at 1.0.0, beta's record is dropped and its
        // catalog name listed in Forgotten, and gamma's tagged copy stays in .staging.
        var again = f.Open();
        Assert.True(File.Exists(Path.Combine(again.AppsRoot, "alpha", "app.exe")));
        Assert.Equal("1.0.0", again.Registry.Find("alpha")?.Current.Version);
        Assert.Equal(["App beta"], again.Forgotten);
        Assert.Null(new Registry(again.Paths.Installed).Find("beta"));
        Assert.Equal([aside], Directory.GetDirectories(Path.Combine(again.AppsRoot, ".staging")));
        again.Dispose();
        // With the file gone, the next Open moves gamma back and .staging ends up empty.
        File.Delete(gamma.Folder);
        Assert.True(File.Exists(f.Open().Registry.Find("gamma")!.ExePath));
        Assert.Empty(Directory.GetDirectories(Path.Combine(again.AppsRoot, ".staging")));
    }

    /// <summary>
    /// Builds a folder builds/id holding app.json and, if exe is true, an id.exe script; the exe
    /// path comes back either way.
    /// </summary>
    private static string Build(string builds, string id, bool exe)
    {
        Directory.CreateDirectory(Path.Combine(builds, id));
        // Written by hand, so a comment and a trailing comma are allowed.
        File.WriteAllText(Path.Combine(builds, id, "app.json"),
            $"{{ // {id}\n \"Name\": \"Build {id}\", \"tagline\": \"Made here.\", \"category\": \"games\", \"version\": \"1.0.0\", }}");
        var path = Path.Combine(builds, id, id + ".exe");
        if (exe) File.WriteAllText(path, "#!/bin/sh\nexit 0\n");
        return path;
    }

    [Fact]
    public async Task ThisPC_ShowsTheBuilds_AndRefreshReadsThemAgain()
    {
        using var f = new Fix();
        f.Publish(1, Fix.App("alpha", "1.0.0", f.Pack("alpha", "1.0.0")));   // online, and not to be fetched
        var builds = Path.Combine(f.Root, "builds");
        var ready = Build(builds, "ready", exe: true);
        Build(builds, "later", exe: false);
        // The builds folder also holds a hub.json of its own.
        File.WriteAllText(Path.Combine(builds, "hub.json"), "{}");
        var hub = f.Open();

        // Once the source is the builds folder, a build with its exe is Local, one without is
        // ComingSoon, and NoBuild explains the second.
        await hub.SetSource(true, builds);
        Assert.Equal(AppState.Local, hub.StateOf(hub.Catalog.Find("ready")!));
        Assert.Equal(AppState.ComingSoon, hub.StateOf(hub.Catalog.Find("later")!));
        Assert.Contains("no build", hub.NoBuild("later"));
        Assert.Null(hub.Trouble);
        Fix.Executable(ready);
        var closed = Fix.Closed(hub);
        hub.Launch("ready");
        Assert.Equal(("ready", 0), await closed);

        // Refresh reads the builds folder again: the channel is "local", the new build appears,
        // the served alpha does not, the hub stays offline and no stable catalog is written.
        Build(builds, "fresh", exe: true);
        await hub.Refresh();
        Assert.Equal("local", hub.Catalog.Channel);
        Assert.NotNull(hub.Catalog.Find("fresh"));
        Assert.Null(hub.Catalog.Find("alpha"));
        Assert.False(hub.Online);
        Assert.False(File.Exists(Path.Combine(hub.Paths.Catalog("stable"), "catalog.json")));
    }

    [Fact]
    public void SignThenOpen_RefusesAChangedCatalogOrSignature()
    {
        using var f = new Fix();
        f.Publish(7, Fix.App("alpha", "1.0.0", f.Pack("alpha", "1.0.0")));
        var json = File.ReadAllBytes(Path.Combine(f.Site, "catalog.json"));
        var sig = File.ReadAllBytes(Path.Combine(f.Site, "catalog.json.sig"));
        // An untouched pair opens and yields serial 7.
        Assert.Equal(7, SignedCatalog.Open(json, sig, Fix.Keys, "stable").Serial);

        // The signature file is JSON whose "signature" value is base64; flipping one bit of byte
        // 10 and re-encoding leaves a file that still parses.
        var file = JsonSerializer.Deserialize<Dictionary<string, string>>(sig)!;
        var raw = Convert.FromBase64String(file["signature"]);
        raw[10] ^= 1;
        file["signature"] = Convert.ToBase64String(raw);
        var badSig = JsonSerializer.SerializeToUtf8Bytes(file);
        // Either an edited catalog under its original signature or the original catalog under the
        // flipped signature throws CatalogRejected with BadSignature.
        foreach (var (c, s) in new[] { (Fix.Edit(json, "App alpha", "App alphA"), sig), (json, badSig) })
            Assert.Equal(Rejection.BadSignature,
                Assert.Throws<CatalogRejected>(() => SignedCatalog.Open(c, s, Fix.Keys, "stable")).Why);
    }
}
