using System;
namespace GarleZa.Core.Rocket.Blueprint {
    // One shared timing for a cargo bay door's travel across its limits.
    public static class CargoBayDoorTiming {
        public const double DefaultSeconds = 2.2;
        /// <summary>
        /// Clamp doesn't apply the slider bounds: 45 passes, 900 becomes 600, and 0 or NaN falls
        /// through to the next source, e.g. Resolve(0, 5) is 5.
        /// </summary>
        public const double SliderMinSeconds = 0.5;
        public const double SliderMaxSeconds = 30;
        // The widest the editable range may ever be stretched to.
        public const double MaxSeconds = 600;
        // Non-finite or non-positive values are not a timing; the rest is
        // capped at MaxSeconds.
        public static double? Clamp(double seconds)
            => double.IsFinite(seconds) && seconds > 0
                ? Math.Min(seconds, MaxSeconds)
                : (double?)null;
        // The placement's own timing where one is set, else the arm part's
        // default, else the shared default.
        public static double Resolve(double? placementSeconds, double? partDefaultSeconds)
            => placementSeconds is double own && Clamp(own) is double clampedOwn
                ? clampedOwn
                : partDefaultSeconds is double part && Clamp(part) is double clamped
                    ? clamped
                    : DefaultSeconds;
        // The slower of the slowest so far and this placement's timing.
        public static double Slowest(double slowestSoFar, double? placementSeconds, double? partDefaultSeconds)
            => Math.Max(slowestSoFar, Resolve(placementSeconds, partDefaultSeconds));
    }
}
