using System.Runtime.CompilerServices;

namespace GarleZa.Core.Maths;

/// Immutable value-type 2D vector (double-precision).
public readonly struct Vec2D : IEquatable<Vec2D>
{
    public readonly double X;
    public readonly double Y;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vec2D(double x, double y)
    {
        X = x;
        Y = y;
    }

    // --- Properties ---
    public double Length => Math.Sqrt(X * X + Y * Y);
    /// <summary>
    /// Avoids the square root for comparisons and threshold tests.
    /// </summary>
    public double LengthSquared
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => X * X + Y * Y;
    }

    // --- Operators ---
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator +(Vec2D a, Vec2D b) => new(a.X + b.X, a.Y + b.Y);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator -(Vec2D a, Vec2D b) => new(a.X - b.X, a.Y - b.Y);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator *(Vec2D a, double s) => new(a.X * s, a.Y * s);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator *(double s, Vec2D a) => new(a.X * s, a.Y * s);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator /(Vec2D a, double s) => new(a.X / s, a.Y / s);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D operator -(Vec2D a) => new(-a.X, -a.Y);

    // --- Dot / Cross ---
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double Dot(Vec2D other) => X * other.X + Y * other.Y;

    /// <summary>
    /// The z component of the 3D cross product. Its sign tells which side other lies on, and it is
    /// zero when the two are parallel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double Cross(Vec2D other) => X * other.Y - Y * other.X;

    // --- Rotation ---
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vec2D Rotated(double cos, double sin) => new(X * cos - Y * sin, X * sin + Y * cos);

    /// <summary>
    /// The angle is in radians. Use the cos/sin overload to reuse values when rotating many
    /// vectors.
    /// </summary>
    public Vec2D Rotated(double angle) => Rotated(Math.Cos(angle), Math.Sin(angle));

    /// Tangential velocity from spin rate omega at an offset from a rigid body's center of mass.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vec2D SpinVelocity(double omega, Vec2D offset) => new(-omega * offset.Y, omega * offset.X);

    /// World angle 0 points up (-Y).
    public double NoseAngle() => Math.Atan2(X, -Y);

    // --- Normalized ---
    public Vec2D Normalized()
    {
        // A zero vector returns Zero rather than NaN components.
        double len = Length;
        return len == 0 ? Zero : new Vec2D(X / len, Y / len);
    }

    // --- IEquatable ---
    public bool Equals(Vec2D other) => X == other.X && Y == other.Y;

    /// <summary>
    /// Comparing a Vec2D with a PreciseVec2 is rejected at compile time. Exact equality belongs on
    /// PreciseVec2.Equals; geometric equality belongs on the Value overload.
    /// </summary>
    [Obsolete("Compare two PreciseVec2 values (PreciseVec2.From(v)), or their .Value.", error: true)]
    public bool Equals(PreciseVec2 other) => false;
    /// <summary>
    /// Comparison is exact, with no tolerance. A vector with a NaN component never equals itself.
    /// </summary>
    public override bool Equals(object? obj) => obj is Vec2D o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    /// <summary>
    /// G6 is for display only and drops precision.
    /// </summary>
    public override string ToString() => $"Vec2D({X:G6}, {Y:G6})";

    public static readonly Vec2D Zero = new(0, 0);
}
