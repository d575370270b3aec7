using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// The settlement decision for a number-entry field's Return / LostFocus,
/// kept apart from the platform binders so it is unit-testable without a UI.
/// <para>
/// Returns Plain&#160;/&#160;Evaluated&#160;/&#160;Invalid: Plain carries the
/// parsed value and the text the binder should keep verbatim; Evaluated carries
/// the result of the arithmetic and its formatted text; Invalid carries the
/// input verbatim so the host can restore it.
/// </para>
/// </summary>
public static class NumberFieldCommit
{
    /// <summary>How a committed text resolved &#8212; the platform binder's three-way switch.</summary>
    public enum Kind
    {
        /// <summary>Plain numeric text: nothing to settle, the binder keeps the text verbatim.</summary>
        Plain,

        /// <summary>Operator arithmetic that evaluated cleanly &#8212; committed as its formatted text.</summary>
        Evaluated,

        /// <summary>Neither a number nor valid arithmetic: the value is zero and the text is the input verbatim.</summary>
        Invalid,
    }

    /// <summary>
    /// Value is 0 for Invalid; Text is what the binder commits or restores.
    /// </summary>
    public readonly record struct Outcome(Kind Kind, double Value, string Text);

    /// <summary>
    /// Settles a committed entry text with its bound quantity's plain parser: a
    /// malformed token like <c>42abc</c> still falls through to the evaluator, where
    /// the letters are not a known name and the result is Invalid.
    /// </summary>
    public static Outcome Settle(string? text, NumberExpression.OperandParser plain)
    {
        // A null entry is settled as empty text.
        text ??= "";
        // The parser sees the trimmed text, but Plain keeps the text as typed, spaces included.
        if (plain(text.Trim(), out double parsed))
        {
            return new Outcome(Kind.Plain, parsed, text);
        }
        // Text that does not look like arithmetic, such as "2 3" or "abc", is Invalid without ever
        // being evaluated.
        if (NumberExpression.LooksLikeExpression(text)
            && NumberExpression.TryEvaluate(text, plain, out double evaluated))
        {
            // The committed text is the formatted result: "9.81*2" becomes "19.62".
            return new Outcome(Kind.Evaluated, evaluated, NumberExpression.FormatResult(evaluated));
        }
        // The input verbatim, so the host restores exactly what was typed.
        return new Outcome(Kind.Invalid, 0.0, text);
    }

    /// <summary>
    /// Whether the text is arithmetic still to be settled: it is not a plain
    /// number for the given parser, but it looks like an expression.
    /// </summary>
    public static bool IsPending(string? text, NumberExpression.OperandParser plain)
    {
        // A null text is never pending.
        return text is not null
            && !plain(text.Trim(), out _)
            && NumberExpression.LooksLikeExpression(text);
    }
}
