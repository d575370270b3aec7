/*
 * Holds the map view's shared look-up data: colours, label strings, shader uniform names and index
 * or direction tables, all built once when the type is first used. It also holds small helpers
 * that the render pass calls per frame. These project metre offsets to screen pixels, clip
 * parametric segments, queue navigation and apsis markers, thin galactic stars to one per grid
 * cell and release finished background bakes. Marker helpers append to the instance lists
 * `_lagrangeNavMarkers` and `_navMarkerKeepouts`, and visibility syncing reads `_bodyCanvases` and
 * `_waterPlanets`. The nested classes are per-object caches for terrain outlines, comm dash
 * segments, cluster member meshes and cosmic tier dot meshes.
 */
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Makes each body canvas, its under-ring node and each water planet visible exactly when its
    /// `Painted` flag is set. `Visible` is compared before it is assigned, so nodes whose state
    /// already matches are left untouched. Only the under-ring layer is synced here; the other ring
    /// nodes on a canvas are not touched.
    /// </summary>
    private void HideUnpaintedBodyVisuals()
    {
        foreach (var body in _bodyCanvases.Values)
        {
            if (body.Visible != body.Painted)
            {
                body.Visible = body.Painted;
            }

            // The property pattern skips canvases with no under-ring node, so a null `RingsUnder`
            // needs no separate check.
            if (body.RingsUnder is { } under && under.Visible != body.Painted)
            {
                under.Visible = body.Painted;
            }
        }

        foreach (var water in _waterPlanets.Values)
        {
            if (water.Visible != water.Painted)
            {
                water.Visible = water.Painted;
            }
        }
    }

    private static readonly object BlackHoleDiskBakeLock = new();
    private static readonly Color BlackHoleRingColour = new(1f, 0.94f, 0.82f, 1f);
    private static readonly Color BlackHoleDiskColour = new(1f, 0.46f, 0.14f, 1f);
    private static readonly Color BlackHolePhotonRingColour = new(1f, 0.72f, 0.45f, 1f);
    /// <summary>
    /// The prefix uses the Unicode minus sign, not the ASCII hyphen, so text that compares or
    /// builds on it must use the same character.
    /// </summary>
    private static readonly string MapCountdownAhead = "T−";
    private static readonly StringName BulkCancelAction = "ui_cancel";
    private static readonly Color PulsarBeamColour = new(0.72f, 0.86f, 1f, 1f);
    private static readonly Color StellarBlackHoleColour = CatalogStarColour(4200);
    private static readonly Color NeutronStarColour = new(0.86f, 0.93f, 1f, 1f);
    private static readonly Color GlobularClusterColour = ToColour(StarClusterLook.OldColour);
    private static readonly Color OpenClusterColour = ToColour(StarClusterLook.YoungColour);
    /// <summary>
    /// Ascending boundaries: 0, 4, then powers of two up to 16384. Consecutive entries give ranges
    /// of 4, 4, 8, 16 and so on, each range from index 8 onward twice the size of the one before.
    /// </summary>
    private static readonly int[] ClusterChunkStarts = { 0, 4, 8, 16, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384 };
    private static readonly Color HorizonColour = new(1f, 0.55f, 0.3f, 1f);
    private static readonly Color ParticleHorizonColour = new(0.85f, 0.55f, 0.45f, 1f);
    private static readonly Color QuasarColour = new(0.8f, 0.9f, 1f, 1f);
    private static readonly Color YouAreHereColour = new(0.78f, 0.9f, 1f, 1f);
    private static readonly string YouAreHereLabel = Loc.Mark("You are here");
    private static readonly Color NavBurnColor = AppTheme.Deck.Magenta;
    private static readonly Color DeepSpaceOtherPathColor = new(0.65f, 0.95f, 1f, 1f);
    /// <summary>
    /// Two triangles over a four-vertex quad, split along the 0–2 diagonal: (0,1,2) and (0,2,3).
    /// </summary>
    private static readonly int[] MapMaterialIndices = { 0, 1, 2, 0, 2, 3 };
    private static readonly Vector2[] MapPictureUnitCircle = BuildMapPictureUnitCircle();
    private static readonly Color GalaxyLabelColour = new(0.7f, 0.78f, 0.95f, 1f);
    private static readonly Color NucleusRingColour = new(1f, 0.66f, 0.3f, 1f);
    private static readonly string HabitableZoneLabel = Loc.Mark("habitable zone");
    private static readonly string UnstableHabitableZoneLabel = Loc.Mark("habitable zone (unstable)");
    private static readonly Color HabitableZoneColour = (Color)AppTheme.SuccessOnArtwork;
    /// <summary>
    /// The band indices and the direction table below are both built for 180 segments, so the two
    /// counts have to change together.
    /// </summary>
    private static readonly int[] HabitableZoneIndices = BuildBandIndices(180, 4);
    private static readonly Vector2[] HabitableZoneDirections = BuildUnitCircle(180);
    /// <summary>
    /// Uses the artwork text colour with alpha 0.078, about 20 out of 255, so the halo stays a
    /// faint wash.
    /// </summary>
    private static readonly Color SoiHaloColor = new((Color)AppTheme.TextOnArtwork, 0.078f);
    private static readonly int[] SoiHaloIndices = BuildSoiHaloIndices();
    private static readonly string PassingTag = Loc.Mark("Passing");
    private static readonly string FlybyTag = Loc.Mark("Flyby");
    private static readonly Color PassingRingColor = (Color)AppTheme.MutedText;
    private static readonly Color FlybyRingColor = (Color)AppTheme.TextSecondary;
    /// <summary>
    /// The natural log of 200, about 5.30, computed once for use as a span.
    /// </summary>
    private static readonly double StarColourLogSpan = Math.Log(200);
    private static readonly Color[] StarColourTable = BuildStarColourTable();
    private static readonly int[] LagrangeGridIndices = BuildGridIndices(16);
    /// <summary>
    /// The raw vector has length √0.995 ≈ 0.9975, so normalising it barely changes its direction or
    /// size.
    /// </summary>
    private static readonly Vector3 LagrangeLight = new Vector3(-0.45f, -0.55f, 0.7f).Normalized();
    private static readonly Color TargetReticleColor = AppTheme.Deck.Cyan;
    private static readonly Color EmissionLabelColour = new(1f, 0.66f, 0.72f, 1f);
    private static readonly Color ReflectionLabelColour = new(0.68f, 0.8f, 1f, 1f);
    private static readonly Color DarkLabelColour = new(0.8f, 0.72f, 0.64f, 1f);
    private static readonly Color PlanetaryLabelColour = new(0.56f, 0.92f, 0.9f, 1f);
    private static readonly Color RemnantLabelColour = new(1f, 0.74f, 0.52f, 1f);
    private static readonly Color BubbleLabelColour = new(0.8f, 0.74f, 1f, 1f);
    private static readonly Color StarlightBackdropColour = new(0.66f, 0.6f, 0.52f, 1f);
    private static readonly Color NovaFlareColour = new(0.82f, 0.9f, 1f, 1f);
    private static readonly Color DepositBacking = new(AppTheme.DimBackdrop.Dark, 0.6f);

    /// <summary>
    /// Sorts higher `Priority` first by comparing b against a. Ties fall back to ascending `Order`.
    /// For example, priorities 5 and 3 put the 5 first, and two entries with equal priority and
    /// Orders 2 and 7 put the 2 first.
    /// </summary>
    private static readonly Comparison<MapViewController.StarLabelCandidate> StarLabelOrder = (a, b) =>
    {
        int byPriority = b.Priority.CompareTo(a.Priority);
        return byPriority == 0 ? a.Order.CompareTo(b.Order) : byPriority;
    };

    /// <summary>
    /// A ConditionalWeakTable does not keep its `NebulaDef` keys alive. An entry goes away once its
    /// key is collected, so this static table does not pin nebula definitions in memory.
    /// </summary>
    private static readonly ConditionalWeakTable<NebulaDef, object> _heldStars = new();

    /// <summary>
    /// Kept in a static field so one delegate instance is reused wherever the Milky Way bake is
    /// passed as a function.
    /// </summary>
    private static readonly Func<MapViewController.StarMeshRegion, float, bool, GeneratedStarMapCache, MapViewController.StarMeshBuffers, MapViewController.StarMeshData> MilkyWayBake =
        (region, scale, keepSamples, stars, buffers) => BakeMilkyWayStars(region, scale, keepSamples, stars, buffers);

    private static readonly StringName StarScalesUniform = new("star_scales");
    private static readonly Color StructureMarkerColor = (Color)AppTheme.SecondaryOnArtwork;
    /// <summary>
    /// Paired by index with the end array below: a tier fades over 70→110, 150→220 or 450→650
    /// pixels. Each end is larger than its start.
    /// </summary>
    private static readonly float[] StructureMarkerFadeStartPx = { 70f, 150f, 450f };
    private static readonly float[] StructureMarkerFadeEndPx = { 110f, 220f, 650f };
    private static readonly Color AsteroidMarkerColor = new(0.76f, 0.64f, 0.5f, 0.9f);
    private static readonly StringName NoiseOriginA = "noise_origin_a";
    private static readonly StringName NoiseXA = "noise_x_a";
    private static readonly StringName NoiseYA = "noise_y_a";
    private static readonly StringName NoiseOriginB = "noise_origin_b";
    private static readonly StringName NoiseXB = "noise_x_b";
    private static readonly StringName NoiseYB = "noise_y_b";
    private static readonly StringName NoiseOctaveB = "octave_b";
    private static readonly StringName NoiseFilament = "filament";
    private static readonly StringName WashMaximumAlpha = "max_alpha";
    private static readonly StringName WashMaximumRgb = "max_rgb";
    private static readonly StringName WashEdgeFade = "edge_fade";
    private static readonly Color NavTargetColor = (Color)AppTheme.TextOnArtwork;
    /// <summary>
    /// Mixes the secondary colour 25% of the way toward the main artwork text colour.
    /// </summary>
    private static readonly Color NavSubLabelColor = (Color)AppTheme.SecondaryOnArtwork.Lerp(AppTheme.TextOnArtwork, 0.25f);
    /// <summary>
    /// White with zero alpha, so a body drawn with this outline shows no outline.
    /// </summary>
    private static readonly Color BodyNoOutline = new(1f, 1f, 1f, 0f);

    private static readonly ManeuverNodeHandle[] ManeuverNodeHandles =
    {
        ManeuverNodeHandle.Prograde,
        ManeuverNodeHandle.Retrograde,
        ManeuverNodeHandle.RadialOut,
        ManeuverNodeHandle.RadialIn,
    };

    /// <summary>
    /// Runs one step of Liang–Barsky parametric clipping. `p` is the segment's direction component
    /// against a boundary and `q` is the distance to it, and the step narrows `[lower, upper]` to
    /// the parameters still inside. When p≈0 the segment is parallel, and it is kept only if `q
    /// &gt;= 0`. When p &lt; 0 the boundary is being entered, so `t` can raise `lower`; when p &gt;
    /// 0 it is being left, so `t` can drop `upper`. For example, p=-2 and q=-1 give t=0.5, which
    /// moves a `lower` of 0 up to 0.5. The method returns false once the interval is empty.
    /// </summary>
    internal static bool Clip(double p, double q, ref double lower, ref double upper)
    {
        if (Math.Abs(p) < 1e-12)
        {
            return q >= 0;
        }

        double t = q / p;
        if (p < 0)
        {
            // The strict comparisons keep t == upper, which yields a zero-length interval rather
            // than a rejection.
            if (t > upper)
            {
                return false;
            }

            if (t > lower)
            {
                lower = t;
            }
        }
        else
        {
            if (t < lower)
            {
                return false;
            }

            if (t < upper)
            {
                upper = t;
            }
        }

        return true;
    }

    private void QueueNavMarker(MapViewController.NavMarkerSlot slot, string frameId, Vec2D relative,
        string title, string detail, Color tint, double warpTime, float zoomFade, bool yieldToBurn, ref MapViewController.MapRenderContext c)
    {
        // Resolves the frame-relative offset to a world position at the context time, then fades
        // it by both the frame's own alpha and the caller's zoom fade.
        Vec2D world = LagrangeRouteRel(frameId, relative, c.time);
        Vector2 where = c.toScreen(world);
        float alpha = LagrangeFrameAlpha(frameId, c.time, c.pxPerM, c.toScreen) * zoomFade;
        if (yieldToBurn)
        {
            // Further dims the marker near an active burn mark so the burn stays readable.
            alpha *= YieldToBurnAlpha(where, ref c);
        }

        _lagrangeNavMarkers.Add(new MapViewController.LagrangeNavMarker(slot, where, title, detail, alpha, warpTime, world, tint, null));
        // Markers at or below 0.1 alpha still get drawn but reserve no keep-out area, so nearly
        // invisible markers don't push other labels away.
        if (alpha > 0.1f)
        {
            _navMarkerKeepouts.Add(NavMarkerKeepoutRect(where));
        }
    }

    /// <summary>
    /// Returns 1, meaning no dimming, when the context has no burn mark.
    /// </summary>
    private float YieldToBurnAlpha(Vector2 centre, ref MapViewController.MapRenderContext c) =>
        c.burnMark is { } mark ? YieldToBurnHere(mark.Centre, mark.Alpha, centre) : 1f;

    /// <summary>
    /// Adds the projector offset to the local point, scales it by pixels per metre, rotates it by
    /// the angle whose cosine and sine are stored, and shifts it to the screen centre. Everything
    /// stays in double until the final cast, which preserves precision for large metre values. For
    /// example, with cosA=1, sinA=0, ox+lx=100, pxPerM=0.5 and halfW=640, x comes out as 690.
    /// </summary>
    private static Vector2 DoubleToScreen(double lx, double ly, ref MapViewController.EllipseScreenProjector e) =>
        new((float)(e.halfW + ((e.ox + lx) * e.pxPerM * e.cosA) - ((e.oy + ly) * e.pxPerM * e.sinA)),
            (float)(e.halfH + ((e.ox + lx) * e.pxPerM * e.sinA) + ((e.oy + ly) * e.pxPerM * e.cosA)));

    /// <summary>
    /// Uses the same rotate-scale-centre formula as `DoubleToScreen`, with the cell projector's
    /// fields.
    /// </summary>
    private static Vector2 CellToScreen(double x, double y, ref MapViewController.CellScreenProjector p) =>
        new((float)(p.halfW + ((p.ox + x) * p.pxPerM * p.cosA) - ((p.oy + y) * p.pxPerM * p.sinA)),
            (float)(p.halfH + ((p.ox + x) * p.pxPerM * p.sinA) + ((p.oy + y) * p.pxPerM * p.cosA)));

    /// <summary>
    /// Places an apoapsis or periapsis marker on one orbit leg. It skips radii that are non-finite,
    /// below the body's surface, beyond a finite SOI radius, not reached going forward along the
    /// leg, or reached after the leg's duration.
    /// </summary>
    private void AddApsisMarker(double theta, double radius, string tag, ref MapViewController.ConicApsides a)
    {
        if (!double.IsFinite(radius))
        {
            return;
        }

        if (radius < a.body.Radius)
        {
            return;
        }

        // An infinite SOI radius is not treated as a bound, so apsides of a body with an infinite
        // SOI are never cut off by it.
        if (double.IsFinite(a.body.SoiRadius) && radius > a.body.SoiRadius)
        {
            return;
        }

        double elapsed = MapViewController.ForwardTimeOnLeg(a.el, a.leg.FromTheta, theta);
        if (!double.IsFinite(elapsed) || elapsed < 0)
        {
            return;
        }

        // A null `duration` leaves the leg open-ended, so no time cut-off applies.
        if (a.duration is double d && elapsed > d)
        {
            return;
        }

        Vec2D rel = a.legPrimaryRel + OrbitSolver.PositionAtTrueAnomaly(a.el, theta);
        Vector2 at = a.toScreen(rel);
        // Any tag other than "Ap" is labelled as periapsis. The number shown is the altitude above
        // the surface, not the radius from the centre.
        string label = MapViewController.FormatApsis(tag == "Ap" ? Loc.T("Ap") : Loc.T("Pe"), radius - a.body.Radius);
        // Label key index is 2·legIndex plus 1 for apoapsis, so leg 3 gives 6 for Pe and 7 for Ap,
        // which is unique per leg and apsis.
        DrawMarker(at, label, a.alpha, new MapViewController.OrbitLabelKey(MapViewController.OrbitLabelSite.LegApsis, null, (2 * a.legIndex) + (tag == "Ap" ? 1 : 0)), null, a.drawDot, a.drawLabel,
            a.toScreen(a.legPrimaryRel));
    }

    private void AddAsteroidLabel(GarleZa.Core.Galaxy.StarSystemDef? star, ref MapViewController.MapLabelFade l)
    {
        // `!= false` returns both when the star is null and when it is catalogued, so only
        // non-null uncatalogued stars continue.
        if (star?.IsCatalogued != false)
        {
            return;
        }

        if (ResolvedSystemOwnsStar(star, l.lightYearsPerPixel))
        {
            return;
        }

        if (star.Id == World.Galaxy.CurrentSystemId && CurrentNameOwnedLocally(l.lightYearsPerPixel))
        {
            return;
        }

        if (l.alpha <= 0.001f)
        {
            return;
        }

        // Ids that parse as star-cluster members get no procedural label here.
        if (!StarClusterMembers.TryParseId(star.Id, out int _, out int _))
        {
            AddProceduralLabel(new ProceduralLabelCandidate(default, star, l.alpha, true), false);
        }
    }

    private void DrawCosmicContext(StarSystemDef? system, ref MapViewController.CosmicContextScope s)
    {
        // Only systems whose id starts with "core-" (ordinal comparison) draw a halo. A null
        // system compares as not true and draws nothing.
        if (system?.Id.StartsWith("core-", StringComparison.Ordinal) == true)
        {
            DrawSystemSoiHalo(system, s.lightYearsPerPixel, s.currentDef, s.rootRelMetres, s.cam, s.view);
        }
    }

    /// <summary>
    /// Expected to be called with a finished task. A successful bake has its result disposed. For a
    /// faulted task, reading `Exception` marks the error as observed so it is not raised later as
    /// an unobserved task exception.
    /// </summary>
    internal static void ReleaseStarBake<T>(Task<T> completed) where T : IDisposable
    {
        if (completed.IsCompletedSuccessfully)
        {
            completed.Result.Dispose();
        }
        else
        {
            _ = completed.Exception;
        }
    }

    // Keep only the highest-scoring star in each world-space cell.
    private static void AddGalacticVisual(Dictionary<(long X, long Y), MapViewController.GalacticVisualStar> map, Vec2D position, MapViewController.GalacticVisualStar candidate, ref MapViewController.GalacticVisualBudget l)
    {
        // `Floor` keeps negative coordinates in the right cell. With a cell size of 10, X=-3 maps
        // to cell -1, where casting straight to long would give 0. Because the comparison is
        // strict, a tie keeps the star already stored.
        var key = ((long)Math.Floor(position.X / l.cellSize), (long)Math.Floor(position.Y / l.cellSize));
        if (!map.TryGetValue(key, out var existing) || candidate.SelectionScore > existing.SelectionScore)
        {
            map[key] = candidate;
        }
    }

    /// <summary>
    /// Caches an outline's sample angles, local coordinates and a reusable screen-point buffer,
    /// along with the terrain version they were built from, which starts at -1.
    /// </summary>
    private sealed class TerrainSilhouette
    {
        public readonly SurfaceChain Chain = new();
        public int SampleCount;
        public int BaseCount;
        public int TerrainVersion = -1;
        public double[] Angles = Array.Empty<double>();
        public double[] LocalX = Array.Empty<double>();
        public double[] LocalY = Array.Empty<double>();
        public Vector2[] ScreenBuffer = Array.Empty<Vector2>();
    }

    private sealed class DetailedArc
    {
        public readonly SurfaceChain Chain = new();
        public double Step;
        public int FirstK;

        public ulong DrawnFrame = ulong.MaxValue;
        public int BaseCount = -1;
        public int SampleCount = -1;
        public int TerrainVersion = -1;
        public double[] Angles = Array.Empty<double>();
        public double[] Radii = Array.Empty<double>();
        public double[] LocalX = Array.Empty<double>();
        public double[] LocalY = Array.Empty<double>();
        public Vector2[] Points = Array.Empty<Vector2>();
    }

    private sealed partial class SurfaceCanvas : Node2D
    {
        public PlanetLimbMaterial? Limb;
        public CloudCoverLayer? Clouds;
        public Node2D? Rings;
        public Node2D? RingsFront;
        public Node2D? RingsShadow;
        public Node2D? RingsUnder;
        /// <summary>
        /// Read by `HideUnpaintedBodyVisuals` to decide whether the canvas and its under-ring node
        /// are shown.
        /// </summary>
        public bool Painted;
        public Rid CanvasRid { get; }

        public SurfaceCanvas()
        {
            CanvasRid = GetCanvasItem();
        }
    }

    private sealed class CommDashes
    {
        public Vector2[] Points = new Vector2[64];
        public int Count;

        /// <summary>
        /// Stores segments as consecutive endpoint pairs. Starting at 64, the buffer doubles when
        /// two more points won't fit, capped at 4096 points (2048 segments). Once a pair would pass
        /// 4096, the method returns false and stores nothing, so callers must handle a full buffer.
        /// </summary>
        public bool Add(Vector2 from, Vector2 to)
        {
            if (this.Count + 2 > 4096)
            {
                return false;
            }

            if (this.Count + 2 > this.Points.Length)
            {
                Array.Resize(ref this.Points, Math.Min(this.Points.Length * 2, 4096));
            }

            this.Points[this.Count++] = from;
            this.Points[this.Count++] = to;
            return true;
        }
    }

    private sealed class ClusterMemberGeometry
    {
        public ArrayMesh[]? Ready;
        public MeshRemnant[][] Remnants = Array.Empty<MeshRemnant[]>();
        public Task<ClusterMemberBake>? Pending;
        public bool Failed;

        /// <summary>
        /// Disposes every ready mesh and discards any pending bake, then resets the fields so the
        /// geometry reads as having no ready level.
        /// </summary>
        public void Dispose()
        {
            if (Ready != null)
            {
                foreach (var m in Ready)
                {
                    m?.Dispose();
                }
            }

            Ready = null;
            Remnants = Array.Empty<MeshRemnant[]>();
            DiscardStarBake(Pending);
            Pending = null;
        }
    }

    /// <summary>
    /// Disposing the bake releases only its chunk arrays; the table and remnants are not disposed
    /// here.
    /// </summary>
    private sealed record ClusterMemberBake(StarClusterMembers.Table Table, StarMeshArrays[] Chunks,
        MeshRemnant[][] Remnants) : IDisposable
    {
        public void Dispose()
        {
            foreach (var chunk in Chunks)
            {
                chunk.Dispose();
            }
        }
    }

    private sealed class ClusterMemberCache
    {
        public required int Cluster { get; init; }
        public ulong LastFrame;
        public string[]? Names;
        public double[]? GlyphLight;
        public StarClusterMembers.Table? Table;
        public readonly ClusterMemberGeometry Geometry = new();
        public bool HasReadyLevel => Geometry.Ready != null;
    }

    private sealed class PinnedClusterMember
    {
        public string? Id;
        public int Cluster = -1;
        public int Rank = -1;

        /// <summary>
        /// Does nothing when the id is unchanged under ordinal comparison. When a new id does not
        /// parse as a cluster member, `Cluster` is set to -1 to mark that.
        /// </summary>
        public void Update(string? id)
        {
            if (string.Equals(id, Id, StringComparison.Ordinal))
            {
                return;
            }

            Id = id;
            if (!StarClusterMembers.TryParseId(id, out Cluster, out Rank))
            {
                Cluster = -1;
            }
        }
    }

    /// <summary>
    /// Keeps one tier's current dot mesh with its origin and count, the previous mesh with its
    /// origin and baseline, and a fade start time. It also holds a background job whose result
    /// carries the galaxies, their bounds and the light-years-per-pixel scale they were built for.
    /// </summary>
    private sealed class CosmicTierCache
    {
        public required int Tier;
        public List<GalaxyDef> Big = new();
        public Vec2D Min;
        public Vec2D Max;
        public double BuiltLightYearsPerPixel;
        public ArrayMesh? Dots;
        public Vec2D Origin;
        public int DotCount;
        public ArrayMesh? PreviousDots;
        public Vec2D PreviousOrigin;
        public double PreviousBaseline;
        public ulong FadeStartMs;
        public Task<(List<GalaxyDef> Galaxies, Vec2D Lo, Vec2D Hi, double LightYearsPerPixel)>? Job;
        public ulong LastFrame;
    }

    private sealed partial record CosmicHazeBake;
}
