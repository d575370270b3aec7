using GarleZa.Core.Scripting;

namespace GarleZa.Core.Hud;

/// <summary>One line of program console output, with its time and colour.</summary>
public readonly record struct ProgramLogLine(double Seconds, string Text, ProgramColor Color);
