using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Surfaces a persistent alert chip when the active vessel's attitude jets
/// are enabled but no fed nozzle carries any fuel, or when they cannot fire
/// for lack of power.
/// </summary>
public partial class RcsFuelAlertOverlay : Node
{
    public WorldState? World;
    public AlertStack? Stack;

    private const string ChipId = "rcs-out-of-fuel";
    private string? _shown;

    public static string ChipText => Loc.T("RCS out of fuel");

    public override void _Process(double delta)
    {
        // Nothing is checked or shown until both World and Stack are assigned.
        if (World is null || Stack is null)
            return;

        // Priority: if both out-of-fuel and power-starved, prefer out-of-fuel.
        string? want = IsDry(World) ? ChipText
            : NeedsPower(World) ? Loc.T("RCS needs power")
            : null;
        // Push or remove only when the wanted text changes, not every frame; _shown holds the last
        // text pushed and is null while the chip is cleared.
        if (want == _shown)
            return;
        _shown = want;
        if (want is not null)
            Stack.Push(ChipId, want, AppTheme.Caution, null);
        else
            Stack.Remove(ChipId);
    }

    /// <summary>True when this vessel's RCS is enabled but no fed nozzle
    /// carries any fuel.</summary>
    public static bool IsDry(WorldState world)
    {
        Vessel v = world.ActiveVessel;
        // Infinite fuel for this vessel suppresses the alert whatever its RCS state.
        if (world.InfiniteFuelFor(v))
            return false;
        if (!world.ContainsVessel(v) || !v.State.RcsEnabled)
            return false;
        var bp = v.Blueprint;
        // A vessel with no blueprint or no RCS nozzle parts never warns.
        if (bp is null || VesselBlueprintRuntimeInfo.Of(bp).RcsNozzleParts.Length == 0)
            return false;
        return !RcsPropellant.IsFed(v);
    }

    /// <summary>True when RCS is enabled but its resources cannot fire
    /// the jets.</summary>
    private static bool NeedsPower(WorldState world)
    {
        Vessel v = world.ActiveVessel;
        if (world.InfiniteFuelFor(v))
            return false;
        if (!world.ContainsVessel(v) || !v.State.RcsEnabled)
            return false;
        var bp = v.Blueprint;
        if (bp is null || VesselBlueprintRuntimeInfo.Of(bp).RcsNozzleParts.Length == 0)
            return false;
        return !RcsResources.CanFire(v);
    }
}
