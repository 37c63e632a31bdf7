/*
 * Stand-in for the Godot engine: the start program's driver, usable from tests without a process.
 * It runs the frame loop of stubs/Godot at Engine.MaxFps and acts as the user: finds a visible
 * control by its text, tooltip or accessible name, clicks it (the pointer moves onto it, then a
 * left press and release at its centre reach it through _Input and the GUI), types into the
 * focused field, presses keys, answers a file dialog, and lists the window's visible texts.
 *
 *   var d = new Driver("--home=" + dir);
 *   d.Start(new BelveTo.Boot());
 *   d.Run("click Library");
 *   List<string> seen = d.Show();
 *   d.Run("close"); d.Wait(2); int code = d.Finish();
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;

namespace BelveTo.Start;

public sealed class Driver
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _last;

    /// <summary>Where Run writes what it shows and what it could not do.</summary>
    public TextWriter Out { get; set; } = Console.Out;
    public SceneTree Tree { get; private set; }
    public int? ExitCode => EngineHost.ExitCode;

    /// <summary>The arguments are Godot's user arguments (those after "--").</summary>
    public Driver(params string[] userArgs) => EngineHost.UserArgs = userArgs;

    /// <summary>Makes the tree with the main node and runs frames until the window has settled.</summary>
    public void Start(Node main)
    {
        Tree = EngineHost.Start(main);
        _last = _clock.Elapsed.TotalSeconds;
        Settle();
    }

    /// <summary>One frame, then the rest of its time at Engine.MaxFps (60 when uncapped).</summary>
    public void Frame()
    {
        double now = _clock.Elapsed.TotalSeconds;
        EngineHost.Iterate(now - _last);
        _last = now;
        double left = now + 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60) - _clock.Elapsed.TotalSeconds;
        if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
    }

    public void Frames(int n) { for (int i = 0; i < n && ExitCode is null; i++) Frame(); }

    public void Wait(double seconds)
    {
        double until = _clock.Elapsed.TotalSeconds + seconds;
        while (_clock.Elapsed.TotalSeconds < until && ExitCode is null) Frame();
    }

    /// <summary>Two frames at least, then more while posted work is waiting (a second at most).</summary>
    public void Settle()
    {
        Frames(2);
        for (double until = _clock.Elapsed.TotalSeconds + 1; EngineHost.Pending > 0 && _clock.Elapsed.TotalSeconds < until && ExitCode is null;) Frame();
    }

    /// <summary>Ends the run: every node leaves the tree. Returns the exit code.</summary>
    public int Finish() => EngineHost.Finish();

    /// <summary>
    /// One line of input, then frames until it has settled:
    ///   click TEXT   press the visible control whose text, tooltip or accessible name is TEXT (else contains it)
    ///   type TEXT    type into the focused text field
    ///   key NAME     press a key: enter, escape, tab, space, backspace, up/down/left/right, home, end,
    ///                f1..f12, a letter or digit, with ctrl+, alt+, shift+ or meta+ before it
    ///   pick DIR     answer the open file dialog with a folder ("pick" alone cancels it)
    ///   wait N       N seconds of frames
    ///   show         print the visible texts of the window, one per line, by kind
    ///   close        the window's close request
    /// </summary>
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        Out.WriteLine("> " + line);
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "click": Click(rest); break;
            case "type": Type(rest); break;
            case "key": Key(rest); break;
            case "pick": Pick(rest.Length > 0 ? rest : null); break;
            case "wait": Wait(double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 1); return;
            case "show": foreach (string l in Show()) Out.WriteLine(l); return;
            case "close": EngineHost.CloseRequest(); break;
            default: Out.WriteLine($"[start] unknown input \"{verb}\": use click, type, key, pick, wait, show or close"); return;
        }
        Settle();
    }

    // ------------------------------------------------------------------ finding

    /// <summary>Every node of the window in tree order, internal ones included.</summary>
    private IEnumerable<Node> All(Node from)
    {
        foreach (Node k in from.GetChildren(true))
        {
            yield return k;
            foreach (Node n in All(k)) yield return n;
        }
    }

    private static string TextOf(Control c) => c switch
    {
        Button b => b.Text,
        Label l => l.Text,
        LineEdit e => e.Text,
        RichTextLabel r => r.Text,
        _ => "",
    };

    /// <summary>The visible control that reads <paramref name="text"/>, the best of them by rank: exact
    /// before partial, its own text before its tooltip or accessible name, buttons before controls a
    /// click would act on (a card under its name) before the rest; then tree order. A label a click
    /// can't act on comes after a control named exactly so (a switch beside its name). Null when none reads it.</summary>
    public Control Find(string text)
    {
        int Rank(Control c)
        {
            int kind = c is BaseButton ? 0 : Acts(c) ? 1 : 2;
            string own = TextOf(c) ?? "";
            string[] others = [c.TooltipText ?? "", c.AccessibilityName ?? ""];
            if (own == text) return kind < 2 ? kind : 5;
            if (others.Contains(text)) return 3 + kind;
            if (own.Contains(text, StringComparison.OrdinalIgnoreCase)) return 6 + kind;
            if (others.Any(w => w.Contains(text, StringComparison.OrdinalIgnoreCase))) return 9 + kind;
            return -1;
        }
        return All(Tree.Root).OfType<Control>().Where(c => c.IsVisibleInTree()).Select(c => (c, r: Rank(c)))
            .Where(x => x.r >= 0).OrderBy(x => x.r).Select(x => x.c).FirstOrDefault();
    }

    /// <summary>Whether a click there reaches a control that can take the focus (a card under its name).</summary>
    private static bool Acts(Control c)
    {
        while (c is { MouseFilter: Control.MouseFilterEnum.Ignore }) c = c.GetParent() as Control;
        return c is { FocusMode: not Control.FocusModeEnum.None };
    }

    private (PopupMenu Menu, int Index) FindItem(string text)
    {
        foreach (PopupMenu m in All(Tree.Root).OfType<PopupMenu>().Where(m => m.Visible))
            for (int i = 0; i < m.ItemCount; i++)
                if (m.GetItemText(i) == text) return (m, i);
        return (null, -1);
    }

    // ------------------------------------------------------------------ acting

    /// <summary>Presses what reads TEXT; false when nothing visible does, or it is disabled.</summary>
    public bool Click(string text)
    {
        if (text.Length == 0) { Out.WriteLine("[start] click what? Say the text of the control"); return false; }
        if (FindItem(text) is { Menu: { } menu } item) { EngineHost.Choose(menu, item.Index); return true; }
        // A click anywhere else closes an open menu first, as it does in Godot.
        foreach (PopupMenu open in All(Tree.Root).OfType<PopupMenu>().Where(m => m.Visible).ToList()) open.Hide();
        Control c = Find(text);
        if (c is null) { Out.WriteLine($"[start] nothing visible reads \"{text}\""); return false; }
        if (c is BaseButton { Disabled: true }) { Out.WriteLine($"[start] \"{text}\" is disabled"); return false; }
        Control taker = c;
        while (taker is { MouseFilter: Control.MouseFilterEnum.Ignore }) taker = taker.GetParent() as Control;
        Reveal(taker ?? c);
        EngineHost.Hover(c);
        Vector2 at = c.GlobalPosition + c.Size / 2;
        EngineHost.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at, GlobalPosition = at }, c);
        Frame();
        EngineHost.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at, GlobalPosition = at }, c);
        return true;
    }

    /// <summary>Scrolls each scroll container around a control until the control is in view, as the user
    /// would before clicking it.</summary>
    private void Reveal(Control c)
    {
        for (Node n = c.GetParent(); n is not null; n = n.GetParent())
        {
            if (n is not ScrollContainer s) continue;
            float top = c.GlobalPosition.Y - s.GlobalPosition.Y, bottom = top + c.Size.Y;
            if (top >= 0 && bottom <= s.Size.Y) continue;
            s.ScrollVertical += (int)MathF.Round(top < 0 ? top : Math.Min(bottom - s.Size.Y, top));
            Frames(2);
        }
    }

    /// <summary>Types into the focused text field, key by key.</summary>
    public bool Type(string text)
    {
        if (Tree.Root.GuiGetFocusOwner() is not LineEdit) { Out.WriteLine("[start] no text field has the focus"); return false; }
        foreach (char ch in text)
        {
            Godot.Key code = char.IsAsciiLetter(ch) ? Godot.Key.A + (char.ToUpperInvariant(ch) - 'A')
                : char.IsAsciiDigit(ch) ? Godot.Key.Key0 + (ch - '0') : ch == ' ' ? Godot.Key.Space : Godot.Key.None;
            Press(new InputEventKey { Keycode = code, Unicode = ch, ShiftPressed = char.IsUpper(ch) });
        }
        return true;
    }

    /// <summary>Presses and releases a key by name, with modifiers before it ("ctrl+r", "alt+left").</summary>
    public bool Key(string name)
    {
        var k = new InputEventKey();
        string[] parts = name.ToLowerInvariant().Split('+');
        foreach (string mod in parts[..^1])
            switch (mod)
            {
                case "ctrl": k.CtrlPressed = true; break;
                case "alt": k.AltPressed = true; break;
                case "shift": k.ShiftPressed = true; break;
                case "meta": k.MetaPressed = true; break;
                default: Out.WriteLine($"[start] unknown modifier \"{mod}\""); return false;
            }
        string key = parts[^1];
        Godot.Key? code = key switch
        {
            "enter" or "return" => Godot.Key.Enter, "escape" or "esc" => Godot.Key.Escape, "tab" => Godot.Key.Tab,
            "space" => Godot.Key.Space, "backspace" => Godot.Key.Backspace, "delete" => Godot.Key.Delete,
            "up" => Godot.Key.Up, "down" => Godot.Key.Down, "left" => Godot.Key.Left, "right" => Godot.Key.Right,
            "home" => Godot.Key.Home, "end" => Godot.Key.End, "pageup" => Godot.Key.Pageup, "pagedown" => Godot.Key.Pagedown,
            _ when key.Length == 1 && char.IsAsciiLetter(key[0]) => Godot.Key.A + (key[0] - 'a'),
            _ when key.Length == 1 && char.IsAsciiDigit(key[0]) => Godot.Key.Key0 + (key[0] - '0'),
            _ when key.Length is 2 or 3 && key[0] == 'f' && int.TryParse(key[1..], out int f) && f is >= 1 and <= 12 => Godot.Key.F1 + (f - 1),
            _ => null,
        };
        if (code is null) { Out.WriteLine($"[start] unknown key \"{key}\""); return false; }
        k.Keycode = code.Value;
        k.Unicode = key.Length == 1 && !k.CtrlPressed && !k.AltPressed && !k.MetaPressed ? (k.ShiftPressed ? char.ToUpperInvariant(key[0]) : key[0]) : key == "space" ? ' ' : 0;
        Press(k);
        return true;
    }

    private void Press(InputEventKey k)
    {
        k.Pressed = true;
        EngineHost.PushInput(k);
        var up = (InputEventKey)k.Duplicate();
        up.Pressed = false;
        EngineHost.PushInput(up);
    }

    /// <summary>Answers the open file dialog with a folder, or cancels it when dir is null.</summary>
    public bool Pick(string dir)
    {
        if (All(Tree.Root).OfType<FileDialog>().FirstOrDefault(d => d.Visible) is not { } dialog) { Out.WriteLine("[start] no file dialog is open"); return false; }
        EngineHost.Answer(dialog, dir is null ? null : Path.GetFullPath(dir));
        return true;
    }

    // ------------------------------------------------------------------ seeing

    /// <summary>The visible texts of the window in tree order, each as "[Kind] text".</summary>
    public List<string> Show()
    {
        var lines = new List<string> { "[Window] " + Tree.Root.Title };
        Control focus = Tree.Root.GuiGetFocusOwner();
        void Walk(Node n)
        {
            foreach (Node k in n.GetChildren(true))
            {
                switch (k)
                {
                    case FileDialog { Visible: true } d: lines.Add($"[FileDialog] {d.Title} ({d.CurrentDir})"); continue;
                    case PopupMenu { Visible: true } m:
                        for (int i = 0; i < m.ItemCount; i++) lines.Add("[Item] " + m.GetItemText(i));
                        continue;
                    case Window: continue;
                    case CanvasItem { Visible: false }: continue;
                }
                if (k is Control c && Line(c) is { } line) lines.Add(line + (c == focus ? " (focused)" : ""));
                Walk(k);
            }
        }
        Walk(Tree.Root);
        return lines;
    }

    private static string Line(Control c)
    {
        string text = TextOf(c);
        switch (c)
        {
            case CheckButton b: return $"[CheckButton {(b.ButtonPressed ? "on" : "off")}] {Or(text, c.AccessibilityName)}";
            case OptionButton o: return $"[OptionButton] {Or(c.AccessibilityName, c.TooltipText)}: {text}";
            case BaseButton b:
                string words = Or(Or(text, c.AccessibilityName), c.TooltipText);
                return words.Length == 0 ? null : "[Button] " + words + (b.Disabled ? " (disabled)" : "") + (b.ToggleMode && b.ButtonPressed ? " (on)" : "");
            case Label when text.Length > 0: return "[Label] " + text;
            case LineEdit e: return "[LineEdit] " + (text.Length > 0 ? text : "(" + e.PlaceholderText + ")");
            case RichTextLabel when text.Length > 0: return "[Text] " + text.Split('\n')[0] + (text.Contains('\n') ? " …" : "");
            default: return c.AccessibilityName.Length > 0 ? $"[{c.GetType().Name}] {c.AccessibilityName}" : null;
        }
    }

    private static string Or(string a, string b) => string.IsNullOrEmpty(a) ? b ?? "" : a;
}
