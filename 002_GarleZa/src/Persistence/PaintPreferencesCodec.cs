/*
 * Converts the player's paint settings to and from a JsonObject for saving. Encode writes every
 * scalar setting under a fixed key. It adds the recentColors and brushes arrays only when they are
 * non-empty, and it writes each brush through EncodeBrush. Decode starts from a fresh
 * PaintPreferences and overwrites only the fields whose keys hold a value of the right type. It
 * rebuilds brushes through DecodeBrush, then clamps the result. The private Str, Num, Bool and
 * UInt readers return null for a missing or mistyped key, which lets each field fall back on its
 * own.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Persistence;

/// <summary>Versioned encoding of the player's paint settings: the persisted slice of PaintPreferences — current brush, colors, stabilizer strengths, recent colors, and custom brushes.</summary>
public static class PaintPreferencesCodec
{
    /// <summary>Serialize the prefs.</summary>
    public static JsonObject Encode(PaintPreferences p)
    {
        // Colors are widened to long so that an opaque ARGB value such as 0xFF000000 is written as
        // 4278190080 rather than as a negative int. UInt in Decode accepts only 0..0xFFFFFFFF, so
        // this form round-trips. The stabilizer mode and symmetry are stored as lowercase words,
        // not enum numbers.
        var o = new JsonObject
        {
            ["brush"] = AotJson.V(p.BrushId),
            ["color"] = AotJson.V((long)p.ColorArgb),
            ["secondaryColor"] = AotJson.V((long)p.SecondaryColorArgb),
            ["stabilizer"] = AotJson.V(p.StabilizerStrength),
            ["stabilizerMode"] = AotJson.V(p.StabilizerMode == StabilizerMode.Rope ? "rope" : "streamline"),
            ["postCorrection"] = AotJson.V(p.PostCorrection),
            ["finishLine"] = AotJson.V(p.FinishLine),
            ["shapeSnap"] = AotJson.V(p.ShapeSnap),
            ["symmetry"] = AotJson.V(SymmetryName(p.Symmetry)),
            ["usePressure"] = AotJson.V(p.UsePressure),
            ["fillTolerance"] = AotJson.V(p.FillTolerance),
            ["showBrushCursor"] = AotJson.V(p.ShowBrushCursor),
            ["canvasPixelsPerCell"] = AotJson.V(p.CanvasPixelsPerCell),
            ["colorPickerMode"] = AotJson.V(p.ColorPickerMode),
        };
        // Empty lists are left out entirely, and Decode starts from empty lists when the key is
        // absent, so both forms load the same way.
        if (p.RecentColors.Count > 0)
        {
            var recent = new JsonArray();
            foreach (uint c in p.RecentColors) AotJson.Add(recent, (long)c);
            o["recentColors"] = recent;
        }
        if (p.Brushes.Count > 0)
        {
            var brushes = new JsonArray();
            foreach (BrushPreset b in p.Brushes) AotJson.Add(brushes, EncodeBrush(b));
            o["brushes"] = brushes;
        }
        return o;
    }

    /// <summary>Rebuild prefs from a root document. Tolerant: unknown/missing/invalid values keep the fresh default rather than failing the whole load.</summary>
    public static PaintPreferences Decode(JsonObject o)
    {
        var p = new PaintPreferences();
        // A null root yields the untouched defaults instead of throwing.
        if (o == null) return p;
        // Each assignment runs only when its reader returned a value, so one bad key leaves just
        // that field at its default. A blank brush id is treated as missing.
        if (Str(o, "brush") is { } brush && !string.IsNullOrWhiteSpace(brush)) p.BrushId = brush;
        if (UInt(o, "color") is { } color) p.ColorArgb = color;
        if (UInt(o, "secondaryColor") is { } sec) p.SecondaryColorArgb = sec;
        if (Num(o, "stabilizer") is { } s) p.StabilizerStrength = s;
        // Unlike its neighbours, this field is always assigned: anything other than the exact
        // string "rope", including a missing key, becomes Streamline.
        p.StabilizerMode = Str(o, "stabilizerMode") == "rope" ? StabilizerMode.Rope : StabilizerMode.Streamline;
        if (Bool(o, "postCorrection") is { } pc) p.PostCorrection = pc;
        if (Bool(o, "finishLine") is { } fl) p.FinishLine = fl;
        if (Bool(o, "shapeSnap") is { } sn) p.ShapeSnap = sn;
        // Symmetry is also always assigned, and ParseSymmetry maps missing or unknown text to Off.
        p.Symmetry = ParseSymmetry(Str(o, "symmetry"));
        if (Bool(o, "usePressure") is { } up) p.UsePressure = up;
        if (Num(o, "fillTolerance") is { } tol) p.FillTolerance = tol;
        if (Bool(o, "showBrushCursor") is { } cur) p.ShowBrushCursor = cur;
        // The double is truncated toward zero, so 3.9 becomes 3; range limits are left to Clamp
        // below.
        if (Num(o, "canvasPixelsPerCell") is { } res) p.CanvasPixelsPerCell = (int)res;
        if (Num(o, "colorPickerMode") is { } pm) p.ColorPickerMode = (int)pm;
        // Entries are filtered one at a time: a non-number or a value outside 0..0xFFFFFFFF is
        // skipped while the rest of the array still loads.
        if (o["recentColors"] is JsonArray recent)
            foreach (JsonNode n in recent) if (n is JsonValue v && v.TryGetValue(out long c) && c is >= 0 and <= 0xFFFFFFFFL) p.RecentColors.Add((uint)c);
        // Brush entries that are not objects, or that DecodeBrush rejects, are dropped
        // individually.
        if (o["brushes"] is JsonArray brushes)
            foreach (JsonNode n in brushes) if (n is JsonObject bo && DecodeBrush(bo) is { } br) p.Brushes.Add(br);
        // Clamp runs last, after every loaded value is in place, so numbers taken from the file
        // are brought back into the ranges PaintPreferences defines.
        p.Clamp();
        return p;
    }

    /// <summary>Encode one brush preset (the whole editable brush, never just its name).</summary>
    public static JsonObject EncodeBrush(BrushPreset b) => new()
    {
        ["id"] = AotJson.V(b.Id),
        ["name"] = AotJson.V(b.Name),
        ["shape"] = AotJson.V(b.Shape.ToString().ToLowerInvariant()),
        ["size"] = AotJson.V(b.SizeCells),
        ["hardness"] = AotJson.V(b.Hardness),
        ["opacity"] = AotJson.V(b.Opacity),
        ["flow"] = AotJson.V(b.Flow),
        ["spacing"] = AotJson.V(b.Spacing),
        ["pressureSize"] = AotJson.V(b.PressureSize),
        ["pressureOpacity"] = AotJson.V(b.PressureOpacity),
        ["velocitySize"] = AotJson.V(b.VelocitySize),
        ["taperStart"] = AotJson.V(b.TaperStart),
        ["taperEnd"] = AotJson.V(b.TaperEnd),
        ["grain"] = AotJson.V(b.Grain),
        ["scatter"] = AotJson.V(b.Scatter),
        ["sizeJitter"] = AotJson.V(b.SizeJitter),
        ["opacityJitter"] = AotJson.V(b.OpacityJitter),
        ["nibAngle"] = AotJson.V(b.NibAngleDeg),
        ["nibRatio"] = AotJson.V(b.NibRatio),
        ["minSize"] = AotJson.V(b.MinSizeFraction),
    };

    /// <summary>Rebuild one brush from a loaded entry; null when the entry is unusable. Built-in ids map back onto that built-in (so edits keep "reset to stock" working); anything else is a custom brush based on the hard round brush. Every value is clamped through BrushPreset.Clamped.</summary>
    public static BrushPreset? DecodeBrush(JsonObject o)
    {
        // An id that is missing, blank or longer than 64 characters makes the whole entry
        // unusable, and Decode then skips it.
        if (Str(o, "id") is not { } id || string.IsNullOrWhiteSpace(id) || id.Length > 64) return null;
        BrushPreset? stock = StockBrushes.TryById(id);
        // A stock id starts from that stock brush; any other id starts from HardRound. Each
        // numeric field absent from the entry therefore takes the chosen base brush's value.
        BrushPreset baseBrush = stock ?? StockBrushes.HardRound;
        string name = Str(o, "name");
        // A blank name falls back to the stock name, or to the id for a custom brush. The name is
        // then cut to 40 characters, so a 50-character name keeps its first 40.
        if (string.IsNullOrWhiteSpace(name)) name = stock?.Name ?? id;
        if (name.Length > 40) name = name[..40];
        // The with expression copies the base record and replaces every listed property. Each Num
        // lookup keeps the base value when the key is missing or not a finite number.
        var b = baseBrush with
        {
            Id = id,
            Name = name,
            BuiltIn = stock != null,
            Shape = ParseShape(Str(o, "shape"), baseBrush.Shape),
            SizeCells = Num(o, "size") is { } sz ? sz : baseBrush.SizeCells,
            Hardness = Num(o, "hardness") is { } hd ? hd : baseBrush.Hardness,
            Opacity = Num(o, "opacity") is { } op ? op : baseBrush.Opacity,
            Flow = Num(o, "flow") is { } fl ? fl : baseBrush.Flow,
            Spacing = Num(o, "spacing") is { } sp ? sp : baseBrush.Spacing,
            PressureSize = Num(o, "pressureSize") is { } ps ? ps : baseBrush.PressureSize,
            PressureOpacity = Num(o, "pressureOpacity") is { } po ? po : baseBrush.PressureOpacity,
            VelocitySize = Num(o, "velocitySize") is { } vs ? vs : baseBrush.VelocitySize,
            TaperStart = Num(o, "taperStart") is { } ts ? ts : baseBrush.TaperStart,
            TaperEnd = Num(o, "taperEnd") is { } te ? te : baseBrush.TaperEnd,
            Grain = Num(o, "grain") is { } gr ? gr : baseBrush.Grain,
            Scatter = Num(o, "scatter") is { } sc ? sc : baseBrush.Scatter,
            SizeJitter = Num(o, "sizeJitter") is { } sj ? sj : baseBrush.SizeJitter,
            OpacityJitter = Num(o, "opacityJitter") is { } oj ? oj : baseBrush.OpacityJitter,
            NibAngleDeg = Num(o, "nibAngle") is { } na ? na : baseBrush.NibAngleDeg,
            NibRatio = Num(o, "nibRatio") is { } nr ? nr : baseBrush.NibRatio,
            MinSizeFraction = Num(o, "minSize") is { } ms ? ms : baseBrush.MinSizeFraction,
        };
        // Clamped is applied to the finished record, so every value read from the file passes
        // through BrushPreset's limits.
        return b.Clamped();
    }

    // --- small codec helpers ---

    private static string SymmetryName(SymmetryMode m) => m switch
    {
        SymmetryMode.Vertical => "vertical",
        SymmetryMode.Horizontal => "horizontal",
        SymmetryMode.Quad => "quad",
        _ => "off",
    };

    /// <summary>
    /// Inverse of SymmetryName; a null string from a missing key matches no case and becomes Off.
    /// </summary>
    private static SymmetryMode ParseSymmetry(string s) => s switch
    {
        "vertical" => SymmetryMode.Vertical,
        "horizontal" => SymmetryMode.Horizontal,
        "quad" => SymmetryMode.Quad,
        _ => SymmetryMode.Off,
    };

    /// <summary>
    /// Accepts the lowercase names that EncodeBrush writes. Any other text, including null, keeps
    /// the base brush's shape.
    /// </summary>
    private static BrushShape ParseShape(string s, BrushShape fallback) => s switch
    {
        "round" => BrushShape.Round,
        "square" => BrushShape.Square,
        "nib" => BrushShape.Nib,
        "spray" => BrushShape.Spray,
        _ => fallback,
    };

    /// <summary>
    /// Returns null for a missing key, a node that is not a value, or a value that is not a string.
    /// </summary>
    private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    /// <summary>
    /// NaN and infinities are rejected along with non-numbers, so they never reach a preference or
    /// brush field.
    /// </summary>
    private static double? Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;

    /// <summary>
    /// Only a real JSON boolean counts; anything else returns null.
    /// </summary>
    private static bool? Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>Colors are exact 32-bit ARGB: any 0..2^32-1 value is accepted (the high bit is alpha, not sign).</summary>
    private static uint? UInt(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out long n) && n is >= 0 and <= 0xFFFFFFFFL ? (uint)n : null;
}
