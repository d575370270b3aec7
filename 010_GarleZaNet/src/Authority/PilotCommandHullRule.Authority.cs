using System;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// Decides which pilot actions remain valid after the vehicle's hull changes: an action survives
/// unless it addresses a part (which the new hull may lack) or the old hull's stage list.
/// </summary>
public static class PilotCommandHullRule
{
    /// <summary>None is false; a value PilotActionKind does not name throws.</summary>
    public static bool SurvivesHullChange(PilotActionKind kind) => kind switch
    {
        _ when !Enum.IsDefined(kind) => throw new ArgumentOutOfRangeException(nameof(kind)),
        PilotActionKind.None or PilotActionKind.StageNext or PilotActionKind.ActivateStage
            or PilotActionKind.EditStages => false,
        _ => !PilotAction.RequiresPart(kind),
    };
}
