/*
 * Keeps interstellar formations parked as dormant parcels, per-player cheat switches layered over
 * the host's, and a shelf of recovered crafts. Formations leave the loaded world through
 * DetachFormation, which re-expresses every member's position and velocity relative to one
 * reference vessel and stores the parcel. InstallFormation and MergeDormantFormation bring a
 * parcel back through BringBack and register an interstellar state for each vessel. A craft's
 * cheats are the host's captured switches ORed with its owner's row, and that row counts only in a
 * shared world where some row exists. Recovered crafts get service revisions from a sequence that
 * only ever rises.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Whole-sim state: the loaded system's vessels and one shared clock.</summary>
public sealed partial class WorldState
{
    /// <summary>
    /// Gives up unless the world is empty: no loaded or interstellar vessels, no vessels or ropes
    /// in the home parcel, N-body gravity, no canonical bodies, and every time finite. It then
    /// makes the universe offset equal the latest usable clock minus SimTime, and switches to the
    /// vessel.
    /// </summary>
    internal bool ResumeDormantFormationAt(string vesselId, PreciseTime universeNow)
    {
        // A time counts as usable only when all three of its parts are finite.
        bool fin(PreciseTime time) =>
            double.IsFinite(time.Hi) && double.IsFinite(time.Lo) && double.IsFinite(time.Seconds);
        if (CanonicalBodies is not null || GravityModel != GravityModel.NBody
            || Vessels.Count > 0 || Galaxy.InterstellarVessels.Count > 0 || !fin(universeNow)
            || !fin(UniverseTime) || !double.IsFinite(SimTime) || !CanSwitchToFormationVessel(vesselId))
            return false;
        if (Galaxy.DormantSystems.TryGetValue(Galaxy.CurrentSystemId, out var homeParcel)
            && (homeParcel.Vessels.Count > 0 || homeParcel.RopePairs.Count > 0))
            return false;
        // Looks the vessel up again to get its parcel, whose StoredAt and Epoch take part in
        // choosing the clock.
        FormationVesselById(vesselId, out var parkedWithin);
        if (parkedWithin is null
            || !fin(parkedWithin.StoredAt) || !fin(parkedWithin.Epoch))
            return false;
        // Takes the latest of the current clock, the caller's time, the parcel's StoredAt and its
        // Epoch, so the resumed clock is not earlier than any of them. Example: 10, 20, 15 and 25
        // give 25.
        PreciseTime clockNow = UniverseTime;
        if (universeNow.Minus(clockNow) > 0) clockNow = universeNow;
        if (parkedWithin.StoredAt.Minus(clockNow) > 0) clockNow = parkedWithin.StoredAt;
        if (parkedWithin.Epoch.Minus(clockNow) > 0) clockNow = parkedWithin.Epoch;
        // Example: a clock of 5000 with a SimTime of 100 gives an offset of 4900. A non-finite
        // result returns false before the offset is written.
        PreciseTime b = clockNow.Add(-SimTime);
        if (!fin(b)) return false;
        // The offset has to be written before the switch, because BringBack inside it reads
        // UniverseTimeOffset to work out how far to shift each vessel's timeline.
        Galaxy.UniverseTimeOffset = b;
        return SwitchToFormationVessel(vesselId);
    }

    /// <summary>
    /// Searches every parked formation in map order and returns the first match. When nothing
    /// matches, both the vessel and the out formation are null.
    /// </summary>
    public Vessel FormationVesselById(string vesselId, out DormantFormation formation)
    {
        foreach (var parked in Galaxy.DormantFormationMap.Values)
        {
            var vessel = parked.ById(vesselId);
            if (vessel is not null) { formation = parked; return vessel; }
        }
        formation = null;
        return null;
    }

    /// <summary>Vessel by id: loaded, in a parked formation, or archived.</summary>
    public Vessel VesselAnywhere(string vesselId)
        => ById(vesselId) ?? FormationVesselById(vesselId, out _) ?? ArchivedVesselById(vesselId, out _);

    /// <summary>
    /// Also drops every rope with this vessel at either end. Once the parcel has no vessels left it
    /// is taken out of the galaxy, and a navigation target that pointed at the vessel is cleared.
    /// </summary>
    public bool RemoveFormationVessel(string vesselId)
    {
        var vessel = FormationVesselById(vesselId, out var formation);
        if (vessel is null) return false;
        formation.Vessels.Remove(vessel);
        formation.RopePairs.RemoveAll(rope => rope.VesselIdA == vesselId || rope.VesselIdB == vesselId);
        if (formation.Vessels.Count == 0) Galaxy.TakeFormation(formation.Id);
        if (NavTargetVesselId == vesselId) SetNavTargetVessel(null);
        return true;
    }

    /// <summary>
    /// Needs both the interstellar policy to allow it and a watchable vessel in some parked
    /// formation.
    /// </summary>
    public bool CanSwitchToFormationVessel(string vesselId)
    {
        if (!InterstellarPolicy.Allows(this)) return false;
        var vessel = FormationVesselById(vesselId, out _);
        return vessel is not null && VesselKindPolicy.CanWatch(vessel);
    }

    /// <summary>
    /// The target parcel is read before PutAwayLoaded changes the world. Stellar and body targets
    /// are cleared after the install, and the result reports whether the vessel actually ended up
    /// loaded.
    /// </summary>
    public bool SwitchToFormationVessel(string vesselId)
    {
        if (!CanSwitchToFormationVessel(vesselId)) return false;
        FormationVesselById(vesselId, out var target);
        PutAwayLoaded();
        InstallFormation(target, vesselId);
        Navigation.SetStellarTarget(null);
        Navigation.SetTargetBody(null);
        LoadedSystemChanged?.Invoke();
        return ById(vesselId) is not null;
    }

    /// <summary>Ends the current continuity span locally. Loaded state crosses on its interstellar rails when
    /// the traveller is in transit; otherwise it is stored within the interplanetary parcel.</summary>
    private void PutAwayLoaded()
    {
        // In transit, everything goes into a formation parcel. Otherwise the whole loaded system
        // is archived.
        if (Galaxy.InterstellarVessels.Count > 0) { SuspendInterstellarFormation(); return; }
        ArchiveLoadedSystem(null);
    }

    /// <summary>Moves the entire co-located loaded formation into its host's local interstellar formation
    /// parcel, leaving the interplanetary table empty. Unlike splitting a distant straggler, proximity is not
    /// required: every physically loaded interstellar craft participates, so a convoy continues together and
    /// only one vessel may be watched/commanded. Remote converged remains stay in their own parcels.</summary>
    public DormantFormation SuspendInterstellarFormation()
    {
        if (Galaxy.InterstellarVessels.Count == 0) return null;

        InterstellarFlightResolver.RegisterLocalFormationVessels(this);
        var members = new List<Vessel>(_vessels.Count);
        Vessel reference = null;
        // Members are the loaded vessels the galaxy counts as interstellar. The active vessel
        // becomes the reference when it is a member, and the first member otherwise.
        for (int i = 0; i < _vessels.Count; i++)
        {
            var vessel = _vessels[i];
            if (!Galaxy.IsInterstellar(vessel.Id)) continue;
            members.Add(vessel);
            if (vessel.Id == ActiveVesselId) reference = vessel;
        }
        if (members.Count == 0) return null;
        reference ??= members[0];
        // Propulsion stops on every member before it is parked.
        foreach (var member in members) member.State.StopPropulsion();
        var parked = DetachFormation(members, reference, keepNavigationTarget: false);
        // Walks backwards because RemoveVessel shrinks the list. Every loaded vessel still left is
        // removed, whether or not it was interstellar.
        for (int i = _vessels.Count - 1; i >= 0; i--) RemoveVessel(_vessels[i]);
        // Leaves no interstellar table, no active vessel, no cached active resolution and no
        // stellar departure. The parcel is the only place the convoy remains.
        Galaxy.ClearInterstellar();
        Galaxy.StoreFormation(parked);
        ActiveVesselId = "";
        _lastResolvedActive = null;
        StellarDeparture = null;
        return parked;
    }

    /// <summary>Splits a loaded formation's distant members into a bonded parcel owned by their host. A member
    /// within the split radius remains with the active traveller; a wider cluster splits away only if it
    /// contains an owned vessel, and is removed otherwise.</summary>
    public int SplitDistantFormationMembers(Vessel reference, double splitRadiusMetres, double clusterRadiusMetres)
    {
        var origin = reference.State.Position;
        double split2 = splitRadiusMetres * splitRadiusMetres;
        bool hasDistant = false;
        for (int i = 0; i < _vessels.Count; i++)
        {
            var vessel = _vessels[i];
            if (vessel == reference || !Galaxy.IsInterstellar(vessel.Id)) continue;
            if (!((vessel.State.Position - origin).LengthSquared <= split2)) { hasDistant = true; break; }
        }
        if (!hasDistant) return 0;

        var pending = new List<Vessel>();
        for (int i = 0; i < _vessels.Count; i++)
        {
            var vessel = _vessels[i];
            if (vessel == reference || !Galaxy.IsInterstellar(vessel.Id)) continue;
            if ((vessel.State.Position - origin).LengthSquared > split2) pending.Add(vessel);
        }
        int split = 0;
        double cluster2 = clusterRadiusMetres * clusterRadiusMetres;
        // Builds clusters by single linkage. The last pending vessel seeds a cluster, and any
        // pending vessel within the cluster radius of any member joins it. Because scan runs up to
        // the growing count, chains link up. Example: with a 100 m radius, vessels at 0, 80 and
        // 160 m form one cluster through the middle one.
        while (pending.Count > 0)
        {
            var cluster = new List<Vessel> { pending[^1] };
            pending.RemoveAt(pending.Count - 1);
            for (int scan = 0; scan < cluster.Count; scan++)
                for (int i = pending.Count - 1; i >= 0; i--)
                    if (!((pending[i].State.Position - cluster[scan].State.Position).LengthSquared > cluster2))
                    { cluster.Add(pending[i]); pending.RemoveAt(i); }

            // The first persistent vessel found becomes the parcel's reference. A cluster without
            // one is removed from the world instead of parked.
            Vessel owned = null;
            foreach (var vessel in cluster)
                if (VesselKindPolicy.IsPersistent(vessel)) { owned = vessel; break; }
            // The count covers removed clusters as well as parked ones.
            split += cluster.Count;
            if (owned is null) { foreach (var vessel in cluster) RemoveVessel(vessel); continue; }
            Galaxy.StoreFormation(DetachFormation(cluster, owned, keepNavigationTarget: true));
        }
        return split;
    }

    /// <summary>
    /// Needs a live convoy with a local frame. TakeFormation must actually remove the parcel, or
    /// nothing merges.
    /// </summary>
    public bool MergeDormantFormation(DormantFormation formation)
    {
        if (Galaxy.InterstellarVessels.Count == 0 || !Galaxy.HasInterstellarLocalFrame) return false;
        if (Galaxy.TakeFormation(formation.Id) is null) return false;
        var now = UniverseTime;
        // The gap in light years between the parcel's origin now and the local frame's origin,
        // converted to metres (9.4607304725808e15 m per light year).
        var offset = formation.OriginAt(now).Minus(Galaxy.PreciseFrameOriginLightYears) * 9.4607304725808e15;
        var convoy = Galaxy.TransitProperVelocity;
        foreach (var vessel in BringBack(formation))
        {
            // A parked velocity is relative to the formation. Boosting it by the formation's
            // proper velocity gives an absolute coordinate velocity, which is then expressed
            // relative to the convoy.
            var absoluteCoordinate = RelativisticMotion.CoordinateVelocity(
                RelativisticMotion.Boost(formation.ProperVelocity, vessel.State.Velocity));
            vessel.State.MoveBy(offset);
            vessel.State.Velocity = RelativisticMotion.LocalVelocity(convoy, absoluteCoordinate);
            AddVessel(vessel);
            Galaxy.PutInterstellar(new InterstellarVesselState
            {
                VesselId = vessel.Id,
                DepartedSystemId = formation.DepartedSystemId,
                PositionLightYears = Galaxy.FramePointLightYears(InterstellarFrame.LocalOffset(vessel.State.Position)),
                VelocityMetresPerSecond = absoluteCoordinate,
                EpochSimTime = SimTime,
                HasClearedDepartureBoundary = formation.HasClearedDepartureBoundary,
            });
        }
        // Parked ropes are rebuilt as new RopePair objects in the loaded list.
        foreach (var rope in formation.RopePairs) RopePairs.Add(new RopePair(rope));
        return true;
    }

    /// <summary>
    /// Takes the parcel out first, then advances its rails to now without lifecycle events, so the
    /// origin and age below describe the present.
    /// </summary>
    private void InstallFormation(DormantFormation formation, string activeId)
    {
        Galaxy.TakeFormation(formation.Id);
        // Catch the parked formation's rails up to now before it is unpacked.
        InterstellarFlightResolver.AdvanceDormantFormation(this, formation, UniverseTime, emitLifecycle: false);
        var now = UniverseTime;
        var absoluteOrigin = formation.OriginAt(now);
        // Age since storing, clamped at zero.
        double age = System.Math.Max(0.0, now.Minus(formation.StoredAt));
        double gamma = RelativisticMotion.Gamma(formation.ProperVelocity);
        // The parcel's proper velocity becomes the convoy's, and every vessel's absolute velocity
        // below is boosted from it.
        Galaxy.TransitProperVelocity = formation.ProperVelocity;
        foreach (var vessel in BringBack(formation))
        {
            AddVessel(vessel);
            Galaxy.PutInterstellar(new InterstellarVesselState
            {
                VesselId = vessel.Id,
                DepartedSystemId = formation.DepartedSystemId,
                PositionLightYears = absoluteOrigin.Add(InterstellarFrame.LocalOffset(vessel.State.Position)
                    / 9.4607304725808e15).Value,
                VelocityMetresPerSecond = RelativisticMotion.CoordinateVelocity(
                    RelativisticMotion.Boost(formation.ProperVelocity, vessel.State.Velocity)),
                EpochSimTime = SimTime,
                HasClearedDepartureBoundary = formation.HasClearedDepartureBoundary,
            });
        }
        Galaxy.SetInterstellarLocalFrameOrigin(absoluteOrigin);
        foreach (var rope in formation.RopePairs) RopePairs.Add(new RopePair(rope));
        // Moves the transit departure back by the ship time already crossed plus the proper time
        // spent parked. Example: SimTime 1000, 300 crossed seconds, age 200 and gamma 2 give 1000
        // − (300 + 100) = 600.
        Galaxy.TransitDepartureSimTime = SimTime -
            (formation.CrossingShipSeconds + age / gamma);
        Galaxy.TransitDepartureUniverseTime = formation.CrossingUniverseStart;
        // The local frame is rebased onto the active vessel only if that vessel actually loaded.
        ActiveVesselId = activeId;
        _lastResolvedActive = null;
        var active = ById(activeId);
        if (active is not null) InterstellarFlightResolver.RebaseLocalFrameTo(this, active);
    }

    private List<Vessel> BringBack(DormantFormation formation)
    {
        // How far the universe offset has moved since the parcel was stored. Example: a stored
        // offset of 1000 and a current one of 1600 shift each timeline by −600.
        var stateDelta = Galaxy.UniverseTimeOffset.Subtract(formation.StoredAtUniverseOffset);
        double timeDelta = stateDelta.Seconds;
        // The parcel's own Vessels list is not handed out: the loaded world gets what CloneVessel
        // returns.
        var brought = formation.Vessels.ConvertAll(vessel => CloneVessel(vessel, false));
        foreach (var vessel in brought)
        {
            ShiftVesselTimeline(vessel, -timeDelta);
            // Orbit data is reset: no timeline time, the Sun as primary body, no rails or hazard
            // point, and awake.
            vessel.TimelineTime = double.NaN; vessel.PrimaryBody = SolarSystem.Sun;
            vessel.Rails = null; vessel.HazardPoint = null; vessel.Sleeping = false;
        }
        return brought;
    }

    /// <summary>
    /// The reference vessel becomes the parcel's origin. Its absolute velocity, the convoy's proper
    /// velocity boosted by its own, becomes the parcel's proper velocity.
    /// </summary>
    private DormantFormation DetachFormation(List<Vessel> members, Vessel reference, bool keepNavigationTarget)
    {
        var departure = Galaxy.StateFor(reference.Id);
        var localOrigin = reference.State.Position;
        var localPrecise = reference.State.PrecisePosition;
        var origin = Galaxy.FramePointPrecise(InterstellarFrame.LocalOffset(localOrigin));
        var convoy = Galaxy.TransitProperVelocity;
        var referenceAbsolute = RelativisticMotion.Boost(convoy, reference.State.Velocity);
        var memberIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var vessel in members) memberIds.Add(vessel.Id);

        var ropesToPark = new List<RopePair>();
        // Walks backwards for RemoveAt. A rope with both ends among the members is parked, and any
        // rope touching a member leaves the loaded list, so ropes that cross the boundary are
        // dropped.
        for (int i = RopePairs.Count - 1; i >= 0; i--)
        {
            var rope = RopePairs[i];
            bool a = memberIds.Contains(rope.VesselIdA), b = memberIds.Contains(rope.VesselIdB);
            if (a && b) ropesToPark.Add(rope);
            if (a || b) RopePairs.RemoveAt(i);
        }

        // The navigation target survives only when asked and when it is one of the members. It is
        // set again after the members' references have been cleaned up.
        string remoteTargetId = keepNavigationTarget && NavTargetVesselId is { } target
            && memberIds.Contains(target) ? target : null;
        var parkedAt = UniverseTime;
        foreach (var vessel in members)
        {
            var absoluteCoordinate = RelativisticMotion.CoordinateVelocity(
                RelativisticMotion.Boost(convoy, vessel.State.Velocity));
            // The reference rests at zero, and the others get velocities relative to it. Positions
            // become the frame anchor plus each vessel's offset from the reference.
            vessel.State.Velocity = vessel == reference ? Vec2D.Zero
                : RelativisticMotion.LocalVelocity(referenceAbsolute, absoluteCoordinate);
            vessel.State.PrecisePosition = PreciseVec2.From(InterstellarFrame.Anchor) + (vessel.State.PrecisePosition - localPrecise);
            vessel.Rails = null; vessel.HazardPoint = null; vessel.TimelineTime = SimTime;
            // Members leave the vessel list, the set and the interstellar table here, one by one.
            _vessels.Remove(vessel);
            _vesselSet.Remove(vessel);
            CleanupRemovedVesselReferences(vessel);
            Galaxy.RemoveInterstellar(vessel.Id);
        }
        if (remoteTargetId is not null) Navigation.TargetVesselId = remoteTargetId;
        // Epoch, StoredAt and ArrivalCheckedUntil all start at the parking time. Without an
        // interstellar state for the reference, the departed system falls back to the current one
        // and the boundary counts as cleared. CrossingShipSeconds is the ship time since transit
        // departure.
        return new DormantFormation
        {
            Id = Galaxy.NewFormationId(reference.Id), Vessels = members, RopePairs = ropesToPark,
            OriginLightYears = origin, ProperVelocity = referenceAbsolute,
            Epoch = parkedAt, StoredAt = parkedAt, ArrivalCheckedUntil = parkedAt,
            StoredAtUniverseOffset = Galaxy.UniverseTimeOffset,
            DepartedSystemId = departure?.DepartedSystemId ?? Galaxy.CurrentSystemId,
            HasClearedDepartureBoundary = departure?.HasClearedDepartureBoundary ?? true,
            CrossingShipSeconds = SimTime - Galaxy.TransitDepartureSimTime,
            CrossingUniverseStart = Galaxy.TransitDepartureUniverseTime,
        };
    }

    /// <summary>Players' own switches, kept per player key. Empty under single-player, which has the host's
    /// switches and no one else's. Every read below composes the host's own with what each player has
    /// switched for themselves.</summary>
    public IReadOnlyDictionary<string, WorldCheats> PlayerCheats => _playerCheats;

    /// <summary>Bumped whenever the player switch table changes.</summary>
    public int PlayerCheatsVersion { get; private set; }

    /// <summary>Zero takes the row away: a world that says nothing of a player has nothing of theirs.</summary>
    public void SetPlayerCheats(string key, WorldCheats cheats)
    {
        // A null or empty key throws. The version is bumped only when the table really changes:
        // removing a missing row or setting an equal row returns early.
        ArgumentException.ThrowIfNullOrEmpty(key);
        if (cheats.IsNone) { if (!_playerCheats.Remove(key)) return; }
        else
        {
            if (_playerCheats.TryGetValue(key, out var had) && had == cheats) return;
            _playerCheats[key] = cheats;
        }
        PlayerCheatsChanged();
    }

    public void ClearPlayerCheats()
    {
        // Clearing an empty table changes nothing, so the version stays the same.
        if (_playerCheats.Count == 0) return;
        _playerCheats.Clear();
        PlayerCheatsChanged();
    }

    /// <summary>Everyone's own switches at once, replacing the whole table. Empty keys and empty rows are
    /// skipped.</summary>
    public void ReplacePlayerCheats(IEnumerable<KeyValuePair<string, WorldCheats>> cheats)
    {
        // Always bumps the version, even when the new rows match the old ones.
        _playerCheats.Clear();
        foreach (var (key, set) in cheats)
        {
            if (string.IsNullOrEmpty(key) || set.IsNone) continue;
            _playerCheats[key] = set;
        }
        PlayerCheatsChanged();
    }

    /// <summary>True when the other table holds exactly the same rows as this one.</summary>
    public bool SamePlayerCheats(IReadOnlyDictionary<string, WorldCheats> other)
    {
        // Equal counts plus every key of ours matching in theirs rule out extra rows in either
        // table.
        if (other.Count != _playerCheats.Count) return false;
        foreach (var (key, set) in _playerCheats)
            if (!other.TryGetValue(key, out var theirs) || theirs != set) return false;
        return true;
    }

    /// <summary>Takes over another world's player switch table, unless it is already the same.</summary>
    private void CopyPlayerCheatsFrom(WorldState source)
    {
        // Skips a copy from itself or from an equal table, which leaves the version unchanged.
        if (ReferenceEquals(source, this) || SamePlayerCheats(source._playerCheats)) return;
        _playerCheats.Clear();
        foreach (var (key, set) in source._playerCheats) _playerCheats[key] = set;
        PlayerCheatsChanged();
    }

    /// <summary>
    /// Every change to the table must pass through here. Otherwise _anyPlayerCheats, which lets the
    /// per-vessel reads below skip the table, and the version would go stale.
    /// </summary>
    private void PlayerCheatsChanged()
    {
        _anyPlayerCheats = false;
        foreach (var set in _playerCheats.Values)
            if (!set.IsNone) { _anyPlayerCheats = true; break; }
        PlayerCheatsVersion++;
    }

    /// <summary>
    /// A null key or a missing row gives default, which has no switches set.
    /// </summary>
    public WorldCheats CheatsOfPlayer(string key)
        => key is not null && _playerCheats.TryGetValue(key, out var c) ? c : default;

    /// <summary>
    /// The host's captured switches always count. The player's row is ORed in only in a shared
    /// world where some row exists.
    /// </summary>
    public WorldCheats CheatsOfActor(string playerKey)
    {
        var own = WorldCheats.Capture(this);
        return !SharedWorld || !_anyPlayerCheats ? own : own | CheatsOfPlayer(playerKey);
    }

    /// <summary>Whose switches a craft answers to: its own owner key, or else the local player's for the
    /// active craft, and no one's otherwise.</summary>
    public string CheatOwnerOf(Vessel vessel)
    {
        // An explicit owner key wins. Without one, only the active vessel falls to the local
        // player, and only when a local key exists.
        string key = vessel.CheatOwnerKey;
        return key is null ? LocalPlayerKey is not null && ActiveVesselId == vessel.Id
                ? LocalPlayerKey : null
            : key;
    }

    /// <summary>
    /// Empty outside a shared world, when no row exists, or when the craft has no owner.
    /// </summary>
    private WorldCheats PlayerCheatsOf(Vessel vessel)
        => !SharedWorld || !_anyPlayerCheats || CheatOwnerOf(vessel) is not { } owner
            ? default : CheatsOfPlayer(owner);

    /// <summary>Everyone's numbers on this craft: the host's, merged with its owner's own.</summary>
    public WorldCheats CheatsFor(Vessel vessel) => WorldCheats.Capture(this) | PlayerCheatsOf(vessel);

    /// <summary>
    /// Infinite fuel also requires a controllable vessel, whoever switched it on.
    /// </summary>
    public bool InfiniteFuelFor(Vessel vessel)
        => (InfiniteFuel || PlayerCheatsOf(vessel).InfiniteFuel) && VesselKindPolicy.IsControllable(vessel);

    /// <summary>Not gated by controllability, unlike fuel.</summary>
    public bool InfiniteOxygenFor(Vessel vessel) => InfiniteOxygen || PlayerCheatsOf(vessel).InfiniteOxygen;
    public bool NoGravityFor(Vessel vessel) => NoGravity || PlayerCheatsOf(vessel).NoGravity;
    public bool NoHeatDamageFor(Vessel vessel) => NoHeatDamage || PlayerCheatsOf(vessel).NoHeatDamage;
    public bool NoScorchMarksFor(Vessel vessel) => NoScorchMarks || PlayerCheatsOf(vessel).NoScorchMarks;

    public bool FreeEvaPartsFor(Vessel vessel) => FreeEvaParts || PlayerCheatsOf(vessel).FreeEvaParts;
    public bool ProbesConnectedFor(Vessel vessel) => ProbesAlwaysConnected || PlayerCheatsOf(vessel).ProbesAlwaysConnected;
    public bool IndestructibleFor(Vessel vessel) => IndestructibleParts || PlayerCheatsOf(vessel).IndestructibleParts;

    /// <summary>The player's own switch alone, ignoring the host's.</summary>
    public bool IndestructibleByItsPlayer(Vessel vessel)
        => PlayerCheatsOf(vessel).IndestructibleParts;

    /// <summary>Is there anyone's switches but the host's to find? Always no outside a shared world.</summary>
    public bool HasPlayerCheats => SharedWorld && _anyPlayerCheats;

    /// <summary>
    /// The Any properties ask whether the host or any player has the flag, not just one craft's
    /// owner.
    /// </summary>
    public bool AnyNoGravity
        => NoGravity || (SharedWorld && AnyPlayerCheat(c => c.NoGravity));
    public bool AnyInfiniteFuel
        => InfiniteFuel || (SharedWorld && AnyPlayerCheat(c => c.InfiniteFuel));

    /// <summary>
    /// Returns at the first row with the flag, and returns at once when no row exists.
    /// </summary>
    private bool AnyPlayerCheat(Func<WorldCheats, bool> flag)
    {
        if (!_anyPlayerCheats) return false;
        foreach (var cheats in _playerCheats.Values)
            if (flag(cheats)) return true;
        return false;
    }

    /// <summary>What one actor may do: the host's switches and their own, merged - and nothing at all where
    /// the save has a campaign.</summary>
    public bool ResourcesUnlimitedFor(string playerKey)
        => !Progression.IsStory && CheatsOfActor(playerKey).UnlimitedResources;
    public bool FreeEvaPartsForPlayer(string playerKey)
        => !Progression.IsStory && CheatsOfActor(playerKey).FreeEvaParts;

    /// <summary>The host's switches, plus the local player's own in a shared world.</summary>
    public WorldCheats LocalCheats
        => SharedWorld ? WorldCheats.Capture(this) | CheatsOfPlayer(LocalPlayerKey)
            : WorldCheats.Capture(this);

    // Campaign saves never honour these switches.
    public bool LocalResourcesUnlimited => !Progression.IsStory && LocalCheats.UnlimitedResources;
    public bool LocalFreeEvaParts => !Progression.IsStory && LocalCheats.FreeEvaParts;

    /// <summary>Changes whenever what the survey view shows may have changed, so a window keeping a copy
    /// knows when to look again. The view-swap bit is a second version key, because switching between the
    /// host's record and the revealed copy changes what is shown without changing the record.</summary>
    public int SurveyViewVersion => ReferenceEquals(SurveyView, Survey) ? Survey.Version : ~Survey.Version;

    /// <summary>What this player is shown of what is surveyed: the host's own record, or, where the local
    /// player's own reveal switch is on in a shared non-campaign world, a copy of it with everything in the
    /// current system revealed. The copy is rebuilt only when the record, the system or the bodies change.</summary>
    public ResourceSurvey SurveyView
    {
        get
        {
            // The revealed copy is used only in a shared, non-campaign world where the local
            // player's own reveal switch is on. The host's switch alone does not reveal anything
            // here.
            if (!SharedWorld || !CheatsOfPlayer(LocalPlayerKey).RevealDeposits || Progression.IsStory)
                return Survey;
            string system = Galaxy.CurrentSystemId;
            // Rebuilds on first use, or when the survey version, the current system or the
            // SolarSystem instance has changed. It reuses the same ResourceSurvey object.
            if (_surveyView is null || _surveyViewVersion != Survey.Version
                || _surveyViewSystem != system
                || !ReferenceEquals(_surveyViewBodies, SolarSystem))
            {
                _surveyView ??= new ResourceSurvey();
                _surveyView.CopyFrom(Survey);
                _surveyView.RevealAll(SolarSystem, system);
                _surveyViewVersion = Survey.Version;
                _surveyViewSystem = system;
                _surveyViewBodies = SolarSystem;
            }
            return _surveyView;
        }
    }

    /// <summary>
    /// Makes room in both the list and the set so the install below need not grow them.
    /// </summary>
    internal void ReservePreparedMembership(int count)
    {
        _vessels.EnsureCapacity(count);
        _vesselSet.EnsureCapacity(count);
    }

    /// <summary>
    /// Walks the old list backwards. Vessels missing from byId are removed, and those mapped to a
    /// different instance are replaced. Both collections are then emptied and refilled from final,
    /// so final alone sets the order.
    /// </summary>
    internal void InstallPreparedMembership(
        IReadOnlyList<Vessel> final,
        IReadOnlyDictionary<string, Vessel> byId)
    {
        for (int i = _vessels.Count - 1; i >= 0; i--)
        {
            var existing = _vessels[i];
            byId.TryGetValue(existing.Id, out var result);
            if (result is null) RemoveVessel(existing);
            else if (!ReferenceEquals(existing, result)) ReplaceVessel(existing, result);
        }
        _vessels.Clear();
        _vesselSet.Clear();
        for (int i = 0; i < final.Count; i++) AddVessel(final[i]);
    }

    /// <summary>The recovered-vessel storage service's private order.</summary>
    public long NextRecoveredServiceRevision { get; private set; }

    /// <summary>
    /// Negative values throw, and the sequence never goes down. Example: at 10, restoring 7 leaves
    /// 10.
    /// </summary>
    public void RestoreRecoveredServiceSequence(long next)
    {
        if (next < 0) throw new ArgumentOutOfRangeException(nameof(next));
        NextRecoveredServiceRevision = Math.Max(NextRecoveredServiceRevision, next);
    }

    /// <summary>
    /// Hands out the current value, then increments it. At long.MaxValue it throws rather than
    /// overflow.
    /// </summary>
    private long AllocateRecoveredServiceRevision()
    {
        if (NextRecoveredServiceRevision == long.MaxValue)
            throw new InvalidOperationException("The recovered service sequence is exhausted.");
        return NextRecoveredServiceRevision++;
    }

    public IReadOnlyDictionary<string, RecoveredCraft> RecoveredCrafts => _recoveredCrafts;

    /// <summary>Moves one unlaunched asset into the world's storage service. This is deliberately only
    /// allowed in a system that owns the asset's body.</summary>
    public bool TryRecoverCraft(Vessel vessel, string launchBodyId, string ownerKey, out RecoveredCraft recovered)
    {
        // Refuses, leaving recovered null, when the sequence or shelf is full, the owner key is
        // invalid or missing in a shared world, the body is not owned here, permanent edits are
        // barred, the survey comes from the host, the vessel is not loaded or already shelved, or
        // the assessment says no.
        recovered = null;
        if (NextRecoveredServiceRevision == long.MaxValue
            || _recoveredCrafts.Count >= MaximumRecoveredCrafts
            || (ownerKey is not null && !ColonySharing.ValidId(ownerKey))
            || (SharedWorld && ownerKey is null)
            || !SolarSystem.Owns(vessel.PrimaryBody)
            || !WorldEditPolicy.AllowsPermanentEdits(this) || SurveyFromHost
            || !ContainsVessel(vessel)
            || _recoveredCrafts.ContainsKey(vessel.Id)
            || !RecoveryAssessment.CanRecover(this, vessel, launchBodyId, ownerKey)) return false;
        // Fuel, crew seats and missing battery charges are filled in before the snapshot, so the
        // stored craft carries them. Only parts with capacity and no charge entry get a computed
        // cell charge.
        VesselFuel.EnsureSeeded(vessel);
        CrewSeats.SeedIfNeeded(vessel, this);
        if (vessel.Blueprint is not null)
            foreach (var part in vessel.Blueprint.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def is not null && def.MaxChargeKwh > 0
                    && !vessel.State.BatteryChargeKwh.ContainsKey(part.InstanceId))
                    vessel.State.BatteryChargeKwh[part.InstanceId] =
                        BatteryNetworkResolver.CellChargeKwh(vessel.State, part, def);
            }
        // The shelf keeps what CloneVessel returns, not the loaded instance, which is removed from
        // the world once the record is added.
        var stored = CloneVessel(vessel, true);
        // Do not retain volatile pilot state while the craft is stored.
        stored.Autopilot = null;
        stored.AutopilotInput = null;
        stored.FlightProgramArmed = false;
        // Each recovery takes the next service revision, and the shelf is keyed by the vessel id.
        recovered = new RecoveredCraft(vessel.Id, stored, vessel.PrimaryBody.Id, SimTime, ownerKey,
            AllocateRecoveredServiceRevision(), Galaxy.CurrentSystemId);
        _recoveredCrafts.Add(recovered.Id, recovered);
        RemoveVessel(vessel);
        return true;
    }

    public void RestoreRecoveredCraft(RecoveredCraft recovered)
    {
        // Any broken field, a non-negative revision rule aside, or an id already in the world or
        // on the shelf throws instead of returning false. The record's ids must match its craft's
        // own.
        if (_recoveredCrafts.Count >= MaximumRecoveredCrafts
            || (recovered.OwnerKey is not null && !ColonySharing.ValidId(recovered.OwnerKey))
            || string.IsNullOrWhiteSpace(recovered.Id) || recovered.Id != recovered.Craft.Id
            || string.IsNullOrWhiteSpace(recovered.BodyId) || recovered.BodyId != recovered.Craft.PrimaryBody.Id
            || string.IsNullOrWhiteSpace(recovered.StarSystemId)
            || !double.IsFinite(recovered.RecoveredAtSimTime) || recovered.RecoveredAtSimTime < 0
            || recovered.ServiceRevision < 0 || HasPhysicalCraftIdentity(recovered.Id)
            || _recoveredCrafts.ContainsKey(recovered.Id)) throw new ArgumentException("Invalid or duplicate recovered craft.", nameof(recovered));
        // Keeps the sequence above every restored revision and saturates at long.MaxValue.
        // Example: revision 41 leaves the next revision at 42 or higher.
        RestoreRecoveredServiceSequence(recovered.ServiceRevision == long.MaxValue ? long.MaxValue : recovered.ServiceRevision + 1);
        // Keep an immutable shelf snapshot, rather than aliasing a caller-owned wreck/save object.
        _recoveredCrafts.Add(recovered.Id, recovered with { Craft = CloneVessel(recovered.Craft, true) });
    }

    public bool TryTakeRecoveredCraft(string id, out RecoveredCraft recovered)
    {
        // Refuses while a vessel with that id exists anywhere physical. The out value is null
        // whenever the result is false.
        if (HasPhysicalCraftIdentity(id) || !_recoveredCrafts.Remove(id, out recovered)) { recovered = null; return false; }
        return true;
    }

    /// <summary>
    /// Looks at loaded vessels, dormant system parcels and dormant formations, but not at the shelf
    /// itself.
    /// </summary>
    private bool HasPhysicalCraftIdentity(string id)
    {
        if (ById(id) is not null) return true;
        foreach (var parked in Galaxy.DormantSystems.Values)
            foreach (var vessel in parked.Vessels) if (vessel.Id == id) return true;
        foreach (var parked in Galaxy.DormantFormations.Values)
            foreach (var vessel in parked.Vessels) if (vessel.Id == id) return true;
        return false;
    }

    public bool CanQuoteRecoveredCraft(string id, string ownerKey, out RecoveredCraft craft)
    {
        craft = null;
        // The && binds tighter than the ||s. In a single-player world a caller with a null key may
        // quote any shelf owner's craft, while a caller with a key, or anyone in a shared world,
        // must match the owner exactly.
        if (PrivateTimeline || !_recoveredCrafts.TryGetValue(id, out var shelf)
            || shelf.OwnerKey != ownerKey && (SharedWorld || ownerKey is not null)
            || HasPhysicalCraftIdentity(id)) return false;
        craft = shelf;
        return true;
    }

    public bool CanServiceRecoveredCraft(string id, string ownerKey, out RecoveredCraft craft)
    {
        craft = null;
        // Service adds one condition to quoting: the survey must not come from the host.
        return !SurveyFromHost && CanQuoteRecoveredCraft(id, ownerKey, out craft);
    }
}
