namespace GarleZa.Core.Hud;

using System.Text;
using GarleZa.Core.Scripting;

/// <summary>
/// What a <see cref="CustomInstrumentDef"/> may be saved as, and the sentences the editor shows when it
/// will not.
/// </summary>
/// <remarks>
/// The problems here are sentences. "formula failed to compile" would force a player to make a second
/// journey to an editor to learn what was misspelt.
/// </remarks>
public static class CustomInstrumentRules
{
    public const string InstrumentIdPrefix = "custom:";

    /// <summary>
    /// With the seven-character "custom:" prefix, a stored id is at most 64 characters.
    /// </summary>
    public const int MaxIdLength = 57;
    public const int MaxTitleLength = 40;
    public const int MaxLabelLength = 32;
    public const int MaxTextLength = 200;
    public const int MaxRows = 24;
    public const int MaxButtons = 8;
    public const int MaxButtonLabelLength = 24;
    public const int MaxSignalLength = 64;
    public const int MaxDecimals = 6;

    /// <summary>
    /// Whether an id is one this player can store.
    /// </summary>
    public static bool IsValidId(string id)
    {
        // Null and empty are rejected here, so the loop always sees at least one character.
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;

        foreach (var c in id)
        {
            // Only lowercase ASCII passes. "Fuel" fails on the capital F rather than being folded
            // to lowercase.
            bool ok = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.';
            if (!ok) return false;
        }

        // Also the prefix commands would use, and the boundary HudInstrumentIds enforces anyway.
        return HudInstrumentIds.IsValid(InstrumentIdPrefix + id);
    }

    /// <summary>
    /// Normalises a title the player typed: no control characters, bidirectional embeddings or isolate
    /// marks, no two spaces next to each other, no leading spaces, no more than <paramref name="max"/>
    /// characters.
    ///
    /// <para>Embeddings and isolates are cut out too, not only the overrides: after <c>\u202B</c> the
    /// characters that follow would be laid out right to left and reorder.</para>
    ///
    /// <para>The bounding is over the characters that survive, and not over the raw string: whitespace
    /// and hazard runs collapse to nothing as they are read.</para>
    /// </summary>
    public static string CleanText(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var sb = new StringBuilder(Math.Min(text.Length, max + 1));
        bool pendingSpace = false;

        foreach (var c in text)
        {
            // The direction marks are format characters, not control characters, so char.IsControl
            // alone would let them through.
            bool hazard = char.IsControl(c) || c is '\u202A' or '\u202B' or '\u202C' or '\u202D'
                          or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069'
                          or '\u200E' or '\u200F';

            if (hazard)
            {
                if (c is '\t' or '\n' or '\r')
                {
                    // A line break in something meant to be one line is a space, not a bar across
                    // the gauges.
                    pendingSpace = sb.Length > 0;
                }

                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // Folded rather than appended: a title of nothing but spaces cleans to the empty
                // string.
                pendingSpace = sb.Length > 0;
                continue;
            }

            // A space is written only before a following character, so trailing whitespace never
            // reaches the result: "  a \t b  " cleans to "a b".
            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;

            sb.Append(c);

            // Reading stops once max + 2 characters are kept. That is enough to show the limit was
            // passed, so a long paste is not scanned to its end.
            if (sb.Length > max + 1) break;
        }

        if (sb.Length <= max) return sb.ToString();

        // Cutting at the limit could leave the first half of a surrogate pair behind; step back over it.
        int cut = max;
        // After the step back the result is max - 1 characters long; with max 0 it is empty.
        if (cut > 0 && char.IsHighSurrogate(sb[cut - 1])) cut--;
        return sb.ToString(0, cut);
    }

    /// <summary>
    /// What is wrong with a definition, if anything. Empty means the player may save it.
    /// </summary>
    public static List<string> Validate(CustomInstrumentDef def)
    {
        // Every check runs, so the player sees all the problems at once and not only the first.
        var problems = new List<string>();

        if (!IsValidId(def.Id))
            problems.Add(Loc.F("The window id must be 1 to {0} characters of a-z, 0-9, '.', '_' or '-', starting with a letter or digit.", MaxIdLength));

        // The title is measured as stored, not as CleanText would leave it.
        if (string.IsNullOrWhiteSpace(def.Title))
            problems.Add(Loc.T("The window needs a title."));
        else if (def.Title.Length > MaxTitleLength)
            problems.Add(Loc.F("The title is longer than {0} characters.", MaxTitleLength));

        if (def.Rows.Count > MaxRows)
            problems.Add(Loc.F("A window holds at most {0} rows.", MaxRows));

        if (def.Buttons.Count > MaxButtons)
            problems.Add(Loc.F("A window holds at most {0} buttons.", MaxButtons));

        if (def.Rows.Count == 0 && def.Buttons.Count == 0)
            problems.Add(Loc.T("The window is empty: add a row or a button."));

        // Rows and buttons are numbered from 1 in the messages. Each one is still checked when
        // there are too many.
        for (int i = 0; i < def.Rows.Count; i++)
            ValidateRow(def.Rows[i], i + 1, problems);

        for (int i = 0; i < def.Buttons.Count; i++)
            ValidateButton(def.Buttons[i], i + 1, problems);

        return problems;
    }

    static void ValidateRow(CustomInstrumentRow row, int number, List<string> problems)
    {
        // A null label passes here; only Formula and Bar rows require one.
        if (row.Label is { Length: > MaxLabelLength })
            problems.Add(Loc.F("Row {0}: the label is longer than {1} characters.", number, MaxLabelLength));

        if (row.Decimals is < 0 or > MaxDecimals)
            problems.Add(Loc.F("Row {0}: decimals must be 0 to {1}.", number, MaxDecimals));

        switch (row.Kind)
        {
            case CustomRowKind.Stat:
                if (row.Stat is null)
                    problems.Add(Loc.F("Row {0}: pick a stat.", number));
                break;

            case CustomRowKind.Formula:
            case CustomRowKind.Bar:
            {
                if (string.IsNullOrWhiteSpace(row.Label))
                    problems.Add(Loc.F("Row {0}: add a label.", number));

                // Null when the formula is blank. The unit test below skips a blank or failed
                // formula, so one bad formula gives one message.
                var compiled = FormulaProblem(row.Formula, number, problems);

                // A declared unit must share the formula's own base unit.
                if (compiled?.IsValid == true && row.Unit is not null &&
                    HudDisplayUnits.BaseUnit(row.Unit) != compiled.Unit)
                    problems.Add(Loc.F("Row {0}: the unit {1} does not fit this formula.", number, row.Unit));

                if (row.Kind == CustomRowKind.Bar)
                {
                    if (row.MaxFormula is null && row.MaxValue is null)
                        problems.Add(Loc.F("Row {0}: a bar needs a maximum.", number));

                    // Only the maximum formula's compile is checked; its unit is never compared
                    // with the row's.
                    if (row.MaxFormula is not null)
                        FormulaProblem(row.MaxFormula, number, problems);

                    // NaN fails the comparison and infinity fails IsFinite, so both are reported
                    // as not above zero.
                    if (row.MaxValue is { } max && !(max > 0 && double.IsFinite(max)))
                        problems.Add(Loc.F("Row {0}: the maximum must be above zero.", number));
                }

                break;
            }

            case CustomRowKind.Text:
                if (string.IsNullOrWhiteSpace(row.Text))
                    problems.Add(Loc.F("Row {0}: the text is empty.", number));
                else if (row.Text.Length > MaxTextLength)
                    problems.Add(Loc.F("Row {0}: the text is longer than {1} characters.", number, MaxTextLength));
                break;
        }
    }

    /// <summary>
    /// The formula compiled, or null for empty text. No result type is asked for.
    /// </summary>
    static HudFormula? FormulaProblem(string? text, int number, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            problems.Add(Loc.F("Row {0}: the formula is empty.", number));
            return null;
        }

        var compiled = HudFormula.Compile(text);
        if (!compiled.IsValid)
            problems.Add(Loc.F("Row {0}: {1}", number, compiled.Error));

        // An invalid compile is still returned; callers test IsValid themselves.
        return compiled;
    }

    static void ValidateButton(CustomInstrumentButton button, int number, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(button.Label))
            problems.Add(Loc.F("Button {0}: add a label.", number));
        else if (button.Label.Length > MaxButtonLabelLength)
            problems.Add(Loc.F("Button {0}: the label is longer than {1} characters.", number, MaxButtonLabelLength));

        if (button.Action == HudActionKind.WarpTo && button.WarpTarget is null)
            problems.Add(Loc.F("Button {0}: pick what to warp to.", number));

        // A signal is required only for ProgramSignal buttons; other actions ignore it.
        if (button.Action == HudActionKind.ProgramSignal &&
            (string.IsNullOrWhiteSpace(button.Signal) || button.Signal.Length > MaxSignalLength))
            problems.Add(Loc.F("Button {0}: name the program button to press (up to {1} characters).", number, MaxSignalLength));
    }
}
