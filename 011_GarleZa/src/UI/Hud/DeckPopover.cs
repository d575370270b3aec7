using System;
using Godot;
using DragScroll = GarleZa.UI.DragScroll;

namespace GarleZa.UI.Hud
{
    /// <summary>
    /// A <see cref="DeckCard"/> for self-sizing content opened from a small
    /// button. The owner learns of its dismissal through <see cref="Closing"/>.
    /// </summary>
    public partial class DeckPopover : DeckCard
    {
        /// <summary>
        /// The edge strips of the HUD chrome carry this group. The popover clamps
        /// to the area their union leaves free, so the top content can never
        /// slide under the title strip.
        /// </summary>
        public const string EdgeStripGroup = "deck_edge_strips";

        /// <summary>
        /// Bottom-anchored deck windows carry this group. Popovers whose column
        /// they cross cap their height at the window's top edge, so content
        /// scrolls rather than sliding under it.
        /// </summary>
        public const string BottomKeepClearGroup = "deck_popover_keepclear";

        /// <summary>How far a neighbouring deck window may overlap the
        /// popover's edge and still be covered by widening the popover.</summary>
        private const float SliverReach = 112f;

        private readonly DragScroll _scroll;
        private readonly float _designWidth;
        private Rect2? _anchor;
        private bool _closed;
        private bool _placeQueued;

        /// <summary>Insert the row(s) here — they are the whole visible card.</summary>
        public VBoxContainer Content { get; }

        /// <summary>The owner must react (invalidate its open handle, deselect).</summary>
        public event Action Closing;

        public bool IsClosed => _closed;

        /// <summary>
        /// Creates a popover with the given title and attaches it to
        /// <paramref name="host"/> itself.
        /// </summary>
        public static DeckPopover Open(Control host, string title, float designWidth)
        {
            var popover = new DeckPopover(designWidth) { Title = title };
            host.AddChild(popover);
            return popover;
        }

        private DeckPopover(float designWidth)
        {
            _designWidth = designWidth;
            Closable = true;
            // Opaque fill in the deck's solid scrim colour.
            var scrim = AppTheme.Deck.ScrimSolid;
            // The alpha is forced to 1 whatever the theme colour carries.
            scrim.A = 1f;
            Fill = scrim;
            CloseRequested += Close;

            _scroll = new DragScroll
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                MouseFilter = Control.MouseFilterEnum.Pass
            };
            Content = new VBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            Content.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(4f)));
            _scroll.AddChild(Content);
            AddChild(_scroll);

            // Every row added or resized changes the content's minimum and re-places the card.
            Content.MinimumSizeChanged += QueuePlace;
        }

        public override void _Ready()
        {
            base._Ready();
            GetViewport().SizeChanged += QueuePlace;
            // Re-place when the deck theme changes its scale.
            AppTheme.Deck.Changed += QueuePlace;
            QueuePlace();
            UiFade.Retrigger(this);
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            AppTheme.Deck.Changed -= QueuePlace;
            // The viewport can already be null while leaving the tree.
            var viewport = GetViewport();
            if (viewport != null)
                viewport.SizeChanged -= QueuePlace;
        }

        /// <summary>Lines the popover's left edge up with the anchor's left
        /// edge instead of ending it at the anchor's right edge.</summary>
        public bool AlignStart { get; set; }

        /// <summary>Places the popover beside an anchor rect given in global
        /// coordinates; a null anchor centres it in the free band.</summary>
        public void PlaceBeside(Rect2? anchorGlobal)
        {
            _anchor = anchorGlobal;
            QueuePlace();
        }

        public void Close()
        {
            if (_closed)
                return;
            // Set before Closing fires, so a handler that calls Close again returns at once.
            _closed = true;
            // Input stops at once; the visual fades out and frees itself.
            Closing?.Invoke();
            MouseFilter = Control.MouseFilterEnum.Ignore;
            _scroll.MouseFilter = Control.MouseFilterEnum.Ignore;
            SetProcessInput(false);
            UiFade.FreeFade(this);
        }

        /// <summary>Coalesces placement requests into one deferred
        /// <see cref="Place"/> call.</summary>
        private void QueuePlace()
        {
            // A closed card is not re-placed while it fades out.
            if (_placeQueued || _closed)
                return;
            _placeQueued = true;
            // Deferred, so adding many rows in one frame costs one placement.
            Callable.From(Place).CallDeferred();
        }

        /// <summary>The viewport area left free by the visible
        /// <see cref="EdgeStripGroup"/> strips: wide strips in the upper half
        /// push the top down, those in the lower half push the bottom up; tall
        /// strips bound the left or right side.</summary>
        public static Rect2 FreeBand(CanvasItem item)
        {
            var viewport = item.GetViewportRect().Size;
            var top = 0f;
            var bottom = viewport.Y;
            var left = 0f;
            var right = viewport.X;
            foreach (var node in item.GetTree().GetNodesInGroup(EdgeStripGroup))
            {
                if (node is not Control strip || !strip.Visible || !strip.IsVisibleInTree())
                    continue;
                Rect2 g = strip.GetGlobalRect();
                if (g.Size.X <= 0f || g.Size.Y <= 0f)
                    continue;
                Vector2 center = g.GetCenter();
                // A square strip counts as wide; only a strip taller than it is wide bounds a
                // side.
                if (g.Size.X >= g.Size.Y)
                {
                    if (center.Y < viewport.Y * 0.5f)
                        top = Mathf.Max(top, g.End.Y);
                    else
                        bottom = Mathf.Min(bottom, g.Position.Y);
                }
                else if (center.X > viewport.X * 0.5f)
                    right = Mathf.Min(right, g.Position.X);
                else
                    left = Mathf.Max(left, g.End.X);
            }
            return new Rect2(left, top, right - left, bottom - top);
        }

        private void Place()
        {
            // The flag is cleared before any work so that a request raised during or after this
            // pass queues a fresh one instead of being dropped.
            _placeQueued = false;
            if (_closed || !IsInsideTree())
                return;
            var view = GetViewportRect().Size;
            float margin = AppTheme.Deck.S(12f);
            // A side at the viewport edge keeps the exterior margin; one
            // butting a strip gets just the window gap.
            var slack = AppTheme.Deck.S(6f);
            Rect2 band = FreeBand(this);
            // Worked example: a strip ending at y 40 gives top = 40 + S(6); with no top strip, top
            // = S(12).
            float top = band.Position.Y + (band.Position.Y > 0f ? slack : margin);
            float bottom = band.End.Y - (band.End.Y < view.Y ? slack : margin);
            float left = band.Position.X + (band.Position.X > 0f ? slack : margin);
            float right = band.End.X - (band.End.X < view.X ? slack : margin);

            // Title bar and vertical padding, scaled like the content.
            float titleBar = AppTheme.Deck.S(22f);
            float pad = AppTheme.Deck.S(PadY);
            Vector2 contentMin = Content.GetCombinedMinimumSize();
            // At least the design width, wider if the content needs it.
            float width = Mathf.Max(AppTheme.Deck.S(_designWidth), contentMin.X);

            // A visible keep-clear panel in the lower half that crosses the
            // popover's own column lowers the bottom limit.
            var anchor = _anchor;
            // This predicts the horizontal span the card will take below, using the content width,
            // so lower panels can be tested against that column before the final size is known.
            float wallRight = anchor == null ? right
                : anchor.Value.Position.X >= right ? right
                : AlignStart ? Mathf.Min(anchor.Value.Position.X + width, right)
                : Mathf.Min(anchor.Value.End.X, right);
            float wallLeft = wallRight - width;
            foreach (var node in GetTree().GetNodesInGroup(BottomKeepClearGroup))
            {
                if (node is not Control obstacle || !obstacle.Visible || !obstacle.IsVisibleInTree())
                    continue;
                Rect2 o = obstacle.GetGlobalRect();
                // Panels whose centre lies in the upper half are ignored.
                if (o.GetCenter().Y < view.Y * 0.5f)
                    continue; // only a lower panel caps the height here
                if (o.End.X <= wallLeft || o.Position.X >= wallRight)
                    continue;
                // The bottom limit stops one slack above the panel's top edge.
                bottom = Mathf.Min(bottom, o.Position.Y - slack);
            }

            // The cap never drops below S(80), even when the free height is smaller; the card then
            // overflows the band and the clamp below pins it to the top limit.
            float maxHeight = Mathf.Max(AppTheme.Deck.S(80f), bottom - top - titleBar - 2f * pad);
            _scroll.CustomMinimumSize = new Vector2(width,
                Mathf.Min(contentMin.Y, maxHeight));
            // Scroll only when the content exceeds the cap.
            _scroll.VerticalScrollMode = contentMin.Y > maxHeight
                ? ScrollContainer.ScrollMode.Auto : ScrollContainer.ScrollMode.Disabled;

            var size = GetCombinedMinimumSize();
            Size = size;

            Vector2 target;
            if (anchor is Rect2 a)
            {
                // Below the anchor; an anchor past the right limit puts the
                // popover at that limit, level with the anchor.
                target = a.Position.X >= right
                    ? new Vector2(right - size.X, a.Position.Y)
                    : new Vector2(
                        AlignStart ? a.Position.X : Mathf.Min(a.End.X, right) - size.X,
                        Mathf.Max(a.End.Y + slack, top));
            }
            else
            {
                // Centered within the free band, not the viewport.
                target = new Vector2(
                    left + (right - left - size.X) * 0.5f,
                    top + (bottom - top - size.Y) * 0.5f);
            }
            // The Max keeps the clamp range valid when the card is wider than the band; then the
            // left limit wins. The vertical clamp does the same with the top limit.
            target.X = Mathf.Clamp(target.X, left, Mathf.Max(left, right - size.X));
            target.Y = Mathf.Clamp(target.Y, top, Mathf.Max(top, bottom - size.Y));

            // A visible deck window the popover overlaps by no more than
            // SliverReach at a side is covered by widening the popover there.
            float revealLeft = 0f, revealRight = 0f;
            // The overlap test uses the card's position and size before widening.
            var clear = new Rect2(target, size);
            foreach (var node in GetTree().GetNodesInGroup(TooltipPlacement.FrameClearGroup))
            {
                if (node is not DeckWindow peer || !peer.Visible || !peer.IsVisibleInTree())
                    continue;
                Rect2 g = peer.GetGlobalRect();
                if (!g.Intersects(clear))
                    continue;
                // Overlap is how far the peer's left edge sits left of the card. With target.X at
                // 300 and a peer at 220 it is 80, and the card widens 80 leftwards if that is
                // within the scaled reach. A peer starting left of the left limit is never
                // covered.
                float overlap = target.X - g.Position.X;
                if (overlap > 0f && overlap <= AppTheme.Deck.S(SliverReach)
                    && g.Position.X >= left)
                {
                    revealLeft = Mathf.Max(revealLeft, overlap);
                }
                float overhang = g.End.X - (target.X + size.X);
                if (overhang > 0f && overhang <= AppTheme.Deck.S(SliverReach)
                    && g.End.X <= right + slack)
                {
                    revealRight = Mathf.Max(revealRight, overhang);
                }
            }
            if (revealLeft > 0f || revealRight > 0f)
            {
                // Widening goes through the scroll's minimum so the rows stretch too. Shifting
                // target left by revealLeft keeps the old right edge plus revealRight. The widened
                // card is not clamped again.
                _scroll.CustomMinimumSize = new Vector2(
                    width + revealLeft + revealRight,
                    _scroll.CustomMinimumSize.Y);
                size = GetCombinedMinimumSize();
                Size = size;
                target.X -= revealLeft;
            }

            // Convert from canvas space to the parent's space.
            var parent = GetParent() as CanvasItem;
            // Only the parent's canvas origin is removed; its rotation and scale are not applied.
            var offset = parent != null ? parent.GetGlobalTransformWithCanvas().Origin : Vector2.Zero;
            // Rounded to whole pixels.
            Position = new Vector2(Mathf.Round(target.X), Mathf.Round(target.Y)) - offset;
            QueueRedraw();
        }
    }
}
