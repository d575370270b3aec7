/*
 * Immutable 2D rigid pose: a rotation with its cosine and sine stored beside the angle, plus an
 * offset in metres. Apply turns a local point and then adds the offset. After composes two poses,
 * Inverse undoes one, and the mirror methods reflect a pose across a line. InCells converts the
 * offset to grid cells for code that works in cell coordinates.
 */
using System;
using GarleZa.Core.Maths;
namespace GarleZa.Core.Rocket.Blueprint {
    public readonly struct FramePose {
        public static readonly FramePose Identity = new(0, 1, 0, 0, 0);
        public readonly double AngleRad, Cos, Sin, OffsetX, OffsetY;
        private FramePose(double angleRad, double cos, double sin, double offsetX, double offsetY) {
            AngleRad = angleRad; Cos = cos; Sin = sin; OffsetX = offsetX; OffsetY = offsetY;
        }
        public bool IsIdentity => AngleRad == 0 && OffsetX == 0 && OffsetY == 0;
        public double AngleDeg => AngleRad * 180.0 / Math.PI;
        public static FramePose Of(double angleDeg, double offsetXMetres, double offsetYMetres) {
            // Zero degrees keeps cos and sin at exactly 1 and 0 instead of relying on Math.Cos and
            // Math.Sin.
            if (angleDeg == 0) return new FramePose(0, 1, 0, offsetXMetres, offsetYMetres);
            double rad = angleDeg * Math.PI / 180.0;
            return new FramePose(rad, Math.Cos(rad), Math.Sin(rad), offsetXMetres, offsetYMetres);
        }
        /// <summary>
        /// The offset is chosen so the pivot maps to itself: the pivot minus the turned pivot.
        /// </summary>
        public static FramePose TurnAbout(Vec2D pivot, double angleDeg) {
            var about = Of(angleDeg, 0, 0);
            Vec2D moved = about.Apply(pivot);
            return new FramePose(about.AngleRad, about.Cos, about.Sin, pivot.X - moved.X, pivot.Y - moved.Y);
        }
        /// <summary>
        /// The turn runs with the signs shown: at 90 degrees the local point (1, 0) becomes (0, -1)
        /// before the offset is added.
        /// </summary>
        public Vec2D Apply(Vec2D local) => new(OffsetX + local.X * Cos + local.Y * Sin, OffsetY - local.X * Sin + local.Y * Cos);
        public Vec2D Turn(Vec2D local) => new(local.X*Cos + local.Y*Sin, -local.X*Sin + local.Y*Cos);
        public Vec2D ApplyInverse(Vec2D craft) {
            double dx = craft.X - OffsetX, dy = craft.Y - OffsetY;
            return new Vec2D(dx*Cos - dy*Sin, dx*Sin + dy*Cos);
        }
        public Vec2D TurnInverse(Vec2D craft) => new(craft.X*Cos - craft.Y*Sin, craft.X*Sin + craft.Y*Cos);
        /// <summary>
        /// Applying the result equals applying inner and then this pose: the angles add, and
        /// inner's offset is carried through this pose.
        /// </summary>
        public FramePose After(FramePose inner) {
            Vec2D innerOffset = Apply(new Vec2D(inner.OffsetX, inner.OffsetY));
            return Of(NormalizeDeg(AngleDeg + inner.AngleDeg), innerOffset.X, innerOffset.Y);
        }
        public FramePose MirroredAboutX(double axisXMetres) {
            Vec2D offset = Apply(new Vec2D(2 * axisXMetres, 0));
            return Of(NormalizeDeg(-AngleDeg), 2 * axisXMetres - offset.X, offset.Y);
        }
        public FramePose MirroredAboutY(double axisYMetres) {
            Vec2D offset = Apply(new Vec2D(0, 2 * axisYMetres));
            return Of(NormalizeDeg(-AngleDeg), offset.X, 2 * axisYMetres - offset.Y);
        }
        public FramePose Inverse() {
            Vec2D turned = TurnInverse(new Vec2D(-OffsetX, -OffsetY));
            return Of(NormalizeDeg(-AngleDeg), turned.X, turned.Y);
        }
        public FramePose InCells()
            => new(AngleRad, Cos, Sin,
                OffsetX / 0.2, OffsetY / 0.2);
        /// <summary>
        /// Brings an angle into (-180, 180]; for example, 370 gives 10, -190 gives 170, and 540
        /// gives 180.
        /// </summary>
        public static double NormalizeDeg(double deg) {
            if (deg > -180.0 && deg <= 180.0) return deg;
            deg %= 360.0;
            if (deg <= -180.0) deg += 360.0;
            else if (deg > 180.0) deg -= 360.0;
            return deg;
        }
    }
}
