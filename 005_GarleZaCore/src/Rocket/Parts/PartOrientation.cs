using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Shared transform math for a part's local frame against its blueprint placement.
/// </summary>
public static class PartOrientation
{
    /// <summary>World face directions, clockwise from up (+Y): the order every face index here uses.</summary>
    public const int Up = 0, Right = 1, Down = 2, Left = 3;

    /// <summary>The authored footprint in grid cells (the cell is 0.2 metres).</summary>
    public static (long Width, long Height) AuthoredCells(PartDef def)
    {
        // Rounds to the nearest cell, never below one. 0.6 m gives 3 cells; 0.05 m rounds to 0 and
        // is raised to 1.
        long width = Math.Max(1, (long)Math.Round(def.Width / 0.2));
        long height = Math.Max(1, (long)Math.Round(def.Height / 0.2));
        return (width, height);
    }

    /// <summary>
    /// The effective footprint in grid cells of the part as placed: for a precise part the
    /// cells its metres cover, else the scaled size a stretchable part was built at, else the
    /// authored footprint.
    /// </summary>
    public static (long Width, long Height) EffectiveCells(PartDef def, GridPart part)
    {
        if (part.Precise)
        {
            // A precise part covers the cells its metres span from its in-cell offset.
            (double metresWidth, double metresHeight) = EffectiveMetres(def, part);
            // The offsets are in placed axes, so the metres are swapped into placed axes for an
            // odd rotation. The result is swapped back to unrotated axes, matching the other
            // branch. CellSize rotates it afterwards.
            bool odd = (part.Rotation & 1) == 1;
            long width = PartPlacement.CoverCells(part.OffsetXMetres, odd ? metresHeight : metresWidth);
            long height = PartPlacement.CoverCells(part.OffsetYMetres, odd ? metresWidth : metresHeight);
            return odd ? (height, width) : (width, height);
        }
        (long BaseWidth, long BaseHeight) = AuthoredCells(def);
        // Each axis falls back to the authored size on its own, so a part stretched on one axis
        // keeps the other.
        long authoredWidth = MetresToCells(part.WidthMetres) ?? BaseWidth;
        long authoredHeight = MetresToCells(part.HeightMetres) ?? BaseHeight;
        return (authoredWidth, authoredHeight);
    }

    /// <summary>
    /// Null passes through so the caller's ?? can fall back.
    /// </summary>
    private static long? MetresToCells(double? metres)
        => metres is { } value
            ? Math.Max(1, (long)Math.Round(value / 0.2))
            : null;

    /// <summary>
    /// The effective footprint in metres, before rotation: the per-axis size a stretchable
    /// part was built at, else the authored footprint.
    /// </summary>
    public static (double Width, double Height) EffectiveMetres(PartDef def, GridPart part)
    {
        double width = part.WidthMetres ?? def.Width;
        double height = part.HeightMetres ?? def.Height;
        return (width, height);
    }

    /// <summary>
    /// The content-scale factors a stretchable part is drawn and collided at:
    /// effective size over the authored footprint, per axis. Exactly (1, 1) for a
    /// fixed-size part.
    /// </summary>
    public static (double X, double Y) ScaleFactors(PartDef def, GridPart part)
    {
        // Only the unstretched case is forced to exactly 1. With one axis stretched, the other is
        // def/def.
        if (part.WidthMetres is null && part.HeightMetres is null)
            return (1, 1);
        (double width, double height) = EffectiveMetres(def, part);
        // A non-positive authored size gives 1 instead of dividing by it. Authored 0.4 m built at
        // 1.2 m gives 3.
        return (def.Width > 0 ? width / def.Width : 1,
            def.Height > 0 ? height / def.Height : 1);
    }

    /// <summary>Grid cells a part occupies at the given rotation.</summary>
    public static (long Width, long Height) CellSize(PartDef def, int rotation) =>
        (rotation & 1) == 0 ? AuthoredCells(def) : (AuthoredCells(def).Height, AuthoredCells(def).Width);

    /// <summary>Grid cells of a placed part - rotation and any stretch.</summary>
    public static (long Width, long Height) CellSize(GridPart part, PartDef def)
    {
        (long width, long height) = EffectiveCells(def, part);
        return (part.Rotation & 1) == 0 ? (width, height) : (height, width);
    }

    /// <summary>
    /// Grid cells of a placed part with an extra quarter-turn rotation applied on top of its own
    /// rotation; an odd total rotation swaps the axes.
    /// </summary>
    public static (long Width, long Height) CellSize(GridPart part, PartDef def, int extraRotation)
    {
        (long width, long height) = EffectiveCells(def, part);
        // Only parity matters. &1 still gives it when the sum is negative.
        return ((part.Rotation + extraRotation) & 1) == 0 ? (width, height) : (height, width);
    }

    /// <summary>World quarter-turn direction (0=Up,1=Right,2=Down,3=Left) of a part's local face direction.</summary>
    public static int WorldDirOfLocalFace(int rotation, bool mirrored, int localDir)
    {
        int dir = localDir;
        // A mirror swaps Right and Left in the local frame before the rotation is applied.
        // Mirrored, rotation 1: local 1 becomes 3, and 3 + 1 gives world 0.
        if (mirrored)
        {
            if (dir == 1) dir = 3;
            else if (dir == 3) dir = 1;
        }
        // &3 wraps into 0..3, also for negative sums.
        return (dir + rotation) & 3;
    }

    /// <summary>Inverse of <see cref="WorldDirOfLocalFace"/>: local face direction presented to a given world direction.</summary>
    public static int LocalDirOfWorldFace(int rotation, bool mirrored, int worldDir)
    {
        // C# % keeps the sign: rotation 3, world 0 gives -3, then 1. The mirror is undone after
        // the rotation, reversing WorldDirOfLocalFace.
        int dir = (worldDir - rotation) % 4;
        if (dir < 0) dir += 4;
        if (mirrored)
        {
            if (dir == 1) dir = 3;
            else if (dir == 3) dir = 1;
        }
        return dir;
    }

    /// <summary>Length, in grid cells, of a part's local side at direction <paramref name="localDir"/> at the given rotation.</summary>
    public static long FaceLengthCells(PartDef def, int rotation, int localDir)
    {
        (long width, long height) = CellSize(def, rotation);
        // The mirror only swaps 1 and 3, which share parity, so it cannot change the axis.
        // Right/Left sides run vertically and span the height.
        bool vertical = (WorldDirOfLocalFace(rotation, false, localDir) & 1) != 0;
        return vertical ? height : width;
    }

    /// <summary>Length, in grid cells, of a <b>placed</b> part's local side: <see cref="FaceLengthCells(PartDef, int, int)"/>
    /// from the part's own placed size.</summary>
    public static long FaceLengthCells(GridPart part, PartDef def, int localDir)
    {
        (long width, long height) = CellSize(part, def);
        bool vertical = (WorldDirOfLocalFace(part.Rotation, false, localDir) & 1) != 0;
        return vertical ? height : width;
    }

    /// <summary>
    /// World grid cell just outside the part's local side at direction <paramref name="localDir"/>, at position
    /// <paramref name="sIndex"/> along that side (0..span-1). Works for any part including mirrored ones.
    /// </summary>
    public static (long X, long Y) AdjacentCellForLocalFace(
        int rotation,
        bool mirrored,
        int localDir,
        long gridX,
        long gridY,
        long widthCells,
        long heightCells,
        long sIndex)
    {
        // gridX,gridY is the bottom-left cell, y up. The cell counts must already be rotated.
        // sIndex counts from the bottom or left of the world side, even when mirrored.
        int worldDir = WorldDirOfLocalFace(rotation, mirrored, localDir);
        return worldDir switch
        {
            0 => (gridX + sIndex, gridY + heightCells),
            1 => (gridX + widthCells, gridY + sIndex),
            2 => (gridX + sIndex, gridY - 1),
            3 => (gridX - 1, gridY + sIndex),
            _ => (gridX, gridY),
        };
    }

    /// <summary>Placed rotation and mirror after turning a part clockwise.</summary>
    public static (int Rotation, bool Mirrored) ComposeRotateCW(int rotation, bool mirrored) =>
        (rotation + 1 & 3, mirrored);

    /// <summary>Placed rotation and mirror after turning a part counter-clockwise.</summary>
    public static (int Rotation, bool Mirrored) ComposeRotateCCW(int rotation, bool mirrored) =>
        (rotation + 3 & 3, mirrored);

    /// <summary>
    /// Placed rotation and mirror after flipping a part about its vertical axis (swaps
    /// left/right).
    /// </summary>
    public static (int Rotation, bool Mirrored) ComposeFlipH(int rotation, bool mirrored) =>
        (rotation & 3, !mirrored);

    /// <summary>
    /// Placed rotation and mirror after flipping a part about its horizontal axis (swaps
    /// top/bottom).
    /// </summary>
    public static (int Rotation, bool Mirrored) ComposeFlipV(int rotation, bool mirrored) =>
        (rotation + 2 & 3, !mirrored);

    /// <summary>
    /// Placed rotation and mirror after flipping a part horizontally <b>on screen</b>: the
    /// rotation is negated (mod 4) and the mirror toggled.
    /// </summary>
    public static (int Rotation, bool Mirrored) ComposeScreenFlipH(int rotation, bool mirrored) =>
        (4 - (rotation & 3) & 3, !mirrored);

    /// <summary>
    /// Placed rotation and mirror after flipping a part vertically <b>on screen</b>: the
    /// rotation becomes (2 - Rotation mod 4) and the mirror is toggled.
    /// </summary>
    public static (int Rotation, bool Mirrored) ComposeScreenFlipV(int rotation, bool mirrored) =>
        (2 - (rotation & 3) + 4 & 3, !mirrored);

    /// <summary>Face kind presented to a given world direction by a part at the given rotation/mirror.</summary>
    public static FaceKind WorldFace(PartDef def, int rotation, bool mirrored, int worldDir)
    {
        int localDir = LocalDirOfWorldFace(rotation, mirrored, worldDir);
        return localDir switch
        {
            0 => def.FaceTop,
            1 => def.FaceRight,
            2 => def.FaceBottom,
            3 => def.FaceLeft,
            _ => FaceKind.Inert,
        };
    }
}
