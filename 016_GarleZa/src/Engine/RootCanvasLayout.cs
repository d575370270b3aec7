using System.Runtime.InteropServices;

namespace GarleZa.Engine;

/// <summary>Which root canvas holds each lifted range and each run after it. On a relayout a canvas keeps
/// the range it already had where possible, so unchanged ranges need no repaint.</summary>
internal sealed partial class RootCanvasLayout
{
    // The scratch lives on the instance so the per frame path never allocates; the arrays only grow.
    private List<Range> _ranges = [];
    private List<Range> _previous = [];
    /// <summary>
    /// Slot to canvas maps. The old copies let a relayout permute them without reading values it
    /// has already overwritten.
    /// </summary>
    private int[] _liftedAt = Array.Empty<int>(), _runAt = Array.Empty<int>(), _oldLiftedAt = Array.Empty<int>(), _oldRunAt = Array.Empty<int>();
    private Range[] _liftedPaints = Array.Empty<Range>(), _runPaints = Array.Empty<Range>();
    private bool[] _liftedChanged = Array.Empty<bool>();
    /// <summary>
    /// Canvas holding each item, or -1, for the first _itemCount items.
    /// </summary>
    private int[] _liftedOfItem = Array.Empty<int>();
    private int[] _liftedPlan = Array.Empty<int>(), _runPlan = Array.Empty<int>();
    private bool[] _repaintLifted = Array.Empty<bool>(), _repaintRun = Array.Empty<bool>();
    private bool[] _moveLifted = Array.Empty<bool>(), _moveRun = Array.Empty<bool>();
    private bool[] _liftedTaken = Array.Empty<bool>(), _runTaken = Array.Empty<bool>();
    private int[] _position = Array.Empty<int>(), _tail = Array.Empty<int>(), _before = Array.Empty<int>();
    private int _itemCount;
    /// <summary>Canvases the caller said it has, which may exceed what the ranges reach.</summary>
    internal int Canvases { get; private set; }
    /// <summary>How many lifted ranges there are.</summary>
    internal int SlotsUsed => _ranges.Count;
    /// <summary>Index of the first lifted item, or the item count when none is lifted.</summary>
    internal int HeadEnd { get; private set; }
    /// <summary>The current lifted ranges.</summary>
    internal ReadOnlySpan<Range> Ranges => CollectionsMarshal.AsSpan(_ranges);
    internal int LiftedCanvasAt(int slot) => _liftedAt[slot];
    internal int RunCanvasAt(int slot) => _runAt[slot];
    internal Range LiftedPaints(int canvas) => _liftedPaints[canvas];
    internal Range RunPaints(int canvas) => _runPaints[canvas];
    internal bool RepaintLifted(int slot) => _repaintLifted[slot];
    internal bool RepaintRun(int slot) => _repaintRun[slot];
    internal bool MoveLifted(int slot) => _moveLifted[slot];
    internal bool MoveRun(int slot) => _moveRun[slot];
    /// <summary>Which canvas the item at <paramref name="item"/> is lifted onto; -1 if none.</summary>
    internal int LiftedCanvasOfItem(int item)
        => (uint)item < (uint)_itemCount ? _liftedOfItem[item] : -1;
    /// <summary>Identity order on every canvas, nobody lifted; the state the renderer has just cleared to.</summary>
    internal void Reset(int canvases)
    {
        Canvases = canvases;
        Grow(ref _liftedAt, canvases); Grow(ref _runAt, canvases);
        Grow(ref _oldLiftedAt, canvases); Grow(ref _oldRunAt, canvases);
        Grow(ref _liftedPaints, canvases); Grow(ref _runPaints, canvases);
        Grow(ref _liftedChanged, canvases);
        Grow(ref _liftedPlan, canvases); Grow(ref _runPlan, canvases);
        Grow(ref _repaintLifted, canvases); Grow(ref _repaintRun, canvases);
        Grow(ref _moveLifted, canvases); Grow(ref _moveRun, canvases);
        // Identity mapping: slot i is drawn on canvas i.
        for (int i = 0; i < canvases; i++)
        {
            _liftedAt[i] = i; _runAt[i] = i;
            _liftedPaints[i] = default; _runPaints[i] = default;
        }
        _ranges.Clear();
        _itemCount = 0;
        HeadEnd = 0;
    }
    internal void Rebuild<T>(List<T> items) where T : struct, IItem
    {
        HeadEnd = Cut(items, Canvases, _ranges);
        _itemCount = items.Count;
        Grow(ref _liftedOfItem, _itemCount);
        // Only the live prefix is reset, because the array may be longer than the list.
        Array.Fill(_liftedOfItem, -1, 0, _itemCount);
        ReadOnlySpan<Range> lifted = Ranges;
        for (int i = 0; i < Canvases; i++)
        {
            // Slots past the last range paint nothing.
            Range range = i < lifted.Length ? lifted[i] : default;
            _liftedPaints[_liftedAt[i]] = range;
            _runPaints[_runAt[i]] = i < lifted.Length ? RunAfter(lifted, i, _itemCount) : default;
            for (int j = range.From; j < range.To; j++)
                _liftedOfItem[j] = _liftedAt[i];
        }
    }
    /// <summary>Makes the ranges match <paramref name="items"/>' flags, keeping as many canvases as it
    /// can hold what they held. Swaps the current and previous range lists rather than copying one, so it
    /// allocates nothing. Returns whether the head is unchanged.</summary>
    internal bool Relayout<T>(List<T> items) where T : struct, IItem
    {
        // _liftedOfItem is indexed by item, so the count has to match the one it was built with.
        if (items.Count != _itemCount)
            throw new InvalidOperationException("A relayout needs the list it was built from.");
        (_ranges, _previous) = (_previous, _ranges);
        HeadEnd = Cut(items, Canvases, _ranges);
        ReadOnlySpan<Range> oldLifted = CollectionsMarshal.AsSpan(_previous), newLifted = Ranges;
        bool headUnchanged = Plan(oldLifted, newLifted, _itemCount, Canvases,
            _liftedPlan, _runPlan, _repaintLifted, _repaintRun, _moveLifted, _moveRun);
        // Snapshots are taken because the loop below reads old mappings while it writes new ones.
        Array.Copy(_liftedAt, _oldLiftedAt, Canvases);
        Array.Copy(_runAt, _oldRunAt, Canvases);
        for (int i = 0; i < Canvases; i++)
        {
            // Plan values are old slot indices, and they are turned into real canvases through the
            // old mapping.
            _liftedAt[i] = _oldLiftedAt[_liftedPlan[i]];
            _runAt[i] = _oldRunAt[_runPlan[i]];
        }
        for (int i = 0; i < Canvases; i++)
        {
            int canvas = _liftedAt[i];
            Range now = i < newLifted.Length ? newLifted[i] : default;
            Range was = _liftedPaints[canvas];
            _liftedChanged[canvas] = was != now;
            // A changed range's old items no longer belong to this canvas; this has to be read before the
            // paints move.
            if (_liftedChanged[canvas])
                for (int j = was.From; j < was.To; j++)
                    if (_liftedOfItem[j] == canvas) _liftedOfItem[j] = -1;
        }
        // This is a separate pass so every stale entry is cleared first. Otherwise an item moving
        // between canvases could be reset to -1 after its new canvas claimed it.
        for (int i = 0; i < Canvases; i++)
        {
            int canvas = _liftedAt[i];
            _runPaints[_runAt[i]] = i < newLifted.Length ? RunAfter(newLifted, i, _itemCount) : default;
            // An unchanged canvas keeps its paint and its _liftedOfItem entries.
            if (!_liftedChanged[canvas]) continue;
            Range now = i < newLifted.Length ? newLifted[i] : default;
            _liftedPaints[canvas] = now;
            for (int j = now.From; j < now.To; j++) _liftedOfItem[j] = canvas;
        }
        return headUnchanged;
    }
    private static void Grow<T>(ref T[] array, int count)
    {
        // Contents are not kept, so callers refill whatever they read.
        if (array.Length < count) array = new T[Math.Max(count, array.Length * 2)];
    }
    /// <summary>Cuts the items into at most <paramref name="canvases"/> lifted ranges and updates each
    /// item's <see cref="IItem.Lifted"/> flag. Doors take the following item with them, and a gimbal part
    /// takes the gimbal parts after it that also want lifting. Returns the index of the first lifted item,
    /// or the item count when none is.</summary>
    internal static int Cut<T>(List<T> items, int canvases, List<Range> lifted) where T : struct, IItem
    {
        lifted.Clear();
        int headEnd = items.Count;
        // One past the last lifted item, so a run only begins outside another.
        int free = 0;
        for (int i = 0; i < items.Count; i++)
        {
            T item = items[i];
            // Lifting stops once every canvas is used, and an item inside an earlier range cannot
            // start a new one.
            bool want = item.LiftWanted && lifted.Count < canvases && i >= free;
            // Kept in step with what is wanted wherever this clears, so what is drawn and what reads are
            // the one list.
            if (item.Lifted != want) { item.Lifted = want; items[i] = item; }
            if (!want) continue;
            if (lifted.Count == 0) headEnd = i;
            int end = i + 1;
            if (item.Kind == ItemKind.Doors)
                end = Math.Min(items.Count, i + 2);
            else if (item.Kind == ItemKind.GimbalPart)
                while (end < items.Count && items[end] is { Kind: ItemKind.GimbalPart, LiftWanted: true })
                    end++;
            free = end;
            // Ranges come out ascending and never overlap.
            lifted.Add(new Range(i, end));
        }
        return headEnd;
    }
    /// <summary>Which canvas each new lifted range and each new run goes to, which of them need a
    /// repaint, and which have to move. Ranges matched to an old one keep its canvas; the rest take the
    /// free canvases in order. Returns whether the head is unchanged.</summary>
    internal bool Plan(
        ReadOnlySpan<Range> oldLifted, ReadOnlySpan<Range> newLifted,
        int itemCount, int canvases,
        Span<int> liftedCanvas, Span<int> runCanvas,
        Span<bool> repaintLifted, Span<bool> repaintRun,
        Span<bool> moveLifted, Span<bool> moveRun)
    {
        // Every slot indexes canvas-sized spans.
        if (oldLifted.Length > canvases || newLifted.Length > canvases)
            throw new ArgumentException("More lifted ranges than canvases.");
        Match(oldLifted, newLifted, itemCount, liftedCanvas, runCanvas);
        // Every range not carried over is going to be painted, which earns it a canvas; the rest wear what
        // they wore.
        if (_liftedTaken.Length < canvases) { _liftedTaken = new bool[canvases]; _runTaken = new bool[canvases]; }
        Array.Clear(_liftedTaken, 0, canvases);
        Array.Clear(_runTaken, 0, canvases);
        for (int i = 0; i < newLifted.Length; i++)
        {
            // A negative entry marks a range with no canvas carried over.
            if (liftedCanvas[i] >= 0) _liftedTaken[liftedCanvas[i]] = true;
            if (runCanvas[i] >= 0) _runTaken[runCanvas[i]] = true;
        }
        // Slots past the new ranges still take a canvas, so every canvas is assigned to exactly
        // one slot.
        for (int i = 0, nextLifted = 0, nextRun = 0; i < canvases; i++)
        {
            bool exists = i < newLifted.Length;
            if (exists && liftedCanvas[i] >= 0)
            {
                repaintLifted[i] = false;
            }
            else
            {
                while (_liftedTaken[nextLifted]) nextLifted++;
                _liftedTaken[nextLifted] = true;
                liftedCanvas[i] = nextLifted;
                // A canvas needs painting if it gets a new range, or if it held an old range that
                // now has to be cleared.
                repaintLifted[i] = exists || nextLifted < oldLifted.Length;
            }
            if (exists && runCanvas[i] >= 0)
            {
                repaintRun[i] = false;
                continue;
            }
            while (_runTaken[nextRun]) nextRun++;
            _runTaken[nextRun] = true;
            runCanvas[i] = nextRun;
            bool previous = nextRun < oldLifted.Length && !RunAfter(oldLifted, nextRun, itemCount).IsEmpty;
            bool next = exists && !RunAfter(newLifted, i, itemCount).IsEmpty;
            // If both the old and the new run are empty, nothing needs painting.
            repaintRun[i] = previous || next;
        }
        PlanMoves(canvases, liftedCanvas, runCanvas, moveLifted, moveRun);
        return Head(oldLifted, itemCount) == Head(newLifted, itemCount);
    }
    /// <summary>Marks which canvases have to move: everything except those along a longest increasing
    /// subsequence of the assigned positions, found by patience sorting.</summary>
    private void PlanMoves(
        int canvases, Span<int> liftedCanvas, Span<int> runCanvas,
        Span<bool> moveLifted, Span<bool> moveRun)
    {
        // Positions interleave each slot's lifted and run canvas, doubled, so one number orders both.
        int count = 2 * canvases;
        if (_position.Length < count) { _position = new int[count]; _tail = new int[count]; _before = new int[count]; }
        for (int i = 0; i < canvases; i++)
        {
            // Lifted positions are even and run positions are odd, e.g. liftedCanvas [1, 0] and
            // runCanvas [0, 1] give [2, 1, 0, 3].
            _position[2 * i] = 2 * liftedCanvas[i];
            _position[2 * i + 1] = 2 * runCanvas[i] + 1;
        }
        // Patience sorting in place, a pile is the prefix of _tail below, whose last member is the one the
        // pile stands on.
        int piles = 0;
        for (int i = 0; i < count; i++)
        {
            int low = 0, high = piles;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                // The comparison is strict, so the subsequence strictly increases.
                if (_position[_tail[mid]] < _position[i]) low = mid + 1; else high = mid;
            }
            // A back-link to the tail of the pile to the left, used to rebuild the subsequence.
            _before[i] = low > 0 ? _tail[low - 1] : -1;
            _tail[low] = i;
            if (low == piles) piles++;
        }
        moveLifted.Slice(0, canvases).Fill(true);
        moveRun.Slice(0, canvases).Fill(true);
        // Walking back from the last pile gives one longest subsequence. For [2, 1, 0, 3] it keeps
        // positions 0 and 3, so only slot 1's canvases stay put.
        for (int link = piles > 0 ? _tail[piles - 1] : -1; link >= 0; link = _before[link])
            if ((link & 1) == 0) moveLifted[link >> 1] = false; else moveRun[link >> 1] = false;
    }
    /// <summary>A half-open span of item indices.</summary>
    internal readonly record struct Range(int From, int To)
    {
        /// <summary>
        /// A reversed range also counts as empty.
        /// </summary>
        public bool IsEmpty => To <= From;
    }
    /// <summary>Which cutting rule applies to an item.</summary>
    internal enum ItemKind : byte { Static, Part, GimbalPart, Doors, Scorch }
    /// <summary>What the layout reads and records, so the renderer's item stays in the renderer.</summary>
    internal interface IItem
    {
        ItemKind Kind { get; }
        /// <summary>Whether the item asks to be lifted, before Cut caps how many at once.</summary>
        bool LiftWanted { get; }
        bool Lifted { get; set; }
    }
}
