using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using Color = Godot.Color;
using Rect2 = Godot.Rect2;
using Vector2 = Godot.Vector2;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private readonly partial record struct NebulaOnScreen
    {
        /// <summary>
        /// Outputs follow declaration order, so positional deconstruction lists the fields in that
        /// order.
        /// </summary>
        public void Deconstruct(out NebulaDef Nebula, out Vector2 Centre, out float RadiusPixels, out float Alpha,
            out Vector2 Anchor, out float AnchorRadius)
        {
            Nebula = this.Nebula;
            Centre = this.Centre;
            RadiusPixels = this.RadiusPixels;
            Alpha = this.Alpha;
            Anchor = this.Anchor;
            AnchorRadius = this.AnchorRadius;
        }
    }

    /// <summary>
    /// A tap's verdict on the nebula sprites: which one claimed it. <see cref="Nebula"/> is null
    /// when the tap missed every sprite — the fall-through to retained stars.
    /// </summary>
    private readonly record struct NebulaHit(NebulaDef Nebula, Vector2 Centre, float Radius, Rect2 Label);

    private sealed class OrbitLineFade
    {
        public string VesselId;
        public CelestialBody Primary;

        /// <summary>
        /// The live ends start equal to their targets, and Blend starts at 1.
        /// </summary>
        public float Start = 0.14f;

        public float End = 0.7f;

        public float TargetStart = 0.14f;

        public float TargetEnd = 0.7f;

        public float Cut;

        public double CutTheta;
        public float FromStart;
        public float FromEnd;

        public ulong PaintedUsec;

        public float Blend = 1f;

        /// <summary>The line's width, and the gradient of a traced (closed) line and of an open one;
        /// the live ends start on the traced gradient.</summary>
        public readonly float Width, TracedStart, TracedEnd, OpenStart, OpenEnd;

        public OrbitLineFade(float width, float tracedStart, float tracedEnd, float openStart, float openEnd)
        {
            Width = width;
            TracedStart = tracedStart;
            TracedEnd = tracedEnd;
            OpenStart = openStart;
            OpenEnd = openEnd;
            Start = TargetStart = tracedStart;
            End = TargetEnd = tracedEnd;
        }
    }

    private readonly record struct TargetApsisOverlay(
        KeplerianElements Elements, CelestialBody Primary, Vec2D FrameOffset, float OrbitFade);

    /// <summary>What a tap on the map's planet markers resolves to: one timed warp, and the
    /// trajectory tap's info card for it.</summary>
    private readonly record struct NavMarkerTap(
        double WarpTime, Vec2D WarpRel, string MenuTitle, string MenuItem, float DistanceSquared);

    /// <summary>
    /// One hostable procedural star the field may label this frame.
    /// </summary>
    private readonly record struct ProceduralLabelCandidate(
        ProceduralStarSample Sample, StarSystemDef? Retained, float Alpha, bool Pinned)
    {
        /// <summary>
        /// A retained system's seed and position take precedence over the procedural sample's own.
        /// </summary>
        public ulong Id => Retained?.Seed ?? Sample.Id;

        public Vec2D Position => Retained?.PositionLightYears ?? Sample.PositionLightYears;
    }

    private sealed class DepositRim
    {
        public int Count;
        public ulong BuiltMsec;
        public long Lo;
        public long Hi;
        public readonly DepositGroundProfile Profile = new();
        public double[] LocalX = Array.Empty<double>();
        public double[] LocalY = Array.Empty<double>();
        public double[] Angles = Array.Empty<double>();
        public double[] UnitX = Array.Empty<double>();
        public double[] UnitY = Array.Empty<double>();
        public int[] Indices = Array.Empty<int>();
        public int IndexedCount = -1;
        public long Bucket = long.MinValue;
        public int TerrainVersion = int.MinValue;
    }

    private sealed class BodyResourceMarks
    {
        public required CelestialBody Body;
        public required ResourceDeposit[] Deposits;
        public required double[] Radii;
        public required DepositRim[] Rims;
        public required bool[] Mined;
        public required string[] CapText;
        public required int[] MineCount;
        public required double[] TickAngles;
        public required double[] TickRadii;
        public ulong MinedMeasuredMsec;
        public int TerrainVersion = int.MinValue;
    }

    /// <summary>One retained signage entry, painted once and left as a real canvas subtree.</summary>
    private sealed class RetainedName
    {
        internal Rid Canvas;
        internal int Generation = -1;
        /// <summary>
        /// NaN compares unequal to every value, itself included, so an equality test against a real
        /// position or alpha never matches.
        /// </summary>
        internal Vector2 Position = new(float.NaN, float.NaN);
        internal float Alpha = float.NaN;
        internal string Text;
        internal string Caption;
        internal int Size;
        internal int CaptionSize;
        internal int Outline;
        internal Color Colour;
        internal Vector2 CaptionOffset;
        internal float CaptionShare;
        internal int Order = -1;
        internal Vector2 PaintedAt;
        internal int Frame;
    }

    /// <summary>
    /// One star-bake's worth of working collections, rented per bake rather than reallocated.
    /// <para>A bake whose retained payload has grown past 2 MiB is replaced rather than returned
    /// to the pool (see <see cref="StarBakeScratchPool.MaximumPayloadBytes"/>).</para>
    /// </summary>
    private sealed class StarBakeScratchPool
    {
        /// <summary>Retained-payload ceiling above which a scratch is discarded rather than
        /// pooled.</summary>
        internal const long MaximumPayloadBytes = 2L * 1024 * 1024;

        private readonly object _gate = new();
        private readonly StarBakeScratch?[] _available = new StarBakeScratch?[2];
        private int _count;

        internal StarBakeScratch Rent()
        {
            StarBakeScratch? scratch = null;
            lock (_gate)
            {
                // Slots fill and empty from the top, so _available[0.._count) always holds the
                // pooled scratches and the rest are null.
                if (_count > 0)
                {
                    scratch = _available[--_count];
                    _available[_count] = null;
                }
            }
            // An empty pool is not an error: a fresh scratch is built, bound to this pool, so
            // rentals beyond the two slots still work.
            if (scratch == null) return new StarBakeScratch(this);
            // A pooled scratch has had its owner cleared by Dispose, so renting must set it again
            // or its next Dispose would not return it.
            scratch.Acquire(this);
            return scratch;
        }

        internal void Return(StarBakeScratch scratch)
        {
            // The check can run before Clear because clearing keeps list capacity. An oversized
            // scratch is simply dropped and left to the collector.
            if (scratch.PayloadBytes > MaximumPayloadBytes) return;
            // Clearing happens outside the lock, so the lock only covers the slot write.
            scratch.Clear();
            lock (_gate)
            {
                // With both slots taken, the returned scratch is dropped, so the pool never holds
                // more than two.
                if (_count < _available.Length) _available[_count++] = scratch;
            }
        }
    }

    private sealed class StarBakeScratch : IDisposable
    {
        private StarBakeScratchPool? _owner;

        /// <summary>
        /// The two lists start presized, at 4096 samples and 256 label candidates.
        /// </summary>
        internal readonly List<ProceduralStarSample> Samples = new(4096);
        internal readonly List<ProceduralStarSample> RetainedSamples = new();
        internal readonly Dictionary<(long, long), GalacticVisualStar> Cells = new();
        internal readonly List<GalacticVisualStar> FieldStars = new();
        internal readonly List<GalacticVisualStar> Detail = new();
        internal readonly List<MeshRemnant> Remnants = new();
        internal readonly List<(StarSystemDef Retained, float Opacity, float Priority)> LabelCandidates = new(256);
        internal readonly List<(StarSystemDef Retained, float Opacity, float Priority)> Labelled = new();

        private bool[] _drawn = Array.Empty<bool>();

        internal StarBakeScratch(StarBakeScratchPool owner) => _owner = owner;

        internal void Acquire(StarBakeScratchPool owner) => _owner = owner;

        /// <summary>The retained star systems' label flags, reset to all-false for the frame's
        /// bake. A rented buffer only ever grows, so the reset is over the full count.</summary>
        internal bool[] LabelFlags(int count)
        {
            // A new array arrives all-false. Only the first count entries are cleared, so any
            // entries past count keep earlier values.
            if (_drawn.Length < count) _drawn = new bool[count];
            else Array.Clear(_drawn, 0, count);
            return _drawn;
        }

        /// <summary>
        /// The approximate retained footprint of every list and buffer above — what the pool's
        /// cap gates on. Capacity, not count: a cleared list keeps its buffer.
        /// </summary>
        internal long PayloadBytes =>
            ((long)Samples.Capacity + RetainedSamples.Capacity) * Unsafe.SizeOf<ProceduralStarSample>()
            + ((long)FieldStars.Capacity + Detail.Capacity) * Unsafe.SizeOf<GalacticVisualStar>()
            + (long)Remnants.Capacity * Unsafe.SizeOf<MeshRemnant>()
            + ((long)LabelCandidates.Capacity + Labelled.Capacity) * Unsafe.SizeOf<(StarSystemDef?, float, float)>()
            + ((long)Cells.EnsureCapacity(0)) * (12 + Unsafe.SizeOf<(long, long)>()
                + Unsafe.SizeOf<GalacticVisualStar>())
            + _drawn.Length;

        internal void Clear()
        {
            Samples.Clear();
            RetainedSamples.Clear();
            Cells.Clear();
            FieldStars.Clear();
            Detail.Clear();
            Remnants.Clear();
            LabelCandidates.Clear();
            Labelled.Clear();
        }

        /// <summary>
        /// Interlocked.Exchange clears the owner before returning, so a second Dispose finds null
        /// and cannot put the same scratch into the pool twice.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.Return(this);
    }

    private readonly record struct StarPointStyle(float Radius, Color Colour);
}
