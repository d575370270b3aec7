/*
 * Appends one blueprint to another. The incoming design is shifted to sit GapCells beyond the
 * current one's right extent, with their minimum Y edges aligned, and its parts, frames, dock
 * bonds, decals and stages are copied in under fresh ids. Part ids become "p" plus a running
 * number and decal ids "d" plus one. Both sequences start from numbers the caller passes and come
 * back as NextPartNumber and NextDecalNumber, so a later merge can continue them. The ids map
 * built first drives every later rewrite, so references to parts outside the incoming blueprint
 * are dropped or nulled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Rocket.Blueprint {
    public static class BlueprintMerge {
        public sealed class Result {
            public required GridBlueprint Blueprint { get; init; }
            public required IReadOnlyList<string> AddedPartIds { get; init; }
            public required IReadOnlyList<StageSpec> AddedStages { get; init; }
            public required int NextPartNumber { get; init; }
            public required int NextDecalNumber { get; init; }
            public required long ShiftX { get; init; }
            public required long ShiftY { get; init; }
        }
        /// <summary>
        /// Empty cells left between the current design's right extent and the appended one.
        /// </summary>
        public const int GapCells = 2;
        public static Result Append(
            GridBlueprint current,
            GridBlueprint incoming,
            int firstPartNumber,
            int firstDecalNumber) {
            // The shift stays zero unless both blueprints have parts and both extents exist. For
            // example, current maxX 10 and incoming minX 3 give dx = 10 + 2 - 3 = 9, so the
            // incoming left edge lands at 12.
            long dx = 0, dy = 0;
            if (current.Parts.Count > 0 && incoming.Parts.Count > 0) {
                var a = Extent(current);
                var b = Extent(incoming);
                if (a.HasValue && b.HasValue) {
                    dx = a.Value.maxX + GapCells - b.Value.minX;
                    dy = a.Value.minY - b.Value.minY;
                }
            }
            int partNumber = firstPartNumber;
            // Numbering follows incoming part order: with firstPartNumber 5 and three parts the
            // new ids are p5, p6 and p7, and NextPartNumber is 8.
            var ids = new Dictionary<string, string>(incoming.Parts.Count);
            foreach (var part in incoming.Parts)
                ids[part.InstanceId] = "p" + partNumber++;
            var frames = new List<BlueprintFrame>(current.Frames);
            Dictionary<string, string> frameIds = null;
            // Incoming frames take the lowest "f" numbers not already used, including those just
            // handed out. With current frames f1 and f3, two incoming frames become f2 and f4.
            if (incoming.Frames.Count > 0) {
                var taken = new HashSet<string>();
                foreach (var frame in current.Frames) taken.Add(frame.Id);
                frameIds = new Dictionary<string, string>(incoming.Frames.Count);
                int freeFrame = 1;
                foreach (var frame in incoming.Frames) {
                    // A repeated incoming frame id keeps its first mapping and adds no second
                    // frame.
                    if (frameIds.ContainsKey(frame.Id)) continue;
                    string fresh;
                    do { fresh = "f" + (freeFrame++).ToString(CultureInfo.InvariantCulture); }
                    while (!taken.Add(fresh));
                    frameIds[frame.Id] = fresh;
                    // Frame offsets are in metres and the shift is in cells, so dx and dy are
                    // scaled by 0.2 metres per cell; parts inside a moved frame then keep their
                    // own grid coordinates.
                    frames.Add(new BlueprintFrame {
                        Id = fresh,
                        AngleDeg = frame.AngleDeg,
                        OffsetXMetres = frame.OffsetXMetres + dx * 0.2,
                        OffsetYMetres = frame.OffsetYMetres + dy * 0.2
                    });
                }
            }
            var parts = new List<GridPart>(current.Parts.Count + incoming.Parts.Count);
            parts.AddRange(current.Parts);
            var addedIds = new List<string>(incoming.Parts.Count);
            foreach (var part in incoming.Parts) {
                GridPart remapped = CompoundParts.RemapId(part, ids);
                // A part on a remapped frame moves with that frame and keeps its grid position. A
                // part with no frame, or whose frame id names no incoming frame, is shifted by dx
                // and dy and loses its frame id.
                GridPart placed;
                if (part.FrameId != null && frameIds != null
                    && frameIds.TryGetValue(part.FrameId, out string newFrame))
                    placed = new GridPart(remapped) { FrameId = newFrame };
                else {
                    placed = new GridPart(remapped) {
                        GridX = part.GridX + dx, GridY = part.GridY + dy, FrameId = null };
                }
                parts.Add(placed);
                addedIds.Add(placed.InstanceId);
            }
            // Current bonds are kept as they are. An incoming bond is copied only when both ends
            // are incoming parts, and a posed port that maps to no incoming part becomes null.
            var bonds = new List<DockBond>(current.DockBonds);
            foreach (var bond in incoming.DockBonds) {
                if (!ids.TryGetValue(bond.A, out string a)) continue;
                if (!ids.TryGetValue(bond.B, out string b)) continue;
                bonds.Add(new DockBond {
                    A = a, B = b,
                    PosedPort = bond.PosedPort != null && ids.TryGetValue(bond.PosedPort, out string p)
                        ? p : null,
                    AngleRad = bond.AngleRad, OffsetX = bond.OffsetX, OffsetY = bond.OffsetY
                });
            }
            int decalNumber = firstDecalNumber;
            var decals = new List<Decal.Decal>(current.Decals);
            foreach (var decal in DecalGroups.RemapCopies(incoming.Decals, current.Decals)) {
                // Framed decals take the remapped frame and unshifted coordinates, as framed parts
                // do. Target ids that map to no incoming part are dropped, and an unmapped anchor
                // becomes null.
                string frame = decal.FrameId != null
                    && frameIds != null
                    && frameIds.TryGetValue(decal.FrameId, out string f) ? f : null;
                decals.Add(new Decal.Decal(decal) {
                    InstanceId = "d" + decalNumber++,
                    GridX = frame != null ? decal.GridX : decal.GridX + dx,
                    GridY = frame != null ? decal.GridY : decal.GridY + dy,
                    FrameId = frame,
                    TargetPartInstanceIds = RemapIds(decal.TargetPartInstanceIds, ids),
                    AnchorPartInstanceId = decal.AnchorPartInstanceId != null
                        && ids.TryGetValue(decal.AnchorPartInstanceId, out string anchor)
                        ? anchor : null
                });
            }
            // The remapped stages are returned beside the blueprint rather than written into it,
            // so Blueprint keeps only the current stages.
            return new Result {
                Blueprint = current.With(parts: parts, dockBonds: bonds, decals: decals,
                    frames: frames),
                AddedPartIds = addedIds,
                AddedStages = StageOps.Remap(incoming.Stages, ids),
                NextPartNumber = partNumber,
                NextDecalNumber = decalNumber,
                ShiftX = dx,
                ShiftY = dy
            };
        }
        /// <summary>
        /// Null stays null; otherwise only ids found in the map are kept, in source order, so an
        /// empty result means none of the targets were incoming parts.
        /// </summary>
        private static IReadOnlyList<string> RemapIds(
            IReadOnlyList<string> source, Dictionary<string, string> ids) {
            if (source == null) return null;
            var result = new List<string>(source.Count);
            foreach (string id in source)
                if (ids.TryGetValue(id, out string remapped)) result.Add(remapped);
            return result;
        }
        /// <summary>
        /// Bounding box in cells over the parts the catalog resolves; unresolved parts are skipped.
        /// The max values are far edges, GridX plus cell width, not the last occupied cells.
        /// </summary>
        private static (long minX, long minY, long maxX, long maxY)? Extent(GridBlueprint blueprint) {
            long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
            foreach (var part in blueprint.Parts) {
                var def = PartCatalog.Resolve(part);
                if (def == null) continue;
                var (w, h) = PartOrientation.CellSize(part, def);
                // A frame id is ignored when the blueprint has no frames, so such a part is boxed
                // as if unframed.
                if (part.FrameId == null || !blueprint.HasFrames) {
                    minX = Math.Min(minX, part.GridX); minY = Math.Min(minY, part.GridY);
                    maxX = Math.Max(maxX, part.GridX + w);
                    maxY = Math.Max(maxY, part.GridY + h);
                    continue;
                }
                // Framed parts are posed in cells and all four corners are transformed: bit 0 of
                // the corner index picks x + w and bit 1 picks y + h, giving (x,y), (x+w,y),
                // (x,y+h) and (x+w,y+h). Floor and ceiling keep the box covering the turned
                // rectangle.
                var pose = blueprint.PoseOf(part).InCells();
                for (int corner = 0; corner < 4; corner++) {
                    double cx = part.GridX + (((corner & 1) == 0) ? 0 : w);
                    double cy = part.GridY + (((corner & 2) == 0) ? 0 : h);
                    var point = pose.Apply(new Maths.Vec2D(cx, cy));
                    minX = Math.Min(minX, (int)Math.Floor(point.X));
                    minY = Math.Min(minY, (int)Math.Floor(point.Y));
                    maxX = Math.Max(maxX, (int)Math.Ceiling(point.X));
                    maxY = Math.Max(maxY, (int)Math.Ceiling(point.Y));
                }
            }
            // With no resolvable part, minX stays at long.MaxValue, so the box is absent and
            // Append keeps a zero shift.
            if (minX >= maxX) return null;
            return (minX, minY, maxX, maxY);
        }
    }
}
