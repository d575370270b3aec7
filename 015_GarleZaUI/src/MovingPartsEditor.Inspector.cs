using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using Godot;

namespace GarleZa.UI;

// The inspector's edits of the selected picture: its motions, its placement and pivot, and the
// small controls the inspector and the live bar are built from.
public partial class MovingPartsEditor : Control
{
    /// <summary>Rewrites one motion of a piece. Commits from one card coalesce into one undo entry.</summary>
    private void EditMotion(EditablePiece p, int index, Func<PieceMotionSpec, PieceMotionSpec> edit)
    {
        if (index < 0 || index >= p.Motions.Count) return;
        var next = edit(p.Motions[index]);
        if (next == p.Motions[index]) return;
        PushUndoFor((p, index));
        p.Motions[index] = next;
        Touch();
        RefreshStatus();
        RedrawViews();
    }

    /// <summary>Rebuilds the motion cards, whose rows follow the kind, trigger and source just chosen.</summary>
    private void RebuildMotions()
    {
        EndUndoBurst();
        RebuildInspector();
    }

    /// <summary>Moves the motion below <paramref name="to"/> up into its place.</summary>
    private void MoveMotion(EditablePiece p, int to)
    {
        int from = to + 1;
        if (to < 0 || from >= p.Motions.Count) return;
        PushUndo();
        (p.Motions[to], p.Motions[from]) = (p.Motions[from], p.Motions[to]);
        Touch();
        RefreshAll();
    }

    private void RemoveMotion(EditablePiece p, int index)
    {
        if (index < 0 || index >= p.Motions.Count) return;
        PushUndo();
        p.Motions.RemoveAt(index);
        Touch();
        RefreshAll();
    }

    /// <summary>Puts the selected picture's centre at (x, y); its pivot moves with it.</summary>
    private void MoveTo(double centreX, double centreY)
    {
        var p = Selected;
        if (p == null) return;
        var r = p.BaseRect;
        double dx = centreX - (r.X + r.W / 2.0), dy = centreY - (r.Y + r.H / 2.0);
        p.BaseRect = new PartLocalRect(r.X + dx, r.Y + dy, r.W, r.H);
        if (p.Pivot is { } pivot) p.Pivot = new Vec2D(pivot.X + dx, pivot.Y + dy);
        Touch();
    }

    /// <summary>Resizes the picture about its own centre.</summary>
    private void SetSizeKeepingCentre(EditablePiece p, double width, double height)
    {
        var r = p.BaseRect;
        double cx = r.X + r.W / 2.0, cy = r.Y + r.H / 2.0;
        p.BaseRect = new PartLocalRect(cx - width / 2.0, cy - height / 2.0, width, height);
        Touch();
    }

    private void SetPivot(EditablePiece p, Vec2D pivot)
    {
        p.Pivot = pivot;
        Touch();
        RedrawViews();
    }

    /// <summary>The point at a fraction of the rect: (0, 0) top-left, (1, 1) bottom-right.</summary>
    private static Vec2D PivotForRectFraction(PartLocalRect rect, double fractionX, double fractionY) =>
        new(rect.X + rect.W * fractionX, rect.Y + rect.H * fractionY);

    /// <summary>How far through the opening a key sits, as a percentage.</summary>
    private string KeyTimeLabel(int key) =>
        key >= 0 && key < KeyTimes.Count ? Loc.F("{0:0}%", KeyTimes[key] * 100.0) : "";

    /// <summary>Where the part balances at the active key; moving it draws the mass route.</summary>
    private Control BalanceSection()
    {
        var col = Stack(8f);
        var at = ComTravelAt(KeyTimes[ActiveKey]);
        col.AddChild(Hint(ActiveKey == 0
            ? Loc.T("Closed, the part balances at its own centre of mass. Pick a later point to move it.")
            : Loc.F("How far the part's balance point has moved at {0}.", ActiveKeyLabel())));
        if (ActiveKey > 0)
            col.AddChild(Pair(
                Number("X", at.X, 0.05, v => SetComTravelAtActiveKey(new Vec2D(v, ComTravelAt(KeyTimes[ActiveKey]).Y)), unit: "m"),
                Number("Y", -at.Y, 0.05, v => SetComTravelAtActiveKey(new Vec2D(ComTravelAt(KeyTimes[ActiveKey]).X, -v)), unit: "m")));
        if (ComTravel != null)
            col.AddChild(IconButton(LucideIcons.RotateCcw, Loc.T("Back to the computed balance route"), ResetComTravel, true));
        return col;
    }

    private static Button IconButton(string icon, string tooltip, Action action, bool enabled)
    {
        var button = UiKit.IconButton(icon, action);
        button.TooltipText = tooltip;
        button.Disabled = !enabled;
        return button;
    }

    /// <summary>A small on/off chip for the live preview bar.</summary>
    private static Button MiniToggle(string text, string icon, string tooltip, bool on, Action<bool> changed)
    {
        var toggle = UiKit.Chip(icon + " " + text, on, null, 10);
        toggle.ToggleMode = true;
        toggle.SetPressedNoSignal(on);
        toggle.TooltipText = tooltip;
        toggle.Toggled += pressed => changed(pressed);
        return toggle;
    }
}

public partial class MovingPartsEditor : Control
{
    /// <summary>The motion changing what it moves, starting from that property's usual amount.</summary>
    private static PieceMotionSpec ApplyPropertyDefaults(PieceMotionSpec c, PieceMotionProperty property) =>
        c with { Property = property, Amount = DefaultAmount(property) };

    /// <summary>
    /// The motion following another source. An angle source drives a turn with a gain of one (the
    /// wheel's roll only ever turns the picture); the throttle keeps the property chosen.
    /// </summary>
    private static PieceMotionSpec ApplySourceChange(PieceMotionSpec c, PieceMotionSource source)
    {
        var next = c with { Source = source };
        if (!next.TracksAngleSource) return next;
        return next with
        {
            Property = source == PieceMotionSource.WheelRoll ? PieceMotionProperty.Turn
                : next.Property is PieceMotionProperty.Rotation or PieceMotionProperty.Turn ? next.Property
                : PieceMotionProperty.Rotation,
            Amount = c.Source == source ? c.Amount : new Vec2D(1, 0),
        };
    }
}
