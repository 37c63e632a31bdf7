/*
 * Stand-in for the Godot engine: the OS and the project around it. ProjectSettings reads
 * project.godot ([section] then key=value; "section/key"), res:// is the folder holding it and
 * user:// is Godot's app_userdata folder for the project's name. The OS answers as the editor does
 * when it runs the project from its folder (HasFeature("editor") is true); ShellOpen and
 * ShellShowInFileManager print what they would open; MoveToTrash moves into the freedesktop trash.
 * DisplayServer has one 1920x1080 screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Godot;

public static class ProjectSettings
{
    private static Dictionary<string, Variant> _settings;
    private static string _dir;

    /// <summary>The project folder, found upward from the current folder or the program's, as a
    /// folder holding project.godot or BelveTo/project.godot.</summary>
    internal static string Dir
    {
        get
        {
            if (_dir is not null) return _dir;
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var d = new DirectoryInfo(start); d is not null; d = d.Parent)
                    foreach (string here in new[] { d.FullName, Path.Combine(d.FullName, "BelveTo") })
                        if (File.Exists(Path.Combine(here, "project.godot"))) return _dir = here;
            return _dir = Directory.GetCurrentDirectory();
        }
    }

    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        if (_settings is null) Read();
        return _settings.TryGetValue(name, out Variant v) ? v : defaultValue;
    }

    private static void Read()
    {
        _settings = new();
        string file = Path.Combine(Dir, "project.godot"), section = "";
        if (!File.Exists(file)) return;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[') { section = line.Trim('[', ']'); continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
            _settings[section.Length > 0 ? section + "/" + key : key] = Parse(value);
        }
    }

    /// <summary>
    /// Handles only quoted strings, true/false, integers and floats, and keeps anything else
    /// (PackedStringArray(...), Vector2(...), a value spread over several lines) as its raw text,
    /// where Godot builds the typed value.
    /// </summary>
    private static Variant Parse(string v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\")
        : v is "true" or "false" ? v == "true"
        : long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l
        : double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d
        : v;

    /// <summary>res:// is the project folder, user:// Godot's app_userdata folder for the project.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Dir.TrimEnd('/') + "/" + path[6..];
        if (!path.StartsWith("user://")) return path;
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string user = Path.Combine(data, "godot", "app_userdata", GetSetting("application/config/name", "Godot").AsString());
        Directory.CreateDirectory(user);
        return Path.Combine(user, path[7..]);
    }
}

public partial class FileAccess : RefCounted
{
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>The whole file as text, or "" (with Godot's error) when it cannot be read.</summary>
    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"Can't open file from path '{path}'.");
            return "";
        }
    }
}

public static class OS
{
    public enum SystemDir { Desktop, Dcim, Documents, Downloads, Movies, Music, Pictures, Ringtones }

    public static string[] GetCmdlineUserArgs() => EngineHost.UserArgs.ToArray();

    /// <summary>
    /// Any other tag gives false, including "debug", which Godot reports as true for a run from the
    /// editor.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName switch
    {
        "editor" or "pc" or "64" => true,
        "linux" => OperatingSystem.IsLinux(),
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        _ => false,
    };

    public static string GetExecutablePath() => Environment.ProcessPath;

    public static string GetSystemDir(SystemDir dir, bool sharedStorage = true)
    {
        // Fixed English folder names under the home folder, with the XDG user-dirs settings Godot
        // reads on Linux left unread; Dcim and Ringtones fall through to Pictures, and
        // sharedStorage is ignored.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, dir switch
        {
            SystemDir.Desktop => "Desktop", SystemDir.Documents => "Documents", SystemDir.Downloads => "Downloads",
            SystemDir.Movies => "Videos", SystemDir.Music => "Music", _ => "Pictures",
        });
    }

    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("[shell] open " + uri);
        return Error.Ok;
    }

    public static Error ShellShowInFileManager(string fileOrDirPath, bool openFolder = true)
    {
        Console.WriteLine("[shell] show " + fileOrDirPath);
        return Error.Ok;
    }

    /// <summary>Moves a file or folder into the freedesktop trash (files/ and info/*.trashinfo).</summary>
    public static Error MoveToTrash(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd('/');
        if (!File.Exists(full) && !Directory.Exists(full)) return Error.Failed;
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string trash = Path.Combine(data, "Trash"), name = Path.GetFileName(full), unique = name;
        try
        {
            Directory.CreateDirectory(Path.Combine(trash, "files"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            for (int i = 2; File.Exists(Path.Combine(trash, "info", unique + ".trashinfo")) || Path.Exists(Path.Combine(trash, "files", unique)); i++)
                unique = name + "." + i;
            File.WriteAllText(Path.Combine(trash, "info", unique + ".trashinfo"), "[Trash Info]\nPath="
                + string.Join("/", full.Split('/').Select(Uri.EscapeDataString)) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
            if (Directory.Exists(full)) Directory.Move(full, Path.Combine(trash, "files", unique));
            else File.Move(full, Path.Combine(trash, "files", unique));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            File.Delete(Path.Combine(trash, "info", unique + ".trashinfo"));
            GD.PushError($"Cannot move to trash: {e.Message}");
            return Error.Failed;
        }
    }
}

public static class DisplayServer
{
    public enum HandleType { DisplayHandle, WindowHandle, WindowView, OpenglContext, EglDisplay, EglConfig }
    public enum WindowResizeEdge { TopLeft, Top, TopRight, Left, Right, BottomLeft, Bottom, BottomRight }
    private static readonly Rect2I Screen = new(0, 0, 1920, 1080);

    public static int GetScreenCount() => 1;
    public static Rect2I ScreenGetUsableRect(int screen = -1) => Screen;
    public static Vector2I ScreenGetSize(int screen = -1) => Screen.Size;
    public static float ScreenGetScale(int screen = -1) => 1;
    public static int GetScreenFromRect(Rect2 rect) =>
        rect.Intersects(new Rect2(Screen.Position, Screen.Size)) || rect.Size == Vector2.Zero && new Rect2(Screen.Position, Screen.Size).HasPoint(rect.Position) ? 0 : -1;
    /// <summary>
    /// Gives 0 for every handle type, as no real window or display exists behind this class.
    /// </summary>
    public static long WindowGetNativeHandle(HandleType handleType, int windowId = 0) => 0;
}

public static class Engine
{
    /// <summary>The frame cap the frame loop keeps; 0 is uncapped (the loop then keeps to 60).</summary>
    public static int MaxFps { get; set; }
}

public static class Time
{
    /// <summary>
    /// Time counts from when this class is first initialized, not from engine start as in Godot, so
    /// early readings are smaller than Godot's would be.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}
