/*
 * Maps each HudContext to a fixed lowercase id and a localized display name, and turns an id back
 * into its context by scanning All in order; ids from Id round-trip through TryParse for every
 * listed context.
 */
namespace GarleZa.Core.Hud;

/// <summary>Names for the contexts, which is everything the table needs beyond their order.</summary>
public static class HudContexts
{
    public static readonly IReadOnlyList<HudContext> All =
    [
        HudContext.Launch, HudContext.Ascent, HudContext.Orbit, HudContext.Transfer,
        HudContext.Rendezvous, HudContext.Docking, HudContext.Descent, HudContext.Surface,
        HudContext.Eva, HudContext.Interstellar,
    ];

    /// <summary>
    /// Any value not matched above, Interstellar included, yields "interstellar"; unlike Name,
    /// these strings are not passed through Loc.
    /// </summary>
    public static string Id(HudContext context) => context switch
    {
        HudContext.Launch => "launch",
        HudContext.Ascent => "ascent",
        HudContext.Orbit => "orbit",
        HudContext.Transfer => "transfer",
        HudContext.Rendezvous => "rendezvous",
        HudContext.Docking => "docking",
        HudContext.Descent => "descent",
        HudContext.Surface => "surface",
        HudContext.Eva => "eva",
        _ => "interstellar",
    };

    public static string Name(HudContext context) => context switch
    {
        HudContext.Launch => Loc.T("Launch"),
        HudContext.Ascent => Loc.T("Ascent"),
        HudContext.Orbit => Loc.T("Orbit"),
        HudContext.Transfer => Loc.T("Transfer"),
        HudContext.Rendezvous => Loc.T("Rendezvous"),
        HudContext.Docking => Loc.T("Docking"),
        HudContext.Descent => Loc.T("Descent"),
        HudContext.Surface => Loc.T("Surface"),
        HudContext.Eva => Loc.T("EVA"),
        _ => Loc.T("Interstellar"),
    };

    /// <summary>
    /// Comparison is exact and case-sensitive: "orbit" gives Orbit and true, while "Orbit", an
    /// empty string or null match no id and return false.
    /// </summary>
    public static bool TryParse(string? id, out HudContext context)
    {
        for (var i = 0; i < All.Count; i++)
        {
            if (Id(All[i]) != id) continue;
            context = All[i];
            return true;
        }
        // On failure the out value is Launch, so callers must check the return value rather than
        // the context.
        context = HudContext.Launch;
        return false;
    }
}
