using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Activates a vessel's stages. Pops a stage from <see cref="Vessel.Stages"/> and
/// resolves each part it carries: separators cut the vessel via
/// <see cref="SeparatorResolver"/> (zero-impulse cuts first), parachutes go through
/// <see cref="ParachuteResolver"/>, and engines, lights, wheels, drills, deployables,
/// pistons, hinges, winches, weapons and bombs through their own controls.
/// </summary>
public static class StageActivator
{
    /// <summary>
    /// Activates the head of <see cref="Vessel.Stages"/>. Returns false when no stage
    /// remains (nothing pops). A stage is consumed even when none of its parts resolves.
    /// </summary>
    public static bool ActivateNext(WorldState world, Vessel active) => ActivateAt(world, active, 0);

    /// <summary>
    /// Activates the stage at <paramref name="index"/> in <see cref="Vessel.Stages"/>.
    /// Parts the stage refused are put back as a stage at the same position so that
    /// they can be retried.
    /// </summary>
    public static bool ActivateAt(WorldState world, Vessel active, int index)
    {
        // An out-of-range index, including any index on an empty list, pops nothing, changes no
        // state and skips the SAS calibration below.
        if (index < 0 || index >= active.Stages.Count)
        {
            return false;
        }
        var spec = active.Stages[index];
        // The stage is removed before its parts resolve, so a refused subset can go back into the
        // same slot.
        active.Stages.RemoveAt(index);

        // The returned list holds the ids of refused parts, not the separators that fired.
        var separators = Activate(world, active, spec);
        // The calibration is applied whether or not any part resolved, including when a
        // flight-termination part ended the stage early.
        if (spec.SasCalibration is { } calibration)
        {
            active.State.SasCalibration =
                SasCalibrationAngle.Normalize(calibration);
        }

        // Refused parts keep their staged actions in the reinserted stage.
        if (separators.Count > 0)
        {
            // The clamp keeps Insert in range if the list got shorter during activation. For index
            // 2 of 3 stages, Count is 2 after removal, so the stage is appended at the end.
            var idx = Math.Min(index, active.Stages.Count);
            var (off, forceOn, actions) = StageSpec.ActionSubsets(spec, separators, null);
            active.Stages.Insert(idx, new StageSpec { PartIds = separators, OffIds = off, ForceOnIds = forceOn, Actions = actions });
        }
        return true;
    }

    /// <summary>
    /// Moves the separators whose part has a zero separation impulse to the front.
    /// Stable sort — relative order is kept within each class.
    /// </summary>
    private static void ZeroPushFirst(Vessel active, List<string> separators)
    {
        // With fewer than two separators or no blueprint there is nothing to reorder.
        if (separators.Count < 2 || active.Blueprint is not { } blueprint)
        {
            return;
        }
        var moved = 0;
        for (var i = 0; i < separators.Count; i++)
        {
            // A missing part yields null, which does not match 0, so it keeps its place.
            if (blueprint.ByInstanceId(separators[i])?.SeparationImpulseScale is 0)
            {
                var id = separators[i];
                // Moving the item to an earlier slot shifts the items in between right by one, so
                // the next unseen item is still at i + 1. For example, [A, B0, C0] becomes [B0, A,
                // C0] and then [B0, C0, A].
                separators.RemoveAt(i);
                separators.Insert(moved++, id);
            }
        }
    }

    /// <summary>Fires the given parts directly, without touching
    /// <see cref="Vessel.Stages"/>. Every part activates ON.</summary>
    public static List<string> Activate(WorldState world, Vessel active, IReadOnlyList<string> partIds) =>
        Activate(world, active, new StageSpec { PartIds = partIds, ForceOnIds = new HashSet<string>(partIds) });

    /// <summary>
    /// Full form: resolves each part of <paramref name="stage"/> by its staged action
    /// and its kind. Returns the ids of the parts that refused, for the caller to retry.
    /// </summary>
    public static List<string> Activate(WorldState world, Vessel active, StageSpec stage)
    {
        var partIds = stage.PartIds;
        // Every part is checked for flight termination before any part fires, so none of the stage
        // acts once one is found.
        foreach (var cutId in partIds)
        {
            var cut = active.Blueprint?.ByInstanceId(cutId);
            var flightTermination = cut is null ? null : PartCatalog.Resolve(cut)?.FlightTermination;
            // Actions numbered up to ForceOff are the plain switch actions. Higher values are the
            // named actions handled further down.
            if (flightTermination is not null && (int)stage.ActionFor(cutId) <= (int)StagedAction.ForceOff)
            {
                // A flight-termination part hands the request to its resolver;
                // nothing else in the stage fires.
                FlightTerminationResolver.Request(world, active, cutId);
                // An empty result means nothing is refused, so the stage is consumed and not
                // reinserted.
                return [];
            }
        }
        // Vessels born during this stage are appended from this index on. BornHolderOf and the
        // retries search from here.
        var vesselsBefore = world.Vessels.Count;
        // A later reference comparison against this value tells whether the stage changed the
        // active vessel's structure.
        var structure = active.Structure;
        // Fairing shells this stage releases itself do not seal the parts inside them.
        var releasedByStage = ShellsReleasedBy(active, stage);
        var separators = new List<string>();
        Dictionary<string, string>? sealedBy = null; // enclosing fairing per separator that fires sealed
        List<(string Id, StagedAction Action)>? pistons = null;
        List<(string Id, StagedAction Action)>? hinges = null;
        List<string>? bombs = null;
        List<string>? jettisons = null;
        List<string>? docking = null;
        var refused = new List<string>();
        foreach (var id in partIds)
        {
            var action = stage.ActionFor(id);
            var part = active.Blueprint?.ByInstanceId(id);
            if (part is null)
            {
                continue;
            }
            var def = PartCatalog.Resolve(part);
            if (def is null)
            {
                continue;
            }
            // A named action on a part that cannot take it is skipped silently and is not retried.
            if ((int)action > (int)StagedAction.ForceOff && !StageOps.SupportsAction(def, part, action))
            {
                continue;
            }
            var sealedBy_ =
                FairingSeal.SealedEnclosingFairingId(active.Blueprint, active.State, id);
            // A part counts as sealed only when its enclosing shell is not among those this same
            // stage releases.
            var sealedOff = sealedBy_ is not null && (releasedByStage is null || !releasedByStage.Contains(sealedBy_));
            if (sealedOff && (int)action <= (int)StagedAction.ForceOff
                && FairingSeal.SeparatorFiresSealed(active.Blueprint, sealedBy_!, def))
            {
                // The separator still fires; the shell is remembered so that the cut
                // can report the seal when it does not go off on its own.
                (sealedBy ??= [])[id] = sealedBy_!;
                // Clearing the flag lets the separator continue down the normal path, so it is
                // collected below.
                sealedOff = false;
            }
            if (sealedOff)
            {
                if ((int)action <= (int)StagedAction.ForceOff
                    && FairingSeal.EngineSwitchWorksSealed(def))
                {
                    // An engine switch still works inside a sealed shell.
                    if (action == StagedAction.ForceOff || (action == StagedAction.Toggle && ResolveToggle(active, id, def)))
                    {
                        DisableEngine(active, id, def);
                    }
                    else
                    {
                        EnableEngine(active, id);
                    }
                    continue;
                }
                if (def.ActsAsSeparator && (int)action <= (int)StagedAction.ForceOff)
                {
                    SeparatorResolver.ReportSealed(world, active, id, sealedBy_!);
                }
                // Sealed parts are refused, so they return in the reinserted stage and retry once
                // the shell is gone.
                refused.Add(id);
                continue;
            }
            if (action is StagedAction.CrossfeedOpen or StagedAction.CrossfeedClose)
            {
                // The action is named by the stage, so no part kind is tested.
                CrossfeedControl.SetOpen(active, id, action == StagedAction.CrossfeedOpen);
                continue;
            }
            // Crossfeed actions have already been handled, so every remaining higher action is a
            // winch order. Any value other than PayOut or Hold reels in.
            if ((int)action > (int)StagedAction.ForceOff)
            {
                // A timed winch order: a refusal is reported back for a retry.
                var command = action switch
                {
                    StagedAction.WinchPayOut => WinchCommand.PayOut,
                    StagedAction.WinchHold => WinchCommand.Hold,
                    _ => WinchCommand.ReelIn,
                };
                if (!WinchResolver.Command(world, active, id, command))
                {
                    refused.Add(id);
                }
                continue;
            }
            if (def.LaunchEscape is not null)
            {
                // Any result other than Jettisoned counts as a refusal.
                if (LaunchEscapeResolver.Jettison(world, active, id) != LaunchEscapeResolver.Action.Jettisoned)
                {
                    refused.Add(id);
                }
                continue;
            }
            if (def.Winch is not null)
            {
                // A plainly staged winch reels in on ForceOff, while Toggle and ForceOn both pay
                // out.
                var command = action == StagedAction.ForceOff ? WinchCommand.ReelIn : WinchCommand.PayOut;
                if (!WinchResolver.Command(world, active, id, command))
                {
                    refused.Add(id);
                }
                continue;
            }

            if (def.ActsAsSeparator)
            {
                // Separators are only collected here. They fire after jettisons, undocking and
                // pistons have run.
                separators.Add(id);
                continue;
            }
            if (def.Piston is not null)
            {
                (pistons ??= []).Add((id, action));
                continue;
            }
            if (def.Hinge is not null)
            {
                // The hinge is triggered now and retried once the stage's cuts
                // have split the vessel.
                HingeControl.Trigger(active, id, OutwardFor(action));
                (hinges ??= []).Add((id, action));
                continue;
            }
            if (def.Category == PartCategory.Bomb)
            {
                // Bombs go off after the stage's cuts have resolved.
                (bombs ??= []).Add(id);
                continue;
            }
            var laser = def.Laser;
            if (laser is not null)
            {
                if (!TryFireWeapon(world, active, id, laser))
                {
                    refused.Add(id);
                }
                continue;
            }

            if (def.Category == PartCategory.Grabber)
            {
                StageGrabber(world, active, id, action);
                continue;
            }

            // From here one of the part's own toggles flips.
            var disableIt = action == StagedAction.ForceOff;
            if (action == StagedAction.Toggle)
            {
                disableIt = ResolveToggle(active, id, def);
            }
            if (StageOps.StagesLightsOnly(def))
            {
                if (disableIt)
                {
                    active.State.CabinLightsOnIds.Remove(id);
                }
                else
                {
                    active.State.CabinLightsOnIds.Add(id);
                }
                continue;
            }
            // RCS and control-surface checks do not continue the loop, so the same part still goes
            // through the category switch and the deploy step.
            if (def.Rcs is not null)
            {
                // The RCS flag covers the whole vessel, so any staged RCS part sets it for all.
                active.State.RcsEnabled = !disableIt;
            }
            if (def.WingControlDeflectionRad > 0)
            {
                ControlSurfaceControl.SetEnabled(active, id, !disableIt);
            }

            switch (def.Category)
            {
                case PartCategory.Propulsion:
                    if (disableIt)
                    {
                        DisableEngine(active, id, def);
                    }
                    else
                    {
                        EnableEngine(active, id);
                    }
                    break;
                case PartCategory.Recovery:
                    if (disableIt)
                    {
                        ParachuteResolver.Cut(active, id, world);
                    }
                    else
                    {
                        var advanced = ParachuteResolver.Advance(active, id, world, releasingWallId: sealedBy_);
                        // A chute that burned, was severed or was culled did not deploy, so it is
                        // retried.
                        if (advanced is ParachuteDeployResult.BurnedWithGas or ParachuteDeployResult.SeveredByShroud
                            or ParachuteDeployResult.Severed or ParachuteDeployResult.Culled)
                        {
                            refused.Add(id);
                        }
                    }
                    break;
                case PartCategory.Fairing:
                    // A cargo bay opens and closes. A plain fairing only jettisons when switched
                    // on, and ForceOff does nothing to it.
                    if (part.FairingIsCargoBay)
                    {
                        CargoBayResolver.SetOpen(world, active, id, !disableIt);
                    }
                    else if (!disableIt)
                    {
                        (jettisons ??= []).Add(id);
                    }
                    break;
                case PartCategory.Docking:
                    (docking ??= []).Add(id);
                    break;
                case PartCategory.Drill:
                    if (disableIt)
                    {
                        active.State.ActiveDrillIds.Remove(id);
                    }
                    else
                    {
                        active.State.ActiveDrillIds.Add(id);
                    }
                    break;
                case PartCategory.Wheel:
                    if (disableIt)
                    {
                        active.State.DisabledWheelIds.Add(id);
                    }
                    else
                    {
                        active.State.DisabledWheelIds.Remove(id);
                    }
                    break;
            }

            var deploy = def.Deploy;
            if (deploy is not null && deploy.HasMotion)
            {
                if (disableIt)
                {
                    active.State.DeployedDeployableIds.Remove(id);
                }
                else
                {
                    active.State.DeployedDeployableIds.Add(id);
                }
            }
        }
        if (jettisons is not null)
        {
            foreach (var id in jettisons)
            {
                // Each part is looked up again because an earlier jettison or undock in this loop
                // may have moved it to another vessel.
                if (active.Blueprint?.ByInstanceId(id) is not null)
                {
                    FairingJettisonResolver.Jettison(world, active, id);
                }
            }
        }
        if (docking is not null)
        {
            foreach (var id in docking)
            {
                if (active.Blueprint?.ByInstanceId(id) is not null)
                {
                    DockingResolver.Undock(world, active, id);
                }
            }
        }
        // Vessels born from jettisons and undocking come before this index, so the piston retry
        // and the bombs do not search them.
        var vesselsAfter = world.Vessels.Count;
        var holders = pistons is not null
            ? TriggerStagedPistons(world, active, pistons)
            : null;
        ZeroPushFirst(active, separators);
        // Separators already fired together with an earlier one of this stage.
        HashSet<string>? ranBy = null;
        // Remaining cuts, grouped per holding vessel so each group fires at once.
        List<(Vessel Holder, List<string> Members)>? patchesToCut = null;
        foreach (var id in separators)
        {
            // These were already fired along with an earlier separator's patch.
            if (ranBy is not null && ranBy.Contains(id))
            {
                continue;
            }
            // The holder is the active vessel or a piston-freed vessel, or else any vessel born
            // during this stage. A part found on none of them is skipped.
            var holder = HolderOf(active, holders, id) ?? BornHolderOf(world, vesselsBefore, id);
            if (holder is null)
            {
                continue;
            }
            var preFiredBy = SeparatorResolver.FireUnreported(world, holder, id, out var patchRiders);
            // A non-null result means the cut went off on its own. Every rider in its patch counts
            // as fired and is skipped.
            if (preFiredBy is not null)
            {
                (ranBy ??= []).UnionWith(patchRiders!);
            }
            else if (sealedBy is not null && sealedBy.TryGetValue(id, out var shellId))
            {
                // This sealed separator did not go off on its own, so the seal is reported and it
                // is retried later.
                SeparatorResolver.ReportSealed(world, holder, id, shellId);
                refused.Add(id);
            }
            else
            {
                patchesToCut ??= [];
                // Groups are keyed by vessel identity, so every cut on one holder fires in a
                // single call.
                var index = patchesToCut.FindIndex(b => ReferenceEquals(b.Holder, holder));
                if (index < 0)
                {
                    patchesToCut.Add((holder, [id]));
                }
                else
                {
                    patchesToCut[index].Members.Add(id);
                }
            }
        }
        if (patchesToCut is not null)
        {
            foreach (var (holder, cutMembers) in patchesToCut)
            {
                SeparatorResolver.FireTogether(world, holder, cutMembers);
            }
        }
        // Locked pistons are retried only when the stage had separators that could have split
        // their vessel.
        if (pistons is not null && separators.Count > 0)
        {
            RetryLockedPistons(world, active, holders, vesselsAfter, pistons);
        }
        if (hinges is not null)
        {
            RetryRigidHinges(world, active, holders, vesselsBefore, structure, hinges);
        }
        // This runs on every activation, even when the stage staged no hinge.
        RetryEarlierTurnedHinges(world, active, vesselsBefore, structure);
        if (bombs is not null)
        {
            DetonateStagedBombs(world, active, holders, vesselsAfter, bombs);
        }
        return refused;
    }

    /// <summary>
    /// Detonates the stage's bombs on whichever vessel holds each of them once the
    /// stage's splits have happened.
    /// </summary>
    private static void DetonateStagedBombs(
        WorldState world, Vessel active, List<Vessel>? holders, int vesselsBefore, List<string> bombs)
    {
        foreach (var partId in bombs)
        {
            // A holder that has left the world no longer counts; the bomb is then
            // looked for among the vessels born since.
            var holder = HolderOf(active, holders, partId);
            // A holder that has left the world no longer counts.
            if (holder is not null && !world.ContainsVessel(holder))
            {
                holder = null;
            }
            // The search starts at the index passed in and covers only vessels appended after it.
            for (var v = vesselsBefore; holder is null && v < world.Vessels.Count; v++)
            {
                if (world.Vessels[v].Blueprint?.ByInstanceId(partId) is not null)
                {
                    holder = world.Vessels[v];
                }
            }

            if (holder is not null)
            {
                BombDetonationResolver.Detonate(world, holder, partId, active.Id);
            }
        }
    }

    /// <summary>
    /// Toggles a staged laser. A cycling laser refuses while its previous cycle is
    /// still running.
    /// </summary>
    private static bool TryFireWeapon(WorldState world, Vessel active, string id, LaserSpec laser)
    {
        // A non-default mode marks a cycling laser. Started at 10.0 with CycleSeconds 3, it
        // refuses until SimTime reaches 13.0, and the part is queued again.
        if (laser.Mode != default
            && active.State.WeaponStartedAt.TryGetValue(id, out var startedAt)
            && world.SimTime - startedAt < laser.CycleSeconds)
        {
            return false;
        }
        PilotCommandResolver.ToggleLaser(active, id, world.SimTime);
        return true;
    }

    /// <summary>
    /// Stages a grabber: first tries to toggle its anchor, otherwise moves its arm
    /// as a deployable.
    /// </summary>
    private static void StageGrabber(WorldState world, Vessel active, string id, StagedAction action)
    {
        var anchored = active.State.GrabberAnchors.ContainsKey(id);
        // The anchor is tried only when the action would change it. Toggle always tries it.
        if (action == StagedAction.Toggle
            || (action == StagedAction.ForceOn && !anchored)
            || (action == StagedAction.ForceOff && anchored))
        {
            if (GrabberResolver.Toggle(world, active, id))
            {
                return;
            }
        }
        // When ForceOn finds the grabber already anchored, nothing more is needed.
        if (action == StagedAction.ForceOn && anchored)
        {
            return;
        }
        // Reached when the anchor toggle failed or was not tried. ForceOff on an anchored grabber
        // whose release failed retracts the arm.
        var deploy = action switch
        {
            StagedAction.ForceOn => true,
            StagedAction.ForceOff => false,
            _ => !active.State.DeployedDeployableIds.Contains(id),
        };
        if (deploy)
        {
            active.State.DeployedDeployableIds.Add(id);
        }
        else
        {
            active.State.DeployedDeployableIds.Remove(id);
        }
    }

    /// <summary>
    /// Unlocks and triggers the staged pistons that were still locked before the
    /// stage's cuts, each on the vessel that now holds it.
    /// </summary>
    private static void RetryLockedPistons(
        WorldState world, Vessel active, List<Vessel>? holders, int vesselsBefore, List<(string Id, StagedAction Action)> pistons)
    {
        HashSet<string>? moved = null;
        foreach (var (id, action) in pistons)
        {
            var holder = HolderOf(active, holders, id) ?? BornHolderOf(world, vesselsBefore, id);
            // The moved set stops a gang from being unlocked and triggered once per member.
            if (holder is null || moved?.Contains(id) == true)
            {
                continue;
            }
            if (PistonControl.IsLocked(holder, id) && PistonControl.TryUnlock(world, holder, id))
            {
                PistonControl.Trigger(world, holder, id, OutwardFor(action));
                MarkGangMoved(holder, id, ref moved);
            }
        }
    }

    /// <summary>
    /// Unlocks and triggers staged hinges that stayed rigid, once the stage has split
    /// the vessel holding them.
    /// </summary>
    private static void RetryRigidHinges(
        WorldState world, Vessel active, List<Vessel>? holders, int vesselsAtStart, Assembly structureAtStart,
        List<(string Id, StagedAction Action)> hinges)
    {
        foreach (var (id, action) in hinges)
        {
            var holder = HolderOf(active, holders, id) ?? BornHolderOf(world, vesselsAtStart, id);
            if (holder is null)
            {
                continue;
            }
            // When the active vessel kept its structure, nothing split, so the retry is skipped.
            if (ReferenceEquals(holder, active) && ReferenceEquals(active.Structure, structureAtStart))
            {
                continue;
            }
            if (HingeControl.IsRigid(holder, id) && HingeControl.TryUnlock(world, holder, id))
            {
                HingeControl.Trigger(holder, id, OutwardFor(action));
            }
        }
    }

    /// <summary>
    /// Retries earlier turned rigid hinges on the active vessel when its structure
    /// changed, and on every vessel born during the stage.
    /// </summary>
    private static void RetryEarlierTurnedHinges(WorldState world, Vessel active, int vesselsAtStart, Assembly structureAtStart)
    {
        // The active vessel may have left the world during the stage, and then it is not retried.
        if (world.ContainsVessel(active) && !ReferenceEquals(active.Structure, structureAtStart))
        {
            HingeControl.RetryTurnedRigid(world, active);
        }
        for (var v = vesselsAtStart; v < world.Vessels.Count; v++)
        {
            HingeControl.RetryTurnedRigid(world, world.Vessels[v]);
        }
    }

    /// <summary>Adds every member of the piston's gang to <paramref name="moved"/>.</summary>
    private static void MarkGangMoved(Vessel owner, string pistonId, ref HashSet<string>? moved)
    {
        var gang = PistonGang.Of(owner, pistonId);
        // Without a gang nothing is marked, not even the piston itself.
        if (gang is null)
        {
            return;
        }
        moved ??= [];
        foreach (var member in gang.Members)
        {
            moved.Add(member);
        }
    }

    /// <summary>
    /// Toggle and the other actions give null, which leaves the direction to the control.
    /// </summary>
    private static bool? OutwardFor(StagedAction action) => action switch
    {
        StagedAction.ForceOn => true,
        StagedAction.ForceOff => false,
        _ => null,
    };

    /// <summary>The active vessel or one of <paramref name="holders"/> that holds the part.</summary>
    private static Vessel? HolderOf(Vessel active, List<Vessel>? holders, string partId)
    {
        // The active vessel is checked first and wins over any freed vessel.
        if (active.Blueprint?.ByInstanceId(partId) is not null)
        {
            return active;
        }
        if (holders is null)
        {
            return null;
        }
        foreach (var holder in holders)
        {
            if (holder.Blueprint?.ByInstanceId(partId) is not null)
            {
                return holder;
            }
        }
        return null;
    }

    /// <summary>The first vessel from index <paramref name="bornFrom"/> on that holds the part.</summary>
    private static Vessel? BornHolderOf(WorldState world, int bornFrom, string partId)
    {
        for (var v = bornFrom; v < world.Vessels.Count; v++)
        {
            if (world.Vessels[v].Blueprint?.ByInstanceId(partId) is not null)
            {
                return world.Vessels[v];
            }
        }
        return null;
    }

    /// <summary>
    /// Detaches the armed staged pistons together, then triggers each staged piston on
    /// its holder. Returns the active vessel and every vessel the pistons freed.
    /// </summary>
    private static List<Vessel> TriggerStagedPistons(WorldState world, Vessel active, List<(string Id, StagedAction Action)> pistons)
    {
        var holders = new List<Vessel> { active };
        // Armed pistons detach together before any trigger, and every vessel they free joins the
        // holder list.
        holders.AddRange(PistonControl.DetachTogether(world, active, ArmedStagedPistons(active, pistons)));
        HashSet<string>? moved = null;
        foreach (var (id, action) in pistons)
        {
            var holder = holders.Find(h => h.Blueprint?.ByInstanceId(id) is not null);
            if (holder is null || moved?.Contains(id) == true)
            {
                continue;
            }
            // Only events raised by this trigger are scanned for freed vessels.
            var eventsBefore = world.SimEvents.Count;
            PistonControl.Trigger(world, holder, id, OutwardFor(action));
            MarkGangMoved(holder, id, ref moved);
            // A detaching piston frees a vessel that may hold later pistons.
            for (var i = eventsBefore; i < world.SimEvents.Count; i++)
            {
                if (world.SimEvents[i] is PistonDetachedEvent { FreedVesselId: { } freedId }
                    && world.ById(freedId) is { } freed
                    && !holders.Contains(freed))
                {
                    // A vessel freed here can hold pistons later in the list, and they are then
                    // found by Find above.
                    holders.Add(freed);
                }
            }
        }
        return holders;
    }

    /// <summary>The staged pistons, one per gang, whose head is set to detach and not yet released.</summary>
    private static List<string> ArmedStagedPistons(Vessel active, List<(string Id, StagedAction Action)> pistons)
    {
        var armed = new List<string>();
        HashSet<string>? seen = null;
        foreach (var (id, _) in pistons)
        {
            // The seen set keeps this to one piston per gang. The whole gang is marked even when
            // the piston is not armed.
            if (seen?.Contains(id) == true)
            {
                continue;
            }
            var part = active.Blueprint?.ByInstanceId(id);
            if (part is null)
            {
                continue;
            }
            MarkGangMoved(active, id, ref seen);
            if (part.PistonDetach != default && !part.PistonHeadReleased)
            {
                armed.Add(id);
            }
        }
        return armed;
    }

    /// <summary>
    /// The fairing parts the stage itself releases: whole fairing cohorts, and cargo
    /// bay cohorts that can open. Null when there are none.
    /// </summary>
    private static HashSet<string>? ShellsReleasedBy(Vessel active, StageSpec stage)
    {
        if (active.Blueprint is not { } blueprint)
        {
            return null;
        }
        HashSet<string>? released = null;
        foreach (var id in stage.PartIds)
        {
            // ForceOff and every higher action release nothing. Only actions numbered below it
            // count.
            if ((int)stage.ActionFor(id) >= (int)StagedAction.ForceOff)
            {
                continue;
            }
            var part = blueprint.ByInstanceId(id);
            if (part is null || PartCatalog.Resolve(part)?.Category != PartCategory.Fairing)
            {
                continue;
            }
            if (part.FairingIsCargoBay)
            {
                var cohort = CargoBays.CohortContaining(blueprint, id);
                // A cargo bay cohort that cannot open does not unseal what it encloses.
                if (cohort is not null && cohort.CanOpen)
                {
                    (released ??= []).UnionWith(cohort.MemberIds);
                }
            }
            else
            {
                (released ??= []).UnionWith(FairingJettisonResolver.WalkFairingCohort(blueprint, id));
            }
        }
        return released;
    }

    /// <summary>Whether a toggle turns the part OFF, i.e. whether it is ON now.</summary>
    private static bool ResolveToggle(Vessel active, string id, PartDef def)
    {
        if (StageOps.StagesLightsOnly(def))
        {
            return active.State.CabinLightsOnIds.Contains(id);
        }
        return def.Category switch
        {
            PartCategory.Propulsion => !active.State.DisabledEngineIds.Contains(id),
            PartCategory.Recovery => active.State.ParachuteState.ContainsKey(id),
            PartCategory.Fairing => false,
            PartCategory.Drill => active.State.ActiveDrillIds.Contains(id),
            PartCategory.Wheel => !active.State.DisabledWheelIds.Contains(id),
            _ when def.Rcs is not null => active.State.RcsEnabled,
            _ when def.WingControlDeflectionRad > 0 => !active.State.DisabledControlSurfaceIds.Contains(id),
            _ => def.Deploy is { HasMotion: true } && active.State.DeployedDeployableIds.Contains(id),
        };
    }

    private static void EnableEngine(Vessel vessel, string instanceId)
    {
        vessel.State.DisabledEngineIds.Remove(instanceId);
    }

    private static void DisableEngine(Vessel vessel, string instanceId, PartDef def)
    {
        // An engine that is already disabled is left alone, which keeps the fuel check from
        // running twice.
        if (vessel.State.DisabledEngineIds.Contains(instanceId))
        {
            return;
        }
        // When the fuel check refuses, the engine stays on. This is not reported as a refusal, so
        // it is not retried.
        if (VesselFuel.RefusesPartDisable(vessel, instanceId, def))
        {
            return;
        }
        vessel.State.DisabledEngineIds.Add(instanceId);
    }
}
