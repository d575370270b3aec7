/*
 * Maps points on a blueprint's parts from each assembled chunk's frame into craft space, using one
 * rotation and translation per chunk. Each blueprint's placement is cached through BlueprintMemo,
 * with Holder carrying the result.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
namespace GarleZa.Core.Rocket.Blueprint {
    public sealed partial class BlueprintRestPlacement {
        readonly Assembly _assembly;
        // Rotation and translation per chunk: maps a coordinate from the
        // chunk's physics frame into craft space.
        readonly SegmentTransform[] _toCraft;
        private BlueprintRestPlacement(Assembly assembly, SegmentTransform[] toCraft) {
            _assembly = assembly;
            _toCraft = toCraft;
        }
        static readonly BlueprintMemo<Holder> Cache = new(blueprint => new Holder(Compute(blueprint)));
        public static BlueprintRestPlacement Of(GridBlueprint blueprint) => Cache.Get(blueprint).Placement;

        // Carries the result through a memo.
        sealed class Holder {
            public readonly BlueprintRestPlacement Placement;
            public Holder(BlueprintRestPlacement placement) {
                Placement = placement;
            }
        }
        internal SegmentTransform[] ChunkTransforms => _toCraft;
        /// <summary>
        /// A part in no segment (SegmentOf below zero) passes through unchanged. Otherwise Y is
        /// negated into the chunk frame's sign, the chunk's transform is applied, and Y is negated
        /// back.
        /// </summary>
        public Vec2D Apply(string partInstanceId, Vec2D centredPoint) {
            int segment = _assembly.SegmentOf(partInstanceId);
            if (segment < 0) return centredPoint;
            var axial = _toCraft[segment].Apply(new Vec2D(centredPoint.X, -centredPoint.Y));
            return new Vec2D(axial.X, -axial.Y);
        }
        /// <summary>
        /// For each chunk, the offset is the whole craft's box centre minus the chunk's own, both
        /// with Y negated. That offset is turned and moved by the chunk-to-root transform, then
        /// shifted by segment 0's centre minus the whole centre. Needs at least one segment and a
        /// chunkToRoot entry for each segment.
        /// </summary>
        internal static SegmentTransform[] InBodyFrame(Assembly assembly, IReadOnlyList<SegmentTransform> chunkToRoot, GridBlueprintPhysics whole) {
            var wholeCentre = new Vec2D(whole.BboxCentre.X, -whole.BboxCentre.Y);
            var raw = GridBlueprintPhysics.Of(assembly.Segments[0]);
            var mirroredRaw = new Vec2D(raw.BboxCentre.X, -raw.BboxCentre.Y);
            Vec2D shift = mirroredRaw - wholeCentre;
            var transforms = new SegmentTransform[assembly.Segments.Count];
            for (int i = 0; i < transforms.Length; i++) {
                var chunk = GridBlueprintPhysics.Of(assembly.Segments[i]);
                var mirrored = new Vec2D(chunk.BboxCentre.X, -chunk.BboxCentre.Y);
                var translation = wholeCentre - mirrored;
                var combined = chunkToRoot[i];
                transforms[i] = new SegmentTransform(combined.Angle, combined.Apply(translation) + shift);
            }
            return transforms;
        }
    }
}
