/*
 * Decides, for each pilot action kind, whether a pilot command still holds after the hull changes.
 * It returns true for the engine, RCS, grid fin, throttle, fairing, roll, trim, reentry, gear and
 * crew Draco kinds in the first arms. It returns false for launch sequencing, valves, venting,
 * modes, screenshots, planning, display and timing kinds, and for None. Each kind must be named in
 * an arm, so an unlisted value, including an integer cast to the enum, throws instead of falling
 * to either side.
 */
using System;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

public static class PilotCommandHullRule
{
    /// <summary>
    /// The true and false groups are split up only for reading. Order does not matter, because C#
    /// rejects a switch expression that lists the same constant twice, so each kind sits in exactly
    /// one arm.
    /// </summary>
    public static bool SurvivesHullChange(PilotActionKind kind) => kind switch
    {
        PilotActionKind.MainEngine or PilotActionKind.RCS
        or PilotActionKind.BoosterGridFin or PilotActionKind.UpperBoosterGridFin
        or PilotActionKind.OrbitalGridFin or PilotActionKind.SpinLauncherRoll
        or PilotActionKind.ThrottlePlus or PilotActionKind.ThrottleMinus
        or PilotActionKind.FullThrust or PilotActionKind.MaxThrust
        or PilotActionKind.PilotMeco or PilotActionKind.RcsTranslate
        or PilotActionKind.FairingJettison or PilotActionKind.FairingMode
        or PilotActionKind.PilotLes or PilotActionKind.ShipRoll
        or PilotActionKind.PitchTrim => true,

        PilotActionKind.ReentryAggroPlus or PilotActionKind.ReentryAggroMinus
            or PilotActionKind.ReentryRcsRotation or PilotActionKind.AoaMode
            or PilotActionKind.LandingGear or PilotActionKind.GearMode
            or PilotActionKind.SurfaceRcsRotation => true,

        PilotActionKind.BoosterCrewDraco or PilotActionKind.OrbitalCrewDraco => true,

        PilotActionKind.LaunchHold or PilotActionKind.PadAbort or PilotActionKind.CrewEject
            or PilotActionKind.H2Valve or PilotActionKind.LoxValve
            or PilotActionKind.H2Venting or PilotActionKind.LoxVenting
            or PilotActionKind.EngineCutoff or PilotActionKind.LaunchStart
            or PilotActionKind.Meco or PilotActionKind.BoosterRoll
            or PilotActionKind.SeparationRoll or PilotActionKind.SecondStageStart
            or PilotActionKind.StageSeparationExternal or PilotActionKind.AscentAbort
            or PilotActionKind.MinimumPowerDescent
            or PilotActionKind.StabilizeInternal or PilotActionKind.StabilizeExternal
            or PilotActionKind.BoosterCenterDraco or PilotActionKind.BoosterGridFinUp
            or PilotActionKind.OrbitalGridFinUp or PilotActionKind.OrbitalCenterDraco
            or PilotActionKind.GridFinMode or PilotActionKind.OrbitalOrientation
            or PilotActionKind.LaunchMode or PilotActionKind.BoosterWindDown
            or PilotActionKind.SrbWindDown or PilotActionKind.FlightProfile
            or PilotActionKind.AscentLandingPoint or PilotActionKind.SurfaceLandingPoint
            or PilotActionKind.SurfaceAttitudeMode
            or PilotActionKind.MomentumNoseDown or PilotActionKind.MomentumNoseUp => false,

        PilotActionKind.Screenshot or PilotActionKind.TakeScreenshot => false,

        PilotActionKind.FuelPlanner or PilotActionKind.MapRecenter
            or PilotActionKind.TimeDisplayMode => false,

        PilotActionKind.TaniaTimers or PilotActionKind.FoundryTakeover => false,

        PilotActionKind.TimeWarp or PilotActionKind.CheckVariables
            or PilotActionKind.HoldAttitudeMode or PilotActionKind.SpaceAlarms => false,

        PilotActionKind.CanonicalAttitudeMode or PilotActionKind.SecondStageRcs
            or PilotActionKind.StableDirection
            or PilotActionKind.TimelineLeadTime or PilotActionKind.RequestRails
            or PilotActionKind.ManeuverPlanOrientation
            or PilotActionKind.NancoStart or PilotActionKind.NancoStop
            or PilotActionKind.FancoEngage or PilotActionKind.PerformanceStatistics
            or PilotActionKind.AtmosphereDiagram => false,

        PilotActionKind.None => false,

        _ => throw new ArgumentOutOfRangeException(
            nameof(kind),
            kind,
            "Classify this pilot action for a changed hull."),
    };
}
