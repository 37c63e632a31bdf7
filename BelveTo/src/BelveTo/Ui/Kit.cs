/*
 * Builds Godot controls for pages in a few calls: labels styled through UiLook, boxes and flows
 * with spacing overrides, invisible spacers, margins and cards. Card returns its inner column, and
 * Line, Switch and Pick take that column as the parent they append a row to, so a page makes a
 * card once and then fills it row by row. Switch and Pick put their control inside a Line and pass
 * user changes on to a callback. Clear empties a container so a page can rebuild it.
 */
using System;
using System.Linq;
using Godot;
using NorreDex.Ui;

namespace BelveTo.Ui;

/// <summary>
/// The plain building blocks pages are built from — words, boxes, flows, the
/// inset, the dimmed card — so a page stays a few plain lines.
/// </summary>
public static class Kit
{
    public static Godot.Label Text(string text, int size = 14, int weight = 450, bool muted = false, bool wrap = false, bool bold = false, bool tight = false)
    {
        // The muted flag only picks the colour; the font weight and size stay as passed, unless
        // bold raises the weight to 700.
        Godot.Label l = UiLook.MakeLabel(text, UiLook.Body(bold ? 700 : weight), size, muted ? UiLook.Muted : UiLook.Text);
        // A tight paragraph wraps too, with its lines drawn a little closer together.
        if (tight) l.AddThemeConstantOverride("line_spacing", -2);
        if (wrap || tight)
        {
            // Word-smart wrapping needs a width to wrap within, so the label is also set to expand
            // and fill the space its container gives it.
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        }
        return l;
    }

    /// <summary>A heading at a page title's size unless told; serif false sets it in the body face.</summary>
    public static Godot.Label Title(string text, int size = 30, bool wrap = false, bool serif = true)
    {
        Godot.Label l = UiLook.MakeLabel(text, serif ? UiLook.Display(600) : UiLook.Body(600), size, UiLook.Text);
        if (wrap)
        {
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
            // Pulls wrapped title lines closer together; it takes effect only when wrap is on.
            l.AddThemeConstantOverride("line_spacing", -4);
        }
        return l;
    }

    public static T Box<T>(T box, int gap, params Godot.Control[] kids) where T : Godot.BoxContainer
    {
        box.AddThemeConstantOverride("separation", gap);
        // Null kids are skipped, so callers can pass an optional control as null and still build
        // the box in one call.
        foreach (Godot.Control k in kids)
            if (k != null)
                box.AddChild(k);
        return box;
    }

    public static Godot.HBoxContainer Row(int gap, params Godot.Control[] kids) => Box(new Godot.HBoxContainer(), gap, kids);
    public static Godot.VBoxContainer Col(int gap = 0, params Godot.Control[] kids) => Box(new Godot.VBoxContainer(), gap, kids);

    /// <summary>Empty space of a chosen size.</summary>
    public static Godot.Control Gap(float w = 0, float h = 0) =>
        new Godot.Control { CustomMinimumSize = new Godot.Vector2(w, h), MouseFilter = Godot.Control.MouseFilterEnum.Ignore };

    /// <summary>Pushes what follows it to the far end of its row.</summary>
    public static Godot.Control Fill() =>
        new Godot.Control { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };

    /// <summary>A margin on all four sides.</summary>
    public static Godot.MarginContainer Inset(Godot.Control child, int left, int top, int right = 0, int bottom = 0)
    {
        // Ignoring the mouse lets clicks in the margin reach whatever lies under the inset.
        Godot.MarginContainer m = new()
        {
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        };
        m.AddThemeConstantOverride("margin_left", left);
        m.AddThemeConstantOverride("margin_top", top);
        m.AddThemeConstantOverride("margin_right", right);
        m.AddThemeConstantOverride("margin_bottom", bottom);
        m.AddChild(child);
        return m;
    }

    public static Godot.HFlowContainer Flow(int gap, params Godot.Control[] kids)
    {
        // Unlike Box, the kids here are added without a null check, and the same gap is used
        // between items and between wrapped lines.
        Godot.HFlowContainer f = new() { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
        f.AddThemeConstantOverride("h_separation", gap);
        f.AddThemeConstantOverride("v_separation", gap);
        foreach (Godot.Control k in kids)
            f.AddChild(k);
        return f;
    }

    /// <summary>A dimmed card holding a list — a heading over rows.</summary>
    public static Godot.VBoxContainer Card(Godot.Container parent, string heading, string note = null)
    {
        Godot.PanelContainer panel = new() { SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill, MouseFilter = Godot.Control.MouseFilterEnum.Pass };
        // The panel is added to the parent, but the caller gets the inner column back, so rows
        // added later land inside the card under its heading and note.
        panel.AddThemeStyleboxOverride("panel", Look.Pane(18, 0.05f, 20));
        parent.AddChild(panel);
        Godot.VBoxContainer box = Col(12);
        panel.AddChild(box);
        // Both heading and note are optional; with both null the card is an empty styled column.
        if (heading != null) box.AddChild(Text(heading, 16, 620));
        if (note != null) box.AddChild(Text(note, 13, 450, muted: true, wrap: true));
        return box;
    }

    /// <summary>One row of a card — a name with its note on the left, controls on the right.</summary>
    public static Godot.HBoxContainer Line(Godot.Container parent, string name, string note, params Godot.Control[] right)
    {
        Godot.VBoxContainer labels = Col(1, Text(name, 14, 520));
        if (note != null) labels.AddChild(Text(note, 12, 450, muted: true, wrap: true));
        // The text column expands and takes the spare width, which pushes the right-hand controls
        // to the row's end; ShrinkCenter keeps a one-line name centred beside a taller control.
        labels.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        labels.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        Godot.HBoxContainer row = Row(12, labels);
        foreach (Godot.Control c in right)
            row.AddChild(c);
        // Rows are at least 40 high, so a row with only a short name still matches rows holding a
        // 36-high switch or picker.
        row.CustomMinimumSize = new Godot.Vector2(0, 40);
        parent.AddChild(row);
        return row;
    }

    /// <summary>An on/off row — the name keeps its place when the control beside it changes.</summary>
    public static Godot.CheckButton Switch(Godot.Container parent, string name, string note, bool on, Action<bool> changed)
    {
        Godot.CheckButton b = new()
        {
            ButtonPressed = on,
            FocusMode = Godot.Control.FocusModeEnum.All,
            AccessibilityName = name,
            CustomMinimumSize = new Godot.Vector2(52, 36),
        };
        // The callback runs on every toggle, including toggles made in code after setup;
        // ButtonPressed is set in the initialiser before this handler is attached.
        b.Toggled += v => changed(v);
        Line(parent, name, note, b);
        return b;
    }

    /// <summary>
    /// A choice between a few words, at a fixed width with clipped text, so the
    /// row's text pane does not reflow when a different option is chosen.
    /// </summary>
    public static Godot.OptionButton Pick(Godot.Container parent, string name, string note, (string Value, string Label)[] options, string now, Action<string> changed, int width = 220)
    {
        Godot.OptionButton ob = new()
        {
            CustomMinimumSize = new Godot.Vector2(width, 36),
            FocusMode = Godot.Control.FocusModeEnum.All,
            AccessibilityName = name,
            ClipText = true,
            FitToLongestItem = false,
            SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter,
        };
        // Item indexes match i because the button starts empty, and each item keeps its value as
        // metadata while the label is what is shown.
        for (int i = 0; i < options.Length; i++)
        {
            ob.AddItem(options[i].Label);
            ob.SetItemMetadata(i, options[i].Value);
            // If two options share the value now, each match selects in turn, so the last one
            // stays selected.
            if (options[i].Value == now) ob.Select(i);
        }
        // For example, options ("a","A") and ("b","B") with now "c" end with no item selected
        // rather than the first one.
        if (options.All(x => x.Value != now)) ob.Select(-1);     // never pick for the user
        // The selected index is turned back into its value through the metadata, so changed gets
        // the value and never the visible label.
        ob.ItemSelected += i => changed(ob.GetItemMetadata((int)i).AsString());
        Line(parent, name, note, ob);
        return ob;
    }

    /// <summary>Runs <paramref name="act"/> on a control and hands the same control back, so it can be styled inline.</summary>
    public static T Also<T>(this T self, Action<T> act)
    {
        act(self);
        return self;
    }

    public static void Clear(Godot.Node box)
    {
        foreach (Godot.Node k in box.GetChildren())
        {
            // Removing first takes the child out of the container at once, so it can be refilled
            // in the same frame; QueueFree then frees the node later.
            box.RemoveChild(k);
            k.QueueFree();
        }
    }
}
