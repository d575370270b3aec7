/*
 * Validates a requested program action, checks that the world carries a persistent program, then
 * routes the request to a research purchase, contract acceptance, cancellation, pinning or an
 * emergency advance. Every path returns a ProgramActionOutcome instead of throwing. Refusals carry
 * a localized text with Succeeded false. Successes carry a null refusal and, for contract actions,
 * an instance id. The action kind and target are checked before the world is inspected, so a
 * malformed request is reported as invalid even in a training world.
 */
namespace GarleZa.Core.Career;

using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;

/// <summary>
/// Program action identities.
/// </summary>
public enum ProgramActionKind
{
    AcceptContract,
    CancelContract,
    TrackContract,
    PurchaseResearch,
    RequestAdvance,
}

/// <summary>
/// Result of a requested program action.
/// </summary>
public sealed record ProgramActionOutcome(
    ProgramActionKind Action,
    string Target,
    bool Succeeded,
    string Refusal,
    string InstanceId = null);

/// <summary>
/// Dispatches requested program actions against the world's persistent program.
/// Training and assignment worlds are refused.
/// </summary>
public static class ProgramActions
{
    public static ProgramActionOutcome Apply(
        WorldState world,
        ProgramActionKind action,
        string target,
        IEnumerable<Vessel> otherActiveVessels = null)
    {
        // A null target is accepted only for TrackContract; every other kind needs a target that
        // ProgramContentIds.Valid accepts, so CancelContract with null is refused here as invalid.
        if (!Enum.IsDefined(action) || (target is null
            ? action != ProgramActionKind.TrackContract
            : !ProgramContentIds.Valid(target)))
        {
            return Denied(action, target, Loc.T("Invalid program action."));
        }

        // The property pattern both rejects a missing Program and binds it to program for the
        // switch below; worlds in training or assignment mode are refused even if they hold a
        // program.
        if (world.Progression.IsTraining || world.Progression.IsAssignment ||
            world.Progression.Program is not { } program)
        {
            return Denied(action, target, Loc.T("This world has no persistent program to change."));
        }

        // RequestAdvance accepts only the target "emergency". Cancel and track test
        // Rules.Contracts before calling into the contract list, so a world with contracts off
        // never reaches Cancel or Pin and reports that reason. With contracts on, a false from
        // Cancel or Pin is reported as the contract no longer being active, and the target itself
        // is echoed as the instance id.
        return action switch
        {
            ProgramActionKind.RequestAdvance => target == "emergency"
                ? ProgramAdvance.Request(world)
                : Denied(action, target, Loc.T("Invalid emergency advance request.")),
            ProgramActionKind.PurchaseResearch =>
                Research(action, program, target),
            ProgramActionKind.AcceptContract =>
                Accept(action, world, program, target, otherActiveVessels),
            ProgramActionKind.CancelContract =>
                program.Rules.Contracts && program.Contracts.Cancel(target)
                    ? Succeed(action, target, instanceId: target)
                    : Denied(action, target, program.Rules.Contracts
                        ? Loc.T("That contract is no longer active.")
                        : Loc.T("Contracts are off in this world.")),
            ProgramActionKind.TrackContract =>
                program.Rules.Contracts && program.Contracts.Pin(target)
                    ? Succeed(action, target, instanceId: target)
                    : Denied(action, target, program.Rules.Contracts
                        ? Loc.T("That contract is no longer active.")
                        : Loc.T("Contracts are off in this world.")),
            _ => Denied(action, target, Loc.T("Unknown program action.")),
        };
    }

    /// <summary>
    /// Delegates to ProgramResearch.Purchase with the program's rules and economy; on refusal the
    /// text is derived from the quote returned alongside the result.
    /// </summary>
    private static ProgramActionOutcome Research(
        ProgramActionKind action, ProgramState program, string target)
    {
        var result = ProgramResearch.Purchase(program.Rules, program.Economy, target);
        return result.Purchased
            ? Succeed(action, target)
            : Denied(action, target, ProgramResearch.RefusalText(result.Quote));
    }

    /// <summary>
    /// The definition is looked up in this world's star-system catalog first, so an id offered only
    /// elsewhere is refused before ProgramContracts.Accept runs. On success the outcome reports the
    /// new instance's id rather than the definition id that was passed as target; each refusal
    /// reason maps to its own text, with a generic fallback.
    /// </summary>
    private static ProgramActionOutcome Accept(
        ProgramActionKind action, WorldState world, ProgramState program, string target,
        IEnumerable<Vessel> otherActiveVessels)
    {
        var definition = ProgramContractCatalog.ForWorld(world).TryById(target);
        if (definition is null)
        {
            return Denied(action, target, Loc.T("That contract is not offered in this star system."));
        }

        var acceptance = ProgramContracts.Accept(
            world, program, definition, otherActiveVessels);
        return acceptance.Accepted
            ? Succeed(action, target, instanceId: acceptance.Instance.Id)
            : Denied(action, target, acceptance.Refusal switch
            {
                ProgramContractRefusal.ContractsDisabled =>
                    Loc.T("Contracts are off in this world."),
                ProgramContractRefusal.SlotsFull =>
                    Loc.T("Complete or cancel an active contract to free one of the three slots."),
                ProgramContractRefusal.AlreadyAccepted =>
                    Loc.T("That contract is already active."),
                ProgramContractRefusal.Completed =>
                    Loc.T("That contract has already been completed."),
                ProgramContractRefusal.ResearchRequired =>
                    Loc.T("Research the required technology before accepting this contract."),
                ProgramContractRefusal.MilestoneRequired =>
                    Loc.T("Complete the required milestone before accepting this contract."),
                _ => Loc.T("This contract could not be accepted."),
            });
    }

    /// <summary>
    /// Success outcomes always have a null refusal; Denied never sets an instance id.
    /// </summary>
    private static ProgramActionOutcome Succeed(
        ProgramActionKind action, string target, string instanceId = null) =>
        new(action, target, true, null, instanceId);

    private static ProgramActionOutcome Denied(
        ProgramActionKind action, string target, string text) =>
        new(action, target, false, text);
}
