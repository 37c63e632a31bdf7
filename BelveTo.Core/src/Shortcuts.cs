/*
 * Creates, finds and removes .lnk shortcuts for installed apps in a menu folder and on the
 * desktop, through the shell's COM link object. A shortcut's file name comes from the app's name.
 * Whether it belongs to the app is decided by reading its target and checking that the target lies
 * inside the app's folder. Removal and refresh go through that check, so a shortcut with the same
 * name that points elsewhere is left alone. The folders default to a Surreal folder under the
 * user's Programs folder and to the desktop, and either can be replaced through the constructor.
 */
using System.Runtime.InteropServices;

namespace BelveTo.Core;

/// <summary>
/// The only thing BelveTo is allowed to put on the desktop or in the
/// menu. Nothing else on either of those may be touched.
/// </summary>
public sealed class Shortcuts {
    private readonly string _menu;
    private readonly string _desktop;

    /// <param name="menuFolder">Where the menu shortcuts go. Test runs pass one
    /// of their own so the suite never writes into someone's Start Menu.</param>
    /// <param name="desktopFolder">Where the desktop shortcuts go.</param>
    public Shortcuts(string? menuFolder = null, string? desktopFolder = null) {
        _menu = menuFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Surreal");
        _desktop = desktopFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private static string FileName(InstalledApp a) {
        // Names are the publisher's and may not contain path punctuation.
        var name = new string(a.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray());
        return name.Trim() + ".lnk";
    }

    private string Menu(InstalledApp a) => Path.Combine(_menu, FileName(a));
    private string Desktop(InstalledApp a) => Path.Combine(_desktop, FileName(a));

    public bool InMenu(InstalledApp a) => IsOurs(Menu(a), a);
    public bool OnDesktop(InstalledApp a) => IsOurs(Desktop(a), a);

    public void AddToMenu(InstalledApp a) => Make(Menu(a), a);
    public void AddToDesktop(InstalledApp a) => Make(Desktop(a), a);

    /// <summary>
    /// The file is deleted only after IsOurs confirms its target, so a foreign file with the same
    /// name survives.
    /// </summary>
    public void RemoveFromMenu(InstalledApp a) { if (InMenu(a)) File.Delete(Menu(a)); }
    public void RemoveFromDesktop(InstalledApp a) { if (OnDesktop(a)) File.Delete(Desktop(a)); }

    /// <summary>
    /// Uninstalling an app takes its shortcuts with it — thirty applications
    /// from one publisher leaving their shortcuts behind would be exactly the
    /// clutter this shell exists to remove. The menu folder goes with them if
    /// it's left empty.
    /// </summary>
    public void Remove(InstalledApp a) {
        RemoveFromMenu(a);
        RemoveFromDesktop(a);
        // Only an empty menu folder is deleted; any other entry in it, ours or not, keeps the
        // folder.
        if (Directory.Exists(_menu) && !Directory.EnumerateFileSystemEntries(_menu).Any())
            Directory.Delete(_menu);
    }

    /// <summary>Refreshes the shortcuts a user currently has, after an update — without adding one they didn't want.</summary>
    public void Refresh(InstalledApp a) {
        // Presence is judged through IsOurs, so only shortcuts that already point into the app's
        // folder are rewritten, this time with the app's current ExePath.
        if (InMenu(a)) AddToMenu(a);
        if (OnDesktop(a)) AddToDesktop(a);
    }

    /// <summary>
    /// "Is this one of BelveTo's" is answered by where a shortcut points,
    /// not by what its file is called — a stray <c>.lnk</c> someone else left in
    /// a folder isn't something BelveTo gets to rewrite or delete.
    /// </summary>
    private static bool IsOurs(string file, InstalledApp a) =>
        File.Exists(file) && Target(file) is { Length: > 0 } t && SafePath.IsInside(t, a.Folder);

    private static void Make(string file, InstalledApp a) {
        // A file of the same name that doesn't point into the app is someone else's: left as it is.
        if (File.Exists(file) && !IsOurs(file, a)) return;
        // The folder may not exist on first use, and creating it changes nothing when it already
        // does.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var link = (IShellLinkW)new ShellLink();
        try {
            link.SetPath(a.ExePath);
            link.SetWorkingDirectory(Path.GetDirectoryName(a.ExePath)!);
            // Icon 0 is the program's own icon — the publisher's, not the portal's.
            link.SetIconLocation(a.ExePath, 0);
            link.SetDescription(a.Name);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(file, true);
        } finally {
            // Releases the COM object at once, on success and on failure alike, rather than
            // leaving it to the finalizer.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>What a shortcut points at, or <c>null</c> if it isn't a readable shortcut at all.</summary>
    internal static string? Target(string file) {
        var link = (IShellLinkW)new ShellLink();
        try {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(file, 0);
            var path = new System.Text.StringBuilder(1024);
            // The buffer holds 1024 characters, and IsOurs treats an empty result as not ours.
            link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            return path.ToString();
        } catch (COMException) {
            return null;
        } finally {
            Marshal.FinalReleaseComObject(link);
        }
    }

    // Declared inside the class so nothing else in the assembly carries a COM
    // interface.

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>
    /// The methods must stay in this order because COM calls them by their position in the
    /// interface's table; moving or removing one sends calls to the wrong method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, nint data, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder icon, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string icon, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
