/*
 * Decides whether an uncrewed probe can be commanded, read or reached, by building a graph of comm
 * nodes per world and per thread. Nodes are probes whose dish and power work, ground stations, the
 * home launch site and, away from the home system, a direction ray toward it. Edges are clear
 * lines of sight tested against a preorder tree of bodies. Public entry points first settle the
 * cheap cases through Enabled, Classify and the between-systems checks, then call Prepare, which
 * refreshes a cached Workspace and rebuilds it only when bodies, stations, owners or vessels
 * changed. Every search needs Subject and then ApplyMask first. Each vessel's PathMemo holds its
 * last relay chain, its last offered link and the fail-safe latch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>
/// The comm network overlay. An uncrewed probe needs a dish, electric power and a chain of
/// line-of-sight links to a hub (a crewed craft, a ground station, a colony-served craft, or the home
/// star). Without a link, pilot commands stop and the vessel enters a fail-safe. The feature toggles
/// on the career program.
/// </summary>
public static class CommNetwork
{
    /// <summary>Structure tag declaring a vessel's communications dish.</summary>
    public const string DishTag = "commDish";

    /// <summary>
    /// Vessels within this altitude of the surface count as on it and link from the surface point.
    /// </summary>
    public const double SurfaceEndClearanceMetres = 50;
    /// <summary>Floating-point integration epsilon that treats exact grazing segments/rays as clear.</summary>
    public const double LineOfSightToleranceMetres = 5e-3;
    /// <summary>Most possible links drawn from one free endpoint.</summary>
    public const int MapPossibleNeighbors = 3;
    /// <summary>
    /// Each thread keeps at most this many workspaces, one per world. Prepare evicts a slot once
    /// more worlds than this are queried on one thread.
    /// </summary>
    private const int WorkspaceSlots = 4;
    /// <summary>
    /// Thread-static, so it starts null on every thread; Prepare allocates it on first use and
    /// ReleaseThreadWorkspaces drops it.
    /// </summary>
    [ThreadStatic]
    private static Workspace[] t_workspaces;
    [ThreadStatic]
    private static int t_workspaceClock;
    [ThreadStatic]
    private static int t_loads;
    [ThreadStatic]
    private static int t_hubLabellings;
    [ThreadStatic]
    private static int t_reachSearches;

    /// <summary>
    /// Whether a reader may see a sender's remembered beacon, and where it lies relative to the reader.
    /// With the network on, an uncrewed probe needs a working dish and a reach component that sees the
    /// beacon's point.
    /// </summary>
    public static bool TryReadBeacon(WorldState world, Vessel reader, Vessel sender,
        out Vec2D offset)
    {
        // Zeroed first so that every early false return leaves a defined offset.
        offset = Vec2D.Zero;
        var beacon = sender.Beacon;
        // A reader between systems never reads a beacon, and neither does any reader of a missing
        // or non-finite beacon.
        if (beacon == null || !beacon.IsFinite || world.Galaxy.IsInterstellar(reader.Id)) return false;
        var body = world.SolarSystem.TryById(beacon.BodyId);
        if (body == null) return false;
        var remembered = beacon.Position;
        // Example: a body of radius 600 km with the beacon remembered at 300 km from its centre is
        // scaled by 2, to 600 km in the same direction. A point at the exact centre has no
        // direction, so it goes to (R, 0). Bodies without a positive radius skip this.
        if (body.Radius > 0 && remembered.Length < body.Radius)
        {
            // A point below the datum is lifted onto the surface.
            var r = remembered.Length;
            remembered = r > 0
                ? remembered * (body.Radius / r)
                : new Vec2D(body.Radius, 0);
        }
        // The point is moved into the frame of the reader's primary body: beacon body position
        // minus reader primary position, both at EvalTime, plus the remembered point. The offset
        // is then relative to the reader in that frame.
        var local = body == reader.PrimaryBody ? remembered
            : body.PositionAtTime(world.EvalTime, world.BodyMotion) -
              reader.PrimaryBody.PositionAtTime(world.EvalTime, world.BodyMotion) + remembered;
        offset = local - reader.State.Position;
        // With the network off, probes connected, or a crewed reader, any beacon is readable.
        // Otherwise only a linked probe whose reach sees the point can read it.
        if (!Enabled(world) || world.ProbesConnectedFor(reader) ||
            (reader.Kind == VesselKind.Player && VesselKindPolicy.HasCrewAboard(reader))) return true;
        // Past the previous check, a reader that is neither a probe nor a crewed player is
        // refused, and so is a probe whose own dish, power or switch gives a status other than
        // Linked.
        if (!VesselKindPolicy.IsProbe(reader) || Classify(reader) != CommLinkStatus.Linked) return false;
        // The workspace is given the lifted point local to the beacon's body, not the offset,
        // because SeesPoint measures from body centres.
        return Prepare(world).ReachSees(world, reader, body, remembered);
    }

    /// <summary>Whether this career's program has the network switched on (false on sandbox and training).</summary>
    public static bool Enabled(WorldState world) =>
        !world.Progression.IsTraining &&
        (world.SharedWorld ? world.SharedRules.CommNetwork : world.Progression.Program?.Rules.CommNetwork == true);

    /// <summary>Whether the switch is offered (a shared world or a program, outside story, training and assignments).</summary>
    public static bool CanSwitch(WorldState world) =>
        !world.Progression.IsStory && !world.Progression.IsTraining && !world.Progression.IsAssignment &&
        (world.SharedWorld || world.Progression.Program != null);

    /// <summary>
    /// Switches the network on or off, persisted with the save through the program (which flushes it).
    /// No-op in a sandbox.
    /// </summary>
    public static bool SetEnabled(WorldState world, bool on)
    {
        if (!CanSwitch(world)) return false;
        // In a shared world the shared rule is written, and the program's switch too when there is
        // one.
        if (world.SharedWorld) world.SharedRules.CommNetwork = on;
        // Returns true once CanSwitch passes, even when no program exists to receive the call.
        world.Progression.Program?.SetCommNetwork(on);
        return true;
    }

    /// <summary>Whether a part definition is a ship's communications dish.</summary>
    public static bool IsDish(PartDef def)
    {
        // The tag comparison ignores case, so any casing of DishTag marks a dish.
        var tags = def.Tags;
        for (var i = 0; i < tags.Count; i++)
            if (string.Equals(tags[i], DishTag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Whether a blueprint would launch with a crewless command part and without any crew seat.
    /// </summary>
    public static bool LaunchesUncrewed(GridBlueprint blueprint)
    {
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        // Having no crewless command part rules out an uncrewed launch however few seats there
        // are.
        if (!info.HasCrewlessCommand)
            return false;

        // Any resolved part with at least one effective launch seat makes the launch crewed; parts
        // the catalog cannot resolve are skipped.
        foreach (var placed in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(placed);
            if (def != null && CrewSeats.EffectiveLaunchCount(def, placed) > 0)
                return false;
        }

        return true;
    }

    /// <summary>Whether a launch needs the designer's missing-dish acknowledgement.</summary>
    public static bool LaunchesWithoutDish(GridBlueprint blueprint) =>
        LaunchesUncrewed(blueprint) && !VesselBlueprintRuntimeInfo.Of(blueprint).HasCommDish;

    /// <summary>
    /// Whether an uncrewed launch has only deployable dishes and none of them deployed at spawn.
    /// </summary>
    public static bool LaunchesWithDishStowed(GridBlueprint blueprint)
    {
        var info = VesselBlueprintRuntimeInfo.Of(blueprint);
        // A fixed dish always works. With no deployable dish at all, the launch belongs to the
        // missing-dish check in LaunchesWithoutDish rather than to this one.
        if (info.HasFixedCommDish || info.DeployableCommDishIds.Count == 0)
            return false;
        // Checked after the blueprint info because it walks every part.
        if (!LaunchesUncrewed(blueprint))
            return false;
        var dishes = info.DeployableCommDishIds;
        // A single deployable dish deployed at spawn gives the probe a working dish, so the match
        // is by part instance id against the dish list.
        foreach (var part in blueprint.Parts)
        {
            if (!part.DeployedAtSpawn) continue;
            for (var i = 0; i < dishes.Count; i++)
                if (dishes[i] == part.InstanceId) return false;
        }
        return true;
    }

    /// <summary>
    /// The command gate the scenes run on a vessel. With control, the fail-safe latch is cleared.
    /// Without it, the pilot's held input is cleared, except a toggle of the vessel's own stowed dish
    /// or of an off command core, and unless suspended the fail-safe is applied and latched. An
    /// automation that commands the craft is exempt from the fail-safe while the vessel is not dark.
    /// </summary>
    public static CommLink GatePilot(
        WorldState world,
        Vessel vessel,
        ControlInput input,
        IFlightAutomation program,
        bool applyFailSafe = true)
    {
        // May be answered from the separate path world; see LinkFor.
        var link = LinkFor(world, vessel);
        if (link.HasControl)
        {
            // Read without creating caches, so vessels that never lost their link get no memo.
            // Clearing the latch means the next loss starts from no fail-safe.
            var memo = vessel.Caches?.CommPath;
            if (memo != null && memo.FailSafe != CommFailSafe.None)
                memo.FailSafe = CommFailSafe.None;
            return link;
        }

        // Only a toggle of the vessel's own stowed dish passes.
        var aimingDish = input.ToggleDeployableInstanceId;
        // The dish toggle survives only for a stowed dish of this vessel, so a probe silenced by
        // its stowed dish can still deploy it. Any other toggle id is dropped.
        var preservedDish = aimingDish != null && IsStowedOwnDish(vessel, aimingDish)
            ? aimingDish
            : null;
        // The same for switching on a command core that is off.
        var aimingGenerator = input.ToggleGeneratorInstanceId;
        // The same rule lets a probe whose command core is off switch it back on while unlinked.
        var preservedGenerator = aimingGenerator != null && CommandSwitch.IsOffCore(vessel, aimingGenerator)
            ? aimingGenerator
            : null;
        // The two toggle ids are assigned after the clears, so whatever the clears did, only a
        // preserved id or null remains.
        input.ClearEdges();
        input.ClearPilotAxes();
        input.ToggleDeployableInstanceId = preservedDish;
        input.ToggleGeneratorInstanceId = preservedGenerator;

        // The pilot input is still stripped, but the vessel state is left alone and the link
        // reports whatever fail-safe is latched. Memo creates the caches if they are missing.
        if (!applyFailSafe)
        {
            return link with { FailSafe = Memo(vessel).FailSafe };
        }

        var memoForLink = Memo(vessel);
        // An automation that commands the craft bypasses the fail-safe unless the command switch
        // is dark. In every other case ApplyFailSafe may change the throttle and SAS.
        var failSafe = program is { CommandsCraft: true } && !CommandSwitch.IsDark(vessel)
            ? CommFailSafe.None
            : ApplyFailSafe(world, vessel);
        // Cut is sticky. On frame one a burn on a safe path is cut, giving Cut. On frame two the
        // throttle is already zero, so ApplyFailSafe returns None, but the latched Cut is kept
        // until control returns. Held is not sticky in this way.
        if (failSafe == CommFailSafe.None && memoForLink.FailSafe == CommFailSafe.Cut)
            failSafe = CommFailSafe.Cut;
        memoForLink.FailSafe = failSafe;

        return link with { FailSafe = failSafe };
    }

    /// <summary>
    /// Applies the fail-safe to a local probe whose engine burns without a link, unless an unfinished
    /// automation still commands it.
    /// </summary>
    public static void ApplyUnflownFailSafe(WorldState world, Vessel vessel, IFlightAutomation program)
    {
        // Only a local probe with its engine on and a throttle above zero is considered; the
        // negated comparison also rejects a NaN throttle.
        var state = vessel.State;
        if (!(state.Throttle > 0) || !state.EngineOn || vessel.Remote || !VesselKindPolicy.IsProbe(vessel))
            return;
        // An automation that has completed no longer shields the probe, and a dark command switch
        // cancels the shield as well.
        if (program is { Completed: false, CommandsCraft: true } && !CommandSwitch.IsDark(vessel))
            return;
        // The link is checked last because it may run a path search.
        if (LinkFor(world, vessel).HasControl)
            return;

        var failSafe = ApplyFailSafe(world, vessel);
        // Only a real fail-safe is written, so an earlier Cut latch is not wiped here.
        if (failSafe != CommFailSafe.None)
            Memo(vessel).FailSafe = failSafe;
    }

    /// <summary>Whether the vessel's own input is answered. A pure derivation, safe to query per frame.</summary>
    public static bool AcceptsPilotCommand(WorldState world, Vessel vessel) => LinkFor(world, vessel).HasControl;

    /// <summary>
    /// What the network offers a vessel, for the HUD and the comms map. When the world carries a
    /// separate comm path world, a vessel loaded there is answered from it, unless the vessel answers
    /// on its own or that answer is neither linked nor without a path.
    /// </summary>
    public static CommLink LinkFor(WorldState world, Vessel vessel)
    {
        // The separate world in which vessels are loaded for path answers; null or this same world
        // means there is none.
        var world_ = world.CommPathWorld;
        if (world_ == null || ReferenceEquals(world_, world)) return Query(world, vessel);

        // An answer the vessel can give on its own needs no path world.
        if (OwnAnswer(world, vessel) is { } own) return own;

        var loaded = world_.ById(vessel.Id);
        // A vessel absent from the path world is answered in this world.
        if (loaded == null) return Query(world, vessel);

        var snapshot = Query(world_, loaded);
        // Linked and NoPath come from geometry, so the path world's answer is kept. Any other
        // status describes the loaded copy itself, so this world is asked instead.
        if (snapshot.Status != CommLinkStatus.Linked && snapshot.Status != CommLinkStatus.NoPath)
            return Query(world, vessel);
        // Returning the snapshot updates only the loaded copy's remembered Last, not this
        // vessel's.
        return snapshot;
    }

    /// <summary>
    /// Whether the sender reaches the receiver, answered in the path world when both ends are loaded
    /// there and in this world otherwise.
    /// </summary>
    public static bool ReachesFor(WorldState world, Vessel sender, Vessel receiver)
    {
        // Both ends must be loaded in the path world for it to decide; otherwise this world
        // answers.
        if (PathWorldPair(world, sender, receiver) is var (w, s, r))
            return Reaches(w, s, r);
        return Reaches(world, sender, receiver);
    }

    /// <summary>
    /// <see cref="TryReadBeacon"/> with the reach decided in the path world when both ends are loaded
    /// there; the offset is the one computed in this world.
    /// </summary>
    public static bool TryReadBeaconFor(WorldState world, Vessel reader, Vessel sender, out Vec2D offset)
    {
        // Always run first, so the returned offset is this world's even when the path world
        // decides.
        var carried = TryReadBeacon(world, reader, sender, out offset);
        var beacon = sender.Beacon;
        // Without a usable beacon or a loaded pair, this world's answer stands.
        if (beacon == null || !beacon.IsFinite ||
            PathWorldPair(world, reader, sender) is not var (w, r, s))
            return carried;
        // The path world's offset is discarded. On true, the offset is whatever this world's call
        // left, which is zero if that call stopped before computing it.
        if (TryReadBeacon(w, r, s, out var loaded)) return true;

        // The path world's refusal wins even when this world allowed the read.
        offset = Vec2D.Zero;
        return false;
    }

    /// <summary>
    /// The path world and both vessels' loaded copies there, or null when there is no separate path
    /// world or either vessel is not loaded in it.
    /// </summary>
    internal static (WorldState World, Vessel First, Vessel Second)? PathWorldPair(
        WorldState world, Vessel first, Vessel second)
    {
        var pathWorld = world.CommPathWorld;
        // The same object as this world counts as no separate path world.
        if (pathWorld == null || ReferenceEquals(pathWorld, world)) return null;
        var loadedFirst = pathWorld.ById(first.Id);
        if (loadedFirst == null) return null;
        var loadedSecond = pathWorld.ById(second.Id);
        if (loadedSecond == null) return null;
        return (pathWorld, loadedFirst, loadedSecond);
    }

    /// <summary>Whether a part instance is one of the vessel's deployable comm dishes and still stowed.</summary>
    public static bool IsStowedOwnDish(Vessel vessel, string partInstanceId)
    {
        var blueprint = vessel.Blueprint;
        // A part already listed as deployed is not stowed, and a vessel without a blueprint has no
        // dishes.
        if (blueprint == null || vessel.State.DeployedDeployableIds.Contains(partInstanceId))
            return false;
        // The per-vessel overload is used, so the dish list reflects this vessel's runtime info.
        var dishes = VesselBlueprintRuntimeInfo.Of(vessel, blueprint).DeployableCommDishIds;
        for (var i = 0; i < dishes.Count; i++)
            if (dishes[i] == partInstanceId) return true;
        return false;
    }

    /// <summary>
    /// The link-loss safe mode. On a safe path the throttle is zeroed (a cut when the engine was
    /// burning); otherwise a burning vessel keeps its throttle and a retrograde SAS hold becomes an
    /// inertial hold of the current angle.
    /// </summary>
    internal static CommFailSafe ApplyFailSafe(WorldState world, Vessel vessel)
    {
        var state = vessel.State;
        // Burning needs both a positive throttle and the engine on.
        var burning = state.Throttle > 0 && state.EngineOn;
        // On a safe path the throttle is zeroed even with the engine off, but only an actual burn
        // reports Cut.
        if (OnSafePath(world, vessel))
        {
            state.Throttle = 0;
            return burning ? CommFailSafe.Cut : CommFailSafe.None;
        }
        // An unsafe path with no burn changes nothing.
        if (!burning) return CommFailSafe.None;

        // On an unsafe path the burn keeps its throttle. Only a retrograde SAS hold is replaced by
        // a hold of the present angle, so the craft stops tracking retrograde. Other SAS modes are
        // left as they are.
        if (state.SasEnabled && state.SasMode == SasHoldMode.Retrograde)
        {
            state.SasMode = SasHoldMode.Hold;
            state.SasTargetValid = true;
            state.SasTargetAngle = state.Angle;
            state.SasReferenceAngle = null;
            state.SasRcsDeadbandActive = false;
        }
        // Held is reported for any unsafe burn, even with SAS off.
        return CommFailSafe.Held;
    }

    /// <summary>
    /// Whether the vessel is at rest on a support, escaping outward, or on an orbit whose periapsis
    /// clears the body's minimum safe manoeuvre radius.
    /// </summary>
    internal static bool OnSafePath(WorldState world, Vessel vessel)
    {
        // Resting on a support counts as safe before any orbit maths.
        if (LandingAssessment.IsAtRestOnSupport(world, vessel, null)) return true;

        var body = vessel.PrimaryBody;
        var mu = world.EffectiveMu(body);
        var position = vessel.State.Position;
        var velocity = vessel.State.Velocity;
        var radius = position.Length;
        // The negated test also catches zero, negative and NaN mu; a vessel at the body centre has
        // no orbit to test. Both cases count as safe.
        if (!(mu > 0) || !(radius > 0)) return true;

        // In 2D the cross product is the scalar specific angular momentum h.
        var angularMomentum = position.Cross(velocity);
        // Specific orbital energy, v squared over 2 minus mu over r.
        var energy = 0.5 * velocity.LengthSquared - mu / radius;
        // Unbound and not moving inward means escaping. An unbound craft still falling inward goes
        // on to the periapsis test.
        if (energy >= 0 && position.Dot(velocity) >= 0) return true;

        // Eccentricity is the square root of 1 + 2εh²/μ²; the Max guards rounding below zero for
        // circular orbits.
        var eccentricity = Math.Sqrt(Math.Max(0,
            1 + 2 * energy * angularMomentum * angularMomentum / (mu * mu)));
        // Periapsis is h²/μ/(1+e). Example: μ=4e14, r=7e6 m, v=7000 m/s tangential gives h=4.9e10,
        // ε≈−3.26e7, e≈0.143 and a periapsis of about 5.25e6 m. A purely radial path has h=0, so
        // its periapsis is 0.
        return angularMomentum * angularMomentum / mu / (1 + eccentricity) >= body.MinSafeManeuverRadius;
    }

    /// <summary>
    /// The vessel's own answer when it needs no path search: a default link when the network does not
    /// apply, its status when it cannot link. Null when the link is derived from geometry.
    /// </summary>
    internal static CommLink? OwnAnswer(WorldState world, Vessel vessel)
    {
        // The default link stands for the network not applying: it is switched off, the vessel is
        // not a probe, it has crew aboard, or probes are connected for it.
        if (!Enabled(world) || !VesselKindPolicy.IsProbe(vessel) || VesselKindPolicy.HasCrewAboard(vessel) ||
            world.ProbesConnectedFor(vessel)) return default(CommLink);
        var status = Classify(vessel);
        // Null tells the caller to derive the link from geometry. Other statuses answer directly
        // with zero hops.
        return status == CommLinkStatus.Linked ? null : new CommLink(status, 0, CommFailSafe.None);
    }

    /// <summary>
    /// The geometric answer for a probe the network governs; only Query calls it.
    /// </summary>
    private static CommLink Search(WorldState world, Vessel vessel)
    {
        var status = Classify(vessel);
        if (status != CommLinkStatus.Linked)
            return new CommLink(status, 0, CommFailSafe.None);
        // A linked probe between systems counts as one hop without any geometry.
        if (world.Galaxy.IsInterstellar(vessel.Id))
            return new CommLink(CommLinkStatus.Linked, 1, CommFailSafe.None);

        var built = Prepare(world);
        // Subject must come before ApplyMask, and the mask before the memo test, because
        // PathStillClear reads Excluded.
        var self = built.Subject(world, vessel);
        built.ApplyMask(vessel, self);

        var memo = Memo(vessel);
        // A remembered chain whose hops are all still visible and still end at a hub is reused
        // without searching.
        if (built.PathStillClear(memo, self))
            return new CommLink(CommLinkStatus.Linked, memo.Count, CommFailSafe.None);

        // Zero hops means no hub was found. A subject that is itself a hub still has to find
        // another hub through SearchFrom.
        var hops = built.HopsToHub(self, memo);
        return hops > 0
            ? new CommLink(CommLinkStatus.Linked, hops, CommFailSafe.None)
            : new CommLink(CommLinkStatus.NoPath, 0, CommFailSafe.None);
    }

    /// <summary>
    /// Creates the caches and the memo on demand, unlike the null-tolerant reads in GatePilot and
    /// Query.
    /// </summary>
    private static PathMemo Memo(Vessel vessel) => (vessel.Caches ??= new VesselCaches()).CommPath
        ??= new PathMemo();

    /// <summary>Test-only load probe. Thread-local to avoid cross-fixture counter contention.</summary>
    internal static int LoadCount => t_loads;

    /// <summary>Test-only hub-labelling probe. Intended only for one-thread scheduler tests.</summary>
    internal static int HubLabellingCount => t_hubLabellings;

    /// <summary>Test-only exact-reachable search probe. Intended only for one-thread scheduler tests.</summary>
    internal static int ReachSearchCount => t_reachSearches;

    /// <summary>Releases this thread's comm workspaces.</summary>
    public static void ReleaseThreadWorkspaces() => t_workspaces = null;

    // Picks this thread's workspace for the world: the one holding it, a free slot, one whose world
    // is gone, or else the least recently used.
    private static Workspace Prepare(WorldState world)
    {
        // Thread-static slots are allocated lazily on each thread.
        var slots = t_workspaces ??= new Workspace[WorkspaceSlots];
        var slot = -1;
        // First choice: the slot already holding this world.
        for (var i = 0; i < slots.Length && slot < 0; i++)
            if (slots[i] != null && slots[i].Holds(world)) slot = i;
        // Then an empty slot.
        for (var i = 0; i < slots.Length && slot < 0; i++)
            if (slots[i] == null) slot = i;
        // Then a slot whose world has been collected; every slot is non-null here, since the
        // empty-slot scan found none.
        for (var i = 0; i < slots.Length && slot < 0; i++)
            if (!slots[i].Alive) slot = i;
        if (slot < 0)
        {
            // Otherwise the live slot with the smallest LastUse is evicted.
            slot = 0;
            for (var i = 1; i < slots.Length; i++)
                if (slots[i].LastUse < slots[slot].LastUse) slot = i;
        }

        var workspace = slots[slot] ??= new Workspace();
        workspace.LastUse = ++t_workspaceClock;
        // Refresh rebuilds only on change. A reused slot that held another world always rebuilds,
        // because Holds fails.
        workspace.Refresh(world);
        return workspace;
    }

    /// <summary>
    /// A per-world node table kept as parallel arrays indexed by node. Vessel nodes come first,
    /// then stations and the home site, then the home-star ray. Hub labels and reach components are
    /// cached and keyed by _version, which changes on each rebuild, and _maskVersion, which changes
    /// on each rebuild or mask change.
    /// </summary>
    private sealed class Workspace
    {
        /// <summary>
        /// Marks an unreached distance, and is also the stamp value at which NextStamp wraps.
        /// </summary>
        private const int Unreached = int.MaxValue;
        /// <summary>
        /// Padding for the bounding-box cull in SegmentClearOfBodies, scaled by SizeAbsMargin to
        /// the size of the coordinates.
        /// </summary>
        private double _absMargin = 1;
        /// <summary>
        /// Weak, so a cached workspace does not keep its world alive; Alive turns false once the
        /// world is collected.
        /// </summary>
        private readonly WeakReference<WorldState> _world = new(null);
        public int LastUse;
        public int Count;
        /// <summary>
        /// The node's identity: a Vessel, a ground-station structure, HomeSiteId or HomeStarId,
        /// looked up by reference in _indexOf.
        /// </summary>
        public object[] Id = new object[16];
        /// <summary>
        /// Index of the body the node's Local is measured from, or −1 when Local is absolute or is
        /// a ray direction.
        /// </summary>
        public int[] Body = new int[16];
        /// <summary>
        /// Position relative to the centre of Body, or the unit direction for a ray node.
        /// </summary>
        public Vec2D[] Local = new Vec2D[16];
        /// <summary>
        /// Absolute position at the loaded body time, used for culling, ordering and distances.
        /// </summary>
        public Vec2D[] Abs = new Vec2D[16];
        public bool[] Hub = new bool[16];
        /// <summary>
        /// A ray node lies infinitely far away along Local; it only links through RayFromClear.
        /// </summary>
        public bool[] Ray = new bool[16];
        /// <summary>
        /// The body on whose surface the node sits, or −1; Joined uses it to link hubs on one body
        /// without line of sight.
        /// </summary>
        public int[] SurfaceBody = new int[16];
        /// <summary>
        /// Set by ApplyMask for closed vessels the current subject may not use; excluded nodes are
        /// skipped by every search.
        /// </summary>
        public bool[] Excluded = new bool[16];
        /// <summary>
        /// Scratch for the breadth-first searches; Seen holds the stamp of the search that last
        /// visited each node.
        /// </summary>
        public int[] Parent = new int[16];
        public int[] Queue = new int[16];
        public int[] Seen = new int[16];
        /// <summary>
        /// Hub labels from LabelHubs: hop count to the nearest hub and the neighbour one hop
        /// closer.
        /// </summary>
        private int[] _dist = new int[16];
        private int[] _next = new int[16];
        /// <summary>
        /// Reach components: a label per node, with each component's members stored contiguously in
        /// _members from _componentStart for _componentLength.
        /// </summary>
        private int[] _component = new int[16];
        private int[] _members = new int[16];
        private int[] _componentStart = new int[16];
        private int[] _componentLength = new int[16];
        /// <summary>
        /// Maps workspace node indices to CommMapLines node indices, with −1 for excluded nodes.
        /// </summary>
        private int[] _mapOf = new int[16];
        private int _stamp;
        /// <summary>
        /// Node indices of vessels closed to some owners; filled only when an owner lookup exists.
        /// </summary>
        private int[] _closed = new int[16];
        private int _closedCount;
        private Func<Vessel, IReadOnlyList<string>> _owners;
        /// <summary>
        /// Incremented on each rebuild; together with _maskVersion it invalidates cached labels and
        /// components.
        /// </summary>
        private int _version;
        private int _maskVersion;
        private readonly Dictionary<object, int> _indexOf = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// −1 never matches a real version, so the first use always computes.
        /// </summary>
        private int _hubLabelVersion = -1;
        private int _hubLabelMask = -1;
        private int _componentVersion = -1;
        private int _componentMask = -1;
        private int _componentCount;
        private int _memberCount;

        /// <summary>
        /// Bits of the per-vessel scan. RawNode means a local probe that links on its own and
        /// becomes a node, and RawCrewed makes that node a hub. All bits feed the change test in
        /// ScanVessels.
        /// </summary>
        private const byte RawNode = 1;
        private const byte RawCrewed = 2;
        private const byte RawClosed = 4;
        private const byte RawSleeping = 8;
        private const byte RawPlayer = 16;
        /// <summary>
        /// Snapshot of world.Vessels by list position, compared on each Refresh to decide whether
        /// to rebuild.
        /// </summary>
        private Vessel[] _rawVessel = new Vessel[16];
        private object[] _rawBlueprint = new object[16];
        private CelestialBody[] _rawBody = new CelestialBody[16];
        private Vec2D[] _rawPosition = new Vec2D[16];
        private Vec2D[] _rawVelocity = new Vec2D[16];
        private double[] _rawAngle = new double[16];
        private byte[] _rawFlags = new byte[16];
        private int _rawCount;

        /// <summary>
        /// Bodies in preorder, so each subtree is the index range from i up to _subtreeEnd[i].
        /// </summary>
        private readonly Dictionary<CelestialBody, int> _bodyIndex = new(ReferenceEqualityComparer.Instance);
        private CelestialBody[] _bodies = Array.Empty<CelestialBody>();
        private int[] _subtreeEnd = Array.Empty<int>();
        private int[] _bodyStack = Array.Empty<int>();
        private Vec2D[] _bodyPosition = Array.Empty<Vec2D>();
        private double[] _bodyRadius = Array.Empty<double>();
        /// <summary>
        /// Radius of the circle around a body's centre that holds the body and the group circles of
        /// all its descendants.
        /// </summary>
        private double[] _groupRadius = Array.Empty<double>();
        private SolarSystem _system;
        private int _bodyCount;
        /// <summary>
        /// Together with _system, which starts null, this ensures the first LoadBodies always
        /// loads.
        /// </summary>
        private double _bodyTime = double.NaN;
        private object _bodyMotion;
        /// <summary>
        /// Ground stations and the home site as body index, surface angle and identity object.
        /// </summary>
        private readonly List<(int Body, double Angle, object Structure)> _stations = new();
        /// <summary>
        /// Keys of the station cache; LoadStations reloads when any of them differ.
        /// </summary>
        private StructureCatalog _stationSource;
        private SolarSystem _stationSystem;
        private string _stationHomeBody;
        private string _stationCurrentSystem;
        private string _stationHomeSystem;
        /// <summary>
        /// Identity objects for the home-site and home-star nodes, unique per process.
        /// </summary>
        private static readonly object HomeSiteId = new();
        private static readonly object HomeStarId = new();
        /// <summary>
        /// Unit direction to the home system in light-year coordinates, set only when outside the
        /// home system.
        /// </summary>
        private Vec2D? _homeDirection;
        /// <summary>
        /// For each body, the range of _colonyCraft gathered for it during the current rebuild,
        /// with −1 meaning not yet gathered.
        /// </summary>
        private int[] _colonyStart = Array.Empty<int>();
        private int[] _colonyCount = Array.Empty<int>();
        private readonly List<(Vessel Craft, bool Pad, bool Seats)> _colonyCraft = new();

        public bool ReachSees(WorldState world, Vessel reader, CelestialBody body, Vec2D local)
        {
            // A beacon on a body outside the ordered list is never seen.
            if (!_bodyIndex.TryGetValue(body, out var bodyIndex)) return false;
            var subject = Subject(world, reader);
            ApplyMask(reader, subject);
            // The reach component includes surface hubs joined on one body, so any station of the
            // reader's network can see the point.
            var reach = Reach(subject);
            for (var sited = 0; sited < reach.Length; sited++)
            {
                var i = reach[sited];
                // A ray node has no position and cannot see a point.
                if (!Ray[i] && SeesPoint(i, bodyIndex, local)) return true;
            }

            return false;
        }

        public bool Visible(int i, int j)
        {
            // Two rays never link. With one ray, the other end casts a ray along the ray node's
            // direction.
            if (Ray[i] || Ray[j])
                return Ray[i] && Ray[j]
                    ? false
                    : !Ray[i]
                        ? RayFromClear(i, Local[j])
                        : RayFromClear(j, Local[i]);
            // The endpoints are put in a fixed order by Abs, X then Y, so Visible(i, j) and
            // Visible(j, i) run the same floating-point test and always agree. The searches rely
            // on that symmetry.
            if (Abs[j].X < Abs[i].X || (Abs[j].X == Abs[i].X && Abs[j].Y < Abs[i].Y)) (i, j) = (j, i);
            return SegmentClearOfBodies(Body[i], Local[i], Abs[i], Body[j], Local[j], Abs[j]);
        }

        /// <summary>
        /// The point's absolute position is its body's position plus local, matching how Abs is
        /// built.
        /// </summary>
        public bool SeesPoint(int i, int pointBody, Vec2D local) =>
            SegmentClearOfBodies(Body[i], Local[i], Abs[i],
                pointBody, local, _bodyPosition[pointBody] + local);

        /// <summary>
        /// Walks the preorder body list, skipping whole subtrees whose group circle cannot touch
        /// the segment.
        /// </summary>
        private bool SegmentClearOfBodies(
            int bodyA, Vec2D localA, Vec2D absA,
            int bodyB, Vec2D localB, Vec2D absB)
        {
            // The segment's bounding box, padded by _absMargin because Abs values and the Rel
            // offsets round differently.
            var minX = Math.Min(absA.X, absB.X) - _absMargin;
            var maxX = Math.Max(absA.X, absB.X) + _absMargin;
            var minY = Math.Min(absA.Y, absB.Y) - _absMargin;
            var maxY = Math.Max(absA.Y, absB.Y) + _absMargin;
            for (var at = 0; at < _bodyCount;)
            {
                var center = _bodyPosition[at];
                var reach = _groupRadius[at];
                // The group circle lies outside the box, so the body and all its descendants are
                // skipped by jumping to _subtreeEnd.
                if (center.X + reach < minX || center.X - reach > maxX ||
                    center.Y + reach < minY || center.Y - reach > maxY)
                { at = _subtreeEnd[at]; continue; }

                // Endpoints relative to this body are built from local offsets through Rel, so
                // nearby bodies are not tested on large absolute coordinates.
                var relativeA = Rel(bodyA, localA, at);
                var relativeB = Rel(bodyB, localB, at);
                // A body with satellites whose group circle the segment misses is skipped along
                // with its subtree.
                if (reach > _bodyRadius[at] && SegmentClear(relativeA, relativeB, Vec2D.Zero, reach))
                { at = _subtreeEnd[at]; continue; }
                // Otherwise the body itself must be clear; its children are tested next.
                if (!SegmentClear(relativeA, relativeB, Vec2D.Zero, _bodyRadius[at])) return false;
                at++;
            }
            return true;
        }

        public bool RayFromClear(int i, Vec2D direction)
        {
            for (var at = 0; at < _bodyCount;)
            {
                var relative = Rel(Body[i], Local[i], at);
                // A ray that misses the group circle skips the subtree.
                if (RayClear(relative, direction, Vec2D.Zero, _groupRadius[at]))
                { at = _subtreeEnd[at]; continue; }
                // If only the satellites might block, the walk descends. A ray that hits the body
                // itself, or a childless body's circle, fails.
                if (_groupRadius[at] > _bodyRadius[at] &&
                    RayClear(relative, direction, Vec2D.Zero, _bodyRadius[at])) { at++; continue; }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fraction along i to j at which the segment first enters a body, taking the minimum over
        /// every body with no culling; infinity when clear.
        /// </summary>
        public double FirstEntry(int i, int j)
        {
            var entry = double.PositiveInfinity;
            for (var body = 0; body < _bodyCount; body++)
                entry = Math.Min(entry, SegmentEntry(Rel(Body[i], Local[i], body),
                    Rel(Body[j], Local[j], body), Vec2D.Zero, _bodyRadius[body]));
            return entry;
        }

        /// <summary>
        /// Same frame: unchanged. At −1 the local is already absolute. Otherwise shift between
        /// centres; for example at=2, k=0 gives pos2 − pos0 + local.
        /// </summary>
        private Vec2D Rel(int at, Vec2D local, int k) =>
            at == k ? local : at < 0 ? local - _bodyPosition[k] : _bodyPosition[at] - _bodyPosition[k] + local;

        /// <summary>
        /// Sets the margin to 1 m plus 1e-12 of the largest absolute coordinate. Example:
        /// coordinates up to 1.5e11 m give 1.15 m. Ray nodes are left out because their Abs is only
        /// a direction.
        /// </summary>
        private void SizeAbsMargin()
        {
            var maximum = 0d;
            for (var i = 0; i < _bodyCount; i++)
                maximum = Math.Max(maximum, Math.Max(
                    Math.Abs(_bodyPosition[i].X), Math.Abs(_bodyPosition[i].Y)));
            for (var i = 0; i < Count; i++)
                if (!Ray[i])
                    maximum = Math.Max(maximum, Math.Max(Math.Abs(Abs[i].X), Math.Abs(Abs[i].Y)));
            _absMargin = 1 + maximum * 1e-12;
        }

        /// <summary>
        /// The subject always becomes map node 0, even when it is an unindexed temporary at slot
        /// Count.
        /// </summary>
        public void AddMapNodes(int subject, CommMapLines into)
        {
            _mapOf[subject] = 0;
            into.AddNode(MapNode(subject));
            for (var i = 0; i < Count; i++)
            {
                if (i == subject)
                    continue;
                // Excluded nodes get no map node, and −1 marks them.
                if (Excluded[i])
                    _mapOf[i] = -1;
                else
                {
                    _mapOf[i] = into.NodeCount;
                    into.AddNode(MapNode(i));
                }
            }
        }

        /// <summary>
        /// Vessels become craft, rays become the home star, and every other node is a station.
        /// </summary>
        private CommMapNode MapNode(int i)
        {
            if (Id[i] is Vessel vessel)
                return new CommMapNode { Kind = CommMapNodeKind.Craft, Vessel = vessel };
            if (Ray[i])
                return new CommMapNode { Kind = CommMapNodeKind.HomeStar, Direction = Local[i] };
            // The home site's identity is not a StructureDef, so its angle is taken from its local
            // position.
            var structure = Id[i] as StructureDef;
            return new CommMapNode
            {
                Kind = CommMapNodeKind.Station,
                Body = _bodies[SurfaceBody[i]],
                Structure = structure,
                SurfaceAngle = structure?.Angle ?? Math.Atan2(Local[i].Y, Local[i].X),
            };
        }

        public void FillPath(Vessel vessel, int subject, CommMapLines into)
        {
            // A drawn path starts at the subject, which is map node 0.
            into.AddPathNode(0);
            var memo = vessel.Caches?.CommPath;
            // A remembered chain that still holds is drawn as stored; memo.Nodes holds identities,
            // which _indexOf maps back.
            if (memo != null && PathStillClear(memo, subject))
            {
                for (var i = 0; i < memo.Count; i++)
                    into.AddPathNode(_mapOf[_indexOf[memo.Nodes[i]]]);
                into.Linked = true;
                return;
            }

            // An indexed non-hub subject follows the hub labels through _next until it reaches a
            // node at distance 0.
            if (subject < Count && !Hub[subject])
            {
                LabelHubs();
                // An unreached subject falls through to SearchFrom, which also marks the cluster
                // for drawing.
                if (_dist[subject] != Unreached)
                {
                    var node = _next[subject];
                    while (true)
                    {
                        into.AddPathNode(_mapOf[node]);
                        if (_dist[node] == 0) break;
                        node = _next[node];
                    }
                    into.Linked = true;
                    return;
                }
            }

            // Hubs and unindexed subjects use a fresh breadth-first search.
            var hub = SearchFrom(subject, out var cluster);
            if (hub >= 0)
            {
                var count = 0;
                // Parents lead from the hub back to the subject, so they are collected in Queue,
                // which is free once the search ends, and emitted in reverse.
                for (var node = hub; node != subject; node = Parent[node]) Queue[count++] = node;
                for (var i = count - 1; i >= 0; i--) into.AddPathNode(_mapOf[Queue[i]]);
                into.Linked = true;
                return;
            }

            // Without a hub, every node the search reached is drawn to its search parent, giving a
            // spanning tree of the subject's cluster.
            for (var i = 0; i < Count; i++)
                if (i != subject && Seen[i] == cluster)
                    into.AddClusterEdge(_mapOf[Parent[i]], _mapOf[i]);
            FillStub(subject, into);
        }

        /// <summary>
        /// Points a partial line at the nearest unmasked, non-ray hub by squared absolute distance.
        /// </summary>
        private void FillStub(int subject, CommMapLines into)
        {
            var target = -1;
            var best = double.PositiveInfinity;
            for (var i = 0; i < Count; i++)
            {
                if (!Hub[i] || Ray[i] || Excluded[i] || i == subject) continue;
                var distance = (Abs[i] - Abs[subject]).LengthSquared;
                if (distance < best) (target, best) = (i, distance);
            }
            if (target < 0) return;
            // FirstEntry is in [0, 1]; infinity means nothing blocks, so no stub is drawn.
            var fraction = FirstEntry(subject, target);
            if (!double.IsFinite(fraction)) return;
            into.StubTarget = _mapOf[target];
            into.StubFraction = fraction;
        }

        /// <summary>
        /// For each non-ray, unmasked node, keeps up to MapPossibleNeighbors of its nearest
        /// visible, unjoined nodes in a small sorted buffer. A pair can be added once from each
        /// end. An unindexed subject at slot Count adds none.
        /// </summary>
        public void FillPossible(CommMapLines into)
        {
            Span<int> nearestIndex = stackalloc int[MapPossibleNeighbors];
            Span<double> nearestDistance = stackalloc double[MapPossibleNeighbors];
            for (var i = 0; i < Count; i++)
            {
                if (Ray[i] || Excluded[i]) continue;
                var chosen = 0;
                for (var j = 0; j < Count; j++)
                {
                    if (j == i || Excluded[j] || Joined(i, j)) continue;
                    // Ray targets count as infinitely far, so they are kept only while the buffer
                    // has room.
                    var distance = Ray[j] ? double.PositiveInfinity : (Abs[j] - Abs[i]).LengthSquared;
                    // Once the buffer is full, a candidate no nearer than the farthest kept one is
                    // dropped before paying for Visible.
                    if (chosen == MapPossibleNeighbors && !(distance < nearestDistance[chosen - 1]))
                        continue;
                    if (!Visible(i, j)) continue;

                    // When full, the last slot is overwritten; insertion then shifts farther
                    // entries down.
                    var at = chosen < MapPossibleNeighbors ? chosen++ : chosen - 1;
                    for (; at > 0 && nearestDistance[at - 1] > distance; at--)
                    {
                        nearestIndex[at] = nearestIndex[at - 1];
                        nearestDistance[at] = nearestDistance[at - 1];
                    }
                    nearestIndex[at] = j;
                    nearestDistance[at] = distance;
                }
                for (var k = 0; k < chosen; k++) into.AddPossibleEdge(_mapOf[i], _mapOf[nearestIndex[k]]);
            }
        }

        /// <summary>
        /// True only while the weakly held world is this exact object.
        /// </summary>
        public bool Holds(WorldState world) => _world.TryGetTarget(out var held) && ReferenceEquals(held, world);
        public bool Alive => _world.TryGetTarget(out var held) && held != null;

        public int NextStamp()
        {
            // Stamps run from 1 to MaxValue−1. On wrap, Seen is cleared so the zeros left there
            // match no live stamp.
            var stamp = ++_stamp;
            if (stamp == Unreached)
            {
                Array.Clear(Seen);
                stamp = _stamp = 1;
            }
            return stamp;
        }

        public void Refresh(WorldState world)
        {
            // A different world forces a rebuild and is taken as the new target.
            var rebuild = !Holds(world);
            if (rebuild) _world.SetTarget(world);
            // Non-short-circuit ors make every loader run and refresh its cache even when a
            // rebuild is already due. LoadBodies must run before LoadStations, which reads
            // _system, _bodies and _bodyIndex.
            rebuild |= LoadBodies(world) | LoadStations(world);
            var owners = world.SharedWorld ? world.CommOwners : null;
            // In a shared world the owner lookup is part of the cache; a new delegate changes the
            // masking.
            rebuild |= !ReferenceEquals(owners, _owners);
            _owners = owners;
            // ScanVessels always runs, keeping the raw snapshot current.
            if (rebuild |= ScanVessels(world)) Rebuild(world);
        }

        private void Rebuild(WorldState world)
        {
            t_loads++;
            // Both versions change, which drops the cached hub labels and reach components.
            _version++;
            _maskVersion++;
            Count = 0;
            _closedCount = 0;
            _indexOf.Clear();
            var vessels = world.Vessels;
            // Indices match ScanVessels' raw flags, which were filled from the same list.
            for (var sited = 0; sited < vessels.Count; sited++)
            {
                if ((_rawFlags[sited] & RawNode) == 0) continue;

                var vessel = vessels[sited];
                var body = RootPosition(world, vessel, out var position, out var siteBody);
                // Closed vessels are tracked only when an owner lookup exists; ApplyMask reads
                // this list.
                if (vessel.CommClosedBy.Length > 0 && _owners != null)
                {
                    if (_closedCount == _closed.Length)
                        Array.Resize(ref _closed, _closedCount * 2);
                    // Records the node index this vessel is about to take.
                    _closed[_closedCount++] = Count;
                }
                // Crewed linked probes are hubs; other probes are relays.
                Add(body, position, (_rawFlags[sited] & RawCrewed) != 0, false, siteBody, vessel);
            }

            // Vessel nodes occupy indices 0 to vesselCount−1.
            var vesselCount = Count;
            foreach (var (body, angle, structure) in _stations)
                Add(body, new Vec2D(Math.Cos(angle), Math.Sin(angle)) * _bodyRadius[body], true, false, body, structure);
            if (_homeDirection is { } direction)
                Add(-1, direction, true, true, -1, HomeStarId);

            for (var i = 0; i < Count; i++)
            {
                _indexOf[Id[i]] = i;
                // Abs is filled only after every node is added.
                Abs[i] = Body[i] >= 0 ? _bodyPosition[Body[i]] + Local[i] : Local[i];
            }
            // Sized after Abs so that the vessel coordinates count.
            SizeAbsMargin();
            BeginColonies();
            // A non-hub vessel on a surface becomes a hub when a colony on that body serves it and
            // it is itself a colony member.
            for (var i = 0; i < vesselCount; i++)
                if (!Hub[i] && SurfaceBody[i] >= 0 && ColonyServes(world, (Vessel)Id[i], SurfaceBody[i]) &&
                    ColonyBudget.IsColonyMember(world, (Vessel)Id[i], _bodies[SurfaceBody[i]]))
                    Hub[i] = true;
        }

        public int Subject(WorldState world, Vessel vessel)
        {
            // An indexed vessel uses its own node.
            if (_indexOf.TryGetValue(vessel, out var subject)) return subject;

            // Otherwise the vessel is written at slot Count without incrementing Count. Every loop
            // that runs below Count ignores it, so no other node links to it, and the next Subject
            // or Add overwrites it. It is also absent from _indexOf.
            var body = RootPosition(world, vessel, out var position, out var surfaceBody);
            Id[Count] = vessel;
            Body[Count] = body;
            Local[Count] = position;
            Abs[Count] = body >= 0 ? _bodyPosition[body] + position : position;
            Hub[Count] = false;
            Ray[Count] = false;
            SurfaceBody[Count] = surfaceBody;
            Excluded[Count] = false;
            return Count;
        }

        public void ApplyMask(Vessel ownersOf, int keep)
        {
            var owners = _owners;
            // Nothing is masked without closed vessels or an owner lookup.
            if (_closedCount == 0 || owners == null) return;
            // The subject's owners are fetched lazily, at most once per call.
            IReadOnlyList<string> subject = null;
            for (var i = 0; i < _closedCount; i++)
            {
                var vessel = _closed[i];
                // The kept node, normally the subject itself, is never masked.
                var allowed = vessel == keep ||
                              CommNetwork.SharesOwner(owners((Vessel)Id[vessel]), subject ??= owners(ownersOf));
                // Only real flips change _maskVersion, so repeated calls for the same owners keep
                // the cached labels.
                if (allowed == !Excluded[vessel]) continue;
                Excluded[vessel] = !allowed;
                _maskVersion++;
            }
        }

        public bool PathStillClear(PathMemo memo, int subject)
        {
            // An empty memo is never reused.
            if (memo.Count == 0) return false;
            var from = subject;
            for (var i = 0; i < memo.Count; i++)
            {
                // Each remembered hop must still be indexed, must not be the subject, must be
                // unmasked, and must be visible from the previous hop. Example: for [A, S], the
                // test runs subject to A, then A to S, then Hub[S].
                if (!_indexOf.TryGetValue(memo.Nodes[i], out var to) || to == subject ||
                    Excluded[to] || !Visible(from, to)) return false;
                from = to;
            }
            return Hub[from];
        }

        public int HopsToHub(int subject, PathMemo memo)
        {
            int hops;
            // An indexed non-hub subject reads the labels; Unreached becomes zero hops.
            if (subject < Count && !Hub[subject])
            {
                LabelHubs();
                hops = _dist[subject];
                if (hops == Unreached) hops = 0;
                EnsureMemo(memo, hops);
                var node = subject;
                // The memo receives the identities of each hop after the subject, ending at the
                // hub.
                for (var i = 0; i < hops; i++)
                {
                    node = _next[node];
                    memo.Nodes[i] = Id[node];
                }
            }
            else
            {
                // Hubs and unindexed subjects run SearchFrom. A result of −1 yields zero hops.
                var hub = SearchFrom(subject, out _);
                hops = 0;
                for (var node = hub; node >= 0 && node != subject; node = Parent[node]) hops++;
                EnsureMemo(memo, hops);
                var next = hops;
                // Filled from the back. Example: subject to A to H gives hops 2, Nodes[1]=H and
                // Nodes[0]=A.
                for (var node = hub; next > 0; node = Parent[node]) memo.Nodes[--next] = Id[node];
            }
            memo.Count = hops;
            return hops;
        }

        private static void EnsureMemo(PathMemo memo, int hops)
        {
            // Grows by at least doubling; existing entries are not copied, which is fine because
            // callers overwrite them.
            if (memo.Nodes.Length < hops)
                memo.Nodes = new object[Math.Max(hops, memo.Nodes.Length * 2)];
        }

        // A reverse search from every unmasked hub labels each node's distance and next hop at once.
        // The mask version is part of validity, so changing what one craft may hear replaces the labels.
        private void LabelHubs()
        {
            // Cached labels are reused while neither the nodes nor the mask changed.
            if (_hubLabelVersion == _version && _hubLabelMask == _maskVersion) return;
            t_hubLabellings++;

            _hubLabelVersion = _version;
            _hubLabelMask = _maskVersion;
            var tail = 0;
            for (var i = 0; i < Count; i++)
                if (Hub[i] && !Excluded[i]) { _dist[i] = 0; Queue[tail++] = i; }
                else _dist[i] = Unreached;
            // Visibility is symmetric, so searching outward from the hubs gives each node its hop
            // count to the nearest hub and a _next one step closer. Each search visits up to
            // Count² node pairs.
            for (var head = 0; head < tail; head++)
            {
                var node = Queue[head];
                var next = _dist[node] + 1;
                for (var j = 0; j < Count; j++)
                    if (_dist[j] == Unreached && !Excluded[j] && Visible(node, j))
                    {
                        _dist[j] = next;
                        _next[j] = node;
                        Queue[tail++] = j;
                    }
            }
        }

        /// <summary>
        /// Breadth-first from the subject. The first hub seen is nearest in hops, and Parent leads
        /// back. The returned stamp marks every node reached.
        /// </summary>
        public int SearchFrom(int subject, out int stamp)
        {
            stamp = NextStamp();
            var head = 0;
            var tail = 0;
            Seen[subject] = stamp;
            Parent[subject] = -1;
            Queue[tail++] = subject;
            while (head < tail)
            {
                var node = Queue[head++];
                for (var j = 0; j < Count; j++)
                {
                    // Unlike SearchReach, this does not use Joined; every hop needs a line of
                    // sight.
                    if (Seen[j] == stamp || Excluded[j] || !Visible(node, j)) continue;
                    Seen[j] = stamp;
                    Parent[j] = node;
                    if (Hub[j]) return j;
                    Queue[tail++] = j;
                }
            }
            return -1;
        }

        public ReadOnlySpan<int> Reach(int subject)
        {
            // An unindexed subject gets a fresh search every time. Its result lives in Queue only
            // until the next search.
            if (subject >= Count) return Queue.AsSpan(0, SearchReach(subject, -1));
            // Component labels reset whenever the nodes or the mask change.
            if (_componentVersion != _version || _componentMask != _maskVersion)
            {
                _componentVersion = _version;
                _componentMask = _maskVersion;
                _componentCount = 0;
                _memberCount = 0;
                Array.Fill(_component, -1, 0, Count);
            }

            var at = _component[subject];
            // Each component is searched once. Visible and Joined are symmetric, so components are
            // disjoint, and _members, sized to the node count, holds them all.
            if (at < 0)
            {
                at = _componentCount++;
                var reached = SearchReach(subject, at);
                _componentStart[at] = _memberCount;
                _componentLength[at] = reached;
                Array.Copy(Queue, 0, _members, _memberCount, reached);
                _memberCount += reached;
            }
            return _members.AsSpan(_componentStart[at], _componentLength[at]);
        }

        private int SearchReach(int subject, int label)
        {
            t_reachSearches++;
            var stamp = NextStamp();
            var head = 0;
            var tail = 0;
            Seen[subject] = stamp;
            // A negative label means an unindexed subject, which records no components.
            if (label >= 0) _component[subject] = label;
            Queue[tail++] = subject;
            while (head < tail)
            {
                var node = Queue[head++];
                for (var j = 0; j < Count; j++)
                {
                    // Joined is tested first because it needs no line-of-sight test.
                    if (Seen[j] == stamp || Excluded[j] || !(Joined(node, j) || Visible(node, j))) continue;
                    Seen[j] = stamp;
                    if (label >= 0) _component[j] = label;
                    Queue[tail++] = j;
                }
            }
            return tail;
        }

        public void FillReach(int subject, List<Vessel> into)
        {
            var reach = Reach(subject);
            for (var i = 0; i < reach.Length; i++)
                if (reach[i] != subject && Id[reach[i]] is Vessel joined) into.Add(joined);
        }

        /// <summary>
        /// Whether the receiver is indexed, unmasked and lies in the sender's reach component.
        /// </summary>
        public bool Reaches(WorldState world, Vessel sender, Vessel receiver)
        {
            var subject = Subject(world, sender);
            ApplyMask(sender, subject);
            // The receiver must be an unmasked node other than the sender.
            if (!_indexOf.TryGetValue(receiver, out var target) || target == subject ||
                Excluded[target]) return false;

            // Computing the sender's component labels it. A target in a component not yet computed
            // keeps −1, which cannot equal the sender's label.
            var reach = Reach(subject);
            if (subject < Count)
                return _component[target] == _component[subject];

            // An unindexed sender scans its freshly searched reach.
            for (var i = 0; i < reach.Length; i++) if (reach[i] == target) return true;
            return false;
        }

        /// <summary>
        /// Whether any non-ray member of the loaded vessel's reach component has a clear ray along the
        /// direction, masked by the owners of the given vessel.
        /// </summary>
        public bool ReachSeesDirection(WorldState world, Vessel loaded, Vessel ownersOf, Vec2D direction)
        {
            var subject = Subject(world, loaded);
            // Masked by the owners of ownersOf, while the loaded vessel's own node stays unmasked.
            ApplyMask(ownersOf, subject);
            var reach = Reach(subject);
            for (var i = 0; i < reach.Length; i++)
                if (!Ray[reach[i]] && RayFromClear(reach[i], direction)) return true;
            return false;
        }

        // Two surface hubs on the same body are joined without a line of sight.
        public bool Joined(int i, int j) =>
            Hub[i] && Hub[j] && SurfaceBody[i] >= 0 && SurfaceBody[i] == SurfaceBody[j];

        private void Add(
            int body,
            Vec2D local,
            bool hub,
            bool ray,
            int surfaceBody,
            object id)
        {
            // Grows once Count+1 reaches the capacity, so slot Count stays free for Subject's
            // temporary node.
            if (Count + 1 >= Id.Length) Grow(Id.Length * 2);
            Id[Count] = id;
            Body[Count] = body;
            Local[Count] = local;
            Hub[Count] = hub;
            Ray[Count] = ray;
            SurfaceBody[Count] = surfaceBody;
            Excluded[Count] = false;
            Count++;
        }

        private void Grow(int size)
        {
            // Every node-indexed array grows together so that indices stay aligned.
            Array.Resize(ref Id, size);
            Array.Resize(ref Body, size);
            Array.Resize(ref Local, size);
            Array.Resize(ref Abs, size);
            Array.Resize(ref Hub, size);
            Array.Resize(ref Ray, size);
            Array.Resize(ref SurfaceBody, size);
            Array.Resize(ref Excluded, size);
            Array.Resize(ref Parent, size);
            Array.Resize(ref Queue, size);
            Array.Resize(ref Seen, size);
            Array.Resize(ref _dist, size);
            Array.Resize(ref _next, size);
            Array.Resize(ref _component, size);
            Array.Resize(ref _members, size);
            Array.Resize(ref _componentStart, size);
            Array.Resize(ref _componentLength, size);
            Array.Resize(ref _mapOf, size);
        }

        private int RootPosition(WorldState world, Vessel vessel, out Vec2D local, out int surfaceBody)
        {
            var body = vessel.PrimaryBody;
            local = vessel.State.Position;
            surfaceBody = -1;
            // A primary body outside the ordered list yields an absolute position and body −1.
            if (!_bodyIndex.TryGetValue(body, out var bodyIndex))
            {
                local += body.PositionAtTime(world.EvalTime, world.BodyMotion);
                return -1;
            }

            // Near-surface vessels snap to the datum radius in their direction. Example: at
            // 600,030 m over terrain at 600,000 m, the 30 m height is under 50 m, so the vessel is
            // placed at the 600 km datum.
            if (body.Radius > 0 && IsSurfaceEnd(body, local))
            {
                var r = local.Length;
                local = r > 0
                    ? local * (body.Radius / r)
                    : new Vec2D(body.Radius, 0);
                surfaceBody = bodyIndex;
            }
            return bodyIndex;
        }

        private bool ScanVessels(WorldState world)
        {
            var vessels = world.Vessels;
            // A changed vessel count always rebuilds.
            var changed = vessels.Count != _rawCount;
            if (_rawVessel.Length < vessels.Count)
            {
                var size = Math.Max(vessels.Count, _rawVessel.Length * 2);
                Array.Resize(ref _rawVessel, size);
                Array.Resize(ref _rawBlueprint, size);
                Array.Resize(ref _rawBody, size);
                Array.Resize(ref _rawPosition, size);
                Array.Resize(ref _rawVelocity, size);
                Array.Resize(ref _rawAngle, size);
                Array.Resize(ref _rawFlags, size);
            }

            var galaxy = world.Galaxy;
            for (var i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                // A different vessel object at the same list position counts as a change.
                if (!ReferenceEquals(_rawVessel[i], vessel))
                {
                    changed = true;
                    _rawVessel[i] = vessel;
                }

                var flags = (byte)0;
                // Non-probes keep flags 0 and no motion snapshot, so their movement never triggers
                // a rebuild.
                if (VesselKindPolicy.IsProbe(vessel))
                {
                    flags |= RawPlayer;
                    // A probe becomes a node only when it is local and links on its own.
                    if (!galaxy.IsInterstellar(vessel.Id) && Classify(vessel) == CommLinkStatus.Linked)
                    {
                        flags |= RawNode;
                        if (VesselKindPolicy.HasCrewAboard(vessel)) flags |= RawCrewed;
                        if (vessel.CommClosedBy.Length > 0) flags |= RawClosed;
                    }
                    if (vessel.Sleeping) flags |= RawSleeping;

                    var state = vessel.State;
                    // Any change of blueprint, primary body, position, velocity or angle rebuilds
                    // the whole table.
                    if (!ReferenceEquals(_rawBlueprint[i], vessel.Blueprint) ||
                        !ReferenceEquals(_rawBody[i], vessel.PrimaryBody) ||
                        !_rawPosition[i].Equals(state.Position) ||
                        !_rawVelocity[i].Equals(state.Velocity) ||
                        !_rawAngle[i].Equals(state.Angle))
                    {
                        changed = true;
                        _rawBlueprint[i] = vessel.Blueprint;
                        _rawBody[i] = vessel.PrimaryBody;
                        _rawPosition[i] = state.Position;
                        _rawVelocity[i] = state.Velocity;
                        _rawAngle[i] = state.Angle;
                    }
                }
                if (flags != _rawFlags[i])
                {
                    changed = true;
                    _rawFlags[i] = flags;
                }
            }
            // References beyond the new count are dropped, so removed vessels are not held.
            for (var i = vessels.Count; i < _rawCount; i++) _rawVessel[i] = null;
            _rawCount = vessels.Count;
            return changed;
        }

        private bool LoadBodies(WorldState world)
        {
            var system = world.SolarSystem;
            var time = world.EvalTime;
            var motion = world.BodyMotion;
            // Body positions stay cached while the system, time and motion model are unchanged.
            if (ReferenceEquals(system, _system) && time.Equals(_bodyTime) &&
                ReferenceEquals(motion, _bodyMotion)) return false;
            // The preorder is rebuilt only for a different system object.
            if (!ReferenceEquals(system, _system)) OrderBodies(system);

            _bodyTime = time;
            _bodyMotion = motion;
            for (var i = 0; i < _bodyCount; i++)
            {
                _bodyPosition[i] = _bodies[i].PositionAtTime(time, motion);
                _bodyRadius[i] = _bodies[i].Radius;
            }
            // Runs in reverse preorder, so each child's group radius exists before its parent's.
            for (var i = _bodyCount - 1; i >= 0; i--)
            {
                var radius = Math.Max(0, _bodyRadius[i]);
                // Steps through direct children only: the first child is at i+1 and each next
                // sibling at _subtreeEnd[child]. Example: with star 0, planet 1, moon 2 and planet
                // 3, _subtreeEnd is [4,3,3,4] and the star visits 1 then 3.
                for (var child = i + 1; child < _subtreeEnd[i]; child = _subtreeEnd[child])
                    radius = Math.Max(radius,
                        (_bodyPosition[child] - _bodyPosition[i]).Length + _groupRadius[child]);
                _groupRadius[i] = radius;
            }
            return true;
        }

        private void OrderBodies(SolarSystem system)
        {
            _system = system;
            var source = system.Bodies;
            _bodyCount = source.Count;
            // Arrays only grow, so a smaller system reuses the larger ones.
            if (_bodies.Length < _bodyCount)
            {
                _bodies = new CelestialBody[_bodyCount];
                _subtreeEnd = new int[_bodyCount];
                _bodyStack = new int[_bodyCount];
                _bodyPosition = new Vec2D[_bodyCount];
                _bodyRadius = new double[_bodyCount];
                _groupRadius = new double[_bodyCount];
                _colonyStart = new int[_bodyCount];
                _colonyCount = new int[_bodyCount];
            }

            _bodyIndex.Clear();
            // −1 marks a body as unplaced; the key set also tells whether a parent belongs to this
            // system.
            for (var i = 0; i < _bodyCount; i++) _bodyIndex[source[i]] = -1;
            var placed = 0;
            for (var i = 0; i < _bodyCount; i++)
            {
                var body = source[i];
                var parent = body.Parent;
                // Bodies whose parent is in the system are left for their parent's subtree.
                // Parentless, self-parented or foreign-parented bodies become roots.
                if (parent != null && _bodyIndex.ContainsKey(parent) && !ReferenceEquals(parent, body)) continue;
                if (_bodyIndex[body] < 0) placed = PlaceSubtree(source, i, placed);
            }
            // Any body the first pass missed, such as one whose parent chain never reaches a root,
            // is placed as a root.
            for (var i = 0; i < _bodyCount; i++)
                if (_bodyIndex[source[i]] < 0) placed = PlaceSubtree(source, i, placed);
        }

        /// <summary>
        /// Iterative depth-first placement. Each step scans all bodies for the first unplaced child
        /// of the stack top, and a subtree closes when none is left.
        /// </summary>
        private int PlaceSubtree(IReadOnlyList<CelestialBody> bodies, int root, int placed)
        {
            var open = 0;
            _bodies[placed] = bodies[root];
            _bodyIndex[bodies[root]] = placed;
            _bodyStack[open++] = placed++;
            while (open > 0)
            {
                var at = _bodyStack[open - 1];
                var parent = _bodies[at];
                var child = -1;
                for (var i = 0; i < bodies.Count && child < 0; i++)
                    if (ReferenceEquals(bodies[i].Parent, parent) &&
                        !ReferenceEquals(bodies[i], parent) && _bodyIndex[bodies[i]] < 0) child = i;
                if (child < 0) { _subtreeEnd[at] = placed; open--; continue; }
                _bodies[placed] = bodies[child];
                _bodyIndex[bodies[child]] = placed;
                _bodyStack[open++] = placed++;
            }
            return placed;
        }

        private bool LoadStations(WorldState world)
        {
            var catalog = world.Structures;
            var galaxy = world.Galaxy;
            if (ReferenceEquals(catalog, _stationSource) && ReferenceEquals(_system, _stationSystem) &&
                _stationHomeBody == world.HomeBodyId && _stationCurrentSystem == galaxy.CurrentSystemId &&
                _stationHomeSystem == galaxy.HomeSystemId) return false;

            _stationSource = catalog;
            _stationSystem = _system;
            _stationHomeBody = world.HomeBodyId;
            _stationCurrentSystem = galaxy.CurrentSystemId;
            _stationHomeSystem = galaxy.HomeSystemId;
            _stations.Clear();
            // Every ground-station structure on an ordered body becomes a station.
            for (var body = 0; body < _bodyCount; body++)
                foreach (var structure in catalog.ByBody(_bodies[body].Id))
                    if (structure.GroundStation) _stations.Add((body, structure.Angle, structure));
            _homeDirection = null;
            // In the home system, the home launch site counts as a station, at the pad's angle or
            // the default angle. A pad that is already a ground station was listed above.
            if (galaxy.CurrentSystemId == galaxy.HomeSystemId)
            {
                var home = _system.TryById(world.HomeBodyId);
                if (home != null && _bodyIndex.TryGetValue(home, out var body))
                {
                    var pad = catalog.SpawnPadFor(home.Id);
                    if (pad == null || !pad.GroundStation)
                        _stations.Add((body,
                            pad?.Angle ?? SurfaceSpawnSite.DefaultAngle(home), HomeSiteId));
                }
            }
            else if (GalacticCatalog.Default.TryById(galaxy.CurrentSystemId) is { } current &&
                     GalacticCatalog.Default.TryById(galaxy.HomeSystemId) is { } home &&
                     home.PositionLightYears - current.PositionLightYears is var toward &&
                     toward.LengthSquared > 0)
            {
                // Outside it, the normalized direction from the current system toward home becomes
                // the ray. A missing system or a zero offset gives no ray.
                _homeDirection = toward.Normalized();
            }
            return true;
        }

        private void BeginColonies()
        {
            // −1 marks bodies not yet gathered during this rebuild.
            Array.Fill(_colonyStart, -1, 0, _bodyCount);
            _colonyCraft.Clear();
        }

        private bool ColonyServes(WorldState world, Vessel member, int bodyIndex)
        {
            // Each body's colony craft are gathered lazily, at most once per rebuild.
            if (_colonyStart[bodyIndex] < 0) GatherColony(world, bodyIndex);
            var begin = _colonyStart[bodyIndex];
            var end = begin + _colonyCount[bodyIndex];
            var owners = _owners;
            var memberOwners = owners?.Invoke(member);
            // Served when some craft carrying a launch pad and some craft carrying seats exist,
            // possibly the same craft. Without owners any such pair serves. With owners, OneColony
            // gets the member's owners first, then the pad craft's, then the seat craft's.
            for (var p = begin; p < end; p++)
            {
                var (pad, padPad, _) = _colonyCraft[p];
                if (!padPad) continue;
                var padOwners = owners?.Invoke(pad);
                for (var h = begin; h < end; h++)
                {
                    var (hand, _, handSeats) = _colonyCraft[h];
                    if (!handSeats) continue;
                    if (owners == null ||
                        OneColony(memberOwners, padOwners, owners(hand))) return true;
                }
            }
            return false;
        }

        private void GatherColony(WorldState world, int bodyIndex)
        {
            _colonyStart[bodyIndex] = _colonyCraft.Count;
            var body = _bodies[bodyIndex];
            var vessels = world.Vessels;
            for (var i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                // Only probes with a blueprint whose primary body is this body are considered.
                if (!VesselKindPolicy.IsProbe(vessel) || vessel.Blueprint is null ||
                    !ReferenceEquals(vessel.PrimaryBody, body)) continue;
                var info = VesselBlueprintRuntimeInfo.Of(vessel, vessel.Blueprint);
                // Craft with neither a launch pad nor crew seats cannot serve a colony.
                if (!info.CarriesLaunchPad && !info.CarriesCrewSeats) continue;
                if (!ColonyBudget.IsColonyMember(world, vessel, body)) continue;
                _colonyCraft.Add((vessel, info.CarriesLaunchPad, info.CarriesCrewSeats));
            }
            // The gathered craft stay contiguous from _colonyStart.
            _colonyCount[bodyIndex] = _colonyCraft.Count - _colonyStart[bodyIndex];
        }

        // Whether the member, the pad craft and the seat craft can belong to one party. An empty
        // owner list stands for ownerless.
        private static bool OneColony(
            IReadOnlyList<string> pad, IReadOnlyList<string> other, IReadOnlyList<string> hand)
        {
            // An empty list matches anyone, so only the non-empty lists must share a party. When
            // all three are non-empty, one party must appear in all of them. Example: [a,b], [b]
            // and [b,c] share b, so the result is true.
            if (pad.Count == 0)
                return other.Count == 0 || hand.Count == 0
                    || SharesOwner(other, hand);
            if (other.Count == 0) return hand.Count == 0 || SharesOwner(pad, hand);
            if (hand.Count == 0) return SharesOwner(pad, other);
            for (var i = 0; i < pad.Count; i++)
                if (CraftLockPolicy.Contains(other, pad[i]) &&
                    CraftLockPolicy.Contains(hand, pad[i])) return true;
            return false;
        }
    }

    /// <summary>
    /// Nodes holds the identities of the hops after the subject, ending at a hub, valid up to
    /// Count. Last is the last offered link, and FailSafe is the latch.
    /// </summary>
    internal sealed class PathMemo
    {
        public object[] Nodes = new object[4];
        public int Count;
        public CommLink Last;
        public CommFailSafe FailSafe;
    }

    private static bool IsSurfaceEnd(CelestialBody body, Vec2D local)
    {
        var length = local.Length;
        // Below the datum always counts as surface.
        if (length < body.Radius) return true;
        // Beyond the highest contact radius plus the clearance, the vessel is never on the
        // surface.
        if (length > body.MaxContactRadius + SurfaceEndClearanceMetres) return false;
        // Otherwise the vessel counts as on the surface when its height above the local terrain is
        // under the clearance.
        return length - body.SurfaceRadiusAt(Math.Atan2(local.Y, local.X)) <
               SurfaceEndClearanceMetres;
    }

    internal static bool SegmentClear(Vec2D a, Vec2D b, Vec2D center, double radius)
    {
        // The radius shrinks by the tolerance, so grazing lines pass; a non-positive radius never
        // blocks.
        var limit = radius - LineOfSightToleranceMetres;
        if (!(limit > 0)) return true;
        // Bounding-box rejection before any square root.
        if (center.X + limit < Math.Min(a.X, b.X) || center.X - limit > Math.Max(a.X, b.X) ||
            center.Y + limit < Math.Min(a.Y, b.Y) || center.Y - limit > Math.Max(a.Y, b.Y)) return true;
        var ac = a - center;
        var edge = b - a;
        var length2 = edge.LengthSquared;
        double distance;
        if (!(length2 > 0))
            distance = ac.Length;
        else
        {
            // t projects the centre onto the line; outside [0, 1] the nearest point is an
            // endpoint, otherwise it is the perpendicular distance. Example: from (−10,3) to
            // (10,3) around a radius of 5, t=0.5 and the distance is 3, so the line is blocked.
            var t = -ac.Dot(edge) / length2;
            distance = t <= 0 ? ac.Length : t >= 1 ? (b - center).Length : Math.Abs(ac.Cross(edge)) / Math.Sqrt(length2);
        }
        return distance >= limit;
    }

    /// <summary>
    /// The fraction along a to b where the segment enters the shrunken circle. The same example
    /// gives along 0.5 and a half-chord of 4/20, so 0.3.
    /// </summary>
    internal static double SegmentEntry(Vec2D a, Vec2D b, Vec2D center, double radius)
    {
        if (SegmentClear(a, b, center, radius)) return double.PositiveInfinity;

        var limit = radius - LineOfSightToleranceMetres;
        var ac = a - center;
        var edge = b - a;
        var length2 = edge.LengthSquared;
        // A degenerate segment that is already blocked starts inside, at 0.
        if (!(length2 > 0)) return 0;

        var length = Math.Sqrt(length2);
        var along = -ac.Dot(edge) / length2;
        var distance = Math.Abs(ac.Cross(edge)) / length;
        var contactHalf = Math.Sqrt(Math.Max(0, limit * limit - distance * distance)) / length;
        // Clamped, so a start inside the circle gives 0.
        return Math.Clamp(along - contactHalf, 0, 1);
    }

    internal static bool RayClear(Vec2D origin, Vec2D direction, Vec2D center, double radius)
    {
        var limit = radius - LineOfSightToleranceMetres;
        if (!(limit > 0)) return true;
        var to = center - origin;
        // A centre behind the origin is measured from the origin. Otherwise the cross product is
        // the perpendicular distance only for a unit direction, which the callers pass,
        // normalized.
        return (to.Dot(direction) <= 0 ? to.Length : Math.Abs(to.Cross(direction))) >= limit;
    }

    /// <summary>
    /// Fills the comm map for one vessel: its nodes, its relay chain to a hub or, when there is none,
    /// its cluster and a stub toward the nearest hub, and optionally up to
    /// <see cref="MapPossibleNeighbors"/> visible unjoined links from each node.
    /// </summary>
    public static void FillMapLines(WorldState world, Vessel subject, CommMapLines into, bool possible)
    {
        into.Clear();
        // No map is drawn when the network is off, for non-probes, or for craft between systems.
        if (!Enabled(world) || !VesselKindPolicy.IsProbe(subject) || world.Galaxy.IsInterstellar(subject.Id)) return;

        // Only a probe the network governs that links on its own gets a relay chain.
        var chained = Classify(subject) == CommLinkStatus.Linked &&
                      !VesselKindPolicy.HasCrewAboard(subject) && !world.ProbesConnectedFor(subject);
        if (!chained && !possible) return;

        var built = Prepare(world);
        var self = built.Subject(world, subject);
        built.ApplyMask(subject, self);
        // Nodes go first so _mapOf is filled before any path or possible edge refers to it.
        built.AddMapNodes(self, into);
        if (chained) built.FillPath(subject, self, into);
        if (possible) built.FillPossible(into);
    }

    /// <summary>
    /// What the network offers a vessel right now, recomputed, and remembered as its last offer.
    /// </summary>
    public static CommLink Query(WorldState world, Vessel vessel)
    {
        var network = Enabled(world) && VesselKindPolicy.IsProbe(vessel) && !VesselKindPolicy.HasCrewAboard(vessel) &&
                      !world.ProbesConnectedFor(vessel);
        // Vessels the network does not govern get the default link.
        var link = network ? Search(world, vessel) : default;

        // The fail-safe latch lives with the search cache, so keep it pointed at what was answered.
        var memo = link == default ? vessel.Caches?.CommPath : Memo(vessel);
        if (memo != null) memo.Last = link;
        return link;
    }

    /// <summary>
    /// What the vessel was last offered; without control it carries the latched fail-safe.
    /// </summary>
    public static CommLink LastLinkOf(Vessel vessel)
    {
        // With control the stored link is returned. Without it, the latched fail-safe replaces the
        // stored one.
        if (vessel.Caches?.CommPath is { } memo)
            return memo.Last.HasControl ? memo.Last : memo.Last with { FailSafe = memo.FailSafe };
        return default;
    }

    /// <summary>
    /// Fills the vessels a linked probe reaches through the network, including surface hubs joined on
    /// the same body, after ownership masking.
    /// </summary>
    public static void FillConnected(WorldState world, Vessel from, List<Vessel> into)
    {
        // Cleared first, so every early return leaves an empty list.
        into.Clear();
        if (!Enabled(world) || !VesselKindPolicy.IsProbe(from) || world.Galaxy.IsInterstellar(from.Id) ||
            Classify(from) != CommLinkStatus.Linked) return;

        var built = Prepare(world);
        var subject = built.Subject(world, from);
        built.ApplyMask(from, subject);
        built.FillReach(subject, into);
    }

    /// <summary>Whether the sender reaches the receiver through the network.</summary>
    public static bool Reaches(WorldState world, Vessel sender, Vessel receiver) =>
        DirectReach(world, sender, receiver) ??
        (IsDishNode(sender) && Prepare(world).Reaches(world, sender, receiver));

    /// <summary>
    /// The reach answer that needs no workspace search when either end is between systems, or null
    /// when both are local and the workspace decides.
    /// </summary>
    internal static bool? DirectReach(WorldState world, Vessel sender, Vessel receiver)
    {
        // A vessel always reaches itself, and everything reaches when the network is off.
        if (ReferenceEquals(sender, receiver) || !Enabled(world)) return true;

        // Connected probes at either end make the answer true.
        if (world.ProbesConnectedFor(sender) || world.ProbesConnectedFor(receiver)) return true;

        var senderOut = world.Galaxy.IsInterstellar(sender.Id);
        var receiverOut = world.Galaxy.IsInterstellar(receiver.Id);
        // When both ends are local, the workspace decides.
        if (!senderOut && !receiverOut) return null;
        // Each end that is between systems, or local, must have a working dish.
        if (!IsDishNode(sender) || !IsDishNode(receiver)) return false;
        // A closed receiver in a shared world needs an owner in common with the sender.
        if (world.SharedWorld && world.CommOwners is { } owners &&
            receiver.CommClosedBy.Length > 0 && !SharesOwner(owners(receiver), owners(sender))) return false;
        // Two craft between systems always reach each other.
        if (senderOut && receiverOut) return true;

        // The end between systems gives the direction; the local end must have a clear ray along it.
        var (crossing, local) = senderOut ? (sender, receiver) : (receiver, sender);
        // Without a usable direction the link is granted.
        if (!CrossingDirection(world, crossing, out var direction)) return true;
        // The local end's reach component must have a clear ray toward the crossing craft, masked
        // by the sender's owners.
        return Prepare(world).ReachSeesDirection(world, local, sender, direction);
    }

    /// <summary>
    /// The unit direction from the current star system to a craft between systems; false when there
    /// is no such direction.
    /// </summary>
    private static bool CrossingDirection(WorldState world, Vessel crossing, out Vec2D direction)
    {
        direction = Vec2D.Zero;
        var galaxy = world.Galaxy;
        if (galaxy.StateFor(crossing.Id) is not { } voyage) return false;
        if (GalacticCatalog.Default.TryById(galaxy.CurrentSystemId) is not { } system) return false;
        // Uses SimTime, not EvalTime, and light-year coordinates relative to the current system.
        var local = voyage.PositionAt(world.SimTime) - system.PositionLightYears;
        var length2 = local.LengthSquared;
        // Zero, NaN and infinite lengths give no direction.
        if (!(length2 > 0) || !double.IsFinite(length2)) return false;
        direction = local * (1d / Math.Sqrt(length2));
        return true;
    }

    /// <summary>Whether two authority sets name at least one common party.</summary>
    private static bool SharesOwner(IReadOnlyList<string> nodeOwners, IReadOnlyList<string> subjectOwners)
    {
        // An empty first list shares nothing.
        for (var i = 0; i < nodeOwners.Count; i++)
            if (CraftLockPolicy.Contains(subjectOwners, nodeOwners[i])) return true;
        return false;
    }

    internal static bool IsDishNode(Vessel vessel) =>
        VesselKindPolicy.IsProbe(vessel) && Classify(vessel) == CommLinkStatus.Linked;

    /// <summary>
    /// The vessel's own link status from its blueprint, command switch, dish and electric power.
    /// </summary>
    private static CommLinkStatus Classify(Vessel vessel)
    {
        // The checks run in order, so a dark command switch reports Unpowered even when the dish
        // is missing or stowed. Only a blueprint with a working dish, control and electric power
        // is Linked.
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return CommLinkStatus.NoDish;
        if (CommandSwitch.IsDark(vessel)) return CommLinkStatus.Unpowered;
        var info = VesselBlueprintRuntimeInfo.Of(vessel, blueprint);
        if (!info.HasCommDish) return CommLinkStatus.NoDish;
        if (!DishActive(vessel, info)) return CommLinkStatus.DishStowed;
        if (!VesselKindPolicy.IsControllable(vessel) || !VesselPower.HasElectricPower(vessel)) return CommLinkStatus.Unpowered;
        return CommLinkStatus.Linked;
    }

    private static bool DishActive(Vessel vessel, VesselBlueprintRuntimeInfo info)
    {
        // A fixed dish always counts. A deployable dish counts only once its deploy fraction
        // reaches 1, so a dish that is still unfolding does not.
        if (info.HasFixedCommDish) return true;
        var dishes = info.DeployableCommDishIds;
        for (var i = 0; i < dishes.Count; i++)
            if (DeployableTweenResolver.FractionFor(vessel, dishes[i]) >= 1) return true;
        return false;
    }
}
