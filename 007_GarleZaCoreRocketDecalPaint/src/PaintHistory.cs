using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Undo/redo for paint. Each entry stores the contents of the tiles one user action
/// touched, packed with <see cref="TileCodec"/>, within a byte budget. Applying an
/// entry swaps each tile's buffer with the stored one through
/// <see cref="PaintTile.Swap"/>, and the displaced buffers become the entry's new
/// contents, so the same entry serves both undo and redo.
/// </summary>
public sealed class PaintHistory
{
    /// <summary>
    /// 96 MiB, which is 100,663,296 bytes.
    /// </summary>
    public const long DefaultByteBudget = 96L * 1024 * 1024;

    private sealed class Entry
    {
        /// <summary>
        /// A null Packed means the tile is absent in the stored state. Apply deletes the tile for
        /// such an entry, and it re-creates the null when a tile did not exist before.
        /// </summary>
        public readonly List<(int TileX, int TileY, byte[]? Packed)> Tiles = new();
        /// <summary>
        /// Bytes is the sum of packed lengths only; null entries cost nothing.
        /// </summary>
        public long Bytes;
        public string? Label;
    }

    private Entry? _open;
    /// <summary>
    /// Once this is set, recording is skipped for the rest of the step and Commit wipes the whole
    /// history.
    /// </summary>
    private bool _openOversized;
    private readonly List<Entry> _undo = new();
    private readonly List<Entry> _redo = new();
    private readonly List<(int TileX, int TileY)> _lastTouched = new();

    public PaintHistory(long byteBudget = DefaultByteBudget)
    {
        // The budget never drops below the size of one raw tile.
        ByteBudget = System.Math.Max(PaintTile.ByteLength, byteBudget);
    }

    public long ByteBudget { get; }
    public long UsedBytes { get; private set; }
    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsRecording => _open != null;

    /// <summary>Tiles changed by the last Undo/Redo, in application order — the caller
    /// invalidates exactly these instead of the whole canvas.</summary>
    public IReadOnlyList<(int TileX, int TileY)> LastTouched => _lastTouched;

    /// <summary>True when the most recent <see cref="Commit"/> discarded the entire undo
    /// history because the step being committed outgrew the byte budget.</summary>
    public bool LastStepDropped { get; private set; }

    /// <summary>Start capturing a new undo step, committing any step still open.</summary>
    public void Begin(string? label = null)
    {
        // A sweep that somehow fails to Commit must not silently keep appending
        // into the previous step: close it first so steps stay one-per-commit.
        if (_open != null) Commit();
        _open = new Entry { Label = label };
        _openOversized = false;
    }

    /// <summary>
    /// Record a tile's pre-edit pixels the first time each tile is touched in the
    /// current step. Call BEFORE mutating the tile. If no step is open, one begins.
    /// </summary>
    public void RecordBefore(PaintTile tile)
    {
        if (_open == null) Begin();
        var step = _open!;
        // A step that already outgrew the budget cannot be committed, so stop
        // packing snapshots that would only be thrown away.
        if (_openOversized) return;
        // Only the first touch is kept, because a later call would capture pixels this step has
        // already edited.
        foreach (var e in step.Tiles)
            if (e.TileX == tile.TileX && e.TileY == tile.TileY) return;

        // The budget counts packed length, not the raw 262,144 bytes.
        var packed = TileCodec.Encode(tile.Pixels);
        step.Tiles.Add((tile.TileX, tile.TileY, packed));
        step.Bytes += packed.Length;
        // A single step that outgrows the budget can never be kept; detect it while
        // recording and release what was packed so far.
        if (step.Bytes > ByteBudget)
        {
            _openOversized = true;
            // Clearing drops the packed snapshots. The step stays open so edits can continue; only
            // its undo is lost.
            step.Tiles.Clear();
            step.Bytes = 0;
        }
    }

    /// <summary>
    /// Record several tiles' pre-edit state at once. Equivalent to calling
    /// <see cref="RecordBefore"/> for each, but from 8 tiles on the packing runs in
    /// parallel. First touch only, <c>Bytes</c> accumulates, and an oversized step is
    /// dropped the same way.
    /// </summary>
    public void RecordBeforeBatch(IReadOnlyList<PaintTile> tiles)
    {
        if (tiles.Count == 0) return;
        if (_open == null) Begin();
        var step = _open!;
        if (_openOversized) return;

        // Every tile is packed up front, including duplicates that are skipped below. Each
        // parallel iteration writes only its own slot.
        var packed = new byte[tiles.Count][];
        if (tiles.Count >= 8)
            Parallel.For(0, tiles.Count, i => packed[i] = TileCodec.Encode(tiles[i].Pixels));
        else
            for (int i = 0; i < tiles.Count; i++) packed[i] = TileCodec.Encode(tiles[i].Pixels);

        // Merging runs serially in input order, so the first-touch rule and the budget check
        // behave as in RecordBefore.
        for (int i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            bool seen = false;
            foreach (var e in step.Tiles)
                if (e.TileX == t.TileX && e.TileY == t.TileY) { seen = true; break; }
            if (seen) continue;
            step.Tiles.Add((t.TileX, t.TileY, packed[i]));
            step.Bytes += packed[i].Length;
            if (step.Bytes > ByteBudget)
            {
                _openOversized = true;
                step.Tiles.Clear();
                step.Bytes = 0;
                return;
            }
        }
    }

    /// <summary>
    /// Record a tile a step CREATED (it didn't exist before). Undo deletes it;
    /// redo restores it.
    /// </summary>
    public void RecordCreated(int tileX, int tileY)
    {
        if (_open == null) Begin();
        var step = _open!;
        // If RecordBefore already recorded this tile, the created marker is ignored, so new tiles
        // must be recorded as created before any RecordBefore for them.
        foreach (var e in step.Tiles)
            if (e.TileX == tileX && e.TileY == tileY) return;
        step.Tiles.Add((tileX, tileY, null));
    }

    /// <summary>
    /// Close the open step. A step with no tiles recorded is discarded and false is
    /// returned. A new edit clears the redo stack, and exceeding the byte budget evicts
    /// the oldest steps. A step that outgrew the budget by itself clears the whole
    /// history instead and sets <see cref="LastStepDropped"/>.
    /// </summary>
    public bool Commit()
    {
        var step = _open;
        _open = null;
        // The whole undo and redo history is cleared. Commit still returns true although no step
        // was added.
        if (_openOversized)
        {
            _openOversized = false;
            Clear();
            LastStepDropped = true;
            return true;
        }
        LastStepDropped = false;
        // An empty step is discarded before redo is cleared, so a no-op action keeps redo
        // available.
        if (step == null || step.Tiles.Count == 0) return false;

        // Redo entries' bytes are removed first, so UsedBytes stays the sum of the entries still
        // held.
        foreach (var old in _redo) UsedBytes -= old.Bytes;
        _redo.Clear();

        _undo.Add(step);
        UsedBytes += step.Bytes;
        Evict();
        return true;
    }

    /// <summary>Drop the in-progress step without recording it (e.g. aborted sweep).</summary>
    public void CancelOpen()
    {
        _open = null;
        _openOversized = false;
    }

    /// <summary>Restore the most recent step's pre-edit tiles. An open step is committed first.</summary>
    public bool Undo(PaintCanvas canvas)
    {
        // Any in-progress edit is committed first, so it is what gets undone.
        if (_open != null) Commit();
        if (_undo.Count == 0) return false;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The reverse step becomes the redo entry: same tile set, pre- and
        // post-state swapped.
        Apply(canvas, step);
        _redo.Add(step);
        return true;
    }

    /// <summary>Re-apply the most recently undone step.</summary>
    public bool Redo(PaintCanvas canvas)
    {
        // Any in-progress edit is committed first; a non-empty one clears redo.
        if (_open != null) Commit();
        if (_redo.Count == 0) return false;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Apply(canvas, step);
        _undo.Add(step);
        return true;
    }

    /// <summary>
    /// Swap the stored state into the live canvas and turn <paramref name="e"/> into its
    /// own inverse: the buffers the canvas held are packed back into the entry.
    /// </summary>
    private void Apply(PaintCanvas canvas, Entry e)
    {
        // The entry's bytes are removed now and re-added at the end from the re-packed buffers,
        // because the two directions pack to different sizes.
        UsedBytes -= e.Bytes;
        e.Bytes = 0;
        _lastTouched.Clear();
        int n = e.Tiles.Count;
        // Decode and re-pack run across cores from 8 tiles on; the canvas edits stay serial.
        var decoded = new byte[n][];
        var displaced = new byte[n][];
        var live = new PaintTile[n];
        // Every stored tile is decoded before any swap, so the canvas is changed only in the
        // serial loop.
        if (n >= 8)
            Parallel.For(0, n, i => { var p = e.Tiles[i].Packed; if (p != null) decoded[i] = TileCodec.Decode(p, PaintTile.ByteLength); });
        else
            for (int i = 0; i < n; i++) { var p = e.Tiles[i].Packed; if (p != null) decoded[i] = TileCodec.Decode(p, PaintTile.ByteLength); }
        for (int i = 0; i < n; i++)
        {
            var (tx, ty, packed) = e.Tiles[i];
            _lastTouched.Add((tx, ty));
            var tile = canvas.TryGetTile(tx, ty);
            if (packed == null)
            {
                // The step CREATED this tile: remove it and keep its pixels so the
                // reverse step can bring it back.
                if (tile != null)
                {
                    displaced[i] = tile.Pixels;
                    canvas.RemoveTile(tx, ty);
                }
                continue;
            }
            bool existed = tile != null;
            // The tile is created to receive the stored pixels. Its fresh buffer is not kept, so
            // Packed becomes null and the reverse step will delete the tile.
            tile ??= canvas.GetOrCreateTile(tx, ty);
            // Swap throws when the decoded buffer is not ByteLength long.
            var buf = tile.Swap(decoded[i]); // tile gets our bytes; buf is its old self
            if (existed) displaced[i] = buf;
            live[i] = tile;
        }
        // Each iteration writes only its own e.Tiles slot.
        if (n >= 8)
            Parallel.For(0, n, i => Repack(canvas, e, displaced, live, i));
        else
            for (int i = 0; i < n; i++) Repack(canvas, e, displaced, live, i);
        for (int i = 0; i < n; i++)
        {
            var packed = e.Tiles[i].Packed;
            if (packed != null) e.Bytes += packed.Length;
        }
        UsedBytes += e.Bytes;
    }

    /// <summary>Store a tile's displaced buffer (or null when it had none) in the entry
    /// and refresh the live tile's mip.</summary>
    private static void Repack(PaintCanvas canvas, Entry e, byte[][] displaced, PaintTile[] live, int i)
    {
        var (tx, ty, _) = e.Tiles[i];
        var packed = displaced[i] == null ? null : TileCodec.Encode(displaced[i]);
        e.Tiles[i] = (tx, ty, packed);
        var tile = live[i];
        // live is null for tiles that were removed, so no mip is refreshed for them.
        if (tile != null) canvas.RefreshMip(tile);
    }

    private void Evict()
    {
        // Always keep at least one undo step so a single big sweep stays undoable.
        while (UsedBytes > ByteBudget && _undo.Count > 1)
        {
            // Eviction drops the oldest steps first.
            UsedBytes -= _undo[0].Bytes;
            _undo.RemoveAt(0);
        }
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _lastTouched.Clear();
        _open = null;
        UsedBytes = 0;
    }
}
