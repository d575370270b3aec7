using System;

namespace GarleZa.Core.Scripting;

/// <summary>Structural facts about expression kinds and trees.</summary>
public static class ProgramExpressionTyping
{
    /// <summary>How many operands an expression of the given kind takes.</summary>
    public static int OperandCount(ProgramExpressionKind kind)
    {
        switch (kind)
        {
            case ProgramExpressionKind.Number:
            case ProgramExpressionKind.Boolean:
            case ProgramExpressionKind.Parameter:
            case ProgramExpressionKind.Variable:
            case ProgramExpressionKind.OperationArgument:
            case ProgramExpressionKind.Sensor:
            case ProgramExpressionKind.PartReference:
                return 0;

            case ProgramExpressionKind.Clamp:
            case ProgramExpressionKind.Select:
                return 3;

            default:
                // Any kind not listed above, and not unary, counts as binary. A new three-operand
                // kind must be added to the case above.
                return ProgramExpressionAuthoring.IsUnary(kind) ? 1 : 2;
        }
    }

    /// <summary>
    /// Leaves are exactly the kinds with no operands, PartReference included.
    /// </summary>
    public static bool IsLeaf(ProgramExpressionKind kind)
        => OperandCount(kind) == 0;

    public static bool IsLiteral(ProgramExpressionKind kind)
        => kind is ProgramExpressionKind.Number or ProgramExpressionKind.Boolean;

    /// <summary>The height of the tree, a leaf counting as one.</summary>
    public static int Depth(ProgramExpression expression)
    {
        int deepest = 0;
        // The recursion goes as deep as the tree is tall.
        for (int i = 0; i < expression.Operands.Count; i++)
        {
            deepest = Math.Max(deepest, Depth(expression.Operands[i]));
        }

        return deepest + 1;
    }

    /// <summary>The number of nodes in the tree, the root included.</summary>
    public static int NodeCount(ProgramExpression expression)
    {
        // Starts at 1 so that a leaf counts itself.
        int count = 1;
        for (int i = 0; i < expression.Operands.Count; i++)
        {
            count += NodeCount(expression.Operands[i]);
        }

        return count;
    }

    private static bool IsNumber(ProgramType type)
        => type.Kind == ProgramValueKind.Number;

    private static bool SameNumbers(ProgramType a, ProgramType b)
        => IsNumber(a) && a == b;
}
