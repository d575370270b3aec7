#nullable enable
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// The planet layer compositor: two reduced-resolution targets hold the per-body draw and are composited back as textures,
/// backdrop behind and front-layer children in front. Children that belong to another layer are moved under proxies parented at the
/// world root, so they keep their transform, visibility and tint while drawing on their own layer.
/// </summary>
internal sealed class PlanetLayerCompositorController {
    // REF:PAINT: the screen layer and the planet back and front layers.
    private const uint ScreenLayer = 1 << 0;
    private const uint BackLayer = 1 << 18;
    private const uint FrontLayer = 1 << 19;
    private const uint PlanetLayers = BackLayer | FrontLayer;
    private const int FrontCompositeZ = 20;
    // REF:PAINT: how often the tree is walked for added and removed planets and routing changes.
    private const int RescanFrames = 30;
    // REF:PAINT: how often the gate re-estimates the screen cost.
    private const int GateFrames = 10;
    private const int GateDwellFrames = 30;
    private const int LearnedDwellFrames = 6;
    private const ulong LearnedFlipDwellUsec = 1500000;
    private const int SampleLag = 2;
    private const int SettleFrames = 4;
    private const double MaxSampleMs = 100.0;
    // The screen is sampled on a coarse grid to weigh each planet's share of it.
    private const int GateColumns = 6;
    private const int GateRows = 12;

    internal static readonly PlanetLayerLearning Learning = new();

    private readonly PlanetLayerCompositor _node;
    private readonly Node2D _worldRoot;
    private readonly Func<double> _scale;
    private readonly Func<bool> _forced;

    private Viewport? _screen;
    private SubViewport? _back;
    private SubViewport? _front;
    private PlanetLayerCompositor.Composite? _backComposite;
    private PlanetLayerCompositor.Composite? _frontComposite;
    private uint _screenMask;
    private bool _attached;
    private bool _active;
    private bool _selfAdding;
    private int _framesToRescan;
    private PlanetLayerResolution.Target _target;

    private int _framesToGate;
    /// <summary>
    /// Starting at the full dwell lets the first toggle happen at once.
    /// </summary>
    private int _framesSinceToggle = GateDwellFrames;
    private ulong _toggleUsec;
    private bool _gateOn;
    private bool _heavy;
    private double _estimateMs;
    private bool _airOnly;
    private int _airEstimates;
    // The number of consecutive air-only estimates before the air-only scale applies.
    private const int AirOnlyEstimates = 3;
    private PlanetLayerLearning.Verdict _learned;
    private int _historyHead;
    private ulong _lastPreDrawUsec;
    private bool _measuring;
    // The focus the gate last verdicted.
    private (string? PlanetId, int Octave) _learnedView = (null, int.MinValue);
    // The view at the gate's last toggle.
    private (string? PlanetId, int Octave) _toggleView = (null, int.MinValue);
    private readonly (string? PlanetId, double Scale, bool Active)[] _history = new (string? PlanetId, double Scale, bool Active)[3];
    // The frames after a toggle that are not recorded.
    private int _settle = SettleFrames;

    private readonly List<PlanetVisual> _roots = [];
    private readonly HashSet<ulong> _rootIds = [];
    private readonly List<Escape> _escapes = [];
    private readonly Vec2D[] _gateSamples = new Vec2D[GateRows * GateColumns];
    private readonly List<CanvasItem> _gatedAncestors = [];
    private bool _dirty = true;
    /// <summary>
    /// NaN never compares equal, so the first Sync after activation always applies the size.
    /// </summary>
    private double _appliedScale = double.NaN;
    private Transform2D _canvas;
    private Transform2D _worldRootGlobal;
    private bool _backShown;
    private bool _frontShown;
    private bool _backDrawn;
    private bool _frontDrawn;

    /// <param name="node">The scene node the controller builds its targets under.</param>
    /// <param name="worldRoot">The canvas parent of the planets being retargeted.</param>
    /// <param name="scale">The requested draw scale; below one the reduced path may apply.</param>
    /// <param name="forced">Whether the scale path is forced on, which overrides the gate.</param>
    public PlanetLayerCompositorController(PlanetLayerCompositor node, Node2D worldRoot, Func<double> scale, Func<bool> forced) {
        _node = node;
        _worldRoot = worldRoot;
        _scale = scale;
        _forced = forced;
    }

    /// <summary>The latest estimate of the screen's draw cost.</summary>
    public double EstimateMs => _estimateMs;

    /// <summary>Whether the compositor currently draws the planets through the reduced targets.</summary>
    public bool Active => _active;

    /// <summary>The pixel size of the planet targets while the controller is active; zero when the controller is inactive.</summary>
    public Vector2I TargetPixels => _active ? new Vector2I(_target.TextureWidth, _target.TextureHeight) : Vector2I.Zero;

    /// <summary>Wires the controller into the tree so new planets trigger a rescan and the per-frame routing runs; idempotent.</summary>
    public void Attach() {
        if (_attached) {
            return;
        }
        _attached = true;
        // The screen viewport is captured once, at attach.
        _screen = _node.GetViewport();
        _node.GetTree().NodeAdded += OnNodeAdded;
        RenderingServer.FramePreDraw += OnPreDraw;
    }

    /// <summary>Tears the controller down, freeing the targets and composites and restoring the screen layers; idempotent.</summary>
    public void Detach() {
        if (!_attached) {
            return;
        }
        _attached = false;
        _node.GetTree().NodeAdded -= OnNodeAdded;
        RenderingServer.FramePreDraw -= OnPreDraw;
        // Deactivate runs before the targets are freed, so items are returned and masks restored
        // while the nodes still exist.
        Deactivate();
        FreeNode(_backComposite);
        FreeNode(_frontComposite);
        FreeNode(_back);
        FreeNode(_front);
        _backComposite = _frontComposite = null;
        _back = _front = null;
    }

    private void OnNodeAdded(Node node) {
        // REF:PAINT: skipped while the controller's own targets, composites, and proxies are being added.
        if (!_active || _selfAdding || node is not CanvasItem) {
            return;
        }
        if (GodotObject.IsInstanceValid(_worldRoot) && _worldRoot.IsAncestorOf(node)) {
            _dirty = true;
        }
    }

    private void OnPreDraw() {
        if (!GodotObject.IsInstanceValid(_worldRoot) || !_worldRoot.IsInsideTree()) {
            return;
        }
        var scale = PlanetLayerResolution.ClampScale(_scale());
        // Learning runs on every frame below full zoom unless forced, whether or not the layers
        // are on, so both states get measured.
        if (scale < 1.0 && !_forced()) {
            Learn();
        }
        if (scale >= 1.0 || (!_forced() && !Gate(scale))) {
            if (_active) {
                Deactivate();
            }
            return;
        }
        // GODOT: the targets are created on the first frame out of full zoom and used from the next one.
        if (!_active) {
            if (_back is null) {
                CreateTargets();
                return;
            }
            Activate();
        }
        if (!_forced()) {
            scale = PlanetLayerResolution.TieredScale(scale, _heavy);
            // Air-only views never draw above half scale.
            if (_airOnly) {
                scale = Math.Min(scale, 0.5);
            }
        }
        // REF:PAINT: outside dirty frames a timer counts the rescan down.
        if (_dirty || --_framesToRescan <= 0) {
            Rescan();
        }
        Sync(scale);
    }

    private void Activate() {
        _active = true;
        _dirty = true;
        _screenMask = _screen!.CanvasCullMask;
        // The screen stops drawing both planet bits while the layers are on (the literals equal
        // BackLayer and FrontLayer), so planets are not drawn twice. The saved mask is restored as
        // a whole by Deactivate.
        _screen.CanvasCullMask = _screenMask & ~(1u << 18) & ~(1u << 19);
        // Every canvas ancestor of the worldRoot takes both planet bits, so the chain above the
        // planets also matches the targets' masks, each of which holds one planet bit. The list
        // lets Deactivate strip the bits from exactly these items again.
        for (Node? n = _worldRoot; n is CanvasItem item; n = n.GetParent()) {
            item.VisibilityLayer |= PlanetLayers;
            _gatedAncestors.Add(item);
        }
        _appliedScale = double.NaN;
        // A default canvas forces the transforms to be pushed on the first Sync.
        _canvas = default;
        _backShown = _frontShown = _backDrawn = _frontDrawn = false;
        if (PerfProbe.Enabled) {
            GD.Print("PERF planet layers: reduced on, estimate ms=", _estimateMs.ToString("F1"),
                " learned=", _learned.ToString(), " heavy=", _heavy.ToString(), " air=", _airOnly.ToString());
        }
    }

    private void CreateTargets() {
        _back = NewTarget("PlanetBackTarget", BackLayer);
        _front = NewTarget("PlanetFrontTarget", FrontLayer);
        _backComposite = NewComposite("PlanetBackComposite", _back!, 0);
        _frontComposite = NewComposite("PlanetFrontComposite", _front!, FrontCompositeZ);
        // GODOT: first among the worldRoot's children, so it draws beneath the others.
        _worldRoot.MoveChild(_backComposite, 0);
        ShaderWarmup.Run(_node, Viewport.Msaa.Disabled, _screen!.UseHdr2D);
    }

    private void Deactivate() {
        if (!_active) {
            return;
        }
        _active = false;
        // Escapes are released before the layers are reset, so each item is back under its host
        // first.
        foreach (var escape in _escapes) {
            Release(escape);
        }
        _escapes.Clear();
        // REF:PAINT: everything goes back on the screen layer.
        foreach (var root in _roots) {
            if (GodotObject.IsInstanceValid(root)) {
                SetLayerTree(root, ScreenLayer);
            }
        }
        _roots.Clear();
        _rootIds.Clear();
        if (GodotObject.IsInstanceValid(_screen)) {
            _screen.CanvasCullMask = _screenMask;
        }
        foreach (var item in _gatedAncestors) {
            if (GodotObject.IsInstanceValid(item)) {
                item.VisibilityLayer &= ~PlanetLayers;
            }
        }
        _gatedAncestors.Clear();
        // The targets are idled and hidden here but kept for reuse; only Detach frees them.
        if (_back is not null && GodotObject.IsInstanceValid(_back)) {
            _back.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            _front!.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            _backComposite!.Visible = false;
            _frontComposite!.Visible = false;
        }
        if (PerfProbe.Enabled) {
            GD.Print("PERF planet layers: reduced off, estimate ms=", _estimateMs.ToString("F1"), " learned=", _learned.ToString());
        }
    }

    /// <summary>
    /// Whether the composite path should be on at this zoom, from the estimated screen cost and the learned verdict, with a dwell
    /// between toggles.
    /// </summary>
    private bool Gate(double scale) {
        _framesSinceToggle++;
        if (--_framesToGate <= 0) {
            // In air-only mode the estimate is refreshed every frame rather than every tenth.
            _framesToGate = _airOnly ? 1 : GateFrames;
            _estimateMs = EstimateScreenMs();
        }
        var on = _airOnly
            ? PlanetLayerCost.Worth(_estimateMs, Math.Min(scale, 0.5), _gateOn, 1.2)
            : PlanetLayerCost.Worth(_estimateMs, scale, _gateOn, 2.8);
        var heavy = on && PlanetLayerResolution.Heavy(_estimateMs, _heavy);
        var dwell = GateDwellFrames;
        // A learned verdict overrides the estimate: Reduced and ReducedHeavy force the layers on,
        // ReducedHeavy also forces heavy, and OnTime or NoGain force both off. Each shortens the
        // dwell from 30 to 6 frames.
        switch (_learned) {
            case PlanetLayerLearning.Verdict.Reduced:
            case PlanetLayerLearning.Verdict.ReducedHeavy:
                heavy |= _learned == PlanetLayerLearning.Verdict.ReducedHeavy;
                on = true;
                dwell = LearnedDwellFrames;
                break;
            case PlanetLayerLearning.Verdict.OnTime:
            case PlanetLayerLearning.Verdict.NoGain:
                on = heavy = false;
                dwell = LearnedDwellFrames;
                break;
        }
        // REF:PAINT: a learned verdict on the view of the last toggle waits out the flip dwell.
        var flipHeld = _learned is not (PlanetLayerLearning.Verdict.Unknown or PlanetLayerLearning.Verdict.ForceTrialLowHeadroom)
            && _learnedView == _toggleView
            && Godot.Time.GetTicksUsec() - _toggleUsec < LearnedFlipDwellUsec;
        if (on != _gateOn || heavy != _heavy) {
            if (_framesSinceToggle >= dwell && !flipHeld) {
                _gateOn = on;
                _heavy = heavy;
                _framesSinceToggle = 0;
                _toggleView = _learnedView;
                _toggleUsec = Godot.Time.GetTicksUsec();
                // The settle count keeps the next four frames, which straddle the switch, out of
                // the learning.
                _settle = SettleFrames;
            }
        }
        return _gateOn;
    }

    /// <summary>
    /// Measures this frame's time and GPU render time and records them for the focus planet of an earlier frame, then asks the learning
    /// for a verdict on the current focus.
    /// </summary>
    private void Learn() {
        var viewport = _screen!.GetViewportRid();
        if (!_measuring) {
            _measuring = true;
            RenderingServer.ViewportSetMeasureRenderTime(viewport, true);
        }
        // GODOT: the gap between consecutive FramePreDraw signals is the frame time.
        var now = Godot.Time.GetTicksUsec();
        // The first call has no previous signal and reports zero.
        var msLastFrame = _lastPreDrawUsec == 0 ? 0.0 : (now - _lastPreDrawUsec) / 1000.0;
        _lastPreDrawUsec = now;
        var gpuMs = RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewport);
        var focus = FocusPlanet();
        var planetId = focus.PlanetId;
        var scale = focus.Scale;
        // With three slots, the slot overwritten here is the one written three calls earlier. That
        // frame's focus and state get this frame's timing.
        _historyHead = (_historyHead + 1) % _history.Length;
        var entry = _history[_historyHead];
        _history[_historyHead] = (planetId, scale, _active);
        if (_settle > 0) {
            _settle--;
        } else if (!GetTreePaused() && entry.PlanetId != null && msLastFrame < MaxSampleMs && !_airOnly) {
            Learning.Record(entry.PlanetId!, entry.Scale, entry.Active, msLastFrame, gpuMs);
        }
        _learnedView = (planetId, PlanetLayerLearning.OctaveOf(scale));
        _learned = planetId == null || _airOnly ? PlanetLayerLearning.Verdict.Unknown : Learning.Advice(planetId, scale, TargetIntervalMs());
    }

    private bool GetTreePaused() {
        return _node.GetTree().Paused;
    }

    /// <summary>
    /// The routable visible planet whose surface the camera is closest to, and the camera's zoom on it.
    /// </summary>
    private (string? PlanetId, double Scale) FocusPlanet() {
        string? planetId = null;
        var scale = 0.0;
        var nearest = double.MaxValue;
        for (int n = _worldRoot.GetChildCount(), child = 0; child < n; child++) {
            if (_worldRoot.GetChild(child) is not PlanetVisual planet || !Routable(planet) || !planet.Visible) {
                continue;
            }
            var controller = planet.Controller;
            var surface = (controller.BodyWorldPos - controller.WorldOrigin).Length - planet.Body!.Radius;
            // The negated test also lets a NaN distance take the focus; any later planet then
            // displaces it, since comparisons with NaN fail. On a tie the earlier child is kept.
            if (!(surface >= nearest)) {
                nearest = surface;
                planetId = planet.Body.Id;
                scale = controller.CameraZoom;
            }
        }
        return (planetId, scale);
    }

    /// <summary>The display's refresh interval in milliseconds, capped by the engine frame rate.</summary>
    private static double TargetIntervalMs() {
        var hz = DisplayServer.ScreenGetRefreshRate();
        // GODOT: an unavailable refresh rate falls back to sixty.
        if (!(hz > 1.0f)) {
            hz = 60.0f;
        }
        int maxFps = Godot.Engine.MaxFps;
        if (maxFps > 0 && maxFps < hz) {
            hz = maxFps;
        }
        return 1000.0 / hz;
    }

    /// <summary>The estimated draw cost of the visible planets, each weighted over a grid of screen samples.</summary>
    private double EstimateScreenMs() {
        var screen = _screen!.GetVisibleRect().Size;
        var worldToScreen = _worldRoot.GetGlobalTransformWithCanvas().AffineInverse();
        var total = 0.0;
        var airOnly = false;
        var anyVisible = false;
        for (int n = _worldRoot.GetChildCount(), child = 0; child < n; child++) {
            if (_worldRoot.GetChild(child) is not PlanetVisual planet || !Routable(planet) || !planet.IsVisibleInTree()) {
                continue;
            }
            var controller = planet.Controller;
            var body = planet.Body!;
            var origin = controller.BodyWorldPos - controller.WorldOrigin;
            var sample = 0;
            for (var row = 0; row < GateRows; row++) {
                for (var column = 0; column < GateColumns; column++) {
                    // Samples are cell centres: with six columns the first lies at one twelfth of
                    // the width.
                    var point = new Vector2((column + 0.5f) / GateColumns * screen.X, (row + 0.5f) / GateRows * screen.Y);
                    // Despite its name, this maps screen points into the worldRoot's local space;
                    // the planet origin is then subtracted.
                    var world = worldToScreen * point;
                    _gateSamples[sample++] = new Vec2D(world.X - origin.X, world.Y - origin.Y);
                }
            }
            // The floor keeps a zero zoom from dividing by zero.
            var surface = 1.0 / Math.Max(controller.CameraZoom, 1e-12);
            var planetAirOnly = PlanetLayerCost.IsAirOnly(body, _gateSamples);
            total += PlanetLayerCost.Average(body, _gateSamples, surface, planetAirOnly);
            // The screen counts as air-only only when every visible planet is. With none visible
            // it does not.
            airOnly = anyVisible ? airOnly & planetAirOnly : planetAirOnly;
            anyVisible = true;
        }
        // A run of air-only estimates switches to the air-only scale; PERF_AIRSCALE=off turns it off.
        _airEstimates = airOnly ? _airEstimates + 1 : 0;
        // Three air-only estimates in a row are needed; any other estimate resets the run.
        _airOnly = _airEstimates >= AirOnlyEstimates && !PerfProbe.Hidden("airscale");
        return total;
    }

    private SubViewport NewTarget(string name, uint layer) {
        var target = new SubViewport();
        target.Name = name;
        // Sharing the screen's World2D makes the target draw the same canvas items, filtered to
        // one planet layer by its cull mask.
        target.World2D = _screen!.World2D;
        // A transparent background lets the composites blend over the content behind them.
        target.TransparentBg = true;
        target.Disable3D = true;
        target.GuiDisableInput = true;
        target.PhysicsObjectPicking = false;
        target.AudioListenerEnable2D = false;
        target.Msaa2D = Viewport.Msaa.Disabled;
        target.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
        target.UseHdr2D = _screen!.UseHdr2D;
        target.Snap2DTransformsToPixel = false;
        target.Snap2DVerticesToPixel = false;
        target.CanvasItemDefaultTextureFilter = _screen.CanvasItemDefaultTextureFilter;
        target.CanvasItemDefaultTextureRepeat = _screen.CanvasItemDefaultTextureRepeat;
        target.CanvasCullMask = layer;
        target.Size2DOverrideStretch = true;
        // The target stays idle until Show enables it.
        target.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        // The flag makes OnNodeAdded ignore this add.
        _selfAdding = true;
        _node.AddChild(target, false, Node.InternalMode.Disabled);
        _selfAdding = false;
        return target;
    }

    private PlanetLayerCompositor.Composite NewComposite(string name, SubViewport target, int z) {
        var composite = new PlanetLayerCompositor.Composite {
            Name = name,
            ZIndex = z,
            Visible = false,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled,
            // GODOT: the target's texture is composited with premultiplied alpha.
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha }
        };
        _selfAdding = true;
        _worldRoot.AddChild(composite, false, Node.InternalMode.Disabled);
        _selfAdding = false;
        composite.Show(target.GetTexture(), Vector2.Zero);
        return composite;
    }

    private void Rescan() {
        _dirty = false;
        _framesToRescan = RescanFrames;
        // Divert marks each escape it still finds; the ones left unmarked are released after the
        // walk.
        foreach (var escape in _escapes) {
            escape.Seen = false;
        }
        _roots.Clear();
        for (int n = _worldRoot.GetChildCount(), child = 0; child < n; child++) {
            if (_worldRoot.GetChild(child) is not PlanetVisual planet) {
                continue;
            }
            var id = planet.GetInstanceId();
            if (!Routable(planet)) {
                // Body gone or black hole: back to the full resolution path.
                if (_rootIds.Remove(id)) {
                    SetLayerTree(planet, ScreenLayer);
                }
                continue;
            }
            _rootIds.Add(id);
            _roots.Add(planet);
            if (planet.VisibilityLayer != BackLayer) {
                planet.VisibilityLayer = BackLayer;
            }
            // Z is made absolute so children classify by their on-screen depth.
            var z = planet.ZAsRelative ? _worldRoot.ZIndex + planet.ZIndex : planet.ZIndex;
            Classify(planet, z, BackLayer, false);
        }
        // A child no longer found goes back to its parent and, outside the planets, to the screen layer.
        for (var i = _escapes.Count - 1; i >= 0; i--) {
            var escape = _escapes[i];
            if (escape.Seen) {
                continue;
            }
            Release(escape);
            if (GodotObject.IsInstanceValid(escape.Item) && !InsideRoot(escape.Item)) {
                SetLayerTree(escape.Item, ScreenLayer);
            }
            _escapes.RemoveAt(i);
        }
        // The ids can still hold planets that left the worldRoot and were never visited, which
        // makes the counts differ. Rebuilding from the roots drops them.
        if (_rootIds.Count != _roots.Count) {
            _rootIds.Clear();
            foreach (var root in _roots) {
                _rootIds.Add(root.GetInstanceId());
            }
        }
    }

    private bool InsideRoot(Node node) {
        foreach (var root in _roots) {
            if (root.IsAncestorOf(node)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>A planet is routed only when it has a body that is not a black hole.</summary>
    private static bool Routable(PlanetVisual planet) {
        return planet.Body is { IsBlackHole: false };
    }

    private void Classify(Node node, int parentZ, uint layer, bool escaped) {
        for (int n = node.GetChildCount(), child = 0; child < n; child++) {
            var next = node.GetChild(child);
            // A nested viewport draws its own canvas and is left untouched.
            if (next is Viewport) {
                continue;
            }
            if (next is not CanvasItem item) {
                // Non-canvas nodes pass their parent's z and layer straight through.
                Classify(next, parentZ, layer, escaped);
                continue;
            }
            var z = item.ZAsRelative ? parentZ + item.ZIndex : item.ZIndex;
            var itemLayer = layer;
            var itemEscaped = escaped;
            // Below an escaped item no child is reclassified; the whole subtree follows the
            // escaped item's layer.
            if (!escaped) {
                var target = PlanetLayerResolution.Classify(z);
                // With this flag, front children take the route below to the screen layer at full
                // resolution.
                if (target == PlanetLayerTarget.Front && PerfProbe.PlanetFrontFull) {
                    target = PlanetLayerTarget.Screen;
                }
                // Only a canvas parent can host a proxy. Children of a non-canvas node stay on the
                // planet layer.
                if (target != PlanetLayerTarget.Back && node is CanvasItem parent) {
                    // Anything routed other than Front goes to the full-resolution screen layer.
                    itemLayer = target == PlanetLayerTarget.Front ? FrontLayer : ScreenLayer;
                    itemEscaped = true;
                    Divert(item, parent, parentZ, target, itemLayer);
                }
            }
            if (item.VisibilityLayer != itemLayer) {
                item.VisibilityLayer = itemLayer;
            }
            Classify(item, z, itemLayer, itemEscaped);
        }
    }

    private void Divert(CanvasItem item, CanvasItem parent, int parentZ, PlanetLayerTarget target, uint layer) {
        Escape? existing = null;
        foreach (var escape in _escapes) {
            if (ReferenceEquals(escape.Item, item)) {
                existing = escape;
                break;
            }
        }
        // A parent change rebuilds the proxy.
        if (existing is null || !ReferenceEquals(existing.Parent, parent)) {
            if (existing is not null) {
                Release(existing);
                _escapes.Remove(existing);
            }
            var proxy = new Node2D { Name = "PlanetLayerProxy" };
            _selfAdding = true;
            _worldRoot.AddChild(proxy, false, Node.InternalMode.Disabled);
            _selfAdding = false;
            existing = new Escape { Item = item, Parent = parent, Proxy = proxy, Target = target };
            _escapes.Add(existing);
            FollowParent(existing, true);
        }
        existing.Seen = true;
        existing.Target = target;
        if (existing.Proxy.VisibilityLayer != layer) {
            existing.Proxy.VisibilityLayer = layer;
        }
        // The proxy is parented at the worldRoot, so its z is relative to the worldRoot's.
        var relativeZ = parentZ - _worldRoot.ZIndex;
        if (existing.Proxy.ZIndex != relativeZ) {
            existing.Proxy.ZIndex = relativeZ;
        }
        // Only the rendering-server parent changes; the scene tree keeps the item under its host.
        // The item's own transform now applies relative to the proxy, which copies the host's
        // global transform.
        RenderingServer.CanvasItemSetParent(item.GetCanvasItem(), existing.Proxy.GetCanvasItem());
    }

    /// <summary>Copies the host's transform, visibility and tint below the worldRoot onto the proxy.</summary>
    private void FollowParent(Escape escape, bool force) {
        var host = escape.Parent;
        var parentTransform = host.GetGlobalTransform();
        if (force || parentTransform != escape.ParentTransform) {
            escape.ParentTransform = parentTransform;
            escape.Proxy.GlobalTransform = parentTransform;
        }
        // A hidden host hides its diverted children too.
        var visible = host.IsVisibleInTree();
        if (force || visible != escape.ParentVisible) {
            escape.ParentVisible = visible;
            escape.Proxy.Visible = visible;
        }
        // The tint is the product of the modulates from the host up to the worldRoot.
        var modulate = Colors.White;
        // The walk stops below the worldRoot because the proxy is the worldRoot's child and
        // inherits its modulate anyway.
        for (Node? ancestor = host; ReferenceEquals(ancestor, _worldRoot) is false && ancestor is not null; ancestor = ancestor.GetParent()) {
            if (ancestor is CanvasItem branch) {
                modulate *= branch.Modulate;
            }
        }
        if (force || modulate != escape.Modulate) {
            escape.Modulate = modulate;
            escape.Proxy.Modulate = modulate;
        }
    }

    private sealed class Escape {
        public required CanvasItem Item;
        public required CanvasItem Parent;
        public required Node2D Proxy;
        public PlanetLayerTarget Target;
        public Transform2D ParentTransform;
        public bool Seen;
        public bool ParentVisible = true;
        public Color Modulate = Colors.White;
    }

    private void Release(Escape escape) {
        var item = escape.Item;
        if (GodotObject.IsInstanceValid(item) && item.IsInsideTree() && GodotObject.IsInstanceValid(escape.Parent)) {
            // Restoring the draw index from the scene index puts the item back in its sibling
            // order under the host.
            RenderingServer.CanvasItemSetParent(item.GetCanvasItem(), escape.Parent.GetCanvasItem());
            RenderingServer.CanvasItemSetDrawIndex(item.GetCanvasItem(), item.GetIndex());
        }
        FreeNode(escape.Proxy);
    }

    private void Sync(double scale) {
        var back = _back!;
        var front = _front!;
        var screen = _screen!.GetVisibleRect().Size;
        var physical = ViewportPixels.Size(_screen);
        // For example, 1920×1080 visible on 3840×2160 physical pixels gives a ratio of 2.
        var ratio = (float)Math.Min(physical.X / Math.Max(screen.X, 1f), physical.Y / Math.Max(screen.Y, 1f));
        var logical = new Vector2I((int)Math.Round(screen.X * ratio), (int)Math.Round(screen.Y * ratio));
        var target = PlanetLayerResolution.TargetFor(logical.X, logical.Y, screen.X, screen.Y, scale);
        // The targets are resized and the composites re-pointed only when the target or scale
        // changes.
        if (target != _target || scale != _appliedScale) {
            _target = target;
            _appliedScale = scale;
            var pixels = new Vector2I(target.TextureWidth, target.TextureHeight);
            var size = new Vector2I(target.LogicalWidth, target.LogicalHeight);
            back.Size = pixels;
            front.Size = pixels;
            back.Size2DOverride = size;
            front.Size2DOverride = size;
            _backComposite!.Show(back.GetTexture(), size);
            _frontComposite!.Show(front.GetTexture(), size);
        }
        // REF:PAINT: the targets take the screen's canvas transform and the composites its inverse.
        var canvas = _screen.CanvasTransform;
        var worldRoot = _worldRoot.GlobalTransform;
        if (canvas != _canvas || worldRoot != _worldRootGlobal) {
            _canvas = canvas;
            _worldRootGlobal = worldRoot;
            back.CanvasTransform = canvas;
            front.CanvasTransform = canvas;
            var inverse = canvas.AffineInverse();
            _backComposite!.GlobalTransform = inverse;
            _frontComposite!.GlobalTransform = inverse;
        }
        var drawAbove = false;
        var screenRect = _screen.GetVisibleRect();
        // Walking backwards lets dead escapes be removed in place.
        for (var i = _escapes.Count - 1; i >= 0; i--) {
            var escape = _escapes[i];
            if (!GodotObject.IsInstanceValid(escape.Item) || !escape.Item.IsInsideTree() || !GodotObject.IsInstanceValid(escape.Parent)) {
                Release(escape);
                _escapes.RemoveAt(i);
                continue;
            }
            FollowParent(escape, false);
            // The front pass runs only while a visible front child draws on the screen.
            if (!drawAbove && escape.Target == PlanetLayerTarget.Front && escape.ParentVisible && escape.Item.Visible) {
                drawAbove = DrawsOnScreen(escape.Item, screenRect);
            }
        }
        var visibleToday = false;
        // The back target renders only while at least one routed planet is visible.
        for (int n = _roots.Count, i = 0; i < n; i++) {
            if (GodotObject.IsInstanceValid(_roots[i]) && _roots[i].IsVisibleInTree()) {
                visibleToday = true;
                break;
            }
        }
        Show(back, _backComposite!, visibleToday, visibleToday, ref _backShown, ref _backDrawn);
        Show(front, _frontComposite!, drawAbove, drawAbove, ref _frontShown, ref _frontDrawn);
    }

    private static bool DrawsOnScreen(CanvasItem item, Rect2 screen) {
        // Items with children, or without a draw-rect provider, count as drawing. A provider that
        // yields no rect counts as not drawing.
        if (item is not IPlanetLayerDrawRect provider || item.GetChildCount() > 0) {
            return true;
        }
        var rect = default(Rect2);
        if (!provider.TryGetLocalDrawRect(out rect)) {
            return false;
        }
        var xform = item.GetGlobalTransformWithCanvas();
        var end = rect.End;
        return PlanetLayerResolution.DrawsOnScreen(rect.Position.X, rect.Position.Y, end.X, end.Y, xform.X.X, xform.X.Y, xform.Y.X, xform.Y.Y,
            xform.Origin.X - screen.Position.X, xform.Origin.Y - screen.Position.Y, screen.Size.X, screen.Size.Y);
    }

    private static void Show(SubViewport target, PlanetLayerCompositor.Composite composite, bool render, bool visible,
        ref bool rendering, ref bool drawn) {
        // Properties are written only when they change.
        if (render != rendering) {
            rendering = render;
            target.RenderTargetUpdateMode = render ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        }
        if (visible != drawn) {
            drawn = visible;
            composite.Visible = visible;
        }
    }

    /// <summary>Queues a node for freeing when it is still valid.</summary>
    private static void FreeNode(Node? node) {
        if (node is not null && GodotObject.IsInstanceValid(node)) {
            node.QueueFree();
        }
    }

    private static void SetLayerTree(Node node, uint layer) {
        if (node is CanvasItem item && item.VisibilityLayer != layer) {
            item.VisibilityLayer = layer;
        }
        for (int n = node.GetChildCount(), child = 0; child < n; child++) {
            var next = node.GetChild(child);
            // Nested viewports keep their own layers.
            if (next is not Viewport) {
                SetLayerTree(next, layer);
            }
        }
    }
}
