namespace GarleZa.Net.Authority;

/// <summary>Exact seat/vessel/credential route.</summary>
internal readonly record struct ForwardedBinding(string PilotId, string VesselId, ulong Pilot, ulong Lease)
{ internal bool IsValid => ForwardedPilotInputCodec.ValidIdentifier(PilotId) && ForwardedPilotInputCodec.ValidIdentifier(VesselId)
    && Pilot != 0 && Lease != 0; }

/// <summary>One signed controls sample: axes are signed while throttle may be edited independently or held.
/// ThrottleTick is the actor tick at which ThrottleKnown last changed; old observations cannot overwrite it.</summary>
internal readonly record struct ForwardedPilotEntry(ForwardedBinding Binding, ulong Tick, PilotControlAxes Axes,
    bool ThrottleKnown, double Throttle, ulong ThrottleTick, ulong CommandId = 0,
    GarleZa.Core.Sim.PilotAction Action = default)
{
    /// <summary>Present control sample; throttle, when edited, is hostile floating-point input until accepted.</summary>
    internal static ForwardedPilotEntry Controls(in ForwardedBinding binding, ulong tick, in PilotControlAxes axes,
        bool throttleKnown, double throttle, ulong throttleTick)
        => new(binding, tick, axes, throttleKnown, throttleKnown ? throttle : 0.0,
            throttleKnown ? throttleTick : 0, 0, default);
    /// <summary>One sole-writer transition request. It is exact-once by CommandId, never a level/held flag.</summary>
    internal static ForwardedPilotEntry Command(in ForwardedBinding binding, ulong tick, ulong id,
        in GarleZa.Core.Sim.PilotAction action) => new(binding, tick, default, false, 0.0, 0, id, action);
    /// <summary>
    /// CommandId 0 marks a control sample, so command ids start at 1.
    /// </summary>
    internal bool IsCommand => CommandId != 0;
    /// <summary>
    /// A command carries no axes or throttle, so an entry is never both kinds, and ulong.MaxValue
    /// is not a usable id. Controls need a finite throttle in [0, 1] (NaN fails IsFinite) and a
    /// ThrottleTick no later than Tick. When throttle is unknown, both must be zero, as Controls
    /// produces.
    /// </summary>
    internal bool IsValid => Binding.IsValid && (IsCommand
        ? CommandId != ulong.MaxValue && Action.IsValid && ForwardedPilotInputCodec.Forwards(Action.Kind)
            && !ThrottleKnown && Throttle == 0 && ThrottleTick == 0 && Axes == default
        : Axes.IsValid && (ThrottleKnown
            ? double.IsFinite(Throttle) && Throttle is >= 0 and <= 1 && ThrottleTick <= Tick
            : Throttle == 0 && ThrottleTick == 0));
}
