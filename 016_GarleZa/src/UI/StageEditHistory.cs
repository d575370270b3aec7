using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

/// <summary>
/// Ctrl+Z/Ctrl+Y over the staged edits of the VAB's stage menu. Every commit point records one content
/// snapshot just before mutating. Dirty/save stays the editor's job.
/// </summary>
internal sealed class StageEditHistory
{
    public const int DefaultCapacity = 100;

    private readonly int _capacity;
    private readonly LinkedList<Snapshot> _undo = new();
    private readonly LinkedList<Snapshot> _redo = new();
    private bool _gestureActive;
    private bool _gestureRecorded;

    public StageEditHistory(int capacity = DefaultCapacity) =>
        _capacity = Math.Max(1, capacity);

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// An uninterrupted sweep — a stage-row drag/click/scroll — is ONE history step: the gesture
    /// records its first commit and stays silent until <see cref="EndGesture"/>.
    /// </summary>
    public void BeginGesture() { _gestureActive = true; _gestureRecorded = false; }
    public void EndGesture()
    {
        _gestureActive = false;
        _gestureRecorded = false;
    }

    /// <summary>
    /// Declares a history-visible state BEFORE it is committed. A gesture records its first commit
    /// once.
    /// </summary>
    public void Record(IReadOnlyList<StageSpec> stages, int? selectedIndex, int? pinnedIndex = null)
    {
        // Inside a gesture only the first Record counts, so undo returns to the state from before
        // the whole sweep.
        if (_gestureActive && _gestureRecorded) return;
        _undo.AddLast(new Snapshot(stages, selectedIndex, pinnedIndex));
        // The oldest step goes first: with capacity 100, the 101st record drops the earliest one.
        while (_undo.Count > _capacity)
            _undo.RemoveFirst();
        // A new edit forks history, so nothing undone earlier can be redone after it.
        _redo.Clear();
        if (_gestureActive) _gestureRecorded = true;
    }

    /// <summary>
    /// The snapshot to restore: <paramref name="current"/> is pushed for redo. The caller installs
    /// the returned stages and selection <i>without</i> re-recording.
    /// </summary>
    public Snapshot? Undo(IReadOnlyList<StageSpec> current, int? selectedIndex, int? pinnedIndex = null)
    {
        // Ending the gesture first makes the next edit after an undo or redo record its own step
        // instead of being swallowed by an open sweep.
        EndGesture();
        if (_undo.Count == 0) return null;
        // Undo and redo move one entry between the lists, and Record clears redo after trimming.
        // Together the lists never exceed the capacity, so no trim is needed here.
        _redo.AddLast(new Snapshot(current, selectedIndex, pinnedIndex));
        var restored = _undo.Last!.Value;
        _undo.RemoveLast();
        return restored;
    }

    public Snapshot? Redo(IReadOnlyList<StageSpec> current, int? selectedIndex, int? pinnedIndex = null)
    {
        EndGesture();
        if (_redo.Count == 0) return null;
        _undo.AddLast(new Snapshot(current, selectedIndex, pinnedIndex));
        var restored = _redo.Last!.Value;
        _redo.RemoveLast();
        return restored;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        EndGesture();
    }

    /// <summary>
    /// One captured state: stage contents fully copied, so later edits can never reach back into
    /// history. Selection and pin are restored alongside.
    /// </summary>
    internal sealed class Snapshot
    {
        private readonly List<StageSpec> _stages;

        internal Snapshot(IReadOnlyList<StageSpec> stages, int? selectedIndex, int? pinnedIndex)
        {
            _stages = Copy(stages);
            SelectedIndex = selectedIndex;
            PinnedIndex = pinnedIndex;
        }

        public IReadOnlyList<StageSpec> Stages => _stages;
        public int? SelectedIndex { get; }
        public int? PinnedIndex { get; }

        /// <summary>
        /// Stages exposes the stored specs themselves, so a caller that will edit them should
        /// install CopyStages. Each copy holds new StageSpec instances, which reference-matched
        /// rows treat as new stages.
        /// </summary>
        public List<StageSpec> CopyStages() => Copy(_stages);
    }

    public static bool ContentEquals(IReadOnlyList<StageSpec> a, IReadOnlyList<StageSpec> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!StageContentEquals(a[i], b[i])) return false;
        return true;
    }

    public static bool StageContentEquals(StageSpec a, StageSpec b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Equality here is calibration plus the part ids in order with each part's action. The off
        // and force-on sets are not compared.
        if (a.SasCalibration != b.SasCalibration) return false;
        var aIds = a.PartIds;
        var bIds = b.PartIds;
        if (aIds.Count != bIds.Count) return false;
        for (int i = 0; i < aIds.Count; i++)
        {
            if (aIds[i] != bIds[i]) return false;
            if (a.ActionFor(aIds[i]) != b.ActionFor(bIds[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Deep copy of the stage list: part ids, switch sets and actions are copied into new collections.
    /// </summary>
    private static List<StageSpec> Copy(IReadOnlyList<StageSpec> stages)
    {
        var copy = new List<StageSpec>(stages.Count);
        for (int i = 0; i < stages.Count; i++)
            copy.Add(new StageSpec
            {
                PartIds = new List<string>(stages[i].PartIds),
                OffIds = new HashSet<string>(stages[i].OffIds),
                ForceOnIds = new HashSet<string>(stages[i].ForceOnIds),
                Actions = new Dictionary<string, StagedAction>(stages[i].Actions),
                SasCalibration = stages[i].SasCalibration,
            });
        return copy;
    }

    /// <summary>
    /// The stages after a part-history step from <paramref name="fromIds"/> to <paramref name="toIds"/>:
    /// restores <paramref name="restored"/> when the rejoined parts account for the current stages, and
    /// drops stages emptied by the parts that left.
    /// </summary>
    public static List<StageSpec> AfterPartHistoryStep(IReadOnlyList<StageSpec> current,
        IReadOnlyList<StageSpec> restored, ICollection<string> fromIds, ICollection<string> toIds)
    {
        var restoredJoined = new HashSet<string>(toIds);
        // Example: going from {a, b} to {b, c} gives joined {c} and left {a}.
        restoredJoined.ExceptWith(fromIds);
        var restoredLeft = new HashSet<string>(fromIds);
        restoredLeft.ExceptWith(toIds);

        var result = new List<StageSpec>(current);
        // The snapshot's stages are taken back only when removing the rejoined parts from them
        // yields exactly the current stages. Otherwise the current edits stay.
        if (restoredJoined.Count > 0 &&
            ContentEquals(StageOps.DropEmptiedBy(restored, restoredJoined, fromIds), current))
            result = new List<StageSpec>(restored);
        return restoredLeft.Count == 0
            ? result
            : StageOps.DropEmptiedBy(result, restoredLeft, toIds);
    }
}
