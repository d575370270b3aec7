using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// A small arithmetic evaluator for number-entry fields, so that typing
/// <c>9.81*2</c> settles to a value. It has no UI dependency and accepts the
/// operand as a caller-supplied parser rather than knowing about any entry format;
/// <c>NumberInput.TryParseMath</c> supplies <c>NumberInput.TryParse</c> as the
/// operand parser.
/// <para>
/// Grammar (operands in the caller's unit; <b>no units of their own</b> &#8212;
/// "9.81" means whatever the field's unit is, because the field converts the
/// result afterwards):
/// </para>
/// <code>
///   expr    := term (('+' | '-' | '−') term)*
///   term    := unary (('*' | '×' | '/' | '÷') unary)*
///   unary   := ('-' | '+' | '−')? power
///   power   := atom (('^' | '**') unary)?  // right-associative; binds tighter
///                                         // than unary minus, exactly as mathematical
///                                         // convention writes -2^2 = -(2^2), and as
///                                         // spreadsheets and calculators do
///   atom    := number | '(' expr ')' | name '(' expr ')' | pi | e
///   name    := sqrt | abs | ln | log | exp
/// </code>
/// <para>
/// <c>*</c> is multiplication, <b>not</b> implied by juxtaposition: <c>2pi</c> is not
/// <c>2*pi</c>, and <c>2 (3)</c> is not a call. An alphabetic run is a call to a
/// function in the allow-list, or &#8212; with no parentheses following &#8212;
/// one of the constants <c>pi</c> / <c>e</c>; <c>sqrt(-1)</c>, <c>ln(0)</c> and
/// <c>log(&lt;=0)</c> fail as domain errors rather than producing <c>NaN</c>. A doubled
/// sign such as <c>--1</c> is malformed.
/// </para>
/// <para>
/// The recursive descent is bounded: inputs longer than <see cref="MaxLength"/>
/// characters are rejected before parsing, and nesting deeper than
/// <see cref="MaxDepth"/> is rejected during it, with no partial value and no exception.
/// Malformed input, non-finite arguments and non-finite intermediates all return
/// false rather than throwing or yielding NaN/Infinity.
/// </para>
/// </summary>
public static class NumberExpression
{
    /// <summary>The longest accepted expression, in characters &#8212; checked before parsing.</summary>
    public const int MaxLength = 256;

    /// <summary>The deepest nesting of parentheses, function calls and powers accepted.</summary>
    public const int MaxDepth = 32;

    /// <summary>
    /// Parses one operand literal (possibly empty) &#8212; the caller decides what a
    /// literal means.
    /// </summary>
    public delegate bool OperandParser(string literal, out double value);

    /// <summary>
    /// Evaluates an arithmetic expression, or fails: malformed syntax, a blank or
    /// over-long input, excess nesting, an operand the caller's parser rejects, a
    /// domain error (<c>ln(0)</c>, <c>sqrt(-4)</c>, <c>1/0</c>) and a <c>NaN</c>/
    /// <c>Infinity</c> intermediate are <b>all False</b> and <paramref name="value"/>
    /// is then <c>0</c>. Takes no resource
    /// lock and touches no UI.
    /// </summary>
    public static bool TryEvaluate(string? text, OperandParser operand, out double value)
    {
        value = 0.0;
        // Null, empty and over-long text fail before a parser exists; whitespace-only text gets
        // through here but fails in ParseAtom, where no atom can start.
        if (text is null || text.Length == 0 || text.Length > MaxLength)
        {
            return false;
        }
        // The parser keeps a read position, so each call needs its own instance.
        var parser = new Parser(text, operand);
        try
        {
            // The parse succeeds only after the whole input &#8212; "2 3" and a
            // stranded ")" are malformed, not a partial success.
            if (!parser.ParseExpression(0, out double result) || !parser.AtEnd)
            {
                return false;
            }
            if (!double.IsFinite(result))
            {
                return false;
            }
            // A zero result, including -0, is returned as +0.
            value = result == 0.0 ? 0.0 : result;
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
        {
            // Defence in depth: a caller's operand parser may throw.
            return false;
        }
    }

    /// <summary>
    /// TryEvaluate with operands parsed in the invariant culture.
    /// </summary>
    public static bool TryEvaluate(string? text, out double value)
    {
        return TryEvaluate(text, InvariantOperand, out value);
    }

    // Operands are read with double.TryParse in the invariant culture; a
    // malformed or non-finite literal is rejected.
    private static bool InvariantOperand(string literal, out double value)
    {
        // The invariant culture has no comma decimal, so with this overload "1,5" fails as an
        // operand.
        return double.TryParse(literal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// The entry-side test: does this text contain arithmetic to evaluate, as opposed
    /// to a plain number? It holds arithmetic if it has a parenthesis or a
    /// multiplication, division or power operator, a sign after its first character
    /// that is not an exponent sign, or a known function or constant name. Text such
    /// as <c>abc</c> is not arithmetic. Length-capped: over-long text is "not
    /// expression", and <see cref="TryEvaluate"/> then rejects it as well, so a
    /// per-keystroke check stays cheap on an unbounded paste.
    /// </summary>
    public static bool LooksLikeExpression(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength)
        {
            return false;
        }
        // A "-" that merely opens a signed number is not arithmetic: "-42".
        int first = 0;
        // Leading whitespace is skipped so " -42" still counts as a plain number.
        while (first < text.Length && char.IsWhiteSpace(text[first]))
        {
            first++;
        }
        for (int i = first; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '(' or ')' or '*' or '/' or '^' or '×' or '÷')
            {
                return true;
            }
            // Only a sign after the first non-space character is an operator: "3-1" is arithmetic,
            // "-42" is not, and "1e-3" is excluded by the exponent test.
            if (c is '+' or '-' or '−' && i > first && !IsExponentSign(text, i))
            {
                return true;
            }
        }
        // With no operator, the text counts as arithmetic only if it holds a known name, so "abc"
        // and "42abc" do not.
        return HasName(text);
    }

    /// <summary>
    /// A sign right after an E or e that follows a digit or a point is an exponent
    /// sign, as in <c>"1.5E-3"</c>, which is a plain number.
    /// </summary>
    private static bool IsExponentSign(string text, int i)
    {
        // "1.5E-3" at i = 4 has 'E' before it and '5' before that, so its sign is an exponent
        // sign. In "e-1" the sign is at i = 1, so it counts as subtraction.
        return i >= 2
            && text[i - 1] is 'E' or 'e'
            && (char.IsAsciiDigit(text[i - 2]) || text[i - 2] == '.');
    }

    /// <summary>
    /// Does the text name a known function or constant &#8212; so
    /// <c>pi</c> and <c>abs(-2)</c> are arithmetic, while a stray word is not.
    /// </summary>
    private static bool HasName(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (IsAsciiLetter(text[i]))
            {
                int end = i;
                while (end < text.Length && IsAsciiLetter(text[end]))
                {
                    end++;
                }
                ReadOnlySpan<char> word = text.AsSpan(i, end - i);
                // A bare E or e after a number continues it as an exponent,
                // while (e) is Euler's number.
                bool exponent = word.Length == 1
                    && word[0] is 'E' or 'e'
                    && i > 0
                    && (char.IsAsciiDigit(text[i - 1]) || text[i - 1] == '.');
                if (!exponent && IsKnownName(word))
                {
                    return true;
                }
                // The character at end is not a letter, so the loop's own increment skips nothing
                // that could begin a name.
                i = end;
            }
        }
        return false;
    }

    /// <summary>
    /// This list must match the names ParseName evaluates. Otherwise a name it evaluates is never
    /// detected here, or a detected name always fails.
    /// </summary>
    private static bool IsKnownName(ReadOnlySpan<char> word)
    {
        return word.Equals("pi", StringComparison.OrdinalIgnoreCase)
            || word.Equals("e", StringComparison.OrdinalIgnoreCase)
            || word.Equals("sqrt", StringComparison.OrdinalIgnoreCase)
            || word.Equals("abs", StringComparison.OrdinalIgnoreCase)
            || word.Equals("ln", StringComparison.OrdinalIgnoreCase)
            || word.Equals("log", StringComparison.OrdinalIgnoreCase)
            || word.Equals("exp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ASCII only: a typed "π" is neither a name nor an operand and fails the parse.
    /// </summary>
    private static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// Formats an evaluated result for the field's committed text: the invariant
    /// culture (a number never acquires a platform culture's decimal separator),
    /// with up to 15 significant digits.
    /// </summary>
    public static string FormatResult(double value) => value.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The recursive-descent parser over one expression text.</summary>
    private sealed class Parser
    {
        private readonly string _text;
        private readonly OperandParser _operand;
        private int _pos;

        public Parser(string text, OperandParser operand)
        {
            _text = text;
            _operand = operand;
        }

        /// <summary>Whether only whitespace remains.</summary>
        public bool AtEnd
        {
            get
            {
                // Consumes trailing whitespace, so "2+3  " ends cleanly.
                SkipSpace();
                return _pos >= _text.Length;
            }
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
            {
                _pos++;
            }
        }

        private char Peek()
        {
            SkipSpace();
            // '\0' marks the end of input; no operator or atom matches it, so each level stops
            // there.
            return _pos < _text.Length ? _text[_pos] : '\0';
        }

        public bool ParseExpression(int depth, out double value)
        {
            value = 0.0;
            // Only parentheses, function calls and powers raise depth; the 33rd nested "(" is
            // rejected here.
            if (depth > MaxDepth)
            {
                return false;
            }
            if (!ParseTerm(depth, out value))
            {
                return false;
            }
            while (true)
            {
                char op = Peek();
                if (op is not ('+' or '-' or '−'))
                {
                    return true;
                }
                _pos++;
                if (!ParseTerm(depth, out double right))
                {
                    return false;
                }
                // Both '-' and '−' subtract.
                value = op == '+' ? value + right : value - right;
                // 1e308+1e308 overflows to Infinity and fails here instead of carrying on.
                if (!double.IsFinite(value))
                {
                    return false;
                }
            }
        }

        private bool ParseTerm(int depth, out double value)
        {
            if (!ParseUnary(depth, out value))
            {
                return false;
            }
            while (true)
            {
                char op = Peek();
                // "**" is the power operator, not a multiplication.
                bool multiply = op == '×'
                    || (op == '*' && !(_pos + 1 < _text.Length && _text[_pos + 1] == '*'));
                if (!multiply && op is not ('/' or '÷'))
                {
                    return true;
                }
                _pos++;
                if (!ParseUnary(depth, out double right))
                {
                    return false;
                }
                if (multiply)
                {
                    value *= right;
                }
                else
                {
                    // Both +0 and -0 compare equal to 0.0, so any division by zero fails rather
                    // than giving Infinity.
                    if (right == 0.0)
                    {
                        return false;
                    }
                    value /= right;
                }
                if (!double.IsFinite(value))
                {
                    return false;
                }
            }
        }

        private bool ParseUnary(int depth, out double value)
        {
            value = 0.0;
            char sign = Peek();
            if (sign is '+' or '-' or '−')
            {
                _pos++;
                // Only one sign is allowed at this point: "--1" fails, while "2--1" is 2 minus -1
                // = 3, because the first '-' is the binary operator.
                if (Peek() is '+' or '-' or '−')
                {
                    return false;
                }
                // The power is parsed before the sign is applied, so -2^2 = -(2^2) = -4.
                if (!ParsePower(depth, out value))
                {
                    return false;
                }
                if (sign != '+')
                {
                    value = -value;
                }
                return true;
            }
            return ParsePower(depth, out value);
        }

        private bool ParsePower(int depth, out double value)
        {
            if (!ParseAtom(depth, out value))
            {
                return false;
            }
            char op = Peek();
            // "**" is two characters: the first is consumed here, the second with '^' below.
            if (op == '*' && _pos + 1 < _text.Length && _text[_pos + 1] == '*')
            {
                _pos++;
            }
            else if (op != '^')
            {
                return true;
            }
            _pos++;
            // Each power in a chain adds one level, so 2^3^2 nests to the right: 2^9 = 512.
            if (depth + 1 > MaxDepth)
            {
                return false;
            }
            // The exponent may carry its own sign: 2^-1 = 0.5.
            if (!ParseUnary(depth + 1, out double exponent))
            {
                return false;
            }
            // Math.Pow(-8, 1.0/3) is NaN, so (-8)^(1/3) fails here instead of giving -2.
            value = Math.Pow(value, exponent);
            return double.IsFinite(value);
        }

        private bool ParseAtom(int depth, out double value)
        {
            value = 0.0;
            char c = Peek();
            if (c == '(')
            {
                _pos++;
                if (!ParseExpression(depth + 1, out value))
                {
                    return false;
                }
                if (Peek() != ')')
                {
                    return false;
                }
                _pos++;
                return true;
            }
            // A sign never reaches here; ParseUnary takes it first.
            if (c is >= '0' and <= '9' or ',' or '.')
            {
                return ParseNumber(out value);
            }
            return IsAsciiLetter(c) && ParseName(depth, out value);
        }

        private bool ParseNumber(out double value)
        {
            int start = _pos;
            // Commas stay in the literal for the operand parser to judge, so "abs(1,5)" passes
            // "1,5" as one operand and a comma never separates arguments.
            while (_pos < _text.Length && _text[_pos] is >= '0' and <= '9' or ',' or '.')
            {
                _pos++;
            }
            // "2e3" is one literal, 2000. A bare "2e" leaves the 'e' unread, and the parse then
            // fails at AtEnd.
            if (_pos < _text.Length && _text[_pos] is 'E' or 'e')
            {
                int end = _pos + 1;
                // Only ASCII signs extend the exponent; "2e−3" with '−' stops before the sign.
                if (end < _text.Length && _text[end] is '+' or '-')
                {
                    end++;
                }
                // The exponent is taken only when digits follow it.
                if (end < _text.Length && _text[end] is >= '0' and <= '9')
                {
                    while (end < _text.Length && _text[end] is >= '0' and <= '9')
                    {
                        end++;
                    }
                    _pos = end;
                }
            }
            return _operand(_text.Substring(start, _pos - start), out value) && double.IsFinite(value);
        }

        private bool ParseName(int depth, out double value)
        {
            value = 0.0;
            int start = _pos;
            while (_pos < _text.Length && IsAsciiLetter(_text[_pos]))
            {
                _pos++;
            }
            ReadOnlySpan<char> name = _text.AsSpan(start, _pos - start);
            // The constants are bare names: "pi(2)" is malformed.
            if (name.Equals("pi", StringComparison.OrdinalIgnoreCase))
            {
                value = Math.PI;
                // Peek does not consume the '(', so "pi(2)" fails and "pi" alone succeeds.
                return Peek() != '(';
            }
            if (name.Equals("e", StringComparison.OrdinalIgnoreCase))
            {
                value = Math.E;
                return Peek() != '(';
            }
            // A function name with no "(" after it, as in "sqrt 4", fails here.
            if (Peek() != '(')
            {
                return false;
            }
            _pos++;
            // An unknown name such as "foo(1)" still parses its argument and fails only at the
            // final else.
            if (!ParseExpression(depth + 1, out double argument))
            {
                return false;
            }
            if (Peek() != ')')
            {
                return false;
            }
            _pos++;
            if (name.Equals("sqrt", StringComparison.OrdinalIgnoreCase))
            {
                if (argument < 0.0)
                {
                    return false;
                }
                value = Math.Sqrt(argument);
            }
            else if (name.Equals("abs", StringComparison.OrdinalIgnoreCase))
            {
                value = Math.Abs(argument);
            }
            else if (name.Equals("ln", StringComparison.OrdinalIgnoreCase))
            {
                if (argument <= 0.0)
                {
                    return false;
                }
                value = Math.Log(argument);
            }
            else if (name.Equals("log", StringComparison.OrdinalIgnoreCase))
            {
                if (argument <= 0.0)
                {
                    return false;
                }
                value = Math.Log10(argument);
            }
            else if (name.Equals("exp", StringComparison.OrdinalIgnoreCase))
            {
                // exp(710) overflows to Infinity and fails at the finiteness check below.
                value = Math.Exp(argument);
            }
            else
            {
                return false;
            }
            return double.IsFinite(value);
        }
    }
}
