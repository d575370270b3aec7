namespace GarleZa.Core.Hud;

/// <summary>The anchor state for the flight HUD: a small chip shown
/// while an anchor part holds the active vessel, with whether the
/// vessel is thrusting and the deployed part the pilot can toggle
/// to release it.</summary>
public readonly record struct AnchorChip(string Text, bool Firing, string? RetractPart)
{
    /// <summary>Shown while anchored and not thrusting.</summary>
    public static string HeldText => Loc.T("Anchored");

    /// <summary>Shown while the vessel thrusts against the
    /// anchor.</summary>
    public static string FiringText => Loc.T("Anchored: retract the anchor to lift off");

    /// <summary>The chip for the world's active vessel, or
    /// <c>default</c> when there is none or no anchor part holds
    /// it.</summary>
    public static AnchorChip For(GarleZa.Core.Sim.WorldState world)
    {
        if (!world.HasActiveVessel)
        {
            return default;
        }

        var vessel = world.ActiveVessel;
        // With no holding part the chip is default, with null Text and Firing false, which callers
        // can test for "not anchored".
        var part = GarleZa.Core.Colony.AnchorResolver.HoldingPart(world, vessel);
        if (part == null)
        {
            return default;
        }

        var firing = GarleZa.Core.Sim.VesselFuel.IsThrusting(vessel);
        // A release target is offered only when the part is deployed and the pilot may toggle it.
        // Otherwise it stays null.
        var retract = vessel.State.DeployedDeployableIds.Contains(part) &&
                      GarleZa.Core.Sim.PilotCommandResolver.CanToggleDeployable(vessel, part)
            ? part
            : null;

        // Thrusting picks the lift-off hint over the plain held text.
        return new AnchorChip(firing ? FiringText : HeldText, firing, retract);
    }
}
