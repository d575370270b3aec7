using System;
using System.Collections.Generic;
using System.Numerics;

namespace GarleZa.UI;

/// Shared program-block geometry: outlines with a notch tab, at a given scale.
public static class ProgramBlockGeometry
{
    /// <summary>
    /// Logical sizes at scale 1; Metrics.At rounds each one to the active scale.
    /// </summary>
    public const float TabOffset = 14f;
    public const float TabWidth = 22f;
    /// Depth of the notch bulge below a block edge.
    public const float TabDepth = 5f;
    public const float CornerRadius = 5f;
    public const float ArmWidth = 16f;
    public const float BarHeight = 24f;
    public const float FooterHeight = 18f;
    public const float CommandHeight = 40f;
    public const float ShadeDepth = 2f;
    public const float PreviewMouthHeight = 12f;
    public const float TextInset = 10f;
    public const float RowPadding = 4f;
    public const float WellInset = 4f;
    public const float StackGap = 0f;
    public const int TabSegments = 12;
    public const int CornerSegments = 4;
    /// <summary>
    /// Fraction of the tab width at each end over which the notch eases to full depth.
    /// </summary>
    private const float TabRamp = 0.3f;

    /// Scales a logical size and rounds it to a whole pixel, never below one.
    public static float Px(float logical, float scale) =>
        MathF.Max(1f, MathF.Round(logical * scale));

    /// Notch depth profile over t in [0, 1], easing in and out over the ramp.
    public static float TabProfile(float t) => SmoothStep(t / TabRamp) * SmoothStep((1f - t) / TabRamp);

    /// <summary>
    /// Clamping keeps TabProfile at 0 at both ends and at 1 for t between 0.3 and 0.7. Example: t =
    /// 0.15 gives 0.5.
    /// </summary>
    private static float SmoothStep(float x)
    {
        float a = Math.Clamp(x, 0f, 1f);
        return a * a * (3f - 2f * a);
    }

    /// A command block outline with a top notch and an optional bottom tab;
    /// the top and bottom corners may be left square.
    public static void Command(List<Vector2> points, in Metrics m, float width, float height, float lift, bool bottomTab,
        bool roundTop = true, bool roundBottom = true)
    {
        points.Clear();
        // The lift is taken off the bottom, so the outline ends at height minus lift.
        float bound = height - lift;
        // Capped at half the shorter side so opposite corners never overlap. Example: width 30,
        // bound 6 gives a radius of min(Radius, 3).
        float radius = Math.Min(m.Radius, Math.Min(width, bound) * .5f);
        float topCornerRadius = roundTop ? radius : 0f;
        float bottomCornerRadius = roundBottom ? radius : 0f;
        // The notches are dropped when the block is too narrow or no deeper than the notch plus
        // one pixel.
        bool tabs = FitsTab(m, width, radius) && bound > m.TabDepth + 1f;
        // With y down, the outline runs clockwise from the top-left corner. The top notch dips
        // into the block, and the bottom tab hangs below bound.
        Arc(points, topCornerRadius, topCornerRadius, topCornerRadius, MathF.PI, MathF.PI * 1.5f);
        if (tabs) Tab(points, m, m.TabOffset, 0f, true);
        Arc(points, width - topCornerRadius, topCornerRadius, topCornerRadius, MathF.PI * 1.5f, MathF.PI * 2f);
        Arc(points, width - bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, 0f, MathF.PI * .5f);
        // The bottom edge runs right to left, so the tab is emitted in reverse.
        if (tabs && bottomTab) Tab(points, m, m.TabOffset, bound, false);
        Arc(points, bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, MathF.PI * .5f, MathF.PI);
        Close(points);
    }

    /// <summary>
    /// An inner rounded rectangle inset by Well on each side. It starts below the notch depth so it
    /// clears the top notch.
    /// </summary>
    public static void Well(List<Vector2> points, in Metrics m, float width, float height, float lift)
    {
        points.Clear();
        float leftInset = m.Well;
        float rightInset = width - m.Well;
        // Example: TabDepth 5 and Well 4 give 5 + ceil(2) = 7.
        float topInset = m.TabDepth + MathF.Ceiling(m.Well * .5f);
        float bottomInset = height - lift - m.Well;
        float radius = Math.Min(m.Radius, Math.Min(rightInset - leftInset, bottomInset - topInset) * .5f);
        // When the insets leave no room, the list is left empty.
        if (radius <= 0f) return;
        Arc(points, leftInset + radius, topInset + radius, radius, MathF.PI, MathF.PI * 1.5f);
        Arc(points, rightInset - radius, topInset + radius, radius, MathF.PI * 1.5f, MathF.PI * 2f);
        Arc(points, rightInset - radius, bottomInset - radius, radius, 0f, MathF.PI * .5f);
        Arc(points, leftInset + radius, bottomInset - radius, radius, MathF.PI * .5f, MathF.PI);
        Close(points);
    }

    /// A hat block outline without a top notch; optionally rounded at the bottom.
    public static void Hat(List<Vector2> points, in Metrics m, float width, float height, float lift, bool roundBottom = true)
    {
        points.Clear();
        float bound = height - lift;
        float radius = Math.Min(m.Radius, Math.Min(width, bound) * .5f);
        float bottomCornerRadius = roundBottom ? radius : 0f;
        Arc(points, radius, radius, radius, MathF.PI, MathF.PI * 1.5f);
        Arc(points, width - radius, radius, radius, MathF.PI * 1.5f, MathF.PI * 2f);
        Arc(points, width - bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, 0f, MathF.PI * .5f);
        // Unlike Command, there is no check that the body is deeper than the tab.
        if (FitsTab(m, width, radius))
            Tab(points, m, m.TabOffset, bound, false);
        Arc(points, bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, MathF.PI * .5f, MathF.PI);
        Close(points);
    }

    /// A flow block outline: a command outline with each mouth cut in from the right edge down to
    /// the arm. Live mouths hold blocks, so their top edge carries the tab the inner stack hangs
    /// from and their bottom edge the notch its last block fits; a preview mouth is a plain cut.
    public static void Flow(List<Vector2> points, in Metrics m, float width, float height, float lift,
        ReadOnlySpan<Mouth> mouths, bool live, bool roundTop = true, bool roundBottom = true)
    {
        points.Clear();
        float bound = height - lift;
        float radius = Math.Min(m.Radius, Math.Min(width, bound) * .5f);
        float topCornerRadius = roundTop ? radius : 0f;
        float bottomCornerRadius = roundBottom ? radius : 0f;
        bool tabs = FitsTab(m, width, radius);
        Arc(points, topCornerRadius, topCornerRadius, topCornerRadius, MathF.PI, MathF.PI * 1.5f);
        if (tabs) Tab(points, m, m.TabOffset, 0f, true);
        Arc(points, width - topCornerRadius, topCornerRadius, topCornerRadius, MathF.PI * 1.5f, MathF.PI * 2f);
        foreach (Mouth mouth in mouths)
        {
            // The cut runs right to left along the mouth's top, down the arm and back right along
            // its bottom, so the tab above it is emitted in reverse.
            bool mouthTabs = live && width - mouth.Left >= m.TabOffset + m.TabWidth;
            Add(points, new Vector2(width, mouth.Top));
            if (mouthTabs) Tab(points, m, mouth.Left + m.TabOffset, mouth.Top, false);
            Add(points, new Vector2(mouth.Left, mouth.Top));
            Add(points, new Vector2(mouth.Left, mouth.Bottom));
            if (mouthTabs) Tab(points, m, mouth.Left + m.TabOffset, mouth.Bottom, true);
            Add(points, new Vector2(width, mouth.Bottom));
        }
        Arc(points, width - bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, 0f, MathF.PI * .5f);
        if (tabs) Tab(points, m, m.TabOffset, bound, false);
        Arc(points, bottomCornerRadius, bound - bottomCornerRadius, bottomCornerRadius, MathF.PI * .5f, MathF.PI);
        Close(points);
    }

    /// The preview opening of a block body: its left inset, top and bottom.
    public readonly record struct Mouth(float Left, float Top, float Bottom);

    public static Mouth PreviewMouth(in Metrics m, float height)
    {
        // The footer is capped at 40% and the shade at 20% of the height, so the mouth stays
        // inside short blocks. Example: height 40 at scale 1 gives a top of 16 and a bottom of 24.
        float footer = Math.Min(m.Footer, height * .4f);
        float shade = Math.Min(m.PreviewMouth, height * .2f);
        return new Mouth(m.Arm, height - footer - shade, height - footer);
    }

    /// True when a block of this outer width can hold a notch plus its
    /// corner radius.
    private static bool FitsTab(Metrics m, float width, float radius) =>
        width >= m.TabOffset + m.TabWidth + radius;

    /// Appends the notch profile along a horizontal edge at the baseline,
    /// left to right or back.
    private static void Tab(List<Vector2> points, Metrics m, float left, float baseline, bool leftToRight)
    {
        // Emits TabSegments + 1 points including both ends. Add drops the ones that meet the
        // corner arcs.
        for (int i = 0; i <= TabSegments; i++)
        {
            float u = i / (float)TabSegments;
            if (!leftToRight) u = 1f - u;
            Add(points, new Vector2(left + u * m.TabWidth, baseline + m.TabDepth * TabProfile(u)));
        }
    }

    private static void Arc(List<Vector2> points, float cx, float cy, float radius, float from, float to)
    {
        // A near-zero radius collapses to one point, which gives a square corner.
        if (radius <= .01f) { Add(points, new Vector2(cx, cy)); return; }
        for (int i = 0; i <= CornerSegments; i++)
        {
            float angle = from + (to - from) * i / CornerSegments;
            Add(points, new Vector2(cx + radius * MathF.Cos(angle), cy + radius * MathF.Sin(angle)));
        }
    }

    private static void Add(List<Vector2> points, Vector2 point)
    {
        // Points within 0.1 px of the previous one are skipped, so shared arc and tab endpoints
        // appear once.
        if (points.Count > 0 && Vector2.DistanceSquared(points[^1], point) < .01f) return;
        points.Add(point);
    }

    /// <summary>
    /// Drops trailing points that repeat the first one and always keeps at least two points.
    /// </summary>
    private static void Close(List<Vector2> points)
    {
        while (points.Count > 2 && Vector2.DistanceSquared(points[^1], points[0]) < .01f) points.RemoveAt(points.Count - 1);
    }

    /// Every scale-dependent geometry size of the block chrome, each rounded
    /// to a whole pixel.
    public readonly record struct Metrics(
        float TabOffset,
        float TabWidth,
        float TabDepth,
        float Radius,
        float Arm,
        float Bar,
        float Shade,
        float PreviewMouth,
        float Well,
        float Footer)
    {
        /// <summary>
        /// Every field is at least 1 because Px never returns less than one.
        /// </summary>
        public static Metrics At(float scale) => new(
            Px(ProgramBlockGeometry.TabOffset, scale),
            Px(ProgramBlockGeometry.TabWidth, scale),
            Px(ProgramBlockGeometry.TabDepth, scale),
            Px(CornerRadius, scale),
            Px(ArmWidth, scale),
            Px(BarHeight, scale),
            Px(ShadeDepth, scale),
            Px(PreviewMouthHeight, scale),
            Px(WellInset, scale),
            Px(FooterHeight, scale)
        );
    }
}

/// Tab strip sizing: shrinks inset and separation so the tab labels fit.
public static class TabStripFit
{
    public static (float Inset, float Separation) Fit(
        float textWidth,
        int tabCount,
        float available,
        float inset,
        float separation,
        float minInset,
        float minSeparation)
    {
        // With no tabs or no space, the preferred values are returned unchanged.
        if (tabCount <= 0 || available <= 0f) return (inset, separation);
        // Minimums are capped at the preferred values, so the result never exceeds the preferred
        // spacing.
        minInset = Math.Min(minInset, inset);
        minSeparation = Math.Min(minSeparation, separation);
        int gaps = Math.Max(0, tabCount - 1);

        // The preferred design already fits.
        float preferred = inset * 2f * tabCount + separation * gaps;
        if (textWidth + preferred <= available) return (inset, separation);

        float floor = minInset * 2f * tabCount + minSeparation * gaps;
        float room = available - textWidth;
        // The second test also prevents a zero divisor when the minimums equal the preferred
        // values.
        if (room <= floor || preferred <= floor) return (minInset, minSeparation);
        // Example: text 300, 4 tabs, available 370, inset 10/min 4, separation 8/min 2. Preferred
        // is 104 and floor is 38, so t = 32/66. This yields inset 6 and separation 4.
        float t = (room - floor) / (preferred - floor);
        // Flooring yields whole pixels that never exceed the interpolated size, so the fit still
        // holds.
        return (Floor(minInset + (inset - minInset) * t), Floor(minSeparation + (separation - minSeparation) * t));
    }

    private static float Floor(float value) => MathF.Floor(value);
}
