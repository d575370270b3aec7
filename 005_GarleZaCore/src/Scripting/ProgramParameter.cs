/*
 * Describes one program parameter and normalises its inputs on construction. Blank names and
 * labels get fallbacks, NaN bounds become infinite, the bounds are narrowed to any range the type
 * imposes, and the default is forced into that range.
 */
namespace GarleZa.Core.Scripting;

public sealed class ProgramParameter
{
    public ProgramParameter(
        string name,
        string label,
        ProgramType type,
        double defaultValue,
        double minimum = double.NegativeInfinity,
        double maximum = double.PositiveInfinity,
        bool exposed = true,
        bool adjustable = false)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "parameter" : name.Trim();
        Label = string.IsNullOrWhiteSpace(label) ? Name : label.Trim();
        Type = type;
        Minimum = double.IsNaN(minimum) ? double.NegativeInfinity : minimum;
        Maximum = double.IsNaN(maximum) ? double.PositiveInfinity : maximum;
        if (ProgramTypeConstraints.TryGetNumberRange(type, out var range))
        {
            Minimum = Math.Max(Minimum, range.Minimum);
            Maximum = Math.Min(Maximum, range.Maximum);
        }
        // Narrowing can leave an empty range: bounds 20..30 on a type limited to 0..10 give 20..10
        // and throw.
        if (Minimum > Maximum) throw new ArgumentException("parameter minimum exceeds maximum");
        // Boolean defaults become exactly 1 or 0 and skip the clamp. Other kinds replace NaN or
        // infinity with 0 and then clamp, so with bounds 5..10 a NaN default becomes 5.
        DefaultValue = type.Kind == ProgramValueKind.Boolean
            ? defaultValue != 0 ? 1 : 0
            : Math.Clamp(double.IsFinite(defaultValue) ? defaultValue : 0, Minimum, Maximum);
        Exposed = exposed;
        Adjustable = adjustable;
    }

    public string Name { get; }
    public string Label { get; }
    public ProgramType Type { get; }
    public double DefaultValue { get; }
    public double Minimum { get; }
    public double Maximum { get; }
    public bool Exposed { get; }
    public bool Adjustable { get; }
}
