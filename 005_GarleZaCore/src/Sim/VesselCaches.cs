using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// The derived reads a vessel answers every frame, and the keys that say whether their
/// circumstances still hold.
/// </summary>
internal sealed class VesselCaches
{
    public GridBlueprint? InfoBlueprint;

    public int InfoGeneration;

    public VesselBlueprintRuntimeInfo Info;

    public object? RuntimePhysics;

    public DeployMassShift DeployMassShift;

    public FlightLogRecorder.TrackerLink FlightLog;

    public ElectricSource.Plan Electric;

    public CommNetwork.PathMemo CommPath;

    public VesselFlagMap.Mirror Atmosphere;

    public VesselFlagMap.Mirror Submerged;

    public RestingWaterPose SplashRest;

    public bool SplashRestWet;

    public RestingWaterPose LiftRest;

    public double LiftRestMass;

    public bool LiftRestPrevents;

    // A stamp from the last sort and this vessel's index in that order.
    public long SortStamp;

    public int SortIndex;

    public CollisionRadiusKey CollisionRadius;

    public RailsConfigKey RailsConfig;

    public ClearFloorKey ClearFloor;

    public DeployQuietKey DeployQuiet;

    public DormantOrbits.Record Dormancy;

    public AnchorKey Anchor;

    public AnchorKey AnchorShown;

    public SurveyRigKey SurveyRig;

    /// <summary>
    /// An anchor judgment and the stamps it was made under: the blueprint, the part catalog
    /// generation, the primary body and its terrain, the pose, and the joint and deployable versions.
    /// </summary>
    internal struct AnchorKey
    {
        /// <summary>
        /// Judged says whether the stamps below mean anything. Seen outlives Clear.
        /// </summary>
        public bool Judged;
        public bool Held;
        public bool Seen;
        // Which part anchors the vessel; null when nothing holds it.
        public string? PartInstanceId;
        public object? Blueprint;
        public int Generation;
        public object? Body;
        public int TerrainVersion;
        public PreciseVec2 Position;
        public double Angle;
        public int JointVersion;
        public int DeployedVersion;
        public int FractionVersion;

        /// <summary>
        /// The == tests on object-typed fields compare references. Angle and position must match
        /// exactly, so any pose change, however small, forces a new judgment. A catalog generation
        /// change invalidates every vessel's key at once.
        /// </summary>
        public readonly bool Matches(Vessel vessel) => Judged
            && Blueprint == vessel.Blueprint
            && Generation == PartCatalog.Generation
            && Body == vessel.PrimaryBody
            && TerrainVersion == vessel.PrimaryBody.TerrainVersion
            && Position == vessel.State.PrecisePosition
            && Angle == vessel.State.Angle
            && JointVersion == vessel.State.JointAngle.Version
            && DeployedVersion == vessel.State.DeployedDeployableIds.Version
            && FractionVersion == vessel.State.DeployableFraction.Version;

        /// <summary>Records the verdict and the stamps it was judged under.</summary>
        public void Record(Vessel vessel, string? partInstanceId)
        {
            Judged = true;
            // Held is derived from the part id, so the two never disagree.
            Held = partInstanceId is not null;
            PartInstanceId = partInstanceId;
            Blueprint = vessel.Blueprint;
            Generation = PartCatalog.Generation;
            Body = vessel.PrimaryBody;
            TerrainVersion = vessel.PrimaryBody.TerrainVersion;
            Position = vessel.State.PrecisePosition;
            Angle = vessel.State.Angle;
            JointVersion = vessel.State.JointAngle.Version;
            DeployedVersion = vessel.State.DeployedDeployableIds.Version;
            FractionVersion = vessel.State.DeployableFraction.Version;
        }

        /// <summary>Forgets the judgment, keeping <see cref="Seen"/>, so the next read judges again.</summary>
        public void Clear() => this = new AnchorKey { Seen = Seen };
    }

    /// <summary>
    /// The survey rig stamps: the vessel's blueprint, pose and body, plus the survey and its version.
    /// </summary>
    internal struct SurveyRigKey
    {
        private bool _valid;
        private object? _blueprint;
        private int _generation;
        private object? _body;
        private int _terrainVersion;
        private PreciseVec2 _position;
        private double _angle;
        private int _jointVersion;
        private int _deployedVersion;
        private object? _survey;
        private int _surveyVersion;

        /// <summary>
        /// Both the survey's identity and its version must match. A different survey object with an
        /// equal version still counts as stale.
        /// </summary>
        public readonly bool Matches(Vessel vessel, ResourceSurvey survey) => _valid
            && ReferenceEquals(_blueprint, vessel.Blueprint)
            && _generation == PartCatalog.Generation
            && ReferenceEquals(_body, vessel.PrimaryBody)
            && _terrainVersion == vessel.PrimaryBody.TerrainVersion
            && _position == vessel.State.PrecisePosition
            && _angle == vessel.State.Angle
            && _jointVersion == vessel.State.JointAngle.Version
            && _deployedVersion == vessel.State.DeployedDeployableIds.Version
            && ReferenceEquals(_survey, survey)
            && _surveyVersion == survey.Version;

        public void Record(Vessel vessel, ResourceSurvey survey)
        {
            _valid = true;
            _blueprint = vessel.Blueprint;
            _generation = PartCatalog.Generation;
            _body = vessel.PrimaryBody;
            _terrainVersion = vessel.PrimaryBody.TerrainVersion;
            _position = vessel.State.PrecisePosition;
            _angle = vessel.State.Angle;
            _jointVersion = vessel.State.JointAngle.Version;
            _deployedVersion = vessel.State.DeployedDeployableIds.Version;
            _survey = survey;
            _surveyVersion = survey.Version;
        }
    }

    /// <summary>
    /// The quiet-deploy memo's freshness stamps: the blueprint and catalog generation plus the
    /// deployed-set and deployable-fraction identities and versions.
    /// </summary>
    internal struct DeployQuietKey
    {
        private object? _blueprint;
        private int _generation;
        private object? _fractions;
        private int _fractionVersion;
        private object? _deployed;
        private int _deployedVersion;

        /// <summary>
        /// There is no validity flag. A default key holds a null blueprint, so it never matches a
        /// real blueprint. Collections are checked by identity as well as version, so a replaced
        /// collection whose version happens to equal the old one still misses.
        /// </summary>
        public readonly bool Holds(GridBlueprint blueprint, VesselState state) =>
            ReferenceEquals(_blueprint, blueprint)
            && _generation == PartCatalog.Generation
            && ReferenceEquals(_fractions, state.DeployableFraction)
            && _fractionVersion == state.DeployableFraction.Version
            && ReferenceEquals(_deployed, state.DeployedDeployableIds)
            && _deployedVersion == state.DeployedDeployableIds.Version;

        public void Record(GridBlueprint blueprint, VesselState state)
        {
            _blueprint = blueprint;
            _generation = PartCatalog.Generation;
            _fractions = state.DeployableFraction;
            _fractionVersion = state.DeployableFraction.Version;
            _deployed = state.DeployedDeployableIds;
            _deployedVersion = state.DeployedDeployableIds.Version;
        }
    }

    /// <summary>
    /// The world-surface floor memo's freshness stamps and the value they hold.
    /// </summary>
    internal struct ClearFloorKey
    {
        public bool Valid;
        public object? Primary;
        public long TerrainVersion;
        public object? Structure;
        public object? Physics;
        public long PhysicsRevision;
        public object? Blueprint;
        public int Generation;
        public object? Clock;
        public long ClockValue;
        public double Value;
    }

    /// <summary>
    /// The collider-radius memo's freshness stamps and the radius they hold.
    /// </summary>
    internal struct CollisionRadiusKey
    {
        /// <summary>
        /// Valid must be set before the stamps are trusted, because default stamps can equal real
        /// ones, such as a zero generation.
        /// </summary>
        public bool Valid;
        public object? Physics;
        public object? Blueprint;
        public object? Structure;
        public int Generation;
        public object? Clock;
        public long ClockValue;
        public double Radius;
    }

    /// <summary>
    /// The fixed-step configuration row memo's stamps.
    /// </summary>
    internal struct RailsConfigKey
    {
        public object? Clock;
        public long ClockValue;
        public object? Blueprint;
        public int Generation;
        public VesselKind Kind;
        public bool Settled;
    }
}
