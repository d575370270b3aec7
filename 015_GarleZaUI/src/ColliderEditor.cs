/*
 * Runs a full-screen modal editor for a part's collision outline and balance point. The
 * constructor copies the part's existing polygons and centre-of-mass offset into editable lists.
 * _Ready builds the toolbar, status line and a ColliderCanvas, which reads and changes that state
 * through the internal members. Each committing edit first records a snapshot for undo and redo.
 * SaveAndClose finishes any half-drawn shape, converts edited polygons to convex pieces and hands
 * the result to the onSave callback before the node frees itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

public partial class ColliderEditor : Control
{
    /// <summary>
    /// The text is kept untranslated in the field and passed through Loc.T each time it is shown,
    /// so it follows the current language.
    /// </summary>
    internal static readonly string CutNote = Loc.Mark(
        "Shapes may not bend inward, so that one was saved as simple shapes that cover the same area.");

    internal static readonly string TooThinNote = Loc.Mark(
        "That shape had no area, so it was not added.");

    internal static readonly string FlatShapeNote = Loc.Mark(
        "Not saved: one shape has been flattened to a line. Drag its corners apart or delete it, then save.");

    internal enum Mode { AddBox, AddPolygon, SetCom }

    /// <summary>
    /// The part being edited; the constructor reads its collider and centre of mass, and the Def
    /// accessor exposes it to the canvas.
    /// </summary>
    private readonly PartDef _def;
    private readonly Action<PartColliderSpec?, Vec2D?> _onSave;
    private readonly string _title;
    private readonly bool _balancePoint;
    private readonly string _noShapes;
    /// <summary>
    /// Committed shapes, one list of corners each. These are the live lists the canvas edits in
    /// place through MoveVertex.
    /// </summary>
    private readonly List<List<Vec2D>> _polys = new();
    /// <summary>
    /// Separate array copies of the loaded polygons. Edits to _polys never reach them, so
    /// IsAsOpened can tell untouched shapes from edited ones.
    /// </summary>
    private readonly List<Vec2D[]> _opened = new();
    /// <summary>
    /// Null means no balance point has been set. The status line then reads "automatic", and null
    /// is passed to onSave.
    /// </summary>
    private Vec2D? _com;
    private Mode _mode = Mode.AddPolygon;
    private readonly Dictionary<Mode, Button> _modeButtons = new();
    /// <summary>
    /// Each entry is a full copy of the state before one committed edit; _redo holds the states
    /// that Undo stepped back from.
    /// </summary>
    private readonly Stack<EditorSnapshot> _undo = new();
    private readonly Stack<EditorSnapshot> _redo = new();
    private ColliderCanvas _canvas = null!;
    private Label _statusLabel = null!;
    private string _note = "";
    /// <summary>
    /// The free shape still being drawn, or null when none is in progress. It is not part of _polys
    /// until FinishPendingPolygon commits it.
    /// </summary>
    internal List<Vec2D>? Pending;

    public ColliderEditor(PartDef def, Action<PartColliderSpec?, Vec2D?> onSave,
        string? title = null, bool balancePoint = true, string? noShapes = null)
    {
        // Wheels and other parts get different empty-state wording, because with no shapes a wheel
        // falls back to its tire and anything else to its full box.
        _noShapes = noShapes ?? (def.Category == PartCategory.Wheel
            ? Loc.T("No shapes drawn: the wheel collides as its round tire")
            : Loc.T("No shapes drawn: the whole box is solid"));
        _def = def;
        _onSave = onSave;
        _title = title ?? Loc.F("PART SHAPE: {0}", Loc.T(def.Name));
        _balancePoint = balancePoint;
        // Keeps the editor from starting in the balance-point mode when that tool button is never
        // created.
        if (!balancePoint) _mode = Mode.AddPolygon;
        if (def.Collider is not null)
            foreach (var poly in def.Collider.Polygons)
            {
                _polys.Add(new List<Vec2D>(poly.Points));
                // Both copies are made so that later edits to the list leave the array as it was
                // loaded.
                _opened.Add(poly.Points.ToArray()); // still exactly as the designer left it
            }
        _com = def.CentreOfMassOffset;
    }

    public override void _Ready()
    {
        AppTheme.ApplyTo(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Lets the editor keep taking input while the rest of the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        UiModal.LiftAsOverlay(this);

        var dim = new ColorRect();
        dim.SetUiColor(AppTheme.Canvas); // full alpha
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        dim.MouseFilter = MouseFilterEnum.Stop; // eat input like any other modal
        AddChild(dim);

        var outer = new MarginContainer();
        outer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        UiSafeArea.ApplyToRoot(outer);
        AddChild(outer);

        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));

        // Landscape phone: side by side; otherwise the stack that a tablet and any
        // portrait orientation use.
        bool mobileSplit = AppTheme.IsMobile && !AppTheme.IsPortrait;
        // By default the toolbar goes in the same column as the canvas. In the landscape phone
        // split, it moves into a scrolling left column instead.
        VBoxContainer tools = col;
        VBoxContainer? actionColumn = null;
        if (mobileSplit)
        {
            var split = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
            split.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
            outer.AddChild(split);
            tools = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1 };
            tools.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
            var leftColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
            leftColumn.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
            var toolScroll = new DragScroll
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            toolScroll.AddChild(tools);
            tools.SizeFlagsVertical = SizeFlags.ShrinkBegin; // the scroller above provides vertical room
            leftColumn.AddChild(toolScroll);
            actionColumn = leftColumn;
            split.AddChild(leftColumn);
            split.AddChild(col);
            // Both columns have a stretch ratio of 1, so they share the width equally.
            col.SizeFlagsStretchRatio = 1;
        }
        else
        {
            outer.AddChild(col);
        }

        UiKit.AddScreenHeader(tools, _title);

        var toolbar = new HFlowContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        toolbar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        AddModeTool(toolbar, Loc.T("Free shape"), Mode.AddPolygon);
        AddModeTool(toolbar, Loc.T("Box"), Mode.AddBox);
        // A board draws a part under one fixed mount, so the part's own mass and balance
        // point — the one the whole rocket tips on — is the same wherever it is attached.
        // It cannot depend on where the part happens to sit on the board.
        if (_balancePoint) AddModeTool(toolbar, Loc.T("Balance point"), Mode.SetCom);
        AddTool(toolbar, Loc.T("Undo"), Undo);
        AddTool(toolbar, Loc.T("Redo"), Redo);
        AddTool(toolbar, Loc.T("Delete last"), DeleteLastShape);
        AddTool(toolbar, Loc.T("Reset view"), () => _canvas.ResetView());
        AddTool(toolbar, Loc.T("Clear"), ClearAll, destructive: true);
        tools.AddChild(toolbar);
        // Chip taps write the chosen grid step straight into the canvas, starting from the first
        // option.
        tools.AddChild(PartEditSnapChips.Build(0, v => _canvas.SnapStepMetres = v));

        _statusLabel = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        tools.AddChild(_statusLabel);

        var canvasFrame = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        canvasFrame.AddUiStyleboxOverride("panel", UiKit.RoundBox(
            AppTheme.Surface, AppTheme.WithA(AppTheme.Accent, 0.25f), 1, 12, 8));
        _canvas = new ColliderCanvas(this);
        canvasFrame.AddChild(_canvas);
        col.AddChild(canvasFrame);

        // In the split layout the actions sit in the left column under the toolbar;
        // otherwise they keep the full-width row under the canvas.
        var actions = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var actionsSpacer = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        actions.AddChild(actionsSpacer);
        actions.AddChild(UiKit.DialogButton(Loc.T("CANCEL"), Close));
        actions.AddChild(UiKit.DialogButton(Loc.T("SAVE"), SaveAndClose, primary: true));
        // In the split layout the Cancel and Save buttons sit in the left column; otherwise they
        // go under the canvas.
        if (actionColumn is not null) actionColumn.AddChild(actions);
        else col.AddChild(actions);

        // Runs after _canvas and _statusLabel exist, because both updates use them.
        UpdateStatus();
        UpdateToolButtons();
    }

    private void AddModeTool(Container parent, string label, Mode mode)
    {
        var button = AddTool(parent, label, () => SetMode(mode));
        // Keeps the button so UpdateToolButtons can highlight whichever mode is active.
        _modeButtons[mode] = button;
    }

    private Button AddTool(Container parent, string label, Action onTap, bool destructive = false)
    {
        // Every tool plays the click sound before running its action, and does so only when an
        // audio instance exists.
        var button = UiKit.DialogButton(label, () => { UiAudio.Instance?.PlayClick(); onTap(); }, destructive: destructive);
        // Tools must be a thumb's reach, as everywhere else in the game.
        UiKit.EnsureTouchMin(button);
        parent.AddChild(button);
        return button;
    }

    private void SetMode(Mode m)
    {
        // A half-drawn free shape is committed, or dropped if it has fewer than three corners,
        // before switching to another tool. That way it is not left pending under a tool that
        // cannot finish it.
        if (_mode == Mode.AddPolygon && m != Mode.AddPolygon) FinishPendingPolygon(); // leaving the tool
        _mode = m;
        UpdateStatus();
        UpdateToolButtons();
        _canvas.QueueRedraw();
    }

    private void UpdateToolButtons()
    {
        foreach (var (mode, button) in _modeButtons)
        {
            var active = mode == _mode;
            // Restyles every mode button on each call: the active one gets an accent fill and
            // border, and the others a clear fill with a dim border.
            button.AddUiStyleboxOverride("normal", UiKit.RoundBox(
                active ? AppTheme.WithA(AppTheme.Accent, 0.14f) : (UiColor)new Color(0, 0, 0, 0),
                active ? AppTheme.Accent : AppTheme.WithA(AppTheme.TextDim, 0.4f), 1, 14, 8));
            button.AddUiColorOverride("font_color", active ? AppTheme.AccentBright : AppTheme.TextPrimary);
        }
    }

    /// <summary>Whether this polygon is still exactly as the designer left it — opening
    /// must not be a way to modify a finished collider by accident.</summary>
    private bool IsAsOpened(List<Vec2D> poly)
    {
        // Compares corners in order with Equals. A shape whose corners were moved and then put
        // back exactly still counts as untouched. A shape whose corners start from a different
        // vertex does not match.
        foreach (var opened in _opened)
        {
            if (opened.Length != poly.Count) continue;
            var same = true;
            for (var i = 0; i < opened.Length && same; i++) same = opened[i].Equals(poly[i]);
            if (same) return true;
        }
        return false;
    }

    private void UpdateStatus()
    {
        var tool = _mode == Mode.AddBox
            ? Loc.T("Box: drag on empty space to draw one. Drag a corner to adjust it.")
            : _mode == Mode.AddPolygon
                ? Loc.T("Free shape: tap to add corners, then tap the first corner to finish.")
                : Loc.T("Balance point: tap or drag to place it. Corners can still be dragged.");
        // Example: two shapes with a balance point at (0.1, -0.25) give "2 shapes   |   Balance
        // point (0.10, -0.25) m" on the second line.
        var shapes = _polys.Count == 0 ? _noShapes : Loc.P(_polys.Count, "{0} shape", "{0} shapes");
        var com = _balancePoint
            ? (_com is { } c ? Loc.F("   |   Balance point ({0:0.00}, {1:0.00}) m", c.X, c.Y) : Loc.T("   |   Balance point: automatic"))
            : "";
        var controls = AppTheme.IsMobile
            ? Loc.T("Pinch to zoom, drag with two fingers to move the view.")
            : Loc.T("Scroll to zoom, right-drag to move the view. Hold Shift or Ctrl/Cmd to move a corner along one direction. Ctrl/Cmd+Z undoes.");
        // Any note from the last convex split or failed save shows as a fourth line. It stays
        // there until AddConvex or a failed save replaces it.
        _statusLabel.Text = $"{tool}\n{shapes}{com}\n{controls}" + (_note.Length > 0 ? "\n" + _note : "");
    }

    // ----- state the canvas reads / mutates (avoids a pile of accessors) --------------

    internal Mode CurrentMode => _mode;
    internal IReadOnlyList<List<Vec2D>> Polygons => _polys;
    internal Vec2D? Com => _com;

    /// <summary>
    /// Call this before changing state: it saves the current state for undo. It also drops the redo
    /// history, because a new edit invalidates it.
    /// </summary>
    internal void BeginUndoStep()
    {
        _undo.Push(Snapshot());
        _redo.Clear();
    }

    /// <summary>Adds an axis-aligned box as four points, so it stays editable afterwards.</summary>
    internal void AddBox(Vec2D a, Vec2D b)
    {
        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        // Boxes narrower than 0.002 in either direction are ignored without an undo step. For
        // example, dragging from (0, 0) to (0.001, 0.5) adds nothing.
        if (maxX - minX < 0.002 || maxY - minY < 0.002) return;

        BeginUndoStep();
        _polys.Add(new List<Vec2D>
        {
            new(minX, minY), new(maxX, minY), new(maxX, maxY), new(minX, maxY),
        });
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    /// <summary>Begins or extends the polygon being drawn.</summary>
    internal void AddPolygonPoint(Vec2D p)
    {
        // Each corner is its own undo step, so Undo removes the corners one at a time.
        BeginUndoStep();
        Pending ??= new List<Vec2D>();
        Pending.Add(p);
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Changes a corner without recording an undo step. A caller that wants the drag to be undoable
    /// must call BeginUndoStep first.
    /// </summary>
    internal void MovePendingVertex(int vert, Vec2D to)
    {
        if (Pending is null || vert < 0 || vert >= Pending.Count) return;
        Pending[vert] = to;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    internal void FinishPendingPolygon()
    {
        if (Pending is null) return;
        BeginUndoStep();
        // An outline with fewer than three corners is dropped without a note. An undo step is
        // still recorded, so Undo brings those corners back.
        if (Pending.Count >= 3) AddConvex(Pending);
        Pending = null;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    private void AddConvex(List<Vec2D> outline)
    {
        // Anything that is not already convex is split into convex pieces; an outline
        // with no area yields none and is not added.
        var pieces = ConvexShapes.Split(outline);
        // A note is shown for each case except one: a single piece that is the very same list that
        // was passed in, meaning the outline was already convex and was kept as is.
        _note = pieces.Count == 0 ? Loc.T(TooThinNote) : pieces.Count == 1 && ReferenceEquals(pieces[0], outline) ? "" : Loc.T(CutNote);
        foreach (var piece in pieces) _polys.Add(new List<Vec2D>(piece));
    }

    internal void CancelPendingPolygon()
    {
        if (Pending is null) return;
        BeginUndoStep();
        Pending = null;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    /// <summary>
    /// Records no undo step, so the caller decides whether to call BeginUndoStep before moving the
    /// balance point.
    /// </summary>
    internal void SetCom(Vec2D p)
    {
        _com = p;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    internal void MoveVertex(int poly, int vert, Vec2D to)
    {
        // Out-of-range indices are ignored, so a stale index from the canvas cannot throw.
        if (poly < 0 || poly >= _polys.Count || vert < 0 || vert >= _polys[poly].Count) return;
        _polys[poly][vert] = to;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    private void DeleteLastShape()
    {
        // A pending shape is removed before any committed shape, so the first press drops the
        // shape in progress and the next press drops the newest finished one.
        if (Pending is null && _polys.Count == 0) return;
        BeginUndoStep();
        if (Pending is not null) Pending = null;
        else if (_polys.Count > 0) _polys.RemoveAt(_polys.Count - 1);
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    private void ClearAll()
    {
        // Does nothing when there is nothing to clear, so no empty undo step is recorded. The
        // balance point is cleared along with the shapes.
        if (_polys.Count == 0 && Pending is null && _com is null) return;
        BeginUndoStep();
        _polys.Clear();
        Pending = null;
        _com = null;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    private void SaveAndClose()
    {
        // Commits the in-progress shape first so it is included in the save; this may also set a
        // split note.
        FinishPendingPolygon();
        PartColliderSpec? collider = null;
        if (_polys.Count > 0)
        {
            var polygons = new List<PartColliderPolygon>();
            foreach (var poly in _polys)
            {
                // Shapes loaded from the part and left unchanged skip splitting, so they are saved
                // as they were loaded even if they are not convex.
                if (IsAsOpened(poly))
                {
                    // Untouched since it was opened: save it exactly as it is, whatever its shape.
                    polygons.Add(new PartColliderPolygon { Points = new List<Vec2D>(poly) });
                    continue;
                }

                // Only convex shapes are saved; a concave one is split into convex parts,
                // and a shape flattened to a line stops the save.
                var split = ConvexShapes.Split(poly);
                // Returns before calling onSave, so nothing is stored and the editor stays open
                // with the note shown until the flat shape is fixed.
                if (split.Count == 0) { _note = Loc.T(FlatShapeNote); UpdateStatus(); return; }
                foreach (var piece in split) polygons.Add(new PartColliderPolygon { Points = new List<Vec2D>(piece) });
            }
            // With no shapes left, collider stays null and onSave receives null, which means the
            // default outline described in the empty-state text.
            if (polygons.Count > 0) collider = new PartColliderSpec { Polygons = polygons };
        }

        _onSave(collider, _com);
        Close();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state goes onto the opposite stack before restoring, so Undo and Redo can be
        // repeated back and forth without losing either side.
        _redo.Push(Snapshot());
        Restore(_undo.Pop());
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(Snapshot());
        Restore(_redo.Pop());
    }

    private EditorSnapshot Snapshot()
    {
        // Copies every corner list so that later edits to the live lists cannot change a saved
        // step.
        return new EditorSnapshot
        {
            Polygons = ClonePolygons(_polys),
            Pending = Pending is null ? null : new List<Vec2D>(Pending),
            Com = _com,
        };
    }

    private void Restore(EditorSnapshot snapshot)
    {
        _polys.Clear();
        // Copies the lists again, so edits after a restore leave the snapshot itself unchanged in
        // case it is used again.
        foreach (var poly in snapshot.Polygons) _polys.Add(new List<Vec2D>(poly));
        Pending = snapshot.Pending is null ? null : new List<Vec2D>(snapshot.Pending);
        _com = snapshot.Com;
        UpdateStatus();
        _canvas.QueueRedraw();
    }

    private static List<List<Vec2D>> ClonePolygons(IEnumerable<List<Vec2D>> polygons)
    {
        var copy = new List<List<Vec2D>>();
        foreach (var poly in polygons) copy.Add(new List<Vec2D>(poly));
        return copy;
    }

    private sealed class EditorSnapshot
    {
        public required List<List<Vec2D>> Polygons { get; init; }
        public required List<Vec2D>? Pending { get; init; }
        public required Vec2D? Com { get; init; }
    }

    private void RequestClose()
    {
        // An empty undo stack is taken to mean nothing changed. After undoing every step, the
        // editor closes without asking.
        if (_undo.Count == 0) { Close(); return; }
        var confirm = UiModal.Open(this, Loc.T("Discard changes?"), width: 440f);
        confirm.Content.AddChild(UiKit.BodyLabel(Loc.T("Your shape edits have not been saved.")));
        confirm.AddAction(Loc.T("KEEP EDITING"), () => confirm.Close());
        confirm.AddAction(Loc.T("DISCARD"), () => { confirm.Close(); Close(); }, destructive: true);
        // Save from this prompt goes through SaveAndClose. If a shape is flat, the save stops and
        // the editor stays open with the note.
        confirm.AddAction(Loc.T("SAVE"), () => { confirm.Close(); SaveAndClose(); }, primary: true);
    }

    private void Close() => QueueFree();

    internal PartDef Def => _def;

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses count; repeats from holding a key down are ignored, so holding
        // Ctrl+Z does not undo several steps.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo) return;
        var modifier = key.CtrlPressed || key.MetaPressed;
        if (modifier && key.Keycode == Key.Z)
        {
            // Ctrl/Cmd+Shift+Z redoes and Ctrl/Cmd+Z alone undoes; Ctrl/Cmd+Y below is a second
            // redo shortcut.
            if (key.ShiftPressed) Redo(); else Undo();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (modifier && key.Keycode == Key.Y)
        {
            Redo();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key.Keycode is Key.Enter or Key.KpEnter)
        {
            // Enter commits the free shape the same way leaving the tool does, with the same
            // three-corner minimum.
            FinishPendingPolygon();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Esc mirrors the screen's own Back button: discard the pending shape first,
        // and ask before losing work that was already committed.
        if (key.Keycode == Key.Escape)
        {
            if (Pending is not null) CancelPendingPolygon();
            else RequestClose();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (key.Keycode is Key.Delete or Key.Backspace)
        {
            // Delete and Backspace follow the same rule as the toolbar button: the pending shape
            // goes first, then the newest committed one.
            DeleteLastShape();
            GetViewport().SetInputAsHandled();
        }
    }
}
