/*
 * Turns left-button input on a palette tile into a palette scroll, a drag of the part, or a tap.
 * _GuiInput records where the press happened and the palette scroll offset at that moment. While
 * the press lasts, _Process polls the button every frame: it calls ContinuePointer while the
 * button is held and FinishPointer once it is released. _Input also catches a release anywhere on
 * screen. Subclasses supply OnBeginDrag and OnTap, and Builder must be assigned before any input
 * arrives.
 */
using System;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI
{
    /// <summary>
    /// Shared pointer lifecycle for palette tiles. Once the pointer moves past the decision distance, a
    /// press turns into a palette scroll or a drag. A release that did neither is a tap. A scroll can
    /// still turn into a pickup when <see cref="BuilderPaletteGesture.ScrollBecomesPickup"/> says so.
    /// </summary>
    public abstract partial class PalettePointerTile : Control
    {
        private const float DragSlopPx = 6f;
        /// <summary>
        /// Decision radius is whatever AppTheme.S(11) gives, never below 6. It is compared squared:
        /// with a radius of 11, a move of (8, 8) gives 128 ≥ 121, so the gesture is decided.
        /// </summary>
        private static float GestureDecidePx => Math.Max(6f, AppTheme.S(11f));
        /// <summary>
        /// Bound on how far the palette has scrolled since the press, passed to ScrollBecomesPickup
        /// when deciding whether a scroll may turn into a pickup.
        /// </summary>
        private static float RecoverableScrollPx => AppTheme.S(48f);

        internal BuilderController Builder;
        private bool _pressed, _dragging, _scrolling;
        private Vector2 _pressGlobal, _lastPointer;
        protected bool Hovered { get; private set; }
        protected virtual bool DragBlocked => false;
        /// <summary>
        /// Restored when a scroll turns into a pickup, so the palette returns to where it was at
        /// the press.
        /// </summary>
        private int _scrollAtPress;
        protected abstract void OnBeginDrag(Vector2 globalPos);
        protected abstract void OnTap(Vector2 globalPos);
        public override void _Notification(int what)
        {
            if (what != NotificationMouseEnter && what != NotificationMouseExit) return;
            // Entering sets Hovered only on desktop. Exiting always clears it. The redraw below
            // happens only when the value changes.
            bool over = what == NotificationMouseEnter && AppTheme.IsDesktop;
            if (over == Hovered) return;
            Hovered = over;
            QueueRedraw();
        }
        /// <summary>Hover highlight framed over the whole tile. Hovered is only set on desktop.</summary>
        protected void DrawHoverFace()
        {
            if (!Hovered) return;
            var rect = new Rect2(Vector2.Zero, Size);
            DeckChrome.Frame(this, DeckChrome.Snap(this, rect), AppTheme.WithA(AppTheme.TextPrimary, 0.05f), AppTheme.RuleStrong);
        }
        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            ClipContents = true;
        }
        public override void _Process(double delta)
        {
            if (!_pressed) return;
            // Polling keeps tracking the pointer after it leaves the tile, where _GuiInput would
            // no longer be called.
            if (Input.IsMouseButtonPressed(MouseButton.Left)) ContinuePointer(GetGlobalMousePosition());
            else FinishPointer(GetGlobalMousePosition());
        }
        public override void _GuiInput(InputEvent @event)
        {
            if (Builder.LaunchOnly)
            {
                // Read-only launch mode: no palette pickups. Swallow so a tap does not fall through.
                AcceptEvent();
                return;
            }
            if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed)
                {
                    _pressed = true;
                    _dragging = _scrolling = false;
                    _pressGlobal = GetGlobalMousePosition(); _lastPointer = _pressGlobal;
                    _scrollAtPress = Builder.PaletteScrollOffset;
                }
                // Both the press and the release of the left button are accepted here. Release
                // handling itself is done through _Input and _Process.
                AcceptEvent();
            }
        }
        public override void _Input(InputEvent @event)
        {
            if (!_pressed) return;
            // This fires even when the release happens outside the tile. FinishPointer clears
            // _pressed, so _Process does not finish the gesture a second time.
            if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
                FinishPointer(GetGlobalMousePosition());
        }
        private void ContinuePointer(Vector2 globalPos)
        {
            if (_scrolling)
            {
                if (!BuilderPaletteGesture.ScrollBecomesPickup(
                        Builder.PaletteDockGlobalRect.HasPoint(globalPos),
                        DragBlocked, Builder.PaletteScrollOffset - _scrollAtPress, RecoverableScrollPx))
                {
                    Builder.ScrollPaletteBy(Builder.PaletteScrollDelta(_lastPointer, globalPos));
                    _lastPointer = globalPos;
                    return;
                }
                // After restoring the offset, execution falls through. _dragging is now true, so
                // the decision block is skipped and UpdatePaletteDrag runs for this same position.
                Builder.PaletteScrollOffset = _scrollAtPress;
                _scrolling = false;
                BeginDrag(globalPos);
            }
            float decide = GestureDecidePx;
            // This is reached only while neither scrolling nor dragging. The decision is made
            // once, the first time the pointer is at least the radius away from the press point.
            if (!_dragging && globalPos.DistanceSquaredTo(_pressGlobal) >= decide * decide)
            {
                var delta = globalPos - _pressGlobal;
                if (BuilderPaletteGesture.IsScroll(
                    delta.X, delta.Y, Builder.PaletteScrollable,
                    Builder.PaletteDockGlobalRect.HasPoint(globalPos), Builder.PaletteScrollsHorizontally))
                {
                    _scrolling = true;
                    Builder.ScrollPaletteBy(Builder.PaletteScrollDelta(_lastPointer, globalPos));
                    _lastPointer = globalPos;
                    return;
                }
                // When the drag is blocked, the gesture stays undecided. Every later move past the
                // radius re-runs this check, so that move can still become a scroll.
                if (DragBlocked)
                {
                    _lastPointer = globalPos;
                    return;
                }
                BeginDrag(globalPos);
            }
            if (_dragging) Builder.UpdatePaletteDrag(globalPos);
            _lastPointer = globalPos;
        }
        // Dim the tile, hide the part-info popover the press may have raised, and hand off to the
        // concrete tile.
        private void BeginDrag(Vector2 globalPos)
        {
            Builder.HidePartInfo();
            _dragging = true;
            Modulate = AppTheme.WithA(Colors.White, 0.3f);
            OnBeginDrag(globalPos);
        }
        private void FinishPointer(Vector2 globalPos)
        {
            // Releasing a scroll only resets state. Releasing without scrolling or dragging counts
            // as a tap. Resetting Modulate undoes the dimming applied in BeginDrag.
            if (!_scrolling)
            {
                if (_dragging) Builder.EndPaletteDrag(globalPos);
                else OnTap(globalPos);
            }
            _pressed = _dragging = _scrolling = false;
            Modulate = Colors.White;
        }
    }
}
