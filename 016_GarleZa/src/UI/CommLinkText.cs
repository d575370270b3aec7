using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>The comm-link loss as the player sees it, worded once for every place that
/// shows it (VIEW.md §4, §9).</summary>
public static class CommLinkText
{
    /// <summary>The flag's word.</summary>
    public static string Title => Loc.T("NO LINK");

    /// <summary>The line a program command answers with when the craft cannot hear it
    /// (PROGRAMS.md §4.3).</summary>
    public static string ProgramCommandsBlocked
        => Loc.T("No link: program commands cannot reach this craft.");

    /// <summary>True when the flag should be raised: the craft has no control.</summary>
    public static bool Shows(CommLink link)
        => !link.HasControl;

    /// <summary>Why nobody is commanding, in one sentence ending in the way back up.</summary>
    public static string Reason(CommLink link) => link.Status switch
    {
        CommLinkStatus.NoDish => Loc.T("This craft has no dish. Only a program can fly it."),
        CommLinkStatus.DishStowed => Loc.T("Deploy the dish to link this craft."),
        _ => Loc.T("No line of sight to crew or a ground station."),
    };

    /// <summary>What the craft did on its own to stay safe, or null when it did nothing.</summary>
    public static string? FailSafe(CommLink link) => link.FailSafe switch
    {
        CommFailSafe.Cut => Loc.T("Engines cut to keep the craft safe."),
        CommFailSafe.Held => Loc.T("Throttle held: the craft is on a path into the ground."),
        _ => null,
    };
}
