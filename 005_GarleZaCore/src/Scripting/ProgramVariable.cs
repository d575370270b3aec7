namespace GarleZa.Core.Scripting;

/// <summary>
/// A named value a program reads back at launch, afresh each flight: the engine writes its initial
/// value, and each run starts from it again. The initial value is an expression like any input.
/// </summary>
public sealed class ProgramVariable
{
    public ProgramVariable(
        string name,
        ProgramType type,
        ProgramExpression initialValue)
    {
        // A blank name becomes "variable" and others are trimmed, so "  alt " and "alt" name the
        // same variable.
        Name = string.IsNullOrWhiteSpace(name) ? "variable" : name.Trim();
        Type = type;
        // The initial value is not checked against Type here; ToParameter refuses a mismatch.
        InitialValue = initialValue;
    }

    public string Name { get; }

    public ProgramType Type { get; }

    public ProgramExpression InitialValue { get; }
}
