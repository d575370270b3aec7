/*
 * Keeps one shell's shader material in step with its cloud cover by remembering each uniform value
 * last written and writing only those that differ. Resolve picks the texture and evolution phase,
 * and Apply then writes colours, texture, evolution masks, flow, smear and fade from them,
 * returning true when the cover object changed. SetFloat writes through the material stored by
 * Apply, so Apply must run first on each instance. ForgetTime clears the stored time so the next
 * Apply measures no elapsed time.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// Writes one cloud shell's shader uniforms, each only when its value changes.
internal sealed class CloudCoverUniforms
{
    /// <summary>
    /// The lit altitude is the smaller of these two values. A radius of 1,000,000 gives 1,600; from
    /// 6,250,000 upward the 10,000 cap applies.
    /// </summary>
    private const double LitAltitudeMetres = 10000;
    private const double LitAltitudeRadiusShare = 0.0016;

    /// How fast the motion smear settles back when it shrinks; growth takes half the gap per frame.
    private const double SmearResponse = 0.15;

    /// <summary>
    /// Cached on first use; the platform's feature set stays fixed for the run.
    /// </summary>
    private static bool? _mobile;
    private static bool Mobile => _mobile ??= OS.HasFeature("mobile");

    private ShaderMaterial _material;
    private BodyCloudCover _cover;
    private Texture2D _texture;
    private bool _two;
    private bool _evolving;
    private double _smear;
    /// <summary>
    /// NaN never equals any float, so the first SetFloat or SetPoleLean for each of these always
    /// writes.
    /// </summary>
    private float _poleLean = float.NaN;
    private bool _equalArea = true;
    private float _drift = float.NaN;
    private float _shearA = float.NaN;
    private float _shearB = float.NaN;
    private float _weightA = float.NaN;
    private float _smearWritten = float.NaN;
    private float _fade = float.NaN;
    private float _evoPhase = float.NaN;
    private int _evoBaseSlot = -1;
    private double _lastPhase = double.NaN;
    private double _lastTime = double.NaN;

    public void SetPoleLean(ShaderMaterial material, float lean)
    {
        if (lean == _poleLean) return;
        _poleLean = lean;
        material.SetShaderParameter(SnPoleLean, lean);
    }

    /// The texture to draw and the phase it can show: a map cover's own map, else the baked texture
    /// at this width, else the preview while the detail is still baking.
    public static Texture2D Resolve(CelestialBody body, BodyCloudCover cover, int width, double wantedPhase,
        out double? phase)
    {
        phase = null;
        if (cover.UsesMap)
            return body != null ? BodyLookTextures.CloudMap(body) : null;
        var entry = CloudCoverTextures.Request(cover, width, wantedPhase);
        // Null when nothing has baked yet or when no baked slot can show the wanted phase.
        phase = entry.Texture == null ? null : CloudEvolution.UsablePhase(wantedPhase, entry.Slots);
        Texture2D texture = entry.Texture;
        // Only detail widths fall back. A preview-width entry with no usable phase has nothing
        // smaller to use.
        if (phase is null && entry.Width > CloudCoverTextures.PreviewWidth)
        {
            var preview = CloudCoverTextures.Request(cover, CloudCoverTextures.PreviewWidth, wantedPhase);
            phase = preview.Texture == null ? null : CloudEvolution.UsablePhase(wantedPhase, preview.Slots);
            texture = preview.Texture;
        }
        // A baked texture with no usable phase yields null, and the caller hides the shell. Map
        // covers return above with a null phase.
        return phase.HasValue ? texture : null;
    }

    public void ForgetTime() => _lastTime = double.NaN;

    /// Returns true when the cover itself changed.
    public bool Apply(ShaderMaterial material, double bodyRadius, BodyCloudCover cover, Texture2D texture,
        double? phase, double wantedPhase, double simTime, double radiusPx, float fade)
    {
        _material = material;
        bool coverChanged = false;
        // Compared by reference, so an equal but distinct cover object still rewrites the colours.
        if (!ReferenceEquals(cover, _cover))
        {
            _cover = cover;
            material.SetShaderParameter(SnTop, PlanetVisual.ColorFromAARRGGBB(cover.TopColor));
            material.SetShaderParameter(SnBase, PlanetVisual.ColorFromAARRGGBB(cover.BaseColor));
            material.SetShaderParameter(SnOpacity, 1f);
            material.SetShaderParameter(SnLimb, (float)cover.LimbThickening);
            material.SetShaderParameter(SnLift, (float)BodyDayCycle.CloudLift(
                Math.Min(LitAltitudeMetres, bodyRadius * LitAltitudeRadiusShare), bodyRadius));
            coverChanged = true;
        }
        if (!ReferenceEquals(texture, _texture))
        {
            _texture = texture;
            material.SetShaderParameter(SnMap, texture);
        }
        bool equalArea = !cover.UsesMap;
        if (equalArea != _equalArea)
        {
            _equalArea = equalArea;
            material.SetShaderParameter(SnEqualArea, equalArea);
        }
        bool evolving = phase.HasValue;
        if (evolving != _evolving)
        {
            _evolving = evolving;
            material.SetShaderParameter(SnEvolving, evolving);
        }
        double phaseSmear = 0;
        if (phase is { } usable)
        {
            // The shader phase always lies in [1, 2). Usable 5.3 gives base field 4 and evo_phase
            // 1.3.
            long baseField = (long)Math.Floor(usable) - 1;
            SetFloat(SnEvoPhase, (float)(usable - baseField), ref _evoPhase);
            int baseSlot = CloudEvolution.SlotOf(baseField);
            if (baseSlot != _evoBaseSlot)
            {
                _evoBaseSlot = baseSlot;
                // The three masks map the base slot and the next two to colour channels in order.
                // Base slot 2 gives blue, then red, then green.
                material.SetShaderParameter(SnEvoMask0, SlotMask(baseSlot));
                material.SetShaderParameter(SnEvoMask1, SlotMask(baseSlot + 1));
                material.SetShaderParameter(SnEvoMask2, SlotMask(baseSlot + 2));
            }
            // Skipped on the first evolving frame, when there is no earlier phase to compare with.
            if (!double.IsNaN(_lastPhase))
                phaseSmear = CloudEvolution.Smear(Math.Abs(wantedPhase - _lastPhase));
            _lastPhase = wantedPhase;
        }
        CloudFlowPhases flow = CloudPhase.Evaluate(cover, bodyRadius, simTime);
        // Two samples only off mobile, and only while the second one carries weight.
        bool two = !Mobile && flow.WeightA < 1;
        SetFloat(SnDrift, (float)flow.Drift, ref _drift);
        SetFloat(SnShearA, two ? (float)flow.ShearA : 0f, ref _shearA);
        SetFloat(SnShearB, two ? (float)flow.ShearB : 0f, ref _shearB);
        SetFloat(SnWeightA, two ? (float)flow.WeightA : 1f, ref _weightA);
        if (two != _two)
        {
            _two = two;
            material.SetShaderParameter(SnTwo, two);
        }
        // Zero after ForgetTime or on first use, so a shell shown again does not smear across the
        // time it was hidden.
        double elapsed = double.IsNaN(_lastTime) ? 0 : simTime - _lastTime;
        _lastTime = simTime;
        double smear = Math.Max(phaseSmear,
            CloudPhase.MotionSmear(elapsed, CloudPhase.PeriodSeconds(cover, bodyRadius), radiusPx));
        // Rising targets close half the gap per frame, and falling ones close 0.15 of it. From 0
        // toward 1 gives 0.5; a later target of 0 gives 0.425.
        _smear += (smear - _smear) * (smear > _smear ? 0.5 : SmearResponse);
        // Rounding to three decimals keeps tiny changes in smear or fade from causing a write
        // every frame.
        SetFloat(SnSmear, (float)Math.Round(_smear, 3), ref _smearWritten);
        SetFloat(SnFade, (float)Math.Round((double)fade, 3), ref _fade);
        return coverChanged;
    }

    /// <summary>
    /// Relies on _material having been stored by Apply.
    /// </summary>
    private void SetFloat(StringName name, float value, ref float written)
    {
        if (value == written) return;
        written = value;
        _material.SetShaderParameter(name, value);
    }

    /// Which colour channel of the map holds this slot.
    private static Vector3 SlotMask(int slot) => (slot % 3) switch
    {
        0 => new Vector3(1f, 0f, 0f),
        1 => new Vector3(0f, 1f, 0f),
        _ => new Vector3(0f, 0f, 1f),
    };

    /// <summary>
    /// Built once so that every SetShaderParameter call reuses the same StringName.
    /// </summary>
    private static readonly StringName SnMap = "cloud_map";
    private static readonly StringName SnEqualArea = "equal_area";
    private static readonly StringName SnTop = "top_color";
    private static readonly StringName SnBase = "base_color";
    private static readonly StringName SnOpacity = "opacity";
    private static readonly StringName SnLimb = "limb_thickening";
    private static readonly StringName SnDrift = "drift";
    private static readonly StringName SnShearA = "shear_a";
    private static readonly StringName SnShearB = "shear_b";
    private static readonly StringName SnWeightA = "weight_a";
    private static readonly StringName SnTwo = "two_samples";
    private static readonly StringName SnSmear = "motion_smear";
    private static readonly StringName SnFade = "fade";
    private static readonly StringName SnLift = "light_lift";
    private static readonly StringName SnEvolving = "evolving";
    private static readonly StringName SnEvoPhase = "evo_phase";
    private static readonly StringName SnEvoMask0 = "evo_mask0";
    private static readonly StringName SnEvoMask1 = "evo_mask1";
    private static readonly StringName SnEvoMask2 = "evo_mask2";
    private static readonly StringName SnPoleLean = "pole_lean";
}
