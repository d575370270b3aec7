/*
 * Samples water surface radii on an even angular grid. Configure must succeed before Fill: it sets
 * the step from a 5 mm tolerance and the wave curvature, and caches each component's amplitude,
 * steepness, cycles and per-step rotation. Fill writes radii for a run of node indices tile by
 * tile. It advances each component's phase with a cos/sin recurrence and scales wave height by a
 * per-tile coverage cache. The fixed three-slot arrays and stack buffers limit the wave count to
 * three.
 */
namespace GarleZa.Core.Sim;

using GarleZa.Core.Bodies;

/// <summary>A tolerance-derived angular grid of band-limited water surface radii.</summary>
internal sealed class WaterSurfaceGrid
{
    internal const double ToleranceMetres = 0.005;
    internal double Step { get; private set; }
    internal const int TileNodes = 64;
    private const int MaximumCoverageTiles = 4096;
    private readonly Dictionary<long, double[]> _coverage = new();
    private Water? _water;
    private double _seaRadius;
    private int _count;
    private double[] _amplitude = new double[3];
    private double[] _steepness = new double[3];
    private double[] _cycles = new double[3];
    private double[] _stepCos = new double[3];
    private double[] _stepSin = new double[3];

    internal bool Configure(Water water, double seaRadius)
    {
        // Reconfigures only for a different Water instance or sea radius; repeat calls return
        // whether the earlier configuration succeeded.
        if (ReferenceEquals(_water, water) && _seaRadius == seaRadius)
        {
            return Step > 0.0;
        }

        _water = water;
        _seaRadius = seaRadius;
        _coverage.Clear();
        _count = water.WaveCount;
        double curvature = 0.0;
        for (int i = 0; i < _count; i++)
        {
            WaveComponent f = water.WaveAt(i);
            _amplitude[i] = f.AmplitudeMetres;
            _steepness[i] = f.Steepness;
            _cycles[i] = water.WaveCycles(i, seaRadius);
            curvature += f.CurvatureMetres * _cycles[i] * _cycles[i];
        }

        // Chooses the angle at which a chord's sag over radius plus curvature stays within
        // tolerance. For example, radius 600000 with no waves gives about 2.58e-4 rad, or 24,335
        // steps round the circle.
        double waveNumber = Math.Sqrt(8.0 * ToleranceMetres / Math.Max(curvature + seaRadius, 1e-9));
        double minimumSteps = Math.Ceiling(Math.Tau / waveNumber);
        // The negated comparison also rejects NaN; a Step of zero marks the failure.
        if (!(minimumSteps >= 8) || minimumSteps > int.MaxValue / 2)
        {
            Step = 0.0;
            return false;
        }

        Step = Math.Tau / minimumSteps;
        for (int i = 0; i < _count; i++)
        {
            _stepCos[i] = Math.Cos(Step * _cycles[i]);
            _stepSin[i] = Math.Sin(Step * _cycles[i]);
        }

        return true;
    }

    internal void Fill(long first, Span<double> radii, double simTime)
    {
        Water water = _water!;
        Span<double> cos = stackalloc double[3];
        Span<double> sin = stackalloc double[3];
        int count = radii.Length;
        // Runs from the tile holding first, using floor division for negative indices, through the
        // tile holding last.
        for (long tile = FloorDiv(first, TileNodes), last = first + count - 1;
            tile * TileNodes <= last; tile++)
        {
            long start = tile * TileNodes;
            double[] coverage = CoverageTile(water, tile);
            // Phases are recomputed directly at each tile start, so recurrence drift lasts at most
            // 64 nodes.
            double phase0 = start * Step;
            for (int component = 0; component < _count; component++)
            {
                double value = water.WavePhaseAt(component, phase0, _seaRadius, simTime);
                cos[component] = Math.Cos(value);
                sin[component] = Math.Sin(value);
            }

            // Nodes before first still advance the recurrence so the later phases stay aligned.
            for (int i = 0; i < TileNodes; i++)
            {
                long node = start + i;
                if (node >= first && node <= last)
                {
                    double height = 0.0;
                    for (int component = 0; component < _count; component++)
                        height += _amplitude[component]
                            * WaveComponent.Profile(cos[component], _steepness[component]);
                    radii[(int)(node - first)] = _seaRadius + height * coverage[i];
                }
                else if (node > last)
                {
                    break;
                }

                for (int component = 0; component < _count; component++)
                {
                    // Applies angle addition; nextCos holds the new cosine because the sine update
                    // needs the old one.
                    double nextCos = cos[component] * _stepCos[component] - sin[component] * _stepSin[component];
                    sin[component] = sin[component] * _stepCos[component] + cos[component] * _stepSin[component];
                    cos[component] = nextCos;
                }
            }
        }
    }

    private double[] CoverageTile(Water water, long tile)
    {
        if (_coverage.TryGetValue(tile, out double[]? cached))
        {
            return cached;
        }

        // Clears the whole cache at 4096 tiles to bound its memory.
        if (_coverage.Count >= MaximumCoverageTiles)
        {
            _coverage.Clear();
        }

        double[] values = new double[TileNodes];
        long start = tile * TileNodes;
        for (int i = 0; i < TileNodes; i++)
        {
            values[i] = water.WaveCoverageAt((start + i) * Step);
        }

        _coverage[tile] = values;
        return values;
    }

    /// <summary>
    /// Rounds toward negative infinity, so -1 and -64 map to tile -1 and -65 maps to tile -2.
    /// </summary>
    private static long FloorDiv(long a, long b)
        => a < 0 ? -((-a + b - 1) / b) : a / b;
}
