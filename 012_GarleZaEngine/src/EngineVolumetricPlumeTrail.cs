using System;
using System.Collections.Generic;
using System.Text;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// GPU-billowed engine outflow. CPU authors a transient rolling window of
/// jittered scalar fields; GDShader grows, ripples, morphs and fades each field.
/// </summary>
public sealed partial class EngineVolumetricPlumeTrail : Node2D
{
    const double UpdateStepSeconds = 1.0 / 30.0;
    const double MaxUpdateSeconds = 0.12;
    const int DesktopCapacity = 896;
    const int MobileCapacity = 448;
    const int MaxSpawnPerSubmit = 10;
    // Corrective sweep carries mutable velocity per vertex, separately from
    // the puff DriftVelocity basis.
    const float SpinSweepShare = 0.8f;
    const float MaxSpinSweepStream = 300f;
    const int DesktopRibbons = 24;
    const int MobileRibbons = 12;
    const int DesktopRibbonNodes = 128;
    const int MobileRibbonNodes = 80;
    const int BufferStride = 16;
    const float RecycleFadeShare = 0.35f;
    const ulong RibbonReleaseFrames = 90;
    const float StreamBirthSeconds = 0.07f;
    const float ImpactDeckClearance = 0.5f;
    const float LandingSettleSeconds = 0.15f;
    const double PadColumnMaxHeightRadii = 40.0;
    const float LandedStretch = 1.0f;
    const float ImpactCloudScale = 1.5f;
    const float ImpactWallJetSpread = 1.35f;
    const float StreamResidualSpeed = 2.5f;
    const float RibbonGrowSeconds = 1.2f;
    const double RibbonGrowDiameters = 6.0;
    const double BillowCellWidths = 2.2;                          // simulation length per billow cell
    const double MaxPitchRadii = 8.0;
    const double WakeSpreadPerSpeed = 0.08;
    const double MaxWakeSpread = 16.0;
    const double HeadInsideFlameRadii = 0.4;                      // modest penetration for temporal coherence
    const double OffPathLayRadii = 0.35;
    const double HeadFadeMinWidths = 0.7;
    const double HeadFadeMaxWidths = 3.0;
    const double ClusterEaseSeconds = 0.35;
    const float FaintShare = 0.30f;
    const double FaintAbsorbFlameMetres = 160.0;
    const double MovingStreamFadeSpeed = 150.0;
    const double IntoExhaustCos = 0.7;
    const double JumpMinMetres = 40.0;
    const float JetSpreadGain = 1.1f;
    const float JetSpreadPerMetre = 0.12f;
    const float OverBudgetAging = 2.5f;
    const float MaxOverBudgetAging = 4.0f;
    const float JetDragMetres = 0.06f;
    const float JetSpreadSeconds = 0.8f;
    const double MovingTrailSpeed = 25.0;
    const int MaxTransitionSpawn = 32;
    const double AnchorResetDistanceMetres = 250000.0;
    const float DesktopCoverageBudget = 6f;                       // desktop smoke covers up to this × camera (measured, without overlap)
    const float MobileCoverageBudget = 1.6f;
    const float CloseZoomBudgetShare = 0.6f;
    const double CloseZoomStartPpm = 4.0;
    const double CloseZoomFullPpm = 12.0;
    const int DesktopSpawnBudgetPerFrame = 64;
    const int MobileSpawnBudgetPerFrame = 32;
    /// <summary>
    /// A non-finite HalfWidth means the surface has no edge.
    /// </summary>
    public readonly record struct Support(Vec2D Point, Vec2D Normal, Vec2D SurfaceVelocity, double HalfWidth);

    readonly record struct TrailSubmission(
        string Vessel, EmitterState State, Vec2D Formation, Vec2D Exhaust, Vec2D Velocity,
        double Radius, double StartRadius, double Thrust, float Density, float Air,
        SmokeProfile Profile, float Delta, Support? Support, float SpinSweep, ulong Frame);

    /// <summary>
    /// Per-(vessel, emitter) history. It can pass to a new vessel id through adoption in
    /// EmitterFor.
    /// </summary>
    sealed class EmitterState
    {
        public Vec2D LastPosition;
        public Vec2D LastFormation;
        public int Identity;
        public int PreviousLeader = -1;
        public Vec2D ClusterOffset;
        public double ClusterWidth = 1.0;
        public float NodeTimer;
        public double MeasuredSpeed;
        public Vec2D LayDirection;
        public float Along;
        public Vec2D LastExhaust;
        public int Ribbon = -1;
        public bool HasPosition;
        public bool WasImpact;
        public ulong LastFrame;
        public ulong SeenFrame;
        public float EmitAccumulator;
    }
    readonly Dictionary<(string Vessel, string Emitter), EmitterState> _emitters = new();
    readonly List<(string Vessel, string Emitter)> _staleEmitters = new();
    static readonly StringName SnNoiseTex = (StringName)"noise_tex";
    Puff[] _puffs = Array.Empty<Puff>();
    float[] _buffer = Array.Empty<float>();
    float[] _groundBuffer = Array.Empty<float>();
    int _puffCount;
    MultiMesh _multiMesh;
    MultiMeshInstance2D _instance;
    MultiMesh _groundMesh;
    double _updateAccumulator;
    Vec2D _anchorWorld;
    bool _hasAnchor;
    bool _wasEnabled;
    string _primaryId;
    ulong _accumulatedFrame = ulong.MaxValue;
    uint _randomState = 0xA341316Cu;
    float _coverageBudget;
    int _spawnBudgetPerFrame;
    float _coverageScale = 1f;
    ulong _spawnBudgetFrame;
    int _spawnBudgetLeft;
    ulong _impactCountFrame;
    int _impactCountThisFrame;
    int _impactCountLastFrame;
    ulong _rawFrame;
    ulong _pausedFrames;
    float _streamBoost = 1f;
    float _coverageRatio;
    ShaderMaterial _material;
    readonly List<TrailSubmission> _submissions = new();
    ExhaustTrailClusters.Outlet[] _outlets = Array.Empty<ExhaustTrailClusters.Outlet>();
    ExhaustTrailClusters.Column[] _columns = Array.Empty<ExhaustTrailClusters.Column>();
    int[] _roots = Array.Empty<int>();
    CelestialBody _skyBody;

    const string ShaderPath = "res://assets/shaders/volumetric_plume.gdshader";
    const string NoisePath = "res://assets/shaders/flame_noise.png";

    /// <summary>Winsome's default horizon hue. Far skies lean smoke toward their own hue.</summary>
    static readonly Color ReferenceSky = new(0.41f, 0.68f, 0.83f);
    const float MaxSkyLean = 0.45f;
    const float SkyHueDistanceForFullLean = 0.5f;
    static readonly StringName SnSkyHue = (StringName)"sky_hue";
    static readonly StringName SnSkyMix = (StringName)"sky_mix";
    EngineSmokeRibbons _ribbons;
    int _uploadedCount;
    int _nextEmitterIdentity;
    int _lastColumnCount;
    int _lastOutletCount;
    Vector2 _emitterVelocity;
    ulong _freeCountFrame;
    int _freeCountThisFrame;
    int _freeCountLastFrame;
    /// <summary>Editor-only override: always on.</summary>
    public bool DebugForceEnabled { get; set; }

    /// <summary>Live particle count, for the performance overlay.</summary>
    public int PuffCount => _puffCount;

    // Authoritative ignition and shutdown can occur under a paused editor while
    // interpolation continues. Puffs therefore age with presented visual time.
    ulong TrailFrame()
    {
        ulong raw = Godot.Engine.GetProcessFrames();
        if (raw != _rawFrame)
        {
            if (!IsInsideTree() || !GetTree().Paused)
            {
                // Frames that pass while the tree is paused are banked in _pausedFrames, so the
                // trail clock steps by exactly one on resume. Example: _rawFrame 100, paused
                // through 110, raw 111 gives _pausedFrames += 10. The first sample (_rawFrame 0)
                // banks nothing.
                if (_rawFrame != 0 && raw > _rawFrame + 1)
                    _pausedFrames += raw - _rawFrame - 1;
                _rawFrame = raw;
            }
        }
        return _rawFrame - _pausedFrames;
    }

    public string DevDescribe(int newest)
    {
        var sb = new StringBuilder();
        ulong frame = TrailFrame();
        var craft = new HashSet<string>();
        foreach (var pair in _emitters)
            if (pair.Value.SeenFrame + 2 >= frame)
                craft.Add(pair.Key.Vessel);
        sb.Append($"outlets={_lastOutletCount} columns={_lastColumnCount} count={_puffCount} cov={_coverageScale:F2} anchorOff={Position} craft={craft.Count}\n");
        for (int i = Math.Max(0, _puffCount - newest); i < _puffCount; i++)
        {
            var p = _puffs[i];
            // Adding the node position turns anchor-relative positions into world-origin-relative
            // ones.
            var world = p.Position + Position;
            var support = p.SupportPoint + Position;
            sb.Append($"{i}: at=({world.X:F1};{world.Y:F1}) r={p.Radius:F2} imp={p.Impact} sup=({support.X:F1};{support.Y:F1}) n=({p.SupportNormal.X:F2};{p.SupportNormal.Y:F2}) hw={p.SupportHalfWidth:F1} ss={p.SupportSeconds:F1} age={p.Age:F2}/{p.Lifetime:F1}\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// With no getter and no debug override the trail is off.
    /// </summary>
    public bool EnabledNow => DebugForceEnabled || (EnabledGetter?.Invoke() ?? false);

    /// <summary>Lean the smoke toward its body's horizon hue. Far skies only - a body whose
    /// sky is close to the reference colour is a byte-for-byte no-op in the shader.</summary>
    public void UseSkyOf(CelestialBody body)
    {
        // Repeat calls with the same body do nothing.
        if (ReferenceEquals(_skyBody, body)) return;
        _skyBody = body;
        var hue = Hue(PlanetSkyVisual.DaySkyColor(body));
        // Lean grows with the hue distance and reaches 0.45 at a distance of 0.5. Example:
        // distance 0.25 gives lean 0.225.
        float lean = MaxSkyLean * Mathf.Clamp((hue - Hue(ReferenceSky)).Length() / SkyHueDistanceForFullLean,
            0f, 1f);
        _material?.SetShaderParameter(SnSkyHue, hue);
        _material?.SetShaderParameter(SnSkyMix, lean);
        _ribbons?.SetSky(hue, lean);
    }

    /// <summary>Chroma with luminance divided out, so a dim orange stores as the same hue
    /// as a bright one. This is the WHOLE trick: hue survives the collapse, the alpha-
    /// weighted chroma sum cancels every overlapping puff's exposure to top them up, and
    /// the exposure renormalisation finds nothing to correct.</summary>
    static Vector3 Hue(Color c)
    {
        // The 0.001 floor avoids dividing by zero for black. Example: grey (0.5, 0.5, 0.5) has
        // luma 0.5 and hue (1, 1, 1).
        float luma = MathF.Max(
            0.3f * c.R + 0.59f * c.G + 0.11f * c.B, 0.001f);
        return new Vector3(c.R / luma, c.G / luma, c.B / luma);
    }

    public override void _Ready()
    {
        // Runs after nodes at the default priority 0, so their submissions this frame are flushed
        // in this frame's _Process.
        ProcessPriority = 100;

        bool mobile = OS.HasFeature("mobile");
        int capacity = mobile ? MobileCapacity : DesktopCapacity;
        _coverageBudget = mobile ? MobileCoverageBudget : DesktopCoverageBudget;
        _spawnBudgetPerFrame = mobile ? MobileSpawnBudgetPerFrame : DesktopSpawnBudgetPerFrame;

        _puffs = new Puff[capacity];
        // 16 floats per instance: 8 for the 2D transform, 4 for colour, 4 for custom data.
        _buffer = new float[capacity * BufferStride];
        _groundBuffer = new float[capacity * BufferStride];

        var shader = GD.Load<Shader>(ShaderPath);
        var noise = GD.Load<Texture2D>(NoisePath);

        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter(SnNoiseTex, noise);
        _material = material;

        _multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
            UseColors = true,
            UseCustomData = true,
            Mesh = PuffMesh(),
            InstanceCount = capacity,
            VisibleInstanceCount = 0,

            // World-space particles can stretch far beyond the vessel body. Godot's
            // editor cannot infer that from the parent node, so warning 823 is false.
            // Keeping the initial bounds fixed removes reliance on its unsupported
            // _notify_local_transform path while remaining a conservative volume.
            CustomAabb = new Aabb(
                new Vector3(-1000000f, -1000000f, -1f),
                new Vector3(2000000f, 2000000f, 2f)),
        };
        // Launchpad clouds render above the rocket body but below flames, the
        // vessel base and GroundContact. The node's z_index 8 keeps them over
        // terrain and water, while the source partition keeps live flight
        // smoke above that launchpad debris.
        _groundMesh = (MultiMesh)_multiMesh.Duplicate(false);
        WorldDropShadow.Add(this, new GroundDebrisCloudShadow(_groundMesh, Position));
        AddChild(new MultiMeshInstance2D { Name = "GroundCloudBatch", Multimesh = _groundMesh, Material = material });
        _instance = new MultiMeshInstance2D
        {
            Name = "PuffBatch",
            Multimesh = _multiMesh,
            Material = material,
            ZIndex = 2,
        };
        AddChild(_instance);
        _ribbons = new EngineSmokeRibbons { Name = "Ribbons", ZIndex = 2, FrameClock = TrailFrame,
            HeadBloomScale = 0.1f };
        _ribbons.Configure(mobile ? MobileRibbons : DesktopRibbons,
            mobile ? MobileRibbonNodes : DesktopRibbonNodes);
        AddChild(_ribbons);
        WorldDropShadow.Add(this, _ribbons.Shadow);
        ZIndex = 8;
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // A paused tree freezes the clock, so nothing decays, ignites or simulates.
        TrailFrame();
        if (!EnabledNow)
        {
            // Clears only on the enabled-to-disabled edge.
            if (_wasEnabled) Clear();
            _wasEnabled = false;
            Visible = false;
            return;
        }
        _wasEnabled = true;

        // Authored emission events are submitted by EngineVesselBody during the
        // visible stepping pass. After every transcript packet in this frame has
        // been submitted, one clock samples and advances the whole trail graph
        // across a wrapped world. Control-panel and hull work are separate passes.
        if (_primaryId != null)
        {
            Vessel active = ActiveVesselGetter?.Invoke();
            // A change of the active vessel's primary body drops all smoke and emitter state.
            if (active != null && active.PrimaryBody.Id != _primaryId)
                Clear();
        }

        // Flush first, so this frame's submissions exist before the anchor is repositioned and the
        // step runs.
        FlushEmitters();

        if (_hasAnchor && WorldOriginGetter != null)
        {
            Vec2D local = _anchorWorld - WorldOriginGetter();
            // The node sits at the anchor's offset from the world origin. Puff positions are
            // anchor-relative.
            Position = new Vector2((float)local.X, (float)local.Y);
        }

        // Each frame adds at most 0.12 s, scaled by visual time.
        _updateAccumulator += Math.Min(delta, MaxUpdateSeconds) * VisualClock.TimeScale;
        // Recorded so BackdatedSupport knows whether this frame's delta is already counted.
        _accumulatedFrame = Godot.Engine.GetProcessFrames();

        if (_updateAccumulator >= UpdateStepSeconds)
        {
            // Steps are 30 Hz. The accumulator is emptied rather than reduced, so at most one step
            // runs per frame, lasting up to 0.12 s.
            double stepDelta = Math.Min(_updateAccumulator, MaxUpdateSeconds);
            _updateAccumulator = 0;
            using (PerfProbe.Measure("VolumetricPlume.Update"))
                AdvancePuffs((float)stepDelta);
            using (PerfProbe.Measure("VolumetricPlume.Upload"))
                UploadInstances();
            PerfProbe.Count("VolumetricPlume.Puffs", _puffCount);
        }

        // Non-authoritative view gate: cutaways, this preview body's self-occlusion.
        Visible = SuppressedGetter?.Invoke() != true;
    }

    public Func<Vec2D> WorldOriginGetter;
    public Func<bool> EnabledGetter;
    public Func<double> PixelsPerMetreGetter;
    public Func<bool> SuppressedGetter;
    public Func<Vessel> ActiveVesselGetter;

    // -----------------------------------------------------------------------
    public void SubmitEmitter(string vesselId, string primaryId, string emitterId,
        Vec2D nozzleWorld, Vec2D exhaustWorld, Vec2D vesselVelocity, double plumeWidth,
        double thrustNewtons, FuelType fuel, float throttle, float atmosphere,
        float delta, Support? support = null, float smoke = 1f,
        float spinSweep = 0f)
    {
        // Editor preview runs this at edit time, where the game's Engine does
        // not even exist - _Ready/_Process never fire for a tool node here.
        // Fail closed on anything the game would have refused to show.
        if (!EnabledNow || throttle <= 0.01f || atmosphere <= 0.002f) return;

        // Exhaust plume: fuel identity decides the colour.
        if (!AdmitFrame(primaryId)) return;
        var baseProfile = SmokeProfile.For(fuel);
        var profile = baseProfile.Scaled(smoke);
        if (profile.Density <= 0f) return;

        double exhaustLength = exhaustWorld.Length;
        if (exhaustLength < 1e-8) return;
        Vec2D exhaust = exhaustWorld / exhaustLength;

        float airMass = MathF.Sqrt(Mathf.Clamp(atmosphere, 0f, 1f));
        float visibleAir = Mathf.Clamp(atmosphere, 0f, 1f);
        // Density scales with air^0.38 and is held near zero below about 0.3% air. Throttle scales
        // it from 8% at idle to full.
        float gasDensity = profile.Density
            * MathF.Pow(visibleAir, 0.38f)
            * Mathf.SmoothStep(0.003f, 0.025f, visibleAir)
            * Mathf.Lerp(0.08f, 1f, Mathf.Clamp(throttle, 0f, 1f));
        if (gasDensity < 0.035f) return;

        // Physics plume width stretches puffs along the flow; thrust sets
        // reference scale.
        double thrustDiameter = Math.Sqrt(Math.Max(0, thrustNewtons) / 1000000.0);
        double thinnessNow = 1.0 - airMass;
        // Thin air widens the puff by up to 3.2× at air 0. Low throttle narrows it to 60%. The
        // result is held to 0.22-20 m.
        double baseRadius = Math.Clamp(
            (plumeWidth * 0.95 * profile.WidthScale + thrustDiameter * 0.18)
                * (1.0 + BillowCellWidths * thinnessNow * thinnessNow)
                * Mathf.Lerp(CloseZoomBudgetShare, 1f, Mathf.Clamp(throttle, 0f, 1f)),
            0.22,
            20.0);
        // The start point is pushed at least 0.12 m down the exhaust.
        Vec2D exhaustStart = nozzleWorld + exhaust * Math.Max(0.12, baseRadius * 0.42);

        if (support is Support bearing)
        {
            // Thick wave terrain can be centimetres from the analytic sample
            // depth. Seed from the collider itself: never backwards, and never
            // below its swept plane by more than display-noise clearance.
            double embed = (exhaustStart - bearing.Point).Dot(bearing.Normal);
            // A start point below the support plane is lifted onto it. One above is left alone.
            if (embed < 0) exhaustStart -= bearing.Normal * embed;
        }

        // Allow a brief Exhaust.Outlet.StartRadius startup volume, then expand to the
        // physics-derived wake.
        double startRadius = Math.Clamp(plumeWidth * 0.75 / baseRadius, 0.50, 1.0);

        // A point that cannot be anchored is dropped for this frame.
        if (!TryAnchor(vesselId, exhaustStart)) return;

        ulong frame = TrailFrame();
        var state = EmitterFor(vesselId, emitterId, exhaustStart, frame, out bool repeated);
        if (repeated) return;
        _submissions.Add(new TrailSubmission(vesselId, state, exhaustStart, exhaust, vesselVelocity,
            baseRadius, baseRadius * startRadius, thrustNewtons, gasDensity, airMass,
            profile, delta, support, spinSweep, frame));
    }

    // -----------------------------------------------------------------------
    // Group source: the graph maps the measured cluster-width ratio onto the
    // streak, so one cluster trail has one width - not one per nozzle.
    void FlushEmitters()
    {
        int outletCount = _submissions.Count;
        _lastOutletCount = outletCount;
        _lastColumnCount = 0;
        if (outletCount == 0) return;

        // Arrays grow to at least double their size, with a minimum of 16 entries.
        if (_outlets.Length < outletCount)
        {
            int capacity = Math.Max(outletCount, Math.Max(BufferStride, _outlets.Length * 2));
            Array.Resize(ref _outlets, capacity);
            Array.Resize(ref _columns, capacity);
            Array.Resize(ref _roots, capacity);
        }
        var outlets = _outlets.AsSpan(0, outletCount);
        var roots = _roots.AsSpan(0, outletCount);
        for (int i = 0; i < outletCount; i++)
        {
            var submission = _submissions[i];
            outlets[i] = new ExhaustTrailClusters.Outlet(submission.State.Identity,
                submission.Vessel, submission.Formation, submission.Exhaust,
                submission.Radius, submission.StartRadius,
                submission.State.PreviousLeader);
        }
        ExhaustTrailClusters.Build(outlets, roots);
        // A source column can be reached through several outlet stitches, so
        // its measured path and width are computed once from its own outlets.
        for (int i = 0; i < outletCount; i++)
            if (roots[i] == i)
                _columns[i] = ExhaustTrailClusters.Measure(outlets, roots, i);
        for (int outletIndex = 0; outletIndex < outletCount; outletIndex++)
        {
            var submission = _submissions[outletIndex];
            var state = submission.State;
            // Every outlet remembers its current leader. EmitterFor forgets it after a gap.
            state.PreviousLeader = outlets[roots[outletIndex]].Identity;
            if (roots[outletIndex] != outletIndex)
            {
                // A stitched child remains an independent event owner - its
                // distinct id still prevents a later root switch aliasing and
                // keeps its previous-leader history.
                state.HasPosition = false;
                continue;
            }
            var column = _columns[outletIndex];
            var profile = submission.Profile;
            float density = submission.Density;
            float opacity = Opacity(submission);
            double thrust = 0;
            int representedOutlets = 0;
            float spinSweep = submission.SpinSweep;
            // A column takes the summed thrust, the largest spin sweep, and the profile and
            // density of its most opaque member.
            for (int outlet = 0; outlet < outletCount; outlet++)
            {
                if (roots[outlet] != outletIndex) continue;
                var member = _submissions[outlet];
                representedOutlets++;
                thrust += member.Thrust;
                spinSweep = Math.Max(spinSweep, member.SpinSweep);
                if (Opacity(member) <= opacity) continue;
                opacity = Opacity(member);
                profile = member.Profile;
                density = member.Density;
            }
            double columnRadius = submission.Radius;
            for (int outlet = 0; outlet < outletCount; outlet++)
                if (roots[outlet] == outletIndex)
                    columnRadius = Math.Max(columnRadius, _submissions[outlet].Radius);

            // A faint trail stops at its own source. A stronger overlapping source
            // preserves the long running lights of convergent reentry gas; without
            // either saving a short streak for an occluded small-Isp nozzle on a
            // dark hull would look no fainter - it would be wrong.
            bool absorbed = false;
            // A column is absorbed by another column of the same vessel when all of these hold: it
            // is under 30% of that column's opacity, points within 30° of it, and sits from 160 m
            // behind to one radius ahead of it, within 0.75 of their summed radii sideways.
            for (int other = 0; other < outletCount && !absorbed; other++)
            {
                if (roots[other] == outletIndex || _submissions[other].Vessel != submission.Vessel
                    || opacity >= FaintShare * Opacity(_submissions[other])) continue;
                var otherColumn = _columns[roots[other]];
                if (column.Direction.Dot(otherColumn.Direction) < 0.8660254037844386) continue;
                var offset = column.Position - otherColumn.Position;
                double along = offset.Dot(otherColumn.Direction);
                double side = (offset - otherColumn.Direction * along).Length;
                absorbed = along <= column.Radius
                    && along >= -FaintAbsorbFlameMetres
                    && side <= 0.75 * (column.Radius + otherColumn.Radius);
            }
            if (absorbed)
            {
                // Clearing the position makes any later emission restart this column's history.
                state.HasPosition = false;
                continue;
            }

            // Outlet-local coordinates make geometric coverage the source of
            // every parallel exhaust path's deliberate gap.
            var lateral = new Vec2D(-submission.Exhaust.Y, submission.Exhaust.X);
            // Formation centroid, still this column's own: position below.
            var sector = column.Position - submission.Formation;
            var target = new Vec2D(sector.Dot(lateral), sector.Dot(submission.Exhaust));
            double radiusRatio = column.Radius / submission.Radius;
            // The first frame snaps. Later frames ease with a 0.35 s time constant, about 4.7% per
            // 1/60 s.
            double colourRatio = state.HasPosition
                ? 1 - Math.Exp(-Math.Max(0f, submission.Delta) / ClusterEaseSeconds)
                : 1;
            state.ClusterOffset += (target - state.ClusterOffset) * colourRatio;
            state.ClusterWidth += (radiusRatio - state.ClusterWidth) * colourRatio;

            var position = submission.Formation + lateral * state.ClusterOffset.X
                + submission.Exhaust * state.ClusterOffset.Y;
            double width = submission.Radius * state.ClusterWidth;
            double sourceWidth = width * column.StartRadius / column.Radius;
            // Capacity was reserved for the nominal one-outlet case. Coverage
            // budget compensates, capped so a merged cluster can still expire.
            density = Math.Min(1, density * (1 + .08f * (representedOutlets - 1)));
            // Held to 1-4. Example: 4 MN gives 0.8 + 2.4 = 3.2.
            _streamBoost = (float)Math.Clamp(
                0.8 + 1.2f * Math.Sqrt(thrust / 1000000.0), 1, 4);
            // These fields are overwritten per column and read by the EmitColumn call that
            // follows.
            _emitterVelocity = new Vector2((float)submission.Velocity.X, (float)submission.Velocity.Y);
            // Declared spread drives the shader's Rayleigh fraction. A wake blow-up
            // must spread the puffs it actually draws, or the counter-billow loses
            // its amplitude exactly where the wake is widest.
            float spread = (float)Math.Clamp(3.0 * columnRadius / width, 0.70, 3.00);
            EmitColumn(state, position, column.Direction, submission.Velocity, width, sourceWidth,
                density, submission.Air, profile, submission.Delta, submission.Support,
                spinSweep, submission.Frame, spread);
            _lastColumnCount++;
        }
        PerfProbe.Count("VolumetricPlume.Outlets", outletCount);
        PerfProbe.Count("VolumetricPlume.Columns", _lastColumnCount);
        // Submissions are consumed once per frame.
        _submissions.Clear();
    }

    static float Opacity(TrailSubmission submission) =>
        submission.Profile.RibbonOpacity * submission.Density / submission.Profile.Density;

    // -----------------------------------------------------------------------
    // THE КОЛБА. A trail above a threshold is a coherent strand; below it is
    // individual puffs. Leaving the strand shortens the head and stops feeding
    // the node stream, so recent faint cells age out while the strand remains.

    /// <summary>One column from its own geometry. Its own thrust is the only
    /// source; its own absence is the only release. Nothing here stitches
    /// columns together — a bend adds a vertex here, between this column's
    /// own events, by arc length.</summary>
    void EmitColumn(EmitterState state,
        Vec2D formation, Vec2D exhaust, Vec2D vesselVelocity, double baseRadius,
        double startRadius, float density, float air, SmokeProfile profile, float delta,
        Support? support, float spinSweep, ulong frame, float headFadeWidths)
    {
        // A column continues only if it had a position and submitted within the last two trail
        // frames. Otherwise the history restarts.
        bool continuous = state.HasPosition && frame <= state.LastFrame + 2;
        bool transitionedFromImpact = continuous && state.WasImpact;
        state.WasImpact = false;
        state.LastFrame = frame;
        // Thin air shortens life to as little as 42%.
        float lifetime = profile.LifetimeSeconds * Mathf.Lerp(0.42f, 1.0f, air);

        // Measured formation speed drives trail width and jet-local stretch.
        // Wide composite clusters derive it from their *outlets*, not their
        // centroid — lateral thrust difference rotates a cluster about its
        // centre without ever moving it, so the centroid reads ~0 while the
        // outer nozzles travel at full speed. Their own emitter state does.
        double vesselSpeed = vesselVelocity.Length;
        if (delta > 1e-5f && state.HasPosition)
        {
            // Measured speed is capped at 2 × vessel speed + 1. It is smoothed by 15% per call, so
            // one jump cannot flip the moving state.
            var measured = (formation - state.LastFormation).Length / delta;
            double cap = vesselSpeed * 2.0 + 1.0;
            measured = Math.Min(measured, cap);
            state.MeasuredSpeed +=
                (measured - state.MeasuredSpeed) * 0.15f;
        }
        // A ribbon needs the vessel above 25 m/s and a measured speed above 12.5 m/s. Anything
        // slower falls back to discrete puffs.
        bool moving = vesselSpeed > MovingTrailSpeed && state.MeasuredSpeed > MovingTrailSpeed / 2;

        float streamSpeed = Mathf.Lerp(7.0f, 18.0f, air) * _streamBoost;
        // Head speed falls linearly with vessel speed and is held at 12% from 132 m/s up.
        float headSpeed = streamSpeed
            * (float)Math.Clamp(1 - vesselSpeed / MovingStreamFadeSpeed, 0.12, 1);

        // Exhaust into the airstream is nearly still. A tail-chase cancels that
        // motion entirely - the trail is LEFT BEHIND, so it spreads and dilutes -
        // while meeting streams just annihilate.
        double alongStream = vesselVelocity.Dot(exhaust);
        // The tail-chase case: velocity mostly along the exhaust (cos > 0.7) and slower than the
        // head stream. It falls back to puffs.
        if (moving && alongStream > vesselSpeed * IntoExhaustCos
            && headSpeed > alongStream) moving = false;
        if (moving) streamSpeed = headSpeed;
        // Spin sweep adds at most 300 m/s of stream speed (80% share).
        streamSpeed += Math.Min(spinSweep * SpinSweepShare, MaxSpinSweepStream);

        // The head node only ever opens on a newly measured direction.
        bool exhaustMoved = state.LastExhaust.Dot(exhaust) < 0.9986f; // > ~3°
        state.LastExhaust = exhaust;

        // Impact keeps its own billow/growth model; the corrective velocity
        // lives on advecting vertices, not in the puff advection field.

        // Faint gas: discrete puffs only. No strand, no segment growth, no node
        // covering — just short overlapping streaks along the jet.
        if (!moving)
        {
            // Leaving the strand breaks the ribbon so a later restart does not join across the
            // gap.
            if (state.Ribbon >= 0) _ribbons.BreakAt(state.Ribbon);
            SubmitStreamPuffs(state, continuous, transitionedFromImpact, formation, exhaust,
                vesselVelocity, streamSpeed, baseRadius, startRadius, density, air, lifetime,
                exhaustMoved, profile, delta, support);
            return;
        }

        if (state.Ribbon < 0)
        {
            state.Ribbon = _ribbons.Acquire(profile.Warmth);
            // No free ribbon slot: nothing is drawn for this column this call.
            if (state.Ribbon < 0) return;
            // A freshly acquired ribbon always starts a new strand.
            continuous = false;
        }
        int slot = state.Ribbon;
        float wakeSpread = (float)Math.Min(WakeSpreadPerSpeed * vesselSpeed, MaxWakeSpread);

        // Any positional displacement also budgets a broken segment: a fast vessel
        // advances further in two _Process callbacks than
        // MaxBreakVertices*BreakSegmentRadius, so a periodic fixed-length check can
        // legitimately approach 1024 vertex slots per fire.
        Vec2D travelled = formation - state.LastFormation;
        state.LastFormation = formation;
        bool stepoutJump = continuous
            && travelled.Length > Math.Max(JumpMinMetres, vesselSpeed * Math.Max(delta, UpdateStepSeconds) * 4);
        if (!continuous || stepoutJump)
        {
            state.HasPosition = true;
            state.LastPosition = formation;
            state.LastFormation = formation;
            state.NodeTimer = 0;
            _ribbons.BreakAt(slot);
            state.LayDirection = Vec2D.Zero;
            if (!stepoutJump && support is Support launchSupport)
            {
                double height = (formation - launchSupport.Point).Dot(launchSupport.Normal);
                // Only a column within 40 radii of the surface gets an extra node laid on the
                // surface. That node uses zero stream speed and the surface's velocity.
                if (height > 0 && height < PadColumnMaxHeightRadii * baseRadius)
                {
                    // Decay is age-based, so residual age is head-anchor height.
                    var embeddedFormation = formation - launchSupport.Normal * height;
                    // LayRibbonNode reads _emitterVelocity, so it is swapped for the surface
                    // velocity and restored right after.
                    var savedVelocity = _emitterVelocity;
                    _emitterVelocity = new Vector2(
                        (float)launchSupport.SurfaceVelocity.X, (float)launchSupport.SurfaceVelocity.Y);
                    LayRibbonNode(state, slot, embeddedFormation, exhaust, 0f, baseRadius, baseRadius,
                        density, air, lifetime, wakeSpread, profile, support);
                    _emitterVelocity = savedVelocity;
                }
            }
            LayRibbonNode(state, slot, formation, exhaust, streamSpeed, baseRadius,
                startRadius, density, air, lifetime, wakeSpread, profile, support);
            return;
        }

        // The impact transition lays contiguous puffs along its ACTUAL
        // displacement, so a small anchor offset adds only a tiny start element,
        // then the strand resumes at the formation.
        if (transitionedFromImpact)
        {
            double transitionDistance = (formation - state.LastPosition).Length;
            // One transition puff every max(0.22 m, 0.55 radius). At most 32 are spawned, and
            // fewer if the frame budget runs short.
            double anchorSpacing = Math.Max(0.22, baseRadius * 0.55);
            int anchors = Math.Max(1, (int)Math.Ceiling(transitionDistance / anchorSpacing));
            int granted = TakeSpawnBudget(Math.Min(anchors, MaxTransitionSpawn));
            var travelledTransition = formation - state.LastPosition;
            for (int anchor = 1; anchor <= granted; anchor++)
            {
                double phase = anchor / (double)granted;
                SpawnPuff(state.LastPosition + travelledTransition * phase,
                    exhaust, vesselVelocity,
                    baseRadius * Mathf.Lerp(1.45f, 1f, (float)phase),
                    density * Mathf.Lerp(FaintShare, 1f, (float)phase), air, profile,
                    1f, null, support);
            }
            state.LastPosition = formation;
            state.NodeTimer = 0;
            LayRibbonNode(state, slot, formation, exhaust, streamSpeed, baseRadius,
                startRadius, density, air, lifetime, wakeSpread, profile, support);
            return;
        }

        state.NodeTimer += Math.Max(0f, delta);
        double travel = (formation - state.LastPosition).Length;
        bool due;
        if (moving)
        {
            // Node spacing spreads the ribbon's nodes over one lifetime of travel. It is at least
            // 0.7 radius, at most 8 radii, and held to 0.3-400 m.
            double spacing = Math.Clamp(
                Math.Max(baseRadius * 0.7, Math.Min(vesselSpeed * lifetime / (_ribbons.NodesPerRibbon * 0.85), baseRadius * MaxPitchRadii)),
                0.3, 400.0);
            // Sideways drift of more than 0.35 radius from the last lay direction forces a node,
            // so bends stay sampled.
            bool offPath = Math.Abs(state.LayDirection.Cross(formation - state.LastPosition))
                > baseRadius * OffPathLayRadii;
            due = travel >= spacing || offPath || !_ribbons.TryNewest(slot, out _, out _);
        }
        else
        {
            double spacing = Math.Clamp(baseRadius * 0.8 / Math.Max(streamSpeed, 0.5), UpdateStepSeconds, 0.25);
            due = state.NodeTimer >= spacing || exhaustMoved || travel >= baseRadius * 0.8;
        }
        if (due && TakeSpawnBudget(1) > 0)
        {
            if (moving && travel > 1e-6) state.LayDirection = (formation - state.LastPosition) / travel;
            // Along counts billow cells. One cell is 2.2 base radii of travel.
            state.Along += (float)((moving ? travel : Math.Max(travel, streamSpeed * state.NodeTimer))
                                   / (BillowCellWidths * baseRadius));
            state.LastPosition = formation;
            state.NodeTimer = 0;
            LayRibbonNode(state, slot, formation, exhaust, streamSpeed, baseRadius,
                startRadius, density, air, lifetime, wakeSpread, profile, support);
        }

        // No visible nozzle anchor, no centre bloom, and no ground decal: the
        // oldest translucent visual cross-section remains fixed while the
        // interoutlet gaps are the same fixed distance within each node batch.
        // Own-column only: no cross-column anchor, no continuous trajectory.
        float timePhase = state.Along + (float)((moving ? (formation - state.LastPosition).Length : streamSpeed * state.NodeTimer)
            / (BillowCellWidths * baseRadius));
        var flight = exhaust;
        double inside = baseRadius * HeadInsideFlameRadii;
        // The head sits 0.4 radius back inside the flame.
        Vec2D headAnchor = formation - flight * inside;
        // Hidden realistic gas keeps a named head but not a special buoyant
        // segment: compensating the wake direction would lift or reshape the
        // visible core even though its ordinary vertices obey the same wake.
        // Its growing support span covers the first gap without changing that expansion.
        _ribbons.SetHead(slot, ToLocal(headAnchor), (float)startRadius,
            Mathf.Clamp(profile.RibbonOpacity * density / profile.Density, 0f, 1f), timePhase, frame,
            headFadeWidths);
    }

    // A stream trail is a SEQUENCE OF DISCRETE PUFFS, never a one-piece ribbon. The
    // visible continuity comes from feeding puffs while the emitter moves; once it is
    // still they expand, grow billow structure, thin and fade - nothing is stitched.
    void SubmitStreamPuffs(EmitterState state, bool continuous,
        bool transitionedFromImpact, Vec2D formation, Vec2D exhaust,
        Vec2D vesselVelocity, float streamSpeed, double baseRadius, double startRadius,
        float density, float air, float lifetime, bool directionChanged, SmokeProfile profile, float delta,
        Support? support)
    {
        Vec2D travelled = formation - state.LastFormation;
        state.LastFormation = formation;
        // A discontinuous column or a jump beyond 40 m only records the position. No puffs are
        // spread across the gap.
        if (!continuous || travelled.Length > JumpMinMetres)
        {
            state.HasPosition = true;
            state.LastPosition = formation;
            state.EmitAccumulator = 0;
            return;
        }

        if (transitionedFromImpact)
        {
            double transitionDistance = (formation - state.LastPosition).Length;
            double anchorSpacing = Math.Max(0.22, baseRadius * 0.55);
            int anchors = Math.Max(1, (int)Math.Ceiling(transitionDistance / anchorSpacing));
            int transitionGranted = TakeSpawnBudget(Math.Min(anchors, MaxTransitionSpawn));
            var travelledTransition = formation - state.LastPosition;
            for (int anchor = 1; anchor <= transitionGranted; anchor++)
            {
                double phase = anchor / (double)transitionGranted;
                SpawnPuff(state.LastPosition + travelledTransition * phase,
                    exhaust, vesselVelocity,
                    baseRadius * Mathf.Lerp(1.45f, 1f, (float)phase),
                    density * Mathf.Lerp(0.30f, 1f, (float)phase), air, profile,
                    1f, null, support);
            }
            state.LastPosition = formation;
            return;
        }

        // Cap the feed so bounded puff capacity spans the trail: a billow lifetime of
        // feed at once, and no fewer than six fresh puffs per second.
        double liveBudget = _puffs.Length * 0.85 / FreeEmitterCount();
        // The feed rate is at least 6/s. Its ceiling is the live share divided by the lifetime,
        // with lifetime held to 1-8 s.
        double feedRate = Math.Clamp(streamSpeed / Math.Max(0.1, startRadius * 0.7),
            6.0, Math.Max(6.0, liveBudget / Math.Min(Math.Max(1.0, lifetime), 8.0)));
        state.EmitAccumulator += (float)(Math.Max(0f, delta) * feedRate);

        // The fractional remainder carries over to later calls.
        int given = (int)Math.Floor(state.EmitAccumulator);
        if (given > 0) state.EmitAccumulator -= given;

        // A direction change asks for at least one puff. Any request is capped at 10 and at the
        // remaining frame budget.
        int granted = TakeSpawnBudget(Math.Min(Math.Max(given, directionChanged ? 1 : 0),
            MaxSpawnPerSubmit));
        if (granted <= 0) return;

        double lag = streamSpeed / feedRate;
        // Spacing is held to 2-5. It is also the puff's stretch multiplier.
        float spacing = (float)Math.Clamp(BillowCellWidths * lag / (1.665 * startRadius), 2.0, 5.0);
        Vec2D slide = exhaust * (0.45 * startRadius * 1.85 * spacing * 0.8 - 0.8 * startRadius);
        for (int series = 1; series <= granted; series++)
        {
            double advance = series / (double)granted;
            // Puffs are spread back along this call's travel, so a fast emitter leaves an even row
            // rather than a clump.
            Vec2D position = formation + slide - travelled * (1 - advance);
            int existing = _puffCount;
            SpawnPuff(position, exhaust, vesselVelocity,
                startRadius,
                density, air, profile, spacing,
                spacing > 1.02f ? exhaust : null, support, baseRadius);
            if (_puffCount > existing || _puffCount == _puffs.Length)
                _puffs[_puffCount - 1].DriftVelocity += new Vector2(
                    (float)exhaust.X, (float)exhaust.Y) * (StreamResidualSpeed * MathF.Sqrt(_streamBoost));
        }

        state.LastPosition = formation;
    }

    void LayRibbonNode(EmitterState state, int slot,
        Vec2D formation, Vec2D exhaust, float streamSpeed,
        double baseRadius, double startRadius, float density, float air, float lifetime,
        float wakeSpread, SmokeProfile profile, Support? support)
    {
        var flow = new Vector2((float)exhaust.X, (float)exhaust.Y);
        // Outward is the direction from the world origin to this point.
        var outward = formation.Normalized();
        var outwardVector = new Vector2((float)outward.X, (float)outward.Y);
        // The creation nozzle's measured rate owns this scale for its column,
        // however soon the column later absorbs different-speed bends.
        float growSeconds = (float)Math.Clamp(
            RibbonGrowDiameters * 2.0 * startRadius / Math.Max(state.MeasuredSpeed, 1.0),
            0.05, RibbonGrowSeconds);
        var node = new EngineSmokeRibbons.Node
        {
            Position = ToLocal(formation),
            Velocity = flow * streamSpeed + (_emitterVelocity - flow * _emitterVelocity.Dot(flow)),
            Drift = WindAt(formation, air, MathF.Sin(state.Along * 0.035f + slot * 1.7f)),
            Outward = outwardVector,
            Lifetime = lifetime,
            Radius = (float)startRadius,
            InitialRadius = (float)startRadius,
            MassRadius = (float)baseRadius,
            Growth = profile.GrowthMetresPerSecond * 0.65f * (1f + MobileCoverageBudget * (1f - air)),
            Density = Mathf.Clamp(profile.RibbonOpacity * density / profile.Density, 0f, 1f),
            Along = state.Along,
            WakeSpread = wakeSpread,
            GrowSeconds = growSeconds,
            GrowRate = (float)(baseRadius - startRadius) / growSeconds,
            // Seeds everywhere the dedicated advect-only channel does not.
            Buoyancy = JetSpreadPerMetre,
        };
        if (support is Support supported)
        {
            node.SupportVelocity = new Vector2((float)supported.SurfaceVelocity.X, (float)supported.SurfaceVelocity.Y);
            node.SupportPoint = BackdatedSupport(ToLocal(supported.Point), node.SupportVelocity);
            node.SupportNormal = new Vector2((float)supported.Normal.X, (float)supported.Normal.Y);
            // A non-finite half-width becomes +∞, so the surface has no edge.
            node.SupportHalfWidth = double.IsFinite(supported.HalfWidth)
                ? (float)supported.HalfWidth : float.PositiveInfinity;
            node.SupportSeconds = Mathf.Lerp(1.8f, 2.6f, air);
        }
        _ribbons.Add(slot, in node);
    }


    Vector2 ToLocal(Vec2D world)
    {
        var local = world - _anchorWorld;
        return new Vector2((float)local.X, (float)local.Y);
    }

    /// <summary>True simulation time since the last advance, not the last
    /// _Process callback: render can draw several frames inside one fixed
    /// step, and a callback-relative offset would double-rewind those frames.</summary>
    Vector2 BackdatedSupport(Vector2 point, Vector2 velocity)
    {
        // Counts the time since the last fixed step, including this frame's delta if _Process has
        // not yet accumulated it. Capped at 0.12 s.
        double elapsed = _updateAccumulator;
        if (_accumulatedFrame != Godot.Engine.GetProcessFrames())
            elapsed += Math.Min(GetProcessDeltaTime(), MaxUpdateSeconds) * VisualClock.TimeScale;
        // The point is moved back by velocity × elapsed, so the pending AdvancePuffs step carries
        // it forward to where the surface is now.
        return point - velocity * (float)Math.Min(elapsed, MaxUpdateSeconds);
    }

    static Vector2 WindAt(Vec2D world, float air, float side)
    {
        var wind = AtmosphericEffectWind.At(world, air, side);
        return new Vector2((float)wind.X, (float)wind.Y);
    }

    public void SubmitImpactEmitter(string vesselId, string primaryId, string emitterId,
        Vec2D impactWorld, Vec2D exhaustWorld, Vec2D surfaceNormal, Vec2D surfaceVelocity,
        double surfaceHalfWidth, PlumeImpingement.SurfaceKind surfaceKind,
        double plumeWidth, double thrustNewtons, FuelType fuel, float throttle,
        float atmosphere, float delta, float smoke = 1f)
    {
        if (!EnabledNow || throttle <= 0.01f) return;
        if (!AdmitFrame(primaryId)) return;

        var profile = SmokeProfile.For(fuel).Scaled(smoke);
        if (profile.Density <= 0f) return;

        var outward = exhaustWorld.Normalized();
        var normal = surfaceNormal.Normalized();
        if (outward.LengthSquared < 1e-8 || normal.LengthSquared < 1e-8) return;

        // Unlike the jet path there is no atmosphere gate. Each surface kind's base term keeps
        // some impact smoke in vacuum.
        float thin = MathF.Sqrt(Mathf.Clamp(atmosphere, 0f, 1f));
        float density = profile.Density * surfaceKind switch
        {
            PlumeImpingement.SurfaceKind.Terrain => 0.55f + MaxSkyLean * thin,
            PlumeImpingement.SurfaceKind.Water => 0.18f + 0.82f * thin,
            PlumeImpingement.SurfaceKind.Vessel => 0.22f + 0.5f * thin,
            PlumeImpingement.SurfaceKind.Structure => 0.32f + 0.68f * thin,
            _ => thin
        } * Mathf.Lerp(0.55f, 1f, Mathf.Clamp(throttle, 0f, 1f));
        if (density < 0.025f) return;

        double thrustDiameter = Math.Sqrt(Math.Max(0, thrustNewtons) / 1000000.0);
        // Impact radius is held to 0.5-7.6 m.
        double baseRadius = Math.Clamp(plumeWidth * 1.1 + thrustDiameter * 0.5, 0.5, 7.6);
        if (!TryAnchor(vesselId, impactWorld)) return;

        ulong frame = TrailFrame();
        var state = EmitterFor(vesselId, emitterId, impactWorld, frame, out bool repeated);
        if (repeated) return;
        bool continuous = state.HasPosition && frame <= state.LastFrame + 2;
        state.LastFrame = frame;
        state.LastPosition = impactWorld;
        state.LastFormation = impactWorld;
        state.LastExhaust = outward;
        state.HasPosition = true;
        state.WasImpact = true;

        float compression = (float)Math.Clamp(thrustDiameter * Math.Sqrt(throttle), 0.25, 2.2);
        // Emission rate example: density 1 and compression 1 give 6.8 × 1.04 ≈ 7.1 puffs/s. With 4
        // simultaneous impacts (ImpactShare 0.5) this drops to ≈ 3.5 puffs/s.
        state.EmitAccumulator += Math.Max(0f, delta)
            * (3.4f + 3.4f * density)
            * Mathf.Clamp(0.72f + compression * 0.32f, 0.8f, 1.45f)
            * ImpactShare()
            * _coverageScale;
        int granted = Math.Min((int)Math.Floor(state.EmitAccumulator), MaxSpawnPerSubmit);
        // A fresh impact with full coverage headroom always contributes at least one puff.
        if (!continuous && _coverageScale >= 1f) granted = Math.Max(granted, 1);
        granted = TakeSpawnBudget(granted);
        if (granted <= 0) return;
        // Only granted puffs are charged. The accumulator never goes negative.
        state.EmitAccumulator = Math.Max(0f, state.EmitAccumulator - granted);
        for (int i = 0; i < granted; i++)
            SpawnImpactPuff(impactWorld, outward, normal, surfaceVelocity, surfaceHalfWidth, surfaceKind,
                baseRadius, compression, density, thin, profile);
    }

    /// <summary>
    /// A body other than the active vessel's primary is refused. A new primary clears everything
    /// first.
    /// </summary>
    bool AdmitFrame(string primaryId)
    {
        Vessel active = ActiveVesselGetter?.Invoke();
        if (active != null && active.PrimaryBody.Id != primaryId) return false;
        if (_primaryId != primaryId)
        {
            Clear();
            _primaryId = primaryId;
        }
        return true;
    }

    /// <summary>
    /// Puffs are stored as float offsets from the anchor. Moving the anchor therefore clears them,
    /// and nearby points reuse the anchor.
    /// </summary>
    bool TryAnchor(string vesselId, Vec2D point)
    {
        // Distance alone cannot identify a vessel teleport. An inactive
        // emitter x250km from a world frame originally anchored at a distant
        // active vessel would otherwise submit one-frame billow from there.
        if (_hasAnchor && (point - _anchorWorld).Length <= AnchorResetDistanceMetres) return true;
        Vessel active = ActiveVesselGetter?.Invoke();
        // A vessel other than the active one may not re-anchor if it is over 250 km from the world
        // origin. It also may not re-anchor while the current anchor is still within 250 km of the
        // origin.
        if (active != null && active.Id != vesselId && WorldOriginGetter != null)
        {
            Vec2D frameDistance = point - WorldOriginGetter();
            if (frameDistance.Length > AnchorResetDistanceMetres) return false;
            if (_hasAnchor)
            {
                Vec2D frameAnchor = _anchorWorld - WorldOriginGetter();
                if (frameAnchor.Length <= AnchorResetDistanceMetres) return false;
            }
        }
        ClearPuffsOnly();
        _anchorWorld = point;
        _hasAnchor = true;
        return true;
    }

    EmitterState EmitterFor(string vesselId, string emitterId, Vec2D formation,
        ulong frame, out bool repeated)
    {
        var key = (vesselId, emitterId);
        repeated = false;
        EmitterState state;
        if (_emitters.TryGetValue(key, out state))
        {
            // Only one submission per emitter per trail frame is accepted. A gap of more than 2
            // frames forgets the previous cluster leader.
            repeated = state.SeenFrame == frame;
            if (state.SeenFrame + 2 < frame) state.PreviousLeader = -1;
        }
        else
        {
            // A jettison or landing changes the vessel id while the same nozzle
            // continues emission. A nearby stale same-emitter state adopts the
            // released flame's identity and head so displaced history stitches.
            // A nearby different nozzle remains an independent column.
            foreach (var pair in _emitters)
            {
                var candidate = pair.Value;
                // A state is adopted only if it has the same emitter id and a position, emitted
                // one or two frames ago (not this frame), and lies within 40 m.
                if (pair.Key.Emitter != emitterId || !candidate.HasPosition
                    || candidate.LastFrame >= frame || candidate.LastFrame + 2 < frame
                    || (candidate.LastFormation - formation).Length > JumpMinMetres) continue;
                _emitters.Remove(pair.Key);
                state = candidate;
                break;
            }
            // New identities increase monotonically. FlushEmitters passes them to the clustering
            // as stable outlet ids.
            state ??= new EmitterState { Identity = _nextEmitterIdentity++ };
            _emitters[key] = state;
        }
        state.SeenFrame = frame;
        return state;
    }

    public void Clear()
    {
        ClearPuffsOnly();
        _emitters.Clear();
        _primaryId = null;
        _hasAnchor = false;
        Position = Vector2.Zero;
    }

    /// <summary>
    /// Emitter states survive, so a restarting nozzle keeps its identity.
    /// </summary>
    void ClearPuffsOnly()
    {
        _submissions.Clear();
        _lastColumnCount = _lastOutletCount = 0;
        _puffCount = 0;
        _uploadedCount = 0;
        if (_multiMesh != null) _multiMesh.VisibleInstanceCount = 0;
        if (_groundMesh != null) _groundMesh.VisibleInstanceCount = 0;
        _ribbons?.Clear();
        // Ribbons were cleared, so every surviving state must reacquire a slot.
        foreach (var pair in _emitters) pair.Value.Ribbon = -1;
        Visible = false;
    }


    void SpawnPuff(Vec2D worldPosition, Vec2D exhaust, Vec2D vesselVelocity,
        double baseRadius, float density, float air, SmokeProfile profile,
        float initialStretchMultiplier = 1f, Vec2D? stretchAxis = null,
        Support? support = null, double jetRadius = 0.0)
    {
        if (_puffs.Length == 0 || !_hasAnchor) return;

        // When full, the oldest eighth is dropped in one copy (896 slots frees 112). Array.Copy
        // handles the overlapping source and destination.
        if (_puffCount == _puffs.Length)
        {
            // Stream feed sized the budget to its maximum safe live population. Only an
            // impact burst can reach this; evict its oldest eighth to stay O(n) cheap.
            int shift = Math.Max(1, _puffs.Length / 8);
            Array.Copy(_puffs, shift, _puffs, 0, _puffs.Length - shift);
            _puffCount -= shift;
        }

        float seed = NextFloat();
        float windFactor = NextFloat() * 2.0f - 1.0f;

        float size = (float)baseRadius * Mathf.Lerp(0.78f, 1.22f, NextFloat());

        // Puffs remain in world space: launched jets keep their absolute downward
        // order as the vessel rises, while the rocket body is drawn above them.
        var vel = new Vector2((float)exhaust.X, (float)exhaust.Y);
        var stretch = stretchAxis ?? exhaust;
        var stretchVector = new Vector2((float)stretch.X, (float)stretch.Y);
        var side = new Vector2(-vel.Y, vel.X);
        var initialWorld = worldPosition - _anchorWorld;
        // The first formed billow can be inflated for shape, but it may not
        // also become a stepout jet. Transverse spread is capped accordingly.
        float stretchFactor = 1f / Math.Max(1f, initialStretchMultiplier);
        // Lateral scatter is size × 0.12 × windFactor, divided by the stretch multiplier, so
        // stretched puffs scatter less.
        var startPos = new Vector2((float)initialWorld.X, (float)initialWorld.Y)
                     + side * windFactor * size * JetSpreadPerMetre * stretchFactor;

        // Stream billows travel as advection with per-puff jitter.
        float speed = Mathf.Lerp(7.0f, 18.0f, air) * _streamBoost;
        var streamVel = vel * speed;

        var outwardWorld = worldPosition.Normalized();
        var outward = new Vector2((float)outwardWorld.X, (float)outwardWorld.Y);

        // GPU ages each puff cell against its own jittered lifetime.
        float lifetime = profile.LifetimeSeconds
                       * Mathf.Lerp(0.42f, 1.0f, air)
                       * Mathf.Lerp(0.65f, ImpactWallJetSpread, NextFloat());

        // No split times: every axis jitters over its own range and grows at
        // its own rate, and few cells stay still - the billow tumbles rather
        // than waltzes.
        float growth = profile.GrowthMetresPerSecond * Mathf.Lerp(0.48f, 0.82f, NextFloat())
                     * (1f + MobileCoverageBudget * (1f - air));

        // The puff's long axis follows its stretch axis, with a small jitter.
        float rotation = (float)Mathf.Atan2(stretchVector.Y, stretchVector.X) - Mathf.Pi / 2.0f
                       + (NextFloat() * 2.0f - 1.0f) * 0.08f * stretchFactor;
        float swirl = (NextFloat() * 2.0f - 1.0f) * 0.045f;

        // Cloud aspect varies around modest lift-off horizontal elongation.
        float aspect = Mathf.Lerp(0.82f, 1.2f, NextFloat());

        _puffs[_puffCount++] = new Puff
        {
            Position = startPos,
            Velocity = streamVel,
            DriftVelocity = WindAt(worldPosition, air, windFactor),
            Outward = outward,
            Age = 0,
            Lifetime = lifetime,
            Radius = size,
            InitialRadius = size,
            Growth = growth,
            Rotation = rotation,
            AngularVelocity = swirl,
            Aspect = aspect,
            Density =
                Mathf.Clamp(
                    density * Mathf.Lerp(0.78f, 1.12f, NextFloat())
                    / MathF.Pow(Math.Max(1f, initialStretchMultiplier), FaintShare),
                    0f, 1f),
            Seed = seed,
            Tint = profile.Tint,
            InitialStretch = 1.85f * initialStretchMultiplier,
            Buoyancy = JetSpreadPerMetre,
            TimeSpread = 0f,
            JetDrag = JetDragMetres / MathF.Max(1f, jetRadius > 0.0 ? (float)jetRadius : size),
            DragPerSecond = 0.72f,
            Turbulence = Mathf.Lerp(0.18f, 1.15f, air) * Mathf.Lerp(0.72f, 1.28f, NextFloat())
        };
        if (support is Support usable)
        {
            ref var settled = ref _puffs[_puffCount - 1];
            var normal = new Vector2((float)usable.Normal.X, (float)usable.Normal.Y);
            settled.SupportVelocity = new Vector2((float)usable.SurfaceVelocity.X, (float)usable.SurfaceVelocity.Y);
            settled.SupportPoint = BackdatedSupport(ToLocal(usable.Point), settled.SupportVelocity);
            settled.SupportNormal = normal;
            // Tangent is the normal turned a quarter turn. AdvancePuffs measures half-width along
            // it.
            settled.SupportTangent = new Vector2(-normal.Y, normal.X);
            settled.SupportHalfWidth = double.IsFinite(usable.HalfWidth)
                ? (float)usable.HalfWidth : float.PositiveInfinity;
            settled.SupportSeconds = Mathf.Lerp(1.8f, 2.6f, air);
        }
    }

    void SpawnImpactPuff(Vec2D impactWorld, Vec2D exhaust,
        Vec2D surfaceNormal, Vec2D surfaceVelocity, double surfaceHalfWidth, PlumeImpingement.SurfaceKind surfaceKind,
        double baseRadius, float impactStrength, float density, float air, SmokeProfile profile)
    {
        if (_puffs.Length == 0 || !_hasAnchor) return;

        if (_puffCount == _puffs.Length)
        {
            // A stream feed sized the budget to its maximum safe live population. Only an
            // impact burst can reach this; evict its oldest eighth to stay O(n) cheap.
            int shift = Math.Max(1, _puffs.Length / 8);
            Array.Copy(_puffs, shift, _puffs, 0, _puffs.Length - shift);
            _puffCount -= shift;
        }

        var normal = new Vector2((float)surfaceNormal.X, (float)surfaceNormal.Y);
        var tangent = new Vector2(-normal.Y, normal.X);
        var outward = new Vector2((float)exhaust.X, (float)exhaust.Y);

        // The component already projected the off-axis deflection field to this surface.
        float towardPositiveTangent = Mathf.Clamp(outward.Dot(tangent), -1f, 1f);
        // The spray side is biased toward where the exhaust points along the surface. The
        // probability is held to 0.12-0.88, so both sides always get some.
        float side = NextFloat()
                   < Mathf.Clamp(0.5f + towardPositiveTangent * FaintShare, JetSpreadPerMetre, 0.88f) ? 1f : -1f;
        // About 15% of impact puffs settle. Settled puffs slide slowly and rise faster, and the
        // rest run along the surface.
        bool settled = NextFloat() < LandingSettleSeconds;
        float wallSpeed = settled
            ? Mathf.Lerp(FaintShare, 2.0f, NextFloat())
            : Mathf.Lerp(6.0f, 13.5f, NextFloat()) * 1.32f * ImpactWallJetSpread
              * Mathf.Lerp(0.72f, 1.18f, impactStrength / 2.2f);
        float liftSpeed = settled
            ? Mathf.Lerp(5.0f, 10.5f, NextFloat()) * Mathf.Lerp(0.65f, 1.15f, air)
            : Mathf.Lerp(0.8f, 3.2f, NextFloat()) * Mathf.Lerp(0.55f, JetSpreadGain, air);

        // Impact puffs start 1.5 × base radius, jittered 0.88-1.48.
        float size = (float)baseRadius * ImpactCloudScale * Mathf.Lerp(0.88f, 1.48f, NextFloat());
        var local = impactWorld - _anchorWorld;
        var surfacePosition = new Vector2((float)local.X, (float)local.Y);
        var surfaceMotion = new Vector2((float)surfaceVelocity.X, (float)surfaceVelocity.Y);
        var position = surfacePosition
                     + normal * size * Mathf.Lerp(0.18f, 0.42f, NextFloat())
                     + tangent * side * size * NextFloat() * RecycleFadeShare;
        var velocity = tangent * side * wallSpeed + normal * liftSpeed;
        var drift = tangent * side * wallSpeed * 0.18f
                  + normal * Mathf.Lerp(0f, 1.65f, air);
        Color impactTint = surfaceKind switch
        {
            PlumeImpingement.SurfaceKind.Water =>
                profile.Tint.Lerp(new Color(0.9f, 0.96f, 1.0f, profile.Tint.A), 0.55f),
            PlumeImpingement.SurfaceKind.Terrain =>
                profile.Tint.Lerp(new Color(0.79f, 0.73f, 0.62f, profile.Tint.A), 0.18f),
            PlumeImpingement.SurfaceKind.Vessel =>
                profile.Tint.Lerp(new Color(0.72f, 0.73f, 0.75f, profile.Tint.A), 0.28f),
            _ => profile.Tint
        };
        float contactEnergy = surfaceKind switch
        {
            PlumeImpingement.SurfaceKind.Water => 0.34f + air * 0.46f,
            PlumeImpingement.SurfaceKind.Vessel => 0.28f + air * 0.40f,
            _ => FaintShare + air * 0.48f
        };

        _puffs[_puffCount++] = new Puff
        {
            Position = position,
            Velocity = velocity,
            DriftVelocity = drift,
            Outward = normal,
            Age = 0,
            Lifetime = profile.LifetimeSeconds * contactEnergy
                     * Mathf.Lerp(0.82f, 1.16f, NextFloat()),
            Radius = size,
            InitialRadius = size,
            Growth = profile.GrowthMetresPerSecond * Mathf.Lerp(1.3f, 2.0f, NextFloat()),
            Rotation = (float)Mathf.Atan2(velocity.Y, velocity.X) - Mathf.Pi / 2.0f,
            AngularVelocity = (NextFloat() * 2.0f - 1.0f) * 0.11f,
            Aspect = Mathf.Lerp(0.88f, 1.24f, NextFloat()),
            Density = Mathf.Clamp(density * Mathf.Lerp(0.82f, 1.18f, NextFloat()), 0f, 1f),
            Seed = NextFloat(),
            Tint = impactTint,
            InitialStretch = settled ? 1.22f : 1.48f,
            Buoyancy = Mathf.Lerp(0f, 0.62f, air),
            DragPerSecond = Mathf.Lerp(0.12f, 1.05f, air),
            Turbulence = Mathf.Lerp(0.12f, 1.55f, air) * Mathf.Lerp(0.75f, ImpactWallJetSpread, NextFloat()),
            // First advance relates the anchored surface point back to this
            // event's visual time, even when two fixed steps run in one frame.
            SupportPoint = BackdatedSupport(surfacePosition, surfaceMotion),
            SupportNormal = normal,
            SupportTangent = tangent,
            SupportVelocity = surfaceMotion,
            SupportHalfWidth = double.IsFinite(surfaceHalfWidth)
                ? (float)surfaceHalfWidth : float.PositiveInfinity,
            SupportSeconds = Mathf.Lerp(MobileCoverageBudget, 3f, air),
            Impact = true
        };
    }

    void AdvancePuffs(float delta)
    {
        int write = 0;
        // Zooming out past one-metre cells should slow clouds, not pop whole layers.
        float time = Mathf.Lerp(2.5f, 1.0f, _coverageScale) * Mathf.Clamp(_coverageRatio / 1.4f, 1f, 4f);
        if (_ribbons != null)
        {
            ulong frame = TrailFrame();
            foreach (var pair in _emitters)
            {
                var state = pair.Value;
                // After 90 frames without emission the ribbon slot goes back to the pool, but the
                // emitter state stays. After 90 frames unseen, the state itself is removed.
                if (state.Ribbon >= 0 && frame > state.LastFrame + RibbonReleaseFrames)
                {
                    // Release only the streak, keeping the emitter identity: a
                    // nozzle that starts flaming again may continue this trail.
                    _ribbons.Release(state.Ribbon);
                    state.Ribbon = -1;
                }
                if (frame > state.SeenFrame + RibbonReleaseFrames) _staleEmitters.Add(pair.Key);
            }
            foreach (var key in _staleEmitters) _emitters.Remove(key);
            _staleEmitters.Clear();
            _ribbons.Advance(delta, time);
        }
        for (int i = 0; i < _puffCount; i++)
        {
            ref var puff = ref _puffs[i];
            puff.Age += delta * time;
            if (puff.Age >= puff.Lifetime) continue;

            // Narrow calibrated streaks instead of a translucent stream envelope.
            // Faint gas stops feeding, ages, rises, dilutes and vanishes quickly.
            float life = puff.Age / puff.Lifetime;
            // Impact smoke keeps its long surface-spread lifetime. Jet puffs
            // couple to the advected exhaust through their own drag.
            float drag = puff.Impact
                ? puff.DragPerSecond
                : puff.DragPerSecond * FaintShare
                  + puff.JetDrag * (puff.Velocity - puff.DriftVelocity).Length();
            // 1 - exp(-drag·dt) keeps the pull toward drift velocity independent of step length.
            // Jet drag also grows with relative speed through JetDrag.
            float release = 1f - MathF.Exp(-drag * delta);
            puff.Velocity = puff.Velocity.Lerp(puff.DriftVelocity, release);

            // Hot gas loses buoyancy as it mixes; the rising term never overtakes
            // the residual exhaust momentum.
            puff.Velocity += puff.Outward * (puff.Buoyancy * (1f - life) * delta);

            // One shared phase-drift field. The shader turns it into phase-weighted,
            // twist-bounded curl navigation perpendicular to streamdrag, and every
            // honest wake finger sweeps the gas as one connected structure.
            float bend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 1f, life));
            if (bend > 0f && puff.Turbulence > 0f)
            {
                var lateral = new Vector2(-puff.Outward.Y, puff.Outward.X);
                float phase = puff.Age * (0.72f + puff.Seed * 0.86f)
                            + puff.Seed * Mathf.Pi * 2.0f;
                puff.Velocity += lateral * (MathF.Sin(phase) * puff.Turbulence * bend * delta);
            }

            puff.Position += puff.Velocity * delta;

            // The hot trail stays close; the billow is allowed to reach further,
            // older and distort visibly.
            float decay = 1f - life;
            // Growth scales with (1 - life)², so puffs swell early and barely grow near expiry.
            puff.Radius += puff.Growth * decay * decay * delta;
            if (!puff.Impact)
            {
                float advection = (puff.Velocity - puff.DriftVelocity).Length();
                // Jet puffs also widen by 0.12 m per metre they move relative to their drift.
                puff.Radius += JetSpreadPerMetre * advection * delta
                             + puff.InitialRadius * puff.TimeSpread * MathF.Exp(-puff.Age / JetSpreadSeconds)
                             / JetSpreadSeconds * delta;
            }

            // Formed-only support: below the rendered radius it becomes a damped
            // opening rear-ridge shell.
            if (puff.SupportSeconds > 0f && puff.Age < puff.SupportSeconds)
            {
                // The support point moves with the surface, so a puff resting on a moving hull
                // follows it.
                puff.SupportPoint += puff.SupportVelocity * delta;
                var span = puff.Position - puff.SupportPoint;
                // Support only acts within half-width plus radius along the surface, and only
                // while Age < SupportSeconds. An infinite half-width makes the surface unbounded.
                if (Mathf.Abs(span.Dot(puff.SupportTangent)) <= puff.SupportHalfWidth + puff.Radius)
                {
                    float height = span.Dot(puff.SupportNormal);
                    // Impact puffs keep their centre at least half a radius above the surface, and
                    // jet puffs 0.16 radius.
                    float required = puff.Radius * (puff.Impact ? 0.5f : 0.16f);
                    if (height < required)
                    {
                        puff.Position += puff.SupportNormal * (required - height);
                        float normalSpeed = puff.Velocity.Dot(puff.SupportNormal);
                        if (normalSpeed < 0f)
                        {
                            // Only motion into the surface is cancelled. A jet puff turns 70% of
                            // that speed sideways, and its seed picks the side.
                            puff.Velocity -= puff.SupportNormal * normalSpeed;
                            if (!puff.Impact)
                            {
                                // The staggered directions make the opposing
                                // outward rolls explicit instead of emergent.
                                float direction = puff.Seed < .5f ? -1f : 1f;
                                puff.Velocity += puff.SupportTangent
                                    * (direction * -normalSpeed * 0.7f);
                            }
                        }
                        if (!puff.Impact)
                        {
                            // A grounded jet puff relaxes its stretch and turns its
                            // long axis along its motion.
                            float settle = 1f - MathF.Exp(-delta / LandingSettleSeconds);
                            puff.InitialStretch = Mathf.Lerp(
                                puff.InitialStretch > 0f ? puff.InitialStretch : 1.85f,
                                LandedStretch, settle);
                            // The long axis is unoriented. The heading error is wrapped into
                            // [-π/2, π/2), so the puff turns the short way toward its velocity,
                            // and at most a quarter turn.
                            float impactHeading = Mathf.Wrap(
                                MathF.Atan2(puff.Velocity.Y, puff.Velocity.X) - MathF.PI / 2f
                                - puff.Rotation + MathF.PI / 2f,
                                0f, MathF.PI) - MathF.PI / 2f;
                            puff.Rotation += impactHeading * settle;
                        }
                    }
                }
            }

            puff.Rotation += puff.AngularVelocity * delta;

            // In-place compaction keeps survivors in spawn order, which the birth ramp in
            // UploadInstances relies on. Expired puffs are skipped and never copied.
            if (write != i) _puffs[write] = puff;
            write++;
        }
        _puffCount = write;
    }

    void UploadInstances()
    {
        if (_multiMesh == null) return;
        double pixelsPerMetre = PixelsPerMetreGetter?.Invoke() ?? 0.0;
        var viewport = GetViewportRect().Size;
        bool measureCoverage = pixelsPerMetre > 0 && viewport.X > 0 && viewport.Y > 0;
        float halfWidth = measureCoverage ? (float)(viewport.X * 0.5 / pixelsPerMetre) : 0;
        float halfHeight = measureCoverage ? (float)(viewport.Y * 0.5 / pixelsPerMetre) : 0;
        var viewportCenter = -Position;
        float visibleCoverage = 0;
        int surfaceAttached = 0;
        int freeAir = 0;

        for (int i = 0; i < _puffCount; i++)
        {
            var puff = _puffs[i];
            float life = Mathf.Clamp(puff.Age / puff.Lifetime, 0f, 1f);
            // Impact puffs go to the ground batch, and all others to the flight batch. Each batch
            // is packed from index 0 with its own counter.
            float[] destination = puff.Impact ? _groundBuffer : _buffer;
            int written = puff.Impact ? surfaceAttached++ : freeAir++;
            int baseIndex = written * BufferStride;

            // Ellipse radii relative to a reference disc. Initial stretch relaxes on the
            // shared surface clock, with an absolute growth-rate floor so growth fully
            // dilutes the relaxation. The long lift axis presents at consistent angles
            // across a large cloud: it forms one structure rather than a zoo of them.
            float initialStretch = puff.InitialStretch > 0f ? puff.InitialStretch : 1.85f;
            // The stretch relaxes toward 0.94 by life ≈ 0.42 (1/2.4). It is floored by
            // initialStretch × InitialRadius / Radius. Example: 1.85 with the radius doubled gives
            // a floor of 0.925.
            float stretch = MathF.Max(Mathf.Lerp(initialStretch, 0.94f,
                    Mathf.SmoothStep(0f, 1f, life * 2.4f)),
                initialStretch * puff.InitialRadius / MathF.Max(puff.Radius, 0.001f));
            var scale = new Vector2(puff.Radius * puff.Aspect * 1.0f,
                puff.Radius * stretch * 1.0f);
            // Scale × rotation: a Basis(a,0,0 / 0,d,0) rotated by R. Matrix-product order
            // puts the half-twist on the second column, so its visible line looked like an
            // unbuilt shear gradient.
            float cosine = MathF.Cos(puff.Rotation);
            float sine = MathF.Sin(puff.Rotation);
            // Godot's 2D MultiMesh buffer row layout is: basis x.x, y.x, padding, origin.x, then
            // x.y, y.y, padding, origin.y. Slots 8-11 hold the colour and 12-15 the custom data,
            // 16 floats in all.
            destination[baseIndex] = cosine * scale.X;
            destination[baseIndex + 1] = -sine * scale.Y;
            destination[baseIndex + 2] = 0f;
            destination[baseIndex + 3] = puff.Position.X;
            destination[baseIndex + 4] = sine * scale.X;
            destination[baseIndex + 5] = cosine * scale.Y;
            destination[baseIndex + 6] = 0f;
            destination[baseIndex + 7] = puff.Position.Y;
            if (measureCoverage)
            {
                // Conservative disc-area * screen-area/4R^2: stretch and
                // rotation preserve the 2x2, so half the larger extent deliberately over-counts.
                float extent = MathF.Max(scale.X, scale.Y);
                var relative = puff.Position - viewportCenter;
                // Clip a square of half-size extent around the puff to the viewport. The ellipse
                // area π·sx·sy is then scaled by the visible fraction of that square. A fully
                // visible puff counts its whole ellipse.
                float coveredX = MathF.Min(relative.X + extent, halfWidth)
                               - MathF.Max(relative.X - extent, -halfWidth);
                float coveredY = MathF.Min(relative.Y + extent, halfHeight)
                               - MathF.Max(relative.Y - extent, -halfHeight);
                if (coveredX > 0 && coveredY > 0)
                    visibleCoverage += Mathf.Pi * scale.X * scale.Y
                                       * (coveredX * coveredY / (4f * extent * extent));
            }

            // Per-puff tint.
            destination[baseIndex + 8] = puff.Tint.R;
            destination[baseIndex + 9] = puff.Tint.G;
            destination[baseIndex + 10] = puff.Tint.B;
            destination[baseIndex + 11] = puff.Tint.A;

            // Custom data: age ramp, identity, density and birth fade.
            //
            // Key the earliest point of the SURVIVING series, not an ordinal
            // slot: the ordinal index deferred the fade past the whole series,
            // so every near-cloned comet begins identically and the hard taper
            // repeats in phase for hundreds of metres - a shader ring. The
            // survivors keep their spawn order (AdvancePuffs compacts in
            // place), so `birth` is monotonically increasing in the puff index.
            float birth = puff.Impact ? 1f
                : Mathf.SmoothStep(0f, 1f, (_puffs.Length - _puffCount + i + 0.5f)
                                   / (_puffs.Length * RecycleFadeShare));
            float widthRatio = puff.InitialRadius / Math.Max(puff.InitialRadius, puff.Radius);
            // Density thins as the puff widens: (initial/current radius)^0.8, never below 0.12.
            // Example: radius doubled gives ≈ 0.57.
            float widthDensity = puff.Impact ? 1f
                : Mathf.Clamp(MathF.Pow(widthRatio, 0.8f), JetSpreadPerMetre, 1f);
            destination[baseIndex + 12] = life;
            destination[baseIndex + 13] = puff.Seed;
            // Jet puffs fade in over their first 0.07 s of age.
            float gasBirth = puff.Impact ? 1f : Mathf.SmoothStep(0f, 1f, puff.Age / StreamBirthSeconds);
            destination[baseIndex + 14] = puff.Density * widthDensity * gasBirth;
            // Impact puffs are always full strength here. Jet puffs carry at most 0.49 of the
            // birth ramp.
            destination[baseIndex + 15] = puff.Impact ? 1f : birth * 0.49f;
        }

        _multiMesh.Buffer = _buffer;
        _multiMesh.VisibleInstanceCount = freeAir;
        _groundMesh.Buffer = _groundBuffer;
        _groundMesh.VisibleInstanceCount = surfaceAttached;
        _uploadedCount = _puffCount;

        // The single source of coverage_scale: the vessel trails take this value,
        // so it must hold a CONSERVATIVE share of the camera.
        if (measureCoverage)
        {
            if (_ribbons != null) visibleCoverage += _ribbons.CoveredArea(viewportCenter, halfWidth, halfHeight);
            // Ratio is smoke area over viewport area, both in square metres. Ribbon area is added
            // first, so the budget covers both kinds of smoke.
            float ratio = visibleCoverage / (4f * halfWidth * halfHeight);
            // Brighter close cells lower coverage budget; zoom-out restores it. A non-authoritative view response,
            // so lowering third-person smoke while the payoff cam frames flame.
            float close = (float)Math.Clamp((pixelsPerMetre - CloseZoomStartPpm)
                / (CloseZoomFullPpm - CloseZoomStartPpm), 0, 1);
            float budget = _coverageBudget * Mathf.Lerp(1f, CloseZoomBudgetShare, close);
            _coverageRatio = ratio / budget;
            // Coverage scale is 1 up to 0.6 of the budget and 0 from 1.4 of it, linear between.
            // Example: ratio/budget 1.0 gives 0.5. SubmitImpactEmitter multiplies its emission
            // rate by this value.
            _coverageScale = Mathf.Clamp((1.4f - ratio / budget) / 0.8f, 0f, 1f);
            PerfProbe.Count("VolumetricPlume.Coverage", ratio);
        }
        else _coverageScale = 1f;
    }

    /// Desktops may spawn a modest truth-cell calibration floor when PPM is
    /// unknown; callers must NOT force one into
    /// mobile: visible contiguous streak there measured a worse cost than the feature is worth.
    int TakeSpawnBudget(int wanted)
    {
        ulong frame = TrailFrame();
        if (frame != _spawnBudgetFrame)
        {
            _spawnBudgetFrame = frame;
            // The budget resets once per trail frame, so it holds while paused.
            _spawnBudgetLeft = _spawnBudgetPerFrame;
        }
        // A negative request returns itself and spends nothing. Callers treat ≤ 0 as nothing
        // granted.
        int granted = Math.Min(wanted, _spawnBudgetLeft);
        _spawnBudgetLeft -= Math.Max(0, granted);
        return granted;
    }

    int FreeEmitterCount()
    {
        ulong frame = TrailFrame();
        if (frame != _freeCountFrame)
        {
            // Calls are counted per frame. Early callers see last frame's total, and a skipped
            // frame resets that total to 0.
            _freeCountLastFrame = frame == _freeCountFrame + 1 ? _freeCountThisFrame : 0;
            _freeCountThisFrame = 0;
            _freeCountFrame = frame;
        }
        _freeCountThisFrame++;
        // Never 0, so callers can divide by it.
        return Math.Max(1, Math.Max(_freeCountLastFrame, _freeCountThisFrame));
    }

    float ImpactShare()
    {
        ulong frame = TrailFrame();
        if (frame != _impactCountFrame)
        {
            _impactCountLastFrame = frame == _impactCountFrame + 1 ? _impactCountThisFrame : 0;
            _impactCountThisFrame = 0;
            _impactCountFrame = frame;
        }
        _impactCountThisFrame++;
        // Same per-frame counting as FreeEmitterCount, applied to impact emitters.
        int imitators = Math.Max(_impactCountLastFrame, _impactCountThisFrame);

        // Emitter-local square-root scaling: simultaneous nozzles spend the same
        // surface energy once rather than adding one full cloud per nozzle.
        return 1f / MathF.Sqrt(Math.Max(1, imitators));
    }

    float NextFloat()
    {
        // Managed xorshift: not a GPU RNG backend, adequate for CPU state seeding.
        uint s = _randomState;
        // Xorshift32 with shifts 13, 17, 5. A non-zero state never becomes zero.
        s ^= s << 13;
        s ^= s >> 17;
        s ^= s << 5;
        _randomState = s;
        // The low 24 bits over 2^24 give [0, 1).
        return (s & 0xFFFFFF) / 16777216f;
    }

    static ArrayMesh _puffMesh;

    /// <summary>Circumscribed octagon: 9 vertices, 8 indexed triangles.</summary>
    static ArrayMesh PuffMesh() => _puffMesh ??= BuildPuffMesh();

    static ArrayMesh BuildPuffMesh()
    {
        // Slightly oversized eight-triangle disc, gently stretched per puff so the
        // big billow is not a neat regular polygon. UVs are what lets the simulation-foundry
        // inscribed area−coverage calibration stay truthful for this exact vertex set.
        var plane = new QuadMesh { Size = new Vector2(2f, 2f) };
        var arrays = plane.GetMeshArrays();
        var quad = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
        var quadUv = (Vector2[])arrays[(int)Mesh.ArrayType.TexUV];

        // The rotated local charts differ from the square's UVs, so the
        // affine image of each vertex is solved once instead of guessed.
        var origin = new Vector2(quad[0].X, quad[0].Y);
        var edge1 = new Vector2(quad[1].X, quad[1].Y) - origin;
        var edge2 = new Vector2(quad[2].X, quad[2].Y) - origin;
        float det = edge1.X * edge2.Y - edge1.Y * edge2.X;
        // Solves the affine map from the quad's first three corners with Cramer's rule. Any point
        // then gets the UV the quad would give it, and the centre maps to the middle.
        Vector2 UvAt(Vector2 r)
        {
            var d = r - origin;
            float alpha = (d.X * edge2.Y - d.Y * edge2.X) / det;
            float beta = (edge1.X * d.Y - edge1.Y * d.X) / det;
            return quadUv[0] + (quadUv[1] - quadUv[0]) * alpha
                             + (quadUv[2] - quadUv[0]) * beta;
        }

        // CIRCUMSCRIBED rather than inscribed: the drawn octagon then contains the
        // mesh disc the calibration measured, so the channel splitter never
        // under-counts the silhouette it is matching against.
        float radius = 1f / Mathf.Cos(Mathf.Pi / 8f);
        var verts = new Vector3[9];
        var uvs = new Vector2[9];
        verts[0] = Vector3.Zero;
        uvs[0] = UvAt(Vector2.Zero);
        for (int i = 0; i < 8; i++)
        {
            // The π/8 offset places flat edges facing the axes.
            float angle = Mathf.Pi / 8f + i * Mathf.Tau / 8f;
            var v = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            verts[i + 1] = new Vector3(v.X, v.Y, 0f);
            uvs[i + 1] = UvAt(v);
        }
        var indices = new int[24];
        for (int i = 0; i < 8; i++)
        {
            indices[i * 3]     = 0;
            indices[i * 3 + 1] = i + 1;
            // Triangle fan around vertex 0. The last triangle wraps back to vertex 1.
            indices[i * 3 + 2] = (i + 1) % 8 + 1;
        }

        var meshArrays = new Godot.Collections.Array();
        meshArrays.Resize((int)Mesh.ArrayType.Max);
        meshArrays[(int)Mesh.ArrayType.Vertex] = verts;
        meshArrays[(int)Mesh.ArrayType.TexUV] = uvs;
        meshArrays[(int)Mesh.ArrayType.Index] = indices;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, meshArrays);
        return mesh;
    }

    struct Puff
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 DriftVelocity;
        public Vector2 Outward;
        public float Age;
        public float Lifetime;
        public float Radius;
        public float InitialRadius;
        public float Growth;
        public float Rotation;
        public float AngularVelocity;
        public float Aspect;
        public float Density;
        public float Seed;
        public Color Tint;
        public float InitialStretch;
        public float Buoyancy;
        public float DragPerSecond;
        public float Turbulence;
        public float TimeSpread;
        public float JetDrag;
        public Vector2 SupportPoint;
        public Vector2 SupportNormal;
        public Vector2 SupportTangent;
        public Vector2 SupportVelocity;
        public float SupportHalfWidth;
        public float SupportSeconds;
        public bool Impact;
    }

    /// <summary>What one exhaust gas does to the smoke it deposits. Pure data:
    /// the colour field is linear, hot and faint, so a coverage loss is invisible
    /// while residual alpha sits above TargetAlpha and cannot brighten below it.</summary>
    /// <param name="Density">Colourless occlusion only. This is deliberately
    /// not an opacity over TargetAlpha - the transfer law alone decides how
    /// clouds occlude backdrops and how thin plumes strengthen background.</param>
    /// <param name="LifetimeSeconds">Fresh puffs live this long, scaled down
    /// with atmosphere and jittered per puff.</param>
    /// <param name="GrowthMetresPerSecond">How fast the cloud entrains air.
    /// Turbulence rides this rate, so fast-growing gas is also the ragged gas.</param>
    /// <param name="Tint">Linear hot-gas colour before occlusion - cool peach, earth yellow,
    /// pale blue-white or chalky white.</param>
    readonly record struct SmokeProfile(float Density, float LifetimeSeconds, float GrowthMetresPerSecond, Color Tint,
        float WidthScale = 1f, float RibbonOpacity = .5f)
    {
        /// Red-over-blue excess: classifies burner, engine and cryogenic gas.
        public float Warmth => Math.Clamp((Tint.R - Tint.B) / .16f, 0f, 1f);

        /// <summary>
        /// An amount of 1 returns the profile unchanged. A negative amount zeroes density, and
        /// callers then emit nothing.
        /// </summary>
        public SmokeProfile Scaled(float amount) => amount == 1f ? this : this with
        {
            Density = Density * Math.Max(0f, amount),
            RibbonOpacity = Math.Clamp(RibbonOpacity * amount, 0f, 1f),
        };

        public static SmokeProfile For(FuelType fuel) => fuel switch
        {
            // Grey burnt gas scattering sunlight (unscaled: dim gas, not haze).
            // Luminous dirty low-Isp solids dominate; high-Isp gas weaker.
            FuelType.Solid => new SmokeProfile(
                1.0f, 31f, 2.9f,
                new Color(1.0f, 0.95f, 0.84f, 0.68f), 2f, 1f),
            // Pale blue CO silhouettes over warm hydrocarbons.
            FuelType.Methalox => new SmokeProfile(
                0.82f, 26f, 2.4f,
                new Color(0.97f, 0.93f, 0.84f, 0.62f), 1f, .68f),
            // Kerolox: colourless, nearly invisible until throttled down.
            FuelType.Kerolox => new SmokeProfile(
                0.26f, 11f, 2.7f,
                new Color(0.96f, 0.98f, 1.0f, 0.5f), 1f, .11f),
            // Hydrolox: H2O condensate occludes nothing against a bright sky.
            FuelType.Hydrolox =>
                new SmokeProfile(0.10f, 13f, 2.3f, new Color(0.92f, 0.93f, 0.96f, 0.44f), 1f, .09f),
            // NTO/UDMH: hypergolic descent and ascent engines.
            FuelType.Hypergolic => new SmokeProfile(
                0.34f, 14f, 1.9f,
                new Color(0.91f, 0.84f, 0.73f, 0.44f), 1f, .24f),
            _ => new SmokeProfile(0f, 0f, 0f, Colors.Transparent)
        };
    }
}
