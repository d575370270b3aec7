namespace GarleZa.UI;

using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>
/// Pure logic behind the planet editor's RINGS editor: presets that author real looks rather than
/// merely enabling the renderer, reorderable layer JSON, and warnings. See
/// docs/BODY_DEFINITIONS.md and docs/PlanetEditor.md.
/// </summary>
internal static class RingEditing {
    public const string Path = "appearance.rings";
    public const string ProfileFilePath = "appearance.rings.profileFile";

    /// <summary>The editor's presets. Each replaces the layer stack, but keeps the framing the body
    /// already had.</summary>
    public static readonly (RingPreset Value, string Text)[] Presets = [
        (RingPreset.SaturnLike, Loc.Mark("SATURN-LIKE")), (RingPreset.FaintDusty, Loc.Mark("FAINT DUSTY")),
        (RingPreset.IcyBright, Loc.Mark("ICY BRIGHT")), (RingPreset.NarrowRinglets, Loc.Mark("NARROW RINGLETS")),
    ];

    /// <summary>
    /// The rings JSON a preset makes: the framing carried over so choosing a preset does not lose
    /// the tilt the body already had, with the preset's own layers. "tiltDeg" is kept from the
    /// existing rings or is 25 degrees.
    /// </summary>
    public static JsonObject PresetJson(RingPreset preset, JsonObject? keep = null) {
        // 25 is written first so that a kept "tiltDeg" replaces it.
        var o = new JsonObject { ["tiltDeg"] = 25.0 };
        if (keep != null) {
            foreach (var k in FramingKeys) {
                // The value is cloned because a JsonNode can have only one parent, and adding the
                // kept node directly would throw. Only the framing keys are copied, so old layers
                // and other keys are dropped. A JSON null reads as null here and is not copied.
                if (keep[k] is { } v) o[k] = v.DeepClone();
            }
        }
        var layers = new JsonArray();
        switch (preset) {
            case RingPreset.SaturnLike:
                // Inner to outer, loosely after Saturn's rings.
                AotJson.Add(layers, Layer(1.24, 1.53, "#A09484", 0.20, 0.7, 1.4)); // C ring
                AotJson.Add(layers, Layer(1.53, 1.95, "#E6D7B5", 0.9, 0.8, 1.0));  // B ring
                AotJson.Add(layers, Layer(1.95, 2.030, "#7E786F", 0.08, 0.7, 0.6)); // Cassini division
                AotJson.Add(layers, Layer(2.03, 2.215, "#CEC2AA", 0.6, 0.35, 1.0)); // A ring
                AotJson.Add(layers, Layer(2.225, 2.270, "#CCC0A8", 0.55, 0.3, 0.8)); // A ring outside the Encke gap
                AotJson.Add(layers, Layer(2.330, 2.336, "#D8D2C6", 0.55, 0.0, 1.0)); // F, narrow
                break;
            case RingPreset.FaintDusty:
                AotJson.Add(layers, Layer(1.4, 1.9, "#8F7A66", 0.08, 0.3, 3.0));
                AotJson.Add(layers, Layer(1.9, 2.4, "#7D6A58", 0.03, 0.3, 4.0));
                break;
            case RingPreset.IcyBright:
                AotJson.Add(layers, Layer(1.3, 1.6, "#DDE6EE", 0.55, 0.5, 1.2));
                AotJson.Add(layers, Layer(1.65, 2.1, "#F2F6FA", 0.85, 0.6, 1.0));
                AotJson.Add(layers, Layer(2.15, 2.25, "#D5DFE8", 0.50, 0.4, 0.8));
                break;
            case RingPreset.NarrowRinglets:
                // Each ringlet spans its centre ± half its width, so 1.62 with 0.004 gives 1.618
                // to 1.622. The last one is wider, paler and more opaque.
                double[] c = [1.62, 1.66, 1.70, 1.77, 1.81, 1.87, 1.92, 2.01];
                double[] wds = [0.004, 0.004, 0.005, 0.006, 0.005, 0.004, 0.006, 0.012];
                for (int k = 0; k < c.Length; k++)
                    AotJson.Add(layers, Layer(c[k] - wds[k] / 2, c[k] + wds[k] / 2,
                        k == c.Length - 1 ? "#A9AEB2" : "#8E9398", k == c.Length - 1 ? 0.65 : 0.4, 0.1, 1.0));
                break;
        }
        o["layers"] = layers;
        return o;
    }

    /// <summary>One layer's JSON, writing the optional prominence settings only when they differ
    /// from the defaults, so a saved body stays as small as one authored by hand.</summary>
    public static JsonObject Layer(double inner, double outer, string color, double opacity, double ringlets, double scale) {
        // Radii are rounded to 4 places so computed edges such as 2.01 + 0.006 save as 2.016.
        var o = new JsonObject { ["inner"] = Math.Round(inner, 4), ["outer"] = Math.Round(outer, 4), ["color"] = color, ["opacity"] = opacity };
        // 0.35 and 1.0 are the defaults that are left out. The comparison is exact, so 0.3500001
        // is still written.
        if (ringlets != 0.35) o["ringlets"] = ringlets;
        if (scale != 1.0) o["ringletScale"] = scale;
        return o;
    }

    /// <summary>Whether a rings block is the old single-look shape rather than the layer stack.</summary>
    public static bool IsLegacy(JsonObject rings) => rings["layers"] == null && (rings["bands"] != null || rings["tiltSquash"] != null);

    /// <summary>
    /// A layered copy of a legacy rings block. A layered block, or one that cannot be read, comes
    /// back as an unchanged copy.
    /// </summary>
    public static JsonObject Upgrade(JsonObject rings) {
        // The result is always a new object, never the input, so the caller may edit it freely.
        if (!IsLegacy(rings)) return rings.DeepClone().AsObject();
        var errors = new CodecErrors();
        var parsed = BodyDefCodec.ReadRingsObject(rings, "rings", errors);
        // If parsing fails, the block comes back as an unchanged copy rather than partly converted
        // data.
        return parsed == null ? rings.DeepClone().AsObject() : BodyDefCodec.RingsToJson(parsed);
    }

    /// <summary>The layers array of a layered block, creating it when absent.</summary>
    public static JsonArray Layers(JsonObject rings) {
        // A "layers" value that is not an array is replaced by a new empty one.
        if (rings["layers"] is JsonArray existing) return existing;
        var a = new JsonArray();
        rings["layers"] = a;
        return a;
    }

    /// <summary>Moves a layer up (<c>-1</c>) or down (<c>1</c>) in place. Returns whether it moved.</summary>
    public static bool MoveLayer(JsonObject rings, int index, int delta) {
        // This creates an empty "layers" array when it is absent, even if the move then fails.
        var layers = Layers(rings);
        var target = index + delta;
        // Moving the first layer up or the last layer down returns false and changes nothing.
        if (index < 0 || index >= layers.Count || target < 0 || target >= layers.Count) return false;
        // The clone is taken before the removal so Insert gets a node with no parent.
        var node = layers[index]!.DeepClone();
        layers.RemoveAt(index);
        // Indexes shift after the removal. For [A,B,C], moving index 0 by 1 removes A to give
        // [B,C], then inserts it at 1 to give [B,A,C].
        layers.Insert(target, node);
        return true;
    }

    /// <summary>
    /// A new layer just outside the existing ones, so adding a band extends the system rather than
    /// landing on top of it.
    /// </summary>
    public static JsonObject NextLayer(JsonObject rings) {
        // The search starts at 1.2, so the first layer of an empty stack spans 1.25 to 1.5.
        // Non-numeric "outer" values are skipped.
        var outermost = 1.2;
        foreach (var node in Layers(rings)) {
            if (node?["outer"] is JsonValue v && v.TryGetValue<double>(out var outer)) outermost = Math.Max(outermost, outer);
        }
        // The new layer leaves a gap of 0.05 and is 0.25 wide. After an outermost edge of 2.336 it
        // spans 2.386 to 2.636.
        return Layer(outermost + 0.05, outermost + 0.30, "#C9B98F", 0.55, 0.35, 1.0);
    }

    /// <summary>
    /// Things about the rings that have no effect or may surprise, shown in the editor's status line
    /// rather than refused: rings that draw nothing, layers inside the planet or overlapping, and a
    /// strip image with no radii of its own.
    /// </summary>
    public static IReadOnlyList<string> Checks(BodyRings rings) {
        var warnings = new List<string>();
        if (rings.Opacity <= 0) warnings.Add(Loc.T("Rings: opacity is 0, so they do not show."));
        if (!rings.HasContent) warnings.Add(Loc.T("Rings: there are no layers and no strip image, so nothing is drawn."));
        var bands = rings.Bands;
        for (var k = 0; k < bands.Count; k++) {
            if (bands[k].InnerRadiusFraction < 1.0)
                warnings.Add(Loc.F("Rings: layer {0} starts inside the planet (inner below 1), so that part stays hidden.", k + 1));
            // Each layer is compared only with earlier ones, and the loop stops at the first
            // overlap, so a layer is reported once. Layers that only touch, with outer equal to
            // inner, do not count.
            for (var j = 0; j < k; j++) {
                if (bands[k].InnerRadiusFraction < bands[j].OuterRadiusFraction && bands[j].InnerRadiusFraction < bands[k].OuterRadiusFraction) {
                    warnings.Add(Loc.F("Rings: layers {0} and {1} overlap. Layer {1} is drawn on top where they meet.", j + 1, k + 1));
                    break;
                }
            }
        }
        // A strip image without layers and without its own inner and outer radius spans the
        // default 1.2 to 2.3 planet radii.
        if (rings.HasProfileFile && bands.Count == 0 && (rings.InnerRadiusFraction == null || rings.OuterRadiusFraction == null))
            warnings.Add(Loc.F("Rings: the strip image has no inner and outer radius, so it spans {0} to {1} planet radii.",
                1.2.ToString(System.Globalization.CultureInfo.InvariantCulture),
                2.3.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return warnings;
    }

    /// <summary>
    /// These keys are the framing a preset keeps from the existing rings. "layers" is deliberately
    /// not among them.
    /// </summary>
    private static readonly string[] FramingKeys = ["tiltDeg", "rotationDeg", "opacity", "detail", "shadowStrength", "seed", "fadeStartPixels", "fadeEndPixels"];
}
