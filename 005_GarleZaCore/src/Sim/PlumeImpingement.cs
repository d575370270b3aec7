using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Exhaust-relative impingement: finds the first surface (terrain, water, structure or another
/// vessel's hull) that an exhaust ray reaches, and gates whole vessels whose surface is out of reach.
/// </summary>
public static partial class PlumeImpingement
{
    /// <summary>The surface march resolution: eight probes, five bisection rounds.</summary>
    const int MarchSteps = 8;

    const int BisectSteps = 5;

    /// <summary>
    /// Pre-gate margin. An origin farther above the surface than the ray length plus this margin
    /// skips the surface march entirely.
    /// </summary>
    const double PreGateMarginMetres = 25.0;

    /// <summary>
    /// Arc length on either side of a crossing at which the surface is sampled to build its normal.
    /// </summary>
    const double NormalSampleArcMetres = 1.5;

    /// <summary>
    /// The surface normal's minimum alignment with the radial direction, cos(60°).
    /// </summary>
    const double MaxNormalTiltCos = 0.5;

    /// <summary>The blocker reach of the plume gate.</summary>
    public const double BlockerReachMetres = 250.0;

    /// <summary>True when <paramref name="point"/> (world frame) is in <paramref name="body"/>'s liquid.</summary>
    public static bool IsUnderwater(CelestialBody body, Vec2D point, double simTime)
    {
        Water? water = body.Water;
        if (water == null) return false;
        double radius = point.Length;
        // This is a quick reject for points at or above the highest possible wave crest. A
        // non-finite radius is never underwater.
        if (!double.IsFinite(radius) || radius >= body.Radius + water.SeaLevel + water.WaveEnvelopeMetres)
            return false;
        double angle = Math.Atan2(point.Y, point.X);
        if (radius >= water.SurfaceRadiusAt(body.Radius, angle, simTime)) return false;
        MaterialField2D? field = body.MaterialField;
        // With no material field, a point below the liquid surface is in liquid only when it is
        // above the terrain.
        if (field == null) return radius > body.Radius + body.Terrain.HeightAt(angle, 0.0);
        return !field.IsSolidAt(point);
    }

    /// <summary>
    /// First surface the flow from <paramref name="origin"/> along <paramref name="direction"/>
    /// reaches within <paramref name="maxLen"/>: march, bisect the crossing, read one normal and
    /// one surface classification at the crossing.
    /// </summary>
    public static Hit? FindAlongExhaust(WorldState world, Vessel vessel, Vec2D origin, Vec2D direction, double maxLen)
        => FindAlongExhaust(world, vessel, origin, direction, maxLen, world.Vessels);

    /// <summary>
    /// As <see cref="FindAlongExhaust(WorldState, Vessel, Vec2D, Vec2D, double)"/>, with the vessel
    /// hull blockers supplied instead of read from the world. <paramref name="blockers"/> is only
    /// read; the vessel itself, ghosts, hidden vessels and vessels of another body are skipped.
    /// </summary>
    public static Hit? FindAlongExhaust(
        WorldState world,
        Vessel vessel,
        Vec2D origin,
        Vec2D direction,
        double maxLen,
        IReadOnlyList<Vessel> blockers)
        => FindAlongExhaust(world, vessel, origin, direction, maxLen, blockers, null);

    /// <summary>
    /// As above, with surface sampling served by <paramref name="surface"/>, a cache shared by
    /// overlapping marches of the same world step. A null cache samples the surface directly.
    /// </summary>
    public static Hit? FindAlongExhaust(
        WorldState world,
        Vessel vessel,
        Vec2D origin,
        Vec2D direction,
        double maxLen,
        IReadOnlyList<Vessel> blockers,
        SurfaceCache? surface)
    {
        if (maxLen <= 0.0) return null;
        // An interstellar vessel has no surface to meet; vessel hulls still collide.
        Hit? surfaceHit = world.Galaxy.IsInterstellar(vessel.Id)
            ? null
            : FindSurfaceHit(world, vessel, origin, direction, maxLen, surface);
        // The hull search is capped at the surface hit distance, so only a hull strictly nearer
        // than the surface can be found.
        Hit? hullHit = FindVesselHit(world, blockers, vessel, origin, direction,
            surfaceHit?.Distance ?? maxLen);
        // A non-null hull hit is therefore always nearer than the surface hit, and it wins.
        return hullHit ?? surfaceHit;
    }

    static Hit? FindSurfaceHit(
        WorldState world,
        Vessel vessel,
        Vec2D origin,
        Vec2D direction,
        double maxLen,
        SurfaceCache? cache)
    {
        double originRadius = origin.Length;
        if (originRadius <= 1e-6 || !double.IsFinite(originRadius)) return null;
        double originAngle = Math.Atan2(origin.Y, origin.X);
        double originContact = cache != null
            ? cache.Sample(world, vessel, originAngle).Contact
            : SurfaceContactResolver.ContactRadiusAt(world, vessel, originAngle);
        // Example: an origin 300 m above its contact radius with maxLen 250 skips the march,
        // because 300 > 250 + 25.
        if (originRadius - originContact > maxLen + PreGateMarginMetres) return null;

        double lo = 0.0;
        // An origin already covered meets the surface at distance zero.
        if (!(Clearance(world, vessel, origin, cache) > 0.0))
        {
            SurfaceDescriptor originSurface = SurfaceAt(world, vessel, origin, cache);
            return new Hit(
                0.0,
                SurfaceNormalAt(world, vessel, origin, cache),
                originSurface.HalfWidth,
                originSurface.Kind,
                Vec2D.Zero);
        }

        for (int step = 1; step <= MarchSteps; step++)
        {
            // Probes are evenly spaced out to maxLen. With maxLen 80, they fall every 10 m.
            double hi = maxLen * step / MarchSteps;
            Vec2D probe = origin + direction * hi;
            if (Clearance(world, vessel, probe, cache) > 0.0)
            {
                lo = hi;
                continue;
            }
            // Each round halves the bracket between the last clear point and the first covered
            // one. Five rounds leave 1/32 of a step, so a 10 m step becomes 0.3125 m.
            for (int i = 0; i < BisectSteps; i++)
            {
                double mid = (lo + hi) * 0.5;
                if (Clearance(world, vessel, origin + direction * mid, cache) > 0.0)
                    lo = mid;
                else
                    hi = mid;
            }
            // The covered end of the bracket is reported, so the crossing lies at or just past the
            // surface and never in open air.
            Vec2D crossing = origin + direction * hi;
            SurfaceDescriptor surface = SurfaceAt(world, vessel, crossing, cache);
            return new Hit(
                hi,
                SurfaceNormalAt(world, vessel, crossing, cache),
                surface.HalfWidth,
                surface.Kind,
                Vec2D.Zero);
        }
        // No probe out to maxLen was covered.
        return null;
    }

    /// <summary>
    /// Surface normal at a crossing: the chord between two contact samples one fixed arc either
    /// side, turned outward, and limited to the maximum tilt from the radial direction.
    /// </summary>
    static Vec2D SurfaceNormalAt(WorldState world, Vessel vessel, Vec2D hitPoint, SurfaceCache? cache)
    {
        double hitRadius = hitPoint.Length;
        // A point at the centre or a non-finite point has no radial direction, so a fixed downward
        // normal is returned.
        if (hitRadius <= 1e-6 || !double.IsFinite(hitRadius)) return new Vec2D(0.0, -1.0);

        Vec2D radialOut = hitPoint / hitRadius;
        double hitAngle = Math.Atan2(hitPoint.Y, hitPoint.X);
        // The fixed arc is turned into an angle. At radius 600,000 m, 1.5 m is 2.5e-6 rad on each
        // side.
        double delta = NormalSampleArcMetres / hitRadius;
        double leftAngle = hitAngle - delta;
        double rightAngle = hitAngle + delta;
        double leftContact = cache != null
            ? cache.Sample(world, vessel, leftAngle).Contact
            : SurfaceContactResolver.ContactRadiusAt(world, vessel, leftAngle);
        double rightContact = cache != null
            ? cache.Sample(world, vessel, rightAngle).Contact
            : SurfaceContactResolver.ContactRadiusAt(world, vessel, rightAngle);
        Vec2D p0 = new(Math.Cos(leftAngle) * leftContact, Math.Sin(leftAngle) * leftContact);
        Vec2D p1 = new(Math.Cos(rightAngle) * rightContact, Math.Sin(rightAngle) * rightContact);
        Vec2D tangent = p1 - p0;
        double tangentLength = tangent.Length;
        // If both samples coincide, the chord gives no direction and the radial normal is used.
        if (tangentLength <= 1e-9 || !double.IsFinite(tangentLength)) return radialOut;

        tangent /= tangentLength;
        // Turning the chord a quarter turn gives a normal, and the next line flips it to face
        // outward.
        Vec2D normal = new(tangent.Y, -tangent.X);
        if (normal.Dot(radialOut) < 0.0) normal = -normal;
        // A normal tilted more than 60° from radial is clamped to exactly 60°.
        if (normal.Dot(radialOut) < MaxNormalTiltCos)
        {
            // The sign of the cross product keeps the clamped normal on the same side of radial as
            // the raw normal.
            double side = radialOut.Cross(normal) >= 0.0 ? 1.0 : -1.0;
            double tiltRadians = Math.Acos(MaxNormalTiltCos) * side;
            double tiltCos = Math.Cos(tiltRadians);
            double tiltSin = Math.Sin(tiltRadians);
            normal = radialOut.Rotated(tiltCos, tiltSin);
        }
        return normal;
    }

    /// <summary>
    /// Signed clearance of a point above the covering surface: the contact radius, or where the
    /// body is open water the higher of the solid bed and the liquid surface. Positive means the
    /// flow has not yet reached the surface.
    /// </summary>
    static double Clearance(WorldState world, Vessel vessel, Vec2D point, SurfaceCache? cache)
    {
        double radius = point.Length;
        // A point at the body's centre counts as covered.
        if (radius <= 1e-6) return -1.0;
        double angle = Math.Atan2(point.Y, point.X);
        CelestialBody body = vessel.PrimaryBody;
        double surface;
        if (cache != null)
        {
            SurfaceCache.Entry entry = cache.Sample(world, vessel, angle);
            // An ocean entry reads body.Water without a null check, so the cache must only mark
            // bins as ocean on a body that has water.
            surface = entry.Ocean
                ? Math.Max(entry.Solid, body.Water!.SurfaceRadiusAt(body.Radius, angle, world.EvalTime))
                : entry.Contact;
        }
        else
        {
            surface = SurfaceContactResolver.ContactRadiusAt(world, vessel, angle);
            Water? water = body.Water;
            if (water != null && body.IsOceanAt(angle))
            {
                surface = Math.Max(
                    SurfaceContactResolver.SolidSurfaceRadiusAt(world, vessel, angle),
                    water.SurfaceRadiusAt(body.Radius, angle, world.EvalTime));
            }
        }
        return radius - surface;
    }

    static SurfaceDescriptor SurfaceAt(WorldState world, Vessel vessel, Vec2D point, SurfaceCache? cache)
    {
        double angle = Math.Atan2(point.Y, point.X);
        // Structures are checked before water and terrain, so a structure takes priority over
        // both.
        if (cache != null
                ? cache.TryStructureHalfWidth(world, vessel, angle, out double cachedHalfWidth)
                : SurfaceContactResolver.TryGetStructureSurfaceHalfWidth(
                    world,
                    vessel,
                    angle,
                    out cachedHalfWidth))
        {
            return new SurfaceDescriptor(SurfaceKind.Structure, cachedHalfWidth);
        }

        return new SurfaceDescriptor(
            cache != null
                ? cache.Sample(world, vessel, angle).Ocean ? SurfaceKind.Water : SurfaceKind.Terrain
                : vessel.PrimaryBody.Water != null && vessel.PrimaryBody.IsOceanAt(angle)
                    ? SurfaceKind.Water
                    : SurfaceKind.Terrain,
            double.PositiveInfinity);
    }

    /// <summary>
    /// Surface samples shared across marches of one world step, binned by angle at
    /// <see cref="BinMetres"/> of arc on the bound body. The cache rebinds, dropping its entries,
    /// when the body, its terrain version or the world's structure index changes.
    /// </summary>
    public sealed partial class SurfaceCache
    {
        /// <summary>
        /// Bins are 5 cm of arc. At radius 600,000 m that gives 12,000,000 bins per radian.
        /// </summary>
        public const double BinMetres = 0.05;
        private const int MaxEntries = 8192;

        const byte OceanFlag = 1;
        const byte HalfWidthKnownFlag = 2;
        const byte StructureFlag = 4;

        /// <summary>One memoized row per bin: contact and solid radii, the structure half-width and flags.</summary>
        internal struct Entry
        {
            public double Contact;
            public double Solid;
            public double HalfWidth;
            public byte Flags;

            public readonly bool Ocean => (Flags & OceanFlag) != 0;
        }

        readonly Dictionary<long, Entry> _entries = new();
        CelestialBody? _body;
        int _terrainVersion;
        object? _structures;
        double _binsPerRadian;

        /// <summary>Number of memoized bins.</summary>
        public int Count => _entries.Count;

        void Bind(WorldState world, CelestialBody body)
        {
            // Entries are valid only for one body reference, terrain version and structure index
            // reference. Any change to these clears every entry.
            if (ReferenceEquals(body, _body) && body.TerrainVersion == _terrainVersion
                && ReferenceEquals(world.Structures, _structures)) return;
            _entries.Clear();
            _body = body;
            _terrainVersion = body.TerrainVersion;
            _structures = world.Structures;
            // The radius is floored at 1 so that a zero or negative body radius cannot give zero
            // or negative bins per radian.
            _binsPerRadian = Math.Max(body.Radius, 1.0) / BinMetres;
        }

        internal Entry Sample(WorldState world, Vessel vessel, double theta)
            => EntryAt(world, vessel, theta);

        internal bool TryStructureHalfWidth(WorldState world, Vessel vessel, double theta, out double halfWidth)
        {
            // The entry is held by reference so that the half-width and flags set below stay in
            // the memoized row.
            ref Entry entry = ref EntryAt(world, vessel, theta);
            if ((entry.Flags & HalfWidthKnownFlag) == 0)
            {
                // Floor keeps negative angles from Atan2 in their own bins instead of folding them
                // toward zero.
                double bin = Math.Floor(theta * _binsPerRadian);
                // Evaluated at the bin's centre angle, so every angle in the bin shares one answer.
                bool hit = SurfaceContactResolver.TryGetStructureSurfaceHalfWidth(
                    world, vessel, (bin + 0.5) / _binsPerRadian, out double hw);
                entry.HalfWidth = hw;
                // The known flag is set on a miss too, so the absence of a structure is memoized
                // as well.
                entry.Flags |= (byte)(HalfWidthKnownFlag | (hit ? StructureFlag : 0));
            }

            halfWidth = entry.HalfWidth;
            return (entry.Flags & StructureFlag) != 0;
        }
    }

    /// <summary>
    /// Collects into <paramref name="into"/> the other vessels of <paramref name="self"/>'s body
    /// whose bounding circles come within <paramref name="reach"/> of its own and that do not pass
    /// through it, so one gather serves every sweep of the same step.
    /// </summary>
    public static void GatherNearbyBlockers(WorldState world, Vessel self, double reach, List<Vessel> into)
    {
        // The list is cleared first so that a reused buffer holds only this gather's vessels.
        into.Clear();
        // Index loop over the world's vessel collection.
        WorldVesselCollection vessels = world.Vessels;
        double selfHalfWidth = self.Width * 0.5;
        double selfHalfHeight = self.Height * 0.5;
        double selfBound = Math.Sqrt(selfHalfWidth * selfHalfWidth + selfHalfHeight * selfHalfHeight);
        for (int index = 0; index < vessels.Count; index++)
        {
            Vessel vessel = vessels[index];
            if (ReferenceEquals(vessel, self) || !ReferenceEquals(vessel.PrimaryBody, self.PrimaryBody))
                continue;
            double halfWidth = vessel.Width * 0.5;
            double halfHeight = vessel.Height * 0.5;
            // The threshold adds the reach to both circumscribing radii. Example: reach 250, self
            // 3×4 (radius 2.5) and other 6×8 (radius 5) give 257.5 m. Comparing squared lengths
            // avoids a square root per vessel.
            double bound = reach + selfBound + Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
            if ((vessel.State.Position - self.State.Position).LengthSquared > bound * bound) continue;
            if (OrbitalContactResolver.PassesThrough(world, self.Id, vessel.Id)) continue;
            into.Add(vessel);
        }
    }

    /// <summary>
    /// True when the surface clearance (<see cref="SurfaceClearance"/>) exceeds
    /// <paramref name="reach"/>, proving no jet from the vessel can reach the surface.
    /// </summary>
    public static bool SurfaceOutOfReach(WorldState world, Vessel vessel, double reach)
        => SurfaceClearance(world, vessel) > reach;

    /// <summary>
    /// Signed surface clearance: own center minus circumscribing radius minus the terrain radius
    /// along it, less the pre-gate margin. Positive proves the body's terrain is out of reach for
    /// every jet.
    /// </summary>
    public static double SurfaceClearance(WorldState world, Vessel vessel)
    {
        Vec2D position = vessel.State.Position;
        double radius = position.Length;
        // A degenerate position returns negative infinity, so SurfaceOutOfReach is false for it.
        if (radius <= 1e-6 || !double.IsFinite(radius)) return double.NegativeInfinity;
        double halfWidth = vessel.Width * 0.5;
        double halfHeight = vessel.Height * 0.5;
        double bound = Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight);
        double terrainRadius = SurfaceContactResolver.ContactRadiusAt(
            world, vessel, Math.Atan2(position.Y, position.X));
        // Example: radius 600,500, bound 5, terrain 600,000 and margin 25 give a clearance of 470
        // m.
        return radius - bound - terrainRadius - PreGateMarginMetres;
    }

    static Hit? FindVesselHit(
        WorldState world,
        IReadOnlyList<Vessel> blockers,
        Vessel self,
        Vec2D origin,
        Vec2D direction,
        double maxLen)
    {
        Hit? hit = null;
        double best = maxLen;
        for (int index = 0; index < blockers.Count; index++)
        {
            Vessel vessel = blockers[index];
            if (ReferenceEquals(vessel, self) || vessel.Ghost || vessel.PresentationHidden)
                continue;
            if (OrbitalContactResolver.PassesThrough(world, self.Id, vessel.Id))
                continue;
            // Only vessels of the same body can be met by the flow.
            if (!ReferenceEquals(vessel.PrimaryBody, self.PrimaryBody)) continue;
            double hullRadius = VesselCollisionGeometry.HullRadius(vessel);
            if (hullRadius <= 0.0) continue;

            Vec2D offset = vessel.State.Position - origin;
            // The centre-distance reject tightens as nearer hits lower best.
            double bound = best + hullRadius;
            if (offset.LengthSquared > bound * bound) continue;
            List<VesselCollisionGeometry.WorldPolygon> contacts =
                VesselCollisionGeometry.BuildContactPolygons(vessel, vessel.State.Position, vessel.State.Angle);
            // Starting at best means that only sides nearer than the current best hit can replace
            // it.
            double entry = best;
            Vec2D edge = Vec2D.Zero;

            for (int polygonIndex = 0; polygonIndex < contacts.Count; polygonIndex++)
            {
                VesselCollisionGeometry.WorldPolygon contact = contacts[polygonIndex];
                Vec2D[] vertices = contact.Vertices;
                if (vertices.Length < 3) continue;
                Vec2D far = origin + direction * entry;
                // This rejects polygons whose box misses the box of the ray segment out to the
                // current entry.
                if (contact.MaxX < Math.Min(origin.X, far.X) || contact.MinX > Math.Max(origin.X, far.X) ||
                    contact.MaxY < Math.Min(origin.Y, far.Y) || contact.MinY > Math.Max(origin.Y, far.Y))
                    continue;
                // An origin already inside this polygon skips it.
                if (WeaponRaycast.Contains(vertices, origin))
                    continue;

                for (int sideIndex = 0; sideIndex < vertices.Length; sideIndex++)
                {
                    Vec2D a = vertices[sideIndex];
                    Vec2D segment = vertices[(sideIndex + 1) % vertices.Length] - a;
                    double denominator = direction.Cross(segment);
                    // A side parallel to the ray has no single crossing.
                    if (Math.Abs(denominator) < 1e-12) continue;

                    Vec2D offsetToA = a - origin;
                    // These are the ray parameter and the side parameter of the intersection. The
                    // side parameter must lie in [0, 1] for the crossing to fall on the side.
                    double distance = offsetToA.Cross(segment) / denominator;
                    double segT = offsetToA.Cross(direction) / denominator;
                    // A crossing at or behind the origin is not counted.
                    if (segT < 0.0 || segT > 1.0 || distance <= 0.0 || distance >= entry) continue;
                    entry = distance;
                    edge = segment;
                }
            }
            // No side of this vessel came nearer than the current best.
            if (entry >= best) continue;

            double edgeLength = edge.Length;
            // The edge is non-zero here, because a zero side gives a zero denominator and is
            // skipped.
            Vec2D normal = new Vec2D(edge.Y, -edge.X) / edgeLength;
            // The normal is made to face against the ray, toward the origin.
            if (normal.Dot(direction) > 0.0) normal = -normal;
            Vec2D arm = origin + direction * entry - vessel.State.Position;
            double angularVelocity = vessel.State.AngularVelocity;
            // The surface velocity is the hull's linear velocity plus the spin velocity of the
            // contact point about the vessel's centre.
            Vec2D surfaceVelocity = vessel.State.Velocity
                + Vec2D.SpinVelocity(angularVelocity, arm);
            hit = new Hit(
                entry,
                normal,
                Math.Max(edgeLength * 0.5, 0.3),
                SurfaceKind.Vessel,
                surfaceVelocity);
            best = entry;
        }
        return hit;
    }

    public enum SurfaceKind
    {
        Terrain,
        Water,
        Structure,
        Vessel
    }

    readonly record struct SurfaceDescriptor(SurfaceKind Kind, double HalfWidth);

    /// <summary>A surface the exhaust reaches: distance along the ray, outward normal, surface half-width, kind, and the surface velocity at the hit point.</summary>
    public readonly record struct Hit(
        double Distance,
        Vec2D Normal,
        double SurfaceHalfWidth,
        SurfaceKind Kind,
        Vec2D SurfaceVelocity);
}
