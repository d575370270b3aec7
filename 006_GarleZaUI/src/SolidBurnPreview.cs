/*
 * Draws a solid motor's thrust-over-time curve as a gradient-filled area under a polyline, over a
 * grid with axis labels. Show stores a profile and queues a redraw, and _Draw maps each sample's
 * time onto 0 to BurnSeconds horizontally and its thrust onto 0 to AxisCeiling(peak) vertically.
 * EnsureBuffers keeps the point, fill, colour and index arrays sized to the sample count, so
 * frames with an unchanged count reuse them. SummaryText formats burn time, peak and average
 * thrust for display elsewhere.
 */
using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Rocket;

namespace GarleZa.UI
{
    /// <summary>Thrust-time curve for a solid motor.
    /// Informational, so it ignores the mouse.</summary>
    [Godot.ScriptPathAttribute("res://scripts/ui/SolidBurnPreview.cs")]
    public partial class SolidBurnPreview : Godot.Control
    {
        /// <summary>
        /// Unscaled minimum height; the constructor passes it through AppTheme.S.
        /// </summary>
        private const float ChartHeight = 96f;
        private const int GridDivisions = 4;
        /// <summary>
        /// Multiplies the hairline colour's alpha, so grid lines draw at a quarter of its opacity.
        /// </summary>
        private const float GridEdgeFraction = 0.25f;

        private SolidBurnProfile _profile;

        // Reused across frames.
        private Vector2[] _points = Array.Empty<Vector2>();
        private Vector2[] _fill = Array.Empty<Vector2>();
        private Color[] _fillColors = Array.Empty<Color>();
        private int[] _indices = Array.Empty<int>();

        public SolidBurnPreview()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            CustomMinimumSize = new Vector2(0, AppTheme.S(ChartHeight));
        }

        public void Show(SolidBurnProfile profile)
        {
            // Only identity is compared, so passing the same instance again queues no redraw even
            // if its samples changed.
            if (ReferenceEquals(profile, _profile)) return;
            _profile = profile;
            QueueRedraw();
        }

        public static string SummaryText(SolidBurnProfile profile) =>
            Loc.F("Burn {0} · Peak {1} · Avg {2}",
                  Seconds(profile.BurnSeconds),
                  Kn(profile.PeakThrustNewtons),
                  Kn(profile.AverageThrustNewtons));

        public override void _Notification(int what)
        {
            if (what == NotificationResized || what == NotificationThemeChanged)
                QueueRedraw();
            base._Notification(what);
        }

        public override void _Draw()
        {
            var p = _profile;
            // At least two samples are needed to form one segment; with zero, EnsureBuffers would
            // compute a negative index array length.
            if (p is null || p.Samples is null || p.Samples.Count < 2) return;

            var font = AppTheme.MonoFont;
            int labelSize = AppTheme.FontSize(11);
            float pad = AppTheme.S(4f);

            float yMax = (float)SolidBurnProfile.AxisCeiling(p.PeakThrustNewtons);
            string yLabel = Kn(yMax);
            float yLabelW = font.GetStringSize(yLabel, HorizontalAlignment.Left, -1f, labelSize).X;

            // The x axis runs 0 → BurnSeconds.
            float left = yLabelW + pad * 2;
            float right = Size.X - 1f;
            // Half a label height of room keeps the top thrust label, drawn around this line, from
            // being clipped.
            float top = pad + labelSize * 0.5f;
            // Reserves a label line plus padding below the plot for the time labels.
            float bottom = Size.Y - labelSize - pad * 2;

            // Skips drawing when the plot area is under 8 px in either direction.
            if (right - left < 8f || bottom - top < 8f) return;
            // Clamped so a zero burn time cannot divide by zero in XOf.
            double tMax = Math.Max(p.BurnSeconds, 1e-6);

            var edge = AppTheme.WithA(AppTheme.Hairline, AppTheme.Hairline.A * GridEdgeFraction);
            for (int i = 0; i <= GridDivisions; i++)
            {
                // Rounding and then adding 0.5 centres each 1 px line on a pixel row. With i
                // running 0 to 4, five lines are drawn each way, including both edges.
                float y = Mathf.Round(top + (bottom - top) * i / GridDivisions) + 0.5f;
                DrawLine(new Vector2(left, y), new Vector2(right, y), edge, 1f);
                float x = Mathf.Round(left + (right - left) * i / GridDivisions) + 0.5f;
                DrawLine(new Vector2(x, top), new Vector2(x, bottom), edge, 1f);
            }

            int n = p.Samples.Count;
            EnsureBuffers(n);

            var stroke = AppTheme.Accent;
            var fillTop = AppTheme.WithA(AppTheme.Accent, 0.24f);
            var fillBottom = AppTheme.WithA(AppTheme.Accent, 0.03f);

            for (int i = 0; i < n; i++)
            {
                var s = p.Samples[i];
                var pt = new Vector2(XOf(s.TimeSeconds), YOf(s.ThrustNewtons));
                _points[i] = pt;
                // Each sample gives two fill vertices: the even one on the curve and the odd one
                // on the baseline, coloured fillTop and fillBottom so the fill fades downward.
                _fill[i * 2] = pt;
                _fill[i * 2 + 1] = new Vector2(pt.X, bottom);
                _fillColors[i * 2] = fillTop;
                _fillColors[i * 2 + 1] = fillBottom;
            }

            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), _indices, _fill, _fillColors);
            DrawPolyline(_points, stroke, AppTheme.S(1.5f), true);

            Color dim = AppTheme.TextDim;
            DrawRightLabel(yLabel, left - pad, top + labelSize * 0.35f, AppTheme.TextSecondary);
            DrawRightLabel("0", left - pad, bottom + labelSize * 0.35f, dim);
            float baselineY = Size.Y - pad;
            DrawString(font, new Vector2(left, baselineY), "0 s", HorizontalAlignment.Left, -1f, labelSize, dim);
            DrawRightLabel(Seconds(tMax), right, baselineY, AppTheme.TextSecondary);

            // Example: with left 30, right 230 and tMax 2, t = 0.5 maps to 30 + 0.25 × 200 = 80.
            float XOf(double t) => (float)(left + t / tMax * (right - left));
            // Thrust equal to yMax lands on top and zero lands on bottom.
            float YOf(double n) => (float)(bottom - (n / yMax) * (bottom - top));

            void DrawRightLabel(string text, float x, float y, Color color)
            {
                float w = font.GetStringSize(text, HorizontalAlignment.Left, -1f, labelSize).X;
                DrawString(font, new Vector2(x - w, y), text,
                           HorizontalAlignment.Left, -1f, labelSize, color);
            }
        }

        /// <summary>Pre-bakes the triangle-strip index buffer for a curve of this length.</summary>
        private void EnsureBuffers(int count)
        {
            // The index pattern depends only on the count, so buffers are rebuilt only when the
            // count changes.
            if (_points.Length == count) return;
            _points = new Vector2[count];
            _fill = new Vector2[count * 2];
            _fillColors = new Color[count * 2];
            _indices = new int[(count - 1) * 6];
            for (int i = 0; i < count - 1; i++)
            {
                int t = i * 6, v = i * 2;
                // For samples i and i+1, vertices v and v+2 are on the curve and v+1 and v+3 are
                // on the baseline. The quad between them is split into triangles (v, v+2, v+3) and
                // (v, v+3, v+1), so 3 samples give 12 indices.
                _indices[t] = v; _indices[t + 1] = v + 2; _indices[t + 2] = v + 3;
                _indices[t + 3] = v; _indices[t + 4] = v + 3; _indices[t + 5] = v + 1;
            }
        }

        // Kilonewtons, with one decimal under 10 kN.
        private static string Kn(double newtons)
        {
            double kn = newtons / 1000.0;
            // Example: 8450 N gives "8.5 kN", 8000 N gives "8 kN" because "0.#" drops a zero
            // decimal, and 12600 N gives "13 kN".
            return kn.ToString(kn < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " kN";
        }
        private static string Seconds(double seconds) =>
            seconds.ToString(seconds < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " s";
    }
}
