/*
 * Immutable value pairing a part choice with a minimum research XP figure.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

public readonly record struct CareerPartChoiceResearchRequirement(PartChoice Choice, int MinimumResearchXp);
