/*
 * Rewrites career mission text into training wording. Adapt copies a MissionDef through its copy
 * constructor and runs the title, the summary, each phase title and each guidance step's title and
 * bodies through Text. Other members are left as the copy constructor sets them. Text is a fixed
 * chain of ordinal, case-sensitive substring replacements.
 */
using GarleZa.Core.Missions;
using System.Linq;

namespace GarleZa.Core.Training;

public static class TrainingCopy
{
    /// <summary>
    /// Entries use the wording Text produces, for example "supplied staging hardware", "CURRENT
    /// LESSON" and "The goal:", rather than the career phrases it replaces.
    /// </summary>
    internal static readonly string[] AdaptedSourceKeys =
    [
        Loc.Mark("Fly the two-stage trainer, clear the booster, orient the capsule, and recover."),
        Loc.Mark("Pioneer has the only astronaut; Homeward is empty, 40 m away. Target Homeward from Pioneer, leave by EVA, cross with suit RCS, and board Homeward. EVA is available throughout Training."),
        Loc.Mark("Save one docking rocket, launch it twice into the same practice world, then dock the two spacecraft."),
        Loc.Mark("Launch this rocket into Earth orbit. Open the flag button's CURRENT LESSON panel for your objective. Then use Pause, New rocket, and Load > SAVED to launch the second copy into this world. Rendezvous and dock their ports to finish."),
        Loc.Mark("The flag button opens CURRENT LESSON. Place the first ship in Earth orbit, then use Pause > New rocket and Load > SAVED for the second launch. Rendezvous brings them together; docking their ports completes this exercise. Open the panel now."),
        Loc.Mark("Design an uncrewed probe in a separate practice world and land it safely on the Moon."),
        Loc.Mark("Lead a free crewed expedition and plant a flag on the Moon. Try returning the crew safely for extra practice."),
        Loc.Mark("Build freely from here and launch when ready. The goal: put two separately launched craft into Venus orbit and dock them there. Save the design; you will want to fly it twice."),
        Loc.Mark("Build freely from here and launch when ready. The goal: put two separately launched craft into Mars orbit and dock them there. Save the design; you will want to fly it twice."),
        Loc.Mark("Lead a crewed expedition and plant a flag on Mars. Try returning the crew safely for extra practice."),
        Loc.Mark("Deliver a rover of at least 12 t to the Moon in a separate practice world and drive it. Assemblies docked on site count."),
        Loc.Mark("Put a boat of at least 10 t on Earth's ocean in a separate practice world and sail it. Assemblies docked on the water count."),
        Loc.Mark("Configure and fly a two-stage rocket with supplied staging hardware."),
        Loc.Mark("Learn the Builder, launch into a separate practice world, and reach Earth orbit."),
        Loc.Mark("Click the right arrow beside the tank to try one larger standard size. The next step returns the tank to the capsule's width."),
        Loc.Mark("Tap the right arrow beside the tank to try one larger standard size. The next step returns the tank to the capsule's width."),
        Loc.Mark("You have finished the Builder tutorial. This stack is a starting point, not a complete orbital launcher. Add a fueled lower stage below the separator and arrange its actions in staging. Press OK to enable Launch and build freely."),
        Loc.Mark("Tour complete. Explore freely and extend this stack into an orbital launcher. Rockets persist in this practice world. Launch when ready."),
        Loc.Mark("Find your lesson objective"),
        Loc.Mark("The flag button opens CURRENT LESSON. Open it now to see your goal: reach a stable Earth orbit."),
    ];
    /// <summary>
    /// Phases and guidance steps are rebuilt as new arrays, so the adapted mission holds its own
    /// lists, and the source's lists are only read. Title, Summary and Body go straight to Text and
    /// must be non-null, while the optional desktop and mobile bodies stay null when absent.
    /// </summary>
    public static MissionDef Adapt(MissionDef source) => new(source)
    {
        Title = Text(source.Title),
        Summary = Text(source.Summary),
        Phases = source.Phases.Select(phase => new MissionPhaseDef(phase)
        {
            Title = Text(phase.Title),
            GuidanceSteps = phase.GuidanceSteps.Select(step => new GuidanceStepDef(step)
            {
                Title = Text(step.Title),
                Body = Text(step.Body),
                DesktopBody = step.DesktopBody == null ? null : Text(step.DesktopBody),
                MobileBody = step.MobileBody == null ? null : Text(step.MobileBody),
            }).ToArray(),
        }).ToArray(),
    };
    /// <summary>
    /// Order matters: the whole sentence "In the open world, objectives only show on demand. " is
    /// deleted before the shorter "In the open world" becomes "During this exercise"; in the
    /// reverse order the deletion could never match. Example: "In the open world, objectives only
    /// show on demand. Reach orbit." becomes "Reach orbit.", while "In the open world you refuel
    /// here" becomes "During this exercise you refuel here". Lowercase "in the open world" is left
    /// unchanged, and a null argument throws.
    /// </summary>
    static string Text(string text) => text.Replace("original two-stage", "two-stage", StringComparison.Ordinal)
        .Replace("your persistent world", "the same practice world", StringComparison.Ordinal)
        .Replace("your open world", "a separate practice world", StringComparison.Ordinal)
        .Replace("this open world", "this practice world", StringComparison.Ordinal)
        .Replace("In the open world, objectives only show on demand. ", "", StringComparison.Ordinal)
        .Replace("In the open world", "During this exercise", StringComparison.Ordinal)
        .Replace("loaned staging hardware", "supplied staging hardware", StringComparison.Ordinal)
        .Replace("Returning the crew earns bonus XP.", "Try returning the crew safely for extra practice.",
            StringComparison.Ordinal)
        .Replace("Completing the return unlocks EVA program-wide.", "EVA is available throughout Training.",
            StringComparison.Ordinal)
        .Replace("The 2.4 m size is available only for this exercise; it stays locked in your part catalog.",
            "The next step returns the tank to the capsule's width.", StringComparison.Ordinal)
        .Replace("Find your career objective", "Find your lesson objective", StringComparison.Ordinal)
        .Replace("CURRENT OPERATION", "CURRENT LESSON", StringComparison.Ordinal)
        .Replace("this operation", "this exercise", StringComparison.Ordinal)
        .Replace("The operation:", "The goal:", StringComparison.Ordinal)
        .Replace("unlock Launch", "enable Launch", StringComparison.Ordinal);
}
