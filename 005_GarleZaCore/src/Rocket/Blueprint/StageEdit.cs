using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// One change to a staging queue, as a pure value: the shared vocabulary that the staging popup and
/// the controller staging remote both speak, so the two run the SAME mutation instead of each
/// open-coding its own bookkeeping.
/// </summary>
/// <remarks>
/// <see cref="Apply"/> produces a complete new queue for every edit it accepts, or returns
/// <see langword="null"/> for a meaningless one, and never changes the queue it is given.
/// </remarks>
public readonly record struct StageEdit(
    StageEditKind Kind, int Index, string? PartId = null, StagedAction Action = StagedAction.Toggle)
{
    /// <summary>The highest stage index an edit may name; <see cref="IsWellFormed"/> refuses any
    /// higher one.</summary>
    public const int MaximumIndex = 4095;

    /// <summary>Insert an EMPTY stage directly above <paramref name="selectedIndex"/>. <see langword="null"/>
    /// (nothing selected) becomes <c>-1</c>, the "empty bottom" spelling.</summary>
    public static StageEdit InsertAbove(int? selectedIndex)
        => new(StageEditKind.Insert, selectedIndex ?? -1);

    public static StageEdit Delete(int index)
        => new(StageEditKind.Delete, index);

    /// <summary>Swap stages <paramref name="index"/> and <c>index + 1</c>.</summary>
    public static StageEdit SwapWithNext(int index)
        => new(StageEditKind.SwapWithNext, index);

    /// <summary>Discard every queue and regenerate from the blueprint — <see cref="StageOps.AutoGenerate"/>.</summary>
    public static StageEdit AutoGenerate()
        => new(StageEditKind.AutoGenerate, -1);

    /// <summary>Toggle ONE part at stage <paramref name="index"/>.</summary>
    public static StageEdit TogglePart(int index, string partId)
        => new(StageEditKind.TogglePart, index, partId);

    /// <summary>Apply an authored action to the part's group at stage <paramref name="index"/>
    /// (see <see cref="GroupOf"/>). <see cref="Apply"/> refuses an action the part does not support,
    /// and <see cref="StagedAction.Toggle"/>, <see cref="StagedAction.ForceOn"/> and
    /// <see cref="StagedAction.ForceOff"/> on a part that cannot cycle actions.</summary>
    public static StageEdit SetGroupAction(int index, string partId, StagedAction action)
        => new(StageEditKind.SetGroupAction, index, partId, action);

    /// <summary>Whether <see cref="Kind"/> names a part.</summary>
    public bool NeedsPart => Kind is StageEditKind.TogglePart or StageEditKind.SetGroupAction;

    /// <summary>Whether this edit is one <see cref="Apply"/> may let near a stage list: a defined kind
    /// and action, an index from <c>-1</c> to <see cref="MaximumIndex"/>, a part exactly when the kind
    /// wants one, and an action other than <see cref="StagedAction.Toggle"/> only on
    /// <see cref="StageEditKind.SetGroupAction"/>.</summary>
    public bool IsWellFormed =>
        Enum.IsDefined(Kind) && Enum.IsDefined(Action)
        && Index is >= -1 and <= MaximumIndex
        && NeedsPart == (PartId is not null)
        && (Kind is StageEditKind.SetGroupAction || Action == StagedAction.Toggle)
        // The two index conventions: Insert's -1 is the empty-bottom spelling; AutoGenerate's -1 is
        // its only index. Every OTHER edit indexes a stage, and -1 names none.
        && Kind switch
        {
            StageEditKind.Insert => true,
            StageEditKind.AutoGenerate => Index == -1,
            _ => Index >= 0,
        };

    /// <summary>Apply <see cref="Kind"/> against <paramref name="stages"/>, returning the new
    /// queue — or <see langword="null"/> when the edit is not well formed, there is no blueprint, the
    /// index is past the queue (every kind but Insert needs a stage to act on), the part is gone or
    /// not stageable for <see cref="TogglePart"/>, or the action is refused for
    /// <see cref="SetGroupAction"/>.</summary>
    /// <remarks>A <see langword="null"/> return leaves the caller's queue untouched.</remarks>
    public List<StageSpec>? Apply(IReadOnlyList<StageSpec> stages, GridBlueprint blueprint)
    {
        // Every later step relies on this check. Index is at least -1 and at most MaximumIndex,
        // and PartId is non-null for the part kinds, so the `PartId!` uses below hold.
        if (!IsWellFormed || blueprint is null)
            return null;
        switch (Kind)
        {
            case StageEditKind.Insert:
                // -1 goes back to null, the nothing-selected form InsertEmptyAbove takes. Insert
                // is the one kind with no bounds check here; any upper index is left to StageOps.
                return StageOps.InsertEmptyAbove(stages, Index < 0 ? null : Index).Stages;
            case StageEditKind.Delete:
                // IsWellFormed already rules out a negative Index for Delete, so only the upper
                // end is tested.
                if (Index >= stages.Count)
                    return null;
                // A copy, so the caller's list is never changed. The StageSpec entries themselves
                // are the same instances as in the input.
                var deleted = new List<StageSpec>(stages);
                deleted.RemoveAt(Index);
                return deleted;
            case StageEditKind.SwapWithNext:
                // Both Index and Index + 1 must exist: on a 3-stage queue, index 1 swaps with 2
                // and index 2 is refused. Index is at most MaximumIndex, so the + 1 cannot
                // overflow.
                if (Index + 1 >= stages.Count)
                    return null;
                var swapped = new List<StageSpec>(stages);
                (swapped[Index], swapped[Index + 1]) = (swapped[Index + 1], swapped[Index]);
                return swapped;
            case StageEditKind.AutoGenerate:
                // The given stages play no part; the result depends on the blueprint alone.
                return StageOps.AutoGenerate(blueprint);
            case StageEditKind.TogglePart:
                // Resolve the part BEFORE toggling: an unknown or unstageable part is refused.
                if (Index >= stages.Count || DefOf(blueprint, PartId!) is not { } toggled
                    || !StageOps.IsStageable(toggled))
                    return null;
                // The resolved definition is passed along, so TogglePart gets the same def that
                // passed IsStageable.
                return StageOps.TogglePart(stages, Index, PartId!, toggled);
            case StageEditKind.SetGroupAction:
                if (Index >= stages.Count)
                    return null;
                // Both the membership test and the group come from this stage as it was before the
                // edit.
                var stage = stages[Index];
                // The part must exist, sit in this stage and support the action; Toggle, ForceOn and
                // ForceOff also need a part that can cycle actions.
                if (blueprint.ByInstanceId(PartId!) is not { } part
                    || !stage.Contains(PartId!) || DefOf(blueprint, PartId!) is not { } actedOn
                    || !StageOps.SupportsAction(actedOn, part, Action)
                    || (Action is StagedAction.Toggle or StagedAction.ForceOn or StagedAction.ForceOff
                        && !StageOps.CanCycleAction(actedOn, part)))
                    return null;
                // The group always contains PartId itself, because the part resolved just above
                // and carries its own action.
                return StageOps.SetPartsAction(
                    stages, Index, GroupOf(stage, blueprint, PartId!), Action);
            default:
                // A kind with no case here is refused rather than given a default behaviour.
                return null;
        }
    }

    /// <summary>The parts a group action acts on: every part in <paramref name="stage"/> that carries
    /// the same action as <paramref name="partId"/> and resolves to the same part definition — the
    /// part itself included. Empty when <paramref name="partId"/> does not resolve.</summary>
    public static List<string> GroupOf(StageSpec stage, GridBlueprint blueprint, string partId)
    {
        var group = new List<string>();
        // An unresolved part yields an empty group, not a group of unresolved parts.
        if (DefOf(blueprint, partId) is not { } def)
            return group;
        // The group shares this one action, so a group edit never merges parts that carry
        // different actions.
        var action = stage.ActionFor(partId);
        foreach (var id in stage.PartIds)
            if (stage.ActionFor(id) == action && DefOf(blueprint, id) is { } other && other.Id == def.Id)
                group.Add(id);
        return group;
    }

    /// <summary>
    /// Null both when the instance id is absent from the blueprint and when the catalog cannot
    /// resolve the part.
    /// </summary>
    private static PartDef? DefOf(GridBlueprint blueprint, string partId) =>
        blueprint.ByInstanceId(partId) is { } part ? PartCatalog.Resolve(part) : null;
}
