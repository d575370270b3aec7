/*
 * Sets out vessel kinds, map icons, debris handling and world incident kinds, with small
 * interfaces for active-vessel-scoped events, origin shifts, vessel candidates and physics pose
 * queries. The pose interface works in body-local coordinates for the centre of mass, part centres
 * and part rectangle corners.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public enum VesselKind
{
    Player,
    Debris,
    Asteroid,
    Astronaut,
    // Kinds the multiplayer and flight code rule out by name; nothing in this version makes them.
    Surface, OrbitCensus, Telescope, GuestCopy, Thrown, Creation, Enemy, Pod, SpaceStation, Missile, Spaceplane, Weapon, Attachment,
}

public enum VesselMapIcon
{
    Arrow,
    Circle,
    Diamond,
    Square,
    Triangle,
}

public enum DebrisMode : byte
{
    Keep,
    Explode,
}

public enum WorldIncidentKind
{
    Crashed,
    BurnedUp,
    Destroyed,
}

public interface IActiveVesselScopedEvent
{
    bool WasActive { get; }
}

internal interface IVesselCandidate
{
    Vessel Vessel { get; }
}

public interface IVesselOriginShiftEvent
{
    string VesselId { get; }

    Vec2D OriginShift { get; }
}

internal interface IVesselPhysicsPose
{
    bool HasArticulation { get; }

    Vec2D CentreOfMassBodyLocal();

    Vec2D PartComBodyLocal(GridPart part, PartDef def);

    /// <summary>
    /// Writes the corners into a caller-owned span instead of returning a new array, so the caller
    /// picks the buffer and its size.
    /// </summary>
    void PartRectCornersBodyLocal(GridPart part, PartDef def, System.Span<Vec2D> corners);
}
