/*
 * Draws a wrapping grid of arch glyphs, one per app in a list of apps paired with lit flags. Set
 * swaps in a new list, and Fit sets the minimum height to the row count and redraws. Resizing runs
 * Fit again because the row width changes. At maps a point to a list index for the tooltip, the
 * cursor and clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using NorreDex.Chrome;
using NorreDex.Ui;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>
/// One glyph for each app in the list, wrapped down the panel as many to a
/// row as will fit. Each is drawn with <see cref="Glyphs.Arch"/>. Lit apps
/// are filled in their tint, the rest are only outlined. Clicking a glyph
/// opens that app.
/// </summary>
public partial class Colonnade : Control
{
    readonly App _app;
    const float Step = 24f;
    const float High = 34f;
    List<(CatalogApp App, bool Lit)> _list = [];

    public Colonnade() { }

    public Colonnade(App app)
    {
        _app = app;
        MouseFilter = MouseFilterEnum.Pass;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Resized += Fit;
    }

    /// <summary>
    /// Never below 1, so the divisions below are safe; a panel 100 wide gives 4 per row.
    /// </summary>
    int PerRow => Math.Max(1, (int)(Size.X / Step));

    void Fit()
    {
        // Rows are rounded up, so 10 apps at 4 per row need 3 rows, 102 high; an empty list still
        // keeps one row.
        var h = High * Math.Max(1, (_list.Count + PerRow - 1) / PerRow);
        if (CustomMinimumSize.Y != h) CustomMinimumSize = new Vector2(0, h);
        QueueRedraw();
    }

    public void Set(List<(CatalogApp App, bool Lit)> list)
    {
        // Tuples compare element by element, so an unchanged list skips the refit.
        if (list.SequenceEqual(_list)) return;
        _list = list;
        Fit();
    }

    public override void _Draw()
    {
        for (var i = 0; i < _list.Count; i++)
        {
            var (a, lit) = _list[i];
            var t = Tint.Of(a);
            var c = new Vector2(i % PerRow * Step + 10, i / PerRow * High + 16);
            var arch = Glyphs.Arch(c, 15, Step, 10);
            if (lit)
            {
                // The larger translucent halo is drawn first so the fill lands on top of it.
                DrawColoredPolygon(Glyphs.Arch(c, 21, 30, 10), new Color(t.Main, 0.2f));
                DrawColoredPolygon(arch, t.Main.Lerp(t.Light, 0.35f));
            }
            // Repeating the first point closes the outline.
            DrawPolyline([.. arch, arch[0]],
                lit ? t.Light.Lerp(Godot.Colors.White, 0.35f) : UiLook.Ink(0.3f), 1.2f, true);
        }
    }

    int At(Vector2 p)
    {
        var i = (int)(p.X / Step);
        var k = (int)(p.Y / High) * PerRow + i;
        // Points past the last full column or after the last app give -1.
        return i >= PerRow || k < 0 || k >= _list.Count ? -1 : k;
    }

    public override string _GetTooltip(Vector2 p)
    {
        var i = At(p);
        return i < 0 ? "" : _list[i].App.Name + (_list[i].Lit ? "" : _app.Hub.ThisPC ? ", no build yet" : ", not installed");
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion m)
            MouseDefaultCursorShape = At(m.Position) < 0 ? CursorShape.Arrow : CursorShape.PointingHand;
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } b)
        {
            var i = At(b.Position);
            if (i >= 0)
            {
                AcceptEvent();
                _app.OpenApp(_list[i].App.Id);
            }
        }
    }
}
