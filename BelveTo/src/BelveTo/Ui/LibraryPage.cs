/*
 * Builds the library page: a title row with an "Update all" button and a search box, a row of
 * filter pills, a flowing grid of cards, and an empty-state block under the grid. Changed rebuilds
 * the cards only when a key made from the card shape, the channel, the catalog serial and every
 * app's id, version and coming-soon flag differs from the last one. Otherwise it refreshes the
 * existing cards. It then relabels the pills and calls Filter, which hides every card that fails
 * the current pill or any search word and writes the empty-state message. Frame spreads the cards
 * to fill each row, and Progress refreshes only the visible cards whose app is in the Busy
 * state.
 */
namespace BelveTo.Ui;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using NorreDex.Chrome;
using NorreDex.Ui;
using BelveTo.Core;

public partial class LibraryPage : Page
{
	/// <summary>The pills, in order, each as (key, title). What belongs under each
	/// is <see cref="Fits"/>'s business; this is only their order and their words.</summary>
	static readonly (string Id, string Title)[] Filters =
	[
		("all", "All"),
		("installed", "Installed"),
		("not", "Not installed"),
		("updates", "Updates"),
		("premium", "Premium"),
	];

	readonly HFlowContainer _grid;
	readonly LineEdit _search;
	readonly Btn _all;
	readonly Dictionary<string, Btn> _pills = [];
	readonly Dictionary<string, PortalCard> _cards = [];
	readonly Label _none;
	readonly Btn _noneDo;
	readonly VBoxContainer _nothing;

	/// <summary>
	/// Null until Opened picks a default; Fits sends null to its default arm, so a null filter lets
	/// every card through.
	/// </summary>
	string _filter;
	/// <summary>
	/// The key of the card set last built, compared in Changed to decide between rebuilding and
	/// refreshing.
	/// </summary>
	string _shown;

	public LibraryPage(App app) : base(app)
	{
		_all = new Btn("Update all", Glyphs.G.Refresh, () => app.UpdateAll()) { Visible = false };
		_search = new LineEdit
		{
			PlaceholderText = "Search",
			CustomMinimumSize = new Vector2(270, 38),
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			ClearButtonEnabled = true,
			AccessibilityName = "Search the library",
			TooltipText = "Ctrl+F",
		};
		_search.TextChanged += _ => Filter();
		// Enter moves focus to the first visible card in grid order, and does nothing when no card
		// is shown.
		_search.TextSubmitted += _ => FirstShown()?.GrabFocus();
		Title("Library", [_all, _search]);

		var bar = Kit.Row(8);
		foreach (var (id, label) in Filters)
		{
			var b = new Btn(label, null, () => Choose(id), true, false);
			_pills[id] = b;
			bar.AddChild(b);
		}
		Col.AddChild(Kit.Inset(bar, Left, 0, Right, 14));

		_grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
		_grid.AddThemeConstantOverride("h_separation", 34);
		_grid.AddThemeConstantOverride("v_separation", 40);
		Col.AddChild(Kit.Inset(_grid, 120, 20, Right, 40));

		// Empty is not unlucky: it says what the filter shows and offers the way
		// out, rather than leaving the selected pill looking switched off.
		_none = Kit.Text("", 15, 450, true, true);
		_none.CustomMinimumSize = new Vector2(460, 0);
		_noneDo = new Btn("Show all apps", null, () =>
		{
			_search.Text = "";
			Choose("all");
		}, false, false) { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
		_nothing = Kit.Col(16, _none, _noneDo);
		Col.AddChild(Kit.Inset(_nothing, Left, 60, Right, 0));
	}

	public override void Opened()
	{
		// How the library opens depends on where it is: anything at all installed
		// here is good news, and on this PC it opens on everything.
		_filter ??= !App.Hub.ThisPC && App.Hub.Registry.All.Count > 0 ? "installed" : "all";
		Changed();
	}

	/// <summary>Ctrl+F: the search box, and that the pills are on “all”, which is
	/// where the matches are.</summary>
	public void Find()
	{
		_search.GrabFocus();
		_search.SelectAll();
		// Only an empty search resets the pill, so a search already typed under another pill keeps
		// that pill.
		if (_filter != "all" && _search.Text.Length == 0) Choose("all");
	}

	public void Choose(string filter)
	{
		_filter = filter;
		// SetPressedNoSignal changes how the pills look without firing their presses, which would
		// call Choose again.
		foreach (var (id, b) in _pills) b.SetPressedNoSignal(id == filter);
		Scroll.ScrollVertical = 0;
		Filter();
	}

	public string Search { set { _search.Text = value; Filter(); } }

	/// <summary>How many cards are on screen, for proof.</summary>
	public int Showing => _cards.Values.Count(c => c.Visible);

	PortalCard FirstShown() => _grid.GetChildren().OfType<PortalCard>().FirstOrDefault(c => c.Visible);

	public override void Changed()
	{
		// The channel is part of what the library is showing: a card's offer depends on it,
		// so the two do not share a list across it.
		var list = App.Hub.Everything().OrderBy(a => a.ComingSoon && !App.Hub.Has(a.Id)).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
			// A shape, a channel and the catalog serial are in the key, and so is
			// each app's version: a change must show on its card (a build landing,
			// or the catalog catching up).
			.ToList();
		// Any difference in this string rebuilds every card. A new version of one app yields a
		// different key, for example, while a change only in install state leaves it equal and
		// goes to Refresh.
		var key = PortalCard.Shape + App.Hub.Catalog.Channel + App.Hub.Catalog.Serial + string.Join(",",
			list.Select(a => a.Id + a.Version + a.ComingSoon));
		if (key != _shown)
		{
			_shown = key;
			// The old card nodes are about to be freed, so the focused card is remembered by app
			// id and focus is given back to its replacement.
			var kept = GetViewport()?.GuiGetFocusOwner() as PortalCard;
			var remember = kept != null && _grid.IsAncestorOf(kept) ? kept.A.Id : null;
			Kit.Clear(_grid);
			_cards.Clear();
			foreach (var a in list)
			{
				var c = new PortalCard(App, a, true);
				_cards[a.Id] = c;
				_grid.AddChild(c);
			}
			if (remember != null && _cards.TryGetValue(remember, out var again)) again.GrabFocus();
		}
		else foreach (var c in _cards.Values) c.Refresh();

		// There is one update, and its card is already on screen telling you so.
		_all.Visible = App.Hub.Updates().Count > 1;

		// On this PC every gallery card has a build behind it, so “updates” and “premium”
		// are the pills that could not show a card; and the pills say what they find,
		// not what they are called.
		if (App.Hub.ThisPC && _filter is "updates" or "premium") _filter = "all";
		// On this PC the "installed" and "not" pills are relabelled, and "updates" and "premium"
		// are hidden after the current filter has been moved off them.
		foreach (var (id, label) in Filters)
		{
			var words = App.Hub.ThisPC ? id switch { "installed" => "Ready to play", "not" => "No build yet", _ => label } : label;
			_pills[id].Visible = !(App.Hub.ThisPC && id is "updates" or "premium");
			// Counts come from the whole list and ignore the search text. "All" never shows a
			// number and a zero shows none, so three installed apps read "Installed  3".
			var n = list.Count(a => Fits(a, id));
			_pills[id].Text = id == "all" || n == 0 ? words : $"{words}  {n}";
			_pills[id].SetPressedNoSignal(id == _filter);
		}
		Filter();
	}

	/// <summary>
	/// "not" leaves out coming-soon apps except on this PC, so apps that cannot be installed yet do
	/// not count as missing.
	/// </summary>
	bool Fits(CatalogApp a, string filter) => filter switch
	{
		"installed" => App.Hub.Has(a.Id),
		"not" => !App.Hub.Has(a.Id) && (!a.ComingSoon || App.Hub.ThisPC),
		"updates" => App.Hub.StateOf(a) == AppState.UpdateAvailable,
		"premium" => a.Distribution == "premium",
		_ => true,
	};

	/// <summary>
	/// Every word must occur in at least one field, ignoring case, and null fields are skipped.
	/// With no words All returns true, so an empty search matches every card.
	/// </summary>
	static bool Matches(CatalogApp a, string[] words) => words.All(w =>
		new[] { a.Name, a.Tagline, a.Category, a.Description }.Concat(a.Tags)
			.Any(t => t != null && t.Contains(w, StringComparison.CurrentCultureIgnoreCase)));

	void Filter()
	{
		var words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var shown = 0;
		foreach (var (_, c) in _cards)
		{
			var fits = Fits(c.A, _filter) && Matches(c.A, words);
			if (c.Visible != fits) c.Visible = fits;
			if (fits) shown++;
		}
		// _nothing sits inside the inset wrapper added in the constructor, so that wrapper is what
		// gets hidden or shown.
		_nothing.GetParent<Control>().Visible = shown == 0;
		// The way out is offered only when there is something to undo: a pill other than "all", or
		// some search text.
		_noneDo.Visible = _filter != "all" || words.Length > 0;
		_none.Text = words.Length > 0 ? $"Nothing here matches “{_search.Text.Trim()}”." : _filter switch
		{
			// On this PC an app counts as installed once it has a build here.
			"installed" when App.Hub.ThisPC => "No app has a build on this PC yet. Export one and it will be here.",
			"installed" => "Nothing is installed yet. Choose an app and press Install; it will be waiting here afterwards.",
			"not" when App.Hub.ThisPC => "Every app has a build on this PC.",
			"not" => "You have every app there is.",
			"updates" => "Everything is up to date.",
			"premium" => "There are no premium apps in the gallery yet.",
			_ => App.Hub.Trouble ?? "The gallery hasn't been loaded yet.",
		};
	}

	public override void Frame(double dt)
	{
		// As many to a row as the room allows, down to two.
		var n = Math.Max(2, ((int)_grid.Size.X + 34) / (PortalCard.W + 34));
		var separation = Math.Clamp(((int)_grid.Size.X - n * PortalCard.W) / (n - 1), 34, 64); // whatever is left over, shared between the cards
		// The override is set only when the value changes, so the grid is not given a new constant
		// on every frame.
		if (_grid.GetThemeConstant("h_separation") != separation) _grid.AddThemeConstantOverride("h_separation", separation);
	}

	public override void Progress()
	{
		// Only visible downloading cards are refreshed on each progress tick; the others are
		// refreshed the next time Changed runs.
		foreach (var (_, c) in _cards) if (c.Visible && App.Hub.StateOf(c.A) == AppState.Busy) c.Refresh();
	}

	/// <summary>
	/// Returns null for an id that has no card.
	/// </summary>
	public PortalCard Card(string id) => _cards.GetValueOrDefault(id);
}
