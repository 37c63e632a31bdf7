/*
 * Builds a catalog from the export folders already on this PC. Find walks up from the given
 * starting folders to a folder holding hub.json, and Read parses that file and then each export's
 * app.json. Each export lands in one of three places: Ready with its chosen .exe, Missing with a
 * sentence saying why, or Problems when its data breaks the catalog rules or cannot be read. Apps
 * in Ready or Missing are also added to the catalog. After all folders are read, apps are sorted,
 * featured ids are kept only if present, and a serial is derived from the catalog bytes plus every
 * Ready and Missing entry, so a change on disk gives a new serial.
 */
using System.Text;

namespace BelveTo.Core;

/// <summary>
/// This PC's own exports, read where they lie: no signature and nothing to download, because
/// the PC already has every file.
///
/// A build counts as ready when its .exe is on disk; anything else is listed too, so the view
/// can say which export is missing and why.
/// </summary>
public sealed class LocalBuilds
{
    public const string Channel = "local";

    public Catalog Catalog { get; } = new() { Channel = Channel };

    /// <summary>Export folder name → its .exe, for the ones that are on disk.</summary>
    public Dictionary<string, LocalBuild> Ready { get; } = [];

    /// <summary>Export folder name → what is missing, for the exports that are not there yet.</summary>
    public Dictionary<string, string> Missing { get; } = [];

    /// <summary>The folders that could not be read — left visible rather than swallowed.</summary>
    public List<string> Problems { get; } = [];

    /// <summary>
    /// True only when the folder is not null and a hub.json sits directly inside it.
    /// </summary>
    public static bool IsBuilds(string folder) => folder is not null && File.Exists(Path.Combine(folder, "hub.json"));

    /// <summary>This PC's builds folder: the repo's own, found from where it runs.</summary>
    public static string? Find(params string?[] from)
    {
        // Starting points are tried in the order given, and null or empty ones are skipped. From
        // each, every ancestor up to the root is checked for builds and then surreal-hub/builds,
        // and the first match wins.
        foreach (var start in from.Where(f => !string.IsNullOrEmpty(f)))
        {
            for (var dir = new DirectoryInfo(start!); dir is not null; dir = dir.Parent)
            foreach (var candidate in new[] { Path.Combine(dir.FullName, "builds"), Path.Combine(dir.FullName, "surreal-hub", "builds") })
                if (IsBuilds(candidate)) return candidate;
        }
        // Null when no starting point leads to a folder holding hub.json.
        return null;
    }

    /// <summary>
    /// Throws IOException when builds has no hub.json or hub.json cannot be parsed; a single bad
    /// export only adds a line to Problems. The stop token is checked once per export folder.
    /// </summary>
    public static LocalBuilds Read(string builds, CancellationToken stop = default)
    {
        if (!IsBuilds(builds))
            throw new IOException(builds is null ? "No builds folder has been chosen yet." : $"There is no hub.json in {builds}.");

        HubFile hub;
        try { hub = Json.ReadByHand<HubFile>(Path.Combine(builds, "hub.json")); }
        // A damaged hub.json refuses the whole folder — reported as such rather than as a crash.
        catch (FormatException ex) { throw new IOException(ex.Message, ex); }
        var me = new LocalBuilds();
        var catalog = me.Catalog;
        // Categories lacking an Id or a Name are dropped rather than reported.
        catalog.Categories = [.. (hub.Categories ?? []).Where(c => c?.Id is not null && c.Name is not null)];

        // Ordinal order, never the culture's — the same folders must come out the same on every PC.
        foreach (var folder in Directory.GetDirectories(builds).OrderBy(d => d, StringComparer.Ordinal))
        {
            stop.ThrowIfCancellationRequested();
            var exportId = Path.GetFileName(folder);
            var appFile = Path.Combine(folder, "app.json");
            // Folders whose name begins with an underscore, and folders with no app.json, are
            // passed over without any Problems entry.
            if (exportId.StartsWith('_') || !File.Exists(appFile))
                continue;
            // Only these four exception kinds become a Problems line; any other exception ends
            // Read. FormatException messages are kept as they are, while the others get the export
            // id in front.
            try { me.Add(exportId, folder, Json.ReadByHand<AppFile>(appFile), hub, builds); }
            catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException or ArgumentException)
            { me.Problems.Add(ex is FormatException ? ex.Message : $"{exportId}: {ex.Message}"); }
        }
        // Apps are sorted by SortOrder, and ties are broken by Name with ordinal comparison.
        catalog.Apps = [.. catalog.Apps.OrderBy(a => a.SortOrder).ThenBy(a => a.Name, StringComparer.Ordinal)];
        // A featured list must point at what the hub carries; anything else is a mistake to drop, not to ship.
        catalog.Featured = [.. (hub.Featured ?? []).Where(f => catalog.Find(f) is not null)];

        // A fingerprint that follows what is actually there, so an upgrade is seen when its files
        // are written rather than only when the folder is named fresh.
        var fingerprint = new StringBuilder(Encoding.UTF8.GetString(catalog.ToBytes()));
        // Each export adds one line, as id|exe|size|ticks for Ready or id|reason for Missing. A
        // rewritten .exe therefore changes the fingerprint through its size or its write time.
        foreach (var (export, build) in me.Ready) fingerprint.Append($"\n{export}|{build.Exe}|{build.Size}|{build.Built.Ticks}");
        foreach (var (export, why) in me.Missing) fingerprint.Append($"\n{export}|{why}");
        // The first 15 hex digits of the SHA-256 carry at most 60 bits, so the value always fits a
        // positive long. OR-ing in 1 makes the serial odd and never zero; for example, fifteen
        // zero digits give a serial of 1.
        catalog.Serial = Convert.ToInt64(Package.HashBytes(Encoding.UTF8.GetBytes(fingerprint.ToString()))[..15], 16) | 1;
        catalog.Issued = DateTime.UtcNow;
        return me;
    }

    /// <summary>
    /// Adds one export unless CatalogRules reports a problem. It files the export under Ready or
    /// Missing before setting ComingSoon, because ComingSoon is derived from Missing.
    /// </summary>
    private void Add(string id, string folder, AppFile f, HubFile hub, string builds)
    {
        // ComingSoon starts as true and is settled only after the build has been looked up.
        var app = new CatalogApp
        {
            Id = id,
            Name = f.Name,
            Tagline = f.Tagline,
            Description = f.Description,
            Features = f.Features,
            Category = f.Category,
            Tags = f.Tags,
            Colors = f.Colors,
            Distribution = f.Distribution,
            ComingSoon = true,
            Visibility = f.Visibility,
            Links = f.Links,
            SortOrder = f.SortOrder,
            Version = f.Version,
            Released = f.Released,
            Changelog = f.Changelog,
            Requirements = f.Requirements,
            MinWindowsBuild = f.MinWindowsBuild,
            UserData = f.UserData,
            Detect = f.Detect,
        };
        app.FillGaps();

        // Rules are checked with https-only links against a localhost base address. Breaking any
        // rule keeps the app out of the catalog entirely.
        if (CatalogRules.Check(app, UrlPolicy.HttpsOnly, new Uri("https://localhost/")) is { Count: > 0 } rules)
        {
            Problems.Add($"{id}: {string.Join("; ", rules)}"); // a loud line, never a broken app
            return;
        }

        // The build folder is chosen in this order: app.json's BuildFolder, taken relative to the
        // export folder; else the export folder itself when hub.json names no Exports; else
        // builds/Exports/id. Path.Combine drops the export folder whenever its second part is
        // rooted.
        var build = Path.GetFullPath(Path.Combine(folder, f.BuildFolder
            ?? (hub.Exports is null ? "." : Path.Combine(builds, hub.Exports, id))));
        var exe = Program(build, f.Exe, out var why);
        // The Ready entry's Size sums every file under the build folder. It recurses into
        // subfolders but skips reparse points and anything it cannot read.
        if (exe is not null)
            Ready[id] = new LocalBuild { Exe = exe, Folder = build, Built = File.GetLastWriteTimeUtc(exe), Size = new DirectoryInfo(build).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(x => x.Length) };
        else if (app.Distribution != "external" || f.ComingSoon)
            // Nothing there: shown so the view can explain.
            Missing[id] = why!;

        // An app marked "external" that has no build and no ComingSoon flag is in neither Ready
        // nor Missing, so it ends up with ComingSoon false. Every other app without a build is in
        // Missing and shows as coming soon.
        app.ComingSoon = Missing.ContainsKey(id) || f.ComingSoon;

        // A picture that is absent, empty or too large becomes null, and preview entries that come
        // out null are dropped.
        app.Icon = Picture(folder, f.Icon);
        app.Cover = Picture(folder, f.Cover);
        app.Preview = [.. (f.Preview ?? []).Select(p => Picture(folder, p)).Where(p => p is not null)!];
        Catalog.Apps.Add(app);
    }

    /// <summary>
    /// The app's starting program, chosen by name inside its build folder, never by "the first .exe".
    /// </summary>
    private static string? Program(string build, string? named, out string? why)
    {
        why = null;
        if (named is not null)
        {
            // A named exe must pass IsSafeEntry, end in .exe in any case, and exist under the
            // build folder. A name failing any of these gives the app.json reason and never falls
            // back to a search.
            if (SafePath.IsSafeEntry(named, out _) && named.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(build, named)))
                return Path.GetFullPath(Path.Combine(build, named));
            why = $"app.json names {named}, but it isn't in {build}.";
            return null;
        }
        // Only the top level of the build folder is searched, and a missing folder counts as
        // having no .exe. For example, game.exe beside game.console.exe leaves one candidate,
        // game.exe.
        var exes = Directory.Exists(build)
            ? Directory.GetFiles(build, "*.exe").Where(x => !x.EndsWith(".console.exe", StringComparison.OrdinalIgnoreCase)).ToArray()
            : [];
        // The console build beside it is not a second program — it shows the same app's output
        // in a window.
        if (exes is [var only]) return only;
        // The reason is set only on the paths that return null.
        why = exes.Length == 0
            ? $"There is no build of it on this PC yet. Export it to {build} and it can be played here."
            : $"There are several .exe files in {build}. Say in app.json which one starts the app, as \"exe\".";
        return null;
    }

    /// <summary>A picture of the app's own, on this disk — read, never copied, never fetched.</summary>
    private static MediaRef? Picture(string folder, string? name)
    {
        if (name is null) return null;
        var file = new FileInfo(Path.GetFullPath(Path.Combine(folder, name)));
        // A missing file, an empty file or a file over 64 MiB gives null.
        if (!file.Exists || file.Length is > CatalogRules.MaxMediaSize or 0) return null;
        return new MediaRef
        {
            Local = file.FullName,
            Url = file.Name,
            Sha256 = Package.HashBytes(Encoding.UTF8.GetBytes($"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}")),
            Size = file.Length,
            Kind = file.Extension.Equals(".ogv", StringComparison.OrdinalIgnoreCase) ? "video" : "image",
        };
    }
}
