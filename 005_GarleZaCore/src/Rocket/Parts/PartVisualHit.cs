using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    ///     The pick region of an authored part: which metres of a part
    ///     aimed at it from the local point actually answer, measured in
    ///     the part's own design-metre space.
    /// </summary>
    public static class PartVisualHit
    {
        /// <summary>
        ///     Deploy pieces fainter than this opacity are not pickable.
        /// </summary>
        private const double MinPieceOpacity = 0.05;

        /// <summary>
        ///     The broadside truncation applying to a drawn part, or null
        ///     when it is not one: fairings take the fairing visual taper,
        ///     everything else the tank taper.
        /// </summary>
        public static TankTaper TaperFor(GridBlueprint blueprint, GridPart part, PartDef def)
        {
            // Fairings are looked up only in the fairing taper map, even when the tank map also
            // holds their instance id. A part missing from its map gets null, which the distance
            // code treats as untapered.
            if (def.Category == PartCategory.Fairing)
            {
                return FairingVisualTaperResolver.Resolve(blueprint).TryGetValue(part.InstanceId, out var t) ? t : null;
            }

            return TankTaperResolver.Resolve(blueprint).TryGetValue(part.InstanceId, out var taper) ? taper : null;
        }

        /// <summary>
        ///     The distance from the aimed-at point to the part's drawn art,
        ///     in design metres; infinity when the point misses the whole
        ///     part by more than the dead-zone.
        ///     Orientation is applied by inverse-mapping the point into
        ///     the canonical space, not transforming the quad.
        /// </summary>
        public static double Distance(PartDef def, GridPart part, Vec2D local, double deployFraction, IPartPickShapes shapes, double maxDistance, GridBlueprint blueprint, bool seatOccupied = false, bool seatAlien = false)
        {
            // Reach bounds every candidate below it: a part whose whole
            // drawn art cannot put ink anywhere nearer than the dead-zone
            // is never a hit.
            if (!WithinReach(def, part, local, deployFraction, maxDistance))
            {
                // Rejected before any taper is resolved, so a part far from the pointer never
                // causes either blueprint resolve.
                return double.PositiveInfinity;
            }

            // The single distance source: only the taper is resolved here.
            return Distance(def, part, local, deployFraction, shapes, maxDistance, TaperFor(blueprint, part, def), seatOccupied, seatAlien);
        }

        /// <summary>
        ///     The primitive of <see cref="Distance(PartDef, GridPart, Vec2D, double, IPartPickShapes, double, GridBlueprint, bool, bool)" />,
        ///     with the taper handed in directly instead of resolved from a
        ///     blueprint.
        /// </summary>
        public static double Distance(PartDef def, GridPart part, Vec2D local, double deployFraction, IPartPickShapes shapes, double maxDistance, TankTaper taper = null, bool seatOccupied = false, bool seatAlien = false)
        {
            // This overload is public and can be called without the blueprint overload, so it
            // repeats the reach gate itself.
            if (!WithinReach(def, part, local, deployFraction, maxDistance))
            {
                return double.PositiveInfinity;
            }

            var fraction = Math.Clamp(deployFraction, 0, 1);
            var (w, h) = PartOrientation.EffectiveMetres(def, part);

            // On success local is overwritten, so every test below runs in the canonical unwarped
            // rectangle. A point the inverse cannot place is a miss for the whole part, occupant
            // and pieces included.
            if (part.Warped && !TryUnwarp(def, part, w, h, local, out local))
            {
                return double.PositiveInfinity;
            }

            var d = StaticDistance(def, w, h, local, shapes, maxDistance, taper);
            // Zero cannot be beaten, so the occupant and piece searches are skipped.
            if (d == 0)
            {
                return 0;
            }

            // A seated open cockpit also answers where its occupant is
            // drawn.
            if (seatOccupied && def.Crew is { OpenSeat: true })
            {
                // The occupant search is clipped to the best distance so far, so it only returns
                // something that could replace d.
                var seat = OccupantDistance(def, part, local, shapes, seatAlien, Math.Min(maxDistance, d));
                if (seat == 0)
                {
                    return 0;
                }

                if (seat < d)
                {
                    d = seat;
                }
            }

            // The floating deploy pieces answer too, when nearer than the
            // static body.
            if (def.Deploy is { Pieces.Count: > 0 } deploy)
            {
                var pieces = PiecesDistance(def, part, deploy, local, fraction, shapes, Math.Min(maxDistance, d));
                if (pieces < d)
                {
                    d = pieces;
                }
            }

            // Every candidate was clipped at or below maxDistance; this keeps the infinity
            // contract if d somehow sits beyond it.
            return d <= maxDistance ? d : double.PositiveInfinity;
        }

        /// <summary>
        ///     The seated cockpit's drawn shape's distance, the centrally
        ///     fitted occupant art shared by the editor and on-view parts.
        /// </summary>
        private static double OccupantDistance(PartDef def, GridPart part, Vec2D local, IPartPickShapes shapes, bool alien, double maxDistance)
        {
            var (sx, sy) = PartOrientation.ScaleFactors(def, part);
            // Null art falls back to the generic body; art that is present but empty is a miss,
            // not a fallback.
            var shape = shapes?.OccupantArt(alien);
            if (shape == null)
            {
                // No fitted art back (a stripped asset root): the generic
                // stand-in body.
                return SeatedOccupant.BodyDistance(def, local.X, local.Y, sx, sy);
            }

            if (shape.IsEmpty)
            {
                return double.PositiveInfinity;
            }

            var (cx, cy) = SeatedOccupant.FrameCentre(def, sx, sy);
            // The art is measured about the occupant frame's centre, so the point is shifted there
            // first.
            return shape.Distance(new Vec2D(local.X - cx, local.Y - cy), 1, 1, maxDistance);
        }

        /// <summary>
        ///     Whether the point is inside the part's drawn reach,
        ///     stretched by the dead-zone.
        /// </summary>
        private static bool WithinReach(PartDef def, GridPart part, Vec2D local, double deployFraction, double maxDistance)
        {
            var reach = PartDrawReach.RadiusMetres(def, part, Math.Clamp(deployFraction, 0, 1)) + maxDistance;
            // Compares squares to avoid a square root. With a radius of 3 and a dead-zone of 0.5,
            // the point (3, 1) gives 10 <= 12.25 and passes.
            return local.X * local.X + local.Y * local.Y <= reach * reach;
        }

        /// <summary>
        ///     The distance to the drawn static body's ink at a local point
        ///     inside the part's design rectangle — a textured cell's own
        ///     mapping instead when the part tiles its texture.
        ///     A tapered part draws its body broadside truncated; the
        ///     point is mapped back into the untapered footprint first,
        ///     divided by the taper's scale factor.
        /// </summary>
        private static double StaticDistance(PartDef def, double w, double h, Vec2D local, IPartPickShapes shapes, double maxDistance, TankTaper taper)
        {
            // A tapered body maps the point back from the trapezoid onto
            // the straight body; a chord collapsed to nothing is no hit.
            var taperScale = 1.0;
            if (IsTapered(taper))
            {
                // vertical runs 0 to 1 across the height, and both insets are interpolated
                // linearly along it.
                var vertical = (local.Y + h * 0.5) / h;
                var leftInset = taper.TopLeftInset + (taper.BottomLeftInset - taper.TopLeftInset) * vertical;
                var rightInset = taper.TopRightInset + (taper.BottomRightInset - taper.TopRightInset) * vertical;
                var leftEdge = -w * 0.5 + leftInset;
                var chord = w * 0.5 - rightInset - leftEdge;
                if (chord <= 1e-9)
                {
                    return double.PositiveInfinity;
                }

                taperScale = chord / w;
                // This stretches the chord back to the full width. With w = 2, both insets 0.25 at
                // this height, leftEdge = -0.75, chord = 1.5 and taperScale = 0.75, so local.X
                // 0.75 maps to -1 + 1.5 / 0.75 = 1, the right edge.
                local = new Vec2D(-w * 0.5 + (local.X - leftEdge) / taperScale, local.Y);
            }

            var shape = shapes?.StaticArt(def);
            if (shape == null)
            {
                // No fitted art back (a stripped asset root): the rectangle.
                return RectDistance(local, w * 0.5, h * 0.5, taperScale, maxDistance);
            }

            // The width and height checks guard the division by def.Width and def.Height below.
            if (shape.IsEmpty || def.Width <= 0 || def.Height <= 0)
            {
                return double.PositiveInfinity;
            }

            // The design rectangle maps back onto image texels, drawn at
            // the metre size; a tiled texture maps within its cell.
            var texelX = w / def.Width;
            var texelY = h / def.Height;
            var originX = -w * 0.5;
            var originY = -h * 0.5;
            if (def.TextureCellSize is { } cellSize)
            {
                const double metresPerCell = 0.2;
                var hc = PartTextureTiling.HorizontalTiles(def);
                var vc = PartTextureTiling.VerticalTiles(def, h);
                var tx = hc;
                // The vertical texture tile count comes from metresPerCell and the cell's second
                // size. With def.Height 2 and Item2 5, 2 / 0.2 / 5 = 2 tiles, and it is never
                // below 1.
                var ty = Math.Max(1, (int)Math.Round(def.Height / metresPerCell / cellSize.Item2));
                var cellW = w / hc;
                var cellH = h / vc;
                texelX = cellW / (def.Width / tx);
                texelY = cellH / (def.Height / ty);
                // The clamps keep a point on the far edge, or out in the dead-zone, in the first
                // or last cell instead of indexing past the grid.
                var col = Math.Clamp((int)Math.Floor((local.X + w * 0.5) / cellW), 0, hc - 1);
                var row = Math.Clamp((int)Math.Floor((local.Y + h * 0.5) / cellH), 0, vc - 1);
                originX += col * cellW;
                originY += row * cellH;
            }

            // Image coordinates are centred: the cell origin maps to (-Width/2, -Height/2).
            var image = new Vec2D((local.X - originX) / texelX - def.Width * 0.5, (local.Y - originY) / texelY - def.Height * 0.5);
            return shape.Distance(image, texelX * taperScale, texelY, maxDistance);
        }

        /// <summary>
        ///     Whether a truncation actually moves an edge: all four insets
        ///     near zero (or no taper) is the untapered case.
        /// </summary>
        private static bool IsTapered(TankTaper taper)
        {
            // Insets within 1e-6 of zero count as untapered, which keeps the divide-by-chord path
            // off for rounding noise.
            return taper != null && (Math.Abs(taper.TopLeftInset) > 1e-6 || Math.Abs(taper.TopRightInset) > 1e-6 || Math.Abs(taper.BottomLeftInset) > 1e-6 || Math.Abs(taper.BottomRightInset) > 1e-6);
        }

        /// <summary>
        ///     Maps a local point through the part's inverse corner warp
        ///     into the canonical authored rectangle, so the ink hit tests
        ///     run in that rectangle's space. The quad is bilinearly
        ///     interpolated in UV; inverting the bilinear system yields a
        ///     quadratic, solved through edge cross products with the root
        ///     chosen by proximity to [0,1]. Returns false when the
        ///     inversion is impossible (collapsed edge / zero-area quad at
        ///     this point), so the part stays non-pickable there.
        /// </summary>
        private static bool TryUnwarp(PartDef def, GridPart part, double w, double h, Vec2D local, out Vec2D unwarped)
        {
            double OutsideUnit(double x) => x < 0 ? -x : x > 1 ? x - 1 : 0;

            var corners = PartWarp.LocalCorners(def, part);
            // Corner y is negated before solving, so v = 0 lands on corner a, which the mapping
            // below places at -h/2.
            var a = new Vec2D(corners[0].X, -corners[0].Y);
            var b = new Vec2D(corners[1].X, -corners[1].Y);
            var c = new Vec2D(corners[2].X, -corners[2].Y);
            var d = new Vec2D(corners[3].X, -corners[3].Y);
            var p10 = b - a;
            var p01 = d - a;
            // The quad is a + p10·u + p01·v + p11·u·v. Crossing out u leaves crossXY·v² +
            // crossYT·v + crossTX = 0.
            var p11 = a - b + c - d;
            var t = local - a;
            var crossXY = Cross(p11, p01);
            var crossYT = Cross(p10, p01) + Cross(t, p11);
            var crossTX = Cross(t, p10);
            double v;
            // A vanishing v² term means opposite edges are parallel, so the equation is linear. If
            // the v term also vanishes there is no unique v.
            if (Math.Abs(crossXY) < 1e-12)
            {
                if (Math.Abs(crossYT) < 1e-12)
                {
                    unwarped = Vec2D.Zero;
                    return false;
                }

                v = -crossTX / crossYT;
            }
            else
            {
                var disc = crossYT * crossYT - 4 * crossTX * crossXY;
                if (disc < 0)
                {
                    unwarped = Vec2D.Zero;
                    return false;
                }

                var sqrt = Math.Sqrt(disc);
                var v1 = (-crossYT - sqrt) / (2 * crossXY);
                var v2 = (-crossYT + sqrt) / (2 * crossXY);
                // This keeps the root lying least outside [0,1]. For v1 = 0.4 and v2 = 3, v1 is
                // chosen, and a tie goes to v1.
                v = OutsideUnit(v1) <= OutsideUnit(v2) ? v1 : v2;
            }

            var denom = p10 + p11 * v;
            var denomSquared = denom.X * denom.X + denom.Y * denom.Y;
            if (denomSquared < 1e-18)
            {
                unwarped = Vec2D.Zero;
                return false;
            }

            var numer = t - p01 * v;
            // u is found by projecting onto denom instead of dividing one component, so it still
            // works when denom is parallel to either axis.
            var u = (numer.X * denom.X + numer.Y * denom.Y) / denomSquared;
            // (u, v) = (0, 0) gives (-w/2, -h/2) and (1, 1) gives (w/2, h/2). Points outside the
            // quad come out outside the rectangle.
            unwarped = new Vec2D(-w * 0.5 + u * w, -h * 0.5 + v * h);
            return true;
        }

        private static double Cross(Vec2D a, Vec2D b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        ///     The floating deploy pieces' nearest ink-or-quad distance
        ///     at the deploy fraction, or infinity when the point misses
        ///     them all.
        /// </summary>
        private static double PiecesDistance(PartDef def, GridPart part, DeployableSpec spec, Vec2D local, double fraction, IPartPickShapes shapes, double maxDistance)
        {
            var (sx, sy) = PartOrientation.ScaleFactors(def, part);
            var pieces = DeployableGeometry.Resolve(spec, fraction);
            var best = double.PositiveInfinity;
            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                // Faint pieces are skipped entirely, including their dead-zone.
                if (piece.Opacity < MinPieceOpacity)
                {
                    continue;
                }

                // Each piece is clipped to the best so far, so a later piece only reports a
                // distance that wins.
                var d = PieceDistance(def, in piece, sx, sy, local, shapes, Math.Min(maxDistance, best));
                if (d < best)
                {
                    best = d;
                    if (best == 0)
                    {
                        return 0;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Distance from the point to one resolved deploy piece: its art when present, otherwise
        /// its quad.
        /// </summary>
        private static double PieceDistance(PartDef def, in DeployableGeometry.ResolvedPiece piece, double sx, double sy, Vec2D local, IPartPickShapes shapes, double maxDistance)
        {
            // The piece's quad, scaled into the part's space.
            var tl = new Vec2D(piece.TopLeft.X * sx, piece.TopLeft.Y * sy);
            var tr = new Vec2D(piece.TopRight.X * sx, piece.TopRight.Y * sy);
            var br = new Vec2D(piece.BottomRight.X * sx, piece.BottomRight.Y * sy);
            var bl = new Vec2D(piece.BottomLeft.X * sx, piece.BottomLeft.Y * sy);

            // Cheap early-out: the quad's bounding box, padded by the
            // dead-zone, gates the tests below.
            var minX = Math.Min(Math.Min(tl.X, tr.X), Math.Min(br.X, bl.X));
            var maxX = Math.Max(Math.Max(tl.X, tr.X), Math.Max(br.X, bl.X));
            var minY = Math.Min(Math.Min(tl.Y, tr.Y), Math.Min(br.Y, bl.Y));
            var maxY = Math.Max(Math.Max(tl.Y, tr.Y), Math.Max(br.Y, bl.Y));
            // Points beyond the padded box cannot be within maxDistance of the quad, so they miss.
            if (local.X < minX - maxDistance || local.X > maxX + maxDistance || local.Y < minY - maxDistance || local.Y > maxY + maxDistance)
            {
                return double.PositiveInfinity;
            }

            // The quad's two edges from its top-left corner form an affine
            // frame; inverting it yields the drawn art's own UVs.
            var ex = tr - tl;
            var ey = bl - tl;
            var det = ex.X * ey.Y - ex.Y * ey.X;
            // A collapsed frame has no inverse; this rejects the piece before the quad fallback
            // too.
            if (Math.Abs(det) < 1e-12)
            {
                return double.PositiveInfinity;
            }

            var shape = shapes?.PieceArt(def, piece.Id);
            if (shape == null)
            {
                // No fitted art back (a stripped asset root): the quad.
                return QuadDistance(tl, tr, br, bl, local, maxDistance);
            }

            if (shape.IsEmpty)
            {
                return double.PositiveInfinity;
            }

            // The shape's space is centred: UV − ½.
            var rel = local - tl;
            // By Cramer's rule rel = u·ex + v·ey. Only tl, tr and bl enter, so the art is placed
            // as a parallelogram and br is used only for the box and the quad fallback.
            var u = (rel.X * ey.Y - rel.Y * ey.X) / det;
            var v = (ex.X * rel.Y - ex.Y * rel.X) / det;
            if (piece.MirroredArt)
            {
                // The art is drawn mirrored within the quad: read it at
                // the flipped column.
                u = 1 - u;
            }

            var image = new Vec2D(u - 0.5, v - 0.5);
            // The ink test runs only inside the unit square and with a zero dead-zone, so it
            // answers hit or miss only.
            if (u >= 0 && u <= 1 && v >= 0 && v <= 1 && shape.Distance(image, 1, 1, 0) == 0)
            {
                return 0;
            }

            // With no dead-zone only an exact hit counts.
            if (maxDistance <= 0)
            {
                return double.PositiveInfinity;
            }

            return TextureRegionDistance(shape, tl, ex, ey, piece.MirroredArt, local, maxDistance);
        }

        /// <summary>
        ///     The distance to a fitted region shape's own edges, mapped
        ///     into world space through the quad's affine pair (a mirrored
        ///     placement writes them at the flipped column) and clipped at
        ///     the dead-zone radius. Only consulted for points off the ink,
        ///     so the boundary alone is the distance.
        /// </summary>
        private static double TextureRegionDistance(PartPickShape shape, Vec2D tl, Vec2D ex, Vec2D ey, bool mirrored, Vec2D local, double maxDistance)
        {
            // Image UV to world through the quad's affine pair — the same
            // mapping the ink test's inverse applies, so the drawn
            // region's distance and its hit test never disagree.
            Vec2D ToLocal(Vec2D t, Vec2D o, Vec2D x, Vec2D y, bool m)
            {
                // This is the exact inverse of the u, v and mirror steps in PieceDistance, so
                // edges land where the ink test reads them.
                var u = t.X + 0.5;
                if (m)
                {
                    u = 1 - u;
                }

                return o + x * u + y * (t.Y + 0.5);
            }

            var best = double.PositiveInfinity;
            foreach (var loop in shape.Regions)
            {
                for (int i = 0, n = loop.Length; i < n; i++)
                {
                    var p1 = ToLocal(loop[i], tl, ex, ey, mirrored) - local;
                    // The last vertex joins back to the first, closing each loop.
                    var p2 = ToLocal(loop[i + 1 == n ? 0 : i + 1], tl, ex, ey, mirrored) - local;
                    // Endpoints are shifted so the query point is the origin.
                    var d = PartPickShape.SegmentDistance(p1.X, p1.Y, p2.X, p2.Y);
                    if (d < best)
                    {
                        best = d;
                    }
                }
            }

            return best <= maxDistance ? best : double.PositiveInfinity;
        }

        /// <summary>
        ///     The distance to the local-space rectangle's edge, clipped at
        ///     the dead-zone radius.
        /// </summary>
        private static double RectDistance(Vec2D local, double halfW, double halfH, double scaleX, double maxDistance)
        {
            var xDist = Math.Max(0, Math.Abs(local.X) - halfW) * scaleX;
            var yDist = Math.Max(0, Math.Abs(local.Y) - halfH);
            var d = Math.Sqrt(xDist * xDist + yDist * yDist);
            return d <= maxDistance ? d : double.PositiveInfinity;
        }

        /// <summary>
        ///     The distance to the closest edge of the quad, clipped at the
        ///     dead-zone radius — a point inside it answers 0.
        /// </summary>
        public static double QuadDistance(Vec2D a, Vec2D b, Vec2D c, Vec2D d, Vec2D p, double maxDistance)
        {
            // A point inside the quad sees every edge turn the same way;
            // otherwise the nearest edge gives the distance.
            Span<Vec2D> corners = [a, b, c, d];
            var sign = 0;
            var convex = true;
            var best = double.PositiveInfinity;
            for (var i = 0; i < 4; i++)
            {
                var e1 = corners[i];
                // & 3 wraps corner 3 back to corner 0.
                var e2 = corners[(i + 1) & 3];
                var cross = (e2.X - e1.X) * (p.Y - e1.Y) - (e2.Y - e1.Y) * (p.X - e1.X);
                if (cross != 0)
                {
                    var s = cross > 0 ? 1 : -1;
                    switch (sign)
                    {
                        case 0:
                            sign = s;
                            break;
                        case var _ when s != sign:
                            convex = false;
                            break;
                    }
                }

                var d1 = PartPickShape.SegmentDistance(e1.X - p.X, e1.Y - p.Y, e2.X - p.X, e2.Y - p.Y);
                if (d1 < best)
                {
                    best = d1;
                }
            }

            // Every vote on one side means the point lies inside the quad.
            if (convex)
            {
                return 0;
            }

            return best <= maxDistance ? best : double.PositiveInfinity;
        }
    }
}
