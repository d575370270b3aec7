/*
 * Converts part definitions between JSON and PartDef records. Read checks the schema version
 * first, then the required identity and size fields. It rejects the old flat category layout and
 * parses behaviour blocks through NewComponents before building the record, then derives sizes and
 * variants from the built part. The write helpers turn engine specs and solid thrust curves into
 * JSON, and CompactDefaults strips entries that reading would restore anyway. Errors collect in a
 * shared CodecErrors under dotted paths from JoinPath: some failures return null at once, while
 * others are only recorded and parsing goes on.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using ColonyComponents = GarleZa.Core.Colony;

namespace GarleZa.Mods.Codec;

/// <summary>
/// Json codec for PartDef. Unknown fields ignored,
/// missing optional fields fall back to the documented defaults,
/// missing required fields reject the part. A newer schemaVersion than this build rejects with an
/// "update the game" error.
/// </summary>
public static partial class PartDefCodec
{
    /// <summary>
    /// Removes top-level entries whose value is null, then any key whose value deep-equals the
    /// default Read uses for it, so saved JSON holds only authored values. The pairs here must
    /// match Read: for example, dragCoefficient 0.8 is dropped and OptionalDouble restores 0.8 on
    /// load. If a default changed in only one place, a stored value equal to the old default would
    /// silently reload as the new one.
    /// </summary>
    private static void CompactDefaults(JsonObject json)
    {
        // A missing key reads as null, which never deep-equals these non-null defaults, so absent
        // keys are left alone.
        void Omit(string key, JsonNode value)
        {
            if (JsonNode.DeepEquals(json[key], value))
            {
                json.Remove(key);
            }
        }

        // Null keys are gathered first and removed in a second loop because removing them inside
        // the foreach would change the object while it is being enumerated.
        var drop = new System.Collections.Generic.List<string>();
        foreach (var (key, value) in json)
        {
            if (value is null)
            {
                drop.Add(key);
            }
        }

        foreach (var key in drop)
        {
            json.Remove(key);
        }

        // Scalar defaults.
        Omit("allowsPartOverlap", JsonValue.Create(false));
        Omit("alwaysAvailable", JsonValue.Create(true));
        Omit("buildable", JsonValue.Create(true));
        Omit("reactionWheelTorque", JsonValue.Create(0.0));
        Omit("ropeLengthMetres", JsonValue.Create(0.0));
        Omit("dragCoefficient", JsonValue.Create(0.8));
        Omit("impactTolerance", JsonValue.Create(8.0));
        Omit("specificHeat", JsonValue.Create(900.0));
        Omit("heatRetention", JsonValue.Create(1.0));
        Omit("solarAbsorptivity", JsonValue.Create(0.6));
        Omit("infraredEmissivity", JsonValue.Create(0.85));
        Omit("maxTemperatureK", JsonValue.Create(1200.0));
        // Only an empty attachments array is dropped; a non-empty one stays.
        if (json["attachments"] is JsonArray { Count: 0 })
        {
            json.Remove("attachments");
        }
    }

    /// <summary>
    /// Optional or default-valued engine fields are written as null. These are airBehaviour at
    /// LosesThrust, airFailure at None, fuelFeed at Network, and absent flame, gimbal flag, custom
    /// fuel, tag or curve. airFailurePressureKpa is only written when a failure mode is set, so a
    /// pressure never appears without its mode. The flame size properties, stored in cells, are
    /// written under the shorter keys flameLength and flameWidth. Enum values go through
    /// ToCamelCase before being written.
    /// </summary>
    private static JsonObject EngineToJson(EngineSpec e) => new()
    {
        ["maxThrust"] = AotJson.V(e.MaxThrust),
        ["ispVacuum"] = AotJson.V(e.IspVacuum),
        ["ispSeaLevel"] = AotJson.V(e.IspSeaLevel),
        ["fuelFlowRate"] = AotJson.V(e.FuelFlowRate),
        ["fuelType"] = AotJson.V(ToCamelCase(e.FuelType.ToString())),
        ["flameLength"] = AotJson.V(e.FlameLengthCells),
        ["flameWidth"] = AotJson.V(e.FlameWidthCells),
        ["flame"] = e.Flame is null ? null : FlameToJson(e.Flame),
        ["maxGimbalAngleRad"] = AotJson.V(e.MaxGimbalAngleRad),
        ["gimbalOnByDefault"] = e.GimbalOnByDefault is bool g ? AotJson.V(g) : null,
        ["electricDrawKw"] = AotJson.V(e.ElectricDrawKw),
        ["thrustScalesWithPressure"] = AotJson.V(e.ThrustScalesWithPressure),
        ["airBehaviour"] = e.AirBehaviour == EngineAirBehaviour.LosesThrust
            ? null
            : AotJson.V(ToCamelCase(e.AirBehaviour.ToString())),
        ["airFailure"] = e.AirFailure == EngineAirFailure.None
            ? null
            : AotJson.V(ToCamelCase(e.AirFailure.ToString())),
        ["airFailurePressureKpa"] = e.AirFailure == EngineAirFailure.None
            ? null
            : AotJson.V(e.AirFailurePressureKpa),
        ["customFuel"] = e.CustomFuel is null ? null : AotJson.V(e.CustomFuel),
        // Omit unset feed or tag on disk.
        ["fuelFeed"] = e.FuelFeed == EngineFuelFeed.Network
            ? null
            : AotJson.V(ToCamelCase(e.FuelFeed.ToString())),
        ["fuelTag"] = e.FuelTag is null ? null : AotJson.V(e.FuelTag),
        ["noShutdown"] = AotJson.V(e.NoShutdown),
        ["fullThrottleOnly"] = AotJson.V(e.FullThrottleOnly),
        ["referenceGrainKg"] = AotJson.V(e.ReferenceGrainKg),
        ["maxGrainScale"] = AotJson.V(e.MaxGrainScale),
        ["thrustCurve"] = e.ThrustCurve is null ? null : ThrustCurveToJson(e.ThrustCurve),
    };

    /// <summary>The curve as [[fraction,multiplier],...].</summary>
    private static JsonArray ThrustCurveToJson(SolidThrustCurve curve)
    {
        var arr = new JsonArray();
        // Each point becomes a two-element array in the order of curve.Points; for example, a
        // point of 0.5 burned with multiplier 1.2 is written as [0.5,1.2]. ThrustCurveFromJson
        // reads the pairs back in the same order.
        foreach (var (burnedFraction, multiplier) in curve.Points)
        {
            var pair = new JsonArray();
            AotJson.Add(pair, AotJson.V(burnedFraction));
            AotJson.Add(pair, AotJson.V(multiplier));
            AotJson.Add(arr, pair);
        }

        return arr;
    }

    /// <summary>Strict reader: multipliers must be positive and burned fractions inside 0..1. An absent or empty array is null; any bad point records an error and returns null.</summary>
    private static SolidThrustCurve? ThrustCurveFromJson(JsonObject engine, string path, CodecErrors errors)
    {
        // Anything other than an array yields null without an error, whether the key is missing or
        // holds an object, a number or an explicit null.
        if (engine["thrustCurve"] is not JsonArray arr)
        {
            return null;
        }

        var points = new System.Collections.Generic.List<ThrustCurvePoint>(arr.Count);
        for (var i = 0; i < arr.Count; i++)
        {
            // A point passes only if it is a two-element array of finite numbers, with a fraction
            // from 0 to 1 inclusive and a multiplier strictly above 0. For example, [1.2, 1] fails
            // on the fraction, [0.5, 0] fails on the multiplier, and a NaN or infinite value fails
            // the finiteness check.
            if (arr[i] is JsonArray pair && pair.Count == 2
                && pair[0] is JsonValue { } frac && frac.TryGetValue<double>(out var burnedFraction)
                && pair[1] is JsonValue { } mul && mul.TryGetValue<double>(out var multiplier)
                && double.IsFinite(burnedFraction) && double.IsFinite(multiplier)
                && burnedFraction >= 0 && burnedFraction <= 1 && multiplier > 0)
            {
                points.Add(new ThrustCurvePoint(burnedFraction, multiplier));
            }
            else
            {
                errors.Add(JoinPath(path, $"thrustCurve[{i}]") + " must be [burnedFraction 0..1, multiplier > 0]");
                // The first bad point ends the read, so later points are never checked and one
                // curve reports at most one error.
                return null;
            }
        }

        // An empty array is treated like an absent curve and gives null with no error.
        return points.Count == 0 ? null : new SolidThrustCurve(points);
    }

    private static PartDef? Read(JsonObject json, string path, CodecErrors errors)
    {
        var ok = true;
        // A missing schemaVersion counts as 3. Anything above 3 is refused before any other field
        // is read. Old v1 parts pass this check and are caught by the category test further down.
        var schemaVersion = OptionalInt(json, "schemaVersion", 3);
        if (schemaVersion > 3)
        {
            errors.Add(JoinPath(path, "schemaVersion") + $" is {schemaVersion}, newer than this build supports " +
                       "(v3). Update the game to load " +
                       "this part.");
            return null;
        }

        // Both strings are read before ok is checked, so a part missing both id and name reports
        // both errors in one pass.
        var id = NonEmptyString(json, "id", path, errors, ref ok);
        var name = NonEmptyString(json, "name", path, errors, ref ok);

        if (!ok)
        {
            return null;
        }

        // Width, height and dry mass are all read before the check, as with id and name. Width and
        // height are needed later to check the face spans.
        var width = PositiveDouble(json, "width", path, errors, ref ok);
        var height = PositiveDouble(json, "height", path, errors, ref ok);
        var dryMass = PositiveDouble(json, "dryMass", path, errors, ref ok);
        // relativeDensity is optional; omitted leaves it null.
        var relativeDensity = json["relativeDensity"] is null
            ? (double?)null
            : PositiveDouble(json, "relativeDensity", path, errors, ref ok);
        if (!ok)
        {
            return null;
        }

        // Even an explicit null category rejects the part, since only the key's presence is
        // tested.
        if (json.ContainsKey("category"))
        {
            errors.Add(JoinPath(path, "category") + ": the flat category part schema (v1) is no longer " +
                       "supported; re-author the part with behavior component blocks (schemaVersion 2).");
            return null;
        }

        // A null result aborts the read; otherwise its members are copied onto the part below.
        var components = NewComponents(json, path, errors);
        if (components == null)
        {
            return null;
        }

        // Most optional parsers here only record errors and return a value, so a part with bad
        // optional fields is still built and returned. The caller must inspect errors to know
        // whether it is usable. The horizontal face spans are checked against the width and the
        // vertical ones against the height.
        var part = new PartDef
        {
            Id = id,
            Aliases = AliasList(json, "aliases", id),
            Name = name,
            Description = OptionalNullableString(json, "description") ?? "",
            AllowsPartOverlap = OptionalBool(json, "allowsPartOverlap", false),
            RenderLayer = OptionalNullableInt(json, "renderLayer"),
            ResizeAxis = OptionalString(json, "resizeAxis", "width"),
            PreserveHeightOnResize = OptionalBool(json, "preserveHeightOnResize", false),
            StartingLook = LookFromJson(json, path, errors),
            Scaling = ScalingFromJson(json, path, errors),
            Width = width,
            Height = height,
            DryMass = dryMass,
            RelativeDensity = relativeDensity,
            Attachments = AttachmentList(json, "attachments", path, errors),
            Collider = ColliderFromJson(json, "collider", path, errors),
            CentreOfMassOffset = OptionalVec2OrPair(json, "centreOfMass", path, errors),
            ReactionWheelTorque = OptionalDouble(json, "reactionWheelTorque", 0d),
            AlwaysAvailable = OptionalBool(json, "alwaysAvailable", true),
            // A naturalObject is terrain, never builder stock. Force buildable
            // off so a mod preset cannot put a boulder in the palette.
            Buildable = OptionalBool(json, "buildable", true) && !OptionalBool(json, "naturalObject", false),
            NaturalObject = OptionalBool(json, "naturalObject", false),
            Tags = StringList(json, "tags"),
            BuilderCategory = BuilderCategoryFrom(json, path, errors),
            FaceKindsAuthored = HasAnyFaceKey(json),
            FaceTop = OptionalEnum(json, "faceTop", FaceKind.Structural),
            FaceBottom = OptionalEnum(json, "faceBottom", FaceKind.Structural),
            FaceLeft = OptionalEnum(json, "faceLeft", FaceKind.Structural),
            FaceRight = OptionalEnum(json, "faceRight", FaceKind.Structural),
            FaceTopSpan = OptionalFaceSpan(json, "faceTopSpan", width, path, errors),
            FaceBottomSpan = OptionalFaceSpan(json, "faceBottomSpan", width, path, errors),
            FaceLeftSpan = OptionalFaceSpan(json, "faceLeftSpan", height, path, errors),
            FaceRightSpan = OptionalFaceSpan(json, "faceRightSpan", height, path, errors),
            DragCoefficient = OptionalDouble(json, "dragCoefficient", 0.8d),
            ImpactToleranceMps = OptionalDouble(json, "impactTolerance", 8d),
            SpecificHeat = OptionalDouble(json, "specificHeat", 900d),
            HeatRetention = OptionalDouble(json, "heatRetention", 1d),
            SolarAbsorptivity = UnitInterval(json, "solarAbsorptivity", 0.6d, path, errors, allowZero: false),
            InfraredEmissivity =
                UnitInterval(json, "infraredEmissivity", 0.85d, path, errors, allowZero: true),
            RopeLengthMetres = OptionalDouble(json, "ropeLengthMetres", 0d),
            SubBodySpawn = SubBodySpawn(json, "subBodySpawn", path, errors),
            Compound = CompoundFromJson(json, path, errors),
            Deploy = Deployable(json, "deploy", path, errors),
            MaxTemperatureK = OptionalDouble(json, "maxTemperatureK", 1200d),
            TextureCellSize = OptionalCellSize(json, "textureCellSize", path, errors),
            TextureRef = OptionalNullableString(json, "texture"),
            TextureWhiteRef = OptionalNullableString(json, "textureWhite"),
            TextureLitRef = OptionalNullableString(json, "textureLit"),
            TextureUntintedRef = OptionalNullableString(json, "textureUntinted"),
            LitGlowRgb = OptionalRgb(json, "litGlowColor", path, errors),
            LampGlassRef = OptionalNullableString(json, "lampGlass"),
            LampShineRef = OptionalNullableString(json, "lampShine"),
            TextureStyles = TextureStylesFrom(json, "textureStyles", path, errors),
            Settings = SettingsFrom(json, path, errors),
            InteriorTextureRef = OptionalNullableString(json, "interiorTexture"),
            SkinTag = OptionalNullableString(json, "skinTag"),
            LayeredArt = LayeredArtRefFrom(json, "layeredArt", path, errors),
            Command = components.Command,
            Engine = components.Engine,
            Tank = components.Tank,
            LaunchEscape = components.LaunchEscape,
            Rcs = components.Rcs,
            Battery = components.Battery,
            Solar = components.Solar,
            Radioisotope = components.Radioisotope,
            FuelCell = components.FuelCell,
            Sail = components.Sail,
            Parachute = components.Parachute,
            Wheel = components.Wheel,
            Docking = components.Docking,
            Separator = components.Separator,
            HeatShield = components.HeatShield,
            Fairing = components.Fairing,
            Fin = components.Fin,
            Wing = components.Wing,
            Rope = components.Rope,
            Winch = components.Winch,
            Grabber = components.Grabber,
            Drill = components.Drill,
            Laser = components.Laser,
            Hinge = components.Hinge,
            Piston = components.Piston,
            Bomb = components.Bomb,
            Ballast = components.Ballast,
            Balloon = components.Balloon,
            FlightTermination = components.FlightTermination,
            Crew = components.Crew,
            Storage = components.Storage,
            Extractor = components.Extractor,
            Warehouse = components.Warehouse,
            Telescope = components.Telescope,
            GeoScanner = components.GeoScanner,
            Anchor = components.Anchor,
            LaunchPad = components.LaunchPad,
            Materials = components.Materials,
        };
        // An invalid resizeAxis is recorded as an error, but the part is still returned.
        if (part.ResizeAxis is not "width" and not "height")
        {
            errors.Add(JoinPath(path, "resizeAxis") + " must be width or height");
        }

        // Sizes are parsed after construction because SizesFromJson needs the finished part,
        // including its width, height and components.
        part = part with { Sizes = SizesFromJson(json, path, errors, part) };

        // Variants are parsed only when the key exists and is not null, and also receive the part
        // with its sizes already applied. Otherwise Variants keeps the record's own value.
        return json["variants"] is null ? part : part with { Variants = VariantsFromJson(json, path, errors, part) };
    }

    /// <summary>Colony and terrain component blocks.</summary>
    private static void ColonyComponentsFrom(JsonObject json, string path, CodecErrors errors, ComponentSet set)
    {
        // TryBlock and Num share this context by ref, so block lookups read this json and errors
        // are reported under this path. A missing block leaves its member of the set unchanged.
        var r = new ParseContext { json = json, errors = errors, path = path };
        if (TryBlock("extractor", out var e, ref r))
        {
            set.Extractor = new ExtractorSpec
            {
                PowerDrawKw = Num(e, "extractor", "powerDrawKw", 2d, 0d, 1e6, ref r),
            };
        }

        if (TryBlock("warehouse", out var w, ref r))
        {
            // The resource falls back to Fuel when the key is absent. A present value that does
            // not parse records an error, but the warehouse spec is still built.
            var resource = ColonyComponents.ResourceKind.Fuel;
            if (w["resource"] is not null
                && !ColonyComponents.ResourceKinds.TryParse(OptionalNullableString(w, "resource"), out resource))
            {
                errors.Add(JoinPath(JoinPath(path, "warehouse"), "resource") +
                           " must be metal, rare, exotic or fuel");
            }

            set.Warehouse = new WarehouseSpec
            {
                Resource = resource,
                CapacityKg = Num(w, "warehouse", "capacityKg", 12000d, 1d, 1e7, ref r),
            };
        }

        if (TryBlock("telescope", out var t, ref r))
        {
            set.Telescope = new TelescopeSpec
            {
                RangeLightYears = Num(t, "telescope", "rangeLightYears",
                    60d, 0d, MaxAirFailurePressureKpa, ref r),
                AttemptSeconds = Num(t, "telescope", "attemptSeconds", 3600d,
                    60d, 1e9, ref r),
                PowerDrawKw = Num(t, "telescope", "powerDrawKw", 0.4d,
                    0d, 10000d, ref r),
            };
        }

        if (TryBlock("geoScanner", out var gs, ref r))
        {
            set.GeoScanner = new GeoScannerSpec
            {
                ScanAltitudeRadii = Num(gs, "geoScanner", "scanAltitudeRadii",
                    0.5d, 0.01, 100d, ref r),
                PowerDrawKw = Num(gs, "geoScanner", "powerDrawKw",
                    0.3d, 0d, 10000d, ref r),
            };
        }

        if (TryBlock("anchor", out var a, ref r))
        {
            set.Anchor = new AnchorSpec
            {
                ReachMetres = Num(a, "anchor", "reachMetres",
                    0.65d, 0.01, 10d, ref r),
            };
        }

        // The launch pad block carries no settings; its presence alone sets the spec, and its
        // contents are discarded.
        if (TryBlock("launchPad", out _, ref r))
        {
            set.LaunchPad = new LaunchPadSpec();
        }

        if (TryBlock("materials", out var md, ref r))
        {
            var rare = Num(md, "materials", "rare", 0d, 0d, 1d, ref r);
            var exotic = Num(md, "materials", "exotic", 0d, 0d, 1d, ref r);
            // Each share is limited to 0 to 1 on its own, but their sum is checked as well. For
            // example, rare 0.7 with exotic 0.5 gives 1.2 and records an error, yet the spec is
            // still assigned.
            if (rare + exotic > 1d)
            {
                errors.Add(JoinPath(path, "materials") + " rare + exotic must be at most 1");
            }

            set.Materials = new MaterialsSpec { Rare = rare, Exotic = exotic };
        }
    }
}
