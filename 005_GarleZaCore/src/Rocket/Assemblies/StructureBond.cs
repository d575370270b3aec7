using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// One attachment between two parts: its kind, the two part ids, the pivot in each part's local
/// frame and the rest angle between them.
/// </summary>
public sealed class StructureBond
{
    /// <summary>
    /// Face directions are valid only when non-negative. IsContact tests for &gt;= 0.
    /// </summary>
    public const int NoFace = -1;

    public int ParentFaceDir { get; init; } = NoFace;
    public int ChildFaceDir { get; init; } = NoFace;

    public StructureBond()
    {
    }

    /// <summary>Copy constructor: a fresh bond carrying every value of <paramref name="source"/>.</summary>
    [SetsRequiredMembers]
    public StructureBond(StructureBond source)
    {
        Kind = source.Kind;
        ParentPartId = source.ParentPartId;
        ChildPartId = source.ChildPartId;
        PivotParent = source.PivotParent;
        PivotChild = source.PivotChild;
        RestAngle = source.RestAngle;
        Axis = source.Axis;
        ParentFaceDir = source.ParentFaceDir;
        ChildFaceDir = source.ChildFaceDir;
        Clipped = source.Clipped;
    }

    public required BondKind Kind { get; init; }

    public required string ParentPartId { get; init; }

    public required string ChildPartId { get; init; }

    /// <summary>Parent's local-frame position of the connection.</summary>
    public required Vec2D PivotParent { get; init; }

    /// <summary>Child's local-frame position of the connection.</summary>
    public required Vec2D PivotChild { get; init; }

    /// <summary>Relative angle child should have relative to parent (radians). Constraint offset.</summary>
    public required double RestAngle { get; init; }

    /// <summary>Hinge axis (unit vector, in plane).</summary>
    public Vec2D Axis { get; init; }

    /// <summary>True for a clipped weld. False everywhere else.</summary>
    public bool Clipped { get; init; }

    /// <summary>
    /// A weld that is either clipped or has both face directions set.
    /// </summary>
    public bool IsContact => Kind == BondKind.Weld && (Clipped || (ParentFaceDir >= 0 && ChildFaceDir >= 0));

    /// <summary>
    /// Identity of the bond: its kind and the ordered pair of part ids.
    /// </summary>
    public string Id => MakeId(Kind, ParentPartId, ChildPartId);

    /// <summary>The bond identity: kind prefix, then the two ids in ordinal order, escaped.</summary>
    public static string MakeId(BondKind kind, string a, string b)
    {
        // Any kind not listed shares the "c" prefix.
        string prefix = kind switch
        {
            BondKind.Revolute => "r",
            BondKind.Dock => "d",
            BondKind.Weld => "w",
            BondKind.Prismatic => "p",
            _ => "c",
        };
        // Ordinal comparison keeps the order independent of culture.
        var (first, second) = string.CompareOrdinal(a, b) > 0 ? (b, a) : (a, b);
        return $"{prefix}|{Escape(first)}:{Escape(second)}";
    }

    /// <summary>
    /// Backslashes are escaped before colons, so the backslashes added for colons are not doubled.
    /// Example: "a:b" becomes "a\:b", which keeps the ':' separator unambiguous.
    /// </summary>
    private static string Escape(string id) =>
        id.IndexOf(':') >= 0 || id.IndexOf('\\') >= 0
            ? id.Replace("\\", "\\\\").Replace(":", "\\:")
            : id;

    /// <summary>
    /// True when this bond joins the two given parts, in either order.
    /// </summary>
    public bool Anchors(string p, string q) =>
        (ParentPartId == p && ChildPartId == q) || (ParentPartId == q && ChildPartId == p);
}
