/*
 * Decodes the physical-trait blocks of a body object (black hole, accretion disk and its nova
 * cycle, star dimming, gas envelope, thermal and radiation blocks, resources and region plans,
 * binary pairing, orbit, atmosphere) into definition records, and serialises disks, dimming
 * profiles and region plans back to JSON. Every reader sends its messages to a shared CodecErrors
 * sink, with each message prefixed by a dotted path built through JoinPath. Some readers clear a
 * caller-owned ok flag passed by ref. Others keep a local ok flag, or compare errors.Count before
 * and after, to decide whether to return null. Several readers return a record even after adding
 * errors, so callers must check the sink as well as the result.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;

namespace GarleZa.Core.Bodies;

public static partial class BodyDefCodec
{
    /// <summary>
    /// Surface fields are checked on the outer body object, while solarMasses and accretion are
    /// read from the nested json object. Because ok is shared by ref and tested at the end, a
    /// failure the caller recorded earlier also makes this return null.
    /// </summary>
    private static BlackHoleDef? ReadBlackHole(
        JsonObject body,
        JsonObject json,
        string path,
        bool barycenter,
        CodecErrors errors,
        ref bool ok)
    {
        // A barycenter is rejected before any field is read, so no per-field messages follow this
        // one.
        if (barycenter)
        {
            errors.Add(path + " cannot be set on a barycenter");
            ok = false;
            return null;
        }
        // Every offending surface field gets its own message, rather than only the first one
        // found.
        foreach (var field in SurfaceFieldsWithoutAHole)
        {
            if (!body.ContainsKey(field))
            {
                continue;
            }
            errors.Add(path + ": a black hole has no " + field + " (its radius and gravity come from solarMasses)");
            ok = false;
        }
        var solarMasses = PositiveDouble(json, "solarMasses", path, errors, ref ok);
        // An absent accretion reads as 0. The negated range test also rejects NaN, since every
        // comparison with NaN is false. For example, 1.2 fails and 1.0 passes.
        var accretion = json["accretion"] == null ? 0d : StrictDouble(json, "accretion", 0d, path, errors);
        if (!(accretion >= 0d && accretion <= 1d))
        {
            errors.Add(JoinPath(path, "accretion") + " must be between 0 and 1");
            ok = false;
        }
        if (!ok)
        {
            return null;
        }
        return new BlackHoleDef { SolarMasses = solarMasses, Accretion = accretion };
    }

    // --- The accretion disk's optional novae rider ---

    /// <summary>Serialise a disk to its body-file object (the inverse of <see cref="ReadAccretion"/>).</summary>
    public static JsonObject AccretionToJson(AccretionDiskDef disk)
    {
        // The nova object is written only when the disk has one, and then with all seven fields,
        // so reading it back gives the same values without relying on any fallbacks.
        JsonObject disk_json = new()
        {
            ["donorId"] = disk.DonorId,
            ["outerRadius"] = disk.OuterRadiusMetres,
        };
        if (disk.Nova is { } nova)
        {
            disk_json["nova"] = new JsonObject
            {
                ["recurrenceYears"] = nova.RecurrenceYears,
                ["lastEruptionYear"] = nova.LastEruptionYear,
                ["cycleSeconds"] = nova.CycleSeconds,
                ["riseSeconds"] = nova.RiseSeconds,
                ["declineSeconds"] = nova.DeclineSeconds,
                ["peakBrighteningMagnitudes"] = nova.PeakBrighteningMagnitudes,
                ["phaseSeconds"] = nova.PhaseSeconds,
            };
        }
        return disk_json;
    }

    /// <summary>
    /// An absent accretion key gives null with no error. A non-object adds an error but has no ok
    /// flag to clear. The local ok covers only the fields read below.
    /// </summary>
    private static AccretionDiskDef? ReadAccretion(JsonObject body, string path, CodecErrors errors)
    {
        if (body["accretion"] == null)
        {
            return null;
        }
        path = JoinPath(path, "accretion");
        if (body["accretion"] is not JsonObject json)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        var ok = true;
        var donor = NonEmptyString(json, "donorId", path, errors, ref ok);
        var outer = PositiveDouble(json, "outerRadius", path, errors, ref ok);
        NovaDef? nova = null;
        // A nova key present with a non-object value, including an explicit JSON null, fails the
        // pattern match but passes ContainsKey, so it is reported.
        if (json["nova"] is JsonObject novaJson)
        {
            // ReadNova clears ok on a bad profile, so the whole disk is dropped at the next check.
            nova = ReadNova(novaJson, JoinPath(path, "nova"), errors, ref ok);
        }
        else if (json.ContainsKey("nova"))
        {
            errors.Add(JoinPath(path, "nova") + " must be an object");
            ok = false;
        }
        if (!ok)
        {
            return null;
        }
        return new AccretionDiskDef { DonorId = donor, OuterRadiusMetres = outer, Nova = nova };
    }

    // --- The accretion disk's nova flare cycle ---

    /// <summary>Read a nova object. A profile that fails <see cref="NovaIssue"/> adds a codec error
    /// and yields null.</summary>
    public static NovaDef? ReadNova(JsonObject json, string path, CodecErrors errors, ref bool ok)
    {
        // A fresh NovaDef provides the fallbacks for cycle, rise, decline and peak. Recurrence,
        // last eruption and phase fall back to 0 instead.
        var defaults = new NovaDef();
        var nova = new NovaDef
        {
            RecurrenceYears = StrictDouble(json, "recurrenceYears", 0d, path, errors),
            LastEruptionYear = StrictDouble(json, "lastEruptionYear", 0d, path, errors),
            CycleSeconds = StrictDouble(json, "cycleSeconds", defaults.CycleSeconds, path, errors),
            RiseSeconds = StrictDouble(json, "riseSeconds", defaults.RiseSeconds, path, errors),
            DeclineSeconds = StrictDouble(json, "declineSeconds", defaults.DeclineSeconds, path, errors),
            PeakBrighteningMagnitudes = StrictDouble(json, "peakBrighteningMagnitudes", defaults.PeakBrighteningMagnitudes, path, errors),
            PhaseSeconds = StrictDouble(json, "phaseSeconds", 0d, path, errors),
        };
        // The whole profile is validated once it is built, so only the first rule it breaks is
        // reported.
        var issue = NovaIssue(nova);
        if (issue is not null)
        {
            errors.Add(path + ": " + issue);
            ok = false;
            return null;
        }
        return nova;
    }

    /// <summary>Why a nova profile is invalid, or null.</summary>
    public static string? NovaIssue(in NovaDef nova)
    {
        // The rules are checked in order and the first failure is returned. Each test is negated
        // so that NaN fails it. For example, rise 2 and decline 5 with cycle 6 fail the third
        // rule, while cycle 7 passes. LastEruptionYear and PhaseSeconds are not checked.
        if (!(nova.RecurrenceYears >= 0d))
        {
            return "recurrenceYears must not be negative";
        }
        if (!(nova.RiseSeconds > 0d) || !(nova.DeclineSeconds > 0d))
        {
            return "riseSeconds and declineSeconds must be positive";
        }
        if (!(nova.CycleSeconds >= nova.RiseSeconds + nova.DeclineSeconds))
        {
            return "cycleSeconds must be at least riseSeconds + declineSeconds";
        }
        if (!(nova.PeakBrighteningMagnitudes >= 0d && nova.PeakBrighteningMagnitudes <= 20d))
        {
            return "peakBrighteningMagnitudes must be from 0 to 20";
        }
        return null;
    }

    // --- The target's own dimming cycle ---

    /// <summary>Read a star's dimming object. Strict — an unknown key or a shape
    /// that fails <see cref="StarDimmingCycle.Issue"/> adds a codec error, never a guessed default.</summary>
    public static StarDimmingDef? ReadStarDimming(JsonObject json, string path, CodecErrors errors, ref bool ok)
    {
        // Unknown keys are reported, but reading continues so that later problems are reported as
        // well.
        foreach (var (key, _) in json)
        {
            if (key != "cycleSeconds" && key != "phaseSeconds" && key != "dips")
            {
                errors.Add(JoinPath(path, key) + " is not a dimming field");
                ok = false;
            }
        }
        var dips = new List<StarDip>();
        if (json["dips"] is JsonArray dipsJson)
        {
            for (var i = 0; i < dipsJson.Count; i++)
            {
                // The index is formatted with the invariant culture so paths stay stable across
                // locales, for example "star.dimming.dips[2]".
                var dipPath = path + ".dips[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                if (dipsJson[i] is not JsonObject dipJson)
                {
                    errors.Add(dipPath + " must be an object");
                    ok = false;
                    // A non-object entry is skipped, so the dips that are kept no longer line up
                    // with the JSON indices. ok is already cleared, however, so the result is null
                    // anyway.
                    continue;
                }
                foreach (var (key, _) in dipJson)
                {
                    if (key != "atSeconds" && key != "depth" && key != "ingressSeconds" && key != "egressSeconds")
                    {
                        errors.Add(JoinPath(dipPath, key) + " is not a dip field");
                        ok = false;
                    }
                }
                // A fresh StarDip provides the ingress and egress fallbacks, while atSeconds and
                // depth fall back to 0.
                var defaults = new StarDip();
                dips.Add(new StarDip
                {
                    AtSeconds = StrictDouble(dipJson, "atSeconds", 0d, dipPath, errors),
                    Depth = StrictDouble(dipJson, "depth", 0d, dipPath, errors),
                    IngressSeconds = StrictDouble(dipJson, "ingressSeconds", defaults.IngressSeconds, dipPath, errors),
                    EgressSeconds = StrictDouble(dipJson, "egressSeconds", defaults.EgressSeconds, dipPath, errors),
                });
            }
        }
        else if (json["dips"] != null)
        {
            // An explicit JSON null for dips yields a null node and is treated like an absent key.
            // Any other non-array value is an error.
            errors.Add(JoinPath(path, "dips") + " must be an array");
            ok = false;
        }

        // The cycle falls back to 30 seconds when the key is absent.
        var dimming = new StarDimmingDef
        {
            CycleSeconds = StrictDouble(json, "cycleSeconds", 30d, path, errors),
            PhaseSeconds = StrictDouble(json, "phaseSeconds", 0d, path, errors),
            Dips = dips.ToArray(),
        };
        // The shape check runs even after earlier errors, so one bad input can produce both field
        // messages and a cycle message.
        var issue = StarDimmingCycle.Issue(dimming);
        if (issue is not null)
        {
            errors.Add(path + ": " + issue);
            ok = false;
        }
        // This returns null whenever ok is false, including when the caller cleared it before this
        // call.
        return ok ? dimming : null;
    }

    /// <summary>Serialise a dimming profile to its body-file object (the inverse of
    /// <see cref="ReadStarDimming"/>).</summary>
    public static JsonObject StarDimmingToJson(StarDimmingDef dimming)
    {
        // dips is always written, even when empty. phaseSeconds is omitted when it is 0, which
        // matches the 0 fallback that ReadStarDimming passes.
        JsonArray dips_json = new();
        for (var i = 0; i < dimming.Dips.Count; i++)
        {
            var dip = dimming.Dips[i];
            AotJson.Add(dips_json, new JsonObject
            {
                ["atSeconds"] = dip.AtSeconds,
                ["depth"] = dip.Depth,
                ["ingressSeconds"] = dip.IngressSeconds,
                ["egressSeconds"] = dip.EgressSeconds,
            });
        }
        JsonObject json = new() { ["cycleSeconds"] = dimming.CycleSeconds };
        if (dimming.PhaseSeconds != 0)
        {
            json["phaseSeconds"] = dimming.PhaseSeconds;
        }
        json["dips"] = dips_json;
        return json;
    }

    // --- Gas giants ---

    /// <summary>Reads a gas envelope. <c>lapseKPerMetre</c>, <c>coreTemperatureK</c> and
    /// <c>maxDensity</c> are optional and default to 0.</summary>
    private static GasEnvelopeDef? ReadGasEnvelope(JsonObject json, string path, CodecErrors errors)
    {
        // The local ok gathers every problem in the envelope before the single null return below.
        var ok = true;
        var core = PositiveDouble(json, "coreRadiusFraction", path, errors, ref ok);
        // The upper bound is tested only when the positive read succeeded, so a missing or
        // non-positive fraction does not get a second message. For example, 0.4 passes and 1.0 is
        // rejected.
        if (ok && core >= 1.0)
        {
            errors.Add(JoinPath(path, "coreRadiusFraction") + $" must be < 1 (inside the body); got {core}");
            ok = false;
        }
        var oneBar = PositiveDouble(json, "oneBarTemperatureK", path, errors, ref ok);
        // These three optional values are read first and validated afterwards. IsFinite rejects
        // NaN and infinities, and the sign test rejects negatives.
        var lapse = OptionalDouble(json, "lapseKPerMetre", 0);
        var coreTemp = OptionalDouble(json, "coreTemperatureK", 0);
        var maxDensity = OptionalDouble(json, "maxDensity", 0);
        if (!double.IsFinite(lapse) || lapse < 0)
        {
            errors.Add(JoinPath(path, "lapseKPerMetre") + $" must be a finite value ≥ 0; got {lapse}");
            ok = false;
        }
        if (!double.IsFinite(coreTemp) || coreTemp < 0)
        {
            errors.Add(JoinPath(path, "coreTemperatureK") + $" must be a finite value ≥ 0; got {coreTemp}");
            ok = false;
        }
        if (!double.IsFinite(maxDensity) || maxDensity < 0)
        {
            errors.Add(JoinPath(path, "maxDensity") + $" must be a finite value ≥ 0; got {maxDensity}");
            ok = false;
        }
        if (!ok)
        {
            return null;
        }
        return new GasEnvelopeDef
        {
            CoreRadiusFraction = core,
            OneBarTemperatureK = oneBar,
            LapseKPerMetre = lapse,
            CoreTemperatureK = coreTemp,
            MaxDensity = maxDensity,
        };
    }

    /// <summary>The body's optional <c>thermalEnvironment</c>; absent ⇒ null.</summary>
    private static BodyThermalEnvironment? ReadThermalEnvironment(JsonObject json) =>
        json["thermalEnvironment"] is JsonObject heat
            ? new BodyThermalEnvironment
            {
                SurfaceFlux = OptionalDouble(heat, "surfaceFlux", 0),
                FalloffPower = OptionalDouble(heat, "falloffPower", 2),
            }
            : null;

    /// <summary>The body's optional <c>radiation</c> block; absent ⇒ null.</summary>
    private static BodyRadiation? ReadRadiation(JsonObject json, string path, CodecErrors errors)
    {
        // The is null test covers both an absent key and an explicit JSON null. Only a present
        // non-object is an error.
        if (json["radiation"] is null)
        {
            return null;
        }
        path = JoinPath(path, "radiation");
        if (json["radiation"] is not JsonObject rad)
        {
            errors.Add(path + " must be an object");
            return null;
        }

        // Once the block is an object, a record is always returned, even if StrictDouble added
        // errors for some fields.
        BodyRadiation radiation = new()
        {
            BondAlbedo = StrictDouble(rad, "bondAlbedo", 0.1, path, errors),
            InfraredEmissivity = StrictDouble(rad, "infraredEmissivity", 0.95, path, errors),
            SurfaceTemperatureK = rad["surfaceTemperatureK"] is null
                ? null : StrictDouble(rad, "surfaceTemperatureK", 0, path, errors),
            NightTemperatureK = StrictDouble(rad, "nightTemperatureK", 2.725, path, errors),
            InternalHeatFluxWPerM2 = StrictDouble(rad, "internalHeatFluxWPerM2", 0, path, errors),
            OutgoingInfraredWPerM2 = rad["outgoingInfraredWPerM2"] is null
                ? null : StrictDouble(rad, "outgoingInfraredWPerM2", 0, path, errors),
            EmissionAltitudeMetres = StrictDouble(rad, "emissionAltitudeMetres", 0, path, errors),
        };
        return radiation;
    }

    // --- Resources ---

    /// <summary>
    /// Reads a body object's <c>resources</c> block —
    /// <c>{metal, rare, fuel, exotic, deposits?, regions?}</c> with every abundance a 0–1 fraction.
    /// Returns null (and a codec error) on a bad shape; an out-of-range abundance adds a codec error and reads as 0.
    /// </summary>
    private static BodyResources? ReadResources(JsonObject json, string path, CodecErrors errors)
    {
        if (json["resources"] is null)
        {
            return null;
        }
        path = JoinPath(path, "resources");
        if (json["resources"] is not JsonObject resources)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        // An abundance outside 0 to 1, or one that is not finite, adds an error but reads as 0.
        // For example, 1.3 becomes 0, and the block is still returned.
        double Abundance(string key)
        {
            var value = StrictDouble(resources, key, 0, path, errors);
            if (!double.IsFinite(value) || value < 0 || value > 1)
            {
                errors.Add(JoinPath(path, key) + " must be 0 to 1");
                return 0;
            }
            return value;
        }
        int? deposits = null;
        if (resources["deposits"] is not null)
        {
            // deposits must be a whole number from 0 to 64. For example, 3.5 or 65 adds an error
            // and leaves deposits null.
            var value = StrictDouble(resources, "deposits", 0, path, errors);
            if (!double.IsFinite(value) || value < 0 || value > 64 || value != Math.Floor(value))
            {
                errors.Add(JoinPath(path, "deposits") + $" must be a whole number 0 to {64}");
            }
            else
            {
                deposits = (int)value;
            }
        }
        // regions is parsed only when present. A bad plan adds errors and gives a null plan, but
        // the resources block is still built.
        var plan = resources["regions"] is null
            ? null
            : ResourceRegionsFromJson(resources["regions"], JoinPath(path, "regions"), errors);
        // Arguments are evaluated left to right, so abundance errors appear in the order metal,
        // rare, fuel, exotic.
        return new BodyResources(Abundance("metal"), Abundance("rare"), Abundance("fuel"), Abundance("exotic"), deposits, plan);
    }

    /// <summary>
    /// Reads the on-disk <c>regions</c> block: an object
    /// {mode, count?, list?}. Errors use full paths and add no plan on failure.
    /// </summary>
    public static ResourceRegionPlan? ResourceRegionsFromJson(JsonNode node, string path, CodecErrors errors)
    {
        if (node is not JsonObject json)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        // The error count is recorded so that any message added during this call, including those
        // from nested region reads, turns the result into null.
        var before = errors.Count;
        var mode = ResourceRegionMode.Generated;
        // A missing mode, a non-string mode or an unknown name is reported. mode is only
        // meaningful when no error was added.
        if (json["mode"] is not JsonValue modeValue || !modeValue.TryGetValue(out string? modeName) || !ResourceRegionPlan.TryParseMode(modeName, out mode))
        {
            errors.Add(JoinPath(path, "mode") + " must be generated, random or manual");
        }
        int? count = null;
        if (json["count"] is not null)
        {
            var value = StrictDouble(json, "count", 0, path, errors);
            // count must be a whole number from 0 to 32. For example, 32 passes and 32.5 or 33
            // fails.
            if (!WholeIn(value, 0, 32))
            {
                errors.Add(JoinPath(path, "count") + $" must be a whole number 0 to {32}");
            }
            else
            {
                count = (int)value;
            }
        }
        List<AuthoredResourceRegion> list = new();
        if (json["list"] is not null)
        {
            var listPath = JoinPath(path, "list");
            if (json["list"] is not JsonArray array)
            {
                errors.Add(listPath + " must be an array of regions");
            }
            else if (array.Count > 32)
            {
                errors.Add(listPath + $" holds at most {32} regions");
            }
            else
            {
                for (var i = 0; i < array.Count; i++)
                {
                    // Each element's path gets an index suffix, for example "…regions.list[3]". A
                    // failed region adds errors, so the plan becomes null at the end even though
                    // the loop goes on.
                    var region = ReadAuthoredRegion(array[i], listPath + $"[{i}]", errors);
                    if (region is not null)
                    {
                        list.Add(region);
                    }
                }
            }
        }
        return errors.Count == before ? new ResourceRegionPlan { Mode = mode, Count = count, List = list.ToArray() } : null;
    }

    private static AuthoredResourceRegion? ReadAuthoredRegion(JsonNode node, string path, CodecErrors errors)
    {
        if (node is not JsonObject json)
        {
            errors.Add(path + " must be an object");
            return null;
        }
        // As with the plan, any error added while reading this region makes the return value null.
        var before = errors.Count;
        var resource = ResourceKind.Metal;
        if (json["resource"] is not JsonValue resourceValue || !resourceValue.TryGetValue(out string? key) || !TryResourceKey(key, out resource))
        {
            errors.Add(JoinPath(path, "resource") + " must be metal, rare, fuel or exotic");
        }
        // NaN marks a missing angle or width. Since a missing key already adds an error, the NaN
        // never reaches a returned region.
        var angle = double.NaN;
        if (json["angle"] is null)
        {
            errors.Add(JoinPath(path, "angle") + " is required (radians, body frame)");
        }
        else
        {
            angle = StrictDouble(json, "angle", double.NaN, path, errors);
            // Only finite values are range-checked here. The magnitude may be at most 2π, so −2π
            // and 2π are both accepted.
            if (double.IsFinite(angle) && Math.Abs(angle) > 2 * Math.PI)
            {
                errors.Add(JoinPath(path, "angle") + " must be -6.2832 to 6.2832 (radians)");
            }
        }
        var width = double.NaN;
        if (json["width"] is null)
        {
            errors.Add(JoinPath(path, "width") + " is required (meters along the ground)");
        }
        else
        {
            width = StrictDouble(json, "width", double.NaN, path, errors);
            // The width bounds are inclusive: 50 and 2,000,000 metres are accepted, and 49.9 is
            // not.
            if (double.IsFinite(width) && (width < 50d || width > 2e6))
            {
                errors.Add(JoinPath(path, "width") + $" must be {50d:0} to {2e6:0} meters");
            }
        }
        // An absent richness means 2. A present one must be a whole number from 1 to 3.
        var richness = 2;
        if (json["richness"] is not null)
        {
            var value = StrictDouble(json, "richness", 0, path, errors);
            if (!WholeIn(value, 1, 3))
            {
                errors.Add(JoinPath(path, "richness") + $" must be a whole number {1} to {3}");
            }
            else
            {
                richness = (int)value;
            }
        }
        // An absent mineCap stays null. A present one must be a whole number from 1 to 50.
        int? mineCap = null;
        if (json["mineCap"] is not null)
        {
            var value = StrictDouble(json, "mineCap", 0, path, errors);
            if (!WholeIn(value, 1, 50))
            {
                errors.Add(JoinPath(path, "mineCap") + $" must be a whole number {1} to {50} (leave it out for the body's own cap)");
            }
            else
            {
                mineCap = (int)value;
            }
        }
        // An absent detection stays null. A present one must be a string that
        // DepositDetections.TryParse accepts.
        DepositDetection? detection = null;
        if (json["detection"] is not null)
        {
            if (json["detection"] is not JsonValue detectionValue || !detectionValue.TryGetValue(out string? text) || !DepositDetections.TryParse(text, out var parsed))
            {
                errors.Add(JoinPath(path, "detection") + " must be deepSpace, geo or sampling (leave it out to follow richness)");
            }
            else
            {
                detection = parsed;
            }
        }
        return errors.Count == before ? new AuthoredResourceRegion(resource, angle, width, richness, mineCap, detection) : null;
    }

    /// <summary>
    /// This scans ResourceKinds.All for a key that matches the text exactly, using a case-sensitive
    /// ordinal comparison. On failure, kind is set to Metal only so that the out parameter is
    /// assigned.
    /// </summary>
    private static bool TryResourceKey(string text, out ResourceKind kind)
    {
        foreach (var candidate in ResourceKinds.All)
        {
            if (text == ResourceKinds.Key(candidate))
            {
                kind = candidate;
                return true;
            }
        }
        kind = ResourceKind.Metal;
        return false;
    }

    /// <summary>A whole, finite number in <c>[min, max]</c>.</summary>
    private static bool WholeIn(double value, int min, int max) =>
        double.IsFinite(value) && value >= min && value <= max && value == Math.Floor(value);

    /// <summary>Serialise a plan to its body-file object.</summary>
    public static JsonObject ResourceRegionsToJson(ResourceRegionPlan plan)
    {
        // count is written only when set, and list only when non-empty. An omitted list reads back
        // as an empty array, so the plan round-trips.
        JsonObject json = new() { ["mode"] = ResourceRegionPlan.ModeKey(plan.Mode) };
        if (plan.Count is { } count)
        {
            json["count"] = count;
        }
        if (plan.List.Count > 0)
        {
            JsonArray array = new();
            foreach (var region in plan.List)
            {
                AotJson.Add(array, AuthoredRegionToJson(region));
            }
            json["list"] = array;
        }
        return json;
    }

    /// <summary>
    /// angle, width and richness are always written. mineCap and detection are omitted when null,
    /// which the reader treats as absent.
    /// </summary>
    public static JsonObject AuthoredRegionToJson(AuthoredResourceRegion region)
    {
        JsonObject json = new()
        {
            ["resource"] = ResourceKinds.Key(region.Resource),
            ["angle"] = region.Angle,
            ["width"] = region.WidthMeters,
            ["richness"] = region.Richness,
        };
        if (region.MineCap is { } cap)
        {
            json["mineCap"] = cap;
        }
        if (region.Detection is { } detection)
        {
            json["detection"] = DepositDetections.Key(detection);
        }
        return json;
    }

    // --- Binary star systems ---

    private static BodyBinaryDef? ReadBinary(JsonObject json, string path, CodecErrors errors, ref bool ok)
    {
        // Both ids and the orbit are read before any check, so all of their messages are reported
        // together.
        var primary = NonEmptyString(json, "primaryId", path, errors, ref ok);
        var secondary = NonEmptyString(json, "secondaryId", path, errors, ref ok);
        // ReadOrbit keeps its own flag and does not touch ok, so an orbit error alone does not
        // stop a binary from being returned.
        var orbit = ReadOrbit(json, path, errors);
        if (!ok || primary is null || secondary is null)
        {
            return null;
        }
        // The comparison is exact and ordinal, so ids that differ only in case count as distinct.
        if (primary == secondary)
        {
            errors.Add(path + " primaryId and secondaryId must differ");
            ok = false;
            return null;
        }
        return new BodyBinaryDef(primary, secondary, orbit);
    }

    private static BodyOrbitDef ReadOrbit(JsonObject json, string path, CodecErrors errors)
    {
        var ok = true;
        var pe = PositiveDouble(json, "periapsis", path, errors, ref ok);
        var ap = PositiveDouble(json, "apoapsis", path, errors, ref ok);
        // The ordering is tested only when both reads succeeded. For example, pe = 7e6 and ap =
        // 6e6 adds an error, but the orbit is still returned with those values.
        if (ok && ap < pe)
        {
            errors.Add(JoinPath(path, "apoapsis") + $" must be ≥ periapsis; got pe={pe}, ap={ap}");
        }
        return new BodyOrbitDef(
            pe,
            ap,
            OptionalDouble(json, "argumentOfPeriapsis", 0),
            OptionalDouble(json, "meanAnomalyAtEpoch", 0),
            OptionalBool(json, "prograde", true));
    }

    // --- Atmosphere ---

    private static AtmosphereDef ReadAtmosphere(JsonObject json, string path, CodecErrors errors)
    {
        // The local ok is never checked, so an AtmosphereDef is always returned. Any problems
        // appear only in the error sink.
        var ok = true;
        // A surface density of 0 is allowed, while scale height and top altitude must be positive.
        var surfaceDensity = NonNegativeDouble(json, "surfaceDensity", path, errors, ref ok);
        var scaleHeight = PositiveDouble(json, "scaleHeight", path, errors, ref ok);
        var top = PositiveDouble(json, "topAltitude", path, errors, ref ok);
        var breathable = false;
        // A present non-boolean breathable adds an error, and breathable stays false because the
        // failed TryGetValue assigns false.
        if (json.ContainsKey("breathable") &&
            (json["breathable"] is not JsonValue breathableValue || !breathableValue.TryGetValue(out breathable)))
        {
            errors.Add(JoinPath(path, "breathable") + " must be a boolean");
        }
        // An absent buoyancyMultiplier means 1.0. A present one may be 0 but not negative.
        var multiplier = json.ContainsKey("buoyancyMultiplier")
            ? NonNegativeDouble(json, "buoyancyMultiplier", path, errors, ref ok)
            : 1.0;
        // surfacePressure stays null when absent, so absence remains distinguishable from any
        // explicit value.
        double? surfacePressure = json.ContainsKey("surfacePressure")
            ? PositiveDouble(json, "surfacePressure", path, errors, ref ok)
            : null;
        EntryFxConfig? entryFx = null;
        // A present entryFx that is not an object is ignored without an error.
        if (json["entryFx"] is JsonObject fx)
        {
            entryFx = ReadEntryFx(fx, JoinPath(path, "entryFx"), errors);
        }
        var compactScaling = ReadAtmosphereCompactScaling(json, path, errors);
        // The layer table: omitted ⇒ no profile.
        var profile = json["profile"] is null
            ? null
            : AtmosphereProfileCodec.Read(json["profile"], JoinPath(path, "profile"), errors);
        return new AtmosphereDef(surfaceDensity, scaleHeight, top)
        {
            Profile = profile,
            EntryFx = entryFx,
            BuoyancyMultiplier = multiplier,
            Breathable = breathable,
            SurfacePressure = surfacePressure,
            CompactScaling = compactScaling,
        };
    }

    /// <summary>
    /// The <c>compactScaling</c> wire string. Absent ⇒ auto. An
    /// unrecognised value adds a codec error — a misspelling must not silently fall back.
    /// </summary>
    private static AtmosphereCompactScaling ReadAtmosphereCompactScaling(
        JsonObject json,
        string path,
        CodecErrors errors)
    {
        // Matching against the three wire constants is exact and case-sensitive. Absent and auto
        // both give Auto.
        var text = StrictOptionalString(json, AtmosphereCompactScalingKey, path, errors);
        if (text is null || text == AtmosphereCompactScalingAuto)
        {
            return AtmosphereCompactScaling.Auto;
        }
        if (text == AtmosphereCompactScalingPlayable)
        {
            return AtmosphereCompactScaling.Playable;
        }
        if (text == AtmosphereCompactScalingProportional)
        {
            return AtmosphereCompactScaling.Proportional;
        }
        errors.Add(
            JoinPath(path, AtmosphereCompactScalingKey)
            + $" must be \"{AtmosphereCompactScalingAuto}\", \"{AtmosphereCompactScalingPlayable}\" or "
            + $"\"{AtmosphereCompactScalingProportional}\"; got \"{text}\"");
        // After reporting an unknown value, Auto is returned so the caller still gets a usable
        // setting, while the error marks the input as bad.
        return AtmosphereCompactScaling.Auto;
    }
}
