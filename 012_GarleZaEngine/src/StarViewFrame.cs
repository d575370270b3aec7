using System;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Where one star disc lies in the view and how the star shader samples its noise there. The quad
/// and its UVs are in body radii about the star's centre, in the star's own (unrotated) frame; each
/// noise sampler is a similarity map from those UVs into the noise texture (rotate-and-scale
/// <see cref="Sampler.A"/>, <see cref="Sampler.B"/>, then offset by the star's seed). The convection octaves slide with the
/// zoom: the coarsest octave always has features about <see cref="CoarsestFeaturePx"/> wide on
/// screen, and the finest one fades in (<see cref="EnteringFade"/>) as it becomes visible.
/// </summary>
public sealed class StarViewFrame
{
    /// <summary>A UV → noise map: noise = (A·u − B·v + OffsetX, B·u + A·v + OffsetY).</summary>
    public readonly record struct Sampler(double A, double B, double OffsetX, double OffsetY);

    private const int Octaves = 6;
    /// <summary>The widest convection features that are worth sampling, in pixels.</summary>
    private const double CoarsestFeaturePx = 256.0;
    /// <summary>Features narrower than this many pixels fade out; at twice it they are full.</summary>
    private const double FinestFeaturePx = 2.0;
    /// <summary>A disc this many times wider than the view is drawn as a horizon.</summary>
    private const double HorizonViewRatio = 4.0;
    /// <summary>Granulation cells per convection cell, and the coarse granules' share of that.</summary>
    private const double GranulesPerCell = 6.0;
    private const double CoarseGranulesPerCell = 2.0;

    public Sampler[] Octave { get; } = new Sampler[Octaves];
    public double[] OctaveWeight { get; } = new double[Octaves];
    public Sampler[] Position { get; } = new Sampler[4];
    public Sampler[] Granule { get; } = new Sampler[2];
    public Sampler GranuleCoarse { get; private set; }
    public double[] GranuleWeight { get; } = new double[2];
    public Sampler[] Direction { get; } = new Sampler[5];
    /// <summary>The quad's corners in draw units, and their UVs in body radii.</summary>
    public Vec2D[] Corners { get; } = new Vec2D[4];
    public Vec2D[] CornerUv { get; } = new Vec2D[4];

    public bool Visible { get; private set; }
    public double RadiusPx { get; private set; }
    /// <summary>Fade-in of the finest convection octave as the zoom brings it in, 0 to 1.</summary>
    public double EnteringFade { get; private set; }
    /// <summary>True when the disc is so much larger than the view that only its horizon shows.</summary>
    public bool Horizon { get; private set; }
    /// <summary>Unit direction from the star's centre to the view's centre, in the star's frame.</summary>
    public Vec2D Up { get; private set; }
    /// <summary>Height of the view's centre above the surface, in body radii.</summary>
    public double Altitude { get; private set; }
    /// <summary>Body radius over the distance from the star's centre to the view's centre.</summary>
    public double InverseDistance { get; private set; } = 1.0;
    /// <summary>The view rectangle of the last update, in draw units.</summary>
    public Vec2D ViewMin { get; private set; }
    public Vec2D ViewMax { get; private set; }

    private Vec2D _centre;
    private double _radiusDraw = 1.0;
    private double _cos = 1.0, _sin;

    /// <summary>A point in the star's frame, in body radii, as draw units.</summary>
    public Vec2D ToDraw(Vec2D local) => new(
        _centre.X + (local.X * _cos - local.Y * _sin) * _radiusDraw,
        _centre.Y + (local.X * _sin + local.Y * _cos) * _radiusDraw);

    /// <summary>A point in draw units, in the star's frame and body radii.</summary>
    public Vec2D ToLocal(Vec2D draw)
    {
        double x = (draw.X - _centre.X) / _radiusDraw, y = (draw.Y - _centre.Y) / _radiusDraw;
        return new Vec2D(x * _cos + y * _sin, -x * _sin + y * _cos);
    }

    /// <summary>
    /// Places the disc: <paramref name="radius"/> in metres, <paramref name="centre"/> and the view
    /// rectangle in draw units, <paramref name="scale"/> draw units a metre, <paramref name="angle"/>
    /// the star's turn, <paramref name="drawUnitsPerPixel"/> the view's zoom.
    /// </summary>
    public void Update(StarLook look, double radius, Vec2D centre, double scale, double angle,
        double drawUnitsPerPixel, Vec2D viewMin, Vec2D viewMax)
    {
        double radiusDraw = radius * scale;
        ViewMin = viewMin;
        ViewMax = viewMax;
        RadiusPx = drawUnitsPerPixel > 0 ? radiusDraw / drawUnitsPerPixel : 0;
        double reach = Math.Max(look.ReachRadii, 1.0) * radiusDraw;
        Visible = radiusDraw > 0 && double.IsFinite(radiusDraw)
            && centre.X + reach >= viewMin.X && centre.X - reach <= viewMax.X
            && centre.Y + reach >= viewMin.Y && centre.Y - reach <= viewMax.Y;
        if (!Visible) return;

        _centre = centre;
        _radiusDraw = radiusDraw;
        _cos = Math.Cos(angle);
        _sin = Math.Sin(angle);

        Vec2D viewCentre = (viewMin + viewMax) * 0.5;
        double viewDiagonal = (viewMax - viewMin).Length;
        Horizon = radiusDraw > viewDiagonal * HorizonViewRatio;
        Vec2D toView = ToLocal(viewCentre);
        double distance = toView.Length;
        Up = distance > 1e-12 ? toView * (1.0 / distance) : new Vec2D(0, -1);
        Altitude = distance - 1.0;
        InverseDistance = distance > 1e-12 ? 1.0 / distance : 1.0;

        if (Horizon)
        {
            // Only the view is covered: the quad is the view rectangle itself.
            Corners[0] = viewMin;
            Corners[1] = new Vec2D(viewMax.X, viewMin.Y);
            Corners[2] = viewMax;
            Corners[3] = new Vec2D(viewMin.X, viewMax.Y);
            for (int i = 0; i < 4; i++) CornerUv[i] = ToLocal(Corners[i]);
        }
        else
        {
            // A square of the star's reach, turned with the star so its UVs run -reach..reach.
            double r = Math.Max(look.ReachRadii, 1.0);
            ReadOnlySpan<(double U, double V)> unit = [(-1, -1), (1, -1), (1, 1), (-1, 1)];
            for (int i = 0; i < 4; i++)
            {
                double u = unit[i].U * r, v = unit[i].V * r;
                CornerUv[i] = new Vec2D(u, v);
                Corners[i] = ToDraw(CornerUv[i]);
            }
        }

        // Octaves: the coarsest at about CoarsestFeaturePx, each next one twice as fine. The
        // fraction of the zoom step between two octave sets fades the finest in.
        double cellFrequency = Math.Max(look.CellFrequency, 1e-6);
        double level = Math.Log2(Math.Max(RadiusPx, 1e-9) / (cellFrequency * CoarsestFeaturePx));
        double baseLevel = Math.Max(0.0, Math.Floor(level));
        EnteringFade = level <= 0 ? 1.0 : level - baseLevel;
        uint seed = (uint)look.Seed;
        double total = 0;
        for (int k = 0; k < Octaves; k++)
        {
            double frequency = cellFrequency * Math.Pow(2.0, baseLevel + k);
            Octave[k] = Make(frequency, k, seed);
            double amplitude = Math.Pow(0.55, k) * FeatureFade(RadiusPx / frequency);
            OctaveWeight[k] = amplitude;
            total += amplitude;
        }
        if (total > 0)
            for (int k = 0; k < Octaves; k++) OctaveWeight[k] /= total;

        // Spots and large cells at fixed multiples of the cell size.
        for (int k = 0; k < Position.Length; k++)
            Position[k] = Make(cellFrequency * 0.25 * (1 << k), 16 + k, seed);
        // Granulation: two fine layers and a coarse one, faded by their size on screen.
        for (int k = 0; k < Granule.Length; k++)
        {
            double frequency = cellFrequency * GranulesPerCell * (1 << k);
            Granule[k] = Make(frequency, 32 + k, seed);
            GranuleWeight[k] = look.Granulation * FeatureFade(RadiusPx / frequency);
        }
        GranuleCoarse = Make(cellFrequency * CoarseGranulesPerCell, 40, seed);
        // Flow directions: slow broad fields turning the cells.
        for (int k = 0; k < Direction.Length; k++)
            Direction[k] = Make(0.5 * (k + 1), 48 + k, seed);
    }

    /// <summary>1 for features of two FinestFeaturePx or more, 0 below FinestFeaturePx.</summary>
    private static double FeatureFade(double featurePx)
    {
        double t = Math.Clamp((featurePx - FinestFeaturePx) / FinestFeaturePx, 0.0, 1.0);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// A sampler of the given frequency (cycles a body radius), turned by a per-slot golden angle so
    /// the slots do not line up, and offset by the star's seed within the texture's repeat of 1.
    /// </summary>
    private static Sampler Make(double frequency, int slot, uint seed)
    {
        double turn = slot * 2.39996323 + (seed % 1024) * 0.0061359;
        return new Sampler(frequency * Math.Cos(turn), frequency * Math.Sin(turn),
            Hash(seed, slot * 2), Hash(seed, slot * 2 + 1));
    }

    private static double Hash(uint seed, int slot)
    {
        uint h = seed * 0x9E3779B9u ^ (uint)slot * 0x85EBCA6Bu;
        h ^= h >> 15;
        h *= 0x2C1B3C6Du;
        h ^= h >> 12;
        return (h & 0xFFFFFF) / 16777216.0;
    }
}
