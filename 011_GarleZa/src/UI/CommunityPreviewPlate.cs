/*
 * Draws a card whose colour blends from Top at the upper edge to Bottom at the lower edge, as one
 * polygon with a colour per vertex. Outline walks four quarter-circle arcs clockwise on screen
 * from the top-left corner, and _Draw tints each vertex by its Y over the height.
 */
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>Card with a vertical gradient from <see cref="Top"/> to <see cref="Bottom"/>, drawn with rounded
/// top corners and optionally rounded bottom corners.</summary>
public partial class CommunityPreviewPlate : Control
{
    public Color Top { get; set; }
    public Color Bottom { get; set; }
    public float Radius { get; set; } = 2f;
    public bool RoundBottom { get; set; } = true;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        if (Size.X < 2f || Size.Y < 2f) return;
        // The radius is clamped to half the shorter side, so opposite arcs cannot overlap; e.g. a
        // scaled radius of 12 on a 40×20 card becomes 10.
        float r = Mathf.Clamp(AppTheme.S(Radius), 0f, Mathf.Min(Size.X, Size.Y) * 0.5f);
        Vector2[] polygon = Outline(r);
        var colours = new Color[polygon.Length];
        float height = Mathf.Max(1f, Size.Y);
        for (int i = 0; i < polygon.Length; i++) colours[i] = Top.Lerp(Bottom, polygon[i].Y / height);
        DrawPolygon(polygon, colours, null, null);
    }

    private const int ArcSegments = 8;

    private Vector2[] Outline(float radius)
    {
        float bottom = RoundBottom ? radius : 0f;
        var points = new List<Vector2>(ArcSegments * 4 + 4);
        void Arc(Vector2 centre, float r, float from)
        {
            // A square corner (radius under half a pixel, as with RoundBottom off) adds just its
            // corner point instead of nine points on the arc.
            if (r < 0.5f) { points.Add(centre); return; }
            for (int s = 0; s <= ArcSegments; s++)
            {
                float a = from + Mathf.Pi * 0.5f * s / ArcSegments;
                points.Add(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
        }
        Arc(new Vector2(radius, radius), radius, Mathf.Pi);
        Arc(new Vector2(Size.X - radius, radius), radius, Mathf.Pi * 1.5f);
        Arc(new Vector2(Size.X - bottom, Size.Y - bottom), bottom, 0f);
        Arc(new Vector2(bottom, Size.Y - bottom), bottom, Mathf.Pi * 0.5f);
        return points.ToArray();
    }
}
