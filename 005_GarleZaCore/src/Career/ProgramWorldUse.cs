using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Career;

/// <summary>What the program now asks of the world: its designs and the kinds of activity it uses.</summary>
public sealed record ProgramWorldUse(
    IReadOnlyList<GridBlueprint> Designs,
    bool FlightPrograms = false,
    bool CrewOnEva = false,
    bool BeyondHomeStar = false);
