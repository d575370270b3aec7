/*
 * Measures how much of a vessel lies in its primary body's water and turns that into one contact
 * per wet part. Measure either keeps the geometry from its previous call or rebuilds it: it sizes
 * the per-part arrays, prepares the water region and the optional surface patch, then feeds either
 * the hull box or each collider polygon into region accumulation. BuildContacts then folds those
 * regions into per-part sums and contacts. Both paths end in RefreshVelocities, so velocities are
 * recomputed on every call even when the geometry is reused.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal static partial class WaterDisplacement
{
    internal sealed partial class Workspace
    {
        /// <summary>
        /// Starts with the single slot used by the blueprint-less box, part 0. EnsureParts replaces
        /// it together with the other per-part arrays, so its length follows theirs.
        /// </summary>
        private string[] _partIds = new string[1];

        /// <summary>
        /// Wet regions of every fluid collider (or of the Width × Height box without a blueprint)
        /// at this pose and time, summed per part into contacts with the part's equivalent
        /// rectangle. Geometry is kept while the body, collider pose, terrain and time stand; only
        /// the velocities are then refreshed.
        /// </summary>
        internal Result Measure(Vessel vessel, Vec2D position, double angle, double simTime)
        {
            CelestialBody body = vessel.PrimaryBody;
            // Without a blueprint the colliders are null, so polygons are null and the box path
            // below runs.
            VesselColliderWorkspace? colliders = vessel.Blueprint is null ? null : VesselColliderWorkspace.For(vessel);
            List<VesselCollisionGeometry.WorldPolygon>? polygons = colliders?.At(position, angle);
            // The check requires colliders, so a vessel without a blueprint fails it on every call
            // and rebuilds its box geometry each time.
            if (_geometryValid && colliders is not null && ReferenceEquals(_geometryBody, body)
                && _geometryColliderVersion == colliders.WorldVersion
                && _geometryTerrainVersion == body.TerrainVersion && _geometryTime == simTime)
                return RefreshVelocities(vessel, position, angle);

            // The regions and contacts left by the previous build are discarded before anything is
            // added.
            ClearGeometry();
            _partContactCount = 0;
            _parts = vessel.Blueprint is null ? null : FluidDisplacementParts.Of(vessel.Blueprint);
            // At least one slot is kept for part 0. For example, a vessel with no blueprint gets a
            // part count of 1.
            int partCount = Math.Max(1, _parts?.Count ?? 1);
            // Region capacity is at least four, or one per collider polygon when there are more
            // polygons.
            EnsureParts(partCount, Math.Max(4, polygons?.Count ?? 0));
            double bound = VesselCollisionGeometry.BoundingRadius(vessel);
            PrepareWaterRegion(body, position, bound, simTime);
            // The patch knows only the water surface: land must come from the material field.
            _useSurfacePatch = _allowSurfacePatch
                && (_openMaterialRegion || body.MaterialField is not null)
                && _surfacePatch.Prepare(body.Water!, _surface, position, bound, simTime);
            // Computed once here and reused for the box corners, the cached part shapes and the
            // group classification.
            _shapeCos = Math.Cos(angle);
            _shapeSin = Math.Sin(angle);
            _measuredColliders = colliders;
            // Cached part shapes need both the colliders and a part list, so this stays false
            // without a blueprint.
            _useCachedParts = _cacheFullShapes && colliders is not null && _parts is not null;

            if (polygons is null)
            {
                // Corners in order (-,-), (+,-), (+,+), (-,+) of the hull box.
                for (int corner = 0; corner < 4; corner++)
                    Input[corner] = Rotate(new Vec2D(
                        (corner == 0 || corner == 3 ? -0.5 : 0.5) * vessel.Width,
                        (corner < 2 ? -0.5 : 0.5) * vessel.Height), _shapeCos, _shapeSin);
                // The box belongs to no part. BuildContacts reports this empty id for part 0.
                _partIds[0] = "";
                AddRegion(body, position, simTime, 4, 0);
            }
            else
            {
                // When full shapes are not cached this span is empty, so every polygon below is
                // passed a null shape.
                ReadOnlySpan<Shape> shapes = _cacheFullShapes ? colliders!.FluidShapes : default;
                if (_useCachedParts)
                {
                    // Parts with a stable axis take their whole cached shape, rotated into the pose.
                    ReadOnlySpan<Shape> partShapes = colliders!.FluidPartShapes;
                    // Fills the full-area sums only for parts with a stable axis. The other parts
                    // keep the zeroed sums left by EnsureParts.
                    for (int p = 0; p < _parts!.Count; p++)
                    {
                        if (!colliders.FluidPartHasStableAxis(p)) continue;
                        Shape shape = partShapes[p].Rotated(_shapeCos, _shapeSin);
                        _partAreas[p] = shape.Area;
                        _partMoments[p] = shape.Centre * shape.Area;
                        AddTensor(p, shape.Central, shape.Centre, shape.Area);
                    }
                }
                // Classification runs only when spatial groups, the surface patch and cached
                // shapes are all on. Otherwise the span is empty and every polygon gets state 0.
                ReadOnlySpan<byte> states = _spatialGroups && _useSurfacePatch && _cacheFullShapes
                    ? (_groups ??= new WaterGeometryGroups()).Classify(
                        colliders!, polygons.Count, _surfacePatch, _shapeCos, _shapeSin, BoundaryMarginMetres)
                    : default;
                for (int i = 0; i < polygons.Count; i++)
                {
                    VesselCollisionGeometry.WorldPolygon polygon = polygons[i];
                    int partIndex = 0;
                    // A polygon whose part is missing from the displacement part list is skipped.
                    // Without a part list, every polygon counts toward part 0.
                    if (_parts is not null && !_parts.TryIndexOf(polygon.PartInstanceId, out partIndex))
                        continue;
                    // Several polygons of one part write the same id into the same slot.
                    _partIds[partIndex] = polygon.PartInstanceId;
                    if (polygon.IsCircularWheel)
                    {
                        // Circular wheels are measured as discs and never go through the vertex
                        // copy below.
                        AddWheelRegion(body, position, simTime, polygon, partIndex);
                        continue;
                    }
                    EnsureVertices(polygon.Vertices.Length);
                    // Vertices are made relative to the vessel position, which matches the frame
                    // of the box corners.
                    for (int v = 0; v < polygon.Vertices.Length; v++)
                        Input[v] = polygon.Vertices[v] - position;
                    // The shape and the state are indexed by polygon number. Past the end of
                    // either span, the polygon falls back to a null shape or state 0.
                    AddRegion(body, position, simTime, polygon.Vertices.Length, partIndex,
                        i < shapes.Length ? shapes[i] : null, i < states.Length ? states[i] : (byte)0);
                }
            }

            // The cache key is stored only after the contacts are built. The box path records a
            // collider version of 0.
            _geometryResult = BuildContacts(vessel, position, angle);
            _geometryValid = true;
            _geometryBody = body;
            _geometryColliderVersion = colliders?.WorldVersion ?? 0UL;
            _geometryTerrainVersion = body.TerrainVersion;
            _geometryTime = simTime;
            return RefreshVelocities(vessel, position, angle);
        }

        /// <summary>Sums the wet regions per part and writes one contact per wet part.</summary>
        private Result BuildContacts(Vessel vessel, Vec2D position, double angle)
        {
            int partCount = Math.Max(1, _parts?.Count ?? 1);
            // Only the first partCount slots are cleared, because the arrays may be longer after
            // an earlier, larger vessel.
            Array.Clear(_wetPartAreas, 0, partCount);
            Array.Clear(_wetPartMoments, 0, partCount);
            Array.Clear(_wetPartDepths, 0, partCount);
            double area = 0d, depth = 0d;
            Vec2D moment = Vec2D.Zero;
            for (int r = 0; r < _count; r++)
            {
                Region region = _regions[r];
                _wetPartAreas[region.PartIndex] += region.Area;
                _wetPartMoments[region.PartIndex] += region.CentreOffset * region.Area;
                // A part's depth is its deepest region, not a sum of depths.
                _wetPartDepths[region.PartIndex] = Math.Max(_wetPartDepths[region.PartIndex], region.MaximumDepth);
                area += region.Area;
                moment += region.CentreOffset * region.Area;
                depth = Math.Max(depth, region.MaximumDepth);
            }
            // When nothing is wet there are no contacts: the contact count was already reset in
            // Measure.
            if (area <= 1e-10)
                return default;

            Vec2D com = CentreOfMassWorldOffset(vessel, angle);
            double displaced = 0d;
            for (int p = 0; p < partCount; p++)
            {
                double wet = _wetPartAreas[p];
                if (wet <= 1e-10) continue;
                // A part's fraction is of its full area; the box without a blueprint is part 0.
                double fraction = _partAreas[p] > 1e-10 ? Math.Clamp(wet / _partAreas[p], 0d, 1d) : 1d;
                Vec2D centre = _wetPartMoments[p] / wet;
                Vec2D world = position + centre;
                // The surface point lies on the body radius through the wet centre. Example: the
                // wet centre is at world (0, 1010) and the surface radius there is 1000, which
                // gives (0, 1000) minus the vessel position.
                double surfaceRadius = _surface.SurfaceRadiusAt(Math.Atan2(world.Y, world.X));
                Vec2D surfaceOffset = world.Normalized() * surfaceRadius - position;
                (Vec2D axis, double length, double thickness) =
                    EquivalentRectangle(_partAreas[p], _partMoments[p], _partTensors[p]);
                string partId = _partIds[p] ?? "";
                _partContacts[_partContactCount++] = new PartContact(
                    partId, p, wet, fraction, centre, surfaceOffset,
                    PointVelocity(vessel, partId, centre, com, angle),
                    axis, length, thickness, _wetPartDepths[p]);
                // Displaced mass is added only for wet parts, each at its own fraction.
                displaced += DisplacedMass(vessel, p, fraction);
            }
            // Area is known to exceed 1e-10 here, so the division for the overall centre is safe
            // from zero.
            return new Result(area, moment / area, Vec2D.Zero, depth, 0d, displaced, _fullArea);
        }

        /// <summary>Sizes the per-part and per-region arrays and clears the part sums.</summary>
        private void EnsureParts(int partCount, int regionCount)
        {
            // Every per-part array is reallocated together, keyed only on the length of
            // _partAreas, so they all keep one length. A reallocation drops their old contents.
            if (_partAreas.Length < partCount)
            {
                _partAreas = new double[partCount];
                _partMoments = new Vec2D[partCount];
                _partTensors = new Tensor[partCount];
                _wetPartAreas = new double[partCount];
                _wetPartMoments = new Vec2D[partCount];
                _wetPartDepths = new double[partCount];
                _partContacts = new PartContact[partCount];
                _jointForces = new ArticulatedJointControl.BodyForce[partCount];
                _partIds = new string[partCount];
            }
            if (_regions.Length < regionCount)
                _regions = new Region[regionCount];
            // Only the full-shape sums are cleared here. The wet sums are cleared in
            // BuildContacts.
            Array.Clear(_partAreas, 0, partCount);
            Array.Clear(_partMoments, 0, partCount);
            Array.Clear(_partTensors, 0, partCount);
        }
    }
}
