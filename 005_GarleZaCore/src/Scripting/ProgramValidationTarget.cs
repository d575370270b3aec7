namespace GarleZa.Core.Scripting;

/// <summary>The block or expression a validation issue concerns, for marking it on the canvas.</summary>
public readonly record struct ProgramValidationTarget(string? BlockId, string? EventId);

/// <summary>
/// Maps a validation message back to the block or expression it names. The checks word their
/// messages around ids ("block 'repeat-1' is empty", "expression 'c2' needs Boolean"), so the
/// quoted id is the whole story.
/// </summary>
public static class ProgramValidationLocator
{
    /// <summary>
    /// The closing apostrophe is part of each token, so only a quoted id counts; a bare "block"
    /// without quotes never matches.
    /// </summary>
    private const string BlockToken = "block '";
    private const string ExpressionToken = "expression '";

    public static ProgramValidationTarget Locate(
        string message,
        IReadOnlyList<ProgramEventStack> events,
        IReadOnlyList<ProgramOperation> operations)
    {
        // An empty message, or one naming no id found below, yields default with both fields null,
        // so nothing is marked.
        if (string.IsNullOrEmpty(message)) return default;

        // A block id is looked for first; only without one is an expression id read.
        var blockId = QuotedAfter(message, BlockToken);
        // Only a nonempty id reaches here; "block ''" yields null and falls through to the
        // expression search.
        if (blockId is not null)
        {
            // Events are searched before operations and the first stack holding the id wins, so an
            // id repeated across stacks resolves to the earliest event.
            for (var i = 0; i < events.Count; i++)
                if (ContainsBlock(events[i].Blocks, blockId)) return new ProgramValidationTarget(blockId, events[i].Id);
            for (var i = 0; i < operations.Count; i++)
                if (ContainsBlock(operations[i].Blocks, blockId)) return new ProgramValidationTarget(blockId, null);
            return default;
        }

        var expressionId = QuotedAfter(message, ExpressionToken);
        if (expressionId is null) return default;

        for (var i = 0; i < events.Count; i++)
        {
            var stack = events[i];
            // An expression in an event's own condition belongs to no block, so only the event is
            // marked.
            if (Contains(stack.Condition, expressionId)) return new ProgramValidationTarget(null, stack.Id);
            var owner = BlockOwning(stack.Blocks, expressionId);
            if (owner is not null) return new ProgramValidationTarget(owner, stack.Id);
        }
        for (var i = 0; i < operations.Count; i++)
        {
            var owner = BlockOwning(operations[i].Blocks, expressionId);
            if (owner is not null) return new ProgramValidationTarget(owner, null);
        }
        return default;
    }

    private static string? QuotedAfter(string message, string token)
    {
        // Ordinal, so ids match case-sensitively, as every comparison below does.
        var start = message.IndexOf(token, StringComparison.Ordinal);
        if (start < 0) return null;
        start += token.Length;
        var end = message.IndexOf('\'', start);
        // The id runs to the next apostrophe, so an id containing one is cut short there.
        return end <= start ? null : message[start..end];
    }

    private static bool ContainsBlock(IReadOnlyList<ProgramBlock> blocks, string id)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            if (string.Equals(block.Id, id, StringComparison.Ordinal)
                || ContainsBlock(block.Body, id) || ContainsBlock(block.ElseBody, id))
                return true;
        }
        return false;
    }

    /// <returns>The id of the block whose own expression tree holds the expression, or null.</returns>
    private static string? BlockOwning(IReadOnlyList<ProgramBlock> blocks, string expressionId)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            // A block's own expressions are checked before its bodies, and a nested block's
            // expressions are not in its parent's tree, so the innermost block holding the
            // expression is returned.
            if (Contains(block.Value, expressionId) || Contains(block.SecondaryValue, expressionId)
                || Contains(block.Condition, expressionId))
                return block.Id;
            for (var a = 0; a < block.Arguments.Count; a++)
                if (Contains(block.Arguments[a], expressionId)) return block.Id;
            if (BlockOwning(block.Body, expressionId) is { } body) return body;
            if (BlockOwning(block.ElseBody, expressionId) is { } otherwise) return otherwise;
        }
        return null;
    }

    private static bool Contains(ProgramExpression? expression, string id)
    {
        if (expression is null) return false;
        if (string.Equals(expression.Id, id, StringComparison.Ordinal)) return true;
        for (var i = 0; i < expression.Operands.Count; i++)
            if (Contains(expression.Operands[i], id)) return true;
        return false;
    }
}
