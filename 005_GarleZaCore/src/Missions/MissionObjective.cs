/*
 * Defines the objective types that missions are built from, and the player-facing text each one
 * produces. State objectives are plain data whose conditions are checked elsewhere. Progress
 * objectives compute an amount per tick toward TargetValue through TickDelta, where null marks a
 * tick that does not count. Event objectives match simulation events by type and an optional
 * predicate. Describe returns localized text through Loc. The overload that takes a solar-system
 * scale shows scaled distances next to their 1:1 values for objectives whose thresholds scale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions {
/// <summary>
/// Every objective has a required Id. The scale-aware Describe falls back to the plain text unless
/// a subclass overrides it.
/// </summary>
public abstract class MissionObjective {
    public required string Id { get; init; }
    public abstract string Describe();
    public virtual string Describe(double solarSystemScale) => Describe();
}

/// <summary>
/// Adds no members. It groups objectives judged by a condition on the current state, and
/// ProgressObjective derives from it as well.
/// </summary>
public abstract class StateObjective : MissionObjective { }

/// <summary>Completed-step fact, rather than the transient action flag.</summary>
public sealed class GuidanceStepCompletedObjective : StateObjective {
    public required string GuidanceStepId { get; init; }
    public required string Label { get; init; }
    public override string Describe() => Label;
}

public sealed class ReachAltitudeObjective : StateObjective {
    public required string BodyId { get; init; }
    public required double ThresholdMetres { get; init; }
    /// <summary>
    /// When false, the scaled overload ignores the system scale and returns the 1:1 text.
    /// </summary>
    public bool ScaleWithSystem { get; init; } = true;
    public override string Describe() {
        double km = ThresholdMetres / 1000.0;
        string name = MissionObjectiveText.BodyLabel(BodyId);
        // Thresholds of 1 km or more are shown in km, with no decimals from 100 km up: 250000 m
        // gives "250" and 12345 m gives "12.3". Below 1 km the text uses whole metres, so 800 m
        // gives "800".
        if (km >= 1.0) {
            int decimals = km >= 100.0 ? 0 : 1;
            return Loc.F("Reach {0} km altitude over {1}", km.ToString($"F{decimals}"), name);
        }
        return Loc.F("Reach {0:F0} m altitude over {1}", ThresholdMetres, name);
    }

    public override string Describe(double solarSystemScale) {
        // Scaled text appears only when the scale differs from 1 and scaling is on. For example,
        // 70000 m at scale 0.1 shows the 7000 m figure next to the 70000 m one.
        if (solarSystemScale != 1.0 && ScaleWithSystem) {
            return Loc.F("Reach {0} scaled ({1} at 1:1) over {2}",
                         MissionScaleText.FormatDistance(ThresholdMetres * solarSystemScale),
                         MissionScaleText.FormatDistance(ThresholdMetres),
                         MissionObjectiveText.BodyLabel(BodyId));
        }
        return Describe();
    }
}

/// <summary>
/// Enter the SOI of a body, or — when <see cref="IncludeDescendants"/> — that body or any body orbiting it.
/// </summary>
public sealed class EnterSoiObjective : StateObjective {
    public required string BodyId { get; init; }
    public bool IncludeDescendants { get; init; }
    public override string Describe() {
        if (!IncludeDescendants) return Loc.F("Enter {0}'s sphere of influence", MissionObjectiveText.BodyLabel(BodyId));
        return Loc.F("Enter the {0} system", MissionObjectiveText.BodyLabel(BodyId));
    }
}

public sealed class ExitSoiCourseObjective : StateObjective {
    public required string BodyId { get; init; }
    public override string Describe() => Loc.F("Open a trajectory out of {0}'s sphere of influence",
        MissionObjectiveText.BodyLabel(BodyId));
}

public sealed class LandOnBodyObjective : StateObjective {
    public required string BodyId { get; init; }
    /// <summary>
    /// Passed to BodyChoices together with BodyId to name the bodies that are accepted. It is empty
    /// by default.
    /// </summary>
    public IReadOnlyList<string> AlternativeBodyIds { get; init; } = Array.Empty<string>();
    public override string Describe() => Loc.F("Land safely on {0}", MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds));
}

public sealed class LandUncrewedProbeOnBodyObjective : StateObjective {
    public required string BodyId { get; init; }
    public override string Describe() => Loc.F("Settle an uncrewed probe safely on {0}", MissionObjectiveText.BodyLabel(BodyId));
}

public sealed class DeployLandingLegsObjective : StateObjective {
    public override string Describe() => Loc.T("Deploy the landing legs");
}

public sealed class RefuelTankObjective : StateObjective {
    public required string TankInstanceId { get; init; }
    public IReadOnlyList<string> TankInstanceIds { get; init; } = Array.Empty<string>();
    public required string TankName { get; init; }
    /// <summary>
    /// The default sits one millionth below a full tank, so a fill within that margin meets the
    /// threshold behind the word "completely".
    /// </summary>
    public double MinimumFillFraction { get; init; } = 0.999999;
    public override string Describe() => Loc.F("Refill {0} completely", Loc.T(TankName));
}

public sealed class FlagPlanterRecoveredOnBodyObjective : StateObjective {
    public required string FlagBodyId { get; init; }
    public required string RecoveryBodyId { get; init; }
    public override string Describe() => Loc.F("Return the {0} flag planter safely to {1}",
        MissionObjectiveText.BodyLabel(FlagBodyId), MissionObjectiveText.BodyLabel(RecoveryBodyId));
}

/// <summary>
/// Brings the <b>active</b> vessel home intact.
/// </summary>
public sealed class RecoverThisFlightObjective : StateObjective {
    /// <summary>
    /// Null leaves the body open, and the text then says "any world".
    /// </summary>
    public string? BodyId { get; init; }
    public bool RequireDeployedParachute { get; init; } = true;
    public bool RequireWater { get; init; }
    public bool RequireLivingCrew { get; init; }
    public string? RequiredCrewLandingBodyId { get; init; }
    public bool RequireLand { get; init; }
    /// <summary>
    /// Any positive value adds the polar caps to the zones the text says to avoid.
    /// </summary>
    public double PolarExclusionRadians { get; init; }
    public bool ForbidDesert { get; init; }
    public override string Describe() {
        string body = BodyId == null ? Loc.T("any world") : MissionObjectiveText.BodyLabel(BodyId);
        string? crewBody = RequiredCrewLandingBodyId;
        // With a crew landing body set, the text ignores RequireLivingCrew and all zone
        // restrictions, because this branch returns without calling ZoneText.
        if (crewBody != null) {
            string cb = MissionObjectiveText.BodyLabel(crewBody);
            if (RequireWater) return RequireDeployedParachute
                ? Loc.F("Splash down under parachute on {0} with surviving crew who landed on {1}", body, cb)
                : Loc.F("Splash down on {0} with surviving crew who landed on {1}", body, cb);
            return RequireDeployedParachute
                ? Loc.F("Land safely under parachute on {0} with surviving crew who landed on {1}", body, cb)
                : Loc.F("Land safely on {0} with surviving crew who landed on {1}", body, cb);
        }
        string head;
        // Water, parachute and living crew combine into eight headlines. The body always fills the
        // single placeholder.
        if (RequireWater) head = RequireDeployedParachute
            ? (RequireLivingCrew ? Loc.F("Splash down under parachute with the crew alive on {0}", body)
                                 : Loc.F("Splash down under parachute on {0}", body))
            : (RequireLivingCrew ? Loc.F("Splash down with the crew alive on {0}", body)
                                 : Loc.F("Splash down on {0}", body));
        else head = RequireDeployedParachute
            ? (RequireLivingCrew ? Loc.F("Land safely under parachute with the crew alive on {0}", body)
                                 : Loc.F("Land safely under parachute on {0}", body))
            : (RequireLivingCrew ? Loc.F("Land safely with the crew alive on {0}", body)
                                 : Loc.F("Land safely on {0}", body));
        return ZoneText(head);
    }
    string ZoneText(string head) {
        // With no zone restriction the headline is returned unchanged.
        if (!RequireLand && PolarExclusionRadians <= 0d && !ForbidDesert) return head;
        var parts = new System.Collections.Generic.List<string>();
        // A land requirement is worded as avoiding seas, and it switches the phrase to "on solid
        // ground".
        if (RequireLand) parts.Add(Loc.T("seas"));
        if (PolarExclusionRadians > 0d) parts.Add(Loc.T("polar caps"));
        if (ForbidDesert) parts.Add(Loc.T("deserts"));
        if (!RequireLand) return Loc.F("{0} away from {1}", head, Join(parts));
        return Loc.F("{0} on solid ground away from {1}", head, Join(parts));
    }
    /// <summary>
    /// Joins with commas and puts "and" before the last item: seas, polar caps, deserts gives
    /// "seas, polar caps and deserts". A single entry is returned as is. ZoneText only calls this
    /// with at least one entry.
    /// </summary>
    static string Join(System.Collections.Generic.List<string> parts) {
        if (parts.Count == 1) return parts[0];
        string rest = string.Join(", ", parts.GetRange(0, parts.Count - 1));
        return Loc.F("{0} and {1}", rest, parts[parts.Count - 1]);
    }
}

/// <summary>
/// Coast back out of a body's atmosphere while still on a closed orbit.
/// </summary>
public sealed class ExitAtmosphereObjective : StateObjective {
    public required string BodyId { get; init; }
    public bool AllowLandedCompletion { get; init; }
    public override string Describe() => Loc.F("Coast back out of {0}'s atmosphere on a closed orbit",
        MissionObjectiveText.BodyLabel(BodyId));
}

public sealed class EngineStateObjective : StateObjective {
    public required bool EngineOn { get; init; }
    public override string Describe() => EngineOn ? Loc.T("Turn ignition on") : Loc.T("Shut down the engines");
}

public sealed class SeparationDistanceObjective : StateObjective {
    public required string OtherPartInstanceId { get; init; }
    public required double DistanceMetres { get; init; }
    public override string Describe() => Loc.F("Move {0} from the booster", MissionScaleText.FormatDistance(DistanceMetres));
    public override string Describe(double solarSystemScale) {
        // Only a scale of exactly 1.0 keeps the plain text. Any other scale shows both the scaled
        // and the 1:1 distance.
        if (solarSystemScale == 1.0) return Describe();
        return Loc.F("Move {0} scaled ({1} at 1:1) from the booster",
                     MissionScaleText.FormatDistance(DistanceMetres * solarSystemScale),
                     MissionScaleText.FormatDistance(DistanceMetres));
    }
}

public sealed class SasModeObjective : StateObjective {
    public required SasHoldMode Mode { get; init; }
    /// <summary>When true, the objective remains incomplete until the held attitude error is at most <see cref="MaxAngleErrorRad"/>.</summary>
    public bool RequireAlignment { get; init; } = true;
    /// <summary>
    /// The default tolerance is 5 degrees in radians, about 0.087.
    /// </summary>
    public double MaxAngleErrorRad { get; init; } = 5.0 * System.Math.PI / 180.0;
    public override string Describe() {
        // Ascent has its own wording because it is an ascent profile rather than a direction.
        if (Mode == SasHoldMode.Ascent)
            return RequireAlignment ? Loc.T("Select SAS ASCENT and wait for alignment") : Loc.T("Select SAS ASCENT");
        string dir = Mode switch {
            SasHoldMode.Prograde => Loc.T("prograde"),
            SasHoldMode.Retrograde => Loc.T("retrograde"),
            _ => Mode.ToString().ToLowerInvariant(),
        };
        // RequireAlignment picks between wording about pointing in a direction and wording about
        // only selecting the mode.
        return RequireAlignment ? Loc.F("Use SAS to point {0}", dir) : Loc.F("Select SAS {0}", dir);
    }
}

public sealed class FullyDeployParachuteObjective : StateObjective {
    public override string Describe() => Loc.T("Fully deploy a parachute");
}

public sealed class NavTargetBodyObjective : StateObjective {
    public required string BodyId { get; init; }
    public override string Describe() => Loc.F("Set {0} as the navigation target", MissionObjectiveText.BodyLabel(BodyId));
}

public sealed class NavTargetVesselObjective : StateObjective {
    public required string VesselId { get; init; }
    public required string DisplayName { get; init; }
    public override string Describe() => Loc.F("Set {0} as the navigation target", Loc.T(DisplayName));
}

public sealed class AchieveOrbitObjective : StateObjective {
    public required string BodyId { get; init; }
    public IReadOnlyList<string> AlternativeBodyIds { get; init; } = Array.Empty<string>();
    public required double MinPeriapsisAltitudeMetres { get; init; }
    public bool RequireAtmosphereClearance { get; init; }
    public bool RequireSurfaceClearance { get; init; }
    public bool RequireSoiContainment { get; init; }
    public double? MaxApoapsisAltitudeMetres { get; init; }
    public override string Describe() {
        // Capture text takes precedence, then atmosphere clearance, then the plain orbit text. The
        // scaled overload keeps the same order.
        if (RequireSoiContainment) return DescribeCapture(1.0);
        if (RequireAtmosphereClearance)
            return Loc.F("Close the orbit above {0}'s atmosphere", MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds))
                 + ApoapsisText(1.0);
        // An apoapsis cap of 250000 m gives ", AP < 250 km". No cap gives an empty string.
        string apoapsisLimit = MaxApoapsisAltitudeMetres is { } apoapsis
                                   ? Loc.F(", AP < {0:F0} km", apoapsis / 1000.0) : "";
        // A minimum periapsis of 70000 m reads "PE > 70 km".
        return Loc.F("Achieve a stable orbit (PE > {0:F0} km{1}) around {2}",
                     MinPeriapsisAltitudeMetres / 1000.0, apoapsisLimit,
                     MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds));
    }

    string DescribeCapture(double scale) {
        string altitude = MissionScaleText.FormatDistance(MinPeriapsisAltitudeMetres * scale);
        // When surface clearance is required and the minimum periapsis is zero, the distance is
        // left out and only the obstacles are named. Atmosphere clearance alone always keeps the
        // altitude, even when it is zero.
        string periapsisClearance = (RequireSurfaceClearance, RequireAtmosphereClearance) switch {
            (true, true) => MinPeriapsisAltitudeMetres == 0.0
                                ? Loc.T("terrain and any atmosphere") : Loc.F("{0} and terrain and any atmosphere", altitude),
            (true, false) => MinPeriapsisAltitudeMetres == 0.0 ? Loc.T("terrain") : Loc.F("{0} and terrain", altitude),
            (false, true) => Loc.F("{0} and any atmosphere", altitude),
            _ => altitude,
        };
        return Loc.F("Capture around {0}: PE above {1}, AP inside its sphere of influence",
                     MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds), periapsisClearance) + ApoapsisText(scale);
    }

    /// <summary>
    /// Returns an empty string when there is no apoapsis cap. Otherwise it shows the cap multiplied
    /// by the given scale.
    /// </summary>
    string ApoapsisText(double scale) => MaxApoapsisAltitudeMetres is not { } apoapsis
                                             ? "" : Loc.F(", AP at most {0}", MissionScaleText.FormatDistance(apoapsis * scale));

    public override string Describe(double solarSystemScale) {
        if (RequireSoiContainment) return DescribeCapture(solarSystemScale);
        // This branch never shows the minimum periapsis. It scales only the apoapsis cap.
        if (RequireAtmosphereClearance)
            return Loc.F("Close the orbit above {0}'s atmosphere", MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds))
                 + ApoapsisText(solarSystemScale);
        if (solarSystemScale == 1.0) return Describe();
        return Loc.F("Achieve a stable orbit (PE > {0} scaled; {1} at 1:1) around {2}",
                     MissionScaleText.FormatDistance(MinPeriapsisAltitudeMetres * solarSystemScale),
                     MissionScaleText.FormatDistance(MinPeriapsisAltitudeMetres),
                     MissionObjectiveText.BodyChoices(BodyId, AlternativeBodyIds))
             + ApoapsisText(solarSystemScale);
    }
}

public sealed class SurfaceInterceptCourseObjective : StateObjective {
    public required string BodyId { get; init; }
    public bool AllowLandedCompletion { get; init; }
    public override string Describe() => Loc.F("Lower periapsis until the orbit intersects {0}",
        MissionObjectiveText.BodyLabel(BodyId));
}

public sealed class OceanReentryCourseObjective : StateObjective {
    public required string BodyId { get; init; }
    public override string Describe() => Loc.F("Aim the projected reentry path at open water on {0}",
        MissionObjectiveText.BodyLabel(BodyId));
}

public abstract class ProgressObjective : StateObjective {
    /// <summary>
    /// The amount to accumulate, in the unit that TickDelta yields: metres for the driving and
    /// sailing objectives, seconds for the aftermath one.
    /// </summary>
    public required double TargetValue { get; init; }
    /// <summary>
    /// All five subclasses here return false.
    /// </summary>
    public abstract bool ResetsOnBreak { get; }
    /// <summary>
    /// The amount earned on a tick whose conditions all hold, or <c>null</c> when this tick fails one.
    /// </summary>
    /// <param name="world">The live world, read-only from here.</param>
    /// <param name="active">The vessel the player is flying.</param>
    /// <param name="dtSeconds">The tick's simulated-clock delta.</param>
    public abstract double? TickDelta(WorldState world, Vessel active, double dtSeconds);
}

public sealed class DriveDistanceObjective : ProgressObjective {
    public required string BodyId { get; init; }
    public double MinSpeed { get; init; } = 0.5;
    public double MaxSpeed { get; init; } = 30.0;
    public override bool ResetsOnBreak => false;
    public override double? TickDelta(WorldState world, Vessel active, double dtSeconds) {
        // Each gate returns null, so a tick earns progress only when the player's own craft is on
        // the right body, has wheels, is near the ground and is moving within the speed window.
        if (active.Kind != VesselKind.Player) return null;
        if (active.PrimaryBody.Id != BodyId) return null;
        if (!MissionCraftChecks.HasWheels(active)) return null;
        // Up to 6 m above the surface still counts as on the ground. Any higher, and the tick
        // earns nothing.
        if (active.PrimaryBody.SurfaceAltitudeAt(active.State.Position) > 6.0) return null;
        double speed = active.State.Velocity.Length;
        if (speed < MinSpeed || speed > MaxSpeed) return null;
        // Uses the speed's magnitude, so driving in any direction counts: 10 m/s over a 0.02 s
        // tick earns 0.2 m.
        return speed * dtSeconds;
    }
    public override string Describe() => Loc.F("Drive {0:F0} m across {1}", TargetValue, MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>Accumulated ground distance to the active craft's velocity-right on the same body.</summary>
public sealed class SurfaceCruiseRightObjective : ProgressObjective {
    public required string BodyId { get; init; }
    public double MaxAltitudeMetres { get; init; } = 6.0;
    public bool RequireWheels { get; init; }
    public bool RequireWater { get; init; }
    public double MinSpeed { get; init; } = 0.5;
    public double MaxSpeed { get; init; } = 30.0;
    public override bool ResetsOnBreak => false;
    public override double? TickDelta(WorldState world, Vessel active, double dtSeconds) {
        if (active.Kind != VesselKind.Player) return null;
        var body = active.PrimaryBody;
        if (body.Id != BodyId) return null;
        if (RequireWheels && !MissionCraftChecks.HasWheels(active)) return null;
        Vec2D position = active.State.Position;
        // The craft's angle around the body's centre. It is used both for the ocean lookup and for
        // the tangent direction.
        double theta = Math.Atan2(position.Y, position.X);
        if (RequireWater) {
            Bodies.Water? water = body.Water;
            if (water == null || !body.IsOceanAt(theta)) return null;
            // Height above sea level is the distance from the centre minus the body radius plus
            // sea level. Only an upper bound is applied, so sitting below sea level still
            // qualifies.
            double alt = position.Length - (body.Radius + water.SeaLevel);
            if (alt > MaxAltitudeMetres) return null;
        } else if (body.SurfaceAltitudeAt(position) > MaxAltitudeMetres) return null;
        double speed = active.State.Velocity.Length;
        if (speed < MinSpeed || speed > MaxSpeed) return null;
        // The unit tangent, rotated 90 degrees counterclockwise from the radial direction. The dot
        // product is signed: 5 m/s along it over 0.1 s earns 0.5 m, and moving the opposite way
        // returns -0.5, even though the speed window checks only magnitude.
        var right = new Vec2D(-Math.Sin(theta), Math.Cos(theta));
        return active.State.Velocity.Dot(right) * dtSeconds;
    }
    public override string Describe() => RequireWater
        ? Loc.F("Cruise {0:F0} m to the right across {1}'s open water", TargetValue, MissionObjectiveText.BodyLabel(BodyId))
        : Loc.F("Drive {0:F0} m to the right across {1}", TargetValue, MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>Every living astronaut is far enough from the wreck vessel center.</summary>
public sealed class AllCrewClearOfCraftObjective : StateObjective {
    public required string CraftVesselId { get; init; }
    public double MinDistanceMetres { get; init; } = 15.0;
    public override string Describe() => Loc.F("Get every astronaut out and at least {0:F0} m clear of the vehicle", MinDistanceMetres);
}

public sealed class SurviveAftermathObjective : ProgressObjective {
    public override bool ResetsOnBreak => false;
    public override double? TickDelta(WorldState world, Vessel active, double dtSeconds) {
        int living = 0;
        // A single dead astronaut fails the tick. An astronaut vessel with no astronaut state
        // counts as living.
        for (int i = 0; i < world.Vessels.Count; i++) {
            var v = world.Vessels[i];
            if (v.Kind != VesselKind.Astronaut) continue;
            if (v.State.Astronaut is { IsDead: true }) return null;
            living++;
        }
        // With no astronauts at all the tick also fails. Otherwise the full tick time counts, so a
        // 60 s target needs 60 s of simulated time with everyone alive.
        return living > 0 ? dtSeconds : null;
    }
    public override string Describe() => Loc.F("Stand by {0:F0} s and confirm every astronaut is safe", TargetValue);
}

/// <summary>Accumulated ground distance with mass from the player's actual blueprint.</summary>
public sealed class HeavyRoverObjective : ProgressObjective {
    public required string BodyId { get; init; }
    public required double MinMassKg { get; init; }
    public double MinSpeed { get; init; } = 0.5;
    public double MaxSpeed { get; init; } = 30.0;
    public override bool ResetsOnBreak => false;
    public override double? TickDelta(WorldState world, Vessel active, double dtSeconds) {
        if (active.Kind != VesselKind.Player) return null;
        if (active.PrimaryBody.Id != BodyId) return null;
        if (!MissionCraftChecks.HasWheels(active)) return null;
        var bp = active.Blueprint;
        // A craft with no blueprint can never qualify.
        if (bp == null) return null;
        // Mass comes from the blueprint's computed total, so a 12000 kg minimum needs a blueprint
        // of at least 12 t.
        if (GridBlueprintPhysics.Of(bp).TotalMass < MinMassKg) return null;
        if (active.PrimaryBody.SurfaceAltitudeAt(active.State.Position) > 6.0) return null;
        double speed = active.State.Velocity.Length;
        if (speed < MinSpeed || speed > MaxSpeed) return null;
        return speed * dtSeconds;
    }
    public override string Describe() => Loc.F("Drive a rover of at least {0:F0} t for {1:F0} m on {2}",
                                               MinMassKg / 1000.0, TargetValue, MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>Accumulated distance sailed over open water with mass from the player's actual blueprint.</summary>
public sealed class HeavyBoatObjective : ProgressObjective {
    public required string BodyId { get; init; }
    public required double MinMassKg { get; init; }
    public double MaxAltitudeMetres { get; init; } = 6.0;
    public double MinSpeed { get; init; } = 0.5;
    public double MaxSpeed { get; init; } = 40.0;
    public override bool ResetsOnBreak => false;
    public override double? TickDelta(WorldState world, Vessel active, double dtSeconds) {
        // Boats are checked as VesselKind.Player as well. Only the ocean test tells them apart from
        // rovers.
        if (active.Kind != VesselKind.Player) return null;
        var body = active.PrimaryBody;
        if (body.Id != BodyId) return null;
        Water? water = body.Water;
        // A body without water fails before any blueprint mass is computed.
        if (water == null) return null;
        var bp = active.Blueprint;
        if (bp == null) return null;
        if (GridBlueprintPhysics.Of(bp).TotalMass < MinMassKg) return null;
        Vec2D position = active.State.Position;
        double theta = Math.Atan2(position.Y, position.X);
        // The ocean test uses only the surface angle, so it decides whether the craft is over sea
        // rather than land.
        if (!body.IsOceanAt(theta)) return null;
        double alt = position.Length - (body.Radius + water.SeaLevel);
        // As with cruising, only a maximum height above sea level is enforced.
        if (alt > MaxAltitudeMetres) return null;
        double speed = active.State.Velocity.Length;
        if (speed < MinSpeed || speed > MaxSpeed) return null;
        // Uses the speed's magnitude, so sailing in any direction counts, with a 40 m/s ceiling
        // instead of the rovers' 30 m/s.
        return speed * dtSeconds;
    }
    public override string Describe() => Loc.F("Sail a boat of at least {0:F0} t for {1:F0} m on {2}'s ocean",
                                               MinMassKg / 1000.0, TargetValue, MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>The mission flag is within <see cref="MaxAngularErrorRadians"/> of a requested surface angle.</summary>
public sealed class PlantFlagObjective : StateObjective {
    public string? BodyId { get; init; }
    public double? TargetSurfaceAngleRadians { get; init; }
    public string? TargetName { get; init; }
    /// <summary>
    /// The default tolerance is one degree in radians.
    /// </summary>
    public double MaxAngularErrorRadians { get; init; } = System.Math.PI / 180.0;

    /// <summary>
    /// A named target takes precedence over a body, and with neither set the text asks for any
    /// other world.
    /// </summary>
    public override string Describe() {
        if (TargetName != null)
            return Loc.F("Plant a flag at {0}", Loc.T(TargetName));
        if (BodyId != null)
            return Loc.F("Plant a flag on {0}", MissionObjectiveText.BodyLabel(BodyId));
        return Loc.T("Plant a flag on another world");
    }
}

/// <summary>Active restored solar electrical state with batteries recharged.</summary>
public sealed class PowerRestoredObjective : StateObjective {
    /// <summary>Required battery charge, expressed as a fraction of battery capacity.</summary>
    public double MinChargeFraction { get; init; } = 0.1;
    public override string Describe() => Loc.T("Restore positive solar generation and recharge the batteries");
}

/// <summary>
/// Base for objectives satisfied by the arrival of a specific simulation event rather than by
/// polling static state.
/// </summary>
public abstract class EventObjective : MissionObjective {
    /// <summary>
    /// The event class this objective listens for.
    /// </summary>
    public abstract Type EventType { get; }
    /// <summary>
    /// By default, only events involving the active vessel are expected to count.
    /// </summary>
    public virtual bool RequiresActiveVessel => true;
    public virtual bool Matches(SimEvent e) => true;
    /// <summary>
    /// Defaults to ignoring <paramref name="world"/> and delegating to the payload-only overload.
    /// </summary>
    public virtual bool Matches(SimEvent e, WorldState world) => Matches(e);
}

}
