using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Net;

namespace GarleZa.UI
{
    /// <summary>
    /// The map-mode feedback for an orbital railgun strike. While a strike aim is open (and for a
    /// beat after it fires) this draws the cue GameSession's StrikeCues list describes: a pulsing
    /// red crosshair + countdown on the target ship, and the orange-white lance beam coming down
    /// radially onto the impact point. It redraws every frame while any cue is live, and once more
    /// after the last one clears; the hosting script supplies the world↔screen projection.
    /// </summary>
    public partial class StrikeOverlay : Control
    {
        /// <summary>The session whose StrikeCues this draws.</summary>
        public GameSession Session;
        /// <summary>Projects a vessel's world position to overlay-local screen space; null while off
        /// screen. Supplied by the hosting script.</summary>
        public Func<string, Vector2?> ScreenOfVessel;
        /// <summary>Projects any map-space point of a body (the beam's impact end) to overlay-local
        /// screen space; null while off screen. Supplied by the hosting script.</summary>
        public Func<string, Vec2D, Vector2?> ScreenOfPoint;

        private const float ReticleRadius = 46f;

        private static Color ReticleColor => AppTheme.Deck.Red;
        private static readonly Color BeamGlowColor = new Color(1f, 0.45f, 0.3f, 0.35f);
        private static readonly Color BeamCoreColor = new Color(1f, 0.95f, 0.85f, 1f);

        // The flag gates the once-per-frame QueueRedraw while a strike is live, plus one final
        // redraw to clear it.
        private bool _drewLast;

        // ---- governed by the host ----
        public override void _Ready()
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            // Ignore lets clicks pass through this full-rect overlay to the map beneath.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        // ---- render feedback ----
        public override void _Process(double delta)
        {
            var live = Session?.StrikeCues is { Count: > 0 };
            // Checking the old flag before overwriting it gives one more redraw on the first frame
            // with no cues, so _Draw runs once with nothing to draw and the last reticle or beam
            // is cleared.
            if (live || _drewLast) QueueRedraw();
            _drewLast = live;
        }

        public override void _Draw()
        {
            var s = Session;
            if (s == null || s.StrikeCues.Count == 0) return;
            var now = s.RealTime();
            var font = AppTheme.HudBoldFont;
            for (var i = 0; i < s.StrikeCues.Count; i++)
            {
                var cue = s.StrikeCues[i];
                // A NaN FiredAt marks a cue that is still aiming; any real timestamp means it has
                // fired.
                if (double.IsNaN(cue.FiredAt)) DrawAim(cue, now, font);
                else DrawBeam(cue, now);
            }
        }

        private void DrawAim(GameSession.StrikeCue cue, double now, Font font)
        {
            var center = ScreenOfVessel?.Invoke(cue.VesselId);
            if (center is not { } c) return;
            // Clamped so the countdown never shows a negative value once the aim clock passes its
            // end.
            var secondsLeft = Math.Max(0, cue.AimEndsAt - now);
            var radius = AppTheme.S(ReticleRadius);
            // A heartbeat: the reticle pulses while the aim clock runs down.
            var pulse = 0.5f + 0.5f * Mathf.Sin((float)(now * 10));
            var color = ReticleColor;
            // Alpha swings between 0.55 and 0.95 with the pulse.
            color.A = 0.55f + 0.4f * pulse;
            var width = AppTheme.S(2.5f);
            // Two rings + four tick lines — a reticle, in the deck's own red.
            DrawArc(c, radius, 0f, Mathf.Tau, 48, color, width, true);
            DrawArc(c, radius * 0.55f, 0f, Mathf.Tau, 32, color, width * 0.8f, true);
            var tick = radius * 0.45f;
            DrawLine(c + new Vector2(-radius - tick, 0), c + new Vector2(-radius * 0.35f, 0), color, width, true);
            DrawLine(c + new Vector2(radius * 0.35f, 0), c + new Vector2(radius + tick, 0), color, width, true);
            DrawLine(c + new Vector2(0, -radius - tick), c + new Vector2(0, -radius * 0.35f), color, width, true);
            DrawLine(c + new Vector2(0, radius * 0.35f), c + new Vector2(0, radius + tick), color, width, true);
            // Rounded up, so 0.2 s left still reads "1" and "0" appears only when the clock has
            // run out.
            var label = Mathf.CeilToInt((float)secondsLeft).ToString();
            var ls = AppTheme.Deck.FontSize(26);
            var lsz = font.GetStringSize(label, HorizontalAlignment.Center, -1, ls);
            // Offset by half the measured width and drawn left-aligned, which centres the number
            // above the top tick. It uses the unpulsed red so it stays fully opaque.
            DrawString(font, c + new Vector2(-lsz.X / 2f, -radius - tick - AppTheme.S(8f)),
                label, HorizontalAlignment.Left, -1, ls, ReticleColor);
            var tag = Loc.T("ORBITAL STRIKE");
            var ts = AppTheme.Deck.FontSize(11);
            var tsz = font.GetStringSize(tag, HorizontalAlignment.Center, -1, ts);
            DrawString(font, c + new Vector2(-tsz.X / 2f, radius + tick + AppTheme.S(18f)),
                tag, HorizontalAlignment.Left, -1, ts, color);
        }

        private void DrawBeam(GameSession.StrikeCue cue, double now)
        {
            // A cue without a BodyId has no point to project, so no beam is drawn for it.
            var target = cue.BodyId != null ? ScreenOfPoint?.Invoke(cue.BodyId, cue.Position) : null;
            if (target is not { } t) return;
            // Normalised life in 0..1. For example, 0.8 s after firing gives age 0.5, fade 0.75,
            // core width S(6)·0.7 and glow width S(34)·0.75.
            var age = (float)((now - cue.FiredAt) / 1.6);
            // The beam shows only during the 1.6 s after firing. A cue that stays in the list
            // after that, or is stamped in the future, draws nothing here.
            if (age < 0 || age > 1) return;
            // The beam runs outward from the target along the body's radius, far enough to leave
            // the screen; straight up when that direction can't be resolved.
            var away = ScreenOfPoint.Invoke(cue.BodyId, cue.Position * 1.01) is { } dir
                && (dir - t).LengthSquared() > 0.0001f
                ? (dir - t).Normalized() : Vector2.Up;
            var viewport = GetViewportRect();
            // 1.5× the viewport diagonal carries the far end off screen from any on-screen target,
            // whatever direction it runs.
            var length = viewport.Size.Length() * 1.5f;
            var end = t + away * length;
            // The lance fades and narrows over its life.
            var fade = 1f - age * age;
            var coreWidth = AppTheme.S(6f) * (1f - 0.6f * age);
            var glowWidth = AppTheme.S(34f) * (1f - 0.5f * age);
            DrawLine(end, t, new Color(BeamGlowColor.R, BeamGlowColor.G, BeamGlowColor.B, BeamGlowColor.A * fade),
                glowWidth, true);
            DrawLine(end, t, new Color(BeamGlowColor.R, BeamGlowColor.G, BeamGlowColor.B, 0.6f * fade),
                glowWidth * 0.45f, true);
            DrawLine(end, t, new Color(BeamCoreColor.R, BeamCoreColor.G, BeamCoreColor.B, fade), coreWidth, true);
            // The impact head on the target.
            DrawCircle(t, glowWidth * 0.9f, new Color(BeamGlowColor.R, BeamGlowColor.G, BeamGlowColor.B, 0.5f * fade));
            DrawCircle(t, glowWidth * 0.35f, new Color(BeamCoreColor.R, BeamCoreColor.G, BeamCoreColor.B, fade));
        }
    }
}
