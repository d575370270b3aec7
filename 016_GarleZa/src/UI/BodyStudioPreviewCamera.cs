using GarleZa.Core.Maths;
using System;

namespace GarleZa.UI
{
    // The pure, testable maths for body studio preview navigation.
    // A camera maps paperUnit-space into a pan/zoom/rotate screen view. It knows nothing
    // of the view's controls; the view merely holds one and applies it.
    //
    // Angles are radians in screen space, where +Y points down. A positive
    // rotation is therefore clockwise on screen. RadialRotation below accounts for this.

    // A view onto a point of paperUnit-space: panned to Center, magnified Zoom times,
    // and spun Rotation radians clockwise about the viewport's centre.
    // Immutable, so gestures produce new cameras and the unchanged case stays by-value equal.
    public readonly record struct BodyStudioPreviewCamera(Vec2D Center, double Zoom, double Rotation = 0)
    {
        // The rotation that turns the view so the given direction away from the body points up.
        // A direction too short to be meaningful leaves the view unrotated.
        public static double RadialRotation(Vec2D awayFromBody)
        {
            // The threshold is a length of 1 paperUnit, compared squared so no square root is
            // taken.
            if (awayFromBody.LengthSquared <= 1)
            {
                return 0;
            }
            // Atan2 gives the direction's screen angle and the quarter turn brings it to up. For
            // (0, -5), already up, this is -π/2 + π/2 = 0; for (5, 0) it is π/2.
            return Math.Atan2(awayFromBody.Y, awayFromBody.X) + Math.PI / 2;
        }

        /// <summary>
        /// Inverse of the rotation in WorldToScreen. Zoom is a parameter so ZoomBetween can
        /// unproject with both the old and the new zoom.
        /// </summary>
        private Vec2D ScreenToWorldOffset(Vec2D screen, double zoom)
        {
            var cos = Math.Cos(Rotation);
            var sin = Math.Sin(Rotation);
            return new Vec2D((screen.X * cos - screen.Y * sin) / zoom, (screen.X * sin + screen.Y * cos) / zoom);
        }

        public Vec2D ScreenToWorld(Vec2D screen, Vec2D viewportSize)
        {
            // Screen points run from the viewport's top-left while the view turns about its
            // centre: in an 800×600 viewport, (400, 300) maps to Center.
            return Center + ScreenToWorldOffset(screen - viewportSize * 0.5, Zoom);
        }

        public Vec2D WorldToScreen(Vec2D world, Vec2D viewportSize)
        {
            var offset = (world - Center) * Zoom;
            var cos = Math.Cos(Rotation);
            var sin = Math.Sin(Rotation);
            return viewportSize * 0.5 + new Vec2D(offset.X * cos + offset.Y * sin, -offset.X * sin + offset.Y * cos);
        }

        // Drags the view by a screen-space delta, so the point under the pointer follows it.
        public BodyStudioPreviewCamera PanByScreenDelta(Vec2D delta)
        {
            if (!double.IsFinite(Zoom) || Zoom <= 0)
            {
                return this;
            }
            // The centre moves against the drag so content follows the pointer: at Zoom 2 with no
            // rotation, a delta of (10, 0) moves Center by (-5, 0).
            return this with { Center = Center - ScreenToWorldOffset(delta, Zoom) };
        }

        // Zooms by 'factor', clamped to the given range, keeping the world point that was under
        // oldScreenPoint under newScreenPoint afterwards.
        public BodyStudioPreviewCamera ZoomBetween(Vec2D oldScreenPoint, Vec2D newScreenPoint, Vec2D viewportSize,
            double factor, double minZoom, double maxZoom)
        {
            if (!double.IsFinite(Zoom) || Zoom <= 0 || !double.IsFinite(factor) || factor <= 0)
            {
                return this;
            }
            // Math.Clamp throws if minZoom exceeds maxZoom.
            var zoom = Math.Clamp(Zoom * factor, minZoom, maxZoom);
            var half = viewportSize * 0.5;
            // Solves Center + offset(old, Zoom) = center + offset(new, zoom). With no rotation,
            // zoom 1 to 2 and both points 100 px right of centre, the centre moves 50 right.
            var center = Center + ScreenToWorldOffset(oldScreenPoint - half, Zoom) - ScreenToWorldOffset(newScreenPoint - half, zoom);
            return new BodyStudioPreviewCamera(center, zoom, Rotation);
        }
    }

    public static class NavigationHistory
    {
        private static readonly System.Collections.Generic.Stack<(string Key, Action Reopen)> Forward_ = new();

        // True while a history action is being replayed. While set, RecordBack and Clear
        // do nothing, so a replay is not recorded through the ordinary recording path.
        public static bool Replaying { get; private set; }

        public static int ForwardCount => Forward_.Count;

        // The key of the surface Forward would reopen, or null when there is nothing to redo.
        public static string NextForwardKey => Forward_.Count > 0 ? Forward_.Peek().Key : null;

        public static void RecordBack(string key, Action reopen)
        {
            if (Replaying)
            {
                return;
            }
            Forward_.Push((key, reopen));
        }

        // A fresh navigation invalidates the forward history; a replay suppresses this.
        public static void Clear()
        {
            if (Replaying)
            {
                return;
            }
            Forward_.Clear();
        }

        // Reopens the most recently recorded surface. False when there is nothing to redo
        // or a replay is already running.
        public static bool Forward()
        {
            if (Forward_.Count == 0 || Replaying)
            {
                return false;
            }
            // Popped before reopen runs, so the entry is gone even if reopen throws.
            var reopen = Forward_.Pop().Reopen;
            // Set first so whatever reopen records or clears is ignored; _deferred starts false so
            // only a BeginDeferredReplay made during this reopen keeps Replaying set.
            Replaying = true;
            _deferred = false;
            try
            {
                reopen();
            }
            finally
            {
                Replaying = _deferred;
                _deferred = false;
            }
            return true;
        }

        // Set when a replay defers its work past the reopen call: Replaying then stays true
        // after Forward returns, until EndDeferredReplay.
        private static bool _deferred;

        public static void BeginDeferredReplay()
        {
            _deferred = true;
            Replaying = true;
        }

        /// <summary>
        /// Until this runs, RecordBack and Clear do nothing and Forward returns false.
        /// </summary>
        public static void EndDeferredReplay()
        {
            _deferred = false;
            Replaying = false;
        }

        internal static void ResetForTests()
        {
            Forward_.Clear();
            Replaying = false;
            _deferred = false;
        }
    }
}
