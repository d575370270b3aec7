using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Body-frame mass properties of a vessel: centre of mass, moment of inertia and bounding radius.
/// </summary>
public readonly record struct VesselRuntimePhysicsSnapshot(
    Vec2D CentreOfMassBodyLocal,
    double MomentOfInertia,
    double BoundingRadius);
