using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using Godot;
using Color = Godot.Color;

namespace GarleZa.Engine;

/// <summary>
/// The map's tap targets, navigation-marker records and the small value types the
/// controller's pieces hand one another.
/// </summary>
internal sealed partial class MapViewController
{
    /// <summary>A round tap target drawn this frame: what it stands for, its screen centre and
    /// its reach in pixels.</summary>
    private readonly record struct PointHitRegion<T>(T Target, Vector2 Screen, float Radius)
    {
        public float DistanceSquared(Vector2 at) => (at - Screen).LengthSquared();

        public bool HitTest(Vector2 at) => DistanceSquared(at) <= Radius * Radius;
    }

    /// <summary>A tappable star: a catalogued system, a sampled field star or a cluster member,
    /// resolved to its definition (with the player's edits) only when it is tapped.</summary>
    private readonly struct StarHitTarget
    {
        private readonly StarSystemDef? _system;
        private readonly ProceduralStarSample _sample;
        private readonly StarClusterMembers.Table? _table;
        private readonly int _rank;
        private readonly bool _isSample;

        public StarHitTarget(StarSystemDef system) { _system = system; }
        public StarHitTarget(ProceduralStarSample sample) { _sample = sample; _isSample = true; }
        public StarHitTarget(StarClusterMembers.Table table, int rank) { _table = table; _rank = rank; }

        public StarSystemDef? Resolve()
        {
            var stars = GeneratedStarMapCache.For(GalaxyOverlay.Current);
            if (_system != null) return stars.Resolve(_system);
            if (_table != null) return stars.Resolve(_table, _rank);
            return _isSample ? stars.Resolve(_sample) : null;
        }
    }

    /// <summary>A body drawn this frame: its disc, kept at least the tap tolerance wide, and its
    /// label's rectangle.</summary>
    private sealed class BodyHitRegion
    {
        public required CelestialBody Body;
        public Rect2 LabelRect;
        public Vector2 DiscCentre;
        public float DiscRadius;

        public bool HitTest(Vector2 at) =>
            (at - DiscCentre).LengthSquared() <= DiscRadius * DiscRadius
            || (LabelRect.HasArea() && LabelRect.HasPoint(at));
    }

    /// <summary>A body of another star's system drawn in the remote preview.</summary>
    private readonly record struct RemoteBodyTarget(StarSystemDef Star, CelestialBody Body);

    /// <summary>The fade slot a navigation marker draws into; the value indexes the slot array.</summary>
    private enum NavMarkerSlot
    {
        TransferTrajectory,
        TransferBurn,
        Departure,
        Arrival,
        Approach,
        Closest,
        ClosestPair,
        MatchVelocity,
        ManeuverNode,
        ManeuverNodeTrajectory,
        BurnOrTarget,
        GravityAssistRoute,
        CourseCorrection,
        DepartureBurn,
        PreparationBurn,
        StellarRoute,
        StellarBurn,
        CurrentSoiEntry,
        CurrentHandoff,
        TargetSoiEntry,
        TargetHandoff,
        TargetReticle,
        ChangeDirection,
        StabilizeBurn,
        CaptureBurn,
        PeriapsisBurn,
        ApoapsisBurn,
    }

    /// <summary>How a navigation marker is drawn.</summary>
    private enum NavMarkerShape
    {
        Bracket,
        ClosestPair,
        AimRing,
        HandoffDot,
    }

    /// <summary>What a tap-to-warp on a marker warps to; None offers no warp.</summary>
    private enum NavWarpKind
    {
        None,
        Burn,
        Pass,
        Arrival,
        Flyby,
        SoiChange,
    }

    /// <summary>One navigation marker as recorded for its fade slot, replayed while it fades out.</summary>
    private struct NavMarkerSnapshot
    {
        public NavMarkerShape Shape;
        public Vector2 Point;
        /// <summary>The second point of a pair, or the label anchor of an aim ring.</summary>
        public Vector2 Secondary;
        public Color Tint;
        public Color? TitleColor;
        public Color? DetailColor;
        public string Title;
        public string Detail;
        public float Alpha;
        public double WarpTime;
        public Vec2D WarpRel;
        public NavWarpKind WarpKind;
        /// <summary>Where labels are pushed away from; the frame's default when unset.</summary>
        public Vector2? OutwardFrom;
    }

    private enum FadeCommandKind
    {
        Marker,
        Bracket,
        Dashed,
        Line,
        Circle,
        Triangle,
        Text,
        Chip,
    }

    /// <summary>One recorded draw of a fade slot. Dashed lines keep their points in the slot's
    /// pooled buffer <see cref="Points"/>.</summary>
    private struct FadeCommand
    {
        public FadeCommandKind Kind;
        public NavMarkerSnapshot Marker;
        public Vector2 A, B, C;
        public float Width;
        public float Arm;
        public int Points;
        public float StartAlpha;
        public float EndAlpha;
        public Color Color;
        public string Text;
        public int FontSize;
    }

    /// <summary>A surface structure or feature's map label, before the clustering pass.</summary>
    private struct StructureMarker
    {
        public Vector2 Surface;
        public Vector2 Dir;
        public string Name;
        public float Alpha;
    }

    /// <summary>The running sums of one structure group's members.</summary>
    private struct GroupAccum
    {
        public Vector2 Anchor;
        public Vector2 Dir;
        public int Count;
        public float Fade;
    }

    /// <summary>The manual transfer's arrival and approach marks, laid out once per frame.</summary>
    private struct ManualMarks
    {
        public bool Valid;
        public Vector2 Arrival;
        public float ArrivalAlpha;
        public bool Approach;
        public bool ApproachPair;
        public Vector2 ApproachCraft;
        public Vector2 ApproachTarget;
        public float ApproachAlpha;
        public Color ApproachColor;
        public string ApproachTitle;
        public string ApproachDetail;
        public double ApproachTime;
        public Vec2D ApproachRel;
        public bool ApproachWarpable;
    }

    /// <summary>The deep-space rendezvous aid laid out for the frame: a match-velocity bracket or
    /// a closest-pass pair.</summary>
    private struct DeepSpaceAid
    {
        public bool Shown;
        public bool Match;
        public Vector2 Point;
        public Vector2 TargetPass;
        public string Title;
        public string Detail;
        public float Alpha;
        public double WarpTime;
        public Vec2D WarpRel;
    }

    /// <summary>The ballistic path drawn in place of a conic that cannot be drawn: screen points,
    /// the future points a tap can warp to, and the apex.</summary>
    private sealed class DegenerateTrajectoryPreview
    {
        /// <summary>The steps of one integration plus its start: 64 + 1.</summary>
        private const int SampleCount = 65;

        public static DegenerateTrajectoryPreview Empty => new();

        public readonly List<Vector2> Points = new();
        public readonly BallisticPreviewSample[] Samples = new BallisticPreviewSample[SampleCount];
        public readonly TimedTrajectoryScreenHit.Point[] FutureHitPoints = new TimedTrajectoryScreenHit.Point[SampleCount];
        public int FutureHitPointCount;
        public double EpochEvalTime;
        public bool HasApex;
        public Vector2 ApexScreen;
        public double ApexAltitudeMetres;
    }

    /// <summary>Which layer a map name belongs to, so equal texts on different layers keep apart.</summary>
    private enum MapNameLayer
    {
        Star,
        Galaxy,
        Nebula,
        Structure,
    }

    /// <summary>Which pointer drives a marquee sweep.</summary>
    private enum SweepPointer
    {
        None,
        RightMouse,
        ShiftLeftMouse,
        Touch,
    }

    /// <summary>The kind of site an orbit label belongs to.</summary>
    private enum OrbitLabelSite
    {
        ActiveApsis,
        VesselApsis,
        LegApsis,
        ManeuverNode,
        NavMarker,
        LagrangePass,
    }

    /// <summary>The planar material picture is one quad, drawn as a fan of four corners.</summary>
    private static class MapMaterialLayers
    {
        public const int FanVertexCount = 4;
    }

    /// <summary>The habitable zones of one system as last laid out: the system and star they
    /// were laid out for.</summary>
    private readonly record struct HabitableZoneSet(SolarSystem System, StarSystemDef? Star, HabitableZoneLayout Layout);

    /// <summary>What a queued Lagrange nav marker is placed with.</summary>
    private struct MapRenderContext
    {
        public double time;
        public double pxPerM;
        public Func<Vec2D, Vector2> toScreen;
        public (Vector2 Centre, float Alpha)? burnMark;
    }

    /// <summary>A rotation and scale about the view centre, for ellipse points.</summary>
    private struct EllipseScreenProjector
    {
        public double halfW, halfH, ox, oy, pxPerM, cosA, sinA;
    }

    /// <summary>The same mapping as <see cref="EllipseScreenProjector"/>, for grid cells.</summary>
    private struct CellScreenProjector
    {
        public double halfW, halfH, ox, oy, pxPerM, cosA, sinA;
    }

    /// <summary>One predicted leg's apsis labelling.</summary>
    private struct ConicApsides
    {
        public CelestialBody body;
        public KeplerianElements el;
        public OrbitLegHit leg;
        public double? duration;
        public Vec2D legPrimaryRel;
        public Func<Vec2D, Vector2> toScreen;
        public float alpha;
        public int legIndex;
        public bool drawDot;
        public bool drawLabel;
    }

    /// <summary>The scale and opacity a star label is placed at.</summary>
    private struct MapLabelFade
    {
        public double lightYearsPerPixel;
        public float alpha;
    }

    /// <summary>The cell size that thins galactic visuals to one star per cell.</summary>
    private struct GalacticVisualBudget
    {
        public double cellSize;
    }

    /// <summary>What a cosmic-context halo is drawn with.</summary>
    private struct CosmicContextScope
    {
        public double lightYearsPerPixel;
        public StarSystemDef currentDef;
        public Vec2D rootRelMetres;
        public MapViewCamera cam;
        public Vector2 view;
    }
}
