namespace GarleZa.Core.Scripting;

/// <summary>
/// Recognises the variable change that can be proven during validation: a set_variable block that
/// is exactly name + delta, where delta is a number expression of the sum's own type.
/// </summary>
public static class ProgramVariableChangeProjection
{
    public static bool TryRead(ProgramBlock? block, out ProgramExpression? delta,
        Func<string, bool>? isLocal = null)
    {
        // delta is null on every shape rejection; on a type mismatch below it still holds the
        // operand.
        delta = null;
        // Only name + delta matches, with the reference first; delta + name is not recognised. An
        // operation argument counts only when isLocal confirms the block's name, so a null isLocal
        // rejects it.
        if (block is not { Kind: ProgramBlockKind.SetVariable }
            || block.Value is not { Kind: ProgramExpressionKind.Add, Operands.Count: 2 } sum
            || sum.Operands[0] is not { Kind: ProgramExpressionKind.Variable or ProgramExpressionKind.OperationArgument } reference
            // A call's value slot names its own local; merge-shadowing varies which kind it holds.
            || (reference.Kind == ProgramExpressionKind.OperationArgument
                && (isLocal is null || !isLocal(block.Name)))
            || !string.Equals(reference.Name, block.Name, StringComparison.Ordinal))
        {
            return false;
        }

        // E.g. "fuel = fuel + 5" yields delta 5, provided 5 has the sum's own number type.
        delta = sum.Operands[1];
        // delta IS the change, additively; Type is its only value description.
        return delta.Type.Kind == ProgramValueKind.Number
               && delta.Type == sum.Type;
    }
}
