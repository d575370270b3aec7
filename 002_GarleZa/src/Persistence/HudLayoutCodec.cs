/*
 * Converts HUD layouts to and from a compact JSON object, and wraps that JSON as a prefixed share
 * code. Encode writes "version" on every document but writes other fields only when they differ
 * from their defaults, sorting ids and keys ordinally so the same layout always gives the same
 * text. Decode starts from a fresh HudLayout for the given touch mode and copies in only entries
 * it recognizes, clamping numbers and dropping malformed nodes. A stored version below 2 or 3
 * turns on the legacy branches. Share codes chain Encode, UTF-8, raw deflate and Base64, and
 * TryDecodeShareCode undoes each step with size limits before calling Decode.
 */
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Hud;

namespace GarleZa.Persistence;

/// Turns a HUD layout into the small JSON document that is stored on disk and
/// written out as a share code, and back again.
///
/// This is a codec and nothing more: it knows the vocabulary and the numbers
/// and nothing about widgets, panels or pixels.
public static class HudLayoutCodec
{
    /// <summary>
    /// Checked with an ordinal, case-sensitive comparison only after every whitespace character has
    /// been removed from the pasted text.
    /// </summary>
    public const string ShareCodePrefix = "RFHUD1:";
    /// <summary>
    /// Decode reads a missing version as 1. Values below 2 enable the "contexts" branch, and
    /// desktop documents below 3 get the legacy scale conversion.
    /// </summary>
    public const int Version = 4;

    /// Longest share code accepted from the clipboard.
    public const int MaxShareCodeChars = 64 * 1024;

    /// Ceiling on the decompressed document, against a crafted inflate bomb.
    public const int MaxDecodedBytes = 256 * 1024;

    /// <summary>
    /// Applied only when decoding, to window x and y. For example, 25000 becomes 20000 and -30000
    /// becomes -20000. Encode writes offsets unclamped.
    /// </summary>
    public const double MaxOffset = 20000;
    /// <summary>
    /// Enforced through Size: a width or height of zero or less is dropped, and a larger one is
    /// capped, so 9000 becomes 8000.
    /// </summary>
    public const double MaxWindowSize = 8000;
    /// <summary>
    /// Also limits the number of custom windows accepted by Decode, not just per-window options.
    /// </summary>
    public const int MaxOptions = 16;
    public const int MaxOptionKeyLength = 32;
    public const int MaxOptionValueLength = 256;

    // --- encoding ------------------------------------------------------

    public static JsonObject Encode(HudLayout layout)
    {
        // Fields left at their default are omitted, so a default layout still produces a document
        // containing at least the version.
        var root = new JsonObject { ["version"] = AotJson.V(Version) };

        if (layout.Simple) root["simple"] = AotJson.V(true);
        if (layout.ScalePercent != 100) root["scalePercent"] = AotJson.V(layout.ScalePercent);
        if (layout.TouchReadoutBackdrop != 0) root["touchReadoutBackdrop"] = AotJson.V(layout.TouchReadoutBackdrop);

        var portraitSheet = layout.SheetPosition(true);
        if (portraitSheet is not null) root["portraitSheetPosition"] = EncodeSheetPosition(portraitSheet);
        var landscapeSheet = layout.SheetPosition(false);
        if (landscapeSheet is not null) root["landscapeSheetPosition"] = EncodeSheetPosition(landscapeSheet);

        var windows = new JsonObject();
        // Sorted on a copy by ordinal InstrumentId, so the JSON and the share code do not depend
        // on the order of layout.Windows. A repeated id overwrites the earlier entry at the
        // windows[...] assignment.
        var ordered = new List<HudWindowState>(layout.Windows);
        ordered.Sort((a, b) => string.Compare(a.InstrumentId, b.InstrumentId, StringComparison.Ordinal));
        foreach (var window in ordered)
        {
            var state = new JsonObject
            {
                ["anchor"] = AotJson.V(AnchorId(window.Anchor)),
                ["x"] = AotJson.V(Math.Round(window.OffsetX, 2)),
                ["y"] = AotJson.V(Math.Round(window.OffsetY, 2)),
            };
            if (window.Width is { } w) state["w"] = AotJson.V(Math.Round(w, 2));
            if (window.Height is { } h) state["h"] = AotJson.V(Math.Round(h, 2));
            if (window.GeometryDensity is { } densityPercent)
                state["density"] = AotJson.V(densityPercent);
            if (window.Collapsed) state["collapsed"] = AotJson.V(true);
            if (window.Stacked) state["stacked"] = AotJson.V(true);
            // Written only when a height is also written, which mirrors Decode: it keeps
            // ClipHeight only when a valid "h" is present.
            if (window.ClipHeight && window.Height.HasValue) state["clipH"] = AotJson.V(true);

            if (window.Options.Count > 0)
            {
                var options = new JsonObject();
                var keys = new List<string>(window.Options.Keys);
                keys.Sort(string.CompareOrdinal);
                foreach (var key in keys) options[key] = AotJson.V(window.Options[key]);
                state["options"] = options;
            }

            windows[window.InstrumentId] = state;
        }
        if (windows.Count > 0) root["windows"] = windows;

        if (layout.ShownOverrides.Count > 0) root["shown"] = Overrides(layout.ShownOverrides);

        var phases = new JsonObject();
        // Only phases that the layout reports as custom get an entry, keyed by HudContexts.Id, and
        // each holds its sorted override map.
        foreach (var phase in HudContexts.All)
        {
            if (!layout.IsCustom(phase)) continue;
            phases[HudContexts.Id(phase)] = Overrides(layout.PhaseOverrides(phase));
        }
        if (phases.Count > 0) root["phases"] = phases;

        if (layout.CustomWindows.Count > 0)
        {
            var custom = new JsonArray();
            foreach (var window in layout.CustomWindows) AotJson.Add(custom, CustomInstrumentCodec.Encode(window));
            root["customWindows"] = custom;
        }

        if (layout.PinnedCards.Count > 0)
        {
            var pinned = new JsonArray();
            foreach (var id in layout.PinnedCards) AotJson.Add(pinned, id);
            root["pinned"] = pinned;
        }

        if (layout.LastPage is { } page) root["page"] = AotJson.V(page);

        return root;
    }

    public static HudLayout Decode(JsonObject root, bool touch)
    {
        // Anything absent from the document keeps the default of the new HudLayout for this touch
        // mode.
        var layout = new HudLayout(touch);

        // Only exactly 0, 1 or 2 is accepted, so the int cast is exact. Values such as 1.5 or 3
        // leave the default in place.
        if (Number(root, "touchReadoutBackdrop") is { } backdrop
            && backdrop is 0 or 1 or 2)
            layout.TouchReadoutBackdrop = (int)backdrop;
        layout.SetSheetPosition(true, DecodeSheetPosition(root["portraitSheetPosition"]));
        layout.SetSheetPosition(false, DecodeSheetPosition(root["landscapeSheetPosition"]));

        // Read after the sheet positions because only later steps depend on it.
        var version = Number(root, "version") ?? 1;
        if (Bool(root, "simple") is { } simple) layout.Simple = simple;

        if (Number(root, "scalePercent") is { } scalePercent)
        {
            // Other inputs are clamped to ±1e6 before rounding so the int cast cannot overflow.
            // For example, 1e12 becomes 1000000 and 112.6 becomes 113.
            layout.ScalePercent = !touch && version < 3
                ? HudLayout.FromLegacyDesktopPercent(scalePercent)
                : (int)Math.Round(Math.Clamp(scalePercent, -1e6, 1e6));
        }

        // Ids rejected by HudInstrumentIds.IsValid, and values that are not objects, are skipped
        // silently.
        if (root["windows"] is JsonObject windows)
            foreach (var (id, node) in windows)
                if (node is JsonObject window && HudInstrumentIds.IsValid(id))
                    layout.SetWindow(DecodeWindow(id, window));

        if (root["customWindows"] is JsonArray customWindows)
            foreach (var node in customWindows)
            {
                // The layout's current count is checked before each entry. Entries whose decoded
                // Def is null are skipped without adding to it.
                if (layout.CustomWindows.Count >= MaxOptions) break;
                if (node is JsonObject window
                    && CustomInstrumentCodec.Decode(window, null).Def is { } def)
                    layout.SetCustomWindow(def);
            }

        // Only real JSON booleans count, so a string "true" is ignored.
        if (root["shown"] is JsonObject shown)
            foreach (var (id, node) in shown)
                if (node is JsonValue value && value.TryGetValue<bool>(out var on))
                    layout.SetShown(id, on);

        if (root["phases"] is JsonObject phases)
        {
            // Declared outside the loop so it can be an out argument. TryParse assigns it again on
            // every key.
            HudContext phase = default;
            foreach (var (name, node) in phases)
                if (HudContexts.TryParse(name, out phase) && node is JsonObject map)
                    foreach (var (id, valueNode) in map)
                        if (valueNode is JsonValue value && value.TryGetValue<bool>(out var on))
                            layout.SetVisible(phase, id, on);
        }

        // For pre-version-2 documents, each id listed under a context that is not already in that
        // context's stock list for this touch mode becomes a shown override set to true. This runs
        // after "shown", so it can overwrite those entries.
        if (version < 2 && root["contexts"] is JsonObject legacy)
        {
            HudContext phase = default;
            foreach (var (name, node) in legacy)
                if (HudContexts.TryParse(name, out phase) && node is JsonArray ids)
                    foreach (var idNode in ids)
                        if (idNode is JsonValue value && value.TryGetValue<string>(out var id) && !IsStock(phase, touch, id))
                            layout.SetShown(id, true);
        }

        // Non-string entries are dropped. Each string is passed to SetPinned with true.
        if (root["pinned"] is JsonArray pinned)
            foreach (var node in pinned)
                if (node is JsonValue value && value.TryGetValue<string>(out var id))
                    layout.SetPinned(id, true);

        // Kept only when it is a JSON string. Otherwise LastPage keeps its default.
        if (root["page"] is JsonValue pageValue && pageValue.TryGetValue<string>(out var restored))
            layout.LastPage = restored;

        return layout;
    }

    /// <summary>
    /// Does a linear, exact string search of the default visible ids for that context and mode.
    /// </summary>
    private static bool IsStock(HudContext context, bool touch, string id)
    {
        var stock = HudLayoutDefaults.VisibleIn(context, touch);
        for (int i = 0; i < stock.Count; i++)
            if (stock[i] == id) return true;
        return false;
    }

    /// <summary>
    /// Keys are sorted ordinally so the output is stable, matching the window option order in
    /// Encode.
    /// </summary>
    private static JsonObject Overrides(IReadOnlyDictionary<string, bool> overrides)
    {
        var keys = new List<string>(overrides.Keys);
        keys.Sort(string.CompareOrdinal);
        var node = new JsonObject();
        foreach (var key in keys) node[key] = AotJson.V(overrides[key]);
        return node;
    }

    private static HudWindowState DecodeWindow(string id, JsonObject window)
    {
        // Falls back to TopLeft when the anchor is missing, is not a string, or is not one of the
        // nine known ids.
        var anchor = window["anchor"] is JsonValue anchorValue
                     && anchorValue.TryGetValue<string>(out var anchorId)
                     && TryParseAnchor(anchorId, out var parsed)
            ? parsed
            : HudAnchor.TopLeft;

        var options = new Dictionary<string, string>();
        if (window["options"] is JsonObject optionObject)
            foreach (var (key, node) in optionObject)
            {
                // The cap counts only accepted options. Empty or over-32-character keys,
                // non-string values, and values over 256 characters are skipped without counting.
                if (options.Count >= MaxOptions) break;
                if (key.Length == 0 || key.Length > MaxOptionKeyLength) continue;
                if (node is JsonValue value && value.TryGetValue<string>(out var text)
                    && text.Length <= MaxOptionValueLength)
                    options[key] = text;
            }

        // Every number passes through Number and a clamp or range check, so no stored value
        // reaches the layout unchecked.
        return new HudWindowState
        {
            InstrumentId = id,
            Anchor = anchor,
            OffsetX = Clamp(Number(window, "x") ?? 0, -MaxOffset, MaxOffset),
            OffsetY = Clamp(Number(window, "y") ?? 0, -MaxOffset, MaxOffset),
            Width = Size(Number(window, "w")),
            Height = Size(Number(window, "h")),
            GeometryDensity = Number(window, "density") is { } stored
                              && stored is >= 0.1 and <= 4
                ? stored
                : null,
            Collapsed = Bool(window, "collapsed") ?? false,
            Stacked = Bool(window, "stacked") ?? false,
            ClipHeight = Bool(window, "clipH") == true && Size(Number(window, "h")) is not null,
            Options = options.Count == 0 ? HudWindowState.EmptyOptions : options,
        };
    }

    // --- share codes ---------------------------------------------------

    public static string EncodeShareCode(HudLayout layout)
    {
        // Builds the code in order: JSON text, then UTF-8 bytes, then deflate, then Base64, then
        // the prefix.
        var json = Encode(layout).ToJsonString();
        var raw = Encoding.UTF8.GetBytes(json);

        using var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable after the deflate stream is disposed. That disposal, at
        // the end of the using statement, flushes the final block before ToArray runs.
        using (var deflate = new System.IO.Compression.DeflateStream(
                   buffer, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(raw, 0, raw.Length);

        return ShareCodePrefix + Convert.ToBase64String(buffer.ToArray());
    }

    /// Parses a share code. On success the returned layout is validated and
    /// clamped. Returns null and sets <paramref name="error"/> otherwise.
    public static HudLayout? TryDecodeShareCode(string code, bool touch, out string error)
    {
        error = "";
        // Both checks run on the raw input. The length limit therefore counts whitespace that is
        // removed later.
        if (string.IsNullOrWhiteSpace(code)) { error = Loc.T("Paste a HUD layout code first."); return null; }
        if (code.Length > MaxShareCodeChars) { error = Loc.T("That code is too long to be a HUD layout."); return null; }

        // Line wraps and stray spaces are allowed between pasting and reading:
        // Convert.FromBase64String already skips them, so only the prefix test
        // needed the whitespace removed first.
        var stripped = new StringBuilder(code.Length);
        foreach (var ch in code)
            if (!char.IsWhiteSpace(ch)) stripped.Append(ch);
        var body = stripped.ToString();

        if (!body.StartsWith(ShareCodePrefix, StringComparison.Ordinal))
        {
            error = Loc.F("A HUD layout code starts with {0}", ShareCodePrefix);
            return null;
        }

        byte[] deflated;
        // Everything after the prefix must be valid Base64. Any FormatException becomes a
        // user-facing message instead of propagating.
        try { deflated = Convert.FromBase64String(body[ShareCodePrefix.Length..]); }
        catch (FormatException) { error = Loc.T("The code is cut short or has stray characters."); return null; }

        string json;
        try
        {
            using var source = new MemoryStream(deflated);
            using var inflate = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress);
            using var sink = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            // The running total is checked before each write. With 8192-byte chunks, 31 chunks
            // reach 253952 bytes, a 32nd reaches exactly 262144 and is allowed, and any further
            // byte aborts.
            while ((read = inflate.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (sink.Length + read > MaxDecodedBytes)
                {
                    error = Loc.T("The code expands past the size of any HUD layout.");
                    return null;
                }
                sink.Write(chunk, 0, read);
            }
            // Encoding.UTF8 replaces invalid byte sequences rather than throwing, so malformed
            // text only fails later at JSON parsing.
            json = Encoding.UTF8.GetString(sink.ToArray());
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            error = Loc.T("The code is damaged.");
            return null;
        }

        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException) { error = Loc.T("The code is damaged."); return null; }
        // Valid JSON that is an array or a scalar is rejected the same way as damaged data.
        if (node is not JsonObject root) { error = Loc.T("The code is damaged."); return null; }

        // The caller's touch flag decides which defaults and legacy rules apply, regardless of
        // where the code was copied from.
        return Decode(root, touch);
    }

    // --- both layouts ----------------------------------------------------

    public static JsonObject EncodeSettings(HudSettings settings)
    {
        var root = new JsonObject();
        // Default layouts are left out. DecodeSettings then keeps the fresh default for any
        // missing key.
        if (!settings.Desktop.IsDefault) root["desktop"] = Encode(settings.Desktop);
        if (!settings.Touch.IsDefault) root["touch"] = Encode(settings.Touch);
        return root;
    }

    public static HudSettings DecodeSettings(JsonObject root)
    {
        var settings = new HudSettings();
        // Each side is decoded with its own touch flag, so the legacy scale conversion applies
        // only to "desktop".
        if (root["desktop"] is JsonObject desktop) settings.Desktop = Decode(desktop, touch: false);
        if (root["touch"] is JsonObject touch) settings.Touch = Decode(touch, touch: true);
        return settings;
    }

    // --- vocabulary ----------------------------------------------------------

    public static string AnchorId(HudAnchor anchor) => anchor switch
    {
        HudAnchor.TopLeft => "topLeft",
        HudAnchor.Top => "top",
        HudAnchor.TopRight => "topRight",
        HudAnchor.Left => "left",
        HudAnchor.Center => "center",
        HudAnchor.Right => "right",
        HudAnchor.BottomLeft => "bottomLeft",
        HudAnchor.Bottom => "bottom",
        _ => "bottomRight",
    };

    /// <summary>
    /// Tries the values 0 through 8 cast to HudAnchor and returns the first whose AnchorId equals
    /// id. The comparison is case-sensitive, so "TopLeft" fails.
    /// </summary>
    public static bool TryParseAnchor(string id, out HudAnchor anchor)
    {
        anchor = default;
        for (int i = 0; i <= 8; i++) if (AnchorId((HudAnchor)i) == id) { anchor = (HudAnchor)i; return true; }
        return false;
    }

    // --- small json helpers --------------------------------------------

    private static double? Size(double? value) =>
        value is { } v && v > 0 ? Math.Min(v, MaxWindowSize) : null;

    /// <summary>
    /// x and y are always written. Width and height are written only when positive, and Decode
    /// reads a missing one as 0.
    /// </summary>
    private static JsonObject EncodeSheetPosition(TouchSheetPosition position)
    {
        var node = new JsonObject
        {
            ["x"] = AotJson.V(position.OffsetX),
            ["y"] = AotJson.V(position.OffsetY),
        };
        if (position.Width > 0) node["width"] = AotJson.V(position.Width);
        if (position.Height > 0) node["height"] = AotJson.V(position.Height);
        return node;
    }

    /// <summary>
    /// Returns null unless both x and y are numeric, and that null is what gets passed to
    /// SetSheetPosition.
    /// </summary>
    private static TouchSheetPosition? DecodeSheetPosition(JsonNode? node)
    {
        if (node is not JsonObject root || Number(root, "x") is not { } x || Number(root, "y") is not { } y)
            return null;
        return new TouchSheetPosition(x, y, Number(root, "width") ?? 0, Number(root, "height") ?? 0);
    }

    private static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    /// <summary>
    /// Returns null for a missing key or any value that is not a JSON boolean.
    /// </summary>
    private static bool? Bool(JsonObject root, string key) =>
        root[key] is JsonValue value && value.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// A finite double is tried first. The int and long reads run only if the double read fails or
    /// gives a non-finite value, and anything else yields null.
    /// </summary>
    private static double? Number(JsonObject root, string key)
    {
        if (root[key] is not JsonValue value) return null;
        if (value.TryGetValue<double>(out var d) && double.IsFinite(d)) return d;
        if (value.TryGetValue<int>(out var i)) return i;
        if (value.TryGetValue<long>(out var l)) return l;
        return null;
    }
}
