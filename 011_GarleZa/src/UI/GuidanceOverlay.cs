/*
 * Shows one mission guidance step at a time in a small on-screen panel. The step is chosen by
 * scanning the mission's phases in order for the first step that is neither completed nor ruled
 * out by IsApplicable. A host-supplied interruption step takes priority over that search, and a
 * fallback step fills in when the search finds nothing. The host wires in focus targets,
 * completion tests, insets and obstacle rects through delegate fields, which _Process polls about
 * every 0.1 s. Each completion path adds ids to CompletedStepIds, raises OnCompleted and then
 * calls Advance, which re-picks the step. Two layouts exist: the default card, and a DeckStyle
 * procedure that lists nearby steps of the current phase and can move its column into an external
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Missions;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>Touch-first guided overlay: one small panel advances one mission step at a time.</summary>
public partial class GuidanceOverlay : Control
{
	/// <summary>
	/// RefreshProcedureSteps lists at most two steps before and four after the current one; with
	/// the current step at index 5 of 12, rows 3 through 9 are shown.
	/// </summary>
	private const int StepWindowBefore = 2;
	private const int StepWindowAfter = 4;

	/// <summary>
	/// Must be assigned before the node is ready, because _Ready calls Advance, which walks
	/// Mission.Phases.
	/// </summary>
	public MissionDef Mission = null!;
	public double SolarSystemScale = 1.0;
	/// <summary>
	/// Ids of finished steps. The next step is decided by the order of phases and steps in Mission,
	/// not by the order ids were added.
	/// </summary>
	public HashSet<string> CompletedStepIds = new ();
	/// <summary>
	/// Read when a step becomes current (and by ShowsStep), so changing it only takes effect on the
	/// next transition; pinned steps ignore it.
	/// </summary>
	public bool CardHidden;

	/// <summary>
	/// Returns the focus target's global rect, used for the ring and for keeping the panel clear of
	/// it; queried on each transition and each poll.
	/// </summary>
	public Func<GuidanceStepDef, Rect2?>? ResolveFocus;
	public Func<GuidanceStepDef, BaseButton?>? ResolveFocusButton;
	/// <summary>
	/// IsComplete is polled for the current step only. Each call site tests IsApplicable with "==
	/// false" or "?? true", so leaving it null treats every step as applicable.
	/// </summary>
	public Func<GuidanceStepDef, bool>? IsComplete;
	public Func<GuidanceStepDef, bool>? IsApplicable;
	/// <summary>
	/// Consulted only when no mission step is pending. A fallback step is never completed by this
	/// overlay, and Advance is retried on each poll while one is showing.
	/// </summary>
	public Func<GuidanceStepDef?>? ResolveFallback;
	/// <summary>
	/// A non-null result preempts both mission and fallback steps until it returns null again.
	/// </summary>
	public Func<GuidanceStepDef?>? ResolveInterruption;
	/// <summary>
	/// Receives the panel's global rect; a true result hides the panel host without changing the
	/// current step.
	/// </summary>
	public Func<Rect2, bool>? IsPanelOccluded;
	/// <summary>
	/// Pins the panel to the left inset edge and also turns off the sideways dodge away from the
	/// focus rect.
	/// </summary>
	public bool AnchorLeft;
	public Action<GuidanceStepDef>? OnCompleted;
	public Action<GuidanceStepDef?>? OnCurrentChanged;
	/// <summary>
	/// These resolvers return pixels and override LeftInset and RightInset, which are unscaled
	/// values passed through AppTheme.S.
	/// </summary>
	public Func<float>? ResolveRightInsetPixels;
	public Func<float>? ResolveLeftInsetPixels;
	public Func<float?>? ResolveTopPixels;
	/// <summary>
	/// True marks a focus rect that follows a world object; LayoutPanel then leaves the panel's x
	/// alone instead of stepping it aside.
	/// </summary>
	public Func<GuidanceStepDef, bool>? FocusTracksWorld;
	/// <summary>
	/// All avoid rects are global; LayoutPanel converts them to local space and grows each by S(8)
	/// before testing overlap.
	/// </summary>
	public Func<Rect2?>? ResolveAvoidRect;
	public Func<Rect2?>? ResolveSecondaryAvoidRect;
	public Func<Rect2?>? ResolveBottomAvoidRect;
	public GuidanceStepDef? CurrentStep => _current;
	/// <summary>
	/// Gates the focus-button lookup, so a hidden overlay pulses no button.
	/// </summary>
	public bool FocusVisible => _current != null && IsVisibleInTree();
	/// <summary>
	/// Null before the node is ready or while the overlay or its panel host is hidden.
	/// </summary>
	public Rect2? PanelGlobalRect => IsNodeReady() && Visible && _panelHost.Visible
		? _panel.GetGlobalRect()
		: null;
	public float LeftInset;
	public float RightInset;
	public float TopInset;
	/// <summary>
	/// Unscaled width cap for the panel on compact or mobile landscape screens; other layouts cap
	/// at 340.
	/// </summary>
	public float ShortLandscapeWidth = 210f;
	public bool PreferLeftOnShortLandscape;

	private Control _panelHost = null!;
	private Container _panel = null!;
	private VBoxContainer _column = null!;
	private HBoxContainer _header = null!;
	private Label _eyebrow = null!;
	private Label _title = null!;
	private Label _body = null!;
	private BaseButton _skipButton = null!;
	private BaseButton _ackButton = null!;
	/// <summary>
	/// Created only on the DeckStyle path, and only if OnCoastAction was set before _Ready.
	/// </summary>
	private DeckKey? _coastButton;
	public Func<string?>? ResolveCoastActionLabel;
	public Action? OnCoastAction;
	private BaseButton _collapseButton = null!;
	/// <summary>
	/// Raw toggle state; layout reads it through EffectiveCollapsed, which can override it.
	/// </summary>
	private bool _collapsed;
	private GuidanceStepDef? _current;
	private BaseButton? _focusButton;
	private GuidanceButtonPulse? _buttonPulse;
	/// <summary>
	/// Reused buffer holding the applicable steps of the current step's phase.
	/// </summary>
	private readonly List<GuidanceStepDef> _phaseSteps = new ();

	/// <summary>
	/// Builds either the deck procedure or the default card under a pass-through host control. It
	/// then hooks LayoutPanel to Resized and picks the first step.
	/// </summary>
	public override void _Ready()
	{
		AppTheme.ApplyTo(this);
		AddToGroup("responsive_ui");
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Ignore lets touches pass through the full-rect overlay; only buttons switched to Stop
		// catch input.
		MouseFilter = MouseFilterEnum.Ignore;
		_panelHost = new Control { MouseFilter = MouseFilterEnum.Ignore };
		AddChild(_panelHost);
		// The deck path returns early and calls SyncHosting itself, because a WindowHost or
		// WindowHosting assigned before ready returned without effect.
		if (DeckStyle)
		{
			BuildProcedure();
			Resized += LayoutPanel;
			Advance();
			SyncHosting();
			return;
		}
		_panel = UiKit.Card(18f, 14f);
		_panel.MouseFilter = MouseFilterEnum.Ignore;
		_column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		// Compact or mobile gets a 150-unit column and otherwise 260, scaled; RefreshControlSizing
		// repeats this calculation when the theme changes.
		var panelWidth = AppTheme.S(AppTheme.IsCompact || AppTheme.IsMobile ? 150 : 260);
		_column.CustomMinimumSize = new Vector2(panelWidth, 0f);
		_column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(5)));
		_panel.AddChild(_column);

		_header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_eyebrow = UiKit.MonoLabel(Loc.T("MISSION CONTROL"), 11, AppTheme.AccentBright);
		_eyebrow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_header.AddChild(_eyebrow);
		_skipButton = UiKit.TextButton(Loc.T("SKIP"), color: AppTheme.TextSecondary);
		_skipButton.MouseFilter = MouseFilterEnum.Stop;
		TouchTapHandler.Attach(_skipButton, SkipCurrent);
		// Skip and OK stay hidden until ApplyCurrent shows them for optional or acknowledge steps.
		_skipButton.Visible = false;
		_header.AddChild(_skipButton);
		_ackButton = UiKit.TextButton("OK", color: AppTheme.AccentBright);
		_ackButton.MouseFilter = MouseFilterEnum.Stop;
		TouchTapHandler.Attach(_ackButton, AcknowledgeCurrent);
		_ackButton.Visible = false;
		_header.AddChild(_ackButton);
		_collapseButton = UiKit.PlainIconButton(LucideIcons.ChevronsUp, null, 26f);
		_collapseButton.MouseFilter = MouseFilterEnum.Stop;
		TouchTapHandler.Attach(_collapseButton, ToggleCollapsed);
		_collapseButton.Visible = AppTheme.IsMobile;
		_header.AddChild(_collapseButton);
		_column.AddChild(_header);

		_title = UiKit.MonoLabel("", 14, AppTheme.TextPrimary);
		_title.CustomMinimumSize = new Vector2(panelWidth, 0f);
		_title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_column.AddChild(_title);
		_body = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
		_body.CustomMinimumSize = new Vector2(panelWidth, 0f);
		_body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_column.AddChild(_body);
		_panelHost.AddChild(_panel);
		Resized += LayoutPanel;
		// Runs after every label exists, since Advance reaches ApplyText through ApplyCurrent.
		Advance();
	}

	/// <summary>
	/// With no step, only the interruption check runs, once per frame. Otherwise occlusion is
	/// synced every frame and the remaining work is throttled by the accumulator.
	/// </summary>
	public override void _Process(double delta)
	{
		if (_current == null)
		{
			if (ResolveInterruption?.Invoke() != null)
				Advance();
			return;
		}
		SyncPanelVisibility();
		// At 60 fps, six frames pass before the accumulator reaches 0.1 and the poll body runs.
		_pollAccumulator += delta;
		if (_pollAccumulator < 0.1)
			return;
		_pollAccumulator = 0.0;

		if (_coastButton is not null)
		{
			var coast = ResolveCoastActionLabel?.Invoke();
			_coastButton.Visible = coast is not null && !_collapsed;
			if (coast is not null)
				_coastButton.Text = Loc.T(coast);
		}

		var interruption = ResolveInterruption?.Invoke();
		// During an interruption, Advance keeps the prompt up and the poll stops here. On the
		// first poll after it clears, _interrupted is still set, so Advance restores the regular
		// step and polling goes on unless no step remains.
		if (interruption != null || _interrupted)
		{
			Advance();
			if (interruption != null || _current == null)
				return;
		}

		// Re-resolve the focus target; the highlighted control's rect can move,
		// so refresh the ring + panel placement when it shifts.
		var newFocus = ResolveFocus?.Invoke(_current);
		UpdateFocusButton();
		var newAvoid = ResolveAvoidRect?.Invoke();
		var newSecondaryAvoid = ResolveSecondaryAvoidRect?.Invoke();
		var newBottomAvoid = ResolveBottomAvoidRect?.Invoke();
		// Layout reruns only when one of the four rects has changed since the last poll.
		if (newFocus != _focusRect || newAvoid != _avoidRect || newSecondaryAvoid != _secondaryAvoidRect || newBottomAvoid != _bottomAvoidRect)
		{
			_focusRect = newFocus;
			_avoidRect = newAvoid;
			_secondaryAvoidRect = newSecondaryAvoid;
			_bottomAvoidRect = newBottomAvoid;
			LayoutPanel();
		}

		// Redraw on every poll so the ring follows a moving focus rect.
		QueueRedraw();
		// A fallback is never auto-completed. Advance is rerun so a mission step that becomes
		// applicable replaces it; Advance returns early if the same fallback still wins.
		if (_currentIsFallback)
		{
			Advance();
			return;
		}
		// A null IsComplete makes "!= true" hold, so steps then finish only through the explicit
		// completion methods.
		if (IsComplete?.Invoke(_current) != true)
			return;
		CompleteCurrent();
	}

	/// <summary>
	/// The ring is drawn only when no focus button is being pulsed. The global rect is shifted into
	/// local space by subtracting GlobalPosition and grown by S(5).
	/// </summary>
	public override void _Draw()
	{
		if (_focusButton == null)
		{
			if (_focusRect is not Rect2 focus)
				return;
			var local = new Rect2(focus.Position - GlobalPosition, focus.Size).Grow(AppTheme.S(5));
			if (DeckStyle)
			{
				// The deck ring is snapped and framed twice, the second frame inset by one
				// hairline.
				var ring = DeckChrome.Snap(this, local);
				DeckChrome.Frame(this, ring, Colors.Transparent, AppTheme.Deck.Magenta);
				DeckChrome.Frame(this, ring.Grow(-AppTheme.Deck.Hairline), Colors.Transparent, AppTheme.Deck.Magenta);
				return;
			}
			DrawStyleBox(UiKit.RoundBox(Colors.Transparent, AppTheme.AccentBright, 2, 0f, 0f, null, 0f, 2f), local);
		}
	}

	/// <summary>
	/// Priority order: an interruption, then the first pending applicable step in phase order, then
	/// the fallback, otherwise null, which hides the overlay.
	/// </summary>
	private void Advance()
	{
		// Interruptions are checked on every advance: completing a step re-enters
		// Advance synchronously, and the next step must not show while a blocking
		// prompt is up.
		var interruption = ResolveInterruption?.Invoke();
		if (interruption != null)
		{
			// The collapse state resets only on entering an interruption, so the prompt first
			// appears expanded.
			if (!_interrupted)
				_collapsed = false;
			_interrupted = true;
			// A repeat of the same interruption id causes no transition, so focus and text are not
			// rebuilt on every poll.
			if (_current?.Id != interruption.Id)
				TransitionTo(interruption, true);
			return;
		}
		_interrupted = false;

		GuidanceStepDef? next = null;
		foreach (var phase in Mission.Phases)
		{
			foreach (var step in phase.GuidanceSteps)
			{
				// Within a phase the first match wins; phases later in Mission are searched only
				// if this one has nothing pending.
				if (CompletedStepIds.Contains(step.Id) || IsApplicable?.Invoke(step) == false)
					continue;
				next = step;
				break;
			}
			if (next != null)
				break;
		}
		var nextIsFallback = false;
		if (next == null)
		{
			next = ResolveFallback?.Invoke();
			nextIsFallback = next != null;
		}
		// No change when both the id and the fallback flag match; two nulls also match, so an
		// overlay that is already empty stays idle.
		if (_current?.Id == next?.Id && _currentIsFallback == nextIsFallback)
			return;
		TransitionTo(next, nextIsFallback);
	}

	/// <summary>
	/// The old pulse and rect are cleared before the new step applies, so nothing from the previous
	/// step carries over. The button is resolved afterwards because FocusVisible depends on
	/// _current.
	/// </summary>
	private void TransitionTo(GuidanceStepDef? next, bool isFallback)
	{
		ClearFocusButton();
		_focusRect = null;
		ApplyCurrent(next, isFallback);
		UpdateFocusButton();
		QueueRedraw();
	}

	/// <summary>
	/// Stores the step, resolves its focus rect and refreshes the text, buttons and listeners; a
	/// null step hides the whole overlay and notifies with null.
	/// </summary>
	private void ApplyCurrent(GuidanceStepDef? next, bool isFallback)
	{
		_current = next;
		_currentIsFallback = isFallback;
		_focusRect = next == null ? null : ResolveFocus?.Invoke(next);
		if (next == null)
		{
			Visible = false;
			OnCurrentChanged?.Invoke(null);
			QueueRedraw();
			return;
		}
		// A pinned step overrides CardHidden.
		Visible = !CardHidden || next.Pinned;
		// Reset the content key so the next layout pass reapplies the header and body arrangement.
		_lastContentKey = null;
		ApplyText(next);
		if (DeckStyle)
			RefreshProcedureSteps();
		// Fallback steps never offer skip or OK. Re-enabling here undoes the disabling done by
		// CompleteCurrent.
		_skipButton.Visible = !isFallback && next.Optional;
		_ackButton.Visible = !isFallback && next.Acknowledge;
		_skipButton.Disabled = false;
		_ackButton.Disabled = false;
		OnCurrentChanged?.Invoke(next);
		QueueRedraw();
		// Deferred so the new label text has been measured before the panel is sized.
		CallDeferred(nameof(LayoutPanel));
	}

	/// <summary>
	/// A resolved button is kept only while it is valid, visible in the tree and enabled; otherwise
	/// the ring is drawn around the focus rect instead.
	/// </summary>
	private void UpdateFocusButton()
	{
		var next = FocusVisible ? ResolveFocusButton?.Invoke(_current!) : null;
		// Drop a button that was freed, hidden or disabled.
		if (next is not null)
		{
			if (!GodotObject.IsInstanceValid(next) || !next.IsVisibleInTree() || next.Disabled)
				next = null;
		}
		// An unchanged button keeps its existing pulse rather than restarting it.
		if (next == _focusButton)
			return;
		ClearFocusButton();
		_focusButton = next;
		if (next != null)
			_buttonPulse = GuidanceButtonPulse.Attach(this, next);
		QueueRedraw();
	}

	/// <summary>
	/// IsInstanceValid also returns false for null, so this is safe to call when no pulse exists.
	/// </summary>
	private void ClearFocusButton()
	{
		if (GodotObject.IsInstanceValid(_buttonPulse))
		{
			_buttonPulse.Hide();
			_buttonPulse.GetParent()?.RemoveChild(_buttonPulse);
			_buttonPulse.QueueFree();
		}
		_buttonPulse = null;
		_focusButton = null;
	}

	/// <summary>
	/// Removes the pulse so it does not stay attached after this overlay leaves the tree.
	/// </summary>
	public override void _ExitTree() => ClearFocusButton();

	/// <summary>
	/// Completes any step by id, not only the current one. Returns false if the id is already done
	/// or not found in any phase; otherwise it records the id, raises OnCompleted and re-picks.
	/// </summary>
	public bool CompleteStep(string stepId)
	{
		if (CompletedStepIds.Contains(stepId))
			return false;
		foreach (var phase in Mission.Phases)
		{
			foreach (var step in phase.GuidanceSteps)
			{
				if (step.Id != stepId)
					continue;
				CompletedStepIds.Add(step.Id);
				OnCompleted?.Invoke(step);
				Advance();
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// CompletionKey falls back to FocusKey; a step with no CompletionKey and a FocusKey of "burn"
	/// completes on the action "burn". CompleteStep runs only when the keys match.
	/// </summary>
	public bool CompleteCurrentForAction(string actionKey)
	{
		if (_current == null || _currentIsFallback)
			return false;
		return (_current.CompletionKey ?? _current.FocusKey) == actionKey && CompleteStep(_current.Id);
	}

	/// <summary>
	/// Marks every pending applicable optional step across all phases, then advances once, so
	/// intermediate steps never show.
	/// </summary>
	public void CompleteOptionalSteps()
	{
		var changed = false;
		foreach (var phase in Mission.Phases)
		{
			foreach (var step in phase.GuidanceSteps)
			{
				if (!step.Optional || CompletedStepIds.Contains(step.Id) || IsApplicable?.Invoke(step) == false)
					continue;
				CompletedStepIds.Add(step.Id);
				OnCompleted?.Invoke(step);
				changed = true;
			}
		}
		if (changed)
			Advance();
	}

	/// <summary>
	/// Batch-completes every pending applicable step whose IsComplete already holds; with
	/// IsComplete null nothing is marked.
	/// </summary>
	public void CompleteSatisfiedSteps()
	{
		var changed = false;
		foreach (var phase in Mission.Phases)
		{
			foreach (var step in phase.GuidanceSteps)
			{
				if (CompletedStepIds.Contains(step.Id) || IsApplicable?.Invoke(step) == false || IsComplete?.Invoke(step) != true)
					continue;
				CompletedStepIds.Add(step.Id);
				OnCompleted?.Invoke(step);
				changed = true;
			}
		}
		if (changed)
			Advance();
	}

	/// <summary>Marks every step guiding the given panel control complete — used when the
	/// player uses that control some other way than the pulsed button itself.</summary>
	public void CompleteStepsWithFocus(GuidanceFocusKind focusKind)
	{
		var changed = false;
		foreach (var phase in Mission.Phases)
		{
			foreach (var step in phase.GuidanceSteps)
			{
				if (step.FocusKind != focusKind || CompletedStepIds.Contains(step.Id))
					continue;
				CompletedStepIds.Add(step.Id);
				OnCompleted?.Invoke(step);
				changed = true;
			}
		}
		if (changed)
			Advance();
	}

	/// <summary>
	/// Clears progress without raising any callback, then re-picks from the first phase.
	/// </summary>
	public void Restart()
	{
		CompletedStepIds.Clear();
		RefreshCurrent();
	}

	/// <summary>
	/// Zeroing the accumulator makes the next poll wait a full 0.1 s after this advance.
	/// </summary>
	public void RefreshCurrent()
	{
		_pollAccumulator = 0.0;
		Advance();
	}

	/// <summary>Re-runs the panel layout once the node is ready.</summary>
	public void RefreshLayout()
	{
		if (!IsNodeReady())
			return;
		LayoutPanel();
	}

	/// <summary>Viewport changes must re-project the exact current step; this is not
	/// a second guidance state machine and preserves existing checkpoints.</summary>
	public void RefreshResponsiveLayout()
	{
		// Re-applies the text because BodyFor picks its body variant from the current IsMobile
		// value.
		if (_current != null)
			ApplyText(_current);
		RefreshLayout();
	}

	private void ApplyText(GuidanceStepDef step)
	{
		// Both title and body are localized first and then passed through MissionScaleText with
		// the current scale and objectives.
		_title.Text = MissionScaleText.ForSolarSystemScale(Loc.T(step.Title), SolarSystemScale, Mission.Objectives);
		_body.Text = MissionScaleText.ForSolarSystemScale(Loc.T(step.BodyFor(AppTheme.IsMobile)), SolarSystemScale, Mission.Objectives);
	}

	/// <summary>
	/// The tuple key makes restyling run only when scale, compact or mobile changes; it also clears
	/// the content key so the arrangement is redone.
	/// </summary>
	private void RefreshControlSizing()
	{
		var key = (Scale: AppTheme.UiScale, Compact: AppTheme.IsCompact || AppTheme.IsMobile, Mobile: AppTheme.IsMobile);
		if (_styleKey == key)
			return;
		_styleKey = key;
		if (DeckStyle)
		{
			RefreshProcedureSizing(key.Compact, key.Mobile);
			return;
		}
		var panelWidth = AppTheme.S(key.Compact ? 150 : 260);
		_column.CustomMinimumSize = new Vector2(panelWidth, 0f);
		_column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(5)));
		_title.CustomMinimumSize = new Vector2(panelWidth, 0f);
		_body.CustomMinimumSize = new Vector2(panelWidth, 0f);
		UiKit.ApplyMonoLabel(_eyebrow, 11, AppTheme.AccentBright);
		UiKit.ApplyMonoLabel(_title, 14, AppTheme.TextPrimary);
		UiKit.ApplySansLabel(_body, 13, AppTheme.TextPrimary);
		UiKit.ApplyTextButton((Button)_skipButton, AppTheme.TextSecondary);
		UiKit.ApplyPlainIconButton((Button)_collapseButton, 26f);
		_collapseButton.Visible = key.Mobile;
		UiKit.ApplyCardStyle((PanelContainer)_panel, 18f, 14f);
		_lastContentKey = null;
	}

	/// <summary>
	/// Disabling the buttons blocks a second tap until ApplyCurrent re-enables them. OnCompleted
	/// fires only if the id was newly added, while Advance runs either way.
	/// </summary>
	private void CompleteCurrent()
	{
		if (_current == null || _currentIsFallback)
			return;
		var step = _current;
		var added = CompletedStepIds.Add(step.Id);
		_skipButton.Disabled = true;
		_ackButton.Disabled = true;
		if (added)
			OnCompleted?.Invoke(step);
		Advance();
	}

	/// <summary>
	/// Collapse applies only on mobile or in DeckStyle, and never while the column is hosted in a
	/// window.
	/// </summary>
	private bool EffectiveCollapsed => !HostedInWindow && _collapsed && (AppTheme.IsMobile || DeckStyle);

	private void ToggleCollapsed()
	{
		_collapsed = !_collapsed;
		// Deferred so the layout pass sees settled visibility changes.
		CallDeferred(nameof(LayoutPanel));
	}

	/// <summary>
	/// Guards against a tap on a stale button after the step changed.
	/// </summary>
	private void SkipCurrent()
	{
		if (_current?.Optional != true)
			return;
		CompleteCurrent();
	}

	private void AcknowledgeCurrent()
	{
		if (_current?.Acknowledge != true)
			return;
		CompleteCurrent();
	}

	/// <summary>
	/// Counts only enabled buttons that are visible in the tree, and returns false while the
	/// overlay itself is hidden or not ready.
	/// </summary>
	public bool IsPointOverAction(Vector2 globalPoint)
	{
		if (!IsNodeReady() || !IsVisibleInTree())
			return false;
		return IsPointOverLiveButton(_skipButton, globalPoint)
			|| IsPointOverLiveButton(_ackButton, globalPoint)
			|| (_coastButton != null && IsPointOverLiveButton(_coastButton, globalPoint))
			|| IsPointOverLiveButton(_collapseButton, globalPoint);
	}

	private static bool IsPointOverLiveButton(BaseButton button, Vector2 globalPoint)
	{
		if (!button.Disabled && button.IsVisibleInTree())
			return button.GetGlobalRect().HasPoint(globalPoint);
		return false;
	}

	/// <summary>
	/// The header placement puts the body first so it expands beside the buttons. The column
	/// placement puts it right after the title, or after the header in DeckStyle, where the title
	/// sits inside the header.
	/// </summary>
	private void PlaceBody(bool inHeader)
	{
		Container parent = inHeader ? _header : _column;
		if (_body.GetParent() != parent)
			_body.Reparent(parent);
		if (inHeader)
			_header.MoveChild(_body, 0);
		else
			_column.MoveChild(_body, (DeckStyle ? _header.GetIndex() : _title.GetIndex()) + 1);
		_body.SizeFlagsHorizontal = inHeader ? SizeFlags.ExpandFill : SizeFlags.Fill;
		_body.SizeFlagsVertical = inHeader ? SizeFlags.ShrinkCenter : SizeFlags.Fill;
		// A zero minimum width lets the body share the header row; in the column it takes the
		// column width.
		_body.CustomMinimumSize = new Vector2(inHeader ? 0f : _column.CustomMinimumSize.X, 0f);
	}

	/// <summary>
	/// Skipped while window-hosted because SyncHosting owns the host's visibility then; otherwise
	/// visibility is written only when it changes.
	/// </summary>
	private void SyncPanelVisibility()
	{
		if (HostedInWindow)
			return;
		var visible = IsPanelOccluded?.Invoke(_panel.GetGlobalRect()) != true;
		if (_panelHost.Visible != visible)
			_panelHost.Visible = visible;
	}

	private void LayoutPanel()
	{
		RefreshControlSizing();
		// Until the overlay is at least S(120) wide, for example before its first resize, layout
		// retries on the next idle frame.
		if (Size.X < AppTheme.S(120))
		{
			CallDeferred(nameof(LayoutPanel));
			return;
		}
		var margin = AppTheme.S(10);
		var shortLandscape = (AppTheme.IsCompact || AppTheme.IsMobile) && !AppTheme.IsPortrait;
		var collapsed = EffectiveCollapsed;
		// The body moves into the header only for the default card on a short landscape screen
		// with the collapse button showing and no skip or OK button.
		var bodyInHeader = !DeckStyle && shortLandscape && _collapseButton.Visible && !_skipButton.Visible && !_ackButton.Visible;
		var contentKey = (Compact: shortLandscape, Collapsed: collapsed, BodyInHeader: bodyInHeader);
		// Visibility and placement are redone only when this key changes or has been reset to
		// null.
		if (_lastContentKey != contentKey)
		{
			_lastContentKey = contentKey;
			PlaceBody(bodyInHeader);
			_eyebrow.Visible = !shortLandscape && !DeckStyle;
			if (_steps is not null)
				_steps.Visible = !shortLandscape && !collapsed && _steps.GetChildCount() > 0;
			_title.Visible = DeckStyle || (!shortLandscape && !collapsed);
			if (DeckStyle)
				SyncProcedureHeader(collapsed);
			_body.Visible = !collapsed;
			if (_actions is not null)
				_actions.Visible = !collapsed && (_skipButton.Visible || _ackButton.Visible || _coastButton?.Visible == true);
			_body.AddThemeFontSizeOverride("font_size", DeckStyle ? AppTheme.Deck.FontSize(12) : AppTheme.FontSize(shortLandscape ? 12 : 13));
			SetCollapseGlyph(collapsed ? LucideIcons.ChevronsDown : LucideIcons.ChevronsUp);
		}

		var leftInset = ResolveLeftInsetPixels?.Invoke() ?? AppTheme.S(LeftInset);
		var rightInset = ResolveRightInsetPixels?.Invoke() ?? AppTheme.S(RightInset);
		// With Size.X 800, scale 1 and no insets: available is 780 and width is min(340, 780) =
		// 340.
		var available = Mathf.Max(AppTheme.S(120), Size.X - margin * 2f - leftInset - rightInset);
		var width = Mathf.Min(AppTheme.S(shortLandscape ? ShortLandscapeWidth : 340f), available);
		// The minimum size is cleared first so the combined minimum reflects only the content,
		// then the width is capped at that (but at least S(150)).
		if (collapsed)
		{
			_panel.CustomMinimumSize = Vector2.Zero;
			width = Mathf.Min(width, Mathf.Max(AppTheme.S(150), _panel.GetCombinedMinimumSize().X));
		}
		var minX = margin + leftInset;
		// Right-aligned example: 800 - 340 - 10 - 0 gives x = 450.
		var x = AnchorLeft || (shortLandscape && PreferLeftOnShortLandscape) ? minX : Size.X - width - margin - rightInset;
		var y = ResolveTopPixels?.Invoke() ?? UiSafeArea.TopPx() + AppTheme.S(64f + TopInset);
		_panel.CustomMinimumSize = new Vector2(width, 0f);
		var height = _panel.GetCombinedMinimumSize().Y;

		// Overlap with the primary avoid rect pushes the panel just below it.
		if (_avoidRect is Rect2 avoid)
		{
			var avoidLocal = new Rect2(avoid.Position - GlobalPosition, avoid.Size).Grow(AppTheme.S(8));
			if (new Rect2(new Vector2(x, y), new Vector2(width, height)).Intersects(avoidLocal))
				y = avoidLocal.End.Y + margin;
		}
		// If moving below the secondary rect runs into the bottom rect, the panel keeps its
		// previous y and moves to the right of the secondary rect.
		if (_secondaryAvoidRect is Rect2 secondary)
		{
			var secondaryLocal = new Rect2(secondary.Position - GlobalPosition, secondary.Size).Grow(AppTheme.S(8));
			if (new Rect2(new Vector2(x, y), new Vector2(width, height)).Intersects(secondaryLocal))
			{
				var previousY = y;
				y = secondaryLocal.End.Y + margin;
				if (_bottomAvoidRect is Rect2 bottom
					&& new Rect2(new Vector2(x, y), new Vector2(width, height)).Intersects(new Rect2(bottom.Position - GlobalPosition, bottom.Size).Grow(AppTheme.S(8))))
				{
					// Pushed down into the bottom obstacle: step beside the secondary one instead.
					x = secondaryLocal.End.X + margin;
					y = previousY;
				}
			}
		}
		// The sideways dodge applies only to focus rects narrower than half the overlay and not
		// tracking the world; the panel moves left of the focus but never past minX.
		if (!AnchorLeft && _focusRect is Rect2 focus && focus.Size.X < Size.X * 0.5f
			&& (_current == null || !(FocusTracksWorld?.Invoke(_current) ?? false)))
		{
			var focusLocal = new Rect2(focus.Position - GlobalPosition, focus.Size).Grow(AppTheme.S(8));
			if (new Rect2(new Vector2(x, y), new Vector2(width, height)).Intersects(focusLocal))
				x = Mathf.Max(minX, focusLocal.Position.X - width - margin);
		}
		// The Max keeps the upper bound at least minX on narrow screens, so Clamp gets a valid
		// range.
		x = Mathf.Clamp(x, minX, Mathf.Max(minX, Size.X - width - margin - rightInset));
		_panelHost.Position = new Vector2(x, y);
		_panel.Position = Vector2.Zero;
		// The host is S(2) taller than the panel it contains.
		_panelHost.Size = new Vector2(width, height + AppTheme.S(2));
		_panel.Size = new Vector2(width, height);
		// Re-checks occlusion against the rect just computed.
		SyncPanelVisibility();
	}

	/// <summary>
	/// Deck layout: a header holding the collapse key and title, then the body, the step list and a
	/// right-aligned action row. Each action key's VisibilityChanged reruns SyncActionRow, so the
	/// row disappears when no key is showing.
	/// </summary>
	private void BuildProcedure()
	{
		_panel = new DeckCard { Interactive = false, PadX = 10f, PadY = 8f };
		_column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_panel.AddChild(_column);

		_header = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_collapseButton = new DeckIconKey
		{
			Glyph = LucideIcons.X,
			Touch = AppTheme.IsMobile,
			TooltipText = Loc.T("Collapse procedure"),
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
		};
		TouchTapHandler.Attach(_collapseButton, ToggleCollapsed);
		_header.AddChild(_collapseButton);
		_title = new Label
		{
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_header.AddChild(_title);
		// A hidden placeholder, so shared layout code that toggles _eyebrow still has a node to
		// act on.
		_eyebrow = new Label { Visible = false };
		_header.AddChild(_eyebrow);
		_column.AddChild(_header);

		_body = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
		_column.AddChild(_body);
		_steps = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_column.AddChild(_steps);

		_actions = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.End };
		var skip = new DeckKey { Text = Loc.T("SKIP"), TooltipText = Loc.T("Skip this step"), Visible = false };
		_skipButton = skip;
		TouchTapHandler.Attach(skip, SkipCurrent);
		_actions.AddChild(skip);
		var ack = new DeckKey { Text = Loc.T("GOT IT"), Visible = false };
		_ackButton = ack;
		TouchTapHandler.Attach(ack, AcknowledgeCurrent);
		_actions.AddChild(ack);
		if (OnCoastAction != null)
		{
			_coastButton = new DeckKey
			{
				Text = Loc.T("COAST TO EVENT"),
				Visible = false,
				TooltipText = Loc.T("Use guarded time warp while coasting. Ignition or a hazard slows or stops warp."),
			};
			// The lambda reads OnCoastAction at tap time, so reassigning it later still takes
			// effect.
			TouchTapHandler.Attach(_coastButton, () => OnCoastAction?.Invoke());
			_actions.AddChild(_coastButton);
			_coastButton.VisibilityChanged += SyncActionRow;
		}
		_column.AddChild(_actions);
		_panelHost.AddChild(_panel);
		skip.VisibilityChanged += SyncActionRow;
		ack.VisibilityChanged += SyncActionRow;
		SyncActionRow();
	}

	/// <summary>
	/// When collapsed the title becomes a generic label instead of the step title; the collapse key
	/// is hidden while the column is hosted in a window.
	/// </summary>
	private void SyncProcedureHeader(bool collapsed)
	{
		_headerCollapsed = collapsed;
		_collapseButton.Visible = !HostedInWindow;
		_header.Visible = true;
		_title.Text = collapsed
			? Loc.T("Procedure")
			: _current == null ? "" : MissionScaleText.ForSolarSystemScale(Loc.T(_current.Title), SolarSystemScale, Mission.Objectives);
		if (_collapseButton is DeckIconKey deck)
		{
			deck.Glyph = collapsed ? LucideIcons.ChevronsDown : LucideIcons.X;
			deck.TooltipText = collapsed ? Loc.T("Show procedure") : Loc.T("Collapse procedure");
		}
	}

	/// <summary>
	/// Null forces the next LayoutPanel to reapply visibility and body placement.
	/// </summary>
	private (bool Compact, bool Collapsed, bool BodyInHeader)? _lastContentKey;
	/// <summary>
	/// Read in _Ready to choose the layout, so it must be set before the node enters the tree.
	/// </summary>
	public bool DeckStyle = false;
	private VBoxContainer? _steps;
	private HBoxContainer? _actions;
	private bool _headerCollapsed;

	/// <summary>The window that can host the step list. While <see cref="WindowHosting"/> is on,
	/// the column moves into it; otherwise the column stays in the panel. Wired by the owning layer.</summary>
	private Control? _windowHost;
	/// <summary>
	/// Setting a different host re-runs SyncHosting; assigning the same value again does nothing.
	/// </summary>
	public Control? WindowHost
	{
		get => _windowHost;
		set
		{
			if (_windowHost == value)
				return;
			_windowHost = value;
			SyncHosting();
		}
	}

	/// <summary>Whether the host window is showing the step list right now. False
	/// (the default) keeps the procedure inside this panel.</summary>
	private bool _windowHosting;
	public bool WindowHosting
	{
		get => _windowHosting;
		set
		{
			if (_windowHosting == value)
				return;
			_windowHosting = value;
			SyncHosting();
		}
	}

	/// <summary>True while the column lives inside the host window. <see cref="LayoutPanel"/>
	/// keys its placement off this, since the column no longer belongs to the panel.</summary>
	public bool HostedInWindow { get; private set; }

	/// <summary>Whether a step is currently on record — the owner's window visibility gate,
	/// the overlay twin of the panel's <c>Visible</c>.</summary>
	public bool ShowsStep => _current != null && (!CardHidden || _current.Pinned);

	bool _currentIsFallback, _interrupted;
	Rect2? _focusRect, _avoidRect, _secondaryAvoidRect, _bottomAvoidRect;
	double _pollAccumulator;
	(float Scale, bool Compact, bool Mobile)? _styleKey;

	/// <summary>Parents the column into the host window when one is wired AND showing;
	/// otherwise returns it to the panel. DeckStyle only — the legacy panel keeps the
	/// column inline.</summary>
	private void SyncHosting()
	{
		// A no-op before ready; the deck path of _Ready calls it once the widgets exist.
		if (!DeckStyle || !IsNodeReady() || _column is null)
			return;
		// The column moves out only when hosting is on and the window is still a valid object.
		Control? host = _windowHosting && _windowHost is not null && GodotObject.IsInstanceValid(_windowHost)
			? _windowHost : null;
		Control target = host ?? (Control)_panel;
		if (_column.GetParent() != target)
		{
			// Detaching before AddChild is needed because a node can have only one parent.
			_column.GetParent()?.RemoveChild(_column);
			target.AddChild(_column);
		}
		HostedInWindow = host is not null;
		// The in-panel card is hidden while its column lives in the window.
		_panelHost.Visible = !HostedInWindow;
		SyncProcedureHeader(_headerCollapsed);
		_lastContentKey = null;
		LayoutPanel();
		QueueRedraw();
	}

	/// <summary>
	/// Hides the action row when collapsed or when no skip, acknowledge or coast key is visible.
	/// </summary>
	private void SyncActionRow()
	{
		if (_actions is not null)
			_actions.Visible = !EffectiveCollapsed && (_skipButton.Visible || _ackButton.Visible || _coastButton?.Visible == true);
	}

	/// <summary>
	/// A deck key shows ChevronsDown when collapsed and X for anything else; the default button
	/// shows the glyph string as its text.
	/// </summary>
	private void SetCollapseGlyph(string glyph)
	{
		if (_collapseButton is DeckIconKey deck)
		{
			deck.Glyph = glyph == LucideIcons.ChevronsDown ? glyph : LucideIcons.X;
			return;
		}
		if (_collapseButton is Button text)
			text.Text = glyph;
	}

	private void RefreshProcedureSizing(bool compact, bool mobile)
	{
		// Deck column width: 170 scaled units when compact, 280 otherwise.
		var width = AppTheme.Deck.S(compact ? 170 : 280);
		_column!.CustomMinimumSize = new Vector2(width, 0f);
		_column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
		_header!.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
		_title!.CustomMinimumSize = Vector2.Zero;
		_body!.CustomMinimumSize = new Vector2(width, 0f);
		StyleText(_title, true, 14, AppTheme.Deck.Ink);
		StyleText(_body, false, 12, AppTheme.Deck.Title);
		_body.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(AppTheme.Deck.S(2)));
		if (_collapseButton is DeckIconKey deckCollapse)
			deckCollapse.Touch = mobile;
		foreach (var button in new BaseButton[] { _skipButton, _ackButton })
			if (button is DeckKey deckKey)
				deckKey.Touch = mobile;
		_actions?.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
		_steps?.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
		// Force the next layout pass to reapply content after rescaling.
		_lastContentKey = null;
		// Rebuilds the step rows because their label widths derive from the column width just
		// changed.
		if (_current is not null)
			RefreshProcedureSteps();
	}

	/// <summary>
	/// The token is passed through AppTheme.Deck.FontSize, and the outline is zeroed for flat text.
	/// </summary>
	private static void StyleText(Label label, bool bold, int token, Color color)
	{
		label.AddThemeFontOverride("font", bold ? AppTheme.HudBoldFont : AppTheme.HudFont);
		label.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(token));
		label.AddUiColorOverride("font_color", color);
		label.AddThemeConstantOverride("outline_size", 0);
	}

	/// <summary>
	/// Rebuilds the step list from scratch for the phase that contains the current step, keeping
	/// that phase's applicable steps in order.
	/// </summary>
	private void RefreshProcedureSteps()
	{
		if (_steps is null)
			return;
		foreach (Node child in _steps.GetChildren())
		{
			// Removing before QueueFree lets GetChildCount in LayoutPanel see an empty list
			// straight away.
			_steps.RemoveChild(child);
			child.QueueFree();
		}
		_phaseSteps.Clear();
		if (_current is null || _currentIsFallback)
		{
			_steps.Visible = false;
			return;
		}
		foreach (var phase in Mission.Phases)
		{
			// Only the first phase holding the current id is used; the break below stops the
			// search there.
			if (!phase.GuidanceSteps.Any(step => step.Id == _current.Id))
				continue;
			foreach (var step in phase.GuidanceSteps)
				if (IsApplicable?.Invoke(step) ?? true)
					_phaseSteps.Add(step);
			break;
		}
		var currentIndex = _phaseSteps.FindIndex(step => step.Id == _current.Id);
		// Hidden for single-step phases, or when the current step was filtered out as
		// inapplicable.
		if (_phaseSteps.Count < 2 || currentIndex < 0)
		{
			_steps.Visible = false;
			return;
		}
		// With currentIndex 1 and 10 steps: first is 0 and last is min(9, 5) = 5.
		var first = Mathf.Max(0, currentIndex - StepWindowBefore);
		var last = Mathf.Min(_phaseSteps.Count - 1, currentIndex + StepWindowAfter);
		_steps.AddChild(new DeckRule { Vertical = false });
		for (var index = first; index <= last; index++)
		{
			var step = _phaseSteps[index];
			var done = CompletedStepIds.Contains(step.Id);
			var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
			row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
			// The current step gets the current mark even if its id is already in
			// CompletedStepIds.
			row.AddChild(new DeckStepMark
			{
				Mark = index == currentIndex ? DeckStepMark.Kind.Current : done ? DeckStepMark.Kind.Done : DeckStepMark.Kind.Pending,
				SizeFlagsVertical = SizeFlags.ShrinkBegin,
			});
			// The label width leaves S(18) of the column width for the step mark.
			var label = new Label
			{
				CustomMinimumSize = new Vector2(_column!.CustomMinimumSize.X - AppTheme.Deck.S(18), 0f),
				Text = MissionScaleText.ForSolarSystemScale(Loc.T(step.Title), SolarSystemScale, Mission.Objectives),
				AutowrapMode = TextServer.AutowrapMode.WordSmart,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			// Cyan for the current step, the Unit color for done steps and the Label color for
			// pending ones.
			StyleText(label, false, 12, index == currentIndex ? AppTheme.Deck.Cyan : done ? AppTheme.Deck.Unit : AppTheme.Deck.Label);
			row.AddChild(label);
			_steps.AddChild(row);
		}
		_steps.Visible = true;
	}
}
