using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Assemblies;

/// <summary>
/// A rigid transform on the plane: rotation angle plus translation in the destination frame.
/// <para>
/// Convention: <see cref="Apply"/> maps SOURCE to DESTINATION (<c>R(angle)</c> applied before the
/// translation shift). On a segment-to-body transform the translation is the body-frame position of
/// the segment's own frame origin -- chain a child pose as
/// <c>childToBody = parentToBody.Compose(parentToChild)</c> (exactly as <see cref="AssemblyPose"/> does).
/// </para>
/// <para>
/// Cos/Sin are cached so repeated applies do not recompute the trig pair.
/// </para>
/// </summary>
public readonly struct SegmentTransform
{
    public readonly double Angle;
    public readonly double Cos;
    public readonly double Sin;
    public readonly Vec2D Translation;

    public SegmentTransform(double angle, Vec2D translation)
    {
        Angle = angle;
        // Angle is never wrapped. Repeated Compose calls can grow it without bound, but Cos and
        // Sin stay exact.
        Cos = System.Math.Cos(angle);
        Sin = System.Math.Sin(angle);
        Translation = translation;
    }

    public Vec2D Apply(Vec2D p) =>
        new(p.X * Cos - p.Y * Sin + Translation.X, p.X * Sin + p.Y * Cos + Translation.Y);

    /// <summary>
    /// Rotation-only: maps a direction, ignoring the translation.
    /// </summary>
    public Vec2D ApplyDirection(Vec2D d) =>
        d.Rotated(Cos, Sin);

    public Vec2D Unapply(Vec2D p)
    {
        double dx = p.X - Translation.X, dy = p.Y - Translation.Y;
        // Subtracts the translation, then rotates by -Angle (the transposed matrix), which exactly
        // undoes Apply.
        return new Vec2D(dx * Cos + dy * Sin, -dx * Sin + dy * Cos);
    }

    /// <summary>The outer transform applied after <paramref name="inner"/>.</summary>
    public SegmentTransform Compose(SegmentTransform inner)
    {
        // Angles add, and the inner translation is carried into the outer destination frame.
        // Example: outer 90° with translation (1, 0) and inner translation (2, 0) give translation
        // (1, 2).
        return new SegmentTransform(Angle + inner.Angle, Apply(inner.Translation));
    }

    /// <summary>
    /// Unapply of the origin gives R(-Angle)·(-Translation), the translation of the inverse.
    /// </summary>
    public SegmentTransform Inverse() => new(-Angle, Unapply(Vec2D.Zero));

    public static readonly SegmentTransform Identity = new(0, Vec2D.Zero);
}
