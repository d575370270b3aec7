using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Builds the triangle geometry of a deposit range's boundary stroke along a terrain edge: a lit edge line, a dark
/// keyline, a fading tint below it, and a tick at each end of the range.
/// </summary>
internal static partial class DepositStripe
{
    private const float EdgePx = 3f;
    private const float ShadowPx = 2f;
    /// <summary>how far the tint fades out below the band's edge, at full depth</summary>
    private const float TintPx = 12f;
    /// <summary>the width of each end tick, measured along the ground</summary>
    private const float TickWidthPx = 3f;
    /// <summary>how far the ticks stand proud of the ground</summary>
    private const float TickRisePx = 7f;
    /// <summary>how far below the band's edge the ticks reach</summary>
    private const float TickFootPx = 4f;
    /// <summary>the width of the dark outline around each tick</summary>
    private const float KeylinePx = 1f;
    /// <summary>how far the band dies toward each end of the range</summary>
    private const float EndFadePx = 10f;
    /// <summary>
    /// The range widths over which the end ticks fade in: none at the start, fully shown from the end.
    /// </summary>
    private const float TickFadeStartPx = 24f;
    private const float TickFadeEndPx = 48f;
    /// <summary>the feather outside the lit edge line</summary>
    private const float FeatherPx = 0.75f;
    private const float BlendPx = 1f;
    /// <summary>how dark the keyline's own ink is</summary>
    private const float ShadowAlpha = 0.85f;
    /// <summary>the tint's opacity below the keyline</summary>
    private const float TintAlpha = 0.5f;
    /// <summary>how far the tint is shaded toward the keyline, on dark colours and on light ones</summary>
    private const float TintShade = 0.45f;
    private const float LightTintShade = 0.7f;
    /// <summary>the luminance range of the stroke colour over which the light-colour values blend in</summary>
    private const float LightLuminanceStart = 0.45f;
    private const float LightLuminanceEnd = 0.7f;
    /// <summary>how much of the keyline survives on a narrow range</summary>
    private const float NarrowKeylineShare = 0.4f;
    private const float ShortWidthPx = 10f;
    private const float ShortWeight = 0.5f;
    /// <summary>how far the lit edge line is lifted toward white, on dark colours and on light ones</summary>
    private const float EdgeLift = 0.2f;
    private const float LightEdgeLift = 0.45f;
    /// <summary>the range width at which the tint reaches its full depth</summary>
    private const float FullTintWidthPx = 68f;
    /// <summary>the shallowest the tint gets on a narrow range, as a share of its full depth</summary>
    private const float MinTintScale = 0.2f;
    /// <summary>vertices per sample, from the outer feather down to the tint's faded end</summary>
    public const int RowsPerSample = 6;
    /// <summary>one end's vertex block: the dark outline's quad, then the tick's own quad</summary>
    private const int TickVertices = 8;
    /// <summary>indices between two adjacent samples: five bands of two triangles each</summary>
    private const int IndicesPerSegment = 30;
    /// <summary>one end's index block: two quads</summary>
    private const int TickIndices = 12;

    /// <summary>
    /// The dark colour of the keyline and the tick outlines.
    /// </summary>
    private static readonly Color Keyline = GarleZa.UI.AppTheme.DimBackdrop.Dark;

    /// <summary>Vertices the whole stroke occupies: the rows of every sample, then two ticks.</summary>
    public static int VertexCount(int samples) => samples * RowsPerSample + 2 * TickVertices;

    /// <summary>Indices it takes: five bands between adjacent samples, and two quads for each of the two ticks.</summary>
    public static int IndexCount(int samples) => (samples - 1) * IndicesPerSegment + 2 * TickIndices;

    /// <summary>
    /// Fills the indices of a stroke of this many samples.
    /// </summary>
    public static void FillIndices(Span<int> indices, int samples)
        => FillIndices(indices, samples, 0);

    /// <summary>
    /// Offsets every vertex index by "baseVertex", so a stroke can sit anywhere in a shared vertex array.
    /// </summary>
    public static void FillIndices(Span<int> indices, int samples, int baseVertex)
    {
        int i = 0;
        // Five bands between each pair of adjacent samples (see "FillVertices").
        for (int k = 0; k + 1 < samples; k++)
        {
            // b is this sample's first row and n is the next sample's. Each of the five bands
            // joins row j to row j+1 across the two samples.
            int b = baseVertex + k * RowsPerSample, n = b + RowsPerSample;
            for (int j = 0; j + 1 < RowsPerSample; j++)
                i = Band(indices, i, b, n, top: j, bottom: j + 1);
        }
        // The tick blocks follow every sample's rows, matching VertexCount. For 10 samples, that
        // is 60 row vertices, then 16 tick vertices.
        int end = baseVertex + samples * RowsPerSample;
        for (int c = 0; c < 2; c++) // one block per tick: its dark outline, then the tick itself
        {
            // Each outline quad comes before its tick quad in the array, so the tick is drawn over
            // it.
            i = Quad(indices, i, end, end + 1, end + 2, end + 3);
            i = Quad(indices, i, end + 4, end + 5, end + 6, end + 7);
            end += TickVertices;
        }
    }

    /// <summary>
    /// Fills the stroke's points and colours along the ground, each row offset along its sample's downward normal.
    /// </summary>
    public static void FillVertices(ReadOnlySpan<Vector2> ground, ReadOnlySpan<Vector2> down,
        float px, float widthPx, Color color, float alpha,
        bool startEnd, bool endEnd, Span<Vector2> points, Span<Color> colors)
    {
        int count = ground.Length;
        // compact is a smoothstep: 0 for ranges up to 10 px wide, 1 from 24 px. Narrow ranges
        // therefore get a thinner band, a weaker keyline and no tint.
        float compact = Smooth((widthPx - 10f) / (24f - 10f));
        float lift = 0.5f + 0.5f * compact;
        // A width of 34 px gives a tint scale of 0.5. A width of 5 px gives 0.07, which is raised
        // to the 0.2 floor.
        float tintScale = Math.Clamp(widthPx / FullTintWidthPx, MinTintScale, 1f);
        // Row offsets scale with px. At lift 1 and px 1 they are between 2.5, end 3.5 and edge 5.
        // At lift 0.5 they are 1, 2 and 2.5.
        float outer = FeatherPx * px, between = (3 * lift - 0.5f) * px, end = (3 * lift + 0.5f) * px;
        float edge = 5 * lift * px, past = edge + TintPx * tintScale * px;
        // The Rec. 709 luminance weights give 0 for colours at or below 0.45 and 1 at or above
        // 0.7.
        float weight = Math.Clamp(
            (0.2126f * color.R + 0.7152f * color.G + 0.0722f * color.B - LightLuminanceStart)
            / (LightLuminanceEnd - LightLuminanceStart), 0f, 1f);
        // The white lift runs from 0.2 on dark colours to 0.45 on light ones.
        Color edgeLine = new Color(color.Lerp(Colors.White, EdgeLift + (LightEdgeLift - EdgeLift) * weight), alpha);
        Color solid = new Color(color, alpha), clearEdge = new Color(edgeLine, 0);
        // The shade runs from 0.45 to 0.7 with luminance.
        Color stroke = color.Lerp(Keyline, TintShade + 0.25f * weight);
        // halo's alpha is zero while compact is zero, so the tint vanishes on ranges 10 px wide or
        // narrower.
        Color halo = new Color(stroke, TintAlpha * alpha * compact), shaded = new Color(stroke, 0);
        // The keyline keeps 40% of its ink on the narrowest ranges and reaches full ink at 24 px.
        Color hollow = new Color(Keyline, ShadowAlpha * alpha * (NarrowKeylineShare + (1 - NarrowKeylineShare) * compact));
        for (int k = 0; k < count; k++)
        {
            Vector2 at = ground[k], normal = down[k];
            int j = k * RowsPerSample;
            // The feather outside the ground, then the lit edge line on the ground itself.
            points[j] = at - normal * outer;
            points[j + 1] = at;
            // Below it the solid band, the keyline, and the tint fading out.
            points[j + 2] = at + normal * between;
            points[j + 3] = at + normal * end;
            points[j + 4] = at + normal * edge;
            points[j + 5] = at + normal * past;
            // The outer feather and the tint's last row are transparent, so both edges blend
            // rather than cut off.
            colors[j] = clearEdge;
            colors[j + 1] = edgeLine;
            colors[j + 2] = solid;
            colors[j + 3] = hollow;
            colors[j + 4] = halo;
            colors[j + 5] = shaded;
        }
        // The tint fades out toward each end the range has.
        float fadeBy = EndFadePx * px;
        if (startEnd) FadeTintFromEnd(ground, colors, 0, 1, fadeBy);
        if (endEnd) FadeTintFromEnd(ground, colors, count - 1, -1, fadeBy);
        // The end ticks fade in as the range widens.
        float ticks = Smooth((widthPx - TickFadeStartPx) / (TickFadeEndPx - TickFadeStartPx));
        Color stamp = new Color(color, alpha * ticks);
        Color stampEdge = new Color(Keyline, ShadowAlpha * alpha * ticks);
        float foot = edge + TickFootPx * px;
        int v = count * RowsPerSample;
        // The stroke needs at least one sample, since down[0] and ground[count - 1] are read here.
        Tick(ground, down[0], 0, 1, px, foot, stamp, stampEdge, ticks > 0 && startEnd, points, colors, v);
        Tick(ground, down[count - 1], count - 1, -1, px, foot, stamp, stampEdge, ticks > 0 && endEnd, points, colors, v + TickVertices);
    }

    /// <summary>Smoothstep over [0, 1].</summary>
    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Writes one end tick: a dark outline quad with the tick's own quad over it, rising above the ground and reaching
    /// down to "foot". A hidden tick puts every vertex on the ground at zero alpha, so the fixed indices never draw
    /// stale geometry.
    /// </summary>
    private static void Tick(ReadOnlySpan<Vector2> ground, Vector2 down, int from, int toward,
        float px, float foot, Color solid, Color dark, bool shown, Span<Vector2> points, Span<Color> colors, int v)
    {
        Vector2 corner = ground[from];
        if (!shown)
        {
            Color clear = new Color(solid, 0);
            for (int i = 0; i < TickVertices; i++)
            {
                points[v + i] = corner;
                colors[v + i] = clear;
            }
            return;
        }
        Vector2 tip = Along(ground, from, toward, TickWidthPx * px);
        Vector2 nose = tip - corner;
        float span = nose.Length();
        // If the ground is too short to give a direction, the perpendicular of down is used
        // instead, flipped by toward so it points into the range.
        nose = span > 1e-12f ? nose / span : new Vector2(-down.Y, down.X) * toward;
        float vein = KeylinePx * px;
        // The outline is one keyline wider on each side and one keyline taller than the tick, but
        // shares its foot, so the outline shows only at the sides and top.
        Vector2 outer = corner - nose * vein, innerFrom = tip + nose * vein;
        Vector2 start = down * foot;
        Vector2 rise = -down * (TickRisePx * px);
        Vector2 lift = rise - down * vein;
        // The first four vertices are the outline and the last four the tick, matching the quad
        // order in FillIndices.
        points[v] = outer + lift;
        points[v + 1] = outer + start;
        points[v + 2] = innerFrom + lift;
        points[v + 3] = innerFrom + start;
        points[v + 4] = corner + rise;
        points[v + 5] = corner + start;
        points[v + 6] = tip + rise;
        points[v + 7] = tip + start;
        for (int i = 0; i < 4; i++)
            colors[v + i] = dark;
        for (int i = 4; i < TickVertices; i++)
            colors[v + i] = solid;
    }

    /// <summary>The point this far along the ground from a sample, walking toward the other end; the last sample if the ground runs out first.</summary>
    private static Vector2 Along(ReadOnlySpan<Vector2> ground, int from, int toward, float distance)
    {
        Vector2 at = ground[from];
        // Whole segments are subtracted from the distance until one is long enough to hold the
        // rest.
        for (int k = from + toward; k >= 0 && k < ground.Length; k += toward)
        {
            Vector2 next = ground[k];
            float step = at.DistanceTo(next);
            if (step >= distance)
                return step > 0 ? at + (next - at) * (distance / step) : at;
            distance -= step;
            at = next;
        }
        return at;
    }

    public static void Submit(Rid item, ReadOnlySpan<int> indices, ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors)
    {
        RenderingServer.CanvasItemAddTriangleArray(item, indices.ToArray(), points.ToArray(), colors.ToArray());
    }

    private static int Band(Span<int> indices, int i, int b, int n, int top, int bottom)
        => Quad(indices, i, b + top, b + bottom, n + top, n + bottom);

    private static int Quad(Span<int> indices, int i, int a, int b, int c, int d)
    {
        // The quad is split into triangles (a, b, c) and (c, b, d), sharing the b–c diagonal.
        indices[i] = a;
        indices[i + 1] = b;
        indices[i + 2] = c;
        indices[i + 3] = c;
        indices[i + 4] = b;
        indices[i + 5] = d;
        return i + 6;
    }
}
