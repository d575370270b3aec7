using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Collision test for weapon beams over the same boundaries vessels collide with: the target
    /// body's terrain (solid disc of its silhouette) and every erected vessel's hulls. The nearest
    /// boundary along the sweep wins; beams never pass through anything.
    /// </summary>
    public static class WeaponRaycast
    {
        /// <summary>Terrain sweep subdivision step; amplitude error is below this × slope.</summary>
        public const double TerrainStepMetres = 8.0;
        private const int MaxTerrainSamples = 2048;
        private const int TerrainBisections = 24;

        /// <summary>
        /// First intersection along the straight sweep from→to over the body's terrain AND every
        /// erected vessel hull on its primary. <paramref name="exclude"/> (the shooter) is never
        /// hit. Each hull sweep starts from the beam origin shifted by that vessel's velocity
        /// over <paramref name="dt"/>.
        /// </summary>
        public static bool First(WorldState world, CelestialBody body, Vec2D from, Vec2D to,
                                 Vessel exclude, out Hit hit, double dt = 0.0)
            => First(world, body, LocalFrame.World, from, to, exclude, out hit, dt);

        internal static bool First(WorldState world, CelestialBody body, in LocalFrame frame,
                                   Vec2D from, Vec2D to, Vessel exclude, out Hit hit,
                                   double dt = 0.0)
        {
            hit = default;
            double best = double.PositiveInfinity;
            Vec2D bestPoint = default;
            Vessel bestVessel = null;
            string bestPart = null;
            // An interstellar probe is outside the finite primary's local map and carries no
            // finite body on which such a beam can terminate.
            if (exclude == null || !world.Galaxy.IsInterstellar(exclude.Id))
            {
                // Terrain is tested in world coordinates; the hit point is rebuilt from the local
                // endpoints with the same fraction.
                Vec2D worldFrom = frame.ToWorld(from);
            if (Terrain(body, worldFrom, frame.ToWorld(to), out double tFraction))
            {
                best = tFraction;
                bestPoint = from + (to - from) * tFraction;
            }
            }

            WorldVesselCollection vessels = world.Vessels;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel v = vessels[i];
                if (v == exclude || v.PrimaryBody != body || v.Ghost) continue;
                if (v.Blueprint is not { Parts: { Count: > 0 } })
                    continue;

                // Each hull's fraction is measured along its own segment shift→to, and its hit
                // point is rebuilt on that segment.
                Vec2D shift = from + v.State.Velocity * dt;
                // Passing best as the limit lets Hull reject anything not nearer. The strict
                // comparison keeps ties with terrain or an earlier vessel.
                if (Hull(in frame, v, shift, to, best, out double t, out string partId) && t < best)
                {
                    best = t;
                    bestPoint = shift + (to - shift) * t;
                    bestVessel = v;
                    bestPart = partId;
                }
            }

            // Still infinite only when neither terrain nor any hull was hit.
            if (double.IsPositiveInfinity(best)) return false;
            hit = new Hit(best, bestPoint, bestVessel, bestPart);
            return true;
        }

        /// <summary>
        /// First solid point when <paramref name="from"/> starts on/inside the surface, otherwise
        /// the first stepped crossing refined by bisection. Gas worlds have no solid surface.
        /// </summary>
        public static bool Terrain(CelestialBody body, Vec2D from, Vec2D to, out double fraction)
        {
            fraction = 0.0;
            if (body.Gas != null)
                return false;

            Vec2D delta = to - from;
            double radiusMark = body.MaxSurfaceRadiusUpperBound, dotXX = delta.X * delta.X + delta.Y * delta.Y, dotXY = from.X * delta.X + from.Y * delta.Y, dotYY = from.X * from.X + from.Y * from.Y;

            // Clip the sweep to the disc of radius MaxSurfaceRadiusUpperBound: |from + t·delta|² =
            // r² written as a·t² + b·t + c = 0.
            double a = dotXX, b = 2.0 * dotXY, c = dotYY - radiusMark * radiusMark;
            double tMin, tMax;
            // Zero-length sweep: it can only hit if from lies within that disc.
            if (a < 1e-18)
            {
                if (c > 0.0) return false;
                tMin = 0.0;
                tMax = 0.0;
            }
            else
            {
                double disc = b * b - 4 * dotXX * c;
                if (disc < 0.0) return false;
                double sqrt = Math.Sqrt(disc);
                // Entry and exit fractions, clamped to the sweep's own [0, 1].
                tMin = Math.Max(0, (-b - sqrt) / (2 * dotXX));
                tMax = Math.Min(1, (-b + sqrt) / (2 * dotXX));
                if (tMin > tMax) return false;
            }

            // Already solid at entry (fraction 0 when from starts inside the disc): report that
            // point without searching.
            if (Below(body, from + delta * tMin))
            {
                fraction = tMin;
                return true;
            }

            // About one sample per TerrainStepMetres of the clipped chord, e.g. 1 km gives 125
            // samples. Past 2048 samples the spacing grows, e.g. 20 km gives about 9.8 m.
            int steps = (int)Math.Clamp(Math.Ceiling((tMax - tMin) * Math.Sqrt(dotXX) / TerrainStepMetres),
                                        1, MaxTerrainSamples);
            double lo = tMin;
            for (int i = 1; i <= steps; i++)
            {
                double t = tMin + (tMax - tMin) * i / steps;
                if (!Below(body, from + delta * t))
                {
                    // lo always holds the last sample found above the surface.
                    lo = t;
                    continue;
                }

                double min = lo, max = t;
                // 24 halvings shrink the bracket by 2²⁴ ≈ 1.7e7, under a micrometre for an 8 m
                // step. max has always tested Below, so the fraction lands on a solid point.
                for (int k = 0; k < TerrainBisections; k++)
                {
                    double mid = 0.5 * (min + max);
                    if (Below(body, from + delta * mid)) max = mid;
                    else min = mid;
                }
                fraction = max;
                return true;
            }
            return false;
        }

        private static bool Below(CelestialBody body, Vec2D p) =>
            p.Length < body.SurfaceRadiusAt(Math.Atan2(p.Y, p.X));

        /// <summary>
        /// First hull hit along the sweep from→to over a vessel's occupied contact convex set,
        /// but never past <paramref name="limit"/> (the terrain/earlier hit, which must win).
        /// </summary>
        public static bool Hull(Vessel vessel, Vec2D from, Vec2D to, double limit,
                                out double fraction, out string partId)
            => Hull(LocalFrame.World, vessel, from, to, limit, out fraction, out partId);

        /// <summary>Hull sweep in the given local frame.</summary>
        internal static bool Hull(in LocalFrame frame, Vessel vessel, Vec2D from, Vec2D to,
                                  double limit, out double fraction, out string partId)
        {
            // Starting at limit means only strictly nearer hits count. With none, false is
            // returned and fraction stays at limit.
            fraction = limit;
            partId = null;

            // Every contact polygon lies within the hull radius. If that disc misses the segment,
            // no polygon can intersect either.
            Vec2D origin = frame.Position(vessel.State);
            double apothem = VesselCollisionGeometry.HullRadius(vessel);
            // The negated test also rejects a NaN radius.
            if (!(apothem > 0.0) || DistanceToSegment(origin, from, to) > apothem) return false;

            Vec2D d = to - from;
            bool any = false;
            double minimumX = Math.Min(from.X, to.X), maximumX = Math.Max(from.X, to.X);
            double minimumY = Math.Min(from.Y, to.Y), maximumY = Math.Max(from.Y, to.Y);
            var polygons = VesselCollisionGeometry.BuildContactPolygons(
                vessel, origin, vessel.State.Angle);
            for (int i = 0; i < polygons.Count; i++)
            {
                VesselCollisionGeometry.WorldPolygon polygon = polygons[i];
                // Bounding-box reject against the sweep's own box.
                if (polygon.MaxX < minimumX || polygon.MinX > maximumX ||
                    polygon.MaxY < minimumY || polygon.MinY > maximumY) continue;
                if (polygon.Vertices.Length < 3) continue;

                // A beam already inside a convex polygon is an immediate hit.
                if (Contains(polygon.Vertices, from))
                {
                    // Recorded at fraction 0 only if 0 is still below the limit.
                    if (0.0 < fraction) { fraction = 0.0; partId = polygon.PartInstanceId; any = true; }
                    continue;
                }

                Vec2D[] v = polygon.Vertices;
                for (int j = 0; j < v.Length; j++)
                {
                    Vec2D a = v[j], b = v[(j + 1) % v.Length];
                    if (SegmentParameter(from, d, a, b - a, out double t) && t < fraction)
                    {
                        fraction = t;
                        partId = polygon.PartInstanceId;
                        any = true;
                    }
                }
            }

            return any;
        }

        private static bool SegmentParameter(Vec2D origin, Vec2D d, Vec2D p, Vec2D e, out double t)
        {
            t = 0.0;
            double denom = d.X * e.Y - d.Y * e.X;
            // Parallel and collinear edges report no crossing.
            if (Math.Abs(denom) < 1e-18) return false;
            Vec2D w = p - origin;
            // Solves from + t·d = p + u·e with 2D cross products. Both parameters must lie on
            // their segments, endpoints included.
            t = (w.X * e.Y - w.Y * e.X) / denom;
            double u = (w.X * d.Y - w.Y * d.X) / denom;
            return t >= 0.0 && t <= 1.0 && u >= 0.0 && u <= 1.0;
        }

        internal static bool Contains(Vec2D[] vertices, Vec2D point)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
            {
                Vec2D vi = vertices[i], vj = vertices[j];
                // Even-odd ray cast toward +x. The first test guarantees vi.Y ≠ vj.Y, so the
                // division is defined.
                if ((vi.Y > point.Y) != (vj.Y > point.Y) &&
                    point.X < (vj.X - vi.X) * (point.Y - vi.Y) / (vj.Y - vi.Y) + vi.X)
                    inside = !inside;
            }

            return inside;
        }

        private static double DistanceToSegment(Vec2D point, Vec2D a, Vec2D b)
        {
            Vec2D e = b - a;
            double lenSq = e.X * e.X + e.Y * e.Y;
            // A degenerate segment collapses to the distance to a.
            if (lenSq < 1e-18) return (point - a).Length;
            double t = Math.Clamp(((point.X - a.X) * e.X + (point.Y - a.Y) * e.Y) / lenSq,
                                  0.0, 1.0);
            return (point - (a + e * t)).Length;
        }

        public readonly record struct Hit(
            double Fraction, Vec2D Point, Vessel Vessel, string PartId)
        {
            /// <summary>True when the nearest boundary was terrain rather than a vessel.</summary>
            public bool IsTerrain => Vessel == null;
        }
    }
}
