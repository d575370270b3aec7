/*
 * Wakes vessels whose primary body's terrain changed. For each non-empty change, it scans vessels
 * on that body that are neither remote nor frozen by the host. If the change reports bounds, a
 * vessel wakes only when the square of its bounding radius around its position overlaps them.
 * Waking clears warp suspension and rails, calls the sleep resolver's public wake, and resets Rest
 * on matching pilots.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal static class TerrainWakeResolver {
    internal static void Apply(Simulator simulation, ReadOnlySpan<TerrainBodyChange> changes,
        IReadOnlyList<EncounterPilot>? pilots = null) {
        foreach (var change in changes) {
            if (change.Changes.IsEmpty) continue;
            bool hasArea = change.Changes.TryBounds(out var low, out var high);
            var vessels = simulation.State.Vessels;
            for (int index = 0; index < vessels.Count; index++) {
                var vessel = vessels[index];
                if (vessel.PrimaryBody.Id != change.BodyId || vessel.Remote ||
                    vessel.FrozenByHost) {
                    continue;
                }
                // When TryBounds returns false, there is no area filter and every eligible vessel
                // on the body wakes.
                if (hasArea) {
                    var radius = VesselCollisionGeometry.BoundingRadius(vessel);
                    var position = vessel.State.Position;
                    // Only X and Y are tested. For example, X=10 with radius 2 against low.X=13
                    // gives 12 < 13, so the vessel is skipped.
                    if (position.X + radius < low.X || position.X - radius > high.X ||
                        position.Y + radius < low.Y || position.Y - radius > high.Y) {
                        continue;
                    }
                }
                WakeVessel(simulation, vessel, pilots);
            }
        }
    }

    internal static void WakeVessel(Simulator simulation, Vessel vessel,
        IReadOnlyList<EncounterPilot>? pilots = null) {
        vessel.SuspendedByWarp = false;
        vessel.Rails = null;
        simulation.SleepResolver.WakePublic(vessel);
        if (pilots is null) return;
        // Every pilot with this vessel id is reset, not only the first.
        for (int index = 0; index < pilots.Count; index++) {
            if (pilots[index].VesselId == vessel.Id) {
                pilots[index].Rest = default;
            }
        }
    }
}
