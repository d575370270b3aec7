/*
 * Counts, renames and retypes references to a named parameter within an expression tree. All three
 * recurse through operands and share one match rule: a Parameter-kind node whose name equals the
 * given one ordinally, so a difference in case counts as a different name.
 */
namespace GarleZa.Core.Scripting;

public static class ProgramParameterReferences
{
    public static int Count(ProgramExpression? expression, string name)
    {
        // Null expressions and blank names count as zero; otherwise this node adds one if it
        // matches, plus the counts of all operands.
        if (expression is null || string.IsNullOrWhiteSpace(name)) return 0;
        var count = IsReference(expression, name) ? 1 : 0;
        for (var index = 0; index < expression.Operands.Count; index++)
            count += Count(expression.Operands[index], name);
        return count;
    }

    public static ProgramExpression? Rename(
        ProgramExpression? expression,
        string oldName,
        string newName)
    {
        // This returns the input instance when both names are equal or nothing below matched. It
        // rebuilds only nodes on a path to a match, so untouched subtrees stay shared.
        if (expression is null || string.Equals(oldName, newName, StringComparison.Ordinal)) return expression;
        var rename = IsReference(expression, oldName);
        var changed = rename;
        var operands = new ProgramExpression[expression.Operands.Count];
        for (var index = 0; index < operands.Length; index++)
        {
            operands[index] = Rename(expression.Operands[index], oldName, newName)!;
            changed |= !ReferenceEquals(operands[index], expression.Operands[index]);
        }
        return !changed ? expression : new ProgramExpression(
            expression.Id, expression.Kind, expression.Type, expression.Number, expression.Boolean,
            rename ? newName : expression.Name, expression.Sensor, operands);
    }

    public static ProgramExpression? Retype(ProgramExpression? expression, string name, ProgramType type)
    {
        if (expression is null) return null;
        // Only matching references whose type differs from the target are changed. As with Rename,
        // the input comes back as the same instance when no node needed a new type.
        var retype = IsReference(expression, name) && expression.Type != type;
        var changed = retype;
        var operands = new ProgramExpression[expression.Operands.Count];
        for (var index = 0; index < operands.Length; index++)
        {
            operands[index] = Retype(expression.Operands[index], name, type)!;
            changed |= !ReferenceEquals(operands[index], expression.Operands[index]);
        }
        return !changed ? expression : new ProgramExpression(
            expression.Id, expression.Kind, retype ? type : expression.Type, expression.Number,
            expression.Boolean, expression.Name, expression.Sensor, operands);
    }

    private static bool IsReference(ProgramExpression expression, string name) =>
        expression.Kind == ProgramExpressionKind.Parameter &&
        string.Equals(expression.Name, name, StringComparison.Ordinal);
}
