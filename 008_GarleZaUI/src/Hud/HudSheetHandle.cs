/*
 * A Godot control that draws the tab of a HUD instruments sheet and turns pointer input into tap,
 * long-press and drag callbacks. Every input event goes through one HudTouchGesture: _GuiInput
 * feeds it and maps its phases to callbacks, _Process ticks it so a long press can fire mid-hold,
 * and _Notification cancels it when the handle leaves the tree or hides. The Open, TabAtTop and
 * Compact setters and theme changes queue redraws, and _Draw reads the same gesture to show the
 * pressed look.
 */
using Godot;
using System;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud
{
    public partial class HudSheetHandle : Control
    {
        /// <summary>
        /// Unscaled design sizes, each passed through AppTheme.Deck.S before it is drawn or
        /// measured.
        /// </summary>
        private const float GripWidth = 10f;
        private const float GripGap = 3f;
        private const float TabHeight = 30f;
        private const float PadX = 10f;

        /// <summary>
        /// Pointer state shared by input, per-frame ticking, drawing and cancellation, so all of
        /// them see the same press.
        /// </summary>
        private readonly HudTouchGesture _gesture = new();
        private bool _open;
        private bool _compact;

        /// <summary>
        /// Callbacks are invoked with ?.Invoke, so any left unassigned are simply skipped; the drag
        /// ones receive global coordinates.
        /// </summary>
        internal Action Tapped;
        internal Action LongPressed;
        internal Action<Vector2> DragStarted;
        internal Action<Vector2> Dragged;
        internal Action<Vector2> DragEnded;

        private static string Caption => Loc.T("INSTRUMENTS");

        public bool Open
        {
            get => _open;
            set
            {
                // The equality guard avoids a redraw when the value does not change; the other
                // setters use the same guard.
                if (_open == value) return;
                _open = value;
                QueueRedraw();
            }
        }

        private bool _tabAtTop;

        public bool TabAtTop
        {
            get => _tabAtTop;
            set
            {
                if (_tabAtTop == value) return;
                _tabAtTop = value;
                QueueRedraw();
            }
        }

        public bool Compact
        {
            get => _compact;
            set
            {
                if (_compact == value) return;
                _compact = value;
                // Toggling Compact adds or removes the caption width, so the layout size must be
                // recomputed, not only redrawn.
                UpdateMinimumSize();
                QueueRedraw();
            }
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            FocusMode = FocusModeEnum.None;
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            TooltipText = Loc.T("Instruments");
        }

        /// <summary>
        /// Subscribing on enter and unsubscribing on exit keeps theme changes from reaching a
        /// handle that is out of the tree.
        /// </summary>
        public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
        public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;
        private void OnDeckChanged() { UpdateMinimumSize(); QueueRedraw(); }

        private static int FontSize => AppTheme.Deck.FontSize(11);

        /// <summary>The inset tab's tap band, in global coordinates. Sits on the visible TOP edge when anchored
        /// bottom, bottom edge when anchored to top.</summary>
        public Rect2 TabGlobalRect
        {
            get
            {
                Rect2 r = GetGlobalRect();
                float h = TabPx;
                // Full-width band of height TabPx: for a rect at y=100 with height 60 and TabPx
                // 30, it spans y=130..160 when anchored at the bottom, or y=100..130 at the top.
                return new Rect2(r.Position.X, _tabAtTop ? r.Position.Y : r.End.Y - h, r.Size.X, h);
            }
        }

        /// <summary>
        /// Rounds the scaled tab height up and caps it at the current height; before layout (Size.Y
        /// of 0) there is no cap. A scaled height of 37.5 gives 38, or 32 if the control is 32
        /// tall.
        /// </summary>
        public float TabPx => Mathf.Min(Mathf.Ceil(AppTheme.Deck.S(TabHeight)), Size.Y > 0 ? Size.Y : float.MaxValue);

        public override Vector2 _GetMinimumSize()
        {
            float barH = AppTheme.TouchMin(new Vector2(0, 48)).Y;
            // Width is two pads, the grip, the triangle size (5) and a 6-unit gap; the caption
            // branch adds another gap and the text width, matching the offsets used in _Draw.
            float w = AppTheme.Deck.S(PadX) * 2 + AppTheme.Deck.S(GripWidth) + AppTheme.Deck.S(5);
            w += AppTheme.Deck.S(6);
            if (!_compact)
                w += AppTheme.Deck.S(6) + AppTheme.HudBoldFont
                    .GetStringSize(Caption, fontSize: FontSize).X;
            // Width is never below barH, so even a compact handle stays at least a square touch
            // target.
            return new Vector2(Mathf.Ceil(Mathf.Max(w, barH)), Mathf.Ceil(barH));
        }

        public override void _Process(double delta)
        {
            // The long-press resolves on the clock, not on the finger: so the reveal HAPPENS while the press is still
            // in progress, not when it lifts.
            if (_gesture.Tick(delta)) LongPressed?.Invoke();
        }

        public override void _GuiInput(InputEvent @event)
        {
            switch (_gesture.Feed(@event))
            {
                case HudTouchGesture.Phase.Down:
                    AcceptEvent();
                    QueueRedraw();
                    break;
                case HudTouchGesture.Phase.Move:
                    AcceptEvent();
                    // A long press suppresses dragging, so a held press that later moves reports
                    // no drag.
                    if (_gesture.Dragged && !_gesture.LongPressed)
                    {
                        // DragStarted fires once per drag, with the original press point, before
                        // the first Dragged.
                        if (!_dragging)
                        {
                            _dragging = true;
                            DragStarted?.Invoke(GlobalOf(_gesture.Start));
                        }
                        Dragged?.Invoke(GlobalOf(_gesture.Position));
                    }
                    break;
                case HudTouchGesture.Phase.Up:
                    AcceptEvent();
                    QueueRedraw();
                    // A release that ends a drag is never also reported as a tap.
                    if (_dragging) { _dragging = false; DragEnded?.Invoke(GlobalOf(_gesture.Position)); }
                    else if (_gesture.WasTap) { UiAudio.Instance?.PlayClick(); Tapped?.Invoke(); }
                    break;
                default:
                    // Events the gesture does not recognise return without AcceptEvent, so they
                    // keep propagating.
                    return;
            }
        }

        /// <summary>The sheet's drag math runs in global coordinates, so touch points are converted out of this
        /// control's local space.</summary>
        private Vector2 GlobalOf(Vector2 local) => GetGlobalTransformWithCanvas() * local;

        private bool _dragging;

        public override void _Notification(int what)
        {
            // && binds tighter than ||, so this means leaving the tree, or a visibility change
            // that left the control hidden.
            if (what == NotificationExitTree || what == NotificationVisibilityChanged && !IsVisibleInTree())
            {
                // The handle can leave the tree or hide WHILE it still owns an armed pointer or a touch: cancel the
                // drag so it cannot resurface already "held", and so a release arriving later cannot misread as a tap.
                if (_dragging) DragEnded?.Invoke(GlobalOf(_gesture.Position));
                _dragging = false;
                _gesture.Cancel();
            }
        }

        public override void _Draw()
        {
            float barH = TabPx;
            var bar = DeckChrome.Snap(this, new Rect2(0, _tabAtTop ? 0 : Size.Y - barH, Size.X, barH));
            // Held but not yet dragged: only then is the press highlight and strong stroke shown.
            bool pressing = _gesture.Active && !_gesture.Dragged;
            var stroke = _open || pressing ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line;
            if (_open) DeckChrome.BottomDockedBand(this, bar, AppTheme.Deck.ScrimSolid, stroke);
            else DeckChrome.Frame(this, bar, AppTheme.Deck.Glass, stroke);
            if (pressing) DrawRect(bar, AppTheme.Deck.PressLift);

            float pad = AppTheme.Deck.S(PadX);
            float cy = bar.Position.Y + bar.Size.Y * 0.5f;

            float gripW = AppTheme.Deck.S(GripWidth);
            float gripGap = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(GripGap));
            float gripX = bar.Position.X + pad;
            // Three pixel-snapped grip lines at cy - gap, cy and cy + gap.
            for (int i = -1; i <= 1; i++)
            {
                float li = AppTheme.Deck.SnapToPixel(cy + i * gripGap);
                DeckChrome.HLine(this, gripX, gripX + gripW, li, AppTheme.Deck.Label);
            }

            if (!_compact)
            {
                float tx = gripX + gripW + AppTheme.Deck.S(6);
                var cap = AppTheme.HudBoldFont;
                int cs = FontSize;
                float baseline = DeckChrome.CenteredBaseline(cap, cs, bar.Position.Y, bar.Size.Y);
                DrawString(cap, new Vector2(Mathf.Round(tx), Mathf.Round(baseline)), Caption,
                    fontSize: cs, modulate: _open ? AppTheme.Deck.Ink : AppTheme.Deck.Title);
            }

            // Points TOWARD the sheet: an open tray is collapsed back by tapping the edge it hangs off.
            float ts = AppTheme.Deck.S(5);
            // Traced: open and bottom-anchored points Up, closed and bottom-anchored Down, open
            // and top-anchored Down, closed and top-anchored Up.
            DeckChrome.Triangle(this, new Vector2(bar.End.X - pad - ts * 0.5f, cy), ts,
                _open != _tabAtTop ? DeckChrome.Direction.Up : DeckChrome.Direction.Down, AppTheme.Deck.Label);
        }
    }
}
