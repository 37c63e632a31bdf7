/*
 * Turns starting the portal at sign-in on or off through a value in the current user's Run key,
 * and reports on only when that value is present as a string.
 */
using Microsoft.Win32;

namespace BelveTo.Core;

/// <summary>
/// Starting BelveTo with the user's own Windows session.
///
/// <para>
/// It's per user (<c>HKCU</c> <c>Run</c>), which needs no administrator
/// rights and removes cleanly.
/// </para>
/// </summary>
public static class Autostart {
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "BelveTo";

    public static bool IsOn {
        get {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run);
            return key?.GetValue(Name) is string;
        }
    }

    public static void Set(bool on, string exe) {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run);
        // The path is quoted so that one with spaces still starts, and deleting a value that isn't
        // there doesn't throw.
        if (on)
            key.SetValue(Name, "\"" + exe + "\"");
        else
            key.DeleteValue(Name, false);
    }
}
