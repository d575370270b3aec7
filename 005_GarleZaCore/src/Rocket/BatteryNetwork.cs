using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// A vessel's powered network: the parts and batteries a command pod's cable reaches, with the
/// draws, torques and charge they add up to.
/// </summary>
public sealed class BatteryNetwork
{
    /// <summary>The element instance ids of every powered part.</summary>
    public required IReadOnlySet<string> PartInstanceIds { get; init; }

    /// <summary>
    /// The element instance ids of batteries only — <see cref="PartInstanceIds"/> also holds
    /// every other powered part.
    /// </summary>
    public required IReadOnlySet<string> BatteryInstanceIds { get; init; }

    /// <summary>
    /// The pools themselves: battery ids, capacity in kWh at each battery, in the same order,
    /// and each battery's seed charge.
    /// </summary>
    public required string[] BatteryIds { get; init; }
    /// <summary>
    /// Index-matched with BatteryIds: entry i is the capacity of battery BatteryIds[i], so these
    /// arrays must keep one length and one order.
    /// </summary>
    public required double[] BatteryCapacities { get; init; }
    /// <summary>
    /// Same indexing as BatteryIds; battery i's seed charge sits at i.
    /// </summary>
    public required double[] BatterySeedCharges { get; init; }

    /// <summary>Always-on house draw (kW) while the controller is on.</summary>
    public required double IdleDrawKw { get; init; }

    /// <summary>
    /// Summed reaction-wheel torque the command pod's cable reaches (N·m).
    /// Zero when the cable reaches no torque.
    /// </summary>
    public required double ReactionWheelTorqueNm { get; init; }

    /// <summary>
    /// Summed wheel drive torque the network's drive motors can apply (N·m). Zero for a vessel
    /// with no live drive wheel.
    /// </summary>
    public required double WheelDriveTorqueNm { get; init; }

    /// <summary>
    /// The crew cabins on the same cable, each with its instance id and its draw.
    /// Empty when the cable reaches no cabin.
    /// </summary>
    public required CrewCabin[] CrewCabins { get; init; }

    /// <summary>One connected cabin: its instance id and what it draws (kW) per seat.</summary>
    public readonly record struct CrewCabin(string InstanceId, double DrawKwPerSeat);

    /// <summary>The vessel's united battery pool (kWh) — zero when it has no batteries.</summary>
    public required double MaxChargeKwh { get; init; }

    /// <summary>The powered vessel's anchor element id.</summary>
    public required string AnchorId { get; init; }

    /// <summary>
    /// Lowest world Y (m, vehicle-up) over every element in the blueprint — powered or not, so a
    /// vessel whose powered tree is elevated is still judged by what's lowest on it.
    /// </summary>
    public required double LowestYMetres { get; init; }

    /// <summary>
    /// A battery's effective capacity: the def's ceiling scaled by the part's override capacity ratio.
    /// </summary>
    public static double EffectiveMaxChargeKwh(GridPart part, PartDef def)
        => def.MaxChargeKwh * TankTaperResolver.OverrideCapacityRatio(def, part);

    /// <summary>
    /// A wheel drive's effective motor torque — its def ceiling scaled by the part's wheel torque
    /// scale (clamped to 0–10), then by the override torque ratio
    /// (<see cref="TankTaperResolver.OverrideTorqueRatio"/>).
    /// </summary>
    public static double EffectiveWheelDriveTorqueNm(GridPart part, PartDef def) =>
        def.WheelDriveTorque * Math.Clamp(part.WheelTorqueScale, 0, 10) *
        TankTaperResolver.OverrideTorqueRatio(def, part);

    /// <summary>Switchable-command ids the connected parts carry; empty when there are none.</summary>
    public string[] SwitchableCommandIds { get; init; } = [];

    /// <summary>Idle kW each switchable command adds to <see cref="IdleDrawKw"/>.</summary>
    public double[] SwitchableCommandDrawKw { get; init; } = [];
}
