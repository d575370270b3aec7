using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// The one definition of scaling a placed part for group scaling. Multi-selection scaling maps every
/// intermediate size through here; a factor of one on both axes returns the part unchanged.
/// </summary>
internal static class BuilderGroupScale
{
    /// <summary>
    /// Scale part <paramref name="p"/> (<paramref name="def"/>) about the point <c>(<paramref name="ax"/>, <paramref name="ay"/>)</c>
    /// by metre factors <c>(<paramref name="sx"/>, <paramref name="sy"/>)</c>. The factors are first mapped
    /// onto the part's own axes; size, corner offsets, sleeve and piston travel scale by those axis factors,
    /// the winch cable limit by their geometric mean. The true rect is scaled in metres about the pivot and
    /// the part is re-placed there (<c>BuilderFinePlacement.PlaceAt</c>). The returned part is canonicalized
    /// so the rocket editor can commit it through the ordinary part edit.
    /// </summary>
    public static GridPart ScaledPart(GridPart p, PartDef def, double ax, double ay, double sx, double sy)
    {
        // A unit factor on both axes hands back the same instance, so an unscaled member of a
        // selection is never re-quantized or re-canonicalized.
        if (sx == 1 && sy == 1) return p;
        var (txl, tyt, tw, th) = BuilderFinePlacement.TrueRect(def, p);
        var (pw, ph) = PartOrientation.EffectiveMetres(def, p);
        // sx and sy act on the metre axes. OnPartAxes turns them into factors along the part's own
        // width and height under its rotation.
        var (lx, hy) = SelectionScale.OnPartAxes(p.Rotation, sx, sy);
        // Working in the part's own axes, the size and the size-like fields merely scale (lx along one
        // axis, hy along the other). The piston travel and the sleeve length follow hy; the winch cable
        // scales by the geometric mean of both factors.
        var pPart = PartVariants.KeepPreset(p, new GridPart(p)
        {
            WidthMetres = GridPart.NormalizeFreeSizeMetres(pw * lx, precise: true),
            HeightMetres = GridPart.NormalizeFreeSizeMetres(ph * hy, precise: true),
            CornerOffsetsMetres = SelectionScale.ScaleOffsets(p.CornerOffsetsMetres, lx, hy),
            SleeveTopWidthMeters = Scaled(p.SleeveTopWidthMeters, lx),
            SleeveLengthMeters = Scaled(p.SleeveLengthMeters, hy),
            PistonTravelMetres = Scaled(p.PistonTravelMetres, hy),
            WinchCableLimitMetres = Scaled(p.WinchCableLimitMetres, Math.Sqrt(lx * hy)),
        });
        // The rect scales with the raw sx and sy because it is in metres: about ax = 0 with sx =
        // 2, an edge at 3 m lands at 6 m.
        var (l, b, r, t) = SelectionScale.ScaleRect(txl, tyt, tw, th, ax, ay, sx, sy);
        // Corners snap to the placement lattice before PlaceAt. Canonical runs last so the
        // ordinary part edit accepts the result.
        return BuilderPreciseEdit.Canonical(BuilderFinePlacement.PlaceAt(
            pPart, def, PartPlacement.Quantize(l), PartPlacement.Quantize(b)), def);
    }

    /// <summary>
    /// The one sizing field's map: a finite value the part actually carries, scaled; an absent or
    /// non-finite field is returned as it is.
    /// </summary>
    private static double? Scaled(double? metres, double factor)
        => metres is { } m && double.IsFinite(m) ? m * factor : metres;
}
