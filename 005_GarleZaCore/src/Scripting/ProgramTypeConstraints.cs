using System;

namespace GarleZa.Core.Scripting;

// Manual slot values keep their kind and units.
public static class ProgramTypeConstraints
{
    public readonly record struct NumberRange(double Minimum, double Maximum, double EditorStep);

    /// Ranges attach to self-describing scalar units, not to a single helper. Only fractions are bounded.
    public static bool TryGetNumberRange(ProgramType type, out NumberRange range)
    {
        if (type.Kind == ProgramValueKind.Number && type.Unit == ProgramUnit.Fraction)
        {
            // The editor names and preserves the canonical 0–1 ratio.
            range = new NumberRange(Minimum: 0, Maximum: 1, EditorStep: 0.01);
            return true;
        }
        range = default;
        return false;
    }

    /// <summary>
    /// Non-finite input becomes 0 before clamping. A fraction of 1.5 clamps to 1. Other units pass
    /// unclamped.
    /// </summary>
    public static double ClampLiteral(ProgramType type, double value)
    {
        if (!double.IsFinite(value)) value = 0;
        return TryGetNumberRange(type, out NumberRange range) ? Math.Clamp(value, range.Minimum, range.Maximum) : value;
    }

    /// <summary>
    /// Only literals are clamped. The expression is rebuilt, copying every other field, only when
    /// the number changed.
    /// </summary>
    public static ProgramExpression ClampSlotLiteral(ProgramExpression value)
    {
        if (value.Kind != ProgramExpressionKind.Number) return value;
        double clamped = ClampLiteral(value.Type, value.Number);
        return clamped == value.Number ? value
            : new ProgramExpression(value.Id, value.Kind, value.Type, clamped, value.Boolean, value.Name, value.Sensor, value.Operands);
    }
}
