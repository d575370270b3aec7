namespace GarleZa.Core.Maths;

/// <summary>
/// Decides whether leaving the map belongs to a vessel switch. The first switch opens a window of
/// <see cref="WindowSeconds"/>, a vessel command in between disqualifies it, and the map exit consumes it.
/// </summary>
public struct MapSwitchTransitionGate
{
    public const double WindowSeconds = 10;
    private double _firstSwitchSeconds;
    private bool _disqualified;

    public bool HasSwitch { get; private set; }

    public bool RegisterSwitch(double nowSeconds)
    {
        // Later switches do not restart the window; it runs from the first switch.
        if (HasSwitch || !double.IsFinite(nowSeconds)) return false;
        HasSwitch = true; _disqualified = false; _firstSwitchSeconds = nowSeconds;
        return true;
    }

    public void RegisterVesselCommand()
    {
        // A command made before any switch has no effect.
        if (HasSwitch) _disqualified = true;
    }

    public bool ConsumeOnMapExit(double nowSeconds)
    {
        // age ≥ 0 rejects a clock that has gone backwards. The gate is reset whatever the answer,
        // so each switch answers only one exit.
        var age = nowSeconds - _firstSwitchSeconds;
        var result = HasSwitch && !_disqualified && double.IsFinite(nowSeconds)
            && age >= 0 && age <= WindowSeconds;
        Reset();
        return result;
    }

    public void Reset()
    {
        HasSwitch = false; _disqualified = false; _firstSwitchSeconds = 0;
    }
}
