namespace GarleZa.Core.Scripting;

/// <summary>
/// Counts and renames references to a variable across an expression tree — the whole-program
/// reference counts that keep rename, retype, and delete from leaving a reference behind.
/// </summary>
public static class ProgramVariableReferences
{
    /// <summary>How many references an expression tree makes to a variable.</summary>
    public static int Count(ProgramExpression? expression, string name)
    {
        // A blank name counts zero. Only Variable nodes count; a parameter read or operation
        // argument of the same name does not.
        if (expression is null || string.IsNullOrWhiteSpace(name)) return 0;
        var count = expression.Kind == ProgramExpressionKind.Variable
                    && string.Equals(expression.Name, name, StringComparison.Ordinal)
            ? 1 : 0;
        for (var i = 0; i < expression.Operands.Count; i++)
            count += Count(expression.Operands[i], name);
        return count;
    }

    /// <summary>
    /// References the editor will actually store: a dirty field shadows its original, so the
    /// original's tally no longer says what validation or execution will find.
    /// </summary>
    public static int CountEffective(
        ProgramExpression? original, ProgramExpression? edited, bool dirty, string name)
        => Count(edited ?? (dirty ? null : original), name);

    /// <summary>The same tree with every reference to <paramref name="oldName"/> renamed.</summary>
    public static ProgramExpression? Rename(
        ProgramExpression? expression, string oldName, string newName)
    {
        // Renaming to the same name returns the tree untouched.
        if (expression is null || string.Equals(oldName, newName, StringComparison.Ordinal))
            return expression;

        var operands = new ProgramExpression[expression.Operands.Count];
        // Only Variable nodes are renamed; other kinds keep their names. Unchanged subtrees come
        // back as the same objects, so only the path to a renamed node is rebuilt.
        var changed = expression.Kind == ProgramExpressionKind.Variable
                      && string.Equals(expression.Name, oldName, StringComparison.Ordinal);
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = Rename(expression.Operands[i], oldName, newName);
            changed |= operands[i] != expression.Operands[i];
        }

        return changed
            ? new ProgramExpression(expression.Id, expression.Kind, expression.Type,
                expression.Number, expression.Boolean,
                expression.Kind == ProgramExpressionKind.Variable
                    && string.Equals(expression.Name, oldName, StringComparison.Ordinal)
                    ? newName : expression.Name,
                expression.Sensor, operands)
            : expression;
    }

    /// <summary>
    /// The same tree with every reference to <paramref name="name"/> reading as <paramref name="type"/>.
    /// </summary>
    public static ProgramExpression? Retype(
        ProgramExpression? expression, string name, ProgramType type)
    {
        if (expression is null) return null;

        const ProgramExpressionKind Kind = ProgramExpressionKind.Variable;
        var operands = new ProgramExpression[expression.Operands.Count];
        // A node already of the target type counts as unchanged, so a second identical retype
        // rebuilds nothing.
        var retyped = expression.Kind == Kind
                    && string.Equals(expression.Name, name, StringComparison.Ordinal)
                    && expression.Type != type;
        var changed = retyped;
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = Retype(expression.Operands[i], name, type);
            changed |= operands[i] != expression.Operands[i];
        }

        // Id, kind and name are kept; only the matched node's type changes, and its number and
        // Boolean are copied as they were, not converted.
        return changed
            ? new ProgramExpression(expression.Id, expression.Kind,
                retyped ? type : expression.Type, expression.Number, expression.Boolean,
                expression.Name, expression.Sensor, operands)
            : expression;
    }
}
