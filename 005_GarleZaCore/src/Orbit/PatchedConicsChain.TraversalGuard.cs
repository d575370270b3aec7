using GarleZa.Core.Bodies;

namespace GarleZa.Core.Orbit;

public static partial class PatchedConicsChain
{
    internal partial struct TraversalGuard
    {
        /// <summary>
        /// Records the hand-off from <paramref name="from"/> to <paramref name="to"/>, or returns false
        /// when it would repeat: an entry or exit already taken in this walk, or (where the bodies can't
        /// be tracked exactly) one of the last two hand-offs, or a hand-off that goes back in time.
        /// </summary>
        internal bool TryAdvance(CelestialBody from, CelestialBody to, double fromTime, double toTime)
        {
            if (!(toTime >= fromTime)) return false;
            if (TryGetDirectedEdge(to, from, out bool entering, out ulong bit))
            {
                ref ulong seen = ref entering ? ref _seenEntries : ref _seenExits;
                if ((seen & bit) != 0) return false;
                seen |= bit;
            }
            else if (MatchesRecent(from, to))
            {
                return false;
            }
            _previousFrom = _lastFrom;
            _previousTo = _lastTo;
            _lastFrom = from;
            _lastTo = to;
            return true;
        }
    }
}
