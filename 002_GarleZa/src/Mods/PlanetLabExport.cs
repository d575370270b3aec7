using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.Mods;

/// <summary>
/// Planet Lab's "Make mod": turns the planet on a player's workbench into an
/// ordinary mod. The body's shape and art are carried as exported JSON: the
/// fork is bodyPatches plus a picture under bodyArt/ and a liquid depth map
/// beside it. The system itself stays whatever the player has.
/// </summary>
public static class PlanetLabExport
{
    // The picture's working size.
    public const int PictureSize = 1024;

    // One full turn, in radians, for the seeded mean anomaly.
    private const double AnomalyTurns = 2 * Math.PI;

    /// <summary>
    /// What the export needs, and what to write it with. Split from `Build` so
    /// the layer that writes these bytes never sees the frame.
    /// </summary>
    /// <param name="Patch">
    /// The exported body, dressed as the fork: the given `id` and name, an
    /// `appearance.picture`, and the template's own geography removed.
    /// </param>
    /// <param name="LiquidSidecar">The baked liquid depth map.</param>
    /// <param name="LiquidPath">Where the sidecar is written, inside the mod.</param>
    public sealed record Result(JsonObject Patch, byte[] LiquidSidecar, string LiquidPath);

    /// <summary>
    /// Dressed as a fork: the template's ground zones, water maps and terrain
    /// features are dropped, so the mod carries the player's shape and not
    /// the template's geography.
    /// </summary>
    private static void DropTemplateGeography(JsonObject patch)
    {
        patch.Remove("groundZones");
        // Keys are removed only where present, and a body with no `water` or `terrain` object
        // passes through with just the ground zones dropped.
        if (patch["water"] is JsonObject w)
        {
            w.Remove("map");
            w.Remove("mapFile");
            w.Remove("depthMapFile");
            w.Remove("depthAtWhiteMetres");
        }
        if (patch["terrain"] is JsonObject t)
        {
            t.Remove("features");
        }
    }

    /// <summary>
    /// Point the generated art at the face the view shows. Only longitude and
    /// latitude are stored here; the roll is left at zero, because the picture
    /// carries it as its own rotation (see `Build`).
    /// </summary>
    private static void ApplyFace(JsonObject patch, float[] bodyFromView)
    {
        // A body with no generated art keeps its appearance untouched here.
        if (patch["appearance"]?["generatedArt"] is not JsonObject generatedArt) return;
        var (lon, lat, _) = PlanetArtBaker.FaceOf(bodyFromView);
        generatedArt["faceLonDeg"] = lon;
        generatedArt["faceLatDeg"] = lat;
        generatedArt["faceRollDeg"] = 0.0;
    }

    public static Result Build(JsonObject current, string bodyId, string name,
        ulong seed, float[] bodyFromView, string pictureRef)
    {
        // Works on a deep copy, so `current` is left unchanged. Only the seed's last three decimal
        // digits place the orbit: seed 12345 gives 345/1000 of a turn, about 2.168 rad, always
        // within [0, 2π).
        var patch = (JsonObject)current.DeepClone();
        patch["id"] = bodyId;
        patch["name"] = name;
        // The seed places the planet along its orbit, so two mods from one
        // workbench body do not start at the same point.
        if (patch["orbit"] is JsonObject orbit)
            orbit["meanAnomalyAtEpoch"] = seed % 1000UL / 1000.0 * AnomalyTurns;
        DropTemplateGeography(patch);
        ApplyFace(patch, bodyFromView);

        // Baked while the generated art is still in place.
        var liquid = GeneratedLiquidMap.BakeForSave(patch, bodyId, null);

        // The generated art gives way to the exported picture.
        if (patch["appearance"] is not JsonObject appearance)
            throw new InvalidOperationException("The planet has no appearance to export.");
        _ = appearance["generatedArt"];
        // Removed only after the liquid bake above, which reads it.
        appearance.Remove("generatedArt");
        appearance["picture"] = new JsonObject
        {
            ["texture"] = pictureRef,
            ["mapping"] = "polar",
            ["cutout"] = 0.96,
            // The face's roll, as the angle the picture is turned by.
            ["rotationRad"] = PlanetArtBaker.PictureRotationForRoll(
                PlanetArtBaker.FaceOf(bodyFromView).Item3),
            ["maxFlightRadiusPixels"] = 0.0
        };
        return new Result(patch,
            liquid,
            GeneratedLiquidMap.SidecarPath(bodyId));
    }

    /// <summary>
    /// The whole operation, down to the filesystem. Gives back the manifest's id.
    ///
    /// `takenBodyIds` is the body ids already in use, so the new body's id is
    /// resolved against them as well as against the installed mods.
    /// </summary>
    public static string WriteMod(ModStore store, string name, JsonObject current,
        ulong seed, float[] bodyFromView, byte[] picturePng, IReadOnlySet<string> takenBodyIds)
    {
        var id = ModIdentity.ComposeUniqueId("rf.", name, "planet", store.Contains);
        // A body id is also refused when the same suffix under "rf." is an installed mod id. For
        // example, "rf.body.mars" is taken when mod "rf.mars" exists. The slice drops the first
        // eight characters, the length of "rf.body.".
        var bodyId = ModIdentity.ComposeUniqueId("rf.body.", name, "planet",
            (string candidate) => takenBodyIds.Contains(candidate)
                || store.Contains("rf." + candidate["rf.body.".Length..]));
        // The picture's path is derived from the body id, not the mod id.
        var export = Build(current, bodyId, name, seed, bodyFromView,
            ModLayout.BodyPicturePath(bodyId));

        // A blank manifest, not the player's current system.
        var manifest = store.CreateBlank(id, name);
        // The manifest is written before the sprite and depth map. If one of those writes throws,
        // the manifest has already been written.
        var patches = new JsonArray();
        AotJson.Add(patches, export.Patch);
        store.WriteManifest(manifest.With(bodies: patches));
        store.WriteBodySprite(id, bodyId, picturePng);
        // No depth-map file is written when the bake gave back none.
        if (export.LiquidSidecar is not null)
            store.WriteBodyLiquidMap(id, bodyId, export.LiquidSidecar);
        return id;
    }
}
