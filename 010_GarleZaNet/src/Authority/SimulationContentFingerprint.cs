/*
 * Builds one string fingerprint of simulation content (parts, bodies, structures and missions) by
 * feeding every field into a ContentHashWriter in a fixed order. Compute sorts each list by Id,
 * writes a schema string and a fixed integer, then passes each item to its Write method, and those
 * methods call the writers for nested records in turn. Nullable reference records start with a
 * presence flag, optional values with a HasValue flag, and lists with a count or -1 for null.
 * Enter, a type-name string and Leave bracket each record. The result depends on the order and
 * encoding of every write, so adding, removing, reordering or retyping any written field changes
 * every fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Net.Authority;

internal static partial class SimulationContentFingerprint
{
    /// <summary>
    /// Mixed into every fingerprint first, so changing this string changes all results, and
    /// fingerprints computed with different values never match.
    /// </summary>
    internal const string Schema = "a592b5cf62d67361a35b2f1d9ea945b6360233a5ab8b2d4e344126011cc00489";

    /// <summary>
    /// Returns the writer's final string for the four content lists. Each list is first copied into
    /// an array sorted by Id, so callers holding the same definitions in different orders get the
    /// same fingerprint. The sections always appear in the order parts, bodies, structures,
    /// missions, and each is preceded by its count.
    /// </summary>
    internal static string Compute(
        IReadOnlyList<PartDef> parts,
        IReadOnlyList<BodyDef> bodies,
        IReadOnlyList<StructureDef> structures,
        IReadOnlyList<MissionDef> missions)
    {
        // A null list throws here, before any writing happens, rather than being treated as empty.
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(bodies);
        ArgumentNullException.ThrowIfNull(structures);
        ArgumentNullException.ThrowIfNull(missions);

        // Ordinal comparison makes the order independent of the current culture. OrderBy is a
        // stable sort, so items with equal Ids keep their input order, and that order still
        // affects the result. A null element throws when its Id is read as the sort key. ToArray
        // replaces the parameter with a snapshot, so later changes to the caller's list do not
        // change what is written.
        parts = parts.OrderBy(static part => part.Id, StringComparer.Ordinal).ToArray();
        bodies = bodies.OrderBy(static body => body.Id, StringComparer.Ordinal).ToArray();
        structures = structures.OrderBy(static structure => structure.Id, StringComparer.Ordinal).ToArray();
        missions = missions.OrderBy(static mission => mission.Id, StringComparer.Ordinal).ToArray();

        // The using declaration disposes the writer when Compute exits, including when a write
        // throws partway through.
        using var writer = new ContentHashWriter();
        writer.String(Schema);
        // A fixed integer written after the schema. It is part of every fingerprint, so changing
        // it invalidates all earlier fingerprints, just as changing Schema does.
        writer.Int(1);
        // Each section's count is written before its items and marks where that section ends, so
        // moving an item between sections changes the result.
        writer.Count(parts.Count);
        for (var index = 0; index < parts.Count; index++)
        {
            WritePartDef(writer, parts[index]);
        }

        writer.Count(bodies.Count);
        for (var index = 0; index < bodies.Count; index++)
        {
            WriteBodyDef(writer, bodies[index]);
        }

        writer.Count(structures.Count);
        for (var index = 0; index < structures.Count; index++)
        {
            WriteStructureDef(writer, structures[index]);
        }

        writer.Count(missions.Count);
        for (var index = 0; index < missions.Count; index++)
        {
            WriteMissionDef(writer, missions[index]);
        }

        // Finish is called once, after all four sections, and its string is the fingerprint.
        return writer.Finish();
    }

    /// <summary>
    /// Writes a presence flag and, for a non-null disk, a tagged record of donor id and outer
    /// radius. The optional Nova record follows only when it is present, after its own HasValue
    /// flag.
    /// </summary>
    internal static void WriteAccretionDiskDef(ContentHashWriter w, global::GarleZa.Core.Bodies.AccretionDiskDef value)
    {
        // The flag is written even for null, so a null disk still contributes a value and differs
        // from every present disk.
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        // Enter and Leave bracket the record. The type-name string written next separates records
        // of different types whose fields happen to encode alike.
        w.Enter();
        w.String("AccretionDiskDef");
        w.String(value.DonorId);
        w.Double(value.OuterRadiusMetres);
        w.Bool(value.Nova.HasValue);
        if (value.Nova.HasValue)
        {
            WriteNovaDef(w, value.Nova.Value);
        }
        w.Leave();
    }

    /// <summary>
    /// Writes an orbit objective: its id, the target body, an optional list of alternative bodies,
    /// and the altitude and clearance settings in a fixed order.
    /// </summary>
    internal static void WriteAchieveOrbitObjective(ContentHashWriter w, global::GarleZa.Core.Missions.AchieveOrbitObjective value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AchieveOrbitObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        // A null list writes -1 in place of a count, while an empty list writes a count of zero,
        // so a null list and an empty list give different fingerprints.
        if (value.AlternativeBodyIds is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.AlternativeBodyIds.Count);
            for (var index = 0; index < value.AlternativeBodyIds.Count; index++)
            {
                // Ids are written in list order and are not sorted here, so the same alternatives
                // in another order change the result.
                w.String(value.AlternativeBodyIds[index]);
            }
        }
        w.Double(value.MinPeriapsisAltitudeMetres);
        w.Bool(value.RequireAtmosphereClearance);
        w.Bool(value.RequireSurfaceClearance);
        w.Bool(value.RequireSoiContainment);
        // A missing maximum writes only a false flag. A present one writes true and then the
        // value, so a missing limit never encodes the same as any numeric limit.
        w.Bool(value.MaxApoapsisAltitudeMetres.HasValue);
        if (value.MaxApoapsisAltitudeMetres.HasValue)
        {
            w.Double(value.MaxApoapsisAltitudeMetres.Value);
        }
        w.Leave();
    }

    /// <summary>
    /// Writes a crew-clearance objective as its id, the craft vessel id and the minimum distance,
    /// inside the usual null flag and tagged record.
    /// </summary>
    internal static void WriteAllCrewClearOfCraftObjective(ContentHashWriter w, global::GarleZa.Core.Missions.AllCrewClearOfCraftObjective value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AllCrewClearOfCraftObjective");
        w.String(value.Id);
        w.String(value.CraftVesselId);
        w.Double(value.MinDistanceMetres);
        w.Leave();
    }

    /// <summary>
    /// Writes only the reach distance of a non-null anchor spec, after its presence flag.
    /// </summary>
    internal static void WriteAnchorSpec(ContentHashWriter w, global::GarleZa.Core.Rocket.Parts.AnchorSpec value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AnchorSpec");
        w.Double(value.ReachMetres);
        w.Leave();
    }

    /// <summary>
    /// Writes no presence flag of its own. BodyDef reaches it through Atmosphere.Value after
    /// writing a HasValue flag, so the caller records whether an atmosphere is present.
    /// </summary>
    internal static void WriteAtmosphereDef(ContentHashWriter w, global::GarleZa.Core.Bodies.AtmosphereDef value)
    {
        w.Enter();
        w.String("AtmosphereDef");
        // The profile comes first, and WriteAtmosphereProfile writes its own null flag, so a
        // missing profile adds a single false value here.
        WriteAtmosphereProfile(w, value.Profile);
        w.Double(value.SurfaceDensity);
        w.Double(value.BuoyancyMultiplier);
        w.Bool(value.Breathable);
        w.Double(value.ScaleHeight);
        w.Double(value.TopAltitude);
        WriteEntryFxConfig(w, value.EntryFx);
        w.Bool(value.SurfacePressure.HasValue);
        if (value.SurfacePressure.HasValue)
        {
            w.Double(value.SurfacePressure.Value);
        }
        // The enum is cast to int and widened to long, so a member with value -1 writes -1.
        // Resource enums in WriteAuthoredResourceRegion are converted through uint instead.
        w.Long((int)value.CompactScaling);
        w.Double(value.AltitudeScale);
        w.Leave();
    }

    internal static void WriteAtmosphereEntryObjective(ContentHashWriter w, global::GarleZa.Core.Missions.AtmosphereEntryObjective value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AtmosphereEntryObjective");
        w.String(value.Id);
        w.String(value.BodyId);
        w.Leave();
    }

    /// <summary>
    /// Writes one layer's seven numeric fields in a fixed order without a presence flag.
    /// WriteAtmosphereProfile calls it for each element of its Layers list.
    /// </summary>
    internal static void WriteAtmosphereLayer(ContentHashWriter w, global::GarleZa.Core.Bodies.AtmosphereLayer value)
    {
        w.Enter();
        w.String("AtmosphereLayer");
        w.Double(value.AltitudeMetres);
        w.Double(value.TemperatureK);
        w.Double(value.PressurePa);
        w.Double(value.DensityKgPerM3);
        w.Double(value.UpwardInfraredWPerM2);
        w.Double(value.DownwardInfraredWPerM2);
        w.Double(value.SolarTransmission);
        w.Leave();
    }

    /// <summary>
    /// Writes the atmosphere model name, its layer table and six gas constants, after a presence
    /// flag.
    /// </summary>
    internal static void WriteAtmosphereProfile(ContentHashWriter w, global::GarleZa.Core.Bodies.AtmosphereProfile value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AtmosphereProfile");
        w.String(value.Model);
        // Layers keep their list order, so the same layers listed in a different order give a
        // different fingerprint.
        if (value.Layers is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.Layers.Count);
            for (var index = 0; index < value.Layers.Count; index++)
            {
                WriteAtmosphereLayer(w, value.Layers[index]);
            }
        }
        w.Double(value.MolarMassKgPerMol);
        w.Double(value.ReferencePressurePa);
        w.Double(value.ThermalConductivityWPerMK);
        w.Double(value.DynamicViscosityPaS);
        w.Double(value.SpecificHeatJPerKgK);
        w.Double(value.ThermalAccommodation);
        w.Leave();
    }

    /// <summary>
    /// Writes the point id, then Position and then Facing through WriteVec2D. Swapping the two
    /// vectors' values therefore changes the result.
    /// </summary>
    internal static void WriteAttachmentPoint(ContentHashWriter w, global::GarleZa.Core.Rocket.Parts.AttachmentPoint value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AttachmentPoint");
        w.String(value.Id);
        WriteVec2D(w, value.Position);
        WriteVec2D(w, value.Facing);
        w.Leave();
    }

    /// <summary>
    /// Writes one authored resource region: its resource kind, angle, width and richness, followed
    /// by an optional mine cap and an optional detection kind, each behind its own HasValue flag.
    /// </summary>
    internal static void WriteAuthoredResourceRegion(ContentHashWriter w, global::GarleZa.Core.Colony.AuthoredResourceRegion value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("AuthoredResourceRegion");
        // The enum is cast to int and then to uint before widening to long, so a negative value
        // becomes large instead of staying negative. For example, -1 is written as 4294967295.
        w.Long((uint)(int)value.Resource);
        w.Double(value.Angle);
        w.Double(value.WidthMeters);
        w.Int(value.Richness);
        w.Bool(value.MineCap.HasValue);
        if (value.MineCap.HasValue)
        {
            w.Int(value.MineCap.Value);
        }
        w.Bool(value.Detection.HasValue);
        if (value.Detection.HasValue)
        {
            // The optional detection kind uses the same int-to-uint conversion as the resource
            // kind.
            w.Long((uint)(int)value.Detection.Value);
        }
        w.Leave();
    }

    /// <summary>
    /// Has no fields to write. Every non-null ballast spec adds the same tagged empty record, so
    /// only its presence affects the fingerprint.
    /// </summary>
    internal static void WriteBallastSpec(ContentHashWriter w, global::GarleZa.Core.Rocket.Parts.BallastSpec value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BallastSpec");
        w.Leave();
    }

    /// <summary>
    /// Writes the envelope height fraction of a non-null balloon spec after its presence flag.
    /// </summary>
    internal static void WriteBalloonSpec(ContentHashWriter w, global::GarleZa.Core.Rocket.Parts.BalloonSpec value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BalloonSpec");
        w.Double(value.EnvelopeHeightFraction);
        w.Leave();
    }

    /// <summary>
    /// Writes the battery capacity of a non-null battery spec after its presence flag.
    /// </summary>
    internal static void WriteBatterySpec(ContentHashWriter w, global::GarleZa.Core.Rocket.Parts.BatterySpec value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BatterySpec");
        w.Double(value.CapacityKwh);
        w.Leave();
    }

    /// <summary>
    /// Writes no presence flag. BodyDef writes BlackHole.HasValue before calling it, then the solar
    /// mass and accretion values follow.
    /// </summary>
    internal static void WriteBlackHoleDef(ContentHashWriter w, global::GarleZa.Core.Bodies.BlackHoleDef value)
    {
        w.Enter();
        w.String("BlackHoleDef");
        w.Double(value.SolarMasses);
        w.Double(value.Accretion);
        w.Leave();
    }

    /// <summary>
    /// Writes colors as unsigned integers, optional colors behind HasValue flags and the sky
    /// gradient as a counted list. It then writes a fixed sequence of nested visual records, and
    /// each nested writer shown here begins with its own presence flag.
    /// </summary>
    internal static void WriteBodyAppearance(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyAppearance value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyAppearance");
        w.UInt(value.OceanColor);
        w.UInt(value.SurfaceColor);
        w.Double(value.SurfaceStrokeMetres);
        w.UInt(value.AtmosphereColor);
        w.Bool(value.SkyColor.HasValue);
        if (value.SkyColor.HasValue)
        {
            w.UInt(value.SkyColor.Value);
        }
        // A null gradient writes -1, while an empty one writes a count of zero. Stops are written
        // in list order.
        if (value.SkyGradient is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.SkyGradient.Count);
            for (var index = 0; index < value.SkyGradient.Count; index++)
            {
                WriteBodySkyGradientStop(w, value.SkyGradient[index]);
            }
        }
        w.Bool(value.InteriorColor.HasValue);
        if (value.InteriorColor.HasValue)
        {
            w.UInt(value.InteriorColor.Value);
        }
        w.Double(value.AtmosphereThickness);
        // The nested records are written in exactly this order, so moving any call changes the
        // fingerprint even when no content changes.
        WriteBodyStarLook(w, value.Star);
        WriteBodyLimbShading(w, value.LimbShading);
        WriteBodyPicture(w, value.Picture);
        WriteBodySurfaceTexture(w, value.SurfaceTexture);
        WriteBodyRings(w, value.Rings);
        WriteBodySurfacePlumes(w, value.SurfacePlumes);
        WriteBodyAtmosphereVisuals(w, value.AtmosphereVisuals);
        WriteBodyRocks(w, value.Rocks);
        w.Bool(value.GroundColor.HasValue);
        if (value.GroundColor.HasValue)
        {
            w.UInt(value.GroundColor.Value);
        }
        w.Double(value.GroundBrightness);
        w.Double(value.FogStrength);
        WriteBodyGeneratedArt(w, value.GeneratedArt);
        WriteBodyLighting(w, value.Lighting);
        WriteBodyCloudCover(w, value.CloudCover);
        WriteBodyAtmosphereGradient(w, value.AtmosphereGradient);
        w.Leave();
    }

    /// <summary>
    /// Writes the gradient file, an optional height behind a HasValue flag, and then the opacity.
    /// </summary>
    internal static void WriteBodyAtmosphereGradient(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyAtmosphereGradient value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyAtmosphereGradient");
        w.String(value.File);
        w.Bool(value.HeightMetres.HasValue);
        if (value.HeightMetres.HasValue)
        {
            w.Double(value.HeightMetres.Value);
        }
        w.Double(value.Opacity);
        w.Leave();
    }

    /// <summary>
    /// Writes cloud layers before haze layers, and each list writes its own count or -1. A null
    /// cloud list with an empty haze list therefore differs from the reverse.
    /// </summary>
    internal static void WriteBodyAtmosphereVisuals(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyAtmosphereVisuals value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyAtmosphereVisuals");
        if (value.CloudLayers is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.CloudLayers.Count);
            for (var index = 0; index < value.CloudLayers.Count; index++)
            {
                WriteBodyCloudLayer(w, value.CloudLayers[index]);
            }
        }
        if (value.HazeLayers is null)
        {
            w.Int(-1);
        }
        else
        {
            w.Count(value.HazeLayers.Count);
            for (var index = 0; index < value.HazeLayers.Count; index++)
            {
                WriteBodyHazeLayer(w, value.HazeLayers[index]);
            }
        }
        w.Leave();
    }

    /// <summary>
    /// Writes no presence flag. BodyDef reaches it through Binary.Value after writing a HasValue
    /// flag. The primary and secondary ids come before the nested relative orbit.
    /// </summary>
    internal static void WriteBodyBinaryDef(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyBinaryDef value)
    {
        w.Enter();
        w.String("BodyBinaryDef");
        w.String(value.PrimaryId);
        w.String(value.SecondaryId);
        WriteBodyOrbitDef(w, value.RelativeOrbit);
        w.Leave();
    }

    /// <summary>
    /// Writes the cloud source and style as signed enum values, alongside the map file, the seed
    /// and the appearance and motion numbers. Three optional doubles are written last, each behind
    /// a HasValue flag.
    /// </summary>
    internal static void WriteBodyCloudCover(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyCloudCover value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyCloudCover");
        w.Long((int)value.Source);
        w.String(value.MapFile);
        w.Long((int)value.Style);
        w.Int(value.Seed);
        w.Double(value.Coverage);
        w.UInt(value.TopColor);
        w.UInt(value.BaseColor);
        w.Double(value.Opacity);
        w.Double(value.BandStrength);
        w.Int(value.StormCount);
        w.Double(value.PolarCaps);
        w.Double(value.SpeedMetresPerSecond);
        w.Double(value.VisualSpeed);
        w.Double(value.Differential);
        w.Double(value.Evolution);
        w.Double(value.LimbThickening);
        // Each optional value writes a flag first, so a missing pole tilt and a present tilt of
        // zero encode differently.
        w.Bool(value.PoleTilt.HasValue);
        if (value.PoleTilt.HasValue)
        {
            w.Double(value.PoleTilt.Value);
        }
        w.Bool(value.FadeStartPixels.HasValue);
        if (value.FadeStartPixels.HasValue)
        {
            w.Double(value.FadeStartPixels.Value);
        }
        w.Bool(value.FadeEndPixels.HasValue);
        if (value.FadeEndPixels.HasValue)
        {
            w.Double(value.FadeEndPixels.Value);
        }
        w.Leave();
    }

    /// <summary>
    /// Each field is written with Float or Double according to its type. Changing a field between
    /// float and double changes its encoding and so the fingerprint.
    /// </summary>
    internal static void WriteBodyCloudLayer(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyCloudLayer value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyCloudLayer");
        w.String(value.Id);
        w.String(value.Style);
        w.Double(value.AltitudeMetres);
        w.Double(value.SpanMetres);
        w.Double(value.FeatureWidthMetres);
        w.Double(value.FeatureHeightMetres);
        w.Float(value.Coverage);
        w.UInt(value.Color);
        w.UInt(value.BaseColor);
        w.Float(value.Opacity);
        w.Float(value.Clustering);
        w.Double(value.WindMetresPerSecond);
        w.Float(value.Evolution);
        w.Float(value.Turbulence);
        w.Double(value.LatitudeCentreRad);
        w.Double(value.LatitudeSpreadRad);
        w.Double(value.MinCameraZoom);
        w.Leave();
    }

    /// <summary>
    /// Writes one body's full definition. Identity and size fields come first, then optional
    /// sub-records behind HasValue flags, then reference sub-records through writers that add their
    /// own null flag, and the accretion disk last.
    /// </summary>
    internal static void WriteBodyDef(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyDef value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyDef");
        w.String(value.Id);
        w.String(value.Name);
        w.Double(value.Radius);
        w.Double(value.SurfaceGravity);
        w.String(value.ParentId);
        w.Bool(value.Orbit.HasValue);
        if (value.Orbit.HasValue)
        {
            WriteBodyOrbitDef(w, value.Orbit.Value);
        }
        w.Bool(value.Atmosphere.HasValue);
        if (value.Atmosphere.HasValue)
        {
            WriteAtmosphereDef(w, value.Atmosphere.Value);
        }
        w.Bool(value.Water.HasValue);
        if (value.Water.HasValue)
        {
            WriteWaterDef(w, value.Water.Value);
        }
        w.Bool(value.Terrain.HasValue);
        if (value.Terrain.HasValue)
        {
            WriteTerrainDef(w, value.Terrain.Value);
        }
        // Appearance, thermal environment and radiation are passed directly, with no flag here,
        // because their writers decide how to mark presence.
        WriteBodyAppearance(w, value.Appearance);
        WriteBodyThermalEnvironment(w, value.ThermalEnvironment);
        WriteBodyRadiation(w, value.Radiation);
        w.Bool(value.Gas.HasValue);
        if (value.Gas.HasValue)
        {
            WriteGasEnvelopeDef(w, value.Gas.Value);
        }
        w.Bool(value.Resources.HasValue);
        if (value.Resources.HasValue)
        {
            WriteBodyResources(w, value.Resources.Value);
        }
        w.Bool(value.GroundZones.HasValue);
        if (value.GroundZones.HasValue)
        {
            WriteGroundZonesDef(w, value.GroundZones.Value);
        }
        w.String(value.Kind);
        w.Bool(value.Binary.HasValue);
        if (value.Binary.HasValue)
        {
            WriteBodyBinaryDef(w, value.Binary.Value);
        }
        // BinaryMember is written separately from Binary. A body flagged as a member without a
        // binary definition therefore differs from one that is neither.
        w.Bool(value.BinaryMember);
        w.Bool(value.SpawnAngleRad.HasValue);
        if (value.SpawnAngleRad.HasValue)
        {
            w.Double(value.SpawnAngleRad.Value);
        }
        w.Bool(value.Luminosity.HasValue);
        if (value.Luminosity.HasValue)
        {
            w.Double(value.Luminosity.Value);
        }
        w.Bool(value.StellarSoiLightYears.HasValue);
        if (value.StellarSoiLightYears.HasValue)
        {
            w.Double(value.StellarSoiLightYears.Value);
        }
        w.Bool(value.SoiRadiusKm.HasValue);
        if (value.SoiRadiusKm.HasValue)
        {
            w.Double(value.SoiRadiusKm.Value);
        }
        w.Bool(value.BlackHole.HasValue);
        if (value.BlackHole.HasValue)
        {
            WriteBlackHoleDef(w, value.BlackHole.Value);
        }
        // Accretion is passed without a HasValue check because WriteAccretionDiskDef writes the
        // presence flag itself, unlike the BlackHole field above.
        WriteAccretionDiskDef(w, value.Accretion);
        w.Leave();
    }

    /// <summary>
    /// Writes the art style, seed and color list, then a fixed series of feature strengths. The
    /// optional face angles and cell size follow, each behind a HasValue flag.
    /// </summary>
    internal static void WriteBodyGeneratedArt(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyGeneratedArt value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyGeneratedArt");
        w.String(value.Style);
        w.Int(value.Seed);
        if (value.Colors is null)
        {
            w.Int(-1);
        }
        else
        {
            // Colors are written as unsigned integers in list order, so reordering the palette
            // changes the result.
            w.Count(value.Colors.Count);
            for (var index = 0; index < value.Colors.Count; index++)
            {
                w.UInt(value.Colors[index]);
            }
        }
        w.Double(value.Bands);
        w.Double(value.Storms);
        w.Double(value.Craters);
        w.Double(value.OceanLevel);
        w.Double(value.IceCaps);
        w.Double(value.Clouds);
        w.Double(value.Cracks);
        w.Double(value.Turbulence);
        w.Double(value.Volcanoes);
        w.Double(value.PolarVortex);
        w.Double(value.PoleTilt);
        w.Double(value.PolarCyclones);
        w.Double(value.PolarJet);
        w.Bool(value.FaceLonDeg.HasValue);
        if (value.FaceLonDeg.HasValue)
        {
            w.Double(value.FaceLonDeg.Value);
        }
        w.Bool(value.FaceLatDeg.HasValue);
        if (value.FaceLatDeg.HasValue)
        {
            w.Double(value.FaceLatDeg.Value);
        }
        w.Double(value.FaceRollDeg);
        w.Bool(value.CellSize.HasValue);
        if (value.CellSize.HasValue)
        {
            w.Double(value.CellSize.Value);
        }
        // DerivedCellSize is written in addition to the optional authored CellSize, so both values
        // contribute to the fingerprint.
        w.Double(value.DerivedCellSize);
        w.Leave();
    }

    /// <summary>
    /// Writes a haze layer's id, its altitude range, color, opacity, grain and wind speed. Opacity
    /// and grain are written as floats.
    /// </summary>
    internal static void WriteBodyHazeLayer(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyHazeLayer value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyHazeLayer");
        w.String(value.Id);
        w.Double(value.BaseAltitudeMetres);
        w.Double(value.TopAltitudeMetres);
        w.UInt(value.Color);
        w.Float(value.Opacity);
        w.Float(value.Grain);
        w.Double(value.WindMetresPerSecond);
        w.Leave();
    }

    /// <summary>
    /// Writes the enabled and terminator flags first, then the day length, phase and brightness
    /// values.
    /// </summary>
    internal static void WriteBodyLighting(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyLighting value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyLighting");
        w.Bool(value.Enabled);
        w.Bool(value.Terminator);
        w.Double(value.DayLengthSeconds);
        w.Double(value.PhaseRad);
        w.Double(value.NightBrightness);
        w.Double(value.GroundNightBrightness);
        w.Double(value.TerminatorSoftness);
        w.Leave();
    }

    /// <summary>
    /// Writes an optional color behind a HasValue flag, after the enabled flag and before the
    /// shading and fade numbers.
    /// </summary>
    internal static void WriteBodyLimbShading(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyLimbShading value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyLimbShading");
        w.Bool(value.Enabled);
        w.Bool(value.Color.HasValue);
        if (value.Color.HasValue)
        {
            w.UInt(value.Color.Value);
        }
        w.Double(value.Strength);
        w.Double(value.Width);
        w.Double(value.Softness);
        w.Double(value.FadeStart);
        w.Double(value.FadeEnd);
        w.Leave();
    }

    /// <summary>
    /// Writes no presence flag. Callers reach it through Orbit.Value or as a binary's relative
    /// orbit. The four orbital doubles come first and the Prograde flag last.
    /// </summary>
    internal static void WriteBodyOrbitDef(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyOrbitDef value)
    {
        w.Enter();
        w.String("BodyOrbitDef");
        w.Double(value.Periapsis);
        w.Double(value.Apoapsis);
        w.Double(value.ArgumentOfPeriapsis);
        w.Double(value.MeanAnomalyAtEpoch);
        w.Bool(value.Prograde);
        w.Leave();
    }

    /// <summary>
    /// Writes the texture, surface texture, height map, relief format and mapping strings,
    /// interleaved with the numeric picture settings in a fixed order.
    /// </summary>
    internal static void WriteBodyPicture(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyPicture value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyPicture");
        w.String(value.Texture);
        w.Double(value.RotationRad);
        w.Double(value.Cutout);
        w.Double(value.MapGlowAspect);
        w.Double(value.MaxFlightRadiusPixels);
        w.String(value.SurfaceTexture);
        w.UInt(value.Tint);
        w.Double(value.SurfaceFadeStartPixels);
        w.Double(value.SurfaceFadeEndPixels);
        w.String(value.HeightMap);
        w.Double(value.ReliefStrength);
        w.String(value.ReliefFormat);
        w.String(value.Mapping);
        w.Leave();
    }

    /// <summary>
    /// Writes the albedo and emissivity first. The surface temperature and outgoing infrared values
    /// are optional and are each preceded by a HasValue flag.
    /// </summary>
    internal static void WriteBodyRadiation(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyRadiation value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyRadiation");
        w.Double(value.BondAlbedo);
        w.Double(value.InfraredEmissivity);
        w.Bool(value.SurfaceTemperatureK.HasValue);
        if (value.SurfaceTemperatureK.HasValue)
        {
            w.Double(value.SurfaceTemperatureK.Value);
        }
        w.Double(value.NightTemperatureK);
        w.Double(value.InternalHeatFluxWPerM2);
        w.Bool(value.OutgoingInfraredWPerM2.HasValue);
        if (value.OutgoingInfraredWPerM2.HasValue)
        {
            w.Double(value.OutgoingInfraredWPerM2.Value);
        }
        w.Double(value.EmissionAltitudeMetres);
        w.Leave();
    }

    /// <summary>
    /// Writes no presence flag. BodyDef reaches it through Resources.Value. The four abundance
    /// numbers and the optional deposit count come before the region plan, which is written last.
    /// </summary>
    internal static void WriteBodyResources(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyResources value)
    {
        w.Enter();
        w.String("BodyResources");
        w.Double(value.Metal);
        w.Double(value.Rare);
        w.Double(value.Fuel);
        w.Double(value.Exotic);
        w.Bool(value.DepositCount.HasValue);
        if (value.DepositCount.HasValue)
        {
            w.Int(value.DepositCount.Value);
        }
        WriteResourceRegionPlan(w, value.Regions);
        w.Leave();
    }

    /// <summary>
    /// Writes one ring band's radius fractions, color, alpha, ringlet settings and seed after a
    /// presence flag. Alpha is written as a float.
    /// </summary>
    internal static void WriteBodyRingBand(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyRingBand value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyRingBand");
        w.Double(value.InnerRadiusFraction);
        w.Double(value.OuterRadiusFraction);
        w.UInt(value.Color);
        w.Float(value.Alpha);
        w.Double(value.Ringlets);
        w.Double(value.RingletScale);
        w.Int(value.Seed);
        w.Leave();
    }

    /// <summary>
    /// Writes the ring geometry, including optional inner and outer fractions behind HasValue
    /// flags. The bands list comes next, followed by the profile file, detail settings and optional
    /// fade distances.
    /// </summary>
    internal static void WriteBodyRings(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyRings value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyRings");
        w.Double(value.TiltDeg);
        w.Double(value.RotationDeg);
        w.Bool(value.InnerRadiusFraction.HasValue);
        if (value.InnerRadiusFraction.HasValue)
        {
            w.Double(value.InnerRadiusFraction.Value);
        }
        w.Bool(value.OuterRadiusFraction.HasValue);
        if (value.OuterRadiusFraction.HasValue)
        {
            w.Double(value.OuterRadiusFraction.Value);
        }
        w.Double(value.Opacity);
        if (value.Bands is null)
        {
            w.Int(-1);
        }
        else
        {
            // Bands are written in list order between Opacity and ProfileFile, and a null list
            // writes -1 instead of a count.
            w.Count(value.Bands.Count);
            for (var index = 0; index < value.Bands.Count; index++)
            {
                WriteBodyRingBand(w, value.Bands[index]);
            }
        }
        w.String(value.ProfileFile);
        w.Double(value.Detail);
        w.Double(value.ShadowStrength);
        w.Int(value.Seed);
        w.Bool(value.FadeStartPixels.HasValue);
        if (value.FadeStartPixels.HasValue)
        {
            w.Double(value.FadeStartPixels.Value);
        }
        w.Bool(value.FadeEndPixels.HasValue);
        if (value.FadeEndPixels.HasValue)
        {
            w.Double(value.FadeEndPixels.Value);
        }
        w.Bool(value.DustDisk);
        w.Leave();
    }

    /// <summary>
    /// Writes the rock density, size range, size bias and tilt, then an alpha as a float, an
    /// optional tint behind a HasValue flag and the seed.
    /// </summary>
    internal static void WriteBodyRocks(ContentHashWriter w, global::GarleZa.Core.Bodies.BodyRocks value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodyRocks");
        w.Double(value.Density);
        w.Double(value.MinSizeMetres);
        w.Double(value.MaxSizeMetres);
        w.Double(value.SizeBias);
        w.Double(value.MaxTiltRad);
        w.Float(value.Alpha);
        w.Bool(value.Tint.HasValue);
        if (value.Tint.HasValue)
        {
            w.UInt(value.Tint.Value);
        }
        w.Int(value.Seed);
        w.Leave();
    }

    /// <summary>
    /// Writes one gradient stop as its altitude followed by its color, after a presence flag.
    /// </summary>
    internal static void WriteBodySkyGradientStop(ContentHashWriter w, global::GarleZa.Core.Bodies.BodySkyGradientStop value)
    {
        w.Bool(value is not null);
        if (value is null)
        {
            return;
        }

        w.Enter();
        w.String("BodySkyGradientStop");
        w.Double(value.AltitudeMetres);
        w.UInt(value.Color);
        w.Leave();
    }
}
