/*
 * Plots one atmospheric quantity of an AtmosphereColumn against altitude, from zero up to a given
 * top, and marks a selected altitude with a vertical line. Show stores the column, top, quantity
 * code and selection, then queues a redraw. Resizing also queues a redraw. _Draw samples the
 * column evenly, scales the values to fit the plot box, and writes the value range and altitude
 * span underneath.
 */
using System;
using Godot;
using GarleZa;
using GarleZa.Core.Bodies;

namespace GarleZa.UI
{
    /// <summary>Smooth atmosphere curve with the selected altitude.</summary>
    public partial class AtmosphereProfileGraph : Control
    {
        public AtmosphereProfileGraph()
        {
            // The graph ignores the mouse, clips its drawing to its bounds, fills the width and
            // keeps a scaled 180-unit minimum height.
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            CustomMinimumSize = new Vector2(0, AppTheme.S(180f));
        }

        private AtmosphereColumn _column;
        private double _top;
        private int _quantity;
        private double _selectedAltitude;

        /// <summary>
        /// Hides the control when column is null. Quantity 1 selects pressure, 2 selects density,
        /// and anything else selects temperature.
        /// </summary>
        public void Show(AtmosphereColumn column, double top, int quantity, double selectedAltitude)
        {
            _column = column;
            Visible = column != null;
            _top = top;
            _quantity = quantity;
            _selectedAltitude = selectedAltitude;
            QueueRedraw();
        }

        public override void _Notification(int what)
        {
            // The plot geometry comes from Size, so a resize must trigger a fresh _Draw.
            if (what == NotificationResized)
                QueueRedraw();
        }

        public override void _Draw()
        {
            // Nothing is drawn without a column, with a non-positive top, or when the control is
            // narrower than a scaled 100 units.
            if (_column == null || _top <= 0 || Size.X < AppTheme.S(100f))
                return;

            var font = AppTheme.MonoFont;
            int fontSize = AppTheme.FontSize(11);
            float pad = AppTheme.S(8f);
            // The bottom fontSize*3 of height is left free for the two text lines under the plot.
            var plot = new Rect2(pad, pad, Size.X - pad * 2f, Size.Y - fontSize * 3f - pad * 2f);
            const int samples = 129;
            double[] values = new double[samples];
            double min = double.PositiveInfinity, max = double.NegativeInfinity;

            for (int i = 0; i < samples; i++)
            {
                // Samples run from altitude 0 to _top inclusive. With a 100 km top the step is
                // 100000/128, about 781 m.
                var sample = _column.Sample(_top * i / (samples - 1));
                // Pressure and density are plotted as log10, floored at 1e-30 so a zero or
                // negative sample gives -30 rather than negative infinity.
                values[i] = _quantity == 1
                    ? Math.Log10(Math.Max(1e-30, sample.PressurePa))
                    : _quantity == 2
                        ? Math.Log10(Math.Max(1e-30, sample.DensityKgPerM3))
                        : sample.TemperatureK;
                min = Math.Min(min, values[i]);
                max = Math.Max(max, values[i]);
            }

            var points = new Vector2[values.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Points are spaced evenly across the plot, with min at the bottom edge and max at
                // the top. The 1e-12 floor stops a flat profile from dividing by zero and puts
                // every point on the bottom edge.
                points[i] = new Vector2(
                    plot.Position.X + plot.Size.X * i / (points.Length - 1f),
                    plot.End.Y - plot.Size.Y * (float)((values[i] - min) / Math.Max(1e-12, max - min)));
            }

            DrawRect(plot, AppTheme.SurfaceRaised, true);
            DrawPolyline(points, AppTheme.Accent, AppTheme.S(2f), true);
            // The marker sits at selectedAltitude/top of the plot width. Clamping keeps it inside
            // the plot when the selection is below zero or above the top.
            float x = plot.Position.X + plot.Size.X * (float)Math.Clamp(_selectedAltitude / _top, 0, 1);
            DrawLine(new Vector2(x, plot.Position.Y), new Vector2(x, plot.End.Y),
                AppTheme.Warning, AppTheme.S(1f));

            string unit = _quantity == 1 ? Loc.T("Pa (log)") : _quantity == 2 ? Loc.T("kg/m³ (log)") : "K";
            // For the log quantities, min and max are turned back into linear values with 10^x
            // before they are formatted.
            string range = _quantity == 0
                ? Loc.F("{0:G3} to {1:G3} {2}", min, max, unit)
                : Loc.F("{0:G3} to {1:G3} {2}", Math.Pow(10, min), Math.Pow(10, max), unit);
            DrawString(font, new Vector2(pad, plot.End.Y + fontSize + pad), range,
                alignment: HorizontalAlignment.Left, -1, fontSize, AppTheme.TextSecondary);
            DrawString(font, new Vector2(pad, plot.End.Y + fontSize * 2 + pad),
                Loc.F("Altitude: 0 to {0:G4} km", _top / 1000d),
                alignment: HorizontalAlignment.Left, -1, fontSize, AppTheme.TextSecondary);
        }
    }
}
