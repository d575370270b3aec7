/*
 * Captures one vessel's published transfer plan at a given evaluation time, gravity parameters and
 * context key, with an optional copy of the pilot's gravity-assist state; WithGravityAssist fills
 * those five assist fields from a PilotNavigationState, keeping everything else.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

internal readonly record struct PilotPlanObservation(
    string VesselId,
    double EvalTime,
    GravityParameters Gravity,
    string ContextKey,
    TransferPlanPublication Publication,
    GravityAssistProposal? GravityAssistProposal = null,
    GravityAssistStage? GravityAssistStage = null,
    bool? GravityAssistFinalEncounterConfirmed = null,
    GravityAssistSearchStatus GravityAssistSearchStatus = GravityAssistSearchStatus.None,
    long GravityAssistSearchGeneration = 0)
{
    /// <summary>
    /// The values are taken at call time, so later reassignments in the navigation state do not
    /// reach this observation.
    /// </summary>
    internal PilotPlanObservation WithGravityAssist(PilotNavigationState navigation) =>
        this with
        {
            GravityAssistProposal = navigation.GravityAssistProposal,
            GravityAssistStage = navigation.GravityAssistStage,
            GravityAssistFinalEncounterConfirmed = navigation.GravityAssistFinalEncounterConfirmed,
            GravityAssistSearchStatus = navigation.GravityAssistSearchStatus,
            GravityAssistSearchGeneration = navigation.GravityAssistSearchGeneration,
        };
}
