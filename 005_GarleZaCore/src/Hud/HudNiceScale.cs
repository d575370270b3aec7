using System;

namespace GarleZa.Core.Hud {
    /// <summary>
    /// Rounds gauge anchors up to 1–2–5 decades with hysteresis: an anchor is kept while the value stays within
    /// it and above a fifth of it, so a growing plot doesn't rescale a little each time its range creeps.
    /// </summary>
    public static class HudNiceScale {
        /// <summary>Rounded up to a 1–2–5 decade (at least <paramref name="floor"/>); non-finite returns the floor.</summary>
        public static double Ceiling(double value, double floor = 1) {
            // Values at or below the floor, and NaN, return the floor.
            if (!(value > floor) || !double.IsFinite(value)) {
                return floor;
            }
            // Example: 340 has magnitude 100 and fraction 3.4, and rounds up to 500.
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double fraction = value / magnitude;
            // The tiny tolerances keep values like 200.0000001, from floating-point error, at 200
            // instead of jumping a step.
            if (fraction <= 1.000000001) {
                return magnitude;
            }
            return fraction <= 2.000000001 ? 2 * magnitude : fraction <= 5.000000001 ? 5 * magnitude : 10 * magnitude;
        }

        /// <summary>
        /// <see cref="Ceiling"/> with hysteresis: <paramref name="current"/> is kept while it is at least
        /// <paramref name="floor"/> and <paramref name="value"/> lies between <c>current / 5</c> and
        /// <paramref name="current"/>. Otherwise the anchor is recomputed as the ceiling of
        /// <c>value * 1.25</c>, so plots shrink as well as grow.
        /// </summary>
        public static double Hold(double current, double value, double floor = 1) {
            // A current below the floor, such as an initial 0, is never kept. Example: current 500
            // holds for values from 100 to 500.
            if (current >= floor && value <= current && value >= current / 5) {
                return current;
            }
            // The 1.25 headroom leaves room above the value. Example: value 190 becomes 237.5 and
            // rounds to 500, while 90 against current 500 becomes 112.5 and rounds to 200.
            return Ceiling(value * 1.25, floor);
        }
    }
}
