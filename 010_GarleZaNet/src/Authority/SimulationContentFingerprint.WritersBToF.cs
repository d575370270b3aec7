/*
 * Turns authored simulation content (star and surface looks, part specs, deployable animations,
 * engines and mission objectives) into a fixed, ordered stream of primitive writes on a
 * ContentHashWriter, so the same content always produces the same writer input. Each writer that
 * takes a nullable reference first writes a presence Bool and stops on null. Otherwise it brackets
 * the record with Enter and Leave, writes the type name as a string tag, and then writes every
 * field in a fixed order, calling the matching Write method for nested records. Lists are written
 * as -1 when null, or as a count followed by each element. Nullable fields write a HasValue flag
 * before any value. WriteEventObjective picks the concrete objective writer from the runtime type.
 */
using System;
using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Net.Authority;

internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// For a non-null look, writes the tag, Enabled and Stage, then each optional tuning value as a
    /// HasValue flag followed by the value only when it is set, and Dimming last. For example,
    /// Color = null and LimbDarkening = 0.6 write Bool(false), then Bool(true), Double(0.6).
    /// Without the flags, an unset field would shift every later value into its slot, and two
    /// different looks could write the same sequence.
    /// </summary>
    internal static void WriteBodyStarLook(ContentHashWriter w, BodyStarLook? value)
    {
        // The flag comes before the null check, so null writes false and non-null writes true.
        // Null and non-null values therefore always differ in their first written value.
        w.Bool(value is not null);
        if (value is null)
        {
            // The return happens before Enter, so a null value never opens a bracket that would
            // need a matching Leave.
            return;
        }

        // Every non-null record sits between Enter and Leave, with its type name written right
        // after Enter. Two record types with identical field layouts therefore still produce
        // different streams.
        w.Enter();
        w.String("BodyStarLook");
        w.Bool(value.Enabled);
        w.String(value.Stage);
        // The colour fields (Color, ChromosphereColor and CoronaColor) are written as UInt. Seed
        // uses Int, and the other tuning values use Double.
        w.Bool(value.Color.HasValue);
        if (value.Color.HasValue)
        {
            w.UInt(value.Color.Value);
        }

        w.Bool(value.LimbDarkening.HasValue);
        if (value.LimbDarkening.HasValue)
        {
            w.Double(value.LimbDarkening.Value);
        }

        w.Bool(value.Granulation.HasValue);
        if (value.Granulation.HasValue)
        {
            w.Double(value.Granulation.Value);
        }

        w.Bool(value.CellSize.HasValue);
        if (value.CellSize.HasValue)
        {
            w.Double(value.CellSize.Value);
        }

        w.Bool(value.Spots.HasValue);
        if (value.Spots.HasValue)
        {
            w.Double(value.Spots.Value);
        }

        w.Bool(value.Activity.HasValue);
        if (value.Activity.HasValue)
        {
            w.Double(value.Activity.Value);
        }

        w.Bool(value.Chromosphere.HasValue);
        if (value.Chromosphere.HasValue)
        {
            w.Double(value.Chromosphere.Value);
        }

        w.Bool(value.ChromosphereColor.HasValue);
        if (value.ChromosphereColor.HasValue)
        {
            w.UInt(value.ChromosphereColor.Value);
        }

        w.Bool(value.CoronaColor.HasValue);
        if (value.CoronaColor.HasValue)
        {
            w.UInt(value.CoronaColor.Value);
        }

        w.Bool(value.CoronaBrightness.HasValue);
        if (value.CoronaBrightness.HasValue)
        {
            w.Double(value.CoronaBrightness.Value);
        }

        w.Bool(value.CoronaReach.HasValue);
        if (value.CoronaReach.HasValue)
        {
            w.Double(value.CoronaReach.Value);
        }

        w.Bool(value.Streamers.HasValue);
        if (value.Streamers.HasValue)
        {
            w.Double(value.Streamers.Value);
        }

        w.Bool(value.Glow.HasValue);
        if (value.Glow.HasValue)
        {
            w.Double(value.Glow.Value);
        }

        w.Bool(value.Envelope.HasValue);
        if (value.Envelope.HasValue)
        {
            w.Double(value.Envelope.Value);
        }

        w.Bool(value.Irregularity.HasValue);
        if (value.Irregularity.HasValue)
        {
            w.Double(value.Irregularity.Value);
        }

        w.Bool(value.Beams.HasValue);
        if (value.Beams.HasValue)
        {
            w.Double(value.Beams.Value);
        }

        w.Bool(value.BeamSpin.HasValue);
        if (value.BeamSpin.HasValue)
        {
            w.Double(value.BeamSpin.Value);
        }

        w.Bool(value.BeamWidth.HasValue);
        if (value.BeamWidth.HasValue)
        {
            w.Double(value.BeamWidth.Value);
        }

        w.Bool(value.Jets.HasValue);
        if (value.Jets.HasValue)
        {
            w.Double(value.Jets.Value);
        }

        w.Bool(value.JetAngleDegrees.HasValue);
        if (value.JetAngleDegrees.HasValue)
        {
            w.Double(value.JetAngleDegrees.Value);
        }

        w.Bool(value.Speed.HasValue);
        if (value.Speed.HasValue)
        {
            w.Double(value.Speed.Value);
        }

        w.Bool(value.Seed.HasValue);
        if (value.Seed.HasValue)
        {
            w.Int(value.Seed.Value);
        }

        w.Bool(value.GravityDarkening.HasValue);
        if (value.GravityDarkening.HasValue)
        {
            w.Double(value.GravityDarkening.Value);
        }

        w.Bool(value.Veil.HasValue);
        if (value.Veil.HasValue)
        {
            w.Double(value.Veil.Value);
        }

        w.Bool(value.Nebula.HasValue);
        if (value.Nebula.HasValue)
        {
            w.Double(value.Nebula.Value);
        }

        w.Bool(value.ProminenceSize.HasValue);
        if (value.ProminenceSize.HasValue)
        {
            w.Double(value.ProminenceSize.Value);
        }

        // Dimming is written last and inside this record's Enter/Leave. Moving the call, or
        // reordering any field above, changes the fingerprint of every star look.
        WriteStarDimmingDef(w, value.Dimming);
        w.Leave();
    }

    /// <summary>
    /// Writes Plumes and then Scatter. Each list is written as Int(-1) when null, or as its count
    /// followed by every element in index order. A null list and an empty one (count 0) are
    /// therefore told apart, and reordering elements changes the result.
    /// </summary>
    internal static void WriteBodySurfacePlumes(ContentHashWriter w, BodySurfacePlumes? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodySurfacePlumes");
        if (value.Plumes is null)
        {
            // -1 marks a null list. A list count is never negative, so this marker cannot be
            // mistaken for a real count.
            w.Int(-1);
        }
        else
        {
            w.Count(value.Plumes.Count);
            // Elements are visited by index. The list's order, not just its contents, is part of
            // what gets hashed.
            for (var e = 0; e < value.Plumes.Count; e++)
            {
                WritePlumeSpec(w, value.Plumes[e]);
            }
        }

        if (value.Scatter is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Scatter.Count);
            for (var e = 0; e < value.Scatter.Count; e++)
            {
                WritePlumeScatter(w, value.Scatter[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// Every field is unconditional, so no field here can be absent. Alpha is written with Float
    /// while the other numbers use Double, so it is hashed at float precision.
    /// </summary>
    internal static void WriteBodySurfaceTexture(ContentHashWriter w, BodySurfaceTexture? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodySurfaceTexture");
        w.String(value.Style);
        w.Double(value.DepthMetres);
        w.Double(value.TileWidthMetres);
        w.Double(value.MinCameraZoom);
        w.UInt(value.BaseColor);
        w.Float(value.Alpha);
        w.Leave();
    }

    /// <summary>
    /// A non-null environment with SurfaceFlux 1361 and FalloffPower 2 writes Bool(true), Enter,
    /// "BodyThermalEnvironment", Double(1361), Double(2), Leave. A null one writes only
    /// Bool(false).
    /// </summary>
    internal static void WriteBodyThermalEnvironment(ContentHashWriter w, BodyThermalEnvironment? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyThermalEnvironment");
        w.Double(value.SurfaceFlux);
        w.Double(value.FalloffPower);
        w.Leave();
    }

    /// <summary>
    /// Kind is an enum cast to long, so the hash records its numeric value. Renumbering the enum's
    /// members changes the fingerprint even if their names stay the same. The three optional yields
    /// each write their own HasValue flag, in min, default, max order.
    /// </summary>
    internal static void WriteBombSpec(ContentHashWriter w, BombSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BombSpec");
        w.Long((long)value.Kind);
        w.Bool(value.MinYieldKt.HasValue);
        if (value.MinYieldKt.HasValue)
        {
            w.Double(value.MinYieldKt.Value);
        }

        w.Bool(value.DefaultYieldKt.HasValue);
        if (value.DefaultYieldKt.HasValue)
        {
            w.Double(value.DefaultYieldKt.Value);
        }

        w.Bool(value.MaxYieldKt.HasValue);
        if (value.MaxYieldKt.HasValue)
        {
            w.Double(value.MaxYieldKt.Value);
        }

        w.Leave();
    }

    /// <summary>
    /// Objectives write their Id first, then any target. Here that target is the BodyId of the body
    /// where the burn-up is expected.
    /// </summary>
    internal static void WriteBurnUpInAtmosphereObjective(ContentHashWriter w, BurnUpInAtmosphereObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BurnUpInAtmosphereObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// This writes the same fields as CargoPayloadReleasedObjective (only Id). The type-name tag is
    /// the only thing that keeps the two objective kinds from hashing alike.
    /// </summary>
    internal static void WriteCargoBayOpenedObjective(ContentHashWriter w, CargoBayOpenedObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CargoBayOpenedObjective");
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// The layout is identical to CargoBayOpenedObjective apart from the tag string.
    /// </summary>
    internal static void WriteCargoPayloadReleasedObjective(ContentHashWriter w, CargoPayloadReleasedObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CargoPayloadReleasedObjective");
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// Amplitude and Roughness are always written. Seed is optional and flagged, and FlatZones uses
    /// the -1/count list encoding with each zone written through WriteCoastFlatZone.
    /// </summary>
    internal static void WriteCoastDetailDef(ContentHashWriter w, CoastDetailDef? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CoastDetailDef");
        w.Double(value.Amplitude);
        w.Double(value.Roughness);
        w.Bool(value.Seed.HasValue);
        if (value.Seed.HasValue)
        {
            w.Int(value.Seed.Value);
        }

        if (value.FlatZones is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.FlatZones.Count);
            for (var e = 0; e < value.FlatZones.Count; e++)
            {
                WriteCoastFlatZone(w, value.FlatZones[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// The parameter is non-nullable, so no presence flag is written. This writer is reached per
    /// element of CoastDetailDef.FlatZones, and each zone contributes its angle and then its
    /// radius.
    /// </summary>
    internal static void WriteCoastFlatZone(ContentHashWriter w, CoastFlatZone value)
    {
        w.Enter();
        w.String("CoastFlatZone");
        w.Double(value.AngleRad);
        w.Double(value.RadiusMetres);
        w.Leave();
    }

    /// <summary>
    /// Writes the idle draw and the two requirement flags in a fixed order. Swapping RequiresCrew
    /// and RequiresBattery would change every command part's fingerprint.
    /// </summary>
    internal static void WriteCommandSpec(ContentHashWriter w, CommandSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CommandSpec");
        w.Double(value.IdleDrawKw);
        w.Bool(value.RequiresCrew);
        w.Bool(value.RequiresBattery);
        w.Leave();
    }

    /// <summary>
    /// Writes the identifiers Key, CatalogId and VariantId, then the optional width and height with
    /// flags, then the grid position as Long, the Int rotation and the mirror flag.
    /// </summary>
    internal static void WriteCompoundPartChild(ContentHashWriter w, CompoundPartChild? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CompoundPartChild");
        w.String(value.Key);
        w.String(value.CatalogId);
        w.String(value.VariantId);
        w.Bool(value.WidthMetres.HasValue);
        if (value.WidthMetres.HasValue)
        {
            w.Double(value.WidthMetres.Value);
        }

        w.Bool(value.HeightMetres.HasValue);
        if (value.HeightMetres.HasValue)
        {
            w.Double(value.HeightMetres.Value);
        }

        w.Long(value.GridX);
        w.Long(value.GridY);
        w.Int(value.Rotation);
        w.Bool(value.Mirrored);
        w.Leave();
    }

    /// <summary>
    /// Each child goes through WriteCompoundPartChild, which writes its own presence flag. A null
    /// entry inside Children is therefore recorded as Bool(false) rather than skipped, and keeps
    /// its position in the sequence.
    /// </summary>
    internal static void WriteCompoundPartSpec(ContentHashWriter w, CompoundPartSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CompoundPartSpec");
        if (value.Children is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Children.Count);
            for (var e = 0; e < value.Children.Count; e++)
            {
                WriteCompoundPartChild(w, value.Children[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// LaunchCount is the only optional field and is written as a flag plus an Int when set. The
    /// hatch and seat offsets are written as separate X and Y doubles.
    /// </summary>
    internal static void WriteCrewSpec(ContentHashWriter w, CrewSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("CrewSpec");
        w.Int(value.Capacity);
        w.Bool(value.LaunchCount.HasValue);
        if (value.LaunchCount.HasValue)
        {
            w.Int(value.LaunchCount.Value);
        }

        w.Double(value.LifeSupportDrawKw);
        w.Double(value.HatchOffsetX);
        w.Double(value.HatchOffsetY);
        w.Bool(value.OpenSeat);
        w.Double(value.SeatPointX);
        w.Double(value.SeatPointY);
        w.Leave();
    }

    /// <summary>
    /// Only the Id is written, so two such objectives differ in the hash only through their Ids.
    /// </summary>
    internal static void WriteDeployLandingLegsObjective(ContentHashWriter w, DeployLandingLegsObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DeployLandingLegsObjective");
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// Shape is an enum written as its long value. Polygons uses the -1/count list encoding, with
    /// each element handed to WritePartColliderPolygon.
    /// </summary>
    internal static void WriteDeployableCollisionSpec(ContentHashWriter w, DeployableCollisionSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DeployableCollisionSpec");
        w.String(value.Piece);
        w.Long((long)value.Shape);
        w.Double(value.ThicknessMetres);
        if (value.Polygons is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Polygons.Count);
            for (var e = 0; e < value.Polygons.Count; e++)
            {
                WritePartColliderPolygon(w, value.Polygons[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// Takes a non-nullable value, so it writes no presence flag. It writes the Stowed and Deployed
    /// endpoints, then the optional Mids keyframes in list order as Int(-1) when null or as a count
    /// and keys.
    /// </summary>
    internal static void WriteDeployableLerpScalar(ContentHashWriter w, DeployableLerpScalar value)
    {
        w.Enter();
        w.String("DeployableLerpScalar");
        w.Double(value.Stowed);
        w.Double(value.Deployed);
        if (value.Mids is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Mids.Count);
            for (var e = 0; e < value.Mids.Count; e++)
            {
                WriteDeployableScalarKey(w, value.Mids[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// Has the same shape as WriteDeployableLerpScalar, but the endpoints and keyframes are 2D
    /// vectors written through WriteVec2D.
    /// </summary>
    internal static void WriteDeployableLerpVec2(ContentHashWriter w, DeployableLerpVec2 value)
    {
        w.Enter();
        w.String("DeployableLerpVec2");
        WriteVec2D(w, value.Stowed);
        WriteVec2D(w, value.Deployed);
        if (value.Mids is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Mids.Count);
            for (var e = 0; e < value.Mids.Count; e++)
            {
                WriteDeployableVec2Key(w, value.Mids[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// Writes Id, Texture and Rect, then four optional transforms (Pivot, RotationRad, Scale and
    /// Translate), each behind a HasValue flag. Scale and Translate use the same writer, so their
    /// fixed order is what keeps a scale-only piece distinct from a translate-only one.
    /// </summary>
    internal static void WriteDeployablePieceSpec(ContentHashWriter w, DeployablePieceSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DeployablePieceSpec");
        w.String(value.Id);
        w.String(value.Texture);
        WritePartLocalRect(w, value.Rect);
        w.Bool(value.Pivot.HasValue);
        if (value.Pivot.HasValue)
        {
            WriteVec2D(w, value.Pivot.Value);
        }

        w.Bool(value.RotationRad.HasValue);
        if (value.RotationRad.HasValue)
        {
            WriteDeployableLerpScalar(w, value.RotationRad.Value);
        }

        w.Bool(value.Scale.HasValue);
        if (value.Scale.HasValue)
        {
            WriteDeployableLerpVec2(w, value.Scale.Value);
        }

        w.Bool(value.Translate.HasValue);
        if (value.Translate.HasValue)
        {
            WriteDeployableLerpVec2(w, value.Translate.Value);
        }

        w.String(value.AttachTo);
        // AttachAt and Easing are enums written as long, so renumbering their members changes the
        // hash.
        w.Long((long)value.AttachAt);
        w.Bool(value.InheritRotation);
        w.Long((long)value.Easing);
        w.Double(value.Delay);
        w.Double(value.Duration);
        w.Bool(value.MirrorX);
        w.Bool(value.MirroredArt);
        // Motions uses the -1/count encoding, and each entry is written by WritePieceMotionSpec.
        if (value.Motions is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Motions.Count);
            for (var e = 0; e < value.Motions.Count; e++)
            {
                WritePieceMotionSpec(w, value.Motions[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// A keyframe is written as its At position and then its Value.
    /// </summary>
    internal static void WriteDeployableScalarKey(ContentHashWriter w, DeployableScalarKey value)
    {
        w.Enter();
        w.String("DeployableScalarKey");
        w.Double(value.At);
        w.Double(value.Value);
        w.Leave();
    }

    /// <summary>
    /// The fields are written in the order SolidBody, optional CentreOfMassTravel,
    /// EditorCheckpoints, DeploySeconds, Pieces and Collision. The three lists each use the
    /// -1/count encoding.
    /// </summary>
    internal static void WriteDeployableSpec(ContentHashWriter w, DeployableSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DeployableSpec");
        w.Bool(value.SolidBody);
        w.Bool(value.CentreOfMassTravel.HasValue);
        if (value.CentreOfMassTravel.HasValue)
        {
            WriteDeployableLerpVec2(w, value.CentreOfMassTravel.Value);
        }

        if (value.EditorCheckpoints is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.EditorCheckpoints.Count);
            for (var e = 0; e < value.EditorCheckpoints.Count; e++)
            {
                // Checkpoints are plain doubles written directly, with no per-element Enter/Leave
                // or tag.
                w.Double(value.EditorCheckpoints[e]);
            }
        }

        w.Double(value.DeploySeconds);
        if (value.Pieces is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Pieces.Count);
            for (var e = 0; e < value.Pieces.Count; e++)
            {
                WriteDeployablePieceSpec(w, value.Pieces[e]);
            }
        }

        if (value.Collision is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Collision.Count);
            for (var e = 0; e < value.Collision.Count; e++)
            {
                WriteDeployableCollisionSpec(w, value.Collision[e]);
            }
        }

        w.Leave();
    }

    /// <summary>
    /// Writes At as a double and Value through WriteVec2D.
    /// </summary>
    internal static void WriteDeployableVec2Key(ContentHashWriter w, DeployableVec2Key value)
    {
        w.Enter();
        w.String("DeployableVec2Key");
        w.Double(value.At);
        WriteVec2D(w, value.Value);
        w.Leave();
    }

    internal static void WriteDockObjective(ContentHashWriter w, DockObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DockObjective");
        w.String(value.Id);
        w.Leave();
    }

    /// <summary>
    /// Writes Id and BodyId. Apart from the tag, this matches the layout of the other objectives
    /// that carry an Id and a BodyId.
    /// </summary>
    internal static void WriteDockSeparateLaunchesObjective(ContentHashWriter w, DockSeparateLaunchesObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DockSeparateLaunchesObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// The three tolerances are each optional and flagged. MatedTexture is always written as a
    /// string.
    /// </summary>
    internal static void WriteDockingSpec(ContentHashWriter w, DockingSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DockingSpec");
        w.Bool(value.ClosingSpeedMaxMetresPerSec.HasValue);
        if (value.ClosingSpeedMaxMetresPerSec.HasValue)
        {
            w.Double(value.ClosingSpeedMaxMetresPerSec.Value);
        }

        w.Bool(value.AlignmentToleranceRad.HasValue);
        if (value.AlignmentToleranceRad.HasValue)
        {
            w.Double(value.AlignmentToleranceRad.Value);
        }

        w.Bool(value.AcquireRangeMetres.HasValue);
        if (value.AcquireRangeMetres.HasValue)
        {
            w.Double(value.AcquireRangeMetres.Value);
        }

        w.String(value.MatedTexture);
        w.Leave();
    }

    /// <summary>
    /// Writes the drill's width, rate and power draw as three unconditional doubles.
    /// </summary>
    internal static void WriteDrillSpec(ContentHashWriter w, DrillSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DrillSpec");
        w.Double(value.WidthMetres);
        w.Double(value.RateMetresPerSecond);
        w.Double(value.PowerDrawKw);
        w.Leave();
    }

    /// <summary>
    /// Writes TargetValue, BodyId and the MinSpeed/MaxSpeed bounds in that order after the Id.
    /// </summary>
    internal static void WriteDriveDistanceObjective(ContentHashWriter w, DriveDistanceObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("DriveDistanceObjective");
        w.String(value.Id);
        w.Double(value.TargetValue);
        w.String(value.BodyId);
        w.Double(value.MinSpeed);
        w.Double(value.MaxSpeed);
        w.Leave();
    }

    /// <summary>
    /// The enums FuelType, AirBehaviour, AirFailure and FuelFeed are each written as long. Flame
    /// and ThrustCurve are nested through their own writers, at fixed points in the sequence.
    /// </summary>
    internal static void WriteEngineSpec(ContentHashWriter w, EngineSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EngineSpec");
        w.Double(value.MaxThrust);
        w.Double(value.IspVacuum);
        w.Double(value.IspSeaLevel);
        w.Double(value.FuelFlowRate);
        w.Long((long)value.FuelType);
        w.Double(value.FlameLengthCells);
        w.Double(value.FlameWidthCells);
        WriteFlameStyle(w, value.Flame);
        w.Double(value.MaxGimbalAngleRad);
        // GimbalOnByDefault is a nullable bool, so it has three encodings: null writes
        // Bool(false), false writes Bool(true), Bool(false), and true writes Bool(true),
        // Bool(true).
        w.Bool(value.GimbalOnByDefault.HasValue);
        if (value.GimbalOnByDefault.HasValue)
        {
            w.Bool(value.GimbalOnByDefault.Value);
        }

        w.Double(value.ElectricDrawKw);
        w.Long((long)value.AirBehaviour);
        w.Long((long)value.AirFailure);
        w.Double(value.AirFailurePressureKpa);
        w.String(value.CustomFuel);
        w.Long((long)value.FuelFeed);
        w.String(value.FuelTag);
        w.Bool(value.NoShutdown);
        w.Bool(value.FullThrottleOnly);
        w.Double(value.ReferenceGrainKg);
        w.Double(value.MaxGrainScale);
        WriteSolidThrustCurve(w, value.ThrustCurve);
        w.Leave();
    }

    /// <summary>
    /// EngineOn is written after Id, so objectives that want the engine on and off differ only in
    /// that last Bool.
    /// </summary>
    internal static void WriteEngineStateObjective(ContentHashWriter w, EngineStateObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EngineStateObjective");
        w.String(value.Id);
        w.Bool(value.EngineOn);
        w.Leave();
    }

    /// <summary>
    /// IncludeDescendants is written after BodyId, so the same body with and without descendants
    /// hashes differently.
    /// </summary>
    internal static void WriteEnterSoiObjective(ContentHashWriter w, EnterSoiObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EnterSoiObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Bool(value.IncludeDescendants);
        w.Leave();
    }

    /// <summary>
    /// The parameter is non-nullable, so no presence flag is written. It writes R, G, B and
    /// Intensity in that fixed order.
    /// </summary>
    internal static void WriteEntryFxColor(ContentHashWriter w, EntryFxColor value)
    {
        w.Enter();
        w.String("EntryFxColor");
        w.Double(value.R);
        w.Double(value.G);
        w.Double(value.B);
        w.Double(value.Intensity);
        w.Leave();
    }

    /// <summary>
    /// All nine colour slots are written unconditionally and in a fixed order. Swapping two slots
    /// with different colours changes the fingerprint even though the set of colours is the same.
    /// </summary>
    internal static void WriteEntryFxColors(ContentHashWriter w, EntryFxColors? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EntryFxColors");
        WriteEntryFxColor(w, value.Glow);
        WriteEntryFxColor(w, value.GlowHot);
        WriteEntryFxColor(w, value.TrailPrimary);
        WriteEntryFxColor(w, value.TrailSecondary);
        WriteEntryFxColor(w, value.TrailTertiary);
        WriteEntryFxColor(w, value.TrailStreak);
        WriteEntryFxColor(w, value.WrapLayer);
        WriteEntryFxColor(w, value.WrapStreak);
        WriteEntryFxColor(w, value.Shockwave);
        w.Leave();
    }

    /// <summary>
    /// The ten multipliers and thresholds are written before Colors, which adds its own presence
    /// flag and bracket.
    /// </summary>
    internal static void WriteEntryFxConfig(ContentHashWriter w, EntryFxConfig? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EntryFxConfig");
        w.Double(value.StrengthMultiplier);
        w.Double(value.LengthMultiplier);
        w.Double(value.OpacityMultiplier);
        w.Double(value.GlowMultiplier);
        w.Double(value.WrapOpacityMultiplier);
        w.Double(value.WrapFresnelModifier);
        w.Double(value.TransitionOffset);
        w.Double(value.ParticleThreshold);
        w.Double(value.StreakProbability);
        w.Double(value.StreakThreshold);
        WriteEntryFxColors(w, value.Colors);
        w.Leave();
    }

    /// <summary>
    /// Writes the Id, the required cabin role and label, and the target vessel's Id and name, all
    /// as strings in fixed order.
    /// </summary>
    internal static void WriteEvaBoardObjective(ContentHashWriter w, EvaBoardObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EvaBoardObjective");
        w.String(value.Id);
        w.String(value.RequiredCabinRole);
        w.String(value.CabinLabel);
        w.String(value.TargetVesselId);
        w.String(value.TargetName);
        w.Leave();
    }

    /// <summary>
    /// Has the same leading fields as WriteEvaBoardObjective but no target fields. The tag keeps
    /// the two kinds apart.
    /// </summary>
    internal static void WriteEvaExitObjective(ContentHashWriter w, EvaExitObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("EvaExitObjective");
        w.String(value.Id);
        w.String(value.RequiredCabinRole);
        w.String(value.CabinLabel);
        w.Leave();
    }

    /// <summary>
    /// Writes a presence flag and an outer Enter/Leave, then the concrete writer, which adds its
    /// own flag, bracket and tag. A DockObjective therefore writes Bool(true), Enter, Bool(true),
    /// Enter, "DockObjective", Id, Leave, Leave here, which differs from calling WriteDockObjective
    /// directly.
    /// </summary>
    internal static void WriteEventObjective(ContentHashWriter w, EventObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        // Cases are tried from top to bottom, and the first type pattern that matches the runtime
        // type decides which writer runs.
        switch (value)
        {
            case AtmosphereEntryObjective data:
                WriteAtmosphereEntryObjective(w, data);
                break;
            case BurnUpInAtmosphereObjective data:
                WriteBurnUpInAtmosphereObjective(w, data);
                break;
            case CargoBayOpenedObjective data:
                WriteCargoBayOpenedObjective(w, data);
                break;
            case CargoPayloadReleasedObjective data:
                WriteCargoPayloadReleasedObjective(w, data);
                break;
            case DockObjective data:
                WriteDockObjective(w, data);
                break;
            case DockSeparateLaunchesObjective data:
                WriteDockSeparateLaunchesObjective(w, data);
                break;
            case EvaBoardObjective data:
                WriteEvaBoardObjective(w, data);
                break;
            case EvaExitObjective data:
                WriteEvaExitObjective(w, data);
                break;
            case FairingJettisonObjective data:
                WriteFairingJettisonObjective(w, data);
                break;
            case FireSeparatorObjective data:
                WriteFireSeparatorObjective(w, data);
                break;
            case FlightTerminationObjective data:
                WriteFlightTerminationObjective(w, data);
                break;
            case ProgramEngineeringObjective data:
                WriteProgramEngineeringObjective(w, data);
                break;
            case UndockObjective data:
                WriteUndockObjective(w, data);
                break;
            default:
                // Any EventObjective subtype without a case above makes fingerprinting throw
                // ArgumentException.
                throw new ArgumentException("Unsupported authored definition type.");
        }

        w.Leave();
    }

    internal static void WriteExitAtmosphereObjective(ContentHashWriter w, ExitAtmosphereObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("ExitAtmosphereObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        // AllowLandedCompletion is written last, after Id and BodyId.
        w.Bool(value.AllowLandedCompletion);
        w.Leave();
    }

    internal static void WriteExitSoiCourseObjective(ContentHashWriter w, ExitSoiCourseObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("ExitSoiCourseObjective");
        w.String(value.Id);
        // Writes Id and then BodyId, with no further options.
        w.String(value.BodyId);
        w.Leave();
    }

    internal static void WriteExtractorSpec(ContentHashWriter w, ExtractorSpec? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("ExtractorSpec");
        // Only the power draw is hashed for an extractor.
        w.Double(value.PowerDrawKw);
        w.Leave();
    }

    /// <summary>
    /// The parameter is non-nullable, so no presence flag is written. It writes the span's From and
    /// To bounds in that order.
    /// </summary>
    internal static void WriteFaceSpan(ContentHashWriter w, FaceSpan value)
    {
        w.Enter();
        w.String("FaceSpan");
        w.Double(value.From);
        w.Double(value.To);
        w.Leave();
    }

    internal static void WriteFairingJettisonObjective(ContentHashWriter w, FairingJettisonObjective? value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("FairingJettisonObjective");
        w.String(value.Id);
        // The fairing instance Id follows the objective Id, so the same objective pointed at
        // another fairing writes a different stream.
        w.String(value.FairingInstanceId);
        w.Leave();
    }
}
