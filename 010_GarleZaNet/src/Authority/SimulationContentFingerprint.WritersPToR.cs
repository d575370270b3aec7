/*
 * Feeds authored content definitions (parts and their sub-specs, plume visuals, career objectives
 * and progression requirements) into a ContentHashWriter one field at a time, in a fixed order.
 * Each reference-typed writer first writes a presence flag, then opens an Enter/Leave bracket
 * holding a type-name string and the fields. Nested objects are handed to their own Write methods,
 * so the output mirrors the object tree, with PartDef recursing through its size presets and
 * variants. Two dispatchers choose the concrete objective writer by runtime type. Any change to
 * the order or set of writes changes the stream that is produced for the same content.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Net.Authority;

internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// Writes the presence flag, then the "PartDef" tag and every field inside one bracket, in this
    /// order: identity, lists, nested specs, dimensions, texture references, face data and physical
    /// constants. Size presets and variants each carry a full PartDef, so this method is re-entered
    /// through WritePartSizePreset and WritePartVariant, once per nested definition.
    /// </summary>
    internal static void WritePartDef(ContentHashWriter w, PartDef value)
    {
        // The flag is written before Enter, so a null definition adds a single false flag and
        // opens no bracket.
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        // The type tag keeps this stream apart from that of any other type whose fields happen to
        // be written as the same sequence of primitives.
        w.String("PartDef");
        w.String(value.Id);

        // A null list is marked by -1 in the count position, while an empty list goes through
        // Count(0). Every list in these writers follows this null-versus-count pattern.
        if (value.Aliases == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Aliases.Count);

            // Items are written in list order, so the same aliases in a different order give a
            // different stream.
            for (int i = 0; i < value.Aliases.Count; i++)
            {
                w.String(value.Aliases[i]);
            }
        }

        w.String(value.Name);
        w.String(value.Description);
        w.Bool(value.AllowsPartOverlap);
        WriteCompoundPartSpec(w, value.Compound);
        // Each nullable field is written as a HasValue flag, followed by the value only when it is
        // present. For example, a null RenderLayer writes false, and a RenderLayer of 3 writes
        // true, then 3. Without the flag, an absent value could not be told apart from the next
        // field.
        w.Bool(value.RenderLayer.HasValue);
        if (value.RenderLayer.HasValue) w.Int(value.RenderLayer.Value);

        if (value.Sizes == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Sizes.Count);

            for (int i = 0; i < value.Sizes.Count; i++)
            {
                // Each preset writer writes the preset's own Definition with WritePartDef, so the
                // nesting depth of the output follows the nesting of definitions.
                WritePartSizePreset(w, value.Sizes[i]);
            }
        }

        if (value.Variants == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Variants.Count);

            for (int i = 0; i < value.Variants.Count; i++)
            {
                WritePartVariant(w, value.Variants[i]);
            }
        }

        WritePartScaling(w, value.Scaling);
        w.String(value.ResizeAxis);
        w.Bool(value.PreserveHeightOnResize);
        w.String(value.VariantKey);
        w.Bool(value.IsResolved);
        w.Bool(value.SizePreset.HasValue);

        // SizePreset is a pair of doubles, written as Item1 then Item2 only when the flag is true.
        if (value.SizePreset.HasValue)
        {
            w.Double(value.SizePreset.Value.Item1);
            w.Double(value.SizePreset.Value.Item2);
        }

        w.Bool(value.TextureTilesAcross.HasValue);
        if (value.TextureTilesAcross.HasValue) w.Int(value.TextureTilesAcross.Value);
        WritePartVariantLook(w, value.StartingLook);

        if (value.Settings == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Settings.Count);

            for (int i = 0; i < value.Settings.Count; i++)
            {
                WritePartSettingDescriptor(w, value.Settings[i]);
            }
        }

        // The spec writers shown here (Rcs, Radioisotope, Piston) each start with their own
        // presence flag, so a missing spec adds only a false flag. The order of these calls fixes
        // where each spec sits in the stream.
        WriteCommandSpec(w, value.Command);
        WriteEngineSpec(w, value.Engine);
        WriteTankSpec(w, value.Tank);
        WriteLaunchEscapeSpec(w, value.LaunchEscape);
        WriteRcsSpec(w, value.Rcs);
        WriteBatterySpec(w, value.Battery);
        WriteSolarSpec(w, value.Solar);
        WriteRadioisotopeSpec(w, value.Radioisotope);
        WriteFuelCellSpec(w, value.FuelCell);
        WriteSailSpec(w, value.Sail);
        WriteParachuteSpec(w, value.Parachute);
        WriteWheelSpec(w, value.Wheel);
        WriteDockingSpec(w, value.Docking);
        WriteSeparatorSpec(w, value.Separator);
        WriteHeatShieldSpec(w, value.HeatShield);
        WriteFairingSpec(w, value.Fairing);
        WriteFinSpec(w, value.Fin);
        WriteWingSpec(w, value.Wing);
        WriteGrabberSpec(w, value.Grabber);
        WriteHingeSpec(w, value.Hinge);
        WritePistonSpec(w, value.Piston);
        WriteBombSpec(w, value.Bomb);
        WriteBallastSpec(w, value.Ballast);
        WriteBalloonSpec(w, value.Balloon);
        WriteFlightTerminationSpec(w, value.FlightTermination);
        WriteDrillSpec(w, value.Drill);
        WriteLaserSpec(w, value.Laser);
        WriteWinchSpec(w, value.Winch);
        WriteCrewSpec(w, value.Crew);
        WriteStorageSpec(w, value.Storage);
        WriteExtractorSpec(w, value.Extractor);
        WriteWarehouseSpec(w, value.Warehouse);
        WriteTelescopeSpec(w, value.Telescope);
        WriteGeoScannerSpec(w, value.GeoScanner);
        WriteAnchorSpec(w, value.Anchor);
        WriteLaunchPadSpec(w, value.LaunchPad);
        WriteMaterialsSpec(w, value.Materials);
        w.Double(value.Width);
        w.Double(value.Height);
        w.Double(value.DryMass);
        w.Bool(value.RelativeDensity.HasValue);
        if (value.RelativeDensity.HasValue) w.Double(value.RelativeDensity.Value);

        if (value.Attachments == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Attachments.Count);

            for (int i = 0; i < value.Attachments.Count; i++)
            {
                WriteAttachmentPoint(w, value.Attachments[i]);
            }
        }

        WritePartColliderSpec(w, value.Collider);
        w.Bool(value.CentreOfMassOffset.HasValue);

        // The offset goes through WriteVec2D only when present; the flag above records whether it
        // was.
        if (value.CentreOfMassOffset.HasValue)
        {
            WriteVec2D(w, value.CentreOfMassOffset.Value);
        }

        w.Bool(value.TextureCellSize.HasValue);

        if (value.TextureCellSize.HasValue)
        {
            // TextureCellSize is a pair of ints, unlike SizePreset, which is a pair of doubles.
            w.Int(value.TextureCellSize.Value.Item1);
            w.Int(value.TextureCellSize.Value.Item2);
        }

        w.String(value.TextureRef);
        WriteLayeredArtRef(w, value.LayeredArt);
        w.String(value.InteriorTextureRef);
        w.String(value.SkinTag);
        w.String(value.TextureWhiteRef);
        w.String(value.TextureLitRef);
        w.String(value.TextureUntintedRef);
        w.Bool(value.LitGlowRgb.HasValue);
        if (value.LitGlowRgb.HasValue) w.Int(value.LitGlowRgb.Value);
        w.String(value.LampGlassRef);
        w.String(value.LampShineRef);

        if (value.TextureStyles == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.TextureStyles.Count);

            for (int i = 0; i < value.TextureStyles.Count; i++)
            {
                WritePartTextureStyleRef(w, value.TextureStyles[i]);
            }
        }

        w.Bool(value.AlwaysAvailable);
        w.Bool(value.Buildable);
        w.Bool(value.NaturalObject);

        if (value.Tags == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Tags.Count);

            for (int i = 0; i < value.Tags.Count; i++)
            {
                w.String(value.Tags[i]);
            }
        }

        w.String(value.BuilderCategory);
        // Each face kind is cast to int and written as a Long, so the stream holds the enum's
        // number and not its name. Renaming a member leaves the output unchanged, but renumbering
        // it changes the output.
        w.Long((int)value.FaceTop);
        w.Long((int)value.FaceBottom);
        w.Long((int)value.FaceLeft);
        w.Long((int)value.FaceRight);
        w.Bool(value.FaceKindsAuthored);
        w.Bool(value.FaceTopSpan.HasValue);
        // Each of the four face spans is written with its own flag and span, in the order top,
        // bottom, left, right.
        if (value.FaceTopSpan.HasValue) WriteFaceSpan(w, value.FaceTopSpan.Value);
        w.Bool(value.FaceBottomSpan.HasValue);
        if (value.FaceBottomSpan.HasValue) WriteFaceSpan(w, value.FaceBottomSpan.Value);
        w.Bool(value.FaceLeftSpan.HasValue);
        if (value.FaceLeftSpan.HasValue) WriteFaceSpan(w, value.FaceLeftSpan.Value);
        w.Bool(value.FaceRightSpan.HasValue);
        if (value.FaceRightSpan.HasValue) WriteFaceSpan(w, value.FaceRightSpan.Value);
        w.Double(value.DragCoefficient);
        w.Double(value.ImpactToleranceMps);
        w.Double(value.SpecificHeat);
        w.Double(value.HeatRetention);
        w.Double(value.SolarAbsorptivity);
        w.Double(value.InfraredEmissivity);
        w.Double(value.RopeLengthMetres);
        WriteRopeSpec(w, value.Rope);
        WriteSubBodySpawnSpec(w, value.SubBodySpawn);
        WriteDeployableSpec(w, value.Deploy);
        w.Double(value.MaxTemperatureK);
        w.Double(value.ReactionWheelTorque);

        // This Leave closes the bracket opened by Enter. The null return happens before Enter, so
        // no bracket is opened for a null definition.
        w.Leave();
    }

    /// <summary>
    /// Writes the four rectangle values in X, Y, W, H order. No presence flag is written first.
    /// </summary>
    internal static void WritePartLocalRect(ContentHashWriter w, PartLocalRect value)
    {
        w.Enter();

        w.String("PartLocalRect");
        w.Double(value.X);
        w.Double(value.Y);
        w.Double(value.W);
        w.Double(value.H);

        w.Leave();
    }

    /// <summary>
    /// Writes only the two exponents, under the "PartScaleLaw" tag, with no presence flag.
    /// </summary>
    internal static void WritePartScaleLaw(ContentHashWriter w, PartScaleLaw value)
    {
        w.Enter();

        w.String("PartScaleLaw");
        w.Double(value.WidthPower);
        w.Double(value.HeightPower);

        w.Leave();
    }

    internal static void WritePartScaling(ContentHashWriter w, PartScaling value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartScaling");
        // The six laws share one tag and one layout, so only their position tells them apart in
        // the stream. Swapping, for example, Mass and Capacity in this sequence would change the
        // output even for the same data.
        WritePartScaleLaw(w, value.Mass);
        WritePartScaleLaw(w, value.Capacity);
        WritePartScaleLaw(w, value.Torque);
        WritePartScaleLaw(w, value.Power);
        WritePartScaleLaw(w, value.Generation);
        WritePartScaleLaw(w, value.Lift);

        w.Leave();
    }

    internal static void WritePartSettingDescriptor(ContentHashWriter w, PartSettingDescriptor value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartSettingDescriptor");
        // The target enum is written as its numeric value, widened to a Long.
        w.Long((int)value.Target);
        w.String(value.Label);
        // Min and Max are optional independently of each other. A setting with Min 0 and no Max
        // writes true, 0, false.
        w.Bool(value.Min.HasValue);

        if (value.Min.HasValue)
        {
            w.Double(value.Min.Value);
        }

        w.Bool(value.Max.HasValue);

        if (value.Max.HasValue)
        {
            w.Double(value.Max.Value);
        }

        w.Bool(value.Hidden);

        w.Leave();
    }

    internal static void WritePartSizePreset(ContentHashWriter w, PartSizePreset value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartSizePreset");
        w.Double(value.Width);
        w.Double(value.Height);
        // The overrides JSON is handed to String as stored; it is not parsed at this point.
        w.String(value.OverridesJson);
        // The preset's full definition is written recursively, after its width and height.
        WritePartDef(w, value.Definition);

        w.Leave();
    }

    internal static void WritePartTextureStyleRef(ContentHashWriter w, PartTextureStyleRef value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartTextureStyleRef");
        w.String(value.Id);
        w.String(value.Name);
        w.String(value.Texture);
        w.String(value.TextureWhite);
        w.String(value.TextureLit);

        w.Leave();
    }

    internal static void WritePartVariant(ContentHashWriter w, PartVariant value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartVariant");
        w.String(value.Key);
        w.String(value.Name);
        w.String(value.OverridesJson);
        // Variants follow the same layout as size presets: key data, overrides, then the nested
        // PartDef.
        WritePartDef(w, value.Definition);

        w.Leave();
    }

    internal static void WritePartVariantLook(ContentHashWriter w, PartVariantLook value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PartVariantLook");
        w.String(value.SkinId);
        w.String(value.BaseStyleId);
        w.String(value.MarkingStyleId);
        w.String(value.SurfaceStyleId);
        w.Bool(value.TintRgb.HasValue);
        // TintRgb is an optional int, written only when the flag is true.
        if (value.TintRgb.HasValue) w.Int(value.TintRgb.Value);

        w.Leave();
    }

    internal static void WritePieceMotionSpec(ContentHashWriter w, PieceMotionSpec value)
    {
        w.Bool(value != null);

        if (value == null)
            return;

        w.Enter();

        w.String("PieceMotionSpec");
        // Five enum fields are written as numbers, widened to Long, before the rate and timing
        // values.
        w.Long((int)value.Kind);
        w.Long((int)value.Trigger);
        w.Long((int)value.Property);
        w.Long((int)value.Source);
        w.Long((int)value.Wave);
        w.Double(value.RadPerSec);
        // Both vectors are written through WriteVec2D, with no presence flag written in this
        // method.
        WriteVec2D(w, value.ScrollSpeed);
        WriteVec2D(w, value.Amount);
        w.Double(value.PeriodSeconds);
        w.Double(value.Phase);
        w.Double(value.RampSeconds);
        w.Bool(value.FollowThrottle);
        w.Double(value.FaceAngleRad);
        w.Double(value.FaceDepth);

        w.Leave();
    }

    internal static void WritePistonSpec(ContentHashWriter w, PistonSpec value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PistonSpec");
        w.Double(value.ServoDrawKw);
        w.Double(value.SpeedMetresPerSecond);
        w.Double(value.MinSpeedMetresPerSecond);
        w.Double(value.MaxSpeedMetresPerSecond);
        w.Double(value.MinLengthMetres);
        w.Double(value.MaxLengthMetres);

        w.Leave();
    }

    internal static void WritePlantFlagObjective(ContentHashWriter w, PlantFlagObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PlantFlagObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Bool(value.TargetSurfaceAngleRadians.HasValue);

        if (value.TargetSurfaceAngleRadians.HasValue)
        {
            w.Double(value.TargetSurfaceAngleRadians.Value);
        }

        w.Double(value.MaxAngularErrorRadians);
        w.String(value.TargetName);

        w.Leave();
    }

    internal static void WritePlumeActivity(ContentHashWriter w, PlumeActivity value)
    {
        w.Bool(value != null);

        if (value == null)
            return;

        w.Enter();

        w.String("PlumeActivity");
        w.Long((int)value.Mode);
        w.Double(value.PeriodSeconds);
        w.Double(value.ActiveFraction);
        w.Double(value.Chance);
        w.Double(value.Randomness);
        w.Double(value.RampSeconds);
        w.Double(value.StrengthVariation);
        w.Double(value.QuietLevel);

        w.Leave();
    }

    internal static void WritePlumeLook(ContentHashWriter w, PlumeLook value)
    {
        w.Bool(value != null);

        if (value == null)
            return;

        w.Enter();

        w.String("PlumeLook");
        w.Double(value.HeightMetres);
        w.Double(value.WidthMetres);
        w.Double(value.VentWidthMetres);
        w.Double(value.DriftMetres);
        // Each colour is cast to uint and written with UInt, so the raw numeric colour value
        // enters the stream.
        w.UInt((uint)value.Color);
        w.UInt((uint)value.CanopyColor);
        w.UInt((uint)value.GlowColor);
        w.UInt((uint)value.DepositColor);
        // These eight weights go through Float and are not widened to double, so their float
        // representation is what gets written.
        w.Float(value.Opacity);
        w.Float(value.Canopy);
        w.Float(value.Glow);
        w.Float(value.Deposit);
        w.Float(value.Filaments);
        w.Float(value.Turbulence);
        w.Float(value.Escape);
        w.Float(value.Pulse);
        w.Double(value.RiseSeconds);

        w.Leave();
    }

    internal static void WritePlumeScatter(ContentHashWriter w, PlumeScatter value)
    {
        w.Bool(value != null);

        if (value == null)
            return;

        w.Enter();

        w.String("PlumeScatter");
        w.String(value.Preset);
        // The scatter count and seed are written as ints.
        w.Int(value.Count);
        w.Int(value.Seed);
        w.Double(value.MinSpacingRad);
        // ArcCenterRad is optional and carries a flag, but ArcWidthRad is always written.
        w.Bool(value.ArcCenterRad.HasValue);

        if (value.ArcCenterRad.HasValue)
        {
            w.Double(value.ArcCenterRad.Value);
        }

        w.Double(value.ArcWidthRad);
        w.Double(value.SizeVariation);
        w.Double(value.TiltVariationRad);
        w.Bool(value.Roam);
        // Look and Activity come after the scatter's own fields, and each writes its own presence
        // flag.
        WritePlumeLook(w, value.Look);
        WritePlumeActivity(w, value.Activity);

        w.Leave();
    }

    internal static void WritePlumeSpec(ContentHashWriter w, PlumeSpec value)
    {
        w.Bool(value != null);

        if (value == null)
            return;

        w.Enter();

        w.String("PlumeSpec");
        w.String(value.Name);
        w.String(value.Preset);
        w.Double(value.AngleRad);
        w.Double(value.TiltRad);
        // A single plume reuses the same look and activity writers as a scatter, after its name,
        // preset and two angles.
        WritePlumeLook(w, value.Look);
        WritePlumeActivity(w, value.Activity);

        w.Leave();
    }

    internal static void WritePowerRestoredObjective(ContentHashWriter w, PowerRestoredObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("PowerRestoredObjective");
        w.String(value.Id);
        w.Double(value.MinChargeFraction);

        w.Leave();
    }

    internal static void WriteProgramAircraftCruiseObjective(ContentHashWriter w, ProgramAircraftCruiseObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramAircraftCruiseObjective");
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);

        w.Leave();
    }

    internal static void WriteProgramColonyObjective(ContentHashWriter w, ProgramColonyObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramColonyObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.String(value.BodyName);

        w.Leave();
    }

    internal static void WriteProgramDiscoveryObjective(ContentHashWriter w, ProgramDiscoveryObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramDiscoveryObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Long((int)value.Kind);
        w.String(value.Label);
        // The nested physical objective is written by WriteStateObjective, inside this objective's
        // bracket.
        WriteStateObjective(w, value.PhysicalObjective);

        w.Leave();
    }

    internal static void WriteProgramEngineeringObjective(ContentHashWriter w, ProgramEngineeringObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramEngineeringObjective");
        w.String(value.Id);
        w.Long((int)value.Kind);

        w.Leave();
    }

    internal static void WriteProgramGuidedOrbitObjective(ContentHashWriter w, ProgramGuidedOrbitObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramGuidedOrbitObjective");
        w.String(value.Id);
        w.String(value.BodyId);

        w.Leave();
    }

    internal static void WriteProgramInterstellarObjective(ContentHashWriter w, ProgramInterstellarObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramInterstellarObjective");
        w.String(value.Id);
        w.Long((int)value.Kind);

        w.Leave();
    }

    internal static void WriteProgramOrbitServiceObjective(ContentHashWriter w, ProgramOrbitServiceObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramOrbitServiceObjective");
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);
        w.String(value.BodyName);

        w.Leave();
    }

    /// <summary>
    /// Writes an outer flag and bracket, then hands the value to the writer for its concrete type,
    /// which adds its own flag, bracket and tag. For example, a ProgramStationObjective produces
    /// true, Enter, true, Enter, "ProgramStationObjective", Id, BodyId, BodyName, Leave, Leave.
    /// </summary>
    internal static void WriteProgramStateObjective(ContentHashWriter w, ProgramStateObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        // The first matching case wins. If one listed type derived from another, the earlier case
        // would take it. Colony, station and survey objectives all write Id, BodyId and BodyName,
        // so only their tag strings tell them apart.
        switch (value)
        {
            case ProgramColonyObjective x:
                WriteProgramColonyObjective(w, x);
                break;
            case ProgramDiscoveryObjective x:
                WriteProgramDiscoveryObjective(w, x);
                break;
            case ProgramGuidedOrbitObjective x:
                WriteProgramGuidedOrbitObjective(w, x);
                break;
            case ProgramInterstellarObjective x:
                WriteProgramInterstellarObjective(w, x);
                break;
            case ProgramStationObjective x:
                WriteProgramStationObjective(w, x);
                break;
            case ProgramSurfaceDeliveryObjective x:
                WriteProgramSurfaceDeliveryObjective(w, x);
                break;
            case ProgramSurveyObjective x:
                WriteProgramSurveyObjective(w, x);
                break;
            default:
                // A subtype with no case here throws ArgumentException, so each new subtype needs
                // its own case before content that uses it can be written.
                throw new ArgumentException($"Unsupported authored definition type.");
        }

        w.Leave();
    }

    internal static void WriteProgramStationObjective(ContentHashWriter w, ProgramStationObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramStationObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.String(value.BodyName);

        w.Leave();
    }

    internal static void WriteProgramSurfaceDeliveryObjective(ContentHashWriter w, ProgramSurfaceDeliveryObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramSurfaceDeliveryObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.String(value.BodyName);
        w.Double(value.MinimumCargoKg);

        w.Leave();
    }

    internal static void WriteProgramSurveyObjective(ContentHashWriter w, ProgramSurveyObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramSurveyObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.String(value.BodyName);

        w.Leave();
    }

    internal static void WriteProgramTransferObjective(ContentHashWriter w, ProgramTransferObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgramTransferObjective");
        w.String(value.Id);
        w.Long((int)value.Resource);
        w.Double(value.Quantity);
        w.String(value.BodyId);
        w.Bool(value.RequireSeparateLaunches);

        w.Leave();
    }

    /// <summary>
    /// Works the same way as WriteProgramStateObjective, over the progress objective subtypes. This
    /// is the path by which the aircraft-cruise and orbit-service writers are reached.
    /// </summary>
    internal static void WriteProgressObjective(ContentHashWriter w, ProgressObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        switch (value)
        {
            case DriveDistanceObjective x:
                WriteDriveDistanceObjective(w, x);
                break;
            case HeavyBoatObjective x:
                WriteHeavyBoatObjective(w, x);
                break;
            case HeavyRoverObjective x:
                WriteHeavyRoverObjective(w, x);
                break;
            case ProgramAircraftCruiseObjective x:
                WriteProgramAircraftCruiseObjective(w, x);
                break;
            case ProgramOrbitServiceObjective x:
                WriteProgramOrbitServiceObjective(w, x);
                break;
            case SurfaceCruiseRightObjective x:
                WriteSurfaceCruiseRightObjective(w, x);
                break;
            case SurviveAftermathObjective x:
                WriteSurviveAftermathObjective(w, x);
                break;
            default:
                // Any unlisted progress objective subtype throws ArgumentException.
                throw new ArgumentException($"Unsupported authored definition type.");
        }

        w.Leave();
    }

    internal static void WriteProgressionRequirement(ContentHashWriter w, ProgressionRequirement value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ProgressionRequirement");
        // The XP threshold is written as an int, before the three requirement lists.
        w.Int(value.MinimumResearchXp);

        if (value.RequiredDiscoveryKeys == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.RequiredDiscoveryKeys.Count);

            for (int i = 0; i < value.RequiredDiscoveryKeys.Count; i++)
            {
                w.String(value.RequiredDiscoveryKeys[i]);
            }
        }

        if (value.RequiredPartIds == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.RequiredPartIds.Count);

            for (int i = 0; i < value.RequiredPartIds.Count; i++)
            {
                w.String(value.RequiredPartIds[i]);
            }
        }

        if (value.RequiredPartChoices == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.RequiredPartChoices.Count);

            for (int i = 0; i < value.RequiredPartChoices.Count; i++)
            {
                // Each part choice goes through WritePartChoice, in list order.
                WritePartChoice(w, value.RequiredPartChoices[i]);
            }
        }

        w.String(value.LockDescription);

        w.Leave();
    }

    internal static void WriteRadioisotopeSpec(ContentHashWriter w, RadioisotopeSpec value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("RadioisotopeSpec");
        w.Double(value.Kw);
        w.Double(value.HalfLifeYears);
        // OffHalfLifeYears is optional. It is written after the always-present Kw and
        // HalfLifeYears.
        w.Bool(value.OffHalfLifeYears.HasValue);

        if (value.OffHalfLifeYears.HasValue)
        {
            w.Double(value.OffHalfLifeYears.Value);
        }

        w.Leave();
    }

    internal static void WriteRcsNozzle(ContentHashWriter w, RcsNozzle value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("RcsNozzle");
        // Each nozzle writes its position vector, its thrust direction vector and its maximum
        // thrust, in that order.
        WriteVec2D(w, value.Position);
        WriteVec2D(w, value.ThrustDirection);
        w.Double(value.MaxThrust);

        w.Leave();
    }

    internal static void WriteRcsSpec(ContentHashWriter w, RcsSpec value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("RcsSpec");
        // FuelType is written as a number, and CustomFuel is always written as well, whatever the
        // fuel type.
        w.Long((int)value.FuelType);
        w.String(value.CustomFuel);
        w.Double(value.Isp);
        w.Double(value.ElectricDrawKw);
        w.Double(value.FlameLengthCells);
        w.Double(value.FlameWidthCells);

        if (value.Nozzles == null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Nozzles.Count);

            for (int i = 0; i < value.Nozzles.Count; i++)
            {
                WriteRcsNozzle(w, value.Nozzles[i]);
            }
        }

        if (value.ActiveNozzleIndices == null)
        {
            w.Int(-1);
        }
        else
        {
            // Indices are written as ints in list order, so [0, 2] and [2, 0] produce different
            // streams.
            w.Count(value.ActiveNozzleIndices.Count);

            for (int i = 0; i < value.ActiveNozzleIndices.Count; i++)
            {
                w.Int(value.ActiveNozzleIndices[i]);
            }
        }

        // The flame style is written last, after both nozzle lists.
        WriteFlameStyle(w, value.Flame);

        w.Leave();
    }

    internal static void WriteReachAltitudeObjective(ContentHashWriter w, ReachAltitudeObjective value)
    {
        w.Bool(value is not null);

        if (value is null)
            return;

        w.Enter();

        w.String("ReachAltitudeObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        // The threshold is written as stored. The ScaleWithSystem flag follows it as a separate
        // bool.
        w.Double(value.ThresholdMetres);
        w.Bool(value.ScaleWithSystem);

        w.Leave();
    }
}
