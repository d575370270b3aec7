using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// One node of the comm map figure held by <see cref="CommMapLines"/>: a body site or a
/// command vessel.
/// </summary>
public readonly struct CommMapNode
{
    /// <summary>What kind of node this is.</summary>
    public CommMapNodeKind Kind { get; init; }
    /// <summary>The vessel, for a command node; null for a body (its <see cref="Body"/> is set instead).</summary>
    public Vessel? Vessel { get; init; }
    /// <summary>The body, for a body node; null for a command node.</summary>
    public CelestialBody? Body { get; init; }
    /// <summary>Surface angle (radians), for a body node; 0 for a command node.</summary>
    public double SurfaceAngle { get; init; }
    /// <summary>The surface structure under this node, or <see langword="null"/>.</summary>
    public StructureDef? Structure { get; init; }
    /// <summary>Unit direction of the node in world space.</summary>
    public Vec2D Direction { get; init; }
}
