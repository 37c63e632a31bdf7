/*
 * The rules the jobs rest on, each branch that decides something: version order, safe names,
 * catalog checks, package refusals, the bandwidth cap, the queue's states, a damaged registry, files
 * read by hand, and a download that isn't the package.
 */
using System.Diagnostics;

namespace BelveTo.Core.Tests;

public class RulesTests
{
    /// <summary>
    /// Sixty-four lowercase hex characters have the shape of a SHA-256 digest, so format checks
    /// pass; the fetch test relies on it not matching the served package, which gives WrongHash.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// Each row asks whether a is newer than b. A release beats its prerelease, numeric identifiers
    /// compare as numbers (11 &gt; 2), more identifiers win on an equal prefix, an alphanumeric
    /// identifier beats a numeric one, and 1.10.0 beats 1.9.9. A valid version beats junk. Build
    /// metadata after + is ignored, so neither side is newer. A leading zero or a trailing newline
    /// leaves a unparsable, so it is not newer.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.0-rc.1", true)]
    [InlineData("1.0.0-beta.11", "1.0.0-beta.2", true)]
    [InlineData("1.0.0-alpha.1", "1.0.0-alpha", true)]
    [InlineData("1.0.0-beta", "1.0.0-1", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.0.0", "junk", true)]
    [InlineData("1.0.0+b", "1.0.0+a", false)]
    [InlineData("01.0.0", "0.0.1", false)]
    [InlineData("1.0.0\n", "0.0.1", false)]
    public void SemVer_Order(string a, string b, bool newer)
    {
        Assert.Equal(newer, SemVer.IsNewer(a, b));
        // The reverse is checked only when a is newer, which shows the order is strict. For a
        // false row the reverse can hold: "0.0.1" is newer than the unparsable "01.0.0".
        if (newer) Assert.False(SemVer.IsNewer(b, a));
    }

    /// <summary>
    /// A name passes only as a relative path of plain segments. Rooted, drive and backslash forms,
    /// "." and ".." segments, empty segments and a segment ending in a dot or space are refused.
    /// Characters such as | and tab are refused too. Device names are refused even with an
    /// extension, with a trailing space or as a folder ("lpt9/a"), and COM² counts as one. COM10
    /// and CONFIG.txt pass, so only exact names match, not prefixes.
    /// </summary>
    [Theory]
    [InlineData("dir/app.exe", true)]
    [InlineData("COM10", true)]
    [InlineData("CONFIG.txt", true)]
    [InlineData("", false)]
    [InlineData("/etc/x", false)]
    [InlineData("C:/x", false)]
    [InlineData("\\x", false)]
    [InlineData("a\\b", false)]
    [InlineData("a/../b", false)]
    [InlineData("a//b", false)]
    [InlineData("./a", false)]
    [InlineData("x.", false)]
    [InlineData("x /y", false)]
    [InlineData("a|b", false)]
    [InlineData("a\tb", false)]
    [InlineData("con .txt", false)]
    [InlineData("lpt9/a", false)]
    [InlineData("COM²", false)]
    public void SafePath_Entries(string name, bool safe) => Assert.Equal(safe, SafePath.IsSafeEntry(name, out _));

    /// <summary>
    /// "SurrealX" and "DrXSurreal" pass while "Surreal" and "Other" fail, so a single segment is
    /// accepted only for some names. Any subfolder, a trailing slash, or a ".." inside the Godot
    /// form is refused.
    /// </summary>
    [Theory]
    [InlineData("Godot/app_userdata/Name", true)]
    [InlineData("SurrealX", true)]
    [InlineData("DrXSurreal", true)]
    [InlineData("Surreal", false)]
    [InlineData("SurrealX/saves", false)]
    [InlineData("SurrealX/", false)]
    [InlineData("Godot/app_userdata/../x", false)]
    [InlineData("Other", false)]
    public void SafePath_UserData(string relative, bool ok) => Assert.Equal(ok, SafePath.IsUserData(relative));

    [Fact]
    public void CatalogRules_CheckListsEveryFault()
    {
        var policy = UrlPolicy.HttpsOrLoopback;
        var baseUrl = new Uri("https://catalog.example/");
        var good = new PackageRef { Url = "a.zip", Sha256 = Hash, Size = 1, InstalledSize = 1, Exe = "app.exe" };
        // The relative "a.zip" resolves against baseUrl, so a package URL needs no host of its
        // own.
        Assert.Empty(CatalogRules.Check(Fix.App("ok", "1.0.0", good), policy, baseUrl));

        // The faults are an id starting with "-", an empty name, a colour, an unknown distribution
        // and a plain-http store link. The version "1.0" is not a full version, and the package
        // has an http URL on another host, a short hex hash, no Size and an exe leaving its
        // folder.
        var bad = Fix.App("-x", "1.0", new() { Url = "http://elsewhere.example/a.zip", Sha256 = "ABC", InstalledSize = 1, Exe = "../a.exe" });
        bad.Name = "";
        bad.Colors = ["red"];
        bad.Links.Steam = "http://store.example/";
        bad.Distribution = "gift";
        var faults = CatalogRules.Check(bad, policy, baseUrl);
        foreach (var start in new[] { "id", "name", "colors", "distribution", "links.steam", "version", "package: \"http", "package: sha256", "package: size", "package: exe" })
            Assert.Contains(faults, x => x.StartsWith(start));
        // Ten prefixes and exactly ten messages show that Check reports every fault once instead
        // of stopping at the first.
        Assert.Equal(10, faults.Count);

        var soon = Fix.App("soon", "1.0.0", null);
        // With no package the only fault is the missing package, and ComingSoon lifts it.
        Assert.Single(CatalogRules.Check(soon, policy, baseUrl));
        soon.ComingSoon = true;
        Assert.Empty(CatalogRules.Check(soon, policy, baseUrl));
        var sold = Fix.App("sold", "1.0.0", null);
        sold.Distribution = "external";
        // An external app with no package and no links gets just this message, so the
        // missing-package fault is not reported for it.
        Assert.Equal(["an external app needs at least one link"], CatalogRules.Check(sold, policy, baseUrl));
    }

    /// <summary>
    /// Clean edits c.Apps in place. The first "x" is kept and the later "x" is dropped with a "used
    /// twice" note. The broken "y" is dropped, and because an invalid app claims no id, the later
    /// valid "y" survives. That gives two notes in all.
    /// </summary>
    [Fact]
    public void CatalogRules_CleanKeepsTheFirstValidOfAnId()
    {
        var pkg = new PackageRef { Url = "a.zip", Sha256 = Hash, Size = 1, InstalledSize = 1, Exe = "app.exe" };
        var second = Fix.App("x", "1.0.0", pkg);
        second.Name = "Second x";
        var broken = Fix.App("y", "1.0.0", pkg);
        broken.Name = "";
        var c = new Catalog { Apps = [Fix.App("x", "1.0.0", pkg), second, broken, Fix.App("y", "1.0.0", pkg)] };
        var notes = CatalogRules.Clean(c, UrlPolicy.HttpsOnly, new Uri("https://catalog.example/"));
        Assert.Equal(["App x", "App y"], c.Apps.Select(a => a.Name));
        Assert.Equal(2, notes.Count);
        Assert.Contains(notes, n => n.Contains("used twice"));
    }

    [Theory]
    [InlineData("unsafe", Rejection.UnsafePath)]
    [InlineData("large", Rejection.TooLarge)]
    [InlineData("noexe", Rejection.MissingExe)]
    [InlineData("notzip", Rejection.BadArchive)]
    [InlineData("short", Rejection.BadArchive)]
    public void Package_ExtractRefuses(string how, Rejection why)
    {
        // app.exe is 10 bytes. The default InstalledSize of 11 also equals 10 plus the 1-byte
        // "../evil.txt", so in the unsafe case only the path can be refused.
        var exe = ("app.exe", new byte[10]);
        var zip = how switch
        {
            "unsafe" => Fix.Zip(exe, ("../evil.txt", new byte[1])),
            "noexe" => Fix.Zip(("other.exe", new byte[10])),
            "notzip" => "not a zip"u8.ToArray(),
            _ => Fix.Zip(exe),
        };
        // "large" expects 5 bytes against the 10 the entries hold, so it is refused before
        // anything is written. "short" expects 20 but unpacks only 10, which is found only after
        // writing, so it is reported as BadArchive.
        var expect = new PackageRef { Exe = "app.exe", InstalledSize = how switch { "large" => 5, "short" => 20, _ => 11 } };
        // A fresh GUID folder under the test output keeps runs apart; finally removes it whatever
        // happened.
        var folder = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(why, Assert.Throws<PackageRejected>(() => Package.Extract(new MemoryStream(zip), folder, expect)).Why);
            // Refused before anything is written, except a package that only comes up short once unpacked.
            Assert.Equal(how == "short", Directory.Exists(folder));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task BandwidthLimit_CapWaits_ZeroDoesNot()
    {
        var limit = new BandwidthLimit { BytesPerSecond = 10_000 };
        var t = Stopwatch.StartNew();
        // The InRange upper bound of 3 seconds leaves room for a slow machine.
        await limit.Take(5_000, default);   // nothing saved up: half a second at 10 kB/s
        Assert.InRange(t.Elapsed.TotalSeconds, 0.4, 3.0);
        // A limit of zero means no cap, so even 10 MB is taken at once.
        limit.BytesPerSecond = 0;
        t.Restart();
        await limit.Take(10_000_000, default);
        Assert.InRange(t.Elapsed.TotalSeconds, 0, 0.5);
    }

    [Fact]
    public async Task JobQueue_PauseResumeCancelFail()
    {
        var runs = 0;
        var gate = new TaskCompletionSource();
        var failed = new List<string>();
        // The worker counts its starts in runs. "bad" throws, "one" waits on gate, and every other
        // job waits until its token is cancelled. Pausing and cancelling therefore show up as a
        // stopped wait, and each resume as one more start.
        using var q = new JobQueue(async (_, a, stop) =>
        {
            Interlocked.Increment(ref runs);
            if (a.Id == "bad") throw new IOException("It went away.");
            await (a.Id == "one" ? gate.Task.WaitAsync(stop) : Task.Delay(Timeout.Infinite, stop));
        }, () => { }, _ => { });
        q.Failed += j => failed.Add(j.AppId);
        CatalogApp App(string id) => Fix.App(id, "1.0.0", new() { Size = 50 });
        // Is polls until both the state and the start count match, so a state reached by an
        // unexpected extra start still fails.
        Task Is(string id, JobState s, int n) => Fix.Poll(() => q.Find(id)?.State == s && runs == n, 10);

        q.Add(App("one"), "Install", 0, paused: false);
        await Is("one", JobState.Downloading, 1);
        q.Add(App("two"), "Install", 0, paused: false);
        // Pausing a waiting job keeps it from ever being started.
        q.Pause("two");   // waiting: passed by from now on
        // Pausing the running job cancels its token, so resuming it starts the worker again, which
        // brings runs to 2.
        q.Pause("one");   // running: stopped
        await Is("one", JobState.Paused, 1);
        q.Resume("one");
        await Is("one", JobState.Downloading, 2);
        gate.SetResult();
        await Is("one", JobState.Done, 2);
        // Done is set to the package Size of 50 when the job finishes.
        Assert.Equal(50, q.Find("one")!.Done);
        await Task.Delay(100);
        // After 100 ms "two" is still paused and runs is still 2, so "one" finishing did not start
        // the paused job.
        Assert.Equal((JobState.Paused, 2), (q.Find("two")!.State, runs));
        q.Resume("two");
        await Is("two", JobState.Downloading, 3);
        // Cancel returns the removed job, and Find no longer sees it.
        Assert.Equal("two", q.Cancel("two")?.Id);
        Assert.Null(q.Find("two"));

        q.Add(App("bad"), "Install", 0, paused: false);
        await Is("bad", JobState.Failed, 4);
        // The exception's message becomes the job's Error, and the state is Failed rather than the
        // job being dropped.
        Assert.Equal("It went away.", q.Find("bad")!.Error);

        await Task.Delay(100);
        // One entry means Failed was raised once, and only for the job that threw; the delay gives
        // the event time to arrive.
        Assert.Equal(["bad"], failed);
    }

    [Fact]
    public void Registry_DamagedFileIsKeptAndReadAsEmpty()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "installed.json");
        // The JSON is cut off inside an object, so it cannot parse.
        File.WriteAllText(file, "{ \"apps\": [ {");
        try
        {
            Assert.Empty(new Registry(file).All);
            // The unreadable contents are kept byte for byte beside the file under .damaged, while
            // the registry starts empty.
            Assert.Equal("{ \"apps\": [ {", File.ReadAllText(file + ".damaged"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Json_HandWrittenFaultsAreFormatErrors_AndANullCatalogIsRefused()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"), "app.json");
        // The folder does not exist yet, so WriteBytes creates it. The comment and trailing comma
        // are what a person typing the file might leave, and ReadByHand accepts both.
        Json.WriteBytes(file, "{ /* by hand */ \"Name\": \"x\", }"u8.ToArray());
        Assert.Equal("x", Json.ReadByHand<AppFile>(file).Name);
        File.WriteAllText(file, "null");
        // A literal null is refused like broken JSON, and both FormatExceptions name the file.
        Assert.Contains(file, Assert.Throws<FormatException>(() => Json.ReadByHand<AppFile>(file)).Message);
        File.WriteAllText(file, "{ broken");
        Assert.Contains(file, Assert.Throws<FormatException>(() => Json.ReadByHand<AppFile>(file)).Message);
        // Read answers null where ReadByHand throws.
        Assert.Null(Json.Read<AppFile>(file));
        Directory.Delete(Path.GetDirectoryName(file)!, true);
        // A catalog of null is refused with a JsonException rather than read as empty.
        Assert.Throws<System.Text.Json.JsonException>(() => Catalog.FromBytes("null"u8.ToArray()));
    }

    [Fact]
    public async Task Web_FetchRefusesBytesThatArentThePackage_AndDeletesThem()
    {
        using var fix = new Fix();
        var p = fix.Pack("alpha", "1.0.0");
        var part = Path.Combine(fix.Root, "alpha.part");
        using var web = new Web(UrlPolicy.HttpsOrLoopback, "1.0");
        // The package URL is relative, so it is joined to the BaseUrl saved in the settings under
        // fix.Root.
        var url = new Uri(Json.Read<HubSettings>(new HubPaths(fix.Root).Settings)!.BaseUrl + p.Url);
        var e = await Assert.ThrowsAsync<PackageRejected>(() => web.Fetch(url, part, p.Size, Hash, _ => { }, default));
        Assert.Equal(Rejection.WrongHash, e.Why);
        // Bytes that fail the hash check are not left in the part file.
        Assert.False(File.Exists(part));
        Assert.True(await web.Fetch(url, part, p.Size, p.Sha256, _ => { }, default));
        // The same fetch repeated returns false where the first returned true.
        Assert.False(await web.Fetch(url, part, p.Size, p.Sha256, _ => { }, default));
    }
}
