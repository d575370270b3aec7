using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions;

/// <summary>Satisfied when a specific payload fairing is jettisoned.</summary>
public sealed class FairingJettisonObjective : EventObjective
{
    /// <summary>
    /// Fairing assembly instance to match. Null accepts any.
    /// </summary>
    public string FairingInstanceId { get; init; }
    /// <summary>
    /// The event type this objective listens for. Matches still checks the concrete type itself.
    /// </summary>
    public override Type EventType => typeof(FairingJettisonedEvent);
    /// <summary>
    /// A null FairingInstanceId accepts any jettison. Otherwise ids must match exactly, with case
    /// counted.
    /// </summary>
    public override bool Matches(SimEvent e) =>
        e is FairingJettisonedEvent j && (FairingInstanceId == null || j.FairingInstanceId == FairingInstanceId);
    /// <summary>
    /// The same text is shown whatever FairingInstanceId holds.
    /// </summary>
    public override string Describe() =>
        Loc.T("Open the payload fairing");
}
