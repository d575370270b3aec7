using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal static class BuilderRecoveryRules
{
    public static readonly string MissingParachuteText = Loc.Mark(
        "crew capsule but no parachute, the crew may not survive re-entry");

    /// <summary>A sealed command capsule: a command part with crew capacity that is not an
    /// open flight seat. A part without crew details still counts as sealed.</summary>
    public static bool IsCrewCapsule(PartDef def)
        => def.Command is not null
           && def.CrewCapacity > 0
           && def.Crew is not { OpenSeat: true };

    /// <summary>Non-blocking note when a crew capsule lacks a parachute part anywhere in
    /// the blueprint. The true deceleration is never shown before launch — this is only
    /// the obvious case, a capsule with nothing to brake it.</summary>
    public static string? MissingParachuteWarning(GridBlueprint blueprint)
    {
        bool capsule = false;
        bool parachute = false;
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            // A part whose catalog entry does not resolve counts as neither capsule nor parachute.
            if (def is null) continue;
            if (IsCrewCapsule(def)) capsule = true;
            if (def.Parachute is not null) parachute = true;
            // Once both are found, later parts cannot change the answer, so the loop stops here.
            if (capsule && parachute) return null;
        }
        // An empty blueprint, or one with parachutes but no capsule, gives no note.
        return capsule && !parachute ? Loc.T(MissingParachuteText) : null;
    }
}
