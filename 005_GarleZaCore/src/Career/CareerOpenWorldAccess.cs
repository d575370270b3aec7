/*
 * Determines when the persistent open world opens and which persistent mission to offer there
 * next. Both checks scan the whole mission catalog, treat non-side missions with a positive
 * CriticalOrder as critical, and prefer the lowest CriticalOrder. Availability is delegated to
 * MissionFlow.IsAvailable with the current mission states and progression.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

public static class CareerOpenWorldAccess
{
    /// The earliest critical mission played in the persistent world.
    public static MissionDef? UnlockMission(CareerCatalog catalog)
    {
        MissionDef? unlocker = null;
        foreach (var mission in catalog.Missions.All)
        {
            if (mission.SideMission || mission.CriticalOrder <= 0) continue;
            if (mission.WorldMode != MissionWorldMode.Persistent) continue;
            // Strict less-than keeps the first-listed mission when two share a CriticalOrder.
            if (unlocker == null || mission.CriticalOrder < unlocker.CriticalOrder) unlocker = mission;
        }
        return unlocker;
    }

    public static bool IsUnlocked(
        CareerCatalog catalog,
        IReadOnlyDictionary<string, MissionState> states,
        ProgressionState progression)
    {
        // Any program unlocks the open world, whatever the mission states are.
        if (progression.Program != null)
            return true;
        var unlocker = UnlockMission(catalog);
        if (unlocker == null)
            return false;
        // A mission that has ever been completed counts, whatever its current status. Failing
        // that, being available is enough, so the world opens before the unlocking mission is
        // finished.
        if (states.TryGetValue(unlocker.Id, out var state) && state.HasEverCompleted)
            return true;
        return MissionFlow.IsAvailable(catalog.Missions, unlocker, states, progression);
    }

    /// The accepted persistent mission remains selected while it is available or
    /// replaying; otherwise the lowest-order eligible critical mission wins, with
    /// side work only covering a genuine gap.
    public static MissionDef? ReadyOperation(
        CareerCatalog catalog,
        IReadOnlyDictionary<string, MissionState> states,
        ProgressionState progression)
    {
        var selectedOpportunity = progression.AcceptedMissionId;
        if (selectedOpportunity is not null)
        {
            var selected = catalog.Missions.TryById(selectedOpportunity);
            // A null lookup fails the property pattern, so an accepted id that is missing from the
            // catalog or isolated falls through to the scan below.
            if (selected is { WorldMode: MissionWorldMode.Persistent }
                && (MissionFlow.IsAvailable(catalog.Missions, selected, states, progression)
                    || (states.TryGetValue(selected.Id, out var progress)
                        && progress.IsReplayInProgress)))
            {
                // An accepted mission that is still replaying stays selected even after it stops
                // being available.
                return selected;
            }
        }

        MissionDef? criticalReady = null;
        MissionDef? sideReady = null;
        foreach (var mission in catalog.Missions.All)
        {
            if (mission.WorldMode != MissionWorldMode.Persistent) continue;
            if (!MissionFlow.IsAvailable(catalog.Missions, mission, states, progression)) continue;
            if (!mission.SideMission && mission.CriticalOrder > 0)
            {
                if (criticalReady == null || mission.CriticalOrder < criticalReady.CriticalOrder) criticalReady = mission;
            }
            else
            {
                // Keeps the first available side or unordered mission in catalog order, which is
                // used only when no critical mission is available.
                sideReady ??= mission;
            }
        }
        return criticalReady ?? sideReady;
    }
}
