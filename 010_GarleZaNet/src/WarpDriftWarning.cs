using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// When warping opens a gap in time between two craft, whichever one stays at
/// real time is the only way to close it. If that craft is near you, say so
/// before the jump — otherwise you come out of warp with something drifted
/// away and no idea whose fault it is.
/// </summary>
internal static class WarpDriftWarning
{
    /// <summary>
    /// How close counts as "the same place".
    /// </summary>
    public const double NearbyMetres = 20000;

    /// <summary>
    /// The craft you asked about counts out to this distance instead of
    /// <see cref="NearbyMetres"/>, so a distant target still gets the warning.
    /// </summary>
    public const double TargetMetres = 500_000;

    /// <summary>
    /// The nearest craft that stays on the server's clock while you warp, out
    /// to <see cref="NearbyMetres"/> — or out to <see cref="TargetMetres"/>
    /// when it's the craft you're warping to.
    /// </summary>
    public static Vessel? Find(
        WorldState world, Vessel active, string? targetVesselId,
        Func<Vessel, bool> staysOnServerClock)
    {
        // Null with infinite distance means the first eligible craft in range always wins the
        // first comparison.
        Vessel? nearest = null;
        double nearestDistance = double.PositiveInfinity;
        foreach (var other in world.Vessels)
        {
            // Debris, creations, the active craft itself, craft around another body and craft that
            // warp along with you are never candidates.
            if (other == active || other.Kind == VesselKind.Debris || other.Kind == VesselKind.Creation
                || other.PrimaryBody.Id != active.PrimaryBody.Id || !staysOnServerClock(other))
                continue;
            // Same body, so this is metres.
            double distance = (other.State.Position - active.State.Position).Length;
            // A target 300 km away still qualifies, but any other craft at 300 km does not.
            double radius = other.Id == targetVesselId ? TargetMetres : NearbyMetres;
            // Exactly at the radius still counts. On a tie in distance the craft met first in the
            // list is kept.
            if (distance > radius || distance >= nearestDistance) continue;
            nearest = other;
            nearestDistance = distance;
        }
        return nearest;
    }

    /// <summary>
    /// What goes into the sentence: the craft's own name when it has one,
    /// otherwise whose it is, and whether anyone is aboard.
    /// </summary>
    public static string Label(Vessel craft, string? whose)
    {
        // Astronauts get their own wording and never use the craft name.
        if (craft.Kind == VesselKind.Astronaut)
            return whose == null ? Loc.T("The astronaut beside you") : Loc.F("{0}'s astronaut", whose);
        bool uncrewed = !VesselKindPolicy.HasCrewAboard(craft);
        // A name equal to the id is treated as no name, so the sentence falls back to whose craft
        // it is.
        if (craft.Name != craft.Id)
            return uncrewed ? Loc.F("{0} (no crew aboard)", craft.Name) : craft.Name;
        if (whose != null)
            return uncrewed ? Loc.F("{0}'s uncrewed craft", whose) : Loc.F("{0}'s craft", whose);
        return uncrewed ? Loc.T("The uncrewed craft beside you") : Loc.T("The craft beside you");
    }

    /// <summary>
    /// What the warning says.
    /// </summary>
    public static string Text(string craftName) => Loc.F(
        "Warping takes you out of sync. {0} stays on real time, so the gap to it changes while you warp. Approach and dock at 1×, in sync.",
        craftName);
}
