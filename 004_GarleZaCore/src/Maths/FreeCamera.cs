namespace GarleZa.Core.Maths;

/// <summary>
/// Free camera helpers for the flight view: whether the camera rides along with the craft,
/// panning, zooming about a point, projecting to the screen, and the distance readout.
/// </summary>
public static class FreeCamera
{
    /// <summary>
    /// Release distance on screen (a fraction of the shorter viewport side, with a pixel floor):
    /// a craft this far from the view centre stops the ride.
    /// </summary>
    public const double MovedViewFraction = 0.12;

    /// <summary>
    /// The floor stops a small viewport from releasing on a few pixels of drift. A 200 px short
    /// side gives 24 px, raised to 32.
    /// </summary>
    public const double MinimumMovedPixels = 32.0;
    /// <summary>
    /// The ride stops only when the craft is below both the altitude and the speed limit. NaN in
    /// either one fails its comparison, so the ride continues.
    /// </summary>
    public const double NearGroundAltitudeMetres = 5000.0;
    public const double NearGroundSpeedMetresPerSecond = 100.0;

    private const double MetresPerAu = 1.495978707e11;

    /// <summary>
    /// Whether the camera rides along with the craft: in space, and not both low and slow.
    /// </summary>
    public static bool RidesCraft(bool inSpace, double altitudeAboveGroundMetres, double speedMetresPerSecond)
        => inSpace && (!(altitudeAboveGroundMetres < NearGroundAltitudeMetres) || !(speedMetresPerSecond < NearGroundSpeedMetresPerSecond));

    /// <summary>
    /// A screen drag maps to a world offset in the camera's rotated frame, opposite the movement.
    /// </summary>
    public static Vec2D Pan(Vec2D focus, Vec2D screenDeltaPx, double rotation, double pxPerMetre)
    {
        if (!IsFinite(screenDeltaPx) || !double.IsFinite(rotation) || !double.IsFinite(pxPerMetre) || pxPerMetre <= 0.0)
        {
            return focus;
        }

        // Subtracted because dragging the scene one way moves the focus the other way. A 100 px
        // drag at 2 px/m shifts it 50 m.
        return focus - screenDeltaPx.Rotated(rotation) * (1.0 / pxPerMetre);
    }

    /// <summary>
    /// Moves the focus so the point under the pointer stays fixed through a zoom change.
    /// </summary>
    public static Vec2D ZoomAbout(Vec2D focus, Vec2D pointer, Vec2D viewportSize, double rotation, double oldZoom, double newZoom)
        => FlightCameraZoom.OffsetAfterZoom(focus, pointer, viewportSize, rotation, oldZoom, newZoom);

    /// <summary>
    /// Screen position of a world offset from the focus.
    /// </summary>
    public static Vec2D ToScreen(Vec2D fromFocus, Vec2D viewportSize, double rotation, double pxPerMetre)
        => fromFocus.Rotated(-rotation) * pxPerMetre + viewportSize * 0.5;

    /// <summary>
    /// Whether the craft has been lost from view or lies past the release distance from the view
    /// centre: either releases the ride.
    /// </summary>
    public static bool ViewLeftCraft(Vec2D craftScreen, Vec2D viewportSize, double pxPerMetre, double lockedZoom)
    {
        // A craft that cannot be placed on screen, or an invalid zoom, counts as having left.
        if (!IsFinite(craftScreen) || !(pxPerMetre > 0.0) || !double.IsFinite(pxPerMetre))
        {
            return true;
        }

        // Converts px/m into metres per pixel. Passing 0 turns off IsLost's zoom-out test.
        double distanceFactor = lockedZoom > 0.0 && double.IsFinite(lockedZoom) ? 1.0 / lockedZoom : 0.0;
        if (MapCraftFinder.IsLost(craftScreen, viewportSize, 1.0 / pxPerMetre, distanceFactor))
        {
            return true;
        }

        double shortSide = Math.Min(viewportSize.X, viewportSize.Y);
        double threshold = Math.Max(MinimumMovedPixels, shortSide * MovedViewFraction);
        return (craftScreen - viewportSize * 0.5).Length > threshold;
    }

    /// <summary>
    /// The distance for the readout: whole metres below 10 m, two significant digits above;
    /// zero for non-positive or non-finite input.
    /// </summary>
    public static double RoundedDistance(double metres)
    {
        if (!double.IsFinite(metres) || metres <= 0.0)
        {
            return 0.0;
        }

        // Below 10 m the two-digit step would be 0.1 m, so whole metres are shown instead.
        if (metres < 10.0)
        {
            return Math.Round(metres);
        }

        // The step is a tenth of the leading power of ten, which keeps two significant digits:
        // 1234 has a step of 100 and becomes 1200.
        double step = Math.Pow(10.0, Math.Floor(Math.Log10(metres)) - 1.0);
        return Math.Round(metres / step) * step;
    }

    /// <summary>
    /// The distance readout text: metres, kilometres, megametres, gigametres below 0.1 au, then au.
    /// </summary>
    public static string DistanceText(double rounded)
    {
        // One decimal below 9.95, since that would round to 10.0; otherwise whole units with
        // thousands separators. The invariant culture fixes the separators.
        static string N(double value) => value.ToString(value < 9.95 ? "0.#" : "#,0", System.Globalization.CultureInfo.InvariantCulture);
        if (rounded < 1_000.0)
        {
            return rounded.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        if (rounded < 1_000_000.0)
        {
            return N(rounded / 1_000.0) + " km";
        }

        if (rounded < 1_000_000_000.0)
        {
            return N(rounded / 1_000_000.0) + " Mm";
        }

        // 1.495978707e10 m is 0.1 au, so gigametres cover up to about 14.96 Gm.
        if (rounded < 1.495978707e10)
        {
            return N(rounded / 1_000_000_000.0) + " Gm";
        }

        return N(rounded / MetresPerAu) + " AU";
    }

    private static bool IsFinite(Vec2D v) => double.IsFinite(v.X) && double.IsFinite(v.Y);
}
