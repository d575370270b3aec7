using GarleZa.Core.Maths;
using Math = System.Math;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// The wording the Manual map screens show for plans and their status.
/// </summary>
public static class ManualNavText
{
    /// <summary>The efficiency from which a transfer reads as good.</summary>
    public const double GoodEfficiency = 0.95;

    /// <summary>The efficiency below which the transfer is called poor.</summary>
    public const double PoorEfficiency = 0.75;

    /// <summary>The efficiency where the fair band of the colour ramp begins.</summary>
    public const double FairEfficiency = 0.8;

    /// <summary>The efficiency where the fair band of the colour ramp ends.</summary>
    public const double FairEfficiencyEnd = 0.9;

    /// <summary>
    /// How near "along the line" reads as along, in radians (half a degree).
    /// </summary>
    private const double AlongTolerance = 0.5 * System.Math.PI / 180d;

    /// <summary>The warning state a transfer's efficiency reads as.</summary>
    public static ManualEfficiencyTone Tone(double efficiency) => efficiency switch
    {
        >= ManualNavText.GoodEfficiency => ManualEfficiencyTone.Good,
        < ManualNavText.PoorEfficiency => ManualEfficiencyTone.Poor,
        _ => ManualEfficiencyTone.Fair,
    };

    /// <summary>The colour ramp position for an efficiency: 0 when poor, 1 across the fair band, 2 when good.</summary>
    public static double ColorScale(double efficiency)
    {
        // Clamped to the ends of the ramp it runs from.
        if (efficiency <= ManualNavText.PoorEfficiency) return 0;
        // Between poor and fair the ramp climbs from 0 to 1: an efficiency of 0.775 sits at (0.775
        // − 0.75) / 0.05 = 0.5.
        if (efficiency < ManualNavText.FairEfficiency)
            return (efficiency - ManualNavText.PoorEfficiency) / (ManualNavText.FairEfficiency - ManualNavText.PoorEfficiency);
        // The whole band from 0.8 to 0.9 holds at 1, although Tone calls everything from 0.75 to
        // just under 0.95 fair.
        if (efficiency <= ManualNavText.FairEfficiencyEnd) return 1;
        // From 0.9 up to 0.95 the ramp climbs from 1 to 2: 0.925 gives 1 + 0.025 / 0.05 = 1.5.
        if (efficiency < ManualNavText.GoodEfficiency)
            return 1 + (efficiency - ManualNavText.FairEfficiencyEnd) / (ManualNavText.GoodEfficiency - ManualNavText.FairEfficiencyEnd);
        return 2;
    }

    /// <summary>
    /// The plan's one line: what the player is going to do. Insertion reads as a
    /// navigation instruction ("Round the orbit now"), and a lock as "On course".
    /// </summary>
    public static string Headline(ManualTransfer transfer, bool locked, string maneuver) =>
        transfer.Insertion ? Loc.T("Round the orbit now") : locked ? Loc.T("On course") : maneuver;

    /// <summary>
    /// The maneuver's name for the target it arrives at, as the bottom panel announces it:
    /// "Transfer to Duna", "Rendezvous with Dawn", "Fly-by of Tylo", "Return to Kerbin".
    /// </summary>
    public static string ManeuverName(ManualGeometry geometry, ManualTransferMode mode, string arrival, bool targetIsCraft) => geometry switch
    {
        ManualGeometry.ReturnFromMoon or ManualGeometry.ReturnToBody
            => Loc.F("Return to {0}", arrival),
        _ when targetIsCraft => mode == ManualTransferMode.Flyby
            ? Loc.F("Intercept {0}", arrival)
            : Loc.F("Rendezvous with {0}", arrival),
        _ => mode == ManualTransferMode.Flyby
            ? Loc.F("Fly-by of {0}", arrival)
            : Loc.F("Transfer to {0}", arrival),
    };

    /// <summary>Why Manual cannot plan here.</summary>
    public static string Blocked(ManualNavBlock block) => block switch
    {
        ManualNavBlock.OnTheGround => Loc.T("Manual navigation plans from orbit or flight, not from the ground."),
        ManualNavBlock.FullGravity => Loc.T("Manual navigation needs patched conics gravity."),
        ManualNavBlock.UnsupportedTarget => Loc.T("Manual navigation cannot plan for this target. Turn Manual off for the standard route."),
        _ => "",
    };

    /// <summary>Why there is no plan to show.</summary>
    public static string Unplanned(ManualPlanStatus status) => status switch
    {
        ManualPlanStatus.NoWindow => Loc.T("No good transfer if you burn now. Time warp and watch for one."),
        ManualPlanStatus.Failed => Loc.T("No transfer found from here right now."),
        ManualPlanStatus.Unsupported => Loc.T("Manual navigation cannot plan for this target."),
        ManualPlanStatus.Hidden => Loc.T("Transfer hidden. The approach lines still show on the map."),
        _ => "",
    };

    /// <summary>How far off the arrival is, in complete turns of the target.</summary>
    public static string ApproachTurns(int turns) => turns > 1
        ? Loc.F("{0} turns", turns)
        : Loc.T("next pass");

    /// <summary>
    /// How the bottom panel names the final leg the map is marking.
    /// </summary>
    public static string FinalHeadline(ManualFinalKind kind) => kind switch
    {
        ManualFinalKind.Near    => Loc.T("Near the target"),
        ManualFinalKind.Encounter => Loc.T("Encounter"),
        ManualFinalKind.Impact  => Loc.T("Impact"),
        _                       => Loc.T("Final approach"),
    };

    /// <summary>
    /// The bottom panel's advice for that final leg.
    /// </summary>
    public static string FinalAdvice(ManualFinalKind kind) => kind switch
    {
        ManualFinalKind.Near      => Loc.T("Match speed along the marker, then close in."),
        ManualFinalKind.Impact    => Loc.T("Too fast: burn along the marker to slow down."),
        ManualFinalKind.Encounter => Loc.T("Gentle contact ahead."),
        _                         => Loc.T("Burn along the marker to match speed."),
    };

    /// <summary>The bottom panel's last line.</summary>
    public static string Advice(ManualTransfer transfer, bool locked)
    {
        // Figures from coarse stand-ins are not precise enough to time a burn by.
        if (!transfer.Exact) return Loc.T("Figures are rough at this warp speed.");
        // With a lock or an insertion the headline already carries the instruction, so the last
        // line stays empty.
        if (locked || transfer.Insertion) return "";
        // Burn-now advice needs the Good tone, an efficiency of at least 0.95; anything lower is
        // told to wait.
        return Tone(transfer.Efficiency) == ManualEfficiencyTone.Good
            ? Loc.T("Good moment: burn now along the marker.")
            : Loc.T("Time warp until the efficiency climbs, then burn.");
    }

    /// <summary>
    /// What the final burn at the arrival is called: the one that takes the approach
    /// into orbit, or the burn that just meets a moving target.
    /// </summary>
    public static string ArrivalBurnLabel(ManualTransfer transfer, bool targetIsBody)
    {
        // Return legs always end in a capture burn, even where the target is not flagged as a
        // body.
        bool capture = targetIsBody || transfer.Geometry is ManualGeometry.ReturnFromMoon or ManualGeometry.ReturnToBody;
        return capture ? Loc.T("Capture burn") : Loc.T("Match speed");
    }

    /// <summary>
    /// Where a burn points, read against the orbit it flies along: the angle between the
    /// two, taken from "prograde" or "retrograde" depending on the side of the line the burn
    /// sits on, and whether it leans outward or inward. A burn within half a degree of the
    /// line reads as prograde or retrograde.
    /// </summary>
    public static string Aim(Vec2D burn, Vec2D position, Vec2D velocity)
    {
        // The negated tests also turn away NaN lengths; a zero burn or zero velocity has no
        // direction to describe, so the result is empty.
        if (!(burn.LengthSquared > 0) || !(velocity.LengthSquared > 0)) return "";

        // Unsigned angle from the velocity to the burn, 0 to π. Dropping the cross product's sign
        // gives the same wording on either turning direction, and Atan2 keeps precision near 0 and
        // π.
        double angle = Math.Atan2(Math.Abs(velocity.Cross(burn)), velocity.Dot(burn));
        bool prograde = angle <= Math.PI / 2;
        // Offset from the nearer of the two directions, so always 0 to π/2; exactly perpendicular
        // counts as prograde.
        double between = prograde ? angle : Math.PI - angle;
        if (between < AlongTolerance) return prograde ? Loc.T("Prograde") : Loc.T("Retrograde");

        // Outward means the burn has a component along the position vector; a burn at right angles
        // to it reads as inward.
        bool outward = burn.Dot(position) > 0;
        // Rounding can give 0 just past the half-degree tolerance (0.5° itself rounds to 0), so
        // the floor of 1 keeps the text from reading 0°.
        int degrees = Math.Max(1, (int)Math.Round(between * 180 / Math.PI));
        return prograde
            ? (outward ? Loc.F("{0}° out from prograde", degrees) : Loc.F("{0}° in from prograde", degrees))
            : (outward ? Loc.F("{0}° out from retrograde", degrees) : Loc.F("{0}° in from retrograde", degrees));
    }
}
