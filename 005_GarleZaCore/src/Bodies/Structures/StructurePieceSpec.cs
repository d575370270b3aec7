namespace GarleZa.Core.Bodies.Structures;

/// <summary>One drawable/collidable piece of a structure placement. Pieces are kept in their authored order.</summary>
public sealed class StructurePieceSpec
{
    /// <summary>The conventional id of the main piece.</summary>
    public const string MainPieceId = "main";

    /// <summary>The piece's id.</summary>
    public required string Id { get; init; }
    public required string Texture { get; init; }
    /// <summary>
    /// Only W and H scale collider points. X and Y are used for no collision.
    /// </summary>
    public required StructureRect Rect { get; init; }
    public int ZIndex { get; init; } = 0;
    /// <summary>
    /// A rectangle in metres, offset by YOffset. It is used only when Collider has no polygon of at
    /// least 3 points.
    /// </summary>
    public StructureRect? Collision { get; init; }
    public StructureColliderSpec? Collider { get; init; }
    /// <summary>
    /// Vertical metres added to both the Collider and Collision footprints.
    /// </summary>
    public double YOffset { get; init; } = 0.0;
}

/// <summary>An axis-aligned rectangle in metres.</summary>
public readonly record struct StructureRect(double X, double Y, double W, double H);

/// <summary>Polygon collider footprints, with points normalized to the piece rectangle.</summary>
public sealed class StructureColliderSpec
{
    public IReadOnlyList<StructureColliderPolygon> Polygons { get; init; } = Array.Empty<StructureColliderPolygon>();
    /// <summary>
    /// True when at least one polygon has 3 or more points.
    /// </summary>
    public bool HasGeometry { get { foreach (var p in Polygons) if (p.Points.Count >= 3) return true; return false; } }
}

public sealed class StructureColliderPolygon
{
    public IReadOnlyList<Maths.Vec2D> Points { get; init; } = Array.Empty<Maths.Vec2D>();
}
