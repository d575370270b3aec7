using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>The shared rule deciding whether a held heading coincides with a burn direction, and which held modes stand in for which.</summary>
public static class SasAimRule
{
    /// <summary>The largest aim error, in radians (2 degrees), at which a held angle still coincides with a burn direction.</summary>
    public const double CoincideAngle = 0.03490658503988659;

    /// <summary>Whether a held mode satisfies the one a guided block wants: an exact match, or an Aim hold standing in for Maneuver or Node.</summary>
    public static bool Satisfies(SasHoldMode held, SasHoldMode wanted)
        => held == wanted
            || (held == SasHoldMode.Aim
                && wanted is SasHoldMode.Maneuver or SasHoldMode.Node);

    /// <summary>Whether a mode may be selected as a program. Aim is set only through an aim request.</summary>
    public static bool ProgramSelectable(SasHoldMode mode)
        => mode is not SasHoldMode.Aim;

    /// <summary>Whether a held reference angle coincides with a burn direction.</summary>
    public static bool Coincide(double? heldAngle, Vec2D? burn)
    {
        // A missing or non-finite held angle and a missing burn never coincide.
        if (heldAngle is not { } held || !double.IsFinite(held) || burn is not { } direction)
            return false;
        // BurnAngle yields null for a vanishing direction, which also counts as not coinciding.
        // The bound is inclusive, so an error of exactly CoincideAngle still coincides.
        return GuidanceAttitudeController.BurnAngle(direction, 1e-9) is { } want
               && Math.Abs(GuidanceAttitudeController.ShortestAngleError(want, held)) <= CoincideAngle;
    }
}
