/*
 * Defines missions as data: a mission holds objectives, optional phases, bonuses, a reward and
 * start settings. A phase holds objectives and guidance steps, and a step carries its text and
 * what it points at. Each class has a parameterless constructor and a copy constructor. The copy
 * constructor fills every property, including the required ones, so a caller can clone a
 * definition and override chosen init properties in an object initializer. Lists and other
 * reference-typed properties are assigned by reference, so a copy shares them with its source.
 */
using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Missions;

public sealed class GuidanceStepDef
{
    public GuidanceStepDef() { }
    /// <summary>
    /// SetsRequiredMembers lets this constructor be used without setting Id, Title and Body again
    /// in an initializer.
    /// </summary>
    [SetsRequiredMembers]
    public GuidanceStepDef(GuidanceStepDef source)
    {
        Id = source.Id;
        Title = source.Title;
        Body = source.Body;
        DesktopBody = source.DesktopBody;
        MobileBody = source.MobileBody;
        FocusKind = source.FocusKind;
        FocusKey = source.FocusKey;
        FocusPartChoice = source.FocusPartChoice;
        CompletionKey = source.CompletionKey;
        Optional = source.Optional;
        Acknowledge = source.Acknowledge;
        Pinned = source.Pinned;
    }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public string DesktopBody { get; init; }
    public string MobileBody { get; init; }
    public GuidanceFocusKind FocusKind { get; init; }
    public string FocusKey { get; init; }
    /// <summary>
    /// Nullable, so a step can name a part choice to focus or none at all.
    /// </summary>
    public PartChoice? FocusPartChoice { get; init; }
    public string CompletionKey { get; init; }
    public bool Optional { get; init; }
    public bool Acknowledge { get; init; }
    public bool Pinned { get; init; }

    /// <summary>
    /// True for nine focus kinds, all builder-screen targets; any other kind, such as the default
    /// enum value, is not builder guidance unless that value is one of these nine.
    /// </summary>
    public bool IsBuilderGuidance =>
        FocusKind is GuidanceFocusKind.PalettePart or GuidanceFocusKind.PlacedPart or
                     GuidanceFocusKind.PartSettingsButton or GuidanceFocusKind.PartSetting or
                     GuidanceFocusKind.StageRow or GuidanceFocusKind.LaunchButton or
                     GuidanceFocusKind.PaletteTab or GuidanceFocusKind.PaletteWidthFilter or
                     GuidanceFocusKind.BuilderControl;

    /// <summary>Platform body copy, falling back to <see cref="Body"/>.</summary>
    public string BodyFor(bool mobile) => mobile ? MobileBody ?? Body : DesktopBody ?? Body;
}

public sealed class MissionPhaseDef
{
    /// <summary>
    /// Defaults to an empty array, so a phase without guidance can still be enumerated safely.
    /// </summary>
    public IReadOnlyList<GuidanceStepDef> GuidanceSteps { get; init; } = Array.Empty<GuidanceStepDef>();

    public MissionPhaseDef() { }
    [SetsRequiredMembers]
    public MissionPhaseDef(MissionPhaseDef source)
    {
        Id = source.Id;
        Title = source.Title;
        // Objectives and GuidanceSteps are shared with the source phase, not cloned.
        Objectives = source.Objectives;
        GuidanceSteps = source.GuidanceSteps;
    }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required IReadOnlyList<MissionObjective> Objectives { get; init; }
}

public sealed class MissionDef
{
    /// <summary>
    /// These defaults apply to a new definition; the copy constructor overwrites every one with the
    /// source's value.
    /// </summary>
    public string ChapterId { get; init; } = "academy";
    public MissionStartKind StartKind { get; init; } = MissionStartKind.PersistentOperation;
    public MissionSkill Skill { get; init; } = MissionSkill.Pilot;
    public MissionDifficulty Difficulty { get; init; } = MissionDifficulty.Standard;
    public int EstimatedMinutes { get; init; } = 5;
    public int ScenarioVersion { get; init; } = 1;
    /// <summary>
    /// Empty-array defaults mean callers can enumerate these lists without a null check.
    /// </summary>
    public IReadOnlyList<string> DiscoveryBodyIds { get; init; } = Array.Empty<string>();
    public bool AllowEva { get; init; } = true;
    public IReadOnlyList<string> LoanedPartIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<PartChoice> LoanedPartChoices { get; init; } = Array.Empty<PartChoice>();
    public IReadOnlyList<MissionPhaseDef> Phases { get; init; } = Array.Empty<MissionPhaseDef>();

    public MissionDef() { }
    /// <summary>
    /// Copies all properties, the defaulted ones included, so the copy matches the source field for
    /// field.
    /// </summary>
    [SetsRequiredMembers]
    public MissionDef(MissionDef source)
    {
        Id = source.Id;
        Title = source.Title;
        Summary = source.Summary;
        ChapterId = source.ChapterId;
        CriticalOrder = source.CriticalOrder;
        StartKind = source.StartKind;
        WorldMode = source.WorldMode;
        Skill = source.Skill;
        Difficulty = source.Difficulty;
        EstimatedMinutes = source.EstimatedMinutes;
        ScenarioId = source.ScenarioId;
        ScenarioVersion = source.ScenarioVersion;
        DiscoveryBodyIds = source.DiscoveryBodyIds;
        BuilderTemplateId = source.BuilderTemplateId;
        SuppliedRocket = source.SuppliedRocket;
        AllowRepeatedStartKind = source.AllowRepeatedStartKind;
        AllowEva = source.AllowEva;
        LoanedPartIds = source.LoanedPartIds;
        LoanedPartChoices = source.LoanedPartChoices;
        // Phases, Objectives, Bonuses, Requirements and Reward are shared references, so a nested
        // object mutated through the copy also changes in the source.
        Phases = source.Phases;
        Objectives = source.Objectives;
        PrerequisiteIds = source.PrerequisiteIds;
        Requirements = source.Requirements;
        Scope = source.Scope;
        Reward = source.Reward;
        Bonuses = source.Bonuses;
        CompleteFlavour = source.CompleteFlavour;
        SideMission = source.SideMission;
        FailOnCrewDeath = source.FailOnCrewDeath;
    }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public int CriticalOrder { get; init; }
    public MissionWorldMode WorldMode { get; init; }
    public string ScenarioId { get; init; }
    public string BuilderTemplateId { get; init; }
    public bool SuppliedRocket { get; init; }
    public bool AllowRepeatedStartKind { get; init; }
    public required IReadOnlyList<MissionObjective> Objectives { get; init; }
    public IReadOnlyList<string> PrerequisiteIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each definition gets its own ProgressionRequirement instance unless an initializer replaces
    /// it.
    /// </summary>
    public ProgressionRequirement Requirements { get; init; } = new();
    public MissionScope Scope { get; init; }
    /// <summary>
    /// Has no default, so it stays null unless the mission sets a reward.
    /// </summary>
    public MissionReward Reward { get; init; }
    public IReadOnlyList<MissionBonusDef> Bonuses { get; init; } = Array.Empty<MissionBonusDef>();
    public string CompleteFlavour { get; init; }
    public bool SideMission { get; init; }
    public bool FailOnCrewDeath { get; init; }
}
