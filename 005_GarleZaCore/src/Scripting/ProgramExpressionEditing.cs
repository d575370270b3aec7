/*
 * Edits immutable expression trees addressed by paths of operand indexes, then re-types each
 * edited tree so it still fits the type its end expects. Every edit copies the spine from root to
 * path with With and hands the whole new tree to Settle, which returns null when no typing fits.
 * Settle strips unneeded casts, and then Infer flattens the tree in pre-order. Infer seeds the
 * Solver with leaf types and the expected end type, propagates constraints and searches units for
 * number literals left open. Rebuild writes the solved types back. The choice lists behind the
 * menus run one edit per operator or operand and keep only the results that settle.
 */
namespace GarleZa.Core.Scripting;

public static class ProgramExpressionEditing
{
    /// <summary>
    /// Kinds listed here get a single wrap choice in WrapChoices, since the node in a later slot of
    /// these operators gives the same value as in the first.
    /// </summary>
    public static bool IsCommutative(ProgramExpressionKind kind) => kind is ProgramExpressionKind.Add
        or ProgramExpressionKind.Multiply
        or ProgramExpressionKind.Minimum
        or ProgramExpressionKind.Maximum
        or ProgramExpressionKind.Equal
        or ProgramExpressionKind.NotEqual
        or ProgramExpressionKind.And
        or ProgramExpressionKind.Or;

    /// <summary>
    /// The order here is the order of the results from WrapChoices and ReplaceChoices. AsUnit is
    /// handled by AddCastChoices when wrapping and is skipped when replacing.
    /// </summary>
    public static readonly IReadOnlyList<ProgramExpressionKind> MenuOperators =
    [
        ProgramExpressionKind.Negate,
        ProgramExpressionKind.Add,
        ProgramExpressionKind.Subtract,
        ProgramExpressionKind.Multiply,
        ProgramExpressionKind.Divide,
        ProgramExpressionKind.Absolute,
        ProgramExpressionKind.Sign,
        ProgramExpressionKind.Minimum,
        ProgramExpressionKind.Maximum,
        ProgramExpressionKind.Clamp,
        ProgramExpressionKind.Round,
        ProgramExpressionKind.Floor,
        ProgramExpressionKind.Ceiling,
        ProgramExpressionKind.Remainder,
        ProgramExpressionKind.Power,
        ProgramExpressionKind.SquareRoot,
        ProgramExpressionKind.NaturalLog,
        ProgramExpressionKind.Exponential,
        ProgramExpressionKind.Sine,
        ProgramExpressionKind.Cosine,
        ProgramExpressionKind.Tangent,
        ProgramExpressionKind.ArcSine,
        ProgramExpressionKind.ArcCosine,
        ProgramExpressionKind.ArcTangent,
        ProgramExpressionKind.ArcTangent2,
        ProgramExpressionKind.WrapAngle,
        ProgramExpressionKind.Less,
        ProgramExpressionKind.LessOrEqual,
        ProgramExpressionKind.Greater,
        ProgramExpressionKind.GreaterOrEqual,
        ProgramExpressionKind.Equal,
        ProgramExpressionKind.NotEqual,
        ProgramExpressionKind.And,
        ProgramExpressionKind.Or,
        ProgramExpressionKind.Not,
        ProgramExpressionKind.Select,
        ProgramExpressionKind.Random,
        ProgramExpressionKind.RandomInteger,
        ProgramExpressionKind.AsNumber,
        ProgramExpressionKind.AsUnit,
    ];

    public enum WrapPosition : byte { First, Second }
    /// <summary>
    /// InputIndex is the slot the wrapped node sits in. CastUnit is set only by AddCastChoices and
    /// is null for every other wrap. Result is the whole settled tree, not just the new node.
    /// </summary>
    public sealed record WrapChoice(ProgramExpressionKind Kind, int InputIndex, ProgramUnit? CastUnit, ProgramExpression Result);
    /// <summary>
    /// Result is the whole settled tree after the operator change.
    /// </summary>
    public sealed record ReplaceChoice(ProgramExpressionKind Kind, ProgramExpression Result);

    /// <summary>
    /// Follows the path one operand index at a time, so an empty path gives the root itself. Any
    /// index out of range at any depth gives null instead of throwing. Example: [1,0] gives
    /// root.Operands[1].Operands[0].
    /// </summary>
    public static ProgramExpression At(ProgramExpression root, IReadOnlyList<int> path)
    {
        var node = root;
        for (var i = 0; i < path.Count; i++)
        {
            if (path[i] < 0 || path[i] >= node.Operands.Count)
            {
                return null;
            }

            node = node.Operands[path[i]];
        }

        return node;
    }

    /// <summary>
    /// An empty prefix matches every path, and equal paths match each other. Example: [0,2] is a
    /// prefix of [0,2,1] but not of [0,1,2].
    /// </summary>
    public static bool IsPrefix(IReadOnlyList<int> prefix, IReadOnlyList<int> path)
    {
        if (prefix.Count > path.Count)
        {
            return false;
        }

        for (var i = 0; i < prefix.Count; i++)
        {
            if (prefix[i] != path[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the nodes along the path are rebuilt, each with a fresh operand array. Every sibling
    /// subtree is shared by reference with the old tree, and the old root is left as it was. Unlike
    /// At, an index outside the operands is not guarded here.
    /// </summary>
    public static ProgramExpression With(ProgramExpression root, IReadOnlyList<int> path, ProgramExpression replacement, int depth = 0)
    {
        if (depth == path.Count)
        {
            return replacement;
        }

        var operands = Copy(root.Operands);
        operands[path[depth]] = With(root.Operands[path[depth]], path, replacement, depth + 1);
        return WithOperands(root, operands);
    }

    /// <summary>
    /// Id, kind, stored type and literal fields are carried over unchanged. Only the operands
    /// differ, and types are left for Settle to solve.
    /// </summary>
    public static ProgramExpression WithOperands(ProgramExpression node, ProgramExpression[] operands) =>
        new(node.Id, node.Kind, node.Type, node.Number, node.Boolean, node.Name, node.Sensor, operands);

    /// <summary>
    /// Fills the slots a new operator needs with values that leave the wrapped node's value
    /// unchanged where the operator allows it. Examples: x+0, x*1, x/1, x^1 and clamp(x,0,1). When
    /// the node is the exponent, the base is 2, giving 2^x. Random gets the range 0 to 1, and
    /// RandomInteger gets 1 to 6. Number defaults are written as Scalar, but Infer lets unpinned
    /// literals take any unit.
    /// </summary>
    public static ProgramExpression DefaultInput(ProgramExpressionKind kind, int index, bool boolean, string id)
    {
        if (boolean)
        {
            // True leaves And unchanged, and false leaves Or unchanged. Not, Select and Equal also
            // get true here.
            return ProgramExpression.Flag(id, kind is not ProgramExpressionKind.Or);
        }

        var value = kind switch
        {
            ProgramExpressionKind.Multiply or ProgramExpressionKind.Divide => 1d,
            ProgramExpressionKind.Power => index == 0 ? 2d : 1d,
            ProgramExpressionKind.ArcTangent2 when index == 1 => 1d,
            ProgramExpressionKind.Clamp when index == 2 => 1d,
            ProgramExpressionKind.Random when index == 1 => 1d,
            ProgramExpressionKind.RandomInteger => index == 0 ? 1d : 6d,
            _ => 0d,
        };
        return ProgramExpression.Constant(id, value, ProgramUnit.Scalar);
    }

    /// <summary>
    /// A zero keeps the unit of the given type, so a reset literal starts in the unit its slot had.
    /// </summary>
    public static ProgramExpression Blank(ProgramType type, string id) =>
        type.Kind == ProgramValueKind.Boolean
            ? ProgramExpression.Flag(id, false)
            : ProgramExpression.Constant(id, 0, type.Unit);

    // Settle to the exact tree, else through a conversion between a plain number
    // and a fraction, else none.
    public static ProgramExpression Settle(ProgramExpression root, ProgramType? expected, IReadOnlySet<ProgramExpression> pinned = null)
    {
        var exact = SettleExact(root, expected, pinned);
        // The fallback runs only when the exact solve fails and the end expects a Scalar or
        // Fraction number. Example: if the end expects Fraction and the tree only types as Scalar,
        // the tree is solved as Scalar and wrapped in AsUnit. In the reverse case it is wrapped in
        // AsNumber.
        if (exact is null && expected is { Kind: ProgramValueKind.Number } ridden &&
            ridden.Unit is ProgramUnit.Scalar or ProgramUnit.Fraction)
        {
            var results = ProgramType.Number(ridden.Unit == ProgramUnit.Fraction ? ProgramUnit.Scalar : ProgramUnit.Fraction);
            var read = SettleExact(root, results, pinned);
            if (read is not null)
            {
                // The end still expects its own unit, so settling carries a
                // conversion node around the tree.
                var id = root.Id.Length > 70 ? root.Id[..70] : root.Id;
                var converted = ridden.Unit == ProgramUnit.Fraction
                    ? ProgramExpression.Apply(id + "-as-fraction", ProgramExpressionKind.AsUnit, ridden, read)
                    : ProgramExpression.Apply(id + "-as-number", ProgramExpressionKind.AsNumber, ridden, read);
                // A conversion whose own type does not come out as the expected one is dropped.
                // Settle then returns null, because exact is null.
                if (ProgramExpressionTyping.TypeOf(converted) == ridden)
                {
                    return converted;
                }
            }
        }

        // Only an exact result goes through ClampSlotLiteral; a converted result is returned as
        // built.
        return exact is not null
            ? ProgramTypeConstraints.ClampSlotLiteral(exact)
            : null;
    }

    private static ProgramExpression SettleExact(ProgramExpression root, ProgramType? expected, IReadOnlySet<ProgramExpression> pinned)
    {
        // WrapChoices stops at the same bound of 32, since a wrap adds a level above the node.
        if (ProgramExpressionTyping.Depth(root) > 32)
        {
            return null;
        }

        // Solve with redundant casts stripped, then strip what the solved types
        // leave redundant and solve once more.
        var stripped = NormalizeCasts(root);
        var exact = Infer(stripped, expected, pinned);
        if (exact is null)
        {
            return null;
        }

        var casts = NormalizeCasts(exact);
        // NormalizeCasts hands back the same instance when it strips nothing, so the second solve
        // runs only when the solved types made a cast redundant.
        var result = ReferenceEquals(casts, exact) ? exact : Infer(casts, expected, pinned);
        // The result must type through ProgramExpressionTyping as well and must equal the expected
        // type exactly when one is given.
        return result is not null && ProgramExpressionTyping.TypeOf(result) is { } type
            && (expected is not { } wanted || type == wanted) ? result : null;
    }

    // Replace the node at the path; where that does not settle and casts are
    // allowed, convert a number into the type its slot takes first.
    public static ProgramExpression Replace(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path,
        ProgramExpression node, Func<string> nextId, bool allowCast = false)
    {
        // The node is first tried as it is; a null from Settle without allowCast is passed
        // straight back.
        var whole = With(root, path, node);
        var settled = Settle(whole, expected);
        if (settled is not null || !allowCast)
        {
            return settled;
        }

        // The conversion is tried only for a number node whose slot accepts exactly one type.
        // Settle then runs again on the tree holding the cast.
        var slot = SlotType(root, expected, path);
        return slot is not null && ProgramExpressionTyping.TypeOf(node) is { Kind: ProgramValueKind.Number }
            && ProgramExpressionAuthoring.ConvertTo(node, slot.Value, nextId) is { } cast
            ? Settle(With(root, path, cast), expected)
            : null;
    }

    /// <summary>
    /// Finds the single type a slot accepts, or null when there is none or there are several. A
    /// boolean node's stored type answers at once. Otherwise a pinned zero constant is tried at
    /// each unit; pinning stops Infer from moving the probe to another unit. Example: under Sine
    /// only Radians settles, so the answer is Number(Radians). Beside an unpinned literal under
    /// Add, several units settle, so the answer is null.
    /// </summary>
    public static ProgramType? SlotType(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path)
    {
        var node = At(root, path);
        if (node is null)
        {
            return null;
        }

        if (node.Type.Kind == ProgramValueKind.Boolean)
        {
            return ProgramType.Boolean;
        }

        ProgramType? found = null;
        foreach (var unit in Enum.GetValues<ProgramUnit>())
        {
            var probe = ProgramExpression.Constant("slot-probe", 0, unit);
            var pinned = new HashSet<ProgramExpression> { probe };
            if (Settle(With(root, path, probe), expected, pinned) is not null)
            {
                if (found is not null)
                {
                    return null;
                }

                found = ProgramType.Number(unit);
            }
        }

        return found;
    }

    public static ProgramExpression Reset(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path, string id)
    {
        var node = At(root, path);
        if (node is null)
        {
            return null;
        }

        // The solved type is preferred to the stored one, and the blank then takes that type's
        // unit.
        var typed = ProgramExpressionTyping.TypeOf(node) is { } solved ? solved : node.Type;
        return Settle(With(root, path, Blank(typed, id)), expected);
    }

    public static IReadOnlyList<WrapChoice> WrapChoices(ProgramExpression root, ProgramType? expected,
        IReadOnlyList<int> path, Func<string> nextId)
    {
        var choices = new List<WrapChoice>();
        var node = At(root, path);
        // Leaves and bad paths get an empty list rather than null.
        if (node is null || ProgramExpressionTyping.Depth(root) >= 32)
        {
            return choices;
        }

        foreach (var kind in MenuOperators)
        {
            var count = ProgramExpressionTyping.OperandCount(kind);
            if (kind is ProgramExpressionKind.AsUnit)
            {
                // A unit cast is not a wrap with default inputs; it is offered only as a
                // conversion into the one type the slot takes.
                AddCastChoices(choices, root, expected, path, node, nextId);
                continue;
            }

            for (var input = 0; input < count; input++)
            {
                // A commutative operator has one wrap per node, in its first slot
                if (input > 0 && IsCommutative(kind))
                {
                    break;
                }

                // Only a boolean can become select's condition.
                if (kind == ProgramExpressionKind.Select && input == 0 && node.Type.Kind != ProgramValueKind.Boolean)
                {
                    continue;
                }

                // clamp takes the node only as its value, and select's else side
                // mirrors its then side.
                if ((kind == ProgramExpressionKind.Clamp && input > 0)
                    || (kind == ProgramExpressionKind.Select && input == 2))
                {
                    break;
                }

                // Each surviving slot is tried with a full Wrap and Settle, and only the slots
                // that settle become choices.
                if (Wrap(root, expected, path, kind, input, nextId) is { } wrapped)
                {
                    choices.Add(new WrapChoice(kind, input, null, wrapped));
                }
            }
        }

        return choices;
    }

    /// <summary>
    /// Places the node in slot inputIndex of a new operator and fills every other slot from
    /// DefaultInput. Each default takes its id from nextId before the new node takes its own.
    /// Example: Subtract at input 1 around x gives Subtract(0, x). The stored type of the new node
    /// is the cast unit or the node's own type, and Settle solves it again.
    /// </summary>
    public static ProgramExpression Wrap(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path,
        ProgramExpressionKind kind, int inputIndex, Func<string> nextId, ProgramUnit? castUnit = null)
    {
        var node = At(root, path);
        var arity = ProgramExpressionTyping.OperandCount(kind);
        // Leaf kinds have no operands, so they cannot wrap anything.
        if (node is null || arity == 0 || inputIndex < 0 || inputIndex >= arity)
        {
            return null;
        }

        var nodeIsBoolean = node.Type.Kind == ProgramValueKind.Boolean;
        var operands = new ProgramExpression[arity];
        for (var i = 0; i < arity; i++)
        {
            operands[i] = i == inputIndex
                ? node
                : DefaultInput(kind, i, InputIsBoolean(kind, i, nodeIsBoolean), nextId());
        }

        var result = ProgramExpression.Apply(nextId(), kind, castUnit is { } unit ? ProgramType.Number(unit) : node.Type, operands);
        return Settle(With(root, path, result), expected);
    }

    public static IReadOnlyList<ReplaceChoice> ReplaceChoices(ProgramExpression root, ProgramType? expected,
        IReadOnlyList<int> path, Func<string> nextId)
    {
        var choices = new List<ReplaceChoice>();
        var node = At(root, path);
        // Only operator nodes can change kind, so literals and other leaves give an empty list.
        if (node is null || node.Operands.Count == 0)
        {
            return choices;
        }

        foreach (var kind in MenuOperators)
        {
            // The node's own kind and the unit cast are skipped; every other operator is kept only
            // if ChangeOperator settles.
            if (kind != node.Kind && kind is not ProgramExpressionKind.AsUnit
                && ChangeOperator(root, expected, path, kind, nextId) is { } replaced)
            {
                choices.Add(new ReplaceChoice(kind, replaced));
            }
        }

        return choices;
    }

    /// <summary>
    /// Keeps the existing operands by position, drops those beyond the new arity and fills the
    /// missing ones from DefaultInput. Example: Add(a,b) to Clamp gives Clamp(a,b,1), and Add(a,b)
    /// to Negate gives Negate(a). Whether new slots are boolean depends on the first old operand.
    /// </summary>
    public static ProgramExpression ChangeOperator(ProgramExpression root, ProgramType? expected,
        IReadOnlyList<int> path, ProgramExpressionKind kind, Func<string> nextId)
    {
        var node = At(root, path);
        var arity = ProgramExpressionTyping.OperandCount(kind);
        if (node is null || arity == 0)
        {
            return null;
        }

        var operands = new ProgramExpression[arity];
        var nodeIsBoolean = node.Operands.Count > 0 && node.Operands[0].Type.Kind == ProgramValueKind.Boolean;
        for (var i = 0; i < arity; i++)
        {
            operands[i] = i < node.Operands.Count ? node.Operands[i] : DefaultInput(kind, i, InputIsBoolean(kind, i, nodeIsBoolean), nextId());
        }

        // Id and stored type are kept while the literal fields are given fixed values. Settle
        // re-solves the type, since Infer takes stored types only from leaves, pinned literals and
        // unit casts.
        var replaced = new ProgramExpression(node.Id, kind, node.Type, 0, false, null, ProgramSensorKind.MissionElapsed, operands);
        return Settle(With(root, path, replaced), expected);
    }

    /// <summary>
    /// Returns the index of each operand that can take the node's place and still settle; a leaf
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<int> UnwrapChoices(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path)
    {
        var choices = new List<int>();
        var node = At(root, path);
        if (node is null)
        {
            return choices;
        }

        for (var i = 0; i < node.Operands.Count; i++)
        {
            if (Settle(With(root, path, node.Operands[i]), expected) is not null)
            {
                choices.Add(i);
            }
        }

        return choices;
    }

    public static ProgramExpression Unwrap(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path, int operandIndex)
    {
        var node = At(root, path);
        return node is null || operandIndex < 0 || operandIndex >= node.Operands.Count
            ? null
            : Settle(With(root, path, node.Operands[operandIndex]), expected);
    }

    /// <summary>
    /// Select swaps its then and else sides and keeps the condition in place. Any other node with
    /// exactly two operands swaps those two, and every other node gives null.
    /// </summary>
    public static (int A, int B)? SwapPair(ProgramExpression node) => node.Kind switch
    {
        ProgramExpressionKind.Select => (1, 2),
        _ when node.Operands.Count == 2 => (0, 1),
        _ => null,
    };

    public static ProgramExpression Swap(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path)
    {
        var node = At(root, path);
        if (node is null || SwapPair(node) is not (var a, var b))
        {
            return null;
        }

        var swapped = Copy(node.Operands);
        (swapped[a], swapped[b]) = (swapped[b], swapped[a]);
        return Settle(With(root, path, WithOperands(node, swapped)), expected);
    }

    // Put the node back into a dropped wrapper: a literal at the path takes the
    // whole wrapper, else the node takes the first literal slot that settles.
    public static ProgramExpression Heal(ProgramExpression root, ProgramType? expected, IReadOnlyList<int> path, ProgramExpression dropped)
    {
        // A null from At means the path does not resolve, so there is nothing to heal.
        var node = At(root, path);
        if (node is null)
        {
            return null;
        }

        if (ProgramExpressionTyping.IsLiteral(node.Kind))
        {
            return Settle(With(root, path, dropped), expected);
        }

        // Literal slots are tried in operand order, and the first arrangement that settles is
        // returned. Null means none did.
        for (var i = 0; i < dropped.Operands.Count; i++)
        {
            if (!ProgramExpressionTyping.IsLiteral(dropped.Operands[i].Kind))
            {
                continue;
            }

            var arranged = Copy(dropped.Operands);
            arranged[i] = node;
            if (Settle(With(root, path, WithOperands(dropped, arranged)), expected) is { } healed)
            {
                return healed;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the whole tree with fresh ids and the same kinds, types and values. Operands are
    /// copied before their parent, so ids are drawn children-first: for Add(a,b) the order is a, b,
    /// then Add.
    /// </summary>
    public static ProgramExpression Reid(ProgramExpression node, Func<string> nextId)
    {
        var operands = new ProgramExpression[node.Operands.Count];
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = Reid(node.Operands[i], nextId);
        }

        return new ProgramExpression(nextId(), node.Kind, node.Type, node.Number, node.Boolean, node.Name, node.Sensor, operands);
    }

    // Strip casts the tree does not need: a number cast over a plain number, a cast into a plain
    // number, a unit cast undoing a number cast, and stacked casts. Settling puts back what is needed.
    public static ProgramExpression NormalizeCasts(ProgramExpression node)
    {
        var changed = false;
        // Children are normalized first, so the rules below see operands that are already
        // stripped.
        var operands = new ProgramExpression[node.Operands.Count];
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = NormalizeCasts(node.Operands[i]);
            changed |= !ReferenceEquals(operands[i], node.Operands[i]);
        }

        // The node is rebuilt only when a child changed, which keeps the same instance when
        // nothing was stripped.
        var current = changed ? WithOperands(node, operands) : node;
        // The Solver only asks that the base of Power and the operand of Sign be numbers, so a
        // number cast there is never needed.
        if (current.Kind is ProgramExpressionKind.Power or ProgramExpressionKind.Sign
            && current.Operands[0].Kind == ProgramExpressionKind.AsNumber)
        {
            var unwrapped = Copy(current.Operands);
            unwrapped[0] = current.Operands[0].Operands[0];
            current = WithOperands(current, unwrapped);
        }

        var scalar = ProgramType.Number(ProgramUnit.Scalar);
        while (current.Kind is ProgramExpressionKind.AsNumber or ProgramExpressionKind.AsUnit)
        {
            var operand = current.Operands[0];
            var inner = FixedType(operand);
            if (current.Kind == ProgramExpressionKind.AsNumber)
            {
                // FixedType is null while a literal inside may still change unit, and then the
                // cast stays.
                if (inner is { } from && from == scalar)
                {
                    current = operand;
                }
                else if (operand.Kind is ProgramExpressionKind.AsNumber or ProgramExpressionKind.AsUnit)
                {
                    // A number cast accepts any number, so a cast directly beneath it adds nothing
                    // and is skipped.
                    current = WithOperands(current, [operand.Operands[0]]);
                }
                else
                {
                    break;
                }
            }
            else if (current.Type == scalar)
            {
                current = operand;
            }
            else if (operand.Kind == ProgramExpressionKind.AsNumber && FixedType(operand.Operands[0]) is { } inside
                && inside == current.Type)
            {
                current = operand.Operands[0];
            }
            else if (operand.Kind == ProgramExpressionKind.AsNumber && operand.Operands[0].Kind == ProgramExpressionKind.AsUnit)
            {
                // The inner AsNumber and AsUnit pair is dropped, and the loop keeps collapsing any
                // chain that remains.
                current = WithOperands(current, [operand.Operands[0].Operands[0]]);
            }
            else
            {
                break;
            }
        }

        return current;
    }

    // The operand's own type, or null where a number literal inside it may still take any unit.
    private static ProgramType? FixedType(ProgramExpression node) =>
        HasNumberLiteral(node) ? null : ProgramExpressionTyping.TypeOf(node);

    private static bool HasNumberLiteral(ProgramExpression node)
    {
        // Any Number-kind node anywhere below counts, found by a depth-first walk that stops at
        // the first hit.
        if (node.Kind == ProgramExpressionKind.Number)
        {
            return true;
        }

        for (var i = 0; i < node.Operands.Count; i++)
        {
            if (HasNumberLiteral(node.Operands[i]))
            {
                return true;
            }
        }

        return false;
    }

    // Offer a cast of a number into the one type its slot takes, where that differs from its own.
    private static void AddCastChoices(List<WrapChoice> choices, ProgramExpression root, ProgramType? expected,
        IReadOnlyList<int> path, ProgramExpression node, Func<string> nextId)
    {
        // Only numbers whose slot accepts exactly one type, other than their own, are offered a
        // cast.
        if (node.Type.Kind != ProgramValueKind.Number || SlotType(root, expected, path) is not { } slot || slot == node.Type)
        {
            return;
        }

        var cast = ProgramExpressionAuthoring.ConvertTo(node, slot, nextId);
        var settled = Settle(With(root, path, cast), expected);
        if (settled is not null)
        {
            // Cast choices record input 0 and the target unit in CastUnit.
            choices.Add(new WrapChoice(ProgramExpressionKind.AsUnit, 0, slot.Unit, settled));
        }
    }

    /// <summary>
    /// Decides which default slots are booleans. And, Or and Not take only booleans, and a Select
    /// condition is always a boolean. Select branches and both Equal sides follow the wrapped node.
    /// Example: wrapping a flag in Equal gives Equal(flag, true).
    /// </summary>
    private static bool InputIsBoolean(ProgramExpressionKind kind, int index, bool nodeIsBoolean) => kind switch
    {
        ProgramExpressionKind.And or ProgramExpressionKind.Or or ProgramExpressionKind.Not => true,
        ProgramExpressionKind.Select => index == 0 || nodeIsBoolean,
        ProgramExpressionKind.Equal or ProgramExpressionKind.NotEqual => nodeIsBoolean,
        _ => false,
    };

    private static ProgramExpression[] Copy(IReadOnlyList<ProgramExpression> source)
    {
        // A fresh array, so that writing into it never touches the source operands.
        var copy = new ProgramExpression[source.Count];
        for (var i = 0; i < copy.Length; i++)
        {
            copy[i] = source[i];
        }

        return copy;
    }

    private static ProgramExpression Infer(ProgramExpression root, ProgramType? expected,
        IReadOnlySet<ProgramExpression> pinned)
    {
        var nodes = new List<ProgramExpression>();
        var parents = new List<int>();
        // Pre-order: index 0 is the root, and each node comes before its subtree.
        Flatten(root, -1, nodes, parents);

        var children = new int[nodes.Count][];
        for (var i = 0; i < nodes.Count; i++)
        {
            children[i] = new int[nodes[i].Operands.Count];
        }

        var filled = new int[nodes.Count];
        // Starting at 1 skips the root, whose parent is -1. Pre-order adds each child after its
        // earlier siblings, so the filled counters keep operand order.
        for (var i = 1; i < nodes.Count; i++)
        {
            children[parents[i]][filled[parents[i]]++] = i;
        }

        var types = new ProgramType?[nodes.Count];
        var state = new Solver(nodes, children, types);
        for (var i = 0; i < nodes.Count; i++)
        {
            // Number literals take any unit unless pinned; other leaves keep their own type.
            ProgramType? authored = nodes[i].Kind == ProgramExpressionKind.Number
                    ? pinned is not null && pinned.Contains(nodes[i]) ? nodes[i].Type : null
                    : ProgramExpressionTyping.IsLeaf(nodes[i].Kind) ? nodes[i].Type : null;
            // A failure here means a fixed leaf type contradicts a rule before propagation even
            // starts.
            if (authored is { } authority && !state.Unify(i, authority))
            {
                return null;
            }
        }

        // The expected end type fixes the root, node 0.
        if (expected is { } end && !state.Unify(0, end))
        {
            return null;
        }

        var budget = InferenceBudget;
        // Propagation fixes all it can by rule; Search then tries units for the literals still
        // open.
        if (!state.Propagate() || !Search(state, nodes, types, ref budget))
        {
            return null;
        }

        for (var i = 0; i < nodes.Count; i++)
        {
            // Search fills only number literals, so a node that no rule and no literal decides
            // fails the whole settle.
            if (types[i] is null)
            {
                return null;
            }
        }

        var index = 0;
        // Rebuild reads the types in the same pre-order that Flatten wrote them.
        return Rebuild(root, types, ref index);
    }

    /// <summary>
    /// Counts unit attempts across the whole recursive search, nested ones included. When it runs
    /// out, the search fails and Settle returns null.
    /// </summary>
    private const int InferenceBudget = 4096;

    // Literals left untyped by propagation are tried at each unit in turn, their own first,
    // within a shared budget of attempts.
    private static bool Search(Solver state, List<ProgramExpression> nodes, ProgramType?[] types, ref int budget)
    {
        var open = -1;
        // The first open literal in pre-order is decided first, and the recursion then picks the
        // next one.
        for (var i = 0; i < nodes.Count && open < 0; i++)
        {
            if (types[i] is null && nodes[i].Kind == ProgramExpressionKind.Number)
            {
                open = i;
            }
        }

        if (open < 0)
        {
            return true;
        }

        // The Solver holds this same types array, so copying the snapshot back in place undoes a
        // failed attempt. Assigning a new array would not reach the Solver.
        var snapshot = (ProgramType?[])types.Clone();
        bool Answer(ProgramUnit unit, ref int remaining)
        {
            if (--remaining < 0)
            {
                return false;
            }

            Array.Copy(snapshot, types, types.Length);
            return state.Unify(open, ProgramType.Number(unit)) && state.Propagate() && Search(state, nodes, types, ref remaining);
        }

        // The literal's stored unit is tried first, so a literal that fits keeps its unit.
        // Example: in Add(2,3) with no expected type, trying the first literal at its own unit
        // also fixes Add and the second literal, so one attempt ends the search.
        var preferred = nodes[open].Type.Unit;
        if (Answer(preferred, ref budget))
        {
            return true;
        }

        foreach (var unit in Enum.GetValues<ProgramUnit>())
        {
            if (unit != preferred && Answer(unit, ref budget))
            {
                return true;
            }
        }

        // Restoring on failure leaves the types as they were before this level's attempts.
        Array.Copy(snapshot, types, types.Length);
        return false;
    }

    private static void Flatten(ProgramExpression node, int parent, List<ProgramExpression> nodes, List<int> parents)
    {
        // parents[i] holds the index of node i's parent, and -1 for the root.
        nodes.Add(node);
        parents.Add(parent);
        var index = nodes.Count - 1;
        for (var i = 0; i < node.Operands.Count; i++)
        {
            Flatten(node.Operands[i], index, nodes, parents);
        }
    }

    private static ProgramExpression Rebuild(ProgramExpression node, ProgramType?[] types, ref int index)
    {
        // Infer has checked that every type is set, so Value does not fail here.
        var type = types[index++].Value;
        var operands = new ProgramExpression[node.Operands.Count];
        var changed = type != node.Type;
        for (var i = 0; i < operands.Length; i++)
        {
            operands[i] = Rebuild(node.Operands[i], types, ref index);
            changed |= !ReferenceEquals(operands[i], node.Operands[i]);
        }

        // The same instance is returned when neither the type nor any operand changed. This is
        // what lets SettleExact skip a second solve.
        if (!changed)
        {
            return node;
        }

        // Written in one unit and read at another, the stored value follows the unit so both read the same
        var number = node.Kind == ProgramExpressionKind.Number && type != node.Type
            ? ProgramUnitDisplay.FromDisplay(ProgramUnitDisplay.ToDisplay(node.Number, node.Type.Unit), type.Unit)
            : node.Number;
        return new ProgramExpression(node.Id, node.Kind, type, number, node.Boolean, node.Name, node.Sensor, operands);
    }

    // Propagates type constraints between each node and its operands until nothing changes.
    private sealed class Solver
    {
        private readonly List<ProgramExpression> _nodes;
        private readonly int[][] _children;
        private readonly ProgramType?[] _types;
        /// <summary>
        /// Set by each Unify that fills a type, and read by Propagate to decide whether another
        /// pass is needed.
        /// </summary>
        private bool _changed;

        private static readonly ProgramType NumberType = ProgramType.Number(ProgramUnit.Scalar);
        private static readonly ProgramType Angle = ProgramType.Number(ProgramUnit.Radians);

        public Solver(List<ProgramExpression> nodes, int[][] children, ProgramType?[] types)
        {
            _nodes = nodes;
            _children = children;
            _types = types;
        }

        /// <summary>
        /// A type once set is never overwritten; a different type is a conflict. Types only move
        /// from null to set during solving, and Search undoes them through the shared array.
        /// </summary>
        public bool Unify(int node, ProgramType type)
        {
            if (_types[node] is { } known)
            {
                return known == type;
            }

            // A number literal never takes a non-number type.
            if (_nodes[node].Kind == ProgramExpressionKind.Number && type.Kind != ProgramValueKind.Number)
            {
                return false;
            }

            _types[node] = type;
            _changed = true;
            return true;
        }

        /// <summary>
        /// Copies whichever side is known onto the other. Two open sides give no constraint yet and
        /// succeed.
        /// </summary>
        private bool Same(int a, int b)
        {
            if (_types[a] is { } left) return Unify(b, left);
            if (_types[b] is { } right) return Unify(a, right);
            return true;
        }

        // An untyped node may still turn out to be a number.
        private bool RequireNumber(int node) => _types[node] is not { } t || t.Kind == ProgramValueKind.Number;

        /// <summary>
        /// Full passes repeat until one sets no new type. This ends because each change fills an
        /// empty slot and no pass clears one.
        /// </summary>
        public bool Propagate()
        {
            do
            {
                _changed = false;
                for (var i = 0; i < _nodes.Count; i++)
                {
                    if (!Apply(i))
                    {
                        return false;
                    }
                }
            }
            while (_changed);
            return true;
        }

        private bool Apply(int i)
        {
            // Each rule returns false on a conflict, and the default lets leaves and unlisted
            // kinds through with no constraint.
            var children = _children[i];
            switch (_nodes[i].Kind)
            {
                case ProgramExpressionKind.Add:
                case ProgramExpressionKind.Subtract:
                case ProgramExpressionKind.Remainder:
                case ProgramExpressionKind.Minimum:
                case ProgramExpressionKind.Maximum:
                case ProgramExpressionKind.Random:
                case ProgramExpressionKind.RandomInteger:
                    // Result and both operands share one type, which must be a number. Random and
                    // RandomInteger tie their bounds together the same way.
                    return Same(i, children[0]) && Same(children[0], children[1]) && Same(i, children[1]) && RequireNumber(i);
                case ProgramExpressionKind.Clamp:
                    // All three clamp inputs and the result share one number type.
                    return Same(i, children[0]) && Same(children[0], children[1]) && Same(children[1], children[2])
                        && Same(i, children[1]) && Same(i, children[2]) && RequireNumber(i);
                case ProgramExpressionKind.Negate:
                case ProgramExpressionKind.Absolute:
                case ProgramExpressionKind.Floor:
                case ProgramExpressionKind.Ceiling:
                case ProgramExpressionKind.Round:
                    return Same(i, children[0]) && RequireNumber(i);
                case ProgramExpressionKind.Multiply:
                    return Product(i, children[0], children[1], divide: false);
                case ProgramExpressionKind.Divide:
                    return Product(i, children[0], children[1], divide: true);
                case ProgramExpressionKind.SquareRoot:
                case ProgramExpressionKind.NaturalLog:
                case ProgramExpressionKind.Exponential:
                    // These take and give plain Scalar numbers.
                    return Unify(i, NumberType) && Unify(children[0], NumberType);
                case ProgramExpressionKind.Sine:
                case ProgramExpressionKind.Cosine:
                case ProgramExpressionKind.Tangent:
                    // Trig functions take a Radians angle and give a plain number, and the inverse
                    // functions below do the reverse.
                    return Unify(i, NumberType) && Unify(children[0], Angle);
                case ProgramExpressionKind.ArcSine:
                case ProgramExpressionKind.ArcCosine:
                case ProgramExpressionKind.ArcTangent:
                    return Unify(i, Angle) && Unify(children[0], NumberType);
                case ProgramExpressionKind.WrapAngle:
                    return Unify(i, Angle) && Unify(children[0], Angle);
                case ProgramExpressionKind.ArcTangent2:
                    // Both atan2 inputs share one number unit, whatever it is, and the result is
                    // an angle.
                    return Unify(i, Angle) && Same(children[0], children[1]) && RequireNumber(children[0]);
                case ProgramExpressionKind.Power:
                    // Result and exponent are plain numbers, and the base may be a number of any
                    // unit.
                    return Unify(i, NumberType) && Unify(children[1], NumberType) && RequireNumber(children[0]);
                // sign and a number cast give a plain number whatever unit goes in
                case ProgramExpressionKind.AsNumber:
                case ProgramExpressionKind.Sign:
                    return Unify(i, NumberType) && RequireNumber(children[0]);
                // A unit cast takes a plain number and gives its own number type.
                case ProgramExpressionKind.AsUnit:
                    // The node's stored type is the cast target, so it must be a number type.
                    return Unify(children[0], NumberType) && _nodes[i].Type.Kind == ProgramValueKind.Number
                        && Unify(i, _nodes[i].Type);
                case ProgramExpressionKind.Less:
                case ProgramExpressionKind.LessOrEqual:
                case ProgramExpressionKind.GreaterOrEqual:
                case ProgramExpressionKind.Greater:
                    return Unify(i, ProgramType.Boolean) && Same(children[0], children[1]) && RequireNumber(children[0]);
                case ProgramExpressionKind.Equal:
                case ProgramExpressionKind.NotEqual:
                    // Unlike the ordering comparisons, equality also allows two booleans, as long
                    // as both sides share a type.
                    return Unify(i, ProgramType.Boolean) && Same(children[0], children[1]);
                case ProgramExpressionKind.And:
                case ProgramExpressionKind.Or:
                    return Unify(i, ProgramType.Boolean) && Unify(children[0], ProgramType.Boolean) && Unify(children[1], ProgramType.Boolean);
                case ProgramExpressionKind.Not:
                    return Unify(i, ProgramType.Boolean) && Unify(children[0], ProgramType.Boolean);
                case ProgramExpressionKind.Select:
                    // The condition is boolean, and the result and both branches share one type of
                    // any kind.
                    return Unify(children[0], ProgramType.Boolean) && Same(i, children[1]) && Same(children[1], children[2]) && Same(i, children[2]);
                default:
                    return true;
            }
        }

        private bool Product(int result, int a, int b, bool divide)
        {
            // Every side of a product must be a number, or still open.
            if (!RequireNumber(result) || !RequireNumber(a) || !RequireNumber(b))
            {
                return false;
            }

            var ta = _types[a];
            var tb = _types[b];
            var tr = _types[result];
            if (ta is { } left && tb is { } right)
            {
                // With both operand units known, the result unit comes from the unit algebra. A
                // null there means the combination has no unit and the product fails.
                var unit = divide ? ProgramUnitAlgebra.Divide(left.Unit, right.Unit) : ProgramUnitAlgebra.Multiply(left.Unit, right.Unit);
                return unit is not null && Unify(result, ProgramType.Number(unit.Value));
            }

            // With the result open and at most one operand known, nothing can be decided yet.
            if (tr is not { } homogeneous)
            {
                return true;
            }

            // With the result and one operand known, the other operand is solved from the result
            // unit. Example: result and first operand known, so the second becomes the one unit u
            // with Multiply(first, u) equal to the result unit.
            return ta is { } known
                ? Solve(b, u => (divide ? ProgramUnitAlgebra.Divide(known.Unit, u) : ProgramUnitAlgebra.Multiply(known.Unit, u)) == homogeneous.Unit)
                : tb is not { } other || Solve(a, u => (divide ? ProgramUnitAlgebra.Divide(u, other.Unit) : ProgramUnitAlgebra.Multiply(u, other.Unit)) == homogeneous.Unit);
        }

        // Fix the node's unit only when exactly one unit satisfies the constraint; leave it open when several do.
        private bool Solve(int node, Func<ProgramUnit, bool> works)
        {
            // No fitting unit fails propagation. A second fitting unit returns true at once and
            // leaves the node open.
            ProgramUnit? found = null;
            foreach (var unit in Enum.GetValues<ProgramUnit>())
            {
                if (works(unit))
                {
                    if (found is not null)
                    {
                        return true;
                    }

                    found = unit;
                }
            }

            return found is not null && Unify(node, ProgramType.Number(found.Value));
        }
    }
}
