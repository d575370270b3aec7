using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>One survey region's line in a colony budget: the mines counted there, the region's
/// yield, and how many of those mines belong to other players sharing the region.</summary>
public readonly record struct ColonyRegion(ResourceDeposit Deposit, int Mines, double YieldKg, int SharedMines = 0)
{
    /// <summary>
    /// The init accessors let a caller replace one field with `with`; they keep the positional
    /// parameter names.
    /// </summary>
    public ResourceDeposit Deposit { get; init; } = Deposit;
    public int Mines { get; init; } = Mines;
    public double YieldKg { get; init; } = YieldKg;
    public int SharedMines { get; init; } = SharedMines;
    /// <summary>
    /// Mines counts this player's mines and shared mines together. Over-cap extractors are never
    /// counted, so Mines never goes above the cap.
    /// </summary>
    public bool AtCap => Mines >= Deposit.MineCap;
    public string CapText => ResourceDeposits.CapText(Mines, Deposit.MineCap);
}

/// <summary>
/// What one body's settlement can produce per month and hold in storage, per resource kind,
/// as seen by one player.
///
/// The player's own resting hardware counts: extractors over revealed survey regions plant
/// mines, warehouses add storage, launch pads and crew housing are listed. Another player's
/// extractors and warehouses count only where that player's storage is shared with this one;
/// otherwise the owner is listed as a private player.
///
/// A kind is unlimited on the home body, for a cheat, or once some region is at its mine cap
/// and the storage covers the mined amount.
/// </summary>
public sealed class ColonyBudget
{
    private ColonyBudget(string bodyId, bool home,
        IReadOnlyList<ColonyMine> mines, IReadOnlyList<string> members,
        IReadOnlyList<(string VesselId, string PartId)> pads)
    {
        BodyId = bodyId;
        IsHome = home;
        Mines = mines;
        MemberVesselIds = members;
        Pads = pads;
    }

    public string BodyId { get; }

    /// <summary>True for this save's home body.</summary>
    public bool IsHome { get; }

    /// <summary>True while the measuring player runs with unlimited resources.</summary>
    public bool IsCheat { get; private set; }

    /// <summary>Whether the settlement's budget for a kind is unlimited: on the home body, for a
    /// cheat, or when a region of that kind is at its mine cap and storage covers the mined
    /// amount.</summary>
    public bool IsInfinite(ResourceKind kind) =>
        IsHome || IsCheat || _ownInfinite[(byte)kind] || (_atCap[(byte)kind] && _storageKg[(byte)kind] >= _mineKg[(byte)kind]);

    /// <summary>Whether the kind was already unlimited from this player's own mines and storage,
    /// before other players' shared parts were counted.</summary>
    public bool IsOwnInfinite(ResourceKind kind) => _ownInfinite[(byte)kind];

    /// <summary>Other players whose shared mines or storage count in this settlement.</summary>
    public IReadOnlyList<string> SharingPlayers => (IReadOnlyList<string>?)_sharingPlayers ?? System.Array.Empty<string>();

    /// <summary>Other players with mines or storage on this body that are not shared with this
    /// player.</summary>
    public IReadOnlyList<string> PrivatePlayers => (IReadOnlyList<string>?)_privatePlayers ?? System.Array.Empty<string>();

    /// <summary>
    /// Indexed by (byte)ResourceKind. The four slots are Metal, Rare, Exotic and Fuel, so every
    /// kind value must fall in 0..3.
    /// </summary>
    private readonly double[] _mineKg = new double[4], _storageKg = new double[4];
    private readonly int[] _mineCount = new int[4];
    private readonly bool[] _atCap = new bool[4], _ownInfinite = new bool[4];
    private List<string>? _sharingPlayers, _privatePlayers;

    public double MinedKg(ResourceKind kind) => _mineKg[(byte)kind];

    public double StorageKg(ResourceKind kind) => _storageKg[(byte)kind];

    public int MineCount(ResourceKind kind) => _mineCount[(byte)kind];

    public bool AnyRegionAtCap(ResourceKind kind) => _atCap[(byte)kind];

    /// <summary>How much storage is missing to hold a month's mined amount, once a region of the
    /// kind is at its cap; zero when the kind is unlimited or no region is capped.</summary>
    public double StorageShortKg(ResourceKind kind) =>
        !IsInfinite(kind) && _atCap[(byte)kind]
            ? System.Math.Max(0d, _mineKg[(byte)kind] - _storageKg[(byte)kind])
            : 0d;

    /// <summary>Count one part's contribution into this budget: a deployed extractor over a
    /// revealed survey region plants a mine (or is listed over the cap), a warehouse adds its
    /// storage. `shared` marks another player's part. Returns whether the part contributed
    /// anything.</summary>
    private bool Count(WorldState world, CelestialBody body, IReadOnlyList<ResourceDeposit> deposits,
        Dictionary<string, int> perRegion, List<ColonyMine> mines, Vessel vessel, GridPart part, PartDef def,
        bool shared)
    {
        var contributed = false;
        // An extractor plants a mine only when it is deployed, the region under its resting centre
        // is found, and that region is revealed.
        if (def.Extractor is not null && vessel.State.DeployedDeployableIds.Contains(part.InstanceId)
            && ResourceDeposits.At(deposits, body, PartSurfaceAngle(vessel, part, def)) is { } deposit
            && world.Survey.IsRevealed(deposit))
        {
            // When the region is missing, TryGetValue leaves `already` at 0, so the first mine in
            // a region gets index 1.
            perRegion.TryGetValue(deposit.Id, out var already);
            already++;
            // An over-cap rig does not raise the region's count or the rate. It also leaves
            // `contributed` false, so a shared rig over the cap does not make its owner a sharing
            // player.
            if (already > deposit.MineCap)
                _overCap.Add((vessel.Id, part.InstanceId, deposit));
            else
            {
                perRegion[deposit.Id] = already;
                // The nth mine in a region yields less; the yield is taken from its place in the
                // region's count.
                var yieldKg = ResourceDeposits.MineYield(deposit, already);
                mines.Add(new ColonyMine(vessel.Id, part.InstanceId, deposit, already, yieldKg, shared));
                _mineCount[(byte)deposit.Kind]++;
                // The month's mined mass is the mine's yield times the region's kg for a full
                // mine.
                _mineKg[(byte)deposit.Kind] += yieldKg * deposit.KgPerFullMine;
                contributed = true;
            }
        }
        // A part that is both an extractor and a warehouse contributes both ways.
        if (def.Warehouse is { } warehouse)
        {
            var capacity = WarehouseCapacityKg(def, part);
            // A warehouse with zero capacity does not count as a contribution.
            if (capacity > 0)
            {
                _storageKg[(byte)warehouse.Resource] += capacity;
                contributed = true;
            }
        }
        return contributed;
    }

    // A kind is at its cap when the region of one of its first mines holds the cap's count.
    private void MarkCaps(Dictionary<string, int> perRegion)
    {
        for (var i = 0; i < Mines.Count; i++)
        {
            var deposit = Mines[i].Deposit;
            // Only a region's first mine has index 1, so each region is checked once. Flags are
            // only ever set here and never cleared, so calling this again after the shared pass
            // can only add capped kinds.
            if (Mines[i].Index == 1 && perRegion[deposit.Id] >= deposit.MineCap)
                _atCap[(byte)deposit.Kind] = true;
        }
    }

    /// <summary>Ordinal-sorted, duplicate-free append for the sharer and private-player lists.</summary>
    private static void AddSorted(ref List<string>? list, string key)
    {
        list ??= [];
        // When the key is absent, BinarySearch returns the complement of the insertion point. A
        // key that is already present is skipped.
        var at = list.BinarySearch(key, System.StringComparer.Ordinal);
        if (at < 0) list.Insert(~at, key);
    }

    /// <summary>Whether a blueprint carries any extractor, warehouse or launch pad; cached per
    /// blueprint instance.</summary>
    private static readonly BlueprintMemo<bool> CarriesHardware = new(blueprint =>
    {
        // Parts the catalog cannot resolve are ignored. Crew parts alone do not count as hardware.
        for (var i = 0; i < blueprint.Parts.Count; i++)
            if (PartCatalog.Resolve(blueprint.Parts[i]) is { } def
                && (def.Extractor is not null || def.Warehouse is not null || def.LaunchPad is not null))
                return true;
        return false;
    });

    public static bool AnyHardwareOn(WorldState world, CelestialBody body)
    {
        // Direct iteration keeps this non-allocating.
        for (var i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            // Bodies match by reference first and fall back to their ids.
            if (VesselKindPolicy.IsProbe(vessel)
                && vessel.Blueprint is { } blueprint
                && (ReferenceEquals(vessel.PrimaryBody, body) || vessel.PrimaryBody.Id == body.Id)
                && CarriesHardware.Get(blueprint))
                return true;
        }
        return false;
    }

    /// <summary>A warehouse's storage, scaled by its tank taper ratio and clamped to 10,000 t.</summary>
    public static double WarehouseCapacityKg(PartDef def, GridPart part)
    {
        if (def.Warehouse is not { } warehouse)
            return 0d;
        var ratio = TankTaperResolver.OverrideCapacityRatio(def, part);
        // A ratio that is NaN, infinite, zero or negative falls back to 1, the untapered capacity.
        if (!double.IsFinite(ratio) || ratio <= 0d)
            ratio = 1d;
        // 1e7 kg is the 10,000 t ceiling. For example, 4,000 kg at a ratio of 0.5 gives 2,000 kg.
        return System.Math.Clamp(warehouse.CapacityKg * ratio, 0d, 1e7);
    }

    /// <summary>Whether a vessel belongs to the body's settlement: it orbits the body, is not
    /// interstellar, and sleeps or rests on the surface.</summary>
    public static bool IsColonyMember(WorldState world, Vessel vessel, CelestialBody body)
    {
        if (!VesselKindPolicy.IsProbe(vessel))
            return false;
        if (!ReferenceEquals(vessel.PrimaryBody, body) && vessel.PrimaryBody.Id != body.Id)
            return false;
        if (world.Galaxy.IsInterstellar(vessel.Id))
            return false;
        // A sleeping vessel counts whether or not it is resting on the surface.
        return vessel.Sleeping || LandingAssessment.IsAtRestOnSupport(world, vessel, body.Id);
    }

    /// <summary>The vessel's angle around its primary body.</summary>
    public static double SurfaceAngle(Vessel vessel)
    {
        var position = vessel.State.Position;
        // Atan2 gives an angle in -π..π.
        return System.Math.Atan2(position.Y, position.X);
    }

    /// <summary>The angle around the primary body of one part's resting centre.</summary>
    public static double PartSurfaceAngle(Vessel vessel, GridPart part, PartDef def)
    {
        var local = VesselPoseSnapshot.For(vessel).TransformBodyPoint(part.InstanceId,
            VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def));
        // The part's body-local point is rotated by the vessel's angle and then added to the
        // vessel's position.
        var point = vessel.State.Position + local.Rotated(System.Math.Cos(vessel.State.Angle), System.Math.Sin(vessel.State.Angle));
        return System.Math.Atan2(point.Y, point.X);
    }

    /// <summary>The vessel's primary body when the vessel is within 5 km of its surface;
    /// otherwise null.</summary>
    public static CelestialBody? NearBody(WorldState world, Vessel vessel)
    {
        if (world.Galaxy.IsInterstellar(vessel.Id))
            return null;
        var primary = vessel.PrimaryBody;
        // A body with no radius has no surface to be near.
        if (primary.Radius <= 0d)
            return null;
        var position = vessel.State.Position;
        var distance = position.Length;
        // A cheap reject against the largest contact radius comes before the per-angle surface
        // lookup. A NaN or infinite distance is never near.
        if (!double.IsFinite(distance) || distance - primary.MaxContactRadius > 5000d)
            return null;
        var angle = System.Math.Atan2(position.Y, position.X);
        return distance - primary.SurfaceRadiusAt(angle) <= 5000d ? primary : null;
    }

    /// <summary>Whether a body has a colony record worth showing: the home settlement, or any
    /// body with mines, pads or members.</summary>
    public bool Exists => IsHome || Mines.Count > 0 || Pads.Count > 0 || MemberVesselIds.Count > 0;

    public static ColonyBudget None(string bodyId) => new(bodyId, false, [], [], []);

    /// <summary>Count one body's settlement for one player.
    ///
    /// The player's own extractors, warehouses, launch pads and crew parts on member vessels
    /// count directly. Another player's extractors and warehouses are collected when that
    /// player's storage is shared with this one and counted after the own pass, so the own
    /// caps and unlimited kinds are judged first; other owners are listed as private players.
    /// `excludeVesselId` leaves one vessel out of the settlement.</summary>
    public static ColonyBudget Measure(WorldState world, CelestialBody body, string? playerKey, string? excludeVesselId = null)
    {
        // The home body only counts as home while the home system is the current one.
        var isHome = body.Id == world.HomeBodyId && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId;
        if (!ResourceProfile.HasGround(body))
            return isHome ? new ColonyBudget(body.Id, true, [], [], []) : None(body.Id);

        var mines = new List<ColonyMine>();
        var members = new List<string>();
        var pads = new List<(string, string)>();
        var regionDeposits = new Dictionary<string, int>(System.StringComparer.Ordinal);
        var deposits = ResourceDeposits.Of(body, world.Survey);
        var budget = new ColonyBudget(body.Id, isHome, mines, members, pads)
        {
            IsCheat = world.ResourcesUnlimitedFor(playerKey)
        };
        List<(Vessel Vessel, GridPart Part, PartDef Def, string Owner)>? grantedPartsFound = null;
        foreach (var vessel in world.Vessels)
        {
            if (vessel.Id == excludeVesselId || !IsColonyMember(world, vessel, body))
                continue;
            var blueprint = vessel.Blueprint;
            if (blueprint is null)
                continue;
            var member = false;
            var memberHasHardware = false;
            for (var p = 0; p < blueprint.Parts.Count; p++)
            {
                var part = blueprint.Parts[p];
                var def = PartCatalog.Resolve(part);
                if (def is null)
                    continue;
                // Parts with none of the four roles are skipped before any ownership lookup.
                if (def.Extractor is null && def.Warehouse is null && def.LaunchPad is null && def.Crew is null)
                    continue;
                // With no player key, every part counts as the player's own.
                if (playerKey is not null)
                {
                    var owner = ColonyOwnership.OwnerOf(world, vessel, part.InstanceId);
                    if (owner != playerKey)
                    {
                        // Only another player's mines and storage can be shared.
                        if (owner is null || (def.Extractor is null && def.Warehouse is null))
                            continue;
                        if (ColonyOwnership.CountsStorageOf(world, owner, playerKey, body.Id))
                        {
                            grantedPartsFound ??= [];
                            grantedPartsFound.Add((vessel, part, def, owner));
                            // Shared parts are held back until the own pass has finished.
                            continue;
                        }
                        // A part is not listed as private when either key is "\0nobody".
                        if (playerKey != "\0nobody" && owner != "\0nobody")
                            AddSorted(ref budget._privatePlayers, owner);
                        continue;
                    }
                }
                // A vessel becomes a member only through parts the player owns. Vessels holding
                // only shared parts are never members.
                member = true;
                memberHasHardware |= def.Extractor is not null || def.Warehouse is not null || def.LaunchPad is not null;
                budget.HasOwnMinesOrStorage |= def.Extractor is not null || def.Warehouse is not null;
                budget.Count(world, body, deposits, regionDeposits, mines, vessel, part, def, false);
                if (def.LaunchPad is not null)
                    pads.Add((vessel.Id, part.InstanceId));
                if (def.Crew is { } crew)
                    budget.HousingSeats += Math.Max(0, crew.Capacity);
            }
            if (member)
                members.Add(vessel.Id);
            if (memberHasHardware)
                budget.HardwareMemberCount++;
        }
        // Judge the player's own caps and reservoirs before the shared parts are counted.
        budget.MarkCaps(regionDeposits);
        for (var k = 0; k < 4; k++)
            budget._ownInfinite[k] = budget._atCap[k] && budget._storageKg[k] >= budget._mineKg[k];
        if (grantedPartsFound is not null)
        {
            // Shared mines continue the same per-region counts. They take later, lower-yield slots
            // after the player's own mines and are refused once the cap is reached. The owner is
            // listed as a sharer only when a part actually contributed.
            foreach (var (vessel, part, def, owner) in grantedPartsFound)
                if (budget.Count(world, body, deposits, regionDeposits, mines, vessel, part, def, shared: true))
                    AddSorted(ref budget._sharingPlayers, owner);
            // Runs again so that a region brought to its cap by shared mines also marks its kind.
            budget.MarkCaps(regionDeposits);
        }
        // One region record per region, taken at its first mine, over the combined count.
        for (var i = 0; i < mines.Count; i++)
        {
            var deposit = mines[i].Deposit;
            // Exactly one mine per region has index 1, so this builds one record per region.
            if (mines[i].Index != 1)
                continue;
            // The count includes shared mines and never exceeds the cap, because over-cap rigs are
            // not counted.
            var count = regionDeposits[deposit.Id];
            var sharedCount = 0;
            for (var j = 0; j < mines.Count; j++)
                if (mines[j].Shared && mines[j].Deposit.Id == deposit.Id)
                    sharedCount++;
            budget._regions.Add(new ColonyRegion(deposit, count, ResourceDeposits.RegionYieldKg(deposit, count), sharedCount));
        }
        return budget;
    }

    private readonly List<(string VesselId, string PartId, ResourceDeposit Deposit)> _overCap = [];
    private readonly List<ColonyRegion> _regions = [];

    /// <summary>One region's record in this budget; an unmined region gets a zero record.</summary>
    public ColonyRegion RegionOf(ResourceDeposit deposit)
    {
        for (var i = 0; i < _regions.Count; i++)
            if (_regions[i].Deposit.Id == deposit.Id)
                return _regions[i];
        // An unmined region gets a zero record with no shared mines.
        return new ColonyRegion(deposit, 0, 0d);
    }

    /// <summary>Extractors whose survey region already holds the mine cap, listed separately
    /// instead of feeding the rate. The tuple is (vessel id, part instance id, region).</summary>
    public IReadOnlyList<(string VesselId, string PartId, ResourceDeposit Deposit)> OverCapRigs => _overCap;

    public IReadOnlyList<ColonyMine> Mines { get; }
    public IReadOnlyList<string> MemberVesselIds { get; }
    public IReadOnlyList<(string VesselId, string PartId)> Pads { get; }

    /// <summary>Per-region records of the regions mined in this settlement.</summary>
    public IReadOnlyList<ColonyRegion> Regions => _regions;

    /// <summary>
    /// The budget is capped by storage. For example, 800 kg mined with 500 kg of storage gives 500
    /// kg.
    /// </summary>
    public double Budget(ResourceKind kind) =>
        IsInfinite(kind) ? double.PositiveInfinity : System.Math.Min(_mineKg[(byte)kind], _storageKg[(byte)kind]);

    /// <summary>The budget of every kind as one bill.</summary>
    public MaterialBill Budgets =>
        new(Budget(ResourceKind.Metal), Budget(ResourceKind.Rare), Budget(ResourceKind.Exotic), Budget(ResourceKind.Fuel));

    /// <summary>Whether the player's own extractors or warehouses are part of this settlement.</summary>
    public bool HasOwnMinesOrStorage { get; private set; }

    /// <summary>Housing seats across the player's own crew parts on member vessels.</summary>
    public int HousingSeats { get; private set; }

    /// <summary>Members carrying the player's own extractor, warehouse or launch pad, as opposed
    /// to crew-only members.</summary>
    public int HardwareMemberCount { get; private set; }
}

/// <summary>
/// A colony founded away from the home body: the settlement has a hardware member. Remembers
/// per player and body whether the founding was already seen, so the first founding is
/// announced once.
/// </summary>
public sealed class ColonyFounding
{
    /// <summary>
    /// The home body is never founded, and neither is a settlement whose members carry only crew
    /// parts.
    /// </summary>
    public static bool IsFounded(ColonyBudget colony) => !colony.IsHome && colony.HardwareMemberCount > 0;

    /// <summary>
    /// For example, player "p1" on body "moon" gives "p1|moon".
    /// </summary>
    public static string Key(string bodyId, string playerKey) => playerKey + "|" + bodyId;

    private readonly Dictionary<string, bool> _seen = new(System.StringComparer.Ordinal);

    /// <summary>Whether this player's founded colony was already on record.</summary>
    public bool KnownFounded(string key) => _seen.TryGetValue(key, out var was) && was;

    /// <summary>Record this sample; true when it is the first founding seen for the key after a
    /// sample that was not founded. The first sample only sets the record, and a founded record
    /// stays founded.</summary>
    public bool Observe(string key, bool founded)
    {
        // The first sample for a key only records the state. A colony that is already founded when
        // first seen is never announced.
        if (!_seen.TryGetValue(key, out var was))
        {
            _seen[key] = founded;
            return false;
        }
        // Once a key is founded it stays founded. A later unfounded sample neither resets it nor
        // is written.
        if (was || !founded) return false;
        _seen[key] = true;
        return true;
    }

    /// <summary>The founding call-out, with the COLONY tab's hotkey when it has one.</summary>
    public static string FoundedText(string bodyName, string hotkey) =>
        string.IsNullOrEmpty(hotkey)
            ? Loc.F("Colony founded on {0}. Open COLONY to see its budget.", bodyName)
            : Loc.F("Colony founded on {0}. Open COLONY ({1}) to see its budget.", bodyName, hotkey);
}
