using GarleZa.Core.Bodies;

namespace GarleZa.Core.Orbit
{
    /// <summary>
    /// A free departure arc around the parent star before SOI entry.
    /// </summary>
    public sealed record StellarDepartureLeg
    {
        /// <summary>Heliocentric orbital elements at evaluation time.</summary>
        public required KeplerianElements Elements { get; init; }

        /// <summary>Parent star.</summary>
        public required CelestialBody Primary { get; init; }

        /// <summary>True anomaly at first evaluated sample (rad).</summary>
        public required double FromTrueAnomaly { get; init; }

        /// <summary>True anomaly at SOI entry crossing (rad).</summary>
        public required double ToTrueAnomaly { get; init; }

        /// <summary>
        /// Time at which Elements were evaluated. The orbit shape and both true anomalies describe
        /// the arc as of this instant.
        /// </summary>
        public required double EpochEvalTime { get; init; }
    }
}
