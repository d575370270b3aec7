using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A synthetic surface read as a sum of layers: fractal noise, ridged mountains,
/// mesas, craters, volcanoes and dunes, each one repeating a shape some number
/// of times round the body. A layer can gate its height by another layer used
/// as a mask, and authored landmarks are added on top.
/// </summary>
public sealed class LayeredTerrain : Terrain
{
    public const int MaximumLayers = 12;

    public const int MaximumRepetitions = 4_000_000;

    /// <summary>Samples used once to measure the peak height.</summary>
    private const int PeakProbeSamples = 65_536;

    /// <summary>Bound on the slope of the layer noise per cell.</summary>
    private const double NoiseSlope = 9.75;

    /// <summary>
    /// Half-width (in the mask's own -1..1 range) of the smooth band around its zero
    /// level.
    /// </summary>
    private const double MaskEdge = 0.25;

    /// <summary>Steepest slope of the mask weight per mask unit.</summary>
    private const double MaskSlope = 3.0;

    private const double CraterMinRadius = 0.22;
    private const double CraterRadiusSpread = 0.26;

    /// <summary>Crater rim half-width, in crater radii.</summary>
    private const double CraterRimReach = 0.4;
    private const double CraterRimHeight = 0.35;
    /// <summary>
    /// Per-cell slope bounds for crater, volcano and dune layers. Build puts them in place of the
    /// noise-derived bound.
    /// </summary>
    private const double CraterSlope = 30.43181818181818;

    private const double VolcanoMinRadius = 0.2;
    private const double VolcanoRadiusSpread = 0.25;
    private const double CalderaRadius = 0.18;
    private const double CalderaDepth = 0.35;
    private const double VolcanoSlope = 24.972222222222218;

    private const double DuneWarp = 0.15;

    /// <summary>Smallest height modulation a dune cell may get.</summary>
    private const double DuneMinModulation = 0.55;
    private const double DuneSlope = 74.55;

    private const double MesaCliff = 0.15;

    private const int MesaOctaves = 2;
    private const double MesaPersistence = 0.4;

    /// <summary>
    /// The cap on named landmarks per body.
    /// </summary>
    public const int MaximumFeatures = 64;

    /// <summary>
    /// 1.4 is 1 + CraterRimReach, the radius where the rim term reaches zero. Crater layers stop
    /// there, and a crater landmark scaled by it ends exactly at its half-width.
    /// </summary>
    private const double FeatureCraterScale = 1.4;
    private const double FeatureCraterSlope = 4.6865;
    private const double FeatureVolcanoSlope = 4.994444444444444;
    private const double MountainExponent = 1.6;
    private const double HillSlope = 1.54;
    private const double MesaShoulder = 0.7;
    private const double MesaSlope = 4.999999999999999;
    private const double BasinFloor = 0.55;
    private const double BasinRim = 0.8;
    private const double BasinRimHeight = 0.25;
    private const double BasinSlope = 7.5;

    private readonly Layer[] _layers;
    private readonly Feature[] _features;

    /// <summary>Measured maximum height, bounded by the upper bound.</summary>
    private double _maxHeight;

    /// <summary>As above, but of the absolute height; NaN until measured.</summary>
    private double _maxAbsHeight = double.NaN;

    /// <summary>
    /// No landmarks. The radius of 1 only feeds the landmark conversion.
    /// </summary>
    public LayeredTerrain(IReadOnlyList<TerrainLayerDef> layers)
        : this(layers, null, 1.0)
    {
    }

    /// <summary>
    /// <paramref name="features"/> is the body's authored landmarks, converted
    /// once to turns via the body's own radius.
    /// </summary>
    public LayeredTerrain(
        IReadOnlyList<TerrainLayerDef> layers,
        IReadOnlyList<TerrainFeatureDef>? features,
        double radius)
    {
        string? issue = BodyTerrainValidation.LayersIssue(layers, double.PositiveInfinity, features);
        if (issue is not null)
        {
            throw new ArgumentException(issue, nameof(layers));
        }

        // The radius turns landmark widths in metres into angles.
        if (!double.IsFinite(radius) || radius <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(radius));
        }

        _layers = new Layer[layers.Count];
        for (int n = 0; n < layers.Count; n++)
        {
            TerrainLayerDef def = layers[n];
            _layers[n] = Build(in def, n);
        }

        _features = new Feature[features is null ? 0 : features.Count];
        double components = 0.0;
        double featureAbsoluteHeight = 0.0;
        for (int n = 0; n < _features.Length; n++)
        {
            TerrainFeatureDef f = features![n];

            // Half-width as an angle, at most half a turn.
            double half = Math.Min(Math.PI, f.WidthMetres * 0.5 / radius);
            // The centre is normalised into 0..1 turns to match the wrapped distance test in
            // HeightAt.
            double centre = f.AngleRad / (2.0 * Math.PI);
            _features[n] = new Feature
            {
                Shape = f.Shape,
                CentreTurns = centre - Math.Floor(centre),
                HalfTurns = half / (2.0 * Math.PI),
                HalfAngle = half,
                Height = f.HeightMetres,
            };

            // The height bound adds |height| for each landmark and layer because every profile and
            // layer shape stays within −1..1.
            featureAbsoluteHeight += Math.Abs(f.HeightMetres);
            // Since u = distance / half-angle, a profile slope per unit u becomes height × slope /
            // half per radian.
            components += Math.Abs(f.HeightMetres) * FeatureSlope(f.Shape) / half;
        }

        for (int n = 0; n < _layers.Length; n++)
        {
            ref Layer layer = ref _layers[n];
            if (!Contributes(in layer))
            {
                continue;
            }

            double weight = Math.Abs(layer.Height);
            featureAbsoluteHeight += weight;

            // A masked layer's slope also picks up the mask's own slope through
            // the mask weight.
            double baseSlope = layer.SlopePerCell * layer.Repetitions;
            if (layer.Mask >= 0)
            {
                ref Layer mask = ref _layers[layer.Mask];
                // The mask weight is a smoothstep over ±0.25, whose steepest slope is 1.5 / 0.5 =
                // 3 per mask unit.
                baseSlope += MaskSlope * mask.SlopePerCell * mask.Repetitions;
            }

            components += weight * baseSlope / (2.0 * Math.PI);
        }

        MaxAbsHeightUpperBound = featureAbsoluteHeight;
        MaxSlopePerRadian = components;
    }

    public int LayerCount => _layers.Length;

    public override double MaxAbsHeightUpperBound { get; }
    public override double MaxSlopePerRadian { get; }

    public override double MaxAbsHeight
    {
        get
        {
            // The first read pays for 65,536 height evaluations; later reads return the cached
            // values.
            EnsurePeak();
            return _maxAbsHeight;
        }
    }

    public override double MaxHeight
    {
        get
        {
            EnsurePeak();
            return _maxHeight;
        }
    }

    public override double HeightAt(double angle, double minPeriodRad = 0.0)
        => HeightAt<PlatformScalarMath>(angle, minPeriodRad);

    /// <summary>
    /// Placement uses the deterministic math so every process gets the same heights.
    /// </summary>
    public override double PlacementHeightAt(double angle)
        => HeightAt<DeterministicScalarMath>(angle, 0.0);

    /// <summary>
    /// TMath only affects the sine layer and the mountain landmark profile. The noise, crater,
    /// volcano and dune layers use plain arithmetic either way.
    /// </summary>
    private double HeightAt<TMath>(double angle, double minPeriodRad)
        where TMath : struct, IScalarMath
    {
        double turns = angle / (2.0 * Math.PI);
        turns -= Math.Floor(turns);

        double h = 0.0;

        for (int n = 0; n < _layers.Length; n++)
        {
            ref Layer layer = ref _layers[n];
            if (!Contributes(in layer))
            {
                continue;
            }

            // A zero shape also skips the mask evaluation.
            double shape = Evaluate<TMath>(in layer, turns, minPeriodRad);
            if (shape == 0.0)
            {
                continue;
            }

            if (layer.Mask >= 0)
            {
                double mask = MaskWeight(Evaluate<TMath>(in _layers[layer.Mask], turns, minPeriodRad));
                // An inverted mask keeps the layer where the mask layer is low.
                shape *= layer.MaskInverted ? 1.0 - mask : mask;
            }

            h += layer.Height * shape;
        }

        for (int n = 0; n < _features.Length; n++)
        {
            ref Feature f = ref _features[n];

            // Wrapped distance from the centre, in turns.
            double d = Math.Abs(turns - f.CentreTurns);
            // The wrapped distance is at most half a turn, matching the HalfTurns cap.
            if (d > 0.5)
            {
                d = 1.0 - d;
            }

            if (d >= f.HalfTurns)
            {
                continue;
            }

            // The landmark fades out as a whole once its full width nears the smallest resolved
            // period.
            double contrib = LodWeight(2.0 * f.HalfAngle, minPeriodRad);
            if (contrib == 0.0)
            {
                continue;
            }

            h += contrib * f.Height * FeatureProfile<TMath>(f.Shape, d / f.HalfTurns);
        }

        return h;
    }

    public int FeatureCount => _features.Length;

    /// <summary>
    /// The most |∂h/∂u| a unit-height profile of this shape can produce.
    /// </summary>
    private static double FeatureSlope(TerrainFeatureShape shape) => shape switch
    {
        TerrainFeatureShape.Crater => FeatureCraterSlope,
        TerrainFeatureShape.Volcano => FeatureVolcanoSlope,
        TerrainFeatureShape.Mountain => MountainExponent,
        TerrainFeatureShape.Hill => HillSlope,
        TerrainFeatureShape.Basin => BasinSlope,
        _ => MesaSlope,
    };

    /// <summary>
    /// A landmark's profile over its normalised distance <paramref name="u"/>
    /// from the centre (0 at the centre, 1 at the half-width).
    /// </summary>
    private static double FeatureProfile<TMath>(TerrainFeatureShape shape, double u)
        where TMath : struct, IScalarMath
    {
        switch (shape)
        {
            case TerrainFeatureShape.Crater:
                // At u = 1 the scaled radius is 1.4, where the rim term is zero, so the landmark
                // meets the ground at its half-width.
                double r = u * FeatureCraterScale;
                double bowl = r < 1.0 ? r * r - 1.0 : 0.0;
                double t = (r - 1.0) / CraterRimReach;
                double rise = Math.Abs(t) < 1.0 ? CraterRimHeight * (1.0 - t * t) * (1.0 - t * t) : 0.0;
                return bowl + rise;
            case TerrainFeatureShape.Volcano:
                double flank = (1.0 - u) * (1.0 - u);

                // The caldera: a dip near the summit.
                double c = u / CalderaRadius;
                // At the summit the profile is 1 − 0.35 = 0.65. The dip spans the inner 18% of the
                // half-width.
                return c < 1.0 ? flank - CalderaDepth * (1.0 - c * c) * (1.0 - c * c) : flank;

            case TerrainFeatureShape.Mountain:
                // (1 − u)^1.6 has its steepest slope, 1.6, at the summit, which is why
                // MountainExponent also serves as the slope bound.
                return new TMath().Pow(1 - u, MountainExponent);

            case TerrainFeatureShape.Hill:
                return (1.0 - u * u) * (1.0 - u * u);

            case TerrainFeatureShape.Basin:
                // A floor rising to a low rim, which then falls back to zero at
                // the declared half-width.
                if (u < BasinRim)
                {
                    // The floor stays at −1 up to u 0.55, then rises to −1 + 1.25 = 0.25 at u 0.8.
                    // That is the value the rim branch starts from, so the profile is continuous.
                    return -1.0 + (1.25 * SmoothStep(BasinFloor, BasinRim, u));
                }
                return BasinRimHeight * (1.0 - SmoothStep(BasinRim, 1.0, u));

            default: // plateau
                // Flat top to u 0.7, then a smooth fall to zero at the half-width.
                return 1.0 - SmoothStep(MesaShoulder, 1.0, u);
        }
    }

    /// <summary>
    /// The shape of one layer at an angle, before its height and mask apply.
    /// </summary>
    public double ShapeAt(int layer, double angle, double minPeriodRad = 0.0)
    {
        // Ignores Enabled, Height and the mask. An out-of-range layer index throws from the array
        // access.
        double turns = angle / (2.0 * Math.PI);
        turns -= Math.Floor(turns);

        return Evaluate<PlatformScalarMath>(in _layers[layer], turns, minPeriodRad);
    }

    /// <summary>
    /// The factor a layer's mask applies to its heights at this angle. 1 for an
    /// unmasked layer.
    /// </summary>
    public double MaskWeightAt(int layer, double angle, double minPeriodRad = 0.0)
    {
        ref Layer l = ref _layers[layer];
        if (l.Mask < 0)
        {
            return 1.0;
        }

        double turns = angle / (2.0 * Math.PI);
        turns -= Math.Floor(turns);

        double weight = MaskWeight(Evaluate<PlatformScalarMath>(in _layers[l.Mask], turns, minPeriodRad));
        return l.MaskInverted ? 1.0 - weight : weight;
    }

    /// <summary>
    /// Whether a layer is part of the sum: enabled and with non-zero height.
    /// </summary>
    private static bool Contributes(in Layer layer)
        => layer.Enabled && layer.Height != 0.0;

    /// <summary>
    /// Samples the height at a fixed number of angles once, then adds the most
    /// the slope bound allows between samples, capped by the upper bound.
    /// </summary>
    private void EnsurePeak()
    {
        if (!double.IsNaN(_maxAbsHeight))
        {
            return;
        }

        double descent = 0.0;
        // The maximum starts at −∞, so an all-negative terrain reports a negative peak. The
        // absolute peak starts at 0.
        double ascent = double.NegativeInfinity;

        for (int n = 0; n < PeakProbeSamples; n++)
        {
            double h = HeightAt(n * (2.0 * Math.PI) / PeakProbeSamples, 0.0);
            if (Math.Abs(h) > descent)
            {
                descent = Math.Abs(h);
            }

            if (h > ascent)
            {
                ascent = h;
            }
        }

        // Between samples the true peak is at most half a spacing, π/65,536 rad, from a sample. A
        // slope of 100 per radian adds about 0.0048.
        double cell = MaxSlopePerRadian * Math.PI / PeakProbeSamples;
        _maxHeight = Math.Min(ascent + cell, MaxAbsHeightUpperBound);
        _maxAbsHeight = Math.Min(descent + cell, MaxAbsHeightUpperBound);
    }

    private static Layer Build(in TerrainLayerDef def, int index)
    {
        double detail = Math.Clamp(def.Detail, 0.0, 1.0);

        var layer = new Layer
        {
            Shape = def.Shape,
            Repetitions = def.Repetitions,
            Height = def.HeightMetres,
            Seed = Mix((ulong)def.Seed, (ulong)def.Shape + 1),
            Detail = detail,
            Mask = def.MaskLayer,
            MaskInverted = def.MaskInverted,
            Enabled = def.Enabled,
            Octaves = 1,
            Persistence = 0.5,
        };

        switch (def.Shape)
        {
            case TerrainLayerShape.Hills:
                // Math.Round rounds halves to even: detail 0.5 gives round(1.5) = 2, so 3 octaves.
                layer.Octaves = 1 + (int)Math.Round(detail * 3);
                layer.Persistence = 0.45;
                break;
            case TerrainLayerShape.Mountains:
                layer.Octaves = 1 + (int)Math.Round(detail * 4);
                layer.Persistence = 0.5;
                break;
            case TerrainLayerShape.Rough:
                layer.Octaves = 5;
                layer.Persistence = 0.35 + (0.35 * detail);
                break;
            case TerrainLayerShape.Mesas:
                layer.Octaves = MesaOctaves;
                layer.Persistence = MesaPersistence;
                break;
            case TerrainLayerShape.Craters:
                // Density is the chance a cell holds a crater, tested against a 16-bit hash lane.
                // Detail 0 gives 15%; detail 1 fills every cell.
                layer.Density = 0.15 + (0.85 * detail);
                break;
            case TerrainLayerShape.Volcanoes:
                layer.Density = 0.1 + (0.6 * detail);
                break;
        }

        // Sum of octave amplitudes, and of amplitude times frequency for the slope.
        double amplitude = 1.0, aggregate = 0.0, slopeSum = 0.0, frequency = 1.0;
        // With three octaves at persistence 0.5, the amplitude sum is 1.75 and the slope sum is 3,
        // so SlopePerCell = 9.75 × 3 / 1.75 ≈ 16.7. Cell-based layers keep one octave, with a sum
        // of 1.
        for (int n = 0; n < layer.Octaves; n++)
        {
            aggregate += amplitude;
            slopeSum += amplitude * frequency;
            amplitude *= layer.Persistence;
            frequency *= 2.0;
        }

        layer.InverseAmplitudeSum = 1.0 / aggregate;
        layer.SlopePerCell = NoiseSlope * slopeSum / aggregate;
        switch (def.Shape)
        {
            case TerrainLayerShape.Hills:
            case TerrainLayerShape.Rough:
                break;
            case TerrainLayerShape.Mountains:
                // The ridge fold 2a² − 1 has slope 4a against the noise, which is 4 at a ridge
                // crest.
                layer.SlopePerCell *= 4.0;
                break;
            case TerrainLayerShape.Mesas:
                // The terrace cliff is a smoothstep over 0.3 of a level, slope 1.5 / 0.3 = 5. The
                // level scaling and the 2/steps output scaling cancel, leaving 5× the noise slope.
                layer.SlopePerCell *= 5.0;
                break;
            case TerrainLayerShape.Craters:
                layer.SlopePerCell = CraterSlope;
                break;
            case TerrainLayerShape.Volcanoes:
                layer.SlopePerCell = VolcanoSlope;
                break;
            case TerrainLayerShape.Dunes:
                layer.SlopePerCell = DuneSlope;
                break;
            default:
                // The sine layer sin(2πx) has a slope of 2π per cell.
                layer.SlopePerCell = 2.0 * Math.PI;
                break;
        }

        return layer;
    }

    private static double Evaluate<TMath>(in Layer layer, double turns, double minPeriodRad)
        where TMath : struct, IScalarMath
    {
        // x counts cells: 0 at angle zero, Repetitions after one turn.
        double x = turns * layer.Repetitions;

        switch (layer.Shape)
        {
            case TerrainLayerShape.Hills:
            case TerrainLayerShape.Rough:
                return Fractal(in layer, x, minPeriodRad, ridged: false);
            case TerrainLayerShape.Mountains:
                return Fractal(in layer, x, minPeriodRad, ridged: true);
            case TerrainLayerShape.Mesas:
                return Mesa(in layer, x, minPeriodRad);
        }

        // Cell-based and sine layers fade as a whole at their cell period. Fractal layers fade
        // octave by octave inside Fractal.
        double weight = LodWeight(2.0 * Math.PI / layer.Repetitions, minPeriodRad);
        if (weight == 0.0)
        {
            return 0.0;
        }

        double shape;
        switch (layer.Shape)
        {
            case TerrainLayerShape.Craters:
                shape = Craters(in layer, x);
                break;
            case TerrainLayerShape.Volcanoes:
                shape = Volcanoes(in layer, x);
                break;
            case TerrainLayerShape.Dunes:
                shape = Dunes(in layer, x);
                break;
            default:
                shape = new TMath().Sin(2.0 * Math.PI * x + Unit(layer.Seed, 0) * (2.0 * Math.PI));
                break;
        }

        return weight * shape;
    }

    /// <summary>
    /// Full weight once the period is at least twice minPeriodRad, zero at or below it, and linear
    /// between: 1.5× gives 0.5. A non-positive minPeriodRad disables the fade.
    /// </summary>
    private static double LodWeight(double periodRad, double minPeriodRad)
        => minPeriodRad <= 0.0 ? 1.0 : Math.Clamp(periodRad / minPeriodRad - 1.0, 0.0, 1.0);

    private static double Fractal(in Layer layer, double x, double minPeriodRad, bool ridged)
    {
        double sum = 0.0, amplitude = 1.0;
        // Each octave doubles x and the noise period together, so every octave still wraps
        // seamlessly after one turn.
        long period = layer.Repetitions;
        double baseStep = 2.0 * Math.PI / layer.Repetitions;

        for (int n = 0; n < layer.Octaves; n++)
        {
            // Octaves only get finer, so once one is fully faded the rest would be too.
            double w = LodWeight(baseStep / (1L << n), minPeriodRad);
            if (w == 0.0)
            {
                break;
            }

            // Each octave gets its own seed offset so octaves are not scaled copies of one
            // another.
            double noise = Noise(x, period, layer.Seed + ((ulong)n * 1663821227UL));
            if (ridged)
            {
                // 1 - |n|, squared — the classic ridge fold.
                double a = 1.0 - Math.Abs(noise);
                // Noise 0 folds to 1, the ridge crest; noise ±1 folds to −1.
                noise = (2.0 * a * a) - 1.0;
            }

            sum += w * amplitude * noise;
            amplitude *= layer.Persistence;
            x *= 2.0;
            period *= 2;
        }

        // Dividing by the amplitude sum rescales the octave sum; the clamp then holds it to −1..1.
        return Math.Clamp(sum * layer.InverseAmplitudeSum, -1.0, 1.0);
    }

    /// <summary>
    /// Fractal noise quantised into terraces, with a smooth cliff between levels.
    /// </summary>
    private static double Mesa(in Layer layer, double x, double minPeriodRad)
    {
        double n = Fractal(in layer, x, minPeriodRad, ridged: false);
        // 2 to 7 terraces: detail 0.4 gives 2 + round(2) = 4.
        int steps = 2 + (int)Math.Round(layer.Detail * 5.0);
        // The cap keeps noise 1 on the top terrace. With 4 steps, level 4 becomes just under 4,
        // which is terrace 3 plus a full cliff, so the output is 1.
        double level = Math.Min((n + 1.0) * 0.5 * steps, steps - 1e-9);
        double terrace = Math.Floor(level);
        // The terrace is flat for fractional levels below 0.35 and above 0.65, with the cliff
        // between.
        double cliff = SmoothStep(0.35, 0.65, level - terrace);
        return 2.0 * (terrace + cliff) / steps - 1.0;
    }

    /// <summary>
    /// Bowl-and-rim craters, at most one per cell, summed over the cell and its
    /// neighbours.
    /// </summary>
    private static double Craters(in Layer layer, double x)
    {
        // A crater centre lies in [cell + 0.2, cell + 0.8] and reaches at most 1.4 × 0.48 = 0.672,
        // so only the cell and its two neighbours can touch x.
        long first = (long)Math.Floor(x);
        double sum = 0.0;

        for (long cellIndex = first - 1; cellIndex <= first + 1; cellIndex++)
        {
            // Wrap makes the last cell's neighbour the first, so craters repeat seamlessly round
            // the ring. x stays within one cell of either end, which is all Wrap handles.
            ulong bits = Mix(layer.Seed, (ulong)Wrap(cellIndex, layer.Repetitions));
            // Hash lanes are independent: lane 0 sets presence, lane 1 position, lane 2 size, and
            // volcanoes also use lane 3 for height.
            if (Unit16(bits, 0) > layer.Density)
            {
                continue;
            }

            double size = Unit16(bits, 2);
            double radius = CraterMinRadius + (CraterRadiusSpread * size);
            double centre = cellIndex + 0.2 + (0.6 * Unit16(bits, 1));
            double u = Math.Abs(x - centre) / radius;
            if (u >= FeatureCraterScale)
            {
                continue;
            }

            double bowl = u < 1.0 ? (u * u) - 1.0 : 0.0;
            double t = (u - 1.0) / CraterRimReach;
            double rim = Math.Abs(t) < 1.0 ? CraterRimHeight * (1.0 - (t * t)) * (1.0 - (t * t)) : 0.0;
            // Bigger craters are deeper, with a weight of 0.4..1. Overlapping craters add, and the
            // clamp keeps the sum within −1..1.
            sum += (0.4 + (0.6 * size)) * (bowl + rim);
        }

        return Math.Clamp(sum, -1.0, 1.0);
    }

    /// <summary>
    /// Cones with a summit caldera, at most one per cell; the tallest wins.
    /// </summary>
    private static double Volcanoes(in Layer layer, double x)
    {
        // A centre lies in [cell + 0.25, cell + 0.75] and reaches at most 0.45, so the neighbours
        // suffice. The maximum is taken so overlapping cones do not stack.
        long first = (long)Math.Floor(x);
        // Starting at 0 keeps the result non-negative.
        double peak = 0.0;

        for (long cellIndex = first - 1; cellIndex <= first + 1; cellIndex++)
        {
            ulong bits = Mix(layer.Seed, (ulong)Wrap(cellIndex, layer.Repetitions));
            if (Unit16(bits, 0) > layer.Density)
            {
                continue;
            }

            double radius = VolcanoMinRadius + (VolcanoRadiusSpread * Unit16(bits, 2));
            double centre = cellIndex + 0.25 + (0.5 * Unit16(bits, 1));
            double u = Math.Abs(x - centre) / radius;
            if (u >= 1.0)
            {
                continue;
            }

            double h = (1.0 - u) * (1.0 - u);
            double c = u / CalderaRadius;
            if (c < 1.0)
            {
                h -= CalderaDepth * (1.0 - (c * c)) * (1.0 - (c * c));
            }

            peak = Math.Max(peak, (0.5 + (0.5 * Unit16(bits, 3))) * h);
        }

        return peak;
    }

    /// <summary>
    /// Asymmetric dune ridges on a noise-warped phase, with a smoothly varying
    /// height per cell.
    /// </summary>
    private static double Dunes(in Layer layer, double x)
    {
        // The crest sits at 0.55..0.9 of the phase. With detail 1, the dune rises over 0.9 of its
        // length and drops over 0.1.
        double crest = 0.55 + (0.35 * layer.Detail);
        // The warp uses a separate seed so its gradients differ from the per-cell height hashes
        // below.
        double phase = x + (DuneWarp * Noise(x, layer.Repetitions, layer.Seed ^ 15111065706836454659UL));
        phase -= Math.Floor(phase);
        double profile = phase < crest
            ? SmoothStep(0.0, crest, phase)
            : 1.0 - SmoothStep(crest, 1.0, phase);

        long cell = (long)Math.Floor(x);
        double t = x - cell;
        double a = Unit16(Mix(layer.Seed, (ulong)Wrap(cell, layer.Repetitions)), 0);
        double b = Unit16(Mix(layer.Seed, (ulong)Wrap(cell + 1, layer.Repetitions)), 0);
        // Cell heights are smoothstepped between neighbouring hashes and range from 0.55 to 1.
        double modulation = DuneMinModulation
                            + ((1.0 - DuneMinModulation) * (a + ((b - a) * t * t * (3.0 - (2.0 * t)))));
        return ((2.0 * profile) - 1.0) * modulation;
    }

    /// <summary>
    /// Mask values below −0.25 give 0, and values above 0.25 give 1.
    /// </summary>
    private static double MaskWeight(double value)
        => SmoothStep(-MaskEdge, MaskEdge, value);

    /// <summary>
    /// Periodic 1-D gradient noise with a quintic fade.
    /// </summary>
    private static double Noise(double x, long period, ulong seed)
    {
        long cell = (long)Math.Floor(x);
        double t = x - cell;
        double g0 = Gradient(seed, Wrap(cell, period));
        double g1 = Gradient(seed, Wrap(cell + 1, period));
        // The quintic fade 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at both cell
        // ends.
        double fade = t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
        // Zero at every lattice point: t = 0 gives 0, and t = 1 gives 2(g0 − g0) = 0.
        return 2.0 * (g0 * t + fade * (g1 * (t - 1.0) - g0 * t));
    }

    /// <summary>A gradient in -1..1 from the top 24 bits of the cell's hash.</summary>
    private static double Gradient(ulong seed, long cell)
        => (Mix(seed, (ulong)cell) >> 40) * 1.1920929665620903e-07 - 1.0;

    /// <summary>
    /// Expects cell within one period of the range 0..period−1. Callers step at most one cell past
    /// either end.
    /// </summary>
    private static long Wrap(long cell, long period)
    {
        if (cell < 0)
        {
            return cell + period;
        }

        if (cell < period)
        {
            return cell;
        }

        return cell - period;
    }

    private static double SmoothStep(double edge0, double edge1, double x)
    {
        double t = Math.Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3.0 - (2.0 * t));
    }

    private static double Unit(ulong seed, ulong salt)
        => Unit16(Mix(seed, salt), 0);

    /// <summary>One 16-bit lane of <paramref name="bits"/> as a value in 0..1.</summary>
    private static double Unit16(ulong bits, int lane)
        => ((bits >> (16 * lane)) & 0xFFFFUL) / 65535.0;

    /// <summary>
    /// The same seed and value always give the same bits, which keeps terrain identical across
    /// runs.
    /// </summary>
    private static ulong Mix(ulong seed, ulong value)
    {
        ulong z = (value * 11400714819323198485UL) ^ (seed + 7146057691288625177UL);
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// CentreTurns lies in 0..1, and HalfTurns is at most 0.5.
    /// </summary>
    private struct Feature
    {
        public TerrainFeatureShape Shape;
        public double CentreTurns;
        public double HalfTurns;
        public double HalfAngle;
        public double Height;
    }

    /// <summary>
    /// Mask is a layer index, negative for none.
    /// </summary>
    private struct Layer
    {
        public TerrainLayerShape Shape;
        public long Repetitions;
        public double Height;
        public ulong Seed;
        public double Detail;
        public int Mask;
        public bool MaskInverted;
        public bool Enabled;
        public int Octaves;
        public double Persistence;
        public double InverseAmplitudeSum;
        public double SlopePerCell;
        public double Density;
    }
}
