namespace GarleZa.Core.Bodies;

/// <summary>The sky a body's atmosphere shows by altitude: a short list of colour stops,
/// interpolated with a monotone cubic Hermite spline per channel. An author's gradient wins
/// when valid; otherwise one is derived from the body's air colour, clouds, haze, gas and
/// water. Shared by every surface that draws a body's sky so all of them show the same one.
/// </summary>
public static class SkyGradient
{
    /// <summary>Most stops a gradient holds.</summary>
    public const int MaximumStops = 8;
    /// <summary>The ceiling on an authored stop's altitude magnitude, in metres. Far above any
    /// body's atmosphere, and small enough that <c>scaleHeight * factor</c> against it stays
    /// finite where a <c>double.MaxValue</c> stop wouldn't.</summary>
    public const double MaximumAltitudeMagnitudeMetres = 1e9;

    // --- Style -----------------------------------------------------------------------------

    /// <summary>Air greyer than this keeps its own saturation rather than being pulled toward
    /// the lit sky's.</summary>
    private const double GreyAirSaturation = 0.04;
    /// <summary>The saturation a lit sky's tint is pulled toward.</summary>
    private const double LitSkySaturation = 0.55;
    /// <summary>How far the saturation moves toward <see cref="LitSkySaturation"/>.</summary>
    private const double LitSkySaturationPull = 0.5;
    /// <summary>The value a lit sky's tint is pulled toward.</summary>
    private const double LitSkyValue = 0.72;
    /// <summary>
    /// How far the value moves toward LitSkyValue: a value of 0.2 becomes 0.2 + (0.72 − 0.2) × 0.6
    /// = 0.512. The same number is reused below as a plain blend fraction in several derived stops,
    /// so retuning it reshapes those too.
    /// </summary>
    private const double LitSkyValuePull = 0.6;

    // --- Haze layers -----------------------------------------------------------------------

    /// <summary>A cloud layer counts as a deck only when this covering and opaque and at least
    /// this many scale heights up.</summary>
    private const double DeckMinimumCoverage = 0.9;
    private const double DeckMinimumOpacity = 0.9;
    private const double DeckMinimumScaleHeights = 1.5;
    /// <summary>The smog shaping needs a genuinely opaque layer; the dust wash reads from much thinner hazes.</summary>
    private const double SmogMinimumOpacity = 0.3;
    /// <summary>A layer whose base sits more than this many scale heights up is lofted, not ground smog.</summary>
    private const double SmogMaximumBaseScaleHeights = 0.1;
    /// <summary>
    /// The dust wash counts a ground haze from this opacity, far below what smog needs, with its
    /// base within this many scale heights of the ground.
    /// </summary>
    private const double DustMinimumOpacity = 0.08;
    private const double DustMaximumBaseScaleHeights = 0.1;
    /// <summary>What warm counts as, for the dust wash: hues up to this or from
    /// <see cref="WarmHueWrap"/> round, at least <see cref="WarmMinimumSaturation"/> saturated.</summary>
    private const double WarmHueMaximum = 75;
    private const double WarmHueWrap = 330;
    private const double WarmMinimumSaturation = 0.2;

    /// <summary>Where derived stops drop onto a body whose <c>ScaleHeight</c> is zero: its
    /// modelled sky top over this many scale heights.</summary>
    private const double FallbackScaleHeightsPerVisibleTop = 12;

    /// <summary>Why the stops can't be drawn (no stops, too many, an altitude that isn't
    /// finite or is out of range, or altitudes that don't strictly rise), or null when they can.</summary>
    public static string Problem(IReadOnlyList<BodySkyGradientStop> stops)
    {
        // Null and empty both fail, so callers treat a missing gradient and an empty one alike.
        if (stops is null || stops.Count == 0)
        {
            return $"must hold 1 to {MaximumStops} stops";
        }

        if (stops.Count > MaximumStops)
        {
            return $"supports at most {MaximumStops} stops";
        }

        for (int index = 0; index < stops.Count; index++)
        {
            double altitude = stops[index].AltitudeMetres;
            // NaN fails here, so the rising check below only ever compares finite altitudes.
            if (!double.IsFinite(altitude) || Math.Abs(altitude) > MaximumAltitudeMagnitudeMetres)
            {
                return $"stop {index + 1} needs a finite altitude within ±{MaximumAltitudeMagnitudeMetres:0} m";
            }

            // Written as a negated "greater than" so a tie fails too; Curve divides by each gap
            // between altitudes, and two equal altitudes would give a zero span.
            if (index > 0 && !(altitude > stops[index - 1].AltitudeMetres))
            {
                return $"stop {index + 1} must be higher than stop {index}";
            }
        }

        return null;
    }

    /// <summary>What every surface draws: a valid author gradient, else the derived one.</summary>
    public static IReadOnlyList<BodySkyGradientStop> For(CelestialBody body)
    {
        IReadOnlyList<BodySkyGradientStop> authored = body.Appearance.SkyGradient;
        // An authored gradient that fails validation is dropped without notice, and the derived
        // sky is drawn instead.
        if (authored is not null && Problem(authored) is null)
        {
            return authored;
        }

        Atmosphere atmosphere = body.Atmosphere;
        // A body without an atmosphere derives with zero scale height and sky top, which Shaped
        // turns into its 1000 m fallback height.
        return Derive(
            body.Appearance,
            atmosphere?.ScaleHeight ?? 0,
            atmosphere?.VisibleSkyTop ?? 0,
            body.Gas is not null,
            body.Water is not null);
    }

    /// <summary>The same sky from a catalogue row.</summary>
    public static IReadOnlyList<BodySkyGradientStop> For(BodyDef body)
    {
        // A catalogue row may carry no appearance; a default one then drives the derivation.
        BodyAppearance appearance = body.Appearance ?? new BodyAppearance();
        IReadOnlyList<BodySkyGradientStop> authored = appearance.SkyGradient;
        if (authored is not null && Problem(authored) is null)
        {
            return authored;
        }

        AtmosphereDef? atmosphere = body.Atmosphere;
        // The row carries no visible sky top, so one is worked out here from the definition's
        // scale height and top altitude.
        return Derive(
            appearance,
            atmosphere?.ScaleHeight ?? 0,
            atmosphere.HasValue
                ? Atmosphere.VisibleSkyTopAltitude(atmosphere.Value.ScaleHeight, atmosphere.Value.TopAltitude)
                : 0,
            body.Gas.HasValue,
            body.Water.HasValue);
    }

    // --- Styling ---------------------------------------------------------------------------

    /// <summary>The lit sky colour: the authored sky colour when set, else the atmosphere
    /// colour pulled toward a lit sky's saturation and value.</summary>
    public static uint DaySkyColor(BodyAppearance appearance)
    {
        if (appearance.SkyColor is { } candidate)
        {
            // An authored sky colour's alpha byte is ignored; the result is always opaque.
            return candidate | 0xFF000000u;
        }

        var (hue, saturation, value) = ToHsv(appearance.AtmosphereColor);
        // A pure grey reports hue 0, so pulling its saturation up would turn it red; air below the
        // threshold keeps its own. Otherwise 0.15 becomes 0.15 + (0.55 − 0.15) × 0.5 = 0.35.
        if (saturation >= GreyAirSaturation)
        {
            saturation += (LitSkySaturation - saturation) * LitSkySaturationPull;
        }

        // Value always pulls, so even black air yields a sky at 0.72 × 0.6 ≈ 0.43 value.
        value += (LitSkyValue - value) * LitSkyValuePull;
        return FromHsv(hue, saturation, value);
    }

    /// <summary>The shape a body's features derive to: a giant, an opaque cloud deck, a ground
    /// smog, a warm dusty haze, or a clear sky.</summary>
    public static Shape Classify(BodyAppearance appearance, double scaleHeight, bool gas, bool wet)
    {
        // Gas takes precedence over every cloud and haze test.
        if (gas)
        {
            return Shape.Giant;
        }

        BodyAtmosphereVisuals visuals = appearance.AtmosphereVisuals;
        // The layer thresholds are multiples of the scale height and would all collapse to zero
        // without one, so such a body skips straight to the day-colour test.
        if (visuals is not null && scaleHeight > 0)
        {
            if (Deck(visuals, scaleHeight) is not null)
            {
                return Shape.CloudDeck;
            }

            if (Smog(visuals, scaleHeight) is not null)
            {
                return Shape.Smog;
            }

            // The first qualifying layer in list order decides; the rest are not looked at.
            for (int index = 0; index < visuals.HazeLayers.Count; index++)
            {
                BodyHazeLayer layer = visuals.HazeLayers[index];
                if (layer.Opacity >= DustMinimumOpacity
                    && layer.BaseAltitudeMetres <= DustMaximumBaseScaleHeights * scaleHeight
                    && IsWarm(layer.Color))
                {
                    return Shape.Dusty;
                }
            }
        }

        // Dry air under a warm day sky reads as dusty.
        return wet || !IsWarm(DaySkyColor(appearance)) ? Shape.Clear : Shape.Dusty;
    }

    /// <summary>The deck the sky should show: the highest covering, opaque layer high enough
    /// in its own air.</summary>
    private static BodyCloudLayer Deck(BodyAtmosphereVisuals visuals, double scaleHeight)
    {
        BodyCloudLayer best = null;
        for (int index = 0; index < visuals.CloudLayers.Count; index++)
        {
            BodyCloudLayer layer = visuals.CloudLayers[index];
            // Strict "greater" keeps the earlier of two layers at the same altitude.
            if (layer.Coverage >= DeckMinimumCoverage
                && layer.Opacity >= DeckMinimumOpacity
                && layer.AltitudeMetres >= DeckMinimumScaleHeights * scaleHeight
                && (best is null || layer.AltitudeMetres > best.AltitudeMetres))
            {
                best = layer;
            }
        }

        return best;
    }

    /// <summary>The most opaque ground-based haze layer with some depth to it.</summary>
    private static BodyHazeLayer Smog(BodyAtmosphereVisuals visuals, double scaleHeight)
    {
        BodyHazeLayer best = null;
        for (int index = 0; index < visuals.HazeLayers.Count; index++)
        {
            BodyHazeLayer layer = visuals.HazeLayers[index];
            // A layer needs a top above its base; strict "greater" on opacity keeps the earlier of
            // two equally opaque layers.
            if (layer.Opacity >= SmogMinimumOpacity
                && layer.BaseAltitudeMetres <= SmogMaximumBaseScaleHeights * scaleHeight
                && layer.TopAltitudeMetres > layer.BaseAltitudeMetres
                && (best is null || layer.Opacity > best.Opacity))
            {
                best = layer;
            }
        }

        return best;
    }

    private static bool IsWarm(uint color)
    {
        var (hue, saturation, _) = ToHsv(color);
        // Warm wraps through red, 330° to 360° and 0° to 75°. The saturation test matters because
        // ToHsv reports hue 0 for greys.
        return saturation >= WarmMinimumSaturation
            && (hue <= WarmHueMaximum || hue >= WarmHueWrap);
    }

    // --- Derivation ------------------------------------------------------------------------

    /// <summary>The sky every surface draws when an author supplied none, shaped by
    /// <see cref="Classify"/>. Falls back to a single stop at the day sky colour when the
    /// shaped stops don't validate.</summary>
    public static IReadOnlyList<BodySkyGradientStop> Derive(
        BodyAppearance appearance,
        double scaleHeight,
        double visibleSkyTop,
        bool gas,
        bool wet)
    {
        IReadOnlyList<BodySkyGradientStop> shaped = Shaped(appearance, scaleHeight, visibleSkyTop, gas, wet);
        // Shaped stops fail when their altitudes don't strictly rise or run past the altitude cap.
        // A smog layer whose top sits at or below zero does the former.
        if (Problem(shaped) is not null)
        {
            // A flat field at the day sky rather than no sky at all.
            return [Stop(0, DaySkyColor(appearance))];
        }

        return shaped;
    }

    private static IReadOnlyList<BodySkyGradientStop> Shaped(
        BodyAppearance appearance,
        double scaleHeight,
        double visibleSkyTop,
        bool gas,
        bool wet)
    {
        // With no scale height but a visible sky top of 120000 m, one height is 120000 / 12 =
        // 10000 m; with neither, it is 1000 m.
        double height = scaleHeight > 0
            ? scaleHeight
            : visibleSkyTop > 0 ? visibleSkyTop / FallbackScaleHeightsPerVisibleTop : 1000;

        uint day = DaySkyColor(appearance);
        uint air = appearance.AtmosphereColor | 0xFF000000u;
        BodyAtmosphereVisuals visuals = appearance.AtmosphereVisuals;

        // Classify sees the raw scale height, not the fallback, so a body without one never shapes
        // as a cloud deck or smog.
        switch (Classify(appearance, scaleHeight, gas, wet))
        {
            case Shape.Giant:
            {
                uint edge = Tone(day, 1.1, 0.42);
                // SmogMinimumOpacity, LitSkySaturation, LitSkyValuePull and
                // DeckMinimumScaleHeights also serve in these stops as plain blend fractions and
                // spacings, so retuning one reshapes them.
                uint haze = Mix(ThinAirTint, air, SmogMinimumOpacity);
                return
                [
                    Stop(-3 * height, edge),
                    Stop(-0.8 * height, Tone(day, 1.0, 0.78)),
                    Stop(0, Mix(day, White, 0.22)),
                    Stop(1 * height, Mix(day, White, 0.1)),
                    Stop(2.5 * height, Tone(Mix(day, haze, 0.4), 1.0, 0.86)),
                    Stop(5 * height, Tone(Mix(day, haze, LitSkyValuePull), 1.05, 0.62)),
                    Stop(9 * height, Tone(Mix(day, haze, 0.75), 1.1, 0.4)),
                ];
            }

            case Shape.CloudDeck:
            {
                // Not null here: Classify only returns CloudDeck after this same search found a
                // layer.
                BodyCloudLayer deck = Deck(visuals, scaleHeight);
                // The deck sits at least 1.5 heights up, so with an 8000 m height, cloudTop ≥
                // 12000 m. The stops at 0, 0.45 and 0.85 of it, then cloudTop + 4000 m, rise
                // strictly.
                double cloudTop = deck.AltitudeMetres;
                uint rim = deck.Color | 0xFF000000u;
                return
                [
                    Stop(0, Tone(day, 1.12, LitSkyValuePull)),
                    Stop(0.45 * cloudTop, Tone(Mix(day, rim, 0.25), 1.05, 0.8)),
                    Stop(0.85 * cloudTop, Mix(day, rim, LitSkyValuePull)),
                    Stop(cloudTop + 0.5 * height, Mix(rim, White, 0.15)),
                    Stop(cloudTop + 2 * height, Tone(Mix(rim, air, 0.5), 0.8, 0.86)),
                    Stop(cloudTop + 4 * height, Tone(Mix(air, ThinAirTint, 0.4), 1.0, 0.62)),
                    Stop(cloudTop + 7 * height, Tone(Mix(air, ThinAirTint, LitSkyValuePull), 1.05, 0.4)),
                ];
            }

            case Shape.Smog:
            {
                // Not null: Classify returns Smog only when Deck found nothing and this search
                // found a layer.
                BodyHazeLayer smog = Smog(visuals, scaleHeight);
                // With smogTop 2000 m and height 8000 m, the stops fall at 0, 600, 1600, 14000,
                // 34000 and 58000 m.
                double smogTop = smog.TopAltitudeMetres;
                uint haze = smog.Color | 0xFF000000u;
                return
                [
                    Stop(0, Tone(Mix(day, haze, 0.5), 1.1, 0.62)),
                    Stop(SmogMinimumOpacity * smogTop, Tone(Mix(day, haze, 0.5), 1.05, 0.8)),
                    Stop(0.8 * smogTop, Mix(haze, White, 0.1)),
                    Stop(smogTop + DeckMinimumScaleHeights * height, Tone(Mix(haze, air, 0.5), 0.7, 0.82)),
                    Stop(smogTop + 4 * height, Tone(Mix(air, ThinAirTint, LitSkySaturation), 1.0, 0.62)),
                    Stop(smogTop + 7 * height, Tone(Mix(air, ThinAirTint, 0.7), 1.05, 0.42)),
                ];
            }

            case Shape.Dusty:
            {
                return
                [
                    Stop(0, Mix(day, White, 0.25)),
                    Stop(SmogMinimumOpacity * height, Mix(day, White, 0.1)),
                    Stop(0.9 * height, day),
                    Stop(1.8 * height, Tone(day, 1.05, 0.82, hueShift: -4)),
                    Stop(3 * height, Mix(Tone(day, 1.0, LitSkyValuePull), ThinAirTint, 0.25)),
                    Stop(5 * height, Mix(Tone(day, 0.9, 0.42), ThinAirTint, 0.45)),
                    Stop(7 * height, Tone(Mix(day, ThinAirTint, LitSkyValuePull), 1.0, SmogMinimumOpacity)),
                ];
            }

            default:
            {
                return
                [
                    Stop(0, Mix(day, White, 0.35)),
                    Stop(0.25 * height, Mix(day, White, 0.18)),
                    Stop(0.7 * height, day),
                    Stop(1.6 * height, Tone(Mix(day, air, 0.35), 1.08, 0.9)),
                    Stop(3 * height, Tone(Mix(day, air, LitSkyValuePull), 1.18, LitSkyValue)),
                    Stop(5 * height, Tone(air, 1.25, 0.5)),
                    Stop(8 * height, Tone(air, 1.3, 0.35)),
                ];
            }
        }
    }

    /// <summary>
    /// Every stop is forced opaque, whatever alpha its colour carried.
    /// </summary>
    private static BodySkyGradientStop Stop(double altitude, uint color) =>
        new() { AltitudeMetres = altitude, Color = color | 0xFF000000u };

    // --- Reference implementation ----------------------------------------------------------

    /// <summary>What the shader must reproduce: the RGB a surface shows at an altitude, with
    /// the bake's clamps (below the bottom stop, above the top).</summary>
    public static uint ColorAt(IReadOnlyList<BodySkyGradientStop> stops, double altitude) =>
        new Curve(stops).ColorAt(altitude);

    /// <summary>Bakes the curve onto the ramp texture's texels, <paramref name="lowAltitude"/>
    /// through <paramref name="highAltitude"/> inclusive, straight RGB at full opacity.</summary>
    public static void Bake(
        IReadOnlyList<BodySkyGradientStop> stops,
        double lowAltitude,
        double highAltitude,
        Span<byte> rgba)
    {
        // Only whole texels are written; bytes past the last multiple of four are left as they
        // were.
        int texels = rgba.Length / 4;
        if (texels < 2)
        {
            throw new ArgumentException("needs at least two texels", nameof(rgba));
        }

        var curve = new Curve(stops);
        for (int index = 0; index < texels; index++)
        {
            // Dividing by texels − 1 puts the first texel exactly on lowAltitude and the last
            // exactly on highAltitude. With 256 texels, texel 128 sits 128/255 of the way up. A
            // high below the low bakes the ramp reversed.
            double altitude = lowAltitude + (highAltitude - lowAltitude) * index / (texels - 1);
            (double red, double green, double blue) = curve.At(altitude);
            rgba[index * 4] = Byte(red);
            rgba[index * 4 + 1] = Byte(green);
            rgba[index * 4 + 2] = Byte(blue);
            rgba[index * 4 + 3] = 255;
        }
    }

    /// <summary>Monotone Hermite spline across a validated <c>(altitude, color)</c> set, one
    /// curve per channel so a red stop between two blues dips red without dragging green and
    /// blue. Holds the end stops' colours past both ends.</summary>
    public sealed class Curve
    {
        private readonly double[] _x;
        private readonly double[][] _y = new double[3][];
        private readonly double[][] _m = new double[3][];

        public Curve(IReadOnlyList<BodySkyGradientStop> stops)
        {
            string problem = SkyGradient.Problem(stops);
            if (problem is not null)
            {
                throw new ArgumentException("sky gradient " + problem, nameof(stops));
            }

            int count = stops.Count;
            _x = new double[count];
            for (int index = 0; index < count; index++)
            {
                _x[index] = stops[index].AltitudeMetres;
            }

            for (int channel = 0; channel < 3; channel++)
            {
                double[] y = new double[count];
                // Shifts 16, 8 and 0 read red, green and blue; the stop's alpha is never read.
                int shift = 16 - 8 * channel;
                for (int index = 0; index < count; index++)
                {
                    y[index] = ((stops[index].Color >> shift) & 0xFF) / 255.0;
                }

                _y[channel] = y;
                _m[channel] = Tangents(_x, y);
            }
        }
        /// <summary>Fritsch-Carlson tangents: zero at the ends and where the slopes on either
        /// side disagree in sign, otherwise the weighted harmonic mean that keeps the segment
        /// inside its hull.</summary>
        private static double[] Tangents(double[] x, double[] y)
        {
            int count = x.Length;
            var tangents = new double[count];
            // The end tangents stay zero, so the curve arrives flat at the first and last stops
            // and meets the held colour beyond them without a kink.
            for (int index = 1; index < count - 1; index++)
            {
                double leftSpan = x[index] - x[index - 1];
                double rightSpan = x[index + 1] - x[index];
                double left = (y[index] - y[index - 1]) / leftSpan;
                double right = (y[index + 1] - y[index]) / rightSpan;
                // A zero or sign-changing slope marks a local extreme; a zero tangent there keeps
                // the spline from overshooting the stop's value.
                if (left * right <= 0)
                {
                    continue;
                }

                // With equal spans this reduces to the harmonic mean of the two slopes: slopes of
                // 1 and 3 give 2 / (1/1 + 1/3) = 1.5.
                tangents[index] = 3 * (leftSpan + rightSpan) / ((2 * rightSpan + leftSpan) / left + (rightSpan + 2 * leftSpan) / right);
            }

            return tangents;
        }

        /// <summary>The packed colour at <paramref name="altitude"/>, clamped flat past both
        /// ends.</summary>
        public uint ColorAt(double altitude)
        {
            (double red, double green, double blue) = At(altitude);
            return Pack(red, green, blue);
        }

        /// <summary>Each channel's spline value at <paramref name="altitude"/>, clamped to 0..1.</summary>
        public (double Red, double Green, double Blue) At(double altitude)
        {
            int stopCount = _x.Length;
            // The negated comparison also sends a NaN altitude to the bottom stop's colour.
            if (stopCount == 1 || !(altitude > _x[0]))
            {
                return (_y[0][0], _y[1][0], _y[2][0]);
            }

            if (altitude >= _x[stopCount - 1])
            {
                return (_y[0][stopCount - 1], _y[1][stopCount - 1], _y[2][stopCount - 1]);
            }

            int segment = 0;
            // This always stops, because the checks above leave the altitude below the last stop.
            // With at most eight stops, a linear scan is enough.
            while (altitude > _x[segment + 1])
            {
                segment++;
            }

            double span = _x[segment + 1] - _x[segment];
            // unit lies in (0, 1). Tangents are per metre, so the basis terms below scale them by
            // span.
            double unit = (altitude - _x[segment]) / span;
            double unitSquared = unit * unit;
            double unitCubed = unitSquared * unit;
            double h00 = 2 * unitCubed - 3 * unitSquared + 1;
            double h10 = unitCubed - 2 * unitSquared + unit;
            double h01 = -2 * unitCubed + 3 * unitSquared;
            double h11 = unitCubed - unitSquared;

            double Channel(int channel) => Math.Clamp(
                h00 * _y[channel][segment]
                    + h10 * span * _m[channel][segment]
                    + h01 * _y[channel][segment + 1]
                    + h11 * span * _m[channel][segment + 1],
                0,
                1);

            return (Channel(0), Channel(1), Channel(2));
        }
    }

    /// <summary>The shape a body's air derives to.</summary>
    public enum Shape
    {
        Clear,
        Dusty,
        CloudDeck,
        Smog,
        Giant,
    }

    private const uint White = 0xFFFFFFFFu;

    /// <summary>A cool steel blue the upper sky blends toward.</summary>
    private static readonly uint ThinAirTint = FromHsv(222, 0.38, 0.62);

    // --- Styling primitives ----------------------------------------------------------------

    /// <summary>The stops with every altitude multiplied by <paramref name="factor"/>; null
    /// stops or a factor of one come back as they are.</summary>
    public static IReadOnlyList<BodySkyGradientStop> Scaled(IReadOnlyList<BodySkyGradientStop> stops, double factor)
    {
        // A factor of one returns the caller's own list, not a copy. With two or more stops, a
        // factor of zero or below stops the altitudes rising, so the result then fails Problem.
        if (stops is null || factor == 1)
        {
            return stops;
        }

        var result = new BodySkyGradientStop[stops.Count];
        for (int index = 0; index < stops.Count; index++)
        {
            result[index] = stops[index] with { AltitudeMetres = stops[index].AltitudeMetres * factor };
        }

        return result;
    }

    /// <summary>The stock catalogue's valid authored gradients with their scale heights,
    /// built once.</summary>
    public static IReadOnlyList<Preset> StockPresets => StockPresetList.Value;

    /// <summary>
    /// Built on the first read of StockPresets; Lazy's default mode runs the factory once even when
    /// several threads read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Preset>> StockPresetList = new(
        () =>
        {
            var presets = new List<Preset>();
            foreach (BodyDef body in SolarSystem.DefaultCatalog())
            {
                IReadOnlyList<BodySkyGradientStop> stops = body.Appearance?.SkyGradient;
                if (stops is null || Problem(stops) is not null)
                {
                    continue;
                }

                // The negated test also rejects a NaN scale height, which Fitted later divides by.
                if (body.Atmosphere is not { } atmosphere || !(atmosphere.ScaleHeight > 0))
                {
                    // A sky with nothing to scale is not a starting point for one with a height.
                    continue;
                }

                presets.Add(new Preset(body.Id, body.Name, stops, atmosphere.ScaleHeight));
            }

            return presets;
        });

    /// <summary>A stock gradient: the stops a body ships, and the scale height they were
    /// authored against.</summary>
    public sealed record Preset(string BodyId, string Name, IReadOnlyList<BodySkyGradientStop> Stops, double ScaleHeight);

    /// <summary>A preset's stops read against a different scale height, so the gradient keeps
    /// its shape over a body with a different one. Altitudes are rounded to whole metres
    /// unless rounding would make two stops tie, in which case the exact scaling is returned.</summary>
    public static IReadOnlyList<BodySkyGradientStop> Fitted(Preset preset, double scaleHeight)
    {
        // An unusable target height leaves the stops at their authored altitudes. Authored against
        // 8500 m and fitted to 5000 m, the factor is about 0.588, so a stop at 17000 m lands at
        // 10000 m.
        double factor = scaleHeight > 0 && double.IsFinite(scaleHeight) ? scaleHeight / preset.ScaleHeight : 1;
        var exact = new BodySkyGradientStop[preset.Stops.Count];
        var rounded = new BodySkyGradientStop[preset.Stops.Count];
        bool monotone = true;
        for (int index = 0; index < exact.Length; index++)
        {
            double altitude = preset.Stops[index].AltitudeMetres * factor;
            exact[index] = preset.Stops[index] with { AltitudeMetres = altitude };
            rounded[index] = preset.Stops[index] with { AltitudeMetres = Math.Round(altitude) };
            // Math.Round rounds halves to even, so 0.5 and 1.5 go to 0 and 2. Stops at 0.2 and 0.4
            // both round to 0 and force the exact result.
            if (index > 0 && !(rounded[index].AltitudeMetres > rounded[index - 1].AltitudeMetres))
            {
                monotone = false;
            }
        }

        return monotone ? rounded : exact;
    }
    // --- Colour space ----------------------------------------------------------------------

    /// <summary>The colour with its hue shifted and its saturation and value scaled.</summary>
    private static uint Tone(uint color, double saturationScale, double valueScale, double hueShift = 0)
    {
        (double hue, double saturation, double value) = ToHsv(color);
        // Scales that push saturation or value past 0..1 are clamped by FromHsv, and the hue
        // wraps.
        return FromHsv(hue + hueShift, saturation * saturationScale, value * valueScale);
    }

    private static (double Hue, double Saturation, double Value) ToHsv(uint argb)
    {
        double red = ((argb >> 16) & 0xFF) / 255.0;
        double green = ((argb >> 8) & 0xFF) / 255.0;
        double blue = (argb & 0xFF) / 255.0;

        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        double chroma = max - min;

        double hue;
        if (chroma <= 0)
        {
            hue = 0;
        }
        else if (max == red)
        {
            // C#'s % keeps the dividend's sign, so green below blue gives a negative hue, folded
            // into 0..360 below.
            hue = 60 * ((green - blue) / chroma % 6);
        }
        else if (max == green)
        {
            hue = 60 * ((blue - red) / chroma + 2);
        }
        else
        {
            hue = 60 * ((red - green) / chroma + 4);
        }

        if (hue < 0)
        {
            hue += 360;
        }

        // Black and greys report saturation 0 and hue 0.
        return (hue, max <= 0 ? 0 : chroma / max, max);
    }

    private static uint FromHsv(double hueDegrees, double saturation, double value)
    {
        // The double modulo brings any hue, negative shifts included, into 0..360 before it is
        // split into six 60° sectors.
        double hue = ((hueDegrees % 360) + 360) % 360 / 60;
        double saturationClamped = Math.Clamp(saturation, 0, 1);
        double valueClamped = Math.Clamp(value, 0, 1);
        double chroma = valueClamped * saturationClamped;
        double secondary = chroma * (1 - Math.Abs(hue % 2 - 1));
        double match = valueClamped - chroma;

        (double red, double green, double blue) = (int)hue switch
        {
            0 => (chroma, secondary, 0.0),
            1 => (secondary, chroma, 0.0),
            2 => (0.0, chroma, secondary),
            3 => (0.0, secondary, chroma),
            4 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary),
        };

        return Pack(red + match, green + match, blue + match);
    }

    private static byte Byte(double channel) =>
        (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);
    private static uint Pack(double red, double green, double blue) =>
        0xFF000000u | (uint)Byte(red) << 16 | (uint)Byte(green) << 8 | Byte(blue);

    /// <summary>Linear component blend of two opaque colours: <c>t</c> of the way from
    /// <paramref name="a"/> to <paramref name="b"/>.</summary>
    private static uint Mix(uint a, uint b, double t)
    {
        double Channel(int shift)
        {
            uint lhs = (a >> shift) & 0xFF;
            uint rhs = (b >> shift) & 0xFF;
            // A t outside 0..1 extrapolates and Pack clamps the result; the inputs' alpha is
            // ignored.
            return (lhs + ((double)rhs - lhs) * t) / 255.0;
        }

        return Pack(Channel(16), Channel(8), Channel(0));
    }
}
