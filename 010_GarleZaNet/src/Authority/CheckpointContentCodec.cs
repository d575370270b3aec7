/*
 * Encodes checkpoint content types into a fixed binary field order and decodes them again. Each
 * type has one Write and one Read method, and nested objects are handled by calling their own
 * pair. Writers push values through CheckpointBinary.Writer. Readers pull them from a
 * CheckpointBinary.Reader passed by ref, so every Read must take fields in exactly the order its
 * Write emitted them. Optional values travel as a presence bool followed by the value, and lists
 * as a count followed by the items. Readers reject non-finite doubles, undefined enums, stray flag
 * bits and implausible offsets with InvalidDataException, and a generation from SchemaGeneration
 * lets them read older layouts.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarleZa.Net.Authority
{
    // Saved checkpoint content uses explicit wire fields for every nested object instead of its .NET shape.
    internal static class CheckpointContentCodec
    {
        /// <summary>
        /// Identifier of the layout that every Write method in this class produces.
        /// SchemaGeneration maps it to 7, which is also the default generation of each
        /// generation-aware Read method, so content tagged with it is read with every field
        /// present.
        /// </summary>
        internal const long Schema = 1972591018248563736L;
        /// <summary>
        /// For each carried type, the names of the members the codec stores, listed in the same
        /// order as the matching Write method emits them. The table also covers nested element
        /// types such as the rules and taper insets, not only top-level objects. When a member is
        /// added to a type's Write and Read pair, keep its position in this list in step with where
        /// the writer puts it.
        /// </summary>
        internal static readonly IReadOnlyDictionary<Type, string[]> CapturedMembers = new Dictionary<Type, string[]>
        {
            [typeof(GuidanceTaskSpec)] = new[]
            {
                nameof(GuidanceTaskSpec.Kind), nameof(GuidanceTaskSpec.TargetAltitudeM), nameof(GuidanceTaskSpec.At),
                nameof(GuidanceTaskSpec.Burn), nameof(GuidanceTaskSpec.DeltaV), nameof(GuidanceTaskSpec.VoyageToCraft),
                nameof(GuidanceTaskSpec.TargetBodyId), nameof(GuidanceTaskSpec.TimeoutSeconds),
                nameof(GuidanceTaskSpec.AscentDirection), nameof(GuidanceTaskSpec.AscentStopAtApoapsis),
                nameof(GuidanceTaskSpec.AscentAutoStage), nameof(GuidanceTaskSpec.AscentTurnShape),
                nameof(GuidanceTaskSpec.LandingSite), nameof(GuidanceTaskSpec.LandingBodyId),
                nameof(GuidanceTaskSpec.LandingStructureId), nameof(GuidanceTaskSpec.LandingAngleRadians),
                nameof(GuidanceTaskSpec.TouchdownSpeedMps), nameof(GuidanceTaskSpec.LandingAutoLegs),
                nameof(GuidanceTaskSpec.VoyageConfig)
            },
            [typeof(TransferLandingGuidanceConfig)] = new[]
            {
                nameof(TransferLandingGuidanceConfig.TargetBodyId), nameof(TransferLandingGuidanceConfig.AutoScaleForBodies),
                nameof(TransferLandingGuidanceConfig.ParkingPeriapsisAltMetres), nameof(TransferLandingGuidanceConfig.ParkingApoapsisAltMetres),
                nameof(TransferLandingGuidanceConfig.AtmosphereTopAltMetres), nameof(TransferLandingGuidanceConfig.AscentCutoffMinAltitudeMetres),
                nameof(TransferLandingGuidanceConfig.TargetCaptureApoapsisAltMetres), nameof(TransferLandingGuidanceConfig.TargetCaptureDescentAltitudeMetres),
                nameof(TransferLandingGuidanceConfig.StageCooldownSeconds), nameof(TransferLandingGuidanceConfig.DryStageThrottleThreshold),
                nameof(TransferLandingGuidanceConfig.EnableRcsAfterAscent), nameof(TransferLandingGuidanceConfig.AscentMinThrottle),
                nameof(TransferLandingGuidanceConfig.AscentHighAltitudePitchTargetDeg), nameof(TransferLandingGuidanceConfig.AscentPitchProfile),
                nameof(TransferLandingGuidanceConfig.DynamicPressureAccelRules), nameof(TransferLandingGuidanceConfig.AscentAltitudeAccelRules),
                nameof(TransferLandingGuidanceConfig.AscentDefaultTargetAccelMps2), nameof(TransferLandingGuidanceConfig.CoastWarpMinAltitudeMetres),
                nameof(TransferLandingGuidanceConfig.CoastWarpTimeToApoapsisSeconds), nameof(TransferLandingGuidanceConfig.CoastWarpIndex),
                nameof(TransferLandingGuidanceConfig.CircularizeLeadTimeSeconds), nameof(TransferLandingGuidanceConfig.CircularizeBurnWindowSeconds),
                nameof(TransferLandingGuidanceConfig.CircularizeFinePeriapsisMarginMetres), nameof(TransferLandingGuidanceConfig.CircularizeFineThrottle),
                nameof(TransferLandingGuidanceConfig.CircularizeFullThrottle), nameof(TransferLandingGuidanceConfig.TransferWaitWarpRules),
                nameof(TransferLandingGuidanceConfig.CoastToTargetWarpRules), nameof(TransferLandingGuidanceConfig.TransferBurnAttitudeMaxErrorRad),
                nameof(TransferLandingGuidanceConfig.CaptureAttitudeMaxErrorRad), nameof(TransferLandingGuidanceConfig.DescentAttitudeMaxErrorRad),
                nameof(TransferLandingGuidanceConfig.LandingSpeedRules), nameof(TransferLandingGuidanceConfig.LandingDefaultMaxDownSpeedMps),
                nameof(TransferLandingGuidanceConfig.LandingGravitySpeedFactor), nameof(TransferLandingGuidanceConfig.LandingLowAltitudeSpeedRules),
                nameof(TransferLandingGuidanceConfig.LandingTauRules), nameof(TransferLandingGuidanceConfig.LandingDefaultTauSeconds),
                nameof(TransferLandingGuidanceConfig.LandingHorizontalDampingMinTauSeconds), nameof(TransferLandingGuidanceConfig.LandingMinThrottle),
                nameof(TransferLandingGuidanceConfig.LandingCompleteAltitudeMetres), nameof(TransferLandingGuidanceConfig.LandingCompleteSpeedMps)
            },
            [typeof(GridBlueprint)] = new[]
            {
                nameof(GridBlueprint.Name), nameof(GridBlueprint.Parts), nameof(GridBlueprint.DockBonds),
                nameof(GridBlueprint.Decals), nameof(GridBlueprint.Stages), nameof(GridBlueprint.ReferenceImage),
                nameof(GridBlueprint.SasCalibration), nameof(GridBlueprint.Frames), nameof(GridBlueprint.Spares)
            },
            [typeof(GridPart)] = new[]
            {
                nameof(GridPart.InstanceId), nameof(GridPart.CatalogId), nameof(GridPart.VariantId),
                nameof(GridPart.CompoundRootId), nameof(GridPart.GridX), nameof(GridPart.GridY),
                nameof(GridPart.TankFillFraction), nameof(GridPart.Propellant), nameof(GridPart.Grain),
                nameof(GridPart.RcsDrainEnabled), nameof(GridPart.BatteryFillFraction), nameof(GridPart.BombYieldKilotons),
                nameof(GridPart.BombExplodesOnImpact), nameof(GridPart.WeaponDamage), nameof(GridPart.WeaponColorRgb),
                nameof(GridPart.BallastMassKg), nameof(GridPart.SeparationImpulseScale), nameof(GridPart.SleeveTopWidthMeters),
                nameof(GridPart.SleeveLengthMeters), nameof(GridPart.HotStaging), nameof(GridPart.CrossfeedOpen),
                nameof(GridPart.PriorityCommand), nameof(GridPart.WinchCableLimitMetres), nameof(GridPart.WinchGear),
                nameof(GridPart.WinchPowerScale), nameof(GridPart.PistonTravelMetres), nameof(GridPart.PistonExtendSpeed),
                nameof(GridPart.PistonRetractSpeed), nameof(GridPart.PistonDetach), nameof(GridPart.PistonHeadReleased),
                nameof(GridPart.HingeTurnsToRad), nameof(GridPart.HingeCcwLimitRad), nameof(GridPart.HingeCwLimitRad),
                nameof(GridPart.HingeTurnSpeed), nameof(GridPart.HingeReturnSpeed), nameof(GridPart.EngineEnabled),
                nameof(GridPart.GimbalEnabled), nameof(GridPart.GimbalCentreRad), nameof(GridPart.EngineMultiplier),
                nameof(GridPart.ParachuteCanopyCount), nameof(GridPart.ParachuteAutoFullDeploy), nameof(GridPart.DeployedAtSpawn),
                nameof(GridPart.CabinLightsOn), nameof(GridPart.BeaconModeCode), nameof(GridPart.BeaconPeriodSeconds),
                nameof(GridPart.WheelEnabled), nameof(GridPart.ControlSurfaceEnabled), nameof(GridPart.WheelSuspensionScale),
                nameof(GridPart.WheelTorqueScale), nameof(GridPart.WheelStrutLost), nameof(GridPart.ReactionWheelEnabled),
                nameof(GridPart.RcsEnabledAtSpawn), nameof(GridPart.EmergencySolarDeployEnabled), nameof(GridPart.FairingIsCargoBay),
                nameof(GridPart.CargoBayHasSingleDoor), nameof(GridPart.CargoBayHasHalfDoor), nameof(GridPart.CargoBayHalfDoorFlipped),
                nameof(GridPart.CargoBayOpenAtSpawn), nameof(GridPart.FairingWeldsContents), nameof(GridPart.FairingKeptFaces),
                nameof(GridPart.FairingStaysTogether), nameof(GridPart.FairingSpent), nameof(GridPart.TaperDisabled),
                nameof(GridPart.DetachedFairingTaper), nameof(GridPart.LockedTankTaper), nameof(GridPart.ColliderDisabled),
                nameof(GridPart.DisconnectedFaces), nameof(GridPart.Unbreakable), nameof(GridPart.CollisionGroups),
                nameof(GridPart.Layer), nameof(GridPart.AboveFairings), nameof(GridPart.CrewCount),
                nameof(GridPart.CrewSpeciesCodes), nameof(GridPart.CrewNames), nameof(GridPart.MissionRole),
                nameof(GridPart.MadeOnBodyId), nameof(GridPart.MadeOf), nameof(GridPart.SkinId),
                nameof(GridPart.BaseStyleId), nameof(GridPart.MarkingStyleId), nameof(GridPart.SurfaceStyleId),
                nameof(GridPart.Rotation), nameof(GridPart.Mirrored), nameof(GridPart.WidthMetres),
                nameof(GridPart.HeightMetres), nameof(GridPart.PresetWidthMetres), nameof(GridPart.PresetHeightMetres),
                nameof(GridPart.FreeAngleDeg), nameof(GridPart.FrameId), nameof(GridPart.CornerOffsetsMetres),
                nameof(GridPart.Precise), nameof(GridPart.OffsetXMetres), nameof(GridPart.OffsetYMetres),
                nameof(GridPart.TintRgb), nameof(GridPart.Decals), nameof(GridPart.OverlapWeld),
                nameof(GridPart.CustomTankFuel), nameof(GridPart.BalloonGas), nameof(GridPart.BalloonFillFraction),
                nameof(GridPart.GeneratorOff), nameof(GridPart.HingeFreeSwing), nameof(GridPart.Opacity)
            },
            [typeof(DockBond)] = new[] { nameof(DockBond.A), nameof(DockBond.B), nameof(DockBond.PosedPort), nameof(DockBond.AngleRad), nameof(DockBond.OffsetX), nameof(DockBond.OffsetY) },
            [typeof(BlueprintFrame)] = new[] { nameof(BlueprintFrame.Id), nameof(BlueprintFrame.AngleDeg), nameof(BlueprintFrame.OffsetXMetres), nameof(BlueprintFrame.OffsetYMetres) },
            [typeof(PackedSpare)] = new[] { nameof(PackedSpare.HolderPartId), nameof(PackedSpare.CatalogId), nameof(PackedSpare.VariantId), nameof(PackedSpare.WidthMetres), nameof(PackedSpare.HeightMetres), nameof(PackedSpare.Count) },
            [typeof(StageSpec)] = new[] { nameof(StageSpec.Actions), nameof(StageSpec.PartIds), nameof(StageSpec.OffIds), nameof(StageSpec.ForceOnIds), nameof(StageSpec.SasCalibration) },
            [typeof(BlueprintReferenceImage)] = new[] { nameof(BlueprintReferenceImage.PngBytes), nameof(BlueprintReferenceImage.Scale), nameof(BlueprintReferenceImage.OffsetXCells), nameof(BlueprintReferenceImage.OffsetYCells), nameof(BlueprintReferenceImage.Opacity), nameof(BlueprintReferenceImage.AboveRocket) },
            [typeof(Decal)] = new[]
            {
                nameof(Decal.InstanceId), nameof(Decal.AssetId), nameof(Decal.GridX), nameof(Decal.GridY),
                nameof(Decal.WidthCells), nameof(Decal.HeightCells), nameof(Decal.TargetPartInstanceIds),
                nameof(Decal.AnchorPartInstanceId), nameof(Decal.FrameId), nameof(Decal.Rotation),
                nameof(Decal.FreeAngleDeg), nameof(Decal.SrcU0), nameof(Decal.SrcV0), nameof(Decal.SrcU1),
                nameof(Decal.SrcV1), nameof(Decal.TintArgb), nameof(Decal.TextureScale), nameof(Decal.SurfaceShading),
                nameof(Decal.ClipToPartShape), nameof(Decal.CustomPngBase64), nameof(Decal.Text), nameof(Decal.TextOutline),
                nameof(Decal.TextVertical), nameof(Decal.TextFont), nameof(Decal.TextBold), nameof(Decal.TextItalic),
                nameof(Decal.TextLetterSpacing), nameof(Decal.SubX), nameof(Decal.SubY), nameof(Decal.FreeW),
                nameof(Decal.FreeH), nameof(Decal.CornerOffsets), nameof(Decal.MirrorX), nameof(Decal.GroupId)
            },
            [typeof(PartDecal)] = new[]
            {
                nameof(PartDecal.ClipAtPartRightEdge), nameof(PartDecal.MirrorAssetOffsetX), nameof(PartDecal.SourceDecalInstanceId),
                nameof(PartDecal.AssetId), nameof(PartDecal.LocalX), nameof(PartDecal.LocalY), nameof(PartDecal.WidthCells),
                nameof(PartDecal.HeightCells), nameof(PartDecal.Rotation), nameof(PartDecal.FreeAngleDeg),
                nameof(PartDecal.SrcU0), nameof(PartDecal.SrcV0), nameof(PartDecal.SrcU1), nameof(PartDecal.SrcV1),
                nameof(PartDecal.MirrorX), nameof(PartDecal.TintArgb), nameof(PartDecal.TextureScale), nameof(PartDecal.SurfaceShading),
                nameof(PartDecal.ClipToPartShape), nameof(PartDecal.CustomPngBase64), nameof(PartDecal.SubX), nameof(PartDecal.SubY),
                nameof(PartDecal.FreeW), nameof(PartDecal.FreeH), nameof(PartDecal.CornerOffsets)
            },
            [typeof(AssemblyLink)] = new[]
            {
                nameof(AssemblyLink.Kind), nameof(AssemblyLink.ParentSegment), nameof(AssemblyLink.ChildSegment), nameof(AssemblyLink.AnchorPartId),
                nameof(AssemblyLink.ChildAnchorPartId), nameof(AssemblyLink.PivotParent), nameof(AssemblyLink.PivotChild), nameof(AssemblyLink.RestAngle),
                nameof(AssemblyLink.Axis), nameof(AssemblyLink.JointAngleInverted)
            },
            [typeof(StructureBond)] = new[]
            {
                nameof(StructureBond.Kind), nameof(StructureBond.ParentPartId), nameof(StructureBond.ChildPartId), nameof(StructureBond.PivotParent),
                nameof(StructureBond.PivotChild), nameof(StructureBond.RestAngle), nameof(StructureBond.Axis), nameof(StructureBond.ParentFaceDir),
                nameof(StructureBond.ChildFaceDir), nameof(StructureBond.Clipped)
            },
            [typeof(PitchPoint)] = new[] { nameof(PitchPoint.AltitudeMetres), nameof(PitchPoint.PitchDeg) },
            [typeof(DynamicPressureAccelRule)] = new[] { nameof(DynamicPressureAccelRule.AbovePa), nameof(DynamicPressureAccelRule.TargetAccelMps2) },
            [typeof(AltitudeAccelRule)] = new[] { nameof(AltitudeAccelRule.BelowAltitudeMetres), nameof(AltitudeAccelRule.TargetAccelMps2) },
            [typeof(WarpRule)] = new[] { nameof(WarpRule.MoreThanSeconds), nameof(WarpRule.WarpIndex) },
            [typeof(LandingSpeedRule)] = new[] { nameof(LandingSpeedRule.AboveAltitudeMetres), nameof(LandingSpeedRule.MaxDownSpeedMps) },
            [typeof(LowAltitudeSpeedRule)] = new[] { nameof(LowAltitudeSpeedRule.BelowAltitudeMetres), nameof(LowAltitudeSpeedRule.TargetDownSpeedMps) },
            [typeof(LandingTauRule)] = new[] { nameof(LandingTauRule.AboveAltitudeMetres), nameof(LandingTauRule.TauSeconds) },
            [typeof(FairingTaperInsets)] = new[] { nameof(FairingTaperInsets.TopLeft), nameof(FairingTaperInsets.TopRight), nameof(FairingTaperInsets.BottomLeft), nameof(FairingTaperInsets.BottomRight) },
            [typeof(TankTaperInsets)] = new[] { nameof(TankTaperInsets.TopLeft), nameof(TankTaperInsets.TopRight), nameof(TankTaperInsets.BottomLeft), nameof(TankTaperInsets.BottomRight) },
            [typeof(ControlInput)] = new[]
            {
                nameof(ControlInput.Rotation), nameof(ControlInput.JointRotation), nameof(ControlInput.SasRotation), nameof(ControlInput.RcsTranslateX),
                nameof(ControlInput.WheelDrive), nameof(ControlInput.RcsTranslateY), nameof(ControlInput.RcsYaw), nameof(ControlInput.SasRcsYaw),
                nameof(ControlInput.SasTargetAngularVelocity), nameof(ControlInput.RcsScreenRotation), nameof(ControlInput.ThrottleDelta), nameof(ControlInput.ThrottleAbsolute),
                nameof(ControlInput.EngineToggle), nameof(ControlInput.EngineForceOff), nameof(ControlInput.RcsToggle), nameof(ControlInput.SasToggle),
                nameof(ControlInput.SasModeRequest), nameof(ControlInput.SasAngleOffsetRequest), nameof(ControlInput.SasCalibrationRequest), nameof(ControlInput.SasAscentAltitudeRequest),
                nameof(ControlInput.FireSeparatorInstanceId), nameof(ControlInput.ActivateLaunchEscapeInstanceId), nameof(ControlInput.ActivateFlightTerminationInstanceId), nameof(ControlInput.DetonateBombInstanceId),
                nameof(ControlInput.StageNextSeparator), nameof(ControlInput.ActivateStageIndex), nameof(ControlInput.AdvanceParachutes), nameof(ControlInput.DeployParachutes),
                nameof(ControlInput.ParachuteDeploymentRequest), nameof(ControlInput.ParachuteDeploymentPartId), nameof(ControlInput.CutAllParachutes), nameof(ControlInput.AdvanceParachuteInstanceId),
                nameof(ControlInput.DeployParachuteInstanceId), nameof(ControlInput.CutParachuteInstanceId), nameof(ControlInput.JettisonFairingInstanceId), nameof(ControlInput.ToggleDeployableInstanceId),
                nameof(ControlInput.ToggleCabinLightsInstanceId), nameof(ControlInput.ToggleCargoBayInstanceId), nameof(ControlInput.ToggleEngineInstanceId), nameof(ControlInput.ToggleWheelInstanceId),
                nameof(ControlInput.ToggleControlSurfaceInstanceId), nameof(ControlInput.ToggleDrillInstanceId), nameof(ControlInput.ToggleLaserInstanceId), nameof(ControlInput.CrossfeedPartInstanceId),
                nameof(ControlInput.CrossfeedOpen), nameof(ControlInput.WinchPartInstanceId), nameof(ControlInput.WinchAction), nameof(ControlInput.DrainBatteryInstanceId),
                nameof(ControlInput.ReactivateBatteryInstanceId), nameof(ControlInput.ToggleGrabberInstanceId), nameof(ControlInput.ToggleJointInstanceId), nameof(ControlInput.JointTargetInstanceId),
                nameof(ControlInput.JointTargetAngle), nameof(ControlInput.HingeSettingPartInstanceId), nameof(ControlInput.HingeSettingKind), nameof(ControlInput.HingeSettingValue),
                nameof(ControlInput.UndockPortInstanceId), nameof(ControlInput.StationCommand), nameof(ControlInput.EvaExitPartInstanceId), nameof(ControlInput.EvaExitCrewMemberId),
                nameof(ControlInput.BoardRequested), nameof(ControlInput.BoardAsPassenger), nameof(ControlInput.JumpRequested), nameof(ControlInput.PlantFlagRequested),
                nameof(ControlInput.PlantFlagDecalId), nameof(ControlInput.RemoveFlagId), nameof(ControlInput.GrabRockRequested), nameof(ControlInput.ThrowRockRequested),
                nameof(ControlInput.TakeRockRequested), nameof(ControlInput.EvaBuildVesselId), nameof(ControlInput.EvaBuildCommand), nameof(ControlInput.ColonyRefuelVesselId),
                nameof(ControlInput.ColonyRefuelPlayerKey), nameof(ControlInput.ToggleSidearmRequested), nameof(ControlInput.ToggleClipRequested), nameof(ControlInput.FireSidearmPresses),
                nameof(ControlInput.MirrorVesselRequested), nameof(ControlInput.RenameCrewMemberId), nameof(ControlInput.RenameCrewName), nameof(ControlInput.CrewSidearmDamageMemberId),
                nameof(ControlInput.CrewSidearmDamage), nameof(ControlInput.ProgramSignalName), nameof(ControlInput.ProgramSignalValue), nameof(ControlInput.ProgramParameterName),
                nameof(ControlInput.ProgramParameterValue), nameof(ControlInput.ProgramPauseRequest), nameof(ControlInput.ProgramTakeOverRequested), nameof(ControlInput.SasAimAngleRequest),
                nameof(ControlInput.ToggleGeneratorInstanceId)
            }
        };

        /// <summary>
        /// Every double read through this helper must be finite. A NaN or either infinity throws
        /// InvalidDataException, and since no reader here catches it, one bad value aborts the
        /// whole enclosing read.
        /// </summary>
        private static double ReadFiniteDouble(ref CheckpointBinary.Reader r)
        {
            double value = r.Double();
            // double.IsFinite is false only for NaN, PositiveInfinity and NegativeInfinity, so
            // zero, negative values and subnormals all pass.
            if (!double.IsFinite(value)) throw new InvalidDataException("Non-finite checkpoint content value.");
            return value;
        }

        /// <summary>
        /// Final step of ReadGridPart. A Precise part must have X and Y offsets that
        /// PartPlacement.IsSaneOffset accepts, or the read fails. ReadGridPart then returns
        /// whatever PartPlacement.Normalize returns for the decoded part.
        /// </summary>
        private static GridPart NormalizePlacement(GridPart part)
        {
            // Offsets are tested only when Precise is set. A non-precise part keeps whatever
            // finite offsets were read and goes straight to Normalize.
            if (part.Precise &&
                (!PartPlacement.IsSaneOffset(part.OffsetXMetres) || !PartPlacement.IsSaneOffset(part.OffsetYMetres)))
                throw new InvalidDataException("Implausible checkpoint part offset.");
            return PartPlacement.Normalize(part);
        }

        /// <summary>
        /// Decodes an enum stored as a 32-bit Int, with two guards. First, the converted value read
        /// back as a long must equal the raw int, which catches raw values that change on
        /// conversion to the enum's underlying type. Second, the value must be a named member. For
        /// example, raw 7 for an enum whose members are 0, 1 and 2 survives the first test, fails
        /// IsDefined and throws.
        /// </summary>
        private static T ReadEnum<T>(ref CheckpointBinary.Reader r) where T : struct, Enum
        {
            int raw = r.Int();
            // Enum.ToObject turns the raw int into the enum's underlying type; the next test
            // checks that nothing was lost on the way.
            var value = (T)Enum.ToObject(typeof(T), raw);
            // IsDefined also rejects combined values that are not themselves named members, which
            // is why the bit-set fields go through ReadByteFlags instead.
            if (Convert.ToInt64(value) != raw || !Enum.IsDefined(typeof(T), value))
                throw new InvalidDataException("Invalid checkpoint content enum.");
            return value;
        }

        /// <summary>
        /// Decodes a bit-set stored as a single Byte. Any bit outside the all mask throws, while
        /// every combination of allowed bits, zero included, is accepted. Example: with an all mask
        /// of 0b0111, raw 0b0101 decodes, but raw 0b1001 throws because its bit 3 is outside the
        /// mask.
        /// </summary>
        private static T ReadByteFlags<T>(ref CheckpointBinary.Reader r, T all) where T : struct, Enum
        {
            int raw = r.Byte();
            // ~Convert.ToInt32(all) has every bit set except the allowed ones, so the AND is
            // nonzero exactly when raw carries a disallowed bit.
            if ((raw & ~Convert.ToInt32(all)) != 0) throw new InvalidDataException("Invalid checkpoint content flags.");
            // Combinations of allowed bits need not be named members, so no IsDefined test is
            // applied here.
            return (T)Enum.ToObject(typeof(T), raw);
        }

        /// <summary>
        /// Maps a schema identifier to the generation number that the generation-aware readers
        /// compare against. An identifier not listed yields null, meaning the content is not in any
        /// layout this class can read. The thresholds used below are: 1 adds SasAimAngleRequest, 2
        /// OverlapWeld, 3 64-bit grid and decal coordinates, 4 CustomTankFuel, 5 Decal GroupId, 6
        /// the balloon, GeneratorOff and ToggleGeneratorInstanceId fields, and 7 HingeFreeSwing and
        /// Opacity.
        /// </summary>
        internal static int? SchemaGeneration(long schema) => schema switch
        {
            -3343312582972441847L => 0,
            6502301307503507819L => 1,
            2741666883809122121L => 2,
            -3246196129849574181L => 3,
            -743710488894918127L => 4,
            4221871194319506328L => 5,
            3296522324529927726L => 6,
            Schema => 7,
            _ => null
        };

        /// <summary>
        /// Writes a guidance task as fixed fields in the order CapturedMembers lists. Enum fields
        /// are cast to int here, and ReadGuidanceTaskSpec decodes Kind, At, Burn, AscentDirection
        /// and LandingSite through ReadEnum, so an out-of-range enum written here makes the later
        /// read fail. The three id strings are written as they stand and read back with
        /// String(4096).
        /// </summary>
        internal static void WriteGuidanceTaskSpec(CheckpointBinary.Writer w, GuidanceTaskSpec value)
        {
            w.Int((int)value.Kind); w.Double(value.TargetAltitudeM); w.Int((int)value.At); w.Int((int)value.Burn);
            w.Double(value.DeltaV); w.Bool(value.VoyageToCraft); w.String(value.TargetBodyId); w.Double(value.TimeoutSeconds);
            w.Int((int)value.AscentDirection); w.Bool(value.AscentStopAtApoapsis); w.Bool(value.AscentAutoStage); w.Double(value.AscentTurnShape);
            w.Int((int)value.LandingSite); w.String(value.LandingBodyId); w.String(value.LandingStructureId);
            w.Double(value.LandingAngleRadians); w.Double(value.TouchdownSpeedMps); w.Bool(value.LandingAutoLegs);
            // VoyageConfig is optional. It costs one bool when null; otherwise the bool is
            // followed by the whole nested config, and the reader mirrors this with r.Bool() ?
            // ReadTransferLandingGuidanceConfig : null.
            w.Bool(value.VoyageConfig != null); if (value.VoyageConfig != null) WriteTransferLandingGuidanceConfig(w, value.VoyageConfig);
        }
        /// <summary>
        /// Takes the fields in exactly the order WriteGuidanceTaskSpec wrote them.
        /// Object-initializer assignments run top to bottom, so reordering members here changes
        /// which bytes each member takes. There is no generation parameter, so this layout is read
        /// the same way for every schema generation.
        /// </summary>
        internal static GuidanceTaskSpec ReadGuidanceTaskSpec(ref CheckpointBinary.Reader r)
            => new()
            {
                Kind = ReadEnum<GuidanceTaskKind>(ref r), TargetAltitudeM = ReadFiniteDouble(ref r), At = ReadEnum<CircularizeAt>(ref r),
                Burn = ReadEnum<BurnKind>(ref r), DeltaV = ReadFiniteDouble(ref r), VoyageToCraft = r.Bool(), TargetBodyId = r.String(4096),
                TimeoutSeconds = ReadFiniteDouble(ref r), AscentDirection = ReadEnum<LaunchDirection>(ref r), AscentStopAtApoapsis = r.Bool(), AscentAutoStage = r.Bool(),
                AscentTurnShape = ReadFiniteDouble(ref r), LandingSite = ReadEnum<LandingSiteKind>(ref r), LandingBodyId = r.String(4096),
                LandingStructureId = r.String(4096), LandingAngleRadians = ReadFiniteDouble(ref r), TouchdownSpeedMps = ReadFiniteDouble(ref r),
                LandingAutoLegs = r.Bool(), VoyageConfig = r.Bool() ? ReadTransferLandingGuidanceConfig(ref r) : null
            };
        /// <summary>
        /// Writes the voyage configuration, with scalars in CapturedMembers order and each rule
        /// list as a count followed by its elements. Every list property is dereferenced without a
        /// null test, so all of them must be non-null when this is called. An empty list writes a
        /// count of zero and reads back as an empty list.
        /// </summary>
        internal static void WriteTransferLandingGuidanceConfig(CheckpointBinary.Writer w, TransferLandingGuidanceConfig value)
        {
            // Strings that a reader takes with RequiredString get a ?? "" substitute in their
            // writer, while those read with String(4096) are written as they stand. This class
            // keeps that pairing throughout, except for stage action keys, which are dictionary
            // keys and cannot be null. TargetBodyId here is of the first kind.
            w.String(value.TargetBodyId ?? ""); w.Bool(value.AutoScaleForBodies); w.Double(value.ParkingPeriapsisAltMetres); w.Double(value.ParkingApoapsisAltMetres);
            w.Double(value.AtmosphereTopAltMetres); w.Double(value.AscentCutoffMinAltitudeMetres); w.Double(value.TargetCaptureApoapsisAltMetres);
            w.Double(value.TargetCaptureDescentAltitudeMetres); w.Double(value.StageCooldownSeconds); w.Double(value.DryStageThrottleThreshold);
            // The count goes out before the elements so the reader can size its array first; each
            // PitchPoint then costs two doubles.
            w.Bool(value.EnableRcsAfterAscent); w.Double(value.AscentMinThrottle); w.Double(value.AscentHighAltitudePitchTargetDeg); w.Count(value.AscentPitchProfile.Count);
            for (int i = 0; i < value.AscentPitchProfile.Count; i++) WritePitchPoint(w, value.AscentPitchProfile[i]);
            // The two acceleration rule lists follow the pitch profile directly. Both rule types
            // are two doubles each, so only their position tells the reader which list it is
            // reading.
            w.Count(value.DynamicPressureAccelRules.Count);
            for (int i = 0; i < value.DynamicPressureAccelRules.Count; i++) WriteDynamicPressureAccelRule(w, value.DynamicPressureAccelRules[i]);
            w.Count(value.AscentAltitudeAccelRules.Count);
            for (int i = 0; i < value.AscentAltitudeAccelRules.Count; i++) WriteAltitudeAccelRule(w, value.AscentAltitudeAccelRules[i]);
            // CoastWarpIndex is the one integer scalar in this config. The reader takes it with
            // r.Int and applies no range test to it.
            w.Double(value.AscentDefaultTargetAccelMps2); w.Double(value.CoastWarpMinAltitudeMetres); w.Double(value.CoastWarpTimeToApoapsisSeconds);
            w.Int(value.CoastWarpIndex); w.Double(value.CircularizeLeadTimeSeconds); w.Double(value.CircularizeBurnWindowSeconds);
            w.Double(value.CircularizeFinePeriapsisMarginMetres); w.Double(value.CircularizeFineThrottle); w.Double(value.CircularizeFullThrottle);
            // Both warp lists hold WarpRule elements and are written back to back. The reader
            // tells them apart only by position, so swapping these two blocks would swap
            // TransferWaitWarpRules and CoastToTargetWarpRules on read.
            w.Count(value.TransferWaitWarpRules.Count);
            for (int i = 0; i < value.TransferWaitWarpRules.Count; i++) WriteWarpRule(w, value.TransferWaitWarpRules[i]);
            w.Count(value.CoastToTargetWarpRules.Count);
            for (int i = 0; i < value.CoastToTargetWarpRules.Count; i++) WriteWarpRule(w, value.CoastToTargetWarpRules[i]);
            // The three attitude tolerances sit between the warp lists and the landing speed
            // rules; ReadTransferLandingGuidanceConfig expects them in the same transfer, capture,
            // descent order.
            w.Double(value.TransferBurnAttitudeMaxErrorRad); w.Double(value.CaptureAttitudeMaxErrorRad); w.Double(value.DescentAttitudeMaxErrorRad);
            w.Count(value.LandingSpeedRules.Count);
            for (int i = 0; i < value.LandingSpeedRules.Count; i++) WriteLandingSpeedRule(w, value.LandingSpeedRules[i]);
            // This line writes LandingDefaultMaxDownSpeedMps, then LandingGravitySpeedFactor, then
            // the count of LandingLowAltitudeSpeedRules, and the reader takes them in that same
            // sequence.
            w.Double(value.LandingDefaultMaxDownSpeedMps); w.Double(value.LandingGravitySpeedFactor); w.Count(value.LandingLowAltitudeSpeedRules.Count);
            for (int i = 0; i < value.LandingLowAltitudeSpeedRules.Count; i++) WriteLowAltitudeSpeedRule(w, value.LandingLowAltitudeSpeedRules[i]);
            // The tau rules are the last list. Everything after them is the five trailing doubles,
            // read back through ReadFiniteDouble.
            w.Count(value.LandingTauRules.Count);
            for (int i = 0; i < value.LandingTauRules.Count; i++) WriteLandingTauRule(w, value.LandingTauRules[i]);
            w.Double(value.LandingDefaultTauSeconds); w.Double(value.LandingHorizontalDampingMinTauSeconds); w.Double(value.LandingMinThrottle);
            w.Double(value.LandingCompleteAltitudeMetres); w.Double(value.LandingCompleteSpeedMps);
        }
        /// <summary>
        /// Mirror of WriteTransferLandingGuidanceConfig. Each list is read into an array by its
        /// ReadList helper and then passed to a new List&lt;T&gt;, so each property gets its own
        /// List instance. Every double is checked finite.
        /// </summary>
        internal static TransferLandingGuidanceConfig ReadTransferLandingGuidanceConfig(ref CheckpointBinary.Reader r) => new()
        {
            TargetBodyId = r.RequiredString(), AutoScaleForBodies = r.Bool(), ParkingPeriapsisAltMetres = ReadFiniteDouble(ref r), ParkingApoapsisAltMetres = ReadFiniteDouble(ref r),
            AtmosphereTopAltMetres = ReadFiniteDouble(ref r), AscentCutoffMinAltitudeMetres = ReadFiniteDouble(ref r), TargetCaptureApoapsisAltMetres = ReadFiniteDouble(ref r),
            TargetCaptureDescentAltitudeMetres = ReadFiniteDouble(ref r), StageCooldownSeconds = ReadFiniteDouble(ref r), DryStageThrottleThreshold = ReadFiniteDouble(ref r),
            EnableRcsAfterAscent = r.Bool(), AscentMinThrottle = ReadFiniteDouble(ref r), AscentHighAltitudePitchTargetDeg = ReadFiniteDouble(ref r),
            AscentPitchProfile = new List<PitchPoint>(ReadListPitchPoint(ref r)), DynamicPressureAccelRules = new List<DynamicPressureAccelRule>(ReadListDynamicPressureAccelRule(ref r)),
            AscentAltitudeAccelRules = new List<AltitudeAccelRule>(ReadListAltitudeAccelRule(ref r)), AscentDefaultTargetAccelMps2 = ReadFiniteDouble(ref r),
            CoastWarpMinAltitudeMetres = ReadFiniteDouble(ref r), CoastWarpTimeToApoapsisSeconds = ReadFiniteDouble(ref r), CoastWarpIndex = r.Int(),
            CircularizeLeadTimeSeconds = ReadFiniteDouble(ref r), CircularizeBurnWindowSeconds = ReadFiniteDouble(ref r), CircularizeFinePeriapsisMarginMetres = ReadFiniteDouble(ref r),
            CircularizeFineThrottle = ReadFiniteDouble(ref r), CircularizeFullThrottle = ReadFiniteDouble(ref r), TransferWaitWarpRules = new List<WarpRule>(ReadListWarpRule(ref r)),
            CoastToTargetWarpRules = new List<WarpRule>(ReadListWarpRule(ref r)), TransferBurnAttitudeMaxErrorRad = ReadFiniteDouble(ref r), CaptureAttitudeMaxErrorRad = ReadFiniteDouble(ref r),
            DescentAttitudeMaxErrorRad = ReadFiniteDouble(ref r), LandingSpeedRules = new List<LandingSpeedRule>(ReadListLandingSpeedRule(ref r)), LandingDefaultMaxDownSpeedMps = ReadFiniteDouble(ref r),
            LandingGravitySpeedFactor = ReadFiniteDouble(ref r), LandingLowAltitudeSpeedRules = new List<LowAltitudeSpeedRule>(ReadListLowAltitudeSpeedRule(ref r)), LandingTauRules = new List<LandingTauRule>(ReadListLandingTauRule(ref r)),
            LandingDefaultTauSeconds = ReadFiniteDouble(ref r), LandingHorizontalDampingMinTauSeconds = ReadFiniteDouble(ref r), LandingMinThrottle = ReadFiniteDouble(ref r),
            LandingCompleteAltitudeMetres = ReadFiniteDouble(ref r), LandingCompleteSpeedMps = ReadFiniteDouble(ref r)
        };
        /// <summary>
        /// Writes a blueprint as its name, then parts, dock bonds, decals and stages as counted
        /// lists, then an optional reference image, the SasCalibration double, and finally frames
        /// and spares. Every list property must be non-null. Parts and Decals carry
        /// generation-dependent fields, which is why ReadGridBlueprint passes its generation only
        /// to those two lists.
        /// </summary>
        internal static void WriteGridBlueprint(CheckpointBinary.Writer w, GridBlueprint value)
        {
            w.String(value.Name ?? ""); w.Count(value.Parts.Count);
            // Each part is written in full through WriteGridPart, including its own nested part
            // decals, before the dock bond count starts.
            for (int i = 0; i < value.Parts.Count; i++) WriteGridPart(w, value.Parts[i]);
            w.Count(value.DockBonds.Count);
            for (int i = 0; i < value.DockBonds.Count; i++) WriteDockBond(w, value.DockBonds[i]);
            w.Count(value.Decals.Count);
            for (int i = 0; i < value.Decals.Count; i++) WriteDecal(w, value.Decals[i]);
            w.Count(value.Stages.Count);
            for (int i = 0; i < value.Stages.Count; i++) WriteStageSpec(w, value.Stages[i]);
            // ReferenceImage is the blueprint's only optional nested object: a presence bool, then
            // the image fields only when present.
            w.Bool(value.ReferenceImage != null); if (value.ReferenceImage != null) WriteBlueprintReferenceImage(w, value.ReferenceImage);
            // At this level SasCalibration is a plain double. StageSpec.SasCalibration, by
            // contrast, is optional and carries a presence bool.
            w.Double(value.SasCalibration);
            w.Count(value.Frames.Count);
            for (int i = 0; i < value.Frames.Count; i++) WriteBlueprintFrame(w, value.Frames[i]);
            w.Count(value.Spares.Count);
            for (int i = 0; i < value.Spares.Count; i++) WritePackedSpare(w, value.Spares[i]);
        }
        /// <summary>
        /// generation defaults to 7, the layout Schema identifies. A caller holding older content
        /// must pass the value SchemaGeneration returned for it; with the default, every
        /// generation-gated field of an older part or decal would take bytes from the wrong place.
        /// </summary>
        internal static GridBlueprint ReadGridBlueprint(ref CheckpointBinary.Reader r, int generation = 7)
            => new()
            {
                Name = r.RequiredString(), Parts = ReadListGridPart(ref r, generation), DockBonds = ReadListDockBond(ref r), Decals = ReadListDecal(ref r, generation),
                Stages = ReadListStageSpec(ref r), ReferenceImage = r.Bool() ? ReadBlueprintReferenceImage(ref r) : null, SasCalibration = ReadFiniteDouble(ref r),
                Frames = ReadListBlueprintFrame(ref r), Spares = ReadListPackedSpare(ref r)
            };
        /// <summary>
        /// Writes one part in the order of CapturedMembers[typeof(GridPart)], always in the newest
        /// layout, including the fields that only generation 2 and later readers take. Nullable
        /// numbers use a presence bool, so a null setting and an explicit zero stay distinct. Plain
        /// enums go out as Int and bit-set enums as a single Byte.
        /// </summary>
        internal static void WriteGridPart(CheckpointBinary.Writer w, GridPart value)
        {
            // InstanceId and CatalogId are substituted and read with RequiredString, while
            // VariantId and CompoundRootId are written as they stand. Further down,
            // CrewSpeciesCodes and CrewNames break the pattern: they are substituted here but read
            // with String(4096) followed by ?? "".
            w.String(value.InstanceId ?? ""); w.String(value.CatalogId ?? ""); w.String(value.VariantId); w.String(value.CompoundRootId);
            // Propellant and Grain go out as Int and are validated by ReadEnum on the way back.
            // TankFillFraction and the other doubles must be finite, or the reader rejects the
            // part.
            w.Long(value.GridX); w.Long(value.GridY); w.Double(value.TankFillFraction); w.Int((int)value.Propellant); w.Int((int)value.Grain);
            w.Bool(value.RcsDrainEnabled); w.Double(value.BatteryFillFraction); w.Double(value.BombYieldKilotons); w.Bool(value.BombExplodesOnImpact); w.Bool(value.WeaponDamage);
            // Presence pattern: a null WeaponColorRgb writes only false, while a value writes true
            // and then the Int. ReadGridPart's r.Bool() ? r.Int() : null reverses this.
            w.Bool(value.WeaponColorRgb != null); if (value.WeaponColorRgb != null) w.Int(value.WeaponColorRgb.Value);
            w.Bool(value.BallastMassKg != null); if (value.BallastMassKg != null) w.Double(value.BallastMassKg.Value);
            // SeparationImpulseScale is always present, while the two sleeve dimensions are
            // optional, each behind its own presence bool.
            w.Double(value.SeparationImpulseScale); w.Bool(value.SleeveTopWidthMeters != null); if (value.SleeveTopWidthMeters != null) w.Double(value.SleeveTopWidthMeters.Value);
            w.Bool(value.SleeveLengthMeters != null); if (value.SleeveLengthMeters != null) w.Double(value.SleeveLengthMeters.Value); w.Bool(value.HotStaging);
            w.Bool(value.CrossfeedOpen); w.Bool(value.PriorityCommand); w.Bool(value.WinchCableLimitMetres != null); if (value.WinchCableLimitMetres != null) w.Double(value.WinchCableLimitMetres.Value);
            // WinchGear and WinchPowerScale are always written. The three piston values that
            // follow are each optional.
            w.Double(value.WinchGear); w.Double(value.WinchPowerScale); w.Bool(value.PistonTravelMetres != null); if (value.PistonTravelMetres != null) w.Double(value.PistonTravelMetres.Value);
            w.Bool(value.PistonExtendSpeed != null); if (value.PistonExtendSpeed != null) w.Double(value.PistonExtendSpeed.Value);
            // PistonDetach is a plain enum written as Int and checked by
            // ReadEnum<PistonDetachMode>.
            w.Bool(value.PistonRetractSpeed != null); if (value.PistonRetractSpeed != null) w.Double(value.PistonRetractSpeed.Value); w.Int((int)value.PistonDetach);
            w.Bool(value.PistonHeadReleased); w.Bool(value.HingeTurnsToRad != null); if (value.HingeTurnsToRad != null) w.Double(value.HingeTurnsToRad.Value);
            // The hinge limits are written independently, so a part can carry a counter-clockwise
            // limit without a clockwise one, or the reverse.
            w.Bool(value.HingeCcwLimitRad != null); if (value.HingeCcwLimitRad != null) w.Double(value.HingeCcwLimitRad.Value); w.Bool(value.HingeCwLimitRad != null); if (value.HingeCwLimitRad != null) w.Double(value.HingeCwLimitRad.Value);
            w.Bool(value.HingeTurnSpeed != null); if (value.HingeTurnSpeed != null) w.Double(value.HingeTurnSpeed.Value); w.Bool(value.HingeReturnSpeed != null); if (value.HingeReturnSpeed != null) w.Double(value.HingeReturnSpeed.Value);
            // GimbalEnabled is a nullable bool, so when set it takes two bools, the presence flag
            // and then the value. That gives three decodable states: null, false and true.
            w.Bool(value.EngineEnabled); w.Bool(value.GimbalEnabled != null); if (value.GimbalEnabled != null) w.Bool(value.GimbalEnabled.Value); w.Double(value.GimbalCentreRad);
            // EngineMultiplier, ParachuteCanopyCount and BeaconModeCode are raw Ints with no range
            // test on read.
            w.Int(value.EngineMultiplier); w.Int(value.ParachuteCanopyCount); w.Bool(value.ParachuteAutoFullDeploy); w.Bool(value.DeployedAtSpawn); w.Bool(value.CabinLightsOn);
            w.Int(value.BeaconModeCode); w.Double(value.BeaconPeriodSeconds); w.Bool(value.WheelEnabled); w.Bool(value.ControlSurfaceEnabled); w.Double(value.WheelSuspensionScale);
            w.Double(value.WheelTorqueScale); w.Bool(value.WheelStrutLost); w.Bool(value.ReactionWheelEnabled); w.Bool(value.RcsEnabledAtSpawn); w.Bool(value.EmergencySolarDeployEnabled);
            w.Bool(value.FairingIsCargoBay); w.Bool(value.CargoBayHasSingleDoor); w.Bool(value.CargoBayHasHalfDoor); w.Bool(value.CargoBayHalfDoorFlipped); w.Bool(value.CargoBayOpenAtSpawn);
            // FairingKeptFaces is cast to byte and read back through ReadByteFlags with
            // FairingKeptFaces.All, so any bit outside that mask written here would make the read
            // fail. DisconnectedFaces and MadeOf follow the same rule with their own All masks.
            w.Bool(value.FairingWeldsContents); w.Byte((byte)value.FairingKeptFaces); w.Bool(value.FairingStaysTogether); w.Bool(value.FairingSpent); w.Bool(value.TaperDisabled);
            // The two taper insets are optional structs written through .Value, each as four
            // doubles behind a presence bool.
            w.Bool(value.DetachedFairingTaper != null); if (value.DetachedFairingTaper != null) WriteFairingTaperInsets(w, value.DetachedFairingTaper.Value); w.Bool(value.LockedTankTaper != null); if (value.LockedTankTaper != null) WriteTankTaperInsets(w, value.LockedTankTaper.Value);
            // CollisionGroups is written and read as a raw byte with no mask test, unlike the flag
            // fields next to it.
            w.Bool(value.ColliderDisabled); w.Byte((byte)value.DisconnectedFaces); w.Bool(value.Unbreakable); w.Byte(value.CollisionGroups); w.Int(value.Layer); w.Bool(value.AboveFairings);
            w.Int(value.CrewCount); w.String(value.CrewSpeciesCodes ?? ""); w.String(value.CrewNames ?? ""); w.String(value.MissionRole); w.String(value.MadeOnBodyId);
            w.Byte((byte)value.MadeOf); w.String(value.SkinId); w.String(value.BaseStyleId); w.String(value.MarkingStyleId); w.String(value.SurfaceStyleId);
            // Rotation is a plain Int and Mirrored a bool. The four size overrides that follow are
            // each optional.
            w.Int(value.Rotation); w.Bool(value.Mirrored); w.Bool(value.WidthMetres != null); if (value.WidthMetres != null) w.Double(value.WidthMetres.Value);
            w.Bool(value.HeightMetres != null); if (value.HeightMetres != null) w.Double(value.HeightMetres.Value); w.Bool(value.PresetWidthMetres != null);
            if (value.PresetWidthMetres != null) w.Double(value.PresetWidthMetres.Value); w.Bool(value.PresetHeightMetres != null); if (value.PresetHeightMetres != null) w.Double(value.PresetHeightMetres.Value);
            // CornerOffsetsMetres keeps null and empty apart. Null writes only false, while an
            // empty list writes true and a zero count, which ReadListdouble returns as an empty
            // array.
            w.Double(value.FreeAngleDeg); w.String(value.FrameId); w.Bool(value.CornerOffsetsMetres != null);
            if (value.CornerOffsetsMetres != null)
            {
                w.Count(value.CornerOffsetsMetres.Count);
                for (int i = 0; i < value.CornerOffsetsMetres.Count; i++) w.Double(value.CornerOffsetsMetres[i]);
            }
            // Precise and both offsets are always written. ReadGridPart hands them to
            // NormalizePlacement, which tests the offsets only when Precise is true.
            w.Bool(value.Precise); w.Double(value.OffsetXMetres); w.Double(value.OffsetYMetres); w.Bool(value.TintRgb != null);
            if (value.TintRgb != null) w.Int(value.TintRgb.Value);
            // Part decals are written in full for every part. ReadListPartDecal receives the
            // generation because the four PartDecal coordinates were Ints before generation 3.
            w.Count(value.Decals.Count);
            for (int i = 0; i < value.Decals.Count; i++) WritePartDecal(w, value.Decals[i]);
            // From here to the end, the fields are the generation-gated tail of ReadGridPart.
            // Older content ends at the decal list, so a new part field has to be appended after
            // Opacity behind a new generation, not inserted earlier.
            w.Int((int)value.OverlapWeld); w.String(value.CustomTankFuel);
            w.Int((int)value.BalloonGas); w.Bool(value.BalloonFillFraction != null); if (value.BalloonFillFraction != null) w.Double(value.BalloonFillFraction.Value);
            // Opacity is last on the wire. GeneratorOff and the balloon fields are read from
            // generation 6, and HingeFreeSwing and Opacity only from generation 7.
            w.Bool(value.GeneratorOff); w.Bool(value.HingeFreeSwing); w.Bool(value.Opacity != null); if (value.Opacity != null) w.Double(value.Opacity.Value);
        }
        /// <summary>
        /// Worked trace for generation 4 content. After the decal list the reader takes the
        /// OverlapWeld Int and the CustomTankFuel string, then consumes nothing more. BalloonGas,
        /// BalloonFillFraction, GeneratorOff, HingeFreeSwing and Opacity all take their defaults,
        /// and the next part begins at the following byte.
        /// </summary>
        internal static GridPart ReadGridPart(ref CheckpointBinary.Reader r, int generation = 7)
        {
            // Object initializers run in textual order, so this initializer is the read order:
            // moving a member moves where its bytes are taken from. Fields read behind a
            // generation test sit at the end. Older content gets the defaults shown:
            // OverlapWeldMode.Legacy, no custom fuel, LiftingGas.Hydrogen, no balloon fill,
            // GeneratorOff and HingeFreeSwing false, and no opacity. Before generation 3, GridX
            // and GridY were stored as Int and are widened to long here. The && and ?: forms
            // consume no bytes when the generation is too old; evaluating r.Bool() first would
            // read a byte that older content does not have.
            var part = new GridPart
            {
                InstanceId = r.RequiredString(), CatalogId = r.RequiredString(), VariantId = r.String(4096), CompoundRootId = r.String(4096),
                GridX = generation >= 3 ? r.Long() : r.Int(), GridY = generation >= 3 ? r.Long() : r.Int(), TankFillFraction = ReadFiniteDouble(ref r),
                Propellant = ReadEnum<TankPropellant>(ref r), Grain = ReadEnum<SolidGrainProfile>(ref r), RcsDrainEnabled = r.Bool(), BatteryFillFraction = ReadFiniteDouble(ref r),
                BombYieldKilotons = ReadFiniteDouble(ref r), BombExplodesOnImpact = r.Bool(), WeaponDamage = r.Bool(),
                WeaponColorRgb = r.Bool() ? r.Int() : null, BallastMassKg = r.Bool() ? ReadFiniteDouble(ref r) : null, SeparationImpulseScale = ReadFiniteDouble(ref r),
                SleeveTopWidthMeters = r.Bool() ? ReadFiniteDouble(ref r) : null, SleeveLengthMeters = r.Bool() ? ReadFiniteDouble(ref r) : null, HotStaging = r.Bool(), CrossfeedOpen = r.Bool(),
                PriorityCommand = r.Bool(), WinchCableLimitMetres = r.Bool() ? ReadFiniteDouble(ref r) : null, WinchGear = ReadFiniteDouble(ref r), WinchPowerScale = ReadFiniteDouble(ref r),
                PistonTravelMetres = r.Bool() ? ReadFiniteDouble(ref r) : null, PistonExtendSpeed = r.Bool() ? ReadFiniteDouble(ref r) : null, PistonRetractSpeed = r.Bool() ? ReadFiniteDouble(ref r) : null,
                PistonDetach = ReadEnum<PistonDetachMode>(ref r), PistonHeadReleased = r.Bool(), HingeTurnsToRad = r.Bool() ? ReadFiniteDouble(ref r) : null,
                HingeCcwLimitRad = r.Bool() ? ReadFiniteDouble(ref r) : null, HingeCwLimitRad = r.Bool() ? ReadFiniteDouble(ref r) : null, HingeTurnSpeed = r.Bool() ? ReadFiniteDouble(ref r) : null,
                HingeReturnSpeed = r.Bool() ? ReadFiniteDouble(ref r) : null, EngineEnabled = r.Bool(), GimbalEnabled = r.Bool() ? r.Bool() : null, GimbalCentreRad = ReadFiniteDouble(ref r),
                EngineMultiplier = r.Int(), ParachuteCanopyCount = r.Int(), ParachuteAutoFullDeploy = r.Bool(), DeployedAtSpawn = r.Bool(), CabinLightsOn = r.Bool(), BeaconModeCode = r.Int(),
                BeaconPeriodSeconds = ReadFiniteDouble(ref r), WheelEnabled = r.Bool(), ControlSurfaceEnabled = r.Bool(), WheelSuspensionScale = ReadFiniteDouble(ref r), WheelTorqueScale = ReadFiniteDouble(ref r),
                WheelStrutLost = r.Bool(), ReactionWheelEnabled = r.Bool(), RcsEnabledAtSpawn = r.Bool(), EmergencySolarDeployEnabled = r.Bool(), FairingIsCargoBay = r.Bool(),
                CargoBayHasSingleDoor = r.Bool(), CargoBayHasHalfDoor = r.Bool(), CargoBayHalfDoorFlipped = r.Bool(), CargoBayOpenAtSpawn = r.Bool(), FairingWeldsContents = r.Bool(),
                FairingKeptFaces = ReadByteFlags(ref r, FairingKeptFaces.All), FairingStaysTogether = r.Bool(), FairingSpent = r.Bool(), TaperDisabled = r.Bool(),
                DetachedFairingTaper = r.Bool() ? ReadFairingTaperInsets(ref r) : null, LockedTankTaper = r.Bool() ? ReadTankTaperInsets(ref r) : null, ColliderDisabled = r.Bool(),
                DisconnectedFaces = ReadByteFlags(ref r, PartFaces.All), Unbreakable = r.Bool(), CollisionGroups = r.Byte(), Layer = r.Int(), AboveFairings = r.Bool(), CrewCount = r.Int(),
                CrewSpeciesCodes = r.String(4096) ?? "", CrewNames = r.String(4096) ?? "", MissionRole = r.String(4096),
                MadeOnBodyId = r.String(4096), MadeOf = ReadByteFlags(ref r, MadeOfKinds.All), SkinId = r.String(4096),
                BaseStyleId = r.String(4096), MarkingStyleId = r.String(4096), SurfaceStyleId = r.String(4096),
                Rotation = r.Int(), Mirrored = r.Bool(), WidthMetres = r.Bool() ? ReadFiniteDouble(ref r) : null, HeightMetres = r.Bool() ? ReadFiniteDouble(ref r) : null,
                PresetWidthMetres = r.Bool() ? ReadFiniteDouble(ref r) : null, PresetHeightMetres = r.Bool() ? ReadFiniteDouble(ref r) : null, FreeAngleDeg = ReadFiniteDouble(ref r),
                FrameId = r.String(4096), CornerOffsetsMetres = r.Bool() ? ReadListdouble(ref r) : null, Precise = r.Bool(), OffsetXMetres = ReadFiniteDouble(ref r),
                OffsetYMetres = ReadFiniteDouble(ref r), TintRgb = r.Bool() ? r.Int() : null,
                Decals = ReadListPartDecal(ref r, generation),
                OverlapWeld = generation >= 2 ? ReadEnum<OverlapWeldMode>(ref r) : OverlapWeldMode.Legacy,
                CustomTankFuel = generation >= 4 ? r.String(4096) : null,
                BalloonGas = generation >= 6 ? ReadEnum<LiftingGas>(ref r) : LiftingGas.Hydrogen,
                BalloonFillFraction = generation < 6 ? null : r.Bool() ? ReadFiniteDouble(ref r) : null,
                GeneratorOff = generation >= 6 && r.Bool(),
                HingeFreeSwing = generation >= 7 && r.Bool(),
                Opacity = generation < 7 ? null : r.Bool() ? ReadFiniteDouble(ref r) : null
            };
            // Placement is checked only after every byte of the part is consumed. The reader is
            // already positioned at the next part when an implausible offset throws.
            return NormalizePlacement(part);
        }
        /// <summary>
        /// A dock bond is two required part ids A and B, an optional PosedPort, and three doubles
        /// for the angle and the two offsets.
        /// </summary>
        internal static void WriteDockBond(CheckpointBinary.Writer w, DockBond value)
        {
            w.String(value.A ?? ""); w.String(value.B ?? ""); w.String(value.PosedPort); w.Double(value.AngleRad); w.Double(value.OffsetX); w.Double(value.OffsetY);
        }
        /// <summary>
        /// The doubles pass through ReadFiniteDouble. A and B go through RequiredString, matching
        /// the writer's substitution.
        /// </summary>
        internal static DockBond ReadDockBond(ref CheckpointBinary.Reader r) => new()
            { A = r.RequiredString(), B = r.RequiredString(), PosedPort = r.String(4096), AngleRad = ReadFiniteDouble(ref r),
                OffsetX = ReadFiniteDouble(ref r), OffsetY = ReadFiniteDouble(ref r) };
        /// <summary>
        /// A frame is its id followed by three doubles. The id is substituted on write and required
        /// on read.
        /// </summary>
        internal static void WriteBlueprintFrame(CheckpointBinary.Writer w, BlueprintFrame value)
            { w.String(value.Id ?? ""); w.Double(value.AngleDeg); w.Double(value.OffsetXMetres); w.Double(value.OffsetYMetres); }
        internal static BlueprintFrame ReadBlueprintFrame(ref CheckpointBinary.Reader r) => new()
            { Id = r.RequiredString(), AngleDeg = ReadFiniteDouble(ref r), OffsetXMetres = ReadFiniteDouble(ref r), OffsetYMetres = ReadFiniteDouble(ref r) };
        /// <summary>
        /// A spare is its holder and catalog ids, an optional variant, two size doubles and a Count
        /// Int.
        /// </summary>
        internal static void WritePackedSpare(CheckpointBinary.Writer w, PackedSpare value)
            { w.String(value.HolderPartId ?? ""); w.String(value.CatalogId ?? ""); w.String(value.VariantId); w.Double(value.WidthMetres); w.Double(value.HeightMetres); w.Int(value.Count); }
        /// <summary>
        /// Count is taken with r.Int and not range-checked, and the two sizes must be finite.
        /// </summary>
        internal static PackedSpare ReadPackedSpare(ref CheckpointBinary.Reader r) => new()
            { HolderPartId = r.RequiredString(), CatalogId = r.RequiredString(), VariantId = r.String(4096),
                WidthMetres = ReadFiniteDouble(ref r), HeightMetres = ReadFiniteDouble(ref r), Count = r.Int() };
        /// <summary>
        /// Writes a stage with its actions and both id sets in ordinal order, so two equal stages
        /// produce identical bytes whatever order their dictionary and sets enumerate in. PartIds
        /// is written in list order and keeps that order on read.
        /// </summary>
        internal static void WriteStageSpec(CheckpointBinary.Writer w, StageSpec value)
        {
            w.Count(value.Actions.Count);
            // Each action is written as its key string followed by the StagedAction as Int.
            // ReadStageActions rebuilds the map with the same ordinal comparer.
            foreach (var pair in value.Actions.OrderBy(pair => pair.Key, StringComparer.Ordinal)) { w.String(pair.Key); w.Int((int)pair.Value); }
            w.Count(value.PartIds.Count);
            // PartIds is not sorted, because its list order is part of the stored content. Null
            // entries become "" so that ReadListstring can take each one with RequiredString.
            for (int i = 0; i < value.PartIds.Count; i++) w.String(value.PartIds[i] ?? "");
            // Order by ordinal value for deterministic output; each set reads back unchanged.
            w.Count(value.OffIds.Count);
            foreach (string id in value.OffIds.OrderBy(i => i, StringComparer.Ordinal)) w.String(id ?? "");
            w.Count(value.ForceOnIds.Count);
            foreach (string id in value.ForceOnIds.OrderBy(m => m, StringComparer.Ordinal)) w.String(id ?? "");
            // The stage's SasCalibration is optional, unlike the blueprint-level one, so a stage
            // without its own value reads back as null.
            w.Bool(value.SasCalibration != null); if (value.SasCalibration != null) w.Double(value.SasCalibration.Value);
        }
        /// <summary>
        /// The read order is Actions, PartIds, OffIds, ForceOnIds, then SasCalibration. Both sets
        /// are rebuilt with StringComparer.Ordinal, the comparer the writer sorted by. Duplicate
        /// ids in a stored list collapse into one set entry instead of failing.
        /// </summary>
        internal static StageSpec ReadStageSpec(ref CheckpointBinary.Reader r) => new()
        {
            Actions = ReadStageActions(ref r), PartIds = ReadListstring(ref r),
            OffIds = new HashSet<string>(ReadListstring(ref r), StringComparer.Ordinal),
            ForceOnIds = new HashSet<string>(ReadListstring(ref r), StringComparer.Ordinal), SasCalibration = r.Bool() ? ReadFiniteDouble(ref r) : null
        };
        /// <summary>
        /// The reference image is the PNG bytes as one Blob, then Scale, the two cell offsets and
        /// Opacity as doubles, then the AboveRocket bool.
        /// </summary>
        internal static void WriteBlueprintReferenceImage(CheckpointBinary.Writer w, BlueprintReferenceImage value)
        { w.Blob(value.PngBytes); w.Double(value.Scale); w.Double(value.OffsetXCells); w.Double(value.OffsetYCells); w.Double(value.Opacity); w.Bool(value.AboveRocket); }
        /// <summary>
        /// The reader takes the blob before the four finite doubles and the bool, in the writer's
        /// order.
        /// </summary>
        internal static BlueprintReferenceImage ReadBlueprintReferenceImage(ref CheckpointBinary.Reader r) => new()
        { PngBytes = r.Blob(16777216).ToArray(), Scale = ReadFiniteDouble(ref r), OffsetXCells = ReadFiniteDouble(ref r), OffsetYCells = ReadFiniteDouble(ref r), Opacity = ReadFiniteDouble(ref r), AboveRocket = r.Bool() };
        /// <summary>
        /// Writes a free-standing decal in CapturedMembers order, with all four grid values as
        /// Long; before generation 3 they were stored as Int. TargetPartInstanceIds and
        /// CornerOffsets each keep null apart from empty with a presence bool before their count.
        /// </summary>
        internal static void WriteDecal(CheckpointBinary.Writer w, Decal value)
        {
            w.String(value.InstanceId ?? ""); w.String(value.AssetId ?? ""); w.Long(value.GridX); w.Long(value.GridY); w.Long(value.WidthCells); w.Long(value.HeightCells);
            w.Bool(value.TargetPartInstanceIds != null);
            // Target part ids are substituted with "" when null, matching ReadListstring's
            // RequiredString per element.
            if (value.TargetPartInstanceIds != null) { w.Count(value.TargetPartInstanceIds.Count); for (int i = 0; i < value.TargetPartInstanceIds.Count; i++) w.String(value.TargetPartInstanceIds[i] ?? ""); }
            w.String(value.AnchorPartInstanceId); w.String(value.FrameId); w.Int(value.Rotation); w.Double(value.FreeAngleDeg); w.Double(value.SrcU0); w.Double(value.SrcV0); w.Double(value.SrcU1); w.Double(value.SrcV1);
            // TintArgb is a uint sent through an Int. The cast reinterprets the 32 bits, so
            // 0xFFFFFFFF goes out as -1, and ReadDecal's (uint)r.Int() turns -1 back into
            // 0xFFFFFFFF.
            w.Bool(value.TintArgb != null); if (value.TintArgb != null) w.Int((int)value.TintArgb.Value); w.Double(value.TextureScale); w.Bool(value.SurfaceShading); w.Bool(value.ClipToPartShape);
            // CustomPngBase64 goes through LargeString on both sides, separate from the String
            // calls that carry Text and the ids. TextFont is substituted and read with
            // RequiredString.
            w.LargeString(value.CustomPngBase64); w.String(value.Text); w.Bool(value.TextOutline); w.Bool(value.TextVertical); w.String(value.TextFont ?? "");
            w.Bool(value.TextBold); w.Bool(value.TextItalic); w.Double(value.TextLetterSpacing); w.Double(value.SubX); w.Double(value.SubY); w.Bool(value.FreeW != null); if (value.FreeW != null) w.Double(value.FreeW.Value);
            w.Bool(value.FreeH != null); if (value.FreeH != null) w.Double(value.FreeH.Value); w.Bool(value.CornerOffsets != null);
            if (value.CornerOffsets != null) { w.Count(value.CornerOffsets.Count); for (int i = 0; i < value.CornerOffsets.Count; i++) w.Double(value.CornerOffsets[i]); }
            // GroupId is the only decal field gated by generation, and it sits last on the wire so
            // older content can simply stop before it.
            w.Bool(value.MirrorX); w.String(value.GroupId);
        }
        /// <summary>
        /// Decodes a decal written by WriteDecal. Below generation 3 the four grid values are read
        /// as Int and widened, and below generation 5 GroupId is left null. Unlike ReadGridPart,
        /// there is no normalization step; the decal is returned as read.
        /// </summary>
        internal static Decal ReadDecal(ref CheckpointBinary.Reader r, int generation = 7)
        {
            var value = new Decal
            {
                InstanceId = r.RequiredString(), AssetId = r.RequiredString(),
                GridX = generation >= 3 ? r.Long() : r.Int(), GridY = generation >= 3 ? r.Long() : r.Int(), WidthCells = generation >= 3 ? r.Long() : r.Int(),
                HeightCells = generation >= 3 ? r.Long() : r.Int(), TargetPartInstanceIds = r.Bool() ? ReadListstring(ref r) : null, AnchorPartInstanceId = r.String(4096),
                FrameId = r.String(4096), Rotation = r.Int(), FreeAngleDeg = ReadFiniteDouble(ref r), SrcU0 = ReadFiniteDouble(ref r),
                SrcV0 = ReadFiniteDouble(ref r), SrcU1 = ReadFiniteDouble(ref r), SrcV1 = ReadFiniteDouble(ref r), TintArgb = r.Bool() ? (uint)r.Int() : null, TextureScale = ReadFiniteDouble(ref r),
                SurfaceShading = r.Bool(), ClipToPartShape = r.Bool(), CustomPngBase64 = r.LargeString(), Text = r.String(4096), TextOutline = r.Bool(), TextVertical = r.Bool(),
                TextFont = r.RequiredString(), TextBold = r.Bool(), TextItalic = r.Bool(), TextLetterSpacing = ReadFiniteDouble(ref r), SubX = ReadFiniteDouble(ref r), SubY = ReadFiniteDouble(ref r),
                FreeW = r.Bool() ? ReadFiniteDouble(ref r) : null, FreeH = r.Bool() ? ReadFiniteDouble(ref r) : null, CornerOffsets = r.Bool() ? ReadListdouble(ref r) : null, MirrorX = r.Bool(),
                // Read last, matching the writer, which emits GroupId after MirrorX.
                GroupId = generation >= 5 ? r.String(4096) : null,
            };
            return value;
        }
        /// <summary>
        /// Writes a decal attached to a part. It has no text fields and no group, and it is
        /// positioned by LocalX and LocalY. All four position and size values go out as Long, and
        /// only AssetId is substituted and required on read.
        /// </summary>
        internal static void WritePartDecal(CheckpointBinary.Writer w, PartDecal value)
        {
            w.Bool(value.ClipAtPartRightEdge); w.Bool(value.MirrorAssetOffsetX); w.String(value.SourceDecalInstanceId); w.String(value.AssetId ?? "");
            w.Long(value.LocalX); w.Long(value.LocalY); w.Long(value.WidthCells); w.Long(value.HeightCells); w.Int(value.Rotation); w.Double(value.FreeAngleDeg);
            w.Double(value.SrcU0); w.Double(value.SrcV0); w.Double(value.SrcU1); w.Double(value.SrcV1); w.Bool(value.MirrorX); w.Bool(value.TintArgb != null);
            // This is the same Int reinterpretation of the uint tint as in WriteDecal;
            // ReadPartDecal restores it with (uint)r.Int().
            if (value.TintArgb != null) w.Int((int)value.TintArgb.Value); w.Double(value.TextureScale); w.Bool(value.SurfaceShading);
            w.Bool(value.ClipToPartShape); w.LargeString(value.CustomPngBase64); w.Double(value.SubX); w.Double(value.SubY); w.Bool(value.FreeW != null);
            if (value.FreeW != null) w.Double(value.FreeW.Value); w.Bool(value.FreeH != null); if (value.FreeH != null) w.Double(value.FreeH.Value);
            w.Bool(value.CornerOffsets != null);
            // CornerOffsets is last here. A part decal has no generation-gated trailing fields, so
            // nothing may follow it without a new generation test in ReadPartDecal.
            if (value.CornerOffsets != null) { w.Count(value.CornerOffsets.Count); for (int i = 0; i < value.CornerOffsets.Count; i++) w.Double(value.CornerOffsets[i]); }
        }
        /// <summary>
        /// Mirror of WritePartDecal. Its only generation dependence is the Int-to-long widening of
        /// LocalX, LocalY, WidthCells and HeightCells below generation 3, so the field sequence is
        /// the same for every generation.
        /// </summary>
        internal static PartDecal ReadPartDecal(ref CheckpointBinary.Reader r, int generation = 7) => new()
        {
            ClipAtPartRightEdge = r.Bool(), MirrorAssetOffsetX = r.Bool(), SourceDecalInstanceId = r.String(4096), AssetId = r.RequiredString(),
            LocalX = generation >= 3 ? r.Long() : r.Int(), LocalY = generation >= 3 ? r.Long() : r.Int(), WidthCells = generation >= 3 ? r.Long() : r.Int(), HeightCells = generation >= 3 ? r.Long() : r.Int(),
            Rotation = r.Int(), FreeAngleDeg = ReadFiniteDouble(ref r), SrcU0 = ReadFiniteDouble(ref r), SrcV0 = ReadFiniteDouble(ref r), SrcU1 = ReadFiniteDouble(ref r), SrcV1 = ReadFiniteDouble(ref r), MirrorX = r.Bool(),
            TintArgb = r.Bool() ? (uint)r.Int() : null, TextureScale = ReadFiniteDouble(ref r), SurfaceShading = r.Bool(), ClipToPartShape = r.Bool(), CustomPngBase64 = r.LargeString(),
            SubX = ReadFiniteDouble(ref r), SubY = ReadFiniteDouble(ref r), FreeW = r.Bool() ? ReadFiniteDouble(ref r) : null, FreeH = r.Bool() ? ReadFiniteDouble(ref r) : null,
            CornerOffsets = r.Bool() ? ReadListdouble(ref r) : null
        };
        /// <summary>
        /// Each Vec2D is flattened into X then Y as two doubles. The two segment indices are plain
        /// Ints, and both anchor ids are substituted on write and required on read.
        /// </summary>
        internal static void WriteAssemblyLink(CheckpointBinary.Writer w, AssemblyLink value)
            { w.Int((int)value.Kind); w.Int(value.ParentSegment); w.Int(value.ChildSegment); w.String(value.AnchorPartId ?? ""); w.String(value.ChildAnchorPartId ?? ""); w.Double(value.PivotParent.X); w.Double(value.PivotParent.Y); w.Double(value.PivotChild.X); w.Double(value.PivotChild.Y); w.Double(value.RestAngle); w.Double(value.Axis.X); w.Double(value.Axis.Y); w.Bool(value.JointAngleInverted); }
        /// <summary>
        /// C# evaluates constructor arguments left to right, so in each new Vec2D(r.Double(),
        /// r.Double()) the first value read, which is the X written first, becomes the first
        /// argument. Kind is decoded through ReadEnum&lt;LinkKind&gt;, and RestAngle must be
        /// finite.
        /// </summary>
        internal static AssemblyLink ReadAssemblyLink(ref CheckpointBinary.Reader r) => new() { Kind = ReadEnum<LinkKind>(ref r), ParentSegment = r.Int(), ChildSegment = r.Int(), AnchorPartId = r.RequiredString(), ChildAnchorPartId = r.RequiredString(), PivotParent = new Vec2D(r.Double(), r.Double()), PivotChild = new Vec2D(r.Double(), r.Double()), RestAngle = ReadFiniteDouble(ref r), Axis = new Vec2D(r.Double(), r.Double()), JointAngleInverted = r.Bool() };
        /// <summary>
        /// A structure bond is laid out like an assembly link, but with part ids instead of
        /// segments, and it adds the two face directions as Ints and a Clipped bool at the end.
        /// </summary>
        internal static void WriteStructureBond(CheckpointBinary.Writer w, StructureBond value)
            { w.Int((int)value.Kind); w.String(value.ParentPartId ?? ""); w.String(value.ChildPartId ?? ""); w.Double(value.PivotParent.X); w.Double(value.PivotParent.Y); w.Double(value.PivotChild.X); w.Double(value.PivotChild.Y); w.Double(value.RestAngle); w.Double(value.Axis.X); w.Double(value.Axis.Y); w.Int(value.ParentFaceDir); w.Int(value.ChildFaceDir); w.Bool(value.Clipped); }
        /// <summary>
        /// Kind goes through ReadEnum&lt;BondKind&gt;. ParentFaceDir and ChildFaceDir are raw Ints
        /// with no range test on read.
        /// </summary>
        internal static StructureBond ReadStructureBond(ref CheckpointBinary.Reader r) => new() { Kind = ReadEnum<BondKind>(ref r), ParentPartId = r.RequiredString(), ChildPartId = r.RequiredString(), PivotParent = new Vec2D(r.Double(), r.Double()), PivotChild = new Vec2D(r.Double(), r.Double()), RestAngle = ReadFiniteDouble(ref r), Axis = new Vec2D(r.Double(), r.Double()), ParentFaceDir = r.Int(), ChildFaceDir = r.Int(), Clipped = r.Bool() };
        /// <summary>
        /// Each of the point and rule types below is two fixed fields, and each Read takes them in
        /// Write order. The ReadList helpers call these readers once per counted element.
        /// </summary>
        internal static void WritePitchPoint(CheckpointBinary.Writer w, PitchPoint value) { w.Double(value.AltitudeMetres); w.Double(value.PitchDeg); }
        internal static PitchPoint ReadPitchPoint(ref CheckpointBinary.Reader r) => new() { AltitudeMetres = ReadFiniteDouble(ref r), PitchDeg = ReadFiniteDouble(ref r) };
        internal static void WriteDynamicPressureAccelRule(CheckpointBinary.Writer w, DynamicPressureAccelRule value) { w.Double(value.AbovePa); w.Double(value.TargetAccelMps2); }
        internal static DynamicPressureAccelRule ReadDynamicPressureAccelRule(ref CheckpointBinary.Reader r) => new() { AbovePa = ReadFiniteDouble(ref r), TargetAccelMps2 = ReadFiniteDouble(ref r) };
        internal static void WriteAltitudeAccelRule(CheckpointBinary.Writer w, AltitudeAccelRule value) { w.Double(value.BelowAltitudeMetres); w.Double(value.TargetAccelMps2); }
        internal static AltitudeAccelRule ReadAltitudeAccelRule(ref CheckpointBinary.Reader r) => new() { BelowAltitudeMetres = ReadFiniteDouble(ref r), TargetAccelMps2 = ReadFiniteDouble(ref r) };
        /// <summary>
        /// WarpRule is the only two-field rule with an Int second field; WarpIndex is read without
        /// a range test.
        /// </summary>
        internal static void WriteWarpRule(CheckpointBinary.Writer w, WarpRule value) { w.Double(value.MoreThanSeconds); w.Int(value.WarpIndex); }
        internal static WarpRule ReadWarpRule(ref CheckpointBinary.Reader r) => new() { MoreThanSeconds = ReadFiniteDouble(ref r), WarpIndex = r.Int() };
        internal static void WriteLandingSpeedRule(CheckpointBinary.Writer w, LandingSpeedRule value) { w.Double(value.AboveAltitudeMetres); w.Double(value.MaxDownSpeedMps); }
        internal static LandingSpeedRule ReadLandingSpeedRule(ref CheckpointBinary.Reader r) => new() { AboveAltitudeMetres = ReadFiniteDouble(ref r), MaxDownSpeedMps = ReadFiniteDouble(ref r) };
        internal static void WriteLowAltitudeSpeedRule(CheckpointBinary.Writer w, LowAltitudeSpeedRule value) { w.Double(value.BelowAltitudeMetres); w.Double(value.TargetDownSpeedMps); }
        internal static LowAltitudeSpeedRule ReadLowAltitudeSpeedRule(ref CheckpointBinary.Reader r) => new() { BelowAltitudeMetres = ReadFiniteDouble(ref r), TargetDownSpeedMps = ReadFiniteDouble(ref r) };
        internal static void WriteLandingTauRule(CheckpointBinary.Writer w, LandingTauRule value) { w.Double(value.AboveAltitudeMetres); w.Double(value.TauSeconds); }
        internal static LandingTauRule ReadLandingTauRule(ref CheckpointBinary.Reader r) => new() { AboveAltitudeMetres = ReadFiniteDouble(ref r), TauSeconds = ReadFiniteDouble(ref r) };
        /// <summary>
        /// Both inset types are four doubles in the order TopLeft, TopRight, BottomLeft,
        /// BottomRight. They share this layout but are separate types with separate reader methods.
        /// </summary>
        internal static void WriteFairingTaperInsets(CheckpointBinary.Writer w, FairingTaperInsets value) { w.Double(value.TopLeft); w.Double(value.TopRight); w.Double(value.BottomLeft); w.Double(value.BottomRight); }
        internal static FairingTaperInsets ReadFairingTaperInsets(ref CheckpointBinary.Reader r) => new() { TopLeft = ReadFiniteDouble(ref r), TopRight = ReadFiniteDouble(ref r), BottomLeft = ReadFiniteDouble(ref r), BottomRight = ReadFiniteDouble(ref r) };
        internal static void WriteTankTaperInsets(CheckpointBinary.Writer w, TankTaperInsets value) { w.Double(value.TopLeft); w.Double(value.TopRight); w.Double(value.BottomLeft); w.Double(value.BottomRight); }
        internal static TankTaperInsets ReadTankTaperInsets(ref CheckpointBinary.Reader r) => new() { TopLeft = ReadFiniteDouble(ref r), TopRight = ReadFiniteDouble(ref r), BottomLeft = ReadFiniteDouble(ref r), BottomRight = ReadFiniteDouble(ref r) };
        /// <summary>
        /// Writes a ControlInput in CapturedMembers order. Optional numbers, enums and the nullable
        /// ProgramPauseRequest use presence bools, and every instance id is written as it stands
        /// and read with String(4096). SasAimAngleRequest and ToggleGeneratorInstanceId are always
        /// written, even though readers below generation 1 and below generation 6 respectively do
        /// not take them.
        /// </summary>
        internal static void WriteControlInput(CheckpointBinary.Writer w, ControlInput value)
        {
            w.Double(value.Rotation); w.Double(value.JointRotation); w.Double(value.SasRotation); w.Double(value.RcsTranslateX);
            w.Double(value.WheelDrive); w.Double(value.RcsTranslateY); w.Double(value.RcsYaw); w.Double(value.SasRcsYaw); w.Bool(value.SasTargetAngularVelocity != null);
            // ThrottleDelta is always present while ThrottleAbsolute is optional, so the reader
            // can tell an absent absolute throttle from an explicit zero.
            if (value.SasTargetAngularVelocity != null) w.Double(value.SasTargetAngularVelocity.Value); w.Double(value.RcsScreenRotation); w.Double(value.ThrottleDelta); w.Bool(value.ThrottleAbsolute != null); if (value.ThrottleAbsolute != null) w.Double(value.ThrottleAbsolute.Value);
            // SasModeRequest is a nullable enum: a presence bool, then its Int, which the reader
            // checks with ReadEnum<SasHoldMode>.
            w.Bool(value.EngineToggle); w.Bool(value.EngineForceOff); w.Bool(value.RcsToggle); w.Bool(value.SasToggle); w.Bool(value.SasModeRequest != null); if (value.SasModeRequest != null) w.Int((int)value.SasModeRequest.Value);
            w.Bool(value.SasAngleOffsetRequest != null); if (value.SasAngleOffsetRequest != null) w.Double(value.SasAngleOffsetRequest.Value); w.Bool(value.SasCalibrationRequest != null); if (value.SasCalibrationRequest != null) w.Double(value.SasCalibrationRequest.Value);
            w.Bool(value.SasAscentAltitudeRequest != null); if (value.SasAscentAltitudeRequest != null) w.Double(value.SasAscentAltitudeRequest.Value); w.String(value.FireSeparatorInstanceId); w.String(value.ActivateLaunchEscapeInstanceId); w.String(value.ActivateFlightTerminationInstanceId); w.String(value.DetonateBombInstanceId);
            // ActivateStageIndex is a nullable Int. ParachuteDeploymentRequest is a nullable enum,
            // decoded through ReadEnum<ParachuteDeployment> only when its presence bool is true.
            w.Bool(value.StageNextSeparator); w.Bool(value.ActivateStageIndex != null); if (value.ActivateStageIndex != null) w.Int(value.ActivateStageIndex.Value); w.Bool(value.AdvanceParachutes); w.Bool(value.DeployParachutes); w.Bool(value.ParachuteDeploymentRequest != null); if (value.ParachuteDeploymentRequest != null) w.Int((int)value.ParachuteDeploymentRequest.Value); w.String(value.ParachuteDeploymentPartId); w.Bool(value.CutAllParachutes);
            w.String(value.AdvanceParachuteInstanceId); w.String(value.DeployParachuteInstanceId); w.String(value.CutParachuteInstanceId); w.String(value.JettisonFairingInstanceId); w.String(value.ToggleDeployableInstanceId); w.String(value.ToggleCabinLightsInstanceId); w.String(value.ToggleCargoBayInstanceId); w.String(value.ToggleEngineInstanceId); w.String(value.ToggleWheelInstanceId); w.String(value.ToggleControlSurfaceInstanceId); w.String(value.ToggleDrillInstanceId); w.String(value.ToggleLaserInstanceId); w.String(value.CrossfeedPartInstanceId); w.Bool(value.CrossfeedOpen);
            // WinchAction is a non-nullable enum, so it is always written as an Int and always
            // validated by ReadEnum<WinchCommand> on read.
            w.String(value.WinchPartInstanceId); w.Int((int)value.WinchAction); w.String(value.DrainBatteryInstanceId); w.String(value.ReactivateBatteryInstanceId); w.String(value.ToggleGrabberInstanceId); w.String(value.ToggleJointInstanceId); w.String(value.JointTargetInstanceId); w.Double(value.JointTargetAngle);
            // HingeSettingKind is always present and validated as HingeSetting. StationCommand is
            // optional and validated only when its presence bool is set.
            w.String(value.HingeSettingPartInstanceId); w.Int((int)value.HingeSettingKind); w.Double(value.HingeSettingValue); w.String(value.UndockPortInstanceId); w.Bool(value.StationCommand != null); if (value.StationCommand != null) w.Int((int)value.StationCommand.Value); w.String(value.EvaExitPartInstanceId); w.String(value.EvaExitCrewMemberId);
            w.Bool(value.BoardRequested); w.Bool(value.BoardAsPassenger); w.Bool(value.JumpRequested); w.Bool(value.PlantFlagRequested); w.String(value.PlantFlagDecalId); w.String(value.RemoveFlagId); w.Bool(value.GrabRockRequested); w.Bool(value.ThrowRockRequested); w.Bool(value.TakeRockRequested); w.String(value.EvaBuildVesselId);
            // FireSidearmPresses is a raw Int count, read back with no range test.
            w.String(value.EvaBuildCommand); w.String(value.ColonyRefuelVesselId); w.String(value.ColonyRefuelPlayerKey); w.Bool(value.ToggleSidearmRequested); w.Bool(value.ToggleClipRequested); w.Int(value.FireSidearmPresses); w.Bool(value.MirrorVesselRequested);
            w.String(value.RenameCrewMemberId); w.String(value.RenameCrewName); w.String(value.CrewSidearmDamageMemberId); w.Bool(value.CrewSidearmDamage); w.String(value.ProgramSignalName); w.Double(value.ProgramSignalValue); w.String(value.ProgramParameterName); w.Double(value.ProgramParameterValue);
            // ProgramPauseRequest is a nullable bool: a presence bool, then the value, which gives
            // three states. SasAimAngleRequest follows as an optional double.
            w.Bool(value.ProgramPauseRequest != null); if (value.ProgramPauseRequest != null) w.Bool(value.ProgramPauseRequest.Value); w.Bool(value.ProgramTakeOverRequested); w.Bool(value.SasAimAngleRequest != null); if (value.SasAimAngleRequest != null) w.Double(value.SasAimAngleRequest.Value);
            // ToggleGeneratorInstanceId is the final field; readers below generation 6 stop before
            // it and leave it null.
            w.String(value.ToggleGeneratorInstanceId);
        }
        /// <summary>
        /// Generation-aware mirror of WriteControlInput. Every member before SasAimAngleRequest is
        /// read for all generations, and only the final two depend on generation.
        /// </summary>
        internal static ControlInput ReadControlInput(ref CheckpointBinary.Reader r, int generation = 7)
        {
            // The SasAimAngleRequest expression parses as (generation >= 1 && r.Bool()) ?
            // ReadFiniteDouble : null, because && binds tighter than ?:. Generation 0 takes no
            // byte, and a false presence bool also yields null.
            var value = new ControlInput
            {
                Rotation = ReadFiniteDouble(ref r), JointRotation = ReadFiniteDouble(ref r), SasRotation = ReadFiniteDouble(ref r), RcsTranslateX = ReadFiniteDouble(ref r),
                WheelDrive = ReadFiniteDouble(ref r), RcsTranslateY = ReadFiniteDouble(ref r), RcsYaw = ReadFiniteDouble(ref r), SasRcsYaw = ReadFiniteDouble(ref r),
                SasTargetAngularVelocity = r.Bool() ? ReadFiniteDouble(ref r) : null, RcsScreenRotation = ReadFiniteDouble(ref r), ThrottleDelta = ReadFiniteDouble(ref r), ThrottleAbsolute = r.Bool() ? ReadFiniteDouble(ref r) : null,
                EngineToggle = r.Bool(), EngineForceOff = r.Bool(), RcsToggle = r.Bool(), SasToggle = r.Bool(), SasModeRequest = r.Bool() ? ReadEnum<SasHoldMode>(ref r) : null,
                SasAngleOffsetRequest = r.Bool() ? ReadFiniteDouble(ref r) : null, SasCalibrationRequest = r.Bool() ? ReadFiniteDouble(ref r) : null, SasAscentAltitudeRequest = r.Bool() ? ReadFiniteDouble(ref r) : null,
                FireSeparatorInstanceId = r.String(4096), ActivateLaunchEscapeInstanceId = r.String(4096), ActivateFlightTerminationInstanceId = r.String(4096),
                DetonateBombInstanceId = r.String(4096),
                StageNextSeparator = r.Bool(), ActivateStageIndex = r.Bool() ? r.Int() : null, AdvanceParachutes = r.Bool(), DeployParachutes = r.Bool(),
                ParachuteDeploymentRequest = r.Bool() ? ReadEnum<ParachuteDeployment>(ref r) : null, ParachuteDeploymentPartId = r.String(4096), CutAllParachutes = r.Bool(),
                AdvanceParachuteInstanceId = r.String(4096), DeployParachuteInstanceId = r.String(4096), CutParachuteInstanceId = r.String(4096),
                JettisonFairingInstanceId = r.String(4096), ToggleDeployableInstanceId = r.String(4096), ToggleCabinLightsInstanceId = r.String(4096),
                ToggleCargoBayInstanceId = r.String(4096), ToggleEngineInstanceId = r.String(4096), ToggleWheelInstanceId = r.String(4096),
                ToggleControlSurfaceInstanceId = r.String(4096), ToggleDrillInstanceId = r.String(4096), ToggleLaserInstanceId = r.String(4096),
                CrossfeedPartInstanceId = r.String(4096), CrossfeedOpen = r.Bool(), WinchPartInstanceId = r.String(4096), WinchAction = ReadEnum<WinchCommand>(ref r),
                DrainBatteryInstanceId = r.String(4096), ReactivateBatteryInstanceId = r.String(4096), ToggleGrabberInstanceId = r.String(4096),
                ToggleJointInstanceId = r.String(4096), JointTargetInstanceId = r.String(4096), JointTargetAngle = ReadFiniteDouble(ref r),
                HingeSettingPartInstanceId = r.String(4096), HingeSettingKind = ReadEnum<HingeSetting>(ref r), HingeSettingValue = ReadFiniteDouble(ref r),
                UndockPortInstanceId = r.String(4096), StationCommand = r.Bool() ? ReadEnum<StationCommand>(ref r) : null, EvaExitPartInstanceId = r.String(4096),
                EvaExitCrewMemberId = r.String(4096), BoardRequested = r.Bool(), BoardAsPassenger = r.Bool(), JumpRequested = r.Bool(), PlantFlagRequested = r.Bool(),
                PlantFlagDecalId = r.String(4096), RemoveFlagId = r.String(4096), GrabRockRequested = r.Bool(), ThrowRockRequested = r.Bool(), TakeRockRequested = r.Bool(),
                EvaBuildVesselId = r.String(4096), EvaBuildCommand = r.String(4096), ColonyRefuelVesselId = r.String(4096), ColonyRefuelPlayerKey = r.String(4096),
                ToggleSidearmRequested = r.Bool(), ToggleClipRequested = r.Bool(), FireSidearmPresses = r.Int(), MirrorVesselRequested = r.Bool(),
                RenameCrewMemberId = r.String(4096), RenameCrewName = r.String(4096), CrewSidearmDamageMemberId = r.String(4096), CrewSidearmDamage = r.Bool(),
                ProgramSignalName = r.String(4096), ProgramSignalValue = ReadFiniteDouble(ref r), ProgramParameterName = r.String(4096), ProgramParameterValue = ReadFiniteDouble(ref r),
                ProgramPauseRequest = r.Bool() ? r.Bool() : null, ProgramTakeOverRequested = r.Bool(),
                SasAimAngleRequest = generation >= 1 && r.Bool() ? ReadFiniteDouble(ref r) : null, ToggleGeneratorInstanceId = generation >= 6 ? r.String(4096) : null,
            };
            return value;
        }
        /// <summary>
        /// Each ReadList helper reads a count through r.Count with its own per-type argument,
        /// allocates an array of exactly that length and fills it with the matching Read method, in
        /// stored order. A zero count yields an empty array and consumes no element bytes.
        /// </summary>
        private static AltitudeAccelRule[] ReadListAltitudeAccelRule(ref CheckpointBinary.Reader r) { var items = new AltitudeAccelRule[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadAltitudeAccelRule(ref r); return items; }
        private static BlueprintFrame[] ReadListBlueprintFrame(ref CheckpointBinary.Reader r) { var items = new BlueprintFrame[r.Count(28)]; for (int i = 0; i < items.Length; i++) items[i] = ReadBlueprintFrame(ref r); return items; }
        /// <summary>
        /// The decal list passes generation on to ReadDecal, since decals before generation 3 have
        /// Int coordinates and before generation 5 have no GroupId.
        /// </summary>
        private static Decal[] ReadListDecal(ref CheckpointBinary.Reader r, int generation) { var items = new Decal[r.Count(132)]; for (int i = 0; i < items.Length; i++) items[i] = ReadDecal(ref r, generation); return items; }
        private static DockBond[] ReadListDockBond(ref CheckpointBinary.Reader r) { var items = new DockBond[r.Count(36)]; for (int i = 0; i < items.Length; i++) items[i] = ReadDockBond(ref r); return items; }
        private static DynamicPressureAccelRule[] ReadListDynamicPressureAccelRule(ref CheckpointBinary.Reader r) { var items = new DynamicPressureAccelRule[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadDynamicPressureAccelRule(ref r); return items; }
        /// <summary>
        /// The part list forwards generation to each ReadGridPart, which in turn forwards it to
        /// that part's decal list.
        /// </summary>
        private static GridPart[] ReadListGridPart(ref CheckpointBinary.Reader r, int generation) { var items = new GridPart[r.Count(261)]; for (int i = 0; i < items.Length; i++) items[i] = ReadGridPart(ref r, generation); return items; }
        private static LandingSpeedRule[] ReadListLandingSpeedRule(ref CheckpointBinary.Reader r) { var items = new LandingSpeedRule[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadLandingSpeedRule(ref r); return items; }
        private static LandingTauRule[] ReadListLandingTauRule(ref CheckpointBinary.Reader r) { var items = new LandingTauRule[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadLandingTauRule(ref r); return items; }
        private static LowAltitudeSpeedRule[] ReadListLowAltitudeSpeedRule(ref CheckpointBinary.Reader r) { var items = new LowAltitudeSpeedRule[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadLowAltitudeSpeedRule(ref r); return items; }
        private static PackedSpare[] ReadListPackedSpare(ref CheckpointBinary.Reader r) { var items = new PackedSpare[r.Count(32)]; for (int i = 0; i < items.Length; i++) items[i] = ReadPackedSpare(ref r); return items; }
        /// <summary>
        /// Forwards generation so each PartDecal knows whether its four coordinates are Int or
        /// Long.
        /// </summary>
        private static PartDecal[] ReadListPartDecal(ref CheckpointBinary.Reader r, int generation) { var items = new PartDecal[r.Count(105)]; for (int i = 0; i < items.Length; i++) items[i] = ReadPartDecal(ref r, generation); return items; }
        private static PitchPoint[] ReadListPitchPoint(ref CheckpointBinary.Reader r) { var items = new PitchPoint[r.Count(16)]; for (int i = 0; i < items.Length; i++) items[i] = ReadPitchPoint(ref r); return items; }
        private static StageSpec[] ReadListStageSpec(ref CheckpointBinary.Reader r) { var items = new StageSpec[r.Count(17)]; for (int i = 0; i < items.Length; i++) items[i] = ReadStageSpec(ref r); return items; }
        private static WarpRule[] ReadListWarpRule(ref CheckpointBinary.Reader r) { var items = new WarpRule[r.Count(12)]; for (int i = 0; i < items.Length; i++) items[i] = ReadWarpRule(ref r); return items; }
        /// <summary>
        /// Elements go through ReadFiniteDouble, so a single non-finite corner offset fails the
        /// whole read.
        /// </summary>
        private static double[] ReadListdouble(ref CheckpointBinary.Reader r) { var items = new double[r.Count(8)]; for (int i = 0; i < items.Length; i++) items[i] = ReadFiniteDouble(ref r); return items; }
        /// <summary>
        /// Elements use RequiredString, matching writers that substitute "" for null entries. This
        /// helper serves PartIds, both stage id sets and Decal.TargetPartInstanceIds.
        /// </summary>
        private static string[] ReadListstring(ref CheckpointBinary.Reader r) { var items = new string[r.Count(4)]; for (int i = 0; i < items.Length; i++) items[i] = r.RequiredString(); return items; }
        /// <summary>
        /// Builds the stage action map with the same ordinal comparer the writer sorted keys by. n
        /// pre-sizes the dictionary, and each entry is a RequiredString key followed by a
        /// ReadEnum&lt;StagedAction&gt;.
        /// </summary>
        private static IReadOnlyDictionary<string, StagedAction> ReadStageActions(ref CheckpointBinary.Reader r)
        {
            int n = r.Count(8); var actions = new Dictionary<string, StagedAction>(n, StringComparer.Ordinal);
            // A repeated key makes Dictionary.Add throw ArgumentException rather than
            // InvalidDataException, which callers catching only the latter would not handle.
            for (int i = 0; i < n; i++) actions.Add(r.RequiredString(), ReadEnum<StagedAction>(ref r));
            return actions;
        }
    }
}
