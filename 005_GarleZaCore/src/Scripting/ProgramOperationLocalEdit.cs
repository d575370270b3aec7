
/*
 * Applies edits to one operation's local variables or return type and returns a new FlightProgram
 * with only that operation replaced. The usage counts come from recursive walks of each block's
 * Body and ElseBody. They are used to refuse, with an ArgumentException, removals and type changes
 * that would leave blocks pointing at something gone or mistyped. Renaming a local that is in use
 * rewrites its expressions, SetVariable targets and Log or SetButtonText messages across the
 * operation's blocks.
 */
namespace GarleZa.Core.Scripting;

/// <summary>Editing an operation's local variables keeps every name its blocks use.</summary>
public static class ProgramOperationLocalEdit
{
    /// <summary>
    /// localIndex equal to Locals.Count adds, and needs a replacement. Any other valid index
    /// replaces, or removes when the replacement is null. With 2 locals, index 2 adds, index 1 with
    /// null removes, and index 3 throws.
    /// </summary>
    public static FlightProgram ApplyLocal(FlightProgram source, string operationName, int localIndex, ProgramVariable? replacement)
    {
        var operationIndex = source.OperationIndex(operationName);
        if (operationIndex < 0) throw new ArgumentException(Loc.T("Unknown operation."));
        var operation = source.Operations[operationIndex];
        var adding = localIndex == operation.Locals.Count;
        if (localIndex < 0 || localIndex > operation.Locals.Count || (adding && replacement is null))
            throw new ArgumentOutOfRangeException(nameof(localIndex));
        var locals = new List<ProgramVariable>(operation.Locals);
        var oldName = adding ? null : locals[localIndex].Name;
        var oldType = adding ? (ProgramType?)null : locals[localIndex].Type;
        // The name is validated before the slot limit and type checks, so a bad name is reported
        // first.
        if (replacement is not null) CheckName(source, operation, replacement.Name, oldName);
        // The limit counts parameters and locals together and applies only when adding. Replacing
        // within a full operation is allowed.
        if (adding && operation.SlotCount >= 16)
            throw new ArgumentException(Loc.F("An operation can have at most {0} parameters and local variables in total.", 16));
        if (replacement is not null)
        {
            var type = replacement.Type;
            // A part-typed local is refused for both add and replace, whether or not the old local
            // is used.
            if (type.Kind == ProgramValueKind.Part) throw new ArgumentException(Loc.T("A local variable cannot hold a part."));
        }
        // Uses are counted by the old name, so a newly added local always has 0.
        var uses = oldName is null ? 0 : Uses(operation.Blocks, oldName);
        if (oldName is not null && uses > 0)
        {
            if (replacement is null) throw new ArgumentException(Loc.F("Local variable '{0}' is still used in {1}. Remove those uses first.", oldName, Places(uses)));
            var type = replacement.Type;
            // The type check applies only when the local is in use. An unused local may change
            // type freely.
            if (type != oldType) throw new ArgumentException(Loc.F("Local variable '{0}' is used in {1}, so its type cannot change. Remove those uses first.", oldName, Places(uses)));
        }
        if (adding) locals.Add(replacement!);
        else if (replacement is null) locals.RemoveAt(localIndex);
        else locals[localIndex] = replacement;
        var blocks = operation.Blocks;
        // Blocks are rewritten only for a used local whose name changes. Otherwise the existing
        // block list is reused.
        if (oldName is not null && replacement is not null && replacement.Name != oldName && uses > 0) blocks = Rename(blocks, oldName, replacement.Name);
        return WithOperation(source, operationIndex, new ProgramOperation(operation.Name, operation.Parameters, blocks, locals, operation.ReturnType));
    }

    public static FlightProgram ApplyReturnType(FlightProgram source, string operationName, ProgramType? returnType)
    {
        var operationIndex = source.OperationIndex(operationName);
        if (operationIndex < 0) throw new ArgumentException(Loc.T("Unknown operation."));
        var operation = source.Operations[operationIndex];
        // An unchanged return type returns the source program itself.
        if (returnType == operation.ReturnType) return source;
        if (returnType is { } type && type.Kind == ProgramValueKind.Part) throw new ArgumentException(Loc.T("An operation cannot return a part."));
        // Any change, including to or from no return type, is refused while value-returning Return
        // blocks or stored calls remain.
        var uses = ResultUses(source, operationName);
        if (uses > 0) throw new ArgumentException(Loc.F("The result is still used in {0}: Return values and blocks that store it. Remove those first.", Places(uses)));
        return WithOperation(source, operationIndex, new ProgramOperation(operation.Name, operation.Parameters, operation.Blocks, operation.Locals, returnType));
    }

    /// <summary>The Return blocks and stored calls that depend on an operation giving back a value.</summary>
    public static int ResultUses(FlightProgram program, string operationName)
    {
        var operationIndex = program.OperationIndex(operationName);
        if (operationIndex < 0) return 0;
        // Return blocks are counted only inside the operation itself. Stored calls are counted in
        // every event stack and every operation, including recursive calls.
        var count = CountReturns(program.Operations[operationIndex].Blocks);
        foreach (var stack in program.EventStacks) count += CountStoredCalls(stack.Blocks, operationName);
        foreach (var operation in program.Operations) count += CountStoredCalls(operation.Blocks, operationName);
        return count;
    }

    /// <summary>
    /// Counts blocks, not occurrences. A block naming the variable in both its value and its
    /// condition counts once, while blocks nested in Body and ElseBody are counted on their own.
    /// </summary>
    public static int Uses(IReadOnlyList<ProgramBlock> blocks, string name)
    {
        var count = 0;
        foreach (var block in blocks)
        {
            // Since && binds tighter than ||, a block's own Name counts only for SetVariable
            // blocks. Message text counts only for Log and SetButtonText blocks.
            if (block.Kind == ProgramBlockKind.SetVariable && block.Name == name || Names(block.Value, name) || Names(block.SecondaryValue, name) || Names(block.Condition, name)
                || (block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText && ProgramLogTemplate.Mentions(block.Message, name))
                || (block.Arguments.Any(argument => Names(argument, name)))) count++;
            count += Uses(block.Body, name) + Uses(block.ElseBody, name);
        }
        return count;
    }

    private static void CheckName(FlightProgram program, ProgramOperation operation, string name, string? oldName)
    {
        if (!FlightProgram.IsIdentifier(name)) throw new ArgumentException(Loc.T("Variable names may use letters, numbers, spaces, '.', ':', '_' or '-'."));
        // Keeping its own name is not a clash, so a local can be replaced with a new type under
        // the same name.
        if (name == oldName) return;
        // The order of these checks decides which clash is reported when a name is taken in
        // several places.
        var use = operation.SlotIndex(name) >= 0 ? Loc.T("a parameter or local variable of this operation")
            : program.VariableIndex(name) >= 0 ? Loc.T("a program variable")
            : program.ParameterIndex(name) >= 0 ? Loc.T("a program parameter")
            : program.RoleIndex(name) >= 0 ? Loc.T("a part role")
            : null;
        if (use is not null) throw new ArgumentException(Loc.F("The name '{0}' is already used by {1}. Pick another name.", name, use));
    }

    private static string Places(int count) => Loc.P(count, "{0} block", "{0} blocks");

    private static int CountReturns(IReadOnlyList<ProgramBlock> blocks)
    {
        var count = 0;
        foreach (var block in blocks)
        {
            // A Return without a value does not depend on a return type, so it is not counted.
            if (block.Kind == ProgramBlockKind.Return && block.Value is not null) count++;
            count += CountReturns(block.Body) + CountReturns(block.ElseBody);
        }
        return count;
    }

    private static int CountStoredCalls(IReadOnlyList<ProgramBlock> blocks, string operationName)
    {
        var count = 0;
        foreach (var block in blocks)
        {
            // A call counts as storing the result only when it has a SecondaryValue.
            if (block.Kind == ProgramBlockKind.CallOperation && block.Name == operationName && block.SecondaryValue is not null) count++;
            count += CountStoredCalls(block.Body, operationName) + CountStoredCalls(block.ElseBody, operationName);
        }
        return count;
    }

    private static bool Names(ProgramExpression? expression, string name)
    {
        if (expression is null) return false;
        // Only OperationArgument expressions refer to parameters and locals. A program variable
        // with the same name is not matched.
        if (expression.Kind == ProgramExpressionKind.OperationArgument && expression.Name == name) return true;
        for (var i = 0; i < expression.Operands.Count; i++) if (Names(expression.Operands[i], name)) return true;
        return false;
    }

    private static ProgramExpression? Rename(ProgramExpression? expression, string oldName, string newName)
    {
        // Subtrees without the name come back as the same instance, so unchanged expressions are
        // shared with the source.
        if (expression is null || !Names(expression, oldName)) return expression;
        var operands = new ProgramExpression[expression.Operands.Count];
        for (var i = 0; i < operands.Length; i++) operands[i] = Rename(expression.Operands[i], oldName, newName);
        var changed = expression.Kind == ProgramExpressionKind.OperationArgument && expression.Name == oldName;
        // The id and all other fields are carried over, and only the name of the matching node
        // changes.
        return new ProgramExpression(expression.Id, expression.Kind, expression.Type, expression.Number, expression.Boolean, changed ? newName : expression.Name, expression.Sensor, operands);
    }

    private static ProgramBlock[] Rename(IReadOnlyList<ProgramBlock> blocks, string oldName, string newName)
    {
        // Every block is rebuilt, including blocks with no use, with each field copied through
        // except the renamed ones.
        var result = new ProgramBlock[blocks.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var block = blocks[i];
            var arguments = new ProgramExpression?[block.Arguments.Count];
            for (var j = 0; j < arguments.Length; j++) arguments[j] = Rename(block.Arguments[j], oldName, newName);
            var logText = block.Kind is ProgramBlockKind.Log or ProgramBlockKind.SetButtonText;
            result[i] = new ProgramBlock(block.Id, block.Kind, block.Action, Rename(block.Value, oldName, newName), Rename(block.SecondaryValue, oldName, newName), Rename(block.Condition, oldName, newName),
                block.Kind == ProgramBlockKind.SetVariable && block.Name == oldName ? newName : block.Name,
                logText ? ProgramLogTemplate.Rename(block.Message, oldName, newName) : block.Message,
                block.Guidance, Rename(block.Body, oldName, newName), Rename(block.ElseBody, oldName, newName), arguments,
                block.TakeOverGuidance, block.Color, block.WaitForCompletion, block.Notice, block.NoElse, block.AskVariable, block.PauseGame);
        }
        return result;
    }

    private static FlightProgram WithOperation(FlightProgram source, int index, ProgramOperation replacement)
    {
        var operations = new ProgramOperation[source.Operations.Count];
        for (var i = 0; i < operations.Length; i++) operations[i] = i == index ? replacement : source.Operations[i];
        // Only the operation list is new. Event stacks, variables, parameters, roles and the other
        // operations are shared with the source.
        return new FlightProgram(source.Name, source.EventStacks, source.Parameters, source.Variables, operations, source.Roles, source.CinematicLock);
    }
}
