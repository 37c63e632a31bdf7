/*
 * Builds the home view once in the constructor: a hero, a meter with a count and arches, a column
 * of category rows, and an empty-state panel. It then shows, hides and refills these parts from
 * the hub's catalog. Changed works out a signature of the catalog and rebuilds the rows through
 * Build and Row only when that signature differs; otherwise it just refreshes the existing cards.
 * Progress refreshes only cards whose app is updating, and Frame resizes and ticks the hero. The
 * _cards list is shared by Build, Changed, Progress and Card, so it is always cleared together
 * with the row controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static NorreDex.Chrome.Glyphs;
using BelveTo.Core;
namespace BelveTo.Ui
{
    /// <summary>Where the gallery lives. And where the builds folder lives, when there's nothing to gallery.</summary>
    public partial class HomePage : Page
    {
        readonly Hero _hero;
        readonly Label _count;
        readonly Colonnade _arches;
        readonly VBoxContainer _rows;
        readonly VBoxContainer _empty;
        readonly Control _meter;
        readonly Label _emptyText;
        readonly Btn _builds;
        /// <summary>
        /// The last catalog signature that was built; it starts as null, so the first Changed
        /// always builds.
        /// </summary>
        string? _shown;
        readonly List<PortalCard> _cards = new();

        public HomePage(App app) : base(app)
        {
            _hero = new Hero(app);
            Col.AddChild(_hero);

            // The little meter: how complete your collection is, as a number.
            _count = Kit.Text("", 15, 560);
            _arches = new Colonnade(app);
            _meter = Kit.Inset(Kit.Col(10, _count, _arches), Left, 18, Right, 10);
            Col.AddChild(_meter);

            _rows = Kit.Col();
            _rows.MouseFilter = Control.MouseFilterEnum.Pass;
            Col.AddChild(_rows);

            _emptyText = Kit.Text("", 15, 450, true, true);
            _emptyText.CustomMinimumSize = new Vector2(440, 0);
            var retry = new Btn("Try again", G.Refresh, () => app.Check(true), false, true, "", 36, false, false) { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            _builds = new Btn("Show the apps on this PC", G.Folder, () => app.SetSource(true), false, false, "",
                36, false, false)
            { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, Visible = false };
            _empty = Kit.Col(16,
                Kit.Title("Every dream, one doorway", 34, serif: false),
                _emptyText,
                Kit.Flow(10, retry, _builds));
            Col.AddChild(Kit.Inset(_empty, 128, 180, Right, 40));
            Col.AddChild(Kit.Gap(0, 24));
        }

        /// <summary>
        /// The page takes the hero's tint while the hero is shown, and falls back to Tint.Hub
        /// otherwise.
        /// </summary>
        public override Tint Rest => _hero.Visible ? _hero.Tint : Tint.Hub;
        public override void Opened() => Changed();
        public override void Changed()
        {
            var hub = App.Hub; var cat = hub.Catalog;
            var any = cat.Apps.Count > 0;

            _hero.Visible = _meter.Visible = _rows.Visible = any;
            // The whole inset around the empty panel is hidden, so its padding goes away too.
            _empty.GetParent<Control>().Visible = !any;
            // The builds button appears only when the list is empty, the source is not already
            // this PC, and a builds folder is known.
            _builds.Visible = !any && !hub.ThisPC && App.BuildsFolder != null;
            if (!any)
                _emptyText.Text = hub.ThisPC
                    ? (hub.Trouble ?? "There are no apps in the builds folder yet.") + " You can choose another folder, or the online gallery, in the settings."
                    : hub.Checking ? "Opening the gallery…"
                    : hub.Trouble != null ? hub.Trouble + " BelveTo needs the internet the first time, to load the gallery. After that it also opens without it."
                    : "The gallery hasn't been loaded yet. BelveTo needs the internet for that once; after that it also opens without it.";

            // Rebuild the rows only when the gallery changes.
            var sig = PortalCard.Shape.ToString() + cat.Channel + cat.Serial + string.Join(",", cat.Apps.Select(a => a.Id + a.Version + a.ComingSoon));
            // The signature joins the card shape, channel, serial and each app's id, version and
            // ComingSoon flag, so a version change from 1.0 to 1.1 alters it and triggers Build.
            if (sig != _shown) { _shown = sig; Build(cat); }
            else foreach (var c in _cards) c.Refresh();    // the cheap path: states only
            _hero.Refresh();
            var real = cat.Apps.Where(a => !a.ComingSoon).ToList();
            // Each released app is paired with whether it is installed; the arches receive this
            // list.
            var installed = real.Select(a => (a, f: hub.Has(a.Id))).ToList();
            var have = installed.Count(x => x.f);
            var soon = cat.Apps.Count - real.Count;
            // For example, on this PC with have 1 and soon 2 this reads "On this PC: 1 app ready
            // to play, 2 without a build". Online, "complete" needs have to equal the released
            // count and be above zero, so an empty list gives "0 of 0".
            _count.Text = hub.ThisPC
                ? "On this PC: " + (have == 1 ? "1 app" : $"{have} apps") + " ready to play" + (soon > 0 ? $", {soon} without a build" : "")
                : (have == real.Count && have > 0 ? $"Your collection is complete: all {have} installed" : $"Your collection: {have} of {real.Count} installed")
                  + (soon > 0 ? $", {soon} more on the way" : "");
            _arches.Set(installed);
        }
        public override void Progress()
        {
            // Only updating cards are refreshed, which keeps this repeated call light.
            foreach (var c in _cards) if (App.Hub.StateOf(c.A) == AppState.Busy) c.Refresh();
            _hero.Refresh();
        }

        void Build(Catalog c)
        {
            // The card list is cleared with the rows, so Card and Progress never reach removed
            // cards.
            Kit.Clear(_rows); _cards.Clear();
            var reachable = c.Apps.Where(a => !a.ComingSoon).ToList();

            IEnumerable<CatalogApp> Sorted(IEnumerable<CatalogApp> l) => l.OrderBy(a => a.SortOrder).ThenBy(a => a.Name);

            // Featured ids that Find can't resolve are dropped. If none are left, the newest
            // released app is used, or else the first app. The second Where removes that fallback
            // when the catalog is empty, and at most six apps are kept.
            _hero.Set(c.Featured.Select(c.Find).Where(a => a != null)
                .DefaultIfEmpty(reachable.OrderByDescending(a => a.Released).FirstOrDefault() ?? c.Apps.FirstOrDefault())
                .Where(a => a != null)
                .Take(6)
                .ToList()!);

            // The "New" row appears only with more than four released apps and shows up to eight,
            // newest first.
            if (reachable.Count > 4) Row("New", reachable.OrderByDescending(a => a.Released).ThenBy(a => a.SortOrder).Take(8));
            foreach (var k in c.Categories) Row(k.Name, Sorted(reachable.Where(a => a.Category == k.Id)));
            // Apps whose category matches no listed category land here, so every released app
            // appears in some row.
            Row("More", Sorted(reachable.Where(a => c.Categories.All(k => k.Id != a.Category))));
            Row(App.Hub.ThisPC ? "No build yet" : "Coming soon", Sorted(c.Apps.Where(a => a.ComingSoon)));
        }
        void Row(string name, IEnumerable<CatalogApp> apps)
        {
            // An empty list adds neither a heading nor a strip.
            var list = apps.ToList(); if (list.Count == 0) return;
            _rows.AddChild(Kit.Inset(Kit.Text(name, 18, 620), Left, 20, Right, -8));
            var strip = new Strip(Left, Right, 30) { Still = App.Hub.Settings.ReduceMotion };
            foreach (var a in list) { var card = new PortalCard(App, a, false); _cards.Add(card); strip.Add(card); }
            _rows.AddChild(strip);
        }

        public override void Frame(double dt)
        {
            // The hero takes 54% of the page height, clamped to 380–620: a 900 px page gives 486,
            // and a 1300 px page gives 702, which is cut to 620.
            _hero.CustomMinimumSize = new Vector2(0, Mathf.Clamp(Size.Y * .54f, 380, 620));
            _hero.Tick(dt);
        }

        /// <summary>The tile for an app, by its id.</summary>
        public PortalCard? Card(string id) => _cards.Find(x => x.A.Id == id);
    }
}
