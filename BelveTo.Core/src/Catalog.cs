/*
 * Turns a fetched catalog into a list the launcher can show. CatalogStore downloads the catalog
 * and its signature, has SignedCatalog verify them against the key ring and the last seen serial,
 * and keeps both files and the serial on disk. CatalogRules.Clean then drops every app that fails
 * Check or repeats an id, and logs why. MediaCache fetches pictures and clips in the background,
 * at most four at a time, and keeps a file under its sha-256 only when its length and hash match;
 * Trim deletes files no kept catalog names. BandwidthLimit is one shared allowance that downloads
 * draw from.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BelveTo.Core;

/// <summary>One app as the catalog lists it.</summary>
public sealed class CatalogApp
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Tagline { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public MediaRef? Icon { get; set; }
    public MediaRef? Cover { get; set; }
    public List<MediaRef> Preview { get; set; } = [];

    /// <summary>
    /// Defaults apply when the catalog leaves the field out, and Check accepts only the values it
    /// lists.
    /// </summary>
    public string Distribution { get; set; } = "free";
    public string Visibility { get; set; } = "stable";
    public bool ComingSoon { get; set; }

    public string Requirements { get; set; }

    public StoreLinks Links { get; set; } = new();
    public int SortOrder { get; set; } = 100;
    public string? Version { get; set; }
    public string? Released { get; set; }
    public int MinWindowsBuild { get; set; }
    public PackageRef? Package { get; set; }
    public List<ChangelogEntry> Changelog { get; set; } = [];
    public List<string> Features { get; set; } = [];
    public List<string> Tags { get; set; } = [];
    public List<string> Colors { get; set; } = [];
    public DetectHints Detect { get; set; } = new();

    /// <summary>The app's folder below <c>%APPDATA%</c>, Godot's form, e.g. <c>Godot/app_userdata/&lt;name&gt;</c>.</summary>
    public string? UserData { get; set; }

    /// <summary>Fills in the lists a catalog may leave out, so the rest of the code can read without checking.</summary>
    internal void FillGaps()
    {
        // An explicit null in the catalog overwrites the initializer, so each list is set again
        // here; Detect is restored before its own lists are touched.
        Features ??= [];
        Tags ??= [];
        Colors ??= [];
        Preview ??= [];
        Links ??= new StoreLinks();
        Changelog ??= [];
        Detect ??= new DetectHints();
        Detect.Paths ??= [];
        Detect.UninstallKeys ??= [];
        // Null entries inside the lists are dropped too, so the Notes loop below and later readers
        // never meet one.
        Preview.RemoveAll(p => p is null);
        Changelog.RemoveAll(c => c is null);
        foreach (var c in Changelog)
            c.Notes ??= [];
    }

    /// <summary>
    /// A null Version concatenates as empty, giving e.g. "my-game " with a trailing space.
    /// </summary>
    public override string ToString() => Id + " " + Version;
}

/// <summary>The checks every app in a catalog must pass.</summary>
public static partial class CatalogRules
{
    /// <summary>No installed size may exceed 40 GiB.</summary>
    public const long MaxInstalledSize = 40L << 30;

    /// <summary>No picture or video may exceed 64 MiB.</summary>
    public const long MaxMediaSize = 64L << 20;

    /// <summary>
    /// Allows 1 to 48 characters that start and end with a letter or digit: "a" and "my-game"
    /// match, "-x" and "x-" don't. \z is used instead of $ so a trailing newline isn't accepted.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,46}[a-z0-9])?\\z")]
    private static partial Regex IdShape();

    /// <summary>
    /// Lower-case hex only, so one hash always maps to one file name.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}\\z")]
    private static partial Regex HashShape();

    /// <summary>
    /// Accepts #rrggbb in either case.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}\\z")]
    private static partial Regex ColorShape();

    /// <summary>May this be a folder's name? Lower-case letters, digits and dashes only, and no reserved name.</summary>
    public static bool IsId(string? id) => id is not null && IdShape().IsMatch(id) && !SafePath.IsReservedName(id);

    /// <summary>Is this the shape of a sha-256, so a path may be built from it?</summary>
    public static bool IsHash(string? sha) => sha is not null && HashShape().IsMatch(sha);

    /// <summary>What is wrong with this body, in a word or two each. Empty means it is fit to go on the list.</summary>
    public static List<string> Check(CatalogApp a, UrlPolicy policy, Uri baseUrl)
    {
        // Need appends a message for each failed rule, so every fault of an app is reported, not
        // only the first.
        var bad = new List<string>();
        void Need(bool ok, string what) { if (!ok) bad.Add(what); }

        Need(IsId(a.Id), $"id \"{a.Id}\" must be 1 to 48 lower-case letters, digits and dashes");
        Need(!string.IsNullOrWhiteSpace(a.Name) && a.Name.Length <= 60 && !a.Name.Any(char.IsControl), "name is missing or longer than 60 characters");
        Need(!string.IsNullOrWhiteSpace(a.Tagline) && a.Tagline.Length <= 120, "tagline is missing or longer than 120 characters");
        Need(!string.IsNullOrWhiteSpace(a.Category), "category is missing");
        // Colors, Links and Preview are read without null checks, so these lists must already be
        // filled, as FillGaps does.
        Need(a.Colors.All(c => c is not null && ColorShape().IsMatch(c)), "colors must look like #8fccff");

        Need(a.Distribution is "free" or "premium" or "external", $"distribution \"{a.Distribution}\" must be free, premium or external");
        Need(a.Visibility is "stable" or "beta", $"visibility \"{a.Visibility}\" must be stable or beta");
        // A missing userData is allowed. Only a given value must pass SafePath.
        Need(a.UserData == null || SafePath.IsUserData(a.UserData), $"userData \"{a.UserData}\" must be a folder of this app below %APPDATA%, such as Godot/app_userdata/{a.Name}");

        foreach (var (name, link) in new[] { ("steam", a.Links.Steam), ("itch", a.Links.Itch), ("website", a.Links.Website) })
            Need(link is null || Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == "https", $"links.{name} must start with https://");

        // The two Prepend calls put icon first, then cover, then the previews. A missing icon or
        // cover is skipped.
        foreach (var (what, m) in a.Preview.Select(p => ("preview", (MediaRef?)p))
                                             .Prepend(("cover", a.Cover))
                                             .Prepend(("icon", a.Icon)))
        {
            if (m is null) continue;
            Need(IsHash(m.Sha256), $"{what}: sha256 is missing or malformed");
            Need(m.Size is > 0 and <= MaxMediaSize, $"{what}: size {m.Size} is out of range");
            Need(m.Kind is "image" or "video", $"{what}: kind must be image or video");
            // The reason TryResolve gives for refusing the URL becomes the message.
            Need(policy.TryResolve(baseUrl, m.Url, out _, out var why), $"{what}: {why}");
        }

        // A version, URL, hash, sizes and exe path are needed only when there is a package.
        if (a.Package is { } pkg)
        {
            Need(SemVer.TryParse(a.Version, out _), $"version \"{a.Version}\" must look like 1.2.3");
            Need(policy.TryResolve(baseUrl, pkg.Url, out _, out var why), $"package: {why}");
            Need(IsHash(pkg.Sha256), "package: sha256 is missing or malformed");
            Need(pkg.Size > 0, "package: size is missing");
            Need(pkg.InstalledSize is > 0 and <= MaxInstalledSize, $"package: installedSize {pkg.InstalledSize} is out of range");
            // The exe must be a safe entry path ending in .exe, in any case.
            Need(SafePath.IsSafeEntry(pkg.Exe, out _) && pkg.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase),
                $"package: exe \"{pkg.Exe}\" must be the path of an .exe inside the zip");
        }
        else if (!a.ComingSoon && a.Distribution != "external")
            bad.Add("there is no package, so it must be comingSoon or external");

        // A released external app must offer somewhere to go, and any one link is enough.
        if (a.Distribution == "external" && !a.ComingSoon)
            Need(a.Links.Steam is not null || a.Links.Itch is not null || a.Links.Website is not null, "an external app needs at least one link");

        return bad;
    }

    /// <summary>Removes what <see cref="Check"/> fails, and returns what was left out and why.</summary>
    public static List<string> Clean(Catalog c, UrlPolicy policy, Uri baseUrl)
    {
        var notes = new List<string>();
        var seen = new HashSet<string>();
        // RemoveAll visits apps in list order. An id is recorded only when Check passes, so of two
        // valid apps with id "x" the first is kept and the second removed. A failing app doesn't
        // claim its id.
        c.Apps.RemoveAll(a =>
        {
            var bad = Check(a, policy, baseUrl);
            if (bad.Count == 0 && !seen.Add(a.Id)) bad.Add("the id is used twice");
            if (bad.Count > 0) notes.Add(a.Id + ": " + string.Join("; ", bad));
            return bad.Count > 0;
        });
        // Categories without an id or name are dropped without a note.
        c.Categories.RemoveAll(k => k?.Id is null || k.Name is null);
        return notes;
    }
}

/// <summary>Keeps the signed catalog and the serial the updater has seen, on disk, and brings them up to date.</summary>
public sealed class CatalogStore(HubPaths paths, Web web, KeyRing keys, Uri baseUrl, Action<string>? log = null)
{
    private readonly HubPaths _paths = paths;
    private readonly Web _web = web;
    private readonly KeyRing _keys = keys;
    private readonly Uri _base = baseUrl;
    /// <summary>
    /// A missing logger becomes a no-op, so callers may always call _log.
    /// </summary>
    private readonly Action<string> _log = log ?? (_ => { });

    /// <summary>
    /// "beta" maps to catalog-beta.json and every other channel to catalog.json.
    /// </summary>
    public static string FileName(string channel) => channel == "beta" ? "catalog-beta.json" : "catalog.json";

    /// <summary>
    /// Each channel has its own folder, so the kept file can always be called catalog.json.
    /// </summary>
    private string Kept(string channel) => Path.Combine(_paths.Catalog(channel), "catalog.json");
    private string SeenFile(string channel) => Path.Combine(_paths.Catalog(channel), "seen.json");

    /// <summary>
    /// Cleans the catalog in place and logs each app left out.
    /// </summary>
    private Catalog Finish(Catalog c)
    {
        foreach (var note in CatalogRules.Clean(c, _web.Policy, _base))
            _log("Left out of the catalog: " + note);
        return c;
    }

    /// <summary>The catalog kept from the last run, if it still checks out.</summary>
    public Catalog? Cached(string channel)
    {
        var file = Kept(channel);
        if (!File.Exists(file) || !File.Exists(file + ".sig"))
            return null;
        // minSerial 0 accepts any serial for the kept copy, but the signature is still checked.
        // Exceptions of other types are not caught here.
        try { return Finish(SignedCatalog.Open(File.ReadAllBytes(file), File.ReadAllBytes(file + ".sig"), _keys, channel, minSerial: 0)); }
        catch (Exception e) when (e is CatalogRejected or IOException or UnauthorizedAccessException)
        {
            // A bad or unreadable copy must not wedge the launcher: fetch it again.
            _log("The kept catalog can't be used: " + e.Message);
            return null;
        }
    }

    /// <summary>Fetches the catalog and its signature, checks the signature, and keeps the file and the serial.</summary>
    /// <remarks>One retry is made when the serial is not newer than the one seen: the server may have switched halfway.</remarks>
    public async Task<Catalog> Fetch(string channel, CancellationToken stop)
    {
        var url = _web.Policy.Resolve(_base, FileName(channel));
        var sigUrl = _web.Policy.Resolve(_base, FileName(channel) + ".sig");
        // At most two passes. The filter below catches Replayed only on the first try, so a second
        // Replayed, or any other rejection, reaches the caller.
        for (var tries = 0; ; tries++)
        {
            byte[] json, sig;
            try
            {
                // Limits of 8 MiB for the catalog and 4 KiB for the signature bound what is read
                // into memory.
                json = await _web.Bytes(url, SignedCatalog.MaxBytes, reject404: true, stop).ConfigureAwait(false);
                sig = await _web.Bytes(sigUrl, 4 * 1024, reject404: true, stop).ConfigureAwait(false);
            }
            catch (HttpRequestException e) { throw new IOException("The server can't be reached.", e); }

            try
            {
                // A missing seen file yields null, and the serial then falls back to 0.
                var seen = Json.Read<Seen>(SeenFile(channel));
                // Open must succeed before anything is written, so a rejected download never
                // replaces the kept files or the serial.
                var snapshot = SignedCatalog.Open(json, sig, _keys, channel, minSerial: seen?.Serial ?? 0);
                Json.WriteBytes(Kept(channel), json);
                Json.WriteBytes(Kept(channel) + ".sig", sig);
                // The serial is stored only after both files are kept.
                Json.Write(SeenFile(channel), new Seen { Serial = snapshot.Serial });
                return Finish(snapshot);
            }
            catch (CatalogRejected e) when (e.Why == Rejection.Replayed && tries == 0)
            {
                // Waits twice the usual retry delay, then fetches both files again.
                await Task.Delay(_web.RetryDelay * 2, stop).ConfigureAwait(false);
            }
        }
    }

    private sealed class Seen { public long Serial { get; set; } }
}

/// <summary>The pictures and clips the catalog links to, named after their hash and checked when kept.</summary>
public sealed class MediaCache
{
    private readonly HubPaths _paths;
    private readonly Web _web;
    private readonly Uri _base;
    private readonly Action<string> _log;
    /// <summary>
    /// Used as sets, with the byte value unused. _busy holds hashes with a fetch under way, so each
    /// hash is fetched once at a time. _failed holds hashes not to retry until Prefetch clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busy = new();
    private readonly ConcurrentDictionary<string, byte> _failed = new();
    private readonly SemaphoreSlim _lanes = new(4);

    public MediaCache(HubPaths paths, Web web, Uri baseUrl, Action<string>? log = null)
    {
        _paths = paths;
        _web = web;
        _base = baseUrl;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Callers check the hash shape first, so the name stays inside the media folder. Videos get
    /// .ogv and everything else .img.
    /// </summary>
    private string PathOf(MediaRef m) => Path.Combine(_paths.Media, m.Sha256 + (m.Kind == "video" ? ".ogv" : ".img"));

    /// <summary>The picture or clip's file name, or null while it isn't there yet, in which case it is fetched
    /// in the background.</summary>
    public string? Get(MediaRef? m)
    {
        // A local file is used as is and never fetched. If it is gone, the result is null.
        if (m?.Local != null) return File.Exists(m.Local) ? m.Local : null;
        if (m is null || !CatalogRules.IsHash(m.Sha256)) return null;
        var path = PathOf(m);
        if (File.Exists(path)) return path;
        // TryAdd fails while a fetch for this hash is under way. Fetch removes the entry when it
        // ends.
        if (!_failed.ContainsKey(m.Sha256) && _busy.TryAdd(m.Sha256, 0))
            _ = Task.Run(() => Fetch(m, path));   // bounded by the small pool inside, so a long list can't swamp the server
        // The first call returns null even when the fetch will succeed, so callers ask again
        // later.
        return null;
    }

    /// <summary>Asks for every picture of the catalog up front, so that scrolling along doesn't wait on the network
    /// at each card. Failures of earlier ones are given another chance.</summary>
    public void Prefetch(Catalog c)
    {
        // Clearing first lets hashes that failed before be tried once more.
        _failed.Clear();
        // Only images are fetched up front. A video waits until Get asks for it, and a null icon
        // or cover fails the pattern.
        foreach (var m in c.Apps.SelectMany(a => new[] { a.Icon, a.Cover }).Concat(c.Apps.SelectMany(a => a.Preview)).Where(m => m is { Kind: "image" }))
            Get(m);
    }

    private async Task Fetch(MediaRef m, string path)
    {
        // Waits without a token, so a queued fetch can't be called off.
        await _lanes.WaitAsync().ConfigureAwait(false);
        try
        {   // the exact length the catalog names is asked for, and must come back in full and unaltered
            // CancellationToken.None lets a started fetch run to its end.
            var bytes = await _web.Bytes(_web.Policy.Resolve(_base, m.Url), Math.Min(m.Size, CatalogRules.MaxMediaSize), reject404: false, CancellationToken.None).ConfigureAwait(false);
            // The length is compared first, and the hash must equal m.Sha256 exactly.
            if (bytes.Length != m.Size || Package.HashBytes(bytes) != m.Sha256)
                throw new IOException("It isn't the picture the catalog names.");
            // Only a body that passed both checks reaches disk.
            Json.WriteBytes(path, bytes);
        }
        catch (Exception e) when (e is IOException or HttpRequestException or PackageRejected or UnauthorizedAccessException or OperationCanceledException or ObjectDisposedException)
        {
            // Marked as failed, so Get won't start it again until the next Prefetch.
            _failed[m.Sha256] = 0;
            _log(m.Url + ": " + e.Message);   // a picture that doesn't arrive goes without
        }
        finally
        {
            // Runs on success and on failure alike, freeing the hash and one of the four lanes.
            _busy.TryRemove(m.Sha256, out _);
            _lanes.Release();
        }
    }

    /// <summary>Deletes the pictures and clips no app in any kept catalog names. Returns the bytes it freed.</summary>
    public long Trim(params Catalog[] keep)
    {
        // Hashes of every icon, cover and preview, videos included. With no catalogs given the set
        // is empty, and every file is deleted.
        var wanted = keep.SelectMany(c => c.Apps).SelectMany(a => a.Preview.Append(a.Icon).Append(a.Cover)).Where(m => m is not null).Select(m => m.Sha256).ToHashSet();
        long freed = 0;
        if (!Directory.Exists(_paths.Media)) return 0;
        // "abc.img" is compared as "abc", so files of either kind match their hash.
        foreach (var f in new DirectoryInfo(_paths.Media).GetFiles().Where(f => !wanted.Contains(Path.GetFileNameWithoutExtension(f.Name))))
        {
            // The length is read before deleting. A file that can't be deleted is skipped and not
            // counted.
            try { var n = f.Length; f.Delete(); freed += n; } catch (IOException) { }
        }
        return freed;
    }
}

/// <summary>A byte rate that every download sharing it draws from. The allowance refills over time, up to a
/// quarter second's worth; a caller that overdraws waits, in short steps, so a lifted cap takes effect at once.</summary>
public sealed class BandwidthLimit
{
    private readonly object _lock = new();
    private long _rate;                         // 0 is no cap
    private long _last = Stopwatch.GetTimestamp();
    /// <summary>
    /// May go negative. That debt makes the next caller wait as well.
    /// </summary>
    private double _tokens;

    /// <summary>
    /// Negative values are clamped to 0. Interlocked keeps the 64-bit value whole for readers
    /// outside the lock.
    /// </summary>
    public long BytesPerSecond { get => Interlocked.Read(ref _rate); set => Interlocked.Exchange(ref _rate, Math.Max(0, value)); }

    public async Task Take(int bytes, CancellationToken stop)
    {
        double wait;
        lock (_lock)
        {
            var rate = BytesPerSecond;
            var now = Stopwatch.GetTimestamp();
            // Seconds since the last call, from Stopwatch ticks.
            var dt = (now - _last) / (double)Stopwatch.Frequency;
            _last = now;
            // With no cap the allowance resets, so a cap set later starts with nothing saved up.
            if (rate <= 0) { _tokens = 0; return; }
            // The allowance refills at the rate for the time elapsed, capped at a quarter second,
            // then this request is subtracted. At 1000 B/s with 0 tokens and 0.1 s elapsed it
            // becomes min(250, 100) = 100. Taking 600 leaves -500, so the wait is 0.5 s.
            _tokens = Math.Min(rate / 4.0, _tokens + dt * rate) - bytes;
            wait = _tokens < 0 ? -_tokens / rate : 0;
        }
        var until = Stopwatch.StartNew();
        // Sleeps in steps of at most 0.2 s until within 1 ms of the wait. A cancelled token makes
        // Task.Delay throw. A new nonzero rate doesn't shorten a wait already computed.
        while (wait - until.Elapsed.TotalSeconds > 0.001)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(wait - until.Elapsed.TotalSeconds, 0.2)), stop).ConfigureAwait(false);
            if (BytesPerSecond == 0) return;
        }
    }
}
