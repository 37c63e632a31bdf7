/*
 * Sets the portal's shared look on UiLook, then builds a theme that adds a focus outline to the
 * listed control types and turns dates into friendly words. Apply writes the display font, colours
 * and corner radius, and calls Invalidate last. When and both Day overloads turn stored dates into
 * phrases such as "yesterday" or a day and month written out.
 */
namespace BelveTo.Ui;

using Godot;
using NorreDex.Ui;

/// <summary>The portal's colours, shared by the scene and the code-built pages.</summary>
public static class Look
{
	public static readonly Color Ground = new(0.027f, 0.023f, 0.055f), Accent = new(0.93f, 0.79f, 0.55f),
		Violet = new(0.66f, 0.52f, 1f), Red = new(1f, 0.50f, 0.55f), Good = new(0.55f, 0.90f, 0.72f);

	/// <summary>The portal's ink on the Surreal house style: Cinzel for the
	/// headings and wordmarks the mockup sets in it, the gold the whole window
	/// already wears on its actions, and one tint for everything panel-like.</summary>
	public static void Apply()
	{
		UiLook.DisplayFontPath = "res://addons/norredex/ui/fonts/Cinzel.ttf";
		UiLook.InkColor = new Color(0.9f, 0.89f, 1f);   // the mockup draws the display in warm white #E6E4FF
		UiLook.KnobColor = new Color(0.98f, 0.95f, 0.9f); // the control colour against the track
		UiLook.OnAccent = new Color(0.1f, 0.06f, 0.03f);
		UiLook.Radius = 10;
		UiLook.GlassAlpha = 1f;
		UiLook.UseRealm(Ground, new Color(0.24f, 0.19f, 0.46f), Accent, Violet);
		// The sans body copy and the pale interface type.
		UiLook.Text = new Color(0.95f, 0.93f, 0.98f);
		UiLook.Muted = new Color(0.67f, 0.64f, 0.77f);
		// Comes after every assignment, so the look is refreshed once from the complete set of
		// values.
		UiLook.Invalidate();
	}

	/// <summary>The scene's <c>portal_theme.tres</c> missing its last piece: keyboard focus. Every
	/// button in the portal draws a line around itself while someone is tabbing to it, and the
	/// pills the gallery is filtered by would otherwise move with no line at all.</summary>
	public static Theme Theme()
	{
		var theme = UiLook.Theme();
		// An interface word is fourteen pixels.
		theme.DefaultFontSize = 14;
		// Each of these control types gets the same focus box, with a radius of 10 to match
		// UiLook.Radius from Apply.
		foreach (var type in new[] { "Button", "OptionButton", "CheckButton", "HSlider", "AccentButton", "FlatButton" })
			theme.SetStylebox("focus", type, Focus(10));
		return theme;
	}

	/// <summary>The outline keyboard focus draws: the amber the theme keeps for a button kept focused.</summary>
	public static StyleBoxFlat Focus(int radius)
	{
		var box = UiLook.Box(Colors.Transparent, radius, new Color(Accent, 0.85f), 2);
		// With the centre left undrawn only the border shows, and the 3-pixel expand margin puts
		// that outline just outside the control.
		box.DrawCenter = false;
		box.SetExpandMarginAll(3);
		return box;
	}

	/// <summary>A rounded panel: the raised surface at <paramref name="alpha"/> under a hairline, padded by
	/// <paramref name="pad"/> on every side.</summary>
	public static StyleBoxFlat Pane(int radius, float alpha, int pad)
	{
		var box = UiLook.Box(UiLook.Raised(alpha), radius, UiLook.Ink(0.08f), 1);
		box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = box.ContentMarginBottom = pad;
		return box;
	}

	/// <summary>A moment that is dated; a time that has moved on is an absolute one.</summary>
	public static string When(System.DateTime utc)
	{
		// Compares local calendar days, not elapsed hours: 23:00 yesterday seen at 01:00 today
		// gives 1, "yesterday". A future time gives a negative count, which reads "today".
		var days = (System.DateTime.Now.Date - utc.ToLocalTime().Date).Days;
		return days <= 0 ? "today" : days == 1 ? "yesterday" : days < 7 ? $"{days} days ago" : "on " + Day(utc.ToLocalTime());
	}

	/// <summary>A day with the month in full, and the year only when it is not
	/// this one.</summary>
	public static string Day(System.DateTime d) =>
		d.ToString(d.Year == System.DateTime.Now.Year ? "d MMMM" : "d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>An ISO date, as it is written into the record: <c>2026-07-12</c>.</summary>
	public static string Day(string iso) =>
		System.DateTime.TryParseExact(iso, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d)
			? d.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : iso ?? "";

	/// <summary>
	/// k of 0 gives a, 1 gives b, and values between blend the two linearly.
	/// </summary>
	public static Color Mix(Color a, Color b, float k) => a.Lerp(b, k);
}
