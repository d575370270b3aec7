/*
 * A counter that each Advance increments, which also wakes the watched dormant vessel if one is
 * set.
 */
namespace GarleZa.Core.Sim;

public sealed class MutationClock
{
    internal Vessel? DormantWatch;

    public long Value { get; private set; }

    internal void Advance()
    {
        Value++;
        DormantWatch?.WakeIfDormant();
    }
}
