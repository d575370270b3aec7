using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Where the deployment moved the part's centre of mass.
///
/// The authored value, or the motion it implies read off the geometry it deploys to.
/// </summary>
public static class DeployableMassTravel
{
    /// <summary>
    /// The authored value. False when the author did not give one.
    /// </summary>
    public static bool TryAuthored(DeployableSpec spec, double t, out Vec2D travel)
    {
        if (spec.CentreOfMassTravel is not { } placement)
        {
            travel = Vec2D.Zero;
            return false;
        }

        // Progress is clamped to 0..1 and travel is measured from the placement at 0, so a curve
        // that does not start at the origin still gives zero travel when stowed.
        var now = placement.At(Math.Clamp(t, 0d, 1d));
        var stowed = placement.At(0d);
        travel = new Vec2D(now.X - stowed.X, now.Y - stowed.Y);
        return true;
    }

    /// <summary>
    /// The travel implied by how the pieces moved: the average material centre displaced from its
    /// stowed place.
    /// </summary>
    public static Vec2D Estimate(IReadOnlyList<DeployableGeometry.ResolvedPiece> stowed, IReadOnlyList<DeployableGeometry.ResolvedPiece> live)
    {
        // Pieces are paired by index, so an empty list or lists of different lengths give zero.
        if (stowed.Count == 0 || stowed.Count != live.Count)
            return Vec2D.Zero;

        var x = 0d;
        var y = 0d;
        for (var i = 0; i < stowed.Count; i++)
        {
            x += live[i].Center.X - stowed[i].Center.X;
            y += live[i].Center.Y - stowed[i].Center.Y;
        }

        // An unweighted mean, so each piece counts the same whatever its size. Two pieces shifted
        // by (2, 0) and (0, 0) give (1, 0).
        return new Vec2D(x / stowed.Count, y / stowed.Count);
    }

    /// <summary>
    /// The travel at progress <paramref name="t"/>.
    ///
    /// Authored when authored; otherwise the motion the spec implies, estimated from the stowed and
    /// the deployed geometry.
    /// </summary>
    public static Vec2D At(DeployableSpec spec, double t)
    {
        if (TryAuthored(spec, t, out var travel))
            return travel;

        // Stowed travel is zero, so no geometry is resolved here. Progress above 1 is passed on
        // unclamped.
        if (t <= 0d)
            return Vec2D.Zero;

        var restPieces = DeployableGeometry.Resolve(spec, 0d);
        // The stowed pieces go into their own array before the second Resolve call, keeping them
        // apart from the live list.
        var resolved = new DeployableGeometry.ResolvedPiece[restPieces.Count];
        for (var i = 0; i < restPieces.Count; i++) resolved[i] = restPieces[i];
        return Estimate(resolved, DeployableGeometry.Resolve(spec, t));
    }
}
