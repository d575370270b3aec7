namespace GarleZa.Core.Audio;

/// <summary>
/// Realtime/scene debounce around the pure selector. Entry into launch/re-entry uses
/// the conventional one-quarter-second ascent gate; all other transitions keep 0.75 s.
/// </summary>
public sealed class MusicPhase
{
    /// <summary>500 Pa is the conventional upper-atmosphere entry boundary. A named
    /// constant rather than a body-derived measurement, so re-entry detection is
    /// body-portable.</summary>
    public const double EntryPressure = 500.0;
    /// <summary>
    /// Vertical speed must exceed this in magnitude to count as climbing or descending; anything
    /// within ±5 falls through to Surface.
    /// </summary>
    private const double MovingSpeed = 5.0;
    private const double StableSeconds = 0.75;
    private const double AscentEntrySeconds = 0.25;

    public MusicCue Current { get; private set; } = MusicCue.Surface;
    private MusicCue _candidate;
    private double _candidateSeconds;

    public void Reset(MusicCue cue) { Current = _candidate = cue; _candidateSeconds = 0.0; }

    public MusicCue Update(MusicCue candidate, double realSeconds)
    {
        // A new candidate restarts the timer, so a cue must be proposed unbroken for its whole
        // window; candidates that alternate never switch.
        if (candidate != _candidate)
        {
            _candidate = candidate;
            _candidateSeconds = 0.0;
        }
        // A NaN, infinite or negative step adds no time, but a changed candidate has already reset
        // the timer above.
        if (!double.IsFinite(realSeconds) || realSeconds < 0.0) return Current;
        _candidateSeconds += realSeconds;
        // Launch and Re-entry switch after 0.25 s, every other cue after 0.75 s.
        bool ascent = candidate == MusicCue.Launch || candidate == MusicCue.Reentry;
        double required = ascent ? AscentEntrySeconds : StableSeconds;
        if (_candidateSeconds >= required) Current = candidate;
        return Current;
    }

    /// <summary>
    /// Classifies switching priority. Body-specific atmosphere height is preferred over
    /// root altitude so much-taller jovian atmospheres and mono-atmosphere are handled
    /// without per-body constants or runtime probing.
    /// </summary>
    public static MusicCue Classify(in MusicFlightSample sample)
    {
        // With no AtmosphereAltitude the plain Altitude stands in.
        double measuredAirborn = sample.AtmosphereAltitude ?? sample.Altitude;
        if (!sample.HasVessel || sample.Landed) return MusicCue.Surface;
        // Order sets priority: a fast descent at 500 Pa or more is Re-entry even below
        // ApproachHeight.
        if (sample.VerticalSpeed < -MovingSpeed && sample.DynamicPressure >= EntryPressure) return MusicCue.Reentry;
        if (sample.VerticalSpeed < -MovingSpeed && sample.Altitude < sample.ApproachHeight) return MusicCue.Landing;
        if (sample.RootBody || (sample.Escaping && measuredAirborn > sample.AtmosphereTop)) return MusicCue.DeepSpace;
        if (measuredAirborn > sample.AtmosphereTop && sample.Altitude > sample.ApproachHeight) return MusicCue.Orbit;
        return sample.VerticalSpeed > MovingSpeed ? MusicCue.Launch
             : sample.VerticalSpeed < -MovingSpeed ? MusicCue.Landing
             : MusicCue.Surface;
    }
}
