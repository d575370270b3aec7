/*
 * Offers and starts a timed warp in training only when the active vessel is on rails and nothing
 * forbids warping. Find picks the event: a pending stellar departure burn for this vessel comes
 * first; otherwise it takes the first entry of the HUD timeline, rebuilt from fresh orbit and
 * rendezvous samples. Either event is kept only if WarpToPlanner.Check accepts it. Label and
 * TryStart each call Find anew, so the offer reflects the world at that moment.
 */
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Training;

/// <summary>Training-only warp to the soonest event in the HUD event timeline.</summary>
public sealed class TrainingCoastShortcut
{
    /// <summary>
    /// Reused across Find calls rather than created for each call.
    /// </summary>
    readonly OrbitSummarySampler _orbit = new();
    readonly RendezvousSummarySampler _rendezvous = new();
    readonly HudEventTimeline _timeline = new();

    public bool CanOffer(WorldState world, ControlInput? input)
    {
        if (!world.Progression.IsTraining || !world.HasActiveVessel ||
            world.Progression.AcceptedMissionId == null || world.OrbitTapWarpTargetEvalTime != null)
            return false;
        var vessel = world.ActiveVessel;
        // A non-player or sleeping vessel, automation, a running engine or unstoppable burn, a
        // tether, interstellar travel or forced integration counts as busy, as does any nonzero
        // rotation or RCS translation input.
        bool busy = vessel.Kind != VesselKind.Player || vessel.Sleeping || vessel.HasActiveAutomation ||
            vessel.State.EngineOn ||
            VesselFuel.HasUnstoppableBurn(vessel) ||
            RopeConstraintResolver.IsTethered(world, vessel) ||
            world.Galaxy.IsInterstellar(vessel.Id) ||
            PoweredFlightIntegrator.RequiresForcedIntegration(world, vessel, input, frozen: false) ||
            (input != null && (input.Rotation != 0 || input.RcsTranslateX != 0 ||
                input.RcsTranslateY != 0));
        return !busy && vessel.OnRails;
    }

    public string? Label(WorldState world, ControlInput? input) =>
        Find(world, input).HasValue ? Loc.T("COAST TO EVENT") : null;

    public bool TryStart(WorldState world, ControlInput? input, TimeWarp warp)
    {
        var found = Find(world, input);
        // TryRequest gets the same 30 that Find passed to Check, and success means it returned
        // WarpToRefusal.None.
        return found.HasValue &&
            WarpToPlanner.TryRequest(world, warp, found.Value, 30) == WarpToRefusal.None;
    }

    HudEvent? Find(WorldState world, ControlInput? input)
    {
        // Repeats the CanOffer checks, so Label and TryStart never propose an event that CanOffer
        // would refuse.
        if (!CanOffer(world, input)) return null;
        var vessel = world.ActiveVessel;
        var departure = world.StellarDeparture;
        // A future departure burn for this vessel that is neither on course nor due now takes
        // priority; if Check refuses it, no timeline event is tried.
        if (departure != null && !departure.IsOnCourse && !departure.BurnNow &&
            departure.ActiveVesselId == vessel.Id && departure.BurnTime > world.EvalTime)
        {
            var marker = new HudEvent(HudEventKind.BurnStart, departure.BurnTime,
                vessel.PrimaryBody.Id);
            return WarpToPlanner.Check(world, marker, 30) == WarpToRefusal.None ? marker : null;
        }
        var orbit = _orbit.Sample(world, vessel);
        string? targetId = world.NavTargetVesselId;
        var target = targetId == null ? null : world.ById(targetId);
        // Without a nav target, or when the id resolves to nothing, the rendezvous summary stays
        // default.
        var summary = target == null ? default : _rendezvous.Sample(world, vessel, target);
        _timeline.Refresh(world, vessel, orbit, summary);
        if (_timeline.Count == 0) return null;
        // Only the first timeline entry is tried; if Check refuses it, the result is null even
        // when later entries would pass.
        var next = _timeline[0];
        return WarpToPlanner.Check(world, next, 30) == WarpToRefusal.None ? next : null;
    }
}
