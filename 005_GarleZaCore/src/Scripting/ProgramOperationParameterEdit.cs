/*
 * Applies one parameter edit (appending, replacing or removing) to a named operation and returns a
 * new program. Apply builds the new parameter list, then runs every event stack and operation
 * through one Edit. Only the edited operation is walked with local set, so only there are
 * references to the old parameter renamed or refused. Calls to the operation are adjusted wherever
 * they occur, so their arguments keep matching the parameter list.
 */
namespace GarleZa.Core.Scripting;

public static class ProgramOperationParameterEdit
{
    public static FlightProgram Apply(FlightProgram source, string operationName, int parameterIndex, ProgramParameter? replacement)
    {
        var operationIndex = source.OperationIndex(operationName);
        if (operationIndex < 0) throw new ArgumentException("Unknown operation.");
        var operation = source.Operations[operationIndex];
        // An index equal to the count means append, so 0 to Count inclusive is valid. A null
        // replacement means removal, so it cannot be appended. With 3 parameters, index 3 with a
        // parameter appends, and index 1 with null removes the second.
        var append = parameterIndex == operation.Parameters.Count;
        if (parameterIndex < 0 || parameterIndex > operation.Parameters.Count || append && replacement is null)
            throw new ArgumentOutOfRangeException(nameof(parameterIndex));

        var parameters = new List<ProgramParameter>(operation.Parameters);
        // A null oldName tells Edit there is no existing parameter, so an append renames no
        // references.
        var oldName = append ? null : parameters[parameterIndex].Name;
        if (append) parameters.Add(replacement!);
        else if (replacement is null) parameters.RemoveAt(parameterIndex);
        else parameters[parameterIndex] = replacement;
        // This reads from the original list, since the copy may already hold the replacement or
        // have shifted after a removal.
        var oldType = append ? null as ProgramType? : operation.Parameters[parameterIndex].Type;
        // Part-typed default arguments will point at the first role's name, which is null when the
        // program has no roles.
        var editor = new Edit(
            operationName, parameterIndex, oldName, oldType, replacement, append,
            source.Roles.Count > 0 ? source.Roles[0].Name : null);

        // Event stacks are walked with local false, so only their calls to the operation change,
        // never names inside their expressions.
        var stacks = new ProgramEventStack[source.EventStacks.Count];
        for (var stack = 0; stack < stacks.Length; stack++)
        {
            var value = source.EventStacks[stack];
            stacks[stack] = new ProgramEventStack(
                value.Id, value.Label, value.Kind, editor.Blocks(value.Blocks, false), value.Condition, value.Message,
                value.Role, value.BodyId, value.CanvasX, value.CanvasY, value.Color, value.Intercept, value.HideInFlight);
        }
        var operations = new ProgramOperation[source.Operations.Count];
        for (var index = 0; index < operations.Length; index++)
        {
            var value = source.Operations[index];
            // Only the edited operation gets the new list and local rewriting; other operations
            // only have their calls to it adjusted.
            operations[index] = new ProgramOperation(
                value.Name, index == operationIndex ? parameters : value.Parameters,
                editor.Blocks(value.Blocks, index == operationIndex), value.Locals, value.ReturnType);
        }
        return new FlightProgram(source.Name, stacks, source.Parameters, source.Variables, operations, source.Roles,
            source.CinematicLock);
    }

    /// <summary>
    /// Booleans become a flag that is true when DefaultValue is non-zero, parts become a reference
    /// to firstRole, and any other kind becomes a constant of DefaultValue in the type's unit. A
    /// part parameter with no role available throws.
    /// </summary>
    public static ProgramExpression DefaultArgument(
        string id,
        ProgramParameter parameter,
        string? firstRole = null) => parameter.Type.Kind switch
    {
        ProgramValueKind.Boolean => ProgramExpression.Flag(id, parameter.DefaultValue != 0),
        ProgramValueKind.Part => ProgramExpression.PartRef(
            id, firstRole ?? throw new ArgumentException(
                "Add a part role before giving an operation a part parameter.")),
        _ => ProgramExpression.Constant(id, parameter.DefaultValue, parameter.Type.Unit),
    };

    /// <summary>
    /// Carries only the fixed settings of one edit, so a single instance can serve every stack and
    /// operation.
    /// </summary>
    private sealed class Edit(
        string operation,
        int index,
        string? oldName,
        ProgramType? oldType,
        ProgramParameter? replacement,
        bool append,
        string? firstRole)
    {
        /// <summary>
        /// Recurses into Body and ElseBody so calls and references at any depth are reached.
        /// Arguments are rewritten first, then aligned with the new parameter list for calls to the
        /// edited operation.
        /// </summary>
        internal ProgramBlock[] Blocks(IReadOnlyList<ProgramBlock> source, bool local)
        {
            var blocks = new ProgramBlock[source.Count];
            for (var blockIndex = 0; blockIndex < blocks.Length; blockIndex++)
            {
                var block = source[blockIndex];
                var arguments = new List<ProgramExpression>(block.Arguments.Count + (append ? 1 : 0));
                for (var value = 0; value < block.Arguments.Count; value++)
                    arguments.Add(Expression(block.Arguments[value], local));

                if (block.Kind == ProgramBlockKind.CallOperation && block.Name == operation)
                {
                    if (append)
                        arguments.Add(DefaultArgument($"{block.Id}-argument-{index}", replacement!, firstRole));
                    else if (replacement is null)
                        arguments.RemoveAt(index);
                    else if (replacement.Type.Kind != oldType?.Kind)
                        arguments[index] = DefaultArgument(arguments[index].Id, replacement, firstRole);
                }
                blocks[blockIndex] = new ProgramBlock(
                    block.Id, block.Kind, Action(block.Action, local), Expression(block.Value, local),
                    Expression(block.SecondaryValue, local), Expression(block.Condition, local), block.Name,
                    Message(block, local), block.Guidance, Blocks(block.Body, local), Blocks(block.ElseBody, local),
                    arguments, block.TakeOverGuidance, block.Color, block.WaitForCompletion, block.Notice,
                    block.NoElse, block.AskVariable, block.PauseGame);
            }
            return blocks;
        }

        /// <summary>
        /// Only a rename inside the edited operation rewrites Log and SetButtonText templates;
        /// removal and append leave them as they are.
        /// </summary>
        private string? Message(ProgramBlock block, bool local)
        {
            return local
                && block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText
                && oldName is not null && replacement is not null
                    ? ProgramLogTemplate.Rename(block.Message, oldName, replacement.Name)
                    : block.Message;
        }

        /// <summary>
        /// This applies only to a role naming the old part parameter inside the edited operation.
        /// The replacement must stay a part type, or the still-used parameter is refused.
        /// </summary>
        private ProgramAction? Action(ProgramAction? action, bool local)
        {
            if (action is null || !local || oldName is null || oldType is not { Kind: ProgramValueKind.Part } ||
                action.Role != oldName) return action;
            if (replacement is not { Type.Kind: ProgramValueKind.Part })
                throw new ArgumentException($"Parameter '{oldName}' is still used in this operation.");
            return action.WithRole(replacement.Name);
        }

        private ProgramExpression Expression(ProgramExpression expression, bool local)
        {
            if (expression is null || !local || oldName is null) return expression;
            // Part-name references are tested first, so a part parameter used as a part name
            // follows the part rules rather than the argument rule.
            if (oldType is { Kind: ProgramValueKind.Part } && ProgramDependencyReferences.IsPartName(expression) &&
                expression.Name == oldName)
            {
                if (replacement is not { Type.Kind: ProgramValueKind.Part })
                    throw new ArgumentException($"Parameter '{oldName}' is still used in this operation.");
                return ProgramDependencyReferences.RenamePart(expression, oldName, replacement.Name);
            }
            // A matching argument reference takes the replacement's name and type. Removing a
            // parameter that is still referenced throws, which aborts the whole edit.
            if (expression.Kind == ProgramExpressionKind.OperationArgument && expression.Name == oldName)
            {
                return replacement is null
                    ? throw new ArgumentException($"Parameter '{oldName}' is still used in this operation.")
                    : ProgramExpression.Named(
                        expression.Id, expression.Kind, replacement.Name, replacement.Type);
            }
            // Leaves are returned unchanged; any node with operands is rebuilt around its
            // rewritten operands.
            if (expression.Operands.Count == 0) return expression;
            var operands = new ProgramExpression[expression.Operands.Count];
            for (var index = 0; index < operands.Length; index++)
                operands[index] = Expression(expression.Operands[index], local);
            return new ProgramExpression(
                expression.Id, expression.Kind, expression.Type, expression.Number, expression.Boolean,
                expression.Name, expression.Sensor, operands);
        }
    }
}
