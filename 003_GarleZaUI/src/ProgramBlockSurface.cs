/*
 * Draws a program block as filled polygons and turns left-button presses into clicks or drags.
 * _Draw calls UpdateGeometry, which rebuilds the face, shade and well outlines through
 * ProgramBlockGeometry only when the size, metrics, shape, flag bitmask or mouth positions differ
 * from the last build, and keeps them in reused arrays. For flow blocks, MeasureMouths maps each
 * mouth control's rect into this control's space. If any mouth is invalid, it falls back to one
 * preview mouth. _GetDragData builds a second, non-interactive surface as the drag preview.
 */
using System;
using Godot;
using System.Collections.Generic;

namespace GarleZa.UI
{
    /// <summary>
    /// The visible face of a program block, also used as its own drag preview.
    /// Outlines come from ProgramBlockGeometry; this class fills them.
    /// </summary>
    public partial class ProgramBlockSurface : MarginContainer
    {
        /// <summary>Depth of the bottom tab, in dp.</summary>
        public const float ConnectorDepth = 5f;

        /// <summary>Left and right label inset of the drag preview, in dp.</summary>
        public const float TextInset = 10f;

        /// <summary>
        /// Both values are in dp and scaled with AppTheme.S. The badge centre sits this far in from
        /// the top-right corner.
        /// </summary>
        private const float ErrorBadgeInset = 9f;
        private const float ErrorBadgeRadius = 4f;

        public ProgramBlockShape Shape { get; set; } = ProgramBlockShape.Command;
        public UiColor Tint { get; set; } = AppTheme.Accent;

        /// <summary>Round the block's top corners.</summary>
        public bool RoundTop { get; set; } = true;
        /// <summary>Round the block's bottom corners.</summary>
        public bool RoundBottom { get; set; } = true;

        public bool Selected { get; set; }
        public bool HasError { get; set; }

        /// <summary>
        /// Keep the bottom tab inside this control's rect, reserving room for it
        /// below the content.
        /// </summary>
        public bool TabInsideRect { get; set; }

        /// <summary>Whether a terminal block still has a bottom tab.</summary>
        public bool ConnectsBelow { get; set; }

        /// <summary>The block whose selection a drop target's face follows.</summary>
        public ProgramBlockSurface Host { get; set; }

        /// <summary>
        /// This text is read only in _GetDragData, for the label on the drag preview.
        /// </summary>
        public string PreviewText { get; set; } = Loc.T("Block");

        /// <summary>
        /// Controls marking where a flow block's mouths open. A change of any
        /// of their rects queues a redraw.
        /// </summary>
        public Control[] Mouths
        {
            get => _mouths;
            set
            {
                _mouths = value;
                // With a null array, MeasureMouths sees a count of zero and uses the single
                // preview mouth.
                if (value is null) return;
                foreach (var control in value) control.ItemRectChanged += QueueRedraw;
            }
        }
        private Control[] _mouths;

        /// <summary>Supplies the payload when a drag starts; null disables dragging.</summary>
        public Func<Variant> DragData { get; set; }

        /// <summary>Fired when the left button is released without the pointer having moved.</summary>
        public Action Clicked { get; set; }

        /// <summary>Fired when a drag ends, if this surface supplies drag data.</summary>
        public Action DragEnded { get; set; }

        /// <summary>
        /// A left press sets _pointerDown. _pointerMoved is set once the pointer travels 5 dp or a
        /// drag starts. Clicked fires on release only if the press was seen and no movement was
        /// recorded.
        /// </summary>
        private bool _pointerDown, _pointerMoved;
        private Vector2 _pointerOrigin;

        /// <summary>
        /// DropTarget never has a tab, and Terminal has one only when ConnectsBelow is set.
        /// </summary>
        private bool HasBottomTab => Shape == ProgramBlockShape.EventHat
                                  || Shape == ProgramBlockShape.Command
                                  || Shape == ProgramBlockShape.Flow
                                  || (Shape == ProgramBlockShape.Terminal && ConnectsBelow);

        /// <summary>
        /// Every shape but DropTarget always draws the shade band. A drop target draws it only when
        /// its bottom is rounded.
        /// </summary>
        private bool HasShade => Shape != ProgramBlockShape.DropTarget || RoundBottom;

        /// <summary>
        /// Flow previews are 75 dp tall and all others 45 dp, so PreviewSize(Command, 180) gives
        /// AppTheme.Size(180, 45).
        /// </summary>
        public static Vector2 PreviewSize(ProgramBlockShape shape, float width) => AppTheme.Size(width, shape == ProgramBlockShape.Flow ? 75f : 45f);

        /// <summary>
        /// Each pair holds an open point list for the fill and a closed copy, with the first point
        /// repeated, for the antialiased outline.
        /// </summary>
        private Vector2[] _face = System.Array.Empty<Vector2>(),
            _faceClosed = System.Array.Empty<Vector2>(),
            _shade = System.Array.Empty<Vector2>(),
            _shadeClosed = System.Array.Empty<Vector2>(),
            _well = System.Array.Empty<Vector2>(), _wellClosed = System.Array.Empty<Vector2>();

        // Polygons are rebuilt only when the shape's size, metrics, or inputs
        // actually changed.
        private bool _liveMouths;
        /// <summary>
        /// The value -1 never matches a real bitmask (0 to 15), so the first draw always builds.
        /// </summary>
        private int _builtRounding = -1;
        private Vector2 _builtSize;
        private ProgramBlockGeometry.Metrics _builtMetrics;
        private ProgramBlockShape _builtShape;
        private ProgramBlockGeometry.Mouth[] _mouthNow = System.Array.Empty<ProgramBlockGeometry.Mouth>();
        private ProgramBlockGeometry.Mouth[] _mouthBuilt = System.Array.Empty<ProgramBlockGeometry.Mouth>();
        /// <summary>
        /// Like _builtRounding, -1 makes MouthsUnchanged fail on the first draw.
        /// </summary>
        private int _mouthBuiltCount = -1;
        /// <summary>
        /// All instances on a thread share one list. Its contents are copied into the instance
        /// arrays right after each build, so nothing is carried between calls.
        /// </summary>
        [ThreadStatic]
        private static List<System.Numerics.Vector2> _scratch;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Pass;
            // The bottom margin grows by the tab depth so content stays above the tab.
            // UpdateGeometry takes the same depth off the body height.
            if (TabInsideRect && HasBottomTab)
            {
                int bottom = GetThemeConstant("margin_bottom");
                AddThemeConstantOverride("margin_bottom", bottom + Mathf.RoundToInt(ProgramBlockGeometry.Px(ConnectorDepth, AppTheme.S(1f))));
            }
            // No per-frame work is needed, because redraws come from resize notifications and
            // mouth rect changes.
            SetProcess(false);
        }

        public override void _GuiInput(InputEvent inputEvent)
        {
            // When the surface can be dragged, touch events are taken here and not handled
            // further. The mouse cases below track presses.
            if (DragData != null && (inputEvent is InputEventScreenTouch or InputEventScreenDrag)) { AcceptEvent(); return; }
            switch (inputEvent)
            {
                case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                    if (button.Pressed) { _pointerDown = true; _pointerMoved = false; _pointerOrigin = button.Position; }
                    else { if (_pointerDown && !_pointerMoved) Clicked?.Invoke(); _pointerDown = false; }
                    AcceptEvent();
                    break;
                case InputEventMouseMotion motion when _pointerDown:
                    // The threshold is 5 dp scaled to the current UI size, so small jitter still
                    // counts as a click.
                    if (motion.Position.DistanceTo(_pointerOrigin) >= AppTheme.S(5f)) _pointerMoved = true;
                    AcceptEvent();
                    break;
            }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            if (DragData is null) return default;
            // This marks the press as moved, so the release that ends the drag is not read as a
            // click.
            _pointerMoved = true;
            Variant payload = DragData();
            // A dragged header previews as a plain command.
            var role = Shape == ProgramBlockShape.EventHat ? ProgramBlockShape.Command : Shape;
            // TabInsideRect makes the preview's own _Ready reserve tab room once it enters the
            // tree. Flow previews are 210 dp wide and all others 180 dp.
            var ghost = new ProgramBlockSurface
            {
                Tint = Tint,
                Shape = role,
                TabInsideRect = true,
                CustomMinimumSize = PreviewSize(role, role == ProgramBlockShape.Flow ? 210 : 180),
                MouseFilter = MouseFilterEnum.Ignore
            };
            int inset = Mathf.RoundToInt(AppTheme.S(TextInset));
            ghost.AddThemeConstantOverride("margin_left", inset);
            ghost.AddThemeConstantOverride("margin_right", inset);
            // The margins are zeroed before the preview enters the tree. Its _Ready then reads
            // margin_bottom as 0 and adds only the tab depth.
            ghost.AddThemeConstantOverride("margin_top", 0);
            ghost.AddThemeConstantOverride("margin_bottom", 0);
            var label = UiKit.SansLabel(PreviewText, 12, ProgramBlockPalette.TextOn(Tint));
            label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
            label.MouseFilter = MouseFilterEnum.Ignore;
            label.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            label.CustomMinimumSize = AppTheme.Size(0f, 40f);
            label.VerticalAlignment = VerticalAlignment.Center;
            ghost.AddChild(label);
            // The offset keeps the grab point inside the preview. At scale 1, a grab at (5, 40)
            // clamps to (18, 28), so the preview sits at (-18, -28).
            ghost.Position = new Vector2(-Mathf.Clamp(atPosition.X, AppTheme.S(18f), AppTheme.S(80f)), -Mathf.Clamp(atPosition.Y, AppTheme.S(12f), AppTheme.S(28f)));
            SetDragPreview(ghost);
            return payload;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationResized) { QueueRedraw(); return; }
            // Only drag-capable surfaces react to drag end. They clear the press left over from
            // the drag start before notifying.
            if (what != NotificationDragEnd || DragData is null) return;
            _pointerDown = false;
            DragEnded?.Invoke();
        }

        public override void _Draw()
        {
            // Rects of one pixel or less are skipped, so no polygon is built for a collapsed
            // control.
            if (Size.X <= 1 || Size.Y <= 1) return;
            // Metrics depend on the current UI scale. A scale change makes them differ from
            // _builtMetrics and forces a rebuild.
            var m = ProgramBlockGeometry.Metrics.At(AppTheme.S(1f));
            UpdateGeometry(in m);

            // A drop target takes its highlight from Host.Selected while Host is still a live
            // object. Every other shape uses its own Selected.
            Color fill = ((Shape == ProgramBlockShape.DropTarget ? Host != null && GodotObject.IsInstanceValid(Host) && Host.Selected : Selected)
                       ? ProgramBlockPalette.SelectedFace(Tint) : Tint);
            // The bottom band is drawn first, under the face.
            if (HasShade) Fill(_shade, _shadeClosed, ProgramBlockPalette.ShadeFor(fill));
            Fill(_face, _faceClosed, fill);

            // For a drop target, Selected picks the well colour, not the face colour.
            if (Shape == ProgramBlockShape.DropTarget)
                Fill(_well, _wellClosed,
                     Selected ? ProgramBlockPalette.WellActiveOn(Tint) : ProgramBlockPalette.WellOn(Tint));
            else if (HasError)
                DrawCircle(new Vector2(Size.X - AppTheme.S(ErrorBadgeInset), AppTheme.S(ErrorBadgeInset)), AppTheme.S(ErrorBadgeRadius), AppTheme.Red);
        }

        private void Fill(Vector2[] points, Vector2[] closed, Color color)
        {
            // Fewer than three points enclose no area, so nothing is drawn.
            if (points.Length < 3) return;
            DrawColoredPolygon(points, color);
            DrawPolyline(closed, color, 1f, antialiased: true);
        }

        private void UpdateGeometry(in ProgramBlockGeometry.Metrics m)
        {
            // With the tab kept inside the rect, the body ends a tab depth above the bottom edge.
            float body = TabInsideRect && HasBottomTab ? Size.Y - m.TabDepth : Size.Y;
            int mouthCount = MeasureMouths(in m, body);
            // The flags are packed into one number for the cache check. For example, rounded top
            // only with a bottom tab gives 1 | 8 = 9.
            int rounding = (RoundTop ? 1 : 0) | (RoundBottom ? 2 : 0) | (_liveMouths ? 4 : 0) | (HasBottomTab ? 8 : 0);
            if (_builtSize == Size && _builtMetrics == m && _builtShape == Shape && _builtRounding == rounding && MouthsUnchanged(mouthCount)) return;
            _builtSize = Size;
            _builtMetrics = m;
            _builtShape = Shape;
            _builtRounding = rounding;
            // Snapshot the mouths this shape is built from.
            if (_mouthBuilt.Length < mouthCount) _mouthBuilt = new ProgramBlockGeometry.Mouth[mouthCount];
            Array.Copy(_mouthNow, _mouthBuilt, mouthCount);
            _mouthBuiltCount = mouthCount;

            // The outline arrays are reused until the point count changes.
            var p = _scratch ??= new List<System.Numerics.Vector2>(96);
            // The face is built lifted by m.Shade when a shade is drawn, and the shade with no
            // lift. _Draw paints the shade first, so the face covers it except where the lift
            // leaves it exposed.
            Build(p, in m, body, HasShade ? m.Shade : 0f, mouthCount); Copy(p, ref _face, ref _faceClosed);
            Build(p, in m, body, 0f, mouthCount); Copy(p, ref _shade, ref _shadeClosed);
            if (Shape == ProgramBlockShape.DropTarget)
            {
                // The well's lift follows RoundBottom, matching the rule for HasShade on drop
                // targets.
                ProgramBlockGeometry.Well(p, in m, Size.X, body, RoundBottom ? m.Shade : 0f);
                Copy(p, ref _well, ref _wellClosed);
            }
        }

        private void Build(List<System.Numerics.Vector2> points, in ProgramBlockGeometry.Metrics m, float body, float lift, int mouthCount)
        {
            switch (Shape)
            {
                case ProgramBlockShape.EventHat:
                    ProgramBlockGeometry.Hat(points, in m, Size.X, body, lift, RoundBottom);
                    break;
                case ProgramBlockShape.Flow:
                    ProgramBlockGeometry.Flow(points, in m, Size.X, body, lift, _mouthNow.AsSpan(0, mouthCount), _liveMouths, RoundTop, RoundBottom);
                    break;
                // Command, Terminal and DropTarget all take this path. Only the HasBottomTab flag
                // tells them apart.
                default:
                    ProgramBlockGeometry.Command(points, in m, Size.X, body, lift, HasBottomTab, RoundTop, RoundBottom);
                    break;
            }
        }

        private static void Copy(List<System.Numerics.Vector2> points, ref Vector2[] target, ref Vector2[] closed)
        {
            // New arrays are made only when the point count changes. The closed array has one
            // extra slot for the repeated first point.
            if (target.Length != points.Count) { target = new Vector2[points.Count]; closed = new Vector2[points.Count + 1]; }
            for (int i = 0; i < points.Count; i++) closed[i] = target[i] = new Vector2(points[i].X, points[i].Y);
            // This repeats the first point at the end so the polyline closes the loop.
            if (points.Count > 0) closed[^1] = target[0];
        }

        private bool MouthsUnchanged(int count)
        {
            // A different count, including the initial -1, always forces a rebuild.
            if (count != _mouthBuiltCount) return false;
            for (int i = 0; i < count; i++) if (_mouthNow[i] != _mouthBuilt[i]) return false;
            return true;
        }

        private int MeasureMouths(in ProgramBlockGeometry.Metrics m, float body)
        {
            // This is reset on every call, so non-flow shapes and fallback cases report no live
            // mouths.
            _liveMouths = false;
            if (Shape != ProgramBlockShape.Flow) return 0;
            int count = _mouths?.Length ?? 0;
            // There is always at least one slot, because the fallback preview mouth goes in index
            // 0.
            if (_mouthNow.Length < System.Math.Max(1, count)) _mouthNow = new ProgramBlockGeometry.Mouth[System.Math.Max(1, count)];
            if (count > 0)
            {
                // The inverse of this control's global transform maps each mouth's global position
                // into local coordinates.
                var surface = GetGlobalTransform().AffineInverse();
                bool live = true;
                for (int i = 0; i < count && live; i++)
                {
                    Control control = _mouths[i];
                    if (!GodotObject.IsInstanceValid(control) || !control.IsInsideTree()) { live = false; break; }
                    var toSurface = surface * control.GetGlobalTransform();
                    var top = toSurface * Vector2.Zero;
                    float bottom = (toSurface * new Vector2(0, control.Size.Y)).Y;
                    var now = new ProgramBlockGeometry.Mouth(Mathf.Round(top.X), Mathf.Round(top.Y), Mathf.Round(bottom));
                    float above = i == 0 ? 0f : _mouthNow[i - 1].Bottom;
                    // A mouth must start strictly inside the width. Its top must lie at least
                    // TabDepth + Shade + 1 below the previous mouth's bottom, or below 0 for the
                    // first. Its bottom must sit between its top and the body end. For example, if
                    // TabDepth were 5 and Shade 3, the first top would need to be at least 9.
                    live = now.Left > 0f && now.Left < Size.X
                        && now.Top >= above + m.TabDepth + m.Shade + 1f
                        && now.Bottom >= now.Top && now.Bottom < body;
                    _mouthNow[i] = now;
                }
                // All mouths are used only if every one passed. One failure discards the whole
                // set.
                if (live) { _liveMouths = true; return count; }
            }
            // The fallback is one preview mouth sized from the body, with _liveMouths still false.
            _mouthNow[0] = ProgramBlockGeometry.PreviewMouth(in m, body);
            return 1;
        }
    }
}
