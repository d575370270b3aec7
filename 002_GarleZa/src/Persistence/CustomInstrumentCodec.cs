/*
 * Converts player-written instrument windows between CustomInstrumentDef and JSON. Encode builds a
 * JsonObject from the window's rows and buttons, leaving out optional fields that are unset and
 * leaving out the buttons list when it is empty. The string overload of Decode rejects empty or
 * oversized text and parses with a bounded depth, allowing trailing commas and skipping comments.
 * It then hands the object to the JsonObject overload, which validates the id, cleans the title,
 * and walks rows and buttons through DecodeRow and DecodeButton, which add to one shared warnings
 * list. Only an invalid id, unparsable text or a non-object root yields a result with no window.
 * The Actions and Events tables serve both directions, so a kind without an entry can be neither
 * written nor read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Persistence;

/// <summary>
/// A player-written instrument over the shared mission statistics
/// (<see cref="CustomInstrumentDef"/>), as a file a player rewrites between flights.
///
/// Decoding is bounded and forgiving: a malformed row or button is skipped and reported, never a reason to
/// lose the window, and no file can give the flight unbounded work.
/// </summary>
public static partial class CustomInstrumentCodec
{
    /// <summary>The largest window file accepted: twenty-four rows, eight buttons and their formulas fit easily.</summary>
    public const int MaxJsonLength = 64 * 1024;

    /// <summary>How deep the JSON may nest; the format has no need of more.</summary>
    public const int MaxDepth = 8;

    /// <summary>Action ids by kind: the tokens a window file may use for a button.</summary>
    private static readonly (string Id, HudActionKind Kind)[] Actions =
    [
        ("stage", HudActionKind.Stage),
        ("toggleSas", HudActionKind.ToggleSas),
        ("toggleRcs", HudActionKind.ToggleRcs),
        ("toggleEngines", HudActionKind.ToggleEngines),
        ("warpTo", HudActionKind.WarpTo),
        ("openMap", HudActionKind.OpenMap),
        ("programSignal", HudActionKind.ProgramSignal),
    ];

    /// <summary>The event ids a warp button may name.</summary>
    private static readonly (string Id, HudEventKind Kind)[] Events =
    [
        ("apoapsis", HudEventKind.Apoapsis),
        ("periapsis", HudEventKind.Periapsis),
        ("maneuverNode", HudEventKind.ManeuverNode),
        ("burnStart", HudEventKind.BurnStart),
        ("soiChange", HudEventKind.SoiChange),
        ("closestApproach", HudEventKind.ClosestApproach),
        ("impact", HudEventKind.Impact),
    ];

    /// <summary>The stable id of an action kind.</summary>
    /// <exception cref="ArgumentOutOfRangeException">There is no id for the kind.</exception>
    public static string ActionId(HudActionKind action)
    {
        // Linear search over the table; a kind with no entry throws, so Encode throws on such a
        // button rather than writing it.
        foreach (var (id, kind) in Actions)
        {
            if (kind == action)
            {
                return id;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(action));
    }

    /// <summary>The stable id of a watched event.</summary>
    /// <exception cref="ArgumentOutOfRangeException">There is no id for the event.</exception>
    public static string EventId(HudEventKind kind)
    {
        foreach (var (id, evt) in Events)
        {
            if (evt == kind)
            {
                return id;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(kind));
    }

    /// <summary>The watched event an id names; ids match exactly.</summary>
    private static bool TryParseEvent(string? text, out HudEventKind kind)
    {
        // The match is exact and case-sensitive: "Apoapsis" or a missing event returns false, and
        // DecodeButton then skips the warp button.
        foreach (var (id, evt) in Events)
            if (id == text) { kind = evt; return true; }
        kind = default;
        return false;
    }

    /// <summary>The node a window is written as.</summary>
    public static JsonObject Encode(CustomInstrumentDef def)
    {
        // Rows are written in list order, and decoding keeps file order, so a round trip preserves
        // the order.
        var rows = new JsonArray();
        foreach (var row in def.Rows)
        {
            rows.Add(EncodeRow(row));
        }
        var buttons = new JsonArray();
        foreach (var button in def.Buttons)
        {
            var node = new JsonObject
            {
                ["label"] = AotJson.V(button.Label),
                ["action"] = AotJson.V(ActionId(button.Action)),
            };
            // These fields are written only when set; decoding reads "event" only for a warpTo
            // button and "name" only for a programSignal button.
            if (button.WarpTarget is { } evt)
            {
                node["event"] = AotJson.V(EventId(evt));
            }
            if (button.Signal is not null)
            {
                node["name"] = AotJson.V(button.Signal);
            }
            buttons.Add(node);
        }
        var root = new JsonObject
        {
            ["id"] = AotJson.V(def.Id),
            ["title"] = AotJson.V(def.Title),
            ["rows"] = rows,
        };
        // An empty list is omitted; decoding treats a missing "buttons" as no buttons without a
        // warning, so the round trip still holds.
        if (buttons.Count > 0)
        {
            root["buttons"] = buttons;
        }
        return root;
    }

    private static JsonObject EncodeRow(CustomInstrumentRow row)
    {
        var node = new JsonObject
        {
            ["kind"] = AotJson.V(row.Kind switch
            {
                CustomRowKind.Stat => "stat",
                CustomRowKind.Formula => "formula",
                CustomRowKind.Bar => "bar",
                _ => "text",
            }),
        };
        if (row.Label is not null)
        {
            node["label"] = AotJson.V(row.Label);
        }
        // The stat is written by its catalog id, the same id that ReadoutCatalog.TryById resolves
        // on decode.
        if (row.Stat is { } stat)
        {
            node["stat"] = AotJson.V(ReadoutCatalog.Get(stat).Id);
        }
        if (row.Formula is not null)
        {
            node["formula"] = AotJson.V(row.Formula);
        }
        if (row.Unit is not null)
        {
            node["unit"] = AotJson.V(row.Unit);
        }
        if (row.Decimals is { } decimals)
        {
            node["decimals"] = AotJson.V(decimals);
        }
        // The "max" key holds either a string formula or a number, and DecodeRow tells them apart
        // by JSON type; when both are set, only the formula is written.
        if (row.MaxFormula is not null)
        {
            node["max"] = AotJson.V(row.MaxFormula);
        }
        else if (row.MaxValue is { } max)
        {
            node["max"] = AotJson.V(max);
        }
        if (row.Text is not null)
        {
            node["text"] = AotJson.V(row.Text);
        }
        return node;
    }

    /// <summary>Reads a window from file text.</summary>
    /// <param name="fileId">The file name without its extension; when given, it is the window's id and the text's <c>id</c> is not read.</param>
    public static CustomInstrumentDecodeResult Decode(string json, string? fileId = null)
    {
        // These checks run before parsing, so oversized text is never parsed; the limit counts
        // UTF-16 characters, so 64 * 1024 = 65536 characters, reported as 64 KB.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new CustomInstrumentDecodeResult(null, [], Loc.T("The window file is empty."));
        }
        if (json.Length > MaxJsonLength)
        {
            return new CustomInstrumentDecodeResult(
                null, [], Loc.F<int>("The window file is larger than {0} KB.", MaxJsonLength / 1024));
        }
        JsonNode? root;
        try
        {
            // Nesting deeper than MaxDepth makes the parser throw a JsonException, which is caught
            // below and reported like any syntax error.
            root = JsonNode.Parse(
                json,
                documentOptions: new JsonDocumentOptions
                {
                    MaxDepth = MaxDepth,
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                });
        }
        catch (JsonException ex)
        {
            return new CustomInstrumentDecodeResult(null, [], Loc.F<string>("The window file is not valid JSON: {0}", ex.Message));
        }
        // Valid JSON whose root is an array, string or number still gives no window.
        if (root is not JsonObject obj)
        {
            return new CustomInstrumentDecodeResult(null, [], Loc.T("A window must be a JSON object."));
        }
        return Decode(obj, fileId);
    }

    /// <summary>Decodes an already-parsed window.</summary>
    public static CustomInstrumentDecodeResult Decode(JsonObject root, string? fileId = null)
    {
        var warnings = new List<string>();
        // A given fileId wins over the text's id; when it is null and "id" is missing or not a
        // string, null reaches the validity check.
        var id = fileId ?? String(root, "id");
        if (!CustomInstrumentRules.IsValidId(id))
        {
            return new CustomInstrumentDecodeResult(
                null, warnings, Loc.F<int>("The window id must be 1 to {0} characters of a-z, 0-9, '.', '_' or '-', starting with a letter or digit.", 57));
        }
        // The title is cut to 40 characters; one that cleans to empty falls back to the id, with a
        // warning.
        var title = Clean(String(root, "title"), 40, "title", warnings);
        if (title.Length == 0)
        {
            title = id;
            warnings.Add(Loc.T("The window had no title; its id is used."));
        }

        var rows = new List<CustomInstrumentRow>();
        if (root["rows"] is JsonArray rowList)
        {
            for (var i = 0; i < rowList.Count; i++)
            {
                // The cap counts kept rows, not entries. Skipped rows do not use up a slot, so 27
                // entries with 3 bad ones keep all 24 good rows. The warning fires once, only when
                // a 25th entry would be considered.
                if (rows.Count >= 24)
                {
                    warnings.Add(Loc.F<int>("Only the first {0} rows are kept.", 24));
                    break;
                }
                if (rowList[i] is not JsonObject node)
                {
                    warnings.Add(Loc.F<int>("Row {0} is not an object and was skipped.", i + 1));
                    continue;
                }
                // Row numbers in warnings are 1-based positions in the file, counting skipped
                // entries, so they match what the player sees.
                var row = DecodeRow(node, i + 1, warnings);
                if (row is not null)
                {
                    rows.Add(row);
                }
            }
        }
        else if (root["rows"] is not null)
        {
            // A "rows" value that is present but not a list warns; an absent one silently gives no
            // rows.
            warnings.Add(Loc.T("\"rows\" must be a list; it was ignored."));
        }

        var buttons = new List<CustomInstrumentButton>();
        if (root["buttons"] is JsonArray buttonList)
        {
            for (var i = 0; i < buttonList.Count; i++)
            {
                // Same scheme as rows: the cap counts kept buttons, at most 8.
                if (buttons.Count >= 8)
                {
                    warnings.Add(Loc.F<int>("Only the first {0} buttons are kept.", 8));
                    break;
                }
                if (buttonList[i] is not JsonObject node)
                {
                    warnings.Add(Loc.F<int>("Button {0} is not an object and was skipped.", i + 1));
                    continue;
                }
                var button = DecodeButton(node, i + 1, warnings);
                if (button is not null)
                {
                    buttons.Add(button);
                }
            }
        }
        else if (root["buttons"] is not null)
        {
            warnings.Add(Loc.T("\"buttons\" must be a list; it was ignored."));
        }

        // A window is returned even when every row and button was skipped; the warnings travel
        // with it.
        return new CustomInstrumentDecodeResult(
            new CustomInstrumentDef { Id = id, Title = title, Rows = rows, Buttons = buttons },
            warnings, null);
    }

    private static CustomInstrumentRow? DecodeRow(JsonObject node, int number, List<string> warnings)
    {
        // The kind must match exactly; a missing or non-string kind becomes null and the row is
        // skipped.
        var kind = String(node, "kind") switch
        {
            "stat" => CustomRowKind.Stat,
            "formula" => CustomRowKind.Formula,
            "bar" => CustomRowKind.Bar,
            "text" => CustomRowKind.Text,
            _ => (CustomRowKind?)null,
        };
        if (kind is not { } realKind)
        {
            warnings.Add(Loc.F<int>("Row {0} has an unknown kind and was skipped.", number));
            return null;
        }
        // The label is read for every kind, but the text branch below does not keep it.
        var label = OptionalClean(String(node, "label"), 32, Loc.F<int>("row {0} label", number), warnings);

        switch (realKind)
        {
            case CustomRowKind.Stat:
            {
                var name = String(node, "stat");
                // Both a missing stat name and an unknown id lead to the same skip.
                if (name is null || !ReadoutCatalog.TryById(name, out var def))
                {
                    warnings.Add(Loc.F<int>("Row {0} names no known stat and was skipped.", number));
                    return null;
                }
                return new CustomInstrumentRow { Kind = realKind, Label = label, Stat = def.Stat };
            }
            case CustomRowKind.Text:
            {
                // Text rows take up to 200 characters; text that cleans to empty is skipped.
                var text = Clean(String(node, "text"), 200, Loc.F<int>("row {0} text", number), warnings);
                if (text.Length == 0)
                {
                    warnings.Add(Loc.F<int>("Row {0} has no text and was skipped.", number));
                    return null;
                }
                return new CustomInstrumentRow { Kind = realKind, Text = text };
            }
            // Formula and Bar rows share this path; only Bar reads a maximum.
            default:
            {
                var formula = Formula(String(node, "formula"), number, warnings);
                if (formula is null)
                {
                    warnings.Add(Loc.F<int>("Row {0} has no formula and was skipped.", number));
                    return null;
                }
                var unit = String(node, "unit");
                if (unit is not null && !HudDisplayUnits.IsKnown(unit))
                {
                    // The unknown unit is echoed cleaned to 16 characters, which keeps the warning
                    // short whatever the file holds.
                    warnings.Add(Loc.F<int, string>("Row {0}: unit \"{1}\" is unknown; the formula's own unit is shown.", number, CustomInstrumentRules.CleanText(unit, 16)));
                    unit = null;
                }
                // Rounded, then clamped to 0..6. Math.Round rounds halves to even, so 2.5 gives 2,
                // 9 gives 6 and -1 gives 0.
                int? decimals = Number(node, "decimals") is { } shown
                    ? (int)Math.Clamp(Math.Round(shown), 0, 6)
                    : null;

                string? maxFormula = null;
                double? maxValue = null;
                if (realKind == CustomRowKind.Bar)
                {
                    // A numeric max must be positive. For "max": 0 the string read below returns
                    // null, so the bar is skipped; a string max is taken as a formula.
                    if (Number(node, "max") is { } max && max > 0)
                    {
                        maxValue = max;
                    }
                    else if (String(node, "max") is { } maxText)
                    {
                        // A formula longer than 400 characters is dropped here with its own
                        // warning, and the check below then skips the row with a second warning.
                        maxFormula = Formula(maxText, number, warnings);
                    }
                    if (maxValue is null && maxFormula is null)
                    {
                        warnings.Add(Loc.F<int>("Row {0}: the bar has no usable maximum and was skipped.", number));
                        return null;
                    }
                }

                return new CustomInstrumentRow
                {
                    Kind = realKind,
                    Label = label,
                    Formula = formula,
                    Unit = unit,
                    Decimals = decimals,
                    MaxFormula = maxFormula,
                    MaxValue = maxValue,
                };
            }
        }
    }

    private static CustomInstrumentButton? DecodeButton(JsonObject node, int number, List<string> warnings)
    {
        // Button labels are cut to 24 characters; a button whose label cleans to empty is skipped.
        var label = Clean(String(node, "label"), 24, Loc.F<int>("button {0} label", number), warnings);
        if (label.Length == 0)
        {
            warnings.Add(Loc.F<int>("Button {0} has no label and was skipped.", number));
            return null;
        }
        var actionId = String(node, "action");
        HudActionKind? action = null;
        // The loop does not stop at a match; since the ids are distinct, at most one entry can
        // match.
        foreach (var (id, kind) in Actions)
        {
            if (string.Equals(id, actionId, StringComparison.Ordinal))
            {
                action = kind;
            }
        }
        if (action is null)
        {
            warnings.Add(Loc.F<int>("Button {0} has an unknown action and was skipped.", number));
            return null;
        }

        HudEventKind? warpTarget = null;
        string? signal = null;
        // Actions other than these two keep neither a warp target nor a signal, even when the file
        // names them.
        switch (action)
        {
            case HudActionKind.WarpTo:
                if (!TryParseEvent(String(node, "event"), out var evt))
                {
                    warnings.Add(Loc.F<int>("Button {0} warps to an unknown event and was skipped.", number));
                    return null;
                }
                warpTarget = evt;
                break;
            case HudActionKind.ProgramSignal:
                // The limit passed is one above the 64 accepted, so a name that is still over 64
                // after cleaning is rejected rather than silently shortened.
                signal = CustomInstrumentRules.CleanText(String(node, "name"), 65);
                if (signal.Length == 0 || signal.Length > 64)
                {
                    warnings.Add(Loc.F<int>("Button {0} names no usable program button and was skipped.", number));
                    return null;
                }
                break;
        }
        return new CustomInstrumentButton
        {
            Label = label,
            Action = action.Value,
            WarpTarget = warpTarget,
            Signal = signal,
        };
    }

    private static string? Formula(string? text, int number, List<string> warnings)
    {
        // Whitespace-only text counts as absent; the caller reports the missing formula, and this
        // method does not.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        if (text.Length > 400)
        {
            warnings.Add(Loc.F<int, int>("Row {0}: the formula is longer than {1} characters and was dropped.", number, 400));
            return null;
        }
        return text;
    }

    private static string Clean(string? text, int max, string what, List<string> warnings)
    {
        var clean = CustomInstrumentRules.CleanText(text, max);
        // A warning is raised only when the input exceeded the limit and the result reached it,
        // that is, when text was actually cut at the limit.
        if (text is not null && text.Length > max && clean.Length == max)
        {
            warnings.Add(Loc.F<string, int>("The {0} was cut to {1} characters.", what, max));
        }
        return clean;
    }

    /// <summary>As <see cref="Clean"/>, but empty text stays absent rather than becoming an empty value.</summary>
    private static string? OptionalClean(string? text, int max, string what, List<string> warnings)
    {
        // A missing value stays null, and text that cleans to empty also becomes null, so an
        // unusable label is simply absent.
        if (text is null)
        {
            return null;
        }
        var clean = Clean(text, max, what, warnings);
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// Any non-string value, such as a number, boolean, object or array, reads as null, so "label":
    /// 5 is treated as missing.
    /// </summary>
    private static string? String(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A JSON number as a <see cref="double"/>; an integer is accepted as it stands.</summary>
    private static double? Number(JsonObject node, string key)
    {
        if (node[key] is not JsonValue value)
        {
            return null;
        }
        // NaN and infinities are refused here and fall to the int attempt. A quoted number fails
        // both attempts, which is what lets a bar's "max" separate a formula string from a number.
        if (value.TryGetValue<double>(out var real) && double.IsFinite(real))
        {
            return real;
        }
        return value.TryGetValue<int>(out var integer) ? integer : null;
    }
}
