/*
 * Immutable value pairing a part id string with a minimum research XP figure.
 */
namespace GarleZa.Core.Career;

public readonly record struct CareerPartResearchRequirement(string PartId, int MinimumResearchXp);
