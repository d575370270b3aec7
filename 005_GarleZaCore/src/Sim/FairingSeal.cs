using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Whether a fairing's walls are sealed around its contents: no wall opened (its cargo-bay fraction
/// not above zero). The seal is what makes an encased part part of the rocket —
/// so its engines start and its separators stay armed — rather than a payload sitting in the open.
/// </summary>
public static class FairingSeal
{
    /// <summary>
    /// A wall with no cargo-bay entry counts as sealed. Because the test is negated, a fraction of
    /// zero, a negative fraction or NaN also counts as sealed.
    /// </summary>
    public static bool IsWallSealed(VesselState state, string wallId) =>
        !state.CargoBayFraction.TryGetValue(wallId, out var fraction) || !(fraction > 0);

    /// <summary>The sealed enclosing fairing, or null when the part has no enclosing fairing or
    /// that fairing's wall is open.</summary>
    public static string? SealedEnclosingFairingId(GridBlueprint blueprint, VesselState state, string partInstanceId)
    {
        // This is null when the part sits inside no fairing.
        var wallId = PosedEnclosure.EnclosingFairingId(blueprint, state, partInstanceId);
        // An open wall gives null, the same result as having no fairing, so callers treat its
        // contents as being in the open.
        return wallId is null || !IsWallSealed(state, wallId) ? null : wallId;
    }

    /// <summary>Whether that enclosing fairing is sealed.</summary>
    public static bool IsSealed(GridBlueprint blueprint, VesselState state, string partInstanceId) =>
        SealedEnclosingFairingId(blueprint, state, partInstanceId) is not null;

    /// <summary>
    /// An engine whose switch works while sealed: one catalogued as a propulsion part with an engine,
    /// with no motion of its own — no piston to extend, no deflecting flap, no moving deployable —
    /// and nothing of any other service: no launch escape motor, winch, separator, laser, drill or RCS.
    /// </summary>
    public static bool EngineSwitchWorksSealed(PartDef def) =>
        def.Category == PartCategory.Propulsion
        && def.Engine is not null
        && def.LaunchEscape is null
        && def.Winch is null
        && !def.ActsAsSeparator
        && def.Piston is null
        && def.Laser is null
        && def.Drill is null
        && def.Rcs is null
        && def.WingControlDeflectionRad <= 0
        && def.Deploy?.HasMotion != true;

    /// <summary>Whether a separator fires while sealed: a plain separator, inside a wall that does not
    /// weld its contents (BlueprintContactGraph.WeldsContents).</summary>
    public static bool SeparatorFiresSealed(GridBlueprint blueprint, string wallId, PartDef def) =>
        def.ActsAsSeparator && def.LaunchEscape is null && def.Winch is null
        && blueprint.ByInstanceId(wallId) is { } wall && !BlueprintContactGraph.WeldsContents(wall);
}
