/*
 * Lays out a single row of text parts taken from the most recent Show call. Each part is measured
 * with the theme fonts, and then only as many leading groups as fit the maximum width are kept;
 * _Draw walks just those parts with the same gaps. A group is one part plus the parts after it, up
 * to the next part marked as a group start. Measure has to run before Fit because Fit reads
 * _widths by index, and both run again when the theme deck changes. Touch input goes through a
 * gesture tracker, and a finished tap plays a click and raises Tapped.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>Single-row phone navigation readout: parts separated by space alone,
/// and a tap anywhere on the strip asks for details.</summary>
public partial class HudNavStrip : Control, ITouchHitArea
{
    private const float PadX = 10f, GroupGap = 12f, PartGap = 4f;

    private readonly HudTouchGesture _gesture = new();
    private readonly List<NavStripPart> _parts = new();
    private readonly List<float> _widths = new();
    /// <summary>
    /// _revision starts at -1, so the first Show with any non-negative revision is accepted;
    /// _shownParts counts the leading parts that are drawn.
    /// </summary>
    private int _revision = -1, _shownParts;
    private float _naturalWidth;
    private float _maximumWidthPx;
    private float _minimumWidthPx;
    internal Action? Tapped;

    /// <summary>Lower layout bound, reported through the control's minimum size.</summary>
    public float MinimumWidthPx
    {
        get => _minimumWidthPx;
        set
        {
            value = Mathf.Max(0f, value);
            if (Mathf.IsEqualApprox(_minimumWidthPx, value)) return;
            _minimumWidthPx = value;
            UpdateMinimumSize();
        }
    }

    /// <summary>Upper layout bound: only whole groups of parts that fit within it are shown,
    /// and the natural width never exceeds it.</summary>
    public float MaximumWidthPx
    {
        get => _maximumWidthPx;
        set
        {
            // A negative value is clamped to zero, and zero means no upper bound, because Fit then
            // uses an infinite budget.
            value = Mathf.Max(0f, value);
            if (Mathf.IsEqualApprox(_maximumWidthPx, value)) return;
            _maximumWidthPx = value;
            Fit();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        ClipContents = true;
        TooltipText = Loc.T("Navigation: tap for details");
    }

    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        Measure();
        Fit();
    }

    public void Show(IReadOnlyList<NavStripPart> parts, int revision)
    {
        // A repeated revision skips all work, so the caller must change the revision whenever the
        // parts change.
        if (revision == _revision) return;
        _revision = revision;
        _parts.Clear();
        for (int i = 0; i < parts.Count; i++)
            _parts.Add(parts[i]);
        Measure();
        Fit();
    }
    public bool HasLine => _parts.Count > 0;

    private static int ValueSize => AppTheme.Deck.FontSize(14);
    private static int CaptionSize => AppTheme.Deck.FontSize(12);

    private static Font FontOf(NavStripPart part) =>
        part.Caption ? AppTheme.HudFont : AppTheme.HudBoldFont;

    private static int SizeOf(NavStripPart part) => part.Caption ? CaptionSize : ValueSize;

    private void Measure()
    {
        _widths.Clear();
        foreach (NavStripPart part in _parts)
            _widths.Add(FontOf(part).GetStringSize(part.Text, HorizontalAlignment.Left, -1,
                SizeOf(part)).X);
    }

    private float GapBefore(int index) =>
        index == 0 ? 0f : AppTheme.Deck.S(_parts[index].GroupStart ? GroupGap : PartGap);

    private void Fit()
    {
        float edge = AppTheme.Deck.S(PadX), width = edge * 2f;
        int shown = 0;
        float budget = _maximumWidthPx > 0f ? _maximumWidthPx : float.PositiveInfinity;
        int index = 0;
        while (index < _parts.Count)
        {
            // The part at index always opens the group, and bite stops at the next part marked
            // GroupStart.
            int bite = index + 1;
            while (bite < _parts.Count && !_parts[bite].GroupStart) bite++;
            float group = 0f;
            for (int j = index; j < bite; j++) group += GapBefore(j) + _widths[j];
            // The first group is always taken even if it overflows, so a non-empty list shows at
            // least one group. Example, assuming S returns its input: padding makes 20, a group of
            // width 40 brings it to 60, and a next group of gap 12 plus width 30 would make 102,
            // which exceeds a budget of 100, so one group is shown.
            if (shown > 0 && width + group > budget) break;
            width += group;
            shown = bite;
            index = bite;
        }
        _shownParts = shown;
        // Min only takes effect when the first group alone overflows the maximum, and Ceil keeps
        // the width in whole pixels.
        _naturalWidth = Mathf.Ceil(_maximumWidthPx > 0f
            ? Mathf.Min(width, _maximumWidthPx) : width);
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>
    /// The width is the larger of the fitted width and the minimum, and the height comes from a
    /// fixed 36 passed to the dense touch height.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(Mathf.Max(_naturalWidth,
        Mathf.Ceil(_minimumWidthPx)),
        Mathf.Ceil(AppTheme.DenseTouchHeight(36f)));
    public override bool _HasPoint(Vector2 point) => Hits(point);
    bool ITouchHitArea.HitsLocal(Vector2 local) => _HasPoint(local);
    private bool Hits(Vector2 local)
    {
        // The hit area is widened only vertically, by the slop above and below; horizontally it
        // stays inside the bounds.
        float slop = AppTheme.DenseTouchSlop(Size.Y);
        return local.X >= 0f && local.X < Size.X
            && local.Y >= -slop && local.Y < Size.Y + slop;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down: AcceptEvent(); QueueRedraw(); break;
            case HudTouchGesture.Phase.Move: AcceptEvent(); break;
            case HudTouchGesture.Phase.Up:
                AcceptEvent(); QueueRedraw();
                // Only an Up phase that the tracker judges a tap plays the click and raises
                // Tapped.
                if (_gesture.WasTap) { UiAudio.Instance?.PlayClick(); Tapped?.Invoke(); }
                break;
        }
    }

    public override void _Notification(int what)
    {
        // Drops any press in progress when the strip leaves the tree or becomes hidden, since no
        // Up event may arrive after that.
        if (what == NotificationExitTree || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
            _gesture.Cancel();
    }

    public override void _Draw()
    {
        Rect2 rectangle = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        DeckChrome.Frame(this, rectangle, AppTheme.Deck.Glass, AppTheme.Deck.Line);
        // While a press is active, a second frame fill is drawn over the first.
        if (_gesture.Active)
            DeckChrome.Frame(this, rectangle, AppTheme.Deck.PressLift, Colors.Transparent);

        // All parts share one baseline centred for the bold value size, so captions sit on the
        // same line as values.
        float baseline = Mathf.Round(DeckChrome.CenteredBaseline(
            AppTheme.HudBoldFont, ValueSize, rectangle.Position.Y, rectangle.Size.Y));
        float x = rectangle.Position.X + AppTheme.Deck.S(PadX);
        for (int k = 0; k < _shownParts && k < _parts.Count; k++)
        {
            NavStripPart part = _parts[k];
            x += GapBefore(k);
            DrawString(FontOf(part), new Vector2(Mathf.Round(x), baseline), part.Text,
                HorizontalAlignment.Left, -1, SizeOf(part), part.Color);
            x += _widths[k];
        }
    }
}
