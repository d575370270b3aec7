/*
 * Integer rectangle with half-open edges; Union and Intersect build their results through
 * FromBounds, which clamps inverted extents to zero, so an empty operand is ignored by Union and
 * makes Intersect return Empty.
 */
namespace GarleZa.Core.Rocket.Decal.Paint;

using System;

/// <summary>
/// Integer pixel-space rectangle (half-open: includes X..X+Width-1, Y..Y+Height-1).
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public static readonly PixelRect Empty = new(0, 0, 0, 0);

    /// <summary>
    /// Any non-positive width or height counts as empty, so Empty and rectangles collapsed by
    /// FromBounds behave alike.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public int Right => X + Width;
    public int Bottom => Y + Height;
    /// <summary>
    /// Multiplied as long so large sizes, e.g. 50000 x 50000 = 2,500,000,000, do not overflow int.
    /// </summary>
    public long Area => IsEmpty ? 0L : (long)Width * (long)Height;

    /// <summary>
    /// Inverted bounds give zero size, e.g. FromBounds(10, 0, 4, 5) yields width 0, an empty
    /// rectangle at X 10.
    /// </summary>
    public static PixelRect FromBounds(int x0, int y0, int x1Exclusive, int y1Exclusive)
        => new(x0, y0, Math.Max(0, x1Exclusive - x0), Math.Max(0, y1Exclusive - y0));

    public PixelRect Union(in PixelRect other)
    {
        // An empty operand is skipped so its position cannot stretch the union.
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        int x0 = Math.Min(X, other.X);
        int y0 = Math.Min(Y, other.Y);
        int x1 = Math.Max(Right, other.Right);
        int y1 = Math.Max(Bottom, other.Bottom);
        return FromBounds(x0, y0, x1, y1);
    }

    public PixelRect Intersect(in PixelRect other)
    {
        if (IsEmpty || other.IsEmpty) return Empty;
        int x0 = Math.Max(X, other.X);
        int y0 = Math.Max(Y, other.Y);
        int x1 = Math.Min(Right, other.Right);
        int y1 = Math.Min(Bottom, other.Bottom);
        // Rectangles that only touch, e.g. X 0..10 and 10..20, give x1 == x0 and return Empty.
        return x1 > x0 && y1 > y0 ? FromBounds(x0, y0, x1, y1) : Empty;
    }

    public bool Contains(int px, int py)
        => px >= X && py >= Y && px < Right && py < Bottom;

    /// <summary>
    /// A negative amount shrinks the rectangle; shrinking past zero size clamps to an empty
    /// rectangle through FromBounds.
    /// </summary>
    public PixelRect Inflate(int amount)
        => FromBounds(X - amount, Y - amount, Right + amount, Bottom + amount);
}
