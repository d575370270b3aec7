using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Engine;

/// <summary>
/// Canvas layout for a cargo interior at a non-zero rotation, and door flap geometry.
/// Every number here derives from the bay's cells and EffectiveMetres (one cell = 0.2 metres),
/// the bay's rotation, and the wall taper the flaps mirror.
/// </summary>
internal static class CargoBayLayout
{
    /// <summary>
    /// The brightness a cargo interior is drawn at.
    /// </summary>
    public const float InteriorShade = 0.38f;

    /// <summary>
    /// The ship-local frame's origin sits at the assembly box centre with +x right and +y up,
    /// but the canvas is +y down. The canonical bay takes only the rotation terms;
    /// no metadata is stored and no raster is resampled.
    /// </summary>
    public static Transform2D BayToCanvas(int rotation) => (rotation & 3) switch
    {
        1 => new Transform2D(new Vector2(0, 1), new Vector2(-1, 0), Vector2.Zero),
        2 => new Transform2D(new Vector2(-1, 0), new Vector2(0, -1), Vector2.Zero),
        3 => new Transform2D(new Vector2(0, -1), new Vector2(1, 0), Vector2.Zero),
        _ => Transform2D.Identity,
    };

    /// <summary>
    /// The x extent of a bay's cells, offset by the assembly origin. At rotation 0 it is the
    /// cell range itself; under a rotation, the x range of the cell rectangle's corners
    /// mapped back through the bay's rotation.
    /// </summary>
    public static (float Hinge, float Width) BayHinges(CargoBays.Cohort cohort, double offX, double offY, float cell)
    {
        // One cell is 0.2 m, so CellX0 5 with offX 0.4 gives 0.6.
        float x0 = (float)(cohort.CellX0 * 0.2 - offX);
        float x1 = (float)(cohort.CellX1 * 0.2 - offX);
        if ((cohort.Rotation & 3) == 0) return (x0, x1);
        // Negated for the +y-down canvas, which is why y0 comes from CellY1.
        float y0 = -(float)(cohort.CellY1 * 0.2 - offY);
        float y1 = -(float)(cohort.CellY0 * 0.2 - offY);
        Transform2D toCanvas = BayToCanvas(cohort.Rotation);
        // The inverse of a pure quarter-turn is its transpose, so this is exact.
        Transform2D toBay = toCanvas.AffineInverse();
        Vector2 corner0 = toBay * new Vector2(x0, y0);
        Vector2 corner1 = toBay * new Vector2(x1, y1);
        // A rotation can swap the corners' order, hence Min and Max. The second value is the far
        // x, not a span.
        return (Mathf.Min(corner0.X, corner1.X), Mathf.Max(corner0.X, corner1.X));
    }

    /// <summary>
    /// A rotated bay's rect origin. At rotation 0 it is the part's grid position; under a
    /// rotation, the part's centre is mapped back through the bay's rotation and the rect
    /// is centred on it.
    /// </summary>
    public static (float X, float Y) BayRectOrigin(GridPart p, PartDef def, int rotation,
        float w, float h, double offX, double offY, float cell)
    {
        // The y is negated and shifted by h so the origin is the rect's top edge on the canvas.
        if ((rotation & 3) == 0)
            return ((float)(p.GridX * 0.2 + p.OffsetXMetres - offX),
                    -((float)(p.GridY * 0.2 + p.OffsetYMetres - offY) + h));
        var (lx, ly) = PartOrientation.EffectiveMetres(def, p);
        // Odd rotations swap the footprint's sides: 0.4 x 1.0 m under rotation 1 gives px 1.0 and
        // py 0.4.
        bool swapped = (rotation & 1) == 1;
        float px = (float)(swapped ? ly : lx), py = (float)(swapped ? lx : ly);
        var center = new Vector2((float)(p.GridX * 0.2 + p.OffsetXMetres - offX) + px * 0.5f,
            -((float)(p.GridY * 0.2 + p.OffsetYMetres - offY) + py) + py * 0.5f);
        // The footprint's canvas centre, mapped back into the bay frame.
        Vector2 origin = BayToCanvas(rotation).AffineInverse() * center;
        return (origin.X - w * 0.5f, origin.Y - h * 0.5f);
    }

    /// <summary>
    /// The transform that scales a flap along x about the hinge line, leaving y untouched.
    /// </summary>
    public static Transform2D FlapTransform(float hinge, float widthFactor)
        => new(new Vector2(widthFactor, 0), new Vector2(0, 1), new Vector2(hinge * (1 - widthFactor), 0));

    /// <summary>The wall taper the flap mirrors: the fairing's when one is recorded for the
    /// part, otherwise the taper of the part's own corner offsets.</summary>
    public static TankTaper WallTaper(GridPart p,
        IReadOnlyDictionary<string, TankTaper> fairingTapers)
        => fairingTapers.TryGetValue(p.InstanceId, out TankTaper taper)
            ? taper
            : WarpTrapezoidTaper.ForShape(p.CornerOffsetsMetres);

    /// <summary>
    /// The near and far flap tapers for a wall: the near flap keeps the inner insets and takes
    /// half the inner-to-outer difference on its other side; the far flap takes the negated
    /// halves and the outer insets. Mirroring swaps which side is inner.
    /// </summary>
    public static (TankTaper Near, TankTaper Far) FlapTapers(TankTaper taper, bool mirrored)
    {
        // World corners and AreaRatio are copied from the wall unchanged; only the insets differ
        // per flap.
        static TankTaper Flap(double leftTop, double leftBottom, double rightTop, double rightBottom,
            TankTaper t) => new()
        {
            TopLeftInset = leftTop,
            BottomLeftInset = leftBottom,
            TopRightInset = rightTop,
            BottomRightInset = rightBottom,
            TopLeftWorld = t.TopLeftWorld,
            TopRightWorld = t.TopRightWorld,
            BottomLeftWorld = t.BottomLeftWorld,
            BottomRightWorld = t.BottomRightWorld,
            AreaRatio = t.AreaRatio,
        };
        // (inner, outer) per side: mirroring swaps which side's insets are inner and which outer.
        double topInner, bottomInner, topOuter, bottomOuter;
        if (!mirrored)
        {
            (topInner, bottomInner, topOuter, bottomOuter) = (taper.TopLeftInset, taper.BottomLeftInset, taper.TopRightInset, taper.BottomRightInset);
        }
        else
        {
            (topInner, bottomInner, topOuter, bottomOuter) = (taper.TopRightInset, taper.BottomRightInset, taper.TopLeftInset, taper.BottomLeftInset);
        }
        // With topInner 0.1 and topOuter 0.3, fromTop is 0.1. The near flap's right inset is +0.1
        // and the far flap's left inset is −0.1, opposite at their shared edge.
        double fromTop = (topOuter - topInner) * 0.5;
        double fromBottom = (bottomOuter - bottomInner) * 0.5;
        return (Flap(topInner, bottomInner, fromTop, fromBottom, taper),
            Flap(-fromTop, -fromBottom, topOuter, bottomOuter, taper));
    }
}
