/*
 * Consume performs one pending restore of all terrain and emits an event listing the restored
 * bodies. ApplyReplicated replays such an event and counts the bodies that actually restored.
 */
namespace GarleZa.Core.Sim;

public static class TerrainRestoreResolver {
    public static void Consume(WorldState world) {
        if (!world.PendingTerrainRestore) return;
        // The flag is cleared before restoring, so a throwing restore is not retried on the next
        // call.
        world.PendingTerrainRestore = false;

        var bodies = new List<string>();
        world.RestoreAllTerrain(bodies);
        world.SimEvents.Add(new TerrainRestoredEvent { BodyIds = bodies.ToArray() });
    }

    public static int ApplyReplicated(WorldState world, TerrainRestoredEvent restored) {
        if (!restored.Replicated) return 0;
        int restoredBodies = 0;
        foreach (string id in restored.BodyIds) {
            var body = world.SolarSystem.TryById(id);
            // Unknown ids and bodies whose restore returns false are skipped and not counted.
            if (body is not null && world.RestoreBodyTerrain(body)) restoredBodies++;
        }
        return restoredBodies;
    }
}
