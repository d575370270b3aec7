/*
 * Holds the shared tables, parameter containers and per-bake state for PlanetArtBaker, plus the
 * generator that lays out latitude bands. A Context is built once from the art settings,
 * appearance and output size. It clamps every numeric input into 0..1, derives the seed, tilt,
 * pole tilt and per-stream noise offsets, and leaves an object-typed Data slot plus band, storm,
 * crater and vent arrays to be filled after construction. BandLayout.Build draws band edges and
 * tones from a single hash state in a fixed order, and Sample then turns a coordinate in -1..1
 * into a blended tone, hue, seam strength, turbulence and polar weight. Pictures caches one
 * BodyPicture per BodyAppearance without keeping the appearance alive, and Dice is a small
 * value-type random stream.
 */
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Holds 35 weights, each within 0..1.
    /// </summary>
    private static readonly float[] BadlandsProfiles = new float[] { 1f, 0.95f, 0.15f, 0.1f, 0.2f, 0.35f, 0.1f, 0.35f, 0.25f, 0.85f, 0.1f, 0.35f, 0.1f, 0f, 0.3f, 0.2f, 0.2f, 0.95f, 0.2f, 0.3f, 0f, 0.8f, 0.3f, 0.2f, 0.1f, 0.1f, 0.2f, 1f, 0.7f, 0.1f, 0.15f, 0.15f, 0.1f, 0.95f, 0f };

    /// <summary>
    /// Three widths, each roughly half the one before it.
    /// </summary>
    private static readonly float[] CityRoadWidth = new float[] { 0.0042f, 0.0021f, 0.0011f };

    /// <summary>
    /// Static, so one value is shared by every bake in the process.
    /// </summary>
    public static int Parallelism { get; set; } = 1;

    /// <summary>
    /// Built once, when the type is first initialised, by BuildPermutation.
    /// </summary>
    private static readonly byte[] Permutation = BuildPermutation();

    /// <summary>
    /// Reads as 16 x,y,z triples, each with exactly one zero and two ±1 components. The first
    /// twelve are distinct, and the last four repeat four of them.
    /// </summary>
    private static readonly float[] Gradients = new float[] { 1f, 1f, 0f, -1f, 1f, 0f, 1f, -1f, 0f, -1f, -1f, 0f, 1f, 0f, 1f, -1f, 0f, 1f, 1f, 0f, -1f, -1f, 0f, -1f, 0f, 1f, 1f, 0f, -1f, 1f, 0f, 1f, -1f, 0f, -1f, -1f, 1f, 1f, 0f, 0f, -1f, 1f, -1f, 1f, 0f, 0f, -1f, -1f };

    private static readonly Rgb DefaultDeepOcean = new Rgb(0.05f, 0.16f, 0.34f);

    private static readonly Rgb DefaultLand = new Rgb(0.36f, 0.42f, 0.24f);

    private static readonly Rgb IceGiantCyan = new Rgb(0.42f, 0.78f, 0.88f);

    private static readonly Rgb IceGiantAzure = new Rgb(0.1f, 0.3f, 0.68f);

    private static readonly Rgb IceWhite = new Rgb(0.93f, 0.95f, 0.98f);

    /// <summary>
    /// ConditionalWeakTable lets an entry be collected once its BodyAppearance key is unreachable,
    /// so cached pictures never keep an appearance alive. The table is also safe for concurrent
    /// lookups.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyAppearance, BodyPicture> Pictures = new ConditionalWeakTable<BodyAppearance, BodyPicture>();

    /// <summary>
    /// A mutable bag of tuning values read by the asteroid code. Only Basins has a non-default
    /// initial value.
    /// </summary>
    private sealed class AsteroidData
    {
        public int Class;

        public CraterSpec Craters;

        public CraterSpec Spots;

        public float SpotDensity;

        public float SeamStrength;

        public float StreakAmplitude;

        public float BoulderCluster;

        public float MacroGain;

        public float MacroFrequency;

        public float FractureFrequency;

        public float StreakFrequency;

        public BoulderSpec Boulders;

        public int BasinCount;

        public float FacetFrequency;

        public float FacetStrength;

        public float FreshPatch;

        public float Contrast;

        public float PondLevel;

        public float PondFrequency;

        public float RidgeAmplitude;

        public float RidgeWidth;

        public float ReliefFrequency;

        public float ReliefGain;

        public float Facet;

        public float Terrace;

        public BoulderSpec BigBoulders;

        public float BigBoulderDensity;

        public float GrainGain;

        public float GrainScale;

        public float PatchFrequency;

        public float PatchSoftness;

        public float PatchContrast;

        public float Freshness;

        public float Glint;

        public float MottleFrequency;

        public float Lobe;

        public float LobeX;

        public float LobeY;

        public float LobeZ;

        public Rgb Tint;

        public float Step;

        public float GrainStep;

        public int GrainOctaves;

        public float CraterDensity;

        public float BoulderDensity;

        /// <summary>
        /// Starts as an empty array rather than null, so readers can iterate it before any basins
        /// are assigned.
        /// </summary>
        public Basin[] Basins = Array.Empty<Basin>();
    }

    private sealed class BadlandsData
    {
        public float HeightFrequency;

        public float Warp;

        public float HeightLow;

        public float HeightScale;

        public float StrataShare;

        public float StrataLayers;

        public float StrataContrast;

        public float StrataWarp;

        public float StrataWobble;

        public float StrataPhase;

        public uint StrataSeed;

        public float MesaShare;

        public float MesaSteps;

        public float MesaSharp;

        public float BasinLevel;

        public float BasinPatina;

        public float FlowLevel;

        public float FlowShare;

        public float DuneShare;

        public float DuneFrequency;

        public float DuneX;

        public float DuneY;

        public float DuneZ;

        public float DendriteShare;

        public float DendriteFrequency;

        public float BandShare;

        public float BandFrequency;

        public float BandX;

        public float BandY;

        public float BandZ;

        public uint BandSeed;

        public float CrackScale;

        public float CanyonFrequency;

        public float DipX;

        public float DipY;

        public float DipZ;

        public float DipShare;

        public float Rockiness;

        public float CrestFrequency;

        public float DarkRock;

        /// <summary>
        /// Not initialised here, so it stays null until the badlands setup assigns a rock parameter
        /// set.
        /// </summary>
        public AirlessWorld Rock;
    }

    /// <summary>
    /// A sorted list of band boundaries running from -1 to 1, where band k spans Edge(k) to
    /// Edge(k+1). Each band has a signed tone and a hue offset, and each interior boundary has a
    /// blend width and a turbulence value. Instances come only from Build, which calls Lay once on
    /// fresh arrays.
    /// </summary>
    internal sealed class BandLayout
    {
        public enum Kind
        {
            Jovian,
            Saturnian,
            IceGiant
        }

        /// <summary>
        /// Lay produces at most 37 bands: one start edge, at most 18 edges per hemisphere, and one
        /// end edge. That fits within this capacity and the 41-slot edge arrays.
        /// </summary>
        public const int MaxBands = 40;

        /// <summary>
        /// The hemisphere spans hold one more slot than this. Hemisphere stops adding edges once
        /// its index reaches 17.
        /// </summary>
        private const int MaxPerHemisphere = 18;

        /// <summary>
        /// The smallest belt width Hemisphere will produce, and the lower bound on the first edge's
        /// distance from the equator.
        /// </summary>
        private const float MinimumWidth = 0.022f;

        /// <summary>
        /// Replaces the per-kind pole start when fillToPole is set.
        /// </summary>
        private const float FillToPoleStart = 0.85f;

        /// <summary>
        /// Count+1 ascending boundaries. Index 0 is always -1 and index Count is always 1.
        /// </summary>
        private readonly float[] _edges = new float[MaxBands + 1];

        private readonly float[] _tone = new float[MaxBands];

        private readonly float[] _hue = new float[MaxBands];

        /// <summary>
        /// A blend half-width per boundary. The outer boundaries 0 and Count are zero, so nothing
        /// blends past ±1.
        /// </summary>
        private readonly float[] _soft = new float[MaxBands + 1];

        /// <summary>
        /// Written only for interior boundaries 1..Count-1, which are the only ones Sample reads.
        /// </summary>
        private readonly float[] _turbulence = new float[MaxBands + 1];

        private readonly bool[] _polar = new bool[MaxBands];

        public int Count { get; private set; }

        public int Equator { get; private set; }

        public Kind Style { get; private set; }

        /// <summary>
        /// Reads 1 until Lay runs. Afterwards it is the largest absolute band tone, but never below
        /// 0.05.
        /// </summary>
        public float PeakTone { get; private set; } = 1f;

        public float Edge(int k) => _edges[k];

        /// <summary>
        /// Valid for k in 0..Count-1.
        /// </summary>
        public float Width(int k) => _edges[k + 1] - _edges[k];

        public float Tone(int k) => _tone[k];

        public float Hue(int k) => _hue[k];

        public bool IsPolar(int k) => _polar[k];

        /// <summary>
        /// Passes bands through Saturate before laying out. The same seed, kind, bands and
        /// fillToPole always yield the same layout.
        /// </summary>
        public static BandLayout Build(uint seed, Kind kind, float bands, bool fillToPole = false)
        {
            BandLayout layout = new BandLayout { Style = kind };
            layout.Lay(seed, kind, Saturate(bands), fillToPole);
            return layout;
        }

        /// <summary>
        /// Advances the caller's hash state and converts it with Unit. Every call consumes one
        /// step, so the order of Roll calls in Lay decides which random value each parameter gets.
        /// </summary>
        private static float Roll(ref uint h)
        {
            h = Next(h);
            return Unit(h);
        }

        /// <summary>
        /// Averages two rolls, which halves the variance of a single roll and pulls values toward
        /// the middle.
        /// </summary>
        private static float Tri(ref uint h) => 0.5f * (Roll(ref h) + Roll(ref h));

        private void Lay(uint seed, Kind kind, float bands, bool fillToPole)
        {
            // Every random choice in the layout comes from this single state. Adding, removing or
            // reordering a Roll call shifts all later draws and changes the bands for an existing
            // seed.
            uint dice = Next(seed ^ 0xB5AD4ECEu);
            float waves;
            float fade;
            float taper;
            float poleStart;
            float tone;
            float firstBelt;
            float soft;
            float softSpread;
            float hue;
            // Each kind sets the equatorial half-width (waves), the base belt width (fade), how
            // much belts narrow toward the pole (taper), where belts stop, the tone and hue
            // amplitudes, and the boundary blend widths. For Saturnian, bands=0 gives fade 0.12
            // and bands=1 gives 0.055, so more bands mean narrower belts.
            switch (kind)
            {
                case Kind.Saturnian:
                    waves = 0.09f + 0.1f * Roll(ref dice);
                    fade = 0.12f - 0.065f * bands;
                    taper = 0.45f;
                    poleStart = 0.74f + 0.12f * Roll(ref dice);
                    tone = 0.4f + 0.3f * Roll(ref dice);
                    firstBelt = 1f + 0.4f * Roll(ref dice);
                    soft = TitanHemisphereContrast;
                    softSpread = 0.3f;
                    hue = 0.4f + 0.4f * Roll(ref dice);
                    break;
                case Kind.IceGiant:
                    waves = 0.09f + 0.1f * Roll(ref dice);
                    fade = 0.22f - 0.1f * bands;
                    taper = 0.3f;
                    poleStart = 0.56f + 0.24f * Roll(ref dice);
                    tone = 0.5f + 0.4f * Roll(ref dice);
                    firstBelt = 1f + 0.6f * Roll(ref dice);
                    soft = TitanSeaDepth;
                    softSpread = 0.3f;
                    hue = 0.3f + 0.4f * Roll(ref dice);
                    break;
                default:
                    waves = 0.055f + 0.07f * Roll(ref dice);
                    fade = 0.15f - 0.075f * bands;
                    taper = 0.55f;
                    poleStart = 0.62f + TitanShallowLift * Roll(ref dice);
                    tone = IceLayoutShare + TitanHemisphereContrast * Roll(ref dice);
                    firstBelt = CycloneTwistFade + 0.6f * Roll(ref dice);
                    soft = 0.12f;
                    softSpread = TitanSeaDepth;
                    hue = 0.5f + 0.5f * Roll(ref dice);
                    break;
            }

            if (fillToPole)
            {
                poleStart = FillToPoleStart;
            }

            // Skew is at most ±0.15·waves. It is added to the north half and subtracted from the
            // south, so the equator band keeps a width of 2·waves (unless the minimum width
            // applies) while its centre moves off zero.
            float skew = (Roll(ref dice) - 0.5f) * 0.3f * waves;
            // Each span holds 19 entries, and Hemisphere writes at most indices 0..17.
            Span<float> north = stackalloc float[MaxPerHemisphere + 1];
            Span<float> south = stackalloc float[MaxPerHemisphere + 1];
            int northTop = Hemisphere(ref dice, north, waves + skew, fade, taper, poleStart, firstBelt);
            int southTop = Hemisphere(ref dice, south, waves - skew, fade, taper, poleStart, firstBelt);
            // When bands meet at the pole, the last hemisphere edge (the pole start) is kept,
            // leaving a cap band from there to ±1. With fillToPole that edge is dropped, so the
            // outermost belt stretches all the way to the pole.
            bool meetAtPole = !fillToPole;
            int n = 0;
            _edges[n++] = -1f;
            if (!meetAtPole)
            {
                southTop--;
            }

            // Southern edges are stored as positive distances from the equator. Walking them
            // backwards and negating puts them in ascending order: south [0.08, 0.2, 0.74] becomes
            // -0.74, -0.2, -0.08.
            for (int k = southTop; k >= 0; k--)
            {
                _edges[n++] = -south[k];
            }

            for (int k = 0; k <= (meetAtPole ? northTop : northTop - 1); k++)
            {
                _edges[n++] = north[k];
            }

            _edges[n] = 1f;
            Count = n;
            // Finds the band whose lower edge is ≤ 0 and whose upper edge is > 0. If no band
            // matches, Equator keeps its previous value.
            for (int k = 0; k < Count; k++)
            {
                if (_edges[k] <= 0f && _edges[k + 1] > 0f)
                {
                    Equator = k;
                }
            }

            // Band tones alternate in sign outward from the equator band. The equator band and
            // every second band from it are negative, and the others are positive, with magnitude
            // 0.4 + 0.6·roll.
            for (int k = 0; k < Count; k++)
            {
                float center = 0.5f * (_edges[k] + _edges[k + 1]);
                float latitude = MathF.Min(1f, MathF.Abs(center) / poleStart);
                // Only the two outermost bands can be polar, and only when bands meet at the pole.
                bool polar = meetAtPole && (k == 0 || k == Count - 1);
                _polar[k] = polar;
                bool equatorial = ((k - Equator) & 1) != 0;
                // Drawn for every band, polar ones included, so each band uses at least this one
                // roll.
                float magnitude = Roll(ref dice);
                float sign;
                if (polar)
                {
                    sign = (Roll(ref dice) - TitanSeaDepth) * 0.8f;
                }
                else
                {
                    sign = (equatorial ? 1f : -1f) * (0.4f + 0.6f * magnitude);
                    // Ice giants never reverse the equator band or its two neighbours. Other kinds
                    // protect only the equator band itself.
                    bool reverse = kind != Kind.IceGiant || Math.Abs(k - Equator) > 1;
                    // About one band in seven (roll below 0.14) is reversed and weakened to 0.35
                    // of its strength, provided the band is eligible.
                    if (Roll(ref dice) < 0.14f && k != Equator && reverse)
                    {
                        sign *= -0.35f;
                    }

                    // Damps tone toward the pole: at normalised latitude 0.5 the factor is 0.8875,
                    // and at 1 it is 0.55.
                    sign *= 1f - 0.45f * latitude * latitude;
                    if (kind == Kind.IceGiant)
                    {
                        sign *= 0.7f + 0.3f * Roll(ref dice);
                    }
                }

                _tone[k] = sign * tone;
                _hue[k] = (Roll(ref dice) * 2f - 1f) * hue;
            }

            // For ice giants with polar caps and more than four bands, the bands just inside each
            // cap are forced negative, at 0.7 to 1.0 of the tone amplitude.
            if (kind == Kind.IceGiant && meetAtPole && Count > 4)
            {
                _tone[1] = -tone * (0.7f + 0.3f * Roll(ref dice));
                _tone[Count - 2] = -tone * (0.7f + 0.3f * Roll(ref dice));
            }

            float peak = 0.05f;
            for (int k = 0; k < Count; k++)
            {
                peak = MathF.Max(peak, MathF.Abs(_tone[k]));
            }

            PeakTone = peak;
            // Each interior boundary's blend width scales with the narrower of its two bands, so a
            // blend can never swallow a thin band. For example, Jovian widths 0.1 and 0.06 with a
            // roll of 0 give 0.06·0.12 = 0.0072.
            _soft[0] = 0f;
            _soft[Count] = 0f;
            for (int k = 1; k < Count; k++)
            {
                float narrower = MathF.Min(Width(k - 1), Width(k));
                _soft[k] = narrower * (soft + softSpread * Roll(ref dice));
                float latitude = MathF.Min(1f, MathF.Abs(_edges[k]) / poleStart);
                // Turbulence falls by up to 60% toward the pole start. The two boundaries of the
                // equator band are then raised to at least 0.9 for Jovian, or 0.6 for the other
                // kinds.
                float columnar = (TitanHemisphereContrast + IceLayoutShare * Roll(ref dice)) * (1f - 0.6f * latitude);
                if (k == Equator || k == Equator + 1)
                {
                    columnar = MathF.Max(columnar, kind == Kind.Jovian ? 0.9f : 0.6f);
                }

                _turbulence[k] = columnar;
            }
        }

        /// <summary>
        /// Builds ascending edge distances from the equator toward polarStart and returns the index
        /// of the last edge. The first edge is max(eqHalf, MinimumWidth). Each following belt is w0
        /// × (1 − taper·fraction²) × a random factor, widened by firstBelt for the first belt and
        /// never narrower than MinimumWidth. The loop stops within 0.011 of polarStart or after 17
        /// belts, and the last edge is then snapped to polarStart.
        /// </summary>
        private static int Hemisphere(
            ref uint h, Span<float> edges,
            float eqHalf, float w0, float taper, float polarStart, float firstBelt)
        {
            float y = MathF.Max(eqHalf, MinimumWidth);
            int n = 0;
            edges[n] = y;
            int band = 1;
            while (n < MaxPerHemisphere - 1 && y < polarStart - 0.011f)
            {
                float fraction = y / polarStart;
                float w = w0 * (1f - taper * fraction * fraction) * (0.45f + CycloneTwistFade * Tri(ref h));
                if (band == 1)
                {
                    w *= firstBelt;
                }

                w = MathF.Max(w, MinimumWidth);
                // Stops a sliver from forming at the pole. With y = 0.7, w = 0.09 and polarStart
                // 0.8, the step would reach 0.79, past 0.778, so w becomes 0.1 and y lands exactly
                // on 0.8.
                if (y + w > polarStart - MinimumWidth)
                {
                    w = polarStart - y;
                }

                y += w;
                edges[++n] = y;
                band++;
            }

            // If the belt limit ended the loop early, this widens the final belt out to
            // polarStart.
            edges[n] = polarStart;
            return n;
        }

        /// <summary>
        /// A binary search for the last band k in 0..Count-1 with Edge(k) ≤ s. Taking the upper
        /// middle, (a+b+1)&gt;&gt;1, makes a = mid always move forward, so the loop ends. With
        /// edges -1, -0.3, 0.1, 1, s = 0.1 returns 2, and any s ≥ the top interior edge returns
        /// Count-1.
        /// </summary>
        public int IndexOf(float s)
        {
            int a = 0;
            int b = Count - 1;
            while (a < b)
            {
                int mid = (a + b + 1) >> 1;
                if (_edges[mid] <= s)
                {
                    a = mid;
                }
                else
                {
                    b = mid - 1;
                }
            }

            return a;
        }

        /// <summary>
        /// Tone, hue and polar weight come from the band containing s and are blended toward a
        /// neighbour within that boundary's blend width. The blend weight is 0.5 −
        /// 0.5·SmoothStep(0, zone, distance). The lower boundary is blended first and the upper one
        /// second, so in a band thinner than both zones the upper blend acts on the already-blended
        /// values.
        /// </summary>
        public float Sample(float s, out float hue, out float edge, out float turbulence, out float polar)
        {
            s = Math.Clamp(s, -0.99999f, 0.99999f);
            int k = IndexOf(s);
            float tone = _tone[k];
            hue = _hue[k];
            polar = _polar[k] ? 1f : 0f;
            edge = 0f;
            turbulence = 0f;
            // Both distances are ≥ 0 because IndexOf picks the band whose lower edge is ≤ s. A
            // zero-width zone therefore never takes a blend branch.
            float into = s - _edges[k];
            float remaining = _edges[k + 1] - s;
            if (k > 0)
            {
                float zone = _soft[k];
                if (into < zone)
                {
                    float smooth = 0.5f - 0.5f * SmoothStep(0f, zone, into);
                    tone += (_tone[k - 1] - tone) * smooth;
                    hue += (_hue[k - 1] - hue) * smooth;
                    polar += ((_polar[k - 1] ? 1f : 0f) - polar) * smooth;
                }

                // Seam strength is 1 on the boundary and falls linearly to 0 at twice the blend
                // width. The 1e-5 keeps the division finite when the zone is zero.
                float seam = 1f - Saturate(into / (2f * zone + 1e-5f));
                // When both boundaries are close, the stronger seam wins and supplies the
                // turbulence.
                if (seam > edge)
                {
                    edge = seam;
                    turbulence = _turbulence[k];
                }
            }

            if (k < Count - 1)
            {
                float zone = _soft[k + 1];
                if (remaining < zone)
                {
                    float smooth = 0.5f - 0.5f * SmoothStep(0f, zone, remaining);
                    tone += (_tone[k + 1] - tone) * smooth;
                    hue += (_hue[k + 1] - hue) * smooth;
                    polar += ((_polar[k + 1] ? 1f : 0f) - polar) * smooth;
                }

                float seam = 1f - Saturate(remaining / (2f * zone + 1e-5f));
                if (seam > edge)
                {
                    edge = seam;
                    turbulence = _turbulence[k + 1];
                }
            }

            return tone;
        }
    }

    /// <summary>
    /// Tuning values for the cloudy styles. The arrays start empty and Ground starts null until
    /// assigned.
    /// </summary>
    private sealed class CloudyData
    {
        public int Layout;

        public bool Titan;

        public float TitanAsymmetry;

        public float TitanPatchFrequency;

        public float TitanPatchAmp;

        public float TitanShell;

        public int TitanHood;

        public TitanGroundData Ground;

        public float Slope;

        public float ShearAmount;

        public float BandFactor;

        public int Profile;

        public float Asymmetry;

        public float DetailFrequency;

        public float Stretch;

        public float Gain;

        public float DetailAmp;

        public float WarpFrequency;

        public float WarpStretch;

        public float WarpScale;

        public float KhAmp;

        public float KhFrequency;

        public float StreakFrequency;

        public float StreakStretch;

        public float StreakStrength;

        public float PuffAmp;

        public float PuffFrequency;

        public float HfAmp;

        public float HfFrequency;

        public float HazeRim;

        public float Contrast;

        public float VeilAmp;

        public float VeilCentre;

        public float VeilWidth;

        public float YAmp;

        public float YDirection;

        public float YSpread;

        public float YWidth;

        public float Jet1;

        public float JetF1;

        public float JetP1;

        public float Jet2;

        public float JetF2;

        public float JetP2;

        public float CurlFrequency;

        public float CurlAmp;

        public float CellFine;

        public float CellFineAmp;

        public float FilamentAmp;

        public float FilamentFrequency;

        public float WaveCentre;

        public float WaveWidth;

        public float WaveNumber;

        public float WavePhase;

        public float WaveAmp;

        public float CellX;

        public float CellY;

        public float CellZ;

        public float CellRadius;

        public float CellFrequency;

        public float CellAmp;

        public int Hood;

        public float HoodStrength;

        public float TintAmp;

        public float BandSoftness;

        public float[] Speed = Array.Empty<float>();

        public float[] BandTint = Array.Empty<float>();

        public CloudVortex[] Vortices = Array.Empty<CloudVortex>();
    }

    /// <summary>
    /// Tuning values for the comet style. Jets and Basins start empty rather than null.
    /// </summary>
    private sealed class CometData
    {
        public int Class;

        public CraterSpec Pits;

        public BoulderSpec Boulders;

        public int JetCount;

        public float SmoothBias;

        public float SmoothFrequency;

        public float Lobe;

        public float LobeX;

        public float LobeY;

        public float LobeZ;

        public int TerraceLevels;

        public float TerraceSharpness;

        public float TerraceStrength;

        public float Strata;

        public float ReliefFrequency;

        public float BoulderDensity;

        public float RippleAmplitude;

        public float RippleFrequency;

        public float RippleX;

        public float RippleY;

        public float RippleZ;

        public float PatchFrequency;

        public float IceBias;

        public float MottleFrequency;

        public float MantleShare;

        public float FractureFrequency;

        public float FractureStrength;

        public float GrainGain;

        public float GrainScale;

        public float PitDensity;

        public float Step;

        public float GrainStep;

        public int GrainOctaves;

        public float GrainFrequency;

        public int BasinCount;

        public float MacroGain;

        public float MacroFrequency;

        public float SiteFrequency;

        public Jet[] Jets = Array.Empty<Jet>();

        public Basin[] Basins = Array.Empty<Basin>();
    }

    /// <summary>
    /// Each pair lies on the unit circle, since first² + second² = 1.
    /// </summary>
    private static readonly (float, float)[] GravelTilt = new (float, float)[] { (0f, 1f), (0.5646425f, 0.8253356f), (0.9092974f, -0.4161468f) };

    /// <summary>
    /// Tuning values for the terrestrial style. Blobs is allocated with 24 default slots, and its
    /// reference is readonly while the slots themselves stay writable.
    /// </summary>
    private sealed class TerraWorld
    {
        public int BlobCount;

        public bool Sphere;

        public float NoiseAmp;

        public float NoiseFreq;

        public float NoiseGain;

        public float Warp;

        public float CoastWarp;

        public float SeaLevel;

        public float LandTop;

        public float ShelfLevel;

        public float ShelfWidth;

        public float Warm;

        public float Wet;

        public float Relief;

        public float RangeShare;

        public float Vivid;

        public float CoastBand;

        public float Bank;

        public float EyeLobes;

        public float EyeElong;

        public float EyeAngle;

        public float EyePole;

        public float NightKind;

        public float CapStyle;

        public float CapReach;

        public float LandCapExtra;

        public float SeaCapExtra;

        public float Glint;

        public float GlintRough;

        public Rgb Deep;

        public Rgb Shallow;

        public Rgb Shelf;

        public Rgb Forest;

        public Rgb Lowland;

        public Rgb Savanna;

        public Rgb Steppe;

        public Rgb Desert;

        public Rgb Taiga;

        public Rgb Tundra;

        public Rgb Rock;

        public Rgb Snow;

        public Rgb Beach;

        public Rgb Sky;

        public Rgb SeaIce;

        public Rgb CloudTop;

        public Rgb CloudShade;

        public float Cirrus;

        public float CloudCover;

        public float FreqX;

        public float FreqY;

        public float BeltMid;

        public float BeltEquator;

        public float BeltLatitude;

        public float Softness;

        public float Billow;

        public float SwirlScale;

        public float Contrast;

        public int CycloneCount;

        public float GlacierShare;

        public readonly TerraBlob[] Blobs = new TerraBlob[24];

        public Cyclone[] Cyclones = Array.Empty<Cyclone>();
    }

    private static readonly Rgb TerraGrey = new Rgb(0.52f, 0.50f, 0.48f);

    private static readonly Rgb TerraTaigaTint = new Rgb(0.20f, 0.30f, 0.28f);

    private static readonly Rgb TerraSkyBlue = new Rgb(0.45f, 0.65f, 1f);

    private static readonly Rgb TerraGlintWarm = new Rgb(1f, 0.97f, 0.9f);

    /// <summary>
    /// Tuning values for the airless-surface style. The two nine-entry level arrays are allocated
    /// up front, while the ray arrays start empty and are meant to be indexed in parallel once
    /// filled.
    /// </summary>
    private sealed class AirlessWorld
    {
        public int Kind;

        public Rgb Highland;

        public Rgb Mare;

        public Rgb Bright;

        public float BaseFrequency;

        public int Levels;

        public float SizeSkew;

        public float DepthScale;

        public float FreshShare;

        public float FloodShare;

        public float ComplexRadius;

        public float EjectaGain;

        public float Irregular;

        public float Hills;

        public float RimHeight;

        public float RimWidth;

        public float Terraces;

        public float PeakHeight;

        public float Tone;

        public float BrightTerrain;

        public float BrightLevel;

        public float BasinTone;

        public float Wear;

        public float Youth;

        public float Plains;

        public float PlainsFrequency;

        public float Wrinkles;

        public float Rilles;

        public float MareMax;

        public float MareFrequency;

        public float MareWarp;

        public float Contrast;

        public float BasinMare;

        public float Dichotomy;

        public float Mottle;

        public float HueAmount;

        public float Grain;

        public float RayLength;

        public float RayBase;

        public float RayPerCrater;

        public float WarmX;

        public float WarmZ;

        public readonly float[] LevelDensity = new float[9];

        public readonly float[] LevelBury = new float[9];

        public AirlessBasin[] Basins = Array.Empty<AirlessBasin>();

        public AirlessScarp[] Scarps = Array.Empty<AirlessScarp>();

        public float[] RayExtent = Array.Empty<float>();

        public float[] RayStrength = Array.Empty<float>();

        public float[] RayFrequency = Array.Empty<float>();

        public float[] RaySector = Array.Empty<float>();

        public float[] RayHalo = Array.Empty<float>();

        public float[] RayDirection = Array.Empty<float>();
    }

    /// <summary>
    /// A value type, so copying a Dice copies its state, and the copy then repeats the same
    /// sequence independently of the original.
    /// </summary>
    private struct Dice
    {
        private uint _h;

        public Dice(uint seed) => _h = seed;

        public float Unit01()
        {
            // The constant is added before hashing, so the state still advances even if Next maps
            // some value to itself.
            _h = Next(_h + 0x9E3779B9u);
            return Unit(_h);
        }

        /// <summary>
        /// Linear map of one roll. Range(2, 6) with a roll of 0.25 gives 3.
        /// </summary>
        public float Range(float low, float high) => low + (high - low) * Unit01();

        public bool Chance(float p) => Unit01() < p;
    }

    /// <summary>
    /// Per-bake state. Readonly fields are fixed by the constructor from the art settings. The
    /// mutable counts, levels, arrays and the object-typed Data slot are filled afterwards by
    /// style-specific setup.
    /// </summary>
    private sealed class Context
    {
        public readonly StyleKind Style;

        public readonly int Size;

        public readonly bool Sphere;

        public readonly bool Supersampled;

        public readonly float DisplayRadiusPx;

        public readonly float Pixel;

        public readonly Rgb[] Palette;

        public readonly float Bands;

        public readonly float Storms;

        public readonly float Craters;

        public readonly float OceanLevel;

        public readonly float IceCaps;

        public readonly float Clouds;

        public readonly float Cracks;

        public readonly float Turbulence;

        public readonly float Volcanoes;

        public readonly float PolarVortex;

        public readonly float PolarCyclones;

        public readonly float PolarJet;

        public readonly float Cells;

        public readonly uint Seed;

        public float Depth;

        public bool TurnedView;

        public float PicX;

        public float PicY;

        public readonly float PoleSin;

        public readonly float PoleCos = 1f;

        public readonly float TiltCos;

        public readonly float TiltSin;

        private readonly float[] _offsets;

        public int BandCount;

        public int StormCount;

        public float SeaLevel;

        public float LandTop;

        public float SeaFloor;

        public int CraterLevels;

        public float CraterBaseFrequency;

        public int RayCount;

        public int LineaCount;

        public float MariaLevel;

        public float LakeLevel;

        public float GranuleFrequency;

        public int VentCount;

        public float EyeX;

        public float EyeY;

        public float EyeZ;

        public object Data;

        public float VortexPhase;

        public float[] Coast { get; set; }

        public float[] Orientation { get; set; }

        public WaterMap2D Liquid { get; set; }

        public readonly bool GlobalLight;

        public float[] BandEdges = Array.Empty<float>();

        public float[] BandTone = Array.Empty<float>();

        public float[] BandTint = Array.Empty<float>();

        public float[] BandShade = Array.Empty<float>();

        public Storm[] StormList = Array.Empty<Storm>();

        public RayCrater[] Rays = Array.Empty<RayCrater>();

        public IceLinea[] Lineae = Array.Empty<IceLinea>();

        public Vent[] Vents = Array.Empty<Vent>();

        public GranuleNeighbourhoods GranuleMemo;

        /// <summary>
        /// MemberwiseClone is a shallow copy: Palette, Data, Liquid, Coast and all arrays stay
        /// shared with the original, while scalar fields such as Depth and PicX become independent.
        /// Only GranuleMemo is cleared, so each copy builds its own.
        /// </summary>
        public Context ForAnotherThread()
        {
            Context copy = (Context)MemberwiseClone();
            copy.GranuleMemo = null;
            return copy;
        }

        /// <summary>
        /// Sets the size of the offset table: three values per stream, so Ox, Oy and Oz accept
        /// streams 0..47.
        /// </summary>
        public const int StreamCount = 48;

        public int VortexSides = 6;

        /// <summary>
        /// Lets OctavesFor return up to four octaves above the caller's maximum.
        /// </summary>
        private const int DeepOctaveBonus = 4;

        /// <summary>
        /// Same as the full constructor with runtimeLit and sphere both false.
        /// </summary>
        public Context(BodyGeneratedArt art, BodyAppearance appearance, int size)
            : this(art, appearance, size, false)
        {
        }

        public Context(BodyGeneratedArt art, BodyAppearance appearance, int size, bool runtimeLit)
            : this(art, appearance, size, runtimeLit, false)
        {
        }

        /// <summary>
        /// For a sphere, size 1024 gives Size round(339.53) = 340 and DisplayRadiusPx 1024/τ ≈
        /// 162.97. Otherwise Size is the input and the radius is half the size scaled by
        /// DisplayCutout. Pixel is one pixel measured in display radii.
        /// </summary>
        public Context(BodyGeneratedArt art, BodyAppearance appearance, int size, bool runtimeLit, bool sphere)
        {
            Style = KindOf(art.Style);
            Sphere = sphere;
            if (sphere)
            {
                Size = (int)MathF.Round(size / 3.015929f);
                Supersampled = size <= SphereSupersampleMaximumWidth;
                DisplayRadiusPx = size / MathF.Tau;
            }
            else
            {
                Size = size;
                Supersampled = size <= SupersampleMaximumSize;
                DisplayRadiusPx = (float)(size * 0.5 * DisplayCutout);
            }

            Pixel = 1f / DisplayRadiusPx;
            Palette = ResolvePalette(art.Style, art.Colors, appearance);
            // All settings pass through Unit01, which turns a non-finite value into 0 and clamps
            // the rest: 1.7 becomes 1 and −0.2 becomes 0.
            Bands = Unit01(art.Bands);
            Storms = Unit01(art.Storms);
            Craters = Unit01(art.Craters);
            OceanLevel = Unit01(art.OceanLevel);
            IceCaps = Unit01(art.IceCaps);
            // Clouds are zeroed whenever LeavesWeatherToShell returns true, whatever the art
            // setting says.
            Clouds = LeavesWeatherToShell(Style, appearance) ? 0f : Unit01(art.Clouds);
            Cracks = Unit01(art.Cracks);
            Turbulence = Unit01(art.Turbulence);
            Volcanoes = Unit01(art.Volcanoes);
            PolarVortex = Unit01(art.PolarVortex);
            // PolarCyclones and pole tilt apply only to GiantBands. Every other style gets PoleSin
            // 0 and PoleCos 1.
            PolarCyclones = Style == StyleKind.GiantBands ? Unit01(art.PolarCyclones) : 0f;
            PolarJet = Unit01(art.PolarJet);
            float poleTilt = Style == StyleKind.GiantBands ? Unit01(art.PoleTilt) * HalfPi : 0f;
            PoleCos = MathF.Cos(poleTilt);
            PoleSin = MathF.Sin(poleTilt);
            Cells = Unit01(art.StarCellSize);
            Seed = SeedOf(art.Seed, Style);
            // Always false for sphere bakes.
            GlobalLight = !sphere && BakesGlobalLight(appearance, runtimeLit);
            float tilt = TiltOf(Seed, Style);
            TiltCos = MathF.Cos(tilt);
            TiltSin = MathF.Sin(tilt);
            // Fills 144 offsets in 0..64 scale from a chain of hashes of Seed, so the same seed
            // always yields the same offsets.
            _offsets = new float[StreamCount * 3];
            uint h = Seed;
            for (int i = 0; i < _offsets.Length; i++)
            {
                h = Next(h + 0x6D2B79F5u);
                _offsets[i] = Unit(h) * 64f;
            }
        }

        public float Ox(int stream) => _offsets[stream * 3];

        public float Oy(int stream) => _offsets[stream * 3 + 1];

        public float Oz(int stream) => _offsets[stream * 3 + 2];

        /// <summary>
        /// True for sphere bakes and for the Terrestrial, Ocean and Lava styles. It lowers the
        /// finest frequency worth sampling to 0.4 per pixel.
        /// </summary>
        private bool KeepsFinestOctave =>
            Sphere || Style is StyleKind.Terrestrial or StyleKind.Ocean or StyleKind.Lava;

        /// <summary>
        /// Counts how many octaves fit between baseFrequency and the finest meaningful frequency.
        /// With the finest octave kept, a 256-pixel radius gives 102.4, and baseFrequency 2 gives
        /// log2(51.2) = 5.678, divided by 1.0144 = 5.597, floored to 5, plus 1 = 6. A base at or
        /// above the limit yields 1.
        /// </summary>
        public int OctavesFor(float baseFrequency, int maximum = 8)
        {
            float finestMeaningful = (KeepsFinestOctave ? 0.4f : TitanHemisphereContrast) / Pixel;
            int wanted = 1 + (int)MathF.Floor(MathF.Log2(MathF.Max(finestMeaningful / baseFrequency, 1f)) / 1.0144f);
            return Math.Clamp(wanted, 1, maximum + DeepOctaveBonus);
        }

        /// <summary>
        /// Deterministic per pair of Seed and stream index.
        /// </summary>
        public uint SeedFor(int stream) => Next(Seed + (uint)(stream * unchecked((int)0x9E3779B9)));

        private static float Unit01(double v)
        {
            if (!double.IsFinite(v))
            {
                return 0f;
            }

            return (float)Math.Clamp(v, 0, 1);
        }
    }

    /// <summary>
    /// Tuning values for the ice-shell style. Off holds 20 x,y,z triples, so Ox, Oy and Oz accept k
    /// from 0 to 19.
    /// </summary>
    private sealed class IceShell
    {
        public float ToneFreq;
        public float ToneContrast;
        public float Warp;
        public float AgeFreq, AgeLevel, AncientDark, AncientShare;
        public float SmoothFreq, SmoothLevel;
        public float GrooveFreq, GrooveBend, GrooveLevel, GrooveStrength, GrooveFreqB;
        public float GAx, GAy, GAz, GBx, GBy, GBz;
        public bool CrossGrooves;
        public float ChaosFreq, ChaosLevel, BlockFreq, ChaosShare;
        public float StreakAmt, SAx, SAy, SAz;
        public float TintAmt;
        public float DichAmt, DAx, DAy, DAz;
        public float CraterScale, Relief, WebFreq, WebAmount;
        public uint BlockSeed;

        public readonly float[] Off = new float[60];
        public IceLinea[] Lines = Array.Empty<IceLinea>();

        public float Ox(int k) => Off[k * 3];
        public float Oy(int k) => Off[k * 3 + 1];
        public float Oz(int k) => Off[k * 3 + 2];
    }
}
