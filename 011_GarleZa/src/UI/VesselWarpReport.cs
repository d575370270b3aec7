using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// One craft's part in the time-warp ceiling: what about it limits warp (<see cref="Flags"/>), why
/// it must be integrated step by step (<see cref="NumericCause"/>), and whether it is what holds the
/// warp cap right now. Made by <see cref="WarpLimitInspector.Inspect"/>.
/// </summary>
public sealed record VesselWarpReport(
    Vessel Vessel,
    bool IsActive,
    bool HoldsWarpCap,
    IReadOnlyList<WarpLimitFlag> Flags,
    ForcedIntegrationCause NumericCause);
