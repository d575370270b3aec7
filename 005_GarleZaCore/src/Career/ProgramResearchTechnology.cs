using System.Collections.Generic;

namespace GarleZa.Core.Career;

/// <summary>One researchable technology and the capabilities its unlockable profiles require.</summary>
public sealed record ProgramResearchTechnology(
    string Id,
    string Title,
    string Branch,
    string Description,
    int ScienceCost,
    IReadOnlyList<string> PrerequisiteIds,
    IReadOnlyList<ProgramCapability> Capabilities);
