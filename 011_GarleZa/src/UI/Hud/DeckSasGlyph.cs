using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.UI.Hud
{
    // The one stencil drawn for each SAS hold mode, so every place that shows a mode
    // agrees on which shape is which.
    public static class DeckSasGlyph
    {
        /// <summary>
        /// Every mode has its own stencil here, and DeckSasRow scales it from its slot.
        /// </summary>
        public static Color ColorOf(SasHoldMode mode) => (Color)SasModeStyle.ColorOf(mode);

        public static string WordOf(SasHoldMode mode) =>
            mode == SasHoldMode.Off ? Loc.T("HOLD") : SasModeStyle.LabelOf(mode);

        public static void Draw(CanvasItem item, Vector2 c, float r, SasHoldMode mode, Color color, float width)
        {
            // Outward ticks start on the ring, so a full-radius glyph reaches r + 0.75r. For
            // example, r = 10 reaches 17.5 from the centre.
            float notch = r * 0.75f;
            switch (mode)
            {
                case SasHoldMode.Hold:
                    Ring(item, c, r, color, width);
                    Dot(item, c, width, color);
                    // Y grows downward, so -90° points straight up, 0° right and 180° left.
                    Line(item, c, r, notch, -90f, color, width);
                    Line(item, c, r, notch, 180f, color, width);
                    Line(item, c, r, notch, 0f, color, width);
                    break;
                case SasHoldMode.Prograde:
                    Ring(item, c, r, color, width);
                    Cross(item, c, r * 0.7f, color, width);
                    Line(item, c, r, notch, -90f, color, width);
                    break;
                case SasHoldMode.SailAccelerate:
                    Ring(item, c, r, color, width);
                    Dot(item, c, width, color);
                    // These four passes give 45, 135, 225 and 315°, the diagonals.
                    for (int degrees = 45; degrees < 360; degrees += 90) Line(item, c, r, notch, degrees, color, width);
                    break;
                case SasHoldMode.SailBrake:
                    Ring(item, c, r, color, width);
                    for (int degrees = 45; degrees < 360; degrees += 90) Inward(item, c, r, r * 0.55f, degrees, color, width);
                    break;
                case SasHoldMode.RadialIn:
                    Ring(item, c, r * 0.8f, color, width);
                    Dot(item, c, width, color);
                    for (int degrees = 0; degrees < 360; degrees += 90) Line(item, c, r * 0.8f, notch, degrees, color, width);
                    break;
                case SasHoldMode.RadialOut:
                    Ring(item, c, r * 0.8f, color, width);
                    Cross(item, c, r * 0.55f, color, width);
                    for (int degrees = 45; degrees < 360; degrees += 90) Line(item, c, r * 0.8f, notch * 0.8f, degrees, color, width);
                    break;
                case SasHoldMode.Target:
                case SasHoldMode.AntiTarget:
                    Diamond(item, c, r, color, width);
                    Dot(item, c, width, color);
                    // Anti-target differs from target only by this top tick.
                    if (mode == SasHoldMode.AntiTarget) Line(item, c, r, notch, -90f, color, width);
                    break;
                case SasHoldMode.Maneuver:
                    Ring(item, c, r, color, width);
                    Chevron(item, c, r * 0.55f, true, color, width);
                    break;
                case SasHoldMode.Node:
#if GARLEZA_OTHER_VERSION // another version's hold: this version's SAS offers no anti-maneuver mode
                case SasHoldMode.AntiManeuver:
#endif
                    Ring(item, c, r, color, width);
                    // The chevron points up for Node and down for AntiManeuver.
                    Chevron(item, c, r * 0.55f, mode == SasHoldMode.Node, color, width);
                    break;
                default:
                    // Any mode not listed gets a plain square whose half-side is 0.62r.
                    float box = r * 0.62f;
                    item.DrawRect(new Rect2(c - new Vector2(box, box), new Vector2(2f * box, 2f * box)), color, false, width);
                    break;
            }
        }

        /// <summary>
        /// These buffers are refilled on every call so drawing allocates nothing. Their contents
        /// hold only until the next Diamond or Chevron call.
        /// </summary>
        static readonly Vector2[] DiamondPoints = new Vector2[5];
        static readonly Vector2[] ChevronPoints = new Vector2[3];

        static void Ring(CanvasItem item, Vector2 c, float r, Color color, float width) =>
            item.DrawArc(c, r, 0f, Mathf.Tau, 20, color, width, true);

        static void Dot(CanvasItem item, Vector2 c, float width, Color color) =>
            item.DrawCircle(c, Mathf.Max(width, 1f), color);

        static Vector2 Dir(float degrees)
        {
            float radians = Mathf.DegToRad(degrees);
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        static void Line(CanvasItem item, Vector2 c, float r, float length, float degrees, Color color, float width)
        {
            Vector2 d = Dir(degrees);
            item.DrawLine(c + d * r, c + d * (r + length), color, width, true);
        }

        static void Inward(CanvasItem item, Vector2 c, float r, float length, float degrees, Color color, float width)
        {
            Vector2 d = Dir(degrees);
            item.DrawLine(c + d * r, c + d * (r - length), color, width, true);
        }

        static void Cross(CanvasItem item, Vector2 c, float arm, Color color, float width)
        {
            // 0.7071 ≈ 1/√2, which puts each end at distance arm from the centre. For example, arm
            // 7 gives f ≈ 4.95.
            float f = arm * 0.7071f;
            item.DrawLine(c + new Vector2(-f, -f), c + new Vector2(f, f), color, width, true);
            item.DrawLine(c + new Vector2(-f, f), c + new Vector2(f, -f), color, width, true);
        }

        static void Diamond(CanvasItem item, Vector2 c, float r, Color color, float width)
        {
            DiamondPoints[0] = c + new Vector2(0f, -r); // peak
            DiamondPoints[1] = c + new Vector2(r, 0f);  // right corner
            DiamondPoints[2] = c + new Vector2(0f, r);  // foot
            DiamondPoints[3] = c + new Vector2(-r, 0f); // left corner
            // The peak is repeated because a polyline does not close itself.
            DiamondPoints[4] = DiamondPoints[0];        // back round to the peak
            item.DrawPolyline(DiamondPoints, color, width, true);
        }

        static void Chevron(CanvasItem item, Vector2 c, float s, bool up, Color color, float width)
        {
            // With up, the arms sit below the centre and the notch above, so the tip points up.
            float dir = up ? 1f : -1f;
            ChevronPoints[0] = c + new Vector2(-s, dir * s * 0.5f); // arm
            ChevronPoints[1] = c + new Vector2(0f, -dir * s * 0.5f); // notch
            ChevronPoints[2] = c + new Vector2(s, dir * s * 0.5f);  // arm
            item.DrawPolyline(ChevronPoints, color, width, true);
        }
    }
}
