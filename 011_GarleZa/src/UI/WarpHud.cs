/*
 * Shows the pilot's current time-warp rate and takes warp step requests, built as one of three
 * layouts chosen once in _Ready: a desktop deck row with a clickable tier ladder, a touch deck of
 * pad keys around a fixed-width readout, or a compact row of icon buttons around a label. Each
 * frame _Process picks the rate to show: the ridden rate first, then a load-limited held rate,
 * then the effective rate. It repaints text, colour, tooltips and button states only when the
 * matching cached value changes, and in networked sessions it keeps a keyed sync chip up to date.
 * Step presses, ladder picks and wheel notches all go through the same checks: time-control lock,
 * orbit-tap descent and the solo program hold. They then call the StepRequested or StepsRequested
 * delegates when set, or TimeWarp.PilotStep directly. A refused step pushes a keyed alert whose
 * text comes from the clamp reason and the WarpLimitInspector reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.UI.Hud;

namespace GarleZa.UI
{
	/// <summary>The pilot's warp-rate readout and step buttons.</summary>
	public partial class WarpHud : Control
	{
		/// <summary>True when the player's deck is drawn.</summary>
		public static bool DeckMode => AppTheme.IsDesktop;

		/// <summary>True for the touch build, which keeps the compact HUD.</summary>
		public static bool TouchDeckMode => AppTheme.IsMobile;

		/// <summary>
		/// Deck widgets stay null in the compact layout. SetRateText and UpdateDeckLadder use a
		/// null _deckRate to tell which layout is live; _deckTicks is only built in the desktop
		/// deck.
		/// </summary>
		private HBoxContainer _deckRow;
		private DeckText _deckRate;
		private DeckText _deckCaption;
		private DeckWarpTicks _deckTicks;
		/// <summary>
		/// Both start null so the first UpdateDeckLadder call always sets the rate colour; after
		/// that the colour is written only when dim or held changes.
		/// </summary>
		private bool? _deckRateDim;
		private bool? _deckRateHeld;

		/// <summary>
		/// The major-tick mask is keyed on the tier count (top index plus one); -1 never matches a
		/// count, so the first ladder update computes the mask.
		/// </summary>
		private int _majorsFor = -1;
		private ulong _majors;
		/// <summary>The centred segment row that holds the three warp cells on one shared floor.</summary>
		private DeckSegmentRow _touchSegments;
		/// <summary>The readout cell's own frame.</summary>
		private MarginContainer _touchPlate;
		/// <summary>The percentage stack in the readout cell.</summary>
		private VBoxContainer _touchReadout;
		/// <summary>Left edge the speed cluster must clear on top rows; 0 where nothing is placed.</summary>
		private float _touchMinLeft;

		/// <summary>Why the top of the ladder receded. The reason only moves when the clamp or its
		/// ceiling does, but the HUD asks for it every frame for little.</summary>
		private string _capReasonCache;
		/// <summary>
		/// Cache key for _capReasonCache. The max index starts at -1, so the first lookup normally
		/// misses and builds the text.
		/// </summary>
		private TimeWarpClampReason _capReasonFor;
		private int _capReasonMax = -1;
		private ulong _capReasonAt;
		/// <summary>
		/// Even with the same clamp and ceiling, the text is rebuilt after a second, because it
		/// also names craft, distances and bodies that move.
		/// </summary>
		private const ulong CapReasonMaxAgeMs = 1000;

		/// <summary>
		/// Set by the owner after construction. Every method tolerates a null World and Session,
		/// and a null session never locks time controls.
		/// </summary>
		public WorldState World;
		public GameSession Session;
		/// <summary>
		/// Optional source of a held rate. When it yields a shown value and no rate is being
		/// ridden, that value replaces the effective rate in the readout and marks it as slowed.
		/// </summary>
		public Func<double?> LoadLimitedRate;

		/// <summary>
		/// Optional: every push goes through Alerts?, so without a stack the refusals and auto-slow
		/// notices are dropped silently.
		/// </summary>
		public AlertStack Alerts;

		/// <summary>Alerts are keyed, so a second press replaces the first instead of stacking.</summary>
		private const string BlockedChipId = "warp_step_blocked";
		/// <summary>
		/// Auto-slow notices get their own key, so they do not replace a blocked-step alert.
		/// </summary>
		private const string AutoSlowChipId = "warp_auto_slow";
		/// <summary>
		/// Holds the AutoSlowVersion last announced; a differing version means a new auto-slow
		/// happened since the previous frame.
		/// </summary>
		private int _lastAutoSlowVersion;
		/// <summary>
		/// The first _Process only records the current version, so an auto-slow that happened
		/// before this HUD existed is not announced.
		/// </summary>
		private bool _autoSlowSeeded;
		/// <summary>
		/// Both start false to match freshly built buttons, so Disabled is only written when the
		/// wanted state first differs.
		/// </summary>
		private bool _lastDownDisabled;
		private bool _lastUpDisabled;
		private string _lastWarpPilot;
		/// <summary>
		/// Null makes the first frame always write the step tooltips.
		/// </summary>
		private bool? _lastControlsLocked;
		/// <summary>
		/// Starts false to match the buttons' initial white modulate; the dim is applied on the
		/// first locked frame.
		/// </summary>
		private bool _lastLockedDim;

		private double _lastRate = double.NaN;   // NaN forces the label to repaint on first tick
		private BaseButton _down;
		private BaseButton _up;
		private Label _rateLabel;
		private VBoxContainer _stack;
		private HBoxContainer _row;

		/// <summary>
		/// Only used by the compact label; deck modes colour their text in UpdateDeckLadder
		/// instead.
		/// </summary>
		private UiColor _lastRateColor;
		/// <summary>
		/// Seconds left for the clamp alarm to keep showing. It resets to ClampHoldSeconds while
		/// the clamp is signalled and decays by frame delta afterwards.
		/// </summary>
		private double _clampShownFor;
		private const double ClampHoldSeconds = 0.4;
		/// <summary>
		/// Opacity of the compact rate label's background plate.
		/// </summary>
		private const float RatePlateAlpha = 0.88f;

		private const string SyncChipId = "mp-sync";
		/// <summary>
		/// Text of the sync chip last pushed; null when no sync chip is up.
		/// </summary>
		private string _syncChipKey;
		/// <summary>
		/// Everything the chip text depends on. An equal key with the chip still present lets the
		/// frame skip all text work.
		/// </summary>
		private (SyncPhase, bool, long, int, int, string, bool, bool, bool)? _syncTextKey;
		/// <summary>
		/// Which action buttons the chip carries. When it changes, the chip is removed and pushed
		/// again with a rebuilt action list.
		/// </summary>
		private (SyncPhase, bool, bool, bool)? _syncChipActions;
		/// <summary>
		/// Reused for every push, so it is cleared before each new action set is added.
		/// </summary>
		private readonly List<AlertStack.ChipAction> _syncActions = new List<AlertStack.ChipAction>();
		/// <summary>
		/// Set when pressing Sync would move the trajectory. It swaps the chip to a warning with
		/// Sync anyway and Cancel, and turns the chip caution-coloured.
		/// </summary>
		private bool _syncConfirming;
		/// <summary>
		/// Phase whose wait clock is running and when that clock started, in seconds since engine
		/// start.
		/// </summary>
		private SyncPhase _waitPhase;
		private double _waitSince;

		/// <summary>Pilot acknowledgement that this extreme warp is a deliberate rails journey.</summary>
		private bool _extremeTravelConfirmed;

		/// <summary>Keeps the extreme-travel modal from stacking if its button is repeated.</summary>
		private bool _extremeTravelPrompt;

		/// <summary>
		/// Approach text is cached per approach body id, so the body lookup and localisation only
		/// run when the id changes.
		/// </summary>
		private string _approachTextId;
		private string _approachText = "";

		/// <summary>
		/// StringNames for the MarginContainer theme constants, built once rather than converted on
		/// every spacing pass.
		/// </summary>
		private static readonly StringName MarginLeft = "margin_left";
		private static readonly StringName MarginRight = "margin_right";
		/// <summary>
		/// Sample rate strings measured at the readout font size. The touch readout is fixed to the
		/// widest of them, so the cell does not resize as the rate text changes length.
		/// </summary>
		private static readonly string[] WidestRates = { "50.5k×", "500B×", "100T×" };

		public TimeWarp TimeWarp { get; set; }
		/// <summary>
		/// When null, single steps go straight to TimeWarp.PilotStep.
		/// </summary>
		public Action<int> StepRequested { get; set; }
		/// <summary>
		/// Receives a signed multi-step jump from a ladder pick in one call. When null, JumpToTier
		/// falls back to repeated single PilotStep calls.
		/// </summary>
		public Action<int> StepsRequested { get; set; }
		public bool ControlsLocked { get; set; }

		/// <summary>
		/// Locked when the owner says so, or when a session exists and reports it cannot control
		/// time.
		/// </summary>
		private bool TimeControlsLocked => ControlsLocked || Session?.CanControlTime == false;

		/// <summary>
		/// The compact and touch layouts sit on the top band on desktop, or on mobile when the rail
		/// splits into columns; otherwise they sit at the bottom edge.
		/// </summary>
		public static bool OnTopBand => !AppTheme.IsMobile || FlightHudRail.SplitColumns;

		/// <summary>
		/// The setter re-places the touch deck only on a real change, so repeated equal writes from
		/// the layout cost nothing.
		/// </summary>
		public float TouchMinLeftPx
		{
			get => _touchMinLeft;
			set
			{
				if (Mathf.IsEqualApprox(_touchMinLeft, value))
					return;
				_touchMinLeft = value;
				PlaceTouchDeck();
			}
		}

		/// <summary>
		/// Example: a 1000 px viewport and a 201 px row give 500 - ceil(100.5) = 399. A missing row
		/// counts as zero width.
		/// </summary>
		public float TouchCentredLeftPx
			=> AppTheme.ViewportSize.X * 0.5f - Mathf.Ceil((_deckRow?.GetCombinedMinimumSize().X ?? 0f) * 0.5f);

		/// <summary>
		/// Deck mode is checked before touch mode, so a build reporting both gets the desktop deck.
		/// Each deck path returns before the compact setup below.
		/// </summary>
		public override void _Ready()
		{
			AddToGroup("responsive_ui");
			AppTheme.ApplyTo(this);
			MouseFilter = MouseFilterEnum.Ignore;
			if (DeckMode)
			{
				BuildDeck();
				return;
			}
			if (TouchDeckMode)
			{
				BuildTouchDeck();
				RefreshResponsiveLayout();
				return;
			}

			// The compact layout pins all anchors to the top centre; RefreshResponsiveLayout then
			// sets the real anchors and offsets.
			AnchorLeft = 0.5f;
			AnchorTop = 0f;
			AnchorRight = 0.5f;
			AnchorBottom = 0f;

			_stack = new VBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore,
				Alignment = BoxContainer.AlignmentMode.Center,
			};
			_stack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			_stack.AddThemeConstantOverride("separation", 2);
			AddChild(_stack);

			_row = new HBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore,
				Alignment = BoxContainer.AlignmentMode.Center,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			_row.AddThemeConstantOverride("separation", 0);
			_stack.AddChild(_row);

			// Buttons get taps through TouchTapHandler, not the Pressed signal, so touch and mouse
			// share one path into StepDown and StepUp.
			_down = MakeStepButton(LucideIcons.Minus);
			TouchTapHandler.Attach(_down, StepDown, null);
			_row.AddChild(_down);

			_rateLabel = UiKit.MonoLabel("1×", AppTheme.IsCompact ? 16 : 18, AppTheme.TextPrimary);
			((Control)_rateLabel).AddUiColorOverride("font_color", AppTheme.TextPrimary);
			_rateLabel.HorizontalAlignment = HorizontalAlignment.Center;
			_rateLabel.VerticalAlignment = VerticalAlignment.Center;
			_lastRateColor = AppTheme.TextPrimary;
			_row.AddChild(_rateLabel);

			_up = MakeStepButton(LucideIcons.Plus);
			TouchTapHandler.Attach(_up, StepUp, null);
			_row.AddChild(_up);

			// Needs _stack, _row, both buttons and _rateLabel in place, since it writes sizes and
			// overrides onto all of them.
			RefreshResponsiveLayout();
		}

		/// <summary>
		/// Builds the desktop row in this order: caption, slower key, rate text, faster key, tier
		/// ladder. The ladder delegates come from BindLadder.
		/// </summary>
		private void BuildDeck()
		{
			_deckRow = new HBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore,
				Alignment = BoxContainer.AlignmentMode.Center,
			};
			_deckRow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			AddChild(_deckRow);

			_deckCaption = new DeckText { Text = Loc.T("WARP"), FontToken = 12 };
			_deckRow.AddChild(_deckCaption);

			var down = new DeckKey
			{
				Arrow = DeckChrome.Direction.Left,
				TooltipText = KeyTooltip(Loc.T("Slower time warp"), "warp_down"),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
			};
			_down = down;
			TouchTapHandler.Attach(down, StepDown, null);
			_deckRow.AddChild(down);

			_deckRate = new DeckText
			{
				Text = "1×",
				FontToken = 14,
				Color = AppTheme.Deck.Ink,
				AlignCenter = true,
			};
			_deckRow.AddChild(_deckRate);

			var up = new DeckKey
			{
				Arrow = DeckChrome.Direction.Right,
				TooltipText = KeyTooltip(Loc.T("Faster time warp"), "warp_up"),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
			};
			_up = up;
			TouchTapHandler.Attach(up, StepUp, null);
			_deckRow.AddChild(up);

			_deckTicks = new DeckWarpTicks { Name = "WarpLadder", Interactive = true };
			BindLadder(_deckTicks);
			_deckRow.AddChild(_deckTicks);

			// The control's own minimum size is the row's (see _GetMinimumSize), so the parent
			// must be told when the row's changes.
			_deckRow.MinimumSizeChanged += UpdateMinimumSize;
			ApplyDeckSpacing();
			// Theme rescaling re-runs the spacing. The handler is dropped on tree exit, and on
			// re-entry it is removed before being added so it is never attached twice; the spacing
			// is then reapplied to catch changes made while detached.
			AppTheme.Deck.Changed += ApplyDeckSpacing;
			TreeExiting += () => AppTheme.Deck.Changed -= ApplyDeckSpacing;
			TreeEntered += () =>
			{
				AppTheme.Deck.Changed -= ApplyDeckSpacing;
				AppTheme.Deck.Changed += ApplyDeckSpacing;
				ApplyDeckSpacing();
			};
		}

		/// <summary>
		/// Builds the touch row: one segment row holding the slower key, a framed readout cell and
		/// the faster key. The same subscribe and unsubscribe pattern as the desktop deck follows
		/// below.
		/// </summary>
		private void BuildTouchDeck()
		{
			_deckRow = new HBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore,
				Alignment = BoxContainer.AlignmentMode.Center,
			};
			_deckRow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			AddChild(_deckRow);

			_touchSegments = new DeckSegmentRow { SizeFlagsVertical = SizeFlags.Fill };
			_deckRow.AddChild(_touchSegments);

			DeckPadKey down = TouchStepKey(DeckPadKey.Glyph.TriangleLeft, Loc.T("Slower time warp"));
			_down = down;
			TouchTapHandler.Attach(down, StepDown, null);
			_touchSegments.AddChild(down);

			var readout = new VBoxContainer
			{
				MouseFilter = MouseFilterEnum.Ignore,
				Alignment = BoxContainer.AlignmentMode.Center,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			_deckRate = new DeckText
			{
				Text = "1×",
				FontToken = 14,
				Color = AppTheme.Deck.Title,
				SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
			};
			readout.AddChild(_deckRate);
			_touchPlate = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
			_touchPlate.AddChild(readout);
			_touchSegments.AddChild(_touchPlate);

			DeckPadKey up = TouchStepKey(DeckPadKey.Glyph.TriangleRight, Loc.T("Faster time warp"));
			_up = up;
			TouchTapHandler.Attach(up, StepUp, null);
			_touchSegments.AddChild(up);

			_touchReadout = readout;
			// Here a size change re-places the whole control, since PlaceTouchDeck sets explicit
			// offsets from the row's minimum width.
			_deckRow.MinimumSizeChanged += PlaceTouchDeck;
			ApplyTouchDeckSpacing();
			AppTheme.Deck.Changed += ApplyTouchDeckSpacing;
			TreeExiting += () => AppTheme.Deck.Changed -= ApplyTouchDeckSpacing;
			TreeEntered += () =>
			{
				AppTheme.Deck.Changed -= ApplyTouchDeckSpacing;
				AppTheme.Deck.Changed += ApplyTouchDeckSpacing;
				ApplyTouchDeckSpacing();
			};
		}

		/// <summary>
		/// Pad keys stop the mouse so a tap on a key does not fall through to the flight view under
		/// the HUD.
		/// </summary>
		private static DeckPadKey TouchStepKey(DeckPadKey.Glyph glyph, string tooltip)
			=> new DeckPadKey
			{
				Shape = glyph,
				TooltipText = tooltip,
				MouseFilter = MouseFilterEnum.Stop,
				SizeFlagsVertical = SizeFlags.Fill,
			};

		/// <summary>
		/// Keys are square at the HUD control size. On the mobile top band the padding shrinks from
		/// 8 to 4 scaled px and the font token drops from 14 to 12. The readout width follows from
		/// the widest sample string at that size, and the row is then re-placed.
		/// </summary>
		private void ApplyTouchDeckSpacing()
		{
			if (_deckRow == null || _deckRate == null || _touchReadout == null)
				return;
			float key = FlightControls.HudControlPx();
			if (_down != null)
				_down.CustomMinimumSize = new Vector2(Mathf.Ceil(key), Mathf.Ceil(key));
			if (_up != null)
				_up.CustomMinimumSize = new Vector2(Mathf.Ceil(key), Mathf.Ceil(key));

			bool tight = AppTheme.IsMobile && OnTopBand;
			int pad = Mathf.RoundToInt(AppTheme.Deck.S(tight ? 4f : 8f));
			_touchPlate?.AddThemeConstantOverride(MarginLeft, pad);
			_touchPlate?.AddThemeConstantOverride(MarginRight, pad);

			int token = tight ? 12 : 14;
			if (_deckRate.FontToken != token)
				_deckRate.FontToken = token;
			int fontSize = AppTheme.Deck.FontSize(token);
			// The width comes from the HUD font at the resolved pixel size, not the token, so it
			// tracks theme scale.
			float widest = 0f;
			foreach (string rate in WidestRates)
				widest = Mathf.Max(widest, AppTheme.HudFont.GetStringSize(rate, HorizontalAlignment.Left, -1f, fontSize).X);
			_touchReadout.CustomMinimumSize = new Vector2(Mathf.Ceil(widest), 0f);
			_deckRate.UpdateMinimumSize();
			PlaceTouchDeck();
		}

		/// <summary>
		/// Centres the control on the viewport and shifts it right only as far as needed to clear
		/// TouchMinLeftPx. Example: a minimum left of 450 with a centred left of 399 shifts it by
		/// 51 px; a minimum left of 0 never shifts it.
		/// </summary>
		private void PlaceTouchDeck()
		{
			if (_deckRow == null)
				return;
			Vector2 min = _deckRow.GetCombinedMinimumSize();
			float height = Mathf.Max(min.Y, FlightControls.HudControlPx());
			AnchorLeft = 0.5f;
			AnchorRight = 0.5f;
			float half = Mathf.Ceil(min.X * 0.5f);
			// The shift only applies on the top band; at the bottom edge the deck stays centred.
			float shift = OnTopBand ? Mathf.Max(0f, _touchMinLeft - TouchCentredLeftPx) : 0f;
			OffsetLeft = -half + shift;
			OffsetRight = half + shift;
			// On the top band the top sits one control height above the rail's top-row bottom, so
			// a row of control height ends level with that row.
			if (OnTopBand)
			{
				AnchorTop = 0f;
				AnchorBottom = 0f;
				float top = FlightHudRail.TopRowBottomPx() - FlightControls.HudControlPx();
				OffsetTop = top;
				OffsetBottom = top + height;
				return;
			}
			// At the bottom the deck rests on the bottom inset and grows upward by its height.
			AnchorTop = 1f;
			AnchorBottom = 1f;
			float inset = FlightControls.BottomEdgeInsetPx();
			OffsetBottom = -inset;
			OffsetTop = -inset - height;
		}

		/// <summary>
		/// Appends the bound key only when a frontend with settings exists and the action has a
		/// non-empty binding; otherwise the bare label is used.
		/// </summary>
		private static string KeyTooltip(string label, string action)
		{
			UserSettings settings = FrontendHost.Current?.Settings;
			if (settings != null)
			{
				string binding = GameKeyMap.BindingLabelFor(settings, action);
				if (!string.IsNullOrEmpty(binding))
					return TooltipKeys.Compose(label, binding);
			}
			return label;
		}

		/// <summary>
		/// Scales the row gap, rate width and ladder sizes by the deck scale. The ladder's minimum
		/// size is refreshed because its row height feeds it.
		/// </summary>
		private void ApplyDeckSpacing()
		{
			if (_deckRow == null || _deckRate == null)
				return;
			_deckRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6f)));
			_deckRate.CustomMinimumSize = new Vector2(AppTheme.Deck.S(40f), 0f);
			if (_deckTicks != null)
			{
				_deckTicks.RowHeight = Mathf.Ceil(AppTheme.Deck.S(24f));
				_deckTicks.HitGrowY = AppTheme.Deck.S(4f);
				_deckTicks.UpdateMinimumSize();
			}
		}

		/// <summary>
		/// Zero in the compact layout, which has no _deckRow and is sized by offsets instead.
		/// </summary>
		public override Vector2 _GetMinimumSize()
			=> _deckRow?.GetCombinedMinimumSize() ?? Vector2.Zero;

		/// <summary>
		/// Deck layouts write to the deck text and the compact layout to its label; exactly one of
		/// them exists.
		/// </summary>
		private void SetRateText(string text)
		{
			if (_deckRate != null)
			{
				_deckRate.Text = text;
				return;
			}
			_rateLabel.Text = text;
		}

		/// <summary>
		/// Colour priority: held is amber, otherwise a plain 1× is dim (title colour on touch,
		/// label colour on desktop), otherwise ink. The ladder part only runs in the desktop deck.
		/// </summary>
		private void UpdateDeckLadder(double rate, bool held, bool ridden)
		{
			if (_deckRate == null)
				return;
			// Exact comparison is intended: only a rate of exactly 1 reads as idle.
			bool dim = !held && rate == 1;
			if (_deckRateDim != dim || _deckRateHeld != held)
			{
				_deckRateDim = dim;
				_deckRateHeld = held;
				_deckRate.Color = held
					? AppTheme.Deck.Amber
					: dim
						? (TouchDeckMode ? AppTheme.Deck.Title : AppTheme.Deck.Label)
						: AppTheme.Deck.Ink;
			}
			if (_deckTicks == null)
				return;
			int top = TimeWarp.TopIndex;
			// While riding another pilot's rate, the ladder shows tier 0 as commanded and leaves
			// the whole ladder open up to the top.
			int commanded = ridden ? 0 : TimeWarp.CommandedIndex;
			if (_majorsFor != top + 1)
			{
				_majorsFor = top + 1;
				_majors = WarpLadder.MajorMask(TimeWarp.Levels, top + 1);
			}
			_deckTicks.SetLadder(top + 1, commanded, ridden ? top : TimeWarp.EffectiveMaxIndex, held, _majors);
		}

		/// <summary>
		/// Wires the ladder's pick, cap, wheel and tooltip callbacks to this HUD, so ladder input
		/// takes the same lock and refusal paths as the step keys.
		/// </summary>
		private void BindLadder(DeckWarpTicks ticks)
		{
			ticks.BeginPick = BeginLadderPick;
			ticks.PickTier = JumpToTier;
			ticks.PickedPastCap = ExplainLadderCap;
			ticks.WheelSteps = StepByWheel;
			ticks.TooltipFor = LadderTooltip;
		}

		/// <summary>
		/// Returning false refuses the pick. It is refused without a word when there is no
		/// TimeWarp, and with the lock explanation when controls are locked.
		/// </summary>
		private bool BeginLadderPick()
		{
			if (TimeWarp == null)
				return false;
			if (!TimeControlsLocked)
				return true;
			ExplainLockedControls();
			return false;
		}

		/// <summary>
		/// Moves from the commanded tier to the picked one in a single signed jump.
		/// </summary>
		private void JumpToTier(int tier)
		{
			if (TimeWarp == null || TimeControlsLocked)
				return;
			// Example: commanded tier 2 and picked tier 5 give steps = +3; picking tier 0 from 2
			// gives -2.
			int from = TimeWarp.CommandedIndex;
			int steps = tier - from;
			if (steps == 0)
				return;
			// Only upward jumps are checked against an active descent and the solo program hold;
			// networked sessions skip the hold.
			if (steps > 0)
			{
				if (TimeWarp.OrbitTapDescentActive)
				{
					Alerts?.Push(BlockedChipId, Loc.T("Auto-warp is descending to your target"),
						AppTheme.Caution, lifetimeSeconds: 3f);
					return;
				}
				// The hold is asked about the whole jump (from, steps), not just one step.
				if (Session?.IsNetworked != true
					&& World is { } solo
					&& ProgramWarpHold.Refuses(solo, from, steps))
				{
					Alerts?.Push(BlockedChipId, ProgramWarpHold.Notice, AppTheme.Caution, lifetimeSeconds: 3f);
					return;
				}
			}
			else if (World is { } world)
			{
				world.OrbitTapWarpTargetEvalTime = null;
				world.OrbitTapWarpTargetPrimaryRel = null;
				world.OrbitTapWarpTargetPrimaryId = null;
			}
			// The owner gets the whole count in one call; without it, single pilot steps are
			// applied one at a time in the jump's direction.
			if (StepsRequested != null)
			{
				StepsRequested(steps);
				return;
			}
			for (int i = 0; i < Math.Abs(steps); i++)
				TimeWarp.PilotStep(steps > 0 ? 1 : -1);
		}

		/// <summary>
		/// Called when a pick lands past the cap; silent when no reason text comes back.
		/// </summary>
		private void ExplainLadderCap()
		{
			string reason = WithLoadLimit(CachedCapReason());
			if (reason != null)
				Alerts?.Push(BlockedChipId, reason, AppTheme.Caution, lifetimeSeconds: 3f);
		}

		/// <summary>
		/// Each notch goes through StepUp or StepDown, so every notch gets the full lock, hold and
		/// confirmation checks. Zero steps does nothing.
		/// </summary>
		private void StepByWheel(int steps)
		{
			for (int i = 0; i < Math.Abs(steps); i++)
			{
				if (steps > 0)
					StepUp();
				else
					StepDown();
			}
		}

		/// <summary>
		/// Locked ladders show who controls warp instead of tier details.
		/// </summary>
		private string LadderTooltip(int tier)
		{
			if (TimeWarp == null)
				return "";
			if (TimeControlsLocked)
			{
				string pilot = Session?.WarpPilotName;
				return pilot == null
					? Loc.T("Only the commander can change time warp.")
					: Loc.F("{0} controls time warp.", pilot);
			}
			// Tiers above the effective max are capped and carry the cached cap reason. The
			// current tier is compared against CommandedIndex clamped to 0, so a negative index
			// marks tier 0.
			bool capped = tier > TimeWarp.EffectiveMaxIndex;
			return WarpRateText.LadderTooltip(TimeWarp.RateAt(tier), capped,
				tier == Math.Max(0, TimeWarp.CommandedIndex), capped ? CachedCapReason() : null,
				ShownLoadLimitedRate());
		}

		/// <summary>
		/// Shared by hover tooltips and the cap alert, which can ask every frame. Text is rebuilt
		/// only when the clamp reason or the effective max index changes, or when it is more than
		/// CapReasonMaxAgeMs old.
		/// </summary>
		private string CachedCapReason()
		{
			ulong now = Time.GetTicksMsec();
			if (_capReasonFor != TimeWarp.ClampReason
				|| _capReasonMax != TimeWarp.EffectiveMaxIndex
				|| now - _capReasonAt > CapReasonMaxAgeMs)
			{
				_capReasonFor = TimeWarp.ClampReason;
				_capReasonMax = TimeWarp.EffectiveMaxIndex;
				_capReasonAt = now;
				_capReasonCache = BlockedStepUpReason();
			}
			return _capReasonCache;
		}

		/// <summary>
		/// The session's own refusal text wins. Without one, no pilot name means the player must
		/// fly their own craft, and a named pilot gets the watching text.
		/// </summary>
		private void ExplainLockedControls()
		{
			string pilot = Session?.WarpPilotName;
			string text = Session?.WarpRefusal()
				?? (pilot == null
					? Loc.T("Fly a craft of your own to warp.")
					: WatchingText(pilot, Session?.RiddenWarpRate));
			Alerts?.Push(BlockedChipId, text, AppTheme.Caution, lifetimeSeconds: 3f);
		}

		/// <summary>
		/// The watched rate is only shown when it is present and finite; NaN or infinity falls back
		/// to naming the pilot.
		/// </summary>
		internal static string WatchingText(string pilot, double? rate)
		{
			if (rate is { } watched && double.IsFinite(watched))
				return Loc.F("Watching at {0}. {1} controls time warp.", FormatRate(watched), pilot);
			return Loc.F("{0} controls time warp.", pilot);
		}

		/// <summary>
		/// Desktop deck spacing is driven by theme changes alone, so this does nothing there. Touch
		/// reruns its spacing; the compact layout is positioned and sized here.
		/// </summary>
		public void RefreshResponsiveLayout()
		{
			if (DeckMode)
				return;
			if (TouchDeckMode)
			{
				ApplyTouchDeckSpacing();
				return;
			}
			// Compact width is 200 scaled px, or 180 on compact screens, centred on the anchor.
			float width = AppTheme.S(AppTheme.IsCompact ? 180 : 200);
			// Bottom placement rests on the bottom inset with a height of one right-stack tile.
			if (!OnTopBand)
			{
				AnchorTop = 1f;
				AnchorBottom = 1f;
				OffsetLeft = -width * 0.5f;
				OffsetRight = width * 0.5f;
				float inset = FlightControls.BottomEdgeInsetPx();
				OffsetBottom = -inset;
				OffsetTop = -inset - FlightControls.RightStackTilePx();
			}
			else
			{
				AnchorTop = 0f;
				AnchorBottom = 0f;
				// On the top band, mobile lines up with the rail's top row. Desktop uses the
				// safe-area top, but never less than 12 scaled px.
				float top = AppTheme.IsMobile
					? FlightHudRail.TopRowBottomPx() - FlightControls.HudControlPx()
					: Math.Max(AppTheme.S(12f), (float)UiSafeArea.TopPx());
				OffsetLeft = -width * 0.5f;
				OffsetRight = width * 0.5f;
				OffsetTop = top;
				OffsetBottom = top + StepButtonPx();
			}
			// Top-band content hugs the top so it lines up with neighbours; at the bottom it stays
			// centred in the tile height.
			_stack.Alignment = OnTopBand ? BoxContainer.AlignmentMode.Begin : BoxContainer.AlignmentMode.Center;

			float button = StepButtonPx();
			_down.CustomMinimumSize = new Vector2(button, button);
			_up.CustomMinimumSize = new Vector2(button, button);
			// The cast holds in this layout because the compact buttons always come from
			// MakeStepButton.
			foreach (BaseButton stepButton in new[] { _down, _up })
			{
				((HudButton)stepButton).RefreshContentPadding();
				stepButton.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(16));
			}
			_rateLabel.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(AppTheme.IsCompact ? 16 : 18));
			_rateLabel.AddThemeConstantOverride("outline_size", 0);
			((Control)_rateLabel).AddUiStyleboxOverride("normal",
				UiKit.RoundBox(AppTheme.SurfaceFill(AppTheme.SurfaceRaised, RatePlateAlpha), AppTheme.SurfaceRaised,
					0, 0f, 0f, null, 0f, 2f));
			_rateLabel.CustomMinimumSize = new Vector2(RateLabelWidthPx(), button);
			_row.AddThemeConstantOverride("separation", Mathf.RoundToInt(RateGapPx()));
		}

		private static float StepButtonPx() => FlightControls.HudControlPx();

		private static float RateLabelWidthPx() => AppTheme.S(64f);

		private static float RateGapPx() => AppTheme.S(4f);

		/// <summary>
		/// Half the compact row's width, from two buttons, the label and two gaps. Example at scale
		/// 1 with 40 px buttons: (80 + 64 + 8) / 2 = 76.
		/// </summary>
		public static float CompactMinusLeftFromCentre()
			=> (StepButtonPx() * 2f + RateLabelWidthPx() + RateGapPx() * 2f) * 0.5f;

		/// <summary>
		/// Icon buttons use the Lucide icon font so the Text value renders as a glyph.
		/// </summary>
		private static Button MakeStepButton(string icon)
		{
			var button = new HudButton
			{
				Text = icon,
				MouseFilter = MouseFilterEnum.Stop,
				Cut = 2f,
				IconButton = true,
			};
			button.AddThemeFontOverride("font", LucideIcons.Font);
			button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(16));
			return button;
		}

		public static string FormatGap(double seconds)
			=> SessionHost.FormatTimeGap(seconds);

		/// <summary>What the Sync/Desync chip reads. Null for the phases that stay silent.</summary>
		public static string SyncText(SyncPhase phase, double secondsAhead, double requestedRate = double.NaN,
			int secondsWaiting = 0, bool betweenStars = false)
		{
			// Only OutOfSync, Leaving and Syncing produce text; InSync and any other phase give
			// null, and the caller then shows no chip text.
			switch (phase)
			{
				case SyncPhase.OutOfSync:
					// A gap under one second in either direction reads as simply being in your own
					// time, with no amount.
					if (Math.Abs(secondsAhead) < 1)
						return betweenStars
							? Loc.T("You are in your own time. Reach a star system to sync.")
							: Loc.T("You are in your own time. Sync to play together.");
					// Sign picks ahead or behind. The behind case negates the gap so FormatGap
					// always gets a positive value; for example -90 reads as 90 seconds behind.
					return secondsAhead > 0
						? (betweenStars
							? Loc.F("You are {0} ahead of the other players. Reach a star system to sync.", FormatGap(secondsAhead))
							: Loc.F("You are {0} ahead of the other players. Sync to play together.", FormatGap(secondsAhead)))
						: (betweenStars
							? Loc.F("You are {0} behind the other players. Reach a star system to sync.", FormatGap(-secondsAhead))
							: Loc.F("You are {0} behind the other players. Sync to play together.", FormatGap(-secondsAhead)));
				// The requested rate is only named when it is finite and above 1×; a NaN from the
				// caller gives the generic leave text.
				case SyncPhase.Leaving:
					string what = double.IsFinite(requestedRate) && requestedRate > 1
						? Loc.F("Asking the server for {0} warp", FormatRate(requestedRate))
						: Loc.T("Asking the server to leave sync");
					return what + (secondsWaiting > 0 ? $" ({secondsWaiting}s)" : "") + "...";
				// The waiting count is appended only after a full second has passed.
				case SyncPhase.Syncing:
					return Loc.F("Syncing with the other players{0}. Controls return when the server answers.", secondsWaiting > 0 ? $" ({secondsWaiting}s)" : "");
				default:
					return null;
			}
		}

		public static string FormatLimitedRate(double rate)
			=> WarpRateText.FormatLimitedRate(rate);

		public static string FormatRate(double rate)
			=> WarpRateText.FormatRate(rate);

		/// <summary>Whole seconds are what the chip shows, so that is what the client waits to cross.</summary>
		private static long GapKey(double seconds)
		{
			// Buckets the gap to the precision the chip displays, so the sync key only changes
			// when the shown text could. NaN and infinity map to long.MinValue.
			if (!double.IsFinite(seconds))
				return long.MinValue;
			// Sub-second gaps map to 0 whatever their sign.
			double gap = Math.Abs(seconds);
			long sign = seconds < 0 ? -1 : 1;
			if (gap < 1)
				return 0;
			// Under a minute the key is the whole seconds, for example 42.6 becomes 43. Under a
			// day it is 1000000 plus minutes rounded to nearest, so 125 s gives 1000002 and 155 s
			// gives 1000003.
			long whole = (long)Math.Round(gap);
			if (whole < 60)
				return sign * whole;
			if (whole < 86400)
				return sign * (1000000 + (whole + 30) / 60);
			// From a day on it counts tenths of a day, so two days (172800 s) gives 10000020. The
			// offsets keep the three ranges from colliding, and the sign separates ahead from
			// behind.
			return sign * (10000000 + (long)Math.Round(gap / 8640.0,
				MidpointRounding.AwayFromZero));
		}

		/// <summary>
		/// Caution while a sync confirmation is pending, the bright accent otherwise.
		/// </summary>
		private Color SyncChipColor(SyncPhase phase)
			=> (Color)(_syncConfirming ? AppTheme.Caution : AppTheme.AccentBrightOnArtwork);

		/// <summary>The behind-the-server readout and the signal that lets the step buttons through.
		/// Silent at the main menu and in single player, where there is no session at all.</summary>
		private void SyncStateChip()
		{
			// Nothing is shown without a session, an alert stack or a networked session.
			if (Session == null || Alerts == null || !Session.IsNetworked)
				return;
			SyncPhase phase = Session.SyncState;
			// Any phase other than OutOfSync drops a pending confirmation, so it never outlives the
			// prompt it belongs to.
			if (phase != SyncPhase.OutOfSync)
				_syncConfirming = false;
			// Seconds this client runs ahead of the server; a negative value means behind.
			double ahead = Session.SecondsAheadOfServer;

			// Wall-clock seconds since engine start, used only to time the current phase.
			double now = Time.GetTicksMsec() / 1000.0;
			// The wait clock restarts on every phase change. waited counts whole seconds, and only
			// while Leaving or Syncing.
			if (phase != _waitPhase)
			{
				_waitPhase = phase;
				_waitSince = now;
			}
			int waited = phase == SyncPhase.Leaving || phase == SyncPhase.Syncing
				? (int)(now - _waitSince) : 0;

			// The requested warp index only matters while Leaving; -1 stands for none.
			int requestedIndex = phase == SyncPhase.Leaving ? Session.Client?.RequestedWarpIndex ?? -1 : -1;
			bool betweenStars = Session.Client?.BetweenStars ?? false;
			string preparing = Session.Client?.JourneyPreparationStatus;
			if (Session.Client?.JourneyReturnPending == true)
				preparing = Loc.T("Saving your journey and returning to shared play...") + (waited > 0 ? $" ({waited}s)" : "");
			// Syncing is offered only inside a star system and with no journey preparation under
			// way.
			bool canSync = !betweenStars && Session.Client?.JourneyPreparationStatus == null;
			bool canSuspend = Session.Client?.CanSuspendJourney == true;
			// The gap only takes part in the key while OutOfSync with no preparation text. In every
			// other phase it is 0, so a drifting gap does not rebuild a chip that never shows it.
			var key = (phase, _syncConfirming, phase == SyncPhase.OutOfSync && preparing == null ? GapKey(ahead) : 0L,
				waited, requestedIndex, preparing, canSuspend, canSync, betweenStars);
			// Being in sync clears the chip and all three caches, so the next out-of-sync phase
			// always pushes a fresh chip.
			if (phase == SyncPhase.InSync)
			{
				if (_syncChipKey != null)
				{
					Alerts.Remove(SyncChipId);
					_syncChipKey = null;
					_syncChipActions = null;
					_syncTextKey = null;
				}
				return;
			}
			// If the chip expired or was dismissed, Has is false and it is rebuilt even with the
			// same key.
			if (_syncTextKey == key && Alerts.Has(SyncChipId))
				return;
			_syncTextKey = key;

			// While OutOfSync or returning, a preparation status replaces the normal gap text.
			string text = phase == SyncPhase.OutOfSync || Session.Client?.JourneyReturnPending == true
				? preparing : null;
			// The confirmation warning takes the place of the gap text. A requested index is
			// turned into a rate only when TimeWarp exists.
			if (text == null)
				text = _syncConfirming
					? Loc.T("Syncing now moves the planets back under your transfer. You will need to correct it.")
					: SyncText(phase, ahead, requestedIndex >= 0 && TimeWarp != null
						? TimeWarp.RateAt(requestedIndex) : double.NaN, waited, betweenStars);
			if (text == null)
				return;
			// Which action buttons apply; a change here forces a full remove and re-push.
			var actions = (phase, _syncConfirming, canSync, canSuspend);
			if (text == _syncChipKey && _syncChipActions == actions && Alerts.Has(SyncChipId))
				return;
			_syncChipKey = text;
			// Same buttons, new text: pushed under the same id without rebuilding the action list.
			if (_syncChipActions == actions && Alerts.Has(SyncChipId))
			{
				Alerts.Push(SyncChipId, text, (UiColor)SyncChipColor(phase), null, null);
				return;
			}
			// An earlier chip with another action set is removed first, so its buttons cannot
			// outlive their state.
			if (_syncChipActions != null)
				Alerts.Remove(SyncChipId);
			_syncChipActions = actions;
			_syncActions.Clear();
			// The callbacks capture the session in force when the chip was built, not the field's
			// later value.
			var session = Session;
			// If Sync would change the trajectory, the first press only sets _syncConfirming. That
			// flag is part of the key, so the next frame rebuilds the chip with Sync anyway and
			// Cancel.
			if (phase == SyncPhase.OutOfSync && canSync)
			{
				if (_syncConfirming)
				{
					_syncActions.Add(new AlertStack.ChipAction(Loc.T("Sync anyway"), () =>
					{
						_syncConfirming = false;
						string error = session.Sync();
						if (error != null)
							session.Notify(error);
					}));
					_syncActions.Add(new AlertStack.ChipAction(Loc.T("Cancel"), () => _syncConfirming = false));
				}
				else
					_syncActions.Add(new AlertStack.ChipAction(Loc.T("Sync"), () =>
					{
						// Errors from a direct sync go to the session's notifier; a null error
						// means the request went out.
						if (session.SyncChangesTrajectory())
						{
							_syncConfirming = true;
							return;
						}
						string error = session.Sync();
						if (error != null)
							session.Notify(error);
					}));
			}
			// Return appears when the client can suspend its journey, whether or not sync is
			// possible.
			if (phase == SyncPhase.OutOfSync && canSuspend)
				_syncActions.Add(new AlertStack.ChipAction(Loc.T("Return"), () =>
				{
					string error = session.Client?.SuspendJourney();
					if (error != null)
						session.Notify(error);
				}));
			Alerts.Push(SyncChipId, text, (UiColor)SyncChipColor(phase), null, _syncActions);
		}

		/// <summary>
		/// Runs every frame. It drops the extreme-travel confirmation whenever the active craft is
		/// not between stars or there is no world, so the next extreme step asks again.
		/// </summary>
		public override void _Process(double delta)
		{
			WorldState world = World;
			if (world?.Galaxy.IsInterstellar(world.ActiveVesselId) != true)
				_extremeTravelConfirmed = false;
			if (TimeWarp == null)
				return;

			// The load-limited demand is consulted only when no rate is ridden; ridden wins, then
			// demand, then the effective rate.
			double? ridden = Session?.RiddenWarpRate;
			double? demand = ridden == null ? ShownLoadLimitedRate() : null;
			double shownRate = ridden ?? demand ?? TimeWarp.EffectiveRate;
			SyncStateChip();

			// Comparing against NaN is always unequal, so the first frame writes the text; after
			// that it is written only on change. A held demand uses the limited-rate format.
			if (shownRate != _lastRate)
			{
				_lastRate = shownRate;
				SetRateText(demand is { } r ? FormatLimitedRate(r) : FormatRate(shownRate));
			}

			// One-shot arrow hit just above 1× would otherwise vanish before the pilot reads it, so the
			// clamp alarm shows for never less than ClampHoldSeconds, stretching while the press repeats.
			bool clampSignaling = ridden == null && TimeWarp.ClampReason != TimeWarpClampReason.None
				&& TimeWarp.CommandedIndex >= TimeWarp.EffectiveMaxIndex;
			// Example: at 60 fps with the clamp gone, 0.4 s decays to zero in about 24 frames.
			_clampShownFor = clampSignaling ? ClampHoldSeconds : Math.Max(0, _clampShownFor - delta);

			// Slowed is a held demand, or a live clamp hold while the rate is at least 1× or
			// between 0 and 0.5×.
			bool slowed = demand != null
				|| ((shownRate >= 1 || (shownRate > 0 && shownRate < 0.5)) && _clampShownFor > 0);
			if (DeckMode || TouchDeckMode)
				UpdateDeckLadder(shownRate, slowed, ridden != null);

			// Deck layouts take white here, but only the compact label applies rateColor; deck
			// colours are set in UpdateDeckLadder.
			UiColor rateColor;
			if (DeckMode || TouchDeckMode)
				rateColor = (UiColor)Colors.White;
			else if (slowed)
				rateColor = AppTheme.Danger;
			else if (shownRate > 1)
				rateColor = AppTheme.Accent;
			else
				rateColor = AppTheme.TextPrimary;
			if (!DeckMode && !TouchDeckMode && rateColor != _lastRateColor)
			{
				((Control)_rateLabel).AddUiColorOverride("font_color", rateColor);
				_lastRateColor = rateColor;
			}

			// Auto-slow notices fire once per version change. The text may be null for causes with
			// nothing to say, in which case no alert is pushed.
			if (!_autoSlowSeeded)
			{
				_autoSlowSeeded = true;
				_lastAutoSlowVersion = TimeWarp.AutoSlowVersion;
			}
			else if (TimeWarp.AutoSlowVersion != _lastAutoSlowVersion)
			{
				_lastAutoSlowVersion = TimeWarp.AutoSlowVersion;
				string explanation = AutoSlowText();
				if (explanation != null)
				{
					Alerts?.Push(AutoSlowChipId, explanation, AppTheme.Caution, lifetimeSeconds: 3.5f);
				}
			}

			// While locked, neither button is disabled, so a press still reaches
			// ExplainLockedControls; the lock shows as a dimmed modulate instead.
			bool descentActive = TimeWarp.OrbitTapDescentActive;
			bool locked = TimeControlsLocked;
			string warpPilot = locked ? Session?.WarpPilotName : null;
			if (locked != _lastControlsLocked || warpPilot != _lastWarpPilot)
			{
				_lastControlsLocked = locked;
				_lastWarpPilot = warpPilot;
				string tooltip = locked
					? (warpPilot == null
						? Loc.T("Only the commander can change time warp.")
						: Loc.F("{0} controls time warp.", warpPilot))
					: "";
				_down.TooltipText = tooltip;
				_up.TooltipText = tooltip;
			}
			// Up stays enabled during an orbit-tap descent so a press can explain the descent
			// rather than doing nothing.
			bool downDisabled = !locked && !TimeWarp.CanStepDown;
			bool upDisabled = !locked && !descentActive && TimeWarp.CommandedIndex >= TimeWarp.TopIndex;
			// The dim uses a 35% white in one theme mode and full white in the other, through
			// AppTheme.ForModes.
			if (_lastLockedDim != locked)
			{
				_lastLockedDim = locked;
				UiColor dim = locked
					? AppTheme.ForModes((UiColor)AppTheme.WithA(Colors.White, 0.35f), (UiColor)Colors.White)
					: (UiColor)Colors.White;
				((Control)_down).SetUiModulate(dim);
				((Control)_up).SetUiModulate(dim);
			}
			if (downDisabled != _lastDownDisabled)
			{
				_lastDownDisabled = downDisabled;
				_down.Disabled = downDisabled;
			}
			if (upDisabled != _lastUpDisabled)
			{
				_lastUpDisabled = upDisabled;
				_up.Disabled = upDisabled;
			}
		}

		/// <summary>
		/// Checks run in this order: no TimeWarp, locked controls, active descent, solo program
		/// hold, then whether a step up is possible. Each refusal except the first pushes a keyed
		/// alert.
		/// </summary>
		public void StepUp()
		{
			if (TimeWarp == null)
				return;
			if (TimeControlsLocked)
			{
				ExplainLockedControls();
				return;
			}
			// An orbit-tap descent owns the rate, so stepping up is refused while it runs.
			if (TimeWarp.OrbitTapDescentActive)
			{
				Alerts?.Push(BlockedChipId, Loc.T("Auto-warp is descending to your target"),
					AppTheme.Caution, lifetimeSeconds: 3f);
				return;
			}
			// The program hold applies only outside networked sessions and needs a world.
			if (Session?.IsNetworked != true
				&& World is { } solo
				&& ProgramWarpHold.Refuses(solo, TimeWarp.CommandedIndex, 1))
			{
				Alerts?.Push(BlockedChipId, ProgramWarpHold.Notice, AppTheme.Caution, lifetimeSeconds: 3f);
				return;
			}
			// A step that cannot be taken explains the cap instead; see the else branch.
			if (TimeWarp.CanStepUp)
			{
				InterstellarReadout readout = default;
				// Extreme travel needs a prompt: the active craft is between stars with no stellar
				// target, the next rate is at least 1e12×, and an interstellar readout exists for
				// it.
				if (!_extremeTravelConfirmed
					&& World is { HasActiveVessel: true } travel
					&& travel.Galaxy.IsInterstellar(travel.ActiveVesselId)
					&& travel.StellarTarget == null
					&& TimeWarp.RateAt(TimeWarp.CommandedIndex + 1) >= 1e12
					&& InterstellarReadout.TryFor(travel, travel.ActiveVessel, out readout))
				{
					// A prompt already open swallows further presses. The modal's Closed handler
					// clears the guard.
					if (_extremeTravelPrompt)
						return;
					_extremeTravelPrompt = true;
					var modal = UiModal.Confirm(
						GetTree().Root,
						Loc.T("Extreme travel"),
						JourneyTravelText.ExtremeWarp(TimeWarp.RateAt(TimeWarp.CommandedIndex + 1), readout),
						Loc.T("CONTINUE"),
						() =>
						{
							_extremeTravelConfirmed = true;
							StepUp();
						}, false);
					// CONTINUE sets the confirmation and calls StepUp again, which now skips the
					// prompt and takes the step.
					modal.Closed += () => _extremeTravelPrompt = false;
					return;
				}
				// The owner's step handler is preferred over stepping TimeWarp directly.
				if (StepRequested != null)
					StepRequested(1);
				else
					TimeWarp.PilotStep(1);
			}
			else
			{
				// Null reasons push nothing, for example a thrust cap while the active craft is
				// between stars.
				string reason = WithLoadLimit(BlockedStepUpReason());
				if (reason != null)
				{
					Alerts?.Push(BlockedChipId, reason, AppTheme.Caution, lifetimeSeconds: 3f);
				}
			}
		}

		/// <summary>
		/// Normalises the owner's load-limited rate through WarpRateText; null when no source is
		/// set or it yields nothing to show.
		/// </summary>
		private double? ShownLoadLimitedRate()
			=> WarpRateText.ShownHeldRate(LoadLimitedRate?.Invoke());

		/// <summary>
		/// Joins the cap reason with the rate at the current ceiling and any held rate; expects
		/// TimeWarp to be set.
		/// </summary>
		private string WithLoadLimit(string reason)
			=> WarpRateText.BlockedStepUp(reason, TimeWarp.RateAt(TimeWarp.EffectiveMaxIndex),
				ShownLoadLimitedRate());

		/// <summary>
		/// Same lock check as StepUp, but an impossible step down is ignored silently, since the
		/// button is already disabled then.
		/// </summary>
		private void StepDown()
		{
			if (TimeWarp == null)
				return;
			if (TimeControlsLocked)
			{
				ExplainLockedControls();
				return;
			}
			// Clearing the orbit-tap target happens only once the step is allowed, so a refused
			// press leaves the ride running.
			if (!TimeWarp.CanStepDown)
				return;
			// Dropping back from a tap ride hands command to the pilot; otherwise the revert arms
			// on the next frame and the press would never visibly take.
			if (World is { } world)
			{
				world.OrbitTapWarpTargetEvalTime = null;
				world.OrbitTapWarpTargetPrimaryRel = null;
				world.OrbitTapWarpTargetPrimaryId = null;
			}
			if (StepRequested != null)
				StepRequested(-1);
			else
				TimeWarp.PilotStep(-1);
		}

		/// <summary>What the pilot should be told about warp having slowed itself; null where nothing is said.</summary>
		private string AutoSlowText()
		{
			// Each cause maps to a fixed line except Hazard and Cap, which look at the world to
			// name the danger or the clamp.
			switch (TimeWarp.LastAutoSlowCause)
			{
				case WarpAutoSlowCause.Hazard:
				{
					string vesselId = TimeWarp.LastAutoSlowVesselId;
					Vessel vessel = vesselId == null ? null : World?.ById(vesselId);
					// A hazard on a craft other than the active one names that craft: atmosphere
					// means reentry, a black-hole primary means the event horizon, anything else
					// impact.
					if (vessel != null && vesselId != World?.ActiveVesselId)
					{
						string what = vessel.HazardPoint?.Kind == RailsHazardKind.Atmosphere
							? Loc.T("nears reentry")
							: vessel.PrimaryBody.IsBlackHole
								? Loc.T("nears the event horizon")
								: Loc.T("nears impact");
						return Loc.F("Warp reduced: {0} {1}", vessel.Name, what);
					}
					// Otherwise the body is the reported craft's primary, or the active craft's if
					// none was found.
					CelestialBody body = (vessel ?? World?.ActiveVessel)?.PrimaryBody;
					if (body?.IsBlackHole == true)
						return Loc.T("Warp reduced: approaching the event horizon");
					// No body, or an atmosphere top that is not above zero (NaN included), reads
					// as terrain.
					if (body == null || !(body.AtmosphereTopAltitude > 0))
						return Loc.T("Warp reduced: approaching terrain");
					return Loc.T("Warp reduced: approaching atmosphere");
				}
				case WarpAutoSlowCause.BodyBurn:
					return Loc.T("Warp reduced: burn point ahead");
				case WarpAutoSlowCause.SoiEntry:
					return Loc.T("Warp reduced: entering another world's gravity");
				case WarpAutoSlowCause.AtmosphereEntry:
					return Loc.T("Warp reset: entered atmosphere");
				case WarpAutoSlowCause.BrakePoint:
					return Loc.T("Warp reduced: time to brake");
				case WarpAutoSlowCause.BrakeDone:
					return Loc.T("Warp reduced: braking done, engine cut");
				case WarpAutoSlowCause.LowestSpeed:
					return Loc.T("Warp reduced: lowest speed reached");
				case WarpAutoSlowCause.BurnDone:
					return Loc.T("Warp reduced: burn done, engine cut");
				case WarpAutoSlowCause.CrewWaking:
					return Loc.T("Warp reduced: crew waking from hibernation");
				// Cap texts follow the clamp reason. A numeric clamp prefers naming another craft
				// over the active craft's own cause, and unlisted reasons give null.
				case WarpAutoSlowCause.Cap:
					return TimeWarp.ClampReason switch
					{
						TimeWarpClampReason.Surface => Loc.T("Warp capped: too close to terrain"),
						TimeWarpClampReason.Atmosphere => Loc.T("Warp capped: inside atmosphere"),
						TimeWarpClampReason.Numeric => NonActiveCapCulpritText() ?? ActiveCapCauseText(),
						TimeWarpClampReason.RailsWarpGated => LowAltitudeCapText(),
						TimeWarpClampReason.BodyDynamics => Loc.T("Warp capped: worlds nearby pull on each other"),
						TimeWarpClampReason.BodyApproach => ApproachText(),
						_ => null,
					};
				default:
					return null;
			}
		}

		/// <summary>
		/// The name is looked up in the solar system and localised. A missing or empty name falls
		/// back to the generic approach line.
		/// </summary>
		private string ApproachText()
		{
			string id = TimeWarp.ApproachBodyId;
			// Same id as last time returns the cached text without any lookup.
			if (id == _approachTextId)
				return _approachText;
			_approachTextId = id;
			string bodyName = id == null ? null : World?.SolarSystem.TryById(id)?.DisplayName;
			if (bodyName != null)
				bodyName = Loc.T(bodyName);
			_approachText = string.IsNullOrEmpty(bodyName)
				? Loc.T("Warp capped: approaching another world")
				: Loc.F("Warp capped: approaching {0}", bodyName);
			return _approachText;
		}

		/// <summary>
		/// Without a world, craft or active craft, the line names no body.
		/// </summary>
		private string LowAltitudeCapText()
		{
			if (World == null || World.Vessels.Count <= 0 || !World.HasActiveVessel)
				return Loc.T("Warp capped: too low for faster warp");
			string bodyName = Loc.T(World.ActiveVessel.PrimaryBody.DisplayName);
			return Loc.F("Warp capped: too close to {0} for faster warp", bodyName);
		}

		/// <summary>The flag that held the cap: the hint must name the thing stopping the warp.</summary>
		private string ActiveCapCauseText()
		{
			// Uses the first active report that holds the cap and carries a known flag. Flags are
			// checked in a fixed priority from perturbation through numeric integration; reports
			// with none of them are skipped.
			if (World != null)
				foreach (var report in WarpLimitInspector.Inspect(World))
				{
					// Non-active craft are handled by NonActiveCapCulpritText instead.
					if (!report.HoldsWarpCap || !report.IsActive)
						continue;
					if (report.Flags.Contains(WarpLimitFlag.Perturbation))
						return Loc.T("Warp capped: nearby worlds pull on your orbit");
					if (report.Flags.Contains(WarpLimitFlag.DegenerateOrbit))
						return Loc.T("Warp capped: no stable orbit yet");
					if (report.Flags.Contains(WarpLimitFlag.NearSurface))
						return Loc.T("Warp capped: too close to terrain");
					if (report.Flags.Contains(WarpLimitFlag.InAtmosphere))
						return Loc.T("Warp capped: inside atmosphere");
					if (report.Flags.Contains(WarpLimitFlag.ProgramWait))
						return Loc.T("Warp capped: program is waiting on a flight reading");
					// Wheels on a hull are named by the craft they could reach when one is found;
					// every other numeric cause maps through NumericCauseText.
					if (report.Flags.Contains(WarpLimitFlag.NumericIntegration))
					{
						if (report.NumericCause == ForcedIntegrationCause.WheelsOnHull)
						{
							Vessel deck = SurfaceContactResolver.WheelDeckInReach(World, report.Vessel);
							if (deck != null)
								return Loc.F("Warp capped: your wheels could reach {0}", CulpritLabel(deck));
						}
						return NumericCauseText(report.NumericCause);
					}
				}
			return Loc.T("Warp capped: your craft is not coasting freely");
		}

		/// <summary>
		/// Maps each forced-integration cause to its line; unknown causes get the generic
		/// not-coasting text.
		/// </summary>
		private static string NumericCauseText(ForcedIntegrationCause cause) => cause switch
		{
			ForcedIntegrationCause.JointMoving => Loc.T("Warp capped: a hinge, rotor or piston is still moving"),
			ForcedIntegrationCause.ServoMoving => Loc.T("Warp capped: a hinge, rotor or piston has not reached its set point"),
			ForcedIntegrationCause.Parachute => Loc.T("Warp capped: a parachute is open"),
			ForcedIntegrationCause.Tethered => Loc.T("Warp capped: a rope ties your craft to another"),
			ForcedIntegrationCause.WheelsOnHull => Loc.T("Warp capped: your wheels could reach another craft"),
			ForcedIntegrationCause.ClimbingLadder => Loc.T("Warp capped: holding a ladder"),
			ForcedIntegrationCause.PilotInput => Loc.T("Warp capped: RCS or joint controls are in use"),
			ForcedIntegrationCause.Water => Loc.T("Warp capped: in water"),
			ForcedIntegrationCause.Atmosphere => Loc.T("Warp capped: inside atmosphere"),
			ForcedIntegrationCause.NearSurface => Loc.T("Warp capped: too close to terrain"),
			ForcedIntegrationCause.NoGravity => Loc.T("Warp capped: your Disable gravity cheat is on"),
			_ => Loc.T("Warp capped: your craft is not coasting freely"),
		};

		/// <summary>
		/// Names the first non-active craft holding the cap, or returns null when every holder is
		/// the active craft.
		/// </summary>
		private string NonActiveCapCulpritText()
		{
			if (World == null)
				return null;
			// Only the first matching report counts; its label is built before its flags are
			// checked.
			foreach (VesselWarpReport report in WarpLimitInspector.Inspect(World))
			{
				if (!report.HoldsWarpCap || report.IsActive)
					continue;
				string label = CulpritLabel(report.Vessel);
				if (report.Flags.Contains(WarpLimitFlag.ProgramWait))
					return Loc.F("Warp capped: program on {0} is waiting on a flight reading", label);
				// A waiting program outranks thrust, and thrust outranks the generic not-coasting
				// line.
				for (int f = 0; f < report.Flags.Count; f++)
					if (report.Flags[f] == WarpLimitFlag.Thrusting)
						return Loc.F("Warp capped: {0} is still burning", label);
				return Loc.F("Warp capped: {0} is not coasting freely", label);
			}
			return null;
		}

		/// <summary>Name and distance when the craft shares the active craft's body, else the body it is at.</summary>
		private string CulpritLabel(Vessel vessel)
		{
			// With no active craft only the name is shown.
			string name = vessel.Name;
			Vessel active = World?.ActiveVessel;
			if (active == null)
				return name;
			// Bodies are matched by id. Distance is the length between the two state positions,
			// formatted by TelemetryText.
			if (vessel.PrimaryBody.Id == active.PrimaryBody.Id)
			{
				double distance = (vessel.State.Position - active.State.Position).Length;
				return Loc.F("{0} ({1} away)", name, TelemetryText.Length(distance));
			}
			return Loc.F("{0} (at {1})", name, Loc.T(vessel.PrimaryBody.DisplayName));
		}

		/// <summary>
		/// Maps the burn limit to its line. Automation, nearby craft and the default case build
		/// their text from the live world.
		/// </summary>
		private string BurnCapText(BurnWarpLimit limit) => limit switch
		{
			BurnWarpLimit.Vacuum => Loc.T("Warp capped: top warp for a burn in a star system"),
			BurnWarpLimit.Automation => AutomationBurnCapText(),
			BurnWarpLimit.CraftPhysics => Loc.T("Warp capped: a moving joint, open parachute or RCS in use"),
			BurnWarpLimit.NearbyCraft => NonActiveCapCulpritText() ?? Loc.T("Warp capped: another craft is not coasting freely"),
			BurnWarpLimit.Drill => Loc.T("Warp capped: drill is digging"),
			BurnWarpLimit.Sail => Loc.T("Warp capped: top warp while starlight pushes the sail"),
			_ => SurfaceBurnCapText(),
		};

		/// <summary>
		/// Names the running program only when the active craft has automation running and the name
		/// is not blank.
		/// </summary>
		private string AutomationBurnCapText()
		{
			Vessel active = World?.ActiveVessel;
			string name = active != null && active.HasActiveAutomation ? active.Autopilot.Name : null;
			return string.IsNullOrWhiteSpace(name)
				? Loc.T("Warp capped: a program is controlling this craft")
				: Loc.F("Warp capped: program {0} is controlling the craft (pause or take over to lift it)", name);
		}

		/// <summary>
		/// Atmosphere is reported when any active report is in atmosphere. Otherwise the line says
		/// burning or sailing, depending on whether the active craft is thrusting.
		/// </summary>
		private string SurfaceBurnCapText()
		{
			Vessel active = World?.ActiveVessel;
			if (active == null)
				return Loc.T("Warp capped: burning too close to a planet");
			string bodyName = Loc.T(active.PrimaryBody.DisplayName);
			foreach (VesselWarpReport report in WarpLimitInspector.Inspect(World))
				if (report.IsActive && report.Flags.Contains(WarpLimitFlag.InAtmosphere))
					return Loc.F("Warp capped: burning inside {0}'s atmosphere", bodyName);
			// Sailing covers the cap while not thrusting.
			string motion = VesselFuel.IsThrusting(active) ? Loc.T("burning") : Loc.T("sailing");
			return Loc.F("Warp capped: {0} too close to {1} for faster warp", motion, bodyName);
		}

		/// <summary>
		/// Builds the text for a refused step up. CachedCapReason and the refusal paths in StepUp
		/// share it.
		/// </summary>
		private string BlockedStepUpReason()
		{
			// Descent takes precedence over every clamp.
			if (TimeWarp.OrbitTapDescentActive)
				return Loc.T("Auto-warp is descending to your target");
			TimeWarpClampReason clamp = TimeWarp.ClampReason;
			// For a numeric clamp another craft is named first; failing that, the switch falls
			// through to the active craft's cause.
			if (clamp == TimeWarpClampReason.Numeric)
			{
				string culprit = NonActiveCapCulpritText();
				if (culprit != null)
					return culprit;
			}
			// A thrust clamp between stars gives null, so no alert is pushed. A missing burn limit
			// is treated as None, which gives the surface burn text. Any other reason reads as
			// already at maximum unless rails warp is blocked.
			return clamp switch
			{
				TimeWarpClampReason.Thrust => ActiveBetweenStars ? null : BurnCapText(TimeWarp.BurnLimit ?? BurnWarpLimit.None),
				TimeWarpClampReason.Surface => Loc.T("Warp capped: too close to terrain"),
				TimeWarpClampReason.Atmosphere => Loc.T("Warp capped: inside atmosphere"),
				TimeWarpClampReason.Numeric => ActiveCapCauseText(),
				TimeWarpClampReason.RailsWarpGated => LowAltitudeCapText(),
				TimeWarpClampReason.BodyDynamics => Loc.T("Warp capped: worlds nearby pull on each other"),
				TimeWarpClampReason.BodyApproach => ApproachText(),
				_ => TimeWarp.RailsWarpBlocked ? LowAltitudeCapText() : Loc.T("Already at maximum warp"),
			};
		}

		/// <summary>True when there are craft and the active one is between stars.</summary>
		private bool ActiveBetweenStars
		{
			get
			{
				// False with no world or no craft, before the galaxy is asked about the active
				// craft id.
				WorldState world = World;
				return world != null
					&& world.Vessels.Count > 0
					&& world.Galaxy.IsInterstellar(world.ActiveVesselId);
			}
		}
	}
}
