using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Draws the exhaust of every firing engine of one vessel: each plume outlet of the engine's flame
/// style is a <see cref="FlameRibbonNode"/> strip from the bell's exit along the (gimballed) thrust
/// axis, shaded by the engine plume shader, its length and width following the engine's firing
/// level and the air around it. Plumes in air, and plumes that reach a surface, also feed the
/// volumetric plume trail.
/// </summary>
public sealed partial class EngineFlameRenderer : Node2D
{
    private const string PlumeShaderPath = "res://assets/shaders/engine_plume.gdshader";
    private const string StockPlumeShaderPath = "res://assets/shaders/engine_plume_stock.gdshader";
    /// <summary>Grid cell size: flame lengths and outlet offsets are authored in cells.</summary>
    private const double CellMetres = 0.2;
    private const int Rows = 8;
    /// <summary>Where the bell pivots, as a fraction of the part's height from its top, for art without a rotor.</summary>
    private const double DefaultBellPivot = 0.5;
    /// <summary>An RCS puff at full intensity with no authored size, as shares of the part's height (length) and width.</summary>
    private const double JetpackPuffLength = 0.5, JetpackPuffWidth = 0.3;

    private static readonly StringName CoolColorParam = "cool_color", HotColorParam = "hot_color";
    private static readonly StringName IntensityParam = "intensity", OpacityParam = "opacity";
    private static readonly StringName TurbulenceParam = "turbulence", EdgeSoftnessParam = "edge_softness";
    private static readonly StringName ShockStrengthParam = "shock_strength", ShockSpacingParam = "shock_spacing";
    private static readonly StringName AtmosphereParam = "atmosphere", ThrottleParam = "throttle";
    private static readonly StringName BrightnessParam = "brightness", SeedParam = "seed";
    private static readonly StringName TemperatureParam = "temperature", CoreWidthParam = "core_width";
    private static readonly StringName SpreadingParam = "spreading", RadialFlatnessParam = "radial_flatness";
    private static readonly StringName VacuumGlowParam = "vacuum_glow", DistortParam = "distort", FlickerParam = "flicker";
    private static readonly StringName SwirlParam = "swirl", SwirlSpeedParam = "swirl_speed", SwirlScaleParam = "swirl_scale";
    private static readonly StringName SwirlStartParam = "swirl_start", ScrollSpeedParam = "scroll_speed";
    private static readonly StringName TailPowerParam = "tail_power", ExpansionRatioParam = "expansion_ratio";
    private static readonly StringName ApertureParam = "aperture", VacuumLengthBoostParam = "vacuum_length_boost";
    private static readonly StringName AfterburnParam = "afterburn", MachDiskParam = "mach_disk", SootFilmParam = "soot_film";
    private static readonly StringName SpikeTipParam = "spike_tip", SmokeParam = "smoke";
    private static readonly StringName PulseIntervalParam = "pulse_interval", PulseLengthParam = "pulse_length";
    private static readonly StringName PulseFloorParam = "pulse_floor", PulseOffsetParam = "pulse_offset";
    private static Shader? _plumeShader, _stockPlumeShader;
    private static bool _plumeShaderTried, _stockPlumeShaderTried;

    /// <summary>Engine lab: draws every lit engine as if fuelled and breathing.</summary>
    public static bool DebugIgnoreFuel { get; set; }
    /// <summary>Capture harness: draws the whole ribbon instead of the visible footprint.</summary>
    public static bool DebugFullStrip { get; set; }
    /// <summary>Engine lab: the flame style a part renders, in place of its catalogue look.</summary>
    public static Func<PartDef, FlameStyle>? DebugStyleOverride { get; set; }
    /// <summary>Engine lab: the air share (0 vacuum, 1 sea level) plumes render in.</summary>
    public static float? DebugAtmosphereOverride { get; set; }

    public WorldState? World { get; set; }
    public EngineVolumetricPlumeTrail? VolumetricTrail { get; set; }
    /// <summary>The sprite's burn clocks, which time pulsed flames.</summary>
    public EngineBurnClocks? BurnClocks { get; set; }

    private readonly Dictionary<(string PartId, int Outlet), FlameRibbonNode> _ribbons = new();
    private readonly HashSet<(string PartId, int Outlet)> _used = new();
    private readonly List<(string PartId, int Outlet)> _unused = new();

    /// <summary>The plume shader; the stock profile is the one stock engines share.</summary>
    public static Shader? GetPlumeShader(bool stockProfile)
    {
        if (stockProfile)
        {
            if (!_stockPlumeShaderTried)
            {
                _stockPlumeShaderTried = true;
                _stockPlumeShader = ResourceLoader.Exists(StockPlumeShaderPath) ? GD.Load<Shader>(StockPlumeShaderPath) : null;
            }
            return _stockPlumeShader ?? GetPlumeShader(false);
        }
        if (!_plumeShaderTried)
        {
            _plumeShaderTried = true;
            _plumeShader = ResourceLoader.Exists(PlumeShaderPath) ? GD.Load<Shader>(PlumeShaderPath) : null;
        }
        return _plumeShader;
    }

    /// <summary>Where the bell turns, as a fraction of the part's height from its top: the rotor's
    /// pivot of layered engine art, else the middle of the part.</summary>
    public static double BellPivotFraction(PartDef def)
    {
        if (LayeredEngineArtCache.For(PartArtKey.For(def)) is { Kind: LayeredPartKind.EngineGimbal } art)
            return art.RotorRect.Position.Y + art.RotorRect.Size.Y * art.RotorPivot.Y;
        return DefaultBellPivot;
    }

    /// <summary>The longest plume the vessel draws now, in metres; 0 when no engine fires.</summary>
    public double ExhaustExtentMetres(Vessel vessel)
    {
        double longest = 0;
        ForEachFiring(vessel, (part, def, level, style) =>
        {
            double atmosphere = Atmosphere(vessel);
            foreach (FlameOutlet outlet in style.Plumes)
                if (outlet.ShowsAt(level, atmosphere))
                    longest = Math.Max(longest, PlumeLength(def, style.StyleOf(outlet), level, atmosphere) * outlet.EffectiveLengthScale);
        });
        return longest;
    }

    /// <summary>Whether the vessel's exhaust goes to the volumetric trail now.</summary>
    public bool FeedsTrail(Vessel vessel)
    {
        if (VolumetricTrail is not { EnabledNow: true } || Atmosphere(vessel) <= 0.002) return false;
        bool any = false;
        ForEachFiring(vessel, (_, _, _, _) => any = true);
        return any;
    }

    /// <summary>Brings the plumes up to the vessel's state; without <paramref name="visual"/> the
    /// ribbons stay hidden and only the trail is fed.</summary>
    public void Sync(Vessel? vessel, bool visual)
    {
        _used.Clear();
        if (vessel?.Blueprint != null)
        {
            double atmosphere = Atmosphere(vessel);
            float delta = (float)GetProcessDeltaTime();
            double time = World?.SimTime ?? VisualClock.ElapsedSeconds;
            ForEachFiring(vessel, (part, def, level, style) =>
            {
                Transform2D basis = RocketSprite.PartBasisFor(vessel, part, def, true);
                var (scaleX, scaleY) = PartOrientation.ScaleFactors(def, part);
                double height = def.Height * scaleY;
                double pivot = BellPivotFraction(def);
                float gimbal = (float)(vessel.State.DisabledEngineIds.Contains(part.InstanceId) ? 0
                    : EngineGimbal.TotalFor(vessel.State.GimbalAngle, EngineGimbal.RangeRad(part, def),
                        EngineGimbal.CentreFor(vessel.State.GimbalCentreRad, part, def)));
                IReadOnlyList<FlameOutlet> plumes = style.Plumes;
                for (int i = 0; i < plumes.Count; i++)
                {
                    FlameOutlet outlet = plumes[i];
                    if (!outlet.ShowsAt(level, atmosphere)) continue;
                    FlameStyle look = style.StyleOf(outlet);
                    FlameOutletPlacement.Exit exit = FlameOutletPlacement.Place(outlet, 0f, (float)((pivot - 0.5) * height),
                        (float)((1 - pivot) * height), 0f, 1f, -gimbal, part.Mirrored, CellMetres, scaleX, scaleY);
                    double length = PlumeLength(def, look, level, atmosphere) * exit.LengthScale;
                    double width = PlumeWidth(def, look, atmosphere) * exit.WidthScale * scaleX;
                    Vector2 start = basis * new Vector2(exit.X, exit.Y);
                    Vector2 direction = basis.BasisXform(new Vector2(exit.DirX, exit.DirY)).Normalized();
                    float brightness = Brightness(part.InstanceId, style, look, time);
                    if (visual)
                        Draw((part.InstanceId, i), look, def, start, direction, (float)length, (float)width,
                            (float)level, (float)atmosphere, brightness);
                    Feed(vessel, part, def, i, start, direction, length, width, level, atmosphere, delta, look);
                }
            });
            // RCS valves (a suit's jetpack among them) are no engine parts: their puffs follow the nozzles
            // that fired in the step shown.
            if (visual)
                DrawRcs(vessel, atmosphere, time);
        }
        // Plumes of engines that stopped, or of a hidden pass, are hidden.
        _unused.Clear();
        foreach (var key in _ribbons.Keys)
            if (!_used.Contains(key)) _unused.Add(key);
        foreach (var key in _unused)
            if (_ribbons[key].Visible) _ribbons[key].Visible = false;
    }

    private void ForEachFiring(Vessel vessel, Action<GridPart, PartDef, double, FlameStyle> visit)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null) return;
        VesselState state = vessel.State;
        double master = VesselFuel.MasterThrottle(state);
        if (master <= 0 && state.LitSolidIds.Count == 0) return;
        IReadOnlySet<string> covered = VesselFuel.CoveredEngineIds(blueprint);
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Engine == null || covered.Contains(part.InstanceId) || FairingSeal.IsSealed(blueprint, state, part.InstanceId))
                continue;
            double level = DebugIgnoreFuel
                ? (state.DisabledEngineIds.Contains(part.InstanceId) ? 0 : def.Engine.CommandedLevel(master))
                : VesselFuel.EngineFiringLevel(vessel, part.InstanceId, def);
            if (level <= 0) continue;
            visit(part, def, level, DebugStyleOverride?.Invoke(def) ?? FlameStyle.For(def));
        }
    }

    /// <summary>Each part's RCS puffs: a plume in the part's RCS flame from each fired nozzle against its thrust, its
    /// length and firing level following the nozzle's recorded intensity.</summary>
    private void DrawRcs(Vessel vessel, double atmosphere, double time)
    {
        foreach (GridPart part in vessel.Blueprint!.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def
                || !vessel.State.RcsNozzleIntensity.TryGetValue(part.InstanceId, out var intensities)) continue;
            FlameStyle look = DebugStyleOverride?.Invoke(def) ?? FlameStyle.ForRcs(def);
            double length = def.Rcs?.FlameLengthCells > 0 ? def.Rcs.FlameLengthCells * CellMetres : def.Height * JetpackPuffLength;
            double width = def.Rcs?.FlameWidthCells > 0 ? def.Rcs.FlameWidthCells * CellMetres : def.Width * JetpackPuffWidth;
            Transform2D basis = RocketSprite.PartBasisFor(vessel, part, def, true);
            var (scaleX, scaleY) = PartOrientation.ScaleFactors(def, part);
            for (int i = 0; i < intensities.Count; i++)
            {
                double level = intensities[i];
                if (level <= 0) continue;
                // Part space runs Y up and the sprite Y down; the gas leaves against the nozzle's thrust.
                RcsNozzle nozzle = def.RcsNozzles[i];
                Vector2 start = basis * new Vector2((float)(nozzle.Position.X * scaleX), (float)(-nozzle.Position.Y * scaleY));
                Vector2 direction = basis.BasisXform(new Vector2((float)-nozzle.ThrustDirection.X, (float)nozzle.ThrustDirection.Y)).Normalized();
                // Valve ribbons key below the part's engine outlets, so a part with both keeps each.
                Draw((part.InstanceId, -1 - i), look, def, start, direction, (float)(length * Math.Sqrt(level)),
                    (float)width, (float)level, (float)atmosphere, Brightness(part.InstanceId, look, look, time));
            }
        }
    }

    /// <summary>Air share around the vessel: ambient pressure over sea-level pressure, 0 to 1.</summary>
    private static double Atmosphere(Vessel vessel)
    {
        if (DebugAtmosphereOverride is { } forced) return Math.Clamp(forced, 0f, 1f);
        if (vessel.PrimaryBody?.Atmosphere == null) return 0;
        return Math.Clamp(EngineAirFailureResolver.AmbientPressurePa(vessel) / 101325.0, 0, 1);
    }

    /// <summary>The plume's length: the engine's authored flame length, shorter at low throttle and
    /// stretched in thin air by the style's vacuum boost.</summary>
    private static double PlumeLength(PartDef def, FlameStyle look, double level, double atmosphere)
    {
        double cells = def.Engine!.FlameLengthCells > 0 ? def.Engine.FlameLengthCells : def.Height / CellMetres * 2;
        return cells * CellMetres * Math.Sqrt(Math.Clamp(level, 0, 1)) * (1 + look.VacuumLengthBoost * (1 - atmosphere));
    }

    /// <summary>The plume's width at the bell, widening in thin air as the style spreads.</summary>
    private static double PlumeWidth(PartDef def, FlameStyle look, double atmosphere)
    {
        double cells = def.Engine!.FlameWidthCells > 0 ? def.Engine.FlameWidthCells : def.Width / CellMetres * 0.6;
        return cells * CellMetres * (1 + 0.5 * look.Spreading * (1 - atmosphere));
    }

    /// <summary>Flash brightness of a pulsed flame on its engine's burn clock, smeared to a steady glow as the warp
    /// outruns the engine's flash cadence; 1 for a steady one.</summary>
    private float Brightness(string partId, FlameStyle engineStyle, FlameStyle look, double time)
    {
        if (!look.IsPulsed) return 1f;
        double seconds = BurnClocks != null && BurnClocks.TryGet(partId, out double burned) ? burned : time;
        float smear = FlamePulse.Smear(look, FlamePulse.ShortestInterval(engineStyle), VisualClock.WarpRate);
        return FlamePulse.Brightness(FlamePulse.WarpedAge(look, seconds, smear), FlamePulse.WarpedFloor(look, smear));
    }

    private void Draw((string PartId, int Outlet) key, FlameStyle look, PartDef def, Vector2 start, Vector2 direction,
        float length, float width, float level, float atmosphere, float brightness)
    {
        _used.Add(key);
        if (!_ribbons.TryGetValue(key, out FlameRibbonNode? ribbon))
        {
            ribbon = new FlameRibbonNode { Name = "Plume", TextureFilter = TextureFilterEnum.Linear };
            ribbon.Material = new ShaderMaterial { Shader = GetPlumeShader(def.Flame == null && look.Outlets.Count == 0) };
            AddChild(ribbon);
            _ribbons[key] = ribbon;
        }
        ribbon.ZIndex = look.DrawOverParts ? 1 : -1;
        if (!ribbon.Visible) ribbon.Visible = true;
        for (int row = 0; row < Rows; row++)
            ribbon.Path[row] = start + direction * (length * row / (Rows - 1));
        // The width swells from the bell as the gas expands, then narrows to the tail.
        int nodes = (Rows - 1) * FlameRibbonNode.RowsPerSegment + 1;
        float swell = 1f + 0.35f * (float)look.Spreading * (1f - atmosphere);
        for (int k = 0; k < nodes; k++)
        {
            float s = (float)k / (nodes - 1);
            float expansion = Mathf.Lerp(1f, swell, Mathf.Sqrt(s));
            float tail = 1f - MathF.Pow(s, (float)Math.Max(look.TailPower, 0.1) + 1f);
            ribbon.Reach[k] = expansion * tail / swell;
        }
        // The flame fades out before the strip's end; the strip is cut where it has faded.
        ribbon.End = DebugFullStrip ? 1f : Mathf.Clamp(0.4f + 0.6f * level, 0.001f, 1f);
        ribbon.Commit(Rows, width * 0.5f * swell);
        if (ribbon.Material is ShaderMaterial material)
        {
            material.SetShaderParameter(CoolColorParam, new Color(look.CoolColor.R, look.CoolColor.G, look.CoolColor.B));
            material.SetShaderParameter(HotColorParam, new Color(look.HotColor.R, look.HotColor.G, look.HotColor.B));
            material.SetShaderParameter(IntensityParam, (float)look.Intensity);
            material.SetShaderParameter(OpacityParam, (float)look.Opacity);
            material.SetShaderParameter(TurbulenceParam, (float)look.Turbulence);
            material.SetShaderParameter(EdgeSoftnessParam, (float)look.EdgeSoftness);
            material.SetShaderParameter(ShockStrengthParam, (float)(look.ShockStrength * atmosphere));
            material.SetShaderParameter(ShockSpacingParam, (float)look.ShockSpacing);
            material.SetShaderParameter(TemperatureParam, (float)look.Temperature);
            material.SetShaderParameter(CoreWidthParam, (float)look.CoreWidth);
            material.SetShaderParameter(SpreadingParam, (float)look.Spreading);
            material.SetShaderParameter(RadialFlatnessParam, (float)look.RadialFlatness);
            material.SetShaderParameter(VacuumGlowParam, (float)look.VacuumGlow);
            material.SetShaderParameter(DistortParam, (float)look.Distort);
            material.SetShaderParameter(FlickerParam, (float)look.Flicker);
            material.SetShaderParameter(SwirlParam, (float)look.Swirl);
            material.SetShaderParameter(SwirlSpeedParam, (float)look.SwirlSpeed);
            material.SetShaderParameter(SwirlScaleParam, (float)look.SwirlScale);
            material.SetShaderParameter(SwirlStartParam, (float)look.SwirlStart);
            material.SetShaderParameter(ScrollSpeedParam, (float)look.ScrollSpeed);
            material.SetShaderParameter(TailPowerParam, (float)look.TailPower);
            material.SetShaderParameter(ExpansionRatioParam, (float)look.ExpansionRatio);
            material.SetShaderParameter(ApertureParam, (float)look.Aperture);
            material.SetShaderParameter(VacuumLengthBoostParam, (float)look.VacuumLengthBoost);
            material.SetShaderParameter(AfterburnParam, (float)look.Afterburn);
            material.SetShaderParameter(MachDiskParam, (float)look.MachDisk);
            material.SetShaderParameter(SootFilmParam, (float)look.SootFilm);
            material.SetShaderParameter(SpikeTipParam, (float)look.SpikeTip);
            material.SetShaderParameter(SmokeParam, (float)look.Smoke);
            material.SetShaderParameter(PulseIntervalParam, (float)look.PulseInterval);
            material.SetShaderParameter(PulseLengthParam, (float)look.PulseLength);
            material.SetShaderParameter(PulseFloorParam, (float)look.PulseFloor);
            material.SetShaderParameter(PulseOffsetParam, (float)look.PulseOffset);
            material.SetShaderParameter(AtmosphereParam, atmosphere);
            material.SetShaderParameter(ThrottleParam, level);
            material.SetShaderParameter(BrightnessParam, brightness);
            material.SetShaderParameter(SeedParam, (float)(key.PartId.GetHashCode() & 0xFFFF) / 65535f);
        }
    }

    private void Feed(Vessel vessel, GridPart part, PartDef def, int outlet, Vector2 start, Vector2 direction,
        double length, double width, double level, double atmosphere, float delta, FlameStyle look)
    {
        // The jet keeps to air by itself; a surface the exhaust reaches raises smoke in vacuum too.
        if (VolumetricTrail is not { EnabledNow: true } trail || delta <= 0) return;
        // Sprite-local metres turn with the vessel into the world.
        double angle = vessel.State.Angle;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        Vec2D Rotate(double x, double y) => new(x * cos - y * sin, x * sin + y * cos);
        // The sprite draws +Y down; the world runs +Y up.
        Vec2D nozzle = vessel.State.Position + Rotate(start.X, -start.Y);
        Vec2D exhaust = Rotate(direction.X * length, -direction.Y * length);
        Vec2D along = Rotate(direction.X, -direction.Y);
        FuelType fuel = look.Exhaust ?? def.Engine!.FuelType;
        // The first surface along the exhaust bears the jet and takes its impact cloud.
        PlumeImpingement.Hit? hit = World is { } world ? PlumeImpingement.FindAlongExhaust(world, vessel, nozzle, along, length) : null;
        EngineVolumetricPlumeTrail.Support? support = hit is { } h
            ? new EngineVolumetricPlumeTrail.Support(nozzle + along * h.Distance, h.Normal, h.SurfaceVelocity, h.SurfaceHalfWidth)
            : null;
        trail.SubmitEmitter(vessel.Id, vessel.PrimaryBody.Id, part.InstanceId + "#" + outlet,
            nozzle, exhaust, vessel.State.Velocity, width, def.Engine!.MaxThrust * level, fuel,
            (float)level, (float)atmosphere, delta, support, smoke: (float)look.Smoke);
        if (hit is { } impact)
            trail.SubmitImpactEmitter(vessel.Id, vessel.PrimaryBody.Id, part.InstanceId + "#" + outlet + "#impact",
                nozzle + along * impact.Distance, exhaust, impact.Normal, impact.SurfaceVelocity, impact.SurfaceHalfWidth,
                impact.Kind, width, def.Engine.MaxThrust * level, fuel, (float)level, (float)atmosphere, delta, (float)look.Smoke);
    }
}
