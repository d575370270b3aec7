/*
 * Tracks which resource kinds of a part were paid for from a body's colony budget. Stamp walks
 * blueprint parts in order and charges each part's launched cost against the budget through Take.
 * It marks each part with the body id and the kinds drawn. StampStores does the same for inventory
 * items, using a leftover budget that callers can take from Stamp's out parameter. Infinite budget
 * entries are never charged or marked. Lists are copied only on the first changed part, so
 * unchanged input is returned as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

public static class ColonyProvenance
{
    /// <summary>
    /// A kind is marked as sourced only if more than this remains before charging, so rounding dust
    /// does not count.
    /// </summary>
    private const double SavedEpsilonKg = 1.0e-6;
    /// <summary>
    /// Every loop covers kind values 0 to 3, and Bit shifts 1 left by the kind value, so kind 2
    /// maps to 0b100.
    /// </summary>
    private const int KindCount = 4;

    public static MadeOfKinds Bit(ResourceKind kind)
    {
        return (MadeOfKinds)(1 << (byte)kind);
    }

    /// <summary>
    /// Without a body id a part has no provenance. A part with a body but no stored bits is treated
    /// as made of all kinds.
    /// </summary>
    public static MadeOfKinds Kinds(GridPart part)
    {
        if (part.MadeOnBodyId is null)
        {
            return MadeOfKinds.None;
        }

        MadeOfKinds stored = part.MadeOf & MadeOfKinds.All;
        return stored == MadeOfKinds.None ? MadeOfKinds.All : stored;
    }

    /// <summary>
    /// Zeroes every kind whose bit is absent from kinds.
    /// </summary>
    public static MaterialBill Only(MaterialBill bill, MadeOfKinds kinds)
    {
        for (int index = 0; index < KindCount; index++)
        {
            if ((kinds & Bit((ResourceKind)index)) == 0)
            {
                bill = bill.With((ResourceKind)index, 0.0);
            }
        }

        return bill;
    }

    /// <summary>
    /// On the same body the new kinds merge with the existing ones; on a different body they
    /// replace them. The same instance is returned when nothing changes, which StampStores detects
    /// with ReferenceEquals.
    /// </summary>
    public static GridPart Marked(GridPart part, string? bodyId, MadeOfKinds kinds)
    {
        kinds &= MadeOfKinds.All;
        if (kinds == MadeOfKinds.None)
        {
            return part;
        }

        MadeOfKinds merged = string.Equals(part.MadeOnBodyId, bodyId, StringComparison.Ordinal) ? Kinds(part) | kinds : kinds;
        return string.Equals(part.MadeOnBodyId, bodyId, StringComparison.Ordinal) && part.MadeOf == merged
            ? part
            : new GridPart(part) { MadeOnBodyId = bodyId, MadeOf = merged };
    }

    /// <summary>
    /// True when some kind has a positive cost and a positive, finite budget.
    /// </summary>
    public static bool SavedByBudget(MaterialBill cost, MaterialBill budget)
    {
        for (int index = 0; index < KindCount; index++)
        {
            var kind = (ResourceKind)index;
            if (cost[kind] > 0.0 && budget[kind] > 0.0 && !double.IsPositiveInfinity(budget[kind]))
                return true;
        }

        return false;
    }

    public static GridBlueprint Stamp(
        GridBlueprint blueprint,
        string? bodyId,
        MaterialBill budget,
        out MaterialBill left
    )
    {
        // Non-positive and NaN entries become 0, since !(x > 0) holds for NaN.
        left = Positive(budget);
        List<GridPart>? parts = null;
        Dictionary<string, TankTaper>? tapers =
            bodyId is null ? null : TankTaperResolver.Resolve(blueprint);
        for (int index = 0; index < blueprint.Parts.Count; index++)
        {
            GridPart part = blueprint.Parts[index];
            MadeOfKinds provenance = MadeOfKinds.None;
            if (bodyId is not null)
            {
                PartDef? definition = PartCatalog.Resolve(part);
                if (definition is not null)
                {
                    tapers!.TryGetValue(part.InstanceId, out TankTaper taper);
                    MaterialBill cost = MaterialCost.Launched(part, definition, taper);
                    provenance = Take(ref left, cost);
                }
            }

            // With nothing drawn the owner becomes null, so stamping with a null bodyId clears
            // provenance from every part.
            string? owner = provenance == MadeOfKinds.None ? null : bodyId;
            if (!string.Equals(part.MadeOnBodyId, owner, StringComparison.Ordinal) || part.MadeOf != provenance)
            {
                // Copy-on-write: the part list is cloned only on the first part that changes.
                parts ??= new List<GridPart>(blueprint.Parts);
                parts[index] = new GridPart(part) { MadeOnBodyId = owner, MadeOf = provenance };
            }
        }
        return parts is null ? blueprint : blueprint.With(parts: parts);
    }

    /// <summary>
    /// Same as the main overload but discards the leftover budget.
    /// </summary>
    public static GridBlueprint Stamp(
        GridBlueprint blueprint, string? bodyId, MaterialBill budget = default
    )
        => Stamp(blueprint, bodyId, budget, out _);

    public static void StampStores(Vessel craft, string? bodyId, MaterialBill left)
    {
        VersionedDictionary<string, IReadOnlyList<InventoryItem>> inventory = craft.State.InventoryByPart;
        if (inventory.Count == 0)
        {
            return;
        }

        left = Positive(left);
        var partIds = new List<string>(inventory.Keys);
        // Sorting part ids ordinally makes the budget drain in a stable order.
        partIds.Sort(StringComparer.Ordinal);
        List<(string PartId, IReadOnlyList<InventoryItem> Items)>? updates = null;
        foreach (string partId in partIds)
        {
            IReadOnlyList<InventoryItem> original = inventory[partId];
            InventoryItem[]? items = null;
            for (int index = 0; index < original.Count; index++)
            {
                if (PartCatalog.Resolve(original[index].Part) is not PartDef definition)
                {
                    continue;
                }

                // The cost covers the item's whole Count.
                MadeOfKinds provenance = Take(ref left, MaterialCost.Launched(original[index].Part, definition, null, true, original[index].Count));
                GridPart marked = Marked(original[index].Part, bodyId, provenance);
                if (!ReferenceEquals(marked, original[index].Part))
                {
                    items ??= original.ToArray();
                    items[index] = InventoryItem.Of(original[index].Id, marked, original[index].Count);
                }
            }

            if (items is not null)
            {
                (updates ??= new List<(string, IReadOnlyList<InventoryItem>)>()).Add((partId, items));
            }
        }

        if (updates is null)
        {
            return;
        }

        // Writes are deferred until every part has been scanned.
        foreach ((string partId, IReadOnlyList<InventoryItem> items) in updates)
        {
            inventory[partId] = items;
        }
    }

    /// <summary>
    /// Charges cost against left, kind by kind. For example, with 5 kg left and a cost of 8, the
    /// bit is set and left drops to 0. A next cost of 3 then sets no bit, since 0 is not above the
    /// epsilon.
    /// </summary>
    internal static MadeOfKinds Take(ref MaterialBill left, MaterialBill cost)
    {
        MadeOfKinds provenance = MadeOfKinds.None;
        for (int index = 0; index < KindCount; index++)
        {
            var kind = (ResourceKind)index;
            if (cost[kind] <= 0.0 || double.IsPositiveInfinity(left[kind])) continue;
            if (left[kind] > SavedEpsilonKg) provenance |= Bit(kind);
            left = left.With(kind, Math.Max(0.0, left[kind] - cost[kind]));
        }
        return provenance;
    }

    private static MaterialBill Positive(MaterialBill budget)
    {
        for (int index = 0; index < KindCount; index++)
        {
            var kind = (ResourceKind)index;
            if (!(budget[kind] > 0.0)) budget = budget.With(kind, 0.0);
        }
        return budget;
    }
}
