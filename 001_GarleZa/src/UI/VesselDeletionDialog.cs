using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Net;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// Destructive confirmation plus the operational deletion call, shared by every surface that can
/// delete a vessel. The session decides whether a deletion is refused; this owns only the
/// confirmation and passes the save flush through to the deletion command.
/// </summary>
public static class VesselDeletionDialog
{
    /// <summary>
    /// Returns null when the deletion is refused, and then no modal opens. onDeleted runs only
    /// after the command reports no error.
    /// </summary>
    public static UiModal? Open(Node parent, WorldState world, GameSession? session, Vessel vessel,
        Action onDeleted, Func<bool>? flushSaves = null)
    {
        // A refused deletion says why before the confirmation even opens, not after.
        var refusal = session?.VesselDeletionRefusal(vessel);
        if (refusal is not null)
        {
            // refusal can be non-null only when session is non-null, so session is set here.
            session!.Notify(T(refusal));
            return null;
        }

        return UiModal.Confirm(parent, T("Delete vessel"),
            session?.VesselDeletionConfirmation(vessel) is { } note
                ? T(note)
                : F("Delete \"{0}\"?\nThis removes it from the world permanently.", vessel.Name),
            T("DELETE"),
            () =>
            {
                var error = VesselDeletionCommand.Run(world, session, vessel, flushSaves);
                // On an error the caller's onDeleted is skipped, so the vessel is still treated as
                // present.
                if (error is not null)
                {
                    session?.Notify(T(error));
                    return;
                }
                onDeleted();
            },
            destructive: true);
    }

    /// <summary>
    /// The same authoritative deletion over a whole selection. One vessel routes
    /// straight to <see cref="Open"/>; otherwise this confirms the true count before anything is
    /// deleted — never a single modal that secretly means N.
    /// </summary>
    public static UiModal? OpenBulk(Node parent, WorldState world, GameSession? session,
        IReadOnlyList<Vessel> vessels, Action<int> onDeleted, Func<bool>? flushSaves = null)
    {
        var deletable = new List<Vessel>(vessels.Count);
        string? lastRefusal = null;
        foreach (var vessel in vessels)
        {
            // Each craft is checked on its own; refused ones stay out of the count.
            var refusal = session?.BulkDeletionRefusal(vessel);
            // Only the last refusal reason is kept for the notice; earlier reasons are dropped.
            if (refusal is not null) lastRefusal = refusal;
            else deletable.Add(vessel);
        }

        if (deletable.Count == 0)
        {
            // Nothing deletable — say why instead of opening a confirmation that cannot act.
            if (lastRefusal is not null) session?.Notify(T(lastRefusal));
            return null;
        }

        // A selection of exactly one deletable craft gets the single-vessel confirmation.
        if (deletable.Count == 1 && vessels.Count == 1)
        {
            // The vessels.Count check means a larger selection trimmed to one deletable craft
            // still gets the bulk confirmation, which reports the excluded craft. Open repeats its
            // own single-vessel refusal check.
            return Open(parent, world, session, deletable[0], () => onDeleted(1), flushSaves);
        }

        var message = F("Delete {0} craft?\nThis removes them from the world permanently.", deletable.Count);
        var excluded = vessels.Count - deletable.Count;
        if (excluded > 0)
        {
            message += "\n\n" + F("{0} of the selected craft cannot be deleted and stay where they are.", excluded);
        }
        if (session is { IsNetworked: true, IsAdmin: true })
        {
            // An admin deleting craft in a networked session is told up front that any crew
            // aboard goes with them.
            message += "\n\n" + T("Any crew aboard will also be removed. Players on these craft will return to another craft they own here, or to the builder if none is available.");
        }

        return UiModal.Confirm(parent, T("Delete craft"), message, F("DELETE {0}", deletable.Count),
            () =>
            {
                // Only the craft that passed the check when the dialog opened are sent; the
                // command can still refuse some of them now.
                var outcome = VesselDeletionCommand.RunMany(world, session, deletable, flushSaves);
                if (outcome.Refused > 0)
                {
                    // One vessel left in — name why, exactly as a single deletion would have;
                    // past that the count is the whole explanation.
                    session?.Notify(outcome.Refused == 1 && outcome.LastRefusal is not null
                        ? T(outcome.LastRefusal)
                        : F("{0} craft could not be deleted.", outcome.Refused));
                }
                // onDeleted gets the number actually deleted, which can be below the confirmed
                // count. It is not called when none were deleted.
                if (outcome.Deleted > 0) onDeleted(outcome.Deleted);
            },
            destructive: true);
    }
}
