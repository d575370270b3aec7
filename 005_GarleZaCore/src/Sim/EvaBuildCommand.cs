using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// A player's request to a suit on EVA: a verb, the acting suit's vessel id, the part, item and
/// anchor ids it names, and a placement in metres with rotation and mirror. The command is inert
/// data — nothing here mutates a vessel.
///
/// Wire form is a small versioned envelope — ids only, reals as "R", no nulls.
/// </summary>
public readonly record struct EvaBuildCommand(EvaBuildOp Op, string VesselId, string? PartId = null,
    string? ItemId = null, string? AnchorPartId = null, double XMeters = 0, double YMeters = 0,
    int Rotation = 0, bool Mirrored = false, string? PayerKey = null) : IEquatable<EvaBuildCommand>
{
    /// <summary>Which verb.</summary>
    public EvaBuildOp Op { get; init; } = Op;

    /// <summary>The suit that acts.</summary>
    public string VesselId { get; init; } = VesselId;

    /// <summary>The part for Take/Move/Repack/Toggle/Store/Retrieve.</summary>
    public string? PartId { get; init; } = PartId;

    /// <summary>The item for Place/PlaceLoose/Drop/PlaceGround/Conjure/Weld/Store/Retrieve. For
    /// PlaceGround it carries the ground item address; for Conjure the encoded part choice; for Weld
    /// the encoded plan.</summary>
    public string? ItemId { get; init; } = ItemId;

    /// <summary>The anchor a placement meets.</summary>
    public string? AnchorPartId { get; init; } = AnchorPartId;

    /// <summary>Placement x in metres from the anchor; Weld: the continuation token (whole number);
    /// PlaceGround: the heading angle in radians, in [0, 2π).</summary>
    public double XMeters { get; init; } = XMeters;

    /// <summary>Placement y in metres from the anchor; Weld: always 0; PlaceGround: 0 = the
    /// bearing's vertical plane, 1 = follow the slope — read as <see cref="FollowsSlope"/>.</summary>
    public double YMeters { get; init; } = YMeters;

    /// <summary>Rotation quarters, 0–3.</summary>
    public int Rotation { get; init; } = Rotation;

    /// <summary>Mirrored left↔right.</summary>
    public bool Mirrored { get; init; } = Mirrored;

    /// <summary>The payer key, allowed only on a Place or a Weld. Null when none.</summary>
    public string? PayerKey { get; init; } = PayerKey;

    public static EvaBuildCommand Take(string vesselId, string partId)
        => new(EvaBuildOp.Take, vesselId, partId);

    /// <summary>
    /// rotation &amp; 3 wraps any int into 0–3. For example, 5 becomes 1 and -1 becomes 3.
    /// </summary>
    public static EvaBuildCommand Place(string vesselId, string itemId, string anchorPartId,
        double x, double y, int rotation, bool mirrored)
        => new(EvaBuildOp.Place, vesselId, null, itemId, anchorPartId, x, y, rotation & 3, mirrored);

    public static EvaBuildCommand Move(string vesselId, string partId, string anchorPartId,
        double x, double y, int rotation, bool mirrored)
        => new(EvaBuildOp.Move, vesselId, partId, null, anchorPartId, x, y, rotation & 3, mirrored);

    /// <summary>A Place carried under the PlaceLoose verb.</summary>
    public static EvaBuildCommand PlaceLoose(string vesselId, string itemId, string anchorPartId,
        double x, double y, int rotation, bool mirrored)
    {
        // Reusing Place applies the same rotation masking. Only the verb then differs, and
        // IsWellFormed checks both verbs with the same shape.
        var command = Place(vesselId, itemId, anchorPartId, x, y, rotation, mirrored);
        command = command with { Op = EvaBuildOp.PlaceLoose };
        return command;
    }

    public static EvaBuildCommand Drop(string suitId, string itemId)
        => new(EvaBuildOp.Drop, suitId, null, itemId);

    /// <summary>Lay an item on the ground — no anchor. The angle of <paramref name="aim"/> becomes the
    /// heading (radians in [0, 2π), 0 when not finite) carried in XMeters;
    /// <paramref name="followSlope"/> is carried in YMeters as 1 or 0.
    /// <paramref name="rotation"/>/<paramref name="mirrored"/> carry the part's orientation.</summary>
    public static EvaBuildCommand PlaceGround(string suitId, string itemId, Vec2D aim,
        bool followSlope, int rotation, bool mirrored)
    {
        // Atan2 returns a value in (-π, π]. Atan2(0, 0) is 0.
        double theta = Math.Atan2(aim.Y, aim.X);
        // Folds the angle into [0, 2π). For example, aim (0, -1) gives -π/2, which becomes 3π/2.
        if (theta < 0) theta += 2 * Math.PI;
        // For a tiny negative angle, adding 2π can round to exactly 2π. A NaN component in aim
        // gives NaN. Both cases become 0, keeping the heading inside IsWellFormed's range.
        if (!double.IsFinite(theta) || theta >= 2 * Math.PI) theta = 0;
        return new(EvaBuildOp.PlaceGround, suitId, null, itemId,
            null, theta, followSlope ? 1 : 0, rotation & 3, mirrored);
    }

    /// <summary>The unit heading decoded from XMeters.</summary>
    public Vec2D GroundDirection =>
        new(Math.Cos((double)XMeters), Math.Sin((double)XMeters));

    /// <summary>The ground act's slope flag, the wire's YMeters (0 = the bearing's vertical plane,
    /// 1 = follow the slope).</summary>
    public bool FollowsSlope => Op == EvaBuildOp.PlaceGround && YMeters == 1;

    /// <summary>
    /// The cabin part id travels in the PartId slot.
    /// </summary>
    public static EvaBuildCommand Store(string vesselId, string cabinPartId, string itemId)
        => new(EvaBuildOp.Store, vesselId, cabinPartId, itemId);

    public static EvaBuildCommand Retrieve(string vesselId, string cabinPartId, string itemId)
        => new(EvaBuildOp.Retrieve, vesselId, cabinPartId, itemId);

    public static EvaBuildCommand Repack(string vesselId, string partId)
        => new(EvaBuildOp.Repack, vesselId, partId);

    public static EvaBuildCommand Toggle(string vesselId, string partId)
        => new(EvaBuildOp.Toggle, vesselId, partId);

    /// <summary>Weld at the suit from a plan, encoded into the ItemId slot.
    /// <paramref name="sequence"/> is the 0-based continuation token, clamped to
    /// 0..<see cref="MaxWeldSequence"/> and carried in XMeters; <see cref="WeldSequence"/> reads it
    /// back.</summary>
    public static EvaBuildCommand Weld(string suitId, IReadOnlyList<WeldEntry> plan, int sequence = 0)
        => new(EvaBuildOp.Weld, suitId, null, WeldPlan.Encode(plan), null,
            Math.Clamp(sequence, 0, MaxWeldSequence));

    /// <summary>The Weld continuation token: XMeters on the wire, 0 off the Weld verb.</summary>
    public int WeldSequence => Op == EvaBuildOp.Weld ? (int)XMeters : 0;

    /// <summary>
    /// ItemId holds the encoded choice, and IsWellFormed decodes it again to check it.
    /// </summary>
    public static EvaBuildCommand Conjure(string suitId, PartChoice choice)
        => new(EvaBuildOp.Conjure, suitId, null, EncodeChoice(choice));

    /// <summary>catalog;variantOrEmpty;width;height with numbers as "R" <c>CultureInfo.InvariantCulture</c>.</summary>
    public static string EncodeChoice(PartChoice choice) =>
        string.Join(ChoiceSeparator, choice.CatalogId, choice.VariantId ?? "",
            choice.Width.ToString("R", CultureInfo.InvariantCulture),
            choice.Height.ToString("R", CultureInfo.InvariantCulture));

    public static bool TryDecodeChoice(string? text, out PartChoice choice)
    {
        choice = default;
        if (string.IsNullOrEmpty(text)) return false;
        // Fields are not escaped. A ';' inside the catalog or variant id gives more than four
        // fields, and decoding fails.
        var fields = text.Split(ChoiceSeparator);
        if (fields.Length != 4 || fields[0].Length == 0) return false;
        // Width and height must be finite, positive and no larger than MaxCoordinateMetres.
        if (!double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
            || !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)
            || !double.IsFinite(w) || !double.IsFinite(h) || w <= 0 || h <= 0
            || w > MaxCoordinateMetres || h > MaxCoordinateMetres) return false;
        // An empty variant field decodes as null, matching EncodeChoice writing null as "".
        choice = new PartChoice(fields[0], fields[1].Length == 0 ? null : fields[1], w, h);
        return true;
    }

    // ---- wire ----

    private const char Separator = '|';
    private const char Escape = '\\';
    private const char ChoiceSeparator = ';';

    /// <summary>The largest |<see cref="XMeters"/>| / |<see cref="YMeters"/>| a well-formed command
    /// may carry — metres.</summary>
    public const double MaxCoordinateMetres = 100_000;

    /// <summary>The Weld wire's largest continuation token (XMeters on the wire).</summary>
    public const int MaxWeldSequence = 9999;

    /// <summary>The largest payer key a command may carry — bytes.</summary>
    public const int MaxPayerKeyBytes = 128;

    /// <summary>Upper bound on the framing's bytes per Weld supply item.</summary>
    public const int WeldOverheadBytes = 24;

    /// <summary>
    /// The encoding — a leading verb integer, separator "|": a '|' inside an element is escaped
    /// "\p" and a '\' as "\\". Layout: verb|partId|itemId|anchorPartId|xMeters("R")|yMeters("R")|
    /// rotation|mirrored(0|1)[|payerKey] — a null id is empty (adjacent separators); the payer key
    /// is appended only when present.
    /// </summary>
    public string Encode()
    {
        var sb = new StringBuilder(64);
        sb.Append(((int)Op).ToString(CultureInfo.InvariantCulture));
        Field(sb, PartId);
        Field(sb, ItemId);
        Field(sb, AnchorPartId);
        // The "R" format lets TryDecode recover the same double that was encoded.
        sb.Append(Separator).Append(XMeters.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(Separator).Append(YMeters.ToString("R", CultureInfo.InvariantCulture));
        sb.Append(Separator).Append(Rotation.ToString(CultureInfo.InvariantCulture));
        sb.Append(Separator).Append(Mirrored ? '1' : '0');
        // An empty payer key is not written, so it decodes as null and the envelope has eight
        // elements.
        if (!string.IsNullOrEmpty(PayerKey)) Field(sb, PayerKey);
        return sb.ToString();
    }

    /// <summary>Decodes an envelope written by <see cref="Encode"/>, with its optional payer-key
    /// tail; succeeds only for a verb available in flight and a well-formed command.</summary>
    public static bool TryDecode(string vesselId, string? encoded, out EvaBuildCommand command)
    {
        command = default;
        // The vessel id comes from the caller, never from the wire, so it is not one of the
        // encoded elements.
        if (string.IsNullOrEmpty(vesselId) || string.IsNullOrEmpty(encoded)) return false;
        // One pass, element-bounded: more elements than the maximum fail at once.
        var elements = new string?[9];
        int count = 0;
        var current = new StringBuilder();
        for (int k = 0; k < encoded.Length; k++)
        {
            char ch = encoded[k];
            if (ch == Escape)
            {
                // A lone escape at the end of the text is malformed.
                if (++k >= encoded.Length) return false;
                char next = encoded[k];
                // Only "\p" and "\\" are defined escapes. Any other character after '\' fails, so
                // each encoding has exactly one reading.
                if (next == 'p') current.Append(Separator);
                else if (next == Escape) current.Append(Escape);
                else return false;
            }
            else if (ch == Separator)
            {
                // A ninth separator would open a tenth element. Decoding stops here instead of
                // reading the whole string.
                if (count >= elements.Length) return false;
                // An empty element decodes as null. This mirrors Encode writing null and empty ids
                // alike as nothing, so "" never comes back as an id.
                elements[count++] = current.Length > 0 ? current.ToString() : null;
                current.Clear();
            }
            else current.Append(ch);
        }
        // The last element has no separator after it, so it still needs the bound check before it
        // is stored.
        if (count >= elements.Length) return false;
        elements[count++] = current.Length > 0 ? current.ToString() : null;
        // The payer key is the one optional element: present it decodes, absent it stays null.
        if (count < elements.Length - 1) return false;
        // NumberStyles.None rejects a sign, spaces and digit grouping, so "+3" or " 3" fail. Verbs
        // 1 to 12 pass here, and AvailableInFlight then narrows them further.
        if (!int.TryParse(elements[0], NumberStyles.None, CultureInfo.InvariantCulture, out int verb)
            || verb < 1 || verb > 12) return false;
        // NumberStyles.Float with the invariant culture also parses the NaN and infinity symbols,
        // which is why finiteness is checked separately.
        if (!double.TryParse(elements[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            || !double.TryParse(elements[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            || !double.IsFinite(x) || !double.IsFinite(y)
            || Math.Abs(x) > MaxCoordinateMetres || Math.Abs(y) > MaxCoordinateMetres) return false;
        if (!int.TryParse(elements[6], NumberStyles.None, CultureInfo.InvariantCulture, out int rotation)
            || rotation < 0 || rotation > 3) return false;
        // Only the exact texts "0" or "1" are accepted. "true", "01" and an empty element all
        // fail.
        if (elements[7] is not ("0" or "1")) return false;
        command = new EvaBuildCommand((EvaBuildOp)verb, vesselId, elements[1], elements[2], elements[3],
            x, y, rotation, elements[7] == "1", count == elements.Length ? elements[8] : null);
        // A command that parses can still fail here if its verb is not available in flight or its
        // element shape does not match its verb.
        return command.AvailableInFlight && command.IsWellFormed;
    }

    /// <summary>The verbs available in flight — Move and the verbs numbered 8 to 10 on the wire;
    /// <see cref="TryDecode"/> accepts only these.</summary>
    public bool AvailableInFlight => Op == EvaBuildOp.Move || (byte)Op is >= 8 and <= 10;

    /// <summary>Per-op arm shape plus the ordinate, rotation and payer domains.</summary>
    public bool IsWellFormed =>
        Op switch
        {
            EvaBuildOp.Take => Has(PartId) && ItemId == null && AnchorPartId == null,
            EvaBuildOp.Place or EvaBuildOp.PlaceLoose => Has(ItemId) && Has(AnchorPartId) && PartId == null,
            EvaBuildOp.Move => Has(PartId) && Has(AnchorPartId) && ItemId == null,
            EvaBuildOp.Drop => Has(ItemId) && PartId == null && AnchorPartId == null,
            EvaBuildOp.PlaceGround => Has(ItemId) && PartId == null && AnchorPartId == null
                                      && XMeters >= 0 && XMeters < 2 * Math.PI
                                      && YMeters is 0 or 1,
            EvaBuildOp.Conjure => TryDecodeChoice(ItemId, out _) && PartId == null && AnchorPartId == null,
            EvaBuildOp.Weld => Has(ItemId) && PartId == null && AnchorPartId == null
                               && XMeters >= 0 && XMeters <= MaxWeldSequence && XMeters == Math.Floor(XMeters)
                               && YMeters == 0,
            EvaBuildOp.Repack or EvaBuildOp.Toggle => Has(PartId) && ItemId == null && AnchorPartId == null,
            EvaBuildOp.Store or EvaBuildOp.Retrieve => Has(PartId) && Has(ItemId) && AnchorPartId == null,
            _ => false,
        }
        // Only a Place or a Weld may carry a payer key.
        && (PayerKey == null || Op is EvaBuildOp.Place or EvaBuildOp.Weld)
        && Has(VesselId) && double.IsFinite(XMeters) && double.IsFinite(YMeters)
        && Math.Abs(XMeters) <= MaxCoordinateMetres && Math.Abs(YMeters) <= MaxCoordinateMetres
        && Rotation is >= 0 and <= 3;

    /// <summary>
    /// An empty string counts as absent, matching decode's empty-to-null rule.
    /// </summary>
    private static bool Has(string? id) => !string.IsNullOrEmpty(id);

    private static void Field(StringBuilder sb, string? value)
    {
        sb.Append(Separator);
        // Null and empty both leave the element empty after its separator.
        if (string.IsNullOrEmpty(value)) return;
        foreach (char ch in value)
        {
            // Escaping '|' keeps it from splitting an element. Doubling '\' keeps a literal "\p"
            // inside an id from reading back as '|'.
            if (ch == Separator) sb.Append(Escape).Append('p');
            else if (ch == Escape) sb.Append(Escape).Append(Escape);
            else sb.Append(ch);
        }
    }
}
