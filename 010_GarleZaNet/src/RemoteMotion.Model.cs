using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>The largest acceleration extrapolated from two arrivals.</summary>
    public const double MaxExtrapolatedAccel = 120;
    /// <summary>How fast the playback lag may move toward its target, in seconds per second.</summary>
    public const double DelaySlewRate = 0.10;
    /// <summary>How fast the remembered lateness peak decays, in seconds per second.</summary>
    public const double LatenessDecayRate = 0.05;
    /// <summary>How many arrivals are kept.</summary>
    public const int Capacity = 32;

    /// <summary>Time constant with which the simulated lag follows the playback lag.</summary>
    public const double DelayRescaleSeconds = 0.30;
    /// <summary>
    /// A new record farther than this (plus 60 × gap²) from the predicted position starts a new
    /// history. A shape shift larger than this is refused.
    /// </summary>
    public const double DiscontinuityMetres = 1000.0;

    /// <summary>
    /// One stored arrival. Rails is null off rails, and ClockRate is NaN when the owner's rate was
    /// not plausible.
    /// </summary>
    private struct Record
    {
        public double Time;
        public PreciseVec2 Position;
        public Vec2D Velocity;
        public double Angle;
        public double AngularVelocity;
        public string? AnchorId;
        public Vec2D AnchorRel;
        public Vec2D AnchorRelVel;
        public RailsState? Rails;
        public double ClockRate;
    }
}
