using System;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The exhaust plume's lateral half-width and the glow's extent — the formulas the art and the
/// aero share. Any width derived from the plume must come from here rather than guessing.
/// </summary>
public static class PlumeFootprint
{
    /// <summary>Slack added to the half-width, also the lower edge of the vacuum collar's fade.</summary>
    private const float LateralSlack = 0.03f;

    /// <summary>
    /// The sample loop runs n = 0..4, so each row gets five samples: both edges and three interior
    /// points.
    /// </summary>
    private const int SamplesPerRow = 4;

    /// <summary>The glow's length fade when there is no impingement.</summary>
    private const float GlowLength = 0.86f;

    /// <summary>Whether every required input has arrived. A non-finite value means the engine reported nothing.</summary>
    public static bool IsKnown(in PlumeInputs p) =>
        float.IsFinite(p.Atmosphere)
        && float.IsFinite(p.OriginFrac)
        && float.IsFinite(p.PlumeAspect)
        && float.IsFinite(p.ExitHalfWidth)
        && float.IsFinite(p.CanvasWidthScale)
        && float.IsFinite(p.Aperture)
        && float.IsFinite(p.CrosswindBend)
        && float.IsFinite(p.SpikeLen)
        && float.IsFinite(p.ImpingeFrac);

    /// <summary>
    /// How far the drawn plume reaches — the end of its length fade, canvas-normalised and capped
    /// at 1.
    /// </summary>
    public static float PlumeEnd(in PlumeInputs p)
    {
        // Mirrors the length fade in PlumeHalfWidth, so the two must change together. Vacuum gives
        // pressure 1, noFade 0.74 and an end of 0.79. Full atmosphere with afterburn 1 gives (0.95
        // + 0.05) × 0.9 = 0.9.
        var atmosphere = Math.Clamp(p.Atmosphere, 0f, 1f);
        var pressure = 0.9f + 0.1f * (1f - atmosphere);           // canvas-normalised near-field reach
        var noFade = 0.74f + 0.21f * p.Afterburn * atmosphere;    // full length from here out
        return Math.Min(1f, (noFade + 0.05f) * pressure);
    }

    /// <summary>
    /// The plume's full lateral half-width at canvas-normalised height <paramref name="v"/>.
    /// Zero outside the plume.
    /// </summary>
    public static float PlumeHalfWidth(in PlumeInputs p, float v)
    {
        var atmosphere = Math.Clamp(p.Atmosphere, 0f, 1f);
        var sqrtAtmosphere = MathF.Sqrt(atmosphere);
        var vacuumness = 1f - sqrtAtmosphere;                       // 1 in vacuum, 0 at sea level
        var widthScale = Math.Max(p.CanvasWidthScale, 1f);
        var pressure = 0.9f + 0.1f * (1f - atmosphere);             // canvas-normalised near-field reach

        // Heights below 0 count as 0 and heights past the reach count as 1.
        var vn = Math.Clamp(v / pressure, 0f, 1f);                  // plume-normalised height
        var noFade = 0.74f + 0.21f * p.Afterburn * atmosphere;      // full length before the fade
        // The cutoff is at noFade + 0.05 in plume units, which is exactly PlumeEnd in canvas
        // units.
        if (vn > noFade + 0.05f) return 0f;                         // length fade

        var originNormalised = p.OriginFrac / pressure;             // plume start, plume-normalised
        var heightDownstream = (v - p.OriginFrac) * p.PlumeAspect;  // distance downstream of the exit
        var heightAbove = Math.Max(heightDownstream, 0f);
        // The 0.001 floor keeps the division finite when the plume starts at or past the reach.
        var progress = Math.Clamp((vn - originNormalised) / Math.Max(1f - originNormalised, 0.001f), 0f, 1f);

        var halfWidth = p.ExitHalfWidth;                            // nozzle half-width, canvas-normalised
        // 0.999 or above means no impingement, the same threshold GlowEnd uses.
        var impingent = p.ImpingeFrac < 0.999f;

        var pinch = MathF.Abs(p.CrosswindBend);
        // A negative Spreading leaves the factor at 1; it never narrows the plume.
        var outward = p.Spreading >= 0f
            ? 1f + p.Spreading * progress * (0.55f + 0.45f * sqrtAtmosphere + 0.9f * p.Afterburn * atmosphere)
            : 1f;
        var spike = p.SpikeLen > 0f ? Math.Max(1f, p.SpikeTip + 0.3f) : 1f;
        var core = p.Aperture * 2f * (0.6f * MathF.Sqrt(progress) + 0.4f * progress);
        // Goes negative upstream of the exit, reaching 0 at heightDownstream ≈ −0.83. It is
        // floored at 0 below, and the aperture is floored at 0.001.
        var belowExit = 1f + 1.2f * Math.Min(heightDownstream, 0f);
        var shock = 1f + 0.1f * Math.Clamp(p.ShockStrength, 0f, 1f);
        var aperture = Math.Max(
            halfWidth * (outward * spike + core) * Math.Max(belowExit, 0f) * shock * (impingent ? 1.9f : 1f),
            0.001f);

        var disturbance = pinch + p.Swirl * 1.5f + p.Distort * 1.4f;
        var reach = aperture * (1.35f + 0.8f * p.Afterburn * atmosphere) + p.EdgeSoft * 2f + disturbance;
        var collar = 1.57f * (heightAbove + 0.5f) + disturbance + 0.1f;
        // The wider of the aperture reach and the vacuum collar, plus 0.05, capped by a cone from
        // the nozzle that grows 9 per unit of height. The collar fades in as vacuumness goes from
        // 0.03 to 0.25, so at sea level it adds nothing.
        var halfWidthOut = Math.Min(
            Math.Max(reach, Math.Min(widthScale, collar) * SmoothStep(LateralSlack, 0.25f, vacuumness)) + 0.05f,
            halfWidth * belowExit * 1.02f + heightAbove * 9f);

        // Downstream of the exit, a second cap grows linearly with distance. The preset slope runs
        // from 0.45 (sea level) to 2.4 (vacuum, wide aperture), plus afterburn.
        if (heightDownstream >= 0f)
        {
            var preset = Lerp(0.45f, 2.4f,
                vacuumness * (0.4f + 0.6f * SmoothStep(0f, 1f, p.Aperture)))
                + 1.5f * p.Afterburn * atmosphere;
            var downstream = SmoothStep(0f, 1.5f, heightDownstream);
            var widen = p.EdgeSoft * (0.5f * downstream + 1.2f * progress) * (impingent ? 2f : 1f);
            halfWidthOut = Math.Min(halfWidthOut,
                halfWidth + widen * 2f * downstream + preset * 2f * halfWidth * heightDownstream);
        }

        halfWidthOut = Math.Min(halfWidthOut, widthScale * 0.99f);   // the atlas row never crosses the rim
        // The result can reach 0.99 × widthScale + 0.03 and is never negative.
        return Math.Max(halfWidthOut + LateralSlack, 0f);
    }

    /// <summary>
    /// Fills the strip's per-row reach (half-width ÷ canvas width, 0 = no plume): <c>rows</c>
    /// intervals <c>[i/(rows−1), (i+1)/(rows−1)]</c> clipped to the plume's end, each sampled at
    /// its two edges and three interior points, with the maximum carried across rows. Returns the
    /// reach summed over the rows weighted by each row's length inside the plume.
    /// </summary>
    public static float FillStripReach(in PlumeInputs p, float[] reach, int rows)
    {
        var plumeEnd = PlumeEnd(in p);
        var widthScale = Math.Max(p.CanvasWidthScale, 1f);
        // Needs rows ≥ 2 (one row makes the step infinite), and reach must hold at least rows
        // entries.
        var step = 1.0f / (rows - 1);
        var plumeLength = 0f;
        // running maximum across rows
        var halfWidthMax = 0f;
        for (var i = 0; i < rows; ++i)
        {
            // `lower` holds the row's far edge (i+1)·step, pulled just inside the plume end so
            // that sample stays on the plume side of the fade. `upper` is the near edge, never
            // past `lower`.
            var lower = Math.Min((i + 1.0f) * step, plumeEnd - 0.0001f);
            var upper = Math.Min(i * step, lower);
            for (var n = 0; n <= SamplesPerRow; ++n)
                halfWidthMax = Math.Max(halfWidthMax, PlumeHalfWidth(in p, upper + (lower - upper) * n / SamplesPerRow));
            // halfWidthMax is a running maximum, so reach never decreases along the strip, even
            // past the plume's end.
            reach[i] = Math.Min(halfWidthMax / widthScale, 1f);

            // Rows starting at or past the end add nothing, and the last partial row counts only
            // its inside length. With rows 5 and end 0.79, row 3 (start 0.75) weighs 0.04 and row
            // 4 is skipped.
            if (i * step < plumeEnd)
                plumeLength += reach[i] * Math.Min(step, plumeEnd - i * step);
        }
        return plumeLength;
    }

    /// <summary>The glow layer's length fade: 0.86 without impingement, else reaching past the impingement point.</summary>
    public static float GlowEnd(in GlowInputs g) =>
        g.ImpingeFrac >= 0.999f ? GlowLength : Math.Max(GlowLength, Math.Min(g.ImpingeFrac + 0.05f, 1f));

    /// <summary>The glow layer's rim fade: 1.01 when the edge fades, otherwise 1.</summary>
    public static float GlowHalfWidth(in GlowInputs g) => g.EdgeFade ? 1.01f : 1f;

    private static float SmoothStep(float e0, float e1, float x)
    {
        var t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Everything <see cref="PlumeHalfWidth"/> reads from the plume uniforms, one field per shader read.
    /// </summary>
    public record struct PlumeInputs
    {
        public float Atmosphere;
        public float Afterburn;
        public float OriginFrac;
        public float PlumeAspect;
        public float ExitHalfWidth;
        public float CanvasWidthScale;
        public float Aperture;
        public float Spreading;
        public float EdgeSoft;
        public float Swirl;
        public float Distort;
        public float CrosswindBend;
        public float ShockStrength;
        public float SpikeLen;
        public float SpikeTip;
        public float ImpingeFrac;
    }

    /// <summary>
    /// The slice of the glow uniforms <see cref="GlowEnd"/> and <see cref="GlowHalfWidth"/> read.
    /// </summary>
    public struct GlowInputs
    {
        public float ImpingeFrac;
        public bool EdgeFade;
    }
}
