using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>One admitted edge from vessel control state into the exact encounter step at Tick.</summary>
internal readonly record struct ExecutedPilotTick(bool Present, ulong Tick, string VesselId,
    PilotControlAxes Axes, bool ThrottleEdited, double Throttle, ulong CommandId,
    PilotAction Action);
