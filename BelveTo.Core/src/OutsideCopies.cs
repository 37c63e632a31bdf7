/*
 * Looks for an app's executable installed outside the portal's own folder. It first tries the
 * catalog's path hints, which must start with one of a few environment-variable roots followed by
 * a slash. Then, on Windows only, it tries the app's named uninstall keys in the current user and
 * local machine hives, under both the plain and the WOW6432Node paths. The first existing .exe
 * found wins, and otherwise the result is null.
 */
using Microsoft.Win32;

namespace BelveTo.Core;

/// <summary>
/// Working out where an application's copy of itself is, when it isn't in the
/// folder BelveTo put it in.
/// </summary>
public static class OutsideCopies {
    /// <summary>Where the publisher's installers have always written to, relative to known folders rather than to one person's name.</summary>
    private static readonly string[] Roots = [
        "%LOCALAPPDATA%", "%APPDATA%", "%PROGRAMFILES%", "%USERPROFILE%"
    ];

    private static readonly string[] Uninstall = [
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
    ];

    /// <summary>
    /// Somewhere the copy may be, or <c>null</c>.
    /// </summary>
    public static string? Find(CatalogApp app) {
        foreach (var hint in app.Detect.Paths) {
            // A hint such as "%APPDATA%/Pub/app.exe" matches the "%APPDATA%" root and leaves
            // "Pub/app.exe" for the entry check; hints with no listed root are skipped.
            var root = Array.Find(Roots, r =>
                hint is not null && hint.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase));
            if (root is null)
                continue;
            var rest = hint[(root.Length + 1)..];
            if (!SafePath.IsSafeEntry(rest, out _))
                continue;
            var candidate = Path.GetFullPath(Environment.ExpandEnvironmentVariables(hint));
            if (IsExe(candidate))
                return candidate;
        }

        if (!OperatingSystem.IsWindows())
            return null;

        // Names containing a backslash are skipped, so a name can't reach into a different key
        // below the uninstall path.
        foreach (var name in app.Detect.UninstallKeys.Where(n => !string.IsNullOrWhiteSpace(n) && !n.Contains('\\'))) {
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            foreach (var under in Uninstall) {
                try {
                    using var uk = hive.OpenSubKey(under + name);
                    // DisplayIcon first, where one is given: it is the
                    // publisher saying where the program is, and it
                    // is the one that points at the program rather than
                    // at whatever else lives in the same folder.
                    var icon = (uk?.GetValue("DisplayIcon") as string)
                        ?.Split(',')[0].Trim('"', ' ');
                    // Only the part before the first comma is kept, with quotes and spaces
                    // trimmed, so "…\app.exe",0 yields …\app.exe.
                    if (IsExe(icon))
                        return icon;
                    // A folder, the same: the publisher is saying where
                    // it is, and where the copy lives is where it looks, not
                    // where BelveTo would have put it.
                    var dir = (uk?.GetValue("InstallLocation") as string)?.Trim('"', ' ');
                    // An install folder only helps when the catalog names the package's exe to
                    // look for inside it.
                    if (dir is not null && app.Package is not null
                        && IsExe(Path.Combine(dir, app.Package.Exe)))
                        return Path.Combine(dir, app.Package.Exe);
                } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                                 or ArgumentException or IOException) {
                    // A key we may not read — that is a copy BelveTo can't
                    // see, which leaves it on its usual advice, not a crash.
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Both the .exe ending and an existing file are required, so null, a folder or a missing path
    /// all give false.
    /// </summary>
    private static bool IsExe(string? path) =>
        path is not null && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
}
