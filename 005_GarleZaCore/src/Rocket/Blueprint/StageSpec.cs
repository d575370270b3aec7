namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// One staging stage — one entry of a blueprint's stage queue.
/// </summary>
/// <remarks>
/// <see cref="PartIds"/> lists the stage's parts by instance id. Per-part actions are carried in
/// <see cref="Actions"/>, with <see cref="OffIds"/> and <see cref="ForceOnIds"/> as the off and
/// force-on sets <see cref="ActionFor"/> falls back to.
/// </remarks>
public sealed class StageSpec
{
    // Shared empty instances, so stages that author nothing allocate nothing.
    private static readonly IReadOnlyDictionary<string, StagedAction>
        NoActions = new Dictionary<string, StagedAction>();
    /// <summary>
    /// These shared sets are handed out to many stages and must stay empty. They are only exposed
    /// through IReadOnlySet.
    /// </summary>
    private static readonly HashSet<string> NoOff = new();
    private static readonly HashSet<string> NoForceOn = new();

    /// <summary>One AUTHORED action per part (<see cref="StagedAction"/>), keyed by instance id.</summary>
    public IReadOnlyDictionary<string, StagedAction> Actions { get; init; } = NoActions;

    /// <summary>Instance ids of the parts this stage lists.</summary>
    public IReadOnlyList<string> PartIds { get; init; } = Array.Empty<string>();

    /// <summary>Parts carried as forced off, by instance id (see <see cref="ActionFor"/>).</summary>
    public IReadOnlySet<string> OffIds { get; init; } = NoOff;

    /// <summary>Parts carried as forced on, by instance id (see <see cref="ActionFor"/>).</summary>
    public IReadOnlySet<string> ForceOnIds { get; init; } = NoForceOn;

    public StageSpec() { }

    public StageSpec(StageSpec source)
    {
        // These copy references, not contents; the new stage shares its collections with source.
        PartIds = source.PartIds;
        OffIds = source.OffIds;
        ForceOnIds = source.ForceOnIds;
        Actions = source.Actions;
        SasCalibration = source.SasCalibration;
    }

    /// <summary>Optional per-stage SAS calibration; <see langword="null"/> when none is authored.</summary>
    public double? SasCalibration { get; init; }

    /// <summary>Whether <see cref="PartIds"/> lists <paramref name="partId"/>.</summary>
    public bool Contains(string partId)
    {
        // A linear scan over the part list, so each call is O(n) in the stage's parts.
        foreach (var id in PartIds)
            if (id == partId) return true;
        return false;
    }

    /// <summary>The <see cref="OffIds"/> branch of <see cref="ActionFor"/>.</summary>
    public bool IsOff(string partId) => OffIds.Count > 0 && OffIds.Contains(partId);

    /// <summary>The <see cref="ForceOnIds"/> branch of <see cref="ActionFor"/> — see <see cref="IsOff"/>.</summary>
    public bool IsForceOn(string partId) => ForceOnIds.Count > 0 && ForceOnIds.Contains(partId);

    /// <summary>The action a part carries at this stage: an authored <see cref="Actions"/> entry first,
    /// else <see cref="StagedAction.ForceOff"/> for <see cref="OffIds"/>, else
    /// <see cref="StagedAction.ForceOn"/> for <see cref="ForceOnIds"/>, else <see cref="StagedAction.Toggle"/>.</summary>
    public StagedAction ActionFor(string partId)
    {
        // An authored action wins even when the id is also in OffIds or ForceOnIds.
        if (Actions.TryGetValue(partId, out var action))
            return action;
        // Off is checked before force-on, so an id in both sets reads as ForceOff.
        if (IsOff(partId))
            return StagedAction.ForceOff;
        return IsForceOn(partId) ? StagedAction.ForceOn : StagedAction.Toggle;
    }

    /// <summary>Splits <paramref name="source"/>'s carried actions over <paramref name="ids"/>: each
    /// listed part, its id mapped through <paramref name="idMap"/> first, that lands in
    /// <paramref name="ids"/> goes into the action map, the off set or the force-on set, by the same
    /// precedence as <see cref="ActionFor"/>; Toggle parts go into none.</summary>
    internal static (IReadOnlySet<string> Off, IReadOnlySet<string> ForceOn, IReadOnlyDictionary<string, StagedAction> SpecActions) ActionSubsets(
        StageSpec source, List<string> ids, IReadOnlyDictionary<string, string>? idMap = null)
    {
        HashSet<string>? off = null;
        HashSet<string>? forceOn = null;
        Dictionary<string, StagedAction>? specActions = null;
        foreach (var id in source.PartIds)
        {
            // Lookups in source use the original id, while the membership test and the output use
            // the mapped key. An id missing from idMap keeps itself.
            var key = idMap is not null && idMap.TryGetValue(id, out var mapped) ? mapped : id;
            // ids is a List, so this test is linear. Duplicate source ids map to the same key and
            // overwrite or re-add harmlessly.
            if (!ids.Contains(key))
                continue;
            // The same order as ActionFor: the action map, then off, then force-on. Toggle parts
            // land in no subset.
            if (source.Actions.TryGetValue(id, out var action))
                (specActions ??= new Dictionary<string, StagedAction>())[key] = action;
            else if (source.OffIds.Count > 0 && source.OffIds.Contains(id))
                (off ??= new HashSet<string>()).Add(key);
            else if (source.ForceOnIds.Count > 0 && source.ForceOnIds.Contains(id))
                (forceOn ??= new HashSet<string>()).Add(key);
        }
        // The empty sets are the shared statics — sparse rows (most of them) allocate nothing.
        return (off ?? NoOff, forceOn ?? NoForceOn, specActions ?? NoActions);
    }

    /// <summary>Just the off set of <see cref="ActionSubsets"/>.</summary>
    internal static IReadOnlySet<string> OffSubset(
        StageSpec source, List<string> ids, IReadOnlyDictionary<string, string>? idMap = null) =>
        ActionSubsets(source, ids, idMap).Off;
}
