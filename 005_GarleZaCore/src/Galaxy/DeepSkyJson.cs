using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The JSON shape shared by the deep-sky catalog files and by the
/// deep-sky layer of a galaxy document: one <c>id</c> per object, and
/// positions spelled the way the catalogs spell them.
///
/// Positions may be given in any of three spellings — galactic
/// longitude/latitude with a <c>distanceLightYears</c>, right
/// ascension/declination with one too, or a direct
/// <c>xLightYears</c>/<c>yLightYears</c> map position — each on the
/// document's browsing plane.
/// </summary>
public static class DeepSkyJson
{
    /// <summary>
    /// The map-plane spelling of a placement, used instead of
    /// <c>galacticLongitudeDeg</c>/<c>galacticLatitudeDeg</c> or
    /// <c>rightAscensionDeg</c>/<c>declinationDeg</c> (which take a
    /// <c>distanceLightYears</c>).
    /// </summary>
    public const string MapXKey = "xLightYears";
    /// <summary>
    /// Either map key alone selects the map spelling. ReadPlacement then requires both, so a lone
    /// xLightYears throws.
    /// </summary>
    public const string MapYKey = "yLightYears";

    /// <summary>
    /// The furthest a position may lie from the Sun, in light-years.
    /// </summary>
    public const double MaximumDistanceLightYears = 1e13;

    /// <summary>The longest object name either side accepts.</summary>
    public const int MaximumNameLength = 64;

    /// <summary>
    /// What the id grammar allows in words, for error messages: lowercase
    /// letters and digits joined by single dashes, dots or underscores.
    /// </summary>
    public static string IdRule => Loc.T("the id must be lowercase letters, digits, dashes, dots and underscores, starting with a letter or digit");

    /// <summary>
    /// Whether a string is a valid id: lowercase letters and digits, with
    /// interior dashes, dots and underscores, no two dots in a row, at most
    /// <see cref="MaximumNameLength"/> characters.
    /// </summary>
    public static bool ValidId(string id)
    {
        // Ids share the name length limit, so "a" (1 character) through 64 characters pass.
        if (string.IsNullOrEmpty(id) || id.Length > MaximumNameLength)
        {
            return false;
        }

        // "m51" passes. "-m51", "m51." and "M51" fail on their first or last character.
        if (!IsLowerAlnum(id[0]) || id[^1] is '-' or '.' or '_')
        {
            return false;
        }

        // Starts at 1 because the first character is already checked. Only a doubled dot is
        // rejected, so "a--b" and "a_-b" pass while "a..b" fails.
        for (int i = 1; i < id.Length; i++)
        {
            char c = id[i];
            if (!IsLowerAlnum(c) && c is not ('-' or '.' or '_'))
            {
                return false;
            }

            if (c == '.' && id[i - 1] == '.')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// ASCII only: uppercase and accented letters fail.
    /// </summary>
    private static bool IsLowerAlnum(char c) =>
        c is >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Reads a catalog file's entries, keyed by id in file order.
    /// Entries whose <c>id</c> is missing or not a JSON value are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, JsonObject> EntriesById(string json, string arrayKey)
    {
        JsonObject root;
        try
        {
            // A root that is not an object, including a bare JSON null (which Parse returns as
            // null), gets the object message rather than the syntax one.
            root = JsonNode.Parse(json) as JsonObject
                ?? throw new InvalidDataException($"The {arrayKey} catalog must hold a JSON object.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The {arrayKey} catalog is not valid JSON: {ex.Message}", ex);
        }

        if (root[arrayKey] is not JsonArray items)
        {
            throw new InvalidDataException($"The {arrayKey} catalog needs a '{arrayKey}' array.");
        }

        // Ordinal keys, so ids differing only in case are separate entries. Insertion order is
        // kept, which gives the promised file order.
        var entries = new OrderedDictionary<string, JsonObject>(items.Count, StringComparer.Ordinal);
        foreach (JsonNode? node in items)
        {
            // Ids are not checked against ValidId here. A numeric id is keyed by its digits, and a
            // string id by its text without quotes.
            if (node is JsonObject obj && obj["id"] is JsonValue id && id.ToString() is { } key)
            {
                // A repeated id replaces the earlier object but keeps the first occurrence's
                // position.
                entries[key] = obj;
            }
        }

        return entries;
    }

    /// <summary>
    /// A catalog entry with a layer's edit applied: every key the patch
    /// gave overrides or adds, every key it gave <c>null</c> is removed.
    /// <paramref name="alternatives"/> lists field sets the spelling
    /// chooses between: when the patch gives a non-null key that only one
    /// option of a set holds, the other options' keys are dropped so the
    /// merged entry keeps only the patch's spelling.
    /// </summary>
    public static JsonObject Merge(JsonObject entry, JsonObject patch, IReadOnlyList<string[][]>? alternatives = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(patch);
        // Works on a clone, so the catalog entry passed in is never changed.
        JsonObject merged = entry.DeepClone().AsObject();
        if (alternatives is not null)
        {
            foreach (string[][] set in alternatives)
            {
                // For PlacementOptions, a patch giving rightAscensionDeg chooses option 1. A patch
                // giving only distanceLightYears chooses nothing, because that key is shared by
                // options 0 and 1.
                int chosen = ChosenOption(patch, set);
                if (chosen < 0)
                {
                    continue;
                }

                for (int o = 0; o < set.Length; o++)
                {
                    if (o == chosen)
                    {
                        continue;
                    }

                    foreach (string key in set[o])
                    {
                        // Keys the chosen option also holds survive. Switching from galactic to
                        // equatorial keeps distanceLightYears but drops both galactic angles and
                        // both map keys.
                        if (Array.IndexOf(set[chosen], key) < 0)
                        {
                            merged.Remove(key);
                        }
                    }
                }
            }
        }

        // Applied after the drops, so the patch's own keys always end up present.
        MergeInto(merged, patch);
        return merged;
    }

    /// <summary>The alternative the patch spells out, or -1 when it gave none of them.</summary>
    private static int ChosenOption(JsonObject patch, string[][] options)
    {
        for (int o = 0; o < options.Length; o++)
        {
            foreach (string key in options[o])
            {
                // A key the patch sets to null is a removal, and it chooses no option. A key
                // shared with another option cannot pick between them.
                if (patch.TryGetPropertyValue(key, out JsonNode? value) && value is not null && !SharedKey(options, o, key))
                {
                    return o;
                }
            }
        }

        return -1;
    }

    private static bool SharedKey(string[][] options, int option, string key)
    {
        for (int o = 0; o < options.Length; o++)
        {
            if (o != option && Array.IndexOf(options[o], key) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies <paramref name="patch"/> onto <paramref name="target"/>
    /// in place: a <c>null</c> removes the key, an object merges into
    /// the target's object, and everything else replaces outright.
    /// </summary>
    private static void MergeInto(JsonObject target, JsonObject patch)
    {
        foreach ((string key, JsonNode? value) in patch)
        {
            if (value is null)
            {
                target.Remove(key);
            }
            else if (value is JsonObject sub && target[key] is JsonObject existing)
            {
                // Objects merge key by key only when both sides are objects. Arrays and mismatched
                // types are replaced whole.
                MergeInto(existing, sub);
            }
            else
            {
                // Cloned because a JsonNode can have only one parent. Assigning the patch's own
                // node would throw, since it already belongs to the patch.
                target[key] = value.DeepClone();
            }
        }
    }

    /// <summary>
    /// The map position an entry spells out, plus its distance, on the
    /// document's browsing plane. Galactic longitude/latitude with a
    /// <c>distanceLightYears</c>, right ascension/declination with one
    /// too, or the map plane's own
    /// <c>xLightYears</c>/<c>yLightYears</c>; anything missing or
    /// conflicting throws.
    /// </summary>
    public static (Vec2D MapPosition, double DistanceLightYears) ReadPlacement(JsonObject entry, string owner)
    {
        // The indexer returns null both for a missing key and for a JSON null, so an explicit null
        // counts as absent.
        bool galactic = entry["galacticLongitudeDeg"] is not null || entry["galacticLatitudeDeg"] is not null;
        bool equatorial = entry["rightAscensionDeg"] is not null || entry["declinationDeg"] is not null;
        bool mapPosition = entry[MapXKey] is not null || entry[MapYKey] is not null;
        // Exactly one spelling must be present: none and two or more both throw.
        if ((galactic ? 1 : 0) + (equatorial ? 1 : 0) + (mapPosition ? 1 : 0) != 1)
        {
            throw new InvalidDataException(Loc.F<string, string>("give either galacticLongitudeDeg/galacticLatitudeDeg or rightAscensionDeg/declinationDeg (with distanceLightYears), or {0}/{1}", MapXKey, MapYKey));
        }

        if (mapPosition)
        {
            // The map spelling derives the distance from the vector, so a separate distance would
            // conflict with it.
            if (entry["distanceLightYears"] is not null)
            {
                throw new InvalidDataException(Loc.F<string, string>("a map position ({0}/{1}) sets the distance itself; leave out distanceLightYears", MapXKey, MapYKey));
            }

            var position = new Vec2D(Number(entry, MapXKey, owner), Number(entry, MapYKey, owner));
            // The negated comparison rejects NaN as well as zero. The same holds for the upper
            // bound below.
            if (!(position.Length > 0.0))
            {
                throw new InvalidDataException(Loc.T("a map position cannot be the Sun's"));
            }
            if (!(position.Length <= MaximumDistanceLightYears))
            {
                throw new InvalidDataException(Loc.F<double>("a map position must lie within {0:0.#e0} light-years of the Sun", MaximumDistanceLightYears));
            }

            // For (3, 4) the distance returned is 5.
            return (position, position.Length);
        }

        double distance = Number(entry, "distanceLightYears", owner);
        // Accepted range is (0, 1e13]. Zero and negatives fail.
        if (!(distance > 0.0) || distance > MaximumDistanceLightYears)
        {
            throw new InvalidDataException(Loc.F<string, double>("'{0}' field 'distanceLightYears' must be positive and at most {1:0.#e0}", owner, MaximumDistanceLightYears));
        }

        if (galactic)
        {
            double latitude = Number(entry, "galacticLatitudeDeg", owner);
            // Latitude ±90 is inclusive. Longitude is passed on without a range check.
            if (Math.Abs(latitude) > 90.0)
            {
                throw new InvalidDataException(Loc.T("galacticLatitudeDeg must be within ±90"));
            }

            return (GalacticProjection.FromGalactic(Number(entry, "galacticLongitudeDeg", owner), latitude, distance), distance);
        }

        double declination = Number(entry, "declinationDeg", owner);
        if (Math.Abs(declination) > 90.0)
        {
            throw new InvalidDataException(Loc.T("declinationDeg must be within ±90"));
        }

        return (GalacticProjection.FromEquatorial(Number(entry, "rightAscensionDeg", owner), declination, distance), distance);
    }

    /// <summary>
    /// distanceLightYears sits in both angular options, so switching between them keeps it.
    /// Choosing the map option drops it, which ReadPlacement requires.
    /// </summary>
    public static readonly string[][] PlacementOptions =
    [
        ["galacticLongitudeDeg", "galacticLatitudeDeg", "distanceLightYears"],
        ["rightAscensionDeg", "declinationDeg", "distanceLightYears"],
        [MapXKey, MapYKey],
    ];

    /// <summary>A required finite number.</summary>
    public static double Number(JsonObject json, string key, string owner)
    {
        // A missing key, a JSON null, an object or array, or a value that is not a number all get
        // the same message.
        if (json[key] is not JsonValue value || !value.TryGetValue(out double number))
        {
            throw new InvalidDataException(Loc.F<string, string>("'{0}' needs a number '{1}'", owner, key));
        }

        if (!double.IsFinite(number))
        {
            throw new InvalidDataException(Loc.F<string, string>("'{0}' field '{1}' must be finite", owner, key));
        }

        return number;
    }

    /// <summary>An optional finite number.</summary>
    public static double? OptionalNumber(JsonObject json, string key, string owner) =>
        json[key] is null ? null : Number(json, key, owner);

    /// <summary>A required non-blank string.</summary>
    public static string Text(JsonObject json, string key, string owner)
    {
        var text = OptionalText(json, key, owner);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException(Loc.F<string, string>("'{0}' needs a non-empty '{1}'", owner, key));
        }

        return text;
    }

    /// <summary>A required object name: a non-blank string of at most <see cref="MaximumNameLength"/> characters.</summary>
    public static string Name(JsonObject json, string owner)
    {
        var name = Text(json, "name", owner);
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (name.Length > MaximumNameLength)
        {
            throw new InvalidDataException(Loc.F<int>("the name is longer than {0} characters", MaximumNameLength));
        }

        return name;
    }

    /// <summary>An optional string.</summary>
    public static string? OptionalText(JsonObject json, string key, string owner)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return null;
        }

        // A number or bool where a string belongs throws. A JSON null was already returned as
        // absent.
        if (node is not JsonValue value || !value.TryGetValue(out string? text))
        {
            throw new InvalidDataException(Loc.F<string, string>("'{0}' field '{1}' must be a string", owner, key));
        }

        return text;
    }

    /// <summary>An optional true/false flag.</summary>
    public static bool? OptionalBool(JsonObject json, string key, string owner)
    {
        JsonNode? node = json[key];
        if (node is null)
        {
            return null;
        }

        if (node is not JsonValue value || !value.TryGetValue(out bool flag))
        {
            throw new InvalidDataException(Loc.F<string, string>("'{0}' field '{1}' must be true or false", owner, key));
        }

        return flag;
    }
    /// <summary>
    /// Throws for any field outside the allowed list — catches typos
    /// before they silently fall back to defaults.
    /// </summary>
    public static void Only(JsonObject json, string owner, params string[] allowed)
    {
        // Checks top-level keys only, and compares them case-sensitively. Nested objects are not
        // checked.
        foreach ((string key, _) in json)
        {
            if (Array.IndexOf(allowed, key) < 0)
            {
                throw new InvalidDataException(Loc.F<string, string>("'{0}' has an unknown field '{1}'", owner, key));
            }
        }
    }
}
