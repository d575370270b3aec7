/*
 * Keeps one star shader material in step with a star's look and time, and lays the disc quad and
 * up to ten activity strips into the rendering server. Configure pushes the static look and photo
 * parameters, and a quality switch there forces all of them to be re-sent. Animate runs each
 * frame: it samples up to eight activity events, updates beam phase, veil and flash, and reassigns
 * slots only when the event key changes. Paint computes the view frame, writes per-view sampler
 * parameters and adds the disc triangles. It then redraws the activity strips from that same Frame
 * and alpha, which Animate reuses until the next Paint. Animate and Paint do nothing until
 * Configure has supplied a look, and Free releases the slot canvas items.
 */
using System;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Draws one star disc as a single canvas-item quad through the star shader. Flares,
/// prominences and jets are drawn in separate canvas items parented to the disc's item.
/// </summary>
public sealed class StarPainter
{
    /// <summary>
    /// Loaded through LazyResource and shared by every activity slot material of every painter.
    /// </summary>
    static readonly LazyResource<Shader> ActivityShaderResource = new("res://assets/shaders/star_activity.gdshader");

    static Shader ActivityShader => ActivityShaderResource.Value;
    static readonly StringName EvAParam = "ev_a", EvBParam = "ev_b", EvCParam = "ev_c";
    static readonly StringName ModeParam = "mode", SlotParam = "slot", ExtentParam = "extent";

    // Each slot takes one event; a flare on a large enough disc takes a second slot for its loops.
    private const int ActivitySlots = 10;

    /// <summary>
    /// Sent as the float "mode" uniform; DrawActivity also compares against these values to pick
    /// each strip's shape.
    /// </summary>
    const float LimbMode = 0f, FlareMode = 1f, FlareLoopsMode = 2f;

    /// <summary>
    /// A flare gets a second loops slot only when its DiscRadius is strictly greater than this.
    /// </summary>
    const double FlareLoopsMinimumDiscRadius = 0.8;
    /// <summary>
    /// Half-size of a flare's square, in event half-widths: HalfWidth 0.06 gives a box from -0.27
    /// to 0.27 in local units.
    /// </summary>
    const double FlareReachWidths = 4.5;

    /// <summary>
    /// The per-slot arrays below are indexed by slot. Items and materials are created lazily by
    /// UseSlot and then reused.
    /// </summary>
    readonly Rid[] _slotItems = new Rid[ActivitySlots];
    readonly ShaderMaterial[] _slotMaterials = new ShaderMaterial[ActivitySlots];
    /// <summary>
    /// Index into _events for the event the slot draws; a flare's two slots hold the same index.
    /// </summary>
    readonly int[] _slotEvent = new int[ActivitySlots];
    readonly float[] _slotMode = new float[ActivitySlots];
    /// <summary>
    /// True while the slot item holds triangles, so clearing touches only items that have content.
    /// </summary>
    readonly bool[] _slotDrawn = new bool[ActivitySlots];
    /// <summary>
    /// Last r_px written to each slot material; -1 on creation forces the first write.
    /// </summary>
    readonly float[] _slotRadiusPx = new float[ActivitySlots];

    /// <summary>
    /// Number of slots filled by the last AssignActivitySlots; slots at or above it are left empty
    /// when drawing.
    /// </summary>
    int _slotCount;
    Rid _activityParent;
    /// <summary>
    /// Alpha of the last successful Paint, reset to 0 at the start of every Paint, so strips are
    /// not drawn after a rejected Paint.
    /// </summary>
    float _activityAlpha;
    float _flashDrawn;

    /// <summary>
    /// Frees only the canvas items and leaves the slot materials in place. Clearing _activityParent
    /// makes the next Paint reparent any newly created items.
    /// </summary>
    public void Free()
    {
        for (var a = 0; a < ActivitySlots; a++)
        {
            if (!_slotItems[a].IsValid) continue;
            RenderingServer.FreeRid(_slotItems[a]);
            _slotItems[a] = default;
            _slotDrawn[a] = false;
        }

        _activityParent = default;
    }

    /// <summary>
    /// Fraction of the display dimming subtracted from the flash uniform in UpdateFlash.
    /// </summary>
    const double EvenDimmingShare = 0.6;

    /// <summary>
    /// Veil gain per unit of dimming: veil 0.2 with dimming 0.4 gives clamp(0.2 + 0.52) = 0.72.
    /// </summary>
    const double VeilPerDimming = 1.3;

    /// <summary>
    /// Total radians the veil direction sweeps as cycle progress goes 0 to 1, from -0.45 to +0.45
    /// around the base angle.
    /// </summary>
    const double VeilSweepRad = 0.9;

    /// <summary>
    /// Radians the veil direction turns per unit of dip; applied only when dip is not negative.
    /// </summary>
    const double VeilDipTurnRad = 2.39996323;

    double _dimming;

    /// <summary>
    /// One noise texture built lazily and shared by all painters and slot materials.
    /// </summary>
    static Texture2D? _noiseTexture;

    public ShaderMaterial Material { get; }
    public StarViewFrame Frame { get; } = new();

    StarLook? _look;
    Texture2D? _photo;

    /// <summary>
    /// long.MinValue never matches a sampled key, so the first Animate after construction or
    /// Configure always assigns slots.
    /// </summary>
    private long _eventsKey = long.MinValue;
    int _eventCount;

    /// <summary>
    /// Fixed capacity of eight events, filled by StarActivity.Sample or ShowcaseEvents; only the
    /// first _eventCount entries are read.
    /// </summary>
    readonly StarActivity.Event[] _events = new StarActivity.Event[8];
    /// <summary>
    /// Scratch buffers for one quad, reused by Paint and DrawActivity.
    /// </summary>
    readonly Vector2[] _vertices = new Vector2[4];
    readonly Vector2[] _uvs = new Vector2[4];
    readonly Color[] _colors = new Color[4];

    public const double MinRadiusPx = 0.35;

    /// <summary>
    /// A disc below MinRadiusPx is still painted while its beams reach at least this many pixels.
    /// </summary>
    public const double MinBeamReachPx = 6.0;

    double _shiftStops;

    /// <summary>
    /// How far the remnant light tint is taken away from plain luminance toward its colour.
    /// </summary>
    const float RemnantTintShare = 0.35f;

    Vector3 _shiftTint = Vector3.One;

    /// <summary>
    /// NaN compares unequal to any stops value, so the first SetShift always writes the tint.
    /// </summary>
    double _shiftDrawn = double.NaN;

    static bool _showcase;
    static bool _devLowQuality;

    /// <summary>
    /// Null until the first Configure, so the shader choice is made there at least once.
    /// </summary>
    bool? _lowQualityDrawn;
    /// <summary>
    /// NaN start makes the first UpdateBeamPhase write the uniform.
    /// </summary>
    float _beamPhase = float.NaN;

    /// <summary>
    /// The root meta flags are read at most once every 30 frames.
    /// </summary>
    static readonly StringName ShowcaseMeta = "star_showcase";
    static readonly bool DebugBuild = OS.IsDebugBuild();
    /// <summary>
    /// -1 never equals a frame bucket, so the first poll in a debug build reads the root meta.
    /// </summary>
    static int _showcaseCheckFrame = -1;

    static readonly StringName LowQualityMeta = "star_low_quality";
    static readonly bool Mobile = OS.HasFeature("mobile");

    /// <summary>
    /// Latched on the first showcase call so the scripted events stay anchored to that moment.
    /// </summary>
    double _showcaseStart = double.NaN;

    public StarPainter()
    {
        // Starts on the full-quality shader; Configure swaps to the mobile shader if LowQuality
        // holds.
        Material = new ShaderMaterial { Shader = StarShader };
        Material.SetShaderParameter(NoiseParam, NoiseTexture());
    }

    /// <summary>
    /// Returns a fixed set of seven events with the constant key -7, so slots are assigned once and
    /// kept. The epoch lies 1440 s before the first call, so at that moment a flare starting at
    /// epoch + 720 with duration 3600 is already at phase (1440 - 720) / 3600 = 0.2.
    /// </summary>
    int ShowcaseEvents(double time, out long key)
    {
        if (double.IsNaN(_showcaseStart)) _showcaseStart = time;
        key = -7;
        var epoch = _showcaseStart - 1440.0;

        _events[0] = new StarActivity.Event(StarActivity.Kind.Prominence, -2.0245819323134224 /* -116° */, epoch, 3600.0, 0.08, 0.10,
            VeilSweepRad, 0.0, 0.30, EvenDimmingShare, 0.5);
        _events[1] = new StarActivity.Event(StarActivity.Kind.Prominence,
            -1.7802358370342162 /* -102° */, epoch, 3600.0, 0.08, 0.10, VeilSweepRad, 0.0, EvenDimmingShare, -0.30, -0.40);
        _events[2] = new StarActivity.Event(StarActivity.Kind.Prominence, -1.5533430342749532 /* -89° */, epoch, 3600.0, 0.07, 0.09, VeilSweepRad, 0.0, 0.05, -0.50, 0.30);
        _events[3] = new StarActivity.Event(StarActivity.Kind.Prominence, -1.361356816555577 /* -78° */, epoch, 3600.0, 0.07, 0.12, VeilSweepRad, 0.0,
            VeilSweepRad, 0.20, EvenDimmingShare);
        _events[4] = new StarActivity.Event(StarActivity.Kind.Eruption, -1.117010721276371 /* -64° */, epoch + 900.0, 3600.0, 0.08, EvenDimmingShare, VeilSweepRad, 0.0, 0.50, 0.70, -0.50);
        _events[5] = new StarActivity.Event(StarActivity.Kind.Flare, -2.199114857512855 /* -126° */, epoch + 720.0, 3600.0, 0.06, 0.0, 1.0, 0.93,
            0.50, 0.40, 0.20);
        _events[6] = new StarActivity.Event(StarActivity.Kind.Flare, -1.4835298641951802 /* -85° */, epoch + 720.0, 3600.0, 0.07, 0.0, 1.0, 0.55,
            0.50, -0.20, 0.70);
        return 7;
    }

    /// <summary>
    /// Time is star seconds scaled by look speed. UpdateDimming must run before UpdateFlash because
    /// the flash value subtracts a share of _dimming. Slot reassignment and redrawing happen only
    /// when the event key differs from the last one.
    /// </summary>
    public void Animate()
    {
        if (_look is null) return;
        var t = VisualClock.StarSeconds * _look.Speed;
        // The scripted events are used only when the showcase flag is set, activity is at least
        // 0.2 and the star is not a remnant.
        var count = Showcase() && _look.Activity >= 0.2 && _look.Stage != StarSurface.Stage.Remnant
            ? ShowcaseEvents(t, out var key)
            : StarActivity.Sample(_look.Seed, _look.Activity, t, 1.0, _events, out key);
        _eventCount = count;
        UpdateBeamPhase();
        UpdateDimming();
        UpdateFlash(t);
        if (key == _eventsKey) return;
        _eventsKey = key;
        AssignActivitySlots();
        DrawActivity();
    }

    static bool Showcase()
    {
        PollDevMeta();
        return _showcase;
    }

    /// <summary>
    /// In release builds the dev flag stays false, so this is simply whether the platform reports
    /// the mobile feature.
    /// </summary>
    static bool LowQuality
    {
        get
        {
            PollDevMeta();
            return Mobile || _devLowQuality;
        }
    }

    /// <summary>
    /// Reads root meta at most once per 30-frame bucket: frames 0 to 29 share bucket 0, and frame
    /// 30 triggers a fresh read.
    /// </summary>
    static void PollDevMeta()
    {
        if (!DebugBuild) return;
        var frame = (int)Godot.Engine.GetProcessFrames();
        if (frame / 30 == _showcaseCheckFrame) return;
        _showcaseCheckFrame = frame / 30;
        var root = (Godot.Engine.GetMainLoop() as SceneTree)?.Root;
        _showcase = root is not null && root.HasMeta(ShowcaseMeta);
        _devLowQuality = root is not null && root.HasMeta(LowQualityMeta);
    }

    /// <summary>Veil level last written to the material, written only on change.</summary>
    float _veilDrawn = float.NaN;
    Vector2 _veilDirDrawn = new(float.NaN, float.NaN);

    /// <summary>
    /// The star's look, or null while nothing is configured.
    /// </summary>
    public StarLook? Look => _look;

    /// <summary>
    /// The stops value is stored on every call, but the tint is recomputed and pushed to the disc
    /// and all slot materials only when it changes.
    /// </summary>
    public void SetShift(double stops)
    {
        _shiftStops = stops;
        if (stops == _shiftDrawn) return;
        _shiftDrawn = stops;
        var (r, g, b) = RemnantTint(stops);
        _shiftTint = new Vector3(r, g, b);
        Material.SetShaderParameter(ShiftTintParam, _shiftTint);
        ApplyShiftToActivity();
    }

    /// <summary>
    /// Moves 35% of the way from luminance toward each channel: with lum 0.5 and red tint 1.0, red
    /// becomes 0.675. A non-positive luminance gives black.
    /// </summary>
    public static (float R, float G, float B) RemnantTint(double stops)
    {
        var (tr, tg, tb, lum) = RelativisticSky.RemnantLightTint(stops);
        if (lum <= 0) return (0f, 0f, 0f);
        return (Mathf.Lerp(lum, tr, RemnantTintShare),
            Mathf.Lerp(lum, tg, RemnantTintShare),
            Mathf.Lerp(lum, tb, RemnantTintShare));
    }

    /// <summary>
    /// Three layers are each skipped when unchanged: shader quality, then photo, then look.
    /// </summary>
    public void Configure(StarLook look, Texture2D? photo, double photoCutout, double photoRotation)
    {
        var low = LowQuality;
        if (_lowQualityDrawn != low)
        {
            // Clearing the caches forces the photo and look blocks below to run again, and the
            // next flash and shift to be rewritten into the swapped shader.
            _lowQualityDrawn = low;
            Material.Shader = low ? MobileStarShader : StarShader;
            Material.SetShaderParameter(NoiseParam, NoiseTexture());
            _look = null;
            _photo = null;
            _flashDrawn = -1f;
            _shiftDrawn = double.NaN;
        }

        // photo_scale is 0.5 times the cutout, clamped to (0, 1]; photo_rot turns the image.
        if (!ReferenceEquals(_photo, photo) || _look is null)
        {
            _photo = photo;
            Material.SetShaderParameter(PhotoParam, photo);
            // A non-finite or non-positive cutout falls back to 1; otherwise the cutout is clamped
            // to [0.001, 1], so a cutout of 0.4 gives photo_scale 0.2.
            var scale = double.IsFinite(photoCutout) && photoCutout > 0
                ? Math.Clamp(photoCutout, 0.001, 1.0)
                : 1.0;
            Material.SetShaderParameter(PhotoScaleParam, (float)(0.5 * scale));
            Material.SetShaderParameter(PhotoRotParam, new Vector2((float)Math.Cos(photoRotation), (float)Math.Sin(photoRotation)));
        }

        if (ReferenceEquals(_look, look)) return;
        _look = look;
        // Resetting the key and veil caches makes the next Animate reassign slots and rewrite the
        // veil level and direction for the new look.
        _eventsKey = long.MinValue;
        _veilDrawn = float.NaN;
        _veilDirDrawn = new Vector2(float.NaN, float.NaN);
        ConfigureActivity(look);

        Material.SetShaderParameter(PhotosphereParam, Rgb(look.Photosphere));
        Material.SetShaderParameter(ChromosphereParam, Rgb(look.Chromosphere));
        Material.SetShaderParameter(CoronaParam, Rgb(look.Corona));
        Material.SetShaderParameter(LimbParam, (float)look.LimbDarkening);
        Material.SetShaderParameter(CellFrequencyParam, (float)look.CellFrequency);
        Material.SetShaderParameter(SpotsParam, (float)look.Spots);
        Material.SetShaderParameter(GranulationParam, (float)look.Granulation);
        Material.SetShaderParameter(WhitenessParam, (float)look.Whiteness);
        var limb = look.LimbCoefficients;
        Material.SetShaderParameter(LimbRgbParam, new Vector3((float)limb.R, (float)limb.G, (float)limb.B));
        Material.SetShaderParameter(GravityDarkParam, (float)look.GravityDarkening);
        Material.SetShaderParameter(VeilParam, (float)look.Veil);
        Material.SetShaderParameter(VeilDirParam, new Vector2((float)Math.Cos(look.VeilAngleRad), (float)Math.Sin(look.VeilAngleRad)));
        Material.SetShaderParameter(NebulaParam, (float)look.Nebula);
        // Fractional part of the seed times a fixed constant; since % keeps the sign, a negative
        // seed gives a value in (-1, 0].
        Material.SetShaderParameter(SeedPhaseParam, (float)((look.Seed * 0.7548776662) % 1.0));
        Material.SetShaderParameter(ChromoParam, (float)look.ChromosphereStrength);
        Material.SetShaderParameter(CoronaBrightnessParam, (float)look.CoronaBrightness);
        Material.SetShaderParameter(CoronaReachParam, (float)look.CoronaReach);
        Material.SetShaderParameter(StreamersParam, (float)look.Streamers);
        Material.SetShaderParameter(GlowParam, (float)look.Glow);
        Material.SetShaderParameter(EnvelopeParam, (float)look.Envelope);
        Material.SetShaderParameter(IrregularityParam, (float)look.Irregularity);
        Material.SetShaderParameter(BeamsParam, (float)look.Beams);
        Material.SetShaderParameter(BeamSpinParam, (float)look.BeamSpin);
        Material.SetShaderParameter(BeamWidthParam, (float)look.BeamWidth);
        Material.SetShaderParameter(BeamReachParam, (float)look.BeamReach);
        Material.SetShaderParameter(JetsParam, (float)look.Jets);
        Material.SetShaderParameter(JetDirParam, new Vector2((float)Math.Cos(look.JetAngleRad), (float)Math.Sin(look.JetAngleRad)));
        Material.SetShaderParameter(SpeedParam, (float)look.Speed);
    }

    /// <summary>
    /// Returns false and clears the strips when there is no look, alpha is not positive, or the
    /// frame rejects the star. Otherwise it writes the per-view uniforms and adds the disc quad to
    /// canvasItem.
    /// </summary>
    public bool Paint(Rid canvasItem, double radius, Vec2D centre, double scale, double angle,
        double drawUnitsPerPixel, Vec2D viewMin, Vec2D viewMax, float alpha)
    {
        _activityAlpha = 0f;
        if (_look is null || alpha <= 0f)
        {
            ClearActivity();
            return false;
        }
        var frame = Frame;
        frame.Update(_look, radius, centre, scale, angle, drawUnitsPerPixel, viewMin, viewMax);
        // A disc below MinRadiusPx is still painted while its beams reach MinBeamReachPx.
        if (!frame.Visible || frame.RadiusPx < MinRadiusPx
            && (_look.Beams <= 0 || frame.RadiusPx * _look.ReachRadii < MinBeamReachPx))
        {
            ClearActivity();
            return false;
        }

        Material.SetShaderParameter(HorizonParam, frame.Horizon ? 1f : 0f);
        Material.SetShaderParameter(UpParam, ToGodot(frame.Up));
        Material.SetShaderParameter(AltitudeParam, (float)frame.Altitude);
        // Only horizon views send the real distance (1 / InverseDistance); other views send 1.
        Material.SetShaderParameter(DistanceParam, frame.Horizon ? (float)(1.0 / frame.InverseDistance) : 1f);
        Material.SetShaderParameter(RadiusPxParam, (float)frame.RadiusPx);
        for (var slot = 0; slot < 6; slot++) Material.SetShaderParameter(OctaveParams[slot], Sampler(frame.Octave[slot]));
        var weight = frame.OctaveWeight;
        var low = _lowQualityDrawn == true;
        var fade = (float)frame.EnteringFade;
        // Low quality keeps three octaves and fades the third; full quality keeps six and fades
        // the sixth.
        Material.SetShaderParameter(OctW0, low
            ? new Vector4((float)weight[0], (float)weight[1], (float)weight[2] * fade, 0f)
            : new Vector4((float)weight[0], (float)weight[1], (float)weight[2], (float)weight[3]));
        Material.SetShaderParameter(OctW1, low
            ? Vector4.Zero
            : new Vector4((float)weight[4], (float)weight[5] * fade, 0f, 0f));
        for (var slot = 0; slot < PositionParams.Length; slot++)
            Material.SetShaderParameter(PositionParams[slot], Sampler(frame.Position[slot]));
        for (var slot = 0; slot < GranuleParams.Length; slot++)
            Material.SetShaderParameter(GranuleParams[slot], Sampler(frame.Granule[slot]));
        Material.SetShaderParameter(GranuleCoarseParam, Sampler(frame.GranuleCoarse));
        // The second granule layer is weighted to zero in low quality.
        Material.SetShaderParameter(GranuleWeightParam, new Vector2((float)frame.GranuleWeight[0], low ? 0f : (float)frame.GranuleWeight[1]));
        for (var slot = 0; slot < DirectionParams.Length; slot++) Material.SetShaderParameter(DirectionParams[slot], Sampler(frame.Direction[slot]));
        var photo = _photo is null ? 0f : 1f;
        Material.SetShaderParameter(PhotoWeightParam, photo);

        // Vertex alpha carries the fade; the same colour goes to all four corners.
        var color = new Color(1f, 1f, 1f, alpha);
        for (var a = 0; a < 4; a++)
        {
            _vertices[a] = new Vector2((float)frame.Corners[a].X, (float)frame.Corners[a].Y);
            _uvs[a] = new Vector2((float)frame.CornerUv[a].X, (float)frame.CornerUv[a].Y);
            _colors[a] = color;
        }

        // Indices split corners 0-1-2-3 into two triangles sharing the 0-2 diagonal.
        RenderingServer.CanvasItemAddTriangleArray(canvasItem, Indices, _vertices, _colors, _uvs,
            null, null, default(Rid));
        _activityAlpha = alpha;
        // Reparenting comes before drawing so the strips follow the disc's item, and the strips
        // are rebuilt with this frame's geometry.
        AttachActivity(canvasItem);
        DrawActivity();
        return true;
    }

    void ConfigureActivity(StarLook look)
    {
        for (var a = 0; a < ActivitySlots; a++)
        {
            var material = _slotMaterials[a];
            if (material is not null) ApplyLook(material, look);
        }
    }

    /// <summary>
    /// Activity materials receive only the colours and speed from the look, not the full disc
    /// parameter set.
    /// </summary>
    void ApplyLook(ShaderMaterial material, StarLook look)
    {
        material.SetShaderParameter(PhotosphereParam, Rgb(look.Photosphere));
        material.SetShaderParameter(ChromosphereParam, Rgb(look.Chromosphere));
        material.SetShaderParameter(SpeedParam, (float)look.Speed);
    }

    /// <summary>
    /// Parents every activity item to the canvas item the disc was painted into.
    /// </summary>
    void AttachActivity(Rid canvasItem)
    {
        // Reparenting happens only when the target item changes; items created later are parented
        // directly in UseSlot.
        if (_activityParent == canvasItem) return;
        _activityParent = canvasItem;
        for (var a = 0; a < ActivitySlots; a++)
            if (_slotItems[a].IsValid) RenderingServer.CanvasItemSetParent(_slotItems[a], canvasItem);
    }

    void ClearActivity()
    {
        for (var a = 0; a < ActivitySlots; a++)
        {
            if (!_slotDrawn[a]) continue;
            RenderingServer.CanvasItemClear(_slotItems[a]);
            _slotDrawn[a] = false;
        }
    }

    /// <summary>
    /// Events are taken in order until ten slots are used. With eight flares on large discs, events
    /// 0 to 4 fill all ten slots and events 5 to 7 get none.
    /// </summary>
    void AssignActivitySlots()
    {
        _slotCount = 0;
        for (var eventIndex = 0; eventIndex < _eventCount && _slotCount < ActivitySlots; eventIndex++)
        {
            var evt = _events[eventIndex];
            if (evt.Kind == StarActivity.Kind.Flare)
            {
                UseSlot(eventIndex, FlareMode);
                // The loops slot is skipped when the flare slot just took the last free slot.
                if (evt.DiscRadius > FlareLoopsMinimumDiscRadius && _slotCount < ActivitySlots) UseSlot(eventIndex, FlareLoopsMode);
                continue;
            }

            UseSlot(eventIndex, LimbMode);
        }
    }

    void ApplyShiftToActivity()
    {
        foreach (var material in _slotMaterials) material?.SetShaderParameter(ShiftTintParam, _shiftTint);
    }

    /// <summary>
    /// Creates the slot's material and canvas item on first use, then writes the event's uniforms.
    /// _look is non-null here because only Animate reaches this path, after its null check.
    /// </summary>
    void UseSlot(int eventIndex, float mode)
    {
        var slot = _slotCount++;
        var material = _slotMaterials[slot];
        if (material is null)
        {
            material = new ShaderMaterial { Shader = ActivityShader };
            material.SetShaderParameter(NoiseParam, NoiseTexture());
            ApplyLook(material, _look!);
            material.SetShaderParameter(ShiftTintParam, _shiftTint);
            _slotMaterials[slot] = material;
            var item = RenderingServer.CanvasItemCreate();
            RenderingServer.CanvasItemSetMaterial(item, material.GetRid());
            if (_activityParent.IsValid) RenderingServer.CanvasItemSetParent(item, _activityParent);
            _slotItems[slot] = item;
            _slotRadiusPx[slot] = -1;
        }

        _slotEvent[slot] = eventIndex;
        _slotMode[slot] = mode;
        var evt = _events[eventIndex];
        // Only non-flare events are scaled by the look's prominence scale, matching the geometry
        // in DrawActivity.
        var prominenceScale = evt.Kind == StarActivity.Kind.Flare ? 1.0 : _look!.ProminenceScale;
        material.SetShaderParameter(EvAParam, new Vector4((float)Math.Cos(evt.AngleRad), (float)Math.Sin(evt.AngleRad),
            (float)(evt.HalfWidth * prominenceScale), (float)(evt.Height * prominenceScale)));
        material.SetShaderParameter(EvBParam, new Vector4((float)evt.Start, (float)evt.Duration,
            (float)evt.Strength, (float)evt.Kind));
        material.SetShaderParameter(EvCParam, new Vector4((float)evt.DiscRadius, (float)evt.Variant,
            (float)evt.Skew, (float)evt.Lean));
        material.SetShaderParameter(ModeParam, mode);
        // The slot uniform carries the event index, so both slots of one flare share it.
        material.SetShaderParameter(SlotParam, (float)eventIndex);
    }

    /// <summary>
    /// Every drawn item is cleared first. Slots in use then get an axis-aligned quad bounding their
    /// strip, with UVs in the strip's own tangent and radial coordinates so the shader can shape
    /// the event.
    /// </summary>
    void DrawActivity()
    {
        var frame = Frame;
        var drawLimb = _activityAlpha > 0f && frame.Visible && _activityParent.IsValid;
        var low = LowQuality;
        for (var slot = 0; slot < ActivitySlots; slot++)
        {
            if (!_slotItems[slot].IsValid) continue;
            if (_slotDrawn[slot])
            {
                RenderingServer.CanvasItemClear(_slotItems[slot]);
                _slotDrawn[slot] = false;
            }
            // Nothing is redrawn without a positive alpha, a visible frame and a parent item,
            // which leaves all strips empty.
            if (!drawLimb || slot >= _slotCount) continue;

            var evt = _events[_slotEvent[slot]];
            var flare = evt.Kind == StarActivity.Kind.Flare;
            var prominenceScale = flare ? 1.0 : _look!.ProminenceScale;
            var direction = new Vec2D(Math.Cos(evt.AngleRad), Math.Sin(evt.AngleRad));
            var mode = _slotMode[slot];

            Vec2D origin, e1, e2;
            double u0, u1, v0, v1;
            // A flare is a square centred at direction times DiscRadius, in the unrotated local
            // axes.
            if (mode == FlareMode)
            {
                var reach = FlareReachWidths * evt.HalfWidth;
                origin = direction * evt.DiscRadius;
                e1 = new Vec2D(1, 0);
                e2 = new Vec2D(0, 1);
                u0 = v0 = -reach; u1 = reach;
                v1 = reach;
            }
            else if (mode == FlareLoopsMode)
            {
                // Loops sit on the unit limb with e1 tangent and e2 outward; HalfWidth 0.1 gives
                // along 0.12, reach 0.16, limit 0.72 and an outer extent of 0.58.
                var along = evt.HalfWidth * 1.2;
                var reach = evt.HalfWidth * 1.6;
                var limit = (along + reach) * 2.5 + 0.02;
                origin = direction;
                e1 = new Vec2D(-direction.Y, direction.X);
                e2 = direction;
                u0 = -limit; u1 = limit;
                // The strip starts slightly inside the limb: 4 px worth of radius, so 0.04 at 100
                // px, never less than 0.005.
                v0 = -Math.Max(0.005, 4.0 / frame.RadiusPx);
                v1 = reach * 3.5 + 0.02;
            }
            else
            {
                // For a prominence with HalfWidth 0.08, Height 0.10 and scale 1, limit = 0.18 ×
                // 2.5 + 0.02 = 0.47 and the outer extent = 0.37.
                var along = evt.HalfWidth * prominenceScale;
                var height = evt.Height * prominenceScale;
                var limit = (along + height) * 2.5 + 0.02;
                origin = direction;
                e1 = new Vec2D(-direction.Y, direction.X);
                e2 = direction;
                u0 = -limit; u1 = limit;
                v0 = -Math.Max(0.005, 4.0 / frame.RadiusPx);
                v1 = height * 3.5 + 0.02;
            }

            // axis-aligned bound of the four corners in draw space, clipped to the viewport,
            // then expressed back in the strip's own coordinates for the UVs
            var minX = double.MaxValue; var minY = double.MaxValue;
            var maxX = double.MinValue; var maxY = double.MinValue;
            for (var corner = 0; corner < 4; corner++)
            {
                // Corners 0 to 3 run (u0,v0), (u1,v0), (u1,v1), (u0,v1), matching the Indices
                // winding.
                var u = corner is 0 or 3 ? u0 : u1;
                var v = corner < 2 ? v0 : v1;
                var draw = frame.ToDraw(origin + e1 * u + e2 * v);
                minX = Math.Min(minX, draw.X);
                minY = Math.Min(minY, draw.Y);
                maxX = Math.Max(maxX, draw.X);
                maxY = Math.Max(maxY, draw.Y);
            }

            minX = Math.Max(minX, frame.ViewMin.X);
            minY = Math.Max(minY, frame.ViewMin.Y);
            maxX = Math.Min(maxX, frame.ViewMax.X);
            maxY = Math.Min(maxY, frame.ViewMax.Y);
            // A strip entirely outside the viewport is skipped and its slot stays cleared.
            if (minX >= maxX || minY >= maxY) continue;

            for (var corner = 0; corner < 4; corner++)
            {
                var draw = new Vec2D(corner is 0 or 3 ? minX : maxX, corner < 2 ? minY : maxY);
                // Clipped draw-space corners are mapped back to local space and projected on e1
                // and e2, so UVs stay in strip coordinates after clipping.
                var toLocal = frame.ToLocal(draw) - origin;
                _vertices[corner] = new Vector2((float)draw.X, (float)draw.Y);
                _uvs[corner] = new Vector2((float)(toLocal.X * e1.X + toLocal.Y * e1.Y),
                    (float)(toLocal.X * e2.X + toLocal.Y * e2.Y));
                _colors[corner] = new Color(1f, 1f, 1f, _activityAlpha);
            }

            var material = _slotMaterials[slot];
            // Extent holds the unclipped strip bounds, not the clipped quad.
            material.SetShaderParameter(ExtentParam, new Vector4((float)u0,
                (float)u1, (float)v0, (float)v1));

            var slotRadiusPx = (float)frame.RadiusPx;
            if (_slotRadiusPx[slot] != slotRadiusPx)
            {
                _slotRadiusPx[slot] = slotRadiusPx;
                material.SetShaderParameter(RadiusPxParam, slotRadiusPx);
            }

            material.SetShaderParameter(QualityParam, low ? 0f : 1f);
            RenderingServer.CanvasItemAddTriangleArray(_slotItems[slot], Indices, _vertices, _colors, _uvs,
                null, null, default(Rid));
            _slotDrawn[slot] = true;
        }
    }

    /// <summary>
    /// Each active flare rises along a smoothstep over the first 5% of its duration and then decays
    /// as exp(-3.2·phase). Strength 1 at phase 0.05 gives 1 × 0.852 × 0.06 ≈ 0.051. The sum is then
    /// reduced by 0.6 times the dimming.
    /// </summary>
    void UpdateFlash(double time)
    {
        double flash = 0;
        for (var a = 0; a < _eventCount; a++)
        {
            var evt = _events[a];
            if (evt.Kind != StarActivity.Kind.Flare) continue;
            // Duration is floored at 0.001 so a zero duration does not divide by zero.
            var phase = (time - evt.Start) / Math.Max(evt.Duration, 0.001);
            if (phase is < 0 or > 1) continue;
            var rise = Math.Clamp(phase / 0.05, 0, 1); rise *= rise * (3 - 2 * rise);
            flash += evt.Strength * rise * Math.Exp(-phase * 3.2) * 0.06;
        }

        var value = (float)(flash - EvenDimmingShare * _dimming);
        // Changes under 0.002 are skipped unless the value moves onto or off exactly zero.
        if (Math.Abs(value - _flashDrawn) < 0.002f && value == 0f == (_flashDrawn == 0f)) return;
        _flashDrawn = value;
        Material.SetShaderParameter(FlashParam, value);
    }

    /// <summary>
    /// Stars without a dimming source leave _dimming at 0 and keep the veil and direction Configure
    /// wrote.
    /// </summary>
    void UpdateDimming()
    {
        _dimming = 0;
        var source = _look?.Dimming;
        if (source is null) return;
        var state = StarDimmingCycle.Sample(source, VisualClock.StarSeconds);
        _dimming = StarDimmingCycle.DisplayDimming(state.Dimming);
        var level = (float)Math.Clamp(_look!.Veil + VeilPerDimming * _dimming, 0.0, 1.0);
        // Writes on a change of at least 0.002, when the cache is NaN, or when exactly one of the
        // two values is zero.
        if (!(Math.Abs(level - _veilDrawn) < 0.002f) || !(level == 0f) == (_veilDrawn == 0f))
        {
            _veilDrawn = level;
            Material.SetShaderParameter(VeilParam, level);
        }

        // A negative dip keeps the base angle. Otherwise the direction turns with the dip and
        // sweeps with cycle progress, centred on progress 0.5.
        var angle = state.Dip < 0 ? _look.VeilAngleRad : _look.VeilAngleRad + state.Dip * VeilDipTurnRad
            + (state.Progress - 0.5) * VeilSweepRad;
        var direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        // The NaN cache makes this comparison false, so the first direction is always written.
        if (direction.DistanceSquaredTo(_veilDirDrawn) < 1.0E-06f) return;
        _veilDirDrawn = direction;
        Material.SetShaderParameter(VeilDirParam, direction);
    }

    void UpdateBeamPhase()
    {
        // The negated comparison also skips a NaN beam count.
        if (_look is null || !(_look.Beams > 0)) return;
        // Beam time falls back to star seconds when BeamSeconds is NaN.
        var seconds = double.IsNaN(VisualClock.BeamSeconds) ? VisualClock.StarSeconds : VisualClock.BeamSeconds;
        var phase = (float)StarBeamGeometry.PhaseAt(_look, seconds);
        if (phase == _beamPhase) return;
        _beamPhase = phase;
        Material.SetShaderParameter(BeamPhaseParam, phase);
    }

    static Vector4 Sampler(StarViewFrame.Sampler s)
        => new((float)s.A, (float)s.B, (float)s.OffsetX, (float)s.OffsetY);

    static Vector2 ToGodot(Vec2D v) => new((float)v.X, (float)v.Y);

    static Color Rgb(StarLook.Rgb c) => new((float)c.R, (float)c.G, (float)c.B, 1f);

    /// <summary>
    /// Built once from the default noise field as a 256×256 RGBA8 image with mipmaps, then reused.
    /// </summary>
    internal static Texture2D NoiseTexture()
    {
        if (_noiseTexture is not null) return _noiseTexture;
        var field = StarNoiseField.Default;
        var image = Image.CreateFromData(256, 256, false, Image.Format.Rgba8, field.Rgba);
        image.GenerateMipmaps(false);
        _noiseTexture = ImageTexture.CreateFromImage(image);
        return _noiseTexture;
    }

    static Shader StarShader => StarShaderResource.Value;
    static readonly LazyResource<Shader> StarShaderResource = new("res://assets/shaders/star.gdshader");

    static Shader MobileStarShader => MobileStarShaderResource.Value;
    static readonly LazyResource<Shader> MobileStarShaderResource = new("res://assets/shaders/star_mobile.gdshader");

    static readonly int[] Indices = [0, 1, 2, 0, 2, 3];

    static readonly StringName NoiseParam = "noise_tex";
    static readonly StringName PhotoParam = "photo_tex";
    static readonly StringName PhotoWeightParam = "photo_weight";
    static readonly StringName PhotoScaleParam = "photo_scale";
    static readonly StringName PhotoRotParam = "photo_rot";
    static readonly StringName HorizonParam = "horizon";
    static readonly StringName UpParam = "up";
    static readonly StringName AltitudeParam = "altitude";
    static readonly StringName DistanceParam = "distance_r";
    static readonly StringName RadiusPxParam = "r_px";
    static readonly StringName[] OctaveParams =
        ["oct0", "oct1", "oct2", "oct3", "oct4", "oct5"];
    static readonly StringName OctW0 = "oct_w0", OctW1 = "oct_w1";
    static readonly StringName[] PositionParams = ["pos0", "pos1", "pos2", "pos3"];
    static readonly StringName GranuleCoarseParam = "granc";
    static readonly StringName[] GranuleParams = ["gran0", "gran1"];
    static readonly StringName GranuleWeightParam = "gran_w";
    static readonly StringName[] DirectionParams = ["dir0", "dir1", "dir2", "dir3", "dir4"];

    static readonly StringName PhotosphereParam = "photosphere", ChromosphereParam = "chromosphere", CoronaParam = "corona";
    static readonly StringName LimbParam = "limb", CellFrequencyParam = "cell_frequency", SpotsParam = "spots";
    static readonly StringName GranulationParam = "granulation", WhitenessParam = "whiteness";
    static readonly StringName LimbRgbParam = "limb_rgb", GravityDarkParam = "gravity_dark";
    static readonly StringName VeilParam = "veil", VeilDirParam = "veil_dir", NebulaParam = "nebula";
    static readonly StringName SeedPhaseParam = "seed_phase", ChromoParam = "chromo";
    static readonly StringName CoronaBrightnessParam = "corona_brightness", CoronaReachParam = "corona_reach";
    static readonly StringName StreamersParam = "streamers", GlowParam = "glow", EnvelopeParam = "envelope";
    static readonly StringName IrregularityParam = "irregularity";
    static readonly StringName BeamsParam = "beams", BeamSpinParam = "beam_spin";
    static readonly StringName BeamWidthParam = "beam_width", BeamPhaseParam = "beam_phase", BeamReachParam = "beam_reach";
    static readonly StringName JetsParam = "jets", JetDirParam = "jet_dir", SpeedParam = "speed";

    public static bool HasAuthoredPhoto(CelestialBody body)
        => body.Appearance.Picture is { IsDrawable: true };

    /// <summary>
    /// Resolves a look once per body; the ConditionalWeakTable drops the entry when the body is
    /// collected.
    /// </summary>
    public static StarLook LookFor(CelestialBody body)
        => Looks.GetValue(body, static b => StarLook.Resolve(b));

    static readonly ConditionalWeakTable<CelestialBody, StarLook> Looks = new();
    static readonly StringName QualityParam = "quality";
    static readonly StringName FlashParam = "flash";
    static readonly StringName ShiftTintParam = "shift_tint";
}
