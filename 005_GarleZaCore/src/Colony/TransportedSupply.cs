using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>
/// The stock a vessel brings to an outpost - its tanks and the loaded crates in its suit bag - looked
/// up as ONE pool the signing player pays from. <see cref="Gather"/> reads it; <see cref="Spend"/>
/// draws it: tanks in ordinal vessel-id order first, then the bag, oldest crate first.
/// </summary>
public sealed class TransportedSupply
{
    /// <summary>
    /// May be null, and then bag crates are neither counted nor drawn.
    /// </summary>
    private readonly Sim.Vessel _suit;
    private string? _excludeBagItemId;
    private readonly List<(Sim.Vessel, string, ResourceKind)> _tanks = new();
    /// <summary>
    /// Ordinal, so a vessel drained through several tanks is listed once.
    /// </summary>
    private readonly HashSet<string> _paidVesselIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by (int)ResourceKind, 0 to 3. Available and HeldNow read the slots in this same
    /// order.
    /// </summary>
    private double[] _kg = new double[4];

    private TransportedSupply(Sim.Vessel suit) => _suit = suit;

    /// <summary>
    /// This is the quoted pool, lowered by Spend. It is not re-read from the vessels.
    /// </summary>
    public MaterialBill Available => new(_kg[0], _kg[1], _kg[2], _kg[3]);

    /// <summary>The delivered donor vessels drawn during the signed payment.</summary>
    /// <remarks>An untouched tank's vessel is not listed.</remarks>
    public IReadOnlyCollection<string> PaidVesselIds => _paidVesselIds;

    /// <summary>The first resource whose quantity is short against the bill, or null when all are covered.</summary>
    public ResourceKind? FirstShort(MaterialBill bill)
    {
        // Kinds are checked in the order of ResourceKinds.All, so the first short kind in that
        // order is returned.
        var avail = Available;
        foreach (var kind in ResourceKinds.All)
            if (bill[kind] > avail[kind])
                return kind;
        return null;
    }

    private readonly List<MaterialBill> _scheduled = new();

    /// <summary>
    /// Dry material booked for parts loaded into stores, one bill per booking in order. It is
    /// kept apart from the quoted pool: the bills are a schedule, not a draw.
    /// </summary>
    public IReadOnlyList<MaterialBill> ScheduledConsumption => _scheduled;

    /// <summary>Books one loaded part's dry material on the schedule.</summary>
    public void RecordScheduledConsumption(MaterialBill bill) => _scheduled.Add(bill);

    /// <summary>True when a payment drew from a loaded crate in the suit bag.</summary>
    public bool CratesPaid { get; private set; }

    /// <summary>The load's supply: every delivered vessel's tanks and every loaded suit-bag crate.</summary>
    /// <remarks>
    /// <para>
    /// <paramref name="excludeVesselIds"/> skips whole vessels, such as the craft the player rides,
    /// so their tanks are not counted in the pool.
    /// </para>
    /// <para>
    /// <paramref name="excludePartIds"/> skips single tanks, keyed per vessel id, so a part with the
    /// same instance id on another vessel is still counted.
    /// </para>
    /// </remarks>
    public static TransportedSupply Gather(WorldState world, Bodies.CelestialBody body,
        Maths.Vec2D center, double rangeMetres, string playerKey, Sim.Vessel suit,
        Sim.Vessel? exclude = null, IReadOnlySet<string>? excludeVesselIds = null, string? excludeBagItemId = null,
        IReadOnlyDictionary<string, HashSet<string>>? excludePartIds = null)
    {
        var ts = new TransportedSupply(suit);
        ts._excludeBagItemId = excludeBagItemId;
        var loaded = new List<Sim.Vessel>();
        foreach (var v in world.Vessels)
        {
            if (v.Kind != VesselKind.Player || v.Blueprint == null || !AuthorityKeeps(world, v)) continue;
            if (ReferenceEquals(v, exclude)) continue;
            if (!ReferenceEquals(v.PrimaryBody, body) || world.Galaxy.IsInterstellar(v.Id)) continue;
            if (excludeVesselIds != null && excludeVesselIds.Contains(v.Id)) continue;
            // Range is measured from the centre, widened by the vessel's bounding radius.
            double clear = rangeMetres + VesselRuntimePhysics.Of(v).BoundingRadius;
            // Squared lengths are compared to avoid a square root. A range of 100 m and a radius
            // of 20 m give a limit of 14400.
            if ((v.State.Position - center).LengthSquared > clear * clear) continue;
            loaded.Add(v);
        }

        // Tanks are remembered as (vessel, part) so the payment reports the vessel that was actually
        // drawn. Sort by stable vessel identity so every peer walks the manifest the same way.
        loaded.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
        foreach (var v in loaded)
        {
            var parts = v.Blueprint!.Parts;
            var tapers = TankTaperResolver.Resolve(v.Blueprint);
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // A tank excluded for this vessel is not read into the pool.
                if (excludePartIds != null && excludePartIds.TryGetValue(v.Id, out var skip)
                    && skip.Contains(part.InstanceId)) continue;
                var def = PartCatalog.Resolve(part);
                if (def == null) continue;
                var kind = ResourceKinds.OfTank(part, def);
                if (kind is not { } k || !ResourceKinds.IsMaterial(k)) continue;
                // Only parts the signing player owns are pooled.
                if (!ColonyOwnership.OwnsPart(world, v, part.InstanceId, playerKey)) continue;
                tapers.TryGetValue(part.InstanceId, out var taper);
                double kg = TankKg(v, part, def, taper);
                if (kg <= 0) continue;
                // Only tanks holding fuel at gather time are listed, so Spend, HeldNow and the
                // capture see only these.
                ts._tanks.Add((v, part.InstanceId, k));
                ts._kg[(int)k] += kg;
            }
        }

        if (suit != null)
            foreach (var item in SuitInventory.Bag(suit))
            {
                // One unit of the excluded bag item is left out of the paying pool.
                int count = item.Id == excludeBagItemId ? item.Count - 1 : item.Count;
                if (count > 0 && CrateContents(item.Part, out var kind, out var kg))
                    ts._kg[(int)kind] += kg * count;
            }

        return ts;
    }

    /// <summary>
    /// Whether a vessel may be gathered from by this world's authority.
    /// </summary>
    /// <remarks>
    /// Without a host survey only non-remote vessels count. On a private timeline the world must also
    /// allow permanent edits. Otherwise ghosts are skipped unless they are clearing after a sync.
    /// </remarks>
    public static bool AuthorityKeeps(WorldState world, Sim.Vessel vessel)
    {
        if (!world.SurveyFromHost)
            return !vessel.Remote;
        if (world.PrivateTimeline)
            return WorldEditPolicy.AllowsPermanentEdits(world) && !vessel.Remote;
        return !vessel.Ghost || vessel.ClearingAfterSync;
    }

    private static double TankKg(Sim.Vessel vessel, GridPart part, PartDef def, TankTaper? taper)
    {
        // A recorded fuel entry wins. Without one, the tank holds its effective capacity times its
        // fill fraction, clamped to 0..1.
        if (vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out var kg)) return kg;
        var cap = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
        return cap * Math.Clamp(part.TankFillFraction, 0.0, 1.0);
    }

    /// <summary>What a loaded storage crate carries and how much of it, if ANY resource.</summary>
    /// <remarks>
    /// The tank's own resource kind decides which bill the cargo can pay; only material kinds count.
    /// </remarks>
    public static bool CrateContents(GridPart part, out ResourceKind kind, out double kg)
    {
        kind = ResourceKind.Metal;
        kg = 0;
        var def = PartCatalog.Resolve(part);
        if (def == null || ResourceKinds.OfTank(part, def) is not { } k || !ResourceKinds.IsMaterial(k)) return false;
        kind = k;
        kg = TankTaperResolver.EffectiveFuelCapacity(part, def, null)
             * Math.Clamp(part.TankFillFraction, 0.0, 1.0);
        return kg > 0;
    }

    /// <summary>
    /// Draws the bill out of the load. Checks coverage against everything held first - tank units and
    /// loaded crates - so an unfunded sign leaves the load untouched.
    ///
    /// <para>
    /// A shortfall in ONE kind is not a covered bill. A fuel surplus must not pay an oxidizer bill,
    /// because each kind is drawn only from tanks and crates of that kind.
    /// </para>
    /// </summary>
    public bool Spend(MaterialBill bill)
    {
        // Both the quoted pool and a fresh reading must cover the bill, because tanks or the bag
        // may have changed since Gather. Nothing is drawn unless both pass.
        if (!ColonyStockPayment.Covers(Available, bill) || !ColonyStockPayment.Covers(HeldNow(), bill))
            return false;
        for (int k = 0; k < 4; k++)
        {
            var kind = (ResourceKind)k;
            double need = bill[kind];
            if (need <= 0) continue;

            for (int i = 0; i < _tanks.Count && need > 0; i++)
            {
                var (vessel, id, tankKind) = _tanks[i];
                if (tankKind != kind) continue;
                VesselFuel.EnsureSeeded(vessel);
                // A tank with no fuel entry, or an empty one, is passed over without recording its
                // vessel.
                if (!vessel.State.TankFuelKg.TryGetValue(id, out var held) || held <= 0) continue;
                double draw = Math.Min(held, need);
                vessel.State.TankFuelKg[id] = held - draw;
                // Every positive drained tank is a signer input, including one later aggregated with untouched
                // loaded crates - the settlement needs its identities even if the aggregate bill is exact.
                if (draw > 0) _paidVesselIds.Add(vessel.Id);
                need -= draw;
            }

            // The bag pays only what this kind's tanks could not.
            if (need > 0 && _suit != null)
            {
                double before = need;
                need = SpendFromBag(_suit, kind, need, _excludeBagItemId);
                // The flag is set only when the bag actually lowered the need.
                if (need < before) CratesPaid = true;
            }

            // The quoted pool goes down only by what was actually drawn (bill minus any unmet
            // need), and is clamped at zero.
            _kg[k] = Math.Max(0, _kg[k] - (bill[kind] - Math.Max(0, need)));
        }

        return true;
    }

    /// <summary>The quoted kilograms, the crate flag, each tank's prior fuel, and the suit bag, as one value.</summary>
    /// <remarks>
    /// Recorded because Spend mutates these objects, so a failed payment can be put back with
    /// <see cref="RestorePaymentState"/>.
    /// </remarks>
    internal PaymentState CapturePaymentState()
    {
        var tanks = new (Sim.Vessel Vessel, string Part, bool HadEntry, double Kg)[_tanks.Count];
        for (int i = 0; i < _tanks.Count; i++)
        {
            var (vessel, part, _) = _tanks[i];
            // The same reseed Spend performs before reading a tank - without it the capture could read
            // the as-yet-unseeded map as EMPTY while Spend saw the true kg, and a restore would wipe the
            // tank instead of restoring it.
            VesselFuel.EnsureSeeded(vessel);
            bool had = vessel.State.TankFuelKg.TryGetValue(part, out var kg);
            tanks[i] = (vessel, part, had, kg);
        }
        return new PaymentState(
            (double[])_kg.Clone(),
            CratesPaid,
            tanks,
            _suit == null ? null : SuitInventory.Bag(_suit));
    }

    internal void RestorePaymentState(PaymentState state)
    {
        // Tanks back first, then the pool, the crate flag and the bag.
        foreach (var (vessel, part, hadEntry, kg) in state.Tanks)
        {
            // A tank that had no entry gets its entry removed rather than set to zero, so its fuel
            // is again read from capacity and fill fraction.
            if (hadEntry) vessel.State.TankFuelKg[part] = kg;
            else vessel.State.TankFuelKg.Remove(part);
        }
        // Cloned so a later Spend does not change the captured array.
        _kg = (double[])state.QuotedKg.Clone();
        CratesPaid = state.CratesPaid;
        if (_suit != null && state.Bag != null) SuitInventory.SetBag(_suit, state.Bag);
    }

    /// <summary>
    /// What the manifest's tanks and bag crates hold <b>right now</b>, by the same kg rule
    /// <see cref="Gather"/> valued them at.
    /// </summary>
    private MaterialBill HeldNow()
    {
        Span<double> kg = stackalloc double[4];
        for (int i = 0; i < _tanks.Count; i++)
        {
            var (vessel, instanceId, kind) = _tanks[i];
            // A tank whose part is no longer in the blueprint counts as empty.
            var part = vessel.Blueprint?.ByInstanceId(instanceId);
            if (part == null) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null) continue;
            var tapers = TankTaperResolver.Resolve(vessel.Blueprint);
            tapers.TryGetValue(instanceId, out var taper);
            var held = TankKg(vessel, part, def, taper);
            if (held > 0) kg[(int)kind] += held;
        }
        if (_suit != null)
            foreach (var item in SuitInventory.Bag(_suit))
                if (CrateContents(item.Part, out var cargo, out var cargoKg))
                    kg[(int)cargo] += cargoKg * item.Count;
        return new MaterialBill(kg[0], kg[1], kg[2], kg[3]);
    }

    /// <summary>
    /// Draws <paramref name="need"/> kg of the given resource out of the suit bag, oldest crate first,
    /// and returns whatever the bag could not cover.
    /// </summary>
    /// <remarks>
    /// A partly drawn crate is split off and re-added with a reduced <see cref="GridPart.TankFillFraction"/>
    /// at its resolved capacity.
    /// </remarks>
    private static double SpendFromBag(Sim.Vessel suit, ResourceKind kind, double need, string? excludeBagItemId)
    {
        var bag = SuitInventory.Bag(suit);
        var rebuilt = new List<InventoryItem>(bag.Count);
        GridPart? gulpedApart = null;
        for (int i = 0; i < bag.Count; i++)
        {
            var item = bag[i];
            // Only the paying resource's crates are drawn; an oxidizer crate stays loaded.
            if (need <= 0 || !CrateContents(item.Part, out var crateKind, out var kg) || crateKind != kind)
            {
                rebuilt.Add(item);
                continue;
            }

            // One unit of the excluded bag item is held back, as in Gather.
            int reserved = item.Id == excludeBagItemId ? 1 : 0;
            int left = item.Count - reserved;
            // Whole crates are used up while the need is at least one crate's kg. For example,
            // with 50 kg crates, a count of 3 and a need of 120, two crates are taken and 20 kg is
            // still needed, with 1 crate left.
            for (; left > 0 && need >= kg; need -= kg, left--) { }
            // The leftover need is taken from one more crate, which is split off. With the example
            // above, it keeps (50 − 20) / capacity of a fill, and need becomes 0. So each call
            // splits at most one crate.
            if (left > 0 && need > 0)
            {
                left--;
                var def = PartCatalog.Resolve(item.Part);
                double capacity = TankTaperResolver.EffectiveFuelCapacity(item.Part, def, null);
                gulpedApart = new GridPart(item.Part)
                {
                    TankFillFraction = capacity > 0 ? (kg - need) / capacity : 0
                };
                need = 0;
            }

            // The remaining whole crates keep their item id and the reduced count, and a count of
            // zero drops the entry.
            if (left + reserved > 0) rebuilt.Add(InventoryItem.Of(item.Id, item.Part, left + reserved));
        }

        // The bag is rebuilt as a new list rather than edited in place, so a list captured earlier
        // by CapturePaymentState is left intact.
        IReadOnlyList<InventoryItem> remainder = rebuilt.Count == 0 ? SuitInventory.Empty : rebuilt.ToArray();
        if (gulpedApart != null)
            remainder = SuitInventory.Add(remainder, gulpedApart);
        SuitInventory.SetBag(suit, remainder);
        return need;
    }

    /// <summary>The state a payment changes, captured so it can be restored.</summary>
    internal sealed record PaymentState(
        double[] QuotedKg,
        bool CratesPaid,
        (Sim.Vessel Vessel, string Part, bool HadEntry, double Kg)[] Tanks,
        IReadOnlyList<InventoryItem>? Bag);
}
