/*
 * Keeps undo and redo stacks of caller-supplied snapshots. The caller passes the state from before
 * an edit to Record. It passes the state it holds now to TryUndo or TryRedo, which push that state
 * onto the opposite stack and return the state to restore. A coalescing key lets a run of edits
 * under one key keep only the first before-state. The run ends on EndCoalescing, an undo, a redo,
 * or a record under a different key. The undo list drops its oldest entry past Limit, and every
 * recorded edit clears redo.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>Bounded undo and redo history for one program document.</summary>
public sealed class ProgramEditHistory<TSnapshot> where TSnapshot : class
{
    private readonly List<TSnapshot> _undo = [];
    private readonly List<TSnapshot> _redo = [];
    /// <summary>
    /// The key of the open coalescing run, or null when no run is open.
    /// </summary>
    private object? _openKey;

    public ProgramEditHistory(int limit)
    {
        if (limit < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(limit));
        }

        Limit = limit;
    }

    public int Limit { get; }
    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public bool Record(TSnapshot before, object? coalesceKey = null)
    {
        // A repeated key with a recorded state returns false and leaves both stacks alone, so
        // three keystrokes under one key give a single undo step back to the state before the
        // first one.
        if (coalesceKey is not null && _openKey is not null && Equals(coalesceKey, _openKey) && _undo.Count > 0)
        {
            return false;
        }

        _undo.Add(before);
        if (_undo.Count > Limit)
        {
            // Drops the oldest entry; with Limit 2, recording A, B, then C leaves B and C.
            _undo.RemoveAt(0);
        }

        // A new edit starts a new branch, so the states that could be redone no longer apply.
        _redo.Clear();
        _openKey = coalesceKey;
        return true;
    }

    public void EndCoalescing() => _openKey = null;

    /// <summary>Whether an edit under this key is still coalescing on top of a recorded state.</summary>
    public bool IsCoalescing(object key) => _openKey is not null && Equals(_openKey, key) && _undo.Count > 0;

    public bool TryUndo(TSnapshot current, out TSnapshot restore)
    {
        // Closes the coalescing run so the next edit after an undo records its own step.
        _openKey = null;
        if (_undo.Count == 0)
        {
            restore = null!;
            return false;
        }

        restore = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(current);
        return true;
    }

    public bool TryRedo(TSnapshot current, out TSnapshot restore)
    {
        _openKey = null;
        if (_redo.Count == 0)
        {
            restore = null!;
            return false;
        }

        restore = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(current);
        return true;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _openKey = null;
    }

    public (TSnapshot[] Undo, TSnapshot[] Redo) Export() => (_undo.ToArray(), _redo.ToArray());

    /// <summary>
    /// Replaces all history and closes coalescing; the last element of each list is the first one
    /// TryUndo or TryRedo returns.
    /// </summary>
    public void Import(IReadOnlyList<TSnapshot>? undo, IReadOnlyList<TSnapshot>? redo)
    {
        Clear();
        if (undo is not null)
        {
            for (int i = 0; i < undo.Count; i++)
            {
                _undo.Add(undo[i]);
            }
        }

        if (redo is not null)
        {
            for (int i = 0; i < redo.Count; i++)
            {
                _redo.Add(redo[i]);
            }
        }
    }
}
