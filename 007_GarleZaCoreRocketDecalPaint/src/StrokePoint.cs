namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>One sample of a stroke: position in cells (y up), pen pressure 0..1 and time in milliseconds.</summary>
public readonly record struct StrokePoint(double X, double Y, double Pressure, double TimeMs)
{
    /// <summary>Straight-line distance in cells; pressure and time play no part.</summary>
    public double DistanceTo(in StrokePoint other)
    {
        double dx = other.X - X, dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Every field interpolated linearly: t = 0 gives <paramref name="a"/>, 1 gives <paramref name="b"/>.</summary>
    public static StrokePoint Lerp(in StrokePoint a, in StrokePoint b, double t) => new(
        a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
        a.Pressure + (b.Pressure - a.Pressure) * t, a.TimeMs + (b.TimeMs - a.TimeMs) * t);
}
