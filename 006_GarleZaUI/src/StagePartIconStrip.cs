/*
 * Draws a stage's parts as a wrapping grid of square icons. Parts with the same definition, staged
 * action and free-hinge flag merge into one cell that shows a count. Sheet data arrives either
 * field by field through the property setters, which turn on processing so _Process relays out
 * once, or all at once through SetStage. Relayout regroups only when a sheet reference changes,
 * resizes the minimum height when the sheet or width changed, refreshes the optional glow child
 * and queues a redraw. Drawing, the glow callbacks and hit testing all place cells through
 * GroupRect, so they agree on one layout.
 */
using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// A stage sheet's parts as a compact icon strip. The same icon artwork as the
/// inspector's <see cref="StagePartPreviewTile"/>, but without its label.
/// </summary>
public partial class StagePartIconStrip : Control
{
    private const float MobileIconSide = 35f;
    private const float DesktopIconSide = 34f;
    private const float IconGap = 3f;
    private const float MobileMinimumStripHeight = 39f;
    private const float DesktopMinimumStripHeight = 38f;

    /// <summary>
    /// Created lazily by EnsureGlow and stays null until the strip is highlighted on a ready node.
    /// </summary>
    private StagePreviewGlow _glow;
    private bool _highlighted;
    private IReadOnlyList<string> _partIds = Array.Empty<string>();
    private IReadOnlySet<string> _offIds = new HashSet<string>();
    private IReadOnlySet<string> _forceOnIds = new HashSet<string>();
    private IReadOnlyDictionary<string, StagedAction> _actions = new Dictionary<string, StagedAction>();

    /// <summary>
    /// Snapshots of the sheet references used at the last regroup. Change detection is by
    /// reference, so editing the same collection in place does not trigger a regroup.
    /// </summary>
    private IReadOnlyList<string> _lastIds;
    private IReadOnlySet<string> _lastOff;
    private IReadOnlySet<string> _lastForceOn;
    private IReadOnlyDictionary<string, StagedAction> _lastActions;
    /// <summary>
    /// The -1 values make the first Relayout treat the width as changed (even a zero width differs
    /// by 1) and always assign the minimum size.
    /// </summary>
    private float _lastWidth = -1f;
    private float _lastMinimumHeight = -1f;
    private bool _shown = true;
    /// <summary>
    /// Whether the last _Draw actually painted, so that making the strip shown only redraws when
    /// needed.
    /// </summary>
    private bool _painted;

    private readonly List<IconGroup> _groups = new();

    /// <summary>
    /// Identical instances of the same part, in the same state, share one cell with a small
    /// count.
    /// </summary>
    private sealed class IconGroup
    {
        public required PartDef Def;
        /// <summary>
        /// Every part id merged into this cell, in sheet order. TryGroupAt hands this list out.
        /// </summary>
        public readonly List<string> Ids = new();
        public required StagedAction Action;
        public bool FreeHinge;

        public int Count => Ids.Count;
    }

    /// <summary>
    /// Called for every part id during regrouping with no null check, so it must be assigned before
    /// a relayout that has part ids.
    /// </summary>
    public Func<string, PartDef> ResolvePart;
    public Func<string, bool> IsFreeHinge;
    public bool Highlighted
    {
        get => _highlighted;
        set
        {
            _highlighted = value;
            // The setter can run before _Ready, so it only builds the glow on a ready
            // node. _Ready checks the flag instead.
            if (value && IsNodeReady()) EnsureGlow();
            _glow?.SetActive(value);
        }
    }

    /// <summary>
    /// Assigning the same instance does nothing. A new instance only schedules _Process, so the
    /// groups stay stale until the next frame.
    /// </summary>
    public IReadOnlyList<string> PartIds { get => _partIds; set => Assign(ref _partIds, value); }
    public IReadOnlySet<string> OffIds { get => _offIds; set => Assign(ref _offIds, value); }
    public IReadOnlySet<string> ForceOnIds { get => _forceOnIds; set => Assign(ref _forceOnIds, value); }
    public IReadOnlyDictionary<string, StagedAction> Actions { get => _actions; set => Assign(ref _actions, value); }

    public bool Shown
    {
        get => _shown;
        set
        {
            if (_shown == value) return;
            _shown = value;
            // Hiding never clears the picture. Showing again redraws only if the last draw was
            // skipped or a relayout invalidated it.
            if (value && !_painted) QueueRedraw();
        }
    }

    public override void _Ready()
    {
        if (Highlighted) EnsureGlow();
        // Processing starts off. The Relayout call picks up any values assigned before the node
        // was ready.
        SetProcess(false);
        Relayout();
    }

    /// <summary>
    /// The whole sheet in one assignment. Assigning PartIds, OffIds, ForceOnIds and Actions
    /// one by one defers the relayout to the next frame; this sets the fields and settles at once.
    /// </summary>
    public void SetStage(
        IReadOnlyList<string> partIds, IReadOnlySet<string> offIds,
        IReadOnlySet<string> forceOnIds,
        IReadOnlyDictionary<string, StagedAction> actions)
    {
        _partIds = partIds;
        _offIds = offIds;
        _forceOnIds = forceOnIds;
        _actions = actions;
        // Before the node is ready, nothing is done here and _Ready performs the relayout.
        if (IsNodeReady()) Relayout();
    }

    private void Assign<T>(ref T field, T value) where T : class
    {
        if (ReferenceEquals(field, value)) return;
        field = value;
        SetProcess(true);
    }

    public override void _Notification(int what)
    {
        // Width changes alter the column count, so a resize reflows the cells.
        if (what == NotificationResized && IsNodeReady()) Relayout();
    }

    private Rect2 GroupRect(int index)
    {
        // For example, at scale 1 on desktop with a width of 150, the columns are (150+3)/(34+3) =
        // 4. Index 5 then lands at column 1, row 1, giving the cell (37, 37, 34, 34).
        float side = IconSide();
        float gap = AppTheme.S(IconGap);
        int columns = ColumnCount(Size.X, side, gap);
        int column = index % columns;
        int row = index / columns;
        return new Rect2(column * (side + gap), row * (side + gap), side, side);
    }

    public override void _Draw()
    {
        // A width of 1 or less means the control is not laid out yet. It is marked unpainted so
        // that a later Shown or Relayout will redraw it.
        if (!_shown || Size.X <= 1f)
        {
            _painted = false;
            return;
        }
        _painted = true;
        for (int row = 0; row < _groups.Count; row++)
        {
            IconGroup group = _groups[row];
            StagePartPreviewTile.Draw(
                this, GroupRect(row), group.Def, group.Count, true,
                group.Action, false, group.FreeHinge);
        }
    }

    private void EnsureGlow()
    {
        if (_glow != null) return;
        _glow = new StagePreviewGlow
        {
            PaintArtwork = DrawGlowArtwork,
            PaintBadges = DrawGlowBadges,
        };
        _glow.SetActive(Highlighted);
        // The glow is a child node that paints through the two callbacks below, using the same
        // groups and rects as _Draw.
        AddChild(_glow, false, InternalMode.Disabled);
    }

    private void DrawGlowArtwork(CanvasItem canvas)
    {
        for (int row = 0; row < _groups.Count; row++)
            StagePartPreviewTile.DrawArtwork(
                canvas, StagePartPreviewTile.ArtworkRect(GroupRect(row), true),
                _groups[row].Def);
    }

    private void DrawGlowBadges(CanvasItem canvas)
    {
        for (int row = 0; row < _groups.Count; row++)
            StagePartPreviewTile.DrawBadges(
                canvas, GroupRect(row), _groups[row].Def, _groups[row].Count,
                _groups[row].Action, _groups[row].FreeHinge);
    }

    /// <summary>The group under a point, in the control's local space.</summary>
    public bool TryGroupAt(Vector2 local, out IReadOnlyList<string> ids, out StagedAction action)
    {
        // Cells do not overlap, so the first hit is the only hit. Ids is the group's live list,
        // not a copy.
        for (int row = 0; row < _groups.Count; row++)
        {
            if (!GroupRect(row).HasPoint(local)) continue;
            ids = _groups[row].Ids;
            action = _groups[row].Action;
            return true;
        }
        ids = Array.Empty<string>();
        action = default;
        return false;
    }

    private void BuildGroups()
    {
        _groups.Clear();
        foreach (string id in PartIds)
        {
            PartDef def = ResolvePart(id);
            // Ids that resolve to no definition are dropped. The counts can therefore add up to
            // fewer than PartIds.
            if (def == null) continue;
            bool freeHinge = IsFreeHinge?.Invoke(id) == true;
            // An explicit action wins over Off, and Off wins over ForceOn. A part in neither set
            // gets Toggle.
            StagedAction action = Actions.TryGetValue(id, out var staged)
                ? staged
                : OffIds.Count > 0 && OffIds.Contains(id) ? StagedAction.ForceOff
                : ForceOnIds.Count > 0 && ForceOnIds.Contains(id) ? StagedAction.ForceOn
                : StagedAction.Toggle;
            IconGroup group = null;
            // A linear search. Groups keep the order in which their first part appeared in
            // PartIds.
            for (int row = 0; row < _groups.Count; row++)
            {
                if (_groups[row].Def.Id != def.Id ||
                    _groups[row].Action != action ||
                    _groups[row].FreeHinge != freeHinge)
                    continue;
                group = _groups[row];
                break;
            }
            if (group == null)
            {
                group = new IconGroup
                { Def = def, Action = action, FreeHinge = freeHinge };
                _groups.Add(group);
            }
            group.Ids.Add(id);
        }
    }

    public override void _Process(double delta)
    {
        // Fires at most once per frame no matter how many fields changed.
        SetProcess(false);
        Relayout();
    }

    private void Relayout()
    {
        bool sheetChanged =
            !ReferenceEquals(_lastIds, PartIds) || !ReferenceEquals(_lastOff, OffIds) ||
            !ReferenceEquals(_lastForceOn, ForceOnIds) || !ReferenceEquals(_lastActions, Actions);
        if (sheetChanged)
        {
            _lastIds = PartIds;
            _lastOff = OffIds;
            _lastForceOn = ForceOnIds;
            _lastActions = Actions;
            BuildGroups();
        }
        // Width changes of half a pixel or less are ignored.
        bool sizeChanged = Mathf.Abs(Size.X - _lastWidth) > 0.5f;
        // Width is recorded only when something changed. Below that, the height is recomputed for
        // a sheet change even when the width is the same.
        if (!sheetChanged && !sizeChanged) return;
        _lastWidth = Size.X;

        if (Size.X > 1f)
        {
            float side = IconSide();
            float gap = AppTheme.S(IconGap);
            int columns = ColumnCount(Size.X, side, gap);
            // An empty sheet still counts as one row. With 5 groups and 4 columns this gives
            // (5+3)/4 = 2 rows. The height is then 2*34 + 1*3 = 71 before scaling, which is above
            // the desktop floor of 38.
            int rows = _groups.Count == 0
                ? 1 : (_groups.Count + columns - 1) / columns;
            float height = Mathf.Max(MinimumHeight(), rows * side + Mathf.Max(0, rows - 1) * gap);
            // Sub-pixel differences do not reassign CustomMinimumSize.
            if (Mathf.Abs(height - _lastMinimumHeight) > 0.5f)
            {
                _lastMinimumHeight = height;
                CustomMinimumSize = new Vector2(0f, height);
            }
        }
        // The glow and redraw are refreshed even when the width is too small to lay out. _Draw
        // then skips painting and leaves _painted false.
        _glow?.RefreshArtwork();
        _painted = false;
        if (_shown) QueueRedraw();
    }

    /// <summary>The square every slot occupies, at the platform's preview size.</summary>
    private static float IconSide()
        => AppTheme.S(AppTheme.IsMobile
            ? MobileIconSide : DesktopIconSide);

    /// <summary>The floor for the strip's height, at the platform's size.</summary>
    internal static float MinimumHeight() => AppTheme.S(AppTheme.IsMobile
        ? MobileMinimumStripHeight
        : DesktopMinimumStripHeight);

    /// <summary>As many columns as fit the width, at least one.</summary>
    private static int ColumnCount(float width, float side, float gap)
        => Math.Max(1, (int)((width + gap) / (side + gap)));

    /// <summary>
    /// Returns the center of a group's cell by group index, computed through the same GroupRect
    /// layout used for drawing.
    /// </summary>
    internal Vector2 DevTileCenter(int tile) => GroupRect(tile).GetCenter();
    internal bool DevPainted => _painted;
    /// <summary>
    /// True when the groups were built from the current sheet references, meaning no relayout is
    /// pending for a sheet change.
    /// </summary>
    internal bool DevGroupsCurrent
        => ReferenceEquals(_lastIds, PartIds) && ReferenceEquals(_lastOff, OffIds)
           && ReferenceEquals(_lastForceOn, ForceOnIds) && ReferenceEquals(_lastActions, Actions);
}
