/*
 * Builds the inspector panel of the moving-part editor, plus the undo grouping its number fields
 * rely on. RebuildInspector clears the panel and stacks titled sections for the picture that
 * Selected returns. The attach picker appears only when there is more than one picture. The pose,
 * timing and balance sections appear only when DeployEnabled is set. Each control edits the
 * EditablePiece directly in its callback, usually after PushUndo or PushUndoFor, then calls
 * RefreshAll or some of RebuildPieceList, RefreshStatus and RedrawViews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>The moving-part editor. A part is drawn from pictures; each picture can be
/// placed, given a pivot, mirrored, attached to another picture, posed at the key times,
/// timed within the opening and made solid.</summary>
public partial class MovingPartsEditor : Control
{
    // ===================================================================================
    //  Undo
    // ===================================================================================

    // Number fields commit repeatedly while a value is dragged.  Consecutive commits from
    // the same field, close together in time, share one undo entry.
    private object _lastUndoKey;
    /// <summary>
    /// Tick count in milliseconds of the latest commit in the current burst. Each grouped commit
    /// moves it forward, so the 600 ms window slides with the drag rather than running from the
    /// first commit.
    /// </summary>
    private ulong _lastUndoMs;
    private const ulong UndoCoalesceMs = 600;

    /// <summary>
    /// Pushes an undo entry unless the same key committed less than UndoCoalesceMs ago. Example:
    /// one field committing at 0, 400 and 900 ms gives a single entry, because each gap is under
    /// 600 ms and every commit refreshes the time; a further commit at 1600 ms pushes a second
    /// entry. Keys are compared with Equals, and Number passes the field object itself, so two
    /// different fields never share an entry.
    /// </summary>
    private void PushUndoFor(object key)
    {
        var now = Time.GetTicksMsec();
        if (Equals(key, _lastUndoKey) && now - _lastUndoMs < UndoCoalesceMs)
        {
            _lastUndoMs = now;
            return;
        }
        PushUndo();
        _lastUndoKey = key;
        _lastUndoMs = now;
    }

    /// <summary>
    /// Forgetting the key makes the next PushUndoFor push a new entry, even inside the time window.
    /// </summary>
    private void EndUndoBurst() => _lastUndoKey = null;

    // ===================================================================================
    //  Chrome
    // ===================================================================================

    private const string HeaderPath = "Root/TopBarSlot/TopBar/Pad/Header";
    private const string BodyPath = "Root/Body";
    private const string WorkspacePath = "Root/Body/Workspace";
    private const string DeployColumnPath = "Root/Body/Workspace/DeployBar/DeployColumn";

    private MovingPartsCanvas _canvas;
    private MovingPartsTimeline _timeline;
    private Label _title;
    private Label _subtitle;
    private Button _undoButton;
    private Button _redoButton;
    private Button _playButton;

    private BoxContainer _body;
    private PanelContainer _piecesDock;
    private VBoxContainer _piecesList;
    private DragScroll _pieceStrip;
    private HBoxContainer _pieceStripRow;
    private PanelContainer _inspectorDock;
    private VBoxContainer _inspector;
    private DragScroll _inspectorScroll;
    private PanelContainer _deployBar;
    private HBoxContainer _deployRow;
    private HBoxContainer _deployToggleSlot;
    private HBoxContainer _keyActions;
    private PanelContainer _liveBar;
    private HFlowContainer _liveRow;

    // ===================================================================================
    //  State
    // ===================================================================================

    internal List<Vec2D> ComTravel;
    internal int ActiveKey;
    internal double PreviewT;
    internal bool DeployEnabled;
    internal bool SolidBody;
    private bool _loadedOpening;

    internal double PreviewGimbal;
    private bool _mouseDown;
    private double _flashSeconds;
    private bool _listRebuildDeferred;
    private ulong _pointerDownSinceMsec;
    private const ulong PointerHoldGuardMsec = 1500;
    private double _previewWheelSpin;
    /// <summary>
    /// π radians per second, which is half a turn each second.
    /// </summary>
    private const double PreviewWheelRadPerSec = Math.PI;
    private const string PieceColliderPreviewId = "rf.__piece-collider";
    private const string StockPartsDir = "res://assets/parts/";
    private const string SharedArtDir = "res://assets/parts/images";
    /// <summary>
    /// Static, so one list is shared by every editor instance in the process.
    /// </summary>
    private static List<string> _stockImageRefs;

    private int _modelVersion;
    private DeployableSpec _specCache;
    private bool _dirty;

    // ===================================================================================
    //  Scene
    // ===================================================================================

    public const string ScenePath = "res://scenes/components/part_animation_editor.tscn";
    private PartDef _def;

    private const int UndoDepth = 80;
    private const double MinKeyGap = 0.02;
    private const double KeyTimeTolerance = 1e-10;

    // ===================================================================================
    //  Inspector
    // ===================================================================================

    internal void RebuildInspector()
    {
        // Nothing is built before the inspector container exists.
        if (_inspector == null) return;
        ClearChildren(_inspector);
        var p = Selected;
        if (p == null)
        {
            _inspector.AddChild(EmptyInspector());
            return;
        }
        _inspector.AddChild(PieceHeader(p));
        _inspector.AddChild(Section(GarleZa.Loc.T("PICTURE"),    PictureSection(p)));
        _inspector.AddChild(Section(GarleZa.Loc.T("PLACEMENT"),  PlacementSection(p)));
        // The attach picker is only added when there is another picture to attach to.
        if (Pieces.Count > 1)
            _inspector.AddChild(Section(GarleZa.Loc.T("ATTACHED TO"), AttachSection(p)));
        // Pose, timing and the balance point are only shown for a part that opens.
        if (DeployEnabled)
            _inspector.AddChild(Section(GarleZa.Loc.F("POSE AT {0}", ActiveKeyLabel()), PoseSection(p)));
        if (DeployEnabled)
            _inspector.AddChild(Section(GarleZa.Loc.T("TIMING (ALL POINTS)"),     TimingSection(p)));
        _inspector.AddChild(Section(GarleZa.Loc.T("MOTIONS"),    MotionsSection(p)));
        _inspector.AddChild(Section(GarleZa.Loc.T("COLLISION"),  CollisionSection(p)));
        if (DeployEnabled)
            _inspector.AddChild(Section(GarleZa.Loc.T("BALANCE POINT"), BalanceSection()));
    }

    private Control EmptyInspector()
    {
        // Shown when nothing is selected. Its button opens the picture picker and turns the chosen
        // reference into a new piece.
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        box.AddChild(UiKit.IconLabel(LucideIcons.Images, 18, AppTheme.TextDim));
        box.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("A part is drawn from pictures. Add one, then move, turn and animate it here."), 13, AppTheme.TextSecondary));
        box.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("ADD PICTURE"), () =>
            OpenPicturePicker(reference => AddPiece(reference)), LucideIcons.Plus));
        return box;
    }

    private static Control Section(string title, Control body)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        box.AddChild(UiKit.SectionLabel(title));
        box.AddChild(body);
        return box;
    }

    /// <summary>
    /// Vertical container that fills the width, with the gap scaled by AppTheme.S and rounded to
    /// whole pixels.
    /// </summary>
    private static VBoxContainer Stack(float gap = 8f)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(gap)));
        return box;
    }

    /// <summary>
    /// Places two controls side by side in a two-column grid, as used for the X/Y and W/H pairs.
    /// </summary>
    private static GridContainer Pair(Control a, Control b)
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        grid.AddChild(a);
        grid.AddChild(b);
        return grid;
    }

    private InspectorNumberField Number(string caption, double value, double step,
        Action<double> apply, double min = -1000, double max = 1000, string unit = "", int decimals = 2)
    {
        var field = new InspectorNumberField(caption, value, step, min, max, unit, decimals);
        // The field itself is the undo key, so a drag that commits many times in a row becomes one
        // undo entry. PushUndoFor runs before apply, so the entry is pushed ahead of the change.
        field.Committed += v =>
        {
            PushUndoFor(field);
            apply(v);
            RebuildPieceList();
            RefreshStatus();
            RedrawViews();
        };
        return field;
    }

    /// <summary>Merged bordered segments rather than a native dropdown. A dropdown is used
    /// only where the options would not fit side by side on a compact or portrait phone
    /// layout.</summary>
    private static Control Choice(string[] options, int selected, Action<int> onChange)
    {
        // && binds tighter than ||. A dropdown is used for five or more options on a compact
        // layout, or four or more in portrait on mobile; every other case gets a merged button
        // row.
        if (AppTheme.IsCompact && options.Length >= 5 || (AppTheme.IsPortrait && AppTheme.IsMobile && options.Length >= 4))
        {
            var list = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true,
                CustomMinimumSize = new Vector2(0f, AppTheme.TouchMin(new Vector2(0f, 36f)).Y) };
            foreach (var o in options) list.AddItem(o);
            // Clamped so that -1, which Array.IndexOf returns for an unlisted value, still selects
            // the first item. The button row receives the index unclamped.
            list.Select(Math.Clamp(selected, 0, options.Length - 1));
            // Both forms play the click sound before reporting the choice, if an audio instance
            // exists.
            list.ItemSelected += i => { GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick(); onChange((int)i); };
            return list;
        }
        var row = UiMergedButtonRow.Choice(options, selected, i => { GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick(); onChange(i); });
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.CustomMinimumSize = new Vector2(0f, AppTheme.TouchMin(new Vector2(0f, 34f)).Y);
        return row;
    }

    private static Control Caption(string text)
    {
        var label = UiKit.MonoLabel(text, 11, AppTheme.TextSecondary);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    private static Control Hint(string text)
    {
        return UiKit.BodyLabel(text, 11, AppTheme.TextDim);
    }

    private Control PieceHeader(EditablePiece p)
    {
        // Index read when the header is built; the reorder, duplicate and delete buttons all act
        // on this captured position.
        var idx = Pieces.IndexOf(p);
        var col = Stack(4f);

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.AddChild(Thumb(p, 36));
        var name = new LineEdit { Text = p.Id, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = GarleZa.Loc.T("Picture name (used for attachments)") };
        UiKit.ApplyLineEdit(name, new Vector2(80, 36), fontSize: 14);
        name.TextSubmitted += txt =>
        {
            // The typed text is reduced by ModIdentity.SlugSegment, falling back to the raw text
            // when that yields nothing, and UniqueId then adjusts the result. An unchanged id
            // returns early, so no undo entry is added.
            var id = UniqueId(ModIdentity.SlugSegment(txt) is { Length: > 0 } slug ? slug : txt ?? "");
            if (id == p.Id) return;
            PushUndo();
            RenamePiece(p, id);
            RefreshAll();
        };
        name.FocusExited += () =>
        {
            // Leaving the field applies the same rename as pressing Enter, so an edit is kept when
            // focus moves elsewhere.
            var id = UniqueId(ModIdentity.SlugSegment(name.Text) is { Length: > 0 } slug ? slug : name.Text ?? "");
            if (id == p.Id) return;
            PushUndo();
            RenamePiece(p, id);
            RefreshAll();
        };
        row.AddChild(name);
        col.AddChild(row);

        var actions = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        actions.AddChild(IconButton(LucideIcons.SendToBack, GarleZa.Loc.T("Send back (draw behind)"), () =>
        {
            PushUndo();
            // The order of Pieces is the draw order, with earlier pictures drawn behind. Example:
            // in [A, B, C] with C at index 2, removing it and inserting at 1 gives [A, C, B]. The
            // idx > 0 argument guards the first picture, so idx - 1 is never below zero.
            Pieces.RemoveAt(idx); Pieces.Insert(idx - 1, p);
            SelectedPiece = idx - 1; RefreshAll();
        }, idx > 0));
        actions.AddChild(IconButton(LucideIcons.BringToFront, GarleZa.Loc.T("Bring forward (draw in front)"), () =>
        {
            PushUndo();
            // Moves the picture one step later in the draw order: [A, B, C] with A at index 0
            // becomes [B, A, C]. The selection follows the moved picture.
            Pieces.RemoveAt(idx); Pieces.Insert(idx + 1, p);
            SelectedPiece = idx + 1; RefreshAll();
        }, idx < Pieces.Count - 1));
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        actions.AddChild(IconButton(LucideIcons.CopyPlus, GarleZa.Loc.T("Duplicate"), () => DuplicatePiece(idx), true));
        var deleteButton = IconButton(LucideIcons.Trash, GarleZa.Loc.T("Delete picture"), () => DeletePiece(idx), true);
        actions.AddChild(deleteButton);
        // The danger colour is applied to the delete button only, through the theme binding.
        UiThemeBinding.AddUiColorOverride(deleteButton, "font_color", AppTheme.DangerBright);
        col.AddChild(actions);
        return col;
    }

    private Control PictureSection(EditablePiece p)
    {
        var col = Stack(8f);
        var choose = UiKit.OutlinedButton(
            p.Texture.Length == 0 ? GarleZa.Loc.T("CHOOSE PICTURE") : GarleZa.Loc.T("CHANGE PICTURE"),
            () => OpenPicturePicker(reference => { PushUndo(); p.Texture = reference; RefreshAll(); }),
            LucideIcons.Image);
        choose.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.AddChild(choose);
        col.AddChild(Hint(p.Texture.Length == 0 ? GarleZa.Loc.T("No picture yet.") : DisplayNameFor(p.Texture)));
        // Mirroring rebuilds the piece list and redraws without calling RefreshAll.
        col.AddChild(UiKit.ToggleRow(GarleZa.Loc.T("Also draw a mirrored copy"), p.MirrorX, v =>
        { PushUndo(); p.MirrorX = v; RebuildPieceList(); RedrawViews(); }));
        return col;
    }

    private Control PlacementSection(EditablePiece p)
    {
        var col = Stack(8f);
        var rect = p.BaseRect;

        // Position is shown and typed as the picture's centre, with Y pointing up; the stored
        // rectangle keeps its own coordinates.
        var centreX = rect.X + rect.W / 2.0;
        // Example: a stored rect at X 1, Y -3, W 2, H 2 has its centre at (2, -2), which is shown
        // as X 2, Y 2 because Y is negated for display.
        var centreY = rect.Y + rect.H / 2.0;
        col.AddChild(Pair(
            Number("X", centreX, 0.05, v => { MoveTo(v, p.BaseRect.Y + p.BaseRect.H / 2.0); }, min: -1000, max: 1000, unit: "m"),
            Number("Y", -centreY, 0.05, v => { MoveTo(p.BaseRect.X + p.BaseRect.W / 2.0, -v); }, min: -1000, max: 1000, unit: "m")));
        col.AddChild(Pair(
            Number("W", rect.W, 0.05, v => SetSizeKeepingCentre(p, v, p.BaseRect.H), 0.01, 500, "m"),
            Number("H", rect.H, 0.05, v => SetSizeKeepingCentre(p, p.BaseRect.W, v), 0.01, 500, "m")));

        // The pivot is the point the picture turns and stretches around.
        var pivot = p.PivotOrCentre();
        col.AddChild(Caption(GarleZa.Loc.T("PIVOT (it turns and stretches around this point)")));
        // The pivot's Y is negated for display in the same way as the position.
        col.AddChild(Pair(
            Number("X", pivot.X, 0.05, v => SetPivot(p, new Vec2D(v, p.PivotOrCentre().Y)), unit: "m"),
            Number("Y", -pivot.Y, 0.05, v => SetPivot(p, new Vec2D(p.PivotOrCentre().X, -v)), unit: "m")));
        var pivotRow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pivotRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        pivotRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        (string Text, double FractionX, double FractionY)[] pivotChoices = new[]
        {
            (GarleZa.Loc.T("TOP"),    X: 0.5, Y: 0.0),
            (GarleZa.Loc.T("CENTER"), X: 0.5, Y: 0.5),
            (GarleZa.Loc.T("BOTTOM"), X: 0.5, Y: 1.0),
            (GarleZa.Loc.T("LEFT"),   X: 0.0, Y: 0.5),
            (GarleZa.Loc.T("RIGHT"),  X: 1.0, Y: 0.5)
        };
        // The fractions are of the picture's width and height. TOP is height fraction 0, so stored
        // Y grows downward, which is why the fields above negate it.
        for (var i = 0; i < pivotChoices.Length; i++)
        {
            var (label, fx, fy) = pivotChoices[i];
            // Uses the picture's rect at the time of the click.
            var b = UiKit.Chip(label, false, () => SetPivot(p, PivotForRectFraction(p.BaseRect, fx, fy)), 14);
            // Chips act as plain buttons here, so none stays pressed after a click.
            b.ToggleMode = false;
            b.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            b.CustomMinimumSize = new Vector2(AppTheme.S(52), AppTheme.TouchMin(new(0, 30)).Y);
            b.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
            pivotRow.AddChild(b);
        }
        col.AddChild(pivotRow);

        // At any key after the first, these fields still edit the closed position, and the hint
        // says so.
        if (DeployEnabled && ActiveKey > 0)
            col.AddChild(Hint(GarleZa.Loc.T("Placement is the CLOSED position. Use POSE for how it moves.")));
        return col;
    }

    // ===================================================================================
    //  Pieces
    // ===================================================================================

    private Control AttachSection(EditablePiece p)
    {
        var col = Stack(8f);
        var options = new List<string> { GarleZa.Loc.T("None (fixed to the part)") };
        // Offers every other picture except those already hanging from p through any chain of
        // parents, so choosing a parent can never close a loop. Option 0 stands for no parent.
        options.AddRange(Pieces.Where(q => q != p && !AttachesTo(q, p)).Select(q => q.Id));
        var picker = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true,
            CustomMinimumSize = new Vector2(0f, AppTheme.TouchMin(new Vector2(0f, 36f)).Y) };
        for (var i = 0; i < options.Count; i++)
        {
            picker.AddItem(options[i], i);
            // Picture ids start after option 0, so matching against the current parent starts at
            // index 1.
            if (i > 0 && options[i] == p.AttachTo) picker.Select(i);
        }
        if (p.AttachTo == null) picker.Select(0);
        picker.ItemSelected += i =>
        {
            PushUndo();
            // Index 0 clears the parent. Any other index maps back to the id at the same position
            // in options, since the picker was filled in that order.
            p.AttachTo = i == 0 ? null : options[(int)i];
            RefreshAll();
        };
        col.AddChild(picker);

        // The anchor and rotation controls are only shown once a parent is set.
        if (p.AttachTo == null)
        {
            col.AddChild(Hint(GarleZa.Loc.T("Attach it to another picture to ride along when that one moves.")));
            return col;
        }

        col.AddChild(Caption(GarleZa.Loc.T("FOLLOWS THE PARENT'S")));
        // The order must match the labels passed to Choice: Middle is Center, Tip is Tip, Hinge is
        // Start and Far edge is TipX.
        DeployableAttachAnchor[] anchorChoices =
        {
            DeployableAttachAnchor.Center,
            DeployableAttachAnchor.Tip,
            DeployableAttachAnchor.Start,
            DeployableAttachAnchor.TipX
        };
        col.AddChild(Hint(GarleZa.Loc.T("Placement X and Y slide the picture against this point.")));
        col.AddChild(Choice(new[] { GarleZa.Loc.T("Middle"), GarleZa.Loc.T("Tip"), GarleZa.Loc.T("Hinge"), GarleZa.Loc.T("Far edge") },
            Array.IndexOf(anchorChoices, p.AttachAt),
            i => { PushUndo(); p.AttachAt = anchorChoices[i]; RedrawViews(); }));
        col.AddChild(UiKit.ToggleRow(GarleZa.Loc.T("Also turns with the parent"), p.InheritRotation,
            v => { PushUndo(); p.InheritRotation = v; RedrawViews(); }));
        return col;
    }

    /// <summary>
    /// Walks the candidate's chain of parents and reports whether the piece appears in it. Example:
    /// C attached to B and B to A; asking about C and A visits B, then A, and returns true. The
    /// seen set ends the walk if an id repeats. A parent id with no matching piece yields null and
    /// ends the walk with false.
    /// </summary>
    private bool AttachesTo(EditablePiece candidate, EditablePiece piece)
    {
        var seen = new HashSet<string>();
        var cur = candidate.AttachTo;
        while (cur != null && seen.Add(cur))
        {
            if (cur == piece.Id) return true;
            cur = Pieces.FirstOrDefault(q => q.Id == cur)?.AttachTo;
        }
        return false;
    }

    private Control PoseSection(EditablePiece p)
    {
        var col = Stack(8f);

        // One label per key time. The key picker is only added when there are four keys or fewer.
        var keyLabels = Enumerable.Range(0, KeyTimes.Count).Select(ActiveKeyLabel).ToArray();
        if (keyLabels.Length <= 4)
        {
            col.AddChild(Choice(keyLabels.Select((l, i) => $"{l}  ·  {KeyTimeLabel(i)}").ToArray(), ActiveKey, SetActiveKey));
        }
        // The active key is captured, so every commit from this section edits the same key even if
        // the active key changes before a rebuild.
        var active = ActiveKey;
        var keyTime = KeyTimes[active];
        var pose = p.PoseAt(active);
        // Only decides the closing hint; the pose fields are built either way.
        var writable = p.CanPoseAt(keyTime);

        // Each setter re-reads the pose at commit time and replaces one component, so edits from
        // the other fields are kept. Rotation is shown in degrees and stored in radians, and ±3600
        // degrees is ten turns.
        col.AddChild(Number(GarleZa.Loc.T("ROTATE"), Mathf.RadToDeg(pose.RotationRad), 1, v => { var q = p.PoseAt(active); q.RotationRad = v * Math.PI / 180.0; p.SetPose(active, q); }, min: -3600, max: 3600, unit: "°", decimals: 1));
        // Shift is offered only to pictures without a parent.
        if (p.AttachTo == null)
            col.AddChild(Pair(
                Number(GarleZa.Loc.T("SHIFT X"), pose.Translate.X, 0.05, v => { var q = p.PoseAt(active); q.Translate = new Vec2D(v, q.Translate.Y); p.SetPose(active, q); }, unit: "m"),
                Number(GarleZa.Loc.T("SHIFT Y"), -pose.Translate.Y, 0.05, v => { var q = p.PoseAt(active); q.Translate = new Vec2D(q.Translate.X, -v); p.SetPose(active, q); }, unit: "m")));
        else col.AddChild(Hint(GarleZa.Loc.T("Position follows the parent, so there is no shift.")));
        // Stretch is shown as a percentage: 150 stores a scale of 1.5, and the field allows 0 to
        // 2500 %.
        col.AddChild(Pair(
            Number(GarleZa.Loc.T("STRETCH W"), pose.Scale.X * 100, 5, v => { var q = p.PoseAt(active); q.Scale = new Vec2D(v / 100, q.Scale.Y); p.SetPose(active, q); }, min: 0, max: 2500, unit: "%", decimals: 0),
            Number(GarleZa.Loc.T("STRETCH H"), pose.Scale.Y * 100, 5, v => { var q = p.PoseAt(active); q.Scale = new Vec2D(q.Scale.X, v / 100); p.SetPose(active, q); }, min: 0, max: 2500, unit: "%", decimals: 0)));

        if (!writable)
            col.AddChild(Hint(GarleZa.Loc.T("This picture has finished its move by this point. Change its timing to pose it here.")));
        return col;
    }

    private Control TimingSection(EditablePiece p)
    {
        var col = Stack(8f);
        // Label i maps to the i-th value of Enum.GetValues, which lists DeployableEasing in value
        // order, so the five labels have to follow that order.
        var easings = Enum.GetValues<DeployableEasing>();
        col.AddChild(Choice(new[] { GarleZa.Loc.T("Linear"), GarleZa.Loc.T("Ease in"), GarleZa.Loc.T("Ease out"), GarleZa.Loc.T("Smooth"), GarleZa.Loc.T("Bounce") },
            Array.IndexOf(easings, p.Easing), i => ChangePieceTiming(p, easings[i], p.Delay, p.Duration)));
        // Delay and duration are fractions of the whole opening, shown as percentages. Setting
        // DELAY to 70 while the duration is 0.5 stores a delay of 0.7 and cuts the duration to 0.3
        // plus 1e-9, so the move ends by the end of the opening. DURATION is never stored below
        // 0.05.
        col.AddChild(Pair(
            TimingField(GarleZa.Loc.T("DELAY"), p.Delay * 100, v => ChangePieceTiming(p, p.Easing, v / 100, Math.Min(p.Duration, 1 - v / 100 + 1e-9))),
            TimingField(GarleZa.Loc.T("DURATION"), p.Duration * 100, v => ChangePieceTiming(p, p.Easing, p.Delay, Math.Max(0.05, v / 100)))));
        col.AddChild(Hint(GarleZa.Loc.T("DELAY and DURATION stagger this picture within the whole opening, as a percentage of it.")));
        return col;
    }

    private InspectorNumberField TimingField(string caption, double value, Action<double> apply)
    {
        // Step 5, range 0 to 100 %, whole numbers only. Commits go straight to apply, without the
        // PushUndoFor call and refreshes that Number adds.
        var field = new InspectorNumberField(caption, value, 5, 0, 100, "%", 0);
        field.Committed += apply;
        return field;
    }

    private Control CollisionSection(EditablePiece p)
    {
        var col = Stack(8f);
        col.AddChild(UiKit.ToggleRow(GarleZa.Loc.T("Solid"), p.HasCollision, v =>
        { PushUndo(); p.HasCollision = v; RefreshAll(); }));
        if (!p.HasCollision)
        {
            col.AddChild(Hint(GarleZa.Loc.T(NotSolidHint)));
        }
        else
        {
            // Counts only polygons with at least three points; a null list counts as none.
            var shapes = p.CollisionPolygons?.Count(poly => poly.Points.Count >= 3) ?? 0;
            var drawShape = UiKit.OutlinedButton(
                shapes > 0 ? GarleZa.Loc.T("EDIT SHAPE") : GarleZa.Loc.T("DRAW SHAPE"),
                () => OpenPieceColliderEditor(p),
                LucideIcons.PenTool);
            drawShape.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            col.AddChild(drawShape);
            // With no drawn shape, the hint says the whole rectangle is solid.
            col.AddChild(Hint(shapes == 0
                ? GarleZa.Loc.T("Solid as its whole rectangle. Draw a shape for a tighter fit.")
                : GarleZa.Loc.P(shapes,
                    "{0} drawn shape follows the picture.",
                    "{0} drawn shapes follow the picture.")));
            // Which of the two hints is shown depends on whether the part opens.
            col.AddChild(Hint(GarleZa.Loc.T(DeployEnabled ? SolidWhileOpeningHint : SolidAtRestHint)));
        }
        // The whole-part setting is shown whenever the part opens, whatever this picture's own
        // Solid setting is.
        if (DeployEnabled)
        {
            col.AddChild(Caption(GarleZa.Loc.T("WHOLE PART")));
            col.AddChild(UiKit.ToggleRow(GarleZa.Loc.T("Part body stays solid"), SolidBody, SetSolidBody));
            col.AddChild(Hint(GarleZa.Loc.T(SolidBodyHint)));
        }
        return col;
    }
}
