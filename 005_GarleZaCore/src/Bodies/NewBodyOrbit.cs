namespace GarleZa.Core.Bodies;

using System;
using System.Collections.Generic;

/// <summary>
/// The semi-major axis the creator proposes for a body added under a given parent. Reads the system as it stands.
/// </summary>
public static class NewBodyOrbit
{
    /// <summary>The separation factor between adjacent placements.</summary>
    public const double Spacing = 1.6;

    /// <summary>The proposal for a body with no parent to measure from: half an astronomical unit, in metres.</summary>
    public const double LoneRootOrbitMetres = 7.479893535e+10;

    /// <summary>The first satellite's distance, in multiples of its parent's radius, when the parent has no children yet.</summary>
    public const double FirstMoonRadii = 20d;

    /// <summary>The smallest distance, in multiples of the parent's radius, at which a child is placed.</summary>
    public const double MinimumParentRadii = 3d;

    /// <summary>The smallest distance, in multiples of a root parent's radius, for its first child.</summary>
    public const double RootClearanceRadii = 10d;

    /// <summary>The smallest distance around a binary parent, in multiples of the pair's relative apoapsis.</summary>
    public const double CircumbinarySeparations = 4;

    /// <summary>
    /// The proposed semi-major axis, in metres. With no matching parent the fixed lone-root distance is proposed; under a root parent the
    /// proposal spreads outward from its widest planet; otherwise it spreads from the widest child, pulled back inside the parent's holding
    /// radius where that is still possible.
    /// </summary>
    public static double Radius(IReadOnlyList<BodyDef> bodies, string? parentId)
    {
        BodyDef? parent = null;
        foreach (BodyDef body in bodies)
        {
            if (body.Id == parentId)
            {
                parent = body;
                break;
            }
        }
        // A null parentId, or one that matches no body, gets the fixed lone-root distance.
        if (parent is null) return LoneRootOrbitMetres;
        // A binary parent keeps children outside four relative apoapses, and any other parent
        // keeps them outside three of its radii.
        double parentFloor = parent.Binary is { } rule ? rule.RelativeOrbit.Apoapsis * CircumbinarySeparations
            : parent.Radius * MinimumParentRadii;
        if (parent.ParentId is null)
        {
            // A root parent spreads from its planets only, so stars orbiting it do not push new planets outward.
            double widestChild = WidestChild(bodies, parentId, planetsOnly: true);
            // Example: a widest planet apoapsis of 1e11 m proposes 1.6e11 m.
            if (widestChild > 0) return Math.Max(widestChild * Spacing, parentFloor);
            // With no planets yet, the proposal is at least half an astronomical unit and at least
            // ten parent radii.
            return Math.Max(LoneRootOrbitMetres, Math.Max(parentFloor, parent.Radius * RootClearanceRadii));
        }
        double outermost = WidestChild(bodies, parentId, planetsOnly: false);
        // Example: a childless parent of radius 6e6 m proposes 1.2e8 m, and one whose widest child
        // reaches 3e8 m proposes 4.8e8 m.
        double proposed = Math.Max(outermost > 0 ? outermost * Spacing : parent.Radius * FirstMoonRadii, parentFloor);
        // Beyond the holding radius, place midway between the innermost allowed distance and that radius when there is room.
        if (proposed <= HoldingRadius(bodies, parent)) return proposed;
        double floor = Math.Max(outermost, parentFloor);
        // Continuing that example with a holding radius of 4e8 m, the floor is 3e8 m, so the
        // result is 3.5e8 m. When the floor already reaches the holding radius, the out-of-range
        // proposal is returned as is.
        return floor < HoldingRadius(bodies, parent) ? (floor + HoldingRadius(bodies, parent)) / 2 : proposed;
    }

    /// <summary>
    /// The radius within which <paramref name="parent"/> keeps its own satellites against its own parent's pull.
    /// </summary>
    public static double HoldingRadius(IReadOnlyList<BodyDef> bodies, BodyDef parent)
    {
        // A root or orbitless parent has nothing pulling its satellites away, so no limit applies.
        if (parent.Orbit is not { } orbit || parent.ParentId is not { } grandparentId) return double.PositiveInfinity;
        BodyDef? grandparent = null;
        foreach (BodyDef body in bodies)
        {
            if (body.Id == grandparentId)
            {
                grandparent = body;
                break;
            }
        }
        if (grandparent is null) return double.PositiveInfinity;
        double parentMu = MuOf(bodies, parent), grandparentMu = MuOf(bodies, grandparent);
        if (parentMu <= 0 || grandparentMu <= 0) return double.PositiveInfinity;
        // The smaller of a mass-ratio scaled mean distance and half the Hill radius at periapsis.
        double byHill = (orbit.Periapsis + orbit.Apoapsis) / 2 * Math.Pow(parentMu / grandparentMu, 0.4);
        // Example: a mass ratio of 3e-6 on a circular orbit of 1.5e11 m gives 9.3e8 m by the first
        // form and 1.5e9 m here, so the limit is 7.5e8 m.
        double saddlePoint = orbit.Periapsis * Math.Cbrt(parentMu / (3 * grandparentMu));
        return Math.Min(byHill, saddlePoint / 2);
    }

    /// <summary>A body's gravitational parameter, or for a binary the sum over its listed members.</summary>
    private static double MuOf(IReadOnlyList<BodyDef> bodies, BodyDef body)
    {
        if (body.Binary is not { } rule) return body.AuthoredMu;
        double combined = 0;
        // A binary whose rule lists no bodies sums to 0, which HoldingRadius treats as unlimited.
        foreach (BodyDef component in bodies) if (rule.Lists(component.Id)) combined += component.AuthoredMu;
        return combined;
    }

    /// <summary>The greatest child apoapsis, optionally restricted to planets.</summary>
    private static double WidestChild(IReadOnlyList<BodyDef> bodies, string? parentId, bool planetsOnly)
    {
        double widest = 0;
        foreach (BodyDef body in bodies)
        {
            if (body.ParentId != parentId || body.Orbit is not { } childOrbit) continue;
            if (!planetsOnly || IsPlanet(body)) widest = Math.Max(widest, childOrbit.Apoapsis);
        }
        return widest;
    }

    /// <summary>
    /// A null luminosity counts as non-luminous. An unset Kind counts as a planet, as does any Kind
    /// ending in " giant".
    /// </summary>
    private static bool IsPlanet(BodyDef body) => !body.IsBarycenter && !body.IsBlackHole
        && body.Luminosity is not > 0 && (body.Kind is null || string.Equals(body.Kind, "planet", StringComparison.OrdinalIgnoreCase)
            || body.Kind.EndsWith(" giant", StringComparison.OrdinalIgnoreCase));
}
