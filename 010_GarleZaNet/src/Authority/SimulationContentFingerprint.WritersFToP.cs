/*
 * Turns authored rocket, mission and world definitions into a fixed-order stream of primitive
 * writes on a ContentHashWriter, so that equal content always produces the same stream. Each
 * writer handles one definition type and calls the others for nested values, e.g. MissionDef to
 * MissionPhaseDef to MissionObjective and GuidanceStepDef, and GuidanceStepDef to PartChoice. Most
 * writers start with a presence flag, then bracket their fields between Enter and Leave behind a
 * type-name string. Lists, nullable numbers and enums each follow one fixed encoding. Field order
 * is part of the format: moving, adding or removing a write changes the stream for every affected
 * definition.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Net.Authority;

/// <summary>
/// Explicit semantic hashing for authored simulation content. The visitor exhausts the
/// captured closed families and rejects any new concrete family.
/// </summary>
internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// Hashes a fairing jettison record whose two outward speeds are both optional, so every field
    /// is written as a flag followed, only when set, by its value.
    /// </summary>
    internal static void WriteFairingJettisonSpec(ContentHashWriter w, FairingJettisonSpec value)
    {
        // The presence flag comes first, so a null value adds a single false and returns, while a
        // present value adds true and then the bracketed record. This keeps null apart from a
        // present record with empty fields.
        w.Bool(value is not null);
        if (value is null) return;
        // Enter and Leave bracket the fields. The type-name string written next tags which record
        // follows, so two types with equal field values still give different streams.
        w.Enter();
        w.String("FairingJettisonSpec");
        // Each optional speed writes HasValue and then the value only when it is set. Example: top
        // 5.0 and bottom unset emit true, 5.0, false, and both unset emit false, false.
        w.Bool(value.TopOutwardSpeedMetresPerSec.HasValue);
        if (value.TopOutwardSpeedMetresPerSec.HasValue)
        w.Double(value.TopOutwardSpeedMetresPerSec.Value);
        w.Bool(value.BottomOutwardSpeedMetresPerSec.HasValue);
        if (value.BottomOutwardSpeedMetresPerSec.HasValue)
        w.Double(value.BottomOutwardSpeedMetresPerSec.Value);
        w.Leave();
    }

    /// <summary>
    /// The only content is the nested jettison record, which writes its own presence flag inside
    /// this bracket, so a fairing with no jettison data differs from no fairing at all.
    /// </summary>
    internal static void WriteFairingSpec(ContentHashWriter w, FairingSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FairingSpec");
        WriteFairingJettisonSpec(w, value.Jettison);
        w.Leave();
    }

    /// <summary>
    /// Only presence and the type tag feed the stream here, so two present fin specs always hash
    /// the same. The flight termination, grabber, heat shield and launch pad spec writers below
    /// follow the same shape.
    /// </summary>
    internal static void WriteFinSpec(ContentHashWriter w, FinSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FinSpec");
        w.Leave();
    }

    /// <summary>
    /// Like the other objective writers, it writes the objective Id first and then the ids it
    /// refers to as strings, in a fixed order. Swapping the separator id with the Id would change
    /// the stream even if the values stayed the same.
    /// </summary>
    internal static void WriteFireSeparatorObjective(ContentHashWriter w, FireSeparatorObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FireSeparatorObjective");
        w.String(value.Id);
        w.String(value.SeparatorInstanceId);
        w.Leave();
    }

    /// <summary>
    /// The flag body and the recovery body are written in this order, so an objective whose two
    /// bodies are swapped gives a different stream.
    /// </summary>
    internal static void WriteFlagPlanterRecoveredOnBodyObjective(ContentHashWriter w, FlagPlanterRecoveredOnBodyObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FlagPlanterRecoveredOnBodyObjective");
        w.String(value.Id);
        w.String(value.FlagBodyId);
        w.String(value.RecoveryBodyId);
        w.Leave();
    }

    /// <summary>
    /// No presence flag is written: callers pass the colour straight in and it is always hashed.
    /// Its channels go through Float rather than Double, which keeps their encoding apart from the
    /// double-valued fields around them.
    /// </summary>
    internal static void WriteFlameColor(ContentHashWriter w, FlameColor value)
    {
        w.Enter();
        w.String("FlameColor");
        w.Float(value.R);
        w.Float(value.G);
        w.Float(value.B);
        w.Leave();
    }

    /// <summary>
    /// Geometry, scale, the gimbal flag and the throttle and air ranges come first. The style is
    /// written last and carries its own presence flag, so an outlet with no style adds one false at
    /// the end of its bracket.
    /// </summary>
    internal static void WriteFlameOutlet(ContentHashWriter w, FlameOutlet value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FlameOutlet");
        w.Double(value.OffsetX);
        w.Double(value.OffsetY);
        w.Double(value.AngleDegrees);
        w.Double(value.Scale);
        w.Double(value.LengthScale);
        w.Double(value.WidthScale);
        w.Bool(value.FollowGimbal);
        w.Double(value.ThrottleMin);
        w.Double(value.ThrottleMax);
        w.Double(value.AirMin);
        w.Double(value.AirMax);
        WriteFlameStyle(w, value.Style);
        w.Leave();
    }

    /// <summary>
    /// The cool colour is written before the hot colour, then the numeric tuning values in a long
    /// fixed order. Inserting a new property anywhere but in its agreed place shifts every later
    /// write.
    /// </summary>
    internal static void WriteFlameStyle(ContentHashWriter w, FlameStyle value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FlameStyle");
        WriteFlameColor(w, value.CoolColor);
        WriteFlameColor(w, value.HotColor);
        w.Double(value.EdgeSoftness);
        w.Double(value.Spreading);
        w.Double(value.RadialFlatness);
        w.Double(value.Turbulence);
        w.Double(value.VacuumGlow);
        w.Double(value.CoreWidth);
        w.Double(value.ShockStrength);
        w.Double(value.ShockSpacing);
        w.Double(value.Distort);
        w.Double(value.Flicker);
        w.Double(value.Temperature);
        w.Double(value.ExpansionRatio);
        w.Double(value.Aperture);
        w.Double(value.Intensity);
        w.Double(value.Swirl);
        w.Double(value.SwirlSpeed);
        w.Double(value.ScrollSpeed);
        w.Double(value.SwirlScale);
        w.Double(value.SwirlStart);
        w.Double(value.TailPower);
        w.Double(value.VacuumLengthBoost);
        w.Double(value.Afterburn);
        w.Double(value.Opacity);
        w.Double(value.MachDisk);
        w.Double(value.SootFilm);
        w.Double(value.SpikeTip);
        w.Double(value.Smoke);
        w.Double(value.PulseInterval);
        w.Double(value.PulseLength);
        w.Double(value.PulseFloor);
        w.Double(value.PulseOffset);
        // DrawOverParts is a plain bool and always written, unlike Exhaust, which is optional.
        w.Bool(value.DrawOverParts);
        // The optional exhaust enum writes its flag and then, when set, its underlying int value
        // widened through Long. This is the same enum encoding used in the mission and laser
        // writers.
        w.Bool(value.Exhaust.HasValue);
        if (value.Exhaust is { } exhaust)
        w.Long((int)exhaust);
        // List encoding: a null list writes Int(-1), and a present list writes Count of its length
        // followed by each element in index order. Example: null emits -1, an empty list emits a
        // count of 0, and [a, b] emits 2, a, b. Null, empty and reordered lists therefore all
        // differ.
        if (value.Outlets is null) { w.Int(-1); }
        else
        {
            w.Count(value.Outlets.Count);
            // Each outlet goes through WriteFlameOutlet, so a null entry inside the list is hashed
            // as a single false instead of failing.
            for (var i = 0; i < value.Outlets.Count; i++) WriteFlameOutlet(w, value.Outlets[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Objective with nothing but its Id, so two termination objectives differ only by that string.
    /// </summary>
    internal static void WriteFlightTerminationObjective(ContentHashWriter w, FlightTerminationObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FlightTerminationObjective");
        w.String(value.Id);
        w.Leave();
    }

    internal static void WriteFlightTerminationSpec(ContentHashWriter w, FlightTerminationSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FlightTerminationSpec");
        w.Leave();
    }

    /// <summary>
    /// Written without a presence flag, so the caller must always have a value. The floor heights
    /// are written before the roof heights. Example: floor [1.0, 2.0] and a null roof emit count 2,
    /// 1.0, 2.0, -1.
    /// </summary>
    internal static void WriteFreeTrackDef(ContentHashWriter w, FreeTrackDef value)
    {
        w.Enter();
        w.String("FreeTrackDef");
        w.Int(value.Id);
        w.Double(value.ThetaStartRad);
        w.Double(value.ThetaStepRad);
        if (value.FloorHeightsMetres is null) { w.Int(-1); }
        else
        {
            w.Count(value.FloorHeightsMetres.Count);
            for (var i = 0; i < value.FloorHeightsMetres.Count; i++) w.Double(value.FloorHeightsMetres[i]);
        }
        if (value.RoofHeightsMetres is null) { w.Int(-1); }
        else
        {
            w.Count(value.RoofHeightsMetres.Count);
            for (var i = 0; i < value.RoofHeightsMetres.Count; i++) w.Double(value.RoofHeightsMetres[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// The custom fuel name is hashed as a string after the two numeric ratings.
    /// </summary>
    internal static void WriteFuelCellSpec(ContentHashWriter w, FuelCellSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FuelCellSpec");
        w.Double(value.Kw);
        w.Double(value.KgPerKwh);
        w.String(value.CustomFuel);
        w.Leave();
    }

    /// <summary>
    /// Only the Id is hashed, so the objective's identity rests on that string alone.
    /// </summary>
    internal static void WriteFullyDeployParachuteObjective(ContentHashWriter w, FullyDeployParachuteObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("FullyDeployParachuteObjective");
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// Written without a presence flag. Five doubles in fixed order, core radius fraction first and
    /// maximum density last.
    /// </summary>
    internal static void WriteGasEnvelopeDef(ContentHashWriter w, GasEnvelopeDef value)
    {
        w.Enter();
        w.String("GasEnvelopeDef");
        w.Double(value.CoreRadiusFraction);
        w.Double(value.OneBarTemperatureK);
        w.Double(value.LapseKPerMetre);
        w.Double(value.CoreTemperatureK);
        w.Double(value.MaxDensity);
        w.Leave();
    }

    /// <summary>
    /// Scan altitude and power draw are written in that order.
    /// </summary>
    internal static void WriteGeoScannerSpec(ContentHashWriter w, GeoScannerSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("GeoScannerSpec");
        w.Double(value.ScanAltitudeRadii);
        w.Double(value.PowerDrawKw);
        w.Leave();
    }

    internal static void WriteGrabberSpec(ContentHashWriter w, GrabberSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("GrabberSpec");
        w.Leave();
    }

    /// <summary>
    /// The mask file is hashed by its name string, not by its contents. The sampled values follow
    /// as a list, so changing a sample changes the stream even when the file name stays the same.
    /// </summary>
    internal static void WriteGroundZonesDef(ContentHashWriter w, GroundZonesDef value)
    {
        w.Enter();
        w.String("GroundZonesDef");
        w.String(value.DesertMaskFile);
        if (value.DesertMaskSamples is null) { w.Int(-1); }
        else
        {
            w.Count(value.DesertMaskSamples.Count);
            for (var i = 0; i < value.DesertMaskSamples.Count; i++) w.Double(value.DesertMaskSamples[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// The step id and the label are both hashed, so editing only the label text changes the
    /// stream.
    /// </summary>
    internal static void WriteGuidanceStepCompletedObjective(ContentHashWriter w, GuidanceStepCompletedObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("GuidanceStepCompletedObjective");
        w.String(value.Id);
        w.String(value.GuidanceStepId);
        w.String(value.Label);
        w.Leave();
    }

    /// <summary>
    /// All text fields are hashed, including the desktop and mobile variants, so a wording change
    /// anywhere counts as a content change. The focus kind enum goes through Long.
    /// </summary>
    internal static void WriteGuidanceStepDef(ContentHashWriter w, GuidanceStepDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("GuidanceStepDef");
        w.String(value.Id);
        w.String(value.Title);
        w.String(value.Body);
        w.String(value.DesktopBody);
        w.String(value.MobileBody);
        w.Long((int)value.FocusKind);
        w.String(value.FocusKey);
        // FocusPartChoice is a nullable value, and WritePartChoice writes no presence flag of its
        // own. The HasValue flag here is therefore the only marker between an unset choice and a
        // set one.
        w.Bool(value.FocusPartChoice.HasValue);
        if (value.FocusPartChoice is { } focusPartChoice)
        WritePartChoice(w, focusPartChoice);
        w.String(value.CompletionKey);
        w.Bool(value.Optional);
        w.Bool(value.Acknowledge);
        w.Bool(value.Pinned);
        w.Leave();
    }

    internal static void WriteHeatShieldSpec(ContentHashWriter w, HeatShieldSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("HeatShieldSpec");
        w.Leave();
    }

    /// <summary>
    /// Unlike the rover writer below, the boat objective also hashes a maximum altitude between the
    /// minimum mass and the speed range.
    /// </summary>
    internal static void WriteHeavyBoatObjective(ContentHashWriter w, HeavyBoatObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("HeavyBoatObjective");
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);
        w.Double(value.MinMassKg);
        w.Double(value.MaxAltitudeMetres);
        w.Double(value.MinSpeed);
        w.Double(value.MaxSpeed);
        w.Leave();
    }

    /// <summary>
    /// Target value, body, minimum mass and the speed range are written in that order.
    /// </summary>
    internal static void WriteHeavyRoverObjective(ContentHashWriter w, HeavyRoverObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("HeavyRoverObjective");
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);
        w.Double(value.MinMassKg);
        w.Double(value.MinSpeed);
        w.Double(value.MaxSpeed);
        w.Leave();
    }

    /// <summary>
    /// The angle limits are optional and use the flag-then-value form. The rest angle and the servo
    /// draw are always written. Example: no minimum and a maximum of 90 emit false, true, 90, then
    /// the rest angle and the draw.
    /// </summary>
    internal static void WriteHingeSpec(ContentHashWriter w, HingeSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("HingeSpec");
        w.Bool(value.MinAngle.HasValue);
        if (value.MinAngle.HasValue)
        w.Double(value.MinAngle.Value);
        w.Bool(value.MaxAngle.HasValue);
        if (value.MaxAngle.HasValue)
        w.Double(value.MaxAngle.Value);
        w.Double(value.RestAngle);
        w.Double(value.ServoDrawKw);
        w.Leave();
    }

    /// <summary>
    /// The alternative body ids are hashed in list order, so [a, b] and [b, a] give different
    /// streams even though they name the same bodies.
    /// </summary>
    internal static void WriteLandOnBodyObjective(ContentHashWriter w, LandOnBodyObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LandOnBodyObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        if (value.AlternativeBodyIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.AlternativeBodyIds.Count);
            for (var i = 0; i < value.AlternativeBodyIds.Count; i++) w.String(value.AlternativeBodyIds[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Mission objective for an uncrewed landing: only its Id and the target body id are hashed.
    /// </summary>
    internal static void WriteLandUncrewedProbeOnBodyObjective(ContentHashWriter w, LandUncrewedProbeOnBodyObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LandUncrewedProbeOnBodyObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// The mode enum goes through Long. The bolt colour reuses the flame colour writer, so it is
    /// hashed as three floats with no presence flag.
    /// </summary>
    internal static void WriteLaserSpec(ContentHashWriter w, LaserSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LaserSpec");
        w.Double(value.MuzzleX);
        w.Double(value.MuzzleY);
        w.Double(value.DirectionX);
        w.Double(value.DirectionY);
        w.Long((int)value.Mode);
        w.Double(value.MuzzleSpeedMetresPerSecond);
        w.Double(value.RangeMetres);
        w.Double(value.ShotsPerSecond);
        w.Double(value.BoltLengthMetres);
        w.Double(value.BoltWidthMetres);
        w.Double(value.PowerDrawKw);
        w.Double(value.ChargeSeconds);
        w.Double(value.BeamSeconds);
        w.Double(value.CooldownSeconds);
        WriteFlameColor(w, value.BoltColor);
        w.Leave();
    }

    /// <summary>
    /// The plume nozzles use the list encoding, and each element is handed to WriteRcsNozzle.
    /// </summary>
    internal static void WriteLaunchEscapeSpec(ContentHashWriter w, LaunchEscapeSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LaunchEscapeSpec");
        w.Double(value.LateralKickMetresPerSecond);
        w.Double(value.JettisonSpeedMetresPerSecond);
        if (value.PlumeNozzles is null) { w.Int(-1); }
        else
        {
            w.Count(value.PlumeNozzles.Count);
            for (var i = 0; i < value.PlumeNozzles.Count; i++) WriteRcsNozzle(w, value.PlumeNozzles[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Marker spec: only presence and the type tag are written.
    /// </summary>
    internal static void WriteLaunchPadSpec(ContentHashWriter w, LaunchPadSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LaunchPadSpec");
        w.Leave();
    }

    /// <summary>
    /// Tuple fields are flattened component by component, two for the pivot and four for the rect,
    /// with no tag of their own. The layer kind and the nested glow spec follow, and the glow spec
    /// carries its own presence flag.
    /// </summary>
    internal static void WriteLayeredArtRef(ContentHashWriter w, LayeredArtRef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("LayeredArtRef");
        w.String(value.MainTexture);
        w.String(value.RotorTexture);
        w.Double(value.RotorPivot.Item1);
        w.Double(value.RotorPivot.Item2);
        w.Double(value.RotorRect.Item1);
        w.Double(value.RotorRect.Item2);
        w.Double(value.RotorRect.Item3);
        w.Double(value.RotorRect.Item4);
        w.String(value.LayerKind);
        WriteNozzleGlowSpec(w, value.Glow);
        w.Leave();
    }

    /// <summary>
    /// Written without a presence flag. The density data enters as the stored string itself, not as
    /// decoded pixels. The three chain settings are optional and each uses the flag-then-value
    /// form.
    /// </summary>
    internal static void WriteMaterialMaskDef(ContentHashWriter w, MaterialMaskDef value)
    {
        w.Enter();
        w.String("MaterialMaskDef");
        w.Int(value.Width);
        w.Int(value.Height);
        w.Double(value.MetresPerPixel);
        w.Double(value.OriginPixelX);
        w.Double(value.OriginPixelY);
        w.String(value.DensityDeflateBase64);
        w.Bool(value.ChainSmoothingPixels.HasValue);
        if (value.ChainSmoothingPixels.HasValue)
        w.Double(value.ChainSmoothingPixels.Value);
        w.Bool(value.ChainMaxDeviationPixels.HasValue);
        if (value.ChainMaxDeviationPixels.HasValue)
        w.Double(value.ChainMaxDeviationPixels.Value);
        w.Bool(value.ChainVertexSpacingPixels.HasValue);
        if (value.ChainVertexSpacingPixels.HasValue)
        w.Double(value.ChainVertexSpacingPixels.Value);
        w.Leave();
    }

    /// <summary>
    /// The rare amount is written before the exotic amount.
    /// </summary>
    internal static void WriteMaterialsSpec(ContentHashWriter w, MaterialsSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("MaterialsSpec");
        w.Double(value.Rare);
        w.Double(value.Exotic);
        w.Leave();
    }

    /// <summary>
    /// The bonus objective goes through the objective dispatcher, so any objective family it
    /// supports can appear here. The research XP is written last.
    /// </summary>
    internal static void WriteMissionBonusDef(ContentHashWriter w, MissionBonusDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("MissionBonusDef");
        w.String(value.Id);
        w.String(value.Label);
        WriteMissionObjective(w, value.Objective);
        w.Int(value.ResearchXp);
        w.Leave();
    }

    /// <summary>
    /// Scalar settings come first, then the lists in this order: discovery bodies, loaned part ids,
    /// loaned part choices, phases, objectives and prerequisites. The requirement, scope, reward,
    /// bonuses and closing flags follow. Each list uses the -1/count encoding, so a null list and
    /// an empty list hash differently.
    /// </summary>
    internal static void WriteMissionDef(ContentHashWriter w, MissionDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("MissionDef");
        w.String(value.Id);
        w.String(value.Title);
        w.String(value.Summary);
        w.String(value.ChapterId);
        w.Int(value.CriticalOrder);
        // The start kind, world mode, skill and difficulty enums are written through Long as their
        // int values. Renumbering any of these enums changes the stream.
        w.Long((int)value.StartKind);
        w.Long((int)value.WorldMode);
        w.Long((int)value.Skill);
        w.Long((int)value.Difficulty);
        w.Int(value.EstimatedMinutes);
        w.String(value.ScenarioId);
        w.Int(value.ScenarioVersion);
        if (value.DiscoveryBodyIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.DiscoveryBodyIds.Count);
            for (var i = 0; i < value.DiscoveryBodyIds.Count; i++) w.String(value.DiscoveryBodyIds[i]);
        }
        w.String(value.BuilderTemplateId);
        w.Bool(value.SuppliedRocket);
        w.Bool(value.AllowRepeatedStartKind);
        w.Bool(value.AllowEva);
        if (value.LoanedPartIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.LoanedPartIds.Count);
            for (var i = 0; i < value.LoanedPartIds.Count; i++) w.String(value.LoanedPartIds[i]);
        }
        if (value.LoanedPartChoices is null) { w.Int(-1); }
        else
        {
            w.Count(value.LoanedPartChoices.Count);
            // Loaned choices are hashed with no per-element presence flag, since PartChoice is
            // written unconditionally.
            for (var i = 0; i < value.LoanedPartChoices.Count; i++) WritePartChoice(w, value.LoanedPartChoices[i]);
        }
        if (value.Phases is null) { w.Int(-1); }
        else
        {
            w.Count(value.Phases.Count);
            for (var i = 0; i < value.Phases.Count; i++) WriteMissionPhaseDef(w, value.Phases[i]);
        }
        if (value.Objectives is null) { w.Int(-1); }
        else
        {
            w.Count(value.Objectives.Count);
            for (var i = 0; i < value.Objectives.Count; i++) WriteMissionObjective(w, value.Objectives[i]);
        }
        if (value.PrerequisiteIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.PrerequisiteIds.Count);
            for (var i = 0; i < value.PrerequisiteIds.Count; i++) w.String(value.PrerequisiteIds[i]);
        }
        // The requirement and the reward are nested records with their own writers and presence
        // flags. The scope enum sits between them.
        WriteProgressionRequirement(w, value.Requirements);
        w.Long((int)value.Scope);
        WriteMissionReward(w, value.Reward);
        if (value.Bonuses is null) { w.Int(-1); }
        else
        {
            w.Count(value.Bonuses.Count);
            for (var i = 0; i < value.Bonuses.Count; i++) WriteMissionBonusDef(w, value.Bonuses[i]);
        }
        w.String(value.CompleteFlavour);
        w.Bool(value.SideMission);
        w.Bool(value.FailOnCrewDeath);
        w.Leave();
    }

    /// <summary>
    /// Dispatches an objective to the writer for its family, inside a bracket and after a presence
    /// flag. This level writes no type-name string of its own.
    /// </summary>
    internal static void WriteMissionObjective(ContentHashWriter w, MissionObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        // Cases are tried top to bottom and the first matching type wins. Placing a more general
        // type above a more specific one would route the specific objective to the wrong writer.
        switch (value)
        {
            case EventObjective evt: WriteEventObjective(w, evt); break;
            case GarleZa.Core.Career.ProgramTransferObjective transfer: WriteProgramTransferObjective(w, transfer); break;
            case StateObjective state: WriteStateObjective(w, state); break;
            // Any objective that is not one of the three listed families throws instead of being
            // hashed, so adding a new family requires a new case here.
            default: throw new ArgumentException("Unsupported authored definition type.");
        }
        w.Leave();
    }

    /// <summary>
    /// The phase's objectives are written before its guidance steps. Both lists use the -1/count
    /// encoding and call the per-element writers.
    /// </summary>
    internal static void WriteMissionPhaseDef(ContentHashWriter w, MissionPhaseDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("MissionPhaseDef");
        w.String(value.Id);
        w.String(value.Title);
        if (value.Objectives is null) { w.Int(-1); }
        else
        {
            w.Count(value.Objectives.Count);
            for (var i = 0; i < value.Objectives.Count; i++) WriteMissionObjective(w, value.Objectives[i]);
        }
        if (value.GuidanceSteps is null) { w.Int(-1); }
        else
        {
            w.Count(value.GuidanceSteps.Count);
            for (var i = 0; i < value.GuidanceSteps.Count; i++) WriteGuidanceStepDef(w, value.GuidanceSteps[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Unlocks are hashed twice over, once by part id and once by part choice, followed by the
    /// badge ids. Each is its own list, so moving an unlock from one list to the other changes the
    /// stream.
    /// </summary>
    internal static void WriteMissionReward(ContentHashWriter w, MissionReward value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("MissionReward");
        w.Int(value.ResearchXp);
        if (value.UnlockPartIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.UnlockPartIds.Count);
            for (var i = 0; i < value.UnlockPartIds.Count; i++) w.String(value.UnlockPartIds[i]);
        }
        if (value.UnlockPartChoices is null) { w.Int(-1); }
        else
        {
            w.Count(value.UnlockPartChoices.Count);
            for (var i = 0; i < value.UnlockPartChoices.Count; i++) WritePartChoice(w, value.UnlockPartChoices[i]);
        }
        if (value.BadgeIds is null) { w.Int(-1); }
        else
        {
            w.Count(value.BadgeIds.Count);
            for (var i = 0; i < value.BadgeIds.Count; i++) w.String(value.BadgeIds[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Mission objective naming a target body: the objective Id and the body id are hashed in that
    /// order.
    /// </summary>
    internal static void WriteNavTargetBodyObjective(ContentHashWriter w, NavTargetBodyObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("NavTargetBodyObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// The display name is hashed along with the vessel id, so renaming the target changes the
    /// stream.
    /// </summary>
    internal static void WriteNavTargetVesselObjective(ContentHashWriter w, NavTargetVesselObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("NavTargetVesselObjective");
        w.String(value.Id);
        w.String(value.VesselId);
        w.String(value.DisplayName);
        w.Leave();
    }

    /// <summary>
    /// Written without a presence flag. Seven doubles in fixed order, from the recurrence period to
    /// the phase offset.
    /// </summary>
    internal static void WriteNovaDef(ContentHashWriter w, NovaDef value)
    {
        w.Enter();
        w.String("NovaDef");
        w.Double(value.RecurrenceYears);
        w.Double(value.LastEruptionYear);
        w.Double(value.CycleSeconds);
        w.Double(value.RiseSeconds);
        w.Double(value.DeclineSeconds);
        w.Double(value.PeakBrighteningMagnitudes);
        w.Double(value.PhaseSeconds);
        w.Leave();
    }

    /// <summary>
    /// The texture name comes first, then the rect flattened to four doubles, then the three heat
    /// values.
    /// </summary>
    internal static void WriteNozzleGlowSpec(ContentHashWriter w, NozzleGlowSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("NozzleGlowSpec");
        w.String(value.Texture);
        w.Double(value.Rect.Item1);
        w.Double(value.Rect.Item2);
        w.Double(value.Rect.Item3);
        w.Double(value.Rect.Item4);
        w.Double(value.PeakTemperatureK);
        w.Double(value.HeatUpSeconds);
        w.Double(value.VacuumFadeSeconds);
        w.Leave();
    }

    internal static void WriteOceanReentryCourseObjective(ContentHashWriter w, OceanReentryCourseObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("OceanReentryCourseObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// Seven numeric parachute values come first, then the expended texture name as a string.
    /// </summary>
    internal static void WriteParachuteSpec(ContentHashWriter w, ParachuteSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("ParachuteSpec");
        w.Double(value.CanopyRadius);
        w.Double(value.SafeDeploySpeed);
        w.Double(value.MinDeploySpeed);
        w.Double(value.PartialDeployScaleHeights);
        w.Double(value.FullDeployScaleHeights);
        w.Double(value.DragCoefficient);
        w.Double(value.CanopyMass);
        w.String(value.ExpendedTexture);
        w.Leave();
    }

    /// <summary>
    /// Written without a presence flag; GuidanceStepDef uses it through a nullable, which shows it
    /// is a value type. The catalog id and the variant come before the width and the height.
    /// </summary>
    internal static void WritePartChoice(ContentHashWriter w, PartChoice value)
    {
        w.Enter();
        w.String("PartChoice");
        w.String(value.CatalogId);
        w.String(value.VariantId);
        w.Double(value.Width);
        w.Double(value.Height);
        w.Leave();
    }

    /// <summary>
    /// The points are hashed in list order through WriteVec2D, so reversing a polygon's winding
    /// changes the stream even though the shape stays the same.
    /// </summary>
    internal static void WritePartColliderPolygon(ContentHashWriter w, PartColliderPolygon value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("PartColliderPolygon");
        if (value.Points is null) { w.Int(-1); }
        else
        {
            w.Count(value.Points.Count);
            for (var i = 0; i < value.Points.Count; i++) WriteVec2D(w, value.Points[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Each polygon writes its own presence flag, so a null polygon in the list is hashed as a
    /// single false.
    /// </summary>
    internal static void WritePartColliderSpec(ContentHashWriter w, PartColliderSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String("PartColliderSpec");
        if (value.Polygons is null) { w.Int(-1); }
        else
        {
            w.Count(value.Polygons.Count);
            for (var i = 0; i < value.Polygons.Count; i++) WritePartColliderPolygon(w, value.Polygons[i]);
        }
        w.Leave();
    }
}
