using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

/// <summary>
/// A rocket as saved and shared: its blueprint, its flight program (if readable), whether that
/// program is armed, why it is not usable (shown to the player), and an unreadable program's raw
/// text, kept so a save does not delete it.
/// </summary>
public sealed record CraftBlueprint(
    GridBlueprint Blueprint,
    FlightProgram? Program = null,
    string? ProgramWarning = null,
    bool ProgramArmed = true,
    PreservedFlightProgram? UnreadableProgram = null)
{
    public PreservedFlightProgram? UnreadableProgram { get; set; } = UnreadableProgram;
}
