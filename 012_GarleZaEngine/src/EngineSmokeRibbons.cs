/*
 * Simulates smoke trails as fixed-capacity ring buffers of nodes, one per slot, and draws them as
 * shaded capsule strips. Configure must run first, because it sizes the ribbons and every scratch
 * and vertex buffer. Callers then Acquire a slot, feed it nodes with Add and optionally a live
 * head with SetHead, and call Advance each tick to age, move, grow and expire nodes. _Process
 * queues redraws while anything is active. _Draw, or the shadow caster on another canvas, splits
 * each ribbon into runs at break flags, then thins, smooths and fades the gathered points and
 * emits triangle arrays whose colours and UVs carry packed data for the smoke shader.
 */
using System;
using Godot;
using GarleZa.Core.Maths;

namespace GarleZa.Engine
{
    /// <summary>
    /// Smoke trails kept as ring buffers of simulated nodes and drawn as shaded capsule strips.
    /// </summary>
    public sealed partial class EngineSmokeRibbons : Node2D
    {
        private const string ShaderPath = "res://assets/shaders/smoke_ribbon.gdshader";

        private const string NoisePath = "res://assets/shaders/flame_noise.png";

        /// <summary>The drawn half-width of a smoke stroke relative to a node's radius.</summary>
        private const float DrawnHalfWidth = 1.6f;

        /// <summary>
        /// Number of nodes from the oldest end of the buffer over which opacity fades in; strands
        /// whose first node has ground support use GroundedTailFadeNodes instead.
        /// </summary>
        private const int TailFadeNodes = 10;
        private const int GroundedTailFadeNodes = 2;
        /// <summary>
        /// Serves twice: as the minimum lift above a support surface in Step (0.3 of the node
        /// radius) and as the oldest-end fade length for untrimmed grounded strips.
        /// </summary>
        private const float GroundedEndFadeWidths = 0.3f;
        /// <summary>
        /// Radius grows by this much per second for each unit of speed a node still has relative to
        /// its drift.
        /// </summary>
        private const float JetSpreadPerMetre = 0.12f;
        /// <summary>
        /// E-folding time of the wake spread growth term in Step.
        /// </summary>
        private const float WakeSpreadSeconds = 1.2f;
        /// <summary>
        /// Extra velocity response per unit of speed shortfall, divided by the node's initial
        /// radius (at least 1), so small fast puffs slow down faster.
        /// </summary>
        private const float JetDragMetres = 0.06f;
        /// <summary>
        /// The along coordinate wraps with this period into one of 64 billow columns in the UV's u
        /// channel.
        /// </summary>
        private const float BillowPeriod = 2.6666667f;

        /// <summary>
        /// Kept alongside _skyHue so _Ready can push values set by SetSky before the material
        /// exists.
        /// </summary>
        private float _skyMix;

        /// <summary>
        /// One Ribbon per slot; empty until Configure, and Valid rejects every slot until then.
        /// </summary>
        private Ribbon[] _ribbons = Array.Empty<Ribbon>();
        private int _nodesPerRibbon;

        public int NodesPerRibbon => _nodesPerRibbon;
        private Vector3 _skyHue = Vector3.One;

        /// <summary>
        /// Divisor that packs lighting band, radius and column numbers into 0..1 channels; it also
        /// sets the 64 billow columns.
        /// </summary>
        private const float RadiusEncode = 64f;
        /// <summary>
        /// Eight vertex buckets; bucket k holds min(32&lt;&lt;k, splineMax) quads, so a short strip
        /// submits a short triangle array. With 64 nodes per ribbon, splineMax is 1025 and the
        /// buckets hold 32, 64 … 1024, then 1025 twice.
        /// </summary>
        private readonly Vector2[][] _points = new Vector2[8][];
        private readonly Color[][] _colors = new Color[8][];
        private readonly Vector2[][] _uvs = new Vector2[8][];
        private readonly int[][] _indices = new int[8][];
        /// <summary>
        /// Gathered per-point position, radius, alpha, along and age fraction for one run, sized
        /// one past the node count to hold the head.
        /// </summary>
        private Vector2[] _gp = Array.Empty<Vector2>();
        private float[] _gr = Array.Empty<float>();
        private float[] _ga = Array.Empty<float>();
        private float[] _gl = Array.Empty<float>();
        private float[] _gg = Array.Empty<float>();

        // Screen-space scratch for one smoothed capsule batch.
        private float[] _arc = Array.Empty<float>();
        private Vector2[] _sp = Array.Empty<Vector2>();
        private float[] _sr = Array.Empty<float>();
        private float[] _sa = Array.Empty<float>();
        private float[] _sl = Array.Empty<float>();
        private float[] _sg = Array.Empty<float>();

        // Scratch for StripUnfold and the capsule build.
        private float[] _cx = Array.Empty<float>();
        private float[] _cy = Array.Empty<float>();
        private float[] _half = Array.Empty<float>();
        private float[] _lx = Array.Empty<float>();
        private float[] _ly = Array.Empty<float>();
        private float[] _rx = Array.Empty<float>();
        private float[] _ry = Array.Empty<float>();
        /// <summary>
        /// Work buffers handed to StripUnfold.SmoothCentre.
        /// </summary>
        private float[] _s0 = Array.Empty<float>();
        private float[] _s1 = Array.Empty<float>();
        private float[] _s2 = Array.Empty<float>();
        private float[] _s3 = Array.Empty<float>();
        private float[] _s4 = Array.Empty<float>();
        private float[] _offMinus = Array.Empty<float>();
        private float[] _offPlus = Array.Empty<float>();

        /// <summary>
        /// The current ribbon's warmth, copied before each ribbon draws so EmitCapsules can bin it
        /// into the green channel.
        /// </summary>
        private float _warmth;
        /// <summary>
        /// Canvas transform used to turn segment normals into screen space before comparing them
        /// with the sun direction.
        /// </summary>
        private Transform2D _toScreen;

        private bool _anyActive;
        /// <summary>
        /// The previous frame's activity, so one last redraw runs after everything expires and
        /// erases the final image.
        /// </summary>
        private bool _wasActive;

        private static readonly StringName SnNoiseTex = new("noise_tex");
        private static readonly StringName SnSkyHue = new("sky_hue");
        private static readonly StringName SnSkyMix = new("sky_mix");

        /// <summary>
        /// Replaces every ribbon, dropping any existing trails, and allocates all buffers from the
        /// node capacity.
        /// </summary>
        public void Configure(int ribbons, int nodesPerRibbon)
        {
            _nodesPerRibbon = nodesPerRibbon;
            _ribbons = new Ribbon[ribbons];
            for (int i = 0; i < ribbons; i++)
                _ribbons[i] = new Ribbon { Nodes = new Node[nodesPerRibbon] };

            // Each retained segment can become up to MaxSplineSteps steps, plus one closing
            // sample; 64 nodes give 1025.
            int splineMax = nodesPerRibbon * MaxSplineSteps + 1;
            for (int index = 0; index < BucketCount; index++)
            {
                // Bucket sizes double from 32 and are capped at splineMax.
                int samples = Math.Min(MinBucketSamples << index, splineMax);
                _points[index] = new Vector2[samples * 4];
                _colors[index] = new Color[samples * 4];
                _uvs[index] = new Vector2[samples * 4];
                _indices[index] = new int[samples * 6];
            }
            _sp = new Vector2[splineMax]; _sr = new float[splineMax];
            _sa = new float[splineMax]; _sl = new float[splineMax];
            _sg = new float[splineMax];
            _gp = new Vector2[nodesPerRibbon + 1]; _gr = new float[nodesPerRibbon + 1];
            _ga = new float[nodesPerRibbon + 1]; _gl = new float[nodesPerRibbon + 1];
            _gg = new float[nodesPerRibbon + 1];
            _arc = new float[splineMax];
            _cx = new float[splineMax + 1]; _cy = new float[splineMax + 1];
            _half = new float[splineMax + 1];
            _lx = new float[splineMax + 1]; _ly = new float[splineMax + 1];
            _rx = new float[splineMax + 1]; _ry = new float[splineMax + 1];
            _s0 = new float[splineMax + 1]; _s1 = new float[splineMax + 1];
            _s2 = new float[splineMax + 1]; _s3 = new float[splineMax + 1];
            _s4 = new float[splineMax + 1]; _offMinus = new float[splineMax + 1];
            _offPlus = new float[splineMax + 1];
        }

        public override void _Ready()
        {
            // The noise parameter is set even when the load fails, after the warning.
            var material = new ShaderMaterial { Shader = GD.Load<Shader>(ShaderPath) };
            var noise = GD.Load<Texture2D>(NoisePath);
            if (noise == null) GD.PushWarning("EngineSmokeRibbons: missing noise texture " + NoisePath);
            material.SetShaderParameter(SnNoiseTex, noise);
            material.SetShaderParameter(SnSkyHue, _skyHue);
            material.SetShaderParameter(SnSkyMix, _skyMix);
            Material = material;
        }

        /// <summary>
        /// Push the sky hue and the smoke's atmosphere lean to the shader uniforms.
        /// </summary>
        public void SetSky(Vector3 hue, float lean)
        {
            _skyHue = hue; _skyMix = lean;
            // Before _Ready the values are only stored, and _Ready applies them.
            if (Material is ShaderMaterial material)
            {
                material.SetShaderParameter(SnSkyHue, hue);
                material.SetShaderParameter(SnSkyMix, lean);
            }
        }

        /// <summary>
        /// The frame clock a head's freshness is measured against; the draw falls back to the
        /// engine's process frame count when it is unset.
        /// </summary>
        public Func<ulong> FrameClock;

        /// <summary>
        /// Picks the free slot with the fewest retained nodes, the first index winning ties, and
        /// resets it, discarding its leftover nodes. Returns -1 when every slot is in use.
        /// NextBreaks is set so the first added node starts a fresh run.
        /// </summary>
        public int Acquire(float warmth)
        {
            int best = -1, bestCount = int.MaxValue;
            for (int i = 0; i < _ribbons.Length; i++)
            {
                var r = _ribbons[i];
                if (!r.InUse && r.Count < bestCount) { best = i; bestCount = r.Count; }
            }
            if (best < 0) return -1;
            var run = _ribbons[best];
            run.InUse = true; run.Start = 0; run.Count = 0; run.Warmth = warmth;
            run.HeadLive = false; run.NextBreaks = true;
            return best;
        }

        /// <summary>
        /// Only the slot's ownership and head are dropped; its retained nodes keep aging and
        /// drawing until Advance expires them.
        /// </summary>
        public void Release(int slot)
        {
            if (!Valid(slot)) return;
            _ribbons[slot].InUse = false;
            _ribbons[slot].HeadLive = false;
        }

        /// <summary>
        /// Makes the next added node start a new run, so it is not joined to the current newest
        /// node.
        /// </summary>
        public void BreakAt(int slot) { if (Valid(slot)) _ribbons[slot].NextBreaks = true; }

        /// <summary>
        /// When the buffer is full, the oldest node is overwritten. With capacity 4, Start 1 and
        /// Count 4, Start becomes 2, Count 3, and the new node lands in slot (2+3)%4 = 1.
        /// </summary>
        public void Add(int slot, in Node node)
        {
            if (!Valid(slot)) return;
            var run = _ribbons[slot];
            if (run.Count == run.Nodes.Length)
            {
                run.Start = (run.Start + 1) % run.Nodes.Length;
                run.Count--;
            }
            var n = node;
            // The pending break flag is consumed by exactly this node.
            n.Break = run.NextBreaks; run.NextBreaks = false;
            run.Nodes[(run.Start + run.Count) % run.Nodes.Length] = n;
            run.Count++;
            _anyActive = true;
            Visible = true;   // display-only — never Hide()
        }

        /// <summary>
        /// The newest retained history point if the engine may continue that same strand.
        /// </summary>
        public bool TryNewest(int slot, out Vector2 position, out float along)
        {
            position = Vector2.Zero; along = 0f;
            if (!Valid(slot)) return false;
            var run = _ribbons[slot];
            // A pending break means the next node will not continue the strand, so no anchor is
            // offered.
            if (run.Count == 0 || run.NextBreaks) return false;
            var newest = run.Nodes[(run.Start + run.Count - 1) % run.Nodes.Length];
            position = newest.Position; along = newest.Along;
            return true;
        }

        /// <summary>
        /// Hand the trail its live head. It is drawn after the retained nodes without becoming a
        /// ring buffer entry.
        /// </summary>
        public void SetHead(int slot, Vector2 position, float radius, float density, float along, ulong frame,
                            float fadeWidths = HeadFadeWidths)
        {
            if (!Valid(slot)) return;
            var run = _ribbons[slot];
            run.HeadFade = fadeWidths;
            run.HeadLive = true; run.HeadFrame = frame; run.HeadPosition = position;
            // A HeadBloomScale of 0.1 stores a radius of 5 as 5.5.
            run.HeadRadius = radius * (1f + HeadBloomScale); run.HeadDensity = density; run.HeadAlong = along;
        }

        /// <summary>
        /// Resets every slot, including owned ones, and queues one redraw so the hidden item is
        /// cleared.
        /// </summary>
        public void Clear()
        {
            foreach (var r in _ribbons) { r.Count = 0; r.Start = 0; r.HeadLive = false; r.InUse = false; }
            _anyActive = false;
            Visible = false;
            QueueRedraw();
        }

        /// <summary>
        /// Screen area these ribbons cover right now, summed segment by segment. The caller
        /// supplies the view's centre and half extents.
        /// </summary>
        public float CoveredArea(Vector2 viewCentre, float halfW, float halfH)
        {
            float area = 0f;
            foreach (var r in _ribbons)
            {
                for (int i = 1; i < r.Count; i++)
                {
                    var b = r.Nodes[(r.Start + i - 1) % r.Nodes.Length];
                    var end = r.Nodes[(r.Start + i) % r.Nodes.Length];
                    if (end.Break) continue;
                    var rel = end.Position - viewCentre;
                    if (MathF.Abs(rel.X) > halfW + end.Radius * 2f
                        || MathF.Abs(rel.Y) > halfH + end.Radius * 2f) continue;
                    float length = MathF.Min((end.Position - b.Position).Length(), 2f * (halfW + halfH));
                    float width = MathF.Min((b.Radius + end.Radius) * DrawnHalfWidth * 0.7f, 2f * MathF.Max(halfW, halfH));
                    area += length * width;
                }
            }
            return area;
        }

        /// <summary>
        /// Expires old nodes, steps the survivors, relaxes kinks, and records whether anything is
        /// left to draw.
        /// </summary>
        public void Advance(float delta, float agingRate)
        {
            using var sample = PerfProbe.Measure("SmokeRibbons.Advance");
            bool any = false;
            foreach (var r in _ribbons)
            {
                while (r.Count > 0)
                {
                    ref var oldest = ref r.Nodes[r.Start];
                    // Expiry tests the age after this tick's increment, so a node that Step would
                    // push past its lifetime is removed beforehand.
                    if (oldest.Age + delta * agingRate < oldest.Lifetime) break;
                    r.Start = (r.Start + 1) % r.Nodes.Length; r.Count--;
                    if (r.Count > 0) r.Nodes[r.Start].Break = true;
                }
                for (int i = 0; i < r.Count; i++) Step(ref r.Nodes[(r.Start + i) % r.Nodes.Length], delta, agingRate);
                // Kink relaxation gets the same aged time as the nodes, so a zero aging rate
                // freezes it too.
                MixKinks(r, delta * agingRate);
                // A live head alone keeps the ribbons active.
                any |= r.Count > 0 || r.HeadLive;
            }
            _anyActive = any;
        }

        /// <summary>
        /// Pull a node toward the midpoint of its two neighbours in proportion to how far the
        /// bend exceeds what its own radius can draw.
        /// </summary>
        private static void MixKinks(Ribbon r, float delta)
        {
            if (r.Count < 3 || delta <= 0f) return;
            float mix = 1f - MathF.Exp(-delta / KinkMixSeconds);
            int capacity = r.Nodes.Length;
            for (int i = 1; i < r.Count - 1; i++)
            {
                ref var node = ref r.Nodes[(r.Start + i) % capacity];
                ref var inner = ref r.Nodes[(r.Start + i - 1) % capacity];
                ref var outer = ref r.Nodes[(r.Start + i + 1) % capacity];
                // A break on the node or its outer neighbour means they belong to different runs,
                // so the node is not pulled across the gap.
                if (node.Break || outer.Break) continue;

                var midpoint = (inner.Position + outer.Position) * 0.5f;
                float displacement = (midpoint - node.Position).Length();
                float interval = (outer.Position - inner.Position).Length() * 0.5f;
                float halfWidth = node.Radius * DrawnHalfWidth;
                float safeHalfWidth = MathF.Max(halfWidth, 1e-3f);
                float tolerance = interval * interval / (2f * KinkRadiusHalfWidths * safeHalfWidth) + 1e-4f;
                float measure = Math.Clamp(displacement / tolerance - 1f, 0f, 1f);
                if (measure <= 0f) continue;
                node.Position += (midpoint - node.Position) * (mix * measure);
            }
        }

        /// <summary>
        /// Ages the node, then eases its velocity exponentially toward its drift. Buoyancy along
        /// Outward fades linearly with age. The radius grows from four sources: growth that fades
        /// quadratically, jet spread from remaining speed, wake spread and a timed grow rate, the
        /// last two both decaying exponentially.
        /// </summary>
        private static void Step(ref Node n, float delta, float agingRate)
        {
            n.Age += delta * agingRate;
            float t = Math.Clamp(n.Age / Math.Max(n.Lifetime, 1e-3f), 0f, 1f);
            float shortfall = (n.Velocity - n.Drift).Length();
            // Base response 0.22 per second plus drag. Initial radius 2 with shortfall 10 gives
            // 0.22 + 0.03·10 = 0.52.
            float response = 0.22f + JetDragMetres / MathF.Max(1f, n.InitialRadius) * shortfall;
            n.Velocity = n.Velocity.Lerp(n.Drift, 1f - MathF.Exp(-response * delta));
            n.Velocity += n.Outward * (n.Buoyancy * (1f - t) * delta);
            n.Position += n.Velocity * delta;
            float fade = 1f - t;
            n.Radius += n.Growth * fade * fade * delta
                      + JetSpreadPerMetre * shortfall * delta
                      + n.WakeSpread * MathF.Exp(-n.Age / WakeSpreadSeconds) * delta
                      + n.GrowRate * MathF.Exp(-n.Age / MathF.Max(n.GrowSeconds, 1e-3f)) * delta;

            // Ground contact applies only while SupportSeconds is positive and the node is younger
            // than it; the support point moves with its own velocity.
            if (n.SupportSeconds <= 0f || n.Age >= n.SupportSeconds) return;
            n.SupportPoint += n.SupportVelocity * delta;
            var delta2 = n.Position - n.SupportPoint;
            var tangent = new Vector2(-n.SupportNormal.Y, n.SupportNormal.X);
            // Outside the support's half-width plus the node radius along the surface, there is no
            // contact.
            if (MathF.Abs(delta2.Dot(tangent)) > n.SupportHalfWidth + n.Radius) return;

            float side = delta2.Dot(n.SupportNormal);
            float minimum = n.Radius * GroundedEndFadeWidths;
            // With radius 10 the minimum height is 3; a node at height 1 is lifted by 2 along the
            // normal.
            if (side >= minimum) return;

            // Lift along the outward normal; keep only outward normal speed.
            n.Position += n.SupportNormal * (minimum - side);
            float outwardSpeed = n.Velocity.Dot(n.SupportNormal);
            if (outwardSpeed < 0f) n.Velocity -= n.SupportNormal * outwardSpeed;
        }

        public override void _Process(double delta)
        {
            // Redraws continue one frame past activity so the last drawn trail is cleared.
            if (_anyActive || _wasActive) QueueRedraw();
            _wasActive = _anyActive;
        }

        // The environment is re-read once every 120 process frames rather than on every access.
        private static bool _debugWire;
        /// <summary>
        /// MaxValue forces the first access to read the environment.
        /// </summary>
        private static ulong _debugWireFrame = ulong.MaxValue;
        private static bool DebugWire
        {
            get
            {
                if (!OS.IsDebugBuild()) return false;   // an env var must never wire a shipped build
                ulong second = Godot.Engine.GetProcessFrames() / 120;
                if (second != _debugWireFrame)
                {
                    _debugWireFrame = second;
                    // Only the exact value "wire" turns the flag on.
                    _debugWire = OS.GetEnvironment("RF_SMOKE_DEBUG") == "wire";
                }
                return _debugWire;
            }
        }

        private static readonly float SplineStepPixels =
            OS.HasFeature("mobile") ? 12f : 8f;

        private const int MaxSplineSteps = 16;

        /// <summary>
        /// Unit-length screen-space light direction pointing up and to the left, since screen y
        /// grows downward.
        /// </summary>
        private static readonly Vector2 SunDirectionScreen = new Vector2(-0.5f, -0.866f);
        private const float MaxStepTurnRadians = 0.1f;

        private const int MaxUnfoldPasses = 4;
        private const int StripColumns = 3;

        private const float MinPointGapWidths = 0.15f;

        private const float BacktrackWidths = 1.5f;

        private const int MinBucketSamples = 32;
        private const int BucketCount = 8;
        private const int AlongSmoothPasses = 3;
        private const float HeadGrowWidths = 6f;

        private const float SmoothHalfWidths = 2f;
        private const float BendRadiusShare = 0.75f;
        private const float TailHookWidths = 3f;

        private const int TrimmedTailFadeNodes = 4;
        private const float EndFadeWidths = 1f;
        private const float OrphanEndFadeWidths = 2.5f;
        private const float HeadFadeWidths = 3.2f;
        private const float KinkMixSeconds = 0.05f;
        private const float KinkRadiusHalfWidths = 5f;

        private const float WarmthBins = 15f;
        private const float JointHalfWidths = 0.35f;

        private const float BridgeWidths = 4f;
        private const float BridgeOpacity = 0.85f;

        public override void _Draw() => DrawRibbons(GetCanvasItem());

        /// <summary>The ribbons' silhouettes, for the world drop shadow.</summary>
        public IDropShadowCaster Shadow => _shadow ??= new RibbonShadow(this);

        private IDropShadowCaster _shadow;

        /// <summary>How much a fresh head blooms beyond its measured radius (0.1 is ten per cent).</summary>
        public float HeadBloomScale { get; init; }

        /// <summary>
        /// Replays the same geometry onto the shadow's canvas item, so silhouettes match the
        /// visible smoke exactly.
        /// </summary>
        private sealed class RibbonShadow(EngineSmokeRibbons ribbons) : IDropShadowCaster
        {
            public void DrawShadow(Rid canvas) => ribbons.DrawRibbons(canvas);
        }

        private void DrawRibbons(Rid canvas)
        {
            if (_ribbons.Length == 0) return;
            // An injected clock lets the freshness test follow a clock other than the process
            // frame count.
            ulong now = FrameClock?.Invoke() ?? Godot.Engine.GetProcessFrames();
            foreach (var r in _ribbons)
            {
                _warmth = r.Warmth;
                // A head counts only if it was set this frame or the previous one, its slot is
                // still owned and no break is pending.
                bool headFresh = r.HeadLive && r.HeadFrame + 1 >= now && r.InUse && !r.NextBreaks;
                int from = 0, prevFrom = 0, prevTo = 0;
                // A run ends before each node flagged Break and at the end of the buffer. With
                // Count 5 and a break on index 3, this draws runs [0,3) and [3,5), and the head
                // joins only the last run.
                for (int k = 1; k <= r.Count; k++)
                {
                    bool isLast = k == r.Count;
                    if (!isLast && !r.Nodes[(r.Start + k) % r.Nodes.Length].Break) continue;
                    // A bridge joins the previous run's newest point to this run's oldest point.
                    if (prevTo > prevFrom && k > from) EmitBridge(canvas, r, prevFrom, prevTo, from, k);
                    EmitStrip(canvas, r, from, k, isLast && headFresh);
                    prevFrom = from;
                    prevTo = k;
                    from = k;
                }
                if (r.Count == 0 && headFresh) EmitStrip(canvas, r, 0, 0, false);
            }
        }

        /// <summary>
        /// Gathers two points into scratch slots 0 and 1 and draws them as one faded capsule only
        /// when the gap is positive and within four drawn widths of the larger radius. With radii 3
        /// and 5, the limit is 4·1.6·5 = 32.
        /// </summary>
        private void EmitBridge(Rid canvas, Ribbon r, int prevFrom, int prevTo, int from, int to)
        {
            GetPoint(r, prevFrom, prevTo, false, prevTo - prevFrom - 1, out _gp[0], out _gr[0], out _ga[0], out _gl[0], out _gg[0]);
            GetPoint(r, from, to, false, 0, out _gp[1], out _gr[1], out _ga[1], out _gl[1], out _gg[1]);

            float distance = (_gp[1] - _gp[0]).Length();
            float radius = BridgeWidths * DrawnHalfWidth * MathF.Max(_gr[0], _gr[1]);
            if (distance < 1e-3f || distance > radius) return;
            _ga[0] *= BridgeOpacity;
            _ga[1] *= BridgeOpacity;
            EmitCapsules(canvas, 0, 2, 1f, 1f);
        }

        /// <summary>
        /// Gathers the run plus an optional head, applies the oldest-end fade, thins, smooths and
        /// trims hooks, then hands the surviving points to EmitCapsules.
        /// </summary>
        private void EmitStrip(Rid canvas, Ribbon r, int from, int to, bool withHead)
        {
            int otherCount = to - from + (withHead ? 1 : 0);
            if (otherCount < 2) return;

            int cutFadeNodes = r.Nodes[(r.Start + from) % r.Nodes.Length].SupportSeconds > 0f
                               ? GroundedTailFadeNodes : TailFadeNodes;

            for (int i = 0; i < otherCount; i++)
            {
                GetPoint(r, from, to, withHead, i, out _gp[i], out _gr[i], out _ga[i], out _gl[i], out _gg[i]);
                // The fade uses the node's index in the whole buffer, so only runs near the oldest
                // end are dimmed. With Count 20 and ten fade nodes, node 0 gets smoothstep(0.05)
                // while node 10 and beyond stay at full opacity.
                _ga[i] *= Mathf.SmoothStep(0f, 1f, (from + i + .5f) / Math.Min(cutFadeNodes, Math.Max(r.Count, 1)));
            }

            int n = DropCrowdedPoints(otherCount);
            if (n < 2) return;

            // Three 1-2-1 passes smooth radius, alpha and along; positions and ages are left alone
            // here.
            for (int i = 0; i < AlongSmoothPasses; i++)
            {
                SmoothAlong(_gr, n);
                SmoothAlong(_ga, n);
                SmoothAlong(_gl, n);
            }

            // Last reversal near the shed end of the run.
            int straightIndex = 0;
            float traced = 0f;
            for (int j = 1; j < n - 1; j++)
            {
                var inSeg = _gp[j] - _gp[j - 1];
                var outSeg = _gp[j + 1] - _gp[j];
                traced += inSeg.Length();
                if (traced > HeadGrowWidths * DrawnHalfWidth * _gr[j]) break;
                if (inSeg.Dot(outSeg) < -.1f * inSeg.Length() * outSeg.Length()) straightIndex = j;
            }
            // Hooks are cut back to their reversal and faded in from there.
            for (int fade = straightIndex; straightIndex > 0 && fade < n; fade++)
                _ga[fade] *= Mathf.SmoothStep(0f, 1f, (fade - straightIndex + .5f) / TrimmedTailFadeNodes);

            // The newest end fades over the head's own width when a head is attached, otherwise
            // over 2.5 widths. The oldest end uses the short grounded fade only when the strip was
            // not trimmed.
            EmitCapsules(canvas, straightIndex, n, withHead ? r.HeadFade : OrphanEndFadeWidths,
                         straightIndex == 0 && cutFadeNodes == GroundedTailFadeNodes ? GroundedEndFadeWidths : EndFadeWidths);
        }

        /// <summary>
        /// Emit the gathered points from <paramref name="from"/> to <paramref name="to"/> as
        /// capsule segments in one triangle array.
        /// </summary>
        private void EmitCapsules(Rid canvas, int from, int to, float endFadeWidths, float tailFadeWidths = EndFadeWidths)
        {
            int otherCount = to - from;
            if (otherCount < 2) return;

            for (int i = 0; i < otherCount; i++)
            {
                int p = from + i;
                _cx[i] = _gp[p].X;
                _cy[i] = _gp[p].Y;
                _half[i] = _gr[p] * DrawnHalfWidth;
            }

            StripUnfold.SmoothCentre(_cx, _cy, _half, otherCount,
                                     SmoothHalfWidths, _s0, _s1, _s2, _s3, _s4);

            _arc[0] = 0f;
            for (int i = 1; i < otherCount; i++)
                _arc[i] = _arc[i - 1] + new Vector2(_cx[i] - _cx[i - 1], _cy[i] - _cy[i - 1]).Length();

            float dist = _arc[otherCount - 1];
            // Fade length at the oldest end, at least half a pixel. With tailFadeWidths 1 and
            // radius 4, a point at arc length 2 gets smoothstep(0.5) = 0.5.
            float endFade = MathF.Max(tailFadeWidths * _gr[from], 0.5f);

            // Scans back from the newest point over six of its radii and takes the largest
            // 0.75-scaled radius, so a thin tip behind a wide bend fades over the bend's width.
            float trailingCurveRadius = _gr[to - 1];
            for (int i = otherCount - 2; i >= 0 && dist - _arc[i] < HeadGrowWidths * trailingCurveRadius; i--)
                trailingCurveRadius = MathF.Max(trailingCurveRadius, _gr[from + i] * BendRadiusShare);
            float leadingFade = MathF.Max(endFadeWidths * trailingCurveRadius, 0.5f);
            for (int i = 0; i < otherCount; i++)
            {
                _sa[i] = _ga[from + i]
                         * Mathf.SmoothStep(0f, 1f, _arc[i] / endFade)
                         * Mathf.SmoothStep(0f, 1f, (dist - _arc[i]) / leadingFade);
            }

            int segs = otherCount - 1;
            _toScreen = GetGlobalTransformWithCanvas();

            // Picks the smallest bucket holding segs quads; if even the last is too small, nothing
            // is drawn.
            int selectedBucket = 0;
            while (selectedBucket < BucketCount - 1
                   && _points[selectedBucket].Length < segs * 4)
                selectedBucket++;

            var buildPoints = _points[selectedBucket];
            var buildColors = _colors[selectedBucket];
            var buildUVs = _uvs[selectedBucket];
            var buildIndices = _indices[selectedBucket];

            if (buildPoints.Length < segs * 4) return;   // the longest bucket bounds retained nodes

            int built = 0;
            for (int i = 0; i < segs; i++)
            {
                var p0 = new Vector2(_cx[i], _cy[i]);
                var p1 = new Vector2(_cx[i + 1], _cy[i + 1]);
                var dir = p1 - p0;
                float len = dir.Length();
                // Degenerate segments are skipped without advancing built, so the quads stay
                // packed.
                if (len < 1e-4f) continue;

                var fwd = dir / len;
                var normal = new Vector2(-fwd.Y, fwd.X);

                float a = _gr[from + i];
                float b = _gr[from + i + 1];
                float ra = a * DrawnHalfWidth;
                float rb = b * DrawnHalfWidth;

                float gap = ra * JointHalfWidths;
                float gapB = rb * JointHalfWidths;

                // Cap bits: 1 marks the first segment and 2 the last; a single segment carries 3.
                int cap = (i == 0 ? 1 : 0) + (i == segs - 1 ? 2 : 0);
                var sunOriented = _toScreen.BasisXform(normal).Normalized();
                // Maps the normal's alignment with the sun from −1..1 onto lighting bands 0..15.
                int radiusBand = Math.Clamp((int)MathF.Round((sunOriented.Dot(SunDirectionScreen) + 1f) * 7.5f), 0, 15);
                float bandFraction = Math.Clamp(len / 256f, 0f, 0.999f);
                // Packs cap, band and length fraction into red. Cap 1, band 8 and length 128 give
                // (1 + 32 + 0.4995)/64 ≈ 0.523; the maximum, 63.998/64, stays below 1.
                float radiusCurveValue = (cap + 4f * radiusBand + bandFraction * 0.999f) / RadiusEncode;
                const float colWidth = 1024f;
                // Wraps along into [0, period), the double modulo handling negative values, then
                // picks one of 64 columns spaced 1024 apart in u. Along 4.0 wraps to 1.333, half
                // the period, giving column 32 and a u base of 32768.
                float billowColumn = (float)((int)((_gl[from + i] % BillowPeriod + BillowPeriod) % BillowPeriod
                              / BillowPeriod * RadiusEncode) & 63) * colWidth;

                // _gg holds the age fraction from GetPoint, and these values feed the warmth
                // channel.
                float radiusA = _gg[from + i];
                float radiusB = _gg[from + i + 1];

                int verticesStart = built * 4;

                buildPoints[verticesStart]     = p0 - fwd * gap - normal * ra;
                buildPoints[verticesStart + 1] = p0 - fwd * gap + normal * ra;
                buildPoints[verticesStart + 2] = p1 + fwd * gapB - normal * rb;
                buildPoints[verticesStart + 3] = p1 + fwd * gapB + normal * rb;
                buildUVs[verticesStart]     = new Vector2(billowColumn - gap, -1f);
                buildUVs[verticesStart + 1] = new Vector2(billowColumn - gap, 1f);
                buildUVs[verticesStart + 2] = new Vector2(billowColumn + len + gapB, -1f);
                buildUVs[verticesStart + 3] = new Vector2(billowColumn + len + gapB, 1f);

                // The integer part is a warmth bin from 0 to 15 and the fraction is age·0.99, all
                // divided by 16. Warmth 0.5 and age 0.5 give (7 + 0.495)/16 ≈ 0.468.
                float warmth   = (MathF.Floor(_warmth * WarmthBins) + radiusA * 0.99f) / (WarmthBins + 1f);
                float warmthB  = (MathF.Floor(_warmth * WarmthBins) + radiusB * 0.99f) / (WarmthBins + 1f);
                // Blue carries the raw radius over 64 and alpha carries the faded opacity.
                var quadA = new Color(radiusCurveValue, warmth, Math.Clamp(a / RadiusEncode, 0f, 1f), _sa[i]);
                var quadB = new Color(radiusCurveValue, warmthB, Math.Clamp(b / RadiusEncode, 0f, 1f), _sa[i + 1]);
                buildColors[verticesStart] = quadA; buildColors[verticesStart + 1] = quadA;
                buildColors[verticesStart + 2] = quadB; buildColors[verticesStart + 3] = quadB;

                int baseIndex = built * 6;
                // Two triangles per quad: (0,1,2) and (1,3,2).
                buildIndices[baseIndex + 0] = verticesStart;
                buildIndices[baseIndex + 1] = verticesStart + 1;
                buildIndices[baseIndex + 2] = verticesStart + 2;
                buildIndices[baseIndex + 3] = verticesStart + 1;
                buildIndices[baseIndex + 4] = verticesStart + 3;
                buildIndices[baseIndex + 5] = verticesStart + 2;

                built++;
            }
            // The buckets are reused across strips, so stale indices from a longer earlier strip
            // would otherwise draw old quads.
            Array.Clear(buildIndices, built * 6, buildIndices.Length - built * 6);   // unused quads render nothing

            // The whole bucket is submitted; the zeroed tail collapses onto vertex 0.
            RenderingServer.CanvasItemAddTriangleArray(canvas, buildIndices, buildPoints, buildColors, buildUVs);
        }

        /// <summary>
        /// Removes points crowded up against an already-kept one, and short back-steps, compacting
        /// the survivors to the front of the scratch arrays.
        /// </summary>
        private int DropCrowdedPoints(int count)
        {
            int kept = 1;   // _gp[0] — every curve needs its first sample
            for (int i = 1; i < count; i++)
            {
                float floor = MinPointGapWidths * MathF.Max(_gr[i], _gr[kept - 1]);
                bool isLast = i == count - 1;
                var seg = _gp[i] - _gp[kept - 1];

                if (!isLast && kept >= 2 && seg.Dot(_gp[kept - 1] - _gp[kept - 2]) < 0f
                             && seg.LengthSquared() < Sq(BacktrackWidths * DrawnHalfWidth * _gr[i])
                    || seg.LengthSquared() < floor * floor)
                {
                    // A crowded last point replaces the last kept one, so the strip still ends at
                    // the newest position or the head.
                    if (isLast && kept > 1) CopyPoint(i, kept - 1);
                    continue;
                }

                CopyPoint(i, kept++);
            }
            return kept;
        }

        private static float Sq(float v) => v * v;

        /// <summary>Three-point 1-2-1 smoothing of the interior values, endpoints fixed.</summary>
        private static void SmoothAlong(float[] v, int count)
        {
            if (count < 3) return;
            float a = v[0];
            for (int i = 1; i < count - 1; i++)
            {
                float b = v[i];
                v[i] = (a + 2f * b + v[i + 1]) * 0.25f;
                a = b;
            }
        }

        private void CopyPoint(int from, int to)
        {
            if (from == to) return;
            _gp[to] = _gp[from]; _gr[to] = _gr[from]; _ga[to] = _ga[from];
            _gl[to] = _gl[from]; _gg[to] = _gg[from];
        }

        /// <summary>
        /// The ribbon's own point for run index <paramref name="j"/> — retained nodes first, the
        /// head last.
        /// </summary>
        private static void GetPoint(Ribbon r, int from, int to, bool withHead, int j,
                                     out Vector2 position, out float radius, out float alpha, out float along, out float age01)
        {
            if (withHead && j == to - from)
            {
                position = r.HeadPosition;
                radius = r.HeadRadius;
                alpha = r.HeadDensity;
                along = r.HeadAlong;
                age01 = 0f;
                return;
            }
            ref readonly var n = ref r.Nodes[(r.Start + from + j) % r.Nodes.Length];
            position = n.Position;
            radius = n.Radius;
            age01 = Math.Clamp(n.Age / Math.Max(n.Lifetime, 1e-3f), 0f, 1f);
            alpha = n.Density
                    * Math.Clamp(MathF.Pow(n.MassRadius / MathF.Max(n.Radius, n.MassRadius), JointHalfWidths), .5f, 1f)
                    * (1f - Mathf.SmoothStep(.55f, 1f, age01));
            along = n.Along;
        }

        private bool Valid(int slot) => slot >= 0 && slot < _ribbons.Length;

        /// <summary>
        /// Start is the buffer index of the oldest node and Count the number retained. The head
        /// lives beside the buffer and never occupies a slot.
        /// </summary>
        private sealed class Ribbon
        {
            public int Start, Count;
            public bool InUse;
            public float Warmth;
            public bool HeadLive;
            public ulong HeadFrame;
            public Vector2 HeadPosition;
            public float HeadRadius, HeadDensity, HeadAlong;
            public bool NextBreaks;
            public Node[] Nodes = Array.Empty<Node>();
            public float HeadFade = HeadFadeWidths;
        }

        public struct Node
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public Vector2 Drift;
            public Vector2 Outward;
            public float Age;
            public float Lifetime;
            public float Radius;
            public float InitialRadius;
            public float MassRadius;
            public float Growth;
            public float Density;
            public float Along;
            public float WakeSpread;
            public float GrowRate;
            public float GrowSeconds;
            public float Buoyancy;
            /// <summary>
            /// Marks a node that starts a new run and is not joined to the node before it.
            /// </summary>
            public bool Break;
            /// <summary>
            /// A moving surface segment that the node cannot sink below during its first
            /// SupportSeconds; the half-width bounds the contact along the surface.
            /// </summary>
            public Vector2 SupportPoint;
            public Vector2 SupportNormal;
            public Vector2 SupportVelocity;
            public float SupportHalfWidth;
            public float SupportSeconds;
        }
    }
}
