namespace GarleZa.Core.Sim;

using System;
using System.Linq;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

/// <summary>
/// One script runner's mission: a folio rocket, the body it leaves and the
/// program that flies it.
/// </summary>
public sealed class ScriptMissionDef
{
    /// <summary>A readable id.</summary>
    public string Id { get; init; } = "";

    public string Name { get; init; } = "Mission";

    public string Description { get; init; } = "";

    /// <summary>The folio rocket.</summary>
    public GridBlueprint Blueprint { get; init; } = new();

    public string VesselName { get; init; } = "Vessel";

    /// <summary>The body to leave from, by planet art id.</summary>
    public string StartBodyId { get; init; } = "earth";

    /// <summary>Where on the rim the vessel stands, in angle terms away from the east.</summary>
    public double SpawnAngleRad { get; init; } = -System.Math.PI / 2.0;

    public double ExtraClearanceMetres { get; init; } = 8;

    public string? SpawnStructureId { get; init; }

    public double StartOrbitAltitudeM { get; init; }

    /// <summary>The body the default program burns towards.</summary>
    public string? NavTargetBodyId { get; init; }

    /// <summary>
    /// Default program has one phase, "Flight", with no rules.
    /// </summary>
    public MissionProgram Program { get; init; } = new("Program", new[] { new ProgramPhase("Flight", Array.Empty<ProgramRule>()) });

    public bool IsUserAuthored { get; init; }
}
