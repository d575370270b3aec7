using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.UI;

/// <summary>How long a stroke's pointer has stayed put: it restarts whenever the pointer leaves the
/// slop around the point it was held at.</summary>
internal struct StrokeHoldTimer
{
    private StrokePoint _anchor;
    private double _sinceMs;

    /// <summary>A new stroke holds at its first point from that point's time.</summary>
    public void Begin(ref StrokePoint first)
    {
        _anchor = first;
        _sinceMs = first.TimeMs;
    }

    /// <summary>A point farther than <paramref name="slopCells"/> from the held one starts a new hold there.</summary>
    public void Feed(ref StrokePoint point, double slopCells)
    {
        if (point.DistanceTo(_anchor) <= slopCells) return;
        _anchor = point;
        _sinceMs = point.TimeMs;
    }

    /// <summary>Milliseconds the pointer has stayed within the slop, as of <paramref name="nowMs"/>.</summary>
    public readonly double HeldMs(double nowMs) => nowMs - _sinceMs;

    /// <summary>Holds at <paramref name="point"/> from <paramref name="nowMs"/>.</summary>
    public void Restart(ref StrokePoint point, double nowMs)
    {
        _anchor = point;
        _sinceMs = nowMs;
    }
}
