using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Answers whether one vessel's command link reaches another, remembering the last sender's
/// connected set between questions until reset.
/// </summary>
internal sealed class CommListening
{
    /// <summary>
    /// The cache is keyed on the sender's reference, so only the most recent sender is remembered.
    /// </summary>
    private Vessel _reachOf;
    private readonly List<Vessel> _reach = [];

    public void Reset()
    {
        _reachOf = null;
        _reach.Clear();
    }

    /// <summary>
    /// Whether <paramref name="sender"/> arrives as a live command link at
    /// <paramref name="receiver"/>. A pair resolved by <see cref="CommNetwork.PathWorldPair"/> or
    /// by a direct reach answers at once; otherwise the sender's connected set is read.
    /// </summary>
    public bool Delivers(WorldState world, Vessel sender, Vessel receiver)
    {
        // Both shortcuts come first; the connected set is filled only when neither answers.
        if (CommNetwork.PathWorldPair(world, sender, receiver) is (var pair, var x, var y))
            return CommNetwork.Reaches(pair, x, y);
        if (CommNetwork.DirectReach(world, sender, receiver) is { } direct)
            return direct;
        if (!ReferenceEquals(_reachOf, sender))
        {
            // The set is refilled only when the sender changes. Stale answers persist until Reset
            // is called.
            CommNetwork.FillConnected(world, sender, _reach);
            _reachOf = sender;
        }
        return _reach.Contains(receiver);
    }
}
