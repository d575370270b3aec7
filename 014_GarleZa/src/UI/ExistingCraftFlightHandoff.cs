/*
 * Drains the pending handoff state held by the builder, training, sponsored assignment, builder
 * test flight, debug, save and mission lab handoff holders, by calling their Consume methods and
 * setting pending fields to null.
 */
namespace GarleZa.UI;

internal static class ExistingCraftFlightHandoff
{
    public static void Clear()
    {
        BuilderHandoff.Consume();
        BuilderHandoff.ConsumeFlightProgram();
        BuilderHandoff.ConsumeFlightProgramArmed();
        BuilderHandoff.ConsumeFlightProgramParameters();
        BuilderHandoff.ConsumeSpawnBodyId();
        BuilderHandoff.ConsumeSpawnStructureId();
        BuilderHandoff.ConsumeSpawnOrbit();
        BuilderHandoff.ConsumeHomeSystemId();
        BuilderHandoff.ConsumeStarTeleport();
        BuilderHandoff.ConsumeReplaceVesselId();
        BuilderHandoff.ConsumeOpenedFromFlight();
        // These pending fields are cleared by direct assignment rather than through a Consume
        // call.
        BuilderHandoff.PendingProgression = null;
        BuilderHandoff.PendingActiveMissionId = null;
        BuilderHandoff.PendingBuilderSavedSignature = null;
        TrainingHandoff.ConsumeSession();
        TrainingHandoff.ConsumeBuilder();
        TrainingHandoff.ConsumeReturn();
        SponsoredAssignmentHandoff.Consume();
        BuilderTestFlightHandoff.Consume();
        // Both out values are discarded; the call is made only for its consuming effect.
        DebugHandoff.Consume(out _, out _);
        SaveHandoff.Consume();
        SaveHandoff.ConsumeNew();
        SaveHandoff.ConsumeNewMode();
        SaveHandoff.ConsumeNewVehicleBalance();
        SaveHandoff.ConsumeNewSolarSystemScale();
        MissionLabHandoff.ReturnToStudioMission = null;
    }
}
