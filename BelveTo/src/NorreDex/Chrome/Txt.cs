/*
 * Creates labels styled from UiLook that restyle on UiLook.Changed until they leave the tree, and
 * formats sizes, counts, plurals and durations as short strings.
 */
using System;
using System.Globalization;
using Godot;
using NorreDex.Ui;

namespace NorreDex.Chrome;

/// <summary>Label factory and short formatters.</summary>
public static class Txt {
  public static Label Make(string text, int size = 13, int weight = 450, bool muted = false) {
    var l = new Label { Text = text };
    void style() {
      l.AddThemeFontOverride("font", UiLook.Body(weight));
      l.AddThemeFontSizeOverride("font_size", size);
      l.AddThemeColorOverride("font_color", muted ? UiLook.Muted : UiLook.Text);
    }
    style();
    UiLook.Changed += style;
    l.TreeExiting += () => UiLook.Changed -= style;
    return l;
  }
  public static string Bytes(long b) {
    double v;
    // Values of 10 GB and above drop the decimal: 5368709120 gives "5.0 GB", 17179869184 gives "16
    // GB".
    if (b >= 1024L * 1024 * 1024) { v = b / (1024.0 * 1024 * 1024); return v.ToString(b >= 10L * 1024 * 1024 * 1024 ? "0" : "0.0") + " GB"; }
    if (b >= 1024L * 1024) { v = b / (1024.0 * 1024); return v.ToString("0") + " MB"; }
    if (b >= 1024L) { v = b / 1024.0; return v.ToString("0") + " KB"; }
    return b.ToString() + " B";
  }
  public static string Count(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);
  /// <summary>
  /// Counts use invariant grouping, so 1234567 gives "1,234,567"; without many, Plural(3, "file")
  /// gives "3 files".
  /// </summary>
  public static string Plural(long n, string one, string many = null) => Count(n) + " " + (n == 1 ? one : (many ?? one + "s"));
  public static string Duration(double seconds) {
    if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "–";
    // Hours and minutes are truncated: 5400.9 gives "1 h 30 min".
    if (seconds >= 3600) return (int)(seconds / 3600) + " h " + (int)(seconds % 3600 / 60) + " min";
    if (seconds >= 60) return (int)Math.Round(seconds / 60) + " min";
    // Under a minute rounds up, so 0.2 gives "1 s".
    return (int)Math.Ceiling(seconds) + " s";
  }
}
