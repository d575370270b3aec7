using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

/// <summary>A planet under construction inside the Planet Lab.</summary>
/// <remarks>
/// The model owns one JSON document, built from a template and an archetype
/// (or adopted from an existing body), and the lab edits that document one
/// leaf at a time through <see cref="PlanetLabJsonPath"/>. Amendments are kept
/// by path and replayed over the base whenever the document is rebuilt.
/// </remarks>
public sealed class PlanetLabModel
{
    /// <summary>Where an existing body's editor document comes from.</summary>
    private JsonObject? _explicitBase;

    /// <summary>
    /// Null until first read. SetSource clears it so the next read dresses the new template.
    /// </summary>
    private JsonObject? _base;
    /// <summary>
    /// Null means the next read rebuilds it from the base and the amendments.
    /// </summary>
    private JsonObject? _current;
    /// <summary>
    /// At most one entry per path. EnsureCurrent replays them in list order, so an edit inside a
    /// leaf that an earlier entry replaced still lands on top.
    /// </summary>
    private readonly List<KeyValuePair<string, JsonNode?>> _overrides = [];

    /// <summary>The stock bodies offered as templates, once each, in this
    /// order. Built once and never mutated.</summary>
    private static readonly string[] TemplateIds = ["earth", "venus", "mars", "moon", "titan", "europa", "jupiter", "saturn", "neptune"];
    /// <summary>
    /// Entries follow TemplateIds, not the catalog's order. An id missing from the catalog is
    /// skipped, and only its first match is taken. Lazy's default mode runs the factory once even
    /// when first calls race.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<BodyDef>> StockTemplates = new(static () =>
    {
        var catalog = SolarSystem.DefaultCatalog();
        var result = new List<BodyDef>();
        foreach (string id in TemplateIds)
        {
            foreach (var body in catalog)
            {
                if (body.Id == id)
                {
                    result.Add(body);
                    break;
                }
            }
        }
        return result;
    });

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    /// <summary>The template the body is built from.</summary>
    public BodyDef Template { get; private set; }

    /// <summary>The archetype the document was dressed with.</summary>
    public PlanetArchetype Archetype { get; private set; }

    /// <summary>The archetype seed. Rerolling picks a new one.</summary>
    public ulong Seed { get; private set; }

    /// <summary>Bumped by every mutation, so the panel's copy of the document
    /// knows to retarget exactly once.</summary>
    public int Version { get; private set; }

    /// <summary>Starts a new body from a template.</summary>
    public PlanetLabModel(BodyDef template, PlanetArchetype archetype, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(template);
        Template = template;
        Archetype = archetype;
        Seed = seed;
    }

    /// <summary>Whether BASE is a body the editor is amending rather than a
    /// dressing of <see cref="Template"/>. Set by <see cref="Editing"/>.</summary>
    public bool EditsExistingBody => _explicitBase is not null;

    /// <summary>
    /// Opens an existing body for editing, exactly as given. BASE is used
    /// verbatim rather than dressed. Archetype and seed are unused here:
    /// <see cref="SetSource"/> runs with a real pair once the user picks one.
    /// </summary>
    public static PlanetLabModel Editing(BodyDef template, JsonObject bodyJson)
    {
        ArgumentNullException.ThrowIfNull(bodyJson);
        // DeepClone so the caller's document is never aliased.
        return new PlanetLabModel(template, PlanetArchetype.LavaWorld, 0) { _explicitBase = (JsonObject)bodyJson.DeepClone() };
    }

    /// <summary>The stock bodies the editor offers as templates.</summary>
    public static IReadOnlyList<BodyDef> Templates() => StockTemplates.Value;

    /// <summary>
    /// Notes on layers an archetype cannot show on a template, for the lab to
    /// display while the combination is chosen; empty when nothing is skipped.
    /// </summary>
    public static string Compatibility(BodyDef template, PlanetArchetype archetype)
    {
        PlanetLookPresets.Skipped skipped = PlanetLookPresets.SkippedOn(template, archetype);
        var notes = new List<string>();
        if ((skipped & PlanetLookPresets.Skipped.AirLayers) != 0)
        {
            notes.Add(Loc.T("No air: sky, clouds and haze are left out."));
        }

        if ((skipped & PlanetLookPresets.Skipped.Seas) != 0)
        {
            notes.Add(Loc.T("No water: seas show only in the painted picture."));
        }

        // Both notes are joined with a space. The result is an empty string when neither flag is
        // set.
        return string.Join(" ", notes);
    }

    /// <summary>
    /// Starts a fresh body from another template, archetype and seed, dropping
    /// every amendment and any adopted existing body.
    /// </summary>
    public void SetSource(BodyDef template, PlanetArchetype archetype, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(template);
        Template = template;
        Archetype = archetype;
        Seed = seed;
        _overrides.Clear();
        _explicitBase = null;
        _base = null;
        _current = null;
        // Bumped even when the new source equals the old one.
        Version++;
    }

    /// <summary>A new body in the same template and archetype: new seed, sliders
    /// reset.</summary>
    public void Reroll(Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // NextInt64 never returns a negative value, so seeds run from 0 to 2^63 - 1 and the top
        // bit is never set.
        SetSource(Template, Archetype, (ulong)random.NextInt64());
    }

    /// <summary>A copy of the base document alone, before any amendment.</summary>
    public JsonObject BaseJson() => EnsureBase().DeepClone().AsObject();

    /// <summary>A copy of the current document, with every amendment applied.</summary>
    public JsonObject CurrentJson() => EnsureCurrent().DeepClone().AsObject();

    /// <summary>
    /// Amends one leaf. <paramref name="value"/> is copied, so the caller may
    /// keep it; a null value omits the leaf.
    /// </summary>
    public void Set(string path, JsonNode? value)
    {
        // Work on a copy first. PlanetLabJsonPath.Set can throw after it has already opened
        // objects along the path, and working on a copy means a bad path leaves both _current and
        // _overrides untouched.
        JsonObject root = EnsureCurrent().DeepClone().AsObject();
        PlanetLabJsonPath.Set(root, path, value);
        JsonNode? stored = value?.DeepClone();
        // Removing and then appending moves a re-edited path to the end, so replay order always
        // follows the order of the latest edits.
        _overrides.RemoveAll(o => o.Key == path);
        _overrides.Add(new(path, stored));
        _current = root;
        Version++;
    }

    /// <summary>Clears one amendment, so the leaf relaxes back to the base.</summary>
    public void Clear(string path)
    {
        int index = _overrides.FindIndex(o => o.Key == path);
        // An unknown path returns without bumping Version, so the panel does not retarget for a
        // no-op. ClearAll does the same.
        if (index < 0)
        {
            return;
        }

        _overrides.RemoveAt(index);
        // The value before the amendment is not kept, so the current document is rebuilt by
        // replaying the remaining amendments over the base. An amendment that no longer applies
        // without the cleared one is dropped along with it.
        _current = null;
        EnsureCurrent();
        Version++;
    }

    /// <summary>Clears every amendment, back to the freshly dressed body.</summary>
    public void ClearAll()
    {
        if (_overrides.Count == 0)
        {
            return;
        }

        _overrides.Clear();
        _current = null;
        Version++;
    }

    /// <summary>
    /// Top level children of the current document that differ from the base.
    /// A <c>null</c> value means the child was removed.
    /// </summary>
    public IReadOnlyDictionary<string, JsonNode?> ChangedTopLevel()
    {
        JsonObject before = EnsureBase();
        JsonObject now = EnsureCurrent();
        var result = new Dictionary<string, JsonNode?>();
        foreach (KeyValuePair<string, JsonNode?> pair in now)
        {
            // A key missing from the base counts as changed as well as one whose value differs.
            if (!before.TryGetPropertyValue(pair.Key, out JsonNode? old) || !JsonNode.DeepEquals(old, pair.Value))
            {
                // Cloned so the caller cannot change the cached document.
                result[pair.Key] = pair.Value?.DeepClone();
            }
        }

        foreach (KeyValuePair<string, JsonNode?> pair in before)
        {
            if (!now.ContainsKey(pair.Key))
            {
                result[pair.Key] = null;
            }
        }

        return result;
    }

    /// <summary>Whether the amendment exists, not whether it differs from the base.</summary>
    public bool IsOverridden(string path) => _overrides.Exists(o => o.Key == path);

    /// <summary>A copy of one leaf of the current document, or null where the
    /// body omits it.</summary>
    public JsonNode? Get(string path)
        => PlanetLabJsonPath.TryGet(EnsureCurrent(), path, out JsonNode? node) ? node?.DeepClone() : null;

    /// <summary>What the panel builds its controls from, read off the current
    /// document (see <see cref="PlanetLabParams.For"/>).</summary>
    public IReadOnlyList<PlanetLabParam> Params() => PlanetLabParams.For(EnsureCurrent());

    /// <summary>
    /// Builds a body from the current document. Failure hands back the template
    /// together with the collected errors.
    /// </summary>
    public bool TryBuild(out BodyDef body, out string error)
    {
        var errors = new CodecErrors();
        BodyDef? built;
        try
        {
            // CurrentJson hands the codec a copy, so nothing it does reaches _current.
            built = BodyDefCodec.TryFromJson(CurrentJson(), "", errors);
        }
        catch (Exception ex) when (ex is ModCodecException or InvalidOperationException or FormatException or ArgumentException or KeyNotFoundException or JsonException)
        {
            // A malformed document can still throw instead of collecting into
            // errors; a failed build must never reach a user as an escaped exception.
            built = null;
            errors.Add(ex.Message);
        }

        // A body returned alongside collected errors still counts as a failure.
        if (built is null || errors.IsNotEmpty)
        {
            body = Template;
            error = errors.IsEmpty ? Loc.T("The body could not be built.") : errors.ToString();
            return false;
        }

        body = built;
        error = string.Empty;
        return true;
    }

    /// <summary>The current document as indented JSON.</summary>
    public string ToPrettyJson() => EnsureCurrent().ToJsonString(Pretty);

    /// <summary>
    /// The dressed base (or the adopted existing body): the one document the
    /// overrides replay over.
    /// </summary>
    private JsonObject EnsureBase() => _base ??= _explicitBase is not null
        ? (JsonObject)_explicitBase.DeepClone()
        : BodyDefCodec.ToJson(PlanetLookPresets.Dress(Template, Archetype, Seed));

    private JsonObject EnsureCurrent()
    {
        if (_current is not null)
        {
            return _current;
        }

        // Replaying onto a copy keeps _base free of amendments for BaseJson and ChangedTopLevel.
        // Each amendment goes onto a copy of its own, because PlanetLabJsonPath.Set can throw after
        // opening objects along the path; one that no longer applies is dropped.
        JsonObject root = EnsureBase().DeepClone().AsObject();
        for (int i = 0; i < _overrides.Count; i++)
        {
            JsonObject attempt = root.DeepClone().AsObject();
            try
            {
                PlanetLabJsonPath.Set(attempt, _overrides[i].Key, _overrides[i].Value);
                root = attempt;
            }
            catch (ArgumentException)
            {
                _overrides.RemoveAt(i--);
            }
        }

        return _current = root;
    }
}

/// <summary>
/// Access to the generated art's colour ramp. Slots are plain hex strings, one
/// per ramp stop, in document order.
/// </summary>
public static class PlanetLabPalette
{
    public const string ColorsPath = "appearance.generatedArt.colors";
    private const string SlotPrefix = ColorsPath + "[";

    /// <summary>The grey used for a slot with no stored or derived colour.</summary>
    public const string FallbackHex = "#808080";

    /// <summary>The ramp slot a path names, or -1 when it names none.</summary>
    public static int SlotOf(string path)
    {
        // Negative or nested indices name no slot: "colors[-1]" and "colors[1][2]" both give -1.
        if (!path.StartsWith(SlotPrefix, StringComparison.Ordinal)
            || !path.EndsWith(']')
            || !int.TryParse(path.AsSpan(SlotPrefix.Length, path.Length - SlotPrefix.Length - 1), out int index)
            || index < 0)
        {
            return -1;
        }

        return index;
    }

    /// <summary>
    /// The colors array with one slot replaced, other slots kept as stored and
    /// the slots missing up to <paramref name="index"/> filled from
    /// <paramref name="derived"/>, or the fallback grey.
    /// </summary>
    public static JsonArray WithSlot(IReadOnlyList<string> stored, int index, string hex, IReadOnlyList<string> derived)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        var array = new JsonArray();
        // Length is the larger of stored.Count and index + 1. For example, 2 stored, index 4 and 3
        // derived give [s0, s1, d2, "#808080", hex].
        for (int i = 0; i < Math.Max(stored.Count, index + 1); i++)
        {
            // Stored wins, then derived, then the grey.
            string existing = i < stored.Count ? stored[i] : (i < derived.Count ? derived[i] : FallbackHex);
            AotJson.Add(array, (JsonNode)JsonValue.Create(i == index ? hex : existing)!);
        }

        return array;
    }
}

/// <summary>One editable leaf of a built body.</summary>
/// <param name="Group">A <see cref="PlanetLabGroup"/> id: the sidebar section.</param>
/// <param name="Label">Already localised; the panel speaks it.</param>
/// <param name="Path">The full document path from the root, the amendment's key.</param>
/// <param name="Kind">How the widget reads and writes this leaf.</param>
/// <param name="Min">The floor of a number slider.</param>
/// <param name="Max">The cap of a number slider.</param>
/// <param name="Step">The stop spacing of a number slider.</param>
/// <param name="Choices">Open vocabulary for a choice leaf.</param>
/// <param name="Hint">A universal explanation, when the leaf has one.</param>
public sealed record PlanetLabParam(
    string Group,
    string Label,
    string Path,
    PlanetLabKind Kind,
    double Min,
    double Max,
    double Step,
    IReadOnlyList<string> Choices,
    string Hint);

/// <summary>The sidebar sections' group ids, in the editor's layer order.</summary>
public static class PlanetLabGroup
{
    public const string Art = "art";
    public const string Sky = "sky";
    public const string Clouds = "clouds";
    public const string SpaceClouds = "spaceClouds";
    public const string Water = "water";
    public const string Terrain = "terrain";
    public const string Ground = "ground";
    public const string Rings = "rings";

    /// <summary>The display name of a group id.</summary>
    public static string Label(string group) => group switch
    {
        Art => Loc.T("Picture"),
        Sky => Loc.T("Sky"),
        Clouds => Loc.T("Cloud layers"),
        SpaceClouds => Loc.T("Space clouds"),
        Water => Loc.T("Water"),
        Terrain => Loc.T("Terrain"),
        Ground => Loc.T("Ground"),
        Rings => Loc.T("Rings"),
        _ => throw new ArgumentException($"Unknown lab group '{group}'.", nameof(group)),
    };

    /// <summary>The order the groups are shown in, Picture first.</summary>
    public static IReadOnlyList<string> Order { get; } = [Art, Sky, Clouds, SpaceClouds, Water, Terrain, Ground, Rings];
}

/// <summary>
/// Dotted path access over a mutable JSON document, used to read and write
/// body leaves: child names, array indices as <c>[N]</c> segments
/// (<c>appearance.generatedArt.colors[2]</c>), no wildcards. A stale path reads
/// absent rather than throwing.
/// </summary>
public static class PlanetLabJsonPath
{
    /// <summary>Whether the node the path names exists at all (a null value's leaf counts).</summary>
    public static bool Exists(JsonObject root, string path) => TryGet(root, path, out _);

    /// <summary>Resolves a path, yielding the node itself (unaliased: read only).</summary>
    public static bool TryGet(JsonObject root, string path, out JsonNode? node)
    {
        ArgumentNullException.ThrowIfNull(root);
        node = null;
        if (!TryParse(path, out List<Segment>? segments))
        {
            return false;
        }

        JsonNode? current = root;
        foreach (Segment segment in segments)
        {
            if (segment.Key is not null)
            {
                if (current is not JsonObject o || !o.TryGetPropertyValue(segment.Key, out current))
                {
                    return false;
                }
            }
            else
            {
                // TryParse never yields a negative index, so only the upper bound needs checking.
                if (current is not JsonArray a || segment.Index >= a.Count)
                {
                    return false;
                }

                current = a[segment.Index];
            }
        }

        // Node is null when the leaf holds JSON null, yet the path still counts as found.
        node = current;
        return true;
    }

    /// <summary>
    /// Sets the leaf a path names to a copy of <paramref name="value"/>. A
    /// missing object along the way is created when the next segment names a
    /// child; a missing array cannot be.
    /// </summary>
    public static void Set(JsonObject root, string path, JsonNode? value)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (!TryParse(path, out List<Segment>? segments))
        {
            throw new ArgumentException($"'{path}' is not a valid path.", nameof(path));
        }

        JsonNode? current = root;
        for (int i = 0; i < segments.Count - 1; i++)
        {
            Segment segment = segments[i];
            Segment next = segments[i + 1];
            // A type mismatch on a path is an ordinary ArgumentException,
            // never a cast failure.
            if (segment.Key is not null)
            {
                if (current is not JsonObject o)
                {
                    throw new ArgumentException($"'{path}': '{segment.Key}' is not inside an object.", nameof(path));
                }

                // A key holding JSON null is treated like a missing one and replaced.
                if (!o.TryGetPropertyValue(segment.Key, out current) || current is null)
                {
                    // A next segment naming a child opens an empty object for
                    // it, while one naming an element cannot be opened from nothing.
                    if (next.Key is null)
                    {
                        throw new ArgumentException($"'{path}': '{segment.Key}' is not an array.", nameof(path));
                    }

                    current = new JsonObject();
                    o[segment.Key] = current;
                }
            }
            else
            {
                if (current is not JsonArray a || segment.Index >= a.Count)
                {
                    throw new ArgumentException($"'{path}': index {segment.Index} is out of range.", nameof(path));
                }

                current = a[segment.Index]
                    ?? throw new ArgumentException($"'{path}': element {segment.Index} is empty.", nameof(path));
            }

            // Checking the container for the next segment here means every mismatch surfaces as an
            // ArgumentException before the final write. Objects opened earlier in this call stay
            // in place.
            if ((next.Key is not null && current is not JsonObject)
                || (next.Key is null && current is not JsonArray))
            {
                throw new ArgumentException($"'{path}': the node before {(next.Key is null ? $"[{next.Index}]" : $"'{next.Key}'")} is not {(next.Key is null ? "an array" : "an object")}.", nameof(path));
            }
        }

        Segment last = segments[^1];
        JsonNode? stored = value?.DeepClone();
        if (last.Key is not null)
        {
            if (current is not JsonObject o)
            {
                throw new ArgumentException($"'{path}': '{last.Key}' is not inside an object.", nameof(path));
            }

            if (stored is null)
            {
                // A null amendment means "omit": drop the key.
                o.Remove(last.Key);
            }
            else
            {
                o[last.Key] = stored;
            }
        }
        else
        {
            if (current is not JsonArray a || last.Index >= a.Count)
            {
                throw new ArgumentException($"'{path}': index {last.Index} is out of range.", nameof(path));
            }

            // Unlike an object key, a null value here stores a JSON null element and the array
            // keeps its length. Nothing can be appended: the index must already exist.
            a[last.Index] = stored;
        }
    }

    private static bool TryParse(string path, out List<Segment> segments)
    {
        segments = [];
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        int i = 0;
        while (i < path.Length)
        {
            if (path[i] == '[')
            {
                int close = path.IndexOf(']', i);
                // A path cannot open with an index, because the root is always an object.
                if (close < 0 || segments.Count == 0)
                {
                    return false;
                }

                // NumberStyles.None rejects signs, spaces and empty brackets, and TryParse rejects
                // values past int.MaxValue, so an index is never negative.
                if (!int.TryParse(path.AsSpan(i + 1, close - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    return false;
                }

                segments.Add(new Segment(null, index));
                i = close + 1;
                // Only a dot, another index or the end may follow a closing bracket: "a[1]b"
                // fails.
                if (i < path.Length && path[i] != '.' && path[i] != '[')
                {
                    return false;
                }

                if (i < path.Length && path[i] == '.')
                {
                    i++;
                    // A trailing dot fails: "a." and "a[0]." are both invalid.
                    if (i >= path.Length)
                    {
                        return false;
                    }
                }

                continue;
            }

            int end = i;
            while (end < path.Length && path[end] != '.' && path[end] != '[')
            {
                end++;
            }

            // An empty name fails, as in "a..b" or ".a".
            if (end == i)
            {
                return false;
            }

            segments.Add(new Segment(path[i..end], 0));
            i = end;
            if (i < path.Length && path[i] == '.')
            {
                i++;
                if (i >= path.Length)
                {
                    return false;
                }
            }
        }

        return segments.Count > 0;
    }

    /// <summary>
    /// Index is meaningful only when Key is null.
    /// </summary>
    private readonly record struct Segment(string? Key, int Index);
}

/// <summary>Nullable double reads of a leaf: a missing key, a null JSON value
/// and a non-number node all read as null.</summary>
internal static class PlanetLabJsonNumber
{
    public static double? Read(JsonNode? node)
        => node is JsonValue value
            && value.GetValueKind() == JsonValueKind.Number
            && double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : null;
}
