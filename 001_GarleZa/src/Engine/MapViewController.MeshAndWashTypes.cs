using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private readonly record struct GalacticVisualLabel(string SystemId, Vec2D PositionLightYears,
        string Text, Godot.Color Colour, float Opacity, float Priority, float DotAlpha);

    /// <summary>
    /// Result of a star bake; disposing it disposes both the Stars and Detail mesh arrays.
    /// </summary>
    private sealed class StarMeshData : IDisposable
    {
        public required StarMeshArrays Stars { get; init; }

        public StarMeshArrays Detail { get; init; } = StarMeshArrays.Empty;

        public ProceduralStarSample[] Samples { get; init; } = System.Array.Empty<ProceduralStarSample>();

        public MeshRemnant[] Remnants { get; init; } = System.Array.Empty<MeshRemnant>();

        public StarSystemDef[] LabelSystems { get; init; } = System.Array.Empty<StarSystemDef>();

        public float[] LabelOpacities { get; init; } = System.Array.Empty<float>();

        public void Dispose()
        {
            Stars.Dispose();
            Detail.Dispose();
        }
    }

    /// <summary>
    /// Baked star meshes and labels covering the cells MinCellX..MaxCellX by MinCellY..MaxCellY,
    /// both ends inclusive, at CellSizeLightYears per cell.
    /// </summary>
    private sealed class GalacticStarMeshCache : IDisposable
    {
        public required double CellSizeLightYears { get; init; }

        public required long MinCellX { get; init; }

        public required long MaxCellX { get; init; }

        public required long MinCellY { get; init; }

        public required long MaxCellY { get; init; }

        public required Vec2D OriginLightYears { get; init; }

        public required ArrayMesh Mesh { get; init; }

        public required int StarCount { get; init; }

        public ArrayMesh? DetailMesh { get; init; }

        public int DetailCount { get; init; }

        public required GalacticVisualLabel[] Labels { get; init; }

        public long HistoryChargeBytes { get; init; }

        public ProceduralStarSample[] Samples { get; init; } = System.Array.Empty<ProceduralStarSample>();

        public MeshRemnant[] Remnants { get; init; } = System.Array.Empty<MeshRemnant>();

        /// <summary>
        /// Half the covered width in light years, never below 1: cells -2..2 at 10 ly each give (2
        /// - (-2) + 1) * 10 * 0.5 = 25.
        /// </summary>
        public double BaselineLightYears => Math.Max(1d, (MaxCellX - MinCellX + 1L) * CellSizeLightYears * 0.5);

        /// <summary>
        /// Floor division puts each corner in its cell, negative coordinates included: -0.5 ly at
        /// 10 ly cells is cell -1, not 0. Returns true only if both corners' cells fall inside the
        /// inclusive bounds.
        /// </summary>
        public bool Contains(Vec2D min, Vec2D max)
        {
            long minX = (long)Math.Floor(min.X / CellSizeLightYears);
            long maxX = (long)Math.Floor(max.X / CellSizeLightYears);
            long minY = (long)Math.Floor(min.Y / CellSizeLightYears);
            long maxY = (long)Math.Floor(max.Y / CellSizeLightYears);
            return minX >= MinCellX && maxX <= MaxCellX && minY >= MinCellY && maxY <= MaxCellY;
        }

        public void Dispose()
        {
            Mesh.Dispose();
            DetailMesh?.Dispose();
        }
    }

    /// <summary>
    /// State for one cell size: at most one ready cache and one pending bake, with the region the
    /// pending bake covers and the last region that failed.
    /// </summary>
    private sealed class StarMeshLevel
    {
        public required double CellSize { get; init; }

        public required double Reference { get; init; }

        public GalacticStarMeshCache? Ready;

        public Task<StarMeshData>? Pending;

        public bool ReadyHasSamples;

        public bool PendingHasSamples;

        public StarMeshRegion PendingRegion;

        public StarMeshRegion? FailedRegion;

        public bool SelectedLastTime;

        public ulong LastUsedFrame;

        /// <summary>
        /// Releases the ready cache and hands any pending bake to DiscardStarBake, then clears both
        /// fields.
        /// </summary>
        public void Dispose()
        {
            Ready?.Dispose();
            Ready = null;
            DiscardStarBake(Pending);
            Pending = null;
        }
    }

    private readonly record struct TapCardView(string LockBodyId, string LockVesselId, PreciseVec2 Pan,
        double MetresPerPixel, double Angle);

    /// <summary>
    /// Keeps the shown wash texture with its world bounds, a previous texture with its own bounds,
    /// and the background job and cancellation source that make the next texture.
    /// </summary>
    private sealed class GalaxyWashBake
    {
        public ImageTexture? Texture;
        public Rid TextureRid;
        public Vec2D Min;
        public Vec2D Max;
        public ulong ShownMs;
        public ImageTexture? Previous;
        public Rid PreviousRid;
        public Vec2D PreviousMin;
        public Vec2D PreviousMax;
        public Task<(GalaxyWashBaker.Pixels, Vec2D, Vec2D, Godot.Color)?>? Job;
        public CancellationTokenSource? Cancellation;
        public bool Failed;
        public ulong FailedMs;

        public void Dispose()
        {
            Texture?.Dispose();
            Previous?.Dispose();
            Texture = null;
            Previous = null;
            // Cancel must come before Dispose: calling Cancel on a disposed
            // CancellationTokenSource throws ObjectDisposedException.
            Cancellation?.Cancel();
            Cancellation?.Dispose();
            Cancellation = null;
            // A faulted bake nobody awaits still has its exception observed.
            Job?.ContinueWith(static failed => _ = failed.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            Job = null;
        }
    }

    private sealed class GalaxyWashCache
    {
        public required GalaxyDef Galaxy { get; init; }

        public readonly Dictionary<int, GalaxyWashBake> Levels = new();
        public readonly List<int> Evictions = new(4);
        public Godot.Color StandIn = Colors.White;
        public Godot.Color StandInFrom = Colors.White;
        public ulong LastFrame;
        public ulong StandInMs;

        /// <summary>
        /// Up to and at StandInMs this returns StandInFrom. After that it blends toward StandIn by
        /// the elapsed time over GalaxyWashCrossfadeMs, capped at 1. An elapsed time of half the
        /// crossfade gives the midpoint colour.
        /// </summary>
        public Godot.Color StandInAt(ulong now)
        {
            if (now > StandInMs)
            {
                return StandInFrom.Lerp(StandIn, (float)Math.Min((now - StandInMs) / GalaxyWashCrossfadeMs, 1d));
            }
            return StandInFrom;
        }
    }

    /// <summary>
    /// Workspace is reused by each Bake call on this worker.
    /// </summary>
    private sealed class GalaxyWashWorker
    {
        public readonly GalaxyWashBaker.Workspace Workspace = new();
        public int Busy;

        public (GalaxyWashBaker.Pixels, Vec2D, Vec2D, Godot.Color)? Bake(GalaxyDef galaxy, Vec2D min, int width,
            int height, double texel, double zoom, double pixelScale, CancellationToken cancellation,
            GalaxyWashBaker.TexelWindow? focus = null)
        {
            // The bake runs at BelowNormal priority, and the finally block restores the thread's
            // earlier priority on every exit path.
            System.Threading.Thread thread = System.Threading.Thread.CurrentThread;
            ThreadPriority priority = thread.Priority;
            thread.Priority = ThreadPriority.BelowNormal;
            try
            {
                // A null focus means the whole width by height texture.
                GalaxyWashBaker.TexelWindow window = focus ?? new GalaxyWashBaker.TexelWindow(0, 0, width, height);
                GalaxyWashBaker.Pixels pixels = GalaxyWashBaker.Bake(galaxy, min, width, height, texel, zoom,
                    pixelScale, cancellation, Workspace, window);
                return (pixels, min, min + new Vec2D(width * texel, height * texel), StandInTint(pixels, window));
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancellation that was actually requested on this token becomes null. Any
                // other OperationCanceledException still propagates.
                return null;
            }
            finally
            {
                thread.Priority = priority;
            }
        }
    }

    /// <summary>
    /// One hit orbit leg: the elements and primary it follows, its start angle and optional end
    /// angle, and how it ends.
    /// </summary>
    private sealed class OrbitLegHit
    {
        public required KeplerianElements Elements { get; init; }

        public required CelestialBody Primary { get; init; }

        public required double FromTheta { get; init; }

        public required double? ToTheta { get; init; }

        public required double EpochEvalTime { get; init; }

        public bool EndsInEscape { get; init; }

        public bool EndsInImpact { get; init; }

        public double? DrawToTheta { get; init; }

        /// <summary>
        /// DrawToTheta takes precedence; without it the drawn end is ToTheta, which may itself be
        /// null.
        /// </summary>
        public double? DrawEndTheta => DrawToTheta ?? ToTheta;

        public bool EndsAtStellarSoi { get; init; }
    }

    private readonly record struct ManeuverNodeHandleHit(ManeuverNodeHandle Handle, Godot.Vector2 Start,
        Godot.Vector2 Tip, Godot.Vector2 Axis);

    /// <summary>
    /// A drag captured at pointer-down: the pointer, node, screen start and axis, world direction
    /// and a snapshot of the node as it was then. PointerMoved and WorldChanged are the only
    /// settable members.
    /// </summary>
    private sealed class ManeuverNodeDrag
    {
        public required int PointerId { get; init; }

        public required string NodeId { get; init; }

        public required Godot.Vector2 StartScreen { get; init; }

        public required Godot.Vector2 ScreenAxis { get; init; }

        public required Vec2D WorldDirection { get; init; }

        public required ManeuverNode StartNode { get; init; }

        public required bool MovesNode { get; init; }

        public bool PointerMoved { get; set; }

        public bool WorldChanged { get; set; }
    }

    private readonly record struct BallisticPreviewSample(Vec2D Position, double SecondsFromEpoch);
}
