/*
 * Persists the installed apps as one JSON file. Registry keeps the entries in a dictionary keyed
 * by id behind a single lock, and rewrites the whole file, sorted by id, after every Put, Remove
 * or Change. InstalledApp records an app's folder and its current and optional previous version,
 * and derives the executable path and the rollback folder from them.
 */
namespace BelveTo.Core;

public sealed class InstalledVersion
{
    public string Version { get; set; } = null!;
    public string Exe { get; set; } = null!;
    public long Size { get; set; }
    public DateTime InstalledAt { get; set; }
    public bool Proven { get; set; }
    public List<InstalledFile> Files { get; set; } = [];
}

public sealed class InstalledApp
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? UserData { get; set; }
    public string Folder { get; set; } = null!;
    public InstalledVersion Current { get; set; } = null!;
    public InstalledVersion? Previous { get; set; }
    public DateTime? LastPlayed { get; set; }

    /// <summary>
    /// Joined through SafePath from the folder and the current version's relative exe.
    /// </summary>
    public string ExePath => SafePath.Join(Folder, Current.Exe);

    /// <summary>The folder that holds every app, wherever the user has put them.</summary>
    internal string? Root => Path.GetDirectoryName(Folder);

    /// <summary>Where the version before this one waits. Inside the apps folder, so
    /// it moves when the folder does and is never mistaken for an app.</summary>
    internal string PreviousFolder => Path.Combine(Root!, ".previous", Id);
}

public sealed class Registry
{
    private readonly object _lock = new();
    private readonly Dictionary<string, InstalledApp> _apps;
    private readonly string _path;

    /// <summary>
    /// An unreadable file is copied to .damaged before being treated as empty. Entries need a valid
    /// id, an absolute folder whose last segment equals the id, and a safe exe. When ids repeat,
    /// the first entry wins.
    /// </summary>
    public Registry(string path)
    {
        _path = path;
        var d = Json.Read<Data>(path);
        if (d == null && File.Exists(path))
        {
            // Unreadable, not missing. Keep it for the person who can use it.
            try { File.Copy(path, path + ".damaged", overwrite: true); } catch (IOException) { }
        }
        // Entries that aren't for an app we'd install are dropped on reading.
        // An id becomes a folder name, so nothing that doesn't match one
        // should ever be spoken to as though it were us.
        _apps = (d?.Apps ?? [])
            .Where(a => a != null && CatalogRules.IsId(a.Id) && a.Folder != null
                && Path.IsPathFullyQualified(a.Folder) && Path.GetFileName(a.Folder) == a.Id
                && a.Current?.Exe != null && SafePath.IsSafeEntry(a.Current.Exe, out _))
            .GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Returns the shared live object. Edits to it reach disk only through Change or a later save.
    /// </summary>
    public InstalledApp? Find(string id)
    {
        lock (_lock)
            return _apps.GetValueOrDefault(id);
    }
    /// <summary>
    /// Returns a copy of the list, so callers can enumerate it while others modify the registry.
    /// </summary>
    public List<InstalledApp> All { get { lock (_lock) return [.. _apps.Values]; } }

    public void Put(InstalledApp a)
    {
        lock (_lock) { _apps[a.Id] = a; Save(); }
    }
    public void Remove(string id)
    {
        lock (_lock) { _apps.Remove(id); Save(); }
    }
    /// <summary>Several fields at a time, saved once.</summary>
    public void Change(Action change)
    {
        lock (_lock) { change(); Save(); }
    }

    /// <summary>
    /// Called only while _lock is held.
    /// </summary>
    private void Save() => Json.Write(_path, new Data
    {
        Apps = [.. _apps.Values.OrderBy(a => a.Id)],
    });

    private sealed class Data { public List<InstalledApp> Apps { get; set; } = []; }
}
