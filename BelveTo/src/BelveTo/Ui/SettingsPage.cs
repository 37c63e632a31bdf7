/*
 * Builds the settings screen as a column of cards, and each control writes its choice straight
 * into the hub settings and saves. Build throws away and recreates every control from the current
 * settings, so it runs on every open and after changes that add or remove rows, such as resetting
 * the install location. Changed refreshes only the two labels kept as fields, the install location
 * and the catalog status, without rebuilding. Build calls Changed at its end, so those labels are
 * filled as soon as they exist.
 */
#nullable disable

using Godot;
using NorreDex.Chrome;
using static NorreDex.Chrome.Glyphs;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>
/// The house rules: where apps come from and where they go, what happens on its own, and the rest.
/// </summary>
public partial class SettingsPage : Page
{
    private readonly VBoxContainer _box;
    /// <summary>
    /// Read afresh on every access, so handlers always act on the hub's current settings object.
    /// </summary>
    private HubSettings S => App.Hub.Settings;

    private Label _where;
    private Label _status;

    public SettingsPage(App app) : base(app)
    {
        Title("Settings");
        _box = Kit.Col(16);
        _box.CustomMinimumSize = new Vector2(760, 0);
        // Zero clears the expand flag, so the column keeps its 760 minimum width and does not
        // stretch across wide windows.
        _box.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        Col.AddChild(Kit.Inset(_box, Left, 6, Right, 50));
    }

    /// <summary>
    /// Every setting handler goes through this, so a failed save is handed to App.Try instead of
    /// escaping from the UI callback.
    /// </summary>
    private void Save() => App.Try(App.Hub.SaveSettings);

    public void Build()
    {
        Kit.Clear(_box);
        // Cleared because the status row lives in one of two cards depending on ThisPC. ThisPC
        // true always passes the check below and sets it there, and ThisPC false sets it in the
        // updates card, so after Build it is never null.
        _status = null;

        if (S.ThisPC || App.BuildsFolder != null)
        {
            var source = Kit.Card(_box, "Where the apps come from");
            Kit.Pick(source, "Gallery", "This PC shows every app of the project and plays the exported builds where they are. Nothing has to be published or uploaded, and no internet is needed",
                new[] { ("online", "Online"), ("pc", "This PC") }, S.ThisPC ? "pc" : "online",
                v => App.SetSource(v == "pc"), 220);

            Kit.Line(source, "Builds folder", S.ThisPC ? S.BuildsFolder ?? "None yet" : App.BuildsFolder,
                new Btn("Change", G.Folder, App.PickBuildsFolder));
            if (S.ThisPC)
                _status = Kit.Line(source, "On show", " ", new Btn("Look again", G.Refresh, () => App.Check(true))).GetChild(0).GetChild<Label>(1);
        }

        var install = Kit.Card(_box, "Installing");
        var folder = Kit.Line(install, "Install location", App.Hub.AppsRoot,
            new Btn("Change", G.Folder, App.PickInstallFolder));
        _where = folder.GetChild(0).GetChild<Label>(1);
        if (S.InstallRoot != null)
            folder.AddChild(new Btn("Use the usual place", null, () => { S.InstallRoot = null; Save(); Build(); }));
        install.AddChild(Kit.Text("A new location counts for what you install from now on. Apps that are here already stay where they are, and keep updating there.", 12, 450,
            true, tight: true));

        Kit.Switch(install, "Start menu shortcuts", "For apps you install from now on", S.MenuShortcut, v => { S.MenuShortcut = v; Save(); });
        // An unset value counts as off.
        Kit.Switch(install, "Desktop shortcuts", "For apps you install from now on", S.DesktopShortcut ?? false, v => { S.DesktopShortcut = v; Save(); });

        var updates = Kit.Card(_box, "Downloads and updates");
        Kit.Pick(updates, "Speed limit", "Leaves room for everything else on your connection",
            new[] { ("0", "No limit"), ("512", "0.5 MB a second"), ("1024", "1 MB a second"), ("2048", "2 MB a second"), ("5120", "5 MB a second"), ("10240", "10 MB a second"), ("25600", "25 MB a second") },
            S.BandwidthKB.ToString(), v => { S.BandwidthKB = int.Parse(v); Save(); }, 220);
        Kit.Switch(updates, "Look for updates by itself", "When BelveTo starts, and every few hours. You always decide what is installed", S.AutoCheck,
            v => { S.AutoCheck = v; Save(); });
        if (!S.ThisPC)
            Kit.Pick(updates, "Catalog", "Beta also lists apps that aren't finished. They can have rough edges",
                new[] { ("stable", "Stable"), ("beta", "Beta") }, S.Channel, v => App.SetChannel(v), 220);
        if (!S.ThisPC)
            _status = Kit.Line(updates, "Catalog on show", " ", new Btn("Check now", G.Refresh, () => App.Check(true))).GetChild(0).GetChild<Label>(1);

        var app = Kit.Card(_box, "BelveTo");
        if (OS.HasFeature("editor"))
            Kit.Line(app, "Start with Windows", "Only in the downloaded app");
        else Kit.Switch(app, "Start with Windows", null, App.Try(() => Autostart.IsOn, false), v => App.Try(() => Autostart.Set(v, OS.GetExecutablePath())));
        Kit.Pick(app, "Gallery look",
            "How each app appears in Home and Library: an arched doorway, a plain 16:9 picture, or a living portal with the picture inside",
            new[] { ("door", "Doorways"), ("frame", "16:9 pictures"), ("portal", "Portals") }, S.CardShape ?? "door",
            v => { S.CardShape = v; Save(); PortalCard.Shape = PortalCard.ShapeOf(v); }, 220);
        Kit.Switch(app, "Less motion", "Doorways and portals brighten instead of rippling and swirling, and the hall stands still", S.ReduceMotion,
            v => { S.ReduceMotion = v; Save(); App.ApplyMotion(); });
        Kit.Line(app, "Free some space", "Removes old pictures, downloads nobody waits for, and the earlier versions kept for going back. Apps, saves and settings stay",
            new Btn("Clear cache", G.Broom, App.ClearCache));

        var about = Kit.Card(_box, "About");
        var emblem = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://icon.svg"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(56, 56),
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
        };
        var words = Kit.Col(2, Kit.Text($"BelveTo {App.Version}", 15, 620, false, false), Kit.Text("Every dream, one doorway. Made by BelveTo.", 13, 450, true, false));
        words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        about.AddChild(Kit.Row(16, emblem, words));
        about.AddChild(Kit.Text("BelveTo has no account and sends nothing about you. It only fetches the catalog, its pictures and the apps you choose, and checks each of them against a signed list before using it.", 13, 450, true, tight: true));
        about.AddChild(Kit.Flow(8,
            new Btn("belveto.example", G.Outside, () => App.Browse("https://belveto.example")),
            new Btn("Licences", G.Info, App.ShowLicences),
            new Btn("Keyboard shortcuts", null, App.ShowShortcuts)));

        // Fills the status and location labels that were just created.
        Changed();
    }

    public override void Opened() => Build();

    public override void Changed()
    {
        // Guards calls that come before the first Build.
        if (_status == null) return;
        var h = App.Hub;
        // Written only when it differs, to avoid needless label updates.
        if (_where.Text != h.AppsRoot) _where.Text = h.AppsRoot;
        if (h.ThisPC) _status.Text = h.Trouble ?? $"{h.Catalog.Apps.Count} apps, {h.Builds} with a build. New exports show up by themselves";
        else _status.Text = h.Checking ? "Checking…" : !h.Distrusted
            ? (h.Catalog.Serial != 0 ? $"Issued {Look.When(h.Catalog.Issued)}, {h.Catalog.Apps.Count} apps" + (h.Trouble != null ? ". " + h.Trouble : h.Online ? ". Up to date" : "") : (h.Trouble ?? "None yet"))
            : "The last one was refused. " + h.Trouble;
    }
}
