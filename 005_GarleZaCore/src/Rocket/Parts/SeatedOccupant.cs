using System;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The astronaut seated on a command pod as a sprite: the occupant frame
/// "seated_0" in a part's assets. Holds the frame's size, the seat point,
/// the boot soles and the body's hit box. Offsets are metres from the part's
/// visual centre.
/// </summary>
public static class SeatedOccupant
{
    public const string FrameName = "seated_0";

    /// <summary>
    /// The frame's draw rect in metres.
    /// </summary>
    public const double FrameWidthMetres = 1.6;

    public const double FrameHeightMetres = 1.8;

    /// <summary>
    /// The seat point from the part's visual centre. None of these scale with
    /// the part: an astronaut is not lengthened to fill a stretched pod.
    /// </summary>
    public const double SeatPointFromCentreX = 0.0;

    public const double SeatPointFromCentreY = 0.2;

    /// <summary>
    /// The soles: the seat point minus the sprite's foot height inside the drawn
    /// rect.
    /// </summary>
    public const double BootSolesFromCentreY = 0.52;

    /// <summary>
    /// The body's hit box relative to the frame's centre: the bounds of the
    /// pixels the sprite draws, without its transparent margin.
    /// </summary>
    public const double BodyLeftFromCentre = -0.36;

    /// <summary>
    /// The body box is not centred on the frame: it is 0.87 m wide and 1.34 m tall.
    /// </summary>
    public const double BodyRightFromCentre = 0.51;

    public const double BodyTopFromCentre = -0.8;

    public const double BodyBottomFromCentre = 0.54;

    /// <summary>
    /// The occupant's drawn rect relative to the part's visual centre
    /// (frame-sized by default), placed from the crew spec's seat point.
    /// </summary>
    /// <param name="frameWidth">The frame's draw width in metres.</param>
    /// <param name="frameHeight">The frame's draw height in metres.</param>
    public static (double X, double Y, double W, double H) FrameRect(
        PartDef def, double scaleX = 1.0, double scaleY = 1.0,
        double frameWidth = FrameWidthMetres, double frameHeight = FrameHeightMetres)
    {
        // Scale moves only the seat point; the frame keeps its size.
        var seatX = (def.Crew?.SeatPointX ?? SeatPointFromCentreX) * scaleX;
        // The crew spec's Y runs opposite to these offsets; with no crew spec the seat sits at the
        // visual centre.
        var seatY = -(def.Crew?.SeatPointY ?? 0) * scaleY;
        var restX = seatX - SeatPointFromCentreX;
        // With no crew spec at scale 1: seat (0, 0), frame centre (0, -0.2), rect (-0.8, -1.1,
        // 1.6, 1.8).
        var restY = seatY - SeatPointFromCentreY;
        return (restX - frameWidth * 0.5, restY - frameHeight * 0.5, frameWidth, frameHeight);
    }

    /// <summary>
    /// The frame's centre relative to the part's visual centre.
    /// </summary>
    public static (double X, double Y) FrameCentre(PartDef def, double scaleX = 1.0, double scaleY = 1.0)
    {
        var (x, y, w, h) = FrameRect(def, scaleX, scaleY);
        return (x + w * 0.5, y + h * 0.5);
    }

    /// <summary>
    /// How far a part-local point sits from the seated body: the exact
    /// distance to the body rect (<see cref="BodyLeftFromCentre"/> and
    /// its siblings, about the frame's centre), zero inside it.
    /// </summary>
    public static double BodyDistance(
        PartDef def, double localX, double localY, double scaleX = 1.0, double scaleY = 1.0)
    {
        var (cx, cy) = FrameCentre(def, scaleX, scaleY);
        // Zero while localX lies within the body's span, else the gap to the nearer edge; dy
        // likewise, so beyond a corner the result is the distance to that corner.
        var dx = Math.Max(Math.Max(cx + BodyLeftFromCentre - localX, 0),
            localX - (cx + BodyRightFromCentre));
        var dy = Math.Max(Math.Max(cy + BodyTopFromCentre - localY, 0),
            localY - (cy + BodyBottomFromCentre));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// How far the occupant reaches from the part's visual centre (metres,
    /// Euclidean): the far corner of
    /// <see cref="FrameRect(PartDef, double, double, double, double)"/>.
    /// </summary>
    public static double ReachMetres(PartDef def, double scaleX = 1.0, double scaleY = 1.0)
    {
        var (x, y, w, h) = FrameRect(def, scaleX, scaleY);
        // Largest magnitude per axis, so the far corner is found even when the rect straddles the
        // centre. For the default rect: dx 0.8, dy 1.1, reach √1.85 ≈ 1.36 m.
        var dx = Math.Max(Math.Abs(x), Math.Abs(x + w));
        var dy = Math.Max(Math.Abs(y), Math.Abs(y + h));
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
