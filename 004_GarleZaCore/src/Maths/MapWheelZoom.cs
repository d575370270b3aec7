using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// The map's own smoothing of the mouse wheel: each notch eases in over a fixed <see cref="Duration"/>,
/// and notches inside that window compose into where they are heading rather than restarting from where
/// the motion happens to be.
/// </summary>
public sealed class MapWheelZoom
{
    private const double Duration = 0.12;

    private double _start;
    private double _last;
    private double _elapsed;

    public double Target { get; private set; }
    public bool Active { get; private set; }

    /// <summary>Adds a notch.</summary>
    public void Add(double current, double factor, double minimum, double maximum)
    {
        if (!double.IsFinite(current) || current <= 0 || !double.IsFinite(factor) || factor <= 0)
            return;
        // Compose onto Target only if nothing else moved the zoom since the last step and the
        // notch heads the same way. For example, with Target 50, current 80 and factor 0.8, the
        // new target is 40. A reversal starts from current.
        var fromTarget = Active && MatchesLast(current)
            && Math.Sign(Math.Log(factor)) == Math.Sign(Target - current);
        Target = Math.Clamp((fromTarget ? Target : current) * factor, minimum, maximum);
        _start = _last = current;
        _elapsed = 0;
        // A clamp that lands on current leaves nothing to animate.
        Active = Target != current;
    }

    /// <summary>Returns where the zoom has reached, progressing it by <paramref name="seconds"/> of clock.</summary>
    public double Step(double current, double seconds)
    {
        if (!Active) return current;
        // Something else changed the zoom, so the motion is abandoned rather than fought.
        if (!MatchesLast(current)) { Reset(); return current; }
        _elapsed = Math.Min(Duration, _elapsed + Math.Max(0, seconds));
        var p = _elapsed / Duration;
        var eased = 1 - (1 - p) * (1 - p) * (1 - p);
        // An ease-out cubic in log space. The last step lands exactly on Target.
        _last = _elapsed >= Duration ? Target : _start * Math.Exp(Math.Log(Target / _start) * eased);
        Active = _elapsed < Duration;
        return _last;
    }

    public void Reset() => Active = false;

    /// <summary>
    /// A relative tolerance, so it works at every scale.
    /// </summary>
    private bool MatchesLast(double current) => Math.Abs(current / _last - 1) < 1e-12;
}
