/*
 * Training always allows a capability, a program defers to its research rules and economy, and
 * otherwise only non-story progression allows it.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Pure, serialized-state predicates for custom-program capabilities.</summary>
public static class ProgramPolicy
{
    public static bool Allows(
        ProgressionState progression, ProgramCapability capability) =>
        progression.IsTraining
            ? true
            : progression.Program is { } program
                ? ProgramResearch.IsCapabilityAvailable(program.Rules, program.Economy, capability)
                : !progression.IsStory;
}
