using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// The planet's battery badge: a button whose face is drawn entirely by
/// <c>BatteryBadgePainter</c>. Every frame it polls the injected battery
/// state, rounds the charge to a whole percentage and redraws only when that
/// percentage or the isolated flag changes. Hovering switches the outline to
/// the strong line colour.
/// </summary>
public sealed partial class BatteryBadgeButton : Button
{
    /// <summary>
    /// Injected: the last stored joules, the capacity and whether an isolated
    /// network is present. When unset the badge reads as empty and not isolated.
    /// </summary>
    public Func<(double LastJoules, double Capacity, bool IsolatedPresent)> ReadState;

    /// <summary>
    /// Raised when the badge is tapped.
    /// </summary>
    public Action Tapped;

    /// <summary>
    /// Starts outside 0–100 so the first _Process always differs and forces the initial draw.
    /// </summary>
    private int _lastPct = -1;
    private bool _lastIsolated;

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.None;
        // Stylebox-empty: the painter owns every pixel.
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            this.AddUiStyleboxOverride(state, new StyleBoxEmpty());
        CustomMinimumSize = BatteryBadgePainter.BodySizeFor(AppTheme.Deck.S(18), false);
        TouchTapHandler.Attach(this, () => Tapped?.Invoke());
        // Hover changes only the outline colour, which _Process never detects, so redraw here.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    public override void _Process(double delta)
    {
        var (last, cap, isolated) = ReadState?.Invoke() ?? (0d, 0d, false);
        // Zero or negative capacity reads as 0% rather than being divided by; the clamp keeps
        // 0–100, e.g. 1500 J of 1000 shows 100, 333 J of 1000 shows 33.
        var pct = cap > 0 ? (int)System.Math.Round(System.Math.Clamp(last / cap, 0d, 1d) * 100d) : 0;
        if (pct == _lastPct && isolated == _lastIsolated) return;
        _lastPct = pct; _lastIsolated = isolated;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Drawn from the cached values, so the face matches the last polled state.
        var isolated = _lastIsolated;
        var fill = _lastPct / 100f;
        var rect = new Rect2(Vector2.Zero, Size);
        BatteryBadgePainter.Draw(
            this, rect,
            fill,
            IsHovered() ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line, 1f,
            isolated: isolated);
    }
}
