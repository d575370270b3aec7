/*
 * Draws entry heating around vessels. Each vessel that the entry model rates strong enough gets a
 * rig: a glow quad, ribbon triangles and particles, placed each frame through caller-supplied
 * scene callbacks. _Process evaluates and smooths strength, then decides which vessels gain, keep,
 * hide or lose a rig, and calls Rebuild. Rebuild recomputes windward exposure and depth maps only
 * when their cache keys change, then pushes shader parameters and ribbon geometry. The surface
 * field behind the glow is built synchronously once, and later on a background task into a spare
 * field that PollSurface swaps in and publishes. World and ScenePositionForVessel must be set, or
 * every rig is dropped each frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Entry heating for the visible vessel set. The model and geometry are
/// testable Core; this class owns only GPU state, retained meshes/shaders
/// and particle ownership.
/// </summary>
public partial class AtmosphericEntryFx : Node2D
{
    /// <summary>
    /// Per-vessel render state: Godot nodes and materials, the CPU-side images and byte buffers
    /// that feed them, and cache keys that let Rebuild and RebuildSurface skip work when nothing
    /// they depend on has changed.
    /// </summary>
    private sealed class Rig
    {
        /// <summary>
        /// Compared by reference each frame; a different Vessel object or PrimaryBody under the
        /// same id frees this rig and starts over.
        /// </summary>
        public Vessel Vessel;
        public CelestialBody PrimaryBody;
        public Node2D Root;
        public TriangleCanvas Glow, Ribbons;
        public Node2D ParticleRoot;
        public EntryParticles Particles;
        public ShaderMaterial GlowMat, RibbonMat;
        public Image DepthImage;
        public ImageTexture DepthTexture;
        /// <summary>
        /// 512 texels × 4 RGBA channels × 4 bytes = 8192 bytes, exactly one row of the 512×1 Rgbaf
        /// DepthImage created in MakeRig.
        /// </summary>
        public readonly byte[] DepthBytes = new byte[512 * 4 * sizeof(float)];
        public readonly EntryGlowProfile GlowProfile = new();
        /// <summary>
        /// Cached exposure result; reused until one of the keys below differs from the current
        /// blueprint, pose, binned flow, catalog, silhouette or hull version.
        /// </summary>
        public WindwardExposure.Result Exposure;
        public readonly WindwardExposure.Workspace ExposureWork = new();
        public GridBlueprint ExposureBlueprint;
        public VesselPoseSnapshot ExposurePose;
        public (double X, double Y) ExposureFlow;
        /// <summary>
        /// Starting values of -1 and long.MinValue make the first comparison in Rebuild mismatch,
        /// so the first call always computes exposure.
        /// </summary>
        public int CatalogGeneration = -1;
        public int SilhouetteVersion = -1;
        public long AtmosphericHullVersion = long.MinValue;
        public readonly AirstreamDepthMap Depth = new();
        public readonly AirstreamDepthMap SurfaceDepth = new();
        /// <summary>
        /// Double buffer: Surface is the field currently published to the textures, Spare is the
        /// one a background task builds into before PollSurface swaps them.
        /// </summary>
        public EntrySurfaceField Surface, Spare;
        /// <summary>
        /// Arrays owned by the running surface task; they only grow and are overwritten only once
        /// the previous task has finished.
        /// </summary>
        public Vec2D[] TaskVertices = Array.Empty<Vec2D>();
        public int[] TaskIndices = Array.Empty<int>();
        public Task SurfaceTask;
        /// <summary>
        /// SurfaceStale marks geometry newer than the last field build; SurfaceBuilt is false until
        /// the first synchronous build, which forces that build to run on the main thread.
        /// </summary>
        public bool SurfaceStale, SurfaceBuilt;
        public readonly List<Vec2D> SurfaceVertices = new();
        public readonly List<int> SurfaceIndices = new();
        public readonly List<int> SurfaceEdges = new();
        public readonly EntryFxGeometry Geometry = new();
        public byte[] SurfaceBytes;
        public Image SurfaceImage;
        public ImageTexture SurfaceTexture;
        public GridBlueprint GlowBlueprint;
        /// <summary>
        /// Keys for RebuildSurface, starting at -1 so the first call always gathers geometry.
        /// </summary>
        public int GlowJointAngleVersion = -1;
        public int SurfacePoseVersion = -1;
        public int GlowPartCount = -1;
        public int GlowCatalogGeneration = -1;
        public int GlowSilhouetteVersion = -1;
        /// <summary>
        /// Strength is smoothed toward the model's sample each frame and drives every threshold;
        /// State is copied unsmoothed from the latest sample.
        /// </summary>
        public double Strength, State;
        /// <summary>
        /// Seen is cleared at the start of each frame and set again only for rigs that survive; any
        /// rig still unseen at the end of _Process is freed.
        /// </summary>
        public bool Seen, Visible, Active;
        /// <summary>
        /// ParticleBudget is the share of particle output this rig may use; LastVisibleTime decides
        /// when a hidden rig expires after DormantRigLifetime seconds.
        /// </summary>
        public double ParticleBudget = 1, LastVisibleTime;
        /// <summary>
        /// Compared by reference in ApplyConfig so material colours and multipliers are pushed only
        /// when the config object changes.
        /// </summary>
        public EntryFxConfig AppliedConfig;
        /// <summary>
        /// NaN never equals anything, so the first strength, state and halo values always reach the
        /// shaders.
        /// </summary>
        public float ShaderStrength = float.NaN, ShaderState = float.NaN;
        public float ShaderHaloLevel = float.NaN;
        /// <summary>
        /// Last values sent to the materials, so a uniform is re-sent only when it differs.
        /// </summary>
        public Vector2 ShaderVHat, ShaderPHat, ShaderPerpRange, ShaderDepthNormalization;
    }

    /// <summary>Draws an indexed triangle list with per-vertex colours and UVs in one call.</summary>
    private sealed partial class TriangleCanvas : Node2D
    {
        /// <summary>
        /// The four arrays are parallel: vertex i uses Points[i], Uvs[i] and Colors[i]. Indices
        /// refers into them three per triangle.
        /// </summary>
        public Vector2[] Points = Array.Empty<Vector2>();
        public Vector2[] Uvs = Array.Empty<Vector2>();
        public Color[] Colors = Array.Empty<Color>();
        public int[] Indices = Array.Empty<int>();
        /// <summary>
        /// Number of index slots written by the last Resize; used to zero any slots the next,
        /// smaller Resize no longer uses.
        /// </summary>
        private int _usedIndices;

        /// <summary>
        /// Grows the arrays to at least the requested sizes but never shrinks them, so steady-state
        /// frames allocate nothing.
        /// </summary>
        public void Resize(int vertices, int indices)
        {
            if (Points.Length < vertices)
            {
                // Rounded up to a power of two to reduce reallocations, e.g. 70 vertices allocate
                // 128 slots.
                int capacity = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)vertices);
                Points = new Vector2[capacity];
                Uvs = new Vector2[capacity];
                Colors = new Color[capacity];
            }
            if (Indices.Length < indices)
                Indices = new int[(int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)((indices + 2) / 3)) * 3];
            else if (indices < _usedIndices) Array.Clear(Indices, indices, _usedIndices - indices);
            _usedIndices = indices;
        }

        public override void _Draw()
        {
            // Guards against drawing before Resize has given the canvas any geometry.
            if (Indices.Length < 3 || Points.Length < 3) return;
            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), Indices, Points, Colors, Uvs);
        }
    }

    /// <summary>
    /// Shaders and the noise texture load on first use and are shared by all rigs.
    /// </summary>
    private static readonly LazyResource<Shader> RibbonShaderResource = new("res://assets/shaders/entry_fx_ribbon.gdshader");
    private static readonly LazyResource<Shader> GlowShaderResource = new("res://assets/shaders/entry_fx_glow.gdshader");
    private static readonly LazyResource<Shader> ParticleShaderResource = new("res://assets/shaders/entry_fx_particle.gdshader");
    private static readonly LazyResource<Texture2D> NoiseTextureResource = new("res://assets/effects/entry_noise.png");
    private static Shader RibbonShader => RibbonShaderResource.Value;
    private static Shader GlowShader => GlowShaderResource.Value;
    private static Shader ParticleShader => ParticleShaderResource.Value;
    private static Texture2D NoiseTexture => NoiseTextureResource.Value;

    private static readonly StringName SnNoiseTex = "noise_tex";
    private static readonly StringName SnDepthMap = "depth_map";
    private static readonly StringName SnEntryStrength = "entry_strength";
    private static readonly StringName SnFxState = "fx_state";
    private static readonly StringName SnVHat = "v_hat";
    private static readonly StringName SnPHat = "p_hat";
    private static readonly StringName SnPerpRange = "perp_range";
    private static readonly StringName SnDepthNormalization = "depth_normalization";
    private static readonly StringName SnOpacity = "opacity_multiplier";
    private static readonly StringName SnWrapOpacity = "wrap_opacity_multiplier";
    private static readonly StringName SnWrapFresnel = "wrap_fresnel_modifier";
    private static readonly StringName SnGlowMultiplier = "glow_multiplier";
    private static readonly StringName SnHaloLevel = "halo_level";
    private static readonly StringName SnTrailPrimary = "trail_primary";
    private static readonly StringName SnTrailSecondary = "trail_secondary";
    private static readonly StringName SnTrailTertiary = "trail_tertiary";
    private static readonly StringName SnTrailStreak = "trail_streak";
    private static readonly StringName SnWrapLayer = "wrap_layer";
    private static readonly StringName SnWrapStreak = "wrap_streak";
    private static readonly StringName SnShockwave = "shockwave";
    private static readonly StringName SnGlowColor = "glow_color";
    private static readonly StringName SnGlowHotColor = "glow_hot_color";
    private double _time;
    private ulong _frame;
    private readonly Dictionary<string, Rig> _rigs = new();
    private readonly List<string> _staleRigs = new();
    private readonly List<Rig> _dormantRigs = new();
    /// <summary>
    /// Outside debug builds this is empty, so every Skip flag below is false. In debug builds the
    /// environment variable can name glow, ribbons or particles to switch that layer off.
    /// </summary>
    private static readonly string SkipLayers = OS.IsDebugBuild() ? OS.GetEnvironment("RF_ENTRYFX_SKIP") ?? "" : "";
    private static readonly bool SkipGlow = SkipLayers.Contains("glow");
    private static readonly bool SkipRibbons = SkipLayers.Contains("ribbons");
    private static readonly bool SkipParticles = SkipLayers.Contains("particles");

    // Debug-build glow diagnostics mode handed to the glow shader.
    private static readonly int DebugGlow = OS.IsDebugBuild()
        ? OS.GetEnvironment("RF_ENTRYFX_DEBUG") switch { "glow" => 1, "frame" => 2, _ => 0 }
        : 0;
    // Debug-build override: minimum strength handed to each vessel's particles.
    private static readonly double ParticleStrengthFloor = OS.IsDebugBuild() &&
        double.TryParse(OS.GetEnvironment("RF_ENTRYFX_SMOKE_FLOOR"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double floor) ? floor : 0;
    private static readonly StringName SnDebugMode = "debug_mode";

    public WorldState World;

    /// <summary>
    /// Required: when null, _Process discards every rig each frame.
    /// </summary>
    public Func<Vessel, Vector2> ScenePositionForVessel;

    /// <summary>
    /// Optional; identity when null. Its rotation is added to each vessel's visual rotation.
    /// </summary>
    public Func<Transform2D> SceneToGlobal;

    /// <summary>
    /// Optional; when null every vessel counts as visible while this node is visible in the tree.
    /// </summary>
    public Func<Vessel, bool> VisibilityForVessel;

    /// <summary>
    /// Optional; falls back to the simulation angle of the vessel.
    /// </summary>
    public Func<Vessel, float> SceneRotationForVessel;

    /// <summary>
    /// Supplies the presentation pose and per-part bases; when null or sprite-less, pose and bases
    /// come from the vessel itself.
    /// </summary>
    public Func<Vessel, RocketSprite> SpriteForVessel;

    public Func<Vessel, AstronautVisual> AstronautForVessel;

    private const int HeavyPartCount = 48;
    private const int DormantRigCapacity = 16;
    private const double DormantRigLifetime = 10.0;
    /// <summary>
    /// Flow angle is quantised to 1/512 rad so tiny attitude jitter does not invalidate the cached
    /// exposure.
    /// </summary>
    private const double FlowAngleStepsPerRadian = 512.0;
    /// <summary>
    /// One scale gives three thresholds: 50 to create a rig, above 25 to emit glow and ribbons, and
    /// at or below 12.5 with no particles left to free it.
    /// </summary>
    private const double HideStrength = 25.0;
    private const double RibbonAlphaScale = 30.0;
    /// <summary>
    /// Ribbons sit below glow and particles, which share a z index.
    /// </summary>
    private const float RibbonZ = 1f;
    private const float GlowZ = 2f;
    private const float ParticleZ = 2f;
    /// <summary>
    /// With a stride of 8, each rig-less non-active vessel is probed once every 8 frames, staggered
    /// by its list index.
    /// </summary>
    private const int NewRigScanStride = 8;
    private int _newRigScan;

    private static readonly StringName SnSurfaceMap = "surface_map";
    private static readonly StringName SnSurfacePixel = "surface_pixel_metres";
    private static readonly StringName SnSurfaceOrigin = "surface_origin";
    private static readonly StringName SnSurfaceSize = "surface_size";

    /// <summary>
    /// Lets other code ask whether a vessel currently has an entry rig.
    /// </summary>
    internal bool HasRig(string vesselId) => _rigs.ContainsKey(vesselId);

    public override void _Ready()
    {
        // Draws above lower z indices. Godot runs higher process priorities later, so this updates
        // after default-priority nodes have moved the vessels.
        ZIndex = 11; ProcessPriority = 1;
    }

    public override void _Process(double delta)
    {
        // All timing below, including smoothing, particle updates and DormantRigLifetime, follows
        // the scaled visual clock.
        delta *= VisualClock.TimeScale;
        _time += delta;
        // Without a world, vessels or the position callback, every rig is freed rather than left
        // at stale positions.
        if (World == null || World.Vessels.Count == 0 || ScenePositionForVessel == null)
        { ResetVisualState(); return; }
        foreach (Rig rig in _rigs.Values) rig.Seen = false;
        // Rebuilt each frame from the rigs that are kept but hidden.
        _dormantRigs.Clear();

        // Vessels without a rig are probed for new entry heating only every
        // NewRigScanStride-th frame; the active vessel is probed every frame.
        _newRigScan++;
        bool visible = IsVisibleInTree();
        int visibleRigs = 0;
        for (int vi = 0; vi < World.Vessels.Count; vi++)
        {
            Vessel vessel = World.Vessels[vi];
            // Vessels without a blueprint are skipped and left unseen, so any rig they had is
            // freed at the end of the frame.
            if (vessel.Blueprint == null) continue;
            if (_rigs.TryGetValue(vessel.Id, out Rig existing) &&
                (!ReferenceEquals(existing.Vessel, vessel) ||
                 !ReferenceEquals(existing.PrimaryBody, vessel.PrimaryBody)))
            { existing.Root.QueueFree(); _rigs.Remove(vessel.Id); existing = null; }
            EntryFxModel.Sample sample = default;
            if (existing == null)
            {
                // A vessel at index vi is probed when (vi + _newRigScan) is a multiple of 8, so
                // probes spread across frames instead of all landing together.
                if (vessel.Id != World.ActiveVesselId &&
                    (vi + _newRigScan) % NewRigScanStride != 0) continue;
                sample = EntryFxModel.Evaluate(vessel);
                // Creating a rig needs twice the emit threshold, which keeps a vessel hovering
                // near 25 from spawning and dropping rigs repeatedly.
                if (sample.Strength < HideStrength * 2) continue;
            }
            bool shown = visible && (VisibilityForVessel?.Invoke(vessel) ?? true);
            // A hidden vessel never gets a new rig; only existing rigs can go dormant.
            if (!shown && existing == null) continue;
            bool isActive = vessel.Id == World.ActiveVesselId;
            // A hidden non-active rig last visible 10 or more seconds ago is skipped here, stays
            // unseen and is freed below. The active vessel's rig never expires this way.
            if (!shown && !isActive && _time - existing.LastVisibleTime >= DormantRigLifetime) continue;
            if (existing == null)
            {
                existing = MakeRig(vessel);
                existing.Strength = sample.Strength;
                _rigs[vessel.Id] = existing;
            }
            else sample = EntryFxModel.Evaluate(vessel);
            existing.Seen = true; existing.Active = isActive;
            existing.Strength = EntryFxModel.Smooth(existing.Strength, sample.Strength, delta);
            existing.State = sample.State;
            bool wasVisible = existing.Visible; existing.Visible = shown;
            // Only shown/hidden transitions touch the root; a new rig starts with Visible false,
            // so its first shown frame turns the root on.
            if (wasVisible != shown) existing.Root.Visible = shown;
            // Hidden rigs skip placement and rebuilding, but still count as seen and still update
            // their particles below.
            if (!shown) { _dormantRigs.Add(existing); continue; }
            visibleRigs++; existing.LastVisibleTime = _time;

            Transform2D sceneToGlobal = SceneToGlobal?.Invoke() ?? Transform2D.Identity;
            Vector2 globalPosition = sceneToGlobal * ScenePositionForVessel(vessel);
            if (existing.Root.GlobalPosition != globalPosition)
                existing.Root.GlobalPosition = globalPosition;
            float visualRotation = SceneRotationForVessel?.Invoke(vessel) ?? (float)vessel.State.Angle;
            float globalRotation = visualRotation + sceneToGlobal.Rotation;
            if (existing.Root.GlobalRotation != globalRotation)
                existing.Root.GlobalRotation = globalRotation;
            // The particle root counter-rotates by the vessel's visual rotation, so particles end
            // up turned only by the scene rotation. With rotation r and scene rotation s, the root
            // is at r+s and particles at (r+s)−r = s.
            float inverseRotation = -visualRotation;
            if (existing.ParticleRoot.Rotation != inverseRotation)
                existing.ParticleRoot.Rotation = inverseRotation;
            // Polled on every shown frame, even without a rebuild, so a finished background
            // surface build is swapped in promptly.
            PollSurface(existing);

            bool emitting = existing.Strength > HideStrength;
            // Once shown, non-active vessels and heavy vessels (more than
            // HeavyPartCount parts) rebuild on alternate frames; EVA vessels
            // and the active light vessel rebuild every frame.
            bool heavy = vessel.Blueprint.Parts.Count > HeavyPartCount;
            bool rebuild = emitting && (!wasVisible || isActive && !heavy ||
                vessel.Kind == VesselKind.Astronaut || (_frame + (uint)vessel.Id.GetHashCode() & 1) == 0);
            if (rebuild) Rebuild(vessel, existing, sample);
            // Below the emit threshold the layers are hidden, but the rig and its particles stay
            // until the strength falls to half the threshold.
            if (!emitting) HideLayers(existing);
        }

        _frame++;
        // Above 16 dormant rigs, the list is sorted with the active rig first and then by most
        // recent visibility. Every rig past the 16th is marked unseen and freed below. For
        // example, 20 dormant rigs lose the 4 least recently visible non-active ones.
        if (_dormantRigs.Count > DormantRigCapacity)
        {
            _dormantRigs.Sort((a, b) => b.Active.CompareTo(a.Active) != 0 ?
                b.Active.CompareTo(a.Active) : b.LastVisibleTime.CompareTo(a.LastVisibleTime));
            for (int i = DormantRigCapacity; i < _dormantRigs.Count; i++)
                _dormantRigs[i].Seen = false;
        }
        // Eight visible rigs share a full particle budget: up to 8 rigs get 1.0 each, 16 get 0.5
        // each, and zero rigs are treated as one.
        double particleBudget = Math.Min(1.0, 8.0 / Math.Max(1, visibleRigs));

        // A weak rig stays alive while its particles are still around.
        _staleRigs.Clear();
        foreach ((string vesselId, Rig rig) in _rigs)
        {
            if (rig.Seen && !SkipParticles)
            {
                // Hidden rigs keep the budget from their last visible frame.
                if (rig.Visible) rig.ParticleBudget = particleBudget;
                // The debug floor can raise the strength seen by particles above the smoothed
                // value, without changing the thresholds that use rig.Strength.
                rig.Particles.Update(rig.Vessel, rig.Depth, rig.Exposure,
                    Math.Max(rig.Strength, ParticleStrengthFloor),
                    rig.PrimaryBody.Atmosphere?.EntryFx ?? EntryFxConfig.Default, delta,
                    rig.ParticleBudget, rig.Visible);
            }
            // A rig is freed if it was not seen this frame, or if its strength is at most 12.5 and
            // it has no particles left.
            if (!rig.Seen || rig.Strength <= HideStrength / 2 &&
                rig.Particles.Count == 0) _staleRigs.Add(vesselId);
        }
        // Removal happens after the loop because the dictionary cannot change while it is being
        // enumerated.
        foreach (string vesselId in _staleRigs) { _rigs[vesselId].Root.QueueFree(); _rigs.Remove(vesselId); }
    }

    /// <summary>
    /// Creates nodes, textures and materials for one vessel and parents them under this node. The
    /// caller stores the rig in _rigs.
    /// </summary>
    private Rig MakeRig(Vessel vessel)
    {
        var rig = new Rig { Vessel = vessel, PrimaryBody = vessel.PrimaryBody,
            Root = new Node2D { Visible = false },
            Surface = new EntrySurfaceField(vessel.Blueprint.Parts.Count == 1 ? 64 : 256) };
        // One 4-byte float per field pixel, matching the single-channel Rf SurfaceImage.
        rig.SurfaceBytes = new byte[rig.Surface.Pixels.Length * sizeof(float)];
        AddChild(rig.Root);
        // A 512×1 RGBA float texture that carries the glow profile written by UploadDepth.
        rig.DepthImage = Image.CreateEmpty(512, 1, false, Image.Format.Rgbaf);
        rig.DepthTexture = ImageTexture.CreateFromImage(rig.DepthImage);
        rig.SurfaceImage = Image.CreateEmpty(rig.Surface.Resolution, rig.Surface.Resolution, false, Image.Format.Rf);
        rig.SurfaceTexture = ImageTexture.CreateFromImage(rig.SurfaceImage);
        rig.GlowMat = new ShaderMaterial { Shader = GlowShader };
        rig.GlowMat.SetShaderParameter(SnSurfaceMap, rig.SurfaceTexture);
        rig.GlowMat.SetShaderParameter(SnDepthMap, rig.DepthTexture);
        rig.GlowMat.SetShaderParameter(SnNoiseTex, NoiseTexture);
        if (DebugGlow != 0) rig.GlowMat.SetShaderParameter(SnDebugMode, DebugGlow);
        // Glow and ribbons start hidden; Rebuild turns them on once it has geometry.
        rig.Glow = new TriangleCanvas { Material = rig.GlowMat, ZIndex = (int)GlowZ, Visible = false };
        rig.Root.AddChild(rig.Glow);
        rig.RibbonMat = new ShaderMaterial { Shader = RibbonShader };
        rig.RibbonMat.SetShaderParameter(SnNoiseTex, NoiseTexture);
        rig.RibbonMat.SetShaderParameter(SnSurfaceMap, rig.SurfaceTexture);
        rig.Ribbons = new TriangleCanvas { Material = rig.RibbonMat, ZIndex = (int)RibbonZ, Visible = false };
        rig.Root.AddChild(rig.Ribbons);
        rig.ParticleRoot = new Node2D { ZIndex = (int)ParticleZ };
        rig.Root.AddChild(rig.ParticleRoot);
        var particleMat = new ShaderMaterial { Shader = ParticleShader };
        particleMat.SetShaderParameter(SnNoiseTex, NoiseTexture);
        // Particles are parented under the counter-rotating ParticleRoot and keyed by vessel id.
        rig.Particles = new EntryParticles(rig.ParticleRoot, particleMat, vessel.Id);
        return rig;
    }

    /// <summary>
    /// Recomputes whichever cached data is out of date, then updates shader uniforms and ribbon
    /// geometry. Any early exit hides glow and ribbons without touching particles.
    /// </summary>
    private void Rebuild(Vessel vessel, Rig rig, EntryFxModel.Sample sample)
    {
        using PerfProbe.Scope perf = PerfProbe.Measure("EntryFx.Rebuild");
        GridBlueprint bp = vessel.Blueprint;
        if (bp == null) { HideLayers(rig); return; }
        Vec2D velocity = vessel.State.Velocity;
        // Below 1 unit of speed there is no meaningful airflow direction.
        if (velocity.Length < 1) { HideLayers(rig); return; }
        // The velocity is rotated by the negative vessel angle into the vessel's frame, and its Y
        // is then negated. lx and ly are that local flow.
        double cos = Math.Cos(vessel.State.Angle), sin = Math.Sin(vessel.State.Angle);
        double lx = cos * velocity.X + sin * velocity.Y;
        double ly = -(-sin * velocity.X + cos * velocity.Y);
        if (Math.Sqrt(lx * lx + ly * ly) <= 1e-6) { HideLayers(rig); return; }
        // Example: a raw angle of 0.5003 rad gives round(256.15) = 256 steps, so 0.5 rad; nearby
        // angles map to the same flow and keep the exposure cache valid.
        double flowAngle = Math.Round(Math.Atan2(ly, lx) *
            FlowAngleStepsPerRadian) / FlowAngleStepsPerRadian;
        var flow = (Cos: Math.Cos(flowAngle), Sin: Math.Sin(flowAngle));
        // Silhouette decoding for this rebuild is grouped in one batch that closes when the method
        // returns.
        using var alpha = PartAlphaSilhouettes.BeginDecodeBatch();
        VesselPoseSnapshot pose = SpriteForVessel?.Invoke(vessel)?.PresentationPose ??
            VesselPoseSnapshot.For(vessel);
        PartAlphaSilhouettes silhouettes = PartAlphaSilhouettes.Instance;
        // Without a live blueprint transform, the flow comes from WindwardExposure's own binning
        // instead of the 1/512 rad rounding above.
        if (pose.BlueprintLiveTransformOrNull() == null)
            flow = WindwardExposure.BinnedFlow(lx, ly);
        // Exposure is recomputed only when the blueprint or pose object, the binned flow, the part
        // catalog, the silhouettes or the atmospheric hull geometry differs from the cached keys.
        bool exposureDirty = rig.Exposure == null || !ReferenceEquals(rig.ExposureBlueprint, bp) ||
            !ReferenceEquals(rig.ExposurePose, pose) || rig.ExposureFlow != flow ||
            rig.CatalogGeneration != PartCatalog.Generation ||
            rig.SilhouetteVersion != silhouettes.Version ||
            rig.AtmosphericHullVersion != AtmosphericHull.GeometryVersion(vessel);
        if (exposureDirty)
        {
            using (PerfProbe.Scope exposureScope = PerfProbe.Measure("EntryFx.Exposure"))
            {
                rig.Exposure = WindwardExposure.ComputeReusable(bp, flow.Cos, flow.Sin,
                    rig.ExposureWork, vessel, (context, instanceId) => AtmosphericHull.Includes(context, instanceId),
                    AtmosphericHull.GeometryVersion(vessel), silhouettes,
                    pose.BlueprintLiveTransformOrNull());
                rig.ExposureBlueprint = bp; rig.ExposurePose = pose; rig.ExposureFlow = flow;
                rig.CatalogGeneration = PartCatalog.Generation; rig.SilhouetteVersion = silhouettes.Version;
                rig.AtmosphericHullVersion = AtmosphericHull.GeometryVersion(vessel);
                // The airstream depth map is derived from the exposure, so it is rebuilt only when
                // the exposure is.
                rig.Depth.Build(rig.Exposure);
            }
        }
        WindwardExposure.Result exposure = rig.Exposure;
        // No windward parts or an empty depth map leaves nothing to draw.
        if (exposure.Parts.Count == 0 || rig.Depth.IsEmpty)
        { HideLayers(rig); return; }
        // Must run before the surface depth build, because it refills SurfaceVertices and
        // SurfaceEdges that the build reads.
        bool surfaceRebuilt = RebuildSurface(vessel, rig, bp, pose, exposure);
        if (exposureDirty || surfaceRebuilt)
        {
            using (PerfProbe.Scope sdf = PerfProbe.Measure("EntryFx.SurfaceDepth"))
            { rig.SurfaceDepth.BuildEdges(CollectionsMarshal.AsSpan(rig.SurfaceVertices),
                CollectionsMarshal.AsSpan(rig.SurfaceEdges), exposure.VHatX, exposure.VHatY);
            UploadDepth(rig); }
        }
        EntryFxConfig config = vessel.PrimaryBody.Atmosphere?.EntryFx ?? EntryFxConfig.Default;
        // Materials pick up the current body's colours and multipliers only when the config object
        // differs from the last one applied.
        ApplyConfig(rig, config);
        float strength = (float)rig.Strength;
        float state = (float)rig.State;
        var vHat = new Vector2((float)exposure.VHatX, (float)exposure.VHatY);
        var pHat = new Vector2((float)exposure.PHatX, (float)exposure.PHatY);
        var range = new Vector2((float)rig.SurfaceDepth.PerpMin, (float)rig.SurfaceDepth.PerpMax);
        // Each uniform is compared with its last sent value so an unchanged frame sends nothing.
        if (rig.ShaderStrength != strength)
        {
            rig.GlowMat.SetShaderParameter(SnEntryStrength, strength);
            rig.RibbonMat.SetShaderParameter(SnEntryStrength, strength); rig.ShaderStrength = strength;
        }
        if (rig.ShaderState != state)
        {
            rig.GlowMat.SetShaderParameter(SnFxState, state);
            rig.RibbonMat.SetShaderParameter(SnFxState, state); rig.ShaderState = state;
        }
        float haloLevel = (float)EntryFxModel.RimHaloLevel(rig.Strength, rig.State);
        if (rig.ShaderHaloLevel != haloLevel)
            { rig.GlowMat.SetShaderParameter(SnHaloLevel, haloLevel); rig.ShaderHaloLevel = haloLevel; }
        if (rig.ShaderVHat != vHat)
        {
            // Debug glow modes log the flow axes and depth ranges whenever the flow direction sent
            // to the shader changes.
            if (DebugGlow != 0) GD.Print($"[entryfx] v_hat={vHat} p_hat={pHat} perp=[{rig.Depth.PerpMin:F2},{rig.Depth.PerpMax:F2}] along=[{rig.Depth.AlongMin:F2},{rig.Depth.AlongMax:F2}] angle={vessel.State.Angle:F3}");
            rig.GlowMat.SetShaderParameter(SnVHat, vHat); rig.ShaderVHat = vHat;
        }
        if (rig.ShaderPHat != pHat)
            { rig.GlowMat.SetShaderParameter(SnPHat, pHat); rig.ShaderPHat = pHat; }
        if (rig.ShaderPerpRange != range)
        {
            rig.GlowMat.SetShaderParameter(SnPerpRange, range); rig.ShaderPerpRange = range;
        }

        // Trail length scales with vessel size through the model's base multiplier, then by the
        // body's config.
        double lengthMultiplier = EntryFxModel.BaseLengthMultiplier(
            VesselRuntimePhysics.BoundingRadius(vessel)) * config.LengthMultiplier;
        var parameters = new EntryFxGeometry.Parameters
        {
            Strength = rig.Strength, State = rig.State,
            LengthMultiplier = lengthMultiplier, Time = _time,
            StreakProbability = config.StreakProbability,
            StreakThreshold = config.StreakThreshold,
            AlphaScale = RibbonAlphaScale,
        };
        using (PerfProbe.Scope geom = PerfProbe.Measure("EntryFx.Geometry"))
            rig.Geometry.Build(exposure, rig.SurfaceDepth, ref parameters);
        UploadRibbons(rig);
        // Changes glow visibility only when it differs from the wanted value, which is shown
        // unless the debug skip flag is set.
        if (rig.Glow.Visible == SkipGlow) rig.Glow.Visible = !SkipGlow;
        // Ribbons stay hidden when the geometry produced none.
        bool showRibbons = !SkipRibbons && rig.Geometry.RibbonCount > 0;
        if (rig.Ribbons.Visible != showRibbons) rig.Ribbons.Visible = showRibbons;
    }

    /// <summary>
    /// Pushes config values to both materials. Many bodies may share one config object such as
    /// EntryFxConfig.Default, so a rig moving between them skips the re-send.
    /// </summary>
    private static void ApplyConfig(Rig rig, EntryFxConfig config)
    {
        if (ReferenceEquals(rig.AppliedConfig, config)) return;
        rig.AppliedConfig = config;
        EntryFxColors colors = config.Colors;
        rig.RibbonMat.SetShaderParameter(SnOpacity, (float)config.OpacityMultiplier);
        rig.RibbonMat.SetShaderParameter(SnWrapOpacity, (float)config.WrapOpacityMultiplier);
        rig.RibbonMat.SetShaderParameter(SnWrapFresnel, (float)config.WrapFresnelModifier);
        rig.RibbonMat.SetShaderParameter(SnTrailPrimary, Linear(colors.TrailPrimary));
        rig.RibbonMat.SetShaderParameter(SnTrailSecondary, Linear(colors.TrailSecondary));
        rig.RibbonMat.SetShaderParameter(SnTrailTertiary, Linear(colors.TrailTertiary));
        rig.RibbonMat.SetShaderParameter(SnTrailStreak, Linear(colors.TrailStreak));
        rig.RibbonMat.SetShaderParameter(SnWrapLayer, Linear(colors.WrapLayer));
        rig.RibbonMat.SetShaderParameter(SnWrapStreak, Linear(colors.WrapStreak));
        rig.GlowMat.SetShaderParameter(SnShockwave, Linear(colors.Shockwave));
        rig.GlowMat.SetShaderParameter(SnGlowMultiplier, (float)config.GlowMultiplier);
        rig.GlowMat.SetShaderParameter(SnGlowColor, Linear(colors.Glow));
        rig.GlowMat.SetShaderParameter(SnGlowHotColor, Linear(colors.GlowHot));
    }

    /// <summary>
    /// Passes only the linear RGB channels to the shaders as a Vector3.
    /// </summary>
    private static Vector3 Linear(EntryFxColor color) =>
        new((float)color.LinearR, (float)color.LinearG, (float)color.LinearB);

    /// <summary>
    /// Turns the surface depth into the 512-texel glow profile and uploads it. Runs only when
    /// exposure or surface geometry changed.
    /// </summary>
    private static void UploadDepth(Rig rig)
    {
        rig.GlowProfile.Build(rig.SurfaceDepth, rig.Surface.PixelMetres);
        // Origin and scale let the shader map stored depth values back to the profile's range;
        // they are re-sent only when they change.
        var normalization = new Vector2((float)rig.GlowProfile.DepthOrigin, (float)rig.GlowProfile.DepthScale);
        if (rig.ShaderDepthNormalization != normalization)
        {
            rig.GlowMat.SetShaderParameter(SnDepthNormalization, normalization);
            rig.ShaderDepthNormalization = normalization;
        }
        // Copies exactly 8192 bytes, the size of DepthBytes, from the profile's float pixels.
        Buffer.BlockCopy(rig.GlowProfile.Pixels, 0, rig.DepthBytes, 0, rig.DepthBytes.Length);
        rig.DepthImage.SetData(512, 1, false, Image.Format.Rgbaf, rig.DepthBytes);
        rig.DepthTexture.Update(rig.DepthImage);
    }

    /// <summary>
    /// Copies ribbon vertices into the ribbon canvas and fills its index array.
    /// </summary>
    private static void UploadRibbons(Rig rig)
    {
        using PerfProbe.Scope perf = PerfProbe.Measure("EntryFx.RibbonUpload");
        List<EntryFxGeometry.Vertex> vertices = rig.Geometry.Vertices;
        TriangleCanvas canvas = rig.Ribbons;
        // Each ribbon takes 12 indices, i.e. four triangles. Resize zeros any index slots left
        // over from a previous frame with more ribbons.
        canvas.Resize(vertices.Count, rig.Geometry.RibbonCount * 12);
        for (int i = 0; i < vertices.Count; i++)
        {
            EntryFxGeometry.Vertex vertex = vertices[i];
            canvas.Points[i] = new Vector2(vertex.X, vertex.Y);
            canvas.Uvs[i] = new Vector2(vertex.U, vertex.V);
            canvas.Colors[i] = new Color(vertex.R, vertex.G, vertex.B, vertex.A);
        }
        EntryFxGeometry.FillIndices(canvas.Indices, rig.Geometry.RibbonCount);
        canvas.QueueRedraw();
    }


    /// <summary>
    /// Gathers every part's surface geometry in vessel space and builds the surface field from it.
    /// Returns true when geometry was regathered, which makes Rebuild rebuild the surface depth.
    /// </summary>
    private bool RebuildSurface(Vessel vessel, Rig rig, GridBlueprint bp, VesselPoseSnapshot pose,
        WindwardExposure.Result exposure)
    {
        PartAlphaSilhouettes silhouettes = PartAlphaSilhouettes.Instance;
        RocketSprite sprite = SpriteForVessel?.Invoke(vessel);
        VesselSurfaceGeometry poseGeometry = VesselSurfaceGeometry.For(vessel, sprite,
            vessel.Kind == VesselKind.Astronaut ? AstronautForVessel?.Invoke(vessel) : null);
        // Geometry is regathered only when the blueprint object, the pose geometry version, the
        // joint angles, the windward part count, the catalog or the silhouettes changed.
        bool changed = !ReferenceEquals(rig.GlowBlueprint, bp) || rig.SurfacePoseVersion != poseGeometry.Version ||
            rig.GlowJointAngleVersion != vessel.State.JointAngle.Version ||
            rig.GlowPartCount != exposure.Parts.Count ||
            rig.GlowCatalogGeneration != PartCatalog.Generation ||
            rig.GlowSilhouetteVersion != silhouettes.Version;
        if (!changed) return false;
        using PerfProbe.Scope field = PerfProbe.Measure("EntryFx.SurfaceField");
        int resolution = bp.Parts.Count == 1 ? 64 : 256;
        // A change between single-part and multi-part swaps in a new field and buffers at the new
        // size. The image is refilled with zeros, and SurfaceBuilt is cleared so the next build
        // runs synchronously.
        if (rig.Surface.Resolution != resolution)
        {
            rig.Surface = new EntrySurfaceField(resolution);
            rig.SurfaceBytes = new byte[rig.Surface.Pixels.Length * sizeof(float)];
            rig.SurfaceImage.SetData(resolution, resolution, false, Image.Format.Rf, rig.SurfaceBytes);
            rig.SurfaceTexture.SetImage(rig.SurfaceImage);
            rig.SurfaceBuilt = false;
        }
        rig.GlowBlueprint = bp; rig.SurfacePoseVersion = poseGeometry.Version;
        rig.GlowJointAngleVersion = vessel.State.JointAngle.Version;
        rig.GlowPartCount = exposure.Parts.Count;
        rig.GlowCatalogGeneration = PartCatalog.Generation;
        rig.GlowSilhouetteVersion = silhouettes.Version;
        rig.SurfaceVertices.Clear(); rig.SurfaceIndices.Clear(); rig.SurfaceEdges.Clear();
        for (int p = 0; p < bp.Parts.Count; p++)
        {
            GridPart part = bp.Parts[p];
            PartDef def = PartCatalog.Resolve(part);
            if (def == null) continue;
            PartSurfaceGeometry geometry = poseGeometry[part.InstanceId];
            // Astronaut geometry is already in vessel space; other parts are placed by the
            // sprite's scorch basis with pose applied, or by the static part basis when there is
            // no sprite.
            Transform2D basis = vessel.Kind == VesselKind.Astronaut ? Transform2D.Identity
                : sprite?.ScorchPartBasis(part, def, applyPose: true) ??
                  RocketSprite.PartBasisFor(vessel, part, def, true);
            // Index of this part's first vertex. Its triangle indices and edge indices are offset
            // by it so they address the combined vertex list.
            int index = rig.SurfaceVertices.Count;
            for (int v = 0; v < geometry.Points.Count; v++)
            {
                Vector2 point = basis * geometry.Points[v];
                rig.SurfaceVertices.Add(new Vec2D(point.X, point.Y));
            }
            for (int i = 0; i < geometry.Indices.Count; i++)
                rig.SurfaceIndices.Add(index + geometry.Indices[i]);
            for (int e = 0; e < geometry.Edges.Count; e++) rig.SurfaceEdges.Add(index + geometry.Edges[e]);
        }
        // The first build is synchronous so the glow never shows an empty field. Later builds go
        // to a background task while the current field stays on screen.
        if (!rig.SurfaceBuilt)
        {
            rig.Surface.Build(CollectionsMarshal.AsSpan(rig.SurfaceVertices),
                CollectionsMarshal.AsSpan(rig.SurfaceIndices), PerfProbe.CoreProfiler);
            rig.SurfaceBuilt = true; PublishSurface(rig);
        }
        else { rig.SurfaceStale = true; StartSurfaceBuild(rig); }
        return true;
    }

    /// <summary>
    /// Starts a background build of the spare field from a snapshot of the gathered geometry. Only
    /// one task runs per rig; if one is busy, SurfaceStale stays set and PollSurface restarts the
    /// build once it finishes.
    /// </summary>
    private static void StartSurfaceBuild(Rig rig)
    {
        if (rig.SurfaceTask != null || !rig.SurfaceStale) return;
        rig.SurfaceStale = false;
        int vertexCount = rig.SurfaceVertices.Count;
        if (rig.TaskVertices.Length < vertexCount)
            rig.TaskVertices = new Vec2D[vertexCount];
        // The snapshot arrays belong to the task, so the main thread can keep clearing and
        // refilling the surface lists while the build runs.
        rig.SurfaceVertices.CopyTo(rig.TaskVertices);
        int indexCount = rig.SurfaceIndices.Count;
        if (rig.TaskIndices.Length < indexCount)
            rig.TaskIndices = new int[indexCount];
        rig.SurfaceIndices.CopyTo(rig.TaskIndices);
        // A new spare is needed when none exists or when the surface resolution has changed since
        // the last one was made.
        if (rig.Spare == null || rig.Spare.Resolution != rig.Surface.Resolution)
            rig.Spare = new EntrySurfaceField(rig.Surface.Resolution);
        EntrySurfaceField field = rig.Spare;
        Vec2D[] vertices = rig.TaskVertices;
        int[] indices = rig.TaskIndices;
        rig.SurfaceTask = Task.Run(() =>
        { field.Build(vertices.AsSpan(0, vertexCount), indices.AsSpan(0, indexCount)); });
    }

    /// <summary>
    /// Collects a finished background build: a successful one swaps the spare in, a failed one is
    /// rebuilt synchronously. Either way the current field is published and any pending build is
    /// started.
    /// </summary>
    private static void PollSurface(Rig rig)
    {
        Task task = rig.SurfaceTask;
        if (task == null || !task.IsCompleted) return;
        rig.SurfaceTask = null;
        if (task.IsFaulted)
        {
            GD.PushWarning("Entry glow field build failed: " + task.Exception?.GetBaseException().Message);
            // After a failure the field is rebuilt on the main thread from the current lists.
            // Stale is cleared because this build already covers the latest geometry.
            rig.Surface.Build(CollectionsMarshal.AsSpan(rig.SurfaceVertices), CollectionsMarshal.AsSpan(rig.SurfaceIndices));
            rig.SurfaceStale = false;
        }
        else if (rig.Spare.Resolution == rig.Surface.Resolution)
            (rig.Surface, rig.Spare) = (rig.Spare, rig.Surface);
        else
            // A previously-started task may finish after the vessel's target
            // resolution changed. Build the current field instead of publishing
            // a mismatched result.
            rig.SurfaceStale = true;
        // Publishes even when the result was discarded, which re-uploads the unchanged current
        // field.
        PublishSurface(rig);
        StartSurfaceBuild(rig);
    }

    /// <summary>
    /// Uploads the current field as a float texture and tells both shaders where it lies. The glow
    /// canvas is then reshaped into a quad covering exactly the field's square.
    /// </summary>
    private static void PublishSurface(Rig rig)
    {
        EntrySurfaceField field = rig.Surface;
        using PerfProbe.Scope perf = PerfProbe.Measure("EntryFx.SurfaceUpload");
        Buffer.BlockCopy(field.Pixels, 0, rig.SurfaceBytes, 0, rig.SurfaceBytes.Length);
        rig.SurfaceImage.SetData(rig.Surface.Resolution, rig.Surface.Resolution, false, Image.Format.Rf, rig.SurfaceBytes);
        rig.SurfaceTexture.Update(rig.SurfaceImage);
        rig.GlowMat.SetShaderParameter(SnSurfacePixel, (float)field.PixelMetres);
        rig.RibbonMat.SetShaderParameter(SnSurfaceOrigin, new Vector2((float)field.MinX, (float)field.MinY));
        rig.RibbonMat.SetShaderParameter(SnSurfaceSize, (float)field.Size);
        TriangleCanvas canvas = rig.Glow;
        // The quad's corners are (0,0), (1,0), (1,1) and (0,1) in UV space. They are scaled by the
        // field size from its minimum corner and drawn as triangles 0-1-2 and 0-2-3.
        canvas.Resize(4, 6);
        for (int i = 0; i < 4; i++)
        {
            float u = i is 1 or 2 ? 1 : 0, v = i >= 2 ? 1 : 0;
            canvas.Points[i] = new Vector2((float)(field.MinX + u * field.Size), (float)(field.MinY + v * field.Size));
            canvas.Uvs[i] = new Vector2(u, v);
            canvas.Colors[i] = Colors.White;
        }
        canvas.Indices[0] = 0; canvas.Indices[1] = 1; canvas.Indices[2] = 2;
        canvas.Indices[3] = 0; canvas.Indices[4] = 2; canvas.Indices[5] = 3;
        canvas.QueueRedraw();
    }

    /// <summary>
    /// Hides only glow and ribbons; particles keep running and fade on their own.
    /// </summary>
    private static void HideLayers(Rig rig)
    {
        if (rig.Glow.Visible) rig.Glow.Visible = false;
        if (rig.Ribbons.Visible) rig.Ribbons.Visible = false;
    }

    /// <summary>
    /// Frees every rig node and clears all lists, so the next valid frame rebuilds rigs from
    /// scratch.
    /// </summary>
    private void ResetVisualState()
    {
        foreach (Rig rig in _rigs.Values) rig.Root.QueueFree();
        _rigs.Clear(); _dormantRigs.Clear(); _staleRigs.Clear();
    }
}
