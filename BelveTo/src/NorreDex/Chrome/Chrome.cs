/*
 * Three self-painting Godot buttons that take their colours and fonts from UiLook. GlyphButton and
 * SideRow blank out the theme styleboxes and paint their hover wash, fill and glyph in _Draw, so
 * they only ask for a redraw when hover, toggle or selection state changes. Pill instead builds a
 * rounded stylebox and font colours for every state in Restyle and draws only its leading glyph
 * itself. Each one subscribes to UiLook.Changed to repaint or restyle, and unsubscribes when it
 * leaves the tree.
 */
using System;
using Godot;
using NorreDex.Ui;

namespace NorreDex.Chrome;

/// <summary>An icon in a circle. The glyph wears the current look (accent while toggled on, muted
/// when `Quiet` and resting); `Fill` paints a solid disc behind it, and a lone `Fill`ed one is the
/// record button.</summary>
public partial class GlyphButton : Button
{
	/// <summary>
	/// The setter queues a redraw, so a new glyph shows on the next frame.
	/// </summary>
	public Glyphs.G Glyph { get => _glyph; set { _glyph = value; QueueRedraw(); } }

	/// <summary>The glyph's size; the circle is the button's own rect.</summary>
	public float IconSize;

	/// <summary>Mutes the resting glyph; hover restores full contrast.</summary>
	public bool Quiet;

	/// <summary>A rounded-square hover wash, for the small surface-tint chips.</summary>
	public bool Square;

	/// <summary>Overrides the hover wash, which otherwise is the Ink wash.</summary>
	public Color? HoverWash;

	/// <summary>Retints the glyph on hover, for surfaces whose ink colors are tuned per-scheme and
	/// can't come from UiLook.</summary>
	public Color? HoverIcon;

	/// <summary>Pins the resting glyph tint outright — an alert badge that stays its own color.</summary>
	public Color? Tint;

	/// <summary>Solid backing disc — the record button.</summary>
	public Color? Fill;

	private Glyphs.G _glyph;

	/// <summary>
	/// The parameterless form gives a Plus glyph in a 32-pixel circle with a 16-pixel icon.
	/// </summary>
	public GlyphButton() : this(Glyphs.G.Plus) { }
	public GlyphButton(Glyphs.G glyph, int size = 32, float iconSize = 16, string tip = "")
	{
		_glyph = glyph;
		IconSize = iconSize;
		Flat = true;
		FocusMode = FocusModeEnum.None;
		CustomMinimumSize = new Vector2(size, size);
		TooltipText = tip;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		// No fill, no border; the hover wash is drawn in _Draw below the glyph.
		foreach (var name in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
			AddThemeStyleboxOverride(name, new StyleBoxEmpty());
		// _Draw reads hover and toggle state, so each change to them needs a fresh draw.
		MouseEntered += QueueRedraw;
		MouseExited += QueueRedraw;
		Toggled += _ => QueueRedraw();
		UiLook.Changed += QueueRedraw;
		// Unsubscribing here stops a node that has left the tree from reacting to look changes.
		TreeExiting += () => UiLook.Changed -= QueueRedraw;
	}

	public override void _Draw()
	{
		var hot = IsHovered() && !Disabled;
		// Only momentary buttons count as held, so a toggle button never darkens or shrinks while
		// pressed.
		var held = hot && GetDrawMode() == DrawMode.Pressed && !ToggleMode;
		// A Fill disc takes the place of the hover wash: it is lightened by 0.08 on hover and
		// darkened slightly while held, since Lightened is given -0.05.
		if (Fill is { } fill)
			DrawCircle(Size / 2, Math.Min(Size.X, Size.Y) / 2,
				hot ? fill.Lightened(held ? -0.05f : 0.08f) : fill);
		else if (hot)
		{
			var wash = HoverWash ?? UiLook.Ink(held ? 0.14f : 0.08f);
			// The square chip's corner radius is capped at 6, whatever UiLook.Radius is.
			if (Square) Glyphs.Rounded(this, new Rect2(Vector2.Zero, Size), wash, Math.Min(6, UiLook.Radius));
			else DrawCircle(Size / 2, Math.Min(Size.X, Size.Y) / 2, wash);
		}
		// The first match wins: disabled, then toggled on (gold), then HoverIcon while hovered,
		// then Tint, then muted for a resting Quiet button, else the text colour. A Tint therefore
		// also holds while hovering.
		var tint = Disabled ? new Color(UiLook.Muted, 0.45f)
			: ToggleMode && ButtonPressed ? UiLook.Gold
			: hot && HoverIcon is { } icon ? icon
			: Tint ?? (Quiet && !hot ? UiLook.Muted : UiLook.Text);
		// The centre is rounded to whole pixels, and a held press shrinks the icon to 94%, so 16
		// becomes 15.04.
		Glyphs.Draw(this, _glyph, (Size / 2).Round(), held ? IconSize * 0.94f : IconSize, tint, 1.6f);
	}
}

/// <summary>A glyph + label pill: an ink-washed fill by default, the accent's fill when `Accent`
/// is set.</summary>
public partial class Pill : Button
{
	public Pill() : this("") { }
	public Pill(string text, Glyphs.G? glyph = null, bool accent = false, Action pressed = null, string tip = "")
	{
		_glyph = glyph;
		_accent = accent;
		Text = text;
		TooltipText = tip;
		FocusMode = FocusModeEnum.None;
		CustomMinimumSize = new Vector2(0, 30);
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		if (pressed != null) Pressed += pressed;
		UiLook.Changed += Restyle;
		TreeExiting += () => UiLook.Changed -= Restyle;
		// Calling Restyle here means the styleboxes and font overrides exist before the first
		// draw.
		Restyle();
	}

	private bool _accent;
	private readonly Glyphs.G? _glyph;

	public bool Accent
	{
		get => _accent;
		set { _accent = value; Restyle(); }
	}

	/// <summary>Paints the accent pill in the warning red instead of the accent.</summary>
	public bool Danger;
	/// <summary>
	/// Danger is a plain field, so a change only shows at the next Restyle, for example when Accent
	/// is set or the look changes.
	/// </summary>
	public static readonly Color DangerColor = new(0.92f, 0.27f, 0.27f);   // warning red

	public void Restyle()
	{
		AddThemeFontSizeOverride("font_size", 13);
		AddThemeFontOverride("font", UiLook.Body(600));
		var accent = Danger ? DangerColor : UiLook.Gold;
		// Every state gets the same padding, so the label keeps its place on hover and press;
		// a glyph takes extra room on the left.
		foreach (var (state, fill) in new[] {
			("normal", _accent ? accent : UiLook.Ink(0.08f)),
			("hover", _accent ? accent.Lightened(0.08f) : UiLook.Ink(0.13f)),
			("pressed", _accent ? accent.Darkened(0.10f) : UiLook.Ink(0.17f)),
			("hover_pressed", _accent ? accent.Darkened(0.10f) : UiLook.Ink(0.17f)),
			("disabled", UiLook.Ink(0.04f)) }) {
			var box = UiLook.Box(fill, 15);
			// A 32-pixel left margin clears the 13-pixel glyph that _Draw centres at x = 18.
			box.ContentMarginLeft = _glyph != null ? 32 : 16;
			box.ContentMarginRight = 16; box.ContentMarginTop = box.ContentMarginBottom = 5;
			AddThemeStyleboxOverride(state, box);
		}
		AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		// Every enabled state uses the same label colour: OnAccent on an accent fill, the text
		// colour otherwise.
		var text = _accent ? UiLook.OnAccent : UiLook.Text;
		foreach (var color in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color",
			"font_focus_color" })
			AddThemeColorOverride(color, text);
		AddThemeColorOverride("font_disabled_color", new Color(UiLook.Muted, 0.6f));
		QueueRedraw();
	}

	public override void _Draw()
	{
		// The glyph follows the same colour rules as the label, so icon and text always match.
		if (_glyph is { } glyph)
			Glyphs.Draw(this, glyph, new Vector2(18, Size.Y / 2), 13f,
				Disabled ? new Color(UiLook.Muted, 0.6f) : _accent ? UiLook.OnAccent : UiLook.Text, 1.6f);
	}
}

/// <summary>One row in the side lists: a body label with a leading glyph, filling the rail width;
/// `Selected` washes it and tints the glyph with the accent, a lighter wash on hover otherwise.</summary>
public partial class SideRow : Button
{
	public SideRow() : this("", Glyphs.G.Photo) { }
	public SideRow(string text, Glyphs.G glyph)
	{
		_text = text;
		_glyph = glyph;
		Flat = true;
		FocusMode = FocusModeEnum.None;
		CustomMinimumSize = new Vector2(0, 30);
		// No styleboxes: the row's wash is painted in _Draw.
		foreach (var name in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
			AddThemeStyleboxOverride(name, new StyleBoxEmpty());
		MouseEntered += QueueRedraw;
		MouseExited += QueueRedraw;
		UiLook.Changed += QueueRedraw;
		TreeExiting += () => UiLook.Changed -= QueueRedraw;
	}

	private readonly Glyphs.G _glyph;
	private readonly string _text;
	private bool _selected;
	private string _badge = "";
	public bool Selected { get => _selected; set { _selected = value; QueueRedraw(); } }

	/// <summary>A muted trailing note (counts, timings) on the right edge.</summary>
	public string Badge { get => _badge; set { _badge = value ?? ""; QueueRedraw(); } }

	public override void _Draw()
	{
		// A selected row keeps its 0.10 wash, and the lighter 0.05 hover wash shows only on
		// unselected rows.
		if (_selected) Glyphs.Rounded(this, new Rect2(Vector2.Zero, Size), UiLook.Ink(0.10f), 7);
		else if (IsHovered()) Glyphs.Rounded(this, new Rect2(Vector2.Zero, Size), UiLook.Ink(0.05f), 7);
		Glyphs.Draw(this, _glyph, new Vector2(20, Size.Y / 2), 15,
			_selected ? UiLook.Gold : new Color(UiLook.Text, 0.62f), 1.5f);
		var font = UiLook.Body(_selected ? 600 : 500);
		var ascent = font.GetAscent(13);
		// For example, with a 30-pixel row, ascent 12 and descent 3, the baseline is (30 + 12 - 3)
		// / 2 = 19.5.
		var baseline = (Size.Y + ascent - font.GetDescent(13)) / 2;    // centers the line's ascent and descent
		// The text area stops 10 pixels short of the right edge.
		var textWidth = Size.X - 10;
		if (_badge.Length > 0)
		{
			var badgeFont = UiLook.Body(500);
			var badgeWidth = badgeFont.GetStringSize(_badge, fontSize: 11).X;
			// The badge is right-aligned against that edge and sits one pixel above the label's
			// baseline.
			DrawString(badgeFont, new Vector2(textWidth - badgeWidth, baseline - 1), _badge, fontSize: 11,
				modulate: UiLook.Muted);
			// The label gives up the badge width plus an 8-pixel gap. For example, a 200-wide row
			// with a 20-wide badge goes from 190 to 162.
			textWidth -= badgeWidth + 8;
		}
		// The label starts at x = 38, after the glyph, and its width is limited to the space left,
		// which is 124 in the example above.
		DrawString(font, new Vector2(38, baseline), _text, width: textWidth - 38, fontSize: 13, modulate: UiLook.Text);
	}
}
