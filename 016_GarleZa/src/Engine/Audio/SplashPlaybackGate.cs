/*
 * Decides whether a splash may play. All splashes share a 180 ms global cooldown. Splashes already
 * played on the same body within 80 m and 1.2 s block new ones, checked against a ring of the
 * eight most recent accepted splashes. A rejected call changes no state.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Engine.Audio;

/// <summary>Throttles simultaneous physical entries without suppressing an isolated splash.</summary>
public sealed class SplashPlaybackGate
{
    public const ulong GlobalCooldownMilliseconds = 180;
    public const ulong NearbyCooldownMilliseconds = 1_200;
    public const double NearbyDistanceMetres = 80;
    const int RecentCapacity = 8;

    readonly record struct RecentSplash(string BodyId, Vec2D WorldPosition,
        ulong PlayedAtMilliseconds);

    /// <summary>
    /// Ring buffer. _nextRecent is the slot written next and _recentCount stops at eight, so the
    /// ninth accepted splash overwrites the oldest.
    /// </summary>
    readonly RecentSplash[] _recent = new RecentSplash[RecentCapacity];
    int _recentCount, _nextRecent;
    ulong _lastPlaybackMilliseconds;
    bool _hasPlayed;

    public bool TryAcquire(ulong nowMilliseconds, string bodyId, Vec2D worldPosition)
    {
        if (_hasPlayed && nowMilliseconds - _lastPlaybackMilliseconds
            < GlobalCooldownMilliseconds) return false;
        // Squared distances are compared, 6400 m², so no square root is needed.
        var nearbyDistance = NearbyDistanceMetres * NearbyDistanceMetres;
        for (var i = 0; i < _recentCount; i++)
        {
            var recent = _recent[i];
            // Splashes on different bodies never block each other, even at the same point.
            if (recent.BodyId != bodyId) continue;
            if (nowMilliseconds - recent.PlayedAtMilliseconds >= NearbyCooldownMilliseconds)
                continue;
            if ((worldPosition - recent.WorldPosition).LengthSquared <= nearbyDistance)
                return false;
        }
        _hasPlayed = true;
        _lastPlaybackMilliseconds = nowMilliseconds;
        _recent[_nextRecent] = new(bodyId, worldPosition, nowMilliseconds);
        _nextRecent = (_nextRecent + 1) % RecentCapacity;
        if (_recentCount < RecentCapacity) _recentCount++;
        return true;
    }

    public void Reset()
    {
        Array.Clear(_recent);
        _recentCount = _nextRecent = 0;
        _lastPlaybackMilliseconds = 0;
        _hasPlayed = false;
    }
}
