using System.Collections.Generic;

namespace GarleZa.UI;

/// <summary>
/// A bounded per-session undo ring for the Body Studio's edit text.
///
/// The ledger this keeps is just the serialized body text immediately BEFORE each change, oldest
/// first, capped at <see cref="Capacity"/> entries; undo pops the last entry and pushes the
/// current text onto the redo list, and redo reverses. It is one pair of lists and nothing about
/// WHICH studio screen is alive.
/// </summary>
internal sealed class BodyStudioEditHistory
{
    /// <summary>
    /// Undo and redo together never hold more than this many texts.
    /// </summary>
    public const int Capacity = 100;

    private readonly List<string> _undo = [];
    private readonly List<string> _redo = [];

    // A key for the current run of rapid changes of ONE element (this click's toggle, that
    // field's typing), or null when the next change starts a fresh entry.
    private string _coalescing;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Records <paramref name="before"/> (the text before this change) as the next undoable
    /// entry. A change carrying the same <paramref name="coalesceKey"/> as the run in progress
    /// folds into the entry already on top rather than opening a new one, so keystrokes into
    /// one field undo together.
    /// </summary>
    public void Record(string before, string coalesceKey = null)
    {
        // A folded change keeps the entry already on top, so one undo returns to the text from
        // before the run's first keystroke. The count check keeps a run from folding into an empty
        // ledger after Clear or a full undo.
        if (coalesceKey is not null && coalesceKey == _coalescing && _undo.Count > 0)
            return;
        _undo.Add(before);
        // The 101st record drops the oldest entry, so the first change can no longer be undone.
        if (_undo.Count > Capacity) _undo.RemoveAt(0);
        // Redo entries were built on text this change replaced, so they cannot follow it.
        _redo.Clear();
        _coalescing = coalesceKey;
    }

    /// <summary>
    /// Ends the current run, so the next change opens a fresh entry rather than folding into
    /// the one on top.
    /// </summary>
    public void BreakCoalescing() => _coalescing = null;

    /// <summary>
    /// Restores the entry recorded most recently, handing the current text back so <see
    /// cref="TryRedo"/> can undo it; false when nothing is recorded.
    /// </summary>
    public bool TryUndo(string current, out string restored) =>
        Move(_undo, _redo, current, out restored);

    /// <summary>
    /// Undoes the last undo, handing the current text back so another undo rejoins the chain.
    /// </summary>
    public bool TryRedo(string current, out string restored) =>
        Move(_redo, _undo, current, out restored);

    /// <summary>
    /// Forgets the whole ledger: a fresh body starts its own history.
    /// </summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _coalescing = null;
    }

    private bool Move(List<string> from, List<string> to, string current, out string restored)
    {
        // Typing after an undo or redo opens a fresh entry rather than folding into one whose text
        // was just moved.
        _coalescing = null;
        if (from.Count == 0)
        {
            // Hands back the current text, so callers can assign it unconditionally.
            restored = current;
            return false;
        }
        var index = from.Count - 1;
        restored = from[index];
        from.RemoveAt(index);
        // Only moves an entry between the lists, so their combined count never grows here.
        to.Add(current);
        return true;
    }
}
