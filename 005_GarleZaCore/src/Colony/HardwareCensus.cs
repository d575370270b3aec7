using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>
/// Whether a world may hold anything carrying hardware, remembered so that the answer can be asked every
/// frame cheaply.
///
/// The last count is trusted only while the world's membership, the part catalogue's generation and the sum
/// of the vessels' blueprint revisions are all unchanged. A count that found anything is always asked again.
/// The sum can stay equal across two different edits, and the cost of that is one frame answering with the
/// last census instead of the new one.
/// </summary>
internal struct HardwareCensus
{
    bool _counted;
    bool _any;
    int _membership;
    int _generation;
    long _revisions;

    public readonly bool MayCarry(WorldState world, out long revisions)
    {
        // The sum is handed back so the caller can pass the same value to Record without summing
        // again.
        revisions = Revisions(world);

        // This is true before any Record, and always true while the last count found something.
        // Otherwise it is true only when membership, catalogue generation or the revision sum has
        // moved.
        return !_counted || _any || _membership != world.MembershipVersion || _generation != PartCatalog.Generation || _revisions != revisions;
    }

    public void Record(WorldState world, long revisions, bool any)
    {
        _counted = true;
        _any = any;
        _membership = world.MembershipVersion;
        _generation = PartCatalog.Generation;
        _revisions = revisions;
    }

    static long Revisions(WorldState world)
    {
        var vessels = world.Vessels;
        var sum = 0L;

        for (var index = 0; index < vessels.Count; index++)
        {
            // The sum is kept in a long, so many vessels with large revisions do not wrap an int.
            sum += vessels[index].BlueprintRevision;
        }

        return sum;
    }
}
