using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>
/// Which part names the program's blocks read, or the role names its actions write, and the
/// renames that follow them.
/// </summary>
public static class ProgramDependencyReferences
{
    /// <summary>
    /// Using an operation means a CallOperation block with that name somewhere in the tree,
    /// including inside Body and ElseBody.
    /// </summary>
    public static bool UsesOperation(IReadOnlyList<ProgramBlock> blocks, string name) => Uses(blocks, name, false);

    /// <summary>
    /// Whether any block's action has the role <paramref name="name" /> or any of its
    /// expressions names that part, at any depth.
    /// </summary>
    public static bool UsesRole(IReadOnlyList<ProgramBlock> blocks, string name) => Uses(blocks, name, true);

    private static bool Uses(IReadOnlyList<ProgramBlock> blocks, string name, bool role)
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // In role mode, a part reference or part sensor of the same name also counts as using
            // the role.
            if (role
                ? block.Action?.Role == name || NamesPart(block, name)
                : block.Kind == ProgramBlockKind.CallOperation && block.Name == name)
            {
                return true;
            }

            // The search recurses into Body and ElseBody, because NamesPart checks only the
            // block's own expressions.
            if (Uses(block.Body, name, role) || Uses(block.ElseBody, name, role))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the block names the part in any of its expressions.</summary>
    public static bool NamesPart(ProgramBlock block, string part)
    {
        if (NamesPart(block.Value, part) || NamesPart(block.SecondaryValue, part) || NamesPart(block.Condition, part))
        {
            return true;
        }

        for (int i = 0; i < block.Arguments.Count; i++)
        {
            if (NamesPart(block.Arguments[i], part))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the expression names the part, at any depth.</summary>
    public static bool NamesPart(ProgramExpression? expression, string part)
    {
        if (expression is null)
        {
            return false;
        }

        // The name is compared with ordinal string equality, so case differences do not match.
        if (IsPartName(expression) && expression.Name == part)
        {
            return true;
        }

        for (int i = 0; i < expression.Operands.Count; i++)
        {
            if (NamesPart(expression.Operands[i], part))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the expression names a vehicle part — a reference or a part sensor.</summary>
    public static bool IsPartName(ProgramExpression expression)
        => expression.Kind == ProgramExpressionKind.PartReference
            || expression.Kind == ProgramExpressionKind.Sensor && ProgramSensorTypes.IsPartSensor(expression.Sensor);

    /// <summary>
    /// The expression with every reference to the part renamed — a replacement node carrying
    /// the old node's identity and operands, or the same instance when nothing names it.
    /// </summary>
    public static ProgramExpression? RenamePart(ProgramExpression? expression, string oldName, string newName)
    {
        if (expression is null)
        {
            return null;
        }

        bool rename = IsPartName(expression) && expression.Name == oldName;
        ProgramExpression[]? operands = null;
        // Copy-on-write: the new operand array is allocated at the first changed operand, and the
        // earlier unchanged operands are copied in. From then on every operand is stored. For [a,
        // b, c] where only b changes, the result is [a, b', c].
        for (int i = 0; i < expression.Operands.Count; i++)
        {
            var operand = RenamePart(expression.Operands[i], oldName, newName);
            if (!ReferenceEquals(operand, expression.Operands[i]) || operands is not null)
            {
                bool fresh = operands is null;
                operands ??= new ProgramExpression[expression.Operands.Count];
                for (int j = 0; fresh && j < i; j++)
                {
                    operands[j] = expression.Operands[j];
                }

                // RenamePart returns null only for a null input, and operands are never null.
                operands[i] = operand!;
            }
        }

        if (!rename && operands is null)
        {
            // Returning the same instance lets callers detect "no change" with ReferenceEquals.
            return expression;
        }

        // The replacement keeps the old Id, so the node's identity survives a rename.
        return new ProgramExpression(
            expression.Id,
            expression.Kind,
            expression.Type,
            expression.Number,
            expression.Boolean,
            rename ? newName : expression.Name,
            expression.Sensor,
            operands ?? expression.Operands);
    }

    /// <summary>Every call to <paramref name="oldName" /> renamed to <paramref name="newName" />.</summary>
    public static ProgramOperation RenameOperationCalls(ProgramOperation operation, string oldName, string newName)
        => Rename(operation, oldName, newName, false);

    /// <summary>Every action and reference to the role renamed — a declaration of the same name.</summary>
    public static ProgramOperation RenameRole(ProgramOperation operation, string oldName, string newName)
    {
        // An operation's own part parameter of that name shadows the role, so the operation is
        // left unchanged.
        for (int i = 0; i < operation.Parameters.Count; i++)
        {
            // Only a parameter of kind Part shadows the role. A parameter of another kind with
            // that name does not stop the rename.
            if (operation.Parameters[i].Type.Kind == ProgramValueKind.Part && operation.Parameters[i].Name == oldName)
            {
                return operation;
            }
        }

        return Rename(operation, oldName, newName, true);
    }

    /// <summary>
    /// The blocks with every action and reference to the role renamed, or the same list when
    /// nothing names it.
    /// </summary>
    public static IReadOnlyList<ProgramBlock> RenameRole(IReadOnlyList<ProgramBlock> blocks, string oldName, string newName)
        => oldName != newName && Uses(blocks, oldName, true) ? Rename(blocks, oldName, newName, true) : blocks;

    private static ProgramOperation Rename(ProgramOperation operation, string oldName, string newName, bool role)
    {
        // An unchanged name, or one that is never used, returns the operation as it is.
        if (oldName == newName || !Uses(operation.Blocks, oldName, role))
        {
            return operation;
        }

        return new ProgramOperation(operation.Name, operation.Parameters, Rename(operation.Blocks, oldName, newName, role), operation.Locals, operation.ReturnType);
    }

    private static ProgramBlock[] Rename(IReadOnlyList<ProgramBlock> blocks, string oldName, string newName, bool role)
    {
        // Once a rename is needed, every block in the tree is rebuilt, including blocks that
        // contain no reference.
        var renamed = new ProgramBlock[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var action = block.Action;
            if (role && action?.Role == oldName)
            {
                action = action.WithRole(newName);
            }

            var arguments = block.Arguments;
            // Arguments and expressions are rewritten only in role mode. Renaming operation calls
            // leaves expressions untouched.
            if (role && arguments.Count > 0)
            {
                var copy = new ProgramExpression[arguments.Count];
                for (int j = 0; j < copy.Length; j++)
                {
                    copy[j] = RenamePart(arguments[j], oldName, newName)!;
                }

                arguments = copy;
            }

            renamed[i] = new ProgramBlock(
                block.Id,
                block.Kind,
                action,
                role ? RenamePart(block.Value, oldName, newName) : block.Value,
                role ? RenamePart(block.SecondaryValue, oldName, newName) : block.SecondaryValue,
                role ? RenamePart(block.Condition, oldName, newName) : block.Condition,
                block.Kind == ProgramBlockKind.CallOperation && !role && block.Name == oldName ? newName : block.Name,
                block.Message,
                block.Guidance,
                Rename(block.Body, oldName, newName, role),
                Rename(block.ElseBody, oldName, newName, role),
                arguments,
                block.TakeOverGuidance,
                block.Color,
                block.WaitForCompletion,
                block.Notice,
                block.NoElse,
                block.AskVariable,
                block.PauseGame);
        }

        return renamed;
    }
}
