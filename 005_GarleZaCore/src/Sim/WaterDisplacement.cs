using System.Diagnostics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Buoyancy, planing lift and wave-relative drag from a continuously sampled
/// water body. Each wet part is clipped against the analytic water surface.
/// </summary>
internal static partial class WaterDisplacement
{
#region Shared tuning

    /// <summary>
    /// Accepted imbalance between displaced mass and live mass, as a fraction
    /// of the live mass.
    /// </summary>
    internal const double FloatingMassRelativeTolerance = 0.01;

    private const double ApproachMarginMetres = 5.0;

    /// <summary>Wet parts below this area are dropped as numerical dust.</summary>
    internal const double MinimumWetPartArea = 0.010;

    // Drag heuristics.
    internal const double FormDragAlongAxis = 0.15;
    internal const double FormDragAcrossAxis = 1.2;
    internal const double SkinFrictionCoefficient = 0.004;
    internal const double SkinFrictionTransitionSpeed = 2d;
    internal const double HeaveDampingRatio = 0.3;
    internal const double PlaningLiftCoefficient = 0.06;
    internal const double PlaningLiftSlope = 0.8;
    internal const double PlaningStallAngle = 0.3;
    internal const double PlaningInducedDragRatio = 0.08;
    /// <summary>
    /// 3π·μ·d·v is Stokes drag on a sphere of diameter d; here d is the square root of the wetted
    /// size.
    /// </summary>
    internal const double StokesDragFactor = 3.0 * Math.PI;
    private const double MinimumThicknessMetres = 0.010;
    private const double SinglePartAngularDamping = 0.5;
    private const double BoundaryMarginMetres = 0.001;
    private const int MinimumPatchPolygons = 16;
    private const double MinimumPatchBoundMetres = 50d;
    /// <summary>
    /// A measured wet area within this fraction of the full area is treated as
    /// fully submerged.
    /// </summary>
    internal const double FullySubmergedAreaTolerance = 0.001;
    /// <summary>
    /// Share of the along-surface speed that counts toward the impact speed.
    /// </summary>
    internal const double HorizontalImpactFraction = 0.2;

    internal static bool LandGateEnabled = true;

    /// <summary>
    /// Water-relative impact speed of a contact point: the full inward normal
    /// speed and only <see cref="HorizontalImpactFraction"/> of the
    /// along-surface speed.
    /// </summary>
    internal static double ImpactSpeed(Vec2D velocity, Vec2D outward)
    {
        // Only motion into the water counts fully. Example: velocity 3 along and 4 inward gives
        // sqrt(4² + 0.6²) ≈ 4.04. Moving outward leaves only the 0.2 tangential share.
        double normal = Math.Max(0d, -velocity.Dot(outward));
        double tangential = velocity.Cross(outward) * HorizontalImpactFraction;
        return Math.Sqrt(normal * normal + tangential * tangential);
    }

#endregion

#region Measurement

    /// <summary>
    /// Wet parts for the vessel's current pose at <paramref name="simTime"/>
    /// against its primary body's water. Dry vessels return an empty result,
    /// as do vessels on bodies without water.
    /// </summary>
    internal static Result Measure(Vessel vessel, double simTime = 0d)
        => MeasureAt(vessel, vessel.State.Position, vessel.State.Angle, simTime);

    /// <summary>
    /// True when the vessel holds no wet state and is clear of the highest
    /// wave crest.
    /// </summary>
    internal static bool StaysDryAndClear(Vessel vessel, Water water, double waveEnvelope)
    {
        // A workspace that still holds wet state must be refreshed.
        if (vessel.WaterWork is { IsClear: false })
            return false;
        double radius = vessel.State.Position.Length;
        if (radius < BoundaryMarginMetres)
            return true;
        return radius - VesselCollisionGeometry.BoundingRadius(vessel)
            >= vessel.PrimaryBody.Radius + water.SeaLevel + waveEnvelope;
    }

    /// <summary>
    /// Wet cap for a prospective pose. Without existing water state, poses
    /// that provably carry no water return an empty result without creating
    /// a workspace.
    /// </summary>
    internal static Result MeasureAt(Vessel vessel, Vec2D position, double angle, double simTime = 0d)
    {
        Water? water = vessel.PrimaryBody.Water;
        if (water is null)
            return default;

        // The early exit applies only while neither water workspace exists. A vessel that already
        // has one always goes through Workspace.Measure.
        if (vessel.WaterWork is null && vessel.WaterImpactWork is null
            && MeasuresNothing(vessel.PrimaryBody, water, position, VesselCollisionGeometry.BoundingRadius(vessel)))
        {
            return default;
        }

        Vessel owner = vessel;
        // The workspace is created lazily on the first pose that may carry water, and is kept on
        // the vessel afterwards.
        return (owner.WaterWork ??= new Workspace()).Measure(vessel, position, angle, simTime);
    }

    /// <summary>
    /// Whether a disc of this radius at this position can carry no water:
    /// at the body centre, above the highest wave crest, over a dry crater
    /// pit, or over land proven dry.
    /// </summary>
    private static bool MeasuresNothing(CelestialBody body, Water water, Vec2D position, double bound)
    {
        double crestRadius = body.Radius + water.SeaLevel;
        // The three cheap tests come before the terrain test: body centre, entirely above the
        // highest crest, or over a dry crater pit.
        if (position.Length < BoundaryMarginMetres
            || position.Length - bound >= crestRadius + water.WaveEnvelopeMetres
            || InDryCraterPit(body, position))
        {
            return true;
        }
        // LandGateEnabled is static, so toggling it changes the dry-land skip for every vessel.
        return LandGateEnabled && CanSkipDryLand(body, position, bound);
    }

    /// <summary>
    /// True when the water and the atmosphere together displace the vessel's
    /// live mass within <see cref="FloatingMassRelativeTolerance"/>.
    /// </summary>
    internal static bool SupportsWeight(Vessel vessel, Result displacement, double simTime = 0d)
    {
        if (vessel.PrimaryBody.Water is null || !displacement.IsSubmerged)
            return false;
        double liveMass = VesselFuel.LiveMass(vessel);
        double displaced = displacement.DisplacedMass
            + AtmosphericBuoyancy.Measure(vessel, simTime).DisplacedMass;
        // Example: live mass 2000 kg passes when water plus atmosphere displace between 1980 and
        // 2020 kg. A live mass of zero passes only on an exact match.
        return Math.Abs(displaced - liveMass) <= liveMass * FloatingMassRelativeTolerance;
    }

    /// <summary>
    /// Whether an idle vessel, moving no faster than the waves, is held up by
    /// the water it displaces.
    /// </summary>
    internal static bool IsFloatingAtRest(Vessel vessel, double simTime)
    {
        Water? water = vessel.PrimaryBody.Water;
        if (water is null)
            return false;
        VesselState state = vessel.State;
        if (VesselFuel.IsThrusting(vessel))
            return false;
        if (vessel.HasDeployableInMotion || vessel.HasCargoBayInMotion
            || vessel.HasJointServoInMotion || state.WheelDriving)
        {
            return false;
        }
        double surfaceSpeed = water.WaveSurfaceSpeed;
        // The speed limit is the wave surface speed but never below 0.2. The angular limit is
        // 0.05.
        if (state.Velocity.Length > Math.Max(HorizontalImpactFraction, surfaceSpeed)
            || Math.Abs(state.AngularVelocity) > 0.05)
        {
            return false;
        }
        // Cheap state checks run first because Measure may create a workspace.
        return SupportsWeight(vessel, Measure(vessel, simTime), simTime);
    }

    /// <summary>Whether the hull's disc reaches low enough to touch water.</summary>
    internal static bool IsNearWater(Vessel vessel)
    {
        // ApproachRadius dereferences Water, so the null test must come first.
        if (vessel.PrimaryBody.Water is null || vessel.State.Position.Length > ApproachRadius(vessel))
            return false;
        return !InDryCraterPit(vessel.PrimaryBody, vessel.State.Position);
    }

    private static bool InDryCraterPit(CelestialBody body, Vec2D position)
        => body.HasCraters && body.CraterDryBelowSeaAt(Math.Atan2(position.Y, position.X));

    /// <summary>
    /// Whether any part of the vessel touches water whose surface moves with
    /// waves. Vessels outside the wave band, over dry land or over a dry
    /// crater pit are ruled out before measuring.
    /// </summary>
    internal static bool HasMovingSurfaceContact(Vessel vessel)
    {
        Water? water = vessel.PrimaryBody.Water;
        // !(x > 0) also rejects a NaN amplitude.
        if (water is null || !(water.WaveAmplitudeMetres > 0d))
            return false;
        double surface = vessel.PrimaryBody.Radius + water.SeaLevel;
        double bound = VesselCollisionGeometry.BoundingRadius(vessel);
        Vec2D position = vessel.State.Position;
        // The band is two-sided: a vessel deeper than bound plus wave envelope below sea level is
        // ruled out too.
        if (Math.Abs(position.Length - surface) > bound + water.WaveEnvelopeMetres)
            return false;
        if (CanSkipDryLand(vessel.PrimaryBody, vessel.State.Position, bound)
            || InDryCraterPit(vessel.PrimaryBody, vessel.State.Position))
        {
            return false;
        }

        Vessel owner = vessel;
        return (owner.WaterWork ??= new Workspace()).HasMovingSurfaceContact(vessel);
    }

    /// <summary>
    /// True when the disc around the position is proven to hold no liquid:
    /// inside solid material with no boundary in reach, or over mapped
    /// terrain that excludes liquid across the disc's angular extent.
    /// </summary>
    internal static bool CanSkipDryLand(CelestialBody body, Vec2D position, double bound)
    {
        Water? water = body.Water;
        if (water?.Map is null)
            return false;

        MaterialField2D? sourceField = body.MaterialField;
        if (sourceField is not null && sourceField.BaseMask is not null)
        {
            // When the material field has a base mask it alone decides, and the terrain map below
            // is not consulted.
            return sourceField.IsSolidAt(position)
                && !sourceField.TryNearestBoundary(position, bound, out _);
        }

        if (body.HasFreeSpace)
            return false;

        if (body.Terrain is not WaterMappedTerrain terrain)
            return false;
        double centralAngle = Math.Atan2(position.Y, position.X);
        double radius = position.Length;
        // At or inside the bound the angular half-width bound/(radius - bound) would be infinite
        // or negative, so nothing is skipped.
        if (radius <= bound)
            return false;
        // Example: radius 1000 and bound 10 give a half-width of 10/990 ≈ 0.0101 rad, tested
        // against sea level plus wave envelope.
        return terrain.ExcludesLiquid(
            centralAngle,
            bound / (radius - bound),
            water.SeaLevel + water.WaveEnvelopeMetres);
    }

    /// <summary>
    /// Radius inside which the water term runs at all: the highest wave crest
    /// plus the vessel's bounding radius and a margin.
    /// </summary>
    internal static double ApproachRadius(Vessel vessel)
        => vessel.PrimaryBody.Radius + vessel.PrimaryBody.Water!.SeaLevel
           + vessel.PrimaryBody.Water!.WaveEnvelopeMetres
           + VesselCollisionGeometry.BoundingRadius(vessel) + ApproachMarginMetres;

    /// <summary>
    /// Adds support, lift and drag onto <paramref name="totalForce"/> and
    /// <paramref name="totalTorque"/> after measuring the current pose.
    /// </summary>
    internal static void Accumulate(Vessel vessel, double gravity, double dt,
        ref Vec2D totalForce, ref double totalTorque, double simTime = 0d)
    {
        if (vessel.PrimaryBody.Water is null)
            return;
        // The result is discarded. This call refreshes or creates the workspace that the next line
        // reads; when no workspace exists, nothing is added.
        MeasureAt(vessel, vessel.State.Position, vessel.State.Angle, simTime);
        vessel.WaterWork?.Accumulate(vessel, gravity, dt, ref totalForce, ref totalTorque);
    }

    private static Vec2D CentreOfMassWorldOffset(Vessel vessel, double angle)
    {
        // Without a blueprint the centre of mass is taken at the vessel position.
        if (vessel.Blueprint is null)
            return Vec2D.Zero;
        Vec2D localCom = VesselRuntimePhysics.Of(vessel).CentreOfMassBodyLocal;
        return Rotate(localCom, Math.Cos(angle), Math.Sin(angle));
    }

    private static Vec2D PointVelocity(
        Vessel vessel, string partId, Vec2D centreOffset, Vec2D com, double angle)
    {
        Vec2D rigid = vessel.State.Velocity + Vec2D.SpinVelocity(
            vessel.State.AngularVelocity, centreOffset - com);
        // An empty part id or no joint rates leaves only the rigid spin about the centre of mass.
        if (vessel.State.JointAngularVelocity.Count == 0 || partId.Length == 0)
            return rigid;
        double cosine = Math.Cos(angle);
        double sine = Math.Sin(angle);
        // Joint rates are evaluated in the body frame: the offset is rotated by -angle, and the
        // rate is rotated back by +angle.
        Vec2D localOffset = Rotate(centreOffset, cosine, -sine);
        Vec2D localRate = VesselPoseWorkspace.For(vessel)
            .JointVelocityAtBodyPoint(partId, localOffset);
        return rigid + Rotate(localRate, cosine, sine);
    }

    private static Vec2D Rotate(Vec2D p, double c, double s) => p.Rotated(c, s);

    /// <summary>
    /// Force that would remove <paramref name="speed"/> within one step at the
    /// effective mass seen through <paramref name="lever"/>, scaled by the
    /// part's <paramref name="massShare"/>.
    /// </summary>
    private static double ImpulseLimit(
        double speed, double dt, double mass, double inertia, double massShare, double lever)
    {
        // A zero or negative step means no cap; callers take Math.Min with positive infinity.
        if (dt <= 0d)
            return double.PositiveInfinity;
        // Inverse effective mass at a point: 1/m + lever²/I, with inertia floored at 0.001 so a
        // zero inertia cannot divide by zero.
        double invMass = 1d / mass + lever * lever / Math.Max(inertia, 0.001);
        // Example: speed 2, dt 0.02, mass 1000, lever 0, share 0.5 gives 2·0.5/(0.02·0.001) =
        // 50000 N.
        return speed / (dt * invMass / massShare);
    }

#endregion

#region Polygon moments

    internal readonly record struct Shape(double Area, Vec2D Centre, Tensor Central)
    {
        /// <summary>Union of two shapes' moments, with the parallel-axis term.</summary>
        internal Shape Combined(Shape other)
        {
            // An empty side contributes nothing, so the other shape is returned unchanged and no
            // division by zero area occurs.
            if (Area <= 0d)
                return other;
            if (other.Area <= 0d)
                return this;
            double area = Area + other.Area;
            Vec2D offset = other.Centre - Centre;
            // The parallel-axis weight is A1·A2/(A1 + A2). Example: two unit squares with centres
            // 2 apart along x give 0.5, adding 0.5·4 = 2 to Xx.
            double cross = Area * other.Area / area;
            return new Shape(
                area,
                Centre + offset * (other.Area / area),
                new Tensor(
                    Central.Xx + other.Central.Xx + cross * offset.X * offset.X,
                    Central.Yy + other.Central.Yy + cross * offset.Y * offset.Y,
                    Central.Xy + other.Central.Xy + cross * offset.X * offset.Y));
        }

        /// <summary>Exact rotation of cached body-local moments into a pose frame.</summary>
        internal Shape Rotated(double c, double s)
        {
            // Rotating the tensor by (c, s) mixes Xx, Yy and Xy. Only the diagonal results are
            // clamped at zero.
            double cc = c * c;
            double ss = s * s;
            double cs = c * s;
            return new Shape(
                Area,
                Centre.Rotated(c, s),
                new Tensor(
                    Math.Max(0d, cc * Central.Xx + ss * Central.Yy - 2d * cs * Central.Xy),
                    Math.Max(0d, ss * Central.Xx + cc * Central.Yy + 2d * cs * Central.Xy),
                    cs * (Central.Xx - Central.Yy) + (cc - ss) * Central.Xy));
        }
    }

    /// <summary>
    /// Area, centroid and second central moments of a polygon from one
    /// shoelace pass, anchored at the first vertex so the cross products stay
    /// small far from the origin.
    /// </summary>
    internal static Shape ShapeMoments(ReadOnlySpan<Vec2D> vertices)
    {
        if (vertices.Length < 3)
            return default;
        // Subtracting the first vertex keeps cross products small for hulls far from the origin,
        // where raw world coordinates would lose precision.
        Vec2D pivot = vertices[0];
        double twiceArea = 0d;
        Vec2D moment = Vec2D.Zero;
        double qxx = 0d, qyy = 0d, qxy = 0d;
        Vec2D previous = vertices[^1] - pivot;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vec2D current = vertices[i] - pivot;
            double term = previous.Cross(current);
            twiceArea += term;
            moment += (previous + current) * term;
            qxx += term * (previous.X * previous.X + previous.X * current.X + current.X * current.X);
            qyy += term * (previous.Y * previous.Y + previous.Y * current.Y + current.Y * current.Y);
            qxy += term * (previous.X * current.Y + 2d * previous.X * previous.Y
                + 2d * current.X * current.Y + current.X * previous.Y);
            previous = current;
        }
        // Degenerate or collinear polygons yield a default shape with zero area.
        if (Math.Abs(twiceArea) <= 1e-12)
            return default;
        // Either winding works: orientation turns the signed sums positive. Example: unit square
        // (0,0),(1,0),(1,1),(0,1) gives area 1, centre (0.5,0.5), Xx = Yy = 1/12 and Xy = 0.
        double orientation = twiceArea < 0d ? -1d : 1d;
        double area = twiceArea * orientation * 0.5;
        Vec2D centre = moment / (3d * twiceArea);
        // The diagonal terms are clamped at zero against rounding. The product term Xy may be
        // negative.
        return new Shape(area, pivot + centre, new Tensor(
            Math.Max(0d, orientation * qxx / 12d - area * centre.X * centre.X),
            Math.Max(0d, orientation * qyy / 12d - area * centre.Y * centre.Y),
            orientation * qxy / 24d - area * centre.X * centre.Y));
    }

    /// <summary>
    /// Unsigned area and centroid of a polygon.
    /// </summary>
    internal static (double Area, Vec2D Centre) AreaAndCentre(ReadOnlySpan<Vec2D> vertices)
    {
        if (vertices.Length < 3)
            return default;
        Vec2D pivot = vertices[0];
        double twiceArea = 0d;
        Vec2D moment = Vec2D.Zero;
        Vec2D previous = vertices[^1] - pivot;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vec2D current = vertices[i] - pivot;
            double term = previous.Cross(current);
            twiceArea += term;
            moment += (previous + current) * term;
            previous = current;
        }
        // The centroid is correct for either winding, because the moment and twiceArea share one
        // sign.
        return Math.Abs(twiceArea) <= 1e-12
            ? default
            : (Math.Abs(twiceArea) * 0.5, pivot + moment / (3d * twiceArea));
    }

    /// <summary>
    /// Shoelace area, centroid and polar moment about that centroid.
    /// </summary>
    internal static (double Area, Vec2D Centre, double PolarMoment) Moments(
        ReadOnlySpan<Vec2D> vertices)
    {
        if (vertices.Length < 3)
            return default;
        Vec2D pivot = vertices[0];
        double twiceArea = 0d;
        Vec2D moment = Vec2D.Zero;
        double polar = 0d;
        Vec2D previous = vertices[^1] - pivot;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vec2D current = vertices[i] - pivot;
            double term = previous.Cross(current);
            twiceArea += term;
            moment += (previous + current) * term;
            polar += term * (previous.LengthSquared + previous.Dot(current)
                + current.LengthSquared);
            previous = current;
        }
        if (Math.Abs(twiceArea) <= 1e-12)
            return default;
        Vec2D centre = moment / (3d * twiceArea);
        double area = Math.Abs(twiceArea) * 0.5;
        // Polar moment is Xx + Yy about the centroid; the absolute value makes it
        // winding-independent.
        return (area, pivot + centre,
            Math.Max(0d, Math.Abs(polar) / 12d - area * centre.LengthSquared));
    }

#endregion

#region Workspace

    /// <summary>
    /// Result of a buoyancy measurement: wet area and its centre relative to
    /// the vessel, the surface point of the fastest contact, the deepest
    /// reading, the highest impact speed and the displaced mass.
    /// </summary>
    internal readonly record struct Result(
        double Area, Vec2D CentreOffset, Vec2D SurfaceOffset,
        double MaximumDepth, double MaximumImpactSpeed, double DisplacedMass,
        double FullArea = 0d)
    {
        /// <summary>
        /// Both flags use the 1e-10 area threshold. 0.999 equals 1 - FullySubmergedAreaTolerance,
        /// and with FullArea 0 any submerged area counts as full.
        /// </summary>
        public bool IsSubmerged => Area > 1e-10;
        public bool IsFullySubmerged => IsSubmerged && Area >= FullArea * 0.999;
    }

    /// <summary>One convex region's wet area and its deepest reading.</summary>
    private readonly record struct Region(double Area, Vec2D CentreOffset, double MaximumDepth, int PartIndex);

    internal readonly record struct Tensor(double Xx, double Yy, double Xy);

    /// <summary>
    /// One part's wet contact: its wet area and fraction, centre and surface
    /// point, point velocity and the equivalent rectangle's axis, length,
    /// thickness and depth.
    /// </summary>
    internal readonly record struct PartContact(
        string PartId, int PartIndex, double Area, double Fraction,
        Vec2D CentreOffset, Vec2D SurfaceOffset, Vec2D PointVelocity,
        Vec2D Axis, double Length, double Thickness, double Depth);

    /// <summary>
    /// Scratch state for one vessel's buoyancy and drag pass, kept on
    /// <see cref="Vessel.WaterWork"/> with scratch arrays grown once and
    /// reused every tick.
    /// </summary>
    internal sealed partial class Workspace
    {
        /// <summary>
        /// Input only grows through EnsureVertices and never shrinks, so its 16 slots always fit
        /// the four rectangle corners.
        /// </summary>
        internal GarleZa.Core.Maths.Vec2D[] Input = new Vec2D[16];
        private Region[] _regions = new Region[1];
        private int _count;
        private double _fullArea;
        private ArticulatedJointControl.BodyForce[] _jointForces = new ArticulatedJointControl.BodyForce[1];
        private double[] _partAreas = new double[1];
        private Vec2D[] _partMoments = new Vec2D[1];
        private Tensor[] _partTensors = new Tensor[1];
        private double[] _wetPartAreas = new double[1];
        private Vec2D[] _wetPartMoments = new Vec2D[1];
        private double[] _wetPartDepths = new double[1];
        private FluidDisplacementParts? _parts;
        private PartContact[] _partContacts = new PartContact[1];
        private int _partContactCount;
        private readonly WaterRadialClip _radialClip = new();
        private readonly bool _allowSurfacePatch;
        private readonly bool _cacheFullShapes;
        private readonly bool _spatialGroups;
        private readonly WaterSurfacePatch _surfacePatch = new();
        private int[] _landCandidates = new int[16];
        private Vec2D[] _landFirst = new Vec2D[16];
        private Vec2D[] _landSecond = new Vec2D[16];
        private WaterGeometryGroups? _groups;
        private bool _useCachedParts;
        private VesselColliderWorkspace? _measuredColliders;
        private double _shapeCos;
        private double _shapeSin;
        private bool _useSurfacePatch;
        private GarleZa.Core.Bodies.WaterSurfaceSampler _surface;
        private bool _openMaterialRegion;
        private bool _geometryValid;
        private GarleZa.Core.Bodies.CelestialBody? _geometryBody;
        private ulong _geometryColliderVersion;
        private int _geometryTerrainVersion;
        private double _geometryTime;
        private Result _geometryResult;
        internal ReadOnlySpan<PartContact> PartContacts
            => _partContacts.AsSpan(0, _partContactCount);
        internal bool UsesSurfacePatch => _useSurfacePatch;
        private bool _profilePolygonWork;
        private long _shapeTicks;
        private long _clipTicks;
        private long _depthTicks;

        internal Workspace(bool useSurfacePatch = true, bool cacheFullShapes = true, bool spatialGroups = true)
        {
            _allowSurfacePatch = useSurfacePatch;
            _cacheFullShapes = cacheFullShapes;
            _spatialGroups = spatialGroups;
        }

        private Result RefreshVelocities(Vessel vessel, Vec2D position, double angle)
        {
            if (_partContactCount == 0)
                return default;
            Vec2D com = CentreOfMassWorldOffset(vessel, angle);
            Vec2D outward = position.Normalized();
            double maximumImpact = 0d;
            Vec2D surfaceOffset = Vec2D.Zero;
            for (int index = 0; index < _partContactCount; index++)
            {
                PartContact contact = _partContacts[index];
                Vec2D pointVelocity = PointVelocity(
                    vessel, contact.PartId, contact.CentreOffset, com, angle);
                _partContacts[index] = contact with { PointVelocity = pointVelocity };
                double speed = ImpactSpeed(pointVelocity, outward);
                // Index 0 always seeds the maximum, so a surface offset is set even when every
                // contact is at rest.
                if (index == 0 || speed > maximumImpact)
                {
                    maximumImpact = speed;
                    surfaceOffset = contact.SurfaceOffset;
                }
            }
            // Geometry stays cached; only the velocity-derived impact speed and surface offset are
            // replaced.
            Result tick = _geometryResult with
            {
                MaximumImpactSpeed = maximumImpact,
                SurfaceOffset = surfaceOffset,
            };
            return tick;
        }

        /// <summary>
        /// ClearGeometry leaves _partContactCount untouched, so IsClear stays false while part
        /// contacts remain.
        /// </summary>
        internal bool IsClear
            => !_geometryValid && _count == 0 && _fullArea == 0d && _partContactCount == 0;
        private Result ClearGeometry()
        {
            _geometryValid = false;
            _count = 0;
            _fullArea = 0d;
            return default;
        }

        private void AddWheelRegion(
            CelestialBody body, Vec2D position, double simTime,
            VesselCollisionGeometry.WorldPolygon polygon, int partIndex)
        {
            double radius = polygon.Radius;
            // A disc of radius r has area πr² and central moment A·r²/4 about each axis. Example:
            // r = 0.5 gives 0.785 and 0.049.
            double area = Math.PI * radius * radius;
            // Full area counts every part, wet or not; only wetted parts add a region.
            _fullArea += area;
            Vec2D centre = polygon.Center - position;
            if (!_useCachedParts || !_measuredColliders!.FluidPartHasStableAxis(partIndex))
            {
                _partAreas[partIndex] += area;
                _partMoments[partIndex] += centre * area;
                double half = area * radius * radius / 4d;
                AddTensor(partIndex, new Tensor(half, half, 0d), centre, area);
            }
            var clip = _radialClip.MeasureCircle(
                body, position, polygon.Center - position, radius, simTime,
                false, _surface, _openMaterialRegion);
            if (clip.Area <= 1e-10)
                return;
            // _regions must already have room; this method does not grow it.
            _regions[_count++] = new Region(
                clip.Area, clip.Centre, clip.Depth, partIndex);
        }

        /// <summary>
        /// Growth discards the old contents, so callers must fill Input after calling this.
        /// </summary>
        private void EnsureVertices(int count)
        {
            if (Input.Length >= count)
                return;
            Input = new Vec2D[count];
        }

        private void AddRegion(
            CelestialBody body, Vec2D position, double simTime, int count,
            int partIndex, Shape? bodyShape = null, byte state = 0)
        {
            long started = _profilePolygonWork ? Stopwatch.GetTimestamp() : 0L;
            bool stableAxis = _useCachedParts
                && _measuredColliders!.FluidPartHasStableAxis(partIndex);
            Shape shape;
            // State 1 adds only to the full area, with no part moments and no region.
            if (state == 1)
            {
                _fullArea += bodyShape!.Value.Area;
                if (_profilePolygonWork)
                    _shapeTicks += Stopwatch.GetTimestamp() - started;
                return;
            }
            shape = bodyShape is { } cached
                // Cached shapes are body-local; rotate them into the pose frame.
                ? stableAxis
                    ? new Shape(cached.Area, cached.Centre.Rotated(
                        _shapeCos, _shapeSin), default)
                    : cached.Rotated(_shapeCos, _shapeSin)
                : ShapeMoments(Input.AsSpan(0, count));
            (double areaValue, Vec2D moment) = (shape.Area, shape.Centre);
            _fullArea += areaValue;
            if (!stableAxis)
            {
                _partAreas[partIndex] += areaValue;
                _partMoments[partIndex] += moment * areaValue;
                AddTensor(partIndex, shape.Central, moment, areaValue);
            }
            if (_profilePolygonWork)
            {
                long handoff = Stopwatch.GetTimestamp();
                _shapeTicks += handoff - started;
                started = handoff;
            }
            (double Area, Vec2D Centre) clipped = (areaValue, moment);
            // When state is 2, the patch is not tried and the unclipped full shape becomes the wet
            // area.
            if (state == 2 || _useSurfacePatch
                && TryMeasureOnPatch(body, position, count, (areaValue, moment), out clipped))
            {
                if (_profilePolygonWork)
                {
                    long clipDone = Stopwatch.GetTimestamp();
                    _clipTicks += clipDone - started;
                    started = clipDone;
                }
                if (clipped.Area > 1e-10)
                {
                    ReadOnlySpan<Vec2D> patchInput = Input.AsSpan(0, count);
                    double patchDepth;
                    // Patch depth is preferred; the radial depth sampler is the fallback.
                    if (!_useSurfacePatch || !_surfacePatch.TryMaximumDepth(
                        position, patchInput, out patchDepth))
                    {
                        patchDepth = WaterRadialClip.MaximumDepth(
                            _surface, position, patchInput);
                    }
                    _regions[_count++] = new Region(
                        clipped.Area, clipped.Centre, patchDepth, partIndex);
                }
                if (_profilePolygonWork)
                    _depthTicks += Stopwatch.GetTimestamp() - started;
                return;
            }
            var clip = _radialClip.MeasurePolygon(
                body, position, Input.AsSpan(0, count), moment, simTime, false,
                _surface, _openMaterialRegion);
            if (_profilePolygonWork)
                _clipTicks += Stopwatch.GetTimestamp() - started;
            if (clip.Area <= 1e-10)
                return;
            _regions[_count++] = new Region(
                clip.Area, clip.Centre, clip.Depth, partIndex);
        }

        private bool TryMeasureOnPatch(
            CelestialBody body, Vec2D position, int count,
            (double Area, Vec2D Centre) full,
            out (double Area, Vec2D Centre) measured)
        {
            // Returning false sends the caller to the radial clip; returning true with a zero
            // measured area means the part is dry.
            ReadOnlySpan<Vec2D> input = Input.AsSpan(0, count);
            if (_openMaterialRegion)
                return _surfacePatch.TryMeasure(input, out measured, full);
            measured = default;
            var field = body.MaterialField!;
            double localRadius = 0d;
            for (int index = 0; index < count; index++)
                localRadius = Math.Max(localRadius, (input[index] - full.Centre).Length);
            var bodyCentre = position + full.Centre;
            double queryRadius = localRadius + BoundaryMarginMetres;
            // With no material boundary in reach the part is either wholly
            // open or wholly solid.
            if (!field.MayHaveBoundaryWithin(bodyCentre, queryRadius))
            {
                // A part wholly inside solid material is not patch-measured and falls back to the
                // radial clip.
                return !field.IsSolidAt(bodyCentre)
                    && _surfacePatch.TryMeasure(input, out measured, full);
            }
            var landIndex = field.BaseFillIndexNear(bodyCentre, queryRadius);
            if (landIndex is null)
                return false;
            if (!_surfacePatch.TryMeasure(input, out var open, full))
                return false;
            // No open wet area leaves nothing to carve, so the measured result stays zero.
            if (open.Area <= 1e-10)
                return true;

            // A square around the part's centroid covering its farthest
            // vertex finds every land triangle that can overlap it. Each
            // triangle's wet overlap is carved out of the open patch.
            Vec2D bodyExtent = new(localRadius, localRadius);
            var candidates = landIndex.Query(bodyCentre - bodyExtent, bodyCentre + bodyExtent, _landCandidates);
            // Query reports the full hit count even when the buffer is short. After growing, the
            // query must run again to fill every slot.
            if (candidates > _landCandidates.Length)
            {
                Array.Resize(ref _landCandidates, candidates);
                landIndex.Query(bodyCentre - bodyExtent, bodyCentre + bodyExtent, _landCandidates);
            }
            // Clipping a convex polygon by one half-plane adds at most one vertex, so three
            // triangle edges need count + 3 slots.
            if (_landFirst.Length < count + 4)
            {
                _landFirst = new Vec2D[count + 4];
                _landSecond = new Vec2D[count + 4];
            }

            double measuredArea = open.Area;
            Vec2D moment = open.Centre * measuredArea;
            for (int candidateIndex = 0; candidateIndex < candidates; candidateIndex++)
            {
                var triangle = landIndex.TriangleAt(_landCandidates[candidateIndex]);
                Vec2D localA = triangle.A - position;
                Vec2D localB = triangle.B - position;
                Vec2D localC = triangle.C - position;
                // orientation flips the edge normals for clockwise triangles, so each half-plane
                // keeps the same side whatever the triangle's winding.
                double orientation = (localB - localA).Cross(localC - localA) >= 0d
                    ? 1d : -1d;
                input.CopyTo(_landFirst);
                int vertexCount = count;
                for (int edge = 0; edge < 3 && vertexCount >= 3; edge++)
                {
                    Vec2D edgeStart = edge switch { 0 => localA, 1 => localB, _ => localC };
                    Vec2D edgeEnd = edge switch { 0 => localB, 1 => localC, _ => localA };
                    Vec2D edgeDirection = (edgeEnd - edgeStart).Normalized();
                    Vec2D normal = new Vec2D(
                        -edgeDirection.Y,
                        edgeDirection.X) * orientation;
                    vertexCount = GarleZa.Core.Maths.ConvexPolygonClip.HalfPlane(
                        _landFirst.AsSpan(0, vertexCount), _landSecond, normal,
                        -normal.Dot(edgeStart));
                    (_landFirst, _landSecond) = (_landSecond, _landFirst);
                }

                if (vertexCount >= 3)
                {
                    // A land overlap that cannot be measured rejects the patch,
                    // so the radial clip measures the part instead.
                    if (!_surfacePatch.TryMeasure(
                        _landFirst.AsSpan(0, vertexCount), out var land))
                    {
                        return false;
                    }
                    // Land overlap is removed from both area and first moment, so the centroid
                    // below is that of the remaining open water.
                    measuredArea -= land.Area;
                    moment -= land.Centre * land.Area;
                }
            }
            // When land covers the whole open patch, the part is reported dry with a zero measured
            // area.
            if (measuredArea <= 1e-10)
                return true;
            measured = (measuredArea, moment / measuredArea);
            return true;
        }

        /// <summary>
        /// Adds a polygon's central tensor, moved into the part frame by the
        /// parallel-axis term.
        /// </summary>
        private void AddTensor(int partIndex, Tensor central, Vec2D centre, double area)
        {
            Tensor current = _partTensors[partIndex];
            _partTensors[partIndex] = new Tensor(
                current.Xx + central.Xx + area * centre.X * centre.X,
                current.Yy + central.Yy + area * centre.Y * centre.Y,
                current.Xy + central.Xy + area * centre.X * centre.Y);
        }

        /// <summary>
        /// Rectangle with the same area and second moments as the accumulated
        /// part: its axis is the principal direction, and its length and
        /// thickness follow from the larger and smaller principal moments,
        /// each at least a centimetre.
        /// </summary>
        private static (Vec2D Axis, double Length, double Thickness) EquivalentRectangle(
            double area, Vec2D moment, Tensor tensor)
        {
            const double minimumDimension = 0.010;
            // An empty part still gets a unit x axis and 1 cm sides, so later divisions and
            // products stay finite.
            if (area <= 1e-10)
                return (new Vec2D(1d, 0d), minimumDimension, minimumDimension);
            Vec2D centre = moment / area;
            // The tensor accumulates second moments about the vessel position, so centre² is
            // subtracted to get per-area central variances.
            double xx = tensor.Xx / area - centre.X * centre.X;
            double yy = tensor.Yy / area - centre.Y * centre.Y;
            double xy = tensor.Xy / area - centre.X * centre.Y;
            double mean = (xx + yy) * 0.5;
            double spread = (xx - yy) * 0.5;
            double radius = Math.Sqrt(spread * spread + xy * xy);
            // major and minor are the eigenvalues of the 2×2 variance matrix, floored at zero
            // against rounding.
            double major = Math.Max(0d, mean + radius);
            double minor = Math.Max(0d, mean - radius);
            Vec2D axis = new(1d, 0d);
            if (radius > 1e-12)
            {
                // At pi/4 spread is zero and xy supplies a finite direction.
                Vec2D eigen = spread >= 0d ? new Vec2D(spread + radius, xy) : new Vec2D(xy, radius - spread);
                double eigenLength = eigen.Length;
                if (eigenLength > 1e-12)
                    axis = eigen / eigenLength;
            }
            // A rectangle of length L has variance L²/12 along it, hence L = sqrt(12·variance).
            // Example: a 2 × 0.5 rectangle has variances 1/3 and 1/48, giving back 2 and 0.5.
            return (axis,
                Math.Max(Math.Sqrt(12d * major), minimumDimension),
                Math.Max(Math.Sqrt(12d * minor), minimumDimension));
        }

#region Force application

        /// <summary>
        /// Full displaced mass is scaled by water density over 1000 kg/m³ and by the wet fraction.
        /// </summary>
        private double DisplacedMass(Vessel vessel, int partIndex, double fraction)
            => (_parts?.FullDisplacedMass(partIndex) ?? vessel.Mass / 0.5)
               * vessel.PrimaryBody.Water!.Density / 1000.0
               * fraction;

        /// <summary>
        /// Whether any collider polygon or wheel of the vessel touches the
        /// water surface in the current pose.
        /// </summary>
        internal bool HasMovingSurfaceContact(Vessel vessel)
        {
            Vec2D position = vessel.State.Position;
            CelestialBody body = vessel.PrimaryBody;
            double radius = VesselCollisionGeometry.BoundingRadius(vessel);
            PrepareWaterRegion(body, position, radius, 0d);
            if (vessel.Blueprint is null)
            {
                double cosine = Math.Cos(vessel.State.Angle);
                double sine = Math.Sin(vessel.State.Angle);
                // Without a blueprint the hull is a Width × Height rectangle centred on the
                // vessel, with corners in order (-,-), (+,-), (+,+), (-,+).
                for (int corner = 0; corner < 4; corner++)
                {
                    Input[corner] = Rotate(
                        new Vec2D(
                            (corner == 0 || corner == 3 ? -0.5 : 0.5) * vessel.Width,
                            (corner < 2 ? -0.5 : 0.5) * vessel.Height),
                        cosine, sine);
                }
                return _radialClip.MeasurePolygon(
                    body, position, Input.AsSpan(0, 4), Vec2D.Zero, 0d, true,
                    _surface, _openMaterialRegion).Area > 1e-10;
            }
            var polygons = VesselCollisionGeometry.BuildWorldPolygons(
                vessel, position, vessel.State.Angle);
            // Returns on the first wet polygon or wheel, without measuring the rest.
            for (int i = 0; i < polygons.Count; i++)
            {
                var polygon = polygons[i];
                if (polygon.IsCircularWheel)
                {
                    if (_radialClip.MeasureCircle(
                        body, position, polygon.Center - position, polygon.Radius,
                        0d, true, _surface, _openMaterialRegion).Area > 1e-10)
                    {
                        return true;
                    }
                    continue;
                }
                EnsureVertices(polygon.Vertices.Length);
                for (int v = 0; v < polygon.Vertices.Length; v++)
                    Input[v] = polygon.Vertices[v] - position;
                var local = Input.AsSpan(0, polygon.Vertices.Length);
                var centre = AreaAndCentre(local).Centre;
                if (_radialClip.MeasurePolygon(
                    body, position, local, centre, 0d,
                    true, _surface, _openMaterialRegion).Area > 1e-10)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Binds the water surface sampler to the angular extent the vessel
        /// can reach, and notes whether the vessel sits in open water of the
        /// body's material field.
        /// </summary>
        private void PrepareWaterRegion(CelestialBody body, Vec2D position, double bound, double simTime)
        {
            // Reach is limited by the lowest trough radius. The half-angle is asin(bound/r), e.g.
            // bound 10 at r 1000 gives ≈ 0.0100 rad, and π covers the whole circle when the bound
            // reaches the centre.
            double maxReachable = Math.Min(
                position.Length,
                body.Radius + body.Water!.SeaLevel - body.Water.WaveEnvelopeMetres);
            double cosineExtent = maxReachable > bound
                ? Math.Asin(bound / maxReachable)
                : Math.PI;
            _surface = new WaterSurfaceSampler(
                body.Water, body.Radius,
                Math.Atan2(position.Y, position.X), cosineExtent, simTime);
            // Open only when the material field has a base mask, no boundary
            // near the hull and no solid at the vessel.
            var field = body.MaterialField;
            _openMaterialRegion = field is not null
                && field.BaseMask is not null
                && !field.MayHaveBoundaryWithin(position, bound + BoundaryMarginMetres)
                && !field.IsSolidAt(position);
        }

        /// <summary>
        /// Applies buoyancy, wave-relative damping, planing lift and drag of
        /// each wet part contact onto the totals, and hands the point forces
        /// to articulated joints when the vessel has unlocked joints.
        /// </summary>
        internal void Accumulate(
            Vessel vessel, double gravity, double dt,
            ref Vec2D totalForce, ref double totalTorque)
        {
            if (_count == 0)
                return;
            // Live mass is floored at 1 g so the impulse limits never divide by zero.
            double mass = Math.Max(VesselFuel.LiveMass(vessel), 0.001);
            double inertia = vessel.Physics is not null
                ? VesselRuntimePhysics.Of(vessel).MomentOfInertia
                : mass * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12.0;
            Vec2D com = CentreOfMassWorldOffset(vessel, vessel.State.Angle);
            double cosine = Math.Cos(vessel.State.Angle);
            double sine = Math.Sin(vessel.State.Angle);
            bool hasJoints = vessel.State.UnlockedJointIds.Count > 0;
            int jointForceCount = 0;
            Vec2D outward = vessel.State.Position.Normalized();

            bool singlePart = (_parts?.Count ?? 1) == 1;
            // Only viscosity above 0.0011 Pa·s adds Stokes drag.
            double viscosity = Math.Max(
                0d, vessel.PrimaryBody.Water!.ViscosityPaS - 0.0011);
            for (int contactIndex = 0; contactIndex < _partContactCount; contactIndex++)
            {
                PartContact contact = _partContacts[contactIndex];
                // Contacts below MinimumWetPartArea add no force and no joint entry.
                if (contact.Area < MinimumWetPartArea)
                    continue;
                Vec2D lever = contact.CentreOffset - com;
                // The part's share of the full hull area scales its impulse
                // limits.
                double share = Math.Max(
                    _partAreas[contact.PartIndex] / Math.Max(_fullArea, 1e-10), 1e-10);
                double weight = gravity * DisplacedMass(vessel, contact.PartIndex, contact.Fraction);
                Vec2D pointForce = outward * weight;
                Vec2D pointVelocity = contact.PointVelocity;
                Vec2D axis = contact.Axis;
                Vec2D normal = new(-axis.Y, axis.X);
                double width = contact.Thickness;

                // Profile of the part's equivalent rectangle projected onto
                // the surface, growing with the wet fraction.
                double across = axis.Dot(outward);
                double lateral = normal.Dot(outward);
                double across2 = across * across;
                // The equivalent rectangle's footprint on the surface grows with wet fraction only
                // along the dimension that points up. Example: length 4, thickness 1, fraction 0.5
                // and a vertical axis (across² = 1) give projectedLength 2 and projectedWidth 1. A
                // horizontal axis gives 4 and 0.5.
                double projectedLength = contact.Length
                    * (across2 * contact.Fraction + 1d - across2);
                double projectedWidth = contact.Thickness
                    * ((1d - across2) * contact.Fraction + across2);
                double nonlinearBeam = contact.Length * Math.Abs(across)
                    + contact.Thickness * Math.Abs(lateral);
                // Surface effects fade out as the depth goes from one to two
                // beams.
                double fullness = nonlinearBeam > 0d
                    ? Math.Clamp(2d - contact.Depth / nonlinearBeam, 0d, 1d)
                    : 0d;
                // Everything in the next block runs only while fullness is positive. Example: beam
                // 1 m at depth 1.5 m gives fullness 0.5; at 2 m or deeper only buoyancy and the
                // along and across drag remain.
                double planingLift = 0d;
                if (fullness > 0d)
                {
                    double beam = (projectedLength * Math.Abs(lateral)
                        + projectedWidth * Math.Abs(across)) * width;
                    double localY = pointVelocity.Dot(outward);
                    Vec2D world = vessel.State.Position + contact.CentreOffset;
                    double waveSurfaceSpeed = _surface.SurfaceRiseSpeedAt(Math.Atan2(world.Y, world.X));

                    // Damps vertical motion relative to the rising or falling
                    // surface, bounded by the impulse that would stop it
                    // within the step.
                    double relativeVertical = localY - waveSurfaceSpeed;
                    if (relativeVertical != 0d)
                    {
                        // Wave damping scales with sqrt(g·h), where h is the depth capped at the
                        // beam. Deeper immersion does not raise it further.
                        double absorbedCoefficient = Math.Min(contact.Depth, nonlinearBeam);
                        double verticalDrag = 600d * beam
                            * Math.Sqrt(gravity * absorbedCoefficient) * fullness
                            * Math.Abs(relativeVertical);
                        // Every force term is capped by ImpulseLimit, so one step never pushes
                        // more than the part's share of the opposing speed out of the contact
                        // point.
                        verticalDrag = Math.Min(
                            verticalDrag,
                            ImpulseLimit(Math.Abs(relativeVertical), dt, mass, inertia, share, lever.Cross(outward)));
                        // Sign(relativeVertical) makes the force oppose motion relative to the
                        // moving surface, not absolute vertical motion.
                        pointForce -= outward * (Math.Sign(relativeVertical) * verticalDrag);
                    }

                    // planingSpeed is the point velocity with its radial part removed, i.e. motion
                    // along the local surface.
                    Vec2D planingSpeed = pointVelocity - outward * localY;
                    double planingSpeedSq = planingSpeed.LengthSquared;
                    if (planingSpeedSq > 0d)
                    {
                        double planingSpeedValue = Math.Sqrt(planingSpeedSq);
                        // Trim from the velocity against the upward side
                        // normal, limited to the stall angle.
                        Vec2D upwardNormal = lateral >= 0d ? normal : -normal;
                        // Trim is clamped to ±PlaningStallAngle. With slope 0.8 and base 0.06, the
                        // lift coefficient therefore stays in [0, 0.3], reaching 0 at trim -0.075
                        // and 0.3 at +0.3.
                        double trim = Math.Clamp(
                            -pointVelocity.Dot(upwardNormal) / planingSpeedValue,
                            -PlaningStallAngle, PlaningStallAngle);
                        double liftCoefficient = Math.Max(
                            0d, PlaningLiftCoefficient + PlaningLiftSlope * trim);
                        // Lift grows with the square of the planing speed's component along the
                        // part axis. Sideways skimming gives no lift.
                        double chord = axis.Dot(planingSpeed);
                        planingLift = 500d * liftCoefficient
                            * contact.Fraction * beam * fullness * chord * chord;
                        planingLift = Math.Min(
                            planingLift,
                            ImpulseLimit(planingSpeedValue, dt, mass, inertia, share, lever.Cross(outward)));
                        pointForce += outward * planingLift;
                    }
                }

                // Fraction of the support that comes from buoyancy rather
                // than planing lift.
                double carried = planingLift > 0d
                    ? weight / (weight + planingLift) : 1d;

                // Viscous drag above the reference viscosity, from the wetted size.
                double stokes = viscosity > 0d
                    ? StokesDragFactor * viscosity * Math.Sqrt(
                        width * contact.Length * contact.Fraction)
                    : 0d;

                // carried scales the quadratic form drag. When planing lift equals buoyant weight,
                // carried is 0.5 and form drag halves, while skin friction is unchanged.
                double along = pointVelocity.Dot(axis);
                if (along != 0d)
                {
                    double speed = Math.Abs(along);
                    double wetArea = Math.PI * width * contact.Length * contact.Fraction;
                    // speed·(speed + 2) equals speed² + 2·speed, so skin friction is mostly linear
                    // below 2 m/s and mostly quadratic above.
                    double form = 500d * (
                        FormDragAlongAxis * projectedWidth * width * speed * speed * carried
                        + SkinFrictionCoefficient * wetArea * speed * (speed + 2d));
                    form += planingLift * PlaningInducedDragRatio;
                    if (stokes > 0d)
                        form += stokes * speed;
                    form = Math.Min(
                        form, ImpulseLimit(speed, dt, mass, inertia, share, lever.Cross(axis)));
                    pointForce -= axis * (Math.Sign(along) * form);
                }
                double across2d = pointVelocity.Dot(normal);
                if (across2d != 0d)
                {
                    double speed = Math.Abs(across2d);
                    double form = 600d * projectedLength * width * speed * speed * carried;
                    if (stokes > 0d)
                        form += stokes * speed;
                    form = Math.Min(
                        form, ImpulseLimit(speed, dt, mass, inertia, share, lever.Cross(normal)));
                    pointForce -= normal * (Math.Sign(across2d) * form);
                }

                totalForce += pointForce;
                totalTorque += lever.Cross(pointForce);
                // This damping is applied inside the contact loop, once for each contact that
                // passes the area filter. Dividing by 1 + 0.5·dt keeps it from exceeding the spin
                // it removes as dt grows.
                if (singlePart)
                    totalTorque -= vessel.State.AngularVelocity * inertia * SinglePartAngularDamping
                        / (1.0 + dt * SinglePartAngularDamping);
                if (hasJoints)
                {
                    // Joint forces are stored in the body frame (rotated by -angle). _jointForces
                    // needs room for one entry per counted contact, and this method never grows
                    // it.
                    _jointForces[jointForceCount++] = new ArticulatedJointControl.BodyForce(
                        contact.PartId,
                        Rotate(contact.CentreOffset, cosine, -sine),
                        Rotate(pointForce, cosine, -sine),
                        0d);
                }
            }

            // Joints get the whole set of forces in one call after every contact has been summed.
            if (hasJoints)
            {
                ArticulatedJointControl.StepFromBodyForces(
                    vessel, _jointForces.AsSpan(0, jointForceCount), dt);
            }
        }

#endregion
    }

#endregion
}
