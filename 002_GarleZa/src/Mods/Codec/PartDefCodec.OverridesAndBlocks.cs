using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods.Codec
{
    /// <summary>
    /// The part-pipeline mod codec: a JSON file becomes a preprocessed <see cref="PartDef"/> (behaviour + any
    /// overrides) plus <c>"look"</c> defaults.
    /// </summary>
    public static partial class PartDefCodec
    {
        /// <summary>
        /// A partial override object (wire order): for each key in <paramref name="edited"/>, the value to write on
        /// import — an object that differs from an object in the baseline recurses; anything else (scalars, arrays,
        /// new objects) ships whole. A key with a non-null value in <paramref name="baseline"/> but absent from
        /// <paramref name="edited"/> ships as an explicit <c>null</c> override, the sentinel that removes the key.
        /// <see langword="null"/> when the whole thing is identical.
        /// </summary>
        internal static JsonObject? DiffOverrides(JsonObject baseline, JsonObject edited)
        {
            JsonObject? diff = null;
            foreach ((string key, JsonNode? editedValue) in edited)
            {
                JsonNode? baseValue = baseline[key];
                // Identical values are skipped, including a key missing from the baseline whose
                // edited value is null, since both sides read as null.
                if (JsonNode.DeepEquals(baseValue, editedValue))
                    continue;
                if (editedValue is JsonObject editedObj && baseValue is JsonObject baseObj)
                {
                    // This can still be null though DeepEquals failed, e.g. baseline {} against
                    // edited {"a": null}. Only a non-null result is written, so no empty object is
                    // shipped.
                    JsonObject? sub = DiffOverrides(baseObj, editedObj);
                    if (sub is not null)
                        (diff ??= new JsonObject())[key] = sub;
                    continue;
                }
                (diff ??= new JsonObject())[key] = editedValue?.DeepClone();
            }
            // Removal pass. A baseline key holding null is skipped, because absent and null
            // already mean the same thing. A key edited sets to null was already written as null
            // above.
            foreach ((string key, JsonNode? baseValue) in baseline)
            {
                if (baseValue is not null && !edited.ContainsKey(key))
                    (diff ??= new JsonObject())[key] = null;
            }
            return diff;
        }

        /// <summary>
        /// One cell is 0.2 m, and 1 to 200 cells are allowed (0.2 to 40 m). The 1e-6 tolerance
        /// absorbs float error: 0.6 / 0.2 = 2.9999999999999996 still gives 3 cells. 0.3 gives 1.5
        /// and is rejected.
        /// </summary>
        private static bool WholeCells(double meters, out int cells)
        {
            double c = meters / 0.2;
            cells = (int)System.Math.Round(c);
            return cells >= 1 && cells <= 200 && System.Math.Abs(c - cells) < 1e-6;
        }

        /// <summary>
        /// A variant's optional <c>"look"</c> defaults block; <see langword="null"/> when absent (nothing to
        /// override) or malformed (diagnostic added).
        /// </summary>
        private static PartVariantLook? LookFromJson(JsonObject variant, string path, CodecErrors errors)
        {
            // An absent key and an explicit JSON null both mean no look, with no diagnostic.
            if (variant["look"] is null)
                return null;
            string lookPath = JoinPath(path, "look");
            if (variant["look"] is not JsonObject look)
            {
                errors.Add(lookPath + " must be an object");
                return null;
            }
            int? tint = null;
            if (look["tint"] is not null)
            {
                // Only the low 24 bits (RGB) are kept, so the top byte parsed from "#RRGGBBAA" has
                // no effect.
                if (ColorHex.TryParse(look["tint"], out uint c))
                    tint = (int)(c & 0xFFFFFFu);
                else
                    errors.Add(JoinPath(lookPath, "tint") + " must be a color \"#RRGGBB\" or \"#RRGGBBAA\"");
            }
            // The text fields are read even when the tint was rejected, so one pass reports every
            // problem in the block.
            var result = new PartVariantLook
            {
                SkinId = OptionalText(look, "skin", lookPath, errors),
                BaseStyleId = OptionalText(look, "baseStyle", lookPath, errors),
                MarkingStyleId = OptionalText(look, "markingStyle", lookPath, errors),
                SurfaceStyleId = OptionalText(look, "surfaceStyle", lookPath, errors),
                TintRgb = tint,
            };
            // A block that sets nothing, e.g. "look": {}, is treated as no look at all.
            return result.IsEmpty ? null : result;
        }

        /// <summary>
        /// A closed per-type behaviour block: the object at <paramref name="key"/> in the part object, handed back in
        /// <paramref name="block"/>. An absent key returns <see langword="false"/> (the default still applies); a
        /// non-object adds a "must be an object" diagnostic at <c>path.key</c>.
        /// </summary>
        private static bool TryBlock(string key, out JsonObject? block, ref ParseContext r)
        {
            // The out value is set before any return, so it is null whenever the result is false.
            block = null;
            if (r.json[key] is null)
                return false;
            if (r.json[key] is JsonObject b)
            {
                block = b;
                return true;
            }
            r.errors.Add(JoinPath(r.path, key) + " must be an object");
            return false;
        }

        /// <summary>
        /// One optional numeric behaviour-config value — <paramref name="fallback"/> when absent (or when its own
        /// type/range is rejected, with a "must be min to max" diagnostic at <c>block.key</c>).
        /// </summary>
        private static double Num(JsonObject block, string blockKey, string key, double fallback,
            double min, double max, ref ParseContext r)
        {
            if (block[key] is null)
                return fallback;
            double n;
            try
            {
                // An int is tried first and anything else is coerced. Any throw from the
                // conversion becomes NaN, so it is reported by the range check below instead of
                // escaping.
                n = block[key] is JsonValue v && v.TryGetValue<int>(out int i) ? i : CoerceDouble(block[key]);
            }
            catch
            {
                n = double.NaN;
            }
            // NaN and infinities are rejected. Both bounds are inclusive.
            if (double.IsFinite(n) && n >= min && n <= max)
                return n;
            // Invariant formatting keeps the bounds culture-independent, e.g. "0.5", not "0,5".
            r.errors.Add(FormattableString.Invariant($"{JoinPath(JoinPath(r.path, blockKey), key)} must be {min} to {max}"));
            return fallback;
        }

        /// <summary>Subsystem records while parsing one file.</summary>
        private sealed class ComponentSet
        {
            public CommandSpec? Command;
            public EngineSpec? Engine;
            public TankSpec? Tank;
            public LaunchEscapeSpec? LaunchEscape;
            public RcsSpec? Rcs;
            public BatterySpec? Battery;
            public SolarSpec? Solar;
            public RadioisotopeSpec? Radioisotope;
            public FuelCellSpec? FuelCell;
            public SailSpec? Sail;
            public ParachuteSpec? Parachute;
            public WheelSpec? Wheel;
            public DockingSpec? Docking;
            public SeparatorSpec? Separator;
            public HeatShieldSpec? HeatShield;
            public FairingSpec? Fairing;
            public FinSpec? Fin;
            public WingSpec? Wing;
            public RopeSpec? Rope;
            public WinchSpec? Winch;
            public GrabberSpec? Grabber;
            public DrillSpec? Drill;
            public LaserSpec? Laser;
            public HingeSpec? Hinge;
            public PistonSpec? Piston;
            public BombSpec? Bomb;
            public BallastSpec? Ballast;
            public BalloonSpec? Balloon;
            public FlightTerminationSpec? FlightTermination;
            public CrewSpec? Crew;
            public StorageSpec? Storage;
            public ExtractorSpec? Extractor;
            public WarehouseSpec? Warehouse;
            public TelescopeSpec? Telescope;
            public GeoScannerSpec? GeoScanner;
            public AnchorSpec? Anchor;
            public LaunchPadSpec? LaunchPad;
            public MaterialsSpec? Materials;
        }


        // Shared parse context. `json` is the whole part-def object; `path` is the current path prefix for nested blocks.
        [StructLayout(LayoutKind.Auto)]
        private struct ParseContext
        {
            public JsonObject json;
            public CodecErrors errors;
            public string path;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct BombParseContext
        {
            public JsonObject o;
            public CodecErrors errors;
            public string bombPath;
        }
    }
}
