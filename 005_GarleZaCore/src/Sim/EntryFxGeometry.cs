using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

// Atmospheric-entry ribbon geometry. Samples come from the windward exposure's surface
// edges and from frontal caps across the occupied lanes of the airstream depth map;
// each sample becomes a trail ribbon and, in dense enough flow, a wrap ribbon.
public sealed class EntryFxGeometry
{
    // Layer flags: trail ribbons and wrap ribbons.
    public const int LayerTrail = 0;
    public const int LayerWrap = 1;
    /// <summary>
    /// Layer and streak bits are OR-ed together, giving at most 5 (a streaking wrap ribbon), which
    /// encodes as 0.625 in B.
    /// </summary>
    public const int StreakFlag = 4;     // flag bit 2 — streaking ribbon

    // Flags are stored in vertex colour B scaled by this.
    public const float FlagScale = 0.125f;

    private const double LengthPerStrength = 0.0013; // ribbon length per strength unit, metres
    private const double MaximumLengthNoise = 6;
    private const double MaximumWrapBaseLength = 5.2;
    private const double MaximumWrapLengthScale = 1.6;
    private const double CondensationTrailStretch = 3; // m
    private const double CondensationMinTrail = 3;
    private const double CondensationFloorFadeState = 0.35;
    private const double CalmFullEnergy = 0.5;
    private const double CalmLengthFloor = 1.2;
    private const double CalmLengthScatterCut = 0;
    private const double CalmAlphaScatterCut = 0.6;
    private const double StretchedStrengthBound = 1.125;
    private const double MinSpacingMetres = 0.25; // never denser than this across the lane span
    private const int MaxColumns = 96;
    private const double ExposureBiasMetres = 0.05; // m
    private const double SideEmitFacing = 0.1;

    public readonly List<Vertex> Vertices = new(2048);

    private AirstreamDepthMap _depth;
    private readonly List<Sample> _samples = new(256);
    // Exposure of the last Build; ribbon points are mapped back through it.
    private WindwardExposure.Result _exposure = WindwardExposure.Result.Empty;

    /// <summary>
    /// Every ribbon writes exactly 6 vertices: base, middle and tip pairs.
    /// </summary>
    public int RibbonCount => Vertices.Count / 6;

    // Upper bound on how far a ribbon reaches from its anchor (metres) for the given strength
    // and length multiplier.
    public static double MaximumReach(double strength, double lengthMultiplier) =>
        (Math.Max(strength * StretchedStrengthBound * LengthPerStrength * MaximumLengthNoise * 2, 49.92) +
            CondensationTrailStretch + 8.4) *
        lengthMultiplier;

    // Scalar parameters for one Build. StreakThreshold/StreakProbability gate streaking
    // ribbons; AlphaScale scales the ribbon alpha.
    public struct Parameters
    {
        public double Strength;
        public double State;
        public double LengthMultiplier;
        public double Time;
        public double StreakProbability;
        public double StreakThreshold;
        public double AlphaScale;
    }

    public void Build(
        WindwardExposure.Result exposure,
        AirstreamDepthMap depth,
        in Parameters prm)
    {
        Vertices.Clear();
        _samples.Clear();
        _exposure = exposure;
        _depth = depth;
        // Vertices are cleared first, so a weak or empty frame leaves no stale ribbons. Exposure
        // and depth are still stored for Add.
        if (depth.IsEmpty || prm.Strength < 50) return;

        double span = _depth.PerpMax - _depth.PerpMin;
        // A 40 m span gives 40 / 96 ≈ 0.417 m. A 10 m span would give 0.104 m, so it is raised to
        // 0.25 m.
        double spacing = Math.Max(MinSpacingMetres, span / MaxColumns);

        // Edge samples precede sheet samples, which fixes the ribbon order in Vertices.
        CollectEdgeSamples(spacing);
        CollectSheetSamples(spacing);
        BuildRibbons(in prm);
    }

    // Surface edges become samples. Exposed candidate (side) edges that do not face the flow emit
    // evenly spaced samples along their length; other edges emit a sample at each corner that
    // passes the exposure test.
    private void CollectEdgeSamples(double spacing)
    {
        var exposure = _exposure;
        var depth = _depth;
        var parts = exposure.Parts;
        for (int part = 0; part < parts.Count; part++)
        {
            var edges = parts[part].Edges;
            for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
            {
                var edge = edges[edgeIndex];
                double deltaX = edge.B.X - edge.A.X, deltaY = edge.B.Y - edge.A.Y;
                double edgeLength = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // Near-zero edges are skipped to avoid dividing by their length.
                if (edgeLength < 1e-6) continue;
                double tangentX = deltaY / edgeLength, tangentY = -deltaX / edgeLength; // exposure-local right normal
                // Edges facing back against the flow emit nothing.
                if (tangentX <= -SideEmitFacing) continue;

                if (edge.Candidate)
                {
                    // Candidate edges emit only when exposed and when the normal's flow component
                    // lies in [-0.1, 0.1).
                    if (!edge.Exposed || tangentX >= SideEmitFacing) continue;
                    // At least one sample is always emitted. A 1 m edge at 0.25 m spacing gives 4
                    // samples at fractions 0.125, 0.375, 0.625 and 0.875.
                    int count = Math.Max(1, (int)Math.Ceiling(edgeLength / spacing));
                    double columnSpacing = edgeLength / count;
                    for (int sample = 0; sample < count; sample++)
                    {
                        double fraction = (sample + 0.5) / count;
                        double perp = edge.A.Y + deltaY * fraction;
                        int lane = depth.LaneOf(perp);
                        // Lanes with a negative owner have no surface and are skipped.
                        if (depth.Owner[lane] < 0) continue;
                        _samples.Add(new Sample
                        {
                            A = depth.Front[lane],
                            P = perp,
                            Na = tangentX,
                            Np = tangentY,
                            Ta = -tangentY,
                            Tp = tangentX,
                            HalfBase = columnSpacing * 0.5,
                            Spacing = columnSpacing,
                            Fresnel = 1,
                            Part = part,
                        });
                    }
                    continue;
                }

                AddCornerSample(depth, edge.A.X, edge.A.Y, tangentX, tangentY, edgeLength, spacing, part);
                AddCornerSample(depth, edge.B.X, edge.B.Y, tangentX, tangentY, edgeLength, spacing, part);
            }
        }
    }

    private void AddCornerSample(
        AirstreamDepthMap depth, double a, double p,
        double na, double np, double len, double spacing, int part)
    {
        // Only corners whose probe point, one and a half lanes inward, is exposed contribute;
        // the sample anchors on that lane's front.
        double probe = p - np * depth.LaneWidth * 1.5;
        if (!depth.IsExposed(a, probe, ExposureBiasMetres)) return;
        int lane = depth.LaneOf(probe);
        if (depth.Owner[lane] < 0) return;
        a = depth.Front[lane];
        // Short edges get their own length as spacing, so their ribbons are no wider than the
        // edge.
        double localSpacing = Math.Min(len, spacing);
        _samples.Add(new Sample
        {
            A = a,
            P = p,
            Na = na,
            Np = np,
            Ta = -np,
            Tp = na,
            HalfBase = localSpacing * 0.5,
            Spacing = localSpacing,
            Fresnel = 1,
            Part = part,
        });
    }

    // Frontal caps: evenly spaced columns across the lanes that have an owner. The normal
    // follows a rounded-nose model and the Fresnel term is 0 at the apex, rising towards the
    // sides. Depth extends each sample by its lane's front-to-back distance.
    private void CollectSheetSamples(double spacing)
    {
        var depth = _depth;
        int first = -1, last = -1;
        // The scan covers a fixed 512 lanes of the owner map.
        for (int lane = 0; lane < 512; lane++)
        {
            if (depth.Owner[lane] >= 0)
            {
                if (first < 0) first = lane;
                last = lane;
            }
        }
        if (first < 0) return;
        double spanMin = depth.PerpMin + first * depth.LaneWidth;
        double spanWidth = depth.PerpMin + (last + 1) * depth.LaneWidth - spanMin;
        // Between 3 and 96 columns are used. A 2 m span at 0.25 m spacing gives 8 columns.
        int columns = (int)Math.Clamp(Math.Round(spanWidth / spacing), 3, MaxColumns);
        double columnSpacing = spanWidth / columns;
        for (int column = 0; column < columns; column++)
        {
            double perp = spanMin + (column + 0.5) * columnSpacing;
            int lane = depth.LaneOf(perp);
            if (depth.Owner[lane] < 0) continue;
            // The column centre maps onto (-1, 1). With 4 columns, along takes -0.75, -0.25, 0.25
            // and 0.75.
            double along = 2 * (column + 0.5) / columns - 1;
            double shock = Math.Sqrt(Math.Max(0, 1 - along * along));
            // At along 0.8 the shock is 0.6 and the Fresnel term is 0.16. Near the centre it tends
            // to 0.
            double fresnel = (1 - shock) * (1 - shock);
            // HalfBase equals the full column spacing, so neighbouring cap ribbons overlap by half
            // a column.
            _samples.Add(new Sample
            {
                A = depth.Front[lane],
                P = perp,
                Na = 0,
                Np = along,
                Ta = 0,
                Tp = 1,
                HalfBase = columnSpacing,
                Spacing = columnSpacing,
                Fresnel = fresnel,
                Depth = Math.Max(0, depth.Front[lane] - depth.Back[lane]),
                Sheet = true,
                Part = (int)depth.Owner[lane],
            });
        }
    }

    private void BuildRibbons(in Parameters prm)
    {
        double strength = prm.Strength, state = prm.State, lengthMultiplier = prm.LengthMultiplier;
        // Strength 2000 at state 0.5 gives 0.5 - 0.04 = 0.46.
        double thermalScale = strength / 4000.0 - 0.08 * state;
        double stretchScale = Clamp(thermalScale, 0.2, 1);
        double scatterSevere = Clamp01((thermalScale - 0.2) * 4);
        double length = strength * LengthPerStrength;
        // Calm is 1 at zero thermal scale and 0 from 0.5 upwards.
        double calm = 1 - Clamp01(thermalScale / CalmFullEnergy);
        double condensationFade = 1 - EntryFxModel.Smoothstep(0, CondensationFloorFadeState, state);
        // The length scale falls from 3 to 1 as state or strength / 2800 rises.
        double stateLengthScale = Lerp(3, 1, Math.Max(state, Clamp01(strength / 2800)));
        double baseHalfWidth = 31.2 * lengthMultiplier;
        double length_yaw = 0.23 + Lerp(SideEmitFacing * state, 0, scatterSevere);
        double streamwiseVelocity = 0.8 * Math.Pow(lengthMultiplier, Lerp(5, 1, Clamp01(lengthMultiplier)))
            + Lerp(2 * lengthMultiplier * state, 0, scatterSevere);
        double tailDensity = EntryFxModel.RibbonAlphaRamp(strength, state);

        // A zero threshold needs a thermal scale above 0.5, i.e. strength above 2000 at state 0.
        bool streakable = thermalScale > 0.5 + prm.StreakThreshold;
        double streakProbability = 0.73 - prm.StreakProbability;
        // Wrap ribbons are built only from state 0.6 upwards.
        bool calmAlphaScatters = state >= CalmAlphaScatterCut;
        double scatterState = Clamp01(thermalScale);

        double rayShift = -2.325 * Clamp01(lengthMultiplier * lengthMultiplier * lengthMultiplier);
        double grazingScale = Lerp(0.5, SideEmitFacing, Clamp01(thermalScale - 0.5));

        double time = prm.Time;
        var depth = _depth;
        var samples = _samples;
        for (int si = 0; si < samples.Count; si++)
        {
            var smp = samples[si];
            // Corner samples whose normal points downstream (flow component of at least 0.1) emit
            // nothing. Sheet samples are never skipped.
            if (!smp.Sheet && smp.Na >= SideEmitFacing) continue;
            double vSharp = smp.A * 2.5 + time * 0.7, vWide = smp.P * 2.5 + time * 0.35;
            double baseNoise = EntryFxNoise.Value(vSharp, vWide, 1);
            double lengthScatter = baseNoise * length * baseNoise * 5 * (1 - calm * CalmLengthScatterCut);
            double ownLength = (length * (1 + calm * CalmLengthFloor) + lengthScatter) * lengthMultiplier;
            double wrapLength = ownLength * 0.2;
            double condensationTrail = CondensationTrailStretch * condensationFade * lengthMultiplier *
                                       (CalmAlphaScatterCut + 0.8 * baseNoise);
            double maxReach = ownLength * stateLengthScale + condensationTrail + smp.Depth;
            double wrapMaxReach = wrapLength * stateLengthScale + condensationTrail * 0.2 + smp.Depth;
            // Alpha grows linearly with spacing between 0.1 and 40, so 0.25 m gives 5.
            double spacingAlpha = Clamp(smp.Spacing / 0.05, 0.1, 40);
            double alphaScale = 1 - Clamp01(smp.Spacing - SideEmitFacing);
            double bandAlpha = CalmAlphaScatterCut * alphaScale;
            double bandAlphaWidened = bandAlpha * 1.4 * stretchScale;
            double bandAlphaStretched = bandAlpha * 2.5 * stretchScale;
            // The widened and stretched bands are computed from the unreduced value, so this
            // reduction must come after them.
            bandAlpha *= 0.3;

            double vTail = EntryFxNoise.Value(smp.A * 2.5 + time * 0.7, smp.P * 2.5 + time * 0.7, 0);
            double vShift = EntryFxNoise.Value(smp.A * 2.5 - time * 14, smp.P * 2.5 - time * 14, 1);
            double alpha = tailDensity * (0.004 + vTail * 0.004 * (1 - calm * CalmAlphaScatterCut))
                           * Clamp01(smp.Fresnel + 0.5 + vTail * 0.3) * spacingAlpha * prm.AlphaScale;
            bool streaking = streakable && vShift > streakProbability;
            if (streaking)
            {
                ownLength *= 2;
                wrapLength *= 2;
                // Streaking doubles only the ribbon part of the reach. The sheet depth extension
                // is kept once.
                maxReach = (maxReach - smp.Depth) * 2 + smp.Depth;
                wrapMaxReach = (wrapMaxReach - smp.Depth) * 2 + smp.Depth;
                alpha *= 2;
            }

            double ox = smp.Na * streamwiseVelocity * thermalScale;
            double oy = smp.Np * streamwiseVelocity * thermalScale;
            // Lane position is normalised across the depth map span, 0 at PerpMin and 1 at
            // PerpMax.
            var lane = (float)Clamp01((smp.P - depth.PerpMin) / (depth.PerpMax - depth.PerpMin));

            // The trail ribbon is drawn only when its narrowed tip is exposed; sheet samples always are.
            int flags = streaking ? StreakFlag : 0;
            double middleX = smp.A - wrapMaxReach + ox * length_yaw;
            double middleY = smp.P + oy * length_yaw;
            double tipX = smp.A + (middleX - smp.A) * grazingScale;
            double tipY = smp.P - smp.Tp * (smp.HalfBase + bandAlpha)
                                + (middleY - smp.P) * grazingScale;
            // The tip test uses a 0.05 m bias, matching ExposureBiasMetres.
            bool inWindow = smp.Sheet || depth.IsExposed(tipX, tipY, 0.05);
            // Ribbon widths run straight across the flow.
            var stretched = smp;
            stretched.Ta = 0;
            stretched.Tp = 1;

            // Ribbons with alpha of 1e-5 or less write no vertices.
            if (inWindow && alpha > 1e-5)
                EmitRibbon(in stretched, smp.HalfBase + bandAlpha, smp.HalfBase + bandAlphaWidened,
                    smp.HalfBase + bandAlphaStretched, middleX, middleY, smp.A - maxReach + ox, smp.P + oy,
                    (float)vTail, (float)alpha, (float)alpha, flags | 0, lane);

            if (calmAlphaScatters)
            {
                double wrapMaxReachWide = Math.Min(wrapLength, baseHalfWidth * 0.2);
                double flowFraction = Clamp(ownLength * 3.4 * Clamp(scatterState, 0, CalmAlphaScatterCut) * state, 0,
                    baseHalfWidth * MaximumWrapLengthScale);
                double wrapAlpha = alpha * 0.5 * Math.Min(scatterState, 0.7) * state;
                // Skipping here is safe because the wrap ribbon is the last thing the loop builds.
                if (wrapAlpha <= 1e-5) continue;

                double wrapX = smp.Na * rayShift * scatterState;
                double wrapY = smp.Np * rayShift * scatterState;
                double wrapOffset = -0.05 * lengthMultiplier;
                var wrapCenter = stretched;
                wrapCenter.A += wrapOffset;
                EmitRibbon(in wrapCenter, wrapCenter.HalfBase + bandAlpha, wrapCenter.HalfBase + bandAlphaWidened,
                    wrapCenter.HalfBase + bandAlphaStretched,
                    wrapCenter.A - wrapMaxReachWide + (wrapX * ExposureBiasMetres), wrapCenter.P + (wrapY * ExposureBiasMetres),
                    wrapCenter.A - flowFraction + wrapX, wrapCenter.P + wrapY,
                    (float)vTail, (float)wrapAlpha, (float)wrapAlpha, flags | 1, lane);
            }
        }
    }

    private void EmitRibbon(
        in Sample smp, double baseHalf, double middleHalf, double tipHalf,
        double midA, double midP, double tipA, double tipP, float r, float baseAlpha, float middleAlpha, int flags,
        float lane, float tipAlpha = 0)
    {
        // B carries flags × 0.125: 0 for a trail, 0.125 for a wrap, 0.5 for a streaking trail and
        // 0.625 for a streaking wrap.
        float b = (float)(flags * FlagScale);
        // The pairs go base, middle, tip, each with the left edge first. FillIndices depends on
        // this order.
        Add(smp.A - smp.Ta * baseHalf, smp.P - smp.Tp * baseHalf, 0, 0, r, baseAlpha, b, lane);
        Add(smp.A + smp.Ta * baseHalf, smp.P + smp.Tp * baseHalf, 1, 0, r, baseAlpha, b, lane);
        Add(midA - smp.Ta * middleHalf, midP - smp.Tp * middleHalf, 0, 0.5f, r, middleAlpha, b, lane);
        Add(midA + smp.Ta * middleHalf, midP + smp.Tp * middleHalf, 1, 0.5f, r, middleAlpha, b, lane);
        Add(tipA - smp.Ta * tipHalf, tipP - smp.Tp * tipHalf, 0, 1, r, tipAlpha, b, lane);
        Add(tipA + smp.Ta * tipHalf, tipP + smp.Tp * tipHalf, 1, 1, r, tipAlpha, b, lane);
    }

    // Exposure-local (flow, across) point -> body metres (Y-up).
    private void Add(double along, double perp, float u, float v, float r, float g, float b, float a)
    {
        Vec2D world = _exposure.FlowToRocket(along, perp);
        // Y is negated from FlowToRocket's result before storing.
        Vertices.Add(new Vertex
        {
            X = (float)world.X,
            Y = (float)-world.Y,
            U = u,
            V = v,
            R = r,
            G = g,
            B = b,
            A = a,
        });
    }

    // Four triangles per ribbon: two over the base-to-middle quad, two over the
    // middle-to-tip quad.
    public static void FillIndices(int[] indices, int ribbons)
    {
        int n = 0;
        for (int q = 0; q < ribbons; q++)
        {
            // The indices array needs room for ribbons × 12 entries, and vertex offsets advance by
            // 6 per ribbon.
            int o = q * 6;
            indices[n++] = o; indices[n++] = o + 1; indices[n++] = o + 3;
            indices[n++] = o; indices[n++] = o + 3; indices[n++] = o + 2;
            indices[n++] = o + 2; indices[n++] = o + 3; indices[n++] = o + 5;
            indices[n++] = o + 2; indices[n++] = o + 5; indices[n++] = o + 4;
        }
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    private static double Clamp(double x, double lo, double hi) => x < lo ? lo : x > hi ? hi : x;

    // One ribbon sample: anchor in exposure-local (flow, across) coordinates, surface
    // normal, width direction and the data that scales the ribbon.
    private struct Sample
    {
        public double A;       // anchor along flow
        public double P;       // anchor across flow
        public double Na;      // surface normal (flow component)
        public double Np;      // surface normal (across component)
        public double Ta;      // width direction (flow component)
        public double Tp;      // width direction (across component)
        public double HalfBase; // anchor half-width
        public double Spacing; // sample spacing
        public double Fresnel; // cap incidence term
        public double Depth;   // sheet depth extension (front-to-back distance)
        public bool Sheet;     // frontal cap sample
        public int Part;       // index into the exposure parts
    }

    // Ribbon vertex: body-metre position, uv, and four channels (R noise, G alpha,
    // B scaled flags, A lane across the span).
    public struct Vertex
    {
        public float X;  // body metres, X right
        public float Y;  // body metres, Y up
        public float U;  // across the ribbon: 0 = one edge, 1 = the other
        public float V;  // along the ribbon: 0 = base, 0.5 = middle, 1 = tip
        public float R;
        public float G;
        public float B;
        public float A;
    }
}
