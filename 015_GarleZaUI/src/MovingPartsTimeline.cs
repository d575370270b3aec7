using System;
using Godot;
using GarleZa;

namespace GarleZa.UI
{
    /// <summary>
    /// The editor's timeline track. Hand-drawn: a 0..1 track with ruler ticks in seconds, square markers
    /// for the two end checkpoints and diamonds for the checkpoints between them (the selected one in the
    /// warning accent, labelled above the track), and a bright scrub playhead. Knows nothing about parts:
    /// it only talks to the editor.
    /// </summary>
    public partial class MovingPartsTimeline : Godot.Control
    {
        // The editor's shared handle target radius, wider while a finger is on the panel.
        private float MarkerGrabPx => EditorHandleTargets.Radius(_activeTouch >= 0);

        private enum Drag
        {
            None,
            Scrub,
            Marker,
        }

        private MovingPartsEditor _editor;
        private Drag _drag = Drag.None;
        private int _dragKey = -1;
        private bool _pushedUndo;
        /// <summary>px between the cursor and the grabbed marker when the drag began — the marker is
        /// dragged by difference, not snapped to the cursor, so grabbing a checkpoint never jumps it.</summary>
        private float _markerGrabOffset;
        /// <summary>
        /// -1 means no finger is tracked. Only the first finger down is followed.
        /// </summary>
        private int _activeTouch = -1;

        /// <summary>Track inset: room for the ruler labels and the end checkpoints' half-stroke.</summary>
        private const float SidePad = 14f;

        public void Bind(MovingPartsEditor editor)
        {
            _editor = editor;
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            CustomMinimumSize = new Vector2(0, AppTheme.S(40f));
            MouseFilter = MouseFilterEnum.Stop;
        }

        private float TrackY => (float)(Size.Y * 0.62);   // labels above, ruler ticks below the line
        private float TrackX0 => SidePad;
        /// <summary>
        /// Keeps the track at least 1 px wide on a narrow control.
        /// </summary>
        private float TrackX1 => Mathf.Max(TrackX0 + 1f, Size.X - SidePad);

        /// <summary>
        /// Times outside 0..1 are pinned to the track ends.
        /// </summary>
        private float ToX(double t) => TrackX0 + (float)(Math.Clamp(t, 0, 1) * (TrackX1 - TrackX0));
        /// <summary>
        /// ToT also clamps, so a press or drag beyond either end maps to 0 or 1. Example: with
        /// Size.X = 228 the track is 14..214, and x = 114 gives 0.5.
        /// </summary>
        private double ToT(double x) => Math.Clamp((x - TrackX0) / Math.Max(1.0, TrackX1 - TrackX0), 0.0, 1.0);

        public override void _Draw()
        {
            if (_editor is null) return;
            float y = TrackY;

            // Track line + the deploy ruler.
            DrawLine(new Vector2(TrackX0, y), new Vector2(TrackX1, y), AppTheme.WithA(AppTheme.TextDim, 0.45f), 2f, antialiased: true);
            DrawTimeRuler(y);

            // Scrub playhead.
            float px = ToX(_editor.PreviewT);
            DrawLine(new Vector2(TrackX0, y), new Vector2(px, y), AppTheme.WithA(AppTheme.Accent, 0.55f), 2f, antialiased: true);
            DrawLine(new Vector2(px, y - 11f), new Vector2(px, y + 11f), AppTheme.AccentBright, 1.5f, antialiased: true);
            DrawColoredPolygon(new[] { new Vector2(px - 4, y - 15), new Vector2(px + 4, y - 15), new Vector2(px, y - 9) }, AppTheme.AccentBright);

            // Checkpoint markers. The end checkpoints are squares, the middle checkpoints diamonds;
            // the selected one is drawn in the warning accent.
            var keys = _editor.KeyTimes;
            for (int i = 0; i < keys.Count; i++)
            {
                float kx = ToX(keys[i]);
                bool sel = i == _editor.ActiveKey;
                bool end = i == 0 || i == keys.Count - 1;
                var col = sel ? AppTheme.WarningBright : AppTheme.TextSecondary;
                if (end)
                {
                    float s = sel ? 6f : 5f;
                    var box = new Rect2(kx - s, y - s, s * 2, s * 2);
                    DrawRect(box, col, filled: sel);
                    if (!sel) DrawRect(box, AppTheme.WithA(col, 0.25f), filled: true);
                }
                else
                {
                    float r = sel ? 8f : 6.5f;
                    var pts = new[] { new Vector2(kx, y - r), new Vector2(kx + r, y), new Vector2(kx, y + r), new Vector2(kx - r, y) };
                    DrawColoredPolygon(pts, sel ? col : AppTheme.WithA(col, 0.35f));
                    DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, col, sel ? 2f : 1.2f, antialiased: true);
                }

                // Label the selected (or dragged) checkpoint above the track.
                if (sel || _drag == Drag.Marker && i == _dragKey)
                {
                    string label = i == 0 ? Loc.T("CLOSED") : i == keys.Count - 1 ? Loc.T("OPEN") : $"{keys[i] * 100:0}%";
                    var font = AppTheme.MonoFont;
                    float w = font.GetStringSize(label, HorizontalAlignment.Left, -1, AppTheme.FontSize(11)).X;
                    DrawString(font, new Vector2(Mathf.Clamp(kx - w * 0.5f, 0f, Size.X - w), y - 18f), label, HorizontalAlignment.Left, -1, AppTheme.FontSize(11), AppTheme.TextSecondary);
                }
            }
        }

        /// <summary>Ruler ticks with a human step — seconds and fractions of a second, the finest
        /// step that still leaves room between ticks.</summary>
        private void DrawTimeRuler(float y)
        {
            // A zero or negative DeploySeconds is floored to 0.05 s so pxPerS stays finite and the
            // tick count stays bounded.
            double span = Math.Max(0.05, _editor.DeploySeconds);
            float track = TrackX1 - TrackX0;
            double pxPerS = track / span;
            // Picks the finest step whose ticks sit at least 9 px apart. With a 200 px track and a
            // 2 s span, pxPerS is 100: 0.05 s gives 5 px, so 0.1 s (10 px) is used. If no step
            // qualifies, 1 s is used even when tighter.
            double[] steps = { 0.05, 0.1, 0.25, 0.5, 1.0 };
            double step = steps[^1];
            foreach (var s in steps)
                if (s * pxPerS >= 9) { step = s; break; }
            var tick = AppTheme.WithA(AppTheme.TextDim, 0.55f);
            var labelCol = AppTheme.WithA(AppTheme.TextSecondary, 0.8f);
            bool labels = pxPerS >= 34;
            var mono = AppTheme.MonoFont;
            // The epsilon keeps the last tick when span is a whole multiple of step. 0.3 / 0.1
            // evaluates to 2.9999999999999996, which floors to 2 without it.
            int n = (int)Math.Floor(span / step + 1e-6);
            // Starts at 1, so there is never a tick at 0 s.
            for (int i = 1; i <= n; i++)
            {
                double sec = i * step;
                float x = TrackX0 + (float)(sec / span) * track;
                // Whole seconds are major. The quarter-step tolerance absorbs drift in i * step.
                bool major = Math.Abs(sec - Math.Round(sec)) < step * 0.25;
                if (!major) { DrawLine(new Vector2(x, y + 3), new Vector2(x, y + 7), tick, 1f); continue; }
                DrawLine(new Vector2(x, y + 3), new Vector2(x, y + 11), labelCol, 1.5f);
                // Labels only when there's room (a tight editor drops them; the ticks stay).
                if (labels && x < TrackX1 - 12f)
                    DrawString(mono, new Vector2(x + 3, y + 13), $"{Math.Round(sec):0}s", HorizontalAlignment.Left, -1, AppTheme.FontSize(11) - 1, tick);
            }
        }

        public override void _GuiInput(InputEvent @event)
        {
            switch (@event)
            {
                // Mouse motion has no case here. While the button is held, _Process follows the
                // cursor.
                case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                    if (mb.Pressed) BeginPress(mb.Position);
                    else FinishDrag();
                    AcceptEvent();
                    break;
                case InputEventScreenTouch st:
                    // Further fingers are ignored while one is tracked, but their events are still
                    // consumed.
                    if (st.Pressed && _activeTouch < 0) { _activeTouch = st.Index; BeginPress(st.Position); }
                    else if (!st.Pressed && st.Index == _activeTouch) { _activeTouch = -1; FinishDrag(); }
                    AcceptEvent();
                    break;
                case InputEventScreenDrag sd when sd.Index == _activeTouch:
                    HandleMotion(sd.Position);
                    AcceptEvent();
                    break;
            }
        }

        public override void _Process(double delta)
        {
            // A mouse release can go missing; reconcile a mouse drag against the button state every
            // frame, ending it once the button is up and otherwise following the cursor.
            if (_editor is null || _drag == Drag.None || _activeTouch >= 0) return;
            if (!Input.IsMouseButtonPressed(MouseButton.Left)) { FinishDrag(); return; }
            HandleMotion(GetLocalMousePosition());
        }

        private void BeginPress(Vector2 pos)
        {
            int hit = HitMarker(pos);
            if (hit >= 0)
            {
                _editor.SetActiveKey(hit);
                // End checkpoints are the fixed closed/open states: a press only selects them. MIDDLE
                // diamonds are the key markers — grab and drag them.
                bool end = hit == 0 || hit == _editor.KeyTimes.Count - 1;
                // A pressed end checkpoint gets no drag, so motion afterwards neither scrubs nor
                // moves it.
                _drag = end ? Drag.None : Drag.Marker;
                _dragKey = hit;
                _markerGrabOffset = ToX(_editor.KeyTimes[hit]) - pos.X;
                // Undo is pushed on the first motion. A press that only selects adds no undo
                // entry.
                _pushedUndo = false;
                QueueRedraw();
                return;
            }
            // A press on empty track scrubs at once, before any motion.
            _drag = Drag.Scrub;
            _editor.ScrubPreview(ToT(pos.X));
        }

        private void HandleMotion(Vector2 pos)
        {
            switch (_drag)
            {
                case Drag.Scrub: _editor.ScrubPreview(ToT(pos.X)); break;
                case Drag.Marker:
                    // One undo entry per drag, however many motion events follow.
                    if (!_pushedUndo) { _editor.PushUndo(); _pushedUndo = true; }
                    _editor.MoveCheckpoint(_dragKey, ToT(pos.X + _markerGrabOffset));   // grabbed diamond only
                    break;
            }
        }

        /// <summary>
        /// Also runs on a release with no drag active. It resets the undo flag so the next drag
        /// pushes its own entry.
        /// </summary>
        private void FinishDrag()
        {
            _drag = Drag.None;
            _dragKey = -1;
            _pushedUndo = false;
            QueueRedraw();
        }

        /// <summary>Index of the nearest marker within the grab radius, or -1. The middle markers are
        /// checked first; an end marker takes the hit only when it is strictly closer.</summary>
        private int HitMarker(Vector2 pos)
        {
            // keys[0] and keys[^1] are read unconditionally, so KeyTimes needs at least one entry.
            // With one entry, index 0 is returned.
            var keys = _editor.KeyTimes;
            float y = TrackY;
            int best = -1;
            // A point exactly at the grab radius misses.
            float bestD = MarkerGrabPx;
            for (int i = 1; i < keys.Count - 1; i++)
            {
                float d = new Vector2(ToX(keys[i]), y).DistanceTo(pos);
                // Strict comparison makes ties between middle markers go to the lower index.
                if (d < bestD) { best = i; bestD = d; }
            }
            float startD = new Vector2(ToX(keys[0]), y).DistanceTo(pos);
            if (startD < bestD)
            { best = 0; bestD = startD; }
            // On a tie, the start checkpoint wins over the end one.
            if (new Vector2(ToX(keys[^1]), y).DistanceTo(pos) < bestD)
                best = keys.Count - 1;
            return best;
        }
    }
}
