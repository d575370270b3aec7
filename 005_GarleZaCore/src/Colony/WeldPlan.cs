/*
 * Turns an ordered list of WeldEntry build steps into a short text and parses that text back, and
 * prices the parts a plan would spawn. Records are joined by '!' and each record holds seven ','
 * fields: the escaped part choice, a mount digit, the escaped vessel and anchor refs, two
 * coordinates and a hex flag value. TryDecode follows Encode field by field. It also bounds the
 * text size, the record count, each numeric range and each planned-index reference, and fails on
 * the first bad record. Canonical sends an entry through Encode and TryDecode so its values take
 * their stored precision. Cost, CostOf and Fresh all build parts the same way, so a plan's price
 * comes from the parts Fresh creates.
 */
using System.Globalization;
using System.Text;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>
/// Ordered build list kept as compact text.
/// </summary>
public static class WeldPlan
{
    /// <summary>
    /// Separator between entries. Escaped percent-encodes it, along with the unit separator, inside
    /// text fields so that splitting on it is unambiguous.
    /// </summary>
    const char Record = '!';
    const char Unit = ',';
    /// <summary>
    /// Decode limits: 500,000 cells of 0.2 m is 100 km, and 100,000,000,000 micrometres is also 100
    /// km, so both coordinate forms share the same range.
    /// </summary>
    static readonly long MaxCells = 500_000L;
    static readonly long MaxMicroMeters = 100_000_000_000L;

    /// <summary>
    /// TryDecode refuses any text whose UTF-8 byte count is above this. EncodedBytes lets a caller
    /// check a plan against the limit first.
    /// </summary>
    public const int MaxEncodedBytes = 648;

    /// <summary>
    /// Coordinates that are not whole 0.2m cells are written as micrometres
    /// behind this prefix; whole cells stay as cell counts.
    /// </summary>
    const char OffGrid = 'u';

    /// <summary>
    /// Ground entries store their angle as nano-radians in X and a constant
    /// zero in Y.
    /// </summary>
    const double NanoRadians = 1e9;
    /// <summary>
    /// Scale for the off-grid form: metres times 1e6, rounded to a whole micrometre.
    /// </summary>
    const double MicroMeters = 1e6;

    public static string Encode(IReadOnlyList<WeldEntry> entries)
    {
        var sb = new StringBuilder(entries.Count * 48);
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < entries.Count; i++)
        {
            // The separator goes before every record except the first, so there is no trailing
            // '!'.
            if (i > 0)
            {
                sb.Append(Record);
            }
            var e = entries[i];
            Escaped(sb, EvaBuildCommand.EncodeChoice(e.Choice));
            // Mount digits are Ground 1, Loose 2 and anything else 0. TryDecode accepts exactly
            // these three strings.
            sb.Append(Unit).Append(e.Mount switch
            {
                WeldMount.Ground => '1',
                WeldMount.Loose => '2',
                _ => '0',
            }).Append(Unit);
            // Null refs are written as empty fields, and TryDecode turns empty fields back into
            // null.
            Escaped(sb, e.VesselRef ?? "");
            sb.Append(Unit);
            Escaped(sb, e.AnchorRef ?? "");
            sb.Append(Unit);
            if (e.Mount == WeldMount.Ground)
            {
                // Only the direction of a ground entry is kept, as a
                // non-negative angle in nano-radians.
                double radians = Math.Atan2(e.Y, e.X);
                // Atan2 returns -π..π, and adding τ moves negative angles into 0..τ. For example,
                // the direction (0,-1) gives -π/2, which becomes 3π/2 and is stored as 4712388980.
                if (radians < 0.0)
                {
                    radians += Math.Tau;
                }
                // The length of (X,Y) is dropped. Decode rebuilds a unit vector from cos and sin.
                sb.Append(((long)Math.Round(radians * NanoRadians)).ToString(inv))
                  .Append(Unit).Append('0');
            }
            else
            {
                Coordinate(sb, e.X);
                sb.Append(Unit);
                Coordinate(sb, e.Y);
            }
            // The low two bits hold the rotation, 4 marks mirrored and 8 marks slope alignment.
            // Rotation 3 with mirroring gives 7, written as "7", and the largest value, 15, is
            // written as "f". Rotation 5 is stored as 1.
            int v = (e.Rotation & 3) | (e.Mirrored ? 4 : 0)
                  | (e.AlignSlope ? 8 : 0);
            sb.Append(Unit).Append(v.ToString("x", inv));
        }
        return sb.ToString();
    }

    /// <summary>UTF-8 size of the encoded plan.</summary>
    public static int EncodedBytes(IReadOnlyList<WeldEntry> entries) =>
        Encoding.UTF8.GetByteCount(Encode(entries));

    /// <summary>Parses an encoded plan; any malformed record rejects the whole plan.</summary>
    public static bool TryDecode(string? text, out List<WeldEntry> entries)
    {
        // Set before any check so the out value is non-null on every path. Its contents are
        // meaningful only when the method returns true.
        entries = [];
        if (string.IsNullOrEmpty(text)
            || Encoding.UTF8.GetByteCount(text) > MaxEncodedBytes)
        {
            return false;
        }
        foreach (char c in text)
        {
            // Control characters are never authored content; reject the plan.
            if (char.IsControl(c))
            {
                return false;
            }
        }
        var records = text.Split(Record);
        // A plan holds at most 16 entries.
        if (records.Length > 16)
        {
            return false;
        }
        var inv = CultureInfo.InvariantCulture;
        for (int i = 0; i < records.Length; i++)
        {
            var fields = records[i].Split(Unit);
            // Exactly seven fields are required. An unescaped ',' inside a field changes the count
            // and fails here.
            if (fields.Length != 7)
            {
                return false;
            }
            string choiceText, vRef, aRef;
            if (!TryUnescape(fields[0], out choiceText)
                || !EvaBuildCommand.TryDecodeChoice(choiceText, out PartChoice choice))
            {
                return false;
            }
            WeldMount mount;
            switch (fields[1])
            {
                case "1":
                    mount = WeldMount.Ground;
                    break;
                case "2":
                    mount = WeldMount.Loose;
                    break;
                case "0":
                    mount = WeldMount.Craft;
                    break;
                default:
                    return false;
            }
            if (!TryUnescape(fields[2], out vRef) || !TryUnescape(fields[3], out aRef))
            {
                return false;
            }
            double x, y;
            // 0..15: two angle bits, mirror=4, slope=8.
            if (!int.TryParse(fields[6], NumberStyles.AllowHexSpecifier, inv,
                out int v) || v < 0 || v > 15)
            {
                // Also reached for negative values: hex parsing of eight digits such as ffffffff
                // gives -1.
                return false;
            }
            if (mount == WeldMount.Ground)
            {
                // NumberStyles.None allows no sign, so negative angles cannot parse, and Y must be
                // the literal "0".
                if (!long.TryParse(fields[4], NumberStyles.None, inv,
                       out long nanoRadians) || fields[5] != "0")
                {
                    return false;
                }
                // The bound is ceil(τ·1e9) = 6283185308, which covers the largest angle Encode can
                // round to.
                if (nanoRadians > Math.Ceiling(Math.Tau * NanoRadians))
                {
                    return false;
                }
                double radians = nanoRadians / NanoRadians;
                x = Math.Cos(radians);
                y = Math.Sin(radians);
            }
            else if (!TryCoordinate(fields[4], out x) ||
                     !TryCoordinate(fields[5], out y))
            {
                return false;
            }
            // The flag bits unpack in the same layout Encode packed them.
            var e = new WeldEntry(choice, mount,
                vRef.Length == 0 ? null : vRef, aRef.Length == 0 ? null : aRef,
                x, y, v & 3, (v & 4) != 0, (v & 8) != 0);

            // A craft child is topological, so it needs both ends. A ground
            // seed is only a spatial intent and must not claim an empty ref.
            if (mount != WeldMount.Ground && (e.VesselRef == null || e.AnchorRef == null))
            {
                return false;
            }
            // The number of entries so far is this entry's own index. A ref whose PlannedIndex
            // reaches it or goes past it is rejected, so a planned index can only name an earlier
            // entry.
            int current = entries.Count;
            if (WeldEntry.PlannedIndex(e.VesselRef) >= current
                || WeldEntry.PlannedIndex(e.AnchorRef) >= current)
            {
                return false;
            }
            entries.Add(e);
        }
        return entries.Count > 0;
    }

    /// <summary>
    /// A non-finite value is written as 0. Whole cells are written as a cell count, so 1.4 m gives
    /// "7". Other values are written in micrometres, so 0.3 m gives "u300000".
    /// </summary>
    static void Coordinate(StringBuilder sb, double metres)
    {
        var inv = CultureInfo.InvariantCulture;
        double cell = 0.2;
        if (!double.IsFinite(metres))
        {
            metres = 0.0;
        }
        if (PartPlacement.IsWholeCells(metres))
        {
            sb.Append(((long)Math.Round(metres / cell)).ToString(inv));
            return;
        }
        sb.Append(OffGrid).Append(((long)Math.Round(metres * MicroMeters)).ToString(inv));
    }

    static bool TryCoordinate(string text, out double metres)
    {
        metres = 0.0;
        var inv = CultureInfo.InvariantCulture;
        // The 'u' prefix selects micrometres. A leading sign is allowed, so "u-300000" gives -0.3
        // m.
        if (text.Length > 0 && text[0] == OffGrid)
        {
            if (!long.TryParse(text.AsSpan(1), NumberStyles.AllowLeadingSign,
                inv, out long micrometres) || Math.Abs(micrometres) > MaxMicroMeters)
            {
                return false;
            }
            metres = micrometres / MicroMeters;
            return true;
        }
        long cells;
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, inv, out cells)
            || Math.Abs(cells) > MaxCells)
        {
            return false;
        }
        // The cell form is a count of 0.2 m cells, so "7" gives 1.4 m.
        metres = cells * 0.2;
        return true;
    }

    /// <summary>Drop source-world bookkeeping without changing bundle syntax.</summary>
    public static WeldEntry Canonical(WeldEntry entry)
    {
        // Craft entries get fixed non-empty refs so they pass the ref checks in TryDecode, while
        // ground entries get null.
        bool craft = entry.Mount != WeldMount.Ground;
        WeldEntry stored = entry with { VesselRef = craft ? "v" : null, AnchorRef = craft ? "a" : null };
        // If the round trip fails, the entry is returned untouched.
        if (!TryDecode(Encode([stored]), out var decoded) || decoded.Count != 1)
        {
            return entry;
        }
        // The original refs are put back, so only the choice, coordinates and flags take their
        // stored form. A ground entry's X and Y become a unit direction.
        return decoded[0] with { VesselRef = entry.VesselRef, AnchorRef = entry.AnchorRef };
    }

    /// <summary>
    /// Each listed character becomes '%' plus two uppercase hex digits: ',' gives "%2C", '!' gives
    /// "%21" and '%' gives "%25".
    /// </summary>
    static void Escaped(StringBuilder sb, string text)
    {
        foreach (char c in text)
        {
            // Percent plus delimiters give decode a bijection.
            if (c == '%' || c == Unit || c == Record || c == '\\' || c == '|'
                || char.IsControl(c))
            {
                sb.Append('%').Append(((int)c).ToString("X2",
                    CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(c);
            }
        }
    }

    static bool TryUnescape(string text, out string value)
    {
        value = text;
        // With no '%' the text is already the value.
        if (text.IndexOf('%') < 0)
        {
            return true;
        }
        var sb = new StringBuilder(text.Length);
        for (int j = 0; j < text.Length; j++)
        {
            if (text[j] != '%')
            {
                sb.Append(text[j]);
                continue;
            }
            // Two hex digits must follow '%'. For "%2C", j=0 and j+2=2 lies inside the length 3,
            // so it decodes to ','.
            if (j + 2 >= text.Length || !int.TryParse(text.AsSpan(j + 1, 2),
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                out int code))
            {
                return false;
            }
            sb.Append((char)code);
            // Skips the two digits, and the loop's j++ then moves past them.
            j += 2;
        }
        value = sb.ToString();
        return true;
    }

    /// <summary>Material cost of a plan.</summary>
    public static MaterialBill Cost(IReadOnlyList<WeldEntry> entries)
    {
        // Sums CostOf over the entries, so an empty plan costs MaterialBill.Zero.
        var bill = MaterialBill.Zero;
        for (int i = 0; i < entries.Count; i++)
        {
            bill += CostOf(entries[i].Choice);
        }
        return bill;
    }

    /// <summary>
    /// Material cost of one plan line. Draft authoring needs the unit before
    /// choosing a position, so this deliberately shares Cost's per-choice rules.
    /// </summary>
    public static MaterialBill CostOf(PartChoice choice)
    {
        var fresh = Fresh(choice, "weld");
        var def = PartCatalog.Resolve(fresh);
        if (def == null)
        {
            // A choice that resolves to no part definition adds nothing to the cost.
            return MaterialBill.Zero;
        }
        var bill = MaterialCost.Of(def, fresh, null);
        var tank = def.Tank;
        // Solid tanks keep their fill in Fresh, so their contents are charged in the fourth
        // MaterialBill component: effective capacity times fill clamped to 0..1. A capacity of 200
        // at fill 0.5 adds 100.
        if (tank is { Capacity: > 0 } && SolidPropellant.IsSolidTank(fresh, def))
        {
            bill += new MaterialBill(0, 0, 0,
                TankTaperResolver.EffectiveFuelCapacity(fresh, def, null)
                    * Math.Clamp(fresh.TankFillFraction, 0.0, 1.0));
        }
        return bill;
    }

    /// <summary>
    /// Returns a copy of a filled material tank with its fill set to zero;
    /// any other part is returned unchanged.
    /// </summary>
    public static GridPart EmptyMaterialBin(GridPart part)
    {
        var def = PartCatalog.Resolve(part);
        // The part is returned as is when it has no tank capacity, no resource kind, a
        // non-material resource or a fill that is already zero.
        if (def?.Tank is not { Capacity: > 0 }
            || ResourceKinds.OfTank(part, def) is not { } found
            || !ResourceKinds.IsMaterial(found)
            || part.TankFillFraction == 0)
        {
            return part;
        }
        return new GridPart(part) { TankFillFraction = 0 };
    }

    /// <summary>
    /// Builds the part a loader would allot a choice, emptying any non-solid
    /// tank it spawns with.
    /// </summary>
    public static GridPart Fresh(PartChoice choice, string instanceId)
    {
        // The part is created at grid position 0,0; only its kind matters for costing.
        var part = PartVariants.NewPart(choice, instanceId, 0, 0);
        var def = PartCatalog.Resolve(part);
        // Only non-solid tanks are emptied, and solid tanks keep the fill NewPart gave them.
        if (def?.Tank is { Capacity: > 0 } && !SolidPropellant.IsSolidTank(part, def))
        {
            part = new GridPart(part) { TankFillFraction = 0 };
        }
        return part;
    }
}
