using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Client-facing text for build refusals.</summary>
public static class EvaBuildRefusals {
    /// <summary>Placing uses the craft-limit text; other operations use the plain text.</summary>
    public static string Text(EvaBuildRefusal refusal, EvaBuildOp op)
        => op != EvaBuildOp.Place ? Text(refusal) : FitText(refusal);

    /// <summary>Cost text that does not suggest mining when mining is unavailable.</summary>
    public static string AffordText(EvaBuildRefusal refusal, bool canMine)
        => canMine
            ? Text(refusal)
            : refusal switch {
                EvaBuildRefusal.NotEnoughMetal =>
                    Loc.T("Not enough metal. Bring stocked crates or bins."),
                EvaBuildRefusal.NotEnoughRare =>
                    Loc.T("Not enough rare elements. Bring stocked crates or bins."),
                EvaBuildRefusal.NotEnoughExotic =>
                    Loc.T("Not enough exotic matter. Bring stocked crates or bins."),
                _ => Text(refusal)
            };

    /// <summary>Cost text for costs that exceed the craft's limit.</summary>
    public static string FitText(EvaBuildRefusal refusal)
        => refusal switch {
            EvaBuildRefusal.NotEnoughMetal =>
                Loc.T("Colony-paid metal exceeds this craft's limit. Bring stocked crates or bins."),
            EvaBuildRefusal.NotEnoughRare =>
                Loc.T("Colony-paid rare elements exceed this craft's limit. Bring stocked crates or bins."),
            EvaBuildRefusal.NotEnoughExotic =>
                Loc.T("Colony-paid exotic matter exceeds this craft's limit. Bring stocked crates or bins."),
            EvaBuildRefusal.NotEnoughFuel =>
                Loc.T("Colony-filled fuel exceeds this craft's limit. Use a craft carrying less fuel."),
            _ => Text(refusal)
        };

    /// <summary>Side-mount-only parts must touch the craft with their mount side.</summary>
    public static string NotAttachedText(PartDef? held)
        => held != null && GarleZa.Core.Rocket.Blueprint.VesselPartitioner
            .IsSideMountOnly(held)
            ? Loc.T("The mount side must touch the craft.")
            : Text(EvaBuildRefusal.NotAttached);

    /// <summary>The human reason a build action was refused.</summary>
    public static string Text(EvaBuildRefusal refusal)
        => refusal switch {
            EvaBuildRefusal.NoSuit =>
                Loc.T("A living astronaut on EVA is required."),
            EvaBuildRefusal.BagFull => Loc.T("The bag is full."),
            EvaBuildRefusal.TooBig => Loc.T("Too big to carry."),
            EvaBuildRefusal.TooHeavy =>
                Loc.T("Too heavy to carry in this gravity."),
            EvaBuildRefusal.TooMuchMass =>
                Loc.T("Too much mass to move at once."),
            EvaBuildRefusal.OutOfReach =>
                Loc.T("Part is outside build range. Move closer."),
            EvaBuildRefusal.NotEditable =>
                Loc.T("Craft is out of sync. Sync first."),
            EvaBuildRefusal.OtherPlayersCraft =>
                Loc.T("Craft belongs to another player."),
            EvaBuildRefusal.LockedCraft =>
                Loc.T("Craft is locked by its owner."),
            EvaBuildRefusal.HandDeployOnly =>
                Loc.T("This part must be deployed from the craft's controls."),
            EvaBuildRefusal.CraftChanged =>
                Loc.T("Craft changed. Close and reopen BUILD."),
            EvaBuildRefusal.CrewAboard =>
                Loc.T("Crew must leave the craft first."),
            EvaBuildRefusal.HoldsCraftTogether =>
                Loc.T("Remove the attached parts first."),
            EvaBuildRefusal.BuilderOnly =>
                Loc.T("Fit this part in the rocket builder."),
            EvaBuildRefusal.EngineRunning =>
                Loc.T("Stop the engine first."),
            EvaBuildRefusal.SealedInShell =>
                Loc.T("Open the surrounding shell first."),
            EvaBuildRefusal.MovingTooFast =>
                Loc.T("Relative speed is too high. Match speeds first."),
            EvaBuildRefusal.Overlaps =>
                Loc.T("Part overlaps another object."),
            EvaBuildRefusal.NotAttached =>
                Loc.T("Part must touch the craft to attach."),
            EvaBuildRefusal.NoSuchItem =>
                Loc.T("Item is no longer available."),
            EvaBuildRefusal.NoSuchPart =>
                Loc.T("Part is no longer available."),
            EvaBuildRefusal.NotHere =>
                Loc.T("Action unavailable for this part."),
            EvaBuildRefusal.StorageFull =>
                Loc.T("Storage is full."),
            EvaBuildRefusal.PrivateTimeline =>
                Loc.T("Out of sync. Press SYNC before building."),
            EvaBuildRefusal.Docked =>
                Loc.T("Undock the craft first."),
            EvaBuildRefusal.ParachuteUsed =>
                Loc.T("Repack the parachute first."),
            EvaBuildRefusal.DrillRunning =>
                Loc.T("Stop the drill first."),
            EvaBuildRefusal.StorageNotEmpty =>
                Loc.T("Empty the storage first."),
            EvaBuildRefusal.InTheGround =>
                Loc.T("Part intersects the ground."),
            EvaBuildRefusal.InTheWay =>
                Loc.T("Part overlaps an astronaut."),
            EvaBuildRefusal.NoRoom =>
                Loc.T("No room to set it down here."),
            EvaBuildRefusal.InFlight => Loc.T("Land the craft first."),
            EvaBuildRefusal.HeldByGrabber =>
                Loc.T("Release the grabber holding this craft."),
            EvaBuildRefusal.NaturalObject =>
                Loc.T("Natural objects can't be taken apart."),
            EvaBuildRefusal.BetweenStars =>
                Loc.T("Building is unavailable between stars."),
            EvaBuildRefusal.NoStorage =>
                Loc.T("This part has no cargo storage."),
            EvaBuildRefusal.RopeTied =>
                Loc.T("Cut the attached rope first."),
            EvaBuildRefusal.LastPart =>
                Loc.T("Take the last part instead of moving it."),
            EvaBuildRefusal.FuelWouldSpill =>
                Loc.T("New tank shape cannot hold the fuel aboard."),
            EvaBuildRefusal.ControlledFrom =>
                Loc.T("Another pilot is using this part."),
            EvaBuildRefusal.WouldPushIntoCraft =>
                Loc.T("Move would push this craft into another craft."),
            EvaBuildRefusal.NoCheat =>
                Loc.T("Enable Free EVA parts in Cheats."),
            EvaBuildRefusal.NotEnoughMetal =>
                Loc.T("Not enough metal. Bring stock or mine more."),
            EvaBuildRefusal.NotEnoughRare =>
                Loc.T("Not enough rare elements. Bring stock or mine more."),
            EvaBuildRefusal.NotEnoughExotic =>
                Loc.T("Not enough exotic matter. Bring stock or mine more."),
            EvaBuildRefusal.NotEnoughFuel =>
                Loc.T("Fuel budget exceeded. Add stocked fuel depots."),
            EvaBuildRefusal.PlanFull =>
                Loc.T("Plan is full. Build the current plan first."),
            EvaBuildRefusal.NotWeldable =>
                Loc.T("This part cannot be welded."),
            EvaBuildRefusal.NotResearched => Loc.T("Not researched yet."),
            EvaBuildRefusal.NoGround =>
                Loc.T("No supporting ground here."),
            EvaBuildRefusal.NothingToRecover =>
                Loc.T("No materials can be recovered."),
            EvaBuildRefusal.AlreadyPacked =>
                Loc.T("Parachute is already packed."),
            EvaBuildRefusal.GroundTooUneven =>
                Loc.T("Ground is too uneven. Choose a flatter spot."),
            EvaBuildRefusal.OnUnfitPlannedPart =>
                Loc.T("Supporting planned part no longer fits."),
            EvaBuildRefusal.NoSuchCraft =>
                Loc.T("Craft is no longer available."),
            EvaBuildRefusal.GroundBulges =>
                Loc.T("Uneven support. Choose flatter ground."),
            EvaBuildRefusal.PadNotLevel =>
                Loc.T("Launch pad needs nearly level ground."),
            EvaBuildRefusal.SuitMoving =>
                Loc.T("Moving too fast to place. Slow down or land."),
            EvaBuildRefusal.NeedsMoreHands =>
                Loc.T("Too heavy alone. Bring more astronauts."),
            EvaBuildRefusal.InvalidGeometry =>
                Loc.T("Invalid part shape, size or grid."),
            EvaBuildRefusal.InvalidBuildPose =>
                Loc.T("Invalid build position or motion."),
            EvaBuildRefusal.RopeEndsFree =>
                Loc.T("Tie both ends of each rope to new parts built here."),
            EvaBuildRefusal.EvaActionInvalid => Loc.T("That action is not possible here."),
            EvaBuildRefusal.OverlapsSuit => Loc.T("An astronaut is in the way."),
            EvaBuildRefusal.PushedIntoSurface => Loc.T("Would push the craft into the ground."),
            EvaBuildRefusal.OrientationOutOfReach => Loc.T("Too far away to turn this part."),
            EvaBuildRefusal.ImportGroupInvalid => Loc.T("The imported parts do not fit together."),
            EvaBuildRefusal.StagingUnavailable => Loc.T("The build cannot be tried right now."),
            EvaBuildRefusal.MissingPart => Loc.T("A part of this edit is missing."),
            EvaBuildRefusal.NotYourSuit => Loc.T("That astronaut is not yours."),
            EvaBuildRefusal.VesselDockingLocked => Loc.T("The craft is docking. Try again after."),
            EvaBuildRefusal.OversizedDraft => Loc.T("This build is too large."),
            EvaBuildRefusal.CraftLimitExceeded => Loc.T("Too many craft in this world."),
            EvaBuildRefusal.DraftOriginalStale => Loc.T("The craft changed since this edit was drafted."),
            EvaBuildRefusal.PartLocked => Loc.T("This part is locked."),
            EvaBuildRefusal.LimitReached => Loc.T("A build limit is reached."),
            EvaBuildRefusal.PersistenceClaimChanged => Loc.T("The craft's owner changed."),
            _ => "",
        };
}
