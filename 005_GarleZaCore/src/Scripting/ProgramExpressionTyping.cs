/*
 * Answers structural questions about expression trees and computes their static type. OperandCount
 * sets each kind's arity; IsLeaf builds on it, and TypeOf uses it to reject any node whose child
 * count is wrong. Depth and NodeCount recurse through Operands without limit. TypeOf works
 * bottom-up: it types every operand first, returns null if any operand is untyped, then applies a
 * per-kind rule that checks value kinds and units. Nothing here holds state.
 */
using System;

namespace GarleZa.Core.Scripting;

/// <summary>Structural facts about expression kinds and trees.</summary>
public static class ProgramExpressionTyping
{
    /// <summary>How many operands an expression of the given kind takes.</summary>
    public static int OperandCount(ProgramExpressionKind kind)
    {
        // Kinds not listed, including any unknown ones, count as unary when
        // ProgramExpressionAuthoring.IsUnary says so, and as binary otherwise.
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
                return ProgramExpressionAuthoring.IsUnary(kind) ? 1 : 2;
        }
    }

    public static bool IsLeaf(ProgramExpressionKind kind)
        => OperandCount(kind) == 0;

    public static bool IsLiteral(ProgramExpressionKind kind)
        => kind is ProgramExpressionKind.Number or ProgramExpressionKind.Boolean;

    /// <summary>The height of the tree, a leaf counting as one.</summary>
    public static int Depth(ProgramExpression expression)
    {
        // A leaf returns 1. Example: Add(Number, Negate(Number)) has depth 3, since the Negate
        // branch is two levels deep and the root adds one.
        int deepest = 0;
        for (int i = 0; i < expression.Operands.Count; i++)
        {
            deepest = Math.Max(deepest, Depth(expression.Operands[i]));
        }

        return deepest + 1;
    }

    /// <summary>The number of nodes in the tree, the root included.</summary>
    public static int NodeCount(ProgramExpression expression)
    {
        // For the same Add(Number, Negate(Number)) tree, the count is 1 + 1 + 2 = 4.
        int count = 1;
        for (int i = 0; i < expression.Operands.Count; i++)
        {
            count += NodeCount(expression.Operands[i]);
        }

        return count;
    }

    /// <summary>Trees deeper than this many levels are never typed, as they are never settled.</summary>
    public const int MaxDepth = 32;

    /// <summary>
    /// The tree's type by the compiler's rules, leaves taking their stored type; null where the
    /// operands' types or units do not fit together. <paramref name="depth"/> is the level of
    /// <paramref name="expression"/>, the root being level 1.
    /// </summary>
    public static ProgramType? TypeOf(ProgramExpression expression, int depth = 1)
    {
        var count = expression.Operands.Count;
        // When the level passes 32, the node answers null, and that null spreads up through the
        // operand loop, so the whole tree is untyped. A wrong child count is rejected before any
        // operand is visited.
        if (depth > MaxDepth || count != OperandCount(expression.Kind)) return null;

        var operands = new ProgramType[count];
        for (int i = 0; i < count; i++)
        {
            // The operands are typed before the node's own rule, so a single untyped operand
            // anywhere makes every ancestor null.
            if (TypeOf(expression.Operands[i], depth + 1) is not { } operand) return null;
            operands[i] = operand;
        }

        var scalar = ProgramType.Number(ProgramUnit.Scalar);
        var angle = ProgramType.Number(ProgramUnit.Radians);
        switch (expression.Kind)
        {
            case ProgramExpressionKind.Number:
                // A number literal keeps its stored type only if that type is numeric; otherwise
                // it is untyped.
                return IsNumber(expression.Type) ? expression.Type : null;
            case ProgramExpressionKind.Boolean:
                return ProgramType.Boolean;
            case ProgramExpressionKind.PartReference:
                return ProgramType.Part;
            case ProgramExpressionKind.Parameter:
            case ProgramExpressionKind.Variable:
            case ProgramExpressionKind.OperationArgument:
            case ProgramExpressionKind.Sensor:
                return expression.Type;
            case ProgramExpressionKind.Add:
            case ProgramExpressionKind.Subtract:
            case ProgramExpressionKind.Remainder:
            case ProgramExpressionKind.Minimum:
            case ProgramExpressionKind.Maximum:
            case ProgramExpressionKind.Random:
            case ProgramExpressionKind.RandomInteger:
                // Both operands must be numbers of the identical type, unit included. Radians +
                // Radians gives Radians, while Scalar + Radians gives null. Random bounds follow
                // the same rule.
                return SameNumbers(operands[0], operands[1]) ? operands[0] : null;
            case ProgramExpressionKind.Multiply:
            case ProgramExpressionKind.Divide:
                if (!IsNumber(operands[0]) || !IsNumber(operands[1])) return null;
                // The unit is derived by ProgramUnitAlgebra, and a null unit from it makes the
                // product or quotient untyped.
                var unit = expression.Kind == ProgramExpressionKind.Multiply
                    ? ProgramUnitAlgebra.Multiply(operands[0].Unit, operands[1].Unit)
                    : ProgramUnitAlgebra.Divide(operands[0].Unit, operands[1].Unit);
                return unit is { } u ? ProgramType.Number(u) : null;
            case ProgramExpressionKind.Negate:
            case ProgramExpressionKind.Absolute:
            case ProgramExpressionKind.Floor:
            case ProgramExpressionKind.Ceiling:
            case ProgramExpressionKind.Round:
                return IsNumber(operands[0]) ? operands[0] : null;
            case ProgramExpressionKind.SquareRoot:
            case ProgramExpressionKind.NaturalLog:
            case ProgramExpressionKind.Exponential:
                // These accept only a scalar. A quantity carrying any unit, radians included, is
                // rejected.
                return operands[0] == scalar ? scalar : null;
            case ProgramExpressionKind.Sine:
            case ProgramExpressionKind.Cosine:
            case ProgramExpressionKind.Tangent:
                // The trig functions take radians and give a scalar; the inverse functions below
                // reverse this.
                return operands[0] == angle ? scalar : null;
            case ProgramExpressionKind.ArcSine:
            case ProgramExpressionKind.ArcCosine:
            case ProgramExpressionKind.ArcTangent:
                return operands[0] == scalar ? angle : null;
            case ProgramExpressionKind.WrapAngle:
                return operands[0] == angle ? angle : null;
            case ProgramExpressionKind.ArcTangent2:
                // Any matching numeric unit is accepted, since only the ratio of the two operands
                // matters, and the result is always in radians.
                return SameNumbers(operands[0], operands[1]) ? angle : null;
            case ProgramExpressionKind.Power:
                // The base may carry any unit, but the exponent must be scalar, and the result is
                // always scalar.
                return IsNumber(operands[0]) && operands[1] == scalar ? scalar : null;
            case ProgramExpressionKind.AsNumber:
            case ProgramExpressionKind.Sign:
                return IsNumber(operands[0]) ? scalar : null;
            case ProgramExpressionKind.AsUnit:
                // AsUnit turns a scalar into the node's stored numeric type.
                return operands[0] == scalar && IsNumber(expression.Type) ? expression.Type : null;
            case ProgramExpressionKind.Clamp:
                return SameNumbers(operands[0], operands[1]) && SameNumbers(operands[0], operands[2]) ? operands[0] : null;
            case ProgramExpressionKind.Less:
            case ProgramExpressionKind.LessOrEqual:
            case ProgramExpressionKind.GreaterOrEqual:
            case ProgramExpressionKind.Greater:
                return SameNumbers(operands[0], operands[1]) ? ProgramType.Boolean : null;
            case ProgramExpressionKind.Equal:
            case ProgramExpressionKind.NotEqual:
                // Equality accepts any two identical types, not only numbers, so booleans and
                // parts can be compared too.
                return operands[0] == operands[1] ? ProgramType.Boolean : null;
            case ProgramExpressionKind.And:
            case ProgramExpressionKind.Or:
                return operands[0] == ProgramType.Boolean && operands[1] == ProgramType.Boolean ? ProgramType.Boolean : null;
            case ProgramExpressionKind.Not:
                return operands[0] == ProgramType.Boolean ? ProgramType.Boolean : null;
            case ProgramExpressionKind.Select:
                // The arms may be of any kind but must match exactly, and the node takes the arms'
                // type.
                return operands[0] == ProgramType.Boolean && operands[1] == operands[2] ? operands[1] : null;
            default:
                return null;
        }
    }

    private static bool IsNumber(ProgramType type)
        => type.Kind == ProgramValueKind.Number;

    /// <summary>
    /// Matching is on the full type, so two numbers with different units do not count as the same.
    /// </summary>
    private static bool SameNumbers(ProgramType a, ProgramType b)
        => IsNumber(a) && a == b;
}
