using System.Globalization;
using System.Text;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Reads and writes the math of a Program as one formula for the whole thing.
///
/// The text side is deliberately small and unambiguous:
///
///     number         = 1.5, 1.5 kg, 30 deg, 480 N, 1e3
///     sensor         = altitude            part_temperature(left_leg)
///     variable       = var.name            var{Variable Name}
///     parameter      = param.name          param{Parameter Name}
///     operation arg. = arg.name            arg{Input Name}
///     part           = name                {Part Name}
///     parenthesis    = (expr)
///     operators      = + - * / % ^   comparisons   and or not
///
/// A bare word resolves to an operation argument, variable, parameter or part of that name, in
/// that order, and otherwise to a sensor. var., param., arg. and sensor. reach what a bare word
/// cannot: a name declared twice, or one with spaces or reserved words in it.
/// </summary>
public static class ProgramFormula
{
    public static string SensorName(ProgramSensorKind sensor)
    {
        var raw = sensor.ToString();
        var builder = new StringBuilder(raw.Length + 4);
        for (var i = 0; i < raw.Length; i++)
        {
            // Each capital after the first starts a new underscore-separated word: an enum member
            // AbcDef becomes abc_def, and ABc becomes a_bc.
            if (char.IsUpper(raw[i]) && i > 0) builder.Append('_');
            builder.Append(char.ToLowerInvariant(raw[i]));
        }
        return builder.ToString();
    }

    public static string FunctionName(ProgramExpressionKind kind)
    {
        // The first Functions entry for a kind is its printed name. Kinds with no entry fall back
        // to the lower-cased enum name.
        foreach (var (name, functionKind) in Functions)
            if (functionKind == kind) return name;
        return kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// On success Error is null and ErrorPosition is -1. A unit or type failure also carries -1, so
    /// only a syntax error has a position.
    /// </summary>
    public sealed record ParseResult(
        ProgramExpression? Expression,
        string? Error,
        int ErrorPosition);

    public static ParseResult Parse(
        string text,
        ProgramType? expected,
        IReadOnlyList<ProgramFormulaName> names,
        Func<string> nextId)
    {
        var parser = new Parser(text ?? "", names, nextId);
        try
        {
            var tree = parser.ParseAll();
            // Settle gets the slot's type and the unit literals this parse created. A null result
            // means the tree cannot be made to fit, which is reported with no position because the
            // fault lies in the units rather than at one place in the text.
            var settled = ProgramExpressionEditing.Settle(tree, expected, parser.Pinned);
            return settled is not null
                ? new ParseResult(settled, null, -1)
                : new ParseResult(null, TypeProblem(tree, expected), -1);
        }
        catch (FormatException ex)
        {
            // Position is where the parser stood when it gave up. The name and part errors first
            // move it back to the start of the word at fault.
            return new ParseResult(null, ex.Message, parser.Position);
        }
    }

    public static string Print(ProgramExpression expression, IReadOnlyList<ProgramFormulaName> names)
        => Print(expression, names, PrecedenceOr);

    /// <summary>
    /// With no names to resolve against, variables, parameters, arguments and sensors all print
    /// bare and every part prints in braces. The text is for reading and need not parse back to the
    /// same tree.
    /// </summary>
    public static string Display(ProgramExpression expression)
        => Print(expression, null, PrecedenceOr);

    private static string TypeProblem(ProgramExpression tree, ProgramType? expected)
    {
        // Settling again with no slot type and no pins tells two failures apart: units that clash
        // inside the formula, and a formula that works on its own but gives the wrong kind of
        // value for the slot.
        var fitted = ProgramExpressionEditing.Settle(tree, null, null);
        if (fitted is null)
            return Loc.T("The units in this formula do not fit together.");
        var kind = ProgramExpressionTyping.TypeOf(fitted, 1);
        if (expected is null || kind is null)
            return Loc.T("The units in this formula do not fit together.");
        return Loc.F("This formula gives {0}, but this slot needs {1}.", Describe(kind.Value), Describe(expected.Value));
    }

    private static string Describe(ProgramType type) => type.Kind switch
    {
        ProgramValueKind.Boolean => Loc.T("true or false"),
        ProgramValueKind.Part => Loc.T("a part"),
        _ => ProgramUnitDisplay.DisplayName(type.Unit).ToLowerInvariant()
    };

    // --- Printing -------------------------------------------------------------------------

    private const int PrecedenceOr = 1;
    private const int PrecedenceAnd = 2;
    private const int PrecedenceNot = 3;
    private const int PrecedenceCompare = 4;
    private const int PrecedenceSum = 5;
    private const int PrecedenceProduct = 6;
    private const int PrecedenceUnary = 7;
    private const int PrecedencePower = 8;
    private const int PrecedenceAtom = 9;

    /// <summary>
    /// A negative literal ranks as a unary minus, not an atom, because it prints with a leading
    /// minus. That is what wraps it as the base of a power: Power(-2, 2) prints (-2) ^ 2, since -2
    /// ^ 2 reads back as -(2 ^ 2).
    /// </summary>
    private static int Precedence(ProgramExpression node) => node.Kind switch
    {
        ProgramExpressionKind.Or => PrecedenceOr,
        ProgramExpressionKind.And => PrecedenceAnd,
        ProgramExpressionKind.Not => PrecedenceNot,
        ProgramExpressionKind.Less or ProgramExpressionKind.LessOrEqual
            or ProgramExpressionKind.Equal or ProgramExpressionKind.NotEqual
            or ProgramExpressionKind.GreaterOrEqual or ProgramExpressionKind.Greater => PrecedenceCompare,
        ProgramExpressionKind.Add or ProgramExpressionKind.Subtract => PrecedenceSum,
        ProgramExpressionKind.Multiply or ProgramExpressionKind.Divide or ProgramExpressionKind.Remainder => PrecedenceProduct,
        ProgramExpressionKind.Negate => PrecedenceUnary,
        ProgramExpressionKind.Power => PrecedencePower,
        ProgramExpressionKind.Number when node.Number < 0 => PrecedenceUnary,
        _ => PrecedenceAtom
    };

    /// <summary>
    /// An empty string marks a kind with no infix form, and EmitInfixOrCall relies on it to fall
    /// back to call syntax.
    /// </summary>
    public static string InfixSymbol(ProgramExpressionKind kind) => kind switch
    {
        ProgramExpressionKind.Add => "+",
        ProgramExpressionKind.Subtract => "-",
        ProgramExpressionKind.Multiply => "*",
        ProgramExpressionKind.Divide => "/",
        ProgramExpressionKind.Remainder => "%",
        ProgramExpressionKind.Power => "^",
        ProgramExpressionKind.Less => "<",
        ProgramExpressionKind.LessOrEqual => "<=",
        ProgramExpressionKind.Greater => ">",
        ProgramExpressionKind.GreaterOrEqual => ">=",
        ProgramExpressionKind.Equal => "==",
        ProgramExpressionKind.NotEqual => "!=",
        ProgramExpressionKind.And => "and",
        ProgramExpressionKind.Or => "or",
        _ => ""
    };

    /// <summary>
    /// Order matters twice. ReadUnit takes the first spelling that matches at a word boundary, so a
    /// longer spelling must come before any prefix of it: with "m" ahead of "m/s", "3 m/s" would
    /// read as 3 m and leave "/s". UnitToken prints each unit with its first spelling, so kg/m³,
    /// m/s², °/s and ° are the printed forms.
    /// </summary>
    private static readonly (string Text, ProgramUnit Unit)[] UnitTokens =
    {
        ("kg/m³", ProgramUnit.KilogramsPerCubicMetre), ("kg/m3", ProgramUnit.KilogramsPerCubicMetre),
        ("m/s²", ProgramUnit.MetresPerSecondSquared), ("m/s2", ProgramUnit.MetresPerSecondSquared), ("m/s^2", ProgramUnit.MetresPerSecondSquared),
        ("°/s", ProgramUnit.RadiansPerSecond), ("deg/s", ProgramUnit.RadiansPerSecond),
        ("m/s", ProgramUnit.MetresPerSecond),
        ("°", ProgramUnit.Radians), ("deg", ProgramUnit.Radians),
        ("kg", ProgramUnit.Kilograms), ("Pa", ProgramUnit.Pascals),
        ("m", ProgramUnit.Metres), ("s", ProgramUnit.Seconds),
        ("N", ProgramUnit.Newtons)
    };

    /// <summary>
    /// A word is looked up here only when ( follows it, so a variable named abs still reads as a
    /// variable.
    /// </summary>
    private static readonly (string Name, ProgramExpressionKind Kind)[] Functions =
    {
        ("abs", ProgramExpressionKind.Absolute), ("sign", ProgramExpressionKind.Sign),
        ("sqrt", ProgramExpressionKind.SquareRoot), ("ln", ProgramExpressionKind.NaturalLog), ("exp", ProgramExpressionKind.Exponential),
        ("sin", ProgramExpressionKind.Sine), ("cos", ProgramExpressionKind.Cosine), ("tan", ProgramExpressionKind.Tangent),
        ("asin", ProgramExpressionKind.ArcSine), ("acos", ProgramExpressionKind.ArcCosine), ("atan", ProgramExpressionKind.ArcTangent), ("atan2", ProgramExpressionKind.ArcTangent2),
        ("floor", ProgramExpressionKind.Floor), ("ceil", ProgramExpressionKind.Ceiling), ("round", ProgramExpressionKind.Round),
        ("min", ProgramExpressionKind.Minimum), ("max", ProgramExpressionKind.Maximum), ("clamp", ProgramExpressionKind.Clamp),
        ("pow", ProgramExpressionKind.Power),
        ("wrap", ProgramExpressionKind.WrapAngle),
        ("if", ProgramExpressionKind.Select),
        ("number", ProgramExpressionKind.AsNumber), ("as", ProgramExpressionKind.AsUnit), ("random", ProgramExpressionKind.Random),
        ("randint", ProgramExpressionKind.RandomInteger)
    };

    /// <summary>
    /// The words the parser reads as something other than a name: the booleans, the operators
    /// written as words, and the qualifiers. A label that is also one of these cannot be
    /// referred to by its bare name, so printing quotes it rather than writing a sentence that
    /// reads back as something else.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "and", "or", "not", "true", "false", "var", "param", "arg", "sensor",
    };

    public static string Print(
        ProgramExpression expression,
        IReadOnlyList<ProgramFormulaName> names,
        List<Span>? spans)
    {
        // Building the string and recording where each part landed is one walk, because the two
        // must agree on the output exactly.
        var output = new StringBuilder();
        // An empty path turns on path tracking at the root, whose span has the path []. Spans are
        // recorded only when both a path and a span list are present.
        Emit(output, expression, names, PrecedenceOr, [], spans);
        return output.ToString();
    }

    private static string Print(ProgramExpression node, IReadOnlyList<ProgramFormulaName> names, int context)
    {
        var output = new StringBuilder();
        Emit(output, node, names, context, null, null);
        return output.ToString();
    }

    private static void Emit(
        StringBuilder output,
        ProgramExpression node,
        IReadOnlyList<ProgramFormulaName> names,
        int context,
        List<int>? path,
        List<Span>? spans)
    {
        // A node is wrapped only when it binds more loosely than its context. Equal precedence
        // stays bare, and callers raise the context by one on the side where equal precedence
        // would change the meaning.
        var parenthesised = Precedence(node) < context;
        if (parenthesised) output.Append('(');
        // This is taken after the opening parenthesis, so the span starts at the node's own first
        // character.
        var contentStart = output.Length;
        EmitBare(output, node, names, path, spans);
        // The recorded span is the node's own text, without the parentheses it was wrapped in:
        // those belong to the context it was written in.
        if (spans is not null && path is not null)
            spans.Add(new Span(path.ToArray(), contentStart, output.Length - contentStart));
        if (parenthesised) output.Append(')');
    }

    private static void EmitChild(
        StringBuilder output,
        ProgramExpression node,
        int index,
        IReadOnlyList<ProgramFormulaName> names,
        int context,
        List<int>? path,
        List<Span>? spans)
    {
        // One path list is shared by the whole walk, and each child pushes its index and pops it
        // again, so pushes and pops must stay balanced. Span copies the path with ToArray, so
        // later pops never change a recorded path.
        path?.Add(index);
        Emit(output, node.Operands[index], names, context, path, spans);
        path?.RemoveAt(path.Count - 1);
    }

    private static void EmitBare(
        StringBuilder output,
        ProgramExpression node,
        IReadOnlyList<ProgramFormulaName> names,
        List<int>? path,
        List<Span>? spans)
    {
        switch (node.Kind)
        {
            case ProgramExpressionKind.Number:
                output.Append(FormatNumber(node.Number, node.Type.Unit));
                return;
            case ProgramExpressionKind.Boolean:
                output.Append(node.Boolean ? "true" : "false");
                return;
            case ProgramExpressionKind.Sensor:
                // Part and selection sensors print with their argument inline: part_temperature(left_leg).
                if (ProgramSensorTypes.IsPartSensor(node.Sensor) || ProgramSensorTypes.HasSelection(node.Sensor))
                    output.Append(SensorName(node.Sensor)).Append('(').Append(PartToken(node.Name ?? "")).Append(')');
                else
                    output.Append(QualifiedIfNeeded("sensor", SensorName(node.Sensor), node.Kind, names));
                return;
            case ProgramExpressionKind.PartReference:
                // A part prints bare only when the bare word resolves to a part. A part sharing
                // its name with an argument, variable or parameter, or printed with no names at
                // all, goes in braces.
                output.Append(names is not null && IsBareName(node.Name ?? "") && Resolve(node.Name, names)?.Kind == ProgramExpressionKind.PartReference
                    ? node.Name : "{" + node.Name + "}");
                return;
            case ProgramExpressionKind.Variable:
                output.Append(QualifiedIfNeeded("var", node.Name ?? "", node.Kind, names));
                return;
            case ProgramExpressionKind.Parameter:
                output.Append(QualifiedIfNeeded("param", node.Name ?? "", node.Kind, names));
                return;
            case ProgramExpressionKind.OperationArgument:
                output.Append(QualifiedIfNeeded("arg", node.Name ?? "", node.Kind, names));
                return;
            case ProgramExpressionKind.Negate:
            {
                output.Append('-');
                // A minus straight before a digit reads back as a negative literal, so a negated
                // number keeps its own parentheses.
                if (node.Operands[0].Kind == ProgramExpressionKind.Number && node.Operands[0].Number >= 0)
                {
                    output.Append('(');
                    EmitChild(output, node, 0, names, PrecedenceOr, path, spans);
                    output.Append(')');
                }
                else
                {
                    // At unary level a power stays bare, as in -x ^ 2, which the parser reads as
                    // -(x ^ 2). A sum becomes -(a + b).
                    EmitChild(output, node, 0, names, PrecedenceUnary, path, spans);
                }
                return;
            }
            case ProgramExpressionKind.Not:
                // The space keeps not apart from a following name. The operand is written at Not's
                // own level, so not (a and b) keeps its parentheses while not not x needs none.
                output.Append("not ");
                EmitChild(output, node, 0, names, PrecedenceNot, path, spans);
                return;
            case ProgramExpressionKind.AsUnit:
                // AsNumber never reaches this case; it prints under its Functions name as
                // number(x), the form the parser stores as(x, number) in.
                output.Append("as(");
                EmitChild(output, node, 0, names, PrecedenceOr, path, spans);
                output.Append(", ").Append(CastUnitToken(node.Type.Unit)).Append(')');
                return;
            default:
                EmitInfixOrCall(output, node, names, path, spans);
                return;
        }
    }

    private static void EmitInfixOrCall(
        StringBuilder output,
        ProgramExpression node,
        IReadOnlyList<ProgramFormulaName> names,
        List<int>? path,
        List<Span>? spans)
    {
        var symbol = InfixSymbol(node.Kind);
        // Only an infix kind with exactly two operands prints as an operator. Anything else uses
        // call syntax.
        if (symbol.Length > 0 && node.Operands.Count == 2)
        {
            var own = Precedence(node);
            // Power is the one operator that is right-associative; comparisons do not nest at
            // all. Both put their own level on the side that must be parenthesised, so a - b - c
            // stays a - b - c and a < b == c stays an error rather than getting a meaning.
            var rightAssociative = node.Kind == ProgramExpressionKind.Power;
            var nonAssociative = own == PrecedenceCompare;
            // Worked example: Power(Power(a, b), c) gets context 9 on the left and prints (a ^ b)
            // ^ c, while Power(a, Power(b, c)) gets 8 on the right and prints a ^ b ^ c. A
            // comparison gives both sides 5, so a comparison inside another is always
            // parenthesised.
            EmitChild(output, node, 0, names, rightAssociative || nonAssociative ? own + 1 : own, path, spans);
            output.Append(' ').Append(symbol).Append(' ');
            // The right side has to parenthesise anything that would be read differently on its
            // own: a - (b - c) is not a - b - c, and a / (2 * s) is not a / 2 * s.
            EmitChild(output, node, 1, names, rightAssociative ? own : own + 1, path, spans);
            return;
        }

        output.Append(FunctionName(node.Kind)).Append('(');
        for (var index = 0; index < node.Operands.Count; index++)
        {
            if (index > 0) output.Append(", ");
            EmitChild(output, node, index, names, PrecedenceOr, path, spans);
        }
        output.Append(')');
    }

    /// <summary>
    /// A number in short text when that parses back to the same stored value, and in round-trip
    /// form otherwise, followed by its unit.
    /// </summary>
    private static string FormatNumber(double stored, ProgramUnit unit)
    {
        var display = ProgramUnitDisplay.ToDisplay(stored, unit);
        // This gives up to twelve decimals and never an exponent. A value as small as 1e-15 prints
        // as 0, fails the checks below and falls back to 1E-15, which ParseNumber reads back.
        var number = display.ToString("0.############", CultureInfo.InvariantCulture);
        // Both checks are needed. The text must give back the display value, and converting that
        // back must give exactly the stored value, or each print and read would shift the number.
        if (double.Parse(number, CultureInfo.InvariantCulture) != display
            || ProgramUnitDisplay.FromDisplay(double.Parse(number, CultureInfo.InvariantCulture), unit) != stored)
            number = display.ToString("R", CultureInfo.InvariantCulture);
        var token = UnitToken(unit);
        // A unitless number carries no unit token at all; printing none is what makes the
        // formula read back as the same formula.
        if (token.Length == 0)
            return number;
        // Degree spellings sit directly against the number, as in 30°, and every other unit
        // follows a space, as in 1.5 kg. ReadUnit accepts either.
        return token is "°" or "°/s" ? number + token : number + " " + token;
    }

    /// <summary>
    /// The destination token of as(x, unit).
    /// </summary>
    private static string CastUnitToken(ProgramUnit unit) => unit switch
    {
        ProgramUnit.Scalar => "number",
        ProgramUnit.Fraction => "fraction",
        _ => UnitToken(unit)
    };

    /// <summary>
    /// The first spelling listed for a unit wins. Units with no entry, Scalar and Fraction among
    /// them, give an empty token.
    /// </summary>
    private static string UnitToken(ProgramUnit unit)
    {
        foreach (var (text, token) in UnitTokens)
            if (token == unit) return text;
        return "";
    }

    private static string QualifiedIfNeeded(
        string prefix, string name, ProgramExpressionKind kind, IReadOnlyList<ProgramFormulaName> names)
    {
        // Unqualified where there is no list of names to resolve against at all, or where the
        // bare name already means this.
        if (names is null) return name;
        if (IsBareName(name))
        {
            var resolved = Resolve(name, names);
            // A name prints bare only when the word reads back as this same kind and name.
            // Example: with an operation argument named speed, a variable speed prints var.speed,
            // and a variable named Max Thrust prints var{Max Thrust}.
            if (resolved?.Kind == kind
                && (kind != ProgramExpressionKind.Sensor || SensorName(resolved.Sensor) == name)
                && (kind == ProgramExpressionKind.Sensor || resolved.Name == name))
                return name;
        }

        // A name a bare word could not say relies on the braces; the dotted form is for a bare
        // name that resolves to something else.
        return IsBareName(name) ? prefix + "." + name : prefix + "{" + name + "}";
    }

    private static string PartToken(string name) =>
        IsBareName(name) ? name : "{" + name + "}";

    private static bool IsBareName(string name)
    {
        // A bare name is an ASCII identifier that is not a keyword. An empty name is never bare
        // and so prints in braces.
        if (name.Length == 0 || Keywords.Contains(name)) return false;
        if (!char.IsAsciiLetter(name[0]) && name[0] != '_') return false;
        for (var i = 1; i < name.Length; i++)
            if (!char.IsAsciiLetterOrDigit(name[i]) && name[i] != '_') return false;
        return true;
    }

    /// <summary>
    /// What a bare word means, for printing — the same order the parser resolves one in, so
    /// that reading a formula back gives the same meaning rather than merely one that resembles
    /// it.
    /// </summary>
    private static ProgramExpression? Resolve(string name, IReadOnlyList<ProgramFormulaName> names)
    {
        // Arguments shadow variables, variables shadow parameters, parameters shadow parts, and
        // any of them shadows a sensor. Within one kind, the first entry in names with that name
        // wins. A sensor hidden this way prints as sensor.name.
        foreach (var kind in new[]
                 {
                     ProgramExpressionKind.OperationArgument, ProgramExpressionKind.Variable,
                     ProgramExpressionKind.Parameter, ProgramExpressionKind.PartReference
                 })
            foreach (var candidate in names)
                if (candidate.Kind == kind && candidate.Name == name)
                    return ProgramExpression.Named("resolve", kind, name, candidate.Type);

        // Part sensors are skipped because they only exist with an argument, written name(part).
        foreach (ProgramSensorKind sensor in Enum.GetValues<ProgramSensorKind>())
            if (!ProgramSensorTypes.IsPartSensor(sensor) && SensorName(sensor) == name)
                return ProgramExpression.SensorValue("resolve", sensor, null);

        return null;
    }

    // --- Parsing --------------------------------------------------------------------------

    /// <summary>
    /// Where one part of the printed text came from: the path of child indices down to that node
    /// and the half-open character range it occupies in the line. Parentheses the printer added
    /// are not part of anyone's range, so selecting a node never swallows the ones around it.
    /// </summary>
    public readonly record struct Span(int[] Path, int Start, int Length);

    private sealed class Parser(string text, IReadOnlyList<ProgramFormulaName> names, Func<string> nextId)
    {
        private readonly string _text = text;
        private readonly IReadOnlyList<ProgramFormulaName> _names = names;
        private readonly Func<string> _nextId = nextId;
        private int _depth;

        /// <summary>The unit literals this parse created.</summary>
        public HashSet<ProgramExpression> Pinned { get; } = new();

        public int Position { get; private set; }

        public ProgramExpression ParseAll()
        {
            SkipSpace();
            // Empty or all-space text stops here, before the grammar would report the formula as
            // ending too early.
            if (Position >= _text.Length) throw new FormatException(Loc.T("Type a formula."));
            var tree = ParseOr();
            SkipSpace();
            if (Position < _text.Length)
                throw new FormatException(Loc.F("Unexpected \"{0}\".", _text[Position]));
            return tree;
        }

        // --- Grammar, lowest precedence first ---

        private ProgramExpression ParseOr()
        {
            var left = ParseAnd();
            // || and && read as or and and, but printing always writes the words.
            while (TakeWord("or") || Take("||"))
                left = Apply(ProgramExpressionKind.Or, left, ParseAnd());
            return left;
        }

        private ProgramExpression ParseAnd()
        {
            var left = ParseNot();
            while (TakeWord("and") || Take("&&"))
                left = Apply(ProgramExpressionKind.And, left, ParseNot());
            return left;
        }

        private ProgramExpression ParseNot()
        {
            // ! counts as not only when it does not start !=. Peek has already skipped the spaces,
            // so PeekAt looks at the character right after it.
            if (TakeWord("not") || (Peek('!') && !PeekAt(1, '=') && Take("!")))
                return Nested(() => Apply(ProgramExpressionKind.Not, ParseNot()));
            return ParseCompare();
        }

        private ProgramExpression ParseCompare()
        {
            var left = ParseSum();
            // Two-character operators are tried before their one-character prefixes, because Take
            // has no word or token boundary: <= must not read as < followed by =. A single = also
            // means equality, and ≤ ≥ ≠ are accepted, while printing writes the ASCII forms.
            var op = Take("<=") || Take("≤") ? ProgramExpressionKind.LessOrEqual
                : Take(">=") || Take("≥") ? ProgramExpressionKind.GreaterOrEqual
                : Take("==") ? ProgramExpressionKind.Equal
                : Take("!=") || Take("≠") ? ProgramExpressionKind.NotEqual
                : Take("<") ? ProgramExpressionKind.Less
                : Take(">") ? ProgramExpressionKind.Greater
                : Take("=") ? ProgramExpressionKind.Equal
                : (ProgramExpressionKind?)null;
            if (op is null) return left;

            var right = ParseSum();
            SkipSpace();
            // Comparisons do not chain: a < b == c is an error rather than a guess.
            if (Position < _text.Length && "<>=≤≥≠".Contains(_text[Position]))
                throw new FormatException(Loc.T("Use and/or to combine comparisons."));
            return Apply(op.Value, left, right);
        }

        private ProgramExpression ParseSum()
        {
            var left = ParseProduct();
            while (true)
            {
                // A minus met here is always binary: a - 2 and a -2 both subtract, because
                // ParseUnary only sees a minus at the start of an operand. The Unicode minus sign
                // reads the same.
                if (Take("+"))
                    left = Apply(ProgramExpressionKind.Add, left, ParseProduct());
                else if (Take("-") || Take("−"))
                    left = Apply(ProgramExpressionKind.Subtract, left, ParseProduct());
                else
                    return left;
            }
        }

        private ProgramExpression ParseProduct()
        {
            var left = ParseUnary();
            while (true)
            {
                if (Take("*") || Take("×")) left = Apply(ProgramExpressionKind.Multiply, left, ParseUnary());
                else if (Take("/") || Take("÷")) left = Apply(ProgramExpressionKind.Divide, left, ParseUnary());
                else if (Take("%")) left = Apply(ProgramExpressionKind.Remainder, left, ParseUnary());
                else return left;
            }
        }

        private ProgramExpression ParseUnary()
        {
            // A minus followed by a number — -1, - 2.5 — is the literal itself, with its own unit
            // after it: -15 deg. A minus with anything else after it stays a negation: -x.
            if (Take("-") || Take("−"))
            {
                SkipSpace();
                // A minus before a digit or a point takes the literal with it, so -2, - 2.5 and
                // -.5 each become one negative constant.
                if (Position < _text.Length && (char.IsAsciiDigit(_text[Position]) || _text[Position] == '.'))
                {
                    var literal = ParseNumber();
                    // A power after the literal binds tighter than the minus: -2^2 is -(2^2).
                    if (Peek('^'))
                        return Nested(() => Apply(ProgramExpressionKind.Negate, ParsePowerTail(literal)));
                    // The negated literal keeps the ID already drawn for the positive one, which
                    // is then dropped. Pinned has to hold the node that ends up in the tree, so
                    // the pin moves across to the replacement.
                    var negated = ProgramExpression.Constant(
                        literal.Id, unchecked(-literal.Number), literal.Type.Unit);
                    if (Pinned.Remove(literal))
                        Pinned.Add(negated);
                    return negated;
                }
                return Nested(() => Apply(ProgramExpressionKind.Negate, ParseUnary()));
            }

            if (Take("+")) return Nested(ParseUnary);

            return ParsePowerTail(ParseAtom());
        }

        /// <summary>
        /// Worked example: 2 ^ 3 ^ 2 reads as 2 ^ (3 ^ 2), because the exponent is parsed by
        /// ParseUnary, which comes back here. Each exponent goes through Nested, so a long chain
        /// counts against the depth limit.
        /// </summary>
        private ProgramExpression ParsePowerTail(ProgramExpression atom)
        {
            // Right-associative, and the exponent is itself a unary expression so that
            // x ^ -2 reads the way it is spelled.
            return Take("^")
                ? Apply(ProgramExpressionKind.Power, atom, Nested(ParseUnary))
                : atom;
        }

        private ProgramExpression ParseAtom()
        {
            SkipSpace();
            if (Position >= _text.Length) throw new FormatException(Loc.T("The formula ends too early."));
            var c = _text[Position];

            if (c == '(')
            {
                Position++;
                // Parentheses leave no node in the tree; they only group and count one level of
                // nesting.
                var tree = Nested(ParseOr);
                Expect(')');
                return tree;
            }

            // A leading point starts a number, so .5 reads as 0.5.
            if (char.IsAsciiDigit(c) || c == '.') return ParseNumber();

            if (c == '{')
                return ParseBracedPart();

            // The start is kept so that name errors point at the beginning of the word rather than
            // past it.
            var start = Position;
            var word = ReadWord();
            if (word.Length == 0) throw new FormatException(Loc.F("Unexpected \"{0}\".", c));

            if (word is "true") return ProgramExpression.Flag(_nextId(), true);
            if (word is "false") return ProgramExpression.Flag(_nextId(), false);

            // A qualifier counts as one only when a dot or brace follows it, and spaces may come
            // between because Peek skips them.
            if (word is "var" or "param" or "arg" or "sensor" && (Peek('.') || Peek('{')))
                return ParseQualified(word, start);

            SkipSpace();
            // A word followed by ( is a call or a part or selection sensor, never a name, and an
            // unknown word here is reported as a missing function.
            if (Peek('('))
            {
                // Part and selection sensors take an argument: part_temperature(left_leg).
                foreach (ProgramSensorKind sensor in Enum.GetValues<ProgramSensorKind>())
                {
                    if ((ProgramSensorTypes.IsPartSensor(sensor) || ProgramSensorTypes.HasSelection(sensor))
                        && ProgramFormula.SensorName(sensor) == word)
                        return ParsePartSensor(sensor, start);
                }
                foreach (var (name, kind) in Functions)
                {
                    if (name != word) continue;
                    return ParseCall(kind);
                }

                Position = start;
                throw new FormatException(Loc.F("There is no function called \"{0}\".", word));
            }

            // The printer resolves bare words with this same method, so a printed bare word reads
            // back as what it was printed from.
            var resolved = Resolve(word, _names);
            if (resolved is null)
            {
                Position = start;
                throw new FormatException(Loc.F("\"{0}\" is not a sensor, variable, parameter or part.", word));
            }
            return Rename(resolved);
        }

        /// <summary>
        /// var.name / param.name / arg.name / sensor.name, or the same qualifier followed by a
        /// name in braces, which may hold spaces.
        /// </summary>
        private ProgramExpression ParseQualified(string prefix, int start)
        {
            string name;
            if (Take("."))
                name = ReadWord();
            else
            {
                // Peek left Position on the brace itself, and this steps over it. The braced name
                // is everything up to the next }, spaces included.
                Position++;
                var close = _text.IndexOf('}', Position);
                if (close < 0) throw new FormatException(Loc.T("A name in { } is missing its }."));
                name = _text[Position..close];
                Position = close + 1;
            }

            ProgramExpression? resolved = null;
            if (prefix == "sensor")
            {
                foreach (ProgramSensorKind sensor in Enum.GetValues<ProgramSensorKind>())
                    if (!ProgramSensorTypes.IsPartSensor(sensor) && ProgramFormula.SensorName(sensor) == name)
                        resolved = ProgramExpression.SensorValue("resolve", sensor, null);
            }
            else
            {
                var kind = prefix switch
                {
                    "var" => ProgramExpressionKind.Variable,
                    "param" => ProgramExpressionKind.Parameter,
                    _ => ProgramExpressionKind.OperationArgument
                };
                foreach (var candidate in _names)
                    if (candidate.Kind == kind && candidate.Name == name)
                        resolved = ProgramExpression.Named("resolve", kind, name, candidate.Type);
            }

            if (resolved is null)
            {
                Position = start;
                throw new FormatException(Loc.F("There is no {0} called \"{1}\".", prefix, name));
            }
            return Rename(resolved);
        }

        /// <summary>
        /// {Probe} — a part, named in braces.
        /// </summary>
        private ProgramExpression ParseBracedPart()
        {
            var start = Position;
            Position++;
            var close = _text.IndexOf('}', Position);
            if (close < 0) throw new FormatException(Loc.T("A name in { } is missing its }."));
            var name = _text[Position..close];
            Position = close + 1;

            foreach (var candidate in _names)
                if (candidate.Kind == ProgramExpressionKind.PartReference && candidate.Name == name)
                    return ProgramExpression.PartRef(_nextId(), name);

            Position = start;
            throw new FormatException(Loc.F("There is no part called \"{0}\".", name));
        }

        private ProgramExpression ParsePartSensor(ProgramSensorKind sensor, int start)
        {
            Expect('(');

            SkipSpace();
            string part;
            if (Take("{"))
            {
                var close = _text.IndexOf('}', Position);
                if (close < 0) throw new FormatException(Loc.T("A name in { } is missing its }."));
                part = _text[Position..close];
                Position = close + 1;
            }
            else
            {
                part = ReadWord();
            }

            Expect(')');

            // Selection sensors take a selection, not a part.
            if (ProgramSensorTypes.HasSelection(sensor))
            {
                // A selection is checked by the sensor's own rule, not against names.
                if (!ProgramSensorTypes.IsValidSelection(sensor, part))
                    throw new FormatException(Loc.F("{0} needs a valid selection.", ProgramFormula.SensorName(sensor)));
                return ProgramExpression.SensorValue(_nextId(), sensor, part);
            }

            var exists = false;
            var anyPart = false;
            foreach (var candidate in _names)
            {
                if (candidate.Kind != ProgramExpressionKind.PartReference) continue;
                anyPart = true;
                if (candidate.Name == part) exists = true;
            }

            // This rejects an empty argument, or one matching no part in names exactly, which
            // includes a names list with no parts at all.
            if (part.Length == 0 || (anyPart && !exists) || !anyPart)
            {
                Position = start;
                throw new FormatException(part.Length == 0
                    ? Loc.F("{0}( ) needs a part, like {0}(left_leg).", ProgramFormula.SensorName(sensor))
                    : Loc.F("There is no part called \"{0}\".", part));
            }

            return ProgramExpression.PartSensorValue(_nextId(), sensor, part);
        }

        /// <summary>
        /// A name refers to a declaration rather than owning one; each occurrence gets a fresh
        /// ID of its own, so two references to the same name never share one.
        /// </summary>
        private ProgramExpression Rename(ProgramExpression resolved)
            => new(_nextId(), resolved.Kind, resolved.Type, 0, false, resolved.Name, resolved.Sensor, null);

        private ProgramExpression ParseCall(ProgramExpressionKind kind)
        {
            Expect('(');
            var operands = new List<ProgramExpression>();
            ProgramUnit? castUnit = null;

            SkipSpace();
            if (!Peek(')'))
            {
                do
                {
                    // as( value, unit ) takes the unit as a second argument. Reading it the same
                    // way as every other argument would spend a unit token as a line of algebra.
                    if (kind == ProgramExpressionKind.AsUnit && operands.Count == 1)
                    {
                        // fraction and number are tried as whole words before unit spellings; here
                        // number names the unitless destination, not the function.
                        if (TakeWord("fraction")) castUnit = ProgramUnit.Fraction;
                        else if (TakeWord("number")) castUnit = ProgramUnit.Scalar;
                        else if (ReadUnit() is { } unit) castUnit = unit;
                        else throw new FormatException(Loc.T("as( ) needs a unit, like as(x, m/s)."));
                    }
                    else
                    {
                        operands.Add(Nested(ParseOr));
                    }
                }
                while (Take(","));
            }
            Expect(')');

            // The unit of as( ) is kept apart and not counted, so as(x, m/s) has one operand. An
            // empty call such as abs() has none.
            var expected = ProgramExpressionTyping.OperandCount(kind);
            if (operands.Count != expected)
                throw new FormatException(Loc.P(
                    expected, "{1}( ) takes {0} input.", "{1}( ) takes {0} inputs.",
                    ProgramFormula.FunctionName(kind)));

            // as(x, number) names the same destination as number(x) and is stored in that form.
            if (kind == ProgramExpressionKind.AsUnit)
                return castUnit is null
                    ? throw new FormatException(Loc.T("as( ) needs a unit, like as(x, m/s)."))
                    : castUnit == ProgramUnit.Scalar
                        ? ProgramExpression.Apply(_nextId(), ProgramExpressionKind.AsNumber,
                            ProgramType.Number(ProgramUnit.Scalar), operands[0])
                        : ProgramExpression.Apply(_nextId(), kind, ProgramType.Number(castUnit.Value), operands[0]);
            // Apply gives the new node its first operand's type, or a unitless number when it has
            // no operands.
            return Apply(kind, operands.ToArray());
        }

        // --- Numbers, and the units they may carry ---

        private ProgramExpression ParseNumber()
        {
            SkipSpace();
            var start = Position;
            // Digits and points are gathered loosely, so a token such as 1.2.3 fails TryParse
            // below and is reported at its start.
            while (Position < _text.Length && (char.IsAsciiDigit(_text[Position]) || _text[Position] == '.'))
                Position++;

            // An exponent is only taken when digits follow it: 1e3, 2.5E-4.
            if (Position + 1 < _text.Length && _text[Position] is 'e' or 'E'
                && (char.IsAsciiDigit(_text[Position + 1])
                    || (_text[Position + 1] is '+' or '-' && Position + 2 < _text.Length && char.IsAsciiDigit(_text[Position + 2]))))
            {
                Position += 2;
                while (Position < _text.Length && char.IsAsciiDigit(_text[Position]))
                    Position++;
            }

            var token = _text[start..Position];
            // The finiteness check rejects text like 1e999, which parses to infinity rather than
            // failing.
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed))
            {
                Position = start;
                throw new FormatException(Loc.T("That number is not valid."));
            }

            var unit = ReadUnit();
            // What was typed is a display value, and FromDisplay turns it into the value stored
            // for that unit. A number with no unit is Scalar.
            var stored = ProgramUnitDisplay.FromDisplay(parsed, unit ?? ProgramUnit.Scalar);
            var node = ProgramExpression.Constant(_nextId(), stored, unit ?? ProgramUnit.Scalar);
            if (unit is not null)
                Pinned.Add(node);
            return node;
        }

        /// <summary>
        /// Reads a unit written straight after a number: 1.5kg, 30deg, 480N. The longer
        /// spellings come first, and a unit is only taken when it is not the start of a name,
        /// so 2kgext is not read as 2kg followed by ext.
        /// </summary>
        private ProgramUnit? ReadUnit()
        {
            // The start is taken before spaces are skipped, so when nothing matches even the space
            // is given back.
            var start = Position;
            SkipSpace();
            foreach (var (text, unit) in UnitTokens)
            {
                if (string.CompareOrdinal(_text, Position, text, 0, text.Length) != 0) continue;
                var following = Position + text.Length;
                if (following < _text.Length && (char.IsAsciiLetterOrDigit(_text[following]) || _text[following] == '_')) continue;
                Position = following;
                return unit;
            }
            Position = start;
            return null;
        }

        // --- The small parts ---

        private ProgramExpression Apply(ProgramExpressionKind kind, params ProgramExpression[] operands) =>
            ProgramExpression.Apply(
                _nextId(), kind, operands.Length > 0 ? operands[0].Type : ProgramType.Number(ProgramUnit.Scalar), operands);

        /// <summary>
        /// The one place the nesting limit is enforced no matter which method the nest started
        /// in: parentheses, prefixes and call arguments all get here.
        /// </summary>
        private ProgramExpression Nested(Func<ProgramExpression> parse)
        {
            // This throws on entering a 33rd level, and the finally keeps the counter right even
            // when a nested parse throws.
            if (++_depth > 32)
                throw new FormatException(Loc.F("Formulas can nest at most {0} levels.", 32));
            try { return parse(); }
            finally { _depth--; }
        }

        private string ReadWord()
        {
            SkipSpace();
            var start = Position;
            while (Position < _text.Length && (char.IsAsciiLetterOrDigit(_text[Position]) || _text[Position] == '_'))
                Position++;
            return _text[start..Position];
        }

        private bool TakeWord(string word)
        {
            SkipSpace();
            if (string.CompareOrdinal(_text, Position, word, 0, word.Length) != 0) return false;
            var after = Position + word.Length;
            // The boundary check keeps order from reading as or followed by der, and notable from
            // reading as not.
            if (after < _text.Length && (char.IsAsciiLetterOrDigit(_text[after]) || _text[after] == '_')) return false;
            Position = after;
            return true;
        }

        private bool Take(string token)
        {
            SkipSpace();
            // There is no boundary check here, so callers must try longer tokens first.
            if (string.CompareOrdinal(_text, Position, token, 0, token.Length) != 0) return false;
            Position += token.Length;
            return true;
        }

        private bool Peek(char c)
        {
            // Peek skips spaces, so it moves Position even when it returns false.
            SkipSpace();
            return Position < _text.Length && _text[Position] == c;
        }

        private bool PeekAt(int offset, char c) =>
            Position + offset < _text.Length && _text[Position + offset] == c;

        private void Expect(char c)
        {
            if (!Take(c.ToString()))
                throw new FormatException(Position >= _text.Length
                    ? Loc.F("The formula is missing a \"{0}\".", c)
                    : Loc.F("Expected \"{0}\" here.", c));
        }

        private void SkipSpace()
        {
            while (Position < _text.Length && char.IsWhiteSpace(_text[Position])) Position++;
        }
    }
}
