/*
 * Turns authored simulation content (mission objectives, part specs, structures, terrain and star
 * dimming) into a fixed sequence of primitive writes on a ContentHashWriter, so identical content
 * feeds identical input to the hash. Writers whose value may be null first write a presence flag
 * and stop when it is false. Past that check, each writer wraps its output in Enter and Leave and
 * starts with the type's name, so two types with the same field layout do not feed the same
 * sequence. Lists go out as -1 when null, or as a count followed by each element in order.
 * Nullable values go out as a HasValue flag, followed by the value only when present, and enums as
 * their number widened to a long. Nested values go to the sibling writers of this partial class,
 * and WriteStateObjective picks a writer by the runtime type of the objective.
 */
namespace GarleZa.Net.Authority;

using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Training;

internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// The order of writes is part of the fingerprint. Swapping two writes or adding a field
    /// changes the result for every non-null objective of this type, while a property that is not
    /// written here never affects it. A null objective contributes only Bool(false), with no Enter
    /// or Leave pair.
    /// </summary>
    internal static void WriteRecoverThisFlightObjective(ContentHashWriter w, GarleZa.Core.Missions.RecoverThisFlightObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.RecoverThisFlightObjective));
        w.String(value.Id);
        w.String(value.BodyId);
        w.Bool(value.RequireWater);
        w.Bool(value.RequireDeployedParachute);
        w.Bool(value.RequireLivingCrew);
        w.String(value.RequiredCrewLandingBodyId);
        w.Bool(value.RequireLand);
        w.Double(value.PolarExclusionRadians);
        w.Bool(value.ForbidDesert);
        w.Leave();
    }

    internal static void WriteRefuelTankObjective(ContentHashWriter w, GarleZa.Core.Missions.RefuelTankObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.RefuelTankObjective));
        w.String(value.Id);
        w.String(value.TankInstanceId);
        // A null TankInstanceIds writes -1 where the count would go, so a null list and an empty
        // list (count 0) feed different values. Both the single TankInstanceId and the list are
        // written, so changing either one changes the fingerprint.
        if (value.TankInstanceIds is null) w.Int(-1);
        else
        {
            w.Count(value.TankInstanceIds.Count);
            for (int i = 0; i < value.TankInstanceIds.Count; i++) w.String(value.TankInstanceIds[i]);
        }
        w.String(value.TankName);
        w.Double(value.MinimumFillFraction);
        w.Leave();
    }

    internal static void WriteResourceRegionPlan(ContentHashWriter w, GarleZa.Core.Colony.ResourceRegionPlan value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Colony.ResourceRegionPlan));
        // The enum is cast to int and then widened to long, so the hash depends on the member's
        // numeric value. Renaming a member keeps the fingerprint the same; renumbering it changes
        // the fingerprint.
        w.Long((int)value.Mode);
        // For example, Count null writes only false, while Count 3 writes true and then 3. Without
        // the flag, a missing count would run straight into the list count written next.
        w.Bool(value.Count.HasValue);
        if (value.Count.HasValue) w.Int(value.Count.Value);
        if (value.List is null) w.Int(-1);
        else
        {
            w.Count(value.List.Count);
            // Each region is framed by WriteAuthoredResourceRegion, and the count written just
            // before fixes how many of those frames belong to this plan.
            for (int i = 0; i < value.List.Count; i++) WriteAuthoredResourceRegion(w, value.List[i]);
        }
        w.Leave();
    }

    internal static void WriteRopeSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.RopeSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.RopeSpec));
        // Each of the three optional forces gets its own flag. For example, stiffness 500 with no
        // damping and no break force writes true, 500, false, false. An unset value and an
        // explicit 0 therefore hash differently.
        w.Bool(value.StiffnessNewtonsPerMetre.HasValue);
        if (value.StiffnessNewtonsPerMetre.HasValue) w.Double(value.StiffnessNewtonsPerMetre.Value);
        w.Bool(value.DampingNewtonsPerMetrePerSec.HasValue);
        if (value.DampingNewtonsPerMetrePerSec.HasValue) w.Double(value.DampingNewtonsPerMetrePerSec.Value);
        w.Bool(value.BreakForceNewtons.HasValue);
        if (value.BreakForceNewtons.HasValue) w.Double(value.BreakForceNewtons.Value);
        w.Leave();
    }

    internal static void WriteSailSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SailSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SailSpec));
        w.Double(value.ThrustAt1Au);
        w.Double(value.TearPressurePa);
        w.Leave();
    }

    internal static void WriteSasModeObjective(ContentHashWriter w, GarleZa.Core.Missions.SasModeObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.SasModeObjective));
        w.String(value.Id);
        w.Long((int)value.Mode);
        w.Bool(value.RequireAlignment);
        w.Double(value.MaxAngleErrorRad);
        w.Leave();
    }

    internal static void WriteSeparationDistanceObjective(ContentHashWriter w, GarleZa.Core.Missions.SeparationDistanceObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.SeparationDistanceObjective));
        w.String(value.Id);
        w.String(value.OtherPartInstanceId);
        w.Double(value.DistanceMetres);
        w.Leave();
    }

    internal static void WriteSeparatorSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SeparatorSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SeparatorSpec));
        // The sleeve texture strings and flags are hashed alongside Force, so editing any of them
        // changes the fingerprint.
        w.Double(value.Force);
        w.String(value.SleeveTexture);
        w.String(value.SleeveCapTexture);
        w.String(value.SleeveCapShortTexture);
        w.String(value.SleeveTextureWhite);
        w.String(value.SleeveCapTextureWhite);
        w.String(value.SleeveCapShortTextureWhite);
        w.Bool(value.SleeveStretch);
        w.Bool(value.SleeveOpen);
        w.Leave();
    }

    internal static void WriteSolarSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SolarSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SolarSpec));
        w.Double(value.GenerationKw);
        w.Leave();
    }

    internal static void WriteSolidThrustCurve(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SolidThrustCurve value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SolidThrustCurve));
        // Points are written in list order, so reordering curve points changes the fingerprint
        // even when they describe the same curve.
        if (value.Points is null) w.Int(-1);
        else
        {
            w.Count(value.Points.Count);
            for (int i = 0; i < value.Points.Count; i++) WriteThrustCurvePoint(w, value.Points[i]);
        }
        w.Leave();
    }

    internal static void WriteStarDimmingDef(ContentHashWriter w, GarleZa.Core.Bodies.StarDimmingDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.StarDimmingDef));
        w.Double(value.CycleSeconds);
        w.Double(value.PhaseSeconds);
        // Dips are hashed in list order after the cycle and phase, so reordering dips changes the
        // result.
        if (value.Dips is null) w.Int(-1);
        else
        {
            w.Count(value.Dips.Count);
            for (int i = 0; i < value.Dips.Count; i++) WriteStarDip(w, value.Dips[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// No presence flag is written and value is read directly, so callers must not pass a null dip.
    /// Each element's output starts straight at Enter.
    /// </summary>
    internal static void WriteStarDip(ContentHashWriter w, GarleZa.Core.Bodies.StarDip value)
    {
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.StarDip));
        w.Double(value.AtSeconds);
        w.Double(value.Depth);
        w.Double(value.IngressSeconds);
        w.Double(value.EgressSeconds);
        w.Leave();
    }

    internal static void WriteStateObjective(ContentHashWriter w, GarleZa.Core.Missions.StateObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        // This Enter opens an outer frame. The chosen concrete writer then writes its own presence
        // flag (true) and its own framed type name inside it. An objective hashed through this
        // method therefore feeds a longer sequence than the same objective passed straight to its
        // concrete writer.
        w.Enter();
        // Cases are tested from top to bottom and the first matching type pattern wins. A subtype
        // must therefore sit above any base type also listed here, or its case is never reached.
        switch (value)
        {
            case GarleZa.Core.Missions.AchieveOrbitObjective concrete:
                WriteAchieveOrbitObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.AllCrewClearOfCraftObjective concrete:
                WriteAllCrewClearOfCraftObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.DeployLandingLegsObjective concrete:
                WriteDeployLandingLegsObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.EngineStateObjective concrete:
                WriteEngineStateObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.EnterSoiObjective concrete:
                WriteEnterSoiObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.ExitAtmosphereObjective concrete:
                WriteExitAtmosphereObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.ExitSoiCourseObjective concrete:
                WriteExitSoiCourseObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.FlagPlanterRecoveredOnBodyObjective concrete:
                WriteFlagPlanterRecoveredOnBodyObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.FullyDeployParachuteObjective concrete:
                WriteFullyDeployParachuteObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.GuidanceStepCompletedObjective concrete:
                WriteGuidanceStepCompletedObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.LandOnBodyObjective concrete:
                WriteLandOnBodyObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.LandUncrewedProbeOnBodyObjective concrete:
                WriteLandUncrewedProbeOnBodyObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.NavTargetBodyObjective concrete:
                WriteNavTargetBodyObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.NavTargetVesselObjective concrete:
                WriteNavTargetVesselObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.OceanReentryCourseObjective concrete:
                WriteOceanReentryCourseObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.PlantFlagObjective concrete:
                WritePlantFlagObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.PowerRestoredObjective concrete:
                WritePowerRestoredObjective(w, concrete);
                break;
            case GarleZa.Core.Career.ProgramStateObjective concrete:
                WriteProgramStateObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.ProgressObjective concrete:
                WriteProgressObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.ReachAltitudeObjective concrete:
                WriteReachAltitudeObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.RecoverThisFlightObjective concrete:
                WriteRecoverThisFlightObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.RefuelTankObjective concrete:
                WriteRefuelTankObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.SasModeObjective concrete:
                WriteSasModeObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.SeparationDistanceObjective concrete:
                WriteSeparationDistanceObjective(w, concrete);
                break;
            case GarleZa.Core.Missions.SurfaceInterceptCourseObjective concrete:
                WriteSurfaceInterceptCourseObjective(w, concrete);
                break;
            case GarleZa.Core.Training.TrainingMilestoneObjective concrete:
                WriteTrainingMilestoneObjective(w, concrete);
                break;
            default:
                // A type with no case throws after the presence flag and Enter have already been
                // written, leaving the writer with an open frame. Content holding such an
                // objective cannot be fingerprinted until a case and a writer are added.
                throw new ArgumentException("Unsupported authored definition type.");
        }
        w.Leave();
    }

    internal static void WriteStorageSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.StorageSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.StorageSpec));
        w.Int(value.Slots);
        w.Double(value.MaxMassKg);
        w.Leave();
    }

    internal static void WriteStructureColliderPolygon(ContentHashWriter w, GarleZa.Core.Bodies.Structures.StructureColliderPolygon value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.Structures.StructureColliderPolygon));
        // A null Points list writes -1 and an empty one writes count 0. Vertices are hashed in
        // order, so starting the same polygon at a different vertex changes the fingerprint.
        if (value.Points is null) w.Int(-1);
        else
        {
            w.Count(value.Points.Count);
            for (int i = 0; i < value.Points.Count; i++) WriteVec2D(w, value.Points[i]);
        }
        w.Leave();
    }

    internal static void WriteStructureColliderSpec(ContentHashWriter w, GarleZa.Core.Bodies.Structures.StructureColliderSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.Structures.StructureColliderSpec));
        if (value.Polygons is null) w.Int(-1);
        else
        {
            w.Count(value.Polygons.Count);
            // Each polygon writes its own presence flag, so a null entry in Polygons still fills
            // one counted slot with a single false.
            for (int i = 0; i < value.Polygons.Count; i++) WriteStructureColliderPolygon(w, value.Polygons[i]);
        }
        w.Leave();
    }

    /// <summary>
    /// Map and spawn settings such as IsSpawnPad, ShowOnMap, GroundStation and MapGroup are hashed
    /// alongside placement and geometry, so a change to any of them changes the fingerprint.
    /// </summary>
    internal static void WriteStructureDef(ContentHashWriter w, GarleZa.Core.Bodies.Structures.StructureDef value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.Structures.StructureDef));
        w.String(value.Id);
        w.String(value.Name);
        w.String(value.BodyId);
        w.Double(value.Angle);
        w.Double(value.TerrainOffsetMetres);
        w.Double(value.TiltRad);
        w.Double(value.DeckHeightMetres);
        w.Double(value.Width);
        w.Bool(value.IsSpawnPad);
        w.Bool(value.ShowOnMap);
        w.Bool(value.GroundStation);
        w.String(value.MapGroup);
        w.Long((int)value.MapImportance);
        w.String(value.PresetId);
        if (value.Pieces is null) w.Int(-1);
        else
        {
            w.Count(value.Pieces.Count);
            // Pieces are hashed in list order, so reordering pieces changes the structure's
            // fingerprint.
            for (int i = 0; i < value.Pieces.Count; i++) WriteStructurePieceSpec(w, value.Pieces[i]);
        }
        w.Leave();
    }

    internal static void WriteStructurePieceSpec(ContentHashWriter w, GarleZa.Core.Bodies.Structures.StructurePieceSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.Structures.StructurePieceSpec));
        w.String(value.Id);
        w.String(value.Texture);
        // Rect is written with no presence flag, while the optional Collision rect is preceded by
        // a HasValue flag. Both rects use the same framing, so that flag is what tells the two
        // apart in the stream.
        WriteStructureRect(w, value.Rect);
        w.Int(value.ZIndex);
        w.Bool(value.Collision.HasValue);
        if (value.Collision.HasValue) WriteStructureRect(w, value.Collision.Value);
        // Collider goes through a writer with its own null flag, so a piece without a collider
        // adds a single false here.
        WriteStructureColliderSpec(w, value.Collider);
        w.Double(value.YOffset);
        w.Leave();
    }

    /// <summary>
    /// No presence flag is written. The four doubles go in X, Y, W, H order inside the frame.
    /// </summary>
    internal static void WriteStructureRect(ContentHashWriter w, GarleZa.Core.Bodies.Structures.StructureRect value)
    {
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.Structures.StructureRect));
        w.Double(value.X);
        w.Double(value.Y);
        w.Double(value.W);
        w.Double(value.H);
        w.Leave();
    }

    internal static void WriteSubBodyAnchorSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SubBodyAnchorSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SubBodyAnchorSpec));
        // Both mount points are framed Vec2D values written parent side first, so swapping the two
        // values changes the fingerprint.
        WriteVec2D(w, value.ParentMountPartLocal);
        WriteVec2D(w, value.ChildMountSubLocal);
        w.Double(value.MaxLength);
        w.Leave();
    }

    internal static void WriteSubBodySpawnSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.SubBodySpawnSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.SubBodySpawnSpec));
        w.Double(value.BodyMass);
        w.Double(value.BodyMomentOfInertia);
        WriteVec2D(w, value.SpawnOffsetPartLocal);
        // Anchors are counted and then written in order, and each anchor carries its own presence
        // flag.
        if (value.Anchors is null) w.Int(-1);
        else
        {
            w.Count(value.Anchors.Count);
            for (int i = 0; i < value.Anchors.Count; i++) WriteSubBodyAnchorSpec(w, value.Anchors[i]);
        }
        w.Double(value.AngularDamping);
        w.String(value.TagPrefix);
        w.Double(value.DragArea);
        w.Double(value.DragCoefficient);
        w.Double(value.MinDeploySpeed);
        w.Double(value.MaxDeploySpeed);
        w.Bool(value.RequiresAtmosphere);
        w.Leave();
    }

    internal static void WriteSurfaceCruiseRightObjective(ContentHashWriter w, GarleZa.Core.Missions.SurfaceCruiseRightObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.SurfaceCruiseRightObjective));
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);
        w.Bool(value.RequireWheels);
        w.Bool(value.RequireWater);
        w.Double(value.MaxAltitudeMetres);
        // The speed bounds are written min then max as given, without sorting, so swapping the two
        // values in content changes the fingerprint.
        w.Double(value.MinSpeed);
        w.Double(value.MaxSpeed);
        w.Leave();
    }

    internal static void WriteSurfaceInterceptCourseObjective(ContentHashWriter w, GarleZa.Core.Missions.SurfaceInterceptCourseObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.SurfaceInterceptCourseObjective));
        w.String(value.Id);
        w.String(value.BodyId);
        w.Bool(value.AllowLandedCompletion);
        w.Leave();
    }

    internal static void WriteSurviveAftermathObjective(ContentHashWriter w, GarleZa.Core.Missions.SurviveAftermathObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.SurviveAftermathObjective));
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.Leave();
    }

    internal static void WriteTankSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.TankSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.TankSpec));
        w.Double(value.Capacity);
        // CustomFuel and FuelTag are written whatever FuelType holds, so each of them changes the
        // fingerprint on its own.
        w.Long((int)value.FuelType);
        w.String(value.CustomFuel);
        w.String(value.FuelTag);
        w.Bool(value.AutoTaper);
        w.Leave();
    }

    internal static void WriteTelescopeSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.TelescopeSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.TelescopeSpec));
        w.Double(value.RangeLightYears);
        w.Double(value.AttemptSeconds);
        w.Double(value.PowerDrawKw);
        w.Leave();
    }

    /// <summary>
    /// Caves come from TerrainDef.Caves and carry no presence flag. Shape, Entrance and
    /// MapImportance are written as numbers. Seed is hashed, so a reseeded cave differs even with
    /// identical dimensions.
    /// </summary>
    internal static void WriteTerrainCaveDef(ContentHashWriter w, GarleZa.Core.Bodies.TerrainCaveDef value)
    {
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.TerrainCaveDef));
        w.Long((int)value.Shape);
        w.Double(value.AngleRad);
        w.Double(value.LengthMetres);
        w.Double(value.HeightMetres);
        w.Double(value.DepthMetres);
        w.Long((int)value.Entrance);
        w.Double(value.EntranceWidthMetres);
        w.Int(value.Seed);
        w.String(value.Name);
        w.Bool(value.ShowOnMap);
        w.Long((int)value.MapImportance);
        w.Leave();
    }

    /// <summary>
    /// Terrain definitions are written with no presence flag, so value must be non-null.
    /// SamplesFile is hashed as its string only, because this method reads no file. Only the
    /// HeightSamplesMetres list puts sample values into the fingerprint.
    /// </summary>
    internal static void WriteTerrainDef(ContentHashWriter w, GarleZa.Core.Bodies.TerrainDef value)
    {
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.TerrainDef));
        w.String(value.Kind);
        w.Double(value.AmplitudeFraction);
        // The minimum height follows the flag pattern: unset writes false, and 0 writes true, 0.
        w.Bool(value.MinimumHeightMetres.HasValue);
        if (value.MinimumHeightMetres.HasValue) w.Double(value.MinimumHeightMetres.Value);
        w.Int(value.BaseFrequency);
        w.Int(value.Octaves);
        w.Double(value.Persistence);
        w.Int(value.Seed);
        w.Double(value.Lacunarity);
        w.Double(value.RidgeFactor);
        w.Double(value.Sharpness);
        w.Double(value.WarpStrength);
        w.String(value.SamplesFile);
        // Each height sample is written in order after its count. A 1,000-sample profile adds
        // 1,000 doubles to the stream.
        if (value.HeightSamplesMetres is null) w.Int(-1);
        else
        {
            w.Count(value.HeightSamplesMetres.Count);
            for (int i = 0; i < value.HeightSamplesMetres.Count; i++) w.Double(value.HeightSamplesMetres[i]);
        }
        w.Double(value.DetailAmplitude);
        w.Int(value.DetailOctaves);
        w.Double(value.DetailPersistence);
        if (value.FreeTracks is null) w.Int(-1);
        else
        {
            w.Count(value.FreeTracks.Count);
            for (int i = 0; i < value.FreeTracks.Count; i++) WriteFreeTrackDef(w, value.FreeTracks[i]);
        }
        // The material mask is written only when present. Its flag keeps an absent mask from
        // running into the layer count that follows.
        w.Bool(value.MaterialMask.HasValue);
        if (value.MaterialMask.HasValue) WriteMaterialMaskDef(w, value.MaterialMask.Value);
        // Layers, Features and Caves follow the same null-or-count pattern in this fixed order.
        // Moving one block ahead of another changes every terrain fingerprint.
        if (value.Layers is null) w.Int(-1);
        else
        {
            w.Count(value.Layers.Count);
            for (int i = 0; i < value.Layers.Count; i++) WriteTerrainLayerDef(w, value.Layers[i]);
        }
        if (value.Features is null) w.Int(-1);
        else
        {
            w.Count(value.Features.Count);
            for (int i = 0; i < value.Features.Count; i++) WriteTerrainFeatureDef(w, value.Features[i]);
        }
        if (value.Caves is null) w.Int(-1);
        else
        {
            w.Count(value.Caves.Count);
            for (int i = 0; i < value.Caves.Count; i++) WriteTerrainCaveDef(w, value.Caves[i]);
        }
        w.Leave();
    }

    internal static void WriteTerrainFeatureDef(ContentHashWriter w, GarleZa.Core.Bodies.TerrainFeatureDef value)
    {
        // Features are framed individually with no presence flag. The three enums and the two size
        // values are written in declaration order.
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.TerrainFeatureDef));
        w.Long((int)value.Shape);
        w.Double(value.AngleRad);
        w.Double(value.WidthMetres);
        w.Double(value.HeightMetres);
        w.String(value.Name);
        w.Bool(value.ShowOnMap);
        w.Long((int)value.MapImportance);
        w.Leave();
    }

    internal static void WriteTerrainLayerDef(ContentHashWriter w, GarleZa.Core.Bodies.TerrainLayerDef value)
    {
        // Enabled is hashed, so disabling a layer changes the fingerprint even when its other
        // fields stay the same.
        w.Enter();
        w.String(nameof(GarleZa.Core.Bodies.TerrainLayerDef));
        w.Long((int)value.Shape);
        w.Int(value.Repetitions);
        w.Double(value.HeightMetres);
        w.Int(value.Seed);
        w.Double(value.Detail);
        w.Int(value.MaskLayer);
        w.Bool(value.MaskInverted);
        w.Bool(value.Enabled);
        w.Leave();
    }

    internal static void WriteThrustCurvePoint(ContentHashWriter w, GarleZa.Core.Rocket.Parts.ThrustCurvePoint value)
    {
        // Each curve point is framed on its own and written BurnedFraction first, then Multiplier.
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.ThrustCurvePoint));
        w.Double(value.BurnedFraction);
        w.Double(value.Multiplier);
        w.Leave();
    }

    internal static void WriteTrainingMilestoneObjective(ContentHashWriter w, GarleZa.Core.Training.TrainingMilestoneObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Training.TrainingMilestoneObjective));
        w.String(value.Id);
        // Kind is hashed by its numeric value, like the other enums in this class.
        w.Long((int)value.Kind);
        w.String(value.Label);
        w.String(value.TargetId);
        w.Double(value.Threshold);
        w.Leave();
    }

    /// <summary>
    /// Apart from the type name, only Id is hashed, so two undock objectives differ in fingerprint
    /// only by Id.
    /// </summary>
    internal static void WriteUndockObjective(ContentHashWriter w, GarleZa.Core.Missions.UndockObjective value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Missions.UndockObjective));
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// Vec2D gets the same Enter, type name and Leave framing as the larger types but writes no
    /// presence flag. Each point in a polygon or anchor therefore adds a full frame, not just two
    /// doubles.
    /// </summary>
    internal static void WriteVec2D(ContentHashWriter w, GarleZa.Core.Maths.Vec2D value)
    {
        w.Enter();
        w.String(nameof(GarleZa.Core.Maths.Vec2D));
        w.Double(value.X);
        w.Double(value.Y);
        w.Leave();
    }

    internal static void WriteWarehouseSpec(ContentHashWriter w, GarleZa.Core.Rocket.Parts.WarehouseSpec value)
    {
        w.Bool(value is not null);
        if (value is null) return;
        w.Enter();
        w.String(nameof(GarleZa.Core.Rocket.Parts.WarehouseSpec));
        // The stored resource is written as its enum number before the capacity.
        w.Long((int)value.Resource);
        w.Double(value.CapacityKg);
        w.Leave();
    }
}
