namespace GarleZa.Core.Scripting;

/// <summary>
/// Reads a simple guard into the sensor, comparison and threshold it tests. A guard that names a
/// part or reads a per-selection sensor is unknown.
/// </summary>
public static class ProgramConditionProjection
{
    /// <summary>
    /// The index order lets 4 - index swap the operands. Less (0) becomes Greater (4), LessOrEqual
    /// (1) becomes GreaterOrEqual (3), and Equal (2) stays as it is.
    /// </summary>
    private const int LessIndex = 0;
    private const int LessOrEqualIndex = 1;
    private const int EqualIndex = 2;
    private const int GreaterOrEqualIndex = 3;
    private const int GreaterIndex = 4;
    private const int UnknownIndex = -1;

    /// <summary>
    /// Reads a boolean sensor, its negation, or a comparison between a sensor and a number in
    /// either order into the underlying comparison. Anything else is unknown.
    /// </summary>
    public static bool TryRead(ProgramExpression? expression, out ProgramSensorKind sensor, out int comparisonIndex, out double threshold)
    {
        // These are the values the outs hold when the read fails.
        sensor = ProgramSensorKind.AltitudeAgl;
        comparisonIndex = GreaterOrEqualIndex;
        threshold = 100000d;
        // Only the node itself and its first two operands are checked for part or selection names.
        if (expression is null || NamesPart(expression))
        {
            return false;
        }

        if (expression.Kind == ProgramExpressionKind.Sensor)
        {
            if (ProgramSensorTypes.TypeOf(expression.Sensor).Kind != ProgramValueKind.Boolean)
            {
                return false;
            }

            // A bare boolean sensor reads as the comparison sensor >= 1.
            sensor = expression.Sensor;
            comparisonIndex = GreaterOrEqualIndex;
            threshold = 1d;
            return true;
        }

        if (expression.Kind == ProgramExpressionKind.Not && expression.Operands.Count == 1
            && expression.Operands[0].Kind == ProgramExpressionKind.Sensor)
        {
            var negated = expression.Operands[0].Sensor;
            if (ProgramSensorTypes.TypeOf(negated).Kind != ProgramValueKind.Boolean)
            {
                return false;
            }

            sensor = negated;
            comparisonIndex = LessIndex;
            threshold = 1d;
            return true;
        }

        // Only a two-operand node of a comparison kind can go further.
        if (expression.Operands.Count != 2 || !TryComparisonIndex(expression.Kind, out int index))
        {
            return false;
        }

        var left = expression.Operands[0];
        var right = expression.Operands[1];
        if (left.Kind == ProgramExpressionKind.Sensor && right.Kind == ProgramExpressionKind.Number)
        {
            sensor = left.Sensor;
            comparisonIndex = index;
            threshold = right.Number;
            return true;
        }

        // What remains is the number-first form. Any other operand pair, such as sensor against
        // sensor, is unknown.
        if (right.Kind != ProgramExpressionKind.Sensor || left.Kind != ProgramExpressionKind.Number)
        {
            return false;
        }

        sensor = right.Sensor;
        threshold = left.Number;
        // `less` mirrors ⟷ `greater` keeps meaning the same; equal is symmetric.
        comparisonIndex = 4 - index;
        return true;
    }

    /// <summary>
    /// Whether the expression or either of its first two operands names a part or reads a
    /// per-selection sensor.
    /// </summary>
    private static bool NamesPart(ProgramExpression expression)
        => ProgramDependencyReferences.IsPartName(expression)
            || NamesSelection(expression)
            || expression.Operands.Count > 0
                && (ProgramDependencyReferences.IsPartName(expression.Operands[0]) || NamesSelection(expression.Operands[0]))
            || expression.Operands.Count > 1
                && (ProgramDependencyReferences.IsPartName(expression.Operands[1]) || NamesSelection(expression.Operands[1]));

    /// <summary>Whether <paramref name="expression" /> reads a per-selection resource.</summary>
    private static bool NamesSelection(ProgramExpression expression)
        => expression.Kind == ProgramExpressionKind.Sensor && ProgramSensorTypes.HasSelection(expression.Sensor);

    private static bool TryComparisonIndex(ProgramExpressionKind kind, out int index)
    {
        index = kind switch
        {
            ProgramExpressionKind.Less => LessIndex,
            ProgramExpressionKind.LessOrEqual => LessOrEqualIndex,
            ProgramExpressionKind.Equal => EqualIndex,
            ProgramExpressionKind.GreaterOrEqual => GreaterOrEqualIndex,
            ProgramExpressionKind.Greater => GreaterIndex,
            _ => UnknownIndex,
        };
        return index >= 0;
    }
}
