/*
 * Converts one asteroid spawn between its JSON object and an AsteroidPlacement. TryFromJson reads
 * every field and records each problem in the shared CodecErrors list under a dotted path such as
 * "path.orbit". It keeps going after a bad field, so one pass can report several errors, and it
 * returns null when any check failed. FromJson wraps TryFromJson and turns any recorded error into
 * an exception. ToJson writes the reverse form and leaves out the keys whose values TryFromJson
 * would fill in by default anyway.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Asteroids;

/// <summary>
/// Reads and writes the JSON form of one asteroid spawn, so the same parsing, key set and
/// limit rules serve every caller alike.
/// </summary>
public static class AsteroidPlacementCodec
{
    /// <summary>Throwing variant for tooling and tests, mirroring <see cref="ModCodec"/>.</summary>
    public static AsteroidPlacement FromJson(JsonObject json, string path)
    {
        // A fresh error list means any entry in it came from this one object.
        var errors = new CodecErrors();
        var placement = TryFromJson(json, path, errors);
        // TryFromJson returns null whenever it recorded an error, so the emptiness test is a
        // second guard on the same rule.
        if (placement is null || errors.IsNotEmpty)
        {
            throw new ModCodecException(errors.ToList());
        }

        return placement;
    }

    public static AsteroidPlacement? TryFromJson(JsonObject json, string path, CodecErrors errors)
    {
        // ok ends up false as soon as any reader records an error; the early exit below relies on
        // it instead of re-checking every value.
        var ok = true;
        var id = NonEmptyString(json, "id", path, errors, ref ok);
        var name = NonEmptyString(json, "name", path, errors, ref ok);
        var partId = NonEmptyString(json, "partId", path, errors, ref ok);
        var bodyId = NonEmptyString(json, "bodyId", path, errors, ref ok);

        // A missing orbit stops the read at once, so errors in the optional top-level keys further
        // down are not reported in that case.
        if (json["orbit"] is not JsonObject orbitJson)
        {
            errors.Add($"{path}: 'orbit' object is required");
            return null;
        }

        var orbitPath = $"{path}.orbit";
        var periapsis = ReadDouble(orbitJson, "periapsisAltitudeMetres", orbitPath, errors, ref ok, required: true);
        var apoapsis = ReadDouble(orbitJson, "apoapsisAltitudeMetres", orbitPath, errors, ref ok, required: true);
        // When the keys are absent, the ellipse defaults to argument of periapsis 0, true anomaly
        // π and prograde motion; a true anomaly of π puts the spawn point at apoapsis.
        var argumentOfPeriapsis = ReadDouble(orbitJson, "argumentOfPeriapsisRad", orbitPath, errors, ref ok, required: false) ?? 0d;
        var trueAnomaly = ReadDouble(orbitJson, "trueAnomalyAtSpawnRad", orbitPath, errors, ref ok, required: false) ?? Math.PI;
        var prograde = true;
        // A JSON null here counts as absent, because System.Text.Json gives null for it, so
        // prograde stays true.
        if (orbitJson["prograde"] is { } progradeNode)
        {
            if (progradeNode is JsonValue value && value.TryGetValue(out bool isPrograde))
            {
                prograde = isPrograde;
            }
            else
            {
                errors.Add($"{orbitPath}: 'prograde' must be a boolean");
                ok = false;
            }
        }

        var angle = ReadDouble(json, "initialAngleRad", path, errors, ref ok, required: false) ?? 0d;
        var spin = ReadDouble(json, "spinRadPerSec", path, errors, ref ok, required: false) ?? 0d;
        double? size = ReadDouble(json, "sizeMetres", path, errors, ref ok, required: false);
        if (size is { } sizeMetres && !RockVariant.IsValidSize(sizeMetres))
        {
            errors.Add($"{path}: 'sizeMetres' must be above 0 and at most {20_000d:0} m");
            ok = false;
        }

        double? mass = ReadDouble(json, "massKg", path, errors, ref ok, required: false);
        if (mass is { } massKg && !RockVariant.IsValidMass(massKg))
        {
            // The format "0e0" shows 1e18 as "1e18".
            errors.Add($"{path}: 'massKg' must be above 0 and at most {1e18:0e0} kg");
            ok = false;
        }

        uint? mapColor = null;
        if (json["mapColor"] is { } mapColorNode)
        {
            if (ColorHex.TryParse(mapColorNode, out var parsed))
            {
                mapColor = parsed;
            }
            else
            {
                errors.Add($"{path}: 'mapColor' must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
                ok = false;
            }
        }

        string? vesselId = null;
        if (json["vesselId"] is { } vesselNode)
        {
            if (vesselNode is JsonValue value && value.TryGetValue(out string? explicitId) && !string.IsNullOrWhiteSpace(explicitId))
            {
                vesselId = explicitId;
            }
            else
            {
                errors.Add($"{path}: 'vesselId' must be a non-empty string");
                ok = false;
            }
        }

        // Each missing value already recorded its own message in a reader, so returning null here
        // adds nothing to the error list.
        if (!ok || id is null || name is null || partId is null || bodyId is null
            || periapsis is null || apoapsis is null)
        {
            return null;
        }

        // Altitudes above the surface; checks against a concrete body happen in validation.
        if (periapsis.Value < 0d)
        {
            errors.Add($"{orbitPath}: periapsisAltitudeMetres must not be below the body's radius");
            return null;
        }

        // Equal altitudes are accepted and give a circular orbit.
        if (apoapsis.Value < periapsis.Value)
        {
            errors.Add($"{orbitPath}: apoapsisAltitudeMetres must not be below the periapsis");
            return null;
        }

        return new AsteroidPlacement
        {
            Id = id,
            Name = name,
            PartId = partId,
            BodyId = bodyId,
            Orbit = new AsteroidOrbit(periapsis.Value, apoapsis.Value, argumentOfPeriapsis, trueAnomaly, prograde),
            InitialAngleRad = angle,
            SpinRadPerSec = spin,
            SizeMetres = size,
            MassKg = mass,
            MapColorArgb = mapColor,
            VesselId = vesselId,
        };
    }

    public static JsonObject ToJson(AsteroidPlacement def)
    {
        // All five orbit keys are written, defaults included, so the orbit stored in the JSON
        // stays explicit.
        var orbit = new JsonObject
        {
            ["periapsisAltitudeMetres"] = def.Orbit.PeriapsisAltitudeMetres,
            ["apoapsisAltitudeMetres"] = def.Orbit.ApoapsisAltitudeMetres,
            ["argumentOfPeriapsisRad"] = def.Orbit.ArgumentOfPeriapsisRad,
            ["trueAnomalyAtSpawnRad"] = def.Orbit.TrueAnomalyAtSpawnRad,
            ["prograde"] = def.Orbit.Prograde,
        };
        var json = new JsonObject
        {
            ["id"] = def.Id,
            ["name"] = def.Name,
            ["partId"] = def.PartId,
            ["bodyId"] = def.BodyId,
            ["orbit"] = orbit,
        };
        // A zero angle or spin is left out because TryFromJson reads an absent key as 0; the
        // result after a round trip is the same.
        if (def.InitialAngleRad != 0d)
        {
            json["initialAngleRad"] = def.InitialAngleRad;
        }

        if (def.SpinRadPerSec != 0d)
        {
            json["spinRadPerSec"] = def.SpinRadPerSec;
        }

        if (def.SizeMetres is { } size)
        {
            json["sizeMetres"] = size;
        }

        if (def.MassKg is { } mass)
        {
            json["massKg"] = mass;
        }

        if (def.MapColorArgb is { } mapColor)
        {
            // ColorHex.Format writes the ARGB value back as a hex string in the form that TryParse
            // accepts.
            json["mapColor"] = ColorHex.Format(mapColor);
        }

        if (def.VesselId is { } vesselId)
        {
            json["vesselId"] = vesselId;
        }

        return json;
    }

    private static string? NonEmptyString(JsonObject json, string key, string path, CodecErrors errors, ref bool ok)
    {
        // A missing key, a JSON null, a non-string or an all-whitespace string each fail with the
        // same message.
        if (json[key] is JsonValue value && value.TryGetValue(out string? result) && !string.IsNullOrWhiteSpace(result))
        {
            return result;
        }

        errors.Add($"{path}: '{key}' must be a non-empty string");
        ok = false;
        return null;
    }

    /// <summary>
    /// A finite number, or null after recording why. Absent optional keys return null with
    /// no error; absent required keys record one. Infinity and NaN are rejected here so they
    /// are reported against the file.
    /// </summary>
    private static double? ReadDouble(JsonObject json, string key, string path, CodecErrors errors, ref bool ok, bool required)
    {
        // A JSON null value is handled like an absent key: it is an error only when the key is
        // required.
        if (json[key] is not { } node)
        {
            if (required)
            {
                errors.Add($"{path}: '{key}' is required");
                ok = false;
            }

            return null;
        }

        // A value that converts but is NaN or infinite is rejected with the same message as a
        // non-number.
        if (node is JsonValue value && TryNumber(value, out var number) && double.IsFinite(number))
        {
            return number;
        }

        errors.Add($"{path}: '{key}' must be a finite number");
        ok = false;
        return null;
    }

    private static bool TryNumber(JsonValue value, out double number)
    {
        // The conversion to double is tried first; when it fails, a long is tried and widened, so
        // an integer value such as 3 is read as 3.0.
        if (value.TryGetValue(out number))
        {
            return true;
        }

        if (value.TryGetValue(out long integer))
        {
            number = integer;
            return true;
        }

        // NaN is set on failure, but callers go by the false return value and never use it.
        number = double.NaN;
        return false;
    }
}
