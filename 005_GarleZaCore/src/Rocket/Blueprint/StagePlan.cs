using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The blueprint's predicted stage sequence: which parts each separator's firing drops.
/// </summary>
/// <remarks>
/// The sweep cuts lowest-first: among live parts whose <see cref="PartDef.ActsAsSeparator"/> is true,
/// the lowest fires next and the parts it orphans drop; whatever is still live after the last
/// separator forms the final stage.
/// </remarks>
public static class StagePlan
{
    /// <summary>The plan, memoized per blueprint.</summary>
    private static readonly BlueprintMemo<IReadOnlyList<Stage>> Cache = new(Compute);

    /// <summary>The cut graph behind <see cref="DroppedSetForSeparator"/>, memoized per blueprint.</summary>
    private static readonly BlueprintMemo<SeparatorCutGraph> CutGraphs = new(b => SeparatorCutGraph.Build(b));

    /// <summary>One staging stage of the prediction.</summary>
    public sealed class Stage
    {
        /// <summary>0-based position in the plan.</summary>
        public required int Index { get; init; }

        /// <summary>The separator that fires this stage, or <see langword="null"/> for the final stage.</summary>
        public required string? SeparatorId { get; init; }

        /// <summary>Instance ids that drop when this stage's separator fires; empty for the final stage.</summary>
        public required IReadOnlyList<string> DroppedPartIds { get; init; }

        /// <summary>The engines among <see cref="DroppedPartIds"/> (for the final stage, among the parts
        /// still live), launch escape engines excluded.</summary>
        public required IReadOnlyList<string> EngineIds { get; init; }

        /// <summary>
        /// Only the last stage Compute adds has no separator.
        /// </summary>
        public bool IsFinal => SeparatorId == null;
    }

    /// <summary>Plans the blueprint's staging — a memo over <see cref="Compute"/>.</summary>
    public static IReadOnlyList<Stage> Of(GridBlueprint blueprint) => Cache.Get(blueprint);

    /// <summary>The cut sweep <see cref="Of"/> memoizes.</summary>
    private static IReadOnlyList<Stage> Compute(GridBlueprint blueprint)
    {
        // An empty blueprint has no stages at all, not even a final one.
        if (blueprint.Parts.Count == 0)
            return Array.Empty<Stage>();

        var live = new HashSet<string>(blueprint.Parts.Select(p => p.InstanceId));
        var stages = new List<Stage>();
        var index = 0;

        // Stops once no live part acts as a separator; separators that already dropped or were
        // retired no longer count.
        while (LowestSeparatorIn(blueprint, live) is { } separatorId)
        {
            var dropped = DroppedSetForSeparator(blueprint, live, separatorId);
            // Both the empty check and the removal below depend on the live set as it stands now.
            // A separator removed earlier changes what a later one orphans.
            if (dropped.Count == 0)
            {
                // A separator that drops nothing makes no stage; retiring it keeps the loop finite.
                live.Remove(separatorId);
                continue;
            }
            // index advances only for stages that drop something, so stage indices stay contiguous
            // from 0.
            stages.Add(new Stage
            {
                Index = index++,
                SeparatorId = separatorId,
                DroppedPartIds = dropped.ToArray(),
                EngineIds = dropped.Where(id => IsEngine(blueprint, id)).ToArray(),
            });
            foreach (var id in dropped)
                live.Remove(id);
        }

        // If the separators dropped every part, the plan ends without a final stage.
        if (live.Count > 0)
            stages.Add(new Stage
            {
                Index = index,
                SeparatorId = null,
                DroppedPartIds = Array.Empty<string>(),
                EngineIds = live.Where(id => IsEngine(blueprint, id)).ToArray(),
            });

        // The result is memoized per blueprint, so it is returned as an array rather than the list
        // being built.
        return stages.ToArray();
    }

    /// <summary>The live separator nearest the base: the smallest craft Y wins.</summary>
    private static string? LowestSeparatorIn(GridBlueprint blueprint, HashSet<string> live)
    {
        string? lowest = null;
        // Starting at infinity lets the first separator found win. The strict < keeps the earliest
        // in blueprint.Parts order on a tie in craft Y.
        var lowestY = double.PositiveInfinity;
        foreach (var part in blueprint.Parts)
        {
            if (!live.Contains(part.InstanceId)
                || PartCatalog.Resolve(part) is not { } def
                || !def.ActsAsSeparator)
                continue;
            var y = PartFrames.CraftY(blueprint, part);
            if (y < lowestY)
            {
                lowestY = y;
                lowest = part.InstanceId;
            }
        }
        return lowest;
    }

    /// <summary>
    /// The live parts a separator's firing orphans.
    /// </summary>
    /// <remarks>
    /// Delegates to <see cref="SeparatorCutGraph"/>, built once per blueprint (see <see cref="CutGraphs"/>).
    /// </remarks>
    internal static HashSet<string> DroppedSetForSeparator(
        GridBlueprint blueprint, HashSet<string> live, string separatorId) =>
        CutGraphs.Get(blueprint).Dropped(live, separatorId);

    /// <summary>The partition-based drop set: the structure is split with every bond of the
    /// co-firing separators cut, and every live piece except the one holding a command part drops.</summary>
    internal static HashSet<string> DroppedSetForSeparatorByPartition(
        GridBlueprint blueprint, HashSet<string> live, string separatorId)
    {
        // Bodies are bonded only where neither side belongs to the separators that fire together.
        var fired = SeparatorCoFire.GroupFor(blueprint, separatorId);
        // The predicate ignores every argument except the two parts. A bond touching any co-firing
        // separator is cut, so the separators end up outside every piece that holds other parts.
        var bodies = StructurePartition.Partition(blueprint,
            (a, _, _, b, _, _, _) => !fired.Contains(a.InstanceId) && !fired.Contains(b.InstanceId));
        var pieces = bodies
            .Select(g => g.Where(live.Contains).ToHashSet())
            .Where(g => g.Count > 0).ToList();
        // Zero or one live piece means the firing split nothing.
        if (pieces.Count <= 1)
            return new HashSet<string>();

        // The first piece holding a command part survives the separator.
        HashSet<string>? main = null;
        // Pieces are taken in the order Partition returns them. With two command-bearing pieces,
        // only the first survives.
        foreach (var piece in pieces)
            if (piece.Any(id => IsCategory(blueprint, id, PartCategory.Command)))
            {
                main = piece;
                break;
            }
        if (main == null)
            return new HashSet<string>(); // no command in any piece — nothing drops

        var dropped = new HashSet<string>();
        foreach (var piece in pieces)
            if (!ReferenceEquals(piece, main))
                foreach (var id in piece) dropped.Add(id);
        return dropped;
    }

    private static bool IsEngine(GridBlueprint blueprint, string id)
    {
        if (blueprint.ByInstanceId(id) is not { } part
            || PartCatalog.Resolve(part) is not { } def)
            return false;
        // Requires an engine and no launch escape, so escape engines never appear in EngineIds.
        return def.Engine != null && def.LaunchEscape == null;
    }

    private static bool IsCategory(GridBlueprint blueprint, string id, PartCategory category) =>
        blueprint.ByInstanceId(id) is { } part
        && PartCatalog.Resolve(part) is { } def
        && def.Category == category;
}
