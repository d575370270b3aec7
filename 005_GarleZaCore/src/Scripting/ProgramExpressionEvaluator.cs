/*
 * Runs a compiled expression as a postfix stack machine over doubles. Each instruction does one of
 * three things: it pushes a leaf read from the host, rewrites the top slots in place, or moves the
 * instruction counter for a branch. Booleans travel as 1 and 0. Every guard reports through
 * host.Fault and then returns 0 at once, so a faulted run and a genuine zero return the same
 * value; only the host's fault record tells them apart. The caller supplies the stack array, which
 * must be large enough for the expression's deepest push, and the host's random state advances
 * with each random draw.
 */
using System;

namespace GarleZa.Core.Scripting;

/// <summary>The typed expression evaluator the compiler folds every
/// formula into.
///
/// It reads a compiled instruction array and a double stack, takes its
/// leaves from the host and reports every fault to it. A faulted
/// evaluation stops at once and answers 0.</summary>
internal static class ProgramExpressionEvaluator
{
    /// <summary>Evaluates one expression over the given stack, with the
    /// host supplying where its leaves come from and receiving its
    /// faults.</summary>
    internal static double Evaluate<THost>(
        CompiledProgramExpression expression,
        double[] stack,
        ref THost host)
        where THost : struct, IProgramExpressionHost
    {
        // top counts the filled slots: values are pushed with stack[top++], and stack[top - 1] is
        // always the current top.
        int top = 0;
        ExpressionInstruction[] instructions = expression.InstructionArray;
        // i is the instruction counter. Jump cases set it to their target minus one so that this
        // loop's i++ lands exactly on the target.
        for (int i = 0; i < instructions.Length; i++)
        {
            // The instruction is borrowed by reference and handed on with in to every host call
            // and fault report.
            ref readonly ExpressionInstruction instruction = ref instructions[i];
            switch (instruction.Opcode)
            {
                case ExpressionOpcode.Number:
                case ExpressionOpcode.Boolean:
                    // Boolean literals are carried in Number just like numeric constants, so both
                    // kinds push the same field.
                    stack[top++] = instruction.Number;
                    break;

                case ExpressionOpcode.Parameter:
                    // Parameters, variables and operation arguments are resolved by the host from
                    // instruction.Index alone.
                    stack[top++] = host.Parameter(instruction.Index);
                    break;

                case ExpressionOpcode.Variable:
                    stack[top++] = host.Variable(instruction.Index);
                    break;

                case ExpressionOpcode.OperationArgument:
                    stack[top++] = host.OperationArgument(instruction.Index);
                    break;

                case ExpressionOpcode.Sensor:
                    // A sensor read gets the whole instruction, not just an index, so the host can
                    // use any of its fields.
                    stack[top++] = host.Sensor(in instruction);
                    break;

                case ExpressionOpcode.PartSensor:
                    // This is the one leaf read that can fail. A failed read returns 0 without a
                    // Fault call here, so any report of that failure is left to the host's
                    // TryPartSensor.
                    if (!host.TryPartSensor(in instruction, out double legacyReading)) return 0;
                    stack[top++] = legacyReading;
                    break;

                case ExpressionOpcode.Add:
                    // Example with stack [2, 3] and top 2: PopBinary gives b = 3, top = 1, a = 2,
                    // and stack[0] becomes 5. The result overwrites the left operand's slot.
                    PopBinary(stack, ref top, out double addA, out double addB);
                    stack[top - 1] = addA + addB;
                    // The check runs after the store. On a fault, the bad value stays in the slot
                    // but is never read, because the method returns immediately.
                    if (!ValidArithmetic(ref host, stack[top - 1], addA, addB, in instruction,
                            Loc.T("addition overflowed"))) return 0;
                    break;

                case ExpressionOpcode.Subtract:
                    PopBinary(stack, ref top, out double subA, out double subB);
                    stack[top - 1] = subA - subB;
                    if (!ValidArithmetic(ref host, stack[top - 1], subA, subB, in instruction,
                            Loc.T("subtraction overflowed"))) return 0;
                    break;

                case ExpressionOpcode.Multiply:
                    PopBinary(stack, ref top, out double mulA, out double mulB);
                    stack[top - 1] = mulA * mulB;
                    if (!ValidArithmetic(ref host, stack[top - 1], mulA, mulB, in instruction,
                            Loc.T("multiplication overflowed"))) return 0;
                    break;

                case ExpressionOpcode.Divide:
                    PopBinary(stack, ref top, out double divA, out double divB);
                    // Only an exact zero divisor is caught, and -0.0 == 0, so a negative zero
                    // faults too. A finite value divided by zero would otherwise yield an infinity
                    // that ValidArithmetic would report only as an overflow.
                    if (divB == 0)
                    {
                        host.Fault(in instruction, Loc.T("division by zero"));
                        return 0;
                    }

                    stack[top - 1] = divA / divB;
                    // Example: 1e308 / 1e-308 is infinite from two finite operands, so it faults
                    // as an overflow.
                    if (!ValidArithmetic(ref host, stack[top - 1], divA, divB, in instruction,
                            Loc.T("division overflowed"))) return 0;
                    break;

                case ExpressionOpcode.Remainder:
                    PopBinary(stack, ref top, out double remA, out double remB);
                    if (remB == 0)
                    {
                        host.Fault(in instruction, Loc.T("remainder by zero"));
                        return 0;
                    }

                    stack[top - 1] = remA % remB;
                    // With a nonzero divisor, NaN still arises from an infinite dividend (for
                    // example infinity % 2) or from a NaN operand. This case gets its own message
                    // before the generic NaN check below.
                    if (double.IsNaN(stack[top - 1]))
                    {
                        host.Fault(in instruction, Loc.T("remainder is undefined"));
                        return 0;
                    }

                    break;

                case ExpressionOpcode.Negate:
                    stack[top - 1] = -stack[top - 1];
                    break;

                case ExpressionOpcode.Absolute:
                    stack[top - 1] = Math.Abs(stack[top - 1]);
                    break;

                case ExpressionOpcode.Minimum:
                    PopBinary(stack, ref top, out double minA, out double minB);
                    // A NaN operand makes Math.Min and Math.Max answer NaN, which the generic
                    // check after the switch reports.
                    stack[top - 1] = Math.Min(minA, minB);
                    break;

                case ExpressionOpcode.Maximum:
                    PopBinary(stack, ref top, out double maxA, out double maxB);
                    stack[top - 1] = Math.Max(maxA, maxB);
                    break;

                case ExpressionOpcode.Clamp:
                    // Clamp pops its three operands in reverse push order, so the high bound is on
                    // top. Example: [5, 0, 3] gives high 3, low 0, value 5; top drops from 3 to 1
                    // and stack[0] becomes 3.
                    double clampHigh = stack[--top];
                    double clampLow = stack[--top];
                    double clampValue = stack[top - 1];
                    // Math.Clamp throws an ArgumentException when min exceeds max, so this case is
                    // turned into a fault before the call.
                    if (clampLow > clampHigh)
                    {
                        host.Fault(in instruction, Loc.T("clamp minimum exceeds maximum"));
                        return 0;
                    }

                    stack[top - 1] = Math.Clamp(clampValue, clampLow, clampHigh);
                    break;

                case ExpressionOpcode.SquareRoot:
                    // -0.0 is not below zero, so it passes and its root is -0.0. A NaN also passes
                    // here, and its NaN root is caught by the generic check.
                    if (stack[top - 1] < 0)
                    {
                        host.Fault(in instruction, Loc.T("square root of a negative value"));
                        return 0;
                    }

                    stack[top - 1] = Math.Sqrt(stack[top - 1]);
                    break;

                case ExpressionOpcode.Sine:
                    // The trig functions answer NaN for an infinite input. Checking finiteness
                    // first reports both NaN and infinity with the finite-value message.
                    if (!RequireFinite(ref host, stack[top - 1], in instruction)) return 0;
                    stack[top - 1] = Math.Sin(stack[top - 1]);
                    break;

                case ExpressionOpcode.Cosine:
                    if (!RequireFinite(ref host, stack[top - 1], in instruction)) return 0;
                    stack[top - 1] = Math.Cos(stack[top - 1]);
                    break;

                case ExpressionOpcode.Tangent:
                    if (!RequireFinite(ref host, stack[top - 1], in instruction)) return 0;
                    stack[top - 1] = Math.Tan(stack[top - 1]);
                    break;

                case ExpressionOpcode.ArcSine:
                    // Comparisons with NaN are false, so a NaN passes this range test, and
                    // Math.Asin's NaN result is reported by the generic check instead.
                    if (stack[top - 1] < -1 || stack[top - 1] > 1)
                    {
                        host.Fault(
                            in instruction,
                            Loc.T("arcsine input is outside -1…1"));
                        return 0;
                    }

                    stack[top - 1] = Math.Asin(stack[top - 1]);
                    break;

                case ExpressionOpcode.ArcCosine:
                    if (stack[top - 1] < -1 || stack[top - 1] > 1)
                    {
                        host.Fault(
                            in instruction,
                            Loc.T("arccosine input is outside -1…1"));
                        return 0;
                    }

                    stack[top - 1] = Math.Acos(stack[top - 1]);
                    break;

                case ExpressionOpcode.ArcTangent:
                    if (!RequireFinite(ref host, stack[top - 1], in instruction)) return 0;
                    stack[top - 1] = Math.Atan(stack[top - 1]);
                    break;

                // floor/ceiling/round work on the value expressed in the
                // instruction's unit rather than on the raw internal value.
                case ExpressionOpcode.Floor:
                    // The value is converted with ProgramUnitDisplay.ToWholeNumberUnits using
                    // instruction.Number, floored, and divided by instruction.Number to bring it
                    // back to the internal scale.
                    stack[top - 1] = Math.Floor(ProgramUnitDisplay.ToWholeNumberUnits(stack[top - 1], instruction.Number)) / instruction.Number;
                    break;

                case ExpressionOpcode.Ceiling:
                    stack[top - 1] = Math.Ceiling(ProgramUnitDisplay.ToWholeNumberUnits(stack[top - 1], instruction.Number)) / instruction.Number;
                    break;

                case ExpressionOpcode.Round:
                    stack[top - 1] = Math.Round(ProgramUnitDisplay.ToWholeNumberUnits(stack[top - 1], instruction.Number)) / instruction.Number;
                    break;

                case ExpressionOpcode.Less:
                    PopBinary(stack, ref top, out double cmpLessA, out double cmpLessB);
                    // Comparisons push 1 or 0. Every comparison involving NaN is false, so Less
                    // answers 0 and NotEqual answers 1 when an operand is NaN.
                    stack[top - 1] = cmpLessA < cmpLessB ? 1 : 0;
                    break;

                case ExpressionOpcode.LessOrEqual:
                    PopBinary(stack, ref top, out double cmpLessEqualA, out double cmpLessEqualB);
                    stack[top - 1] = cmpLessEqualA <= cmpLessEqualB ? 1 : 0;
                    break;

                case ExpressionOpcode.Equal:
                    PopBinary(stack, ref top, out double cmpEqualA, out double cmpEqualB);
                    stack[top - 1] = cmpEqualA == cmpEqualB ? 1 : 0;
                    break;

                case ExpressionOpcode.NotEqual:
                    PopBinary(stack, ref top, out double cmpNotEqualA, out double cmpNotEqualB);
                    stack[top - 1] = cmpNotEqualA != cmpNotEqualB ? 1 : 0;
                    break;

                case ExpressionOpcode.GreaterOrEqual:
                    PopBinary(stack, ref top, out double cmpGreaterEqualA, out double cmpGreaterEqualB);
                    stack[top - 1] = cmpGreaterEqualA >= cmpGreaterEqualB ? 1 : 0;
                    break;

                case ExpressionOpcode.Greater:
                    PopBinary(stack, ref top, out double cmpGreaterA, out double cmpGreaterB);
                    stack[top - 1] = cmpGreaterA > cmpGreaterB ? 1 : 0;
                    break;

                case ExpressionOpcode.And:
                    PopBinary(stack, ref top, out double andA, out double andB);
                    // Both operands are already on the stack, and IsTrue treats any nonzero value
                    // as true, so 2 And -0.5 pushes 1.
                    stack[top - 1] = IsTrue(andA) && IsTrue(andB) ? 1 : 0;
                    break;

                case ExpressionOpcode.Or:
                    PopBinary(stack, ref top, out double orA, out double orB);
                    stack[top - 1] = IsTrue(orA) || IsTrue(orB) ? 1 : 0;
                    break;

                case ExpressionOpcode.Not:
                    stack[top - 1] = IsTrue(stack[top - 1]) ? 0 : 1;
                    break;

                // The eager ternary: both arms were already evaluated, and
                // the condition picks which answer survives.
                case ExpressionOpcode.Select:
                    // The false arm is on top, the true arm beneath it, and the condition below
                    // those. Example: [1, 10, 20] picks 10 into slot 0.
                    double whenFalse = stack[--top];
                    double whenTrue = stack[--top];
                    double condition = stack[top - 1];
                    double picked = IsTrue(condition) ? whenTrue : whenFalse;
                    stack[top - 1] = picked;
                    break;
                case ExpressionOpcode.ArcTangent2:
                    // Y is pushed first and X last, which matches Math.Atan2's argument order.
                    PopBinary(stack, ref top, out double atan2Y, out double atan2X);
                    if (!RequireFinite(ref host, atan2Y, in instruction) ||
                        !RequireFinite(ref host, atan2X, in instruction))
                        return 0;
                    stack[top - 1] = Math.Atan2(atan2Y, atan2X);
                    break;
                case ExpressionOpcode.Power:
                    PopBinary(stack, ref top, out double powerBase, out double powerExponent);
                    // Math.Pow answers NaN for a negative base with a fractional exponent, for
                    // example Pow(-8, 0.5). That NaN is reported here with its own message, as is
                    // any NaN operand.
                    stack[top - 1] = Math.Pow(powerBase, powerExponent);
                    if (double.IsNaN(stack[top - 1]))
                    {
                        host.Fault(
                            in instruction,
                            Loc.T("power of a negative value needs a whole exponent"));
                        return 0;
                    }

                    // This catches overflow from finite operands, for example Pow(10, 400), which
                    // is infinite.
                    if (!ValidArithmetic(ref host,
                            stack[top - 1],
                            powerBase,
                            powerExponent,
                            in instruction,
                            Loc.T("power overflowed")))
                    {
                        return 0;
                    }

                    break;

                case ExpressionOpcode.NaturalLog:
                    // The negated comparison also rejects NaN, since NaN > 0 is false. Zero is
                    // rejected before Math.Log could answer negative infinity.
                    if (!(stack[top - 1] > 0))
                    {
                        host.Fault(
                            in instruction,
                            Loc.T("logarithm needs a value above zero"));
                        return 0;
                    }

                    stack[top - 1] = Math.Log(stack[top - 1]);
                    break;

                case ExpressionOpcode.Exponential:
                    // The input is saved because its slot is overwritten. Passing 0 as the second
                    // operand means only the input's finiteness decides: Exp(710) faults, while
                    // Exp of infinity passes as infinity.
                    double exponential = stack[top - 1];
                    stack[top - 1] = Math.Exp(exponential);
                    if (!ValidArithmetic(ref host,
                            stack[top - 1],
                            exponential,
                            0,
                            in instruction,
                            Loc.T("exponential overflowed")))
                    {
                        return 0;
                    }

                    break;

                case ExpressionOpcode.Sign:
                    // Math.Sign answers -1, 0 or 1, and it is stored as a double.
                    stack[top - 1] = Math.Sign(stack[top - 1]);
                    break;

                case ExpressionOpcode.WrapAngle:
                    if (!RequireFinite(
                            ref host, stack[top - 1], in instruction))
                        return 0;
                    stack[top - 1] =
                        GuidanceKit.NormalizeAngle(stack[top - 1]);
                    break;

                // Short-circuit: the condition is left on the stack for the
                // jump.
                case ExpressionOpcode.JumpIfFalseKeep:
                    // The condition stays on the stack, so when the jump skips the following
                    // instructions, the kept value is what remains on top at the target.
                    if (!IsTrue(stack[top - 1])) i = instruction.Index - 1;
                    break;

                case ExpressionOpcode.JumpIfTrueKeep:
                    if (IsTrue(stack[top - 1])) i = instruction.Index - 1;
                    break;

                // The same branch with the condition consumed.
                case ExpressionOpcode.JumpIfFalsePop:
                    // This branch consumes its condition, so top can drop to 0 here, which is why
                    // the checks after the switch test top > 0.
                    if (!IsTrue(stack[--top])) i = instruction.Index - 1;
                    break;

                case ExpressionOpcode.Jump:
                    i = instruction.Index - 1;
                    break;

                // Random draws come from the host's random state; the two
                // bounds ride the stack.
                case ExpressionOpcode.Random:
                    // The bounds are popped low then high. host.RandomState() is passed by ref, so
                    // each draw advances the host's state and repeated evaluations give new
                    // values.
                    PopBinary(stack, ref top, out double randomLow, out double randomHigh);
                    if (!RequireFinite(ref host, randomLow, in instruction) ||
                        !RequireFinite(ref host, randomHigh, in instruction))
                    {
                        return 0;
                    }

                    stack[top - 1] = ProgramRandom.Between(ref host.RandomState(), randomLow, randomHigh);
                    break;

                case ExpressionOpcode.RandomInteger:
                    PopBinary(stack, ref top, out double wholeLow, out double wholeHigh);
                    if (!RequireFinite(ref host, wholeLow, in instruction) ||
                        !RequireFinite(ref host, wholeHigh, in instruction))
                    {
                        return 0;
                    }

                    // Both bounds are converted with ToWholeNumberUnits using instruction.Number,
                    // a whole value is drawn between them, and the draw is divided by
                    // instruction.Number to scale it back.
                    stack[top - 1] = ProgramRandom.WholeBetween(
                            ref host.RandomState(),
                            ProgramUnitDisplay.ToWholeNumberUnits(wholeLow, instruction.Number),
                            ProgramUnitDisplay.ToWholeNumberUnits(wholeHigh, instruction.Number))
                        / instruction.Number;
                    // A NaN from WholeBetween is reported with the empty-range message before the
                    // generic NaN check could claim it.
                    if (double.IsNaN(stack[top - 1]))
                    {
                        host.Fault(
                            in instruction,
                            Loc.T("no whole number lies between these bounds"));
                        return 0;
                    }

                    break;
            }

            // An instruction that left NaN on top of the stack faults.
            if (top > 0 && double.IsNaN(stack[top - 1]))
            {
                host.Fault(
                    in instruction,
                    Loc.T("operation produced an undefined value"));
                return 0;
            }

            // Hands each instruction's result to a host that traces reads.
            if (top > 0 && host.TracesReads) host.Trace(in instruction, stack[top - 1]);
        }

        // The answer is read from slot 0, which holds the final value when the instructions leave
        // a single value on the stack.
        return stack[0];
    }

    /// <summary>Truthiness: false is exactly zero, and a NaN condition
    /// is true.</summary>
    private static bool IsTrue(double value)
        => value != 0.0;

    /// <summary>Pops the two binary operands off the double stack and
    /// moves `top` to the result's slot.</summary>
    private static void PopBinary(
        double[] stack, ref int top, out double a, out double b)
    {
        // b is popped first because it was pushed last. a is only read, so its slot stays live and
        // receives the result.
        b = stack[--top];
        a = stack[top - 1];
    }

    /// <summary>Validates an arithmetic result: a NaN result faults, and
    /// a non-finite result faults unless an operand was already
    /// non-finite. Returns false when it faulted.</summary>
    private static bool ValidArithmetic<THost>(
        ref THost host,
        double result,
        double a,
        double b,
        in ExpressionInstruction instruction,
        string message)
        where THost : struct, IProgramExpressionHost
    {
        // An infinite operand exempts an infinite result, so infinity + 1 passes. Infinity -
        // infinity is NaN and still faults. Example: 1e308 * 10 faults, because both operands are
        // finite.
        if (double.IsNaN(result) ||
            (double.IsFinite(a) && double.IsFinite(b) && !double.IsFinite(result)))
        {
            host.Fault(in instruction, message);
            return false;
        }

        return true;
    }

    /// <summary>The single-argument call contract: NaN or infinity is a
    /// fault, not a value to answer.</summary>
    private static bool RequireFinite<THost>(
        ref THost host,
        double value,
        in ExpressionInstruction instruction)
        where THost : struct, IProgramExpressionHost
    {
        if (double.IsFinite(value)) return true;
        host.Fault(in instruction, Loc.T("operation needs a finite value"));
        return false;
    }
}
