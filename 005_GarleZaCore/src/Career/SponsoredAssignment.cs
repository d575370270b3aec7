/*
 * Defines one fixed sponsored mission: a scenario flight in an isolated world with a supplied
 * rocket, in which the crew must pass 3,000 m above earth and then be recovered alive. Both
 * objectives are built once as static fields and shared between the mission's full objective list
 * and its two phases. Missions wraps that single mission in a catalog.
 */
using GarleZa.Core.Missions;

namespace GarleZa.Core.Career;

public static class SponsoredAssignment
{
    public const string MissionId = "sponsored_research_flight";
    public const long FundsReward = 10_000;
    public const int TemplateVersion = 1;

    /// <summary>
    /// The threshold is fixed at 3000 m whatever the system scale, matching the 3 km stated in the
    /// summary text.
    /// </summary>
    private static readonly ReachAltitudeObjective Altitude = new()
    {
        Id = "research_altitude",
        BodyId = "earth",
        ThresholdMetres = 3000,
        ScaleWithSystem = false,
    };

    private static readonly RecoverThisFlightObjective Recovery = new()
    {
        Id = "crew_return",
        BodyId = "earth",
        RequireLivingCrew = true,
    };

    /// <summary>
    /// The summary repeats the 3 km and 10,000-fund figures as literal text, so changing the
    /// altitude threshold or FundsReward also means editing this string.
    /// </summary>
    public static MissionDef Mission { get; } = new()
    {
        Id = MissionId,
        Title = Loc.Mark("Sponsored research flight"),
        Summary = Loc.Mark("Fly a supplied capsule above 3 km and return its crew safely to earn 10,000 funds."),
        StartKind = MissionStartKind.Scenario,
        WorldMode = MissionWorldMode.Isolated,
        ScenarioId = MissionId,
        ScenarioVersion = 1,
        Skill = MissionSkill.Recover,
        Difficulty = MissionDifficulty.Gentle,
        EstimatedMinutes = 4,
        Scope = MissionScope.SameVessel,
        SuppliedRocket = true,
        AllowEva = false,
        FailOnCrewDeath = true,
        Objectives = [Altitude, Recovery],
        Phases =
        [
            new MissionPhaseDef
            {
                Id = "research",
                Title = Loc.Mark("Research flight"),
                Objectives = [Altitude],
            },
            new MissionPhaseDef
            {
                Id = "return",
                Title = Loc.Mark("Return the crew safely"),
                Objectives = [Recovery],
            },
        ],
        CompleteFlavour = Loc.Mark("Assignment complete. Return to collect the sponsored-flight payment."),
    };

    public static MissionCatalog Missions { get; } = new([Mission]);
}
