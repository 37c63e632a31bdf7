/*
 * Decides whether a name from a package or an app.json may be used as a relative path on Windows,
 * and turns accepted names into full paths under a given folder. IsSafeEntry judges the text
 * alone: forward slashes only, no absolute forms, no forbidden characters, no "..", empty or
 * trailing-dot parts, and no device names. Join adds a second check on the resolved path through
 * IsInside. IsUserData narrows accepted names further to a few folder shapes.
 */
namespace BelveTo.Core;

/// <summary>
/// What a name inside a package may be, decided without trusting ZipArchive's own judgement.
/// </summary>
public static class SafePath
{
    private static readonly string[] Devices = ["CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$", "CLOCK$"];

    /// <summary>
    /// For example, "con .txt" has the stem "CON" after trimming and upper-casing, so it is
    /// reserved. "COM1", "lpt9" and "COM²" are reserved too, while "COM10" is not, being five
    /// characters long.
    /// </summary>
    public static bool IsReservedName(string name)
    {
        // CONFIG.txt is a file, not the CON device — only the stem before the first dot is compared,
        // matching the PC's own rule.
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return Devices.Contains(stem) ||
               (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && (char.IsDigit(stem[3]) || "¹²³".Contains(stem[3])));
    }

    public static bool IsSafeEntry(string name, out string? why)
    {
        why = null;
        // Rules run in order and the first one broken sets the reason; true is returned only when
        // none is broken.
        if (string.IsNullOrEmpty(name)) why = "an empty name";
        else if (name.Length > 400) why = "a name that is too long";
        else if (name[0] == '/' || name.Contains(':') || name.StartsWith('\\')) why = "an absolute path";
        else if (name.Contains('\\')) why = "a backslash in a name";
        else if (name.Any(c => c < 0x20 || "<>\"|?*".Contains(c))) why = "a character Windows doesn't allow";
        else
            foreach (var part in name.TrimEnd('/').Split('/'))
            {
                if (part == "..") { why = "\"..\" in a path"; break; }
                if (part.Length == 0 || part == ".") { why = "an empty part in a path"; break; }
                if (part[^1] is ' ' or '.') { why = "a name that ends in a dot or a space"; break; } // "x." is "x" to Windows
                if (IsReservedName(part)) { why = "a name Windows keeps for devices"; break; }
            }
        return why is null;
    }

    /// <summary>The full path a name may write to, inside <paramref name="folder"/>. Throws if it may not.</summary>
    public static string Join(string folder, string entry)
    {
        if (!IsSafeEntry(entry, out var why))
            throw new PackageRejected(Rejection.UnsafePath, $"The package holds {why}: {Shorten(entry)}");
        var root = Path.GetFullPath(folder);
        // Forward slashes become the platform separator before GetFullPath normalises the combined
        // path.
        var full = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsInside(full, root))
            throw new PackageRejected(Rejection.UnsafePath, $"The package tries to write outside its folder: {Shorten(entry)}");
        return full;
    }

    public static bool IsInside(string path, string folder)
    {
        // A separator is appended to the root, so C:\app\x counts as inside C:\app but C:\apps\x
        // does not. The comparison ignores case, and the folder itself does not count as inside.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The only places an app's saves may claim they live in: a user's local app-data folder, or
    /// Godot's user data tree. Everything else is refused — the hub never offers to open less than this.
    /// </summary>
    public static bool IsUserData(string relative)
    {
        if (!IsSafeEntry(relative, out _) || relative.EndsWith('/')) return false;
        var parts = relative.Split('/');
        // For example, "Godot/app_userdata/Name", "SurrealX" and "DrXSurreal" pass, while
        // "Surreal", "SurrealX/saves" and "SurrealX/" fail.
        if (parts is ["Godot", "app_userdata", _]) return true;
        // One level: the folders the apps themselves claim, named the way they name themselves.
        return parts is [{ } top] && (
            // Surreal* is what the apps name their own folders; Dr*Surreal* the other family's.
            top.StartsWith("Surreal", StringComparison.Ordinal) && top is not "Surreal"
         || top.StartsWith("Dr", StringComparison.Ordinal) && top.Contains("Surreal"));
    }

    /// <summary>
    /// Names longer than 80 characters are cut to 80 and end with an ellipsis in messages.
    /// </summary>
    private static string Shorten(string? s) => s is null ? "(nothing)" : s.Length <= 80 ? s : s[..80] + "…";
}
