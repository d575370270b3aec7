using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

public partial class AlertStack : Control
{
    /// <summary>
    /// Each value indexes one slot of _keepClear. The array is sized from the enum, so a new member
    /// gets its own slot.
    /// </summary>
    public enum KeepClearSource { TouchDeck, FailureMenu, HudEditBar, Procedure, Blackout }

    public float AdditionalTopInset;

    private readonly float[] _keepClear =
        new float[System.Enum.GetValues<KeepClearSource>().Length];

    private readonly Dictionary<string, ChipEntry> _chips = new();

    // Top-to-bottom order: untimed chips (action chips and persistent toasts)
    // first, then timed toasts, the newest timed toast at the top of its group.
    // A List<T> plus the id index keeps that order without LINQ.
    private readonly List<string> _orderedIds = new();

    // Per-chip scratch for one reposition pass, grown when needed and reused.
    private float[] _heights = new float[8];
    private float[] _tops = new float[8];
    private float[] _halfWidths = new float[8];

    private static readonly StringName FontName = new("font");
    private static readonly StringName FontSizeName = new("font_size");
    private static readonly StringName LineSpacingName = new("line_spacing");

    private float _keepClearBelowPx;
    private float _baseLaneTopPx;

    private const float SlideSeconds = 0.18f;
    private const float FadeOutSeconds = 1.0f;
    // Last sentence-cased text, keyed by the reference of its raw string.
    private string _lastRawText;
    private string _lastCaseText;

    // Recomputed from the viewport once per refresh rather than on every push.
    private float _laneTopPx;
    private float _laneBottomPx;
    private float _gapPx;
    private ulong _lastTickUsec;

    // Set by any HUD column wider than the top corners: the chip lane steps
    // clear of that column rather than assuming the top is empty. 0 until a
    // column registers one.
    private float _sideClearPx;
    private float _rightClearPx;

    // Each surface that should keep the stack below it registers its bottom
    // edge; the stack clears the lowest one, and a surface releases its claim
    // by registering 0.
    public void KeepClearBelow(KeepClearSource source, float bottomPx)
    {
        // Each source owns one slot. The lowest bottom wins, and slots left at 0 add nothing
        // because the max starts at 0.
        _keepClear[(int)source] = bottomPx;
        var nearest = 0F;
        for (var i = 0; i < _keepClear.Length; i++)
            nearest = Mathf.Max(nearest, _keepClear[i]);
        // Sub-pixel deltas and sources that never registered are not worth a full relayout.
        if (Mathf.Abs(nearest - _keepClearBelowPx) < 1F)
            return;
        _keepClearBelowPx = nearest;
        RefreshResponsiveLayout();
    }

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // A full-rect overlay that passes input through. Only chip buttons stop the mouse.
        MouseFilter = MouseFilterEnum.Ignore;
        // Always, so _Process keeps running while the tree is paused. The paused case then forces
        // dt to 0, which freezes the timers.
        ProcessMode = ProcessModeEnum.Always;
        RefreshResponsiveLayout();
    }

    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        // The chip lane sits below the HUD's top-corner row.
        float topRow;
        if (AppTheme.IsMobile && !AppTheme.IsPortrait)
        {
            // Compact phone layout delegates the top rectangle
            // to FlightHudRail.
            topRow = FlightHudRail.TopRowBottomPx();
        }
        else if (AppTheme.IsMobile)
        {
            // Example at S(1)=1 with a 20 px safe top: 174 on portrait phones, against 104 on
            // desktop.
            topRow = UiSafeArea.TopPx() + AppTheme.S(4) + AppTheme.S(150);
        }
        else
        {
            topRow = UiSafeArea.TopPx() + AppTheme.S(4) + AppTheme.S(80);
        }
        // AdditionalTopInset is added before scaling, so it is in unscaled units. It takes effect
        // only on the next refresh.
        _baseLaneTopPx = topRow + AppTheme.S(50 + AdditionalTopInset);
        _laneTopPx = LaneTopBelow(_keepClearBelowPx);
        _laneBottomPx = (float)AlertStackRules.LaneBottom(
            AppTheme.ViewportSize.Y,
            FlightHudRail.SplitColumns
                ? FlightControls.CentreBlockTopClearancePx(true)
                : FlightControls.CentralControlTopClearancePx(true),
            AppTheme.S(8), 0.42);
        _gapPx = AppTheme.S(6);
        // Geometry change - every chip follows.
        RepositionAll(false);
    }

    // Lane top: the base position, or just below the lowest registered surface.
    private float LaneTopBelow(float keepClearPx)
    {
        if (keepClearPx <= 0F)
            return _baseLaneTopPx;
        // Never above the base position. Example with S(8)=8: base 200 and surface bottom 250 give
        // 258, while a bottom of 150 gives 200.
        return Mathf.Max(_baseLaneTopPx, keepClearPx + AppTheme.S(8));
    }

    public (float LaneTopPx, float SideClearPx, float RightClearPx) SlotExcluding(KeepClearSource self)
    {
        // Same as the lane-top calculation but ignoring the caller's own claim, so a surface can
        // place itself without stacking below itself.
        var nearest = 0F;
        for (var i = 0; i < _keepClear.Length; i++)
            if (i != (int)self)
                nearest = Mathf.Max(nearest, _keepClear[i]);
        var (side, right) = HorizontalLane();
        return (LaneTopBelow(nearest), side, right);
    }

    // `lifetimeSeconds` set means a transient toast that fades and removes itself.
    public void Push(string id, string text, UiColor color, float? lifetimeSeconds,
        IReadOnlyList<ChipAction> actions = null, string lead = null)
    {
        if (!ReferenceEquals(text, _lastRawText))
        {
            _lastRawText = text;
            _lastCaseText = HudSentenceCase.Apply(text);
        }
        text = _lastCaseText;
        // Same id: the text is replaced and a given lifetime restarts the timer. A null lifetime
        // leaves the current timer as it is, so a timed toast stays timed. Colour, actions, lead
        // and stack position are kept.
        if (_chips.TryGetValue(id, out var existing))
        {
            if (existing.Label.Text != text)
            {
                existing.Label.Text = text;
                RepositionAll(false);
            }
            if (lifetimeSeconds is { } seconds)
                Restart(existing, seconds);
            return;
        }
        // Only timed pushes merge. A toast whose text matches an existing one restarts that chip's
        // timer, and the new id is never registered, so Has(id) stays false for it.
        if (lifetimeSeconds is { } restartSeconds && FindDuplicateToast(text) is { } duplicate)
        {
            Restart(duplicate, restartSeconds);
            return;
        }

        var entry = MakeChip(text, color, actions, lead);
        AddChild(entry.Node);
        entry.RemainingSeconds = lifetimeSeconds;
        _chips[id] = entry;

        // A new chip goes right after the untimed chips, above every older
        // timed toast.
        var insertAt = 0;
        for (var i = 0; i < _orderedIds.Count; i++)
            if (!_chips[_orderedIds[i]].RemainingSeconds.HasValue)
                insertAt++;
        _orderedIds.Insert(insertAt, id);

        DropOldestToastsPastCap();
        RepositionAll(true, entry);
    }

    private static void Restart(ChipEntry entry, float lifetimeSeconds)
    {
        entry.RemainingSeconds = lifetimeSeconds;
        // An overflowed chip must stay transparent. Otherwise a fade in progress is undone back to
        // full alpha.
        if (!entry.Overflow && entry.Node.Modulate.A < 1F)
            entry.Node.Modulate = new Color(1, 1, 1, 1);
    }

    private ChipEntry FindDuplicateToast(string text)
    {
        for (var i = 0; i < _orderedIds.Count; i++)
        {
            var entry = _chips[_orderedIds[i]];
            if (AlertStackRules.IsDuplicateToast(
                entry.RemainingSeconds.HasValue, entry.Label.Text, incomingIsTransient: true, text))
                return entry;
        }
        return null;
    }

    private void DropOldestToastsPastCap()
    {
        var toasts = 0;
        for (var i = 0; i < _orderedIds.Count; i++)
            if (_chips[_orderedIds[i]].RemainingSeconds.HasValue)
                toasts++;
        // Walks from the bottom, where the oldest timed toasts sit, so at most 2 timed toasts
        // survive. Untimed chips are never dropped. Going backwards keeps indices valid after
        // RemoveChip.
        for (var i = _orderedIds.Count - 1; i >= 0 && toasts > 2; i--)
        {
            if (!_chips[_orderedIds[i]].RemainingSeconds.HasValue)
                continue;
            RemoveChip(_orderedIds[i]);
            toasts--;
        }
    }

    private bool RemoveChip(string id)
    {
        if (!_chips.TryGetValue(id, out var entry))
            return false;
        // The tween is stopped before freeing, so it never writes to a queued node.
        entry.Tween?.Kill();
        entry.Node.QueueFree();
        _chips.Remove(id);
        _orderedIds.Remove(id);
        return true;
    }

    public void Remove(string id)
    {
        // An unknown id changes nothing and causes no relayout.
        if (RemoveChip(id))
            RepositionAll(true);
    }

    public bool Has(string id) => _chips.ContainsKey(id);

    // Only chips actually on screen: overflowed and hidden chips stay resident
    // but claim no space.
    public void CollectOccupiedRects(List<Rect2> into)
    {
        // A hidden stack adds nothing. The list is appended to, never cleared.
        if (!IsVisibleInTree())
            return;
        foreach (var entry in _chips.Values)
            if (!entry.Overflow && entry.Node.Visible)
                into.Add(entry.Node.GetGlobalRect());
    }

    // Rects of the visible untimed chips that carry action buttons.
    public void CollectPinnedActionRects(List<Rect2> into)
    {
        if (!IsVisibleInTree())
            return;
        foreach (var entry in _chips.Values)
            if (!entry.Overflow && entry.Node.Visible && entry.HasActions && !entry.RemainingSeconds.HasValue)
                into.Add(entry.Node.GetGlobalRect());
    }

    // Whether the point falls on a chip that claims the pointer for its actions.
    public bool IsPointOverActionChip(Vector2 point)
    {
        foreach (var entry in _chips.Values)
        {
            var rect = entry.Node.GetGlobalRect();
            if (AlertStackRules.ChipClaimsPointer(
                entry.HasActions, entry.Node.Modulate.A,
                rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y, point.X, point.Y))
                return true;
        }
        return false;
    }

    public override void _Process(double delta)
    {
        if (_chips.Count == 0)
        {
            // With no chips the clock still advances, so the first chip after an idle spell does
            // not lose its whole lifetime to one large dt.
            _lastTickUsec = Time.GetTicksUsec();
            return;
        }
        var now = Time.GetTicksUsec();
        var paused = GetTree().Paused;
        // Timers count real elapsed time, not the scaled frame delta, and hold still while the
        // tree is paused. The first tick after _lastTickUsec is 0 counts as no time.
        var dt = (_lastTickUsec == 0 || paused) ? 0F : (now - _lastTickUsec) / 1_000_000F;
        _lastTickUsec = now;

        var changed = false;
        // Backwards, so RemoveAt(i) does not skip the next entry. Expired chips leave in one pass
        // and are laid out once below.
        for (var i = _orderedIds.Count - 1; i >= 0; i--)
        {
            var id = _orderedIds[i];
            var entry = _chips[id];
            if (!(entry.RemainingSeconds is { } remaining))
                continue;
            var next = remaining - dt;
            if (next <= 0F)
            {
                entry.Tween?.Kill();
                entry.Node.QueueFree();
                _chips.Remove(id);
                _orderedIds.RemoveAt(i);
                changed = true;
            }
            else
            {
                entry.RemainingSeconds = next;
            }
        }
        if (changed)
            RepositionAll(true);

        foreach (var entry in _chips.Values)
        {
            var target = 1F;
            if (entry.Overflow)
                target = 0F;
            else if (entry.RemainingSeconds is { } seconds)
                if (seconds < FadeOutSeconds)
                    target = System.Math.Max(0.0f, seconds / FadeOutSeconds);
            var modulate = entry.Node.Modulate;
            // Only written when the alpha differs, so steady chips are not touched every frame.
            if (!Mathf.IsEqualApprox(modulate.A, target))
                entry.Node.Modulate = new Color(modulate.R, modulate.G, modulate.B, target);
        }
    }

    // One definition of "widest a chip may get" for both measurement and
    // layout, so the two cannot drift.
    private float MaxChipWidthPx()
    {
        var (leftX, rightX) = HorizontalLane();
        return Mathf.Min(rightX - leftX, AppTheme.S(560));
    }

    // x-range the stack may use this frame: from the safe-area left (or the
    // registered side column) through the safe-area right, or up to the
    // column reported as occupying the right edge. Falls back to the full
    // safe width when the cleared range would be too narrow.
    private (float LeftX, float RightX) HorizontalLane()
    {
        var (left, _, right, _) = UiSafeArea.InsetsPx();
        var inset = AppTheme.S(12);
        var leftX = left + inset;
        // Keeps the lane at least 1 px wide on very narrow viewports.
        var rightX = Mathf.Max(leftX + 1F, GetViewportRect().Size.X - right - inset);
        var sideClear = Mathf.Max(leftX, _sideClearPx);
        var rightClear = _rightClearPx > 0F ? Mathf.Min(rightX, _rightClearPx) : rightX;
        if (_sideClearPx > 0F && AppTheme.IsMobile)
        {
            // On phones, also stop short of the rail's right-hand instruments.
            rightClear = Mathf.Min(rightClear, GetViewportRect().Size.X - FlightHudRail.InstrumentRightInsetPx() - AppTheme.S(8));
        }
        // If clearing the columns leaves under S(120), the full safe width is used instead.
        if (rightClear - sideClear >= AppTheme.S(120))
            return (sideClear, rightClear);
        return (leftX, rightX);
    }

    // Anchor-offset shift putting a chip of `half` half-width centred on the
    // stack's own horizontal lane - the full width while nothing is registered,
    // else clear of what is.
    private float ChipShift(float half)
    {
        var (leftX, rightX) = HorizontalLane();
        // The chip stays centred on the viewport's middle when it fits there,
        // and is pushed inside the lane only as far as needed.
        var center = GetViewportRect().Size.X * 0.5F;
        // The max keeps the clamp range valid when the chip is wider than the lane; its left edge
        // then sits at leftX. Example: viewport 1000, lane 600 to 980, half 100: clamp(500, 700,
        // 880) gives 700, a shift of +200.
        var target = Mathf.Clamp(center, leftX + half, Mathf.Max(leftX + half, rightX - half));
        return target - center;
    }

    // A column too wide for the top corners claims the far end of the lane on
    // its side; 0 releases it, back to the full width.
    public void KeepClearSides(float leftEdgePx, float rightEdgePx = 0F)
    {
        // Changes under 1 px on both edges skip the full relayout.
        if (Mathf.Abs(leftEdgePx - _sideClearPx) < 1F && Mathf.Abs(rightEdgePx - _rightClearPx) < 1F)
            return;
        _sideClearPx = leftEdgePx;
        _rightClearPx = rightEdgePx;
        RefreshResponsiveLayout();
    }

    // Caps the label width and re-measures once, since the cap can change the
    // measured height too.
    private Vector2 MeasureChip(ChipEntry entry)
    {
        var maxWidth = MaxChipWidthPx();
        var natural = entry.Node.GetCombinedMinimumSize();
        if (natural.X <= maxWidth)
        {
            // The stateless half of the same rule: a short label
            // that no longer needs the wrap gives its width back rather than
            // holding whatever cap a longer label last forced.
            if (entry.Label.AutowrapMode != TextServer.AutowrapMode.Off)
            {
                entry.Label.AutowrapMode = TextServer.AutowrapMode.Off;
                entry.Label.CustomMinimumSize = new Vector2(0.0f, entry.Label.CustomMinimumSize.Y);
                natural = entry.Node.GetCombinedMinimumSize();
                if (natural.X <= maxWidth)
                    return natural;
            }
            else
            {
                return natural;
            }
        }

        // Chrome is everything in the chip besides the label, such as padding, lead glyph and
        // buttons. The label gets what the width cap leaves after it.
        var chrome = natural.X - entry.Label.GetCombinedMinimumSize().X;
        var labelWidth = (float)AlertStackRules.WrappedLabelWidth((double)maxWidth, (double)chrome, (double)AppTheme.S(60));
        // Written only on change, so repeat passes at the same width leave the label alone.
        if (entry.Label.AutowrapMode != TextServer.AutowrapMode.WordSmart)
            entry.Label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        if (!Mathf.IsEqualApprox(entry.Label.CustomMinimumSize.X, labelWidth))
            entry.Label.CustomMinimumSize = new Vector2(labelWidth, entry.Label.CustomMinimumSize.Y);
        var wrapped = entry.Node.GetCombinedMinimumSize();

        // The combined minimum size can under-report a wrapped label's height:
        // measure the text at the chosen width and make sure the chip is at
        // least tall enough for every line.
        var label = entry.Label;
        var font = label.GetThemeFont(FontName);
        var fontSize = label.GetThemeFontSize(FontSizeName);
        var staticHeight = label.GetCombinedMinimumSize().Y;
        var full = font.GetMultilineStringSize(
            label.Text, HorizontalAlignment.Left, width: labelWidth,
            fontSize: fontSize,
            brkFlags: TextServer.LineBreakFlag.Mandatory
                | TextServer.LineBreakFlag.WordBound
                | TextServer.LineBreakFlag.Adaptive,
            justificationFlags: TextServer.JustificationFlag.Kashida
                | TextServer.JustificationFlag.WordBound,
            direction: TextServer.Direction.Auto,
            orientation: TextServer.Orientation.Horizontal);
        // Example: measured height 58 and line height 20 round to 3 lines. With line_spacing 4
        // that is 3*20 + 2*4 = 68. The max(1) keeps a zero line height from dividing by zero.
        var lines = Mathf.Max(1, Mathf.RoundToInt(
            full.Y / Mathf.Max(1F, AppTheme.LayoutFont(font).GetHeight(fontSize))));
        var lineSpacing = label.GetThemeConstant(LineSpacingName);
        var exactTextHeight = lines * AppTheme.LayoutFont(font).GetHeight(fontSize) + (lines - 1) * lineSpacing;
        // Chip height is the chrome height plus the taller of the label's own minimum and the
        // exact text height. Example: 40 - 24 + 68 = 84.
        var size = Mathf.Max(
            wrapped.Y,
            wrapped.Y - staticHeight + Mathf.Max(staticHeight, exactTextHeight));
        // Width never exceeds the cap. Height is rounded up to whole pixels.
        return new Vector2(Mathf.Min(wrapped.X, maxWidth), Mathf.Ceil(size));
    }

    // Measures every chip, lays the lane out top to bottom, then moves each
    // chip to its slot with its own tween so no two chips fight over shared
    // offsets. The chip just pushed, and chips entering or leaving overflow,
    // snap into place instead.
    private void RepositionAll(bool animate, ChipEntry snap = null)
    {
        var count = _orderedIds.Count;
        if (count == 0)
            return;

        if (_heights.Length < count)
        {
            // The three arrays always have the same length. Only the first count entries are read,
            // and stale values beyond them are ignored.
            var newCount = Math.Max(count, _heights.Length * 2);
            _heights = new float[newCount];
            _tops = new float[newCount];
            _halfWidths = new float[newCount];
        }
        for (var i = 0; i < count; i++)
        {
            var natural = MeasureChip(_chips[_orderedIds[i]]);
            // At least 1 px each, so an empty chip still gets a slot and a width.
            _heights[i] = (float)Math.Max((double)natural.Y, 1.0);
            _halfWidths[i] = (float)Math.Max(natural.X * 0.5, 1.0);
        }

        // LayoutLane fills _tops and returns how many chips fit between lane top and bottom. The
        // rest overflow.
        var visibleCount = AlertStackRules.LayoutLane(
            new ReadOnlySpan<float>(_heights, 0, count),
            new Span<float>(_tops, 0, count),
            _laneTopPx, _laneBottomPx, _gapPx);

        for (var i = 0; i < count; i++)
        {
            var entry = _chips[_orderedIds[i]];
            var top = _tops[i];
            var bottom = top + _heights[i];
            var wasOverflow = entry.Overflow;
            // An overflowed chip stays in the lists and keeps its timer. It is only made
            // transparent and hidden until a later pass finds it room.
            entry.Overflow = i >= visibleCount;
            if (entry.Overflow && entry.Node.Modulate.A > 0F)
                entry.Node.Modulate = Colors.Transparent;
            // Visible must be the opposite of Overflow, so this writes only when the two disagree.
            if (entry.Node.Visible == entry.Overflow)
                entry.Node.Visible = !entry.Overflow;

            var shift = ChipShift(_halfWidths[i]);
            entry.Node.OffsetLeft = -_halfWidths[i] + shift;
            entry.Node.OffsetRight = _halfWidths[i] + shift;

            // Kill any in-flight motion on this chip and start its own from the
            // current offsets, rather than fighting another chip for the write
            // of a shared one.
            entry.Tween?.Kill();

            if (animate && entry != snap && !entry.Overflow && !wasOverflow)
            {
                var tween = entry.Node.CreateTween();
                tween.SetParallel();
                tween.SetTrans(Tween.TransitionType.Cubic);
                tween.SetEase(Tween.EaseType.Out);
                tween.SetIgnoreTimeScale(); // slides run at real-time speed
                tween.TweenProperty(entry.Node, "offset_top", (double)top, SlideSeconds);
                tween.TweenProperty(entry.Node, "offset_bottom", (double)bottom, SlideSeconds);
                entry.Tween = tween;
            }
            else
            {
                entry.Node.OffsetTop = top;
                entry.Node.OffsetBottom = bottom;
                // Cleared so a later Kill does not act on a tween from an earlier pass.
                entry.Tween = null;
            }
        }
    }

    private static ChipEntry MakeChip(string text, UiColor color, IReadOnlyList<ChipAction> actions,
        string lead = null)
    {
        // Mouse passes through: a chip must not eat input meant for the world.
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The max(0.01) keeps a zero scale from dividing by zero.
        panel.AddUiStyleboxOverride("panel", UiKit.RoundBox(AppTheme.Deck.Glass, AppTheme.Deck.Line, 1,
            cornerRadius: AppTheme.Deck.S(10) / Math.Max(0.01f, AppTheme.S(1)), marginX: AppTheme.Deck.S(5) / Math.Max(0.01f, AppTheme.S(1))));

        var label = UiKit.MonoLabel(text, 11, DeckTone.Of(color));
        label.AddThemeFontOverride("font", AppTheme.HudFont);
        // 14px deck size.
        label.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(14));
        // No outline on chip text.
        label.AddThemeConstantOverride("outline_size", 0);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // Centred and unwrapped by default; MeasureChip turns wrapping on when
        // the text is wider than the lane allows.
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.Off;

        if (!string.IsNullOrEmpty(lead))
        {
            var leadRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            leadRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
            // Lead glyph in bold cyan ahead of the message.
            var glyph = new Label { Text = lead, MouseFilter = MouseFilterEnum.Ignore };
            glyph.AddThemeFontOverride("font", AppTheme.HudBoldFont);
            glyph.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(14));
            glyph.AddUiColorOverride("font_color", AppTheme.Deck.Cyan);
            // Keeps the glyph on the first line when the message wraps to several.
            glyph.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            leadRow.AddChild(glyph);
            label.HorizontalAlignment = HorizontalAlignment.Left;
            // The message left-aligns and fills the rest of the row.
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            leadRow.AddChild(label);
            panel.AddChild(leadRow);
        }
        else
        {
            panel.AddChild(label);
        }

        if (actions == null || actions.Count == 0)
        {
            SetChipAnchors(panel);
            return new ChipEntry { Node = panel, Label = label };
        }

        // Action chips: the pill and its buttons share one row inside a
        // transparent holder.
        var holder = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        holder.AddUiStyleboxOverride("panel", AppTheme.Empty());
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Fill lets the pill match the height of the buttons beside it.
        panel.SizeFlagsVertical = SizeFlags.Fill;
        row.AddChild(panel);
        foreach (var action in actions)
            row.AddChild(MakeChipButton(action.Label, action.OnPressed));
        holder.AddChild(row);
        SetChipAnchors(holder);
        return new ChipEntry { Node = holder, Label = label, HasActions = true };
    }

    // Anchored at the horizontal centre of the top edge, so the offsets set in
    // RepositionAll give the chip its width and position.
    private static void SetChipAnchors(Control node)
    {
        node.AnchorLeft = 0.5F;
        node.AnchorRight = 0.5F;
        node.AnchorTop = 0F;
        node.AnchorBottom = 0F;
    }

    // A DeckKey button that runs the action on tap.
    private static BaseButton MakeChipButton(string text, Action onPressed)
    {
        // Stop, unlike the rest of the chip, so the buttons alone take input.
        var button = new DeckKey { Text = text, Touch = AppTheme.IsMobile, MouseFilter = MouseFilterEnum.Stop };
        TouchTapHandler.Attach(button, () => onPressed());
        return button;
    }

    private sealed class ChipEntry
    {
        /// <summary>
        /// Node is the holder for action chips and the pill otherwise. Label is always the message
        /// label. A null RemainingSeconds marks an untimed chip.
        /// </summary>
        public required PanelContainer Node;
        public required Label Label;
        public Tween Tween;
        public float? RemainingSeconds;
        public bool HasActions;
        public bool Overflow;
    }

    public readonly record struct ChipAction(string Label, Action OnPressed);
}
