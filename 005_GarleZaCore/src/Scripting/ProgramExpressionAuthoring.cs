/*
 * Decides which expression kinds take one operand, converts a number expression between units, and
 * lists every operator signature that can yield a value of a given type. ConvertTo always routes
 * through plain scalar: a value with a unit is first wrapped in AsNumber, then in AsUnit to reach
 * the target unit. Operators builds its list in stages. Select is offered for every type, Part
 * stops there, and Boolean gets logic plus same-unit comparisons. Other outputs get arithmetic
 * whose input units combine, via ProgramUnitAlgebra, into the output unit.
 */
namespace GarleZa.Core.Scripting;

/// <summary>
/// Compiled operator kinds supported by an output type.
/// </summary>
public static class ProgramExpressionAuthoring
{
    /// <summary>
    /// Select, Clamp, Power, ArcTangent2 and every two-operand kind fall outside this pattern and
    /// so give false.
    /// </summary>
    public static bool IsUnary(ProgramExpressionKind kind) => kind is
        ProgramExpressionKind.Negate or ProgramExpressionKind.Absolute or
        ProgramExpressionKind.SquareRoot or ProgramExpressionKind.Sine or
        ProgramExpressionKind.Cosine or ProgramExpressionKind.Tangent or
        ProgramExpressionKind.ArcSine or ProgramExpressionKind.ArcCosine or
        ProgramExpressionKind.ArcTangent or ProgramExpressionKind.Floor or
        ProgramExpressionKind.Ceiling or ProgramExpressionKind.Round or
        ProgramExpressionKind.Not or ProgramExpressionKind.AsNumber or
        ProgramExpressionKind.AsUnit or ProgramExpressionKind.NaturalLog or
        ProgramExpressionKind.Exponential or ProgramExpressionKind.Sign or
        ProgramExpressionKind.WrapAngle;

    /// <summary>
    /// Equal types return the value unchanged; if either type is not a number, null is returned.
    /// Otherwise each wrapping node consumes one nextId call. Metres to Seconds builds
    /// AsNumber(scalar) then AsUnit(Seconds), using two ids. Metres to scalar needs only AsNumber
    /// and scalar to Metres only AsUnit, one id each.
    /// </summary>
    public static ProgramExpression? ConvertTo(
        ProgramExpression value, ProgramType expected, Func<string> nextId
    )
    {
        if (value.Type == expected) return value;
        if (value.Type.Kind != ProgramValueKind.Number || expected.Kind != ProgramValueKind.Number) return null;
        var scalar = ProgramType.Number(ProgramUnit.Scalar);
        ProgramExpression number = value.Type == scalar ? value :
            ProgramExpression.Apply(nextId(), ProgramExpressionKind.AsNumber, scalar, value);
        return expected == scalar ? number :
            ProgramExpression.Apply(nextId(), ProgramExpressionKind.AsUnit, expected, number);
    }

    /// <summary>
    /// One signature: the kind, the type it produces, and its operand types in order.
    /// </summary>
    public sealed record Operator(
        ProgramExpressionKind Kind, ProgramType Output,
        IReadOnlyList<ProgramType> Inputs);

    /// <summary>
    /// A fresh list is built on each call. Multiply, Divide, Equal, NotEqual, Power, Sign and
    /// ArcTangent2 can each appear several times with different inputs, so a caller must match on
    /// inputs as well as kind.
    /// </summary>
    public static IReadOnlyList<Operator> Operators(ProgramType output)
    {
        var result = new List<Operator>();
        var scalar = ProgramType.Number(ProgramUnit.Scalar);
        var radians = ProgramType.Number(ProgramUnit.Radians);
        // Output is always the requested type, including for comparisons whose inputs are numbers.
        void add(ProgramExpressionKind kind, ProgramType[] inputs) =>
            result.Add(new Operator(kind, output, Array.AsReadOnly(inputs)));

        // Parts offer only a typed branch; the operators below do not apply to them.
        add(ProgramExpressionKind.Select, [ProgramType.Boolean, output, output]);
        if (output.Kind == ProgramValueKind.Part) return result.AsReadOnly();

        if (output.Kind == ProgramValueKind.Boolean)
        {
            add(ProgramExpressionKind.And, [output, output]);
            add(ProgramExpressionKind.Or, [output, output]);
            add(ProgramExpressionKind.Not, [output]);
            add(ProgramExpressionKind.Equal, [output, output]);
            add(ProgramExpressionKind.NotEqual, [output, output]);
            // Every unit gets its own comparison set over two numbers of that unit, so Equal and
            // NotEqual occur once for booleans and again for each unit.
            foreach (var unit in Enum.GetValues<ProgramUnit>())
            {
                var number = ProgramType.Number(unit);
                foreach (var kind in new[] {
                    ProgramExpressionKind.Less, ProgramExpressionKind.LessOrEqual,
                    ProgramExpressionKind.Equal, ProgramExpressionKind.NotEqual,
                    ProgramExpressionKind.GreaterOrEqual, ProgramExpressionKind.Greater })
                    add(kind, [number, number]);
            }
            return result.AsReadOnly();
        }

        // These take operands of exactly the output type, so no unit conversion happens inside
        // them.
        foreach (var kind in new[] {
            ProgramExpressionKind.Add, ProgramExpressionKind.Subtract,
            ProgramExpressionKind.Remainder, ProgramExpressionKind.Minimum,
            ProgramExpressionKind.Maximum, ProgramExpressionKind.Random,
            ProgramExpressionKind.RandomInteger })
            add(kind, [output, output]);
        foreach (var kind in new[] {
            ProgramExpressionKind.Negate, ProgramExpressionKind.Absolute,
            ProgramExpressionKind.Floor, ProgramExpressionKind.Ceiling,
            ProgramExpressionKind.Round }) add(kind, [output]);
        add(ProgramExpressionKind.Clamp, [output, output, output]);

        var units = Enum.GetValues<ProgramUnit>();
        add(ProgramExpressionKind.Multiply, [output, scalar]);
        // Skipped for scalar output because it would duplicate the [scalar, scalar] entry just
        // added.
        if (output != scalar) add(ProgramExpressionKind.Multiply, [scalar, output]);
        // Only pairs with no scalar side are tried here, since scaling by a scalar is covered
        // above; a pair is kept when ProgramUnitAlgebra.Multiply gives the output unit.
        foreach (var a in units) foreach (var b in units)
        {
            if (a == ProgramUnit.Scalar || b == ProgramUnit.Scalar) continue;
            var product = ProgramUnitAlgebra.Multiply(a, b);
            if (product == output.Unit) add(ProgramExpressionKind.Multiply,
                [ProgramType.Number(a), ProgramType.Number(b)]);
        }
        add(ProgramExpressionKind.Divide, [output, scalar]);
        foreach (var a in units) foreach (var b in units)
        {
            // Only a scalar divisor is excluded, because [output, scalar] was added above; a
            // scalar dividend stays, so [scalar, b] is offered whenever Divide(Scalar, b) yields
            // the output unit.
            if (b == ProgramUnit.Scalar) continue;
            var quotient = ProgramUnitAlgebra.Divide(a, b);
            if (quotient == output.Unit) add(ProgramExpressionKind.Divide,
                [ProgramType.Number(a), ProgramType.Number(b)]);
        }

        // Functions that yield plain numbers: AsNumber strips any non-scalar unit, Power accepts
        // any base unit with a scalar exponent, Sign accepts every unit, and the trigonometric
        // functions need radians. Each other output type instead gets AsUnit from scalar.
        if (output == scalar)
        {
            foreach (var unit in units)
                if (unit != ProgramUnit.Scalar) add(ProgramExpressionKind.AsNumber, [ProgramType.Number(unit)]);
            add(ProgramExpressionKind.SquareRoot, [scalar]);
            add(ProgramExpressionKind.Power, [scalar, scalar]);
            foreach (var unit in units) if (unit != ProgramUnit.Scalar)
                add(ProgramExpressionKind.Power, [ProgramType.Number(unit), scalar]);
            add(ProgramExpressionKind.NaturalLog, [scalar]);
            add(ProgramExpressionKind.Exponential, [scalar]);
            foreach (var unit in units) add(ProgramExpressionKind.Sign, [ProgramType.Number(unit)]);
            add(ProgramExpressionKind.Sine, [radians]);
            add(ProgramExpressionKind.Cosine, [radians]);
            add(ProgramExpressionKind.Tangent, [radians]);
        }
        else add(ProgramExpressionKind.AsUnit, [scalar]);

        // Radians also received AsUnit above, because it differs from scalar. ArcTangent2 is
        // offered for two numbers of the same unit, one entry per unit.
        if (output == radians)
        {
            add(ProgramExpressionKind.ArcSine, [scalar]);
            add(ProgramExpressionKind.ArcCosine, [scalar]);
            add(ProgramExpressionKind.ArcTangent, [scalar]);
            foreach (var unit in units)
                add(ProgramExpressionKind.ArcTangent2, [ProgramType.Number(unit), ProgramType.Number(unit)]);
            add(ProgramExpressionKind.WrapAngle, [radians]);
        }
        return result.AsReadOnly();
    }
}
