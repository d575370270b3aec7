/*
 * Turns the per-component JSON objects of a part definition into a ComponentSet, and provides the
 * small field readers that the rest of the codec uses. NewComponents checks each known component
 * key in turn, builds a spec when that key holds an object, and applies defaults and clamps as it
 * goes. Problems go into the shared CodecErrors under a dotted path, and decoding keeps going
 * after them. The Optional readers fall back silently on bad input. The required readers report
 * the problem and clear a caller-owned ok flag that several reads can share.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec;

/// <summary>
/// JSON encode/decode for <see cref="PartDef"/> (nine components + metadata) —
/// the on-disk form of a part mod's <c>part.json</c>.
/// </summary>
public static partial class PartDefCodec
{
    /// <summary>
    /// Each component is optional and independent, so a part can carry any mix of them. For the
    /// inline components below, a key whose value is not an object (a number, an array, JSON null)
    /// is skipped without an error. The delegated helpers such as DockingFrom or PistonFrom get the
    /// whole object and look up their own key.
    /// </summary>
    private static ComponentSet NewComponents(JsonObject json, string path, CodecErrors errors)
    {
        var c = new ComponentSet();
        // Missing fields in the command object take the defaults shown, so an empty command object
        // still gives an idle draw of 0.01 kW.
        if (json["command"] is JsonObject cm)
        {
            c.Command = new CommandSpec
            {
                IdleDrawKw = OptionalDouble(cm, "idleDrawKw", 0.01),
                RequiresCrew = OptionalBool(cm, "requiresCrew", false),
                RequiresBattery = OptionalBool(cm, "requiresBattery", false),
            };
        }

        if (json["engine"] is JsonObject en)
        {
            c.Engine = new EngineSpec
            {
                MaxThrust = OptionalDouble(en, "maxThrust", 0),
                IspVacuum = OptionalDouble(en, "ispVacuum", 0),
                IspSeaLevel = OptionalDouble(en, "ispSeaLevel", 0),
                FuelFlowRate = OptionalDouble(en, "fuelFlowRate", 0),
                FuelType = OptionalEnum(en, "fuelType", FuelType.Kerolox),
                FlameLengthCells = OptionalDouble(en, "flameLength", 0),
                FlameWidthCells = OptionalDouble(en, "flameWidth", 0),
                Flame = FlameFromJson(en, "flame", JoinPath(path, "engine"), errors),
                MaxGimbalAngleRad = OptionalDouble(en, "maxGimbalAngleRad", 0),
                GimbalOnByDefault = en["gimbalOnByDefault"] is JsonValue gv && gv.TryGetValue<bool>(out var gOn) ? gOn : null,
                ElectricDrawKw = OptionalDouble(en, "electricDrawKw", 0),
                AirBehaviour = OptionalBool(en, "thrustScalesWithPressure", false)
                    ? EngineAirBehaviour.NeedsAir
                    : OptionalEnum(en, "airBehaviour", EngineAirBehaviour.LosesThrust),
                AirFailure = OptionalEnum(en, "airFailure", EngineAirFailure.None),
                AirFailurePressureKpa = System.Math.Clamp(OptionalDouble(en, "airFailurePressureKpa", 0.1), 0, MaxAirFailurePressureKpa),
                CustomFuel = CustomFuelName(en),
                FuelFeed = OptionalEnum(en, "fuelFeed", EngineFuelFeed.Network),
                FuelTag = FuelTags.Clean(OptionalNullableString(en, "fuelTag")),
                NoShutdown = OptionalBool(en, "noShutdown", false),
                FullThrottleOnly = OptionalBool(en, "fullThrottleOnly", false),
                ReferenceGrainKg = System.Math.Max(0, OptionalDouble(en, "referenceGrainKg", 0)),
                MaxGrainScale = System.Math.Max(0.02, OptionalDouble(en, "maxGrainScale", 2)),
                ThrustCurve = ThrustCurveFromJson(en, JoinPath(path, "engine"), errors),
            };
        }

        if (json["tank"] is JsonObject tk)
        {
            c.Tank = new TankSpec
            {
                Capacity = OptionalDouble(tk, "capacity", 0),
                FuelType = OptionalEnum(tk, "fuelType", FuelType.Kerolox),
                CustomFuel = CustomFuelName(tk),
                FuelTag = FuelTags.Clean(OptionalNullableString(tk, "fuelTag")),
                AutoTaper = OptionalBool(tk, "autoTaper", true),
            };
        }

        if (json["launchEscape"] is JsonObject le)
        {
            c.LaunchEscape = new LaunchEscapeSpec
            {
                LateralKickMetresPerSecond = OptionalDouble(le, "lateralKick", 8),
                JettisonSpeedMetresPerSecond = OptionalDouble(le, "jettisonSpeed", 6),
                PlumeNozzles = RcsNozzleList(le, "plumeNozzles", path, errors),
            };
        }

        if (json["rcs"] is JsonObject rc)
        {
            c.Rcs = new RcsSpec
            {
                FuelType = OptionalEnum(rc, "fuelType", FuelType.ElectricCharge),
                CustomFuel = CustomFuelName(rc),
                Isp = OptionalDouble(rc, "isp", 780),
                ElectricDrawKw = OptionalDouble(rc, "electricDrawKw", 0),
                FlameLengthCells = OptionalDouble(rc, "flameLength", 0),
                FlameWidthCells = OptionalDouble(rc, "flameWidth", 0),
                Nozzles = RcsNozzleList(rc, "nozzles", path, errors),
                ActiveNozzleIndices = IntList(rc, "activeNozzleIndices", JoinPath(path, "rcs"), errors),
                Flame = FlameFromJson(rc, "flame", JoinPath(path, "rcs"), errors),
            };
            // These checks run after the spec is assigned, so an invalid RCS block is reported but
            // still kept on the component set.
            if (c.Rcs.Isp <= 0)
            {
                // Isp defaults to 780 when the key is missing. This error therefore only fires for
                // an explicit zero or negative value, or a value that cannot be read as a number
                // but was given as one.
                errors.Add(path + ".rcs.isp: efficiency must be greater than zero.");
            }

            if (c.Rcs.ElectricDrawKw < 0)
            {
                errors.Add(path + ".rcs.electricDrawKw: electricity used cannot be negative.");
            }

            if (c.Rcs.FlameLengthCells < 0 || c.Rcs.FlameWidthCells < 0)
            {
                errors.Add(path + ".rcs: flame dimensions cannot be negative.");
            }
        }

        if (json["battery"] is JsonObject ba)
        {
            c.Battery = new BatterySpec { CapacityKwh = OptionalDouble(ba, "kwh", 0) };
        }

        if (json["solar"] is JsonObject so)
        {
            c.Solar = new SolarSpec { GenerationKw = OptionalDouble(so, "kw", 0) };
        }

        if (json["radioisotope"] is JsonObject ri)
        {
            c.Radioisotope = new RadioisotopeSpec
            {
                Kw = OptionalDouble(ri, "kw", 0),
                HalfLifeYears = OptionalDouble(ri, "halfLifeYears", 87.7),
                OffHalfLifeYears = OptionalNullableDouble(ri, "offHalfLifeYears"),
            };
        }

        if (json["fuelCell"] is JsonObject fc)
        {
            c.FuelCell = new FuelCellSpec
            {
                Kw = OptionalDouble(fc, "kw", 0),
                KgPerKwh = OptionalDouble(fc, "kgPerKwh", 0),
                CustomFuel = OptionalNullableString(fc, "customFuel"),
            };
        }

        if (json["parachute"] is JsonObject pa)
        {
            c.Parachute = new ParachuteSpec
            {
                CanopyRadius = OptionalDouble(pa, "canopyRadius", 0),
                DragCoefficient = OptionalDouble(pa, "dragCoefficient", 1.5),
                SafeDeploySpeed = OptionalDouble(pa, "safeDeploySpeed", 250),
                MinDeploySpeed = OptionalDouble(pa, "minDeploySpeed", 3),
                PartialDeployScaleHeights = OptionalDouble(pa, "partialDeployScaleHeights", 0.82),
                FullDeployScaleHeights = OptionalDouble(pa, "fullDeployScaleHeights", 0.35),
                CanopyMass = OptionalDouble(pa, "canopyMass", 30),
                ExpendedTexture = OptionalNullableString(pa, "expendedTexture"),
            };
        }

        if (json["wheel"] is JsonObject wh)
        {
            c.Wheel = new WheelSpec
            {
                Radius = OptionalDouble(wh, "radius", 0),
                DriveTorque = OptionalDouble(wh, "driveTorque", 0),
                SuspensionTravel = OptionalDouble(wh, "suspensionTravel", 0),
                GripMu = OptionalDouble(wh, "grip", 1.2),
                Tuning = WheelTuningFrom(wh, "tuning"),
            };
        }

        // Docking, rope, winch, sail, piston, bomb, balloon and laser are decoded by helpers that
        // receive the whole object. Their presence rules and any error reporting live in those
        // helpers.
        c.Docking = DockingFrom(json, "docking");

        if (json["separator"] is JsonObject sp)
        {
            c.Separator = new SeparatorSpec
            {
                Force = OptionalDouble(sp, "force", 4.0),
                SleeveTexture = OptionalNullableString(sp, "sleeveTexture"),
                SleeveCapTexture = OptionalNullableString(sp, "sleeveCapTexture"),
                SleeveCapShortTexture = OptionalNullableString(sp, "sleeveCapShortTexture"),
                SleeveTextureWhite = OptionalNullableString(sp, "sleeveTextureWhite"),
                SleeveCapTextureWhite = OptionalNullableString(sp, "sleeveCapTextureWhite"),
                SleeveCapShortTextureWhite = OptionalNullableString(sp, "sleeveCapShortTextureWhite"),
                SleeveStretch = OptionalBool(sp, "sleeveStretch", false),
                SleeveOpen = OptionalBool(sp, "sleeveOpen", false),
            };
        }

        // A presence marker: any object, even an empty one, enables the heat shield, and its
        // contents are never read. The same holds for fin, grabber and flightTermination below.
        if (json["heatShield"] is JsonObject)
        {
            c.HeatShield = new HeatShieldSpec();
        }

        if (json["fairing"] is JsonObject fa)
        {
            // Only the jettison sub-value is read from the fairing object, through
            // FairingJettisonFrom.
            c.Fairing = new FairingSpec { Jettison = FairingJettisonFrom(fa, "jettison") };
        }

        if (json["fin"] is JsonObject)
        {
            c.Fin = new FinSpec();
        }

        if (json["wing"] is JsonObject wi)
        {
            c.Wing = new WingSpec
            {
                LiftAreaM2 = OptionalDouble(wi, "area", 0),
                LiftSlopePerRad = OptionalDouble(wi, "liftSlope", 4.5),
                StallAngleRad = OptionalDouble(wi, "stallAngleRad", 0.26),
                ControlDeflectionRad = OptionalDouble(wi, "controlDeflectionRad", 0),
            };
        }

        c.Rope = RopeFrom(json, "rope");
        c.Winch = WinchFrom(json, path, errors);
        c.Sail = SailFrom(json, path, errors);
        if (json["grabber"] is JsonObject)
        {
            c.Grabber = new GrabberSpec();
        }

        if (json["hinge"] is JsonObject ge)
        {
            c.Hinge = new HingeSpec
            {
                MinAngle = OptionalNullableDouble(ge, "minAngle"),
                MaxAngle = OptionalNullableDouble(ge, "maxAngle"),
                RestAngle = OptionalDouble(ge, "restAngle", 0),
                ServoDrawKw = OptionalDouble(ge, "servoDrawKw", 1.0),
            };
        }

        c.Piston = PistonFrom(json, path, errors);
        c.Bomb = BombFromJson(json, path, errors);
        // Presence-only marker: an empty `ballast` object is all it needs.
        if (json["ballast"] is JsonObject)
        {
            c.Ballast = new BallastSpec();
        }

        c.Balloon = BalloonFrom(json, path, errors);
        if (json["flightTermination"] is JsonObject)
        {
            c.FlightTermination = new FlightTerminationSpec();
        }

        if (json["drill"] is JsonObject dr)
        {
            c.Drill = new DrillSpec
            {
                WidthMetres = OptionalDouble(dr, "widthMetres", 0.6),
                RateMetresPerSecond = OptionalDouble(dr, "rateMetresPerSecond", 0.15),
                PowerDrawKw = OptionalDouble(dr, "powerDrawKw", 2.0),
            };
        }

        c.Laser = LaserFromJson(json, path, errors);
        if (json["storage"] is JsonObject st)
        {
            // Missing keys default to 12 slots and 8000 kg. A non-integral slots value such as 3.9
            // is truncated to 3 through OptionalInt.
            int slots = OptionalInt(st, "slots", 12);
            double maxMass = OptionalDouble(st, "maxMassKg", 8000);
            // The error is only reported here; the clamp below still produces a usable value. For
            // example, slots 0 reports an error and is stored as 1.
            if (slots is < 1 or > MaxBuilderCategoryLength)
            {
                errors.Add($"{JoinPath(path, "storage")}/slots must be 1 to {MaxBuilderCategoryLength}");
            }

            // NaN and infinities fail double.IsFinite and so land in the error branch together
            // with non-positive values and values above 50,000.
            if (!double.IsFinite(maxMass) || maxMass <= 0 || maxMass > 50_000)
            {
                errors.Add($"{JoinPath(path, "storage")}/maxMassKg must be above 0 and at most {50_000:0}");
            }

            c.Storage = new StorageSpec
            {
                Slots = int.Clamp(slots, 1, MaxBuilderCategoryLength),
                MaxMassKg = double.IsFinite(maxMass) ? double.Clamp(maxMass, 1, 50_000) : 8_000,
            };
        }
        else if (json["storage"] != null)
        {
            errors.Add($"{JoinPath(path, "storage")} must be an object");
        }

        // Colony-related components are written straight into c by this helper, not returned.
        ColonyComponentsFrom(json, path, errors, c);

        if (json["crew"] is JsonObject cr)
        {
            // Hatch and seat point are read before the spec is built, so that a missing seat can
            // be told apart from a seat at the origin.
            System.Nullable<Vec2D> hatch = OptionalVec2OrPair(cr, "hatch", JoinPath(path, "crew"), errors);
            System.Nullable<Vec2D> seat = OptionalVec2OrPair(cr, "seatPoint", JoinPath(path, "crew"), errors);
            c.Crew = new CrewSpec
            {
                Capacity = System.Math.Max(1, OptionalInt(cr, "capacity", 1)),
                LaunchCount = cr["launch"] != null ? System.Math.Max(0, OptionalInt(cr, "launch", 0)) : null,
                LifeSupportDrawKw = OptionalDouble(cr, "lifeSupportDrawKw", 0.02),
                HatchOffsetX = hatch?.X ?? 0,
                HatchOffsetY = hatch?.Y ?? 0,
                OpenSeat = seat.HasValue,
                SeatPointX = seat?.X ?? 0,
                SeatPointY = seat?.Y ?? 0,
            };
        }

        return c;
    }

    /// <summary>
    /// A missing key or JSON null gives an empty list with no error, while any other non-array
    /// value is reported. Elements that are not integers are each reported with their index and
    /// skipped. As a result, [1, "a", 3] yields [1, 3] plus one error for index 1.
    /// </summary>
    private static IReadOnlyList<int> IntList(JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json[key] is not JsonArray arr)
        {
            if (json[key] != null)
            {
                errors.Add(JoinPath(path, key) + " must be an array");
            }

            return System.Array.Empty<int>();
        }

        var result = new System.Collections.Generic.List<int>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            // TryGetValue<int> rejects non-integral numbers, so 2.5 is reported here rather than
            // truncated as OptionalInt would do.
            if (arr[i] is JsonValue v && v.TryGetValue<int>(out int n))
            {
                result.Add(n);
            }
            else
            {
                errors.Add($"{JoinPath(path, key)}[{i}] must be an integer");
            }
        }

        return result;
    }
    /// <summary>
    /// This reader returns null in three cases: the key is absent (no error), the value is not an
    /// object, or cols or rows is not positive. The last two are reported. Missing cols or rows
    /// default to 0 and so hit the positivity error; for example {"cols": 4} is rejected.
    /// </summary>
    private static System.Nullable<(int cols, int rows)> OptionalCellSize(JsonObject json, string key, string path, CodecErrors errors)
    {
        if (json[key] is not JsonNode node)
        {
            return null;
        }

        if (node is not JsonObject obj)
        {
            errors.Add(JoinPath(path, key) + " must be a {cols, rows} object");
            return null;
        }

        int cols = OptionalInt(obj, "cols", 0);
        int rows = OptionalInt(obj, "rows", 0);
        if (cols <= 0 || rows <= 0)
        {
            errors.Add(JoinPath(path, key) + " cols/rows must be positive integers");
            return null;
        }

        return (cols, rows);
    }
    /// <summary>
    /// The ok flag is only ever cleared, never set, so callers start it at true and share it across
    /// several required reads. In that case any single failure marks the whole item invalid. On
    /// failure the method returns null, so callers must check ok before using the result.
    /// </summary>
    private static string NonEmptyString(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors,
        ref bool ok)
    {
        if (json[key] is not JsonNode node)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return null;
        }

        // Non-string JSON values, such as a number, fail TryGetValue<string>. An empty string is
        // rejected as well.
        if (node is not JsonValue v || !v.TryGetValue<string>(out string s) || string.IsNullOrEmpty(s))
        {
            errors.Add(JoinPath(path, key) + " must be a non-empty string");
            ok = false;
            return null;
        }

        return s;
    }
    private static double PositiveDouble(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors,
        ref bool ok)
    {
        // A failed read already cleared ok, and the range check is then skipped, so a missing
        // value gets a single "is required" or "must be a number" message. The same applies in
        // NonNegativeDouble.
        double value = ReadDoubleOrFail(json, key, path, errors, ref ok);
        if (ok && value <= 0d)
        {
            // Zero is rejected here, whereas NonNegativeDouble accepts it.
            errors.Add($"{JoinPath(path, key)} must be > 0; got {value}");
            ok = false;
        }

        return value;
    }
    private static double NonNegativeDouble(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors,
        ref bool ok)
    {
        double value = ReadDoubleOrFail(json, key, path, errors, ref ok);
        if (ok && value < 0d)
        {
            errors.Add($"{JoinPath(path, key)} must be ≥ 0; got {value}");
            ok = false;
        }

        return value;
    }
    private static double UnitInterval(JsonObject json, string key, double fallback, string path, CodecErrors errors, bool allowZero = true)
    {
        // ContainsKey is used instead of a null check so that an explicit JSON null counts as
        // present. Such a value fails the JsonValue test below and is reported, while a truly
        // absent key quietly yields the fallback.
        if (!json.ContainsKey(key))
        {
            return fallback;
        }

        // With allowZero true the accepted range is 0..1 inclusive. With allowZero false, 0 is
        // rejected but 1 is still allowed. A value of 1.2 is reported in either mode and replaced
        // by the fallback.
        if (json[key] is JsonValue number && number.TryGetValue<double>(out double value) &&
            double.IsFinite(value) &&
            (allowZero ? value >= 0 : value > 0) &&
            value <= 1)
        {
            return value;
        }

        errors.Add(JoinPath(path, key) + (allowZero ? " must be a number between 0 and 1" : " must be greater than 0 and at most 1"));
        return fallback;
    }
    private static double ReadDoubleOrFail(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors,
        ref bool ok)
    {
        // An absent key and JSON null both count as missing and return 0 with ok cleared.
        if (json[key] is not JsonNode node)
        {
            errors.Add(JoinPath(path, key) + " is required");
            ok = false;
            return 0d;
        }

        // Any exception from CoerceDouble is treated as "not a number", whatever its type.
        try
        {
            return CoerceDouble(node);
        }
        catch
        {
            errors.Add(JoinPath(path, key) + " must be a number");
            ok = false;
            return 0d;
        }
    }
    /// <summary>
    /// This reader never reports anything: a missing, null or unreadable value all yield the
    /// fallback. Fields read this way cannot signal bad input, which is why NewComponents checks
    /// ranges such as the RCS Isp separately.
    /// </summary>
    private static double OptionalDouble(JsonObject json, string key, double fallback)
    {
        if (json[key] is not JsonNode node)
        {
            return fallback;
        }

        try
        {
            return CoerceDouble(node);
        }
        catch
        {
            return fallback;
        }
    }
    /// <summary>
    /// This works like OptionalDouble but uses null in place of a fallback, so callers can tell
    /// "not given" from any real number.
    /// </summary>
    private static System.Nullable<double> OptionalNullableDouble(JsonObject json, string key)
    {
        if (json[key] is not JsonNode node)
        {
            return null;
        }

        try
        {
            return CoerceDouble(node);
        }
        catch
        {
            return null;
        }
    }
    private static System.Nullable<int> OptionalNullableInt(JsonObject json, string key)
    {
        if (json[key] is not JsonNode node)
        {
            return null;
        }

        // The exact integer read comes first. If it throws, for example on 7.0 or on a number
        // stored as something other than an int, the value is coerced through CoerceDouble and
        // cast, which truncates toward zero.
        try
        {
            return node.GetValue<int>();
        }
        catch
        {
            try
            {
                return (int)CoerceDouble(node);
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// This mirrors OptionalNullableInt with a fallback instead of null. For example, 3.9 gives 3
    /// and -3.9 gives -3, while a value that cannot be coerced returns the fallback.
    /// </summary>
    private static int OptionalInt(JsonObject json, string key, int fallback)
    {
        if (json[key] is not JsonNode node)
        {
            return fallback;
        }

        try
        {
            return node.GetValue<int>();
        }
        catch
        {
            try
            {
                return (int)CoerceDouble(node);
            }
            catch
            {
                return fallback;
            }
        }
    }
    /// <summary>
    /// Nulls, non-string entries, empty strings and the part's own primaryId are dropped silently.
    /// Duplicates keep their first occurrence in array order, and the comparison is ordinal and
    /// case-sensitive because the HashSet uses the default string comparer. For example, with
    /// primaryId "a", the array ["a","b","b","B"] gives ["b","B"].
    /// </summary>
    private static IReadOnlyList<string> AliasList(JsonObject json, string key, string primaryId)
    {
        if (json[key] is not JsonArray arr)
        {
            return System.Array.Empty<string>();
        }

        var list = new System.Collections.Generic.List<string>(arr.Count);
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (JsonNode node in arr)
        {
            if (node == null)
            {
                continue;
            }

            string value;
            try
            {
                value = node.GetValue<string>();
            }
            catch
            {
                continue;
            }

            if (string.IsNullOrEmpty(value) || value == primaryId)
            {
                continue;
            }

            if (seen.Add(value))
            {
                list.Add(value);
            }
        }

        // When nothing survives, the shared empty array is returned instead of the allocated list.
        return list.Count == 0 ? System.Array.Empty<string>() : list;
    }
    /// <summary>
    /// The same filtering as AliasList, without the primary-id exclusion. A key that is missing or
    /// not an array gives an empty list with no error.
    /// </summary>
    private static IReadOnlyList<string> StringList(JsonObject json, string key)
    {
        if (json[key] is not JsonArray arr)
        {
            return System.Array.Empty<string>();
        }

        var list = new System.Collections.Generic.List<string>(arr.Count);
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (JsonNode n in arr)
        {
            if (n == null)
            {
                continue;
            }

            string s;
            try
            {
                s = n.GetValue<string>();
            }
            catch
            {
                continue;
            }

            if (!string.IsNullOrEmpty(s) && seen.Add(s))
            {
                list.Add(s);
            }
        }

        return list.Count == 0 ? System.Array.Empty<string>() : list;
    }
    private static bool OptionalBool(JsonObject json, string key, bool fallback)
    {
        if (json[key] is not JsonNode node)
        {
            return fallback;
        }

        try
        {
            // Only a real JSON boolean is accepted. A string such as "true" makes GetValue<bool>
            // throw and so yields the fallback.
            return node.GetValue<bool>();
        }
        catch
        {
            return fallback;
        }
    }
    private static T OptionalEnum<T>(JsonObject json, string key, T fallback)
        where T : struct, System.Enum
    {
        if (json[key] is not JsonNode node)
        {
            return fallback;
        }

        try
        {
            // Names match case-insensitively, so "kerolox" and "Kerolox" give the same value. A
            // non-string node throws inside GetValue and also yields the fallback.
            return System.Enum.TryParse(node.GetValue<string>(), ignoreCase: true, out T v) ? v : fallback;
        }
        catch
        {
            return fallback;
        }
    }
    private static IReadOnlyList<AttachmentPoint> AttachmentList(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors)
    {
        // An absent key is fine and gives no attachment points. A present value that is not an
        // array is reported.
        if (json[key] is not JsonNode node)
        {
            return System.Array.Empty<AttachmentPoint>();
        }

        if (node is not JsonArray arr)
        {
            errors.Add(JoinPath(path, key) + " must be a list");
            return System.Array.Empty<AttachmentPoint>();
        }

        var result = new System.Collections.Generic.List<AttachmentPoint>();
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject item)
            {
                errors.Add($"{JoinPath(path, key)}[{i}] must be an object");
                continue;
            }

            string itemPath = $"{JoinPath(path, key)}[{i}]";
            bool ok = true;
            // All three reads run even after one fails, so every problem in an item is reported in
            // one pass. An item is kept only when the id is valid and both vectors decoded.
            // Invalid items are dropped without stopping the loop.
            string id = NonEmptyString(item, "id", itemPath, errors, ref ok);
            System.Nullable<Vec2D> position = Vec2(item, "position", itemPath, errors);
            System.Nullable<Vec2D> facing = Vec2(item, "facing", itemPath, errors);
            if (ok && position.HasValue && facing.HasValue)
            {
                result.Add(new AttachmentPoint { Id = id, Position = position.Value, Facing = facing.Value });
            }
        }

        return result;
    }

    private static IReadOnlyList<RcsNozzle> RcsNozzleList(
        JsonObject json,
        string key,
        string path,
        CodecErrors errors)
    {
        // This has the same absent-versus-wrong-type rules as AttachmentList.
        if (json[key] is not JsonNode node)
        {
            return System.Array.Empty<RcsNozzle>();
        }

        if (node is not JsonArray arr)
        {
            errors.Add(JoinPath(path, key) + " must be a list");
            return System.Array.Empty<RcsNozzle>();
        }

        var result = new System.Collections.Generic.List<RcsNozzle>();
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject item)
            {
                errors.Add($"{JoinPath(path, key)}[{i}] must be an object");
                continue;
            }

            string itemPath = $"{JoinPath(path, key)}[{i}]";
            System.Nullable<Vec2D> position = Vec2(item, "position", itemPath, errors);
            System.Nullable<Vec2D> direction = Vec2(item, "thrustDirection", itemPath, errors);
            bool hasMaxThrust = true;
            // hasMaxThrust starts true and is cleared by NonNegativeDouble, so maxThrust is
            // required for each nozzle. Zero is allowed, while a negative value or a missing value
            // drops the nozzle.
            double maxThrust = NonNegativeDouble(item, "maxThrust", itemPath, errors, ref hasMaxThrust);
            if (position.HasValue && direction.HasValue && hasMaxThrust)
            {
                result.Add(new RcsNozzle
                {
                    Position = position.Value,
                    ThrustDirection = direction.Value,
                    MaxThrust = maxThrust,
                });
            }
        }

        return result;
    }
}
