/*
 * Turns a log message containing bracketed placeholders into literal text pieces and expressions
 * to splice between them, and lets editors list, detect and rename names inside brackets. Every
 * scan uses TryNextBracket, which moves left to right and takes the innermost pair. A bracket
 * resolves when its trimmed text matches a known name or parses as a formula whose value is not a
 * part. A bracket that does not resolve stays in the text verbatim, brackets included. Rename and
 * Mentions share RenameInner, which matches either the whole bracket or whole-word tokens.
 */
using System.Text;

namespace GarleZa.Core.Scripting;

/// <summary>Log messages may splice variables, operation arguments or function calls into brackets: Fuel: [tank/liquid].</summary>
public static class ProgramLogTemplate
{
    // When a bracketed text names more than one thing, operation arguments win, then variables, then parameters.
    private static readonly ProgramExpressionKind[] ResolveOrder =
    [
        ProgramExpressionKind.OperationArgument, ProgramExpressionKind.Variable, ProgramExpressionKind.Parameter
    ];

    /// <summary>
    /// Parse always produces one more part than values, so the two interleave, starting and ending
    /// with a part.
    /// </summary>
    public sealed record Compiled(IReadOnlyList<string> Parts, IReadOnlyList<ProgramExpression> Values);

    /// <summary>
    /// For example, "Fuel: [x] kg", with x resolving, gives Parts ["Fuel: ", " kg"] and one value.
    /// If x does not resolve, the result is the single part "Fuel: [x] kg". nextId supplies the id
    /// of each created expression.
    /// </summary>
    public static Compiled Parse(string text, IReadOnlyList<ProgramFormulaName> names, Func<string> nextId)
    {
        var parts = new List<string>();
        var values = new List<ProgramExpression>();
        var literal = new StringBuilder();
        var from = 0;
        while (from < text.Length)
        {
            if (!TryNextBracket(text, from, out var open, out var close))
            {
                // This also covers a '[' with no ']' after it, which ends up in the literal text.
                literal.Append(text, from, text.Length - from);
                break;
            }

            // Because open is the innermost '[', any earlier '[' between from and open is copied
            // as literal text. For example, "a[b[c]" copies "a[b" here.
            literal.Append(text, from, open - from);
            var expression = TryResolve(text.Substring(open + 1, close - open - 1), names, nextId);
            if (expression is not null)
            {
                parts.Add(literal.ToString());
                literal.Clear();
                values.Add(expression);
            }
            else
            {
                literal.Append(text, open, close - open + 1);
            }

            // Scanning resumes after the ']', so a leftover outer ']' later becomes literal text.
            from = close + 1;
        }

        parts.Add(literal.ToString());
        return new Compiled(parts, values);
    }

    /// <summary>The bracketed names that resolve, in order of use.</summary>
    public static IReadOnlyList<string> ResolvedValues(string? text, IReadOnlyList<ProgramFormulaName> names)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text)) return result;
        var from = 0;
        while (TryNextBracket(text, from, out var open, out var close))
        {
            var inner = text.Substring(open + 1, close - open - 1);
            // The expression is thrown away, so a fixed id is enough. The trimmed text is listed
            // once per bracket, duplicates included.
            if (TryResolve(inner, names, static () => "probe") is not null) result.Add(inner.Trim());
            from = close + 1;
        }
        return result;
    }

    public static bool Mentions(string? text, string name)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name)) return false;
        var from = 0;
        while (TryNextBracket(text, from, out var open, out var close))
        {
            var inner = text.Substring(open + 1, close - open - 1);
            // This relies on RenameInner returning the very same string instance when nothing in
            // the bracket matches.
            if (!ReferenceEquals(RenameInner(inner, name, "_"), inner)) return true;
            from = close + 1;
        }
        return false;
    }

    public static string Rename(string? text, string oldName, string newName)
    {
        // Returns the input unchanged, null included, when there is nothing to do.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldName) || string.Equals(oldName, newName, StringComparison.Ordinal))
            return text!;
        StringBuilder? builder = null;
        var from = 0;
        var copied = 0;
        while (TryNextBracket(text, from, out var open, out var close))
        {
            var inner = text.Substring(open + 1, close - open - 1);
            var renamed = RenameInner(inner, oldName, newName);
            if (!ReferenceEquals(renamed, inner))
            {
                // The builder is created only on the first change, so text with no match comes
                // back as the same instance.
                builder ??= new StringBuilder(text.Length + newName.Length);
                // The text up to and including '[' is copied, then the renamed inner text. Setting
                // copied to close makes the ']' go out with the next chunk. For example, "a [x] b"
                // renamed from x to y gives "a [" + "y", then "] b".
                builder.Append(text, copied, open + 1 - copied).Append(renamed);
                copied = close;
            }
            from = close + 1;
        }
        if (builder is null) return text;
        builder.Append(text, copied, text.Length - copied);
        return builder.ToString();
    }

    private static string RenameInner(string inner, string oldName, string newName)
    {
        // When the whole trimmed bracket is the old name, the name is replaced even if it is not a
        // word, for example one containing spaces.
        if (string.Equals(inner.Trim(), oldName, StringComparison.Ordinal))
            return inner.Replace(oldName, newName, StringComparison.Ordinal);
        // A non-word name can only match the whole bracket, never a token inside a formula.
        if (!IsWord(oldName)) return inner;
        StringBuilder? builder = null;
        var copied = 0;
        for (var i = 0; i + oldName.Length <= inner.Length; i++)
        {
            if (string.CompareOrdinal(inner, i, oldName, 0, oldName.Length) != 0) continue;
            // Matches inside longer words are skipped, so renaming "fuel" leaves "fuel2" and
            // "my_fuel" alone.
            if (i > 0 && IsWordChar(inner[i - 1])) continue;
            if (i + oldName.Length < inner.Length && IsWordChar(inner[i + oldName.Length])) continue;
            builder ??= new StringBuilder(inner.Length + newName.Length);
            // A new name that is not a word is wrapped in braces. For example, renaming "fuel" to
            // "main tank" in "fuel*2" gives "{main tank}*2".
            builder.Append(inner, copied, i - copied).Append(IsWord(newName) ? newName : "{" + newName + "}");
            copied = i + oldName.Length;
            // The loop's increment lands i right after the match, so the replaced text is never
            // rescanned.
            i = copied - 1;
        }
        if (builder is null) return inner;
        builder.Append(inner, copied, inner.Length - copied);
        return builder.ToString();
    }

    private static bool IsWord(string name)
    {
        // A word starts with an ASCII letter or underscore, followed by ASCII letters, digits or
        // underscores.
        if (name.Length == 0 || (!char.IsAsciiLetter(name[0]) && name[0] != '_')) return false;
        for (var i = 1; i < name.Length; i++)
            if (!IsWordChar(name[i])) return false;
        return true;
    }

    private static bool IsWordChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    /// <summary>The innermost [...] pair at or after the given position.</summary>
    private static bool TryNextBracket(string text, int from, out int open, out int close)
    {
        close = -1;
        open = text.IndexOf('[', from);
        if (open < 0) return false;
        // This is the first ']' after the first '[', and it may close a bracket opened later.
        close = text.IndexOf(']', open + 1);
        if (close < 0) return false;
        // The search steps back from just before the ']' to the first '[', picking the last '[' in
        // between. In "[a[b]c]", open moves from 0 to 2, so the inner text is "b".
        open = text.LastIndexOf('[', close - 1, close - open);
        return true;
    }

    /// <summary>The bracketed text must name an operation argument, variable or parameter, or be a formula whose value is not a part.</summary>
    private static ProgramExpression? TryResolve(string inner, IReadOnlyList<ProgramFormulaName> names, Func<string> nextId)
    {
        var name = inner.Trim();
        // Empty or whitespace-only brackets never resolve.
        if (name.Length == 0) return null;
        // Matching goes by kind in ResolveOrder first, then by position in names, and the first
        // exact ordinal match wins.
        foreach (var kind in ResolveOrder)
            foreach (var formula in names)
                if (formula.Kind == kind && string.Equals(formula.Name, name, StringComparison.Ordinal))
                    return ProgramExpression.Named(nextId(), kind, formula.Name, formula.Type);
        var parsed = ProgramFormula.Parse(name, null, names, nextId);
        // A formula that fails to parse, or one typed as a part, returns null, so the bracket
        // stays literal.
        return parsed.Expression is { } expression && expression.Type.Kind != ProgramValueKind.Part ? expression : null;
    }
}
