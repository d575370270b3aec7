using System;
using System.Collections.Generic;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class SurfaceContactResolver
{
    /// <summary>
    /// True when <paramref name="point"/> is exactly one of the hull's polygon vertices or one
    /// of the deployed leg feet.
    /// </summary>
    private static bool IsHullCorner(List<VesselCollisionGeometry.WorldPolygon> polys,
        List<Vec2D> feet, Vec2D point)
    {
        // The comparison is exact, so only a point taken unchanged from these arrays matches.
        foreach (var poly in polys)
        {
            for (int k = 0; k < poly.Vertices.Length; k++)
            {
                if (poly.Vertices[k].X == point.X && poly.Vertices[k].Y == point.Y) return true;
            }
        }
        for (int f = 0; f < feet.Count; f++)
        {
            if (feet[f].X == point.X && feet[f].Y == point.Y) return true;
        }
        return false;
    }

    /// <summary>
    /// Probes points along every hull edge (skipping those farther out than
    /// <paramref name="farAbove"/>) against the solid contact radius. Reports the deepest gap and
    /// the outward normal of the edge it lies on. When the deepest gap is within
    /// <paramref name="groundBand"/>, the probes within a small band of it give the lowest and
    /// highest support points along <paramref name="tan"/>.
    /// </summary>
    private static bool FaceSupport(WorldState world, Vessel vessel,
        SurfaceContactResolver.Workspace workspace,
        List<VesselCollisionGeometry.WorldPolygon> polys,
        SurfaceContactResolver.StructureSurfaceQuery structureQuery,
        Vec2D tan, double farAbove, double groundBand, double lengthScale,
        out Vec2D lowPoint, out Vec2D highPoint,
        out double deepestGap, out Vec2D deepestFaceNormal)
    {
        t_faceSupportScans++;
        highPoint = lowPoint = Vec2D.Zero;
        deepestFaceNormal = Vec2D.Zero;
        // This scan's probes are appended after mark, and only those are read below. The count is
        // reset to mark before returning, so the workspace keeps its earlier probe count.
        int mark = workspace.ProbeCount;
        double perimeter = 0;
        foreach (var poly in polys)
        {
            var pv = poly.Vertices;
            for (int k = 0; k < pv.Length; k++) perimeter += (pv[(k + 1) % pv.Length] - pv[k]).Length;
        }
        // For example, a perimeter of 40 m and a length scale of 5 give max(0.1, 0.078) = 0.1 m.
        // The perimeter/512 floor keeps the probe count near 512 however large the hull.
        double probeStep = Math.Max(0.02 * lengthScale, perimeter / 512);
        // Every probe is recorded in the workspace; only touch-band points feed the support span.
        deepestGap = double.PositiveInfinity;
        foreach (var poly in polys)
        {
            var vertices = poly.Vertices;
            for (int k = 0; k < vertices.Length; k++)
            {
                Vec2D a = vertices[k];
                Vec2D edge = vertices[(k + 1) % vertices.Length] - a;
                // Probes run at interior points only, so vertices are never probed. An edge no
                // longer than probeStep yields no probes.
                int steps = (int)Math.Ceiling(edge.Length / probeStep);
                for (int step = 1; step < steps; step++)
                {
                    Vec2D point = a + edge * ((double)step / steps);
                    // Points farther out than the far-above bound are not probed.
                    if (point.LengthSquared > farAbove * farAbove) continue;
                    t_faceProbeQueries++;
                    double gap = point.Length - SolidContactRadiusAt(world, vessel,
                        Math.Atan2(point.Y, point.X), structureQuery);
                    workspace.AddProbePoint(point, gap);
                    if (gap < deepestGap)
                    {
                        deepestGap = gap;
                        // The perpendicular is flipped to point away from the polygon centre,
                        // giving the outward face normal.
                        Vec2D faceNormal = new Vec2D(edge.Y, -edge.X);
                        deepestFaceNormal = faceNormal.Dot(point - poly.Center) < 0 ? -faceNormal : faceNormal;
                    }
                }
            }
        }
        bool any = false;
        // With no probes, deepestGap stays infinite, this test fails, and the outputs stay zero.
        if (deepestGap <= groundBand)
        {
            // Band is anchored at the deepest probe.
            double band = deepestGap + 0.02 * lengthScale;
            double minSupport = double.PositiveInfinity;
            double maxSupport = double.NegativeInfinity;
            for (int i = mark; i < workspace.ProbeCount; i++)
            {
                if (workspace.ProbeGaps[i] > band) continue;
                Vec2D point = workspace.ProbePoints[i];
                double s = point.Dot(tan);
                if (s < minSupport) { minSupport = s; lowPoint = point; }
                if (s > maxSupport) { maxSupport = s; highPoint = point; }
                any = true;
            }
        }
        workspace.ProbeCount = mark;
        return any;
    }

    /// <summary>
    /// Widens a settled base contact span along hull edges whose outward normal faces down
    /// toward the body and whose probe points lie within a small gap band of the resting surface.
    /// </summary>
    private static void WidenBaseByFaces(WorldState world, Vessel vessel,
        List<VesselCollisionGeometry.WorldPolygon> polys,
        SurfaceContactResolver.StructureSurfaceQuery structureQuery,
        Vec2D tan, double farAbove, double lengthScale,
        ref double minT, ref double maxT,
        ref Vec2D minPoint, ref Vec2D maxPoint)
    {
        t_faceSupportScans++;
        double perimeter = 0;
        foreach (var poly in polys)
        {
            var pv = poly.Vertices;
            for (int k = 0; k < pv.Length; k++) perimeter += (pv[(k + 1) % pv.Length] - pv[k]).Length;
        }
        double probeStep = Math.Max(0.02 * lengthScale, perimeter / 512);
        // For a length scale of 5, probes with gap in [-5, 0.1] widen the span. The span passed in
        // is only ever widened, never narrowed.
        double floorGap = -1 * lengthScale;
        double ceilingGap = 0.02 * lengthScale;
        foreach (var poly in polys)
        {
            var vertices = poly.Vertices;
            for (int k = 0; k < vertices.Length; k++)
            {
                Vec2D a = vertices[k];
                Vec2D edge = vertices[(k + 1) % vertices.Length] - a;
                Vec2D faceNormal = new Vec2D(edge.Y, -edge.X);
                Vec2D mid = a + edge * 0.5;
                if (faceNormal.Dot(mid - poly.Center) < 0) faceNormal = -faceNormal;
                // Only edges whose outward normal points down toward the body count as faces.
                double lengthProduct = faceNormal.Length * mid.Length;
                if (!(lengthProduct > 0)) continue;
                double perpEnd = -faceNormal.Dot(mid);
                if (perpEnd < FaceOnPeakMinDownCos * lengthProduct) continue;
                int steps = (int)Math.Ceiling(edge.Length / probeStep);
                for (int step = 1; step < steps; step++)
                {
                    Vec2D point = a + edge * ((double)step / steps);
                    if (point.LengthSquared > farAbove * farAbove) continue;
                    t_faceProbeQueries++;
                    double gap = point.Length - SolidContactRadiusAt(world, vessel,
                        Math.Atan2(point.Y, point.X), structureQuery);
                    if (gap > ceilingGap || gap < floorGap) continue;
                    double support = point.Dot(tan);
                    if (support < minT) { minT = support; minPoint = point; }
                    if (support > maxT) { maxT = support; maxPoint = point; }
                }
            }
        }
    }

    private static bool DigNear(Vessel vessel, double boundingRadius)
        => CarvedGroundWithin(vessel, boundingRadius)
#pragma warning disable CS0618
            && vessel.PrimaryBody.HasDigsNear(vessel.State.Position, boundingRadius + 30);
#pragma warning restore CS0618

    /// <summary>True when completed dig pockets could change this vessel's support radius.</summary>
    internal static bool CarvedGroundWithin(Vessel vessel, double boundingRadius)
        => vessel.PrimaryBody.HasDigs
#pragma warning disable CS0618
            && vessel.PrimaryBody.HasDigsWithin(vessel.State.Position, boundingRadius + 30);
#pragma warning restore CS0618

    private static bool FreeSpaceAround(Vessel vessel, double boundingRadius)
        => vessel.PrimaryBody.HasFreeSpaceBesidesDigs || CarvedGroundWithin(vessel, boundingRadius);

    /// <summary>
    /// True when the face under <paramref name="support"/> faces down toward the body closely
    /// enough to rest on, and its deepest gap is not buried more than one length scale.
    /// </summary>
    internal static bool FaceRestsOnPeak(Vec2D support, double deepestGap, Vec2D faceNormal,
        double lengthScale)
    {
        // A deepest gap more than one length scale below the surface is rejected. A zero length
        // product also gives false.
        if (deepestGap < -1 * lengthScale) return false;
        double lengthProduct = faceNormal.Length * support.Length;
        return lengthProduct > 0 && -faceNormal.Dot(support) >= FaceOnPeakMinDownCos * lengthProduct;
    }

    /// <summary>Seating applies to vessels that are neither astronauts nor wheeled.</summary>
    private static bool SeatingApplies(Vessel vessel)
    {
        if (vessel.Kind == VesselKind.Astronaut) return false;
        GridBlueprint? blueprint = vessel.Blueprint;
        // A vessel with no blueprint is seated.
        return blueprint == null || !VesselBlueprintRuntimeInfo.Of(blueprint).HasWheels;
    }

    /// <summary>
    /// True when the centre of mass leans to one side of the deepest probe point and no probe
    /// on that side rises slowly enough (within <see cref="SeatToleranceRadians"/>) to hold it.
    /// <paramref name="seatPivot"/> is then the deepest probe point.
    /// </summary>
    private static bool IsUnseated(SurfaceContactResolver.Workspace workspace, Vec2D tangent,
        Vec2D normal, Vec2D comWorld, double lengthScale, out Vec2D seatPivot)
    {
        double comAlong = comWorld.Dot(tangent);
        seatPivot = Vec2D.Zero;
        int count = workspace.ProbeCount;
        if (count == 0) return false;
        Vec2D[] points = workspace.ProbePoints;
        double[] gaps = workspace.ProbeGaps;
        int deepest = 0;
        for (int i = 1; i < count; i++)
        {
            if (gaps[i] < gaps[deepest]) deepest = i;
        }
        double pivotAlong = points[deepest].Dot(tangent);
        // A centre of mass less than 0.02 length scales above the pivot, along the normal, is
        // treated as seated.
        if ((comWorld - points[deepest]).Dot(normal) < 0.02 * lengthScale) return false;
        double lean = comAlong - pivotAlong;
        if (lean == 0) return false;
        int side = Math.Sign(lean);
        double minReach = 0.05 * lengthScale;
        double maxRise = 0.02 * lengthScale;
        double minSlope = double.PositiveInfinity;
        // Only probes on the leaning side, more than minReach out and rising at most maxRise above
        // the deepest, are checked. For reach 0.5 and rise 0.01 the slope is 0.02, which holds the
        // seat if it is no more than SeatToleranceRadians. rise/reach is a tangent, which is close
        // to radians at these small angles. If no probe qualifies, minSlope stays infinite and the
        // vessel is unseated.
        for (int i = 0; i < count; i++)
        {
            double reach = (points[i].Dot(tangent) - pivotAlong) * side;
            if (reach <= minReach) continue;
            double rise = gaps[i] - gaps[deepest];
            if (rise > maxRise) continue;
            minSlope = Math.Min(minSlope, rise / reach);
        }
        if (minSlope <= SeatToleranceRadians) return false;
        seatPivot = points[deepest];
        return true;
    }

    /// <summary>
    /// Widens the tangent span <paramref name="minSupport"/>..<paramref name="maxSupport"/> by
    /// every hull vertex and deployed leg foot lying within the ground band of the solid surface.
    /// </summary>
    /// <returns>The number of surface queries issued.</returns>
    internal static int IncludeGroundSupport(WorldState world, Vessel vessel,
        List<VesselCollisionGeometry.WorldPolygon> polygons,
        Vec2D origin, Vec2D tangent, ref double minSupport, ref double maxSupport)
    {
        Vec2D r = vessel.State.Position;
        double dist = r.Length;
        if (dist <= 1e-6 || !double.IsFinite(dist)) return 0;

        int surfaceQueries = 0;
        double theta = Math.Atan2(r.Y, r.X);
        // The bounding radius over distance is clamped to 1 to keep Asin in its domain, which
        // gives π/2 when the hull reaches the centre. A bounding radius of 10 at distance 1000
        // gives about 0.01 rad.
        double halfArc = Math.Asin(Math.Min(1.0, VesselCollisionGeometry.BoundingRadius(vessel) / dist));
        var structures = StructuresWithin(world, vessel, theta, halfArc);
        double maxGroundRadius = Math.Max(GroundRadiusBound(vessel.PrimaryBody, theta, halfArc),
            structures.IsEmpty ? 0 : MaxStructureRadiusWithin(world, vessel, theta, halfArc))
            + StabilityGroundBandMetres;
        for (int p = 0; p < polygons.Count; p++)
        {
            var polygon = polygons[p];
            foreach (var point in polygon.Vertices)
            {
                double pointRadius = point.Length;
                // A vertex is skipped only when it lies both above every ground and structure
                // radius in the arc and inside the arc. Vertices outside the arc are always
                // queried.
                if (pointRadius > maxGroundRadius
                    && Math.Abs(NormalisedDelta(Math.Atan2(point.Y, point.X) - theta)) <= halfArc)
                    continue;
                ++surfaceQueries;
                IncludeGroundSupportPoint(world, vessel, structures, point, origin, tangent,
                    ref minSupport, ref maxSupport);
            }
        }

        // Deployed landing leg feet count as support points too.
        var feet = DeployedLegFootWorldPoints(vessel);
        for (int f = 0; f < feet.Count; f++)
        {
            IncludeGroundSupportPoint(world, vessel, structures, feet[f], origin, tangent,
                ref minSupport, ref maxSupport);
        }
        return surfaceQueries + feet.Count;
    }

    /// <summary>
    /// The tangent span <see cref="IncludeGroundSupport"/> aggregates, as world points
    /// <c>first → last</c>. A non-finite or degenerate radius produces no span.
    /// </summary>
    internal static bool TryGroundSupportSpan(WorldState world, Vessel vessel,
        out Vec2D first, out Vec2D last)
        => TryGroundSupportSpan(world, vessel, out first, out last, out _);

    /// <summary>
    /// <see cref="TryGroundSupportSpan"/> with the number of surface queries it issued.
    /// </summary>
    internal static bool TryGroundSupportSpan(WorldState world, Vessel vessel,
        out Vec2D first, out Vec2D last, out int surfaceQueries)
    {
        first = last = default;
        surfaceQueries = 0;
        Vec2D r = vessel.State.Position;
        double dist = r.Length;
        if (dist <= 1e-6 || !double.IsFinite(dist)) return false;
        // No hull point can reach ground support when the whole hull lies above the body's
        // highest contact radius plus structure deck headroom and the ground band.
        CelestialBody proxyBody = vessel.PrimaryBody;
        // If even the nearest possible hull point is above the highest contact radius plus deck
        // headroom and band, no query is issued.
        if (dist - VesselCollisionGeometry.BoundingRadius(vessel)
            > proxyBody.MaxContactRadius + MaxStructureDeckTop(world, proxyBody)
            + StabilityGroundBandMetres)
            return false;
        Vec2D tangent = new Vec2D(-r.Y / dist, r.X / dist);
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        // Using r as origin makes min and max offsets along the tangent from the vessel position.
        surfaceQueries = IncludeGroundSupport(world, vessel,
            VesselCollisionGeometry.BuildWorldPolygons(vessel, r, vessel.State.Angle), r, tangent,
            ref min, ref max);
        // If no point fell within the band, min and max keep their infinities, and min > max
        // signals no span.
        if (min > max) return false;
        first = r + tangent * min;
        last = r + tangent * max;
        return true;
    }

    private static void IncludeGroundSupportPoint(WorldState world, Vessel vessel,
        SurfaceContactResolver.StructureSurfaceQuery structures, Vec2D point, Vec2D origin, Vec2D tangent,
        ref double minSupport, ref double maxSupport)
    {
        double theta = Math.Atan2(point.Y, point.X);
        // Points below the surface count too. Only points higher than the band above it are left
        // out.
        if (point.Length - SolidContactRadiusAt(world, vessel, theta, structures) > StabilityGroundBandMetres)
            return;
        double support = (point - origin).Dot(tangent);
        minSupport = Math.Min(minSupport, support);
        maxSupport = Math.Max(maxSupport, support);
    }

    private static void CacheToppleProbe(
        SurfaceContactResolver.Workspace workspace, VesselState state, double past, Vec2D pivot,
        Vec2D tangent, bool unseated, Vec2D seatPivot)
    {
        workspace.ToppleUnseated = unseated;
        workspace.ToppleSeatPivot = seatPivot;
        workspace.HasToppleProbe = true;
        // Position, angle and joint-angle version identify the pose these topple values were
        // computed for.
        workspace.ToppleProbePosition = state.Position;
        workspace.ToppleProbeAngle = state.Angle;
        workspace.ToppleProbePoseVersion = state.JointAngle.Version;
        workspace.TopplePast = past;
        workspace.TopplePivot = pivot;
        workspace.ToppleTangent = tangent;
    }

    /// <summary>
    /// True when the contact's support half-width is narrow compared with the vessel's size.
    /// </summary>
    private static bool IsNarrowSupport(Vessel vessel, SurfaceContactResolver.SurfaceContact contact)
    {
        // For length scale 4, width 2 and height 6: narrow = max(0.2, 3) = 3, and the threshold is
        // min(1, 0.75) = 0.75.
        double le = ContactLengthScale(vessel);
        double narrow = Math.Max(0.05 * le, 0.5 * Math.Max(vessel.Width, vessel.Height));
        return contact.SupportHalfWidth < Math.Min(0.25 * le, narrow * 0.25);
    }

    private static bool ApplyToppleTorque(WorldState world, Vessel vessel,
        SurfaceContactResolver.SurfaceContact contact, double dt, double past, Vec2D edgePivot,
        bool pivoting)
    {
        if (dt <= 0) return false;
        if (!PoweredFlightIntegrator.GravityApplies(world, vessel)) return false;

        VesselState state = vessel.State;
        if (pivoting) return false;
        Vec2D torqueArm;
        // A non-zero past uses the edge pivot as the torque origin. Otherwise only narrow support
        // pivots about the contact point, and wide support gets no torque.
        if (past != 0)
            torqueArm = edgePivot;
        else if (IsNarrowSupport(vessel, contact))
            torqueArm = state.Position + contact.OffsetFromCenter;
        else
            return false;
        Vec2D com = VesselCollisionGeometry.CentreOfMassBodyLocal(vessel);
        Vec2D worldCom = state.Position + VesselCollisionGeometry.BodyLocalToWorld(com, state.Angle);
        Vec2D gravity = Gravity.AccelerationAtPoint(worldCom, vessel.PrimaryBody.Mu);
        Vec2D delta = worldCom - torqueArm;
        // This is the z component of delta × (m·g). Its sign gives the tipping direction.
        double torque = delta.Cross(gravity * vessel.Mass);
        double inv = InverseInertia(vessel);
        if (inv <= 0) return false;
        // Clamped to ±8 rad/s². At dt 0.02 that changes the angular velocity by at most 0.16 rad/s
        // per call.
        double angularAccel = Math.Clamp(torque * inv, -8.0, 8.0);
        state.AngularVelocity += angularAccel * dt;
        return true;
    }

    /// <summary>
    /// The world radius at which <paramref name="theta"/>'s ray meets solid ground for
    /// <paramref name="vessel"/>.
    /// </summary>
    public static double SolidSurfaceRadiusAt(WorldState world, Vessel vessel, double theta)
        => SolidContactRadiusAt(world, vessel, theta);

    /// <summary>
    /// Every sleeping vessel near <paramref name="vessel"/> whose hull could serve as a deck,
    /// for <see cref="ParkedDeckRadiusAt"/>.
    /// </summary>
    public static List<Vessel> CollectParkedDeckVessels(WorldState world, Vessel vessel)
        => CollectDeckVessels(world, vessel, includeAwake: false);

    /// <summary>
    /// Every sleeping vessel or awake wheel deck near <paramref name="vessel"/> whose hull
    /// could serve as a deck.
    /// </summary>
    internal static List<Vessel> CollectWheelDeckVessels(WorldState world, Vessel vessel)
        => CollectDeckVessels(world, vessel, includeAwake: true);

    private static List<Vessel> CollectDeckVessels(WorldState world, Vessel vessel, bool includeAwake)
    {
        // This returns one shared scratch list that every call clears, so a caller must finish
        // with it before the next call. It also sets _parkedDeckGroups, which DeckProbeAt reads
        // later. A vessel with no collision groups matches every group.
        ParkedDeckScratch.Clear();
        byte groups = VesselCollisionGeometry.UnionCollisionGroups(vessel.Blueprint);
        _parkedDeckGroups = groups != 0 ? groups : byte.MaxValue;
        Vec2D position = vessel.State.Position;
        double r = position.Length;
        if (r <= 1e-6 || !double.IsFinite(r)) return ParkedDeckScratch;
        double theta = Math.Atan2(position.Y, position.X);
        double horizon = vessel.Width + vessel.Height;
        var vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var other = vessels[i];
            if (ReferenceEquals(other, vessel)) continue;
            if (!other.Sleeping && !(includeAwake && WheelDecks.IsDeck(other))) continue;
            if (IsDeckNeighbour(world, vessel, other, r, theta, horizon, _parkedDeckGroups))
                ParkedDeckScratch.Add(other);
        }
        return ParkedDeckScratch;
    }

    /// <summary>True when some <see cref="WheelDecks.IsDeck"/> vessel lies within contact
    /// reach of <paramref name="vessel"/>.</summary>
    internal static bool AnyWheelDeckInReach(WorldState world, Vessel vessel)
        => WheelDeckInReach(world, vessel) != null;

    /// <summary>The awake-or-asleep wheeled <see cref="WheelDecks.IsDeck"/> vessel whose hull
    /// shares <paramref name="vessel"/>'s collision-group mask and sits within contact reach of
    /// it, or <c>null</c>.</summary>
    public static Vessel? WheelDeckInReach(WorldState world, Vessel vessel)
    {
        Vec2D position = vessel.State.Position;
        double r = position.Length;
        if (r <= 1e-6 || !double.IsFinite(r)) return null;
        double theta = Math.Atan2(position.Y, position.X);
        double horizon = vessel.Width + vessel.Height;
        double vesselReach = VesselCollisionGeometry.BoundingRadius(vessel) + 0.5;
        byte myGroups = VesselCollisionGeometry.UnionCollisionGroups(vessel.Blueprint);
        byte groups = myGroups != 0 ? myGroups : byte.MaxValue;
        var vessels = world.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel other = vessels[i];
            if (ReferenceEquals(other, vessel)) continue;
            if (!WheelDecks.IsDeck(other)) continue;
            // This is the sum of both bounding radii plus 0.5 m. It is squared at the comparison
            // against the squared centre distance.
            double reachSq = vesselReach + VesselCollisionGeometry.BoundingRadius(other);
            if ((other.State.Position - position).LengthSquared > reachSq * reachSq) continue;
            // The first match in world.Vessels order is returned. The local mask leaves
            // _parkedDeckGroups untouched.
            if (IsDeckNeighbour(world, vessel, other, r, theta, horizon, groups)) return other;
        }
        return null;
    }

    private static bool IsDeckNeighbour(WorldState world, Vessel vessel, Vessel other,
        double r, double theta, double horizon, byte groups)
    {
        if (other.Ghost) return false;
        // Gate on the same body the supported vessel is resolved against.
        if (other.PrimaryBody != vessel.PrimaryBody) return false;
        if (!VesselKindPolicy.ParticipatesInVesselContact(other)) return false;
        if (OrbitalContactResolver.IsPairSuppressed(world, vessel.Id, other.Id)) return false;
        Vec2D centre = other.State.Position;
        double d = centre.Length;
        if (d <= 1e-6 || !double.IsFinite(d)) return false;
        double halfAperture = VesselCollisionGeometry.BoundingRadius(other);
        // Angular separation times r approximates the arc distance at the vessel's radius. WrapPi
        // keeps neighbours across the ±π seam close.
        if (Math.Abs(Angles.WrapPi(theta - Math.Atan2(centre.Y, centre.X))) * r > halfAperture + horizon)
            return false;
        return (VesselCollisionGeometry.UnionCollisionGroups(other.Blueprint) & groups) != 0;
    }

    /// <summary>
    /// The outermost support radius among <paramref name="parkedDeckVessels"/>' sleeping contact
    /// polygons along <paramref name="theta"/>: the deck a supported vessel rests on.
    /// </summary>
    internal static double ParkedDeckRadiusAt(List<Vessel> parkedDeckVessels, double theta,
        double referenceR, out Vec2D normal)
    {
        // This must run before DeckProbeAt, which reads _deckShifts by the same index as the list.
        // The group mask used is the one left by the most recent CollectDeckVessels call.
        PrepareDeckShifts(parkedDeckVessels, Vec2D.Zero, double.NaN);
        var probe = DeckProbeAt(parkedDeckVessels, theta, referenceR);
        normal = probe.Normal;
        return probe.Radius;
    }

    /// <summary>
    /// Fills <see cref="_deckShifts"/> with each deck's world offset relative to the query
    /// point, once per query instead of once per probe.
    /// </summary>
    private static void PrepareDeckShifts(List<Vessel> deckVessels, Vec2D queryPoint, double simTime)
    {
        int n = deckVessels.Count;
        // The buffer only grows, to at least 4 entries. Entries past n keep stale shifts and are
        // never read.
        if (_deckShifts == null || _deckShifts.Length < n)
            _deckShifts = new Vec2D[Math.Max(4, n)];
        for (int i = 0; i < n; i++)
            _deckShifts[i] = WheelDecks.Shift(deckVessels[i], queryPoint, simTime);
    }

    private static SurfaceContactResolver.SupportSurfaceProbe DeckProbeAt(
        List<Vessel> deckVessels, double theta, double referenceR)
    {
        if (deckVessels.Count == 0) return default;
        Vec2D dir = new Vec2D(Math.Cos(theta), Math.Sin(theta));
        // Starting at 0 means only positive radii count. Ties keep the earlier vessel, and no
        // support gives radius 0 and a null vessel.
        double best = 0;
        Vec2D bestNormal = Vec2D.Zero;
        Vessel? bestVessel = null;
        var shifts = _deckShifts!;
        for (int d = 0; d < deckVessels.Count; d++)
        {
            double reach = HullSupportAlongRay(deckVessels[d], dir, referenceR,
                _parkedDeckGroups, out var hitNormal, shifts[d]);
            if (reach > best) { best = reach; bestNormal = hitNormal; bestVessel = deckVessels[d]; }
        }
        return new SurfaceContactResolver.SupportSurfaceProbe(best, bestNormal, bestVessel);
    }

    /// <summary>
    /// The outermost point along <paramref name="dir"/> where one of another vessel's sleeping
    /// contact polygons, sharing <paramref name="groups"/>, supports the ray.
    /// </summary>
    internal static double HullSupportAlongRay(Vessel other, Vec2D dir, double referenceR,
        byte groups, out Vec2D normal, Vec2D shift = default)
    {
        double best = 0;
        normal = Vec2D.Zero;
        var polygons = VesselCollisionGeometry.SleepingContactPolygons(other);
        for (int p = 0; p < polygons.Count; p++)
        {
            var polygon = polygons[p];
            if ((polygon.CollisionGroups & groups) == 0) continue;
            // Skip polygons wholly behind the ray origin or wholly off to the side of the ray.
            var poseCenter = polygon.Center + shift;
            // Circle culls. The first drops polygons whose bounding circle lies wholly behind the
            // origin. The second drops those whose centre is farther than the radius from the
            // ray's line, which holds as a distance only for a unit-length dir.
            if (poseCenter.Dot(dir) + polygon.Radius <= 0) continue;
            if (Math.Abs(dir.Cross(poseCenter)) > polygon.Radius) continue;
            double radius = PolygonSupportAlongRay(polygon.Vertices, dir, referenceR,
                out var hitNormal, shift);
            if (radius <= best) continue;
            best = radius;
            normal = hitNormal;
        }
        return best;
    }

    /// <summary>
    /// The crossing-count surface answer along <paramref name="dir"/> for one polygon. Crossings
    /// up to <paramref name="referenceR"/> are counted: with an odd count the nearest crossing
    /// beyond the reference is the surface, unless it lies more than 2 m beyond it; with an even,
    /// non-zero count the outermost crossing within the reference is. No crossing answers no
    /// support.
    /// </summary>
    internal static double PolygonSupportAlongRay(Vec2D[] verts, Vec2D dir, double referenceR,
        out Vec2D normal, Vec2D shift = default)
    {
        int count = 0;
        double ahead = 0;
        Vec2D aheadEdge = Vec2D.Zero;
        double belowLo = double.PositiveInfinity;
        Vec2D belowEdge = Vec2D.Zero;
        for (int i = 0; i < verts.Length; i++)
        {
            Vec2D p0 = verts[i] + shift;
            Vec2D p1 = verts[(i + 1) % verts.Length] + shift;
            // An edge counts only when its ends lie on opposite sides of the ray's line. An end
            // exactly on the line counts as the non-positive side, so a vertex on the line is
            // counted once, not twice.
            if (dir.Cross(p0) > 0 == dir.Cross(p1) > 0) continue;
            Vec2D edge = p1 - p0;
            double denom = dir.Cross(edge);
            if (Math.Abs(denom) <= 1e-12) continue;
            // Distance along dir from the origin to where the edge crosses the ray. For dir (1,0),
            // p0 (5,-1) and p1 (5,1), the edge is (0,2), denom is 2 and p0×edge is 10, so the
            // radius is 5. Crossings at or behind the origin are dropped.
            double radius = p0.Cross(edge) / denom;
            if (radius <= 0) continue;
            if (radius <= referenceR)
            {
                ++count;
                if (radius > ahead) { ahead = radius; aheadEdge = edge; }
            }
            else if (radius < belowLo) { belowLo = radius; belowEdge = edge; }
        }
        double best;
        Vec2D bestEdge;
        // An odd count means the reference point lies inside the polygon, so the surface is the
        // first crossing beyond it. With reference 100, a crossing at 101.5 is returned and one at
        // 103 gives 0. With no crossing beyond, belowLo stays infinite and the answer is also 0.
        if ((count & 1) == 1)
        {
            // A crossing far beyond the reference radius does not model the surface the ray meets.
            if (belowLo - referenceR > 2.0)
            { normal = Vec2D.Zero; return 0; }
            best = belowLo;
            bestEdge = belowEdge;
        }
        else if (count > 0) { best = ahead; bestEdge = aheadEdge; }
        else { normal = Vec2D.Zero; return 0; }
        // The normal is perpendicular to the hit edge and flipped to point along dir. The edge
        // cannot be zero here, because denom was non-zero.
        normal = new Vec2D(-bestEdge.Y, bestEdge.X).Normalized();
        if (normal.Dot(dir) < 0) normal = -normal;
        return best;
    }

    private static List<Vessel> ParkedDeckScratch => _parkedDeckScratch ??= new List<Vessel>();

    public static bool HasStructureFootprintAt(WorldState world, Vessel vessel, double theta)
        => StructureSurfaceAt(world, vessel, theta).HasValue;

    public static bool TryGetStructureSurfaceHalfWidth(WorldState world, Vessel vessel, double theta,
        out double halfWidth)
    {
        SurfaceContactResolver.StructureSurfaceHit? hit = StructureSurfaceAt(world, vessel, theta);
        // The half-width is 0 when there is no structure surface at theta.
        halfWidth = hit.HasValue ? hit.Value.HalfWidth : 0;
        return hit.HasValue;
    }

    /// <summary>
    /// Plays the surface contact sound and applies impact breakup for a wheel striking the
    /// ground at <paramref name="impactSpeed"/>. A partial breakup counts as handled; a full one
    /// shatters or signals through the surface contact path.
    /// </summary>
    public static bool ShatterFromWheelImpact(WorldState world, Vessel vessel, double impactSpeed,
        Vec2D contactOffsetFromCenter)
    {
        double r = vessel.State.Position.Length;
        if (r <= 1e-6 || !double.IsFinite(r)) return false;
        Vec2D up = vessel.State.Position / r;
        Vec2D tangent = new Vec2D(-up.Y, up.X);
        // The sound is emitted before the outcome is known, so it plays even when there is no
        // breakup.
        AstronautContactSound.EmitSurface(world, vessel,
            vessel.State.Position + contactOffsetFromCenter, impactSpeed);
        var outcome = ImpactBreakupResolver.Apply(world, vessel,
            vessel.State.Position + contactOffsetFromCenter, up, impactSpeed, false, null, null);
        // A partial breakup returns here without calling ShatterOrSignal.
        if (outcome == ImpactBreakupResolver.Outcome.Partial) return true;
        if (outcome == ImpactBreakupResolver.Outcome.None) return false;
        var contact = new SurfaceContactResolver.SurfaceContact(up, up, tangent,
            contactOffsetFromCenter, 0.0, 0.0, ContactBaseHalfWidth(vessel), false, default(Vec2D));
        ShatterOrSignal(world, vessel, impactSpeed, contact, null);
        return true;
    }

    private static bool StaticGeometryMayTouchSurface(
        WorldState world, Vessel vessel, Vec2D radial)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        // Without a blueprint, or with any deployable state, this answers true, as it does with no
        // static polygons.
        if (blueprint == null ||
#pragma warning disable CS0618
            vessel.State.DeployableFraction.Count != 0)
#pragma warning restore CS0618
            return true;
        var polygons = BlueprintCollisionGeometry.StaticPolygons(blueprint);
        if (polygons.Count == 0) return true;
        VesselBlueprintRuntimeInfo? wheelInfo =
            WheelPartInfo(vessel);
        var pose = VesselPoseSnapshot.For(vessel);
        Vec2D position = vessel.State.Position;
        double angle = vessel.State.Angle;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double minimum = double.PositiveInfinity;
        const double FootprintMargin = 8.0;
        const double SearchStep = 0.35;
        for (int p = 0; p < polygons.Count; ++p)
        {
            var polygon = polygons[p];
            if (polygon.Vertices.Count < 3) continue;
            // Wheel rotors are left out of the static footprint.
            if (wheelInfo != null && wheelInfo.IsWheelPart(polygon.PartInstanceId))
                continue;
            for (int vertex = 0; vertex < polygon.Vertices.Count; ++vertex)
            {
                Vec2D point = SurfaceContactResolver.StaticPolygonWorldPoint(
                    pose, polygon.PartInstanceId, polygon.Vertices[vertex],
                    position, cos, sin);
                double radius = point.Dot(radial);
                if (radius < minimum) minimum = radius;
            }
        }
        // If every polygon was skipped, minimum stays infinite and nothing can touch.
        if (!double.IsFinite(minimum)) return false;

        // Only edges with an end within 8 m of the lowest static point, along radial, are sampled.
        double search = minimum + FootprintMargin;
        for (int p = 0; p < polygons.Count; ++p)
        {
            var polygon = polygons[p];
            var vertices = polygon.Vertices;
            if (vertices.Count < 3) continue;
            if (wheelInfo != null && wheelInfo.IsWheelPart(polygon.PartInstanceId))
                continue;
            for (int vertex = 0; vertex < vertices.Count; ++vertex)
            {
                Vec2D a = SurfaceContactResolver.StaticPolygonWorldPoint(pose,
                    polygon.PartInstanceId, vertices[vertex], position, cos, sin);
                Vec2D b = SurfaceContactResolver.StaticPolygonWorldPoint(pose,
                    polygon.PartInstanceId, vertices[(vertex + 1) % vertices.Count],
                    position, cos, sin);
                bool aNear = a.Dot(radial) <= search;
                bool bNear = b.Dot(radial) <= search;
                // Each vertex is tested once as an edge's start, which covers b on the next edge.
                if (aNear && SurfaceContactResolver.PointTouchesSolidSurface(
                        world, vessel, a)) return true;
                if (!aNear && !bNear) continue;
                Vec2D edge = b - a;
                // An edge of 1.4 m gives 4 samples, testing points at 0.35, 0.7 and 1.05. Edges
                // under 0.7 m get no interior samples.
                int samples = Math.Min(
                    (int)(edge.Length / SearchStep), ContactEdgeMaxSamplesPerEdge);
                for (int sample = 1; sample < samples; ++sample)
                {
                    Vec2D point = a + edge * ((double)sample / samples);
                    if (SurfaceContactResolver.PointTouchesSolidSurface(
                            world, vessel, point)) return true;
                }
            }
        }

        return false;
    }
}
