namespace GarleZa.Core.Sim;

/// <summary>
/// Vessel-level battery/ command-path power description. A vessel without battery capacity is
/// powered unless its command path needs a battery.
/// </summary>
public static class VesselPower
{
    public static bool HasElectricPower(Vessel vessel)
    {
        var state = vessel.State;
        // When battery capacity exists, stored charge alone decides, whatever the command path
        // needs.
        if (state.MaxChargeKwh > 0d)
        {
            return state.ChargeKwh > 0d;
        }

        var bp = vessel.Blueprint;
        // With no blueprint there is no command path to require a battery, so the vessel counts as
        // powered.
        if (bp is null)
        {
            return true;
        }

        return VesselBlueprintRuntimeInfo.Of(vessel, bp).CommandNeedsBattery == false;
    }

    /// <summary>True when the vessel has no battery capacity and its command path needs one.</summary>
    public static bool HasNoBatteryForCommand(Vessel vessel) =>
        vessel.State.MaxChargeKwh <= 0d && !HasElectricPower(vessel);

    /// <summary>True when the vessel has no electric power.</summary>
    public static bool IsBlackedOut(Vessel vessel) => !HasElectricPower(vessel);
}
