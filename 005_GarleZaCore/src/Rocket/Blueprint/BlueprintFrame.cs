/*
 * Holds a named frame's angle in degrees and offset in metres; Pose rebuilds a FramePose from them
 * on each read.
 */
namespace GarleZa.Core.Rocket.Blueprint {
    public sealed class BlueprintFrame {
        public required string Id { get; init; }
        public double AngleDeg { get; init; }
        public double OffsetXMetres { get; init; }
        public double OffsetYMetres { get; init; }
        public FramePose Pose => FramePose.Of(AngleDeg, OffsetXMetres, OffsetYMetres);
    }
}
