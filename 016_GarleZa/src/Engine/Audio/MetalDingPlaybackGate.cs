namespace GarleZa.Engine.Audio;

/// <summary>Keeps one clean contact from becoming an instrumental glitch storm.</summary>
public sealed class MetalDingPlaybackGate
{
    public const ulong CooldownMilliseconds = 100;
    public const int MaximumDeadVesselPlaybacks = 4;
    readonly Dictionary<string, int> _deadVesselPlaybackCounts = new(StringComparer.Ordinal);
    ulong _lastPlaybackMilliseconds;
    bool _hasPlayed;

    public bool TryAcquire(ulong nowMilliseconds, string vesselId, bool vesselDead)
    {
        // A live vessel clears its count, so the cap counts plays since the vessel was last seen
        // alive.
        if (!vesselDead) _deadVesselPlaybackCounts.Remove(vesselId);
        else if (_deadVesselPlaybackCounts.TryGetValue(vesselId, out var deadCount)
            && deadCount >= MaximumDeadVesselPlaybacks) return false;
        // The dead count grows only after the cooldown grants a play, so a throttled attempt does
        // not use up one of the four.
        if (!TryAcquire(nowMilliseconds)) return false;
        // A burning wreck is a persistent component. Cap its metallic hits rather than letting
        // a damaged structure or simultaneous points bury the audible alarm and voice warnings.
        if (vesselDead)
        {
            _deadVesselPlaybackCounts.TryGetValue(vesselId, out var deadCount);
            _deadVesselPlaybackCounts[vesselId] = deadCount + 1;
        }
        return true;
    }

    public bool TryAcquire(ulong nowMilliseconds)
    {
        // _hasPlayed lets the first call through even at time 0. If now is earlier than the last
        // play, the unsigned difference wraps large and passes.
        if (_hasPlayed
            && nowMilliseconds - _lastPlaybackMilliseconds < CooldownMilliseconds) return false;
        _hasPlayed = true;
        _lastPlaybackMilliseconds = nowMilliseconds;
        return true;
    }

    public void Reset()
    {
        // After Reset the next call always plays, and every dead vessel gets four plays again.
        _deadVesselPlaybackCounts.Clear();
        _lastPlaybackMilliseconds = 0;
        _hasPlayed = false;
    }
}
