using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;


namespace GarleZa.Core.Sim;

/// <summary>
/// The suit's own inventory and the stores of parts that carry one. Parts up to 80 cm a side
/// and at most 60 kg stack five to a slot; anything larger takes a slot of its own.
///
/// Transfers return the resulting list — nothing mutates in place — and storing a list
/// rebuilds the vessel's physics, so its mass follows the tables.
/// </summary>
public static partial class SuitInventory
{
    /// <summary>The suit's backpack, six slots.</summary>
    public const int SlotCount = 6;
    /// <summary>The habitation module's store, twelve slots.</summary>
    public const int CabinSlotCount = 12;
    /// <summary>The cabin store's mass limit.</summary>
    public const double CabinMaxStoredMassKg = 8000d;
    /// <summary>Five of a kind stack before a sixth needs another slot.</summary>
    public const int MaxStack = 5;
    public const double MaxCarrySideMeters = 2.4;
    /// <summary>A side up to this may be held five in a slot.</summary>
    public const double StackableMaxSideMeters = 0.8;
    /// <summary>And only a part this light stacks.</summary>
    public const double StackableMaxMassKg = 60d;
    /// <summary>The most any carry limit allows.</summary>
    public const double MaxHandledMassKg = 4000d;
    /// <summary>The weight one EVA suit can support on a surface.</summary>
    public const double SurfaceCarryLimitNewtons = 2450d;
    /// <summary>Up to this height above its surface a body's field weighs a carried object.</summary>
    public const double WeighedAltitudeMeters = 200d;

    /// <summary>No cap on the number of stacks in a store.</summary>
    public const int MaxStacksPerStore = int.MaxValue;

    public static readonly IReadOnlyList<InventoryItem> Empty = System.Array.Empty<InventoryItem>();

    /// <summary>The default store: twelve slots and the cabin's mass limit.</summary>
    public static readonly StoreCapacity CabinStore = new(12, CabinMaxStoredMassKg);

    // The suit's bag adds no mass while this is false.
    public static readonly bool SuitBagHasMass = false;

    public static bool IsHolder(PartDef def) => IsStore(def)
        || def.Id == "astronaut" || CrewSpecies.IsSpecies(def.Id);

    /// <summary>The part that is the suit itself.</summary>
    public static bool IsSuitBagHolder(PartDef def) => def.Id == "astronaut"
        || CrewSpecies.IsSpecies(def.Id);

    /// <summary>
    /// A suit bag weighs nothing while SuitBagHasMass is false; every other store weighs its
    /// contents.
    /// </summary>
    public static double StoredMassKg(bool suitBag, IReadOnlyList<InventoryItem> items) => suitBag && !SuitBagHasMass
        ? 0d
        : MassKg(items);

    /// <summary>A part that carries its own storage table: the bag, a case, a habitat.</summary>
    public static bool IsStore(PartDef def) => def.Storage != null || def.Crew != null;

    /// <summary>A store's own capacity: its authored table scaled by the part's tank capacity
    /// ratio, with slots kept between 1 and 24 and mass at most 50 t.</summary>
    public static StoreCapacity StoreOf(PartDef def, GridPart part)
    {
        StoreCapacity authored = AuthoredStore(def);
        double ratio = TankTaperResolver.OverrideCapacityRatio(def, part);
        // A non-finite, non-positive or effectively 1 ratio keeps the authored table. With 12
        // slots and 8000 kg at ratio 1.5, the result is floor(18) = 18 slots and 12000 kg.
        if (!double.IsFinite(ratio) || ratio <= 0d || System.Math.Abs(ratio - 1d) < 1e-9)
            return authored;
        // The 1e-9 keeps a product that lands a hair under a whole number from losing a slot.
        return new StoreCapacity(
            System.Math.Clamp((int)System.Math.Floor(authored.Slots * ratio + 1e-9), 1, 24),
            System.Math.Min(authored.MaxMassKg * ratio, 50000d));
    }

    /// <summary>A placed part's capacity — the cabin store when the part is unknown.</summary>
    public static StoreCapacity StoreOf(GridPart part)
    {
        PartDef? def = PartCatalog.Resolve(part);
        // An unresolved part gets the cabin store.
        return def == null ? CabinStore : StoreOf(def, part);
    }

    private static StoreCapacity AuthoredStore(PartDef def)
    {
        StorageSpec storage = def.Storage;
        // A part with crew but no Storage table gets the cabin store.
        if (storage == null) return CabinStore;
        // A non-finite authored mass becomes 0, so the store then takes only parts whose mass is
        // at most 1e-6 kg.
        return new StoreCapacity(
            System.Math.Clamp(storage.Slots, 1, 24),
            double.IsFinite(storage.MaxMassKg)
                ? System.Math.Clamp(storage.MaxMassKg, 0d, 50000d)
                : 0d);
    }

    /// <summary>The id of the suit's first part, whose store is the bag; null for anything
    /// but an astronaut with parts.</summary>
    public static string? BagPartId(Vessel suit) => suit.Kind == VesselKind.Astronaut
        && suit.Blueprint is { Parts: { Count: > 0 } parts }
        ? parts[0].InstanceId
        : null;

    public static IReadOnlyList<InventoryItem> Bag(Vessel suit) =>
        BagPartId(suit) is { } id
        && suit.State.InventoryByPart.TryGetValue(id, out IReadOnlyList<InventoryItem>? items)
            ? items
            : Empty;

    public static void SetBag(Vessel suit, IReadOnlyList<InventoryItem> items)
    {
        // A suit with no bag part keeps nothing.
        if (BagPartId(suit) is not { } id) return;
        // Stacks of one template are merged before storing.
        SetStore(suit, id, MergeBag(items));
    }

    private sealed class BagTemplateComparer : IEqualityComparer<GridPart>
    {
        internal static readonly BagTemplateComparer Instance = new();
        /// <summary>
        /// Equality and hashing both follow PartTemplateComparer, so the merge groups parts by
        /// template, not by instance.
        /// </summary>
        public bool Equals(GridPart? a, GridPart? b) => ReferenceEquals(a, b)
            || (a != null && b != null && PartTemplateComparer.Same(a, b));
        public int GetHashCode(GridPart part) => PartTemplateComparer.Hash(part);
    }

    private static IReadOnlyList<InventoryItem> MergeBag(IReadOnlyList<InventoryItem> items)
    {
        // Fewer than two items cannot merge, so the list comes back unchanged.
        if (items.Count < 2) return items;
        List<InventoryItem> merged = new(items.Count);
        Dictionary<GridPart, int> firstStack = new(BagTemplateComparer.Instance);
        bool compacted = false;
        for (int i = 0; i < items.Count; i++)
        {
            InventoryItem item = items[i];
            int remaining = item.Count;
            if (firstStack.TryGetValue(item.Part, out int at))
            {
                InventoryItem stack = merged[at];
                // The sum is taken in long and capped at what the stack can still hold, so a count
                // never wraps past int.MaxValue; whatever does not fit stays in remaining and
                // starts a new stack below.
                int room = (int)System.Math.Min(remaining, (long)int.MaxValue - stack.Count);
                merged[at] = InventoryItem.Of(stack.Id, stack.Part, stack.Count + room);
                remaining -= room;
                compacted = true;
                // A full stack leaves the lookup, so a later item of the same template starts its
                // own stack instead of piling onto one that cannot grow.
                if (merged[at].Count == MaxStacksPerStore) firstStack.Remove(item.Part);
            }
            if (remaining <= 0) continue;
            if (remaining < MaxStacksPerStore) firstStack[item.Part] = merged.Count;
            merged.Add(remaining == item.Count ? item
                : InventoryItem.Of(item.Id, item.Part, remaining));
        }
        // Nothing merged returns the same list, which keeps its cached mass because the cache is
        // keyed on the list itself.
        return compacted ? merged.ToArray() : items;
    }

    public static IReadOnlyList<InventoryItem> Store(Vessel vessel, string partId) =>
        vessel.State.InventoryByPart.TryGetValue(partId, out IReadOnlyList<InventoryItem>? items)
            ? items
            : Empty;

    /// <summary>Stores a store's contents and re-derives the mass they carry.</summary>
    public static void SetStore(Vessel vessel, string partId, IReadOnlyList<InventoryItem> items)
    {
        // An emptied store is dropped from the table, so Store and Bag then return Empty.
        if (items.Count == 0)
            vessel.State.InventoryByPart.Remove(partId);
        else
            vessel.State.InventoryByPart[partId] = items;
        // Physics is rebuilt on every store, so a vessel's mass always follows its inventory
        // tables.
        vessel.RebuildPhysics();   // mass is derived everywhere from these tables
    }

    /// <summary>
    /// One PART'S mass including its tank's fuel — dry, plus the fuel its fill fraction puts
    /// in it.
    /// </summary>
    public static double PartMassKg(GridPart part)
    {
        PartDef? def = PartCatalog.Resolve(part);
        if (def == null) return 0d;
        // The engine multiplier scales dry mass only; fuel is added once.
        int count = def.SupportsEngineMultiplier ? part.EngineMultiplier : 1;
        double mass = TankTaperResolver.EffectiveDryMass(part, def, null) * count;
        if (def.Tank != null)
            mass += TankTaperResolver.EffectiveFuelCapacity(part, def, null)
                * System.Math.Clamp(part.TankFillFraction, 0d, 1d);
        // A negative total is clamped to 0.
        return System.Math.Max(0d, mass);
    }

    /// <summary>
    /// A negative count contributes no mass.
    /// </summary>
    public static double ItemMassKg(InventoryItem item) => PartMassKg(item.Part) * System.Math.Max(0, item.Count);

    private sealed record MassEntry(double Kg, int Generation);

    /// <summary>
    /// A mass is re-asked several times a tick from the same unchanged contents, while every
    /// transfer REPLACES the whole list (<see cref="Add"/> returns a new one). The cache is
    /// weak on the list, so a retired list is collected and never confused with its successor.
    /// </summary>
    private sealed class MassBox { public volatile MassEntry? Entry; }
    private static readonly ConditionalWeakTable<IReadOnlyList<InventoryItem>, MassBox> MassCache = new();

    public static double MassKg(IReadOnlyList<InventoryItem> items)
    {
        if (items == null || items.Count == 0) return 0d;
        // Entries are keyed by list identity, not contents, so an equal but separate list is
        // weighed again.
        MassBox box = MassCache.GetValue(items, _ => new MassBox());
        int generation = PartCatalog.Generation;
        MassEntry? cached = box.Entry;
        // A change in PartCatalog.Generation invalidates every cached mass at once, since part
        // masses come from the catalog.
        if (cached != null && cached.Generation == generation) return cached.Kg;
        double mass = 0d;
        for (int i = 0; i < items.Count; i++) mass += ItemMassKg(items[i]);
        // The entry is replaced whole, so a reader sees a mass together with the generation it was
        // computed for, never one without the other.
        box.Entry = new MassEntry(mass, generation);
        return mass;
    }

    /// <summary>Total loose part count in a store, saturating for serialized invariant checks.</summary>
    public static int PartCount(IReadOnlyList<InventoryItem>? items)
    {
        if (items == null) return 0;
        long total = 0L;
        for (int i = 0; i < items.Count; i++)
            total += System.Math.Max(0, items[i].Count);
        // The long sum saturates at int.MaxValue rather than wrapping.
        return (int)System.Math.Min(total, int.MaxValue);
    }

    /// <summary>Small and light enough to stack: eighty centimetres a side and sixty kilograms.</summary>
    public static bool IsStackable(GridPart part)
    {
        PartDef? def = PartCatalog.Resolve(part);
        if (def == null) return false;
        (double width, double height) = PartOrientation.EffectiveMetres(def, part);
        // The 1e-9 lets a side of exactly 0.8 m pass despite rounding.
        return width <= StackableMaxSideMeters + 1e-9
            && height <= StackableMaxSideMeters + 1e-9
            && PartMassKg(part) <= StackableMaxMassKg;
    }

    /// <summary>
    /// The field acting on a THING RESTING on a surface (not on the suit — that is weightless):
    /// zero without gravity, between the stars, and past <see cref="WeighedAltitudeMeters"/>
    /// above the primary body's surface.
    /// </summary>
    public static double CarryGravity(WorldState world, Vessel suit)
    {
        if (world.NoGravityFor(suit) || world.Galaxy.IsInterstellar(suit.Id)) return 0d;
        CelestialBody body = suit.PrimaryBody;
        Vec2D offset = suit.State.Position;
        double distance = offset.Length;
        // A suit at the body's centre, at a non-finite distance or near a body with no positive Mu
        // feels no field.
        if (distance <= 1e-6 || !double.IsFinite(distance) || body.Mu <= 0d) return 0d;
        // A cheap root-free rejection first: nearly every vessel asks this tick, and far from
        // ground the answer does not need the surface radius along this direction.
        if (distance - body.MaxContactRadius > WeighedAltitudeMeters) return 0d;
        // The surface radius depends on direction, so the exact altitude test needs the bearing.
        double bearing = System.Math.Atan2(offset.Y, offset.X);
        if (distance - body.SurfaceRadiusAt(bearing) > WeighedAltitudeMeters) return 0d;
        // This is the inverse-square field. At 9.8 m/s², CarryLimitKg gives 2450 / 9.8 = 250 kg;
        // at zero or NaN it gives 4000 kg.
        return body.Mu / (distance * distance);
    }

    /// <summary>A carried inventory obeys two laws together: its mass stays within the handled
    /// ceiling, and its weight within one EVA suit's 2,450 N support.</summary>
    public static double CarryLimitKg(double gravity) => !(gravity > 0d)
        ? MaxHandledMassKg
        : System.Math.Min(MaxHandledMassKg, SurfaceCarryLimitNewtons / gravity);

    /// <summary>Never true: live weight does not limit a suit.</summary>
    public static bool Overloaded(WorldState world, Vessel suit) => false;

    /// <summary>
    /// The build-mode refusal for adding a part, shown as the cursor carries one — NOT a
    /// save-time rule: an imported or sandbox suit may already hold more than its bag allows,
    /// and then everything but building more still works; only new room is offered.
    /// </summary>
    public static EvaBuildRefusal CanAdd(
        IReadOnlyList<InventoryItem> items,
        GridPart part,
        int slots,
        double gravity,
        InventoryLimits limits,
        double storeMaxMassKg = CabinMaxStoredMassKg)
    {
        // An unknown part is refused even under unlimited limits.
        if (PartCatalog.Resolve(part) == null) return EvaBuildRefusal.NoSuchPart;
        if (limits is InventoryLimits.SuitUnlimited) return EvaBuildRefusal.None;
        // Mass is checked before slots, so even a part that would only pile onto a stack is
        // refused when it is too heavy.
        double maxMassKg = gravity > 0d
            ? System.Math.Min(storeMaxMassKg, CarryLimitKg(gravity))
            : storeMaxMassKg;
        if (MassKg(items) + PartMassKg(part) > maxMassKg + 1e-6)
            return EvaBuildRefusal.StorageFull;
        int used = PackedSlots(items);
        // A store already over its slots refuses every addition, stacking included.
        if (used > slots) return EvaBuildRefusal.StorageFull;
        // Piling onto a stack with room needs no new slot.
        if (StackIndex(items, part) >= 0) return EvaBuildRefusal.None;
        return used < slots ? EvaBuildRefusal.None : EvaBuildRefusal.StorageFull;
    }

    /// <summary>Where a part can pile onto, or -1 for a new slot.
    ///
    /// The template must match EXACTLY (<see cref="PartTemplateComparer"/>), and only a
    /// stackable part in a stack with room left matches.</summary>
    public static int StackIndex(IReadOnlyList<InventoryItem> items, GridPart part)
    {
        if (items == null || !IsStackable(part)) return -1;
        part = Normalize(part);
        // The first matching stack that has room.
        for (int i = 0; i < items.Count; i++)
        {
            InventoryItem it = items[i];
            // Only stacks under five accept more, so a larger merged stack is skipped here.
            if (it.Count < MaxStack && PartTemplateComparer.Same(it.Part, part)) return i;
        }
        return -1;
    }

    /// <summary>Adds one heavy part as itself, a smaller item onto its exact matching template,
    /// or a fresh slot.</summary>
    public static IReadOnlyList<InventoryItem> Add(IReadOnlyList<InventoryItem>? items, GridPart part)
    {
        // The part is normalized before searching, so grid position, decals or rotation do not
        // block a template match.
        part = Normalize(part);
        List<InventoryItem> next = new(items != null ? items.Count + 1 : 1);
        if (items != null) next.AddRange(items);
        // The index is taken on the input list, whose entries are the first ones in next, so it
        // addresses the same item.
        int i = StackIndex(items, part);
        if (i >= 0)
        {
            InventoryItem cur = next[i];
            next[i] = InventoryItem.Of(cur.Id, cur.Part, cur.Count + 1);
        }
        else
        {
            next.Add(InventoryItem.Of(
                UniqueItemId(next, part.InstanceId), part, 1));
        }
        return next.ToArray();
    }

    /// <summary>Appends a part as a new item of one, keeping its locked tank taper.</summary>
    internal static IReadOnlyList<InventoryItem> AddKeepingTaper(
        IReadOnlyList<InventoryItem>? items,
        GridPart part)
    {
        // Normalize clears the taper, so it is copied back afterwards. This item is always new and
        // never joins a stack.
        GridPart retained = new(Normalize(part)) { LockedTankTaper = part.LockedTankTaper };
        List<InventoryItem> next = new(items != null ? items.Count + 1 : 1);
        if (items != null) next.AddRange(items);
        next.Add(InventoryItem.Of(
            UniqueItemId(next, retained.InstanceId), retained, 1));
        return next.ToArray();
    }

    /// <summary>Adds a whole stack, one part at a time.</summary>
    public static IReadOnlyList<InventoryItem> AddStack(IReadOnlyList<InventoryItem>? items, InventoryItem stack)
    {
        IReadOnlyList<InventoryItem> next = items ?? Empty;
        // Each part goes through Add, so 12 stackable parts top up existing piles first and then
        // form 5, 5 and 2. A count of zero or less adds nothing.
        for (int i = 0; i < stack.Count; i++)
            next = Add(next, stack.Part);
        return next;
    }

    /// <summary>Slot count packed like <see cref="StackIndex"/> places items — heavy ones
    /// alone, light ones five to a slot — so a capacity check built on it refuses only what
    /// no arrangement choice could actually place.</summary>
    private static int PackedSlots(IReadOnlyList<InventoryItem>? items)
    {
        if (items == null) return 0;
        long used = 0L;
        foreach (InventoryItem it in items)
            used += IsStackable(it.Part) ? (it.Count + MaxStack - 1L) / MaxStack : it.Count;
        return (int)System.Math.Min(used, int.MaxValue);
    }

    /// <summary>May <paramref name="part"/> go into THIS store — its own capacity for slots
    /// and mass, with the same pile and slot rules as the bag.</summary>
    public static EvaBuildRefusal CanStore(
        IReadOnlyList<InventoryItem> items, GridPart part, StoreCapacity capacity) =>
        CanAdd(items, part, capacity.Slots, 0d, InventoryLimits.Cabin, capacity.MaxMassKg);

    /// <summary>The first <paramref name="slots"/> items, for swapping from a roomier store
    /// to a smaller one — same array back when nothing is dropped.</summary>
    public static IReadOnlyList<InventoryItem> WithinStoreSlots(
        IReadOnlyList<InventoryItem> items, int slots)
    {
        // Truncation counts items, not packed slots, and keeps their order.
        if (items.Count <= slots) return items;
        InventoryItem[] kept = new InventoryItem[slots];
        for (int i = 0; i < slots; i++) kept[i] = items[i];
        return kept;
    }

    /// <summary>May the whole bag move into a store — capacity for its merged slots and total
    /// mass.</summary>
    public static bool BagFitsCabin(
        IReadOnlyList<InventoryItem> stored,
        IReadOnlyList<InventoryItem> bag,
        StoreCapacity capacity) =>
        bag.Count == 0
        || (SlotsAfterMerge(stored, bag) <= capacity.Slots
            && MassKg(stored) + MassKg(bag) <= capacity.MaxMassKg + 1e-6);

    /// <summary>Slots the store would use once the bag's stacks are merged into it, piles topped up first.</summary>
    private static int SlotsAfterMerge(IReadOnlyList<InventoryItem> stored, IReadOnlyList<InventoryItem> bag)
    {
        IReadOnlyList<InventoryItem> merged = stored;
        foreach (InventoryItem stack in bag) merged = AddStack(merged, stack);
        return PackedSlots(merged);
    }

    public static int IndexOf(IReadOnlyList<InventoryItem>? items, string itemId)
    {
        if (items == null) return -1;
        for (int i = 0; i < items.Count; i++)
            if (items[i].Id == itemId) return i;
        return -1;
    }

    /// <summary>Removes one item, handing back what it was; the list unchanged when absent.</summary>
    public static IReadOnlyList<InventoryItem> RemoveOne(
        IReadOnlyList<InventoryItem> items, string itemId, out GridPart? part)
    {
        part = null;
        if (items == null) return Empty;
        int i = IndexOf(items, itemId);
        if (i < 0) return items;
        InventoryItem holder = items[i];
        part = holder.Part;
        List<InventoryItem> next = new(items);
        // A stack of more than one keeps its id and loses one part.
        if (holder.Count > 1) next[i] = InventoryItem.Of(holder.Id, holder.Part, holder.Count - 1);
        else next.RemoveAt(i);
        // Removing the last item yields the shared Empty list.
        return next.Count == 0 ? Empty : next.ToArray();
    }

    /// <summary>Loaded inventories may originate from an older or corrupt save, so repeated item
    /// IDs must not appear as two independently selectable stale objects — an item ID is the
    /// mutation key for resume, destination capacity checks and the removal that follows.</summary>
    public static IReadOnlyList<InventoryItem> Sanitize(IEnumerable<InventoryItem>? items, int maxStacks)
    {
        if (items == null) return Empty;
        HashSet<string> ids = new(System.StringComparer.Ordinal);
        List<InventoryItem> kept = new();
        foreach (InventoryItem item in items)
        {
            // The cap counts only kept entries; skipped bad ones do not use it up.
            if (kept.Count >= maxStacks) break;
            if (item == null
                || string.IsNullOrEmpty(item.Id)
                || item.Count < 1
                || item.Part == null
                || !ids.Add(item.Id))
                continue;
            // Stored parts are always normalized on load.
            kept.Add(InventoryItem.Of(item.Id, Normalize(item.Part), item.Count));
        }
        return kept.Count == 0 ? Empty : kept.ToArray();
    }

    /// <summary>The template of a part as a clean stack item: no grid position, frame,
    /// decals, taper, compound root, crew or rotation, with its fill fractions clamped to
    /// the range 0 to 1.</summary>
    public static GridPart Template(GridPart live, double tankFillFraction, double batteryFillFraction) => new(live)
    {
        GridX = 0, GridY = 0, FrameId = null,
        Precise = false, OffsetXMetres = 0, OffsetYMetres = 0,
        Decals = System.Array.Empty<PartDecal>(),
        LockedTankTaper = null,
        CompoundRootId = null,
        TankFillFraction = Fraction(tankFillFraction),
        BatteryFillFraction = Fraction(batteryFillFraction),
        // A stored part carries no crew.
        CrewCount = 0, CrewNames = "", CrewSpeciesCodes = "",
        Rotation = 0, Mirrored = false,
        FreeAngleDeg = 0d,
    };

    /// <summary>
    /// NaN and infinity become 0; anything else is clamped to 0 to 1.
    /// </summary>
    private static double Fraction(double value) =>
        double.IsFinite(value) ? System.Math.Clamp(value, 0d, 1d) : 0d;

    internal static GridPart Normalize(GridPart part) => IsTemplate(part)
        ? part
        : Template(part, part.TankFillFraction, part.BatteryFillFraction);

    /// <summary>
    /// NaN fails the fill equality checks because NaN equals nothing, so such a part is rebuilt by
    /// Normalize with the fill set to 0.
    /// </summary>
    private static bool IsTemplate(GridPart part) =>
        part.GridX == 0 && part.GridY == 0 && part.FrameId == null
        && !part.Precise && part.OffsetXMetres == 0d && part.OffsetYMetres == 0d
        && part.Decals.Count == 0 && part.LockedTankTaper == null
        && part.CompoundRootId == null
        && part.TankFillFraction == Fraction(part.TankFillFraction)
        && part.BatteryFillFraction == Fraction(part.BatteryFillFraction)
        && part.CrewCount == 0 && part.CrewNames == "" && part.CrewSpeciesCodes == ""
        && part.Rotation == 0 && !part.Mirrored
        && part.FreeAngleDeg == 0d;

    /// <summary>`~N` suffix, smallest N from 2 not already taken, so item ids and part ids
    /// follow one scheme.</summary>
    public static string UniqueId(System.Func<string, bool> taken, string preferred, string fallback)
    {
        string baseId = string.IsNullOrEmpty(preferred) ? fallback : preferred;
        if (!taken(baseId))
            return baseId;

        // Only a trailing run of plain digits after a tilde that is not the first character is
        // stripped. With "pod" and "pod~2" taken, "pod~2" gives base "pod" and then "pod~3", not
        // "pod~2~2".
        int tilde = baseId.LastIndexOf('~');
        if (tilde > 0 && int.TryParse(
            baseId[(tilde + 1)..],
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out _))
            baseId = baseId[..tilde];

        // This loop has no bound and ends at the first free suffix.
        for (int suffix = 2; ; suffix++)
        {
            string candidate = baseId + "~" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!taken(candidate))
                return candidate;
        }
    }

    private static string UniqueItemId(List<InventoryItem> items, string preferred) =>
        UniqueId(id => IndexOf(items, id) >= 0, preferred, "item");
}
