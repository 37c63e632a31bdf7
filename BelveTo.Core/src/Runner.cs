/*
 * Launches installed programs and keeps a map from app id to each process it started. When a
 * process exits, its entry is removed and Closed is raised with the exit code and the run time.
 * IsRunning by id consults only that map, while the InstalledApp overload also scans live
 * processes by executable name and counts one whose file lies inside the app's folder. Start
 * refuses some locations, registers the process before launching it and turns launch failures into
 * an IOException with a readable message.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace BelveTo.Core;

/// <summary>
/// Starting installed applications, and knowing which are still running.
/// Applications carry their own account systems and can keep running after this
/// process is closed, so nothing here kills what it started.
/// </summary>
public sealed class Runner {
    private const bool AllowTemp = false;

    /// <summary>
    /// This is concurrent because the Exited handler removes entries on a thread other than the
    /// caller's.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _running = new();

    /// <summary>Fires when a program this object started exits, with the
    /// application's id, its exit code and how long it ran.</summary>
    public event Action<string, int, TimeSpan>? Closed;

    /// <summary>True while a program this object started for the id is running.</summary>
    public bool IsRunning(string id) => _running.ContainsKey(id);

    /// <summary>
    /// True while the application is running in any way BelveTo can
    /// see — which is the same thing as "the reset buttons shouldn't be armed",
    /// and has to be, because resetting an install's data out from under a
    /// running application is exactly as bad whether or not it was this process
    /// that started it. "Started it this session" only ever guesses at that.
    /// </summary>
    public bool IsRunning(InstalledApp a) {
        if (IsRunning(a.Id))
            return true;
        // The process may belong to a launch from an earlier session, or to
        // the application's own updater after a version change. Any process
        // running *this* app's executable inside *this* app's folder counts:
        // it is ours, wherever it was started.
        var scan = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(a.Current.Exe));
        foreach (var p in scan) {
            // Each process object from the scan is disposed, whether or not it matches; a match
            // disposes the rest of the scan as well.
            using (p) {
                try {
                    var path = p.MainModule?.FileName;
                    if (path is not null && SafePath.IsInside(path, a.Folder)) {
                        foreach (var rest in scan) rest.Dispose();
                        return true;
                    }
                } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
                    // One we may not inspect is somebody else's — leave it.
                }
            }
        }
        return false;
    }

    /// <summary>Starts the program and returns; it is watched until it exits.</summary>
    public void Start(string id, string exe) {
        // A second start for the same id while the first is still tracked does nothing and throws
        // nothing.
        if (IsRunning(id))
            return;
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || SafePath.IsInside(exe, Path.GetTempPath())
            // Nor from a .staging folder.
            || exe.Contains(Path.DirectorySeparatorChar + ".staging" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("BelveTo doesn't start programs from there.");

        // EnableRaisingEvents is what makes Exited fire; without it the entry would stay in the
        // map and Closed would never be raised.
        var p = new Process {
            StartInfo = new ProcessStartInfo(exe) {
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false
            },
            EnableRaisingEvents = true
        };
        var since = Stopwatch.StartNew();
        p.Exited += (_, _) => {
            int code = 0;
            try { code = p.ExitCode; } catch (InvalidOperationException) { }
            _running.TryRemove(id, out _);
            p.Dispose();
            Closed?.Invoke(id, code, since.Elapsed);
        };
        // The entry goes in before Start, so IsRunning already answers true while the launch is
        // under way, and a failed launch takes it out again.
        _running[id] = p;
        try {
            p.Start();
        } catch (System.ComponentModel.Win32Exception ex) {
            _running.TryRemove(id, out _);
            p.Dispose();
            // Only the listed codes get their own wording; any other failure passes on the
            // exception's own message, and the original stays attached as the inner exception.
            var message = ex.NativeErrorCode switch {
                740 => "It asks for administrator rights, and BelveTo doesn't give those.",
                1260 => "Windows or your administrator blocks it.",
                2 or 3 => "Its program file is missing. Use Verify files on its page to repair it.",
                _ => ex.Message
            };
            throw new IOException(message, ex);
        }
    }
}
