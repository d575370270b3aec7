/*
 * Caches, per blueprint chunk, one axis-aligned rectangle in metres per part, in the same order as
 * the chunk's parts. Each rectangle comes from PartPlacement.RectMetres. A part with a free angle
 * or corner offsets has its rectangle grown on every side.
 */
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    private static readonly BlueprintMemo<(double x, double y, double w, double h)[]> ChunkRects = new(
        chunk =>
        {
            var rects = new (double x, double y, double w, double h)[chunk.Parts.Count];
            for (var p = 0; p < rects.Length; p++)
            {
                var part = chunk.Parts[p];
                var def = Rocket.Parts.PartCatalog.Resolve(part);
                // An unresolved part keeps a zero rectangle, so indices still line up with
                // chunk.Parts.
                if (def == null) continue;
                var (fx, fy, fw, fh) = PartPlacement.RectMetres(def, part);

                // A freely rotated part, or one with corner offsets, gets its rectangle grown
                // to a bound that covers the rotated body and its furthest corner offset.
                if (part.FreeAngleDeg != 0 || (part.CornerOffsetsMetres is { Count: > 0 }))
                {
                    var furthest = 0d;
                    var corners = part.CornerOffsetsMetres;
                    if (corners != null)
                        for (var c = 0; c < corners.Count; c++)
                            furthest = Math.Max(furthest, Math.Abs(corners[c]));
                    // Growth is half the diagonal less half the shorter side plus the largest
                    // corner offset: a 4 by 2 m part without offsets grows 1.236 m each side, to
                    // about 6.47 by 4.47 m.
                    var analyticalRadius =
                        Math.Sqrt(fw * fw + fh * fh) * 0.5 - Math.Min(fw, fh) * 0.5 + furthest;
                    var bx = fx - analyticalRadius;
                    var by = fy - analyticalRadius;
                    var bw = fw + 2d * analyticalRadius;
                    var bh = fh + 2d * analyticalRadius;
                    fw = bw;
                    fh = bh;
                    fx = bx;
                    fy = by;
                }

                rects[p] = (fx, fy, fw, fh);
            }

            return rects;
        });
}
