using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public sealed class EvaPartTakenEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    public required string PartName { get; init; }

    public required Vec2D WorldPosition { get; init; }

    /// <summary>
    /// Not required; false unless set.
    /// </summary>
    public bool WasActive { get; init; }
}

public sealed class EvaPartPlacedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    public required string PartInstanceId { get; init; }

    public required string PartName { get; init; }

    /// <summary>
    /// Moved and Staged default to false when not set.
    /// </summary>
    public bool Moved { get; init; }

    public bool Staged { get; init; }

    public required Vec2D WorldPosition { get; init; }

    public bool WasActive { get; init; }
}

public sealed class EvaPartDroppedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string LooseVesselId { get; init; }

    public required string PartName { get; init; }

    public required Vec2D WorldPosition { get; init; }

    public bool WasActive { get; init; }
}

public sealed class EvaItemMovedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    public required string PartName { get; init; }

    public bool Stored { get; init; }

    public bool WasActive { get; init; }
}

public sealed class EvaBuildRefusedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required EvaBuildOp Op { get; init; }

    public required EvaBuildRefusal Refusal { get; init; }

    /// <summary>
    /// Op sequence number, as on the weld record; zero when not set.
    /// </summary>
    public int Sequence { get; init; }

    public bool WasActive { get; init; }
}

/// <summary>
/// A craft reshaped by an EVA build operation.
/// </summary>
public sealed class EvaCraftReshapedEvent : SimEvent, IActiveVesselScopedEvent, IVesselOriginShiftEvent
{
    public required string VesselId { get; init; }

    /// <summary>
    /// Required, so every reshape states how the vessel's origin moved.
    /// </summary>
    public required Vec2D OriginShift { get; init; }

    public bool WasActive { get; init; }

    /// <summary>
    /// Every persisted part created by the attach op covered by this event.
    /// </summary>
    public IReadOnlyList<string> AddedPartIds { get; init; } = Array.Empty<string>();
}

public sealed class EvaWeldedEvent : SimEvent, IActiveVesselScopedEvent
{
    /// <summary>The welded vessel.</summary>
    public required string VesselId { get; init; }

    /// <summary>The vessels the materials came from.</summary>
    public IReadOnlyCollection<string> SupplyVesselIds { get; init; } = Array.Empty<string>();

    /// <summary>How many parts actually persisted.</summary>
    public int PartCount { get; init; }

    /// <summary>How many parts were planned.</summary>
    public int Planned { get; init; }

    /// <summary>
    /// The bill before payment; Spent holds what was actually paid out of it.
    /// </summary>
    public Colony.MaterialBill Cost { get; init; }

    /// <summary>What was actually paid; a portion (or none) of Cost.</summary>
    public Colony.MaterialBill Spent { get; init; }

    /// <summary>True when supply vessels paid the bill.</summary>
    public bool CratesPaid { get; init; }

    /// <summary>Op sequence number.</summary>
    public int Sequence { get; init; }

    /// <summary>The persisted parts, in op order.</summary>
    public IReadOnlyList<Colony.WeldMadePart> Made { get; init; } =
        Array.Empty<Colony.WeldMadePart>();

    public bool WasActive { get; init; }
}

/// <summary>
/// A parachute repacked by an EVA astronaut.
/// </summary>
public sealed class EvaParachuteRepackedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    public required string PartInstanceId { get; init; }

    public bool WasActive { get; init; }
}

/// <summary>
/// One EVA astronaut's refuel of a parked vessel.
/// </summary>
public sealed class ColonyRefueledEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required string TargetVesselId { get; init; }

    /// <summary>
    /// Not required, so zero when unset.
    /// </summary>
    public double Kg { get; init; }

    public bool WasActive { get; init; }
}

/// <summary>
/// One refused refuel.
/// </summary>
public sealed class ColonyRefuelRefusedEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required Colony.ColonyRefuelRefusal Refusal { get; init; }

    public bool WasActive { get; init; }
}

/// <summary>
/// One user-initiated resource transfer between storage parts.
/// </summary>
public sealed class ResourceTransferredEvent : SimEvent, IActiveVesselScopedEvent
{
    public required string VesselId { get; init; }

    public required TransferResource Kind { get; init; }

    /// <summary>Amount actually moved.</summary>
    public required double Quantity { get; init; }

    /// <summary>
    /// Required, unlike the inventory lists elsewhere that default to empty.
    /// </summary>
    public required IReadOnlyList<string> SourcePartIds { get; init; }

    public required IReadOnlyList<string> DestinationPartIds { get; init; }

    public bool WasActive { get; init; }
}
