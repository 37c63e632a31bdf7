/*
 * Installs, updates, rolls back and removes apps by moving whole folders, never single files. A
 * package is checked and unpacked into a `.staging` folder under the app's library root, then
 * moved into place with Directory.Move, which is retried while access is briefly refused. The
 * registry record is written on the side of each move that lets a failure be undone. A replaced
 * folder waits in staging under a name built from the app id and its version's install time, and
 * Mend finds it there at the next start if the change was cut off half way. Install, RollBack and
 * Uninstall throw IOException while the app is running.
 */
using System.IO;

namespace BelveTo.Core;

/// <summary>Putting an app's files in place, changing versions, and taking an app away.
///
/// The rule that runs through all of it: an app is never put back with the planks mixed. All of it
/// goes in, or what there was before stays where it was.</summary>
public sealed partial class Installer
{
    /// <summary>
    /// The record of installs. Every method looks the app up here first, and an installed app's
    /// Root keeps its updates in the library folder it is already in.
    /// </summary>
    private readonly Registry _registry;
    private readonly Action<string> _log;

    // Room left over on top of what an install itself needs.
    private const long Spare = 200L * 1024 * 1024;

    /// <summary>Asked for the free space on a folder's drive.</summary>
    public Func<string, long> FreeSpace = DefaultFreeSpace;

    public Installer(Registry registry, Action<string>? log = null)
    {
        _registry = registry;
        // A missing log becomes a do-nothing action, so no call to _log needs a null check.
        _log = log ?? (_ => { });
    }

    private static long DefaultFreeSpace(string folder)
    {
        // The path is made full first, so a relative folder still finds its drive root. Returning
        // long.MaxValue lets every space check pass when no drive is found.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
        // A path the drive cannot be found on is not a reason to stop: the copy will say why.
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        { return long.MaxValue; }
    }

    /// <summary>Whether this install fits on the drive, counting what is already downloaded
    /// toward the space used. Refuses up front rather than filling a drive.</summary>
    public void CheckSpace(CatalogApp app, string appsRoot, string downloads, long alreadyDownloaded)
    {
        var p = app.Package;
        var root = RootFor(app.Id, appsRoot);
        // Only what is still to come counts: a 500 MB package with 200 MB already downloaded needs
        // 300 MB more. The Max keeps a larger partial file from giving a negative need.
        long needed = Math.Max(0, p.Size - alreadyDownloaded);

        // Drive roots are compared ignoring case. On one drive, the rest of the download, the
        // unpacked files and the 200 MB spare must all fit together.
        if (Same(Path.GetPathRoot(Path.GetFullPath(root)), Path.GetPathRoot(Path.GetFullPath(downloads))))
        { Need(root, needed + p.InstalledSize); return; }

        // On separate drives each drive is checked on its own, and each check adds the spare
        // again.
        Need(root, p.InstalledSize);           // extracted alongside, then moved
        Need(downloads, needed);               // the download waits first
        return;

        void Need(string where, long bytes)
        {
            long free = FreeSpace(where);
            // The DiskFullException message states the bytes needed (spare included) and the bytes
            // free, both through Words.Bytes.
            if (free < bytes + Spare)
                throw new DiskFullException(
                    $"{app.Name} needs {Words.Bytes(bytes + Spare)} on {Path.GetPathRoot(Path.GetFullPath(where))}," +
                    $" and {Words.Bytes(free)} is free.");
        }

        static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An app already installed stays under its own root; only a new app goes under appsRoot.
    /// </summary>
    private string RootFor(string id, string appsRoot) => _registry.Find(id)?.Root ?? appsRoot;

    /// <summary>Installs a version under <paramref name="appsRoot"/> and points
    /// the registry at it.
    ///
    /// The package is checked and extracted into staging first, and only then moved into the
    /// app's folder. On an update the old folder is set aside, and put back if the new one
    /// cannot be moved in; afterwards it is kept as the earlier version, or discarded.</summary>
    public InstalledApp Install(CatalogApp app, string zipPath, string appsRoot,
        Action<string, double>? stage = null, CancellationToken stop = default)
    {
        // It is a name that identifies, and it is about to be a folder name. Checked before
        // anything is changed.
        if (!CatalogRules.IsId(app.Id))
            throw new PackageRejected(Rejection.UnsafePath, "The app's id can't be a folder name.");

        var existing = _registry.Find(app.Id);
        var root = RootFor(app.Id, appsRoot);
        var folder = Path.Combine(root, app.Id);
        // On the same drive as the folder it serves, so moving it into place is cheap.
        var staging = Path.Combine(root, ".staging", $"{app.Id}.new.{Guid.NewGuid():N}");
        // The finally removes the staging folder on every way out, so a failed check or unpack
        // leaves nothing behind.
        try
        {
            List<InstalledFile> files;
            // Progress is passed on under the stage names "Checking" and "Unpacking", which
            // Job.Share tells apart. The verified stream is closed before any folder moves.
            using (var src = Package.OpenVerified(zipPath, app.Package, p => stage?.Invoke("Checking", p), stop))
                files = Package.Extract(src, staging, app.Package, p => stage?.Invoke("Unpacking", p), stop);
            // Checked once more after unpacking, because past this point folders outside staging
            // start to move.
            stop.ThrowIfCancellationRequested();

            // Size is the sum of the unpacked file sizes, and Files is what Verify later compares
            // the folder against.
            var version = new InstalledVersion
            {
                Version = app.Version,
                Exe = app.Package.Exe,
                Size = files.Sum(f => f.Size),
                InstalledAt = DateTime.UtcNow,
                Files = files,
            };
            // LastPlayed is carried over so an update does not reset it. Previous is settled
            // further down, and only for updates.
            var record = new InstalledApp
            {
                Id = app.Id,
                Name = app.Name,
                UserData = app.UserData,
                Folder = folder,
                Current = version,
                LastPlayed = existing?.LastPlayed,
            };

            // A fresh install is recorded before its folder is moved in, and the record is removed
            // if the move fails. If the process stops between the two, Mend finds no program and
            // no earlier version, and drops the record.
            if (existing is null)
            {
                // Something here under our id is not one of our installs; it is put to
                // one side rather than put in the bin.
                if (Directory.Exists(folder)) Move(folder, Aside(folder));
                _registry.Put(record);
                try { Move(staging, folder); }
                catch { _registry.Remove(app.Id); throw; }
                return record;
            }

            // Putting the same version back again keeps the one behind it: the rollback would
            // go to exactly what is being replaced. A version that has not yet proved itself
            // is not kept either: the one before it stays the rollback target.
            var keepPrevious = existing.Current.Version == app.Version ||
                (existing.Previous is not null && !existing.Current.Proven);
            // Current 1.2 proven over 1.1, installing 1.3: Previous becomes 1.2. Current 1.2 not
            // proven over 1.1: Previous stays 1.1 and 1.2's folder is discarded. Putting 1.2 over
            // 1.2: Previous stays 1.1.
            record.Previous = keepPrevious ? existing.Previous : existing.Current;

            // If the app is running, this throws before anything outside staging has changed.
            var outgoing = SetAside(existing);
            // The registry has not been touched yet, so after the old folder is moved back it
            // still describes what is on disk.
            try { Move(staging, folder); }
            catch
            {
                if (outgoing    is not null) Move(outgoing,    folder);
                throw;
            }
            // The record changes only once the new folder is in. If the process stops before this,
            // the registry still names the old version, whose set-aside folder Mend then moves
            // back.
            _registry.Put(record);
            // If the process stops here, the registry names the new version. The set-aside folder
            // then matches Previous, and Mend keeps it.
            if (keepPrevious) Discard(outgoing); else Keep(record, outgoing);
            return record;
        }
        finally { Discard(staging); }
    }

    /// <summary>
    /// InstalledAt is stored with the version, so the same name can be worked out again after a
    /// restart.
    /// </summary>
    private static string Tag(InstalledApp a, InstalledVersion v) =>
        // Named by the version's install time, so Mend can find it again after an interruption.
        Path.Combine(a.Root, ".staging", $"{a.Id}.old.{v.InstalledAt.Ticks}");

    // A running app has its files open, so they cannot be moved out from under it: the one
    // being replaced has to be closed first.
    private static string? SetAside(InstalledApp a)
    {
        // With no folder there is nothing to set aside, and callers skip putting one back.
        if (!Directory.Exists(a.Folder)) return null;
        var aside = Tag(a, a.Current);
        Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
        try { Move(a.Folder, aside); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new IOException(a.Name + " is in use. Close it and try again.", e); }
        return aside;
    }

    /// <summary>Moves what was replaced into the folder kept for going back. If that fails,
    /// the next start tries again.</summary>
    private void Keep(InstalledApp a, string? outgoing)
    {
        // The old earlier-version folder is cleared first, since Directory.Move fails when its
        // target exists. On failure the folder stays in staging under its tagged name for Mend.
        if (outgoing is null) return;
        Discard(a.PreviousFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(a.PreviousFolder)!);
        try { Move(outgoing, a.PreviousFolder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Worth keeping, but not worth the update it is attached to.
            _log(a.Name + ": the earlier version is kept at the next start (" + e.Message + ")");
        }
    }

    // "Access denied" is what a virus scanner says for the first few tenths of a second after
    // files are written, and there is no reason to fail an install for that. Waiting it out is
    // cheaper than pulling the version apart again.
    internal static int MoveTries = 8;

    /// <summary>
    /// Retries only while the source is still there and the target is not. A move that happened, or
    /// a target in the way, fails at once. There are nine attempts, with waits of 100, 150 … 450 ms
    /// between them, about 2.2 s in all.
    /// </summary>
    private static void Move(string from, string to)
    {
        for (int tries = 0; ; tries++)
        {
            try { Directory.Move(from, to); return; }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException)
                && tries < MoveTries && Directory.Exists(from) && !Directory.Exists(to))
            { Thread.Sleep(100 + 50 * tries); }
        }
    }

    /// <summary>A folder that is not one of ours, put to one side rather than deleted.</summary>
    private static string Aside(string folder)
    {
        // Takes the first unused name: folder.found-1, then folder.found-2, and so on.
        for (int n = 1; ; n++)
        {
            var p = $"{folder}.found-{n}";
            if (!Directory.Exists(p)) return p;
        }
    }

    /// <summary>Puts back the version the current one replaced.
    ///
    /// The folders swap places, so the one replaced becomes the earlier version in turn.
    /// It throws if the earlier files are not there, which is also how Mend tells whether it
    /// has anything to go back to. What was there instead is put back if the two cannot be
    /// swapped.
    /// </summary>
    public InstalledApp RollBack(string id)
    {
        var record = _registry.Find(id) ?? throw new InvalidOperationException("It isn't installed.");
        // Needs both a recorded earlier version and its folder on disk.
        if (record.Previous is null || !Directory.Exists(record.PreviousFolder))
            throw new InvalidOperationException("There is no earlier version to go back to.");

        // The current folder goes into staging under its tagged name, as in an update, so Mend can
        // undo a rollback cut off half way.
        var outgoing = SetAside(record);
        try { Move(record.PreviousFolder, record.Folder); }
        catch
        {
            if (outgoing is not null) Move(outgoing, record.Folder);
            throw;
        }
        // Previous becomes the version being replaced only when a folder was set aside; with no
        // folder there is nothing to go back to.
        _registry.Change(() =>
        {
            var back = record.Previous!;
            record.Previous = outgoing is null ? null : record.Current;
            record.Current = back;
        });
        Keep(record, outgoing);
        return record;
    }

    /// <summary>Removes the record of the version replaced, once a newer one has proved itself.</summary>
    public void DropPrevious(string id)
    {
        var record = _registry.Find(id);
        if (record?.Previous is null) return;
        // The record stops naming the earlier version before its files are deleted.
        _registry.Change(() => record.Previous = null);
        Discard(record.PreviousFolder);
    }

    /// <summary>Takes an app off the computer.
    /// Its folder is moved aside first, so whatever is keeping a file open is found
    /// before the record goes.</summary>
    public void Uninstall(string id)
    {
        var record = _registry.Find(id);
        if (record is null) return;

        if (Directory.Exists(record.Folder))
        {
            // Moving the folder out fails at once if files are open, so the record stays while the
            // app is running.
            var gone = Path.Combine(record.Root, ".staging", $"{id}.gone.{Guid.NewGuid():N}");
            Directory.CreateDirectory(Path.GetDirectoryName(gone)!);
            try { Move(record.Folder, gone); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { throw new IOException(record.Name + " is in use. Close it and try again.", e); }
            // The record goes only after the folder is out of place. An interrupted delete leaves
            // a `.gone` folder that Mend's sweep clears.
            _registry.Remove(id);
            Discard(gone);
        }
        else _registry.Remove(id);

        Discard(record.PreviousFolder);
    }

    /// <summary>Checks an installed app's files against what was recorded when it was put in:
    /// what is missing and what has been changed.</summary>
    public List<string> Verify(string id, Action<double>? progress = null, CancellationToken stop = default)
    {
        var record = _registry.Find(id) ?? throw new InvalidOperationException("It isn't installed.");
        // Compares against the file list of the current version only.
        return Package.Verify(record.Folder, record.Current.Files, progress, stop);
    }

    /// <summary>Puts right what an interrupted copy left behind.
    /// It runs at startup, while nothing of ours is open.</summary>
    /// <returns>The apps that could not be brought back and had to be taken off the computer.</returns>
    public List<string> Mend(string appsRoot)
    {
        var removed = new List<string>();
        foreach (var a in _registry.All)
        {
            // An update cut off after the old folder was set aside: the old one is put back.
            // An earlier version set aside but never moved to its own folder is kept now.
            try
            {
                // Both names are worked out from the record as saved, which matches what SetAside
                // used before the interruption.
                var currentAside = Tag(a, a.Current);
                var previousAside = a.Previous is null ? null : Tag(a, a.Previous);
                if (Directory.Exists(currentAside))
                {
                    if (Directory.Exists(a.Folder))
                    {
                        // What is in the folder now becomes the earlier version if there is none
                        // on disk; otherwise it goes to staging to be cleared.
                        bool keep = a.Previous != null && !Directory.Exists(a.PreviousFolder);
                        if (keep) Directory.CreateDirectory(Path.GetDirectoryName(a.PreviousFolder)!);
                        Move(a.Folder, keep
                            ? a.PreviousFolder
                            : Path.Combine(a.Root, ".staging", $"{a.Id}.gone.{Guid.NewGuid():N}"));
                    }
                    Move(currentAside, a.Folder);
                    _log(a.Name + ": put back after an interrupted update");
                }
                else if (previousAside is not null && Directory.Exists(previousAside))
                    Keep(a, previousAside);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { _log(a.Name + ": " + e.Message); continue; }   // the next start tries the mending again

            // Worked out after the mending above, so it sees a folder Keep has just moved.
            bool haveFallback = a.Previous is not null && Directory.Exists(a.PreviousFolder);
            if (!File.Exists(a.ExePath))
            {
                // A drive that is not there is left alone: the record stays for when it comes back.
                if (!Directory.Exists(Path.GetPathRoot(a.Folder)!)) continue;
                if (haveFallback)
                {
                    // The current files are gone but the earlier version is there: go back to it.
                    try { RollBack(a.Id); _log(a.Name + ": went back to " + a.Current.Version); continue; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { _log(a.Name + ": " + e.Message); }
                }
                // No program and no way back: the record goes, and its name is returned.
                _registry.Remove(a.Id);
                removed.Add(a.Name);
            }
            else if (a.Previous is not null && !haveFallback && !Directory.Exists(Tag(a, a.Previous)))
                _registry.Change(() => a.Previous = null);
        }

        // Whatever is left in staging is cleared, in every library folder and the default one,
        // except a recorded version that couldn't be moved out yet: the next start tries again.
        var waiting = _registry.All.SelectMany(a => new[] { a.Current, a.Previous }.OfType<InstalledVersion>()
            .Select(v => Tag(a, v))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var root in _registry.All.Select(a => a.Root)
            .Append(appsRoot).Distinct(StringComparer.OrdinalIgnoreCase))
            if (Directory.Exists(Path.Combine(root, ".staging")))
                foreach (var d in Directory.GetDirectories(Path.Combine(root, ".staging")))
                    if (!waiting.Contains(d)) Discard(d);
        return removed;
    }

    /// <summary>
    /// Deletes a folder and everything in it, when there is one. Never throws: it runs in finally
    /// blocks and after the registry has changed, so what can't be deleted is logged and left for
    /// Mend's sweep.
    /// </summary>
    private void Discard(string? folder)
    {
        if (folder is null || !Directory.Exists(folder)) return;
        try { Directory.Delete(folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _log($"{folder} can't be deleted yet: {e.Message}"); }
    }
}

/// <summary>There isn't room on the drive. The message says how much is needed and how much is free.</summary>
public sealed class DiskFullException(string message) : IOException(message);
