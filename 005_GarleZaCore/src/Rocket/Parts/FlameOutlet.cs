using System;
using System.Linq;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    /// One engine's plume exit geometry when a part is fired.
    /// <para>Each outlet can be moved off the bell's own exit, turned away
    /// from the bell axis, scaled, restricted to a throttle and atmosphere
    /// band, and given its own <see cref="FlameStyle"/>. The temperature ramp
    /// is opt-in: the default leaves <see cref="Style"/> unset.</para>
    /// </summary>
    public sealed record FlameOutlet
    {
        /// <summary>Cap on outlets per bell.</summary>
        public const int MaxCount = 64;

        /// <summary>Floor for <see cref="EffectiveLengthScale"/> and
        /// <see cref="EffectiveWidthScale"/>. The combined scale is clamped
        /// to this, so the plume never silently vanishes.</summary>
        public const double MinScale = 0.01;

        /// <summary>Cap for <see cref="EffectiveLengthScale"/> and
        /// <see cref="EffectiveWidthScale"/>, so the plume can't grow
        /// without bound.</summary>
        public const double MaxScale = 100.0;

        /// <summary>Tolerance applied to the throttle and atmosphere band
        /// edges in <see cref="ShowsAt"/>.</summary>
        private const double BandSlack = 1e-5;

        /// <summary>Sideways offset from the bell's own exit-plane centre, in
        /// cells, perpendicular to the plume direction. Mirroring the part
        /// mirrors the offset.</summary>
        public double OffsetX { get; init; }

        /// <summary>Offset along the plume direction, in cells, same units as
        /// <see cref="OffsetX"/>.</summary>
        public double OffsetY { get; init; }

        /// <summary>Rotation away from the base direction, in degrees.
        /// <b>0 = straight out along the bell axis</b>; this only ever
        /// <i>adds</i> on top of the bell direction, it never replaces it.
        /// Mirroring the part mirrors the angle.</summary>
        public double AngleDegrees { get; init; } = 0d;

        /// <summary>Master plume scale, applied to both the length and the
        /// width of <i>this</i> outlet's plume. Default 1 (no change).</summary>
        public double Scale { get; init; } = 1d;

        /// <summary>Multiplier on <b>length</b> specifically, applied on top of
        /// <see cref="Scale"/> (the two compose multiplicatively).</summary>
        public double LengthScale { get; init; } = 1d;

        /// <summary>Multiplier on <b>width</b> specifically, applied on top of
        /// <see cref="Scale"/>.</summary>
        public double WidthScale { get; init; } = 1d;

        /// <summary>When true, the outlet's base direction is turned by the
        /// gimbal angle before <see cref="AngleDegrees"/> is applied. Default
        /// true. See <see cref="FlameOutletPlacement.BaseDirection"/>.</summary>
        public bool FollowGimbal { get; init; } = true;

        /// <summary>Lower edge of the throttle band this outlet is drawn at.
        /// Not clamped on read — a caller authoring a reversed band
        /// (<c>Min &gt; Max</c>) simply sees this outlet <i>never</i> shown.</summary>
        public double ThrottleMin { get; init; } = 0d;

        /// <summary>See <see cref="ThrottleMin"/>.</summary>
        public double ThrottleMax { get; init; } = 1d;

        /// <summary>Atmospheric-density band (0 = vacuum, 1 = sea level) this
        /// outlet is drawn at. See <see cref="ShowsAt"/>.</summary>
        public double AirMin { get; init; } = 0d;

        /// <summary>See <see cref="AirMin"/>.</summary>
        public double AirMax { get; init; } = 1d;

        /// <summary>Optional temperature ramp for this outlet; unset by
        /// default.</summary>
        public FlameStyle? Style { get; init; } = null;

        /// <summary>The default: no extra offset/angle/scale, no own style,
        /// always drawn.</summary>
        public static readonly FlameOutlet Default = new();

        /// <summary>True when this exactly equals <see cref="Default"/>.</summary>
        public bool IsDefault => this == Default;

        /// <summary>True when the placement half of this is the identity
        /// (<see cref="OffsetX"/>/<see cref="OffsetY"/>/<see cref="AngleDegrees"/>
        /// all zero, all scales 1 and <see cref="FollowGimbal"/> set).</summary>
        public bool IsDefaultPlacement =>
            OffsetX == 0d && OffsetY == 0d && AngleDegrees == 0d &&
            Scale == 1d && LengthScale == 1d && WidthScale == 1d &&
            FollowGimbal;

        /// <summary>Effective length multiplier the placement actually draws
        /// with: <see cref="Scale"/> times <see cref="LengthScale"/>, with
        /// non-finite values read as 1, clamped to
        /// <see cref="MinScale"/>..<see cref="MaxScale"/>.</summary>
        public double EffectiveLengthScale =>
            Math.Clamp(Finite(Scale, 1) * Finite(LengthScale, 1), MinScale, MaxScale);

        /// <summary>See <see cref="EffectiveLengthScale"/>.</summary>
        public double EffectiveWidthScale =>
            Math.Clamp(Finite(Scale, 1) * Finite(WidthScale, 1), MinScale, MaxScale);

        /// <summary>True when a (throttle, atmosphere) state is inside both
        /// bands, with a small tolerance at each restricted edge.</summary>
        public bool ShowsAt(double throttle, double atmosphere)
        {
            // Each edge is tested only when it narrows the full 0..1 range, so an unrestricted
            // band never rejects anything, even a throttle or density outside 0..1. The slack lets
            // a value a hair past an edge still count: with ThrottleMin 0.5, a throttle of
            // 0.499995 shows.
            if (ThrottleMin > 0d && throttle < ThrottleMin - BandSlack) return false;
            // A reversed band such as Min 0.8 and Max 0.2 fails one of these two checks for every
            // throttle, so the outlet never shows.
            if (ThrottleMax < 1d && throttle > ThrottleMax + BandSlack) return false;
            if (AirMin > 0d && atmosphere < AirMin - BandSlack) return false;
            if (AirMax < 1d && atmosphere > AirMax + BandSlack) return false;
            return true;
        }

        /// <summary>True when this outlet is restricted to part of the
        /// throttle/atmosphere axes at all.</summary>
        public bool IsGated => ThrottleMin > 0d || ThrottleMax < 1d || AirMin > 0d || AirMax < 1d;

        /// <summary>
        /// Non-finite scales read as 1, the neutral multiplier. The placement helper instead reads
        /// non-finite offsets and angles as 0, which is neutral for them.
        /// </summary>
        private static double Finite(double v, double fallback) => double.IsFinite(v) ? v : fallback;
    }

    /// <summary>Pure extra offset + angle/scale placement for a
    /// <see cref="FlameOutlet"/>, composed on top of the bell's own straight
    /// exit geometry.</summary>
    public static class FlameOutletPlacement
    {
        /// <summary>Resolves an outlet's offset, angle and scales against the
        /// given plume direction. A default placement returns the direction
        /// unchanged with no offset.</summary>
        public static Pose Apply(FlameOutlet outlet, float dirX, float dirY, bool mirrored, double cellMetres, double scaleX, double scaleY)
        {
            // The identity placement keeps the input direction exactly, with no float rounding
            // from the trig below. An outlet with a NaN offset is not the identity; it takes the
            // full path, where the NaN reads as 0.
            if (outlet.IsDefaultPlacement)
                return new Pose(0f, 0f, dirX, dirY, 1f, 1f);

            // Mirroring flips the sideways offset and the turn angle, but not the offset along the
            // plume.
            float sign = mirrored ? -1f : 1f;
            // The side vector is the direction turned a quarter clockwise. For direction (0, 1) it
            // is (1, 0) unmirrored and (-1, 0) mirrored.
            float sideX = dirY * sign;
            float sideY = -dirX * sign;
            // The sideways offset always uses scaleX and the axial offset scaleY, whichever way
            // the plume points.
            float lateral = (float)(Finite(outlet.OffsetX) * cellMetres * scaleX);
            float axial = (float)(Finite(outlet.OffsetY) * cellMetres * scaleY);
            // Same rotation sense as BaseDirection. A positive angle turns (0, 1) toward +X, so 90
            // degrees gives (1, 0), or (-1, 0) when mirrored.
            float angle = (float)(Finite(outlet.AngleDegrees) * Math.PI / 180d) * sign;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            // Example: direction (0, 1), OffsetX 2, OffsetY 1, cellMetres 0.5, unit scales gives
            // lateral 1 and axial 0.5, so the offset is (1, 0.5).
            return new Pose(
                sideX * lateral + dirX * axial,
                sideY * lateral + dirY * axial,
                dirX * cos + dirY * sin,
                -dirX * sin + dirY * cos,
                (float)outlet.EffectiveLengthScale,
                (float)outlet.EffectiveWidthScale);
        }

        /// <summary>Resolves the outlet's exit: the throat moved one bell
        /// length along the base direction (see <see cref="BaseDirection"/>),
        /// then shifted and turned by <see cref="Apply"/>.</summary>
        public static Exit Place(FlameOutlet outlet, float throatX, float throatY, float bellLength, float dirX, float dirY, float gimbalRad, bool mirrored, double cellMetres, double scaleX, double scaleY)
        {
            // The gimbal is applied first, so both the exit point and the outlet's own offset and
            // angle swing with it. With FollowGimbal off, both stay on the ungimballed axis.
            BaseDirection(outlet, dirX, dirY, gimbalRad, out float baseX, out float baseY);
            // The exit lies one bell length from the throat along the base direction. A gimballed
            // bell therefore swings its exit around the throat.
            float exitX = throatX + baseX * bellLength;
            float exitY = throatY + baseY * bellLength;
            // The base direction already includes the gimbal here, so taking the shortcut still
            // honours it.
            if (outlet.IsDefaultPlacement)
                return new Exit(exitX, exitY, baseX, baseY, 1f, 1f);

            Pose pose = Apply(outlet, baseX, baseY, mirrored, cellMetres, scaleX, scaleY);
            // The scales come from the clamped effective values, so a Scale of 0 still draws at
            // 0.01.
            return new Exit(exitX + pose.OffsetX, exitY + pose.OffsetY, pose.DirX, pose.DirY, pose.LengthScale, pose.WidthScale);
        }

        /// <summary>The bell direction, turned by the gimbal angle when the
        /// outlet follows the gimbal.</summary>
        public static void BaseDirection(FlameOutlet outlet, float dirX, float dirY, float gimbalRad, out float baseX, out float baseY)
        {
            // A zero gimbal skips the trig and keeps the input direction bit-exact.
            if (!outlet.FollowGimbal || gimbalRad == 0f)
            {
                baseX = dirX;
                baseY = dirY;
                return;
            }

            float cos = MathF.Cos(gimbalRad);
            float sin = MathF.Sin(gimbalRad);
            // This is a pure rotation, so a unit-length input stays unit length.
            baseX = dirX * cos + dirY * sin;
            baseY = -dirX * sin + dirY * cos;
        }

        /// <summary>Distance of the outlet's offset from the bell exit, in
        /// metres.</summary>
        public static double OffsetMetres(FlameOutlet outlet, double cellMetres)
        {
            double x = Finite(outlet.OffsetX);
            double y = Finite(outlet.OffsetY);
            // This is the unscaled distance: scaleX, scaleY and mirroring don't affect it. An
            // offset of (3, 4) with cellMetres 0.5 gives 2.5 m.
            return Math.Sqrt(x * x + y * y) * cellMetres;
        }

        private static double Finite(double v) => double.IsFinite(v) ? v : 0d;

        /// <summary>Result of <see cref="FlameOutletPlacement.Apply"/>.</summary>
        public readonly record struct Pose(float OffsetX, float OffsetY, float DirX, float DirY, float LengthScale, float WidthScale)
        {
            /// <summary>Extra origin shift added on top of the bell exit:
            /// the sideways part of the offset plus the part along the plume
            /// direction.</summary>
            public float OffsetX { get; init; } = OffsetX;
            /// <summary>See <see cref="OffsetX"/>.</summary>
            public float OffsetY { get; init; } = OffsetY;

            /// <summary><b>Replaces</b> the bell direction for this one
            /// outlet. Unit-length whenever the input direction is: a pure
            /// 2-D rotation of a unit vector can't produce anything else.</summary>
            public float DirX { get; init; } = DirX;
            /// <summary>See <see cref="DirX"/>.</summary>
            public float DirY { get; init; } = DirY;

            /// <summary>Effective length multiplier, never below
            /// <see cref="FlameOutlet.MinScale"/> or above
            /// <see cref="FlameOutlet.MaxScale"/>.</summary>
            public float LengthScale { get; init; } = LengthScale;
            /// <summary>See <see cref="LengthScale"/>.</summary>
            public float WidthScale { get; init; } = WidthScale;
        }

        /// <summary>
        /// Resolved outlet <b>exit</b>, the result of
        /// <see cref="FlameOutletPlacement.Place"/>.
        /// </summary>
        public readonly record struct Exit(float X, float Y, float DirX, float DirY, float LengthScale, float WidthScale)
        {
            /// <summary>Resolved exit-plane origin.</summary>
            public float X { get; init; } = X;
            /// <summary>See <see cref="X"/>.</summary>
            public float Y { get; init; } = Y;

            /// <summary>Effective length multiplier at this exit.</summary>
            public float LengthScale { get; init; } = LengthScale;
            /// <summary>See <see cref="LengthScale"/>.</summary>
            public float WidthScale { get; init; } = WidthScale;

            /// <summary>Unit plume axis at this outlet's exit.</summary>
            public float DirX { get; init; } = DirX;

            /// <summary>See <see cref="DirX"/>.</summary>
            public float DirY { get; init; } = DirY;
        }
    }
}
