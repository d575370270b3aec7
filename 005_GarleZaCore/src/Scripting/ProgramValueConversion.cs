namespace GarleZa.Core.Scripting;

/// <summary>
/// One value becomes a tunable parameter, and back — the conversion the canvas's "Make parameter"
/// and "Inline value" actions need, kept apart from the UI so it is checkable.
/// </summary>
public static class ProgramValueConversion
{
    /// <summary>
    /// A variable's initial value as a parameter: the same value and range, tunable between
    /// launches. Refuses a value that cannot stand still.
    /// </summary>
    public static ProgramParameter ToParameter(ProgramVariable variable)
    {
        var initial = variable.InitialValue;
        // The initial value's type must equal the variable's exactly, and only a literal number or
        // Boolean qualifies; a variable read or a sum is refused.
        if (initial.Type != variable.Type
            || initial.Kind is not (ProgramExpressionKind.Number or ProgramExpressionKind.Boolean))
        {
            throw new ArgumentException("A parameter needs a fixed initial value. Set a number or Boolean first.");
        }

        // A Boolean is stored as 1 or 0; ToVariable reads any nonzero default back as true.
        var value = initial.Kind == ProgramExpressionKind.Boolean
            ? (initial.Boolean ? 1d : 0d)
            : initial.Number;
        // NaN and infinities get their own message here rather than the range message below.
        if (!double.IsFinite(value)) throw new ArgumentException("The initial value must be finite.");

        // Unbounded until tuned: the slider takes whatever range the author then sets.
        var parameter = new ProgramParameter(variable.Name, variable.Name, variable.Type, value,
            double.NegativeInfinity, double.PositiveInfinity);
        // The constructor clamps, so an out-of-kind value (a velocity of 10 km/s) would arrive
        // silently changed: refuse rather than quietly move the author's number.
        if (parameter.DefaultValue != value)
            throw new ArgumentException("The initial value is outside this type's allowed range.");
        return parameter;
    }

    /// <summary>A parameter's default settled as a fixed value in a fresh variable.</summary>
    public static ProgramVariable ToVariable(ProgramParameter parameter, string expressionId)
    {
        // Any nonzero default becomes true, so 0.5 reads as true; a number keeps the parameter
        // type's unit.
        return new ProgramVariable(parameter.Name, parameter.Type,
            parameter.Type.Kind == ProgramValueKind.Boolean
                ? ProgramExpression.Flag(expressionId, parameter.DefaultValue != 0)
                : ProgramExpression.Constant(expressionId, parameter.DefaultValue, parameter.Type.Unit));
    }

    /// <summary>
    /// Whether converting a value to a variable must also declare one of that name. A variable
    /// write demands its variable outright; a launch parameter written where a variable goes
    /// (Repeat's counter, an operation's store-result) needs one too, since a slot stores a
    /// variable name, not a parameter.
    /// </summary>
    public static bool RequiresVariable(
        ProgramBlockKind kind, string? target, ProgramExpression? storeIn, string name,
        bool localTarget = false)
        => kind == ProgramBlockKind.SetVariable && !localTarget && target == name
            || (kind is ProgramBlockKind.Repeat or ProgramBlockKind.CallOperation)
                && storeIn is { Kind: ProgramExpressionKind.Variable } && storeIn.Name == name;

    /// <summary>
    /// The same expression with one reference's kind swapped: a parameter read becomes a variable
    /// read, or the reverse. Everything a reference is wired into survives the swap.
    /// </summary>
    public static ProgramExpression? Rewrite(
        ProgramExpression? expression, string oldName, string newName, bool toParameter)
    {
        if (expression is null) return null;

        // toParameter turns Variable reads into Parameter reads, and false runs the reverse; only
        // nodes of the source kind named oldName change.
        var from = toParameter ? ProgramExpressionKind.Variable : ProgramExpressionKind.Parameter;
        var to = toParameter ? ProgramExpressionKind.Parameter : ProgramExpressionKind.Variable;

        var operands = new ProgramExpression[expression.Operands.Count];
        // Unchanged subtrees come back as the objects passed in, so a tree with no match is
        // returned as is and only the path to a swapped node is rebuilt.
        var changed = expression.Kind == from && expression.Name == oldName;
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = Rewrite(expression.Operands[i], oldName, newName, toParameter);
            changed |= operands[i] != expression.Operands[i];
        }
        // Id, type, values and operands carry over; only the matched node's kind and name differ.
        return changed
            ? new ProgramExpression(expression.Id,
                expression.Kind == from && expression.Name == oldName ? to : expression.Kind,
                expression.Type, expression.Number, expression.Boolean,
                expression.Kind == from && expression.Name == oldName ? newName : expression.Name,
                expression.Sensor, operands)
            : expression;
    }
}
