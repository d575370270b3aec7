/*
 * Flies a powered descent onto the vessel's current body, one physics tick per StepCore call. Each
 * step pins warp at tier 0 and measures surface altitude. It checks that the chosen landing site
 * is reachable, then tests several landed conditions, including staying slow and low for two
 * seconds. Otherwise it stages dry stages, deploys legs and applies the hold direction and
 * throttle from GuidanceKit.LandingCommand, cutting thrust while pointing error is too large. The
 * leg flag, staging cooldown and still-since instant carry across steps and pass through
 * checkpoints, save/load, Clone and ShiftTimeline.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

public sealed class PoweredLandingTask : GuidanceTask
{
    /// <summary>
    /// Pointing-error limit above the terminal fade speed; below it the looser HardCutErrorRad
    /// applies and throttle is scaled by alignment instead.
    /// </summary>
    private const double AttitudeMaxErrorRad = 0.35;
    private const double HardCutErrorRad = 1.1;
    private const double TerminalFadeSpeedMps = 45;
    private const double MinThrottle = 0.08;

    private const double CompleteAltitudeMetres = 0.03;
    private const double CompleteSpeedMps = 1.0;
    private const double StillSpeedMps = 0.03;
    private const double StillSecondsToLand = 2.0;
    private const double StillMaxAltitudeMetres = 0.5;
    /// <summary>
    /// A landing whose signed arc offset from the site exceeds this ends as TargetUnreachable
    /// rather than Done.
    /// </summary>
    public const double SiteToleranceMetres = 5;

    /// <summary>
    /// Set once DeployNextLandingLeg reports nothing left to deploy, so later steps stop trying.
    /// </summary>
    private bool _legsDone;
    /// <summary>
    /// Absolute simulated time, advanced by TryStageDry through its ref argument.
    /// </summary>
    private double _stageCooldownUntil;

    internal void VisitCheckpoint(StateCheckpointArchive a)
    {
        _legsDone = a.Boolean(_legsDone);
        _stageCooldownUntil = a.Number(_stageCooldownUntil);
        _stillSince = a.Number(_stillSince);
    }

    public override void ShiftTimeline(double delta)
    {
        _stageCooldownUntil += delta;
        if (!double.IsNaN(_stillSince))
            _stillSince += delta;
    }
    /// <summary>
    /// NaN means the vessel is not currently resting slow and low.
    /// </summary>
    private double _stillSince = double.NaN;

    public PoweredLandingTask(GuidanceTaskSpec spec) : base(spec)
    {
    }

    private PoweredLandingTask(
        PoweredLandingTask other) : base(other.Spec)
    {
        _legsDone = other._legsDone;
        _stageCooldownUntil = other._stageCooldownUntil;
        _stillSince = other._stillSince;
    }

    public override GuidanceTask Clone()
        => new PoweredLandingTask(this);

    /// <summary>
    /// The flag is stored as 1 or 0; stillSince is omitted while NaN, and LoadState reads a missing
    /// key back as NaN.
    /// </summary>
    public override void SaveState(IDictionary<string, double> state)
    {
        state["legsDone"] = _legsDone ? 1 : 0;
        state["stageCooldownUntil"] = _stageCooldownUntil;
        if (!double.IsNaN(_stillSince))
            state["stillSince"] = _stillSince;
    }

    public override void LoadState(IReadOnlyDictionary<string, double> state)
    {
        _legsDone = Get(state, "legsDone", 0) > 0.5;
        _stageCooldownUntil = Get(state, "stageCooldownUntil", 0);
        var since = Get(state, "stillSince", double.NaN);
        // Any non-finite stored value, infinities included, restores as "not still".
        _stillSince = double.IsFinite(since) ? since : double.NaN;
    }

    protected override GuidanceOutcome StepCore(
        WorldState world,
        FlightGuidanceContext context)
    {
        var vessel = context.Vessel;
        // Steering holds are cleared every step so only this step's HoldNose call steers.
        GuidanceKit.ClearHeldSteering(context.Input);
        GuidanceKit.EnsureRcs(vessel, context.Input);
        GuidanceKit.SetWarpIndex(context, 0);
        var t = GuidanceKit.TelemetryOf(vessel);
        // Surface angle of the vessel around its body, used for terrain lookups and site distance.
        var surface = Math.Atan2(t.Position.Y, t.Position.X);
        var clear = SurfaceContactResolver.SupportClearance(world, vessel, surface, t.Radius);
        // Over water bodies the lower of terrain clearance and height above the contact radius
        // wins.
        var altitude = vessel.PrimaryBody.Water is not null
            ? Math.Min(clear, t.Radius
                - SurfaceContactResolver.ContactRadiusAt(world, vessel, surface)
                - SurfaceContactResolver.EffectiveContactHalfHeight(vessel))
            : clear;
        t = t with { AltitudeSurface = altitude };
        var siteDistance = (double?)null;
        if (!TrySiteDistance(world, vessel, surface, out siteDistance) ||
            !GuidanceParameters.ValidTouchdownSpeed(Spec.TouchdownSpeedMps))
        {
            GuidanceKit.SetEngineOff(context.Input);
            return GuidanceOutcome.TargetUnreachable;
        }

        // Staying still on the surface for a moment also counts as landed.
        var slowLimit = Spec.TouchdownSpeedMps > 0
            ? Math.Min(StillSpeedMps, Spec.TouchdownSpeedMps * 0.1)
            : StillSpeedMps;
        // With TouchdownSpeedMps 2 the limit is min(0.03, 0.2) = 0.03 m/s; with 0.1 it is 0.01
        // m/s.
        if (t.Speed < slowLimit && clear < StillMaxAltitudeMetres)
        {
            // Keeps the first instant of the still spell so the two-second test measures its whole
            // length.
            _stillSince = double.IsNaN(_stillSince) ? world.SimTime : _stillSince;
        }
        else
        {
            _stillSince = double.NaN;
        }

        // Landed if asleep, nearly touching and slow, slow while in contact or afloat, or still
        // for over StillSecondsToLand.
        if (vessel.Sleeping || (clear < CompleteAltitudeMetres && t.Speed < CompleteSpeedMps)
            || (t.Speed < CompleteSpeedMps && (LandingAssessment.IsAtRestAfloat(world, vessel)
                || SurfaceContactResolver.HasSurfaceContact(world, vessel)
                || FloatingRest.IsAfloat(vessel)))
            || (!double.IsNaN(_stillSince)
                && world.SimTime - _stillSince > StillSecondsToLand))
        {
            GuidanceKit.SetEngineOff(context.Input);
            // With no site (CurrentDescent) siteDistance is null and any landing counts as Done.
            return siteDistance is { } offset
                && Math.Abs(offset) > SiteToleranceMetres
                ? GuidanceOutcome.TargetUnreachable
                : GuidanceOutcome.Done;
        }

        // A staging event uses up the whole step.
        if (GuidanceKit.TryStageDry(world, context.Input, vessel, ref _stageCooldownUntil))
            return GuidanceOutcome.Running;

        if (Spec.LandingAutoLegs && !_legsDone
            && !GuidanceKit.DeployNextLandingLeg(vessel, context.Input))
            _legsDone = true;

        var body = GuidanceKit.BodyProfile(vessel.PrimaryBody);
        var (hold, throttle) = GuidanceKit.LandingCommand(
            vessel, t, body, MinThrottle, world.EffectiveMu(vessel.PrimaryBody),
            Spec.TouchdownSpeedMps, siteDistance);

        // HoldNose returns the signed pointing error; only its size matters here.
        var angle = Math.Abs(GuidanceKit.HoldNose(vessel, context.Input, hold));
        var terminal = t.Speed < TerminalFadeSpeedMps;
        // At 30 m/s an error of 0.5 rad keeps thrust (limit 1.1); at 60 m/s the 0.35 limit cuts
        // it.
        if (angle > (terminal ? HardCutErrorRad : AttitudeMaxErrorRad))
        {
            GuidanceKit.SetThrottle(context.Input, 0);
            return GuidanceOutcome.Running;
        }
        if (GuidanceKit.NoThrustOutcome(vessel) is { } lost)
        {
            GuidanceKit.SetEngineOff(context.Input);
            return lost;
        }
        // Below the terminal fade speed, scale the throttle down by the pointing error.
        if (terminal && angle > AttitudeMaxErrorRad)
        {
            var aligned = Math.Cos(angle);
            // Error 0.8 rad gives cos² ≈ 0.49, so throttle 0.6 becomes about 0.29, never below
            // MinThrottle.
            throttle = Math.Max(throttle * aligned * aligned, MinThrottle);
        }
        GuidanceKit.SetEngineOn(vessel, context.Input);
        GuidanceKit.SetThrottle(context.Input, throttle);
        return GuidanceOutcome.Running;
    }

    /// <summary>
    /// Gives a signed arc length to the site, or false when the site is on another body, missing,
    /// or more than a quarter turn away; an arc of 0.01 rad at radius 600000 m is 6000 m.
    /// </summary>
    private bool TrySiteDistance(
        WorldState world,
        Vessel vessel,
        double angle,
        out double? distance)
    {
        distance = null;
        if (Spec.LandingSite == LandingSiteKind.CurrentDescent)
            return true;

        double siteAngle;
        if (Spec.LandingSite == LandingSiteKind.SurfaceAngle)
        {
            if (Spec.LandingBodyId != vessel.PrimaryBody.Id
                || !double.IsFinite(Spec.LandingAngleRadians))
                return false;
            siteAngle = Spec.LandingAngleRadians;
        }
        else if (Spec.LandingSite == LandingSiteKind.Structure)
        {
            var structure = Spec.LandingStructureId is null
                ? null
                : world.Structures.TryById(Spec.LandingStructureId);
            if (structure is null
                || structure.BodyId != vessel.PrimaryBody.Id)
                return false;
            siteAngle = structure.Angle;
        }
        else
        {
            return false;
        }

        var arc = GuidanceKit.NormalizeAngle(siteAngle - angle);
        if (Math.Abs(arc) > Math.PI / 2.0)
            return false;
        distance = arc * vessel.PrimaryBody.SurfaceRadiusAt(siteAngle);
        return true;
    }

    public override string StatusDetail(WorldState world, Vessel vessel)
    {
        var t = GuidanceKit.TelemetryOf(vessel);
        // Negative altitude readings display as 0.
        return $"descent: {Math.Max(0, t.AltitudeSurface):0} m, {t.Speed:0.#} m/s";
    }
}
