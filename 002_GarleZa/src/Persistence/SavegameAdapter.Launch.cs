/*
 * Builds the save for a new launch and commits it into a running world. LaunchNewRocket takes an
 * older save and builds a fresh launch world at the pad or colony site. It drops the pad
 * occupants, renames the new vessel snapshots so their ids don't clash with the kept ones, and
 * stitches everything into one new Savegame. LaunchIntoWorld and RelaunchIntoWorld snapshot the
 * live world, run LaunchNewRocket against it, then hand the result to ApplyStitchedLaunch.
 * ApplyStitchedLaunch compares vessel ids, builds the added vessels in a separate staging world,
 * and runs a payment callback before it changes the live world. Suits step aside and orbit
 * placement happens only after that commit.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    /// <summary>Stitch a freshly built launch into a previous save: clear the pad, rename the new snapshots, keep the rest of the world.</summary>
    public static LaunchNewRocketResult LaunchNewRocket(
        Savegame previous, GridBlueprint launchBlueprint, string? spawnBodyId = null, string? spawnStructureId = null,
        IReadOnlySet<string>? protectedVesselIds = null, GarleZa.Core.Sim.WorldState? liveWorld = null,
        bool seekFreePadSpot = true, string? retiringVesselId = null, (double Angle, double Clearance)? colonySite = null,
        GridBlueprint? designBlueprint = null)
    {
        // HostProfile.Measure returns a disposable scope, so each measured stage ends when its
        // using block exits; this first stage runs WorldContent.EnsureActive on the incoming save
        // before migration reads it.
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.EnsureActive"))
        {
            GarleZa.Mods.WorldContent.EnsureActive(previous);
        }
        // MigrateBeforeLaunch returns a save and the parameter is reassigned, so every later step,
        // including the FreshAt closure, sees the migrated data.
        previous = MigrateBeforeLaunch(previous);
        // Any vessel recorded as crossing between stars blocks the pad launch; the throw comes
        // before any world is built, so nothing has to be undone.
        if (previous.InterstellarVessels.Count > 0)
        {
            throw new InvalidOperationException(Loc.T("Resume this world to launch from the pad: its crossing waits between stars meanwhile."));
        }
        // design is the blueprint handed to StitchLaunchSave and PayDetachedLaunch; colony
        // launches pass the design as it stood before colony pricing, and other launches reuse the
        // launch blueprint.
        launchBlueprint = EffectiveLaunchBlueprint(launchBlueprint);
        var design = designBlueprint is null ? launchBlueprint : EffectiveLaunchBlueprint(designBlueprint);
        // BuilderSite receives whether the save is in story mode and picks the pad body and
        // structure; the requested body falls back to the save's start body.
        var (padBodyId, padStructureId) = GarleZa.Core.Career.CareerRules.BuilderSite(
            previous.Mode == "story", spawnBodyId ?? previous.StartBodyId, spawnStructureId);
        // A colony pad structure with no resolved colony site is refused as NoPad; LaunchIntoWorld
        // supplies that site after it checks the colony.
        if (GarleZa.Core.Colony.ColonyPad.IsPadSite(padStructureId) && colonySite is null)
        {
            throw new GarleZa.Core.Colony.ColonyLaunchRefusedException(GarleZa.Core.Colony.ColonyLaunchRefusal.NoPad);
        }
        // Colony launches give the fresh world no spawn structure; the craft is placed by the
        // site's angle and clearance instead.
        string? spawnStructure = colonySite is null ? padStructureId : null;

        // The local function captures every build input except the pad offset, so the launch world
        // can be rebuilt at a shifted spot with everything else the same.
        GarleZa.Core.Sim.WorldState FreshAt(double padOffsetMetres)
        {
            using (GarleZa.Core.Sim.HostProfile.Measure("Launch.FreshWorld"))
            {
                return FreshLaunchWorld(launchBlueprint, padBodyId, spawnStructure, colonySite?.Angle, colonySite?.Clearance, false,
                    previous.SolarSystemScale, previous.TerrainGeneration, previous.RequiredMods, previous.NextCrewOrdinal, null,
                    LaunchSystemOf(previous, padBodyId), padOffsetMetres, colonySite is not null, previous);
            }
        }

        // The first build at offset zero gives LaunchPadOccupants a world to test the new craft's
        // footprint against.
        var fresh = FreshAt(0d);
        IReadOnlySet<string> cleared;
        GarleZa.Core.Sim.PadSuitClearance? padSuits;
        double padOffset;
        // A colony launch clears no previous vessels, has no suits to move and keeps a zero
        // offset.
        if (colonySite is not null)
        {
            cleared = new HashSet<string>();
            padSuits = null;
            padOffset = 0d;
        }
        else
        {
            using (GarleZa.Core.Sim.HostProfile.Measure("Launch.PadOccupants"))
            {
                // LaunchPadOccupants returns the ids of previous vessels to drop from the save;
                // its out parameters carry the suits that must step aside and a pad offset, which
                // may be nonzero when seeking a free spot is allowed.
                cleared = LaunchPadOccupants(previous, fresh, padStructureId, protectedVesselIds, liveWorld, out padSuits,
                    seekFreePadSpot, retiringVesselId, out padOffset);
            }
        }
        // The pad spot moved: rebuild the launch world at the free spot.
        if (padOffset != 0d) { fresh = FreshAt(padOffset); }
        // The fresh world is turned into a save under the previous save's name, so its snapshots
        // can be merged with the old ones.
        Savegame freshSave;
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.FreshSave"))
        {
            freshSave = ToSavegame(fresh, previous.Name, padBodyId, launchBlueprint, padStructureId);
        }
        // Kept vessels keep their order from the previous save; only the ids in cleared are left
        // out.
        var kept = new List<VesselSnapshot>();
        foreach (var snapshot in previous.Vessels)
        {
            if (!cleared.Contains(snapshot.Id)) { kept.Add(snapshot); }
        }
        // ordinal starts at the previous save's effective launch ordinal and is passed by ref, so
        // RenameLaunchSnapshots can advance it while it assigns ids that avoid the kept ones.
        int ordinal = EffectiveNextLaunchOrdinal(previous);
        var renamed = RenameLaunchSnapshots(freshSave.Vessels, freshSave.ActiveVesselId, SnapshotIds(kept), ref ordinal);
        // Kept vessels come first and renamed launch vessels after; the capacity matches the final
        // count exactly.
        var vessels = new List<VesselSnapshot>(kept.Count + renamed.Snapshots.Count);
        vessels.AddRange(kept);
        vessels.AddRange(renamed.Snapshots);
        var allIds = SnapshotIds(vessels);
        var newIds = SnapshotIds(renamed.Snapshots);
        // StitchLaunchSave receives the advanced ordinal and the rename map, so the stitched save
        // continues numbering from this launch and refers to the new ids.
        var stitched = StitchLaunchSave(previous, design, freshSave, vessels, renamed.ActiveId, allIds, SnapshotIds(kept), renamed.IdMap, ordinal);
        // A colony launch leaves the world's home pad as it was.
        if (colonySite is not null)
        {
            // With a colony site the stitched save's start body and structure are replaced by the
            // previous values, so a later pad launch still uses the home pad.
            stitched = stitched with { StartBodyId = previous.StartBodyId, StartStructureId = previous.StartStructureId };
        }
        // Without a live world there is no commit step to pay from: pay here.
        if (liveWorld is null)
        {
            // Callers that pass a live world pay in the beforeCommit callback of
            // ApplyStitchedLaunch instead, so each launch is charged on one path only.
            stitched = PayDetachedLaunch(previous, stitched, design, colonySite is not null);
        }
        // newIds holds the renamed ids, the ones that appear in the stitched save.
        return new LaunchNewRocketResult(stitched, newIds, padSuits);
    }

    /// <summary>
    /// Launch a rocket the player composed and prove it in-session: commit the CURRENT world (kept alive), keep everything already up,
    /// leave the previous active vessel flying, fly the new one from the launch pad. Play continues.
    /// </summary>
    public static LiveLaunchResult LaunchIntoWorld(
        GarleZa.Core.Sim.WorldState world, string saveName, string startBodyId, GridBlueprint launchBlueprint,
        string? startStructureId, GridBlueprint newBlueprint, string? spawnBodyId = null, string? spawnStructureId = null,
        IReadOnlySet<string>? protectedVesselIds = null, GarleZa.Core.Sim.OrbitSpawn? orbit = null,
        string? retiringVesselId = null, string? colonyPlayerKey = null)
    {
        // Unbreakable parts are stripped when the world's mode does not allow them; design keeps
        // this stamped blueprint before colony preparation replaces newBlueprint, so the program
        // quote and payment price the design rather than the colony-prepared craft.
        newBlueprint = LaunchableIn(world, newBlueprint);
        newBlueprint = GarleZa.Core.Colony.ColonyProvenance.Stamp(newBlueprint, null);
        var design = newBlueprint;
        var starQuote = GarleZa.Core.Career.ProgramLaunch.Quote(
            world.Progression, EffectiveLaunchBlueprint(design),
            GarleZa.Core.Colony.ColonyPad.IsPadSite(spawnStructureId));
        // The program quote is checked before any colony work or snapshot, so a refusal leaves
        // nothing to undo.
        if (!starQuote.Allowed) { throw new GarleZa.Core.Career.ProgramLaunchRefusedException(starQuote.Refusal); }
        // sea records only whether the caller passed protected ids, captured before the colony or
        // orbit branches can fill that set; it becomes keepDebris in ApplyStitchedLaunch.
        bool sea = protectedVesselIds is not null;
        (double Angle, double Clearance)? colonySite = null;
        GarleZa.Core.Colony.ColonyLaunchQuote colonyQuote = default;
        GarleZa.Core.Colony.TransportedSupply? colonySupply = null;
        string? colonyProducer = null;
        GarleZa.Core.Colony.MaterialBill colonyBorrowed = GarleZa.Core.Colony.MaterialBill.Zero;
        GarleZa.Core.Sim.PadSuitClearance? colonyClearance = null;
        // The colony path runs only for surface launches whose body and structure ids decode as a
        // colony pad; orbital launches skip it.
        if (orbit is null && GarleZa.Core.Colony.ColonyPad.TryDecode(spawnBodyId, spawnStructureId, out var pad))
        {
            // An empty design is refused before it is priced against the colony budget.
            if (newBlueprint.Parts.Count == 0) { throw new GarleZa.Core.Colony.ColonyLaunchRefusedException(GarleZa.Core.Colony.ColonyLaunchRefusal.EmptyDesign); }
            newBlueprint = GarleZa.Core.Colony.ColonyLaunch.Prepare(
                world, EffectiveLaunchBlueprint(newBlueprint),
                GarleZa.Core.Colony.ColonyLaunch.BudgetAt(world, pad, colonyPlayerKey, retiringVesselId));
            // The quote is taken on the prepared blueprint, so its cost, budget and refusal
            // describe the craft that is actually built.
            colonyQuote = GarleZa.Core.Colony.ColonyLaunch.Quote(world, newBlueprint, pad, colonyPlayerKey, retiringVesselId);
            if (colonyQuote.Refusal != GarleZa.Core.Colony.ColonyLaunchRefusal.None)
                { throw new GarleZa.Core.Colony.ColonyLaunchRefusedException(colonyQuote.Refusal, GarleZa.Core.Colony.ColonyLaunch.Text(colonyQuote.Refusal, GarleZa.Core.Colony.ColonyLaunch.Site(world, pad, retiringVesselId), newBlueprint)); }
            // With colony production off, the blueprint is stamped with the pad's body as producer
            // against the quoted budget; the borrowed bill it returns is later stamped onto the
            // new vessels' stores.
            if (!GarleZa.Core.Colony.ColonyProduction.Enabled(world))
            {
                colonyProducer = pad.BodyId;
                newBlueprint = GarleZa.Core.Colony.ColonyProvenance.Stamp(newBlueprint, colonyProducer, colonyQuote.Budget, out colonyBorrowed);
            }
            // A missing site or supply is refused as NoPad, so colonySite and colonySupply are
            // non-null from here on, which the callback's null-forgiving uses depend on.
            var c = GarleZa.Core.Colony.ColonyLaunch.Site(world, pad, retiringVesselId)
                ?? throw new GarleZa.Core.Colony.ColonyLaunchRefusedException(GarleZa.Core.Colony.ColonyLaunchRefusal.NoPad);
            colonySupply = GarleZa.Core.Colony.ColonyLaunch.Supply(world, pad, colonyPlayerKey, retiringVesselId)
                ?? throw new GarleZa.Core.Colony.ColonyLaunchRefusedException(GarleZa.Core.Colony.ColonyLaunchRefusal.NoPad);
            colonySite = (c.Angle, c.Clearance);
            colonyClearance = GarleZa.Core.Colony.ColonyLaunch.SuitsOnPad(world, pad, c, newBlueprint);
            // Every current vessel is protected for a colony launch.
            protectedVesselIds = KeepAll(world, protectedVesselIds, null);
        }
        Savegame previous;
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.Snapshot"))
        {
            // The live world is snapshotted only after the colony checks pass; this snapshot is
            // both the stitch input and the before-state for the id comparison in
            // ApplyStitchedLaunch.
            previous = ToSavegame(world, saveName, startBodyId, launchBlueprint, startStructureId);
        }
        // An orbital launch also protects every vessel already in the world.
        if (orbit is not null) { protectedVesselIds = KeepAll(world, protectedVesselIds, null); }
        LaunchNewRocketResult next;
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.Stitch"))
        {
            // A free pad spot is sought only for plain pad launches; orbital and colony launches
            // keep offset zero.
            next = LaunchNewRocket(previous, newBlueprint, spawnBodyId, spawnStructureId, protectedVesselIds, world,
                seekFreePadSpot: orbit is null && colonySite is null, retiringVesselId: retiringVesselId, colonySite: colonySite,
                designBlueprint: colonySite is null ? null : design);
        }
        // Verify payment before the commit: a refusal leaves the world untouched.
        GarleZa.Core.Colony.ColonyStockPaymentReceipt? colonyPayment = null;
        LiveLaunchResult result;
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.Apply"))
        {
            // The callback runs after the staging world is built and before any live vessel is
            // removed, so a thrown refusal leaves the world as it was.
            result = ApplyStitchedLaunch(world, previous, next.Save, sea, () =>
            {
                if (colonySite is not null)
                {
                    // Colony payment either takes stock through TryPay, which yields a receipt, or
                    // spends the quoted amount from the supply; false from either is turned into
                    // an exception.
                    bool paidColony = colonyQuote.ConsumesStock
                        ? GarleZa.Core.Colony.ColonyStockPayment.TryPay(world, spawnBodyId, colonyPlayerKey, colonyQuote.Cost, colonySupply!, out colonyPayment, true)
                        : colonySupply!.Spend(colonyQuote.Spent);
                    if (!paidColony) { throw new InvalidOperationException("Colony resources changed. Review the launch cost and try again."); }
                }
                GarleZa.Core.Career.ProgramLaunchQuote program = default;
                // If the program payment fails after a stock payment, the receipt is refunded at
                // once before the refusal is thrown.
                if (!GarleZa.Core.Career.ProgramLaunch.TryPay(
                    world.Progression, EffectiveLaunchBlueprint(design), EffectiveNextLaunchOrdinal(previous), colonySite is not null, out program))
                {
                    colonyPayment?.RefundImmediately();
                    throw new GarleZa.Core.Career.ProgramLaunchRefusedException(program.Refusal
                        ?? "The launch payment could not be completed.");
                }
            });
        }
        // With colony production off, each new vessel still in the world has its packed bins
        // emptied against the budget and its stores stamped with the producer and borrowed bill.
        if (colonySite is not null && !GarleZa.Core.Colony.ColonyProduction.Enabled(world))
        {
            foreach (var id in result.NewVesselIds)
            {
                if (world.ById(id) is { } v)
                {
                    GarleZa.Core.Colony.ColonyLaunch.EmptyPackedBins(v, colonyQuote.Budget);
                    if (colonyProducer is not null) { GarleZa.Core.Colony.ColonyProvenance.StampStores(v, colonyProducer, colonyBorrowed); }
                }
            }
        }
        // Step aside only after the world has been accepted.
        (next.PadSuits ?? colonyClearance)?.StepAside(world);
        // A colony ship counts only once the commit above succeeds.
        if (colonySite is not null)
        {
            // Recording comes after the commit, so a refused payment never counts as a colony
            // launch.
            GarleZa.Core.Training.TrainingMilestoneEvaluator.RecordColonyLaunch(world, spawnBodyId, result.NewVesselIds);
        }
        // Orbit placement moves the committed vessels around the launch's start body.
        if (orbit is not null) { PlaceLaunchInOrbit(world, result.NewVesselIds, result.StartBodyId, orbit); }
        return result;
    }

    /// <summary>
    /// Strip returns a copy of the blueprint without unbreakable parts; when story mode and
    /// shared-world settings allow them, the same blueprint is returned.
    /// </summary>
    private static GridBlueprint LaunchableIn(GarleZa.Core.Sim.WorldState world, GridBlueprint blueprint) =>
        GarleZa.Core.Rocket.Blueprint.UnbreakableParts.AllowedIn(world.Progression.IsStory, world.SharedWorld)
            ? blueprint
            : GarleZa.Core.Rocket.Blueprint.UnbreakableParts.Strip(blueprint);

    /// <summary>
    /// Default pricing for the public refusal check, used only when colony production is off.
    /// </summary>
    private static GridBlueprint ColonyPriced(GridBlueprint design, GarleZa.Core.Colony.MaterialBill budget)
        => GarleZa.Core.Colony.ColonyLaunch.Prepare(EffectiveLaunchBlueprint(design), budget);

    /// <summary>Named refusal for the confirm dialog, from the budget the launch would get.</summary>
    public static GarleZa.Core.Colony.ColonyLaunchRefusal ColonyLaunchRefusal(
        GarleZa.Core.Sim.WorldState world, GridBlueprint blueprint, string? bodyId, string? structureId,
        string? playerKey, string? retiringVesselId) =>
        ColonyLaunchRefusal(world, blueprint, bodyId, structureId, playerKey, retiringVesselId, ColonyPriced);

    /// <summary>
    /// Non-colony sites report None; the price delegate replaces the production-off pricing step,
    /// while production-on worlds use world-aware Prepare as LaunchIntoWorld does.
    /// </summary>
    internal static GarleZa.Core.Colony.ColonyLaunchRefusal ColonyLaunchRefusal(
        GarleZa.Core.Sim.WorldState world, GridBlueprint blueprint, string? bodyId, string? structureId,
        string? playerKey, string? retiringVesselId, Func<GridBlueprint, GarleZa.Core.Colony.MaterialBill, GridBlueprint> price)
    {
        if (!GarleZa.Core.Colony.ColonyPad.TryDecode(bodyId, structureId, out var pad))
            { return GarleZa.Core.Colony.ColonyLaunchRefusal.None; }
        // Any failure while quoting, other than running out of memory, is reported as no refusal
        // rather than thrown to the dialog.
        try
        {
            // Applies the same strip, stamp and empty check as LaunchIntoWorld, so the dialog's
            // refusal matches the launch's own checks.
            var prepared = GarleZa.Core.Colony.ColonyProvenance.Stamp(LaunchableIn(world, blueprint), null);
            if (prepared.Parts.Count == 0) { return GarleZa.Core.Colony.ColonyLaunchRefusal.EmptyDesign; }
            var budget = GarleZa.Core.Colony.ColonyLaunch.BudgetAt(world, pad, playerKey, retiringVesselId);
            var envelope = GarleZa.Core.Colony.ColonyProduction.Enabled(world)
                ? GarleZa.Core.Colony.ColonyLaunch.Prepare(world, EffectiveLaunchBlueprint(prepared), budget)
                : price(prepared, budget);
            return GarleZa.Core.Colony.ColonyLaunch.Quote(world, envelope, pad, playerKey, retiringVesselId).Refusal;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return GarleZa.Core.Colony.ColonyLaunchRefusal.None; }
    }

    /// <summary>Put the newly launched vessels into the requested orbit around the body, as one group.</summary>
    public static void PlaceLaunchInOrbit(
        GarleZa.Core.Sim.WorldState world, IReadOnlySet<string> launchedIds, string bodyId,
        GarleZa.Core.Sim.OrbitSpawn orbit)
    {
        // A missing body or no matching vessels makes the call a no-op.
        var body = world.SolarSystem.TryById(bodyId);
        if (body is null) { return; }
        var vessels = new List<GarleZa.Core.Sim.Vessel>();
        // The group keeps the order of world.Vessels, so vessels[0] is the earliest launched hull
        // in that list.
        foreach (var v in world.Vessels)
            if (launchedIds.Contains(v.Id)) { vessels.Add(v); }
        if (vessels.Count == 0) { return; }
        // The group's lead: the active hull when it is one of the new ones, else the first new hull.
        var lead = world.ById(world.ActiveVesselId) is { } active && launchedIds.Contains(active.Id)
            ? active : vessels[0];
        GarleZa.Core.Sim.TeleportPlacement.PlaceGroupInOrbit(world, vessels, lead, body, orbit);
    }

    /// <summary>Protect every vessel in the world except <paramref name="except"/>, on top of those already protected.</summary>
    private static IReadOnlySet<string>? KeepAll(
        GarleZa.Core.Sim.WorldState world, IReadOnlySet<string>? alreadyProtected, string? except)
    {
        // Ordinal comparison is used; a null except matches no id, so every vessel is protected.
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (alreadyProtected is not null) { set.UnionWith(alreadyProtected); }
        foreach (var v in world.Vessels)
        {
            if (v.Id != except) { set.Add(v.Id); }
        }
        return set;
    }

    /// <summary>Relaunch a fresh copy of a craft from the pad into the running world.</summary>
    public static LiveLaunchResult RelaunchIntoWorld(
        GarleZa.Core.Sim.WorldState world, string saveName, string startBodyId, GridBlueprint launchBlueprint,
        string? startStructureId, GridBlueprint relaunchBlueprint, string? relaunchBodyId = null,
        IReadOnlySet<string>? protectedVesselIds = null, GarleZa.Core.Sim.OrbitSpawn? orbit = null,
        bool replacesActive = true)
    {
        // The relaunch pays for the stripped blueprint, the same one that gets built.
        relaunchBlueprint = LaunchableIn(world, relaunchBlueprint);
        var previous = ToSavegame(world, saveName, startBodyId, launchBlueprint, startStructureId);
        // With replacesActive false, the snapshot used for stitching and comparison has no active
        // vessel id.
        if (!replacesActive) { previous = previous with { ActiveVesselId = "" }; }
        bool keepDebris = protectedVesselIds is not null;
        if (orbit is not null)
        {
            // The active vessel is left unprotected only when it is being replaced and the caller
            // did not protect it; every other vessel is kept for an orbital relaunch.
            var flying = !replacesActive || (protectedVesselIds is not null && protectedVesselIds.Contains(world.ActiveVesselId))
                ? null : world.ActiveVesselId;
            protectedVesselIds = KeepAll(world, protectedVesselIds, flying);
        }
        // Positional arguments: no spawn structure, and seekFreePadSpot is on only for surface
        // relaunches.
        var relaunched = LaunchNewRocket(previous, relaunchBlueprint, relaunchBodyId, null, protectedVesselIds,
            world, orbit is null);
        var (next, relaunchClearance) = (relaunched.Save, relaunched.PadSuits);
        // Relaunches are charged as plain program launches, with the colony flag false.
        var result = ApplyStitchedLaunch(world, previous, next, keepDebris, () =>
        {
            GarleZa.Core.Career.ProgramLaunchQuote program = default;
            if (!GarleZa.Core.Career.ProgramLaunch.TryPay(
                world.Progression, EffectiveLaunchBlueprint(relaunchBlueprint), EffectiveNextLaunchOrdinal(previous), false, out program))
            {
                throw new GarleZa.Core.Career.ProgramLaunchRefusedException(program.Refusal
                    ?? "The launch payment could not be completed.");
            }
        });
        relaunchClearance?.StepAside(world);
        if (orbit is not null) { PlaceLaunchInOrbit(world, result.NewVesselIds, result.StartBodyId, orbit); }
        return result;
    }

    /// <summary>One vessel → snapshot, seeding its crew seats first when its blueprint changed.</summary>
    public static VesselSnapshot SnapshotVessel(GarleZa.Core.Sim.WorldState world, GarleZa.Core.Sim.Vessel v)
    {
        // Reference comparison means seeding reruns only when the vessel holds a different
        // blueprint object than the one last seeded.
        if (!ReferenceEquals(v.CrewSeededBlueprint, v.Blueprint))
        {
            GarleZa.Core.Sim.CrewSeats.SeedIfNeeded(v, world);
            v.CrewSeededBlueprint = v.Blueprint;
        }
        // A NaN timeline time falls back to the world's sim time; the flight automation flag comes
        // from the program's policy.
        return SnapshotOf(
            v, GarleZa.Core.Career.ProgramPolicy.Allows(world.Progression,
                   GarleZa.Core.Career.ProgramCapability.FlightAutomation),
            double.IsNaN(v.TimelineTime) ? world.SimTime : v.TimelineTime, world.Galaxy.CurrentSystemId, null, null);
    }

    /// <summary>Whole-world envelope with no vessels: fingerprints, relativity, mode/balance.</summary>
    public static Savegame EnvelopeOf(GarleZa.Core.Sim.WorldState world, string name) => new()
    {
        SchemaVersion = 101,
        Name = name,
        StartBodyId = world.Vessels.Count > 0 ? world.ActiveVessel.PrimaryBody.Id
            : (world.SolarSystem.Bodies.Count > 0 ? world.SolarSystem.Bodies[0].Id : "earth"),
        SolarSystemScale = world.SolarSystem.LengthScale,
        TerrainGeneration = world.SolarSystem.TerrainGeneration,
        SimTime = world.SimTime,
        EpochSimTime = world.EpochSimTime,
        ActiveVesselId = "",
        Vessels = [],
        LaunchBlueprint = GarleZa.Core.Rocket.Blueprint.GridBlueprint.Empty,
        RequiredMods = world.ContentMods,
        CurrentStarSystemId = world.Galaxy.CurrentSystemId,
        HomeStarSystemId = world.Galaxy.HomeSystemId,
        GalaxyGeneration = 9,
        SystemFingerprints = FingerprintsOf(world),
        Relativity = RelativityOf(world),
        Mode = world.Progression.Mode switch
        {
            GarleZa.Core.Sim.GameMode.Story => "story",
            GarleZa.Core.Sim.GameMode.Training => "training",
            GarleZa.Core.Sim.GameMode.Assignment => "assignment",
            _ => "sandbox",
        },
        Program = ProgramSave.Capture(world.Progression.Program),
        // Preserved for every mode.
        AssignmentDisqualified = world.Progression.AssignmentDisqualified,
        CareerVersion = world.Progression.IsStory ? 2 : 0,
        VehicleBalance = world.Progression.VehicleBalance == GarleZa.Core.Sim.VehicleBalance.Forgiving
            ? "forgiving" : "standard",
    };

    /// <summary>Snapshots → live vessels, built through a composite world that carries none of the template's world records.</summary>
    public static List<GarleZa.Core.Sim.Vessel> RestoreVessels(
        GarleZa.Core.Sim.WorldState world, Savegame template, IReadOnlyList<VesselSnapshot> snapshots)
    {
        // An empty input returns an empty list without building a composite world.
        if (snapshots.Count == 0) { return []; }
        // The composite holds only the given snapshots with world records emptied, and its active
        // id is the first snapshot's, so the template's incidents, terrain edits and survey don't
        // come across.
        var composite = FromSavegame(
            template with
            {
                Vessels = [.. snapshots],
                RecoveredCrafts = [],
                ActiveVesselId = snapshots[0].Id,
                RopePairs = [],
                ContactExclusions = [],
                NavTargetBodyId = null,
                NavTargetVesselId = null,
                ActiveProgram = null,
                Incidents = [],
                VesselsLost = 0,
                CrewDeaths = 0,
                Craters = [],
                Digs = [],
                MaterialEdits = [],
                PlantedFlags = [],
                CollectedRocks = [],
                DroppedRocks = [],
                Survey = new GarleZa.Core.Colony.ResourceSurvey(),
            },
            LoadedSystemOf(world), false, false, null);
        // Vessels are returned in snapshot order; a snapshot the composite did not produce is
        // skipped.
        var ids = new System.Collections.Generic.List<GarleZa.Core.Sim.Vessel>(snapshots.Count);
        foreach (var snapshot in snapshots)
        {
            var vessel = composite.ById(snapshot.Id);
            if (vessel is not null) { ids.Add(vessel); }
        }
        return ids;
    }

    /// <summary>Commit a stitched launch save into the live world: drop what it removed, add what it launched, carry its counters over.</summary>
    private static LiveLaunchResult ApplyStitchedLaunch(
        GarleZa.Core.Sim.WorldState world, Savegame previous, Savegame launched, bool keepDebris = false,
        Action? beforeCommit = null)
    {
        // Ids are compared as sets; for example, before {A, B, C} and after {A, C, L1, L2} give
        // added {L1, L2} and removed {B}.
        var before = SnapshotIds(previous.Vessels);
        var after = SnapshotIds(launched.Vessels);
        var added = new HashSet<string>();
        foreach (var id in after)
        {
            if (!before.Contains(id)) { added.Add(id); }
        }
        var removed = new HashSet<string>();
        foreach (var id in before)
        {
            if (!after.Contains(id)) { removed.Add(id); }
        }
        var addedSnapshots = new List<VesselSnapshot>(added.Count);
        foreach (var snapshot in launched.Vessels)
        {
            if (added.Contains(snapshot.Id)) { addedSnapshots.Add(snapshot); }
        }
        // A rope is staged only when both of its ends are newly added vessels.
        var ropes = new List<GarleZa.Core.Sim.RopePair>();
        foreach (var rope in launched.RopePairs)
        {
            if (added.Contains(rope.VesselIdA) && added.Contains(rope.VesselIdB)) { ropes.Add(rope); }
        }
        // The staging world builds the added vessels apart from the live world, so a failure while
        // building them happens before payment or any removal.
        var staging = FromSavegame(
            launched with
            {
                Vessels = addedSnapshots,
                RopePairs = ropes,
                ContactExclusions = [],
                NavTargetBodyId = null,
                NavTargetVesselId = null,
                ActiveProgram = null,
                Incidents = [],
                VesselsLost = 0,
                CrewDeaths = 0,
                Craters = [],
                Digs = [],
                MaterialEdits = [],
                PlantedFlags = [],
                CollectedRocks = [],
                DroppedRocks = [],
                Survey = new GarleZa.Core.Colony.ResourceSurvey(),
            },
            LoadedSystemOf(world), false, false, null);
        // The payment callback runs here, the last point where a throw still leaves the live world
        // unchanged.
        beforeCommit?.Invoke();
        // Reverse iteration keeps indices valid while removing; without keepDebris, every
        // non-persistent vessel goes as well.
        for (int i = world.Vessels.Count - 1; i >= 0; i--)
        {
            var v = world.Vessels[i];
            if (removed.Contains(v.Id) || (!keepDebris && !GarleZa.Core.Sim.VesselKindPolicy.IsPersistent(v)))
            {
                world.RemoveVessel(v);
            }
        }
        // Vessels built in staging are moved into the live world in snapshot order.
        foreach (var snapshot in addedSnapshots)
        {
            if (staging.ById(snapshot.Id) is { } v) { world.AddVessel(v); }
        }
        // Debris kept around still goes when it overlaps a newly launched vessel.
        if (keepDebris)
        {
            // Persistent and leased vessels are never treated as debris; others go when they share
            // a primary body with a new vessel within reach. For example, radii 10 and 3 give
            // reach 18, so a distance of 18 removes the debris and 18.1 keeps it; the negated
            // comparison also removes on NaN.
            for (int i = world.Vessels.Count - 1; i >= 0; i--)
            {
                var debris = world.Vessels[i];
                if (GarleZa.Core.Sim.VesselKindPolicy.IsPersistent(debris) || debris.LeaseOwnerId is not null) { continue; }
                foreach (var snapshot in addedSnapshots)
                {
                    var launchedVessel = world.ById(snapshot.Id);
                    if (launchedVessel is null || !ReferenceEquals(launchedVessel.PrimaryBody, debris.PrimaryBody)) { continue; }
                    double reach = GarleZa.Core.Sim.VesselCollisionGeometry.BoundingRadius(launchedVessel)
                        + GarleZa.Core.Sim.VesselCollisionGeometry.BoundingRadius(debris) + 5d;
                    if (!((launchedVessel.State.Position - debris.State.Position).LengthSquared > reach * reach))
                    {
                        world.RemoveVessel(debris);
                        // Once removed, the debris is not checked against the remaining launched
                        // vessels.
                        break;
                    }
                }
            }
        }
        // Counters, mission states and the active vessel come from the stitched save, so the next
        // launch continues its numbering.
        world.ActiveVesselId = launched.ActiveVesselId;
        world.NextCrewOrdinal = launched.NextCrewOrdinal;
        world.NextLaunchOrdinal = EffectiveNextLaunchOrdinal(launched);
        world.Progression.LaunchCount = launched.LaunchCount;
        world.MissionStates = launched.MissionStates;
        foreach (var rope in ropes)
        {
            // Each staged rope is added as a new RopePair built from the saved one.
            world.RopePairs.Add(new GarleZa.Core.Sim.RopePair(rope));
        }
        // The result carries the stitched save's start site and blueprint together with the added
        // and removed id sets.
        return new LiveLaunchResult(launched.StartBodyId, launched.StartStructureId, launched.LaunchBlueprint, added, removed);
    }
}
