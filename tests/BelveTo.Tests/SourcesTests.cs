/*
 * Where apps come from and where the window sends the user, driven as the user drives it: folders
 * and links (the [shell] lines are what Godot's OS would open), This PC's builds folder, premium
 * and coming-soon apps, and a catalog signed by the stand-in server, accepted and then refused.
 */
using BelveTo.Core;
using BelveTo.Core.Tests;
using BelveTo.Start;

namespace BelveTo.Tests;

/// <summary>
/// Each test builds its own Fix home, opens a window on it with Open, drives it with clicks, picks
/// and keys, and ends with Close, which requires the program to exit with code 0.
/// </summary>
public class SourcesTests
{
    /// <summary>
    /// Starts Boot with the fixture root as home and the dev flag, discarding the driver's own
    /// output, then polls every 0.2 seconds for at most 100 rounds (about 20 seconds) while the
    /// gallery is still opening; it returns either way, so later assertions catch a gallery that
    /// never opened.
    /// </summary>
    static Driver Open(Fix fix)
    {
        var window = new Driver("--home=" + fix.Root, "--dev") { Out = TextWriter.Null };
        window.Start(new Boot());
        for (int i = 0; i < 100 && window.Show().Contains("[Label] Opening the gallery…"); i++) window.Wait(0.2);
        return window;
    }

    /// <summary>
    /// Polls the same way until the line appears, then asserts it, so a line that never arrives
    /// fails the test instead of hanging it.
    /// </summary>
    static void Until(Driver window, string line)
    {
        for (int i = 0; i < 100 && !window.Show().Contains(line); i++) window.Wait(0.2);
        Assert.Contains(line, window.Show());
    }

    /// <summary>
    /// The 2-second wait gives the program time to shut down before Finish reports its exit code.
    /// </summary>
    static void Close(Driver window) { window.Run("close"); window.Wait(2); Assert.Equal(0, window.Finish()); }

    [Fact]
    public void OpenFolderStoreLinksSiteAndLicences()
    {
        using var fix = new Fix();
        // relay has no package and is external, so its page offers a Steam link and a website
        // instead of an install.
        var relay = Fix.App("relay", "1.0.0", null);
        relay.Distribution = "external";
        relay.Links = new() { Steam = "https://store.steampowered.com/app/1", Website = "https://relay.example/" };
        fix.Publish(1, Fix.App("lantern", "1.0.0", fix.Pack("lantern", "1.0.0")), relay);
        // Console output is swapped for a StringWriter so the [shell] lines written while the
        // window runs can be checked after it closes; the finally puts the old writer back even if
        // an assertion throws.
        var shell = new StringWriter();
        var was = Console.Out;
        Console.SetOut(shell);
        try
        {
            var window = Open(fix);
            window.Run("click App lantern");
            window.Run("click Install, App lantern");
            // Installing brings up a prompt; the test waits for its No thanks button, declines,
            // then waits for the installed label before Open folder is clicked.
            Until(window, "[Button] No thanks");
            window.Run("click No thanks");
            Until(window, "[Label] App lantern is installed.");
            window.Run("click Open folder");
            window.Run("click App relay");
            window.Run("click Get on Steam, App relay");
            window.Run("click Website");
            window.Run("click Settings");
            window.Run("click belveto.example");
            window.Run("click Licences");
            var licences = File.ReadAllText(Path.Combine(Godot.ProjectSettings.GlobalizePath("res://"), "LICENSES.md"));
            Assert.Equal(licences, ((Godot.RichTextLabel)window.Find("# Licences")).Text);
            Close(window);
        }
        finally { Console.SetOut(was); }
        // Only lines starting with [shell] are kept, and they must be exactly these four in click
        // order: show for the installed app.exe, then open for Steam, the app's website and the
        // Settings link.
        Assert.Equal(["[shell] show " + Path.Combine(fix.Root, "Apps", "lantern", "app.exe"), "[shell] open https://store.steampowered.com/app/1",
            "[shell] open https://relay.example/", "[shell] open https://belveto.example/"], shell.ToString().Split('\n').Where(l => l.StartsWith("[shell]")));
    }

    [Fact]
    public void ThisPCPickedShowsBuildsExplainsTheMissingAndReadsAgainOnFocus()
    {
        using var fix = new Fix();
        var first = Path.Combine(fix.Root, "builds");
        var builds = Path.Combine(fix.Root, "proj", "builds");
        Directory.CreateDirectory(first);
        // This first builds folder has a hub.json with no categories, and the saved settings point
        // at it before the window opens.
        File.WriteAllText(Path.Combine(first, "hub.json"), "{}");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(builds).FullName, "hub.json"), """{"categories":[{"id":"games","name":"Games"}]}""");
        // Three apps in the real builds folder: comet has its game.exe, dune names game.exe
        // without having it, and gale's app.json is not valid JSON.
        foreach (var id in new[] { "comet", "dune", "gale" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(builds, id)).FullName, "app.json"), id == "gale" ? "{ broken"
                : $$"""{"name":"{{id}}","tagline":"Made here.","category":"games","version":"1.0.0","exe":"game.exe"}""");
        File.WriteAllText(Path.Combine(builds, "comet", "game.exe"), "#!/bin/sh\nexit 0\n");
        // The settings file is read, edited and written back before Open, so the program starts
        // with BuildsFolder already set.
        var settings = new HubPaths(fix.Root).Settings;
        var saved = Json.Read<HubSettings>(settings)!;
        saved.BuildsFolder = first;   // found beside the program on an earlier run
        Json.Write(settings, saved);

        var window = Open(fix);
        window.Run("click Settings");
        window.Run("click Online");
        window.Run("click This PC");
        window.Run("click Change");
        Assert.Contains(window.Show(), l => l.StartsWith("[FileDialog] Where is the project's builds folder?"));
        // A folder without hub.json is refused, and the settings file still holds the first
        // folder.
        window.Run("pick " + Path.Combine(builds, "comet"));   // no hub.json there: refused, nothing changes
        Assert.Contains("[Label] That isn't a builds folder: there is no hub.json in it.", window.Show());
        Assert.Equal(first, Json.Read<HubSettings>(settings)!.BuildsFolder);
        window.Run("click Change");
        // Picking proj is accepted as its builds subfolder, as the BuildsFolder check shows;
        // gale's unreadable app.json is reported without stopping the change.
        window.Run("pick " + Path.Combine(fix.Root, "proj"));   // the folder holding builds
        Assert.Contains(window.Show(), l => l.StartsWith("[Label] " + Path.Combine(builds, "gale", "app.json") + " can't be read"));
        Assert.Equal(builds, Json.Read<HubSettings>(settings)!.BuildsFolder);
        window.Run("click Home");
        // comet is ready and dune lacks a build; gale, which can't be read, is in neither count.
        Assert.Contains("[Label] On this PC: 1 app ready to play, 1 without a build", window.Show());
        window.Run("click dune");
        Assert.Contains("[Button] No build yet, dune (disabled)", window.Show());
        Assert.Contains($"[Label] app.json names game.exe, but it isn't in {Path.Combine(builds, "dune")}.", window.Show());

        // The missing exe is added while the window is minimised; restoring it to Windowed must
        // make the window read the folder again and turn dune's disabled button into Play.
        File.WriteAllText(Path.Combine(builds, "dune", "game.exe"), "#!/bin/sh\nexit 0\n");
        window.Run("click Minimise");
        window.Wait(0.5);
        window.Tree.Root.Mode = Godot.Window.ModeEnum.Windowed;   // the user brings the window back
        Until(window, "[Button] Play, dune");
        Close(window);
    }

    [Fact]
    public void PremiumIsLockedWithUnlockAndComingSoonIsDisabled()
    {
        using var fix = new Fix();
        // ember has a package but is premium; north has neither version nor package and is coming
        // soon.
        var ember = Fix.App("ember", "1.0.0", fix.Pack("ember", "1.0.0"));
        ember.Distribution = "premium";
        var north = Fix.App("north", null, null);
        north.ComingSoon = true;
        fix.Publish(1, ember, north);
        var window = Open(fix);
        window.Run("click App ember");
        Assert.Contains("[Label] A premium app. Unlocking isn't open yet.", window.Show());
        Assert.DoesNotContain(window.Show(), l => l.StartsWith("[Button] Install"));
        window.Run("click Unlock, App ember");
        Assert.Contains("[Label] It can't be bought or unlocked yet. When that opens, this button will take your key.", window.Show());
        window.Run("click Close");
        window.Run("click App north");
        Assert.Contains("[Button] Coming soon, App north (disabled)", window.Show());
        // Click returns false on the disabled button, so nothing happens.
        Assert.False(window.Click("Coming soon, App north"));
        Close(window);
        // Nothing for ember may be installed or queued; a missing queue file is read as empty.
        Assert.False(Directory.Exists(Path.Combine(fix.Root, "Apps", "ember")));
        Assert.DoesNotContain("ember", File.Exists(new HubPaths(fix.Root).Queue) ? File.ReadAllText(new HubPaths(fix.Root).Queue) : "");
    }

    [Fact]
    public async Task ALockedPremiumOrComingSoonAppIsNeverQueued()
    {
        using var fix = new Fix();
        var ember = Fix.App("ember", "1.0.0", fix.Pack("ember", "1.0.0"));
        ember.Distribution = "premium";
        var north = Fix.App("north", "1.0.0", fix.Pack("north", "1.0.0"));
        north.ComingSoon = true;
        fix.Publish(1, ember, north);
        var hub = fix.Open();
        await hub.Refresh();
        foreach (var (id, why) in new[] { ("ember", "App ember has to be unlocked first."), ("north", "App north can't be installed yet.") })
        {
            Assert.Equal(why, Assert.Throws<InvalidOperationException>(() => hub.Install(hub.Catalog.Find(id)!)).Message);
            Assert.Null(hub.Queue.Find(id));
        }
    }

    [Fact]
    public void ASignedCatalogIsShownAndAChangedByteIsRefusedWithTheReason()
    {
        using var fix = new Fix();
        fix.Publish(3, Fix.App("alpha", "1.0.0", fix.Pack("alpha", "1.0.0")));
        var window = Open(fix);
        window.Run("click Settings");
        // Only the start and end of the issue line are checked, not what lies between.
        Assert.Contains(window.Show(), l => l.StartsWith("[Label] Issued ") && l.EndsWith(", 1 apps. Up to date"));
        var file = Path.Combine(fix.Site, "catalog.json");
        // Fix.Edit rewrites the signed catalog on the site so one letter changes, which must break
        // the signature check when F5 fetches it again.
        File.WriteAllBytes(file, Fix.Edit(File.ReadAllBytes(file), "App alpha", "App alphA"));
        window.Run("key f5");
        Until(window, "[Button] The new catalog was refused");
        Assert.Contains("[Label] The last one was refused. The catalog's signature doesn't match. It wasn't made by BelveTo, or it was changed on the way.", window.Show());
        window.Run("click Home");
        // After the refusal the previously accepted catalog is still shown.
        Assert.Contains("[Label] App alpha", window.Show());   // the kept catalog stays on show
        Close(window);
    }
}
