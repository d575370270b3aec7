/*
 * Sends each terrain event flagged Replicated to the resolver for its kind and reports whether it
 * was applied.
 */
namespace GarleZa.Core.Sim;

public static class ReplicatedTerrainResolver
{
    public static bool Apply(WorldState world, SimEvent effect)
    {
        switch (effect)
        {
            case NukeDetonatedEvent { Replicated: true } nuke:
                BombDetonationResolver.ApplyReplicated(world, nuke);
                return true;
            case DigCarvedEvent { Replicated: true } dig:
                DrillResolver.ApplyReplicatedCut(world, dig);
                return true;
            case TerrainRestoredEvent { Replicated: true } restored:
                TerrainRestoreResolver.ApplyReplicated(world, restored);
                return true;
            // Unflagged events and any other event type are left unapplied and return false.
            default:
                return false;
        }
    }
}
