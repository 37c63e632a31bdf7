/*
 * Builds a header row with a back button, a title and subtitle column that stretches to fill, and
 * a trailing Actions row that callers fill themselves. Label fonts and colours come from UiLook
 * and are reapplied whenever UiLook.Changed fires. The static MoreMenu and PopMenu helpers make a
 * glyph button that shows a popup menu beneath itself.
 */
using System;
using Godot;
using NorreDex.Ui;

namespace NorreDex.Chrome;

/// <summary>The page header: back button (optional), title,
/// subtitle and a trailing action area.</summary>
public partial class PageHead : HBoxContainer {
  private readonly Label _title, _sub;
  public readonly GlyphButton BackButton;
  public readonly HBoxContainer Actions;
  public event Action Back;

  public PageHead() : this("") { }
  public PageHead(string title, bool back = false) {
    AddThemeConstantOverride("separation", 10);
    CustomMinimumSize = new Vector2(0, 64);

    BackButton = new GlyphButton(Glyphs.G.Back, 30, 16, "Back") { Visible = back, SizeFlagsVertical = SizeFlags.ShrinkCenter };
    // Presses are forwarded through the Back event, so listeners subscribe to Back rather than to
    // the button.
    BackButton.Pressed += () => Back?.Invoke();
    AddChild(BackButton);
    var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
    col.AddThemeConstantOverride("separation", 0);
    AddChild(col);
    _title = new Label { Text = title, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
    col.AddChild(_title);
    _sub = new Label { ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, Visible = false };
    col.AddChild(_sub);
    Actions = new HBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
    Actions.AddThemeConstantOverride("separation", 8);
    AddChild(Actions);
    UiLook.Changed += Restyle;
    // Unsubscribing on tree exit stops the static event from still restyling this header after it
    // is removed.
    TreeExiting += () => UiLook.Changed -= Restyle;
    Restyle();
  }
  public string Title { get => _title.Text; set => _title.Text = value; }
  /// <summary>
  /// A null or empty subtitle hides the label, so the title sits alone.
  /// </summary>
  public string Subtitle { get => _sub.Text; set { _sub.Text = value ?? ""; _sub.Visible = !string.IsNullOrEmpty(value); } }
  public bool ShowBack { set => BackButton.Visible = value; }
  private void Restyle() {
    _title.AddThemeFontOverride("font", UiLook.Display(700));
    _title.AddThemeFontSizeOverride("font_size", 26);
    _title.AddThemeColorOverride("font_color", UiLook.Text);
    _sub.AddThemeFontOverride("font", UiLook.Body(450));
    _sub.AddThemeFontSizeOverride("font_size", 13);
    _sub.AddThemeColorOverride("font_color", UiLook.Muted);
  }

  /// <summary>A menu button for the right hand side of the top bar or header: "⋯".</summary>
  public static GlyphButton MoreMenu(Func<(string, Action)[]> items, string tip = "More") {
    var b = new GlyphButton(Glyphs.G.More, 32, 16, tip) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
    // items() runs on every press, so the menu reflects state at that moment.
    b.Pressed += () => PopMenu(b, items());
    return b;
  }
  /// <summary>Show a popup menu under a control; an item "-" becomes a separator.</summary>
  public static void PopMenu(Control under, (string Label, Action Run)[] list) {
    var pm = new PopupMenu();
    for (var i = 0; i < list.Length; i++) {
      // The item id is the list index, counting separators, so IdPressed can index straight back
      // into list.
      if (list[i].Label == "-") pm.AddSeparator();
      else pm.AddItem(list[i].Label, i);
    }
    pm.IdPressed += id => list[(int)id].Run?.Invoke();
    // A new popup is made per call, so each one is freed once it closes.
    pm.PopupHide += () => pm.QueueFree();
    under.AddChild(pm);
    pm.ResetSize();
    // Aligns the popup's right edge with the control's, 4 pixels below it: a 32-wide control at
    // screen x 100 with a 120-wide menu puts the menu at x 12.
    pm.Position = (Vector2I)(under.GetScreenPosition() + new Vector2(under.Size.X - pm.Size.X, under.Size.Y + 4));
    pm.Popup();
  }
}
