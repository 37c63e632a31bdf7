/*
 * Installing, updating, the downloads page, playing, going back, uninstalling and checking files,
 * driven through the window as the user drives it. The hub's side of each (files, records, part
 * files) is covered by the core's JobTests; these read what the window adds: the toasts, the
 * dialogs and the buttons of the downloads page. Linux starts an exe only with its execute bit,
 * which the tests set by hand (Fix.Executable), and the desktop question is answered "No thanks"
 * because shortcuts need COM.
 */
using BelveTo.Core;
using BelveTo.Core.Tests;
using BelveTo.Start;

namespace BelveTo.Tests;

public class InstallTests
{
    /// <summary>
    /// Open rewrites settings before the window starts. desktopAsked true stores false, as if the
    /// desktop question had been answered no, and false stores null so the dialog appears. limitKB
    /// 0 leaves the speed uncapped. It then waits up to 100 × 0.1 s for the catalog to load.
    /// </summary>
    static (Driver, App) Open(Fix fix, bool desktopAsked = true, int limitKB = 0)
    {
        var s = Json.Read<HubSettings>(new HubPaths(fix.Root).Settings);
        s.DesktopShortcut = desktopAsked ? false : null;
        s.BandwidthKB = limitKB;
        Json.Write(new HubPaths(fix.Root).Settings, s);
        var window = new Driver("--home=" + fix.Root, "--dev") { Out = TextWriter.Null };
        var boot = new Boot();
        window.Start(boot);
        var app = boot.GetChild<App>(0);
        for (int i = 0; i < 100 && app.Hub.Catalog.Apps.Count == 0; i++) window.Wait(0.1);
        return (window, app);
    }

    static void Until(Driver window, Func<List<string>, bool> ok)
    {
        // This waits up to 150 × 0.1 s, about 15 s. On failure the assert message is the whole
        // window text.
        for (int i = 0; i < 150 && !ok(window.Show()); i++) window.Wait(0.1);
        Assert.True(ok(window.Show()), string.Join("\n", window.Show()));
    }

    static void Until(Driver window, string line) => Until(window, s => s.Contains(line));

    /// <summary>
    /// After "close" it waits 2 s for the window to finish, and the exit code must be 0.
    /// </summary>
    static void Close(Driver window) { window.Run("close"); window.Wait(2); Assert.Equal(0, window.Finish()); }

    /// <summary>
    /// Ctrl+2 opens the library, where each app is clicked by its name.
    /// </summary>
    static void Page(Driver window, string name) { window.Run("key ctrl+2"); window.Run("click " + name); }

    /// <summary>Alpha installed at 1.0.0, then updated through the hub to <paramref name="version"/>.</summary>
    static async Task Updated(Fix fix, string version, int exit)
    {
        var hub = await fix.Installed(("alpha", 0));
        fix.Publish(2, Fix.App("alpha", version, fix.Pack("alpha", version, exit)));
        await hub.Refresh();
        hub.Install(hub.Catalog.Find("alpha")!);
        Assert.Equal(JobState.Done, await fix.Wait(hub, "alpha"));
        hub.Dispose();
    }

    [Fact]
    public void Install_FromTheAppPage_AsksAboutTheDesktopOnce_ThenToastsWithPlay()
    {
        using var fix = new Fix();
        fix.Publish(1, Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")));
        // With desktopAsked false, DesktopShortcut is null, so this install shows the desktop
        // question.
        var (window, app) = Open(fix, desktopAsked: false);
        Page(window, "App alpha");
        window.Run("click Install, App alpha");
        Assert.Contains("[Label] Shortcuts on your desktop?", window.Show());
        window.Run("click No thanks");
        Until(window, "[Label] App alpha is installed.");
        // "No thanks" is saved as false, so the question is not asked again.
        Assert.False(Json.Read<HubSettings>(app.Hub.Paths.Settings).DesktopShortcut);
        // The exe is an unpacked file with no execute bit, so Play would fail on Linux without
        // this.
        Fix.Executable(app.Hub.Registry.Find("alpha")!.ExePath);
        window.Run("click Play");   // the toast's
        Until(window, "[Label] Opening App alpha…");
        Close(window);
    }

    [Fact]
    public async Task Update_All_ToastsTheNewVersion()
    {
        using var fix = new Fix();
        (await fix.Installed(("alpha", 0))).Dispose();
        // The serial-2 catalog offers 1.1.0 before the window opens, so the check at start finds
        // the update without a key press.
        fix.Publish(2, Fix.App("alpha", "1.1.0", fix.Pack("alpha", "1.1.0")));
        var (window, app) = Open(fix);
        Until(window, "[Label] There is an update for App alpha.");
        window.Run("key ctrl+3");
        // The downloads page shows the version step.
        Assert.Contains(window.Show(), l => l.StartsWith("[Label] 1.0.0 to 1.1.0, "));
        window.Run("click Update all");
        Until(window, "[Label] App alpha is now version 1.1.0.");
        Assert.Contains("[Label] Updated", window.Show());
        // The replaced 1.0.0 stays as Previous, which going back needs.
        Assert.Equal("1.0.0", app.Hub.Registry.Find("alpha")!.Previous?.Version);
        Close(window);
    }

    [Fact]
    public void Downloads_PauseResumeCancel_RetryAFailure_PlayAndClear()
    {
        using var fix = new Fix();
        // The big package is paired with a 100 KB a second cap (limitKB 100), which keeps its
        // download going long enough to pause, resume and cancel it mid-way.
        fix.Publish(1, Fix.App("big", "1.0.0", fix.Pack("big", "1.0.0", data: 400_000)), Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")));
        var (window, app) = Open(fix, limitKB: 100);
        Page(window, "App big");
        window.Run("click Install, App big");
        window.Run("key ctrl+3");
        // " a second, " appears only in the speed text, so the download has started.
        Until(window, s => s.Any(l => l.Contains(" a second, ")));
        window.Run("click Pause");
        Until(window, s => s.Contains("[Button] Resume") && s.Any(l => l.StartsWith("[Label] Paused at ")));
        window.Run("click Resume");
        Until(window, "[Button] Pause");
        window.Run("click Cancel");
        Until(window, "[Label] Stopped fetching App big.");
        // Part-file removal may lag the label, so a short wait comes before the folder is checked.
        window.Wait(0.3);
        Assert.Empty(Directory.GetFiles(app.Hub.Paths.Downloads, "big-*"));

        var served = Path.Combine(fix.Site, "alpha-1.0.0.zip");
        // With the zip moved away the server answers 404, so the job fails and offers Retry.
        // Moving it back lets Retry succeed.
        File.Move(served, served + ".away");
        Page(window, "App alpha");
        window.Run("click Install, App alpha");
        window.Run("key ctrl+3");
        Until(window, "[Button] Retry");
        Assert.Contains(window.Show(), l => l.StartsWith("[Label] ") && l.Contains("404"));
        File.Move(served + ".away", served);
        window.Run("click Retry");
        Until(window, "[Label] Installed");
        Fix.Executable(app.Hub.Registry.Find("alpha")!.ExePath);
        window.Run("click Play");
        Until(window, "[Label] Opening App alpha…");
        // Clearing finished entries, with nothing running and nothing to update, leaves the
        // empty-page text.
        window.Run("click Clear finished");
        Until(window, "[Label] Nothing is being downloaded, and everything is up to date.");
        Close(window);
    }

    [Fact]
    public async Task Play_EnterOnACard_RunsIt_AndWhileItRunsItCantBeUninstalled()
    {
        using var fix = new Fix();
        // The script sleeps 2 s, long enough to try uninstalling while it runs.
        var exe = "#!/bin/sh\nsleep 2\n"u8.ToArray();
        var zip = Fix.Zip(("app.exe", exe));
        File.WriteAllBytes(Path.Combine(fix.Site, "nap.zip"), zip);
        // Hash, Size and InstalledSize are taken from the real bytes so the package passes every
        // check.
        fix.Publish(1, Fix.App("nap", "1.0.0", new() { Url = "nap.zip", Sha256 = Package.HashBytes(zip), Size = zip.Length, InstalledSize = exe.Length, Exe = "app.exe" }));
        var hub = fix.Open();
        await hub.Refresh();
        hub.Install(hub.Catalog.Find("nap")!);
        Assert.Equal(JobState.Done, await fix.Wait(hub, "nap"));
        hub.Dispose();
        // The hub was disposed above, so the execute bit is set on the installed file before the
        // window opens.
        Fix.Executable(Path.Combine(hub.AppsRoot, "nap", "app.exe"));
        var (window, app) = Open(fix);
        // Two presses of down move focus from the top of home onto the first card, as in the
        // keyboard test.
        window.Run("key down");
        window.Run("key down");
        Assert.Contains(window.Show(), l => l.StartsWith("[PortalCard] App nap") && l.EndsWith("(focused)"));
        window.Run("key enter");
        Assert.Contains("[Label] Opening App nap…", window.Show());
        Page(window, "App nap");
        Assert.Contains("[Button] Running, App nap (disabled)", window.Show());
        window.Run("click Uninstall");
        // Focus is on the dialog's Uninstall, so enter confirms, and the hub refuses while the app
        // runs.
        window.Run("key enter");   // the dialog's Uninstall has the focus
        Until(window, "[Label] App nap is running. Close it first.");
        // Play comes back once the 2-second script exits.
        Until(window, "[Button] Play, App nap");
        // A run that ended well stamps LastPlayed and marks the current version Proven.
        Assert.True(app.Hub.Registry.Find("nap") is { LastPlayed: not null, Current.Proven: true });
        Close(window);
    }

    [Fact]
    public async Task StartedBadly_OffersTheEarlierVersion_AndGoBackSwapsAgain()
    {
        using var fix = new Fix();
        // Version 2.0.0 exits with code 1, which the window reports as a bad start with Go back
        // offered.
        await Updated(fix, "2.0.0", exit: 1);
        var (window, app) = Open(fix);
        Fix.Executable(app.Hub.Registry.Find("alpha")!.ExePath);
        Page(window, "App alpha");
        window.Run("click Play, App alpha");
        Until(window, "[Label] App alpha 2.0.0 didn't start");
        window.Run("click Go back");
        Until(window, "[Label] App alpha is back at version 1.0.0.");
        window.Run("click Go back to 2.0.0");
        Assert.Contains("[Label] Go back to App alpha 2.0.0?", window.Show());
        // Going back swaps Current and Previous, so the second swap returns to 2.0.0 with 1.0.0
        // kept as Previous.
        window.Run("click Go back");
        Until(window, "[Label] App alpha is back at version 2.0.0.");
        Assert.Equal(("2.0.0", "1.0.0"), (app.Hub.Registry.Find("alpha")!.Current.Version, app.Hub.Registry.Find("alpha")!.Previous?.Version));
        Close(window);
    }

    [Fact]
    public async Task Uninstall_SaysTheSizeFreed_ThenAsksAboutTheSaves()
    {
        using var fix = new Fix();
        // Environment variables are process-wide, so the old values are saved here and restored in
        // finally.
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(fix.Root, "config"));
        // Saves then live under fix.Root/config, and the recycle bin under fix.Root/data/Trash,
        // the freedesktop layout.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(fix.Root, "data"));
        try
        {
            var alpha = Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0"));
            alpha.UserData = "Godot/app_userdata/Alpha";
            fix.Publish(1, alpha);
            var hub = fix.Open();
            await hub.Refresh();
            hub.Install(hub.Catalog.Find("alpha")!);
            Assert.Equal(JobState.Done, await fix.Wait(hub, "alpha"));
            hub.Dispose();
            var saves = Directory.CreateDirectory(Path.Combine(fix.Root, "config", "Godot", "app_userdata", "Alpha")).FullName;
            // Five characters make 5 bytes, which the dialog shows as "5 B".
            File.WriteAllText(Path.Combine(saves, "save"), "12345");
            var (window, app) = Open(fix);
            Page(window, "App alpha");
            window.Run("click Uninstall");
            Assert.Contains($"[Label] This removes the app and frees {Words.Bytes(alpha.Package!.InstalledSize)}. Your saves and settings aren't touched.", window.Show());
            window.Run("key enter");
            Until(window, "[Label] App alpha is uninstalled. Keep its saves and settings?");
            Assert.Contains("[Label] They take 5 B. If you keep them, everything is as you left it when you install App alpha again.", window.Show());
            window.Run("click Move them to the recycle bin");
            Until(window, "[Label] The saves and settings are in the recycle bin.");
            // The saves folder is moved into Trash/files under its own name, Alpha.
            Assert.True(Directory.Exists(Path.Combine(fix.Root, "data", "Trash", "files", "Alpha")));
            Assert.False(Directory.Exists(Path.Combine(app.Hub.AppsRoot, "alpha")));
            Assert.Null(app.Hub.Registry.Find("alpha"));
            Close(window);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    [Fact]
    public async Task Verify_SaysAllIsWell_OrNamesTheDamage_WithRepairOrOpenFolder()
    {
        using var fix = new Fix();
        (await fix.Installed(("alpha", 0))).Dispose();
        var (window, app) = Open(fix);
        var data = Path.Combine(app.Hub.AppsRoot, "alpha", "data.bin");
        Page(window, "App alpha");
        window.Run("click Verify files");
        // The package holds two files (Verify counts them), and one byte appended to data.bin
        // damages it.
        Until(window, "[Label] All 2 files of App alpha are as they should be.");
        File.AppendAllText(data, "x");
        window.Run("click Verify files");
        Until(window, "[Label] App alpha is damaged");
        Assert.Contains("[Label] One file is damaged or missing.", window.Show());
        Assert.Contains(window.Show(), l => l.StartsWith("[Label] One file is damaged or missing, data.bin for example."));
        window.Run("click Repair");
        Until(window, "[Label] App alpha is repaired.");
        // After Repair, Verify of alpha finds nothing wrong.
        Assert.Empty(app.Hub.Installer.Verify("alpha"));

        // The serial-2 catalog lists only beta, so after F5 alpha is out of the catalog.
        fix.Publish(2, Fix.App("beta", "1.0.0", fix.Pack("beta", "1.0.0")));
        window.Run("key f5");
        Until(window, "[Label] No longer in the catalog. It still runs as before.");
        File.Delete(data);
        window.Run("click Verify files");
        // With nothing to fetch again, Repair cannot be offered, and focus goes to Open folder
        // instead.
        Until(window, "[Label] One file is damaged or missing, and the app isn't in the catalog to fetch again.");
        Assert.Contains("[Button] Open folder (focused)", window.Show());
        Close(window);
    }
}
