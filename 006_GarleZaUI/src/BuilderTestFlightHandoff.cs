using GarleZa.Core.Colony;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using static GarleZa.UI.BuilderHandoff;

namespace GarleZa.UI;

/// <summary>Everything the designer was mid-way through, parked across a test flight.</summary>
public sealed record BuilderTestFlightReturn(
    CraftBlueprint Craft,
    ProgressionSnapshot Progression,
    string SavedSignature,
    string SaveName,
    string NewSaveName,
    GameMode NewMode,
    VehicleBalance Balance,
    double Scale,
    string BodyId,
    string StructureId,
    OrbitSpawn Orbit,
    string HomeSystemId,
    StarTeleportRequest StarTeleport,
    string ActiveMissionId,
    ColonyLaunchContext Colony,
    string ReplaceVesselId,
    bool OpenedFromFlight,
    // The frontend's own session, handed back to the frontend host when the designer is restored.
    GameSession PriorSession,
    // A vehicle loaded from a save whose edited craft is being test-flown, handed back on restore.
    string RecoveredCraftId,
    long RecoveredCraftRevision,
    GameSession RecoveredCraftSession)
{
    /// <summary>Put back everything <see cref="BuilderTestFlightHandoff"/> parked.</summary>
    public void Restore()
    {
        SaveHandoff.PendingSaveName = SaveName;
        SaveHandoff.PendingNewSaveName = NewSaveName;
        SaveHandoff.PendingNewSaveMode = NewMode;
        SaveHandoff.PendingNewVehicleBalance = Balance;
        SaveHandoff.PendingNewSolarSystemScale = Scale;
        PendingBlueprint = Craft.Blueprint;
        PendingFlightProgram = Craft.Program;
        PendingFlightProgramArmed = Craft.ProgramArmed;
        // Craft.Blueprint must not be null here. Its Name goes along with the unreadable program
        // and the reference image so both are parked against this blueprint.
        ParkUnreadableProgram(Craft.Blueprint.Name, Craft.UnreadableProgram);
        ParkReferenceImage(Craft.Blueprint.Name, Craft.Blueprint.ReferenceImage);
        PendingProgression = Progression;
        PendingBuilderSavedSignature = SavedSignature;
        PendingSpawnBodyId = BodyId;
        PendingSpawnStructureId = StructureId;
        PendingSpawnOrbit = Orbit;
        PendingHomeSystemId = HomeSystemId;
        PendingStarTeleport = StarTeleport;
        PendingActiveMissionId = ActiveMissionId;
        PendingColonyLaunch = Colony;
        PendingReplaceVesselId = ReplaceVesselId;
        PendingOpenedFromFlight = OpenedFromFlight;
        PendingRecoveredCraftId = RecoveredCraftId;
        PendingRecoveredCraftRevision = RecoveredCraftRevision;
        PendingRecoveredCraftSession = RecoveredCraftSession;
        // Replaces whatever session the host holds with the frontend's own, parked one.
        FrontendHost.Session = PriorSession;
    }
}

/// <summary>The one-shot hand-off of a <see cref="BuilderTestFlightReturn"/>: the parked state
/// is taken exactly once.</summary>
public static class BuilderTestFlightHandoff
{
    /// <summary>
    /// Null when nothing is parked or the parked state has already been consumed.
    /// </summary>
    public static BuilderTestFlightReturn? Pending;

    public static BuilderTestFlightReturn? Consume()
    {
        // Read, then clear, so the parked state is handed out once. A second call returns null
        // until Pending is set again.
        var pending = Pending;
        Pending = null;
        return pending;
    }
}
