using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

/// <summary>Keyboard-trim spacer kept as the LAST child of a
/// <see cref="UiKit.StackColumn"/> (or any Control column): when a
/// keyboard inset is applied, the spacer takes the height of the part of
/// its column covered by the keyboard, leaving that trim visually empty.
///
/// <para>Self-managing: the spacer registers with its parent column on
/// entering the tree, re-pins itself as the column's last child only when
/// displaced (an unchanged inset is a cheap compare), hides at zero
/// height so the idle column is unchanged, and removes its registry row
/// on exit. Readers reach the instance via <see cref="ForColumn"/>.</para></summary>
public partial class KeyboardSpacer : Control, IKeyboardInsetHost
{
    // Keyed by column instance id so several live columns each keep their
    // own spacer.
    private static readonly Dictionary<ulong, KeyboardSpacer> ByColumn = new();

    /// <summary>
    /// Stays 0 when the parent is not a Control, so no registry row is ever touched for it.
    /// </summary>
    private ulong _columnId;
    private int _height;

    /// <summary>The live spacer inside <paramref name="column"/>, or
    /// null.</summary>
    internal static KeyboardSpacer? ForColumn(Node column) =>
        ByColumn.Count > 0
            && ByColumn.TryGetValue(column.GetInstanceId(), out var spacer)
            && GodotObject.IsInstanceValid(spacer)
            ? spacer
            : null;

    public override void _EnterTree()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
        // Hidden while at zero height so the column lays out as if the spacer were absent.
        if (_height == 0) Visible = false;
        if (GetParent() is not Control column) return;
        _columnId = column.GetInstanceId();
        ByColumn[_columnId] = this;
    }

    public override void _ExitTree()
    {
        // Removed only when still the occupant, since a newer spacer in the same column may have
        // replaced this row.
        if (ByColumn.TryGetValue(_columnId, out var occupant) && occupant == this)
            ByColumn.Remove(_columnId);
        // Reset so the next inset after re-entering the tree fails the unchanged compare and
        // re-pins.
        _height = 0;
    }

    public void ApplyKeyboardInset(int keyboardPx)
    {
        if (GetParent() is not Control column) return;
        var height = UiKeyboard.CoveredPx(column, keyboardPx);
        if (height == _height) return; // unchanged inset: compare only
        _height = height;
        // Column-last is the one structural invariant; re-pin only when
        // displaced (first apply, or a child added after us).
        if (height > 0 && GetIndex() != column.GetChildCount() - 1)
            column.MoveChild(this, -1);
        CustomMinimumSize = new Vector2(0f, height);
        Visible = height > 0; // idle column stays identical
    }
}
