using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Rebuilding a modal's contents destroys any text the user typed in its
/// LineEdit/TextEdit fields. This keeps that text across a rebuild.
///
/// Capture() walks a subtree and snapshots every LineEdit/TextEdit's text,
/// caret column, and selection, and whether its node had keyboard focus.
/// Restore() walks a possibly-rebuilt subtree again and matches nodes up by
/// placeholder text (with an index occurrence to tell two same-placeholder
/// fields apart), writing the saved content back. Focus is restored by
/// deferring a GrabFocus call out of the current call stack.
///
/// Preserve() is convenience: Capture, run the supplied rebuild delegate
/// (which replaces/repaints the subtree), then Restore. Callers that need
/// their own steps between capture and restore call Capture/Restore around
/// their rebuild instead.
///
/// Limitation: identity is placeholder-based (plus a per-walk occurrence
/// counter), so two fields with identical placeholder and identical
/// occurrence order are indistinguishable.
/// </summary>
internal sealed class TextEntryKeeper
{
    /// <summary>
    /// One entry per field found by Capture, in walk order; the list is not changed after Capture
    /// returns.
    /// </summary>
    private readonly List<Saved> _saved = new List<Saved>();

    public static TextEntryKeeper Capture(Node root)
    {
        var keeper = new TextEntryKeeper();
        Walk(root, null, (field, key) =>
        {
            if (field is LineEdit line)
            {
                // Both selection columns stay -1 when nothing is selected, and Apply only calls
                // Select when SelFrom is 0 or more.
                bool hasSelection = line.HasSelection();
                keeper._saved.Add(new Saved(line, key, line.Text, line.CaretColumn,
                    hasSelection ? line.GetSelectionFromColumn() : -1,
                    hasSelection ? line.GetSelectionToColumn() : -1,
                    line.HasFocus()));
            }
            else if (field is TextEdit edit)
            {
                // A TextEdit keeps only its text, caret column and focus; its selection is always
                // saved as none.
                keeper._saved.Add(new Saved(edit, key, edit.Text, edit.GetCaretColumn(), -1, -1, edit.HasFocus()));
            }
        });
        return keeper;
    }

    /// <summary>
    /// Capture, run <paramref name="rebuild"/> (typically replaces/repaints the
    /// subtree), then Restore.
    /// </summary>
    public static void Preserve(Node root, Action rebuild)
    {
        // Capture must run first because the rebuild frees the old fields. If rebuild throws,
        // Restore is never reached.
        TextEntryKeeper keeper = Capture(root);
        rebuild();
        keeper.Restore(root);
    }

    /// <summary>
    /// Writes the previously-captured text back onto whatever LineEdit/TextEdit
    /// nodes currently live under <paramref name="root"/> with matching
    /// placeholder identity. The nodes that were captured themselves are skipped.
    /// </summary>
    public void Restore(Node root)
    {
        if (_saved.Count == 0)
        {
            return;
        }

        var byKey = new Dictionary<string, Saved>();
        var skip = new HashSet<Control>();
        foreach (Saved saved in _saved)
        {
            // Keys are unique within one Capture walk, so each key maps to a single saved entry.
            byKey[saved.Key] = saved;
            // Fields that survived the rebuild still hold their own text and are left as they are.
            skip.Add(saved.Node);
        }

        // Walk only the fresh nodes: they have new identities, so only their
        // placeholder+occurrence identifies which saved text to restore onto them.
        Walk(root, skip, (field, key) =>
        {
            if (byKey.TryGetValue(key, out Saved saved))
            {
                Apply(field, saved);
            }
        });
    }

    private static void Apply(Control field, Saved saved)
    {
        if (field is LineEdit line)
        {
            line.Text = saved.Text;
            // The caret is written after Text so the column applies to the restored content.
            line.CaretColumn = saved.Caret;
            if (saved.SelFrom >= 0)
            {
                line.Select(saved.SelFrom, saved.SelTo);
            }
        }
        else if (field is TextEdit edit)
        {
            edit.Text = saved.Text;
            edit.SetCaretColumn(saved.Caret);
        }

        if (saved.Focused)
        {
            // Deferred, not synchronous: re-asserts focus once the current
            // call stack has unwound.
            Callable.From(() =>
            {
                // The field can be freed or taken out of the tree before this runs, for example by
                // a second rebuild.
                if (!GodotObject.IsInstanceValid(field) || !field.IsInsideTree())
                {
                    return;
                }
                field.GrabFocus();
                if (field is LineEdit focusedLine)
                {
                    // The caret is set again after Edit() so the saved column is what remains.
                    focusedLine.Edit();
                    focusedLine.CaretColumn = saved.Caret;
                }
            }).CallDeferred();
        }
    }

    private static void Walk(Node root, HashSet<Control>? skip, Action<Control, string> visit)
    {
        var counts = new Dictionary<string, int>();
        void Recurse(Node node)
        {
            bool isEditor = node is LineEdit or TextEdit;
            if (isEditor)
            {
                // Skipped nodes take no occurrence number, so fresh fields are counted only among
                // themselves.
                if (skip is null || !skip.Contains((Control)node))
                {
                    string placeholder = node is LineEdit lineEdit
                        ? lineEdit.PlaceholderText
                        : ((TextEdit)node).PlaceholderText;
                    // Occurrences start at 0 per placeholder, parent before children: two fields
                    // with placeholder "Name" get "Name#0" and "Name#1".
                    counts.TryGetValue(placeholder, out int occurrence);
                    counts[placeholder] = occurrence + 1;
                    visit((Control)node, placeholder + "#" + occurrence);
                }
            }

            foreach (Node child in node.GetChildren())
            {
                Recurse(child);
            }
        }
        Recurse(root);
    }

    private readonly record struct Saved(Control Node, string Key, string Text, int Caret, int SelFrom, int SelTo, bool Focused);
}
