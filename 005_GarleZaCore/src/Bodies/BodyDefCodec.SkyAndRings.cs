/*
 * Converts the sky, cloud, haze, ring, surface-texture, orbit and atmosphere parts of a body
 * definition between model types and System.Text.Json nodes. The writers build JsonObjects and
 * leave out several keys while they hold a default value. The readers take a parent object and a
 * dotted path, add messages to a shared CodecErrors, and return a fallback or null instead of
 * throwing. Cloud and haze layers are read and range-checked on their own, and
 * ValidateAtmosphereVisualExtents then checks their heights against the physical AtmosphereDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Reads and writes <see cref="BodyDef"/> files via a tolerant node-level codec: invalid
/// content is reported as a collected error and falls back to a default rather than
/// aborting the load.
/// </summary>
public static partial class BodyDefCodec
{
  /// <summary>
  /// Enabled, phase, the two night brightness values and softness are always written. The
  /// terminator key is written only when it is false, and dayLengthSeconds only when it is
  /// non-zero, so a missing key here means true or 0.0.
  /// </summary>
  private static JsonObject LightingToJson(BodyLighting l)
  {
    JsonObject appearance = new()
    {
      ["enabled"] = l.Enabled,
    };

    if (!l.Terminator)
      appearance["terminator"] = false;
    if (l.DayLengthSeconds != 0.0)
      appearance["dayLengthSeconds"] = l.DayLengthSeconds;

    appearance["phaseRad"] = l.PhaseRad;
    appearance["nightBrightness"] = l.NightBrightness;
    appearance["groundNightBrightness"] = l.GroundNightBrightness;
    appearance["terminatorSoftness"] = l.TerminatorSoftness;

    return appearance;
  }

  /// <summary>
  /// The source and style enums go through their name helpers, and both colours are formatted as
  /// hex strings. Evolution is written only when it is not exactly 1.0, mapFile only when it is
  /// non-blank, and each nullable field only when it holds a value.
  /// </summary>
  private static JsonObject CloudCoverToJson(BodyCloudCover c)
  {
    JsonObject appearance = new()
    {
      ["source"] = CloudCoverSourceName(c.Source),
      ["style"] = CloudCoverStyleName(c.Style),
      ["seed"] = c.Seed,
      ["coverage"] = c.Coverage,
      ["topColor"] = ColorHex.Format(c.TopColor),
      ["baseColor"] = ColorHex.Format(c.BaseColor),
      ["opacity"] = c.Opacity,
      ["bandStrength"] = c.BandStrength,
      ["stormCount"] = c.StormCount,
      ["polarCaps"] = c.PolarCaps,
      ["speedMetresPerSecond"] = c.SpeedMetresPerSecond,
      ["visualSpeed"] = c.VisualSpeed,
      ["differential"] = c.Differential,
      ["limbThickening"] = c.LimbThickening,
    };

    if (c.Evolution != 1.0)
      appearance["evolution"] = c.Evolution;
    if (!string.IsNullOrWhiteSpace(c.MapFile))
      appearance["mapFile"] = c.MapFile;
    if (c.PoleTilt.HasValue)
      appearance["poleTilt"] = c.PoleTilt.Value;
    if (c.FadeStartPixels.HasValue)
      appearance["fadeStartPixels"] = c.FadeStartPixels.Value;
    if (c.FadeEndPixels.HasValue)
      appearance["fadeEndPixels"] = c.FadeEndPixels.Value;

    return appearance;
  }

  /// <summary>
  /// An absent key and an explicit JSON null both yield 1.0 with no error. A value is accepted only
  /// if it is a number in the inclusive range 0 to 3. For example, 3.0 is kept, while 3.5 or a
  /// string adds one error and falls back to 1.0; the message formats the 3.0 limit as "3".
  /// </summary>
  private static double ReadFogStrength(JsonObject json, string appearancePath, CodecErrors errors)
  {
    if (json["fogStrength"] == null)
      return 1.0;
    if (json["fogStrength"] is JsonValue strengthNode &&
        TryReadDouble(strengthNode, out double strength) &&
        strength >= 0.0 && strength <= 3.0)
    {
      return strength;
    }

    errors.Add(JoinPath(appearancePath, "fogStrength") +
      $" must be a number from 0 to {3.0:0}");

    return 1.0;
  }

  /// <summary>
  /// The result is all or nothing. The loop keeps going after a bad stop so that every bad stop
  /// gets its own message, but any failure makes the whole gradient null.
  /// </summary>
  private static IReadOnlyList<BodySkyGradientStop>? ReadSkyGradient(
    JsonObject json, string appearancePath, CodecErrors errors)
  {
    if (json["skyGradient"] == null)
      return null;

    string path = JoinPath(appearancePath, "skyGradient");

    if (json["skyGradient"] is not JsonArray array)
    {
      errors.Add(path + " must be an array of {altitudeMetres, color} stops");
      return null;
    }

    // The array is sized to the input, so a skipped stop leaves a default slot behind; the flag
    // check below returns before SkyGradient.Problem could see such slots.
    BodySkyGradientStop[] stops = new BodySkyGradientStop[array.Count];
    bool allStopsParsed = true;

    for (int i = 0; i < array.Count; i++)
    {
      string stopPath = $"{path}[{i}]";
      if (array[i] is not JsonObject stopObject)
      {
        errors.Add(stopPath + " must be an object");
        allStopsParsed = false;
        continue;
      }

      if (stopObject["altitudeMetres"] is not JsonValue altitudeNode ||
          !TryReadDouble(altitudeNode, out double altitude))
      {
        errors.Add(JoinPath(stopPath, "altitudeMetres") + " must be a finite number");
        allStopsParsed = false;
        continue;
      }

      // RequiredColor receives the success flag by reference. OR-ing with 0xFF000000 forces the
      // top (alpha) byte to full, so any alpha given in the file is ignored: 0x40336699 becomes
      // 0xFF336699.
      uint color = RequiredColor(stopObject, "color", stopPath, errors, ref allStopsParsed);
      stops[i] = new BodySkyGradientStop
      {
        AltitudeMetres = altitude,
        Color = color | 0xFF000000u,
      };
    }

    if (!allStopsParsed)
      return null;

    // Problem judges the finished list as a whole, and its text is appended after the skyGradient
    // path.
    string? problem = SkyGradient.Problem(stops);
    if (problem != null)
    {
      errors.Add(path + " " + problem);
      return null;
    }

    return stops;
  }

  /// <summary>
  /// A missing atmosphereVisuals, or one of any non-object type, returns null without adding an
  /// error.
  /// </summary>
  private static BodyAtmosphereVisuals? ReadAtmosphereVisuals(
    JsonObject json, string appearancePath, CodecErrors errors)
  {
    if (json["atmosphereVisuals"] is not JsonObject visualsJson)
      return null;

    string path = JoinPath(appearancePath, "atmosphereVisuals");

    List<BodyCloudLayer> cloudLayers = new();
    if (visualsJson["cloudLayers"] is JsonArray cloudArray)
    {
      // More than three entries adds a single error, but the first three are still parsed. With
      // five entries, indices 0 to 2 are read and 3 and 4 are dropped.
      if (cloudArray.Count > 3)
      {
        errors.Add(
          JoinPath(path, "cloudLayers") +
          $" supports at most {3} layers");
      }

      int cloudCount = Math.Min(cloudArray.Count, 3);
      // Ordinal comparison means ids that differ only in case count as distinct.
      HashSet<string> cloudIds = new(StringComparer.Ordinal);

      for (int i = 0; i < cloudCount; i++)
      {
        string cloudPath = $"{JoinPath(path, "cloudLayers")}[{i}]";
        if (cloudArray[i] is not JsonObject cloudJson)
        {
          errors.Add(cloudPath + " must be an object");
          continue;
        }

        // Each field falls back to the default shown when its key is missing, and also when the
        // value is invalid, with an error in that case. SpanMetres is read from the
        // thicknessMetres key. A default id comes from the index, so entry 0 becomes "cloud-1".
        BodyCloudLayer layer = new()
        {
          Id = LayerString(cloudJson, "id", $"cloud-{i + 1}", cloudPath, errors),
          Style = LayerString(cloudJson, "style", "convective", cloudPath, errors),
          AltitudeMetres = LayerDouble(cloudJson, "altitudeMetres", 1500.0, cloudPath, errors),
          SpanMetres = LayerDouble(cloudJson, "thicknessMetres", 1200.0, cloudPath, errors),
          FeatureWidthMetres = LayerDouble(cloudJson, "featureWidthMetres", 900.0, cloudPath, errors),
          FeatureHeightMetres = LayerDouble(cloudJson, "featureHeightMetres", 320.0, cloudPath, errors),
          Coverage = (float)LayerDouble(cloudJson, "coverage", 0.45, cloudPath, errors),
          Clustering = (float)LayerDouble(cloudJson, "clustering", 0.35, cloudPath, errors),
          Color = LayerColor(cloudJson, "topColor", 0xFFFFFFFFu, cloudPath, errors),
          BaseColor = LayerColor(cloudJson, "baseColor", 0xFFB8C2CCu, cloudPath, errors),
          Opacity = (float)LayerDouble(cloudJson, "opacity", 0.85, cloudPath, errors),
          WindMetresPerSecond = LayerDouble(cloudJson, "windMetresPerSecond", 0.0, cloudPath, errors),
          Evolution = (float)LayerDouble(cloudJson, "evolution", 0.0, cloudPath, errors),
          Turbulence = (float)LayerDouble(cloudJson, "turbulence", 0.0, cloudPath, errors),
          LatitudeCentreRad = LayerDouble(cloudJson, "latitudeCentreRad", 0.0, cloudPath, errors),
          LatitudeSpreadRad = LayerDouble(cloudJson, "latitudeSpreadRad", Math.PI, cloudPath, errors),
          MinCameraZoom = LayerDouble(cloudJson, "minCameraZoom", 0.04, cloudPath, errors),
        };

        // A layer that fails validation is still added, so range problems show up only as errors
        // and never as a missing layer.
        ValidateCloudLayer(layer, cloudPath, cloudIds, errors);
        cloudLayers.Add(layer);
      }
    }

    List<BodyHazeLayer> hazeLayers = new();
    if (visualsJson["hazeLayers"] is JsonArray hazeArray)
    {
      if (hazeArray.Count > 2)
      {
        errors.Add(
          JoinPath(path, "hazeLayers") +
          $" supports at most {2} layers");
      }

      // Haze layers follow the same cap rule with a limit of two. Their default ids are "haze-1"
      // and "haze-2".
      int hazeCount = Math.Min(hazeArray.Count, 2);
      HashSet<string> hazeIds = new(StringComparer.Ordinal);

      for (int i = 0; i < hazeCount; i++)
      {
        string hazePath = $"{JoinPath(path, "hazeLayers")}[{i}]";
        if (hazeArray[i] is not JsonObject hazeJson)
        {
          errors.Add(hazePath + " must be an object");
          continue;
        }

        BodyHazeLayer layer = new()
        {
          Id = LayerString(hazeJson, "id", $"haze-{i + 1}", hazePath, errors),
          BaseAltitudeMetres = LayerDouble(hazeJson, "baseAltitudeMetres", 0.0, hazePath, errors),
          TopAltitudeMetres = LayerDouble(hazeJson, "topAltitudeMetres", 10000.0, hazePath, errors),
          Color = LayerColor(hazeJson, "color", 0x66FFFFFFu, hazePath, errors),
          Opacity = (float)LayerDouble(hazeJson, "opacity", 0.2, hazePath, errors),
          Grain = (float)LayerDouble(hazeJson, "grain", 0.15, hazePath, errors),
          WindMetresPerSecond = LayerDouble(hazeJson, "windMetresPerSecond", 0.0, hazePath, errors),
        };

        ValidateHazeLayer(layer, hazePath, hazeIds, errors);
        hazeLayers.Add(layer);
      }
    }

    // The result is null when no layer survived, even if the arrays were present and every entry
    // was rejected as a non-object.
    if (cloudLayers.Count == 0 && hazeLayers.Count == 0)
      return null;

    return new BodyAtmosphereVisuals
    {
      CloudLayers = cloudLayers,
      HazeLayers = hazeLayers,
    };
  }

  /// <summary>
  /// A missing key or JSON null returns the fallback silently. A non-string or whitespace-only
  /// value returns the fallback and adds an error.
  /// </summary>
  private static string LayerString(
    JsonObject json, string key, string fallback, string path, CodecErrors errors)
  {
    if (json[key] == null)
      return fallback;

    if (json[key] is JsonValue value &&
        value.TryGetValue<string>(out string? text) &&
        !string.IsNullOrWhiteSpace(text))
    {
      return text;
    }

    errors.Add(JoinPath(path, key) + " must be a non-empty string");
    return fallback;
  }

  /// <summary>
  /// Absent or null returns the fallback silently; anything TryReadDouble rejects adds an error and
  /// also returns the fallback.
  /// </summary>
  private static double LayerDouble(JsonObject json, string key, double fallback,
    string path, CodecErrors errors)
  {
    if (json[key] == null)
      return fallback;

    if (json[key] is JsonValue value && TryReadDouble(value, out double number))
      return number;

    errors.Add(JoinPath(path, key) + " must be a finite number");
    return fallback;
  }

  /// <summary>
  /// Accepts whatever TryParseColor accepts and reports everything else with the two hex forms in
  /// the message.
  /// </summary>
  private static uint LayerColor(JsonObject json, string key, uint fallback,
    string path, CodecErrors errors)
  {
    if (json[key] == null)
      return fallback;

    if (TryParseColor(json[key], out uint color))
      return color;

    errors.Add(JoinPath(path, key) + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
    return fallback;
  }

  /// <summary>
  /// The checks are independent, so one layer can produce several messages. The id set is shared by
  /// all cloud layers of one body. An explicit id "cloud-2" on entry 0 therefore collides with the
  /// default id of entry 1. Coverage and opacity exclude zero, while clustering, evolution and
  /// turbulence include it. The default latitude spread of π sits on the inclusive upper bound and
  /// passes.
  /// </summary>
  private static void ValidateCloudLayer(BodyCloudLayer layer, string path,
    HashSet<string> ids, CodecErrors errors)
  {
    if (!ids.Add(layer.Id))
      errors.Add(path + ".id must be unique");

    if (!CloudStyles.Contains(layer.Style))
      errors.Add(path + ".style is not supported");

    if (!double.IsFinite(layer.AltitudeMetres) || layer.AltitudeMetres < 0.0)
      errors.Add(path + ".altitudeMetres must be finite and ≥ 0");
    if (!double.IsFinite(layer.SpanMetres) || layer.SpanMetres < 0.0)
      errors.Add(path + ".thicknessMetres must be finite and ≥ 0");
    if (!double.IsFinite(layer.FeatureWidthMetres) || layer.FeatureWidthMetres <= 0.0)
      errors.Add(path + ".featureWidthMetres must be finite and > 0");
    if (!double.IsFinite(layer.FeatureHeightMetres) || layer.FeatureHeightMetres <= 0.0)
      errors.Add(path + ".featureHeightMetres must be finite and > 0");
    if (!float.IsFinite(layer.Coverage) || layer.Coverage <= 0f || layer.Coverage > 1f)
      errors.Add(path + ".coverage must be in (0, 1]");
    if (!float.IsFinite(layer.Clustering) || layer.Clustering < 0f || layer.Clustering > 1f)
      errors.Add(path + ".clustering must be in [0, 1]");
    if (!float.IsFinite(layer.Opacity) || layer.Opacity <= 0f || layer.Opacity > 1f)
      errors.Add(path + ".opacity must be in (0, 1]");
    if (!double.IsFinite(layer.WindMetresPerSecond))
      errors.Add(path + ".windMetresPerSecond must be finite");
    if (!float.IsFinite(layer.Evolution) || layer.Evolution < 0f || layer.Evolution > 1f)
      errors.Add(path + ".evolution must be in [0, 1]");
    if (!float.IsFinite(layer.Turbulence) || layer.Turbulence < 0f || layer.Turbulence > 1f)
      errors.Add(path + ".turbulence must be in [0, 1]");
    if (!double.IsFinite(layer.LatitudeCentreRad))
      errors.Add(path + ".latitudeCentreRad must be finite");
    if (!double.IsFinite(layer.LatitudeSpreadRad) ||
        layer.LatitudeSpreadRad <= 0.0 || layer.LatitudeSpreadRad > Math.PI)
      errors.Add(path + ".latitudeSpreadRad must be in (0, π]");
    if (!double.IsFinite(layer.MinCameraZoom) || layer.MinCameraZoom <= 0.0)
      errors.Add(path + ".minCameraZoom must be finite and > 0");
  }

  /// <summary>
  /// The top must be strictly above the base. The defaults of 0 and 10000 pass, but a base of 12000
  /// with no top set fails against the default top of 10000.
  /// </summary>
  private static void ValidateHazeLayer(BodyHazeLayer layer, string path,
    HashSet<string> ids, CodecErrors errors)
  {
    if (!ids.Add(layer.Id))
      errors.Add(path + ".id must be unique");

    if (!double.IsFinite(layer.BaseAltitudeMetres) || layer.BaseAltitudeMetres < 0.0)
      errors.Add(path + ".baseAltitudeMetres must be finite and ≥ 0");
    if (!double.IsFinite(layer.TopAltitudeMetres) ||
        layer.TopAltitudeMetres <= layer.BaseAltitudeMetres)
      errors.Add(path + ".topAltitudeMetres must be finite and above the base");
    if (!float.IsFinite(layer.Opacity) || layer.Opacity <= 0f || layer.Opacity > 1f)
      errors.Add(path + ".opacity must be in (0, 1]");
    if (!float.IsFinite(layer.Grain) || layer.Grain < 0f || layer.Grain > 1f)
      errors.Add(path + ".grain must be in [0, 1]");
    if (!double.IsFinite(layer.WindMetresPerSecond))
      errors.Add(path + ".windMetresPerSecond must be finite");
  }

  /// <summary>
  /// Does nothing when there are no visuals. Visuals without an atmosphere produce one error and
  /// skip the per-layer checks. Messages name layers by their Id rather than by index.
  /// </summary>
  private static void ValidateAtmosphereVisualExtents(
    BodyAtmosphereVisuals? visuals, AtmosphereDef? atmosphere, string path,
    CodecErrors errors)
  {
    if (visuals == null)
      return;

    if (atmosphere == null)
    {
      errors.Add(path + " requires a physical atmosphere block");
      return;
    }

    double top = atmosphere.Value.TopAltitude;

    foreach (BodyCloudLayer cloud in visuals.CloudLayers)
    {
      // HighestExtentMetres is tested against both a 100 m floor and the atmosphere top.
      if (cloud.HighestExtentMetres < 100.0)
      {
        errors.Add(
          path + ".cloudLayers[" + cloud.Id + "] must rise at least " +
          $"{100.0:0} m above the ground");
      }
      if (cloud.HighestExtentMetres > top)
      {
        errors.Add(
          path + ".cloudLayers[" + cloud.Id + "] extends above atmosphere.topAltitude. " +
          "Raise the atmosphere top to make it taller (this also moves where air " +
          "drag and heating end).");
      }
    }

    foreach (BodyHazeLayer haze in visuals.HazeLayers)
    {
      // Haze is checked only against the atmosphere top; it has no minimum height.
      if (haze.TopAltitudeMetres > top)
      {
        errors.Add(
          path + ".hazeLayers[" + haze.Id + "] extends above atmosphere.topAltitude. " +
          "Raise the atmosphere top to make it taller (this also moves where air " +
          "drag and heating end).");
      }
    }
  }

  /// <summary>
  /// An absent key or JSON null returns null silently; any other non-object value is reported.
  /// </summary>
  private static BodyRings? ReadRings(
    JsonObject json, string appearancePath, CodecErrors errors)
  {
    if (json["rings"] == null)
      return null;

    string path = JoinPath(appearancePath, "rings");

    if (json["rings"] is not JsonObject ringsObject)
    {
      errors.Add(path + " must be an object");
      return null;
    }

    return ReadRingsObject(ringsObject, path, errors);
  }

  /// <summary>
  /// Counting errors from startErrors means only messages added during this call can make the
  /// result null, not earlier ones in the same collection.
  /// </summary>
  public static BodyRings? ReadRingsObject(
    JsonObject obj, string path, CodecErrors errors)
  {
    int startErrors = errors.Count;

    // The loose fraction format is chosen only when "layers" is absent and "bands" is an array. If
    // "bands" holds some other type and there are no layers, the rings get no bands and no error.
    bool fractionBands = obj["layers"] == null && obj["bands"] is JsonArray;

    var parsedBands = new List<BodyRingBand>();
    if (fractionBands)
    {
      foreach (JsonNode? node in (JsonArray)obj["bands"]!)
      {
        if (node is not JsonObject b)
          continue;
        double inner = OptionalDouble(b, "innerRadiusFraction", 1.2);
        double outer = OptionalDouble(b, "outerRadiusFraction", 1.5);
        // The test is written as a negation, so NaN values fail every comparison and the band is
        // skipped. Bad bands in this format are dropped without any error, and alpha is clamped to
        // 0..1 rather than reported.
        if (!(inner > 0.0 && outer > inner && outer <= 100000.0))
          continue;
        parsedBands.Add(new BodyRingBand
        {
          InnerRadiusFraction = inner,
          OuterRadiusFraction = outer,
          Color = ReadColor(b, "color", 0xFFC9B98F),
          Alpha = (float)Math.Clamp(OptionalDouble(b, "alpha", 0.55), 0.0, 1.0),
        });
      }
    }
    else if (obj["layers"] != null)
    {
      if (obj["layers"] is not JsonArray layers)
      {
        errors.Add(JoinPath(path, "layers") + " must be an array");
        return null;
      }
      for (int i = 0; i < layers.Count; i++)
      {
        string layerPath = $"{JoinPath(path, "layers")}[{i}]";
        if (layers[i] is not JsonObject layer)
        {
          errors.Add(layerPath + " must be an object");
          continue;
        }
        // This is a null check, so an explicit JSON null for inner or outer counts as missing and
        // skips the layer.
        if (layer["inner"] == null || layer["outer"] == null)
        {
          errors.Add(layerPath + " needs inner and outer");
          continue;
        }
        // In this strict format the file's "opacity" key fills Alpha, and every bad value is
        // reported through errors.
        parsedBands.Add(new BodyRingBand
        {
          InnerRadiusFraction = StrictDouble(layer, "inner", 0.0, layerPath, errors),
          OuterRadiusFraction = StrictDouble(layer, "outer", 0.0, layerPath, errors),
          Color = LayerColor(layer, "color", 0xFFC9B98F, layerPath, errors),
          Alpha = (float)StrictDouble(layer, "opacity", 0.55, layerPath, errors),
          Ringlets = StrictDouble(layer, "ringlets", 0.35, layerPath, errors),
          RingletScale = StrictDouble(layer, "ringletScale", 1.0, layerPath, errors),
          Seed = StrictInt(layer, "seed", 0, layerPath, errors),
        });
      }
    }

    // An explicit tiltDeg wins. Otherwise a tiltSquash key, or the fraction format, converts a
    // squash value (default 0.35) through SquashToDegrees; if neither applies, the tilt is 25°.
    // For example, {"bands":[…]} with no tilt keys gets SquashToDegrees(0.35).
    double tiltDeg;
    if (obj["tiltDeg"] != null)
      tiltDeg = StrictDouble(obj, "tiltDeg", 25.0, path, errors);
    else if (obj["tiltSquash"] != null || fractionBands)
      tiltDeg = BodyRings.SquashToDegrees(OptionalDouble(obj, "tiltSquash", 0.35));
    else
      tiltDeg = 25.0;

    // The file keys innerRadius and outerRadius fill the properties named ...Fraction.
    var rings = new BodyRings
    {
      TiltDeg = tiltDeg,
      RotationDeg = StrictDouble(obj, "rotationDeg", 0.0, path, errors),
      InnerRadiusFraction = StrictNullableDouble(obj, "innerRadius", path, errors),
      OuterRadiusFraction = StrictNullableDouble(obj, "outerRadius", path, errors),
      Opacity = StrictDouble(obj, "opacity", 1.0, path, errors),
      Bands = parsedBands,
      ProfileFile = StrictOptionalString(obj, "profileFile", path, errors),
      Detail = StrictDouble(obj, "detail", 0.5, path, errors),
      ShadowStrength = StrictDouble(obj, "shadowStrength", 0.85, path, errors),
      Seed = StrictInt(obj, "seed", 0, path, errors),
      FadeStartPixels = StrictNullableDouble(obj, "fadeStartPixels", path, errors),
      FadeEndPixels = StrictNullableDouble(obj, "fadeEndPixels", path, errors),
      DustDisk = StrictBool(obj, "dustDisk", false, path, errors),
    };

    // Stops here if any read above reported a problem, so Issue only ever sees rings whose fields
    // all parsed.
    if (errors.Count > startErrors)
      return null;

    (string Rule, string Message)? problem = rings.Issue();
    // Issue gives back one rule and message; the rule is joined onto the rings path so the error
    // names that key.
    if (problem != null)
    {
      errors.Add(JoinPath(path, problem.Value.Rule) + " " + problem.Value.Message);
      return null;
    }

    return rings;
  }

  /// <summary>
  /// Anything but an object returns null silently. The path is extended by plain concatenation, not
  /// JoinPath. A blank or missing style becomes "regolith_cratered", and baseColor is read without
  /// an error path.
  /// </summary>
  private static BodySurfaceTexture? ReadSurfaceTexture(
    JsonObject json, string path, CodecErrors errors)
  {
    if (json["surfaceTexture"] is not JsonObject surfaceTexture)
      return null;

    path += ".surfaceTexture";
    return new BodySurfaceTexture
    {
      Style = OptionalNonEmptyString(surfaceTexture, "style") ?? "regolith_cratered",
      DepthMetres = StrictDouble(surfaceTexture, "depthMetres", 5.0, path, errors),
      TileWidthMetres = StrictDouble(surfaceTexture, "tileWidthMetres", 80.0, path, errors),
      MinCameraZoom = StrictDouble(surfaceTexture, "minCameraZoom", 0.75, path, errors),
      BaseColor = ReadColor(surfaceTexture, "baseColor", 0xFF8F8F8F),
      Alpha = (float)StrictDouble(surfaceTexture, "alpha", 0.82, path, errors),
    };
  }

  /// <summary>
  /// All five orbit fields are always written.
  /// </summary>
  private static JsonObject OrbitToJson(BodyOrbitDef o)
  {
    return new JsonObject
    {
      ["periapsis"] = o.Periapsis,
      ["apoapsis"] = o.Apoapsis,
      ["argumentOfPeriapsis"] = o.ArgumentOfPeriapsis,
      ["meanAnomalyAtEpoch"] = o.MeanAnomalyAtEpoch,
      ["prograde"] = o.Prograde,
    };
  }

  /// <summary>
  /// The three core values are always written. The optional ones appear only when they differ from
  /// the default: buoyancy other than 1.0, breathable only when true, pressure only when set. Entry
  /// effects are nested, and the profile is delegated to AtmosphereProfileCodec.
  /// </summary>
  private static JsonObject AtmosphereToJson(AtmosphereDef a)
  {
    var j = new JsonObject
    {
      ["surfaceDensity"] = a.SurfaceDensity,
      ["scaleHeight"] = a.ScaleHeight,
      ["topAltitude"] = a.TopAltitude,
    };

    if (a.BuoyancyMultiplier != 1.0)
      j["buoyancyMultiplier"] = a.BuoyancyMultiplier;

    if (a.Breathable)
      j["breathable"] = true;

    if (a.SurfacePressure.HasValue)
      j["surfacePressure"] = a.SurfacePressure.Value;

    var fx = a.EntryFx;
    if (fx != null)
      j["entryFx"] = EntryFxToJson(fx);

    var profile = a.Profile;
    if (profile != null)
      j["profile"] = AtmosphereProfileCodec.ToJson(profile);

    // Playable is never written. Inside this branch only Proportional maps to its own name; any
    // other value is written under the Playable name.
    if (a.CompactScaling != AtmosphereCompactScaling.Playable)
    {
      j[AtmosphereCompactScalingKey] = a.CompactScaling ==
        AtmosphereCompactScaling.Proportional ?
        AtmosphereCompactScalingProportional :
        AtmosphereCompactScalingPlayable;
    }

    return j;
  }

  /// <summary>
  /// Every multiplier and all nine named colours are always written as one nested object.
  /// </summary>
  private static JsonObject EntryFxToJson(EntryFxConfig fx)
  {
    EntryFxColors colors = fx.Colors;

    return new JsonObject
    {
      ["strengthMultiplier"] = fx.StrengthMultiplier,
      ["lengthMultiplier"] = fx.LengthMultiplier,
      ["opacityMultiplier"] = fx.OpacityMultiplier,
      ["glowMultiplier"] = fx.GlowMultiplier,
      ["wrapOpacityMultiplier"] = fx.WrapOpacityMultiplier,
      ["wrapFresnelModifier"] = fx.WrapFresnelModifier,
      ["transitionOffset"] = fx.TransitionOffset,
      ["particleThreshold"] = fx.ParticleThreshold,
      ["streakProbability"] = fx.StreakProbability,
      ["streakThreshold"] = fx.StreakThreshold,
      ["colors"] = new JsonObject
      {
        ["glow"] = EntryFxColorToJson(colors.Glow),
        ["glowHot"] = EntryFxColorToJson(colors.GlowHot),
        ["trailPrimary"] = EntryFxColorToJson(colors.TrailPrimary),
        ["trailSecondary"] = EntryFxColorToJson(colors.TrailSecondary),
        ["trailTertiary"] = EntryFxColorToJson(colors.TrailTertiary),
        ["trailStreak"] = EntryFxColorToJson(colors.TrailStreak),
        ["wrapLayer"] = EntryFxColorToJson(colors.WrapLayer),
        ["wrapStreak"] = EntryFxColorToJson(colors.WrapStreak),
        ["shockwave"] = EntryFxColorToJson(colors.Shockwave),
      },
    };
  }

  /// <summary>
  /// Each channel is rounded, clamped to 0..255 and packed with full alpha as 0xFFRRGGBB before hex
  /// formatting. For example, R=300.4, G=127.5, B=-3 gives 255, 128 and 0, which packs to
  /// 0xFFFF8000; intensity is written unchanged.
  /// </summary>
  private static JsonObject EntryFxColorToJson(EntryFxColor color)
  {
    return new JsonObject
    {
      ["color"] = ColorHex.Format(0xFF000000u |
        (uint)Math.Clamp(Math.Round(color.R), 0.0, 255.0) << 16 |
        (uint)Math.Clamp(Math.Round(color.G), 0.0, 255.0) << 8 |
        (uint)Math.Clamp(Math.Round(color.B), 0.0, 255.0)),
      ["intensity"] = color.Intensity,
    };
  }
}
