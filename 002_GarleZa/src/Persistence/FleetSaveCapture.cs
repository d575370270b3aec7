using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// The sole saved-fleet, owned-craft, program and colony producer. It reuses
/// <see cref="SavegameAdapter.ToSavegame"/>'s exact active-vessel, recovered-
/// service query, stock projection, stable identity and evidence accounting.
/// Presentation supplies only the owning save or a materialized launch copy,
/// then explicitly updates its cockpit designation. Both a recovered resume and
/// a destructive launch use this one producer, never the old resume-only path.
/// </summary>
public static class FleetSaveCapture
{
    public static Savegame CaptureFleetSave(Savegame source, WorldState world)
    {
        // The world is captured under the source's own name, start body, blueprint and structure.
        Savegame captured = SavegameAdapter.ToSavegame(
            world,
            source.Name,
            source.StartBodyId,
            source.LaunchBlueprint,
            source.StartStructureId);
        // Only the members listed here come from the capture; every other member keeps the
        // source's value.
        return source with
        {
            Vessels = captured.Vessels,
            ActiveVesselId = captured.ActiveVesselId,
            RecoveredCrafts = captured.RecoveredCrafts,
            Program = captured.Program,
            ColonyStocks = captured.ColonyStocks,
            NextCrewOrdinal = captured.NextCrewOrdinal,
            NextRecoveredServiceRevision = captured.NextRecoveredServiceRevision,
            NextLaunchOrdinal = captured.NextLaunchOrdinal,
            LaunchCount = captured.LaunchCount,
            SchemaVersion = Savegame.CurrentSchemaVersion,
            AuthorityRestart = null,
            RejectedAuthorityRestart = null,
        };
    }
}
