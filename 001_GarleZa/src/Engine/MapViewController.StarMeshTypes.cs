/*
 * Defines the nested data types that the map view uses to bake its star field into a quad mesh and
 * to place star labels. StarMeshBuffers holds the per-controller pools: a scratch pool and three
 * array pools. StarMeshArrays rents four vertices, four colours and four UVs plus six indices per
 * star from those pools, and hands them back on Dispose. StarMeshRegion turns a visible rectangle
 * in light years into an inclusive, padded range of grid cells. The record structs carry per-star
 * label, visual and remnant data.
 */
using System;
using System.Buffers;
using System.Threading;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using Color = Godot.Color;
using Vector2 = Godot.Vector2;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private readonly record struct StarLabelCandidate(
        Vector2 Marker,
        Vector2 At,
        float Clearance,
        float Radius,
        string Text,
        int Font,
        Color Colour,
        float Priority,
        bool AnySide,
        int Order,
        float MarkerAlpha,
        ulong? ProceduralId,
        Vec2D Position);

    private sealed class StarMeshBuffers
    {
        internal readonly StarBakeScratchPool Scratch = new();

        internal readonly ArrayPool<Vector2> Vectors = ArrayPool<Vector2>.Create(65536, 4);
        internal readonly ArrayPool<Color> Colors = ArrayPool<Color>.Create(65536, 4);
        /// <summary>
        /// The index pool is sized to twice the vertex pools. At the vertex cap of 65536 entries,
        /// 16384 stars fit, and their 98304 indices still fit under 131072. Requests over a pool's
        /// limit are allocated fresh and are not kept when returned.
        /// </summary>
        internal readonly ArrayPool<int> Indices = ArrayPool<int>.Create(131072, 4);
    }

    private sealed class StarMeshArrays : IDisposable
    {
        private StarMeshBuffers? _owner;

        internal readonly Vector2[] Vertices;
        internal readonly Color[] Colours;
        internal readonly Vector2[] Uvs;
        internal readonly int[] Indices;
        internal readonly int StarCount;

        private StarMeshArrays()
        {
            Vertices = Array.Empty<Vector2>();
            Colours = Array.Empty<Color>();
            Uvs = Array.Empty<Vector2>();
            Indices = Array.Empty<int>();
        }

        internal StarMeshArrays(StarMeshBuffers owner, int count)
        {
            _owner = owner;
            StarCount = count;
            // Rented arrays may be longer than requested and may hold old data, so only the first
            // 4 × StarCount entries (6 × StarCount for indices) belong to this mesh. The checked
            // multiplication throws on overflow instead of wrapping to a small size.
            Vertices = owner.Vectors.Rent(checked(4 * count));
            Colours = owner.Colors.Rent(checked(4 * count));
            // UVs come from the same Vector2 pool as the vertices and go back to it in Dispose.
            Uvs = owner.Vectors.Rent(checked(4 * count));
            Indices = owner.Indices.Rent(checked(6 * count));
        }

        /// <summary>
        /// Zero-star mesh (an empty star field): builds no surface, and there is nothing pooled to return.
        /// </summary>
        internal static readonly StarMeshArrays Empty = new();

        /// <summary>
        /// Returns the arrays to the pool. Idempotent, and safe to call concurrently with
        /// the main thread disposing the same object.
        /// </summary>
        public void Dispose()
        {
            // The atomic swap lets only the first caller see the owner, so the arrays are never
            // returned twice. Empty has no owner and leaves here at once.
            StarMeshBuffers? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }

            owner.Vectors.Return(Vertices);
            owner.Colors.Return(Colours);
            owner.Vectors.Return(Uvs);
            owner.Indices.Return(Indices);
        }
    }

    private readonly record struct StarMeshRegion(
        double CellSize,
        long MinCellX,
        long MaxCellX,
        long MinCellY,
        long MaxCellY,
        double ReferenceLightYearsPerPixel)
    {
        public Vec2D Min => new(MinCellX * CellSize, MinCellY * CellSize);

        /// <summary>
        /// Adding 0.999999 keeps Max just inside the last cell, short of the next cell's edge. With
        /// MaxCellX 3 and CellSize 10 this gives 39.99999.
        /// </summary>
        public Vec2D Max => new((MaxCellX + 0.999999) * CellSize, (MaxCellY + 0.999999) * CellSize);

        /// <summary>
        /// This is the midpoint of the whole covered span. Cells 0 to 3 with size 10 give (0 + 3 +
        /// 1) × 10 × 0.5 = 20.
        /// </summary>
        public Vec2D Origin => new((MinCellX + MaxCellX + 1.0) * CellSize * 0.5, (MinCellY + MaxCellY + 1.0) * CellSize * 0.5);

        /// <summary>
        /// Both bounds are inclusive, so cells 0..3 by 0..1 count as 8.
        /// </summary>
        public long CellCount => (MaxCellX - MinCellX + 1) * (MaxCellY - MinCellY + 1);

        /// <summary>
        /// The cell region around a visible rectangle, padded by a share of the view that shrinks as the view grows.
        /// </summary>
        public static StarMeshRegion Around(Vec2D visibleMin, Vec2D visibleMax, double cellSize, double reference)
        {
            long visibleMinX = (long)Math.Floor(visibleMin.X / cellSize);
            long visibleMaxX = (long)Math.Floor(visibleMax.X / cellSize);
            long visibleMinY = (long)Math.Floor(visibleMin.Y / cellSize);
            long visibleMaxY = (long)Math.Floor(visibleMax.Y / cellSize);
            long visibleWidth = Math.Max(1L, visibleMaxX - visibleMinX + 1L);
            long visibleHeight = Math.Max(1L, visibleMaxY - visibleMinY + 1L);

            // Growth shrinks as the visible cell area rises. For 10 × 10 cells, sqrt(2500 / 100) =
            // 5 is clamped to 1.75, so the pad is ceil(10 × 0.75 × 0.5) + 2 = 6. From 2500 cells
            // up, growth is 1 and only the fixed two-cell pad remains.
            double growth = Math.Clamp(Math.Sqrt(2500.0 / Math.Max(1.0, (double)visibleWidth * (double)visibleHeight)), 1.0, 1.75);
            long padX = (long)Math.Ceiling(visibleWidth * (growth - 1.0) * 0.5) + 2L;
            long padY = (long)Math.Ceiling(visibleHeight * (growth - 1.0) * 0.5) + 2L;
            return new StarMeshRegion(cellSize, visibleMinX - padX, visibleMaxX + padX, visibleMinY - padY, visibleMaxY + padY, reference);
        }
    }

    private readonly record struct GalacticVisualStar(
        Vec2D PositionLightYears,
        Color Colour,
        float Brightness,
        float Opacity,
        float SelectionScore,
        int Label = -1);

    private readonly partial record struct MeshRemnant(Vec2D PositionLightYears, float Brightness, ulong Seed, bool NeutronStar)
    {
        public static bool Is(GeneratedStarMapCache.Glyph glyph) => glyph.IsBlackHole || glyph.IsNeutronStar;

        /// <summary>
        /// NeutronStar is set whenever the glyph is not a black hole, so any glyph that Is accepts
        /// counts as a neutron star unless it is a black hole.
        /// </summary>
        public static MeshRemnant Of(in ProceduralStarSample sample, GeneratedStarMapCache.Glyph glyph) =>
            new(sample.PositionLightYears, glyph.Brightness, sample.Id, !glyph.IsBlackHole);

        public static MeshRemnant Of(StarClusterMembers.Table table, int rank, GeneratedStarMapCache.Glyph glyph) =>
            new(table.Position(rank), glyph.Brightness, table.Identity(rank), !glyph.IsBlackHole);
    }
}
