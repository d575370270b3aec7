namespace GarleZa.Core.Scripting;

/// <summary>A name bound to an expression kind and its result type.</summary>
public sealed record ProgramFormulaName(
    string Name,
    ProgramExpressionKind Kind,
    ProgramType Type);
