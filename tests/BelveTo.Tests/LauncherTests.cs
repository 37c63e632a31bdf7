/*
 * Starting the launcher, checking the catalog, browsing the gallery, the settings and the keyboard,
 * driven through the window as the user drives it: keys and clicks in, what the window shows and
 * what lands in settings.json out. The hub's own catalog check is covered by the core's JobTests.
 */
using BelveTo.Core;
using BelveTo.Core.Tests;
using BelveTo.Start;
using BelveTo.Stubs;
using BelveTo.Ui;
using NorreDex.Gallery;

namespace BelveTo.Tests;

public class LauncherTests
{
    /// <summary>
    /// Unlike the install tests' Open, this one leaves settings as the Fix wrote them, and extra
    /// arguments follow the usual two.
    /// </summary>
    static (Driver, App) Open(Fix fix, params string[] args)
    {
        var window = new Driver(["--home=" + fix.Root, "--dev", .. args]) { Out = TextWriter.Null };
        var boot = new Boot();
        window.Start(boot);
        return (window, boot.GetChild<App>(0));
    }

    static void Until(Driver window, Func<List<string>, bool> ok)
    {
        for (int i = 0; i < 150 && !ok(window.Show()); i++) window.Wait(0.1);
        Assert.True(ok(window.Show()), string.Join("\n", window.Show()));
    }

    static void Until(Driver window, string line) => Until(window, s => s.Contains(line));

    static void Close(Driver window) { window.Run("close"); window.Wait(2); Assert.Equal(0, window.Finish()); }

    /// <summary>
    /// This reads settings.json from disk to show what was saved, not what the window holds.
    /// </summary>
    static HubSettings Saved(Fix fix) => Json.Read<HubSettings>(new HubPaths(fix.Root).Settings);

    static MediaRef Picture(Fix fix, string name)
    {
        // The stand-in reads a PNG's size from its header.
        byte[] png = [0x89, .. "PNG\r\n\u001a\n\0\0\0\rIHDR"u8, 0, 0, 1, 0, 0, 0, 0, 144, 8, 2, 0, 0, 0];
        // The file sits beside the catalog on the test site. Its real hash and length go into the
        // MediaRef, which the download is checked against.
        File.WriteAllBytes(Path.Combine(fix.Site, name), png);
        return new() { Url = name, Sha256 = Package.HashBytes(png), Size = png.Length };
    }

    static void Publish(Fix fix, string file, string channel, params CatalogApp[] apps)
    {
        // Serial 1 with one "games" category and alpha featured. The file name lets a channel
        // catalog such as catalog-beta.json sit beside the stable one.
        File.WriteAllBytes(Path.Combine(fix.Site, file), new Catalog { Channel = channel, Serial = 1, Issued = DateTime.UtcNow,
            Categories = [new() { Id = "games", Name = "Games" }], Featured = ["alpha"], Apps = [.. apps] }.ToBytes());
        // Signing follows every write. An edited catalog fails the check, as the F5 test shows.
        CatalogServer.Sign(fix.Site);
    }

    [Fact]
    public async Task Start_OpensThePageAskedFor_AndNamesAForgottenApp()
    {
        using var fix = new Fix();
        var hub = await fix.Installed(("alpha", 0));
        hub.Dispose();
        // The app folder is removed while the registry still lists alpha, so at start the launcher
        // reports it as missing.
        Directory.Delete(Path.Combine(hub.AppsRoot, "alpha"), true);
        var (window, _) = Open(fix, "--size=1280x800", "--page=library", "--cards=frame");
        var shown = window.Show();
        Assert.Equal("[Window] BelveTo", shown[0]);
        Assert.Contains("[Label] App alpha isn't in the folder any more, so you can install it again.", shown);
        Assert.Contains("[Label] Library", shown);
        foreach (var rail in new[] { "Home", "Library", "Downloads", "Settings" }) Assert.Contains("[Button] " + rail, shown);
        Assert.Equal(new Godot.Vector2I(1280, 800), window.Tree.Root.Size);
        Assert.Equal(Doorway.Form.Frame, PortalCard.Shape);
        Close(window);
        // The size came from --size, so nothing is written to Window on close.
        Assert.Null(Saved(fix).Window);   // a size asked for isn't remembered
    }

    [Fact]
    public async Task Check_F5AndCtrlR_ToastTheAnswer_AndTheNoticeSaysRefusedOrOffline()
    {
        using var fix = new Fix();
        (await fix.Installed(("alpha", 0))).Dispose();
        var (window, _) = Open(fix);
        window.Run("key f5");
        Until(window, "[Label] Everything is up to date.");
        fix.Publish(2, Fix.App("alpha", "1.1.0", fix.Pack("alpha", "1.1.0")));
        // Ctrl+R checks like F5.
        window.Run("key ctrl+r");
        Until(window, "[Label] There is an update for App alpha.");
        var file = Path.Combine(fix.Site, "catalog.json");
        // Changing bytes after signing makes the file fail its check, so it is refused.
        File.WriteAllBytes(file, Fix.Edit(File.ReadAllBytes(file), "App alpha", "App alphA"));
        window.Run("key f5");
        Until(window, "[Button] The new catalog was refused");
        fix.StopServer();
        window.Run("key f5");
        Until(window, "[Button] Offline");
        window.Run("key ctrl+2");
        // Refused or offline, the last catalog accepted is still shown.
        Assert.Contains("[Label] App alpha", window.Show());   // the kept catalog
        Close(window);
    }

    [Fact]
    public void Browse_HomeLibraryAndAnAppPage_WithPicturesFromTheCache()
    {
        using var fix = new Fix();
        var alpha = Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0"));
        alpha.Cover = Picture(fix, "cover.png");
        alpha.Preview = [Picture(fix, "shot.png")];
        alpha.Features = ["Plays offline"];
        alpha.Changelog = [new() { Version = "1.0.0", Date = DateTime.UtcNow, Notes = ["First release."] }];
        Publish(fix, "catalog.json", "stable", alpha, Fix.App("beta", "1.0.0", fix.Pack("beta", "1.0.0")));
        var (window, app) = Open(fix);
        Until(window, "[Label] Featured in Games");
        // "0 of 2" counts both published apps, none installed.
        Assert.Contains("[Label] Your collection: 0 of 2 installed", window.Show());
        Assert.Contains("[Label] Games", window.Show());
        // This waits for the card's picture to load, then checks it was cached under its hash.
        Until(window, _ => window.Find("App alpha. A test app.").GetChildren().OfType<Doorway>().Single().Picture is not null);
        Assert.True(File.Exists(Path.Combine(app.Hub.Paths.Media, alpha.Cover.Sha256 + ".img")));
        window.Run("key ctrl+f");
        window.Run("type beta");
        var found = window.Show();
        // The filter count stays 2 under a search, and the listing shows beta without alpha.
        Assert.Contains("[Button] Not installed  2", found);
        Assert.Contains("[Label] App beta", found);
        Assert.DoesNotContain("[Label] App alpha", found);
        window.Run("key escape");
        window.Run("click App alpha");
        // "Loading…" goes once the preview picture arrives.
        Until(window, s => !s.Contains("[Label] Loading…"));   // the preview arrived
        foreach (var line in new[] { "[Button] App alpha (on)", "[Button] App beta", "[Label] Plays offline", "[Label] First release." })
            Assert.Contains(line, window.Show());
        Close(window);
    }

    [Fact]
    public void Settings_EachChoiceIsSavedAtOnce_AndInForce()
    {
        using var fix = new Fix();
        Publish(fix, "catalog.json", "stable", Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")));
        Publish(fix, "catalog-beta.json", "beta", Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")), Fix.App("gamma", "0.9.0", fix.Pack("gamma", "0.9.0")));
        var (window, app) = Open(fix);
        // The second catalog must be fetched before settings pages are used.
        window.Wait(1);
        window.Run("key ctrl+2");
        window.Run("key ctrl+4");
        window.Run("click Change");
        var root = Directory.CreateDirectory(Path.Combine(fix.Root, "elsewhere")).FullName;
        window.Run("pick " + root);
        // Picking a folder saves the "Surreal Apps" folder inside it as the install root.
        Assert.Equal(Path.Combine(root, "Surreal Apps"), Saved(fix).InstallRoot);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Surreal Apps")));   // the test write is gone
        window.Run("click Use the usual place");
        Assert.Null(Saved(fix).InstallRoot);
        // Each click flips or picks one setting, and settings.json is read afterwards.
        foreach (var line in new[] { "Desktop shortcuts", "Look for updates by itself", "Less motion", "Speed limit", "1 MB a second", "Gallery look", "Portals" })
            window.Run("click " + line);
        var s = Saved(fix);
        Assert.True(s.DesktopShortcut == true && !s.AutoCheck && s.ReduceMotion && s.BandwidthKB == 1024 && s.CardShape == "portal");
        // 1024 KB a second becomes 1024 × 1024 = 1 048 576 bytes a second on the live limit.
        Assert.Equal(1024 * 1024, app.Hub.Web.Limit.BytesPerSecond);
        Assert.True(!Doorway.Motion && app.Current.Scroll.Still);
        // A 300-byte file in the media cache makes the freed amount exactly "300 B".
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(app.Hub.Paths.Media).FullName, "0123.img"), new byte[300]);
        window.Run("click Clear cache");
        Until(window, "[Label] That freed 300 B.");
        window.Run("click Catalog");
        window.Run("click Beta");
        Until(window, "[Label] The gallery now also shows apps that aren't finished.");
        Assert.Equal("beta", Saved(fix).Channel);
        window.Run("key ctrl+2");
        // gamma exists only in catalog-beta.json, so its card proves the beta channel is in force.
        // The width of 208 is the portal card shape chosen above.
        Assert.Equal(208, window.Find("App gamma. A test app.").CustomMinimumSize.X);   // a portal card, from the beta catalog
        Close(window);
    }

    [Fact]
    public void Keyboard_MovesFocusOpensGoesBack_AndClosingDuringAnInstallAsks()
    {
        using var fix = new Fix();
        // 64 << 20 is 67 108 864 bytes of data, so the install lasts long enough to close the
        // window during it.
        fix.Publish(1, Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0", data: 64 << 20)), Fix.App("beta", "1.0.0", fix.Pack("beta", "1.0.0")));
        var saved = Saved(fix);
        saved.DesktopShortcut = false;   // no desktop question
        Json.Write(new HubPaths(fix.Root).Settings, saved);
        var (window, app) = Open(fix);
        Until(window, "[Label] More");
        // Exactly one line may carry the focus mark, or Single throws.
        string Focused() => window.Show().Single(l => l.EndsWith(" (focused)"));
        window.Run("key down");
        window.Run("key down");
        Assert.StartsWith("[PortalCard] App alpha", Focused());
        window.Run("key right");
        Assert.StartsWith("[PortalCard] App beta", Focused());
        window.Run("key space");
        Assert.Contains("[Button] App beta (on)", window.Show());
        window.Run("key escape");
        Assert.Equal("home", app.PageId);
        window.Run("key ctrl+3");
        Assert.Equal("downloads", app.PageId);
        window.Run("key f1");
        Assert.Contains("[Label] Keyboard shortcuts", window.Show());
        window.Run("key escape");
        window.Run("key ctrl+2");
        window.Run("click App alpha");
        window.Run("key alt+left");
        Assert.Equal("library", app.PageId);
        // Frames are run until the job reaches Installing or stops, so closing happens
        // mid-install.
        window.Run("click Install, App alpha");
        while (app.Hub.Queue.Find("alpha") is { State: not JobState.Installing } and { Active: true }) window.Frame();
        window.Run("close");
        Assert.Contains("[Label] App alpha is being installed", window.Show());
        // Wait keeps the window open until the install ends.
        window.Run("click Wait");
        Until(window, "[Label] App alpha is installed.");
        window.Run("click Maximise");
        Close(window);
        // After a maximised close, Maximised is saved with four Window numbers.
        Assert.True(Saved(fix) is { Maximised: true, Window.Length: 4 });
    }
}
