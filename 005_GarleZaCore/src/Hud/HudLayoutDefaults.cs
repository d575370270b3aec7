/*
 * Fixed per-phase lists of the instrument ids that show when the player has chosen nothing, one
 * table for the desktop HUD and a shorter one for touch. HudLayout reads them through VisibleIn to
 * build a phase's visible list and to check an id in IsVisible. SetVisibleSet also reads them so
 * it can mark any listed id it was not given as hidden. Nothing here writes to the arrays, and
 * each call hands back the same shared instance.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

// Phase-default HUD instruments for the desktop and the touch HUD.
public static class HudLayoutDefaults {
    /// <summary>Phase-default desktop HUD instruments.</summary>
    private static readonly IReadOnlyDictionary<HudContext, string[]> Desktop = new Dictionary<HudContext, string[]> {
        [HudContext.Launch]        = ["flight", "stages", "resources", "heat", "automation", "chat", "procedure", "colony"],
        [HudContext.Ascent]        = ["flight", "stages", "resources", "heat", "automation", "chat", "procedure"],
        [HudContext.Orbit]         = ["orbit", "minimap", "stages", "heat", "automation", "chat", "procedure"],
        [HudContext.Transfer]      = ["orbit", "nav", "minimap", "clock", "heat", "automation", "chat", "procedure"],
        [HudContext.Rendezvous]    = ["orbit", "nav", "heat", "automation", "chat", "procedure"],
        [HudContext.Docking]       = ["nav", "docking", "heat", "automation", "chat", "procedure"],
        [HudContext.Descent]       = ["landing", "resources", "stages", "nav", "heat", "automation", "chat", "procedure", "colony"],
        [HudContext.Surface]       = ["flight", "resources", "heat", "automation", "chat", "procedure", "colony"],
        [HudContext.Eva]           = ["flight", "automation", "chat", "procedure", "colony"],
        [HudContext.Interstellar]  = ["flight", "nav", "clock", "automation", "chat", "procedure"],
    };

    /// <summary>
    /// Phase-default touch HUD instruments. EVA has none.
    /// </summary>
    private static readonly IReadOnlyDictionary<HudContext, string[]> Touch = new Dictionary<HudContext, string[]> {
        [HudContext.Launch]        = ["stages", "resources"],
        [HudContext.Ascent]        = ["stages", "resources"],
        [HudContext.Orbit]         = ["orbit", "minimap", "stages"],
        [HudContext.Transfer]      = ["nav", "orbit", "clock"],
        [HudContext.Rendezvous]    = ["nav", "orbit"],
        [HudContext.Docking]       = ["docking"],
        [HudContext.Descent]       = ["landing", "resources"],
        [HudContext.Surface]       = ["resources"],
        [HudContext.Eva]           = [],
        [HudContext.Interstellar]  = ["clock"],
    };

    /// <summary>
    /// The touch flag picks the table and the context indexes into it, so a context missing from
    /// that table throws KeyNotFoundException. For example, VisibleIn(HudContext.Docking, true)
    /// yields just "docking", and Eva on touch yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> VisibleIn(HudContext context, bool touch) => (touch ? Touch : Desktop)[context];
}
