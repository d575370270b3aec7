using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>
/// The deletion itself, once confirmed: in a shared session the session deletes (the host
/// removes, a client asks the host), otherwise the world deletes under its own casualty rules;
/// then the saves are flushed. Errors come back as untranslated text.
/// </summary>
public static class VesselDeletionCommand
{
    /// <summary>What a deletion over a selection did.</summary>
    public readonly record struct Outcome(int Deleted, int Refused, string? LastRefusal);

    /// <summary>Deletes one craft; null on success, else why it was not deleted.</summary>
    public static string? Run(WorldState world, GameSession? session, Vessel vessel, Func<bool>? flushSaves)
    {
        var error = Delete(world, session, vessel);
        if (error is null && flushSaves != null && !flushSaves())
            return Loc.Mark("The craft was deleted, but the save could not be written.");
        return error;
    }

    /// <summary>Deletes each craft in turn and flushes the saves once.</summary>
    public static Outcome RunMany(WorldState world, GameSession? session, IReadOnlyList<Vessel> vessels,
        Func<bool>? flushSaves)
    {
        int deleted = 0, refused = 0;
        string? last = null;
        foreach (var vessel in vessels)
        {
            var error = Delete(world, session, vessel);
            if (error is null) deleted++;
            else { refused++; last = error; }
        }
        if (deleted > 0 && flushSaves != null && !flushSaves())
            last = Loc.Mark("The craft was deleted, but the save could not be written.");
        return new Outcome(deleted, refused, last);
    }

    private static string? Delete(WorldState world, GameSession? session, Vessel vessel)
    {
        if (session?.VesselDeletionRefusal(vessel) is { } refusal) return refusal;
        if (vessel.Id == world.ActiveVesselId && !VesselDeletion.AllowsDeletingActiveCraft(world))
            return Loc.Mark("The craft you are flying cannot be deleted in the story.");
        bool done = session is { IsNetworked: true }
            ? session.DeleteVesselLocally(vessel)
            : VesselDeletion.DeleteAnywhere(world, vessel.Id);
        return done ? null : Loc.Mark("This craft could not be deleted.");
    }
}
