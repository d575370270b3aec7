using GarleZa.Core.Maths;            // Vec2D, PreciseVec2
using GarleZa.Core.Rocket.Parts;     // PartDef, PartCatalog, PartOrientation, PartCategory
using GarleZa.Core.Rocket.Assemblies;// StructureSurgery, Assembly
using GarleZa.Core.Rocket.Blueprint; // GridBlueprint, GridPart, GridBlueprintPhysics, StageOps, BlueprintSurgery, StructurePartition
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Core.Sim;

/// <summary>
/// Reaction to a contact speed high enough to break something, resolved
/// in two tiers.
///
/// <b>Partial breakup.</b> Every part the contact reaches is graded against
/// its own <see cref="PartDef.ImpactToleranceMps"/>: those at or under the
/// contact speed break. Parts reached by the near-field shock of a struck
/// part, and fuelled tanks connected to a breaking fuelled tank, break as
/// well. The remaining structure is split into the surviving hull and any
/// detached wreck pieces.
///
/// <b>Full shatter.</b> When the contact speed clears a multiple of the
/// toughest struck part's rating (with a fixed floor), when every part
/// breaks, or when the vessel cannot be resolved part by part, the whole
/// vessel is destroyed on the existing explosion path.
///
/// <b>Shock transmission.</b> Landing-leg parts model crushable structure,
/// so they pass on only a quarter of the contact speed as shock. Ordinary
/// parts transmit most of the impact rigidly. The shock decays with the
/// distance from the struck face.
/// </summary>
public static class ImpactBreakupResolver
{
    /// <summary>Height above the contact within which a part counts as
    /// struck when no collision geometry is available.</summary>
    public const double CrushZoneClearanceMetres = 0.35;

    /// <summary>Ordinary collision slop between a moving vessel and the body's
    /// terrain mesh. Parts whose lowest vertex lies within it count as
    /// touching.</summary>
    public const double ContactSkinMetres = 0.05;

    /// <summary>Fraction of a crushed part's impact speed passed on as shock
    /// by ordinary members.</summary>
    public const double RigidShockTransmission = 0.60;

    /// <summary>Landing legs are designed to crush. They bear the immediate
    /// impact, but the shock they pass on is much smaller.</summary>
    public const double LandingLegShockTransmission = 0.25;

    /// <summary>
    /// Characteristic e-fold distance over which transmitted structural
    /// shock decays.
    /// </summary>
    public const double ShockFalloffMetres = 1.0;

    /// <summary>Part tag marking a part which deliberately sheds the blow
    /// rather than transmitting it into the rest of the vessel.</summary>
    private const string LandingLegsTag = "landingLegs";

    /// <summary>Multiple of the toughest struck part's rating at which the
    /// whole vessel shatters.</summary>
    public const double FullShatterToleranceFactor = 1.75;

    /// <summary>Lowest contact speed at which the whole vessel shatters.</summary>
    public const double FullShatterFloorMps = 20.0;

    /// <summary>
    /// Cheap pre-check: whether a contact at <paramref name="impactSpeed"/>
    /// could break anything on this vessel at all. A vessel without a
    /// blueprint or with a single part uses a fixed threshold.
    /// </summary>
    public static bool ShouldConsider(Vessel vessel, double impactSpeed)
    {
        GridBlueprint? bp = vessel.Blueprint;
        if (bp != null && VesselBlueprintRuntimeInfo.Of(bp).AllPartsUnbreakable)
        {
            return false;
        }

        if (bp == null || bp.Parts.Count < 2)
        {
            // Without a blueprint or with a single part there are no per-part ratings to compare,
            // so a fixed 8 m/s threshold decides.
            return impactSpeed >= 8.0;
        }

        // Nothing can break below the weakest part's rating. Direct breaks compare the contact
        // speed, and shock is always a fraction of it.
        return impactSpeed >=
            VesselBlueprintRuntimeInfo.Of(bp).MinImpactToleranceMps;
    }

    /// <summary>
    /// Resolve the outcome, leaving the world untouched unless the result is
    /// <see cref="Outcome.Partial"/>. On a partial it replaces the hull with
    /// its surviving piece and spawns the detached wreck(s).
    /// </summary>
    /// <param name="vesselContact">True when the "surface" was another
    /// vessel. Its velocity is already handled by the momentum exchange, so
    /// no approach speed is cancelled along the normal.</param>
    public static Outcome Apply(
        WorldState world,
        Vessel vessel,
        Vec2D impactPointWorld,
        Vec2D surfaceNormal,
        double impactSpeed,
        bool vesselContact = false,
        string? contactPartInstanceId = null,
        Vec2D? impactOffset = default)
    {
        // Classification mutates nothing. On None or FullShatter the world is left as it was, and
        // any full-shatter handling belongs to the caller.
        Outcome outcome = Classify(
            vessel, impactPointWorld, surfaceNormal, impactSpeed, contactPartInstanceId,
            out List<GridPart>? broken, out Vec2D normal,
            out double maxBrokenTolerance, out double brokenSpan);
        if (outcome != Outcome.Partial)
        {
            return outcome;
        }

        // On Partial the classifier has proved a blueprint exists and that broken is non-null,
        // which justifies the null-forgiving operators.
        ApplyPartial(
            world, vessel, vessel.Blueprint!,
            broken!, normal, impactPointWorld, impactSpeed,
            maxBrokenTolerance, brokenSpan, vesselContact, impactOffset);
        return Outcome.Partial;
    }

    /// <summary>
    /// Read-only classification: grade the vessel's parts against the
    /// contact <i>without</i> removing anything.
    /// </summary>
    public static Outcome Classify(
        Vessel vessel, Vec2D impactPointWorld, Vec2D surfaceNormal,
        double impactSpeed, string? contactPartInstanceId = null)
    {
        return Classify(vessel, impactPointWorld, surfaceNormal, impactSpeed, contactPartInstanceId,
            out _, out _, out _, out _);
    }

    /// <summary>
    /// Destroy specific parts through the same breakup path as a crush,
    /// treated as a blast without a surface normal.
    /// </summary>
    internal static void DestroyParts(
        WorldState world, Vessel vessel, List<GridPart> parts,
        Vec2D blastPointWorld, double blastSpeed)
    {
        // The span reported for a blast is the largest effective side among the given parts. Parts
        // with no catalog definition add nothing.
        double brokenSpan = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            PartDef? d = PartCatalog.Resolve(parts[i]);
            if (d is null)
            {
                continue;
            }
            (double fx, double fy) = PartOrientation.EffectiveMetres(d, parts[i]);
            brokenSpan = Math.Max(brokenSpan, Math.Max(fx, fy));
        }

        // Passing vesselContact true skips the approach-speed cancel, which is the only use of the
        // zero tolerance, and makes the event report no surface normal. The caller must ensure the
        // vessel has a blueprint.
        ApplyPartial(world, vessel, vessel.Blueprint!, parts,
            Vec2D.Zero, blastPointWorld, blastSpeed,
            maxBrokenTolerance: 0, brokenSpan: brokenSpan,
            vesselContact: true, default, blast: true);
    }


    /// <summary>
    /// One struck part: its definition, the world-space endpoints of its
    /// contact face (<see cref="From"/>, <see cref="To"/>) and the height of
    /// its lowest point above the contact.
    /// </summary>
    private readonly record struct StruckPart(
        GridPart Part, PartDef Def, Vec2D From, Vec2D To, double Height);

    /// <summary>
    /// Classification backend shared by <see cref="Apply"/> and
    /// <see cref="Classify(Vessel, Vec2D, Vec2D, double, string?)"/>; the
    /// four aggregates are meaningful on <see cref="Outcome.Partial"/> only.
    /// </summary>
    private static Outcome Classify(
        Vessel vessel, Vec2D impactPointWorld, Vec2D surfaceNormal,
        double impactSpeed, string? contactPartInstanceId,
        out List<GridPart>? broken, out Vec2D normal,
        out double maxBrokenTolerance, out double brokenSpan)
    {
        // Reset first so that every early return leaves the out values defined.
        broken = null;
        maxBrokenTolerance = 0;
        brokenSpan = 0;

        // A zero/near-zero normal would poison every downstream dot product;
        // fall back to a default normal.
        normal = surfaceNormal.LengthSquared > 1e-9
            ? surfaceNormal.Normalized()
            : new Vec2D(0, -1);

        GridBlueprint? bp = vessel.Blueprint;
        if (bp != null &&
            VesselBlueprintRuntimeInfo.Of(bp).AllPartsUnbreakable)
        {
            return Outcome.None;
        }

        // Astronauts, asteroids, sleeping vessels and vessels with fewer than two parts are never
        // resolved part by part.
        if (bp == null || bp.Parts.Count < 2
            || vessel.Kind == VesselKind.Astronaut
            || vessel.Kind == VesselKind.Asteroid
            || vessel.Sleeping)
        {
            return Outcome.FullShatter;
        }

        List<StruckPart>? struck = StruckParts(vessel, bp, impactPointWorld, normal, contactPartInstanceId);
        if (struck == null)
        {
            return Outcome.FullShatter;
        }

        bool breakable = false;
        for (int i = 0; i < struck.Count; i++)
        {
            breakable |= !struck[i].Part.Unbreakable;
        }

        // Only unbreakable parts touch the ground, so the contact is absorbed whatever the speed;
        // no shatter check is made.
        if (!breakable)
        {
            return Outcome.None;
        }

        VesselBlueprintRuntimeInfo runtime = VesselBlueprintRuntimeInfo.Of(bp);

        // Wheels are left out, so the shatter threshold follows the toughest rigid part in
        // contact.
        double surfaceTolerance = 0;
        for (int i = 0; i < struck.Count; i++)
        {
            if (!runtime.IsWheelPart(struck[i].Part.InstanceId))
            {
                surfaceTolerance = Math.Max(
                    surfaceTolerance,
                    struck[i].Def.ImpactToleranceMps);
            }
        }

        // With a toughest struck non-wheel rated 16 m/s the vessel shatters at max(20, 1.75 × 16)
        // = 28 m/s. With a rating of 8 m/s the 20 m/s floor wins. If every struck part is a wheel,
        // the tolerance stays 0 and the floor alone decides.
        double fullShatterSpeed = Math.Max(
            FullShatterFloorMps,
            FullShatterToleranceFactor * surfaceTolerance);
        if (impactSpeed >= fullShatterSpeed)
        {
            return Outcome.FullShatter;
        }

        for (int i = 0; i < struck.Count; i++)
        {
            StruckPart part = struck[i];
            if (part.Part.Unbreakable)
            {
                continue;
            }

            double tolerance = part.Def.ImpactToleranceMps;
            // A speed equal to the rating breaks the part.
            if (impactSpeed < tolerance)
            {
                continue;
            }

            (broken ??= []).Add(part.Part);
            maxBrokenTolerance = Math.Max(maxBrokenTolerance, tolerance);
            (double fx, double fy) = PartOrientation.EffectiveMetres(part.Def, part.Part);
            brokenSpan = Math.Max(brokenSpan, Math.Max(fx, fy));
        }

        // Shock runs after the direct grading because a struck part that is already in the broken
        // list passes on no shock; only struck parts that survived their own grading transmit.
        AddShockFailures(vessel, bp, runtime, struck, impactSpeed, ref broken, ref brokenSpan);
        // Some struck parts were breakable, but none reached its rating and no shock broke
        // anything.
        if (broken == null)
        {
            return Outcome.None;
        }

        // The tank cascade runs after the shock pass, so tanks broken by shock also take their
        // connected fuelled tanks with them.
        ExpandConnectedTankFailures(vessel, bp, broken, ref brokenSpan);
        // If every part breaks there is no hull left to keep, so this becomes a full shatter
        // rather than a partial breakup.
        if (broken.Count >= bp.Parts.Count)
        {
            return Outcome.FullShatter;
        }

        return Outcome.Partial;
    }

    /// <summary>
    /// The parts that actually hit the ground. A known contact part is the
    /// only struck part. Otherwise each collision polygon is judged by its
    /// own lowest vertex: every part within the contact skin of the surface
    /// is struck, and failing that the lowest part alone. Without collision
    /// geometry the parts' extents are used instead.
    /// </summary>
    private static List<StruckPart>? StruckParts(
        Vessel vessel, GridBlueprint bp, Vec2D impactPointWorld, Vec2D normal,
        string? contactPartInstanceId)
    {
        GridPart? contactPart = contactPartInstanceId == null ? null : bp.ByInstanceId(contactPartInstanceId);
        PartDef? contactDef = contactPart == null ? null : PartCatalog.Resolve(contactPart);
        // A known contact part becomes the only struck part, with a zero-length face at the impact
        // point. An unknown id or an unresolvable definition falls through to the geometry path.
        if (contactPart != null && contactDef != null)
        {
            return [new StruckPart(contactPart, contactDef, impactPointWorld, impactPointWorld, 0)];
        }

        List<VesselCollisionGeometry.WorldPolygon> polys = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, vessel.State.Position, vessel.State.Angle);
        if (polys.Count == 0)
        {
            return StruckPartsByExtent(vessel, bp, impactPointWorld, normal);
        }

        int lowest = -1;
        double lowestHeight = double.PositiveInfinity;
        for (int i = 0; i < polys.Count; i++)
        {
            double h = MinHeight(polys[i].Vertices, impactPointWorld, normal);
            if (h < lowestHeight)
            {
                lowestHeight = h;
                lowest = i;
            }
        }

        // This stays -1 only when no polygon gives a height below infinity, for example when every
        // polygon has no vertices. The caller then shatters the whole vessel.
        if (lowest < 0)
        {
            return null;
        }

        // Heights are signed along the normal, so a penetrating vertex has a negative height. The
        // skin of the lowest polygon's part is applied to every polygon.
        double skin = ContactSkinFor(bp, polys[lowest].PartInstanceId);
        List<StruckPart>? zone = null;
        for (int i = 0; i < polys.Count; i++)
        {
            double h = i == lowest ? lowestHeight : MinHeight(polys[i].Vertices, impactPointWorld, normal);
            if (h <= skin)
            {
                AddStruck(ref zone, bp, polys[i], impactPointWorld, normal, skin, h);
            }
        }

        // Nothing lies within the skin when the vessel sits above the contact point. The lowest
        // part is then struck alone, and its face is taken from the vertices within the unscaled
        // skin of its own lowest vertex.
        if (zone == null)
        {
            AddStruck(ref zone, bp, polys[lowest], impactPointWorld, normal,
                lowestHeight + ContactSkinMetres, lowestHeight);
        }

        return zone;
    }

    /// <summary>
    /// Struck parts for a vessel without collision geometry: every part whose
    /// bounding circle reaches within <see cref="CrushZoneClearanceMetres"/>
    /// of the contact, or else the lowest part alone.
    /// </summary>
    private static List<StruckPart>? StruckPartsByExtent(
        Vessel vessel, GridBlueprint bp, Vec2D impactPointWorld, Vec2D normal)
    {
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        double ang = vessel.State.Angle;
        double c = Math.Cos(ang);
        double s = Math.Sin(ang);
        Vec2D cs = vessel.State.Position;

        List<StruckPart>? zone = null;
        StruckPart? deepest = null;
        foreach (GridPart p in bp.Parts)
        {
            PartDef? d = PartCatalog.Resolve(p);
            if (d is null)
            {
                continue;
            }

            Vec2D local = pose.PartCentreBodyLocal(p, d);
            // Body-local → world by the vessel's rotation.
            var world = new Vec2D(cs.X + local.X * c - local.Y * s, cs.Y + local.X * s + local.Y * c);
            (double wx, double wy) = PartOrientation.EffectiveMetres(d, p);
            // Half the diagonal: a 2 m × 1 m part gets a bounding radius of 0.5 × √5 ≈ 1.118 m.
            double h = 0.5 * Math.Sqrt(wx * wx + wy * wy);                   // bounding radius

            double height = (world - impactPointWorld).Dot(normal) - h;        // bottom of the bounding circle
            var surface = world - normal * h;
            StruckPart ext = new(p, d, surface, surface, height);
            if (deepest == null || height < deepest.Value.Height)
            {
                deepest = ext;
            }

            if (height <= CrushZoneClearanceMetres)
            {
                (zone ??= []).Add(ext);
            }
        }

        // This returns null only when no part resolves, which the caller treats as unresolvable.
        return zone ?? (deepest == null ? null : [deepest.Value]);
    }

    /// <summary>
    /// An empty vertex array yields positive infinity, so such a polygon never counts as lowest or
    /// touching.
    /// </summary>
    private static double MinHeight(Vec2D[] verts, Vec2D impactPointWorld, Vec2D normal)
    {
        double m = double.PositiveInfinity;
        for (int k = 0; k < verts.Length; k++)
        {
            double h = (verts[k] - impactPointWorld).Dot(normal);
            if (h < m)
            {
                m = h;
            }
        }

        return m;
    }


    /// <summary>
    /// The contact skin for a part: <see cref="ContactSkinMetres"/>, scaled
    /// down for a part whose smaller side is under 0.2 m so a very small part
    /// cannot swallow the layer above it.
    /// </summary>
    private static double ContactSkinFor(GridBlueprint bp, string partInstanceId)
    {
        GridPart? part = bp.ByInstanceId(partInstanceId);
        if (part != null)
        {
            PartDef? d = PartCatalog.Resolve(part);
            if (d != null)
            {
                (double wx, double wy) = PartOrientation.EffectiveMetres(d, part);
                // Scaling only bites below 0.1 m. A 0.06 m side gives a skin of 0.03 m, while a
                // 0.15 m side gives min(0.05, 0.075) = 0.05 m.
                double small = Math.Min(wx, wy);
                if (small < 0.2)
                {
                    return Math.Min(ContactSkinMetres, small * 0.5);
                }
            }
        }

        return ContactSkinMetres;
    }


    /// <summary>
    /// Append one struck polygon to the struck set. The first polygon of a
    /// part becomes its record; a further polygon of the same part has its
    /// contact face merged into the record (envelope of both faces, lower
    /// height) rather than being appended a second time.
    /// </summary>
    private static void AddStruck(ref List<StruckPart>? zone, GridBlueprint bp,
        VesselCollisionGeometry.WorldPolygon poly, Vec2D impactPointWorld, Vec2D normal,
        double touchHeight, double height)
    {
        // The normal rotated a quarter turn. The face endpoints are the extreme touching vertices
        // along the surface.
        Vec2D along = new(-normal.Y, normal.X);
        int existing = -1;
        Vec2D from = Vec2D.Zero, to = Vec2D.Zero;
        double lowAlong = double.PositiveInfinity, highAlong = double.NegativeInfinity;

        if (zone != null)
        {
            for (int i = 0; i < zone.Count; i++)
            {
                if (zone[i].Part.InstanceId == poly.PartInstanceId)
                {
                    existing = i;
                    from = zone[i].From;
                    to = zone[i].To;
                    // The existing face is projected again so that a merge can only widen it.
                    lowAlong = (from - impactPointWorld).Dot(along);
                    highAlong = (to - impactPointWorld).Dot(along);

                    break;
                }
            }
        }

        Vec2D[] verts = poly.Vertices;
        for (int k = 0; k < verts.Length; k++)
        {
            Vec2D rel = verts[k] - impactPointWorld;
            // At least the polygon's lowest vertex always passes, because every caller passes a
            // touch height at or above that vertex's height. This means from and to always come
            // from real vertices.
            if (rel.Dot(normal) > touchHeight)
            {
                continue;                 // clear of the surface
            }

            double v = rel.Dot(along);
            if (v < lowAlong) { lowAlong = v; from = verts[k]; }
            if (v > highAlong) { highAlong = v; to = verts[k]; }
        }

        if (existing >= 0)
        {
            zone![existing] = zone[existing] with {
                From = from,
                To = to,
                Height = Math.Min(height, zone[existing].Height),
            };

            return;
        }

        GridPart? part = bp.ByInstanceId(poly.PartInstanceId);
        PartDef? def = part == null ? null : PartCatalog.Resolve(part);
        // A polygon whose part or definition cannot be resolved is dropped.
        if (part == null || def == null)
        {
            return;
        }

        (zone ??= []).Add(new StruckPart(part, def, from, to, height));
    }

    /// <summary>
    /// Break every further part that the shock of a struck part reaches at or
    /// above its own rating. The shock leaving a struck part is
    /// <c>impactSpeed × ShockTransmission(def)</c> and decays with the
    /// distance from the struck face.
    /// </summary>
    private static void AddShockFailures(
        Vessel vessel, GridBlueprint bp,
        VesselBlueprintRuntimeInfo info, List<StruckPart> zone,
        double impactSpeed, ref List<GridPart>? broken, ref double brokenSpan)
    {
        double sourceShock = 0;
        for (int i = 0; i < zone.Count; i++)
        {
            double shock = SourceShock(zone[i], broken, impactSpeed);
            if (shock > sourceShock)
            {
                sourceShock = shock;
            }
        }

        // Example: a 15 m/s contact gives 9 m/s from a rigid part and 3.75 m/s from a landing leg.
        // If even the strongest source is under the weakest rating, the polygon rebuild is
        // skipped.
        if (sourceShock < info.MinImpactToleranceMps)
        {
            return;
        }

        // A vessel without collision geometry gets an empty list here, so its shock failures are
        // never evaluated.
        IReadOnlyList<VesselCollisionGeometry.WorldPolygon> polys = VesselCollisionGeometry.BuildWorldPolygons(
            vessel, vessel.State.Position, vessel.State.Angle);
        for (int i = 0; i < polys.Count; i++)
        {
            VesselCollisionGeometry.WorldPolygon poly = polys[i];
            // Struck parts were already graded directly. The broken list grows inside this loop,
            // so a part with several polygons is added only once.
            if (IsStruck(zone, poly.PartInstanceId) ||
                broken != null && ContainsPart(broken, poly.PartInstanceId))
            {
                continue;
            }

            GridPart? part = bp.ByInstanceId(poly.PartInstanceId);
            if (part == null || part.Unbreakable)
            {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(part);
            // A quick rejection: if the strongest source cannot reach this rating, no single
            // source can.
            if (def == null || sourceShock < def.ImpactToleranceMps)
            {
                continue;
            }
            double receiverTolerance = def.ImpactToleranceMps;

            for (int z = 0; z < zone.Count; z++)
            {
                double src = SourceShock(zone[z], broken, impactSpeed);
                if (src < receiverTolerance)
                {
                    continue;
                }

                Vec2D from = zone[z].From;
                Vec2D to = zone[z].To;
                // Distance from the polygon's bounding circle to the face, clamped at 0. At 0.5 m
                // the factor is e^-0.5 ≈ 0.607, so a 9 m/s source delivers about 5.46 m/s.
                double transmitted = Math.Max(0,
                    DistanceToSegment(poly.Center, from, to) - poly.Radius) is double d
                    ? src * ShockFalloff(d)
                    : 0;
                if (transmitted < receiverTolerance)
                {
                    continue;
                }
                // Both the bounding-circle estimate and the distance to the actual outline must
                // carry enough shock. The cheaper circle test runs first.
                if (src * ShockFalloff(DistanceToOutline(
                    from, to, poly.Vertices)) < receiverTolerance)
                {
                    continue;
                }
                (broken ??= []).Add(part);
                (double fx, double fy) = PartOrientation.EffectiveMetres(def, part);
                double span = Math.Max(fx, fy);
                if (span > brokenSpan)
                {
                    brokenSpan = span;
                }

                // One source that reaches the part is enough to break it.
                break;
            }
        }
    }

    private static double SourceShock(
        in StruckPart struck,
        List<GridPart>? broken,
        double impactSpeed)
    {
        // Unbreakable struck parts and struck parts that already broke transmit nothing.
        if (struck.Part.Unbreakable)
        {
            return 0;
        }

        if (broken != null && ContainsPart(broken, struck.Part.InstanceId))
        {
            return 0;
        }

        return impactSpeed * ShockTransmission(struck.Def);
    }

    /// <summary>Fraction of the contact speed a struck part passes on as
    /// shock. Landing legs model a crushable touchdown point and pass on
    /// <see cref="LandingLegShockTransmission"/>; rigid parts pass on
    /// <see cref="RigidShockTransmission"/>.</summary>
    public static double ShockTransmission(PartDef def)
    {
        // An exact, case-sensitive tag match. Any other part counts as rigid.
        foreach (string tag in def.Tags)
        {
            if (tag == LandingLegsTag)
            {
                return LandingLegShockTransmission;
            }
        }

        return RigidShockTransmission;
    }

    /// <summary>Exponential decay of shock with distance, over
    /// <see cref="ShockFalloffMetres"/>.</summary>
    public static double ShockFalloff(double distanceMetres)
    {
        // At 0 m the factor is 1, and at 1 m it is e^-1 ≈ 0.368.
        return Math.Exp(-distanceMetres / ShockFalloffMetres);
    }

    private static bool IsStruck(List<StruckPart> zone, string instanceId)
    {
        for (int i = 0; i < zone.Count; i++)
        {
            if (zone[i].Part.InstanceId == instanceId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Minimum distance between a struck face and the outline
    /// edges of a polygon.</summary>
    private static double DistanceToOutline(
        Vec2D from, Vec2D to, Vec2D[] vertices)
    {
        // An outline with no vertices gives infinity, and therefore no transmitted shock.
        double best = double.PositiveInfinity;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vec2D a = vertices[i];
            // The last vertex wraps around to the first to close the outline.
            Vec2D b = vertices[(i + 1) % vertices.Length];
            best = Math.Min(best, DistanceToSegment(from, a, b));
            best = Math.Min(best, DistanceToSegment(to, a, b));
            best = Math.Min(best, DistanceToSegment(a, from, to));
        }

        return best;
    }

    private static double DistanceToSegment(Vec2D point, Vec2D a, Vec2D b)
    {
        Vec2D edge = b - a;
        double lengthSq = edge.LengthSquared;
        // A degenerate face, such as the single point of a known contact part, measures the
        // distance to that point.
        double t = lengthSq > 1e-18
            ? Math.Clamp((point - a).Dot(edge) / lengthSq, 0, 1)
            : 0;

        return (point - (a + edge * t)).Length;
    }

    /// <summary>A breaking tank holding reactive fuel takes the connected
    /// tanks holding reactive fuel with it.</summary>
    private static void ExpandConnectedTankFailures(
        Vessel vessel, GridBlueprint blueprint,
        List<GridPart> broken, ref double brokenSpan)
    {
        Dictionary<string, TankTaper>? tapers = null;
        // The count is fixed at the start, so only the parts broken before this call are expanded.
        // Tanks added here do not cascade further in the same call.
        for (int i = 0, count = broken.Count; i < count; i++)
        {
            if (!TankExplosionImpulse.HoldsReactiveFuel(vessel, blueprint, broken[i], ref tapers))
            {
                continue;
            }

            foreach (string id in TankFailureCascade.ConnectedTankIds(blueprint, broken[i]))
            {
                if (ContainsPart(broken, id))
                {
                    continue;
                }

                GridPart? connected = blueprint.ByInstanceId(id);
                if (connected == null || connected.Unbreakable ||
                    !TankExplosionImpulse.HoldsReactiveFuel(vessel, blueprint, connected, ref tapers))
                {
                    continue;
                }

                broken.Add(connected);
                PartDef? def = PartCatalog.Resolve(connected);
                if (def != null)
                {
                    (double x, double y) = PartOrientation.EffectiveMetres(def, connected);
                    brokenSpan = Math.Max(brokenSpan, Math.Max(x, y));
                }
            }
        }
    }

    private static bool HasUnbreakable(GridBlueprint blueprint) =>
        VesselBlueprintRuntimeInfo.Of(blueprint).AnyPartUnbreakable;

    private static bool ContainsPart(List<GridPart> parts, string instanceId)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].InstanceId == instanceId)
            {
                return true;
            }
        }

        return false;
    }

    /// <param name="vesselContact">True when the surface is another vessel,
    /// so the momentum exchange already owns its velocity.</param>
    /// <param name="impactOffsetFromVessel">Exact lever arm from the vessel's
    /// position, when the caller has one; otherwise it is derived from the
    /// impact point and the precise position.</param>
    private static void ApplyPartial(
        WorldState world, Vessel vessel, GridBlueprint bp,
        List<GridPart> broken, Vec2D normal,
        Vec2D impactPointWorld, double impactSpeed,
        double maxBrokenTolerance, double brokenSpan,
        bool vesselContact,
        Vec2D? impactOffsetFromVessel = null,
        bool blast = false)
    {
        // Everything read here describes the vessel before the split, and all later reads refer to
        // these saved values.
        bool wasActive = world.ActiveVesselId == vessel.Id;
        double angle = vessel.State.Angle;
        PreciseVec2 origin = vessel.State.PrecisePosition;
        double angularVelocity = vessel.State.AngularVelocity;

        // Lever arm measured from the *pre-split* position and the
        // pre-split spin: the impact point does not move when the pieces
        // separate.
        Vec2D arm = impactOffsetFromVessel ?? (impactPointWorld - origin.Value);
        Vec2D impactVelocity = vessel.State.Velocity
            + new Vec2D(-arm.Y, arm.X) * angularVelocity;

        VesselPoseSnapshot impactPose = VesselPoseSnapshot.For(vessel);
        // The tank blast and its sound are measured against the intact vessel and pose, before the
        // blueprint is replaced.
        TankExplosionImpulse.Blast blastIntent = TankExplosionImpulse.Measure(
            vessel,
            broken,
            impactPose);
        VesselExplosionSoundKind explosionSound =
            VesselExplosionSoundClassifier.ForTankBlast(
                vessel,
                blastIntent,
                impactPointWorld,
                world.EvalTime);

        (double cx, double cy) = GridBlueprintPhysics.Of(bp).BboxCentre;

        HashSet<string> brokenSet = BlueprintSurgery.IdSet(broken);
        bool hasPod = HasPod(bp);

        // Crew in broken parts are announced as casualties here. Their parts belong to no piece.
        foreach (GridPart part in broken)
        {
            if (vessel.State.CrewByPart.TryGetValue(part.InstanceId, out IReadOnlyList<CrewMember>? crew)
                && crew.Count > 0)
            {
                CrewCasualties.Announce(
                    world,
                    vessel.Id,
                    crew,
                    "impact",
                    wasActive);
            }
        }

        // Classification: compute piece identities without the broken parts,
        // then turn those partitions into physical piece blueprints.
        Assembly assembly = vessel.Structure;
        // Partitioning the projection with the broken parts stripped out keeps a broken part from
        // bridging two groups.
        GridBlueprint workingBp = SeparatorResolver.StrippedProjection(
            vessel, brokenSet, bp.Name);
        List<HashSet<string>> groups =
            StructurePartition.Partition(
                workingBp,
                VesselPartitioner.MechanicalPair);

        HashSet<string> sourceGroup = ChooseSourceGroup(
            workingBp, groups);

        // The source group goes first, so pieces[0] is always the surviving hull.
        List<IReadOnlySet<string>> targetGroups =
            new(groups.Count)
            {
                sourceGroup
            };

        foreach (HashSet<string> group in groups)
        {
            if (!ReferenceEquals(group, sourceGroup))
            {
                targetGroups.Add(group);
            }
        }

        // Split the original assembly into the chosen groups; the first piece
        // is the surviving hull.
        IReadOnlyList<StructureSurgery.Piece>
            pieces = StructureSurgery.PartitionIntoGroups(
                assembly,
                targetGroups,
                vessel.State.JointAngle);

        List<StageSpec> ourStages = vessel.Stages;

        GridBlueprint ourBp =
            SeparatorResolver.PieceBlueprint(
                bp,
                pieces[0].Structure,
                bp.Name, ourStages);

        IReadOnlyList<GridPart> retainedParts = ourBp.Parts;
        var retainedSurvivorIds = BlueprintSurgery.IdSet(retainedParts);

        // The anchor is resolved in the original blueprint so that the part's pose from before the
        // split applies.
        SeparatorResolver.LiveAnchor? retainedAnchor =
            SeparatorResolver.CaptureLiveAnchor(
                impactPose,
                bp.ByInstanceId(retainedParts[0].InstanceId),
                origin,
                angle);

        var wreckages =
            new List<(HashSet<string> Ids, GridBlueprint Bp, Vec2D WorldOffset, SeparatorResolver.LiveAnchor? Anchor)>();

        // Groups without a piece, or whose blueprint comes out empty, produce no wreck.
        for (int i = 1; i < groups.Count; i++)
        {
            StructureSurgery.Piece? piece = pieces[i];
            if (piece is null)
            {
                continue;
            }

            GridBlueprint wreckBp =
                SeparatorResolver.PieceBlueprint(
                    bp,
                    piece.Structure,
                    bp.Name + "-wreck",
                    ourStages);

            IReadOnlyList<GridPart> wreckParts = wreckBp.Parts;
            if (wreckParts.Count == 0)
            {
                continue;
            }

            (double wreckCX, double wreckCY) = GridBlueprintPhysics.Of(wreckBp).BboxCentre;

            // This is the offset of the wreck's box centre from the original box centre, in the
            // vessel frame. At angle 0, a wreck centre 2 m above the original gives a local offset
            // of (0, 2).
            Vec2D wreckWorldOffset = VesselFrame.WorldOffset(
                wreckCX - cx,
                wreckCY - cy,
                angle);

            SeparatorResolver.LiveAnchor? wreckAnchor = SeparatorResolver.CaptureLiveAnchor(
                impactPose,
                bp.ByInstanceId(wreckParts[0].InstanceId),
                origin,
                angle);

            wreckages.Add((BlueprintSurgery.IdSet(wreckParts), wreckBp, wreckWorldOffset, wreckAnchor));
        }

        // Captured before the structure is replaced.
        bool hadInternalOriginLink = assembly.Links.Count > 0;

        // On a surface contact, cancel the approach speed along the normal,
        // capped at the strongest broken part's rating.
        if (!vesselContact)
        {
            // Example: approaching the surface at 12 m/s with the strongest broken part rated 8
            // m/s removes only 8 m/s. A vessel moving away has nothing removed.
            double approach = Math.Min(
                Math.Max(0, -vessel.State.Velocity.Dot(normal)),
                maxBrokenTolerance);

            vessel.State.Velocity += normal * approach;
        }

        // Every piece starts from this velocity, so the wrecks also share the cancelled approach
        // speed.
        Vec2D preContactVelocity = vessel.State.Velocity;

        // Captured before the blueprint changes, so that the ropes can be remapped onto the pieces
        // afterwards.
        RopeTopologySnapshot? ropeTopology = RopeTopologySnapshot.Capture(
            world, vessel);

        (double retainedCenterX, double retainedCenterY) = GridBlueprintPhysics.Of(
            ourBp).BboxCentre;

        Vec2D retainedWorldOffset = VesselFrame.WorldOffset(
            retainedCenterX - cx,
            retainedCenterY - cy,
            angle);

        // The hull moves to the centre of its own bounding box.
        vessel.State.PrecisePosition = origin + retainedWorldOffset;

        // Each piece keeps the shared velocity plus the spin velocity at its
        // own lever arm.
        vessel.State.Velocity = preContactVelocity + Vec2D.SpinVelocity(
            angularVelocity, retainedWorldOffset);

        vessel.SetBlueprint(ourBp);
        vessel.Stages =
            StageOps.FilterTo(ourStages, retainedSurvivorIds);
        vessel.Rails = null;
        vessel.ContactPersistent = true;
        if (retainedAnchor != null)
        {
            SeparatorResolver.ApplyLiveAnchor(
                vessel,
                retainedParts[0],
                retainedAnchor.Value,
                angle);

            // The anchor may have moved the hull, so the spin velocity is recomputed from the
            // actual offset.
            if (hadInternalOriginLink)
            {
                vessel.State.Velocity = preContactVelocity + Vec2D.SpinVelocity(
                    angularVelocity,
                    vessel.State.PrecisePosition - origin);
            }
        }

        // Keep the new pieces from colliding with each other right after
        // the split.
        double suppressUntil = world.SimTime + 0.75;
        var spawned = new List<Vessel>();
        List<(List<string> Ids, Vec2D Pos, double Span)>? fixedResidual = null;
        foreach ((HashSet<string> ids, GridBlueprint wreckBp, Vec2D wreckWorldOffset, SeparatorResolver.LiveAnchor? wreckAnchor) in wreckages)
        {
            // A wreck is spawned only if it has a pod, carries crew, holds an unbreakable part or
            // is kept by debris retention. Otherwise it is reported as crushed parts at its
            // centre, and its runtime state is dropped by the prune below.
            if (!HasPod(wreckBp)
                && !CarriesCrew(vessel.State, ids) && !HasUnbreakable(wreckBp) && !DebrisRetention.Keeps(
                world, vessel, wreckBp.Parts[0].InstanceId))
            {
                GridBlueprintPhysics wreckPhysics = GridBlueprintPhysics.Of(wreckBp);
                (fixedResidual ??= []).Add((new List<string>(ids), (origin + wreckWorldOffset).Value,
                    Math.Max(wreckPhysics.Width, wreckPhysics.Height)));

                continue;
            }

            var state = new VesselState
            {
                PrecisePosition = origin + wreckWorldOffset,
                Velocity = preContactVelocity + Vec2D.SpinVelocity(
                    angularVelocity, wreckWorldOffset),
                Angle = angle, AngularVelocity = angularVelocity,
                Throttle = 0, EngineOn = false, RcsEnabled = false,
            };
            // Per-part state moves before the crew check, which reads the wreck's own crew map.
            VesselRuntimeState.CopySharedScalars(vessel.State, state);
            VesselRuntimeState.Move(vessel.State, state, ids);

            bool crewed = false;
            foreach ((string _, IReadOnlyList<CrewMember> crew) in state.CrewByPart)
            {
                if (crew.Count > 0)
                {
                    crewed = true;

                    break;
                }
            }

            // A wreck with crew or a pod stays a craft, and any other wreck becomes debris.
            var wreck = new Vessel(
                FreshWreckId(world, vessel.Id),
                vessel.PrimaryBody,
                state,
                wreckBp)
            {
                Kind = crewed || HasPod(wreckBp) ? VesselKind.Player
                : VesselKind.Debris,
                ContactPersistent = true,
                Rails = null,
                Stages = StageOps.FilterTo(ourStages, ids),
            };
            wreck.InheritLaunchLineage(vessel);

            if (wreckAnchor != null)
            {
                SeparatorResolver.ApplyLiveAnchor(
                    wreck,
                    wreckBp.Parts[0],
                    wreckAnchor.Value,
                    angle);

                if (hadInternalOriginLink)
                {
                    state.Velocity = preContactVelocity + Vec2D.SpinVelocity(
                        angularVelocity,
                        state.PrecisePosition - origin);
                }
            }

            // The wreck must be in the world before the split record and the pair suppression
            // refer to it.
            world.AddVessel(wreck);
            VesselSplit.Record(world, vessel, wreck, false);

            spawned.Add(wreck);
            OrbitalContactResolver.SuppressPair(world, vessel.Id, wreck.Id, suppressUntil);
        }

        // Wrecks are suppressed against each other too. Three wrecks give three pairs here, in
        // addition to the three hull pairs.
        for (int i = 0; i < spawned.Count; i++)
        {
            for (int j = i + 1; j < spawned.Count; j++)
            {
                OrbitalContactResolver.SuppressPair(
                    world, spawned[i].Id, spawned[j].Id, suppressUntil);
            }
        }

        // Drop runtime state for parts that left the surviving hull.
        VesselRuntimeState.Prune(vessel.State, retainedSurvivorIds);

        // Remapping follows the prune, so ropes see only the parts each vessel still has.
        ropeTopology?.RemapTo(vessel, vessel.Id, renamedIds: null);
        foreach (Vessel detached in spawned)
        {
            ropeTopology?.RemapTo(detached, vessel.Id, renamedIds: null);
        }

        ropeTopology?.Apply(world);
        // Applied after spawning, so the blast impulse also reaches the new wrecks.
        TankExplosionImpulse.Apply(blastIntent, vessel, spawned);

        var brokenIds = new List<string>(broken.Count);
        foreach (GridPart part in broken)
        {
            brokenIds.Add(part.InstanceId);
        }

        // This event lists every broken part. The fuel mass appears only on this event, and the
        // residual events below leave it unset.
        world.SimEvents.Add(new PartsCrushedEvent
        {
            VesselId = vessel.Id,
            CrushedPartIds = brokenIds,
            WorldPosition = impactPointWorld,
            OriginShift = vessel.State.PrecisePosition - origin,
            WasActive = wasActive,
            ExplosionSound = explosionSound,
            ExplodingFuelMassKg = blastIntent.FuelMassKg,
            ImpactSpeed = impactSpeed,
            ImpactVelocity = impactVelocity,
            // A contact with another vessel reports no surface normal.
            SurfaceNormal = vesselContact ? null : normal,
            Blast = blast,
            SpanMetres = brokenSpan
        });

        if (fixedResidual != null)
        {
            foreach ((List<string> Ids, Vec2D Pos, double Span) warm in fixedResidual)
            {
                world.SimEvents.Add(new PartsCrushedEvent
                {
                    VesselId = vessel.Id,
                    CrushedPartIds = warm.Ids,
                    WorldPosition = warm.Pos,
                    OriginShift = vessel.State.PrecisePosition - origin,
                    WasActive = wasActive,
                    ExplosionSound = explosionSound,
                    ImpactSpeed = impactSpeed,
                    ImpactVelocity = impactVelocity,
                    SurfaceNormal = vesselContact ? null : normal,
                    Blast = blast,
                    SpanMetres = warm.Span
                });
            }
        }

        // The hull lost its only pod and no wreck carries one, so control is gone and the hull
        // becomes debris.
        if (hasPod && !HasPod(vessel.Blueprint) && !AnyWreckHasPod(wreckages))
        {
            vessel.Kind = VesselKind.Debris;
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = wasActive,
                Cause = new ImpactWithBody { BodyName = vessel.PrimaryBody.DisplayName }
            });
        }
    }



    /// <summary>The group that stays the original vessel: the first group
    /// holding a command part, else the largest.</summary>
    private static HashSet<string> ChooseSourceGroup(
        GridBlueprint bp,
        List<HashSet<string>> groups)
    {
        // The first group with a command part wins, in partition order. Among groups of equal size
        // the earlier one is kept.
        HashSet<string>? best = null;
        foreach (HashSet<string> group in groups)
        {
            foreach (string id in group)
            {
                GridPart? part = bp.ByInstanceId(id);
                PartDef? def = part == null ? null : PartCatalog.Resolve(part);
                if (def?.Category == PartCategory.Command)
                {
                    return group;
                }
            }

            if (best == null || group.Count > best.Count)
            {
                best = group;
            }
        }

        return best ?? groups[0];
    }

    private static bool CarriesCrew(VesselState state, HashSet<string> ids)
    {
        foreach (string id in ids)
        {
            if (state.CrewByPart.TryGetValue(id, out IReadOnlyList<CrewMember>? crew) && crew.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Is anything here a command pod.</summary>
    private static bool HasPod(GridBlueprint bp) =>
        VesselBlueprintRuntimeInfo.Of(bp).HasCommandPod;

    /// <summary>A wreck's id: the next id from the world's spawn ids when
    /// there are any, else the first free <c>&lt;stem&gt;-wN</c> of the live
    /// world.</summary>
    private static string FreshWreckId(WorldState world, string sourceId)
    {
        // Spawn ids take precedence over derived names.
        if (world.SpawnIds is { } spawn)
        {
            return spawn.Next();
        }

        string stem = DerivedVesselId.Stem(sourceId);
        int n = 0;
        string id;
        do
        {
            // Tries stem-w0, stem-w1 and so on until an id is free.
            id = $"{stem}-w{n++}";
        }
        while (world.IsVesselIdInUse(id));

        return id;
    }

    internal static bool AnyWreckHasPod(List<(HashSet<string> Ids, GridBlueprint Bp,
        Vec2D WorldOffset, SeparatorResolver.LiveAnchor? Anchor)> infos)
    {
        foreach ((HashSet<string> _, GridBlueprint bb, Vec2D _, SeparatorResolver.LiveAnchor? _) in infos)
        {
            if (HasPod(bb))
            {
                return true;
            }
        }

        return false;
    }

    public enum Outcome
    {
        None,
        Partial,
        FullShatter,
    }
}
