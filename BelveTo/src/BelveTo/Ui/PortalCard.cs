/*
 * Builds one gallery card as a Godot control. The constructor lays out the doorway, icon, name and
 * status labels, corner badge, a hidden action disc and, in the launcher layout, a main button,
 * then calls Refresh. Refresh reads the hub's state to set the veil, status line and badge, and
 * ends in Offer, which decides what the disc says and whether it shows. Pointer and focus events
 * feed a shared set and flags that Wake reads once the event has settled. _Process polls for the
 * cover until it arrives or is known broken, and _GuiInput turns clicks and keys into opening or
 * playing.
 */
using Godot;
using System;
using System.Collections.Generic;
using NorreDex.Chrome;
using static NorreDex.Chrome.Glyphs;
using NorreDex.Gallery;
using NorreDex.Ui;
using BelveTo.Core;

namespace BelveTo.Ui;

/// <summary>One card in the gallery. Behind it is its doorway. Below are its name and a line under it. The corner shows
/// how it is read, and the disc at the door offers an action. That action is play when there's something to play, else
/// what getting it takes.</summary>
public partial class PortalCard:Control
{
	readonly App _app;
	public readonly CatalogApp A;
	readonly Doorway _door;
	readonly Label _name;
	readonly Label _line;
	readonly MainBtn? _main;
	readonly Disc _disc;
	readonly Badge _badge;
	bool _hover,_focus;
	/// <summary>
	/// Every control the pointer is inside right now: the card, the disc or the main button. A
	/// non-empty set counts as hover, alongside _hover set from outside and _focus set from focus
	/// events.
	/// </summary>
	readonly HashSet<Control> _over=new();

	public PortalCard() { }
	public PortalCard(App app,CatalogApp a,bool launcher)
	{
		_app=app;A=a;
		var tint=Tint.Of(a);
		int w=W,h=DoorH;
		// The height is the door plus the caption room: 128 pixels in the launcher layout, which
		// also holds the main button at h+72, and 92 otherwise. For the arch shape that gives
		// 232+128=360 or 232+92=324.
		CustomMinimumSize=new Vector2(w,h+(launcher?128:92));
		FocusMode=FocusModeEnum.All;
		MouseFilter=MouseFilterEnum.Pass;
		MouseDefaultCursorShape=CursorShape.PointingHand;
		AccessibilityName=$"{a.Name}. {a.Tagline}";
		// The doorway is painted out to where its stone stops and is pulled back by its bleed, so the stone itself — not the
		// empty corner around it — sits clear of the name.
		_door=new Doorway(tint.Deep,tint.Main,tint.Light,Tint.Seed(a.Id)){Position=-new Vector2(Doorway.Pad,Doorway.Pad),Size=new Vector2(w,h)+new Vector2(Doorway.Pad,Doorway.Pad)*2,Shape=Shape,Still=app.Hub.Settings.ReduceMotion};
		// For the arch shape the doorway spans 238 by 284 pixels from (-26,-26), reaching 26
		// pixels past each edge of the card.
		AddChild(_door);
		var icon=new AppIcon(app,a,48){Position=new Vector2((w-48)/2f,h-30)};
		AddChild(icon);
		_name=Words(Kit.Text(a.Name,15,620,false,false),h+24,22,1);
		// The status line gets one 18-pixel line in the launcher layout, where the main button
		// sits below it, and two wrapped lines in 36 pixels otherwise.
		_line=Words(Kit.Text("",12,450,true,false),h+46,launcher?18:36,launcher?1:2);
		// The way it's read, up in the corner where it's a label and never a thing to press — Play, or what getting it
		// takes, lives under the door instead.
		_badge=new Badge{Position=Shape==Doorway.Form.Portal?new Vector2(w+6,4):new Vector2(w,0),MouseFilter=MouseFilterEnum.Ignore};
		AddChild(_badge);
		// The 58-pixel disc is centred across the door (w/2-29) and sits a little above its
		// middle. It stays hidden until Offer shows it.
		_disc=new Disc(tint.Button){Position=new Vector2(w/2f-29,h*0.5f-24),Visible=false};
		// The choice is made at press time, so it follows the app's state even if Offer hasn't run
		// since the state changed.
		_disc.Pressed+=()=>{if(_app.CanPlay(A))_app.Play(A);else _app.Do(A);};
		AddChild(_disc);
		if(launcher)
		{
			_main=new MainBtn(app,a){Position=new Vector2(8,h+72),Size=new Vector2(w-16,36),FocusMode=FocusModeEnum.None};
			AddChild(_main);
		}
		// Hover is the pointer crossing into the card OR into its own play button. A button is a different node, so moving
		// onto it fires the card's exit, and reading that as "left" would hide the button just as you arrive to press it.
		// We count what the pointer is over and ask once the move has settled, so passing between the two is never a gap.
		foreach(Control c in new Control[]{this,_disc,_main!})
		{
			// _main is null outside the launcher layout, so its slot is skipped and not
			// subscribed.
			if(c is null)continue;
			// Deferring Wake lets the exit from one control and the entry into the next both land
			// in _over before the count is read.
			c.MouseEntered+=()=>{_over.Add(c);Callable.From(Wake).CallDeferred();};
			c.MouseExited+=()=>{_over.Remove(c);Callable.From(Wake).CallDeferred();};
		}
		FocusEntered+=()=>{_focus=true;_door.Focused=true;Wake();};
		FocusExited+=()=>{_focus=false;_door.Focused=false;Wake();};
		// A hidden card can't be hovering or focused, and the doorway keeps drawing for as long as it's awake otherwise.
		VisibilityChanged+=()=>{if(!IsVisibleInTree()){_over.Clear();_hover=false;Wake();}};
		Refresh();
	}

	/// <summary>
	/// Spans the card's width plus four pixels on each side, centred, and ignores the mouse so
	/// presses reach the card. It reads the width from CustomMinimumSize, so it must run after that
	/// is set.
	/// </summary>
	Label Words(Label l,float y,float h,int lines)
	{
		float w=CustomMinimumSize.X;
		l.Position=new Vector2(-4,y);l.Size=new Vector2(w+8,h);
		l.CustomMinimumSize=new Vector2(w+8,0);
		l.HorizontalAlignment=HorizontalAlignment.Center;
		l.MouseFilter=MouseFilterEnum.Ignore;
		l.TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis;
		l.ClipText=lines==1;
		if(lines>1){l.AutowrapMode=TextServer.AutowrapMode.WordSmart;l.MaxLinesVisible=lines;}
		AddChild(l);return l;
	}

	/// <summary>The card is looking at you. Its doorway is awake only while the pointer or the keyboard is on it.</summary>
	void Wake()
	{
		// A deferred call can land after the card has left the tree, and then nothing is changed.
		if(!IsInsideTree())return;
		bool on=_hover||_focus||_over.Count>0;
		_door.Awake=on;_door.Still=_app.Hub.Settings.ReduceMotion;
		// The disc stays where it is and changes what it does.
		Offer();
		if(on)_app.Dream(this,Tint.Of(A));else _app.Wake(this);
	}

	/// <summary>The disc offers Play once there's something to play. Otherwise it offers what getting the app takes, or
	/// shows how far an install has got.</summary>
	void Offer()
	{
		// This repeats Wake's test because Refresh also calls Offer directly.
		bool on=_hover||_focus||_over.Count>0;
		bool held=false;
		if(_app.CanPlay(A))_disc.Set("Play",G.Play);
		else if(_app.Hub.StateOf(A) is AppState.NotInstalled or AppState.Busy or AppState.External)
		{
			var o=_app.Main(A);
			// held keeps the disc up while installing, even with no pointer or focus on the card.
			held=_app.Hub.StateOf(A)==AppState.Busy;
			// A click away from an install is still an install — its size in the bubble, its share behind it, and the same
			// count standing while it runs.
			_disc.Set(_app.Hub.StateOf(A)==AppState.NotInstalled?o.Text+", "+Core.Words.Bytes(A.Package!.Size):o.Text,o.Glyph,o.Share);
		}
		else{_disc.Visible=false;return;}
		// The count stays up once the mouse has gone, the same as the word under the card: it's what is going on while you
		// switch to another app, and the last reading of how far it got for the one that finishes away from the pointer.
		_disc.Visible=on||held;
	}

	/// <summary>The disc at the door.</summary>
	public Button Round=>_disc;

	/// <summary>Whether the pointer is over the card. The doorway wakes and the disc is offered.</summary>
	public void Hover(bool on){_hover=on;Wake();}

	/// <summary>Look again after a change of state. This updates the veil, the line under the name, the way it's read in
	/// the corner, and the disc.</summary>
	public void Refresh()
	{
		var s=_app.Hub.StateOf(A);
		_main?.Refresh();
		// A card with nothing to get yet sits under a veil.
		_door.Veil=s==AppState.ComingSoon?0.75f:0;
		// The registry's record for this id, or null. It decides between the not-installed and
		// last-played wordings below.
		var installed=_app.Hub.Registry.Find(A.Id);
		string line=A.Tagline??"";
		// Launcher cards pick their line in order: a local build first, then install progress,
		// then a wording chosen by the state when there's no registry record, and last the played
		// time and current size. Cards outside the launcher keep the tagline.
		if(_main!=null)
		{
			LocalBuild? build=_app.Hub.BuildOf(A.Id);
			line=build!=null?$"Built {Look.When(build.Built)} · {Core.Words.Bytes(build.Size)}":s==AppState.Busy?_app.Progress(A.Id)
				:installed==null?(s==AppState.Outside?"Installed outside BelveTo"
					:s==AppState.ComingSoon?(_app.Hub.ThisPC?"Nothing exported yet":"On its way")
					:A.Package!=null?Core.Words.Bytes(A.Package.Size)+" to download":line)
				:(installed.LastPlayed==null?"Not played yet":"Played "+Look.When(installed.LastPlayed.Value))+" · "+Core.Words.Bytes(installed.Current.Size);
		}
		if(_line.Text!=line)_line.Text=line;
		// Each tuple is the text, glyph and brightness for Badge.Set. The when guards apply only
		// to cards without a main button, so launcher cards in those states fall through to a null
		// text with the photo glyph.
		var badge=s switch
		{
			AppState.UpdateAvailable=>("Update",G.Refresh,true),
			AppState.Installed or AppState.Outside or AppState.Local when _main==null=>("",G.Check,false),
			AppState.Locked=>("Premium",G.Lock,false),
			AppState.ComingSoon when _main==null=>(_app.Hub.ThisPC?"No build yet":"Coming soon",G.Clock,false),
			_=>(null,G.Photo,false)
		};
		_badge.Set(badge);
		Offer();
	}

	// A card's picture can hit the place in a page long after the card did — a build that hadn't launched finds its export
	// arriving minutes on — so it's looked for while it's both on screen and near the viewport, and stops the moment one comes.
	bool _lookedUp;
	/// <summary>
	/// The width asked of the picture cache. It is 0 until the first look sets it to 640.
	/// </summary>
	int _wide;
	/// <summary>One shape for the whole gallery. The sizes here all follow it.</summary>
	public static Doorway.Form Shape;
	/// <summary>
	/// Any other name falls back to the arch.
	/// </summary>
	public static Doorway.Form ShapeOf(string name)=>name switch
	{
		"frame"=>Doorway.Form.Frame,
		"portal"=>Doorway.Form.Portal,
		_=>Doorway.Form.Arch
	};
	/// <summary>
	/// Card width and door height by shape: frame 264 by 148, portal 208 square, arch 186 by 232.
	/// </summary>
	public static int W=>Shape switch{Doorway.Form.Frame=>264,Doorway.Form.Portal=>208,_=>186};
	public static int DoorH=>Shape switch{Doorway.Form.Frame=>148,Doorway.Form.Portal=>208,_=>232};
	/// <summary>The door at the size it earns when it's the only one a page has: as wide as the page allows and as tall
	/// down to where its own caption starts.</summary>
	public static Vector2 Big(float h,float most)
	{
		float cap=52;
		return Shape switch
		{
			// A frame keeps its sixteen by nine, as wide as the room and the height allow.
			Doorway.Form.Frame=>new Vector2(wide()+cap,wide()*9f/16f+cap),
			Doorway.Form.Portal=>new Vector2(side()+cap,side()+cap),
			// An arch's proportion is the answer everywhere else.
			_=>new Vector2(h*0.78f,h)
		};
		// For a frame with h=452 and most=1000: min((452-52)*16/9≈711, 948)=711, giving 763 by
		// 452. Max keeps both helpers at least 1 when the room is smaller than the caption.
		float wide()=>Math.Max(1,Math.Min((h-cap)*16f/9f,most-cap));
		// For a portal with h=452 and most=300: min(400, 248)=248, so the door is 300 by 300.
		float side()=>Math.Max(1,Math.Min(h-cap,most-cap));
	}
	/// <summary>Looks for the card's picture while the card is on screen or near it. It stops once the picture comes or
	/// once the cover turns out to be broken.</summary>
	public override void _Process(double delta)
	{
		// Once a picture or a broken verdict arrives, processing is also switched off, so this
		// guard mostly turns away cards with no cover or hidden cards.
		if(_lookedUp||A.Cover is null||!IsVisibleInTree())return;
		// Within 300 pixels of the page it looks for a picture too, so what's there by the time you scroll to it is
		// already the right one.
		var ahead=GetGlobalRect().Grow(300);
		if(!ahead.Intersects(GetViewportRect()))return;
		_wide=_wide==0?640:_wide;
		var tex=_app.Pictures.Get(A.Cover,_wide);
		// tex stays null while the picture is still loading, so the next frame asks again.
		if(tex!=null){_door.Picture=tex;_lookedUp=true;SetProcess(false);}
		// A cover that can't be had stops the looking too.
		else if(_app.Pictures.Broken(A.Cover,_wide)){_lookedUp=true;SetProcess(false);}
	}

	public override void _GuiInput(InputEvent e)
	{
		// Anywhere on the card but the disc itself (which owns its own press) opens the app. Enter plays it when it can,
		// else opens it.
		if(e is InputEventMouseButton{ButtonIndex:MouseButton.Left,Pressed:false} m && new Rect2(Vector2.Zero,Size).HasPoint(m.Position))
		{
			AcceptEvent();_app.OpenApp(A.Id);
		}
		else if(e is InputEventKey{Pressed:true,Echo:false,Keycode:Godot.Key.Enter or Godot.Key.KpEnter})
		{
			// Echo is excluded, so a held key acts only once. Space always opens the app, even
			// when Enter would play it.
			AcceptEvent();if(_app.CanPlay(A))_app.Play(A);else _app.OpenApp(A.Id);
		}
		else if(e is InputEventKey{Pressed:true,Echo:false,Keycode:Godot.Key.Space}){AcceptEvent();_app.OpenApp(A.Id);}
	}
}

/// <summary>The play disc that sits at a door: a filled circle with the tag's glyph in it. The one label says what it
/// does — a button needs that when there's no word saying it — and <see cref="Disc.Set"/> is how a new state changes it.</summary>
partial class PortalCard
{
	/// <summary>What the disc at the door says and does: a filled circle carrying the tag's glyph. It asks to play, or offers
	/// what getting the app takes, with the word it's for as its tooltip.</summary>
	sealed partial class Disc:Button
	{
		/// <summary>
		/// The circle's colour, fixed at construction from the card's tint.
		/// </summary>
		readonly Color _fill;
		G _glyph;
		/// <summary>
		/// -1 is also Set's default, used when there is no install share to show.
		/// </summary>
		float _share=-1;

		public Disc() { }
		public Disc(Color fill)
		{
			_fill=fill;
			Size=new Vector2(58,58);
			FocusMode=FocusModeEnum.None;
			MouseDefaultCursorShape=CursorShape.PointingHand;
			// Empty styleboxes in every state remove the theme's button panels.
			foreach(var c in new[]{"normal","hover","pressed","hover_pressed","disabled","focus"})
				AddThemeStyleboxOverride(c,new StyleBoxEmpty());
			MouseEntered+=QueueRedraw;MouseExited+=QueueRedraw;
		}

		public void Set(string says,G glyph,float share=-1)
		{
			// The tooltip and accessible name are kept equal and written only when the text
			// changes. Only a change of glyph or share queues a redraw.
			if(TooltipText!=says)TooltipText=AccessibilityName=says;
			if(_glyph==glyph&&_share==share)return;
			_glyph=glyph;_share=share;QueueRedraw();
		}

		public override void _Draw()
		{
			// The circle, a shade brighter under the pointer; a share runs clockwise from the top just inside its rim.
			var c=Size/2;float r=Size.X/2;
			DrawCircle(c,r,IsHovered()?_fill.Lightened(.12f):_fill);
			if(_share>=0)
			{
				DrawArc(c,r-5,0,Mathf.Tau,48,new Color(UiLook.OnAccent,.18f),3,true);
				DrawArc(c,r-5,-Mathf.Pi/2,-Mathf.Pi/2+Mathf.Tau*_share,48,UiLook.OnAccent,3,true);
			}
			Glyphs.Draw(this,_glyph,c,22,UiLook.OnAccent,1.8f);
		}
	}

	/// <summary>The way a card is read, at the top of its latch: Update, Premium, Coming soon, or just a glyph. Nothing is
	/// behind it — it's a label, not a button.</summary>
	sealed partial class Badge:Control
	{
		string? _text;G _glyph;bool _bright;
		/// <param name="what">The text (Update, Premium, Coming soon), an empty text, or null for none. Next come the
		/// glyph and whether it's bright, which is true for Update alone, the card asking for something.</param>
		/// <summary>The badge gets the words, a glyph and whether that word stands out. It redraws when any of the three
		/// changes.</summary>
		public void Set((string?,G,bool) what){if(_text==what.Item1&&_glyph==what.Item2&&_bright==what.Item3)return;_text=what.Item1;_glyph=what.Item2;_bright=what.Item3;QueueRedraw();}

		public override void _Draw()
		{
			// Drawn leftward from the card's top corner: a round chip for a glyph alone, a pill for words; bright is the accent.
			if(_text==null)return;
			var f=UiLook.Body(650);
			float w=_text.Length==0?24:f.GetStringSize(_text,HorizontalAlignment.Left,-1,11).X+34;
			var pill=new Rect2(-w-10,10,w,24);
			Glyphs.Rounded(this,pill,_bright?Look.Accent:new Color(0,0,0,.5f),12);
			var ink=_bright?UiLook.OnAccent:UiLook.Text;
			Glyphs.Draw(this,_glyph,pill.Position+new Vector2(12,12),13,ink,1.5f);
			if(_text.Length>0)DrawString(f,pill.Position+new Vector2(24,16),_text,HorizontalAlignment.Left,-1,11,ink);
		}
	}
}
