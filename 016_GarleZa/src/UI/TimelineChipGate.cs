using System;

namespace GarleZa.UI;

/// <summary>
/// Shows the timeline chip once the time gap has held at or above
/// <see cref="ShowFromSeconds"/> for <see cref="SettleSeconds"/> of wall time without a
/// warp step, and hides it when the gap drops below <see cref="HideBelowSeconds"/>.
/// </summary>
public sealed class TimelineChipGate
{
    /// <summary>The gap at or above which the chip starts settling in.</summary>
    public const double ShowFromSeconds = 3;

    /// <summary>The gap below which a shown chip hides.</summary>
    public const double HideBelowSeconds = 1.5;

    /// <summary>The wall time the gap must hold before the chip shows.</summary>
    public const double SettleSeconds = 2;

    double _heldSeconds;

    /// <summary>Whether the chip is shown.</summary>
    public bool Visible { get; private set; }

    /// <summary>Advances the gate by <paramref name="wallDt"/> and returns whether the chip shows.</summary>
    public bool Update(double gapSeconds, bool warpStepped, double wallDt)
    {
        // Once shown, only a gap under 1.5 s hides the chip. Warp steps and gaps from 1.5 to 3 s
        // keep it shown, so it does not flicker near the show threshold.
        if (Visible)
        {
            if (gapSeconds < HideBelowSeconds)
            {
                Visible = false;
                // Without this reset, the earlier held time would show the chip again on the next
                // qualifying update.
                _heldSeconds = 0;
            }
            return Visible;
        }
        // A warp step or a short gap restarts the settle time from zero.
        if (gapSeconds < ShowFromSeconds || warpStepped)
        {
            _heldSeconds = 0;
            return false;
        }
        // Negative wall time is ignored. With 0.5 s steps, the chip shows on the fourth
        // consecutive qualifying update.
        _heldSeconds += Math.Max(0, wallDt);
        if (_heldSeconds >= SettleSeconds)
            Visible = true;
        return Visible;
    }
}
