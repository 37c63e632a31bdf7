/*
 * Checks and unpacks downloaded packages, and later re-checks the files they left on disk.
 * OpenVerified opens the download once, checks its length and SHA-256 against the PackageRef, and
 * hands back the same stream rewound to the start. Extract then unpacks that stream into an empty
 * folder, hashing each file as it writes it, and returns InstalledFile records. Verify takes those
 * records later to find files that are gone, resized or changed. Every refusal is a
 * PackageRejected carrying a Rejection value, and every name is vetted through SafePath.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BelveTo.Core;

/// <summary>A file a package wrote: its path inside the package, its size and its hash.</summary>
public sealed class InstalledFile
{
    /// <summary>
    /// Path is the entry's name inside the archive, with forward slashes, not a disk path; Verify
    /// joins it to the install folder.
    /// </summary>
    public string Path { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; }
}

/// <summary>
/// The verification half: take the published file, require its hash to match the catalog's,
/// and unpack it with strict rules for every name inside.
/// </summary>
public static class Package
{
    /// <summary>
    /// Read buffer size for hashing a download, also used as the FileStream buffer.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// An archive with more entries than this is refused before any name is examined.
    /// </summary>
    private const int MaxEntries = 50_000;

    /// <summary>
    /// Opens a downloaded file, insists on its size and checksum, and returns it at its start.
    /// A mismatch throws: verify, then place.
    /// </summary>
    public static FileStream OpenVerified(string path, PackageRef expect, Action<double>? progress = null, CancellationToken stop = default)
    {
        // Open once and verify the SAME stream that will be unpacked — a process that replaces the
        // file after Verify but before Extract must not get half-trusted content through.
        // The caller disposes the stream.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        // On any failure, including cancellation during hashing, the stream is disposed before the
        // exception goes on. On success, ownership of the open stream passes to the caller.
        try
        {
            if (stream.Length != expect.Size)
                throw new PackageRejected(Rejection.WrongSize, $"The download is {stream.Length:#,0} bytes, but should be {expect.Size:#,0}.");
            // The hex strings are compared ignoring case, so an uppercase hash in the catalog
            // still matches.
            if (!Same(Hash(stream, progress, stop), expect.Sha256))
                throw new PackageRejected(Rejection.WrongHash, "The download isn't the file BelveTo published. It was thrown away.");
            stream.Position = 0;
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Hashes from the stream's current position to its end and returns lowercase hex. Progress is
    /// bytes read divided by the full length; the length is floored at 1 so an empty stream does
    /// not divide by zero.
    /// </summary>
    public static string Hash(Stream s, Action<double>? progress = null, CancellationToken stop = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The pooled buffer may be larger than requested and all of it is used per read. It is
        // returned to the pool even when hashing throws.
        var buf = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            long done = 0;
            var size = Math.Max(1, s.Length);
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                // Cancellation is checked once per chunk, after the read and before the chunk is
                // hashed.
                stop.ThrowIfCancellationRequested();
                sha.AppendData(buf, 0, n);
                progress?.Invoke((double)(done += n) / size);
            }
            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>SHA-256 of a file already on disk.</summary>
    public static string HashFile(string path, CancellationToken stop = default)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return Hash(s, null, stop);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of a byte array, in the same form Hash produces, so the two compare as
    /// plain strings.
    /// </summary>
    public static string HashBytes(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extracts a verified package into an empty folder. Every name is checked; links are refused
    /// (an entry that points outside is the same trick in another coat, and a signed hub has no
    /// business shipping one); anything that differs from the catalog's size statement stops the
    /// unpacking. Returns what was written, for the ledger and for the Repair screen's comparison.
    /// </summary>
    public static List<InstalledFile> Extract(Stream zip, string folder, PackageRef expect, Action<double>? progress = null, CancellationToken stop = default)
    {
        // A folder that exists with anything in it is refused. A missing folder is fine; it is
        // created only after every entry has passed.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException($"{folder} isn't empty.");
        // The catalog's statement is capped, so a huge statement cannot read as room enough.
        var budget = Math.Min(expect.InstalledSize, CatalogRules.MaxInstalledSize);
        try
        {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        if (archive.Entries.Count > MaxEntries)
            throw new PackageRejected(Rejection.TooLarge, "The package holds too many files.");

        var writes = new List<(ZipArchiveEntry Entry, string Path)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declared = 0;
        // This first pass writes nothing. Every entry is vetted for its name, a link flag,
        // duplication and declared size, so one bad entry refuses the whole package before the
        // folder is touched.
        foreach (var entry in archive.Entries)
        {
            // SafePath.Join throws for a name that fails its rules or resolves outside the folder,
            // and directory entries are checked the same way.
            var path = SafePath.Join(folder, entry.FullName);
            // The upper 16 bits of a zip entry's external attributes hold a Unix mode, and
            // file-type bits 0xA000 there mark a symbolic link.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new PackageRejected(Rejection.UnsafePath, $"The package holds a link: {entry.FullName}");
            // Names are compared without a trailing slash and ignoring case. So "a/" and "a", or
            // "Data.pak" and "data.pak", count as the same entry.
            if (!seen.Add(entry.FullName.TrimEnd('/')))
                throw new PackageRejected(Rejection.UnsafePath, $"The package holds {entry.FullName} twice.");
            // Declared sizes are summed across entries. For example, with a budget of 100, entries
            // of 60 and 50 each pass alone, but the running sum reaches 110 and throws.
            if (entry.Length > budget || (declared += entry.Length) > budget) throw TooLarge();
            // Names ending in a slash are directory entries; they are only checked, never written,
            // since file writes create their folders.
            if (!entry.FullName.EndsWith('/')) writes.Add((entry, path));
        }
        // The app's exe must appear as a file entry, matched against its full name ignoring case.
        if (!writes.Any(t => Same(t.Entry.FullName, expect.Exe)))
            throw new PackageRejected(Rejection.MissingExe, $"The package doesn't hold {expect.Exe}.");

        Directory.CreateDirectory(folder);
        var installed = new List<InstalledFile>(writes.Count);
        var buf = ArrayPool<byte>.Shared.Rent(256 * 1024);
        long wrote = 0;
        try
        {
            foreach (var (entry, path) in writes)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long size = 0;
                // CreateNew throws if a file already exists at the path, so nothing in the folder
                // is overwritten.
                using (var src = entry.Open())
                using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 256 * 1024))
                {
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        stop.ThrowIfCancellationRequested();
                        // Written bytes are counted as they stream, because a size declared in the
                        // zip header need not match what decompresses. Crossing the budget stops
                        // the unpacking mid-file.
                        if ((wrote += n) > budget) throw TooLarge();
                        dst.Write(buf, 0, n);
                        sha.AppendData(buf, 0, n);
                        size += n;
                        // Progress is measured against the budget, not against the sizes the
                        // entries declare.
                        progress?.Invoke((double)wrote / budget);
                    }
                }
                // Each record holds the entry's name, the bytes actually written and their
                // SHA-256, which is what Verify compares against later.
                installed.Add(new InstalledFile { Path = entry.FullName, Size = size, Sha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() });
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
        // The total written must equal the catalog's installed size exactly, so a package that
        // unpacks to less than stated is refused as well.
        if (wrote != expect.InstalledSize)
            throw new PackageRejected(Rejection.BadArchive, "The package doesn't unpack to what the catalog says. It was refused.");

        return installed;
        }
        catch (InvalidDataException ex)
        {
            // ZipArchive reports a malformed archive as a framework exception — the user must see a
            // verdict, not a stack trace. Anything else is a real fault and propagates.
            throw new PackageRejected(Rejection.BadArchive, "The package is damaged and can't be unpacked.", ex);
        }
    }

    /// <summary>
    /// A new exception is built for each throw, so each one carries its own stack trace.
    /// </summary>
    private static PackageRejected TooLarge() => new(Rejection.TooLarge, "The package unpacks to more than the catalog says. It was refused.");

    /// <summary>Hashes what is on disk now, for Verify/Repair; missing or different names.</summary>
    public static List<string> Verify(string folder, IReadOnlyList<InstalledFile> files, Action<double>? progress = null, CancellationToken stop = default)
    {
        var bad = new List<string>();
        // The total is the sum of recorded sizes, floored at 1 so an empty list does not divide by
        // zero.
        var total = Math.Max(1, files.Sum(f => f.Size));
        long done = 0;
        foreach (var f in files)
        {
            stop.ThrowIfCancellationRequested();
            // Join throws PackageRejected for a record whose path fails SafePath's rules. That
            // exception is not caught here, so it ends the whole check.
            var path = SafePath.Join(folder, f.Path); // a record is data too; what it names is checked again
            // A file that cannot be opened or read is counted as bad rather than stopping the
            // check.
            try
            {
                // Checks run cheapest first: existence, then length, and the file is hashed only
                // when both agree. Hashes are compared exactly, which matches because Extract
                // stores lowercase hex.
                if (!File.Exists(path) || new FileInfo(path).Length != f.Size || HashFile(path, stop) != f.Sha256)
                    bad.Add(f.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { bad.Add(f.Path); }
            // Progress advances by the recorded size whether or not the file was hashed.
            progress?.Invoke((double)(done += f.Size) / total);
        }
        return bad;
    }
}
