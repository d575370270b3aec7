using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Switches a wing's control surface on or off in flight (the vessel's disabled set).</summary>
public static class ControlSurfaceControl
{
    /// <summary>Only a part whose wing has a control deflection has a surface to switch.</summary>
    public static bool HasControlSurface(Vessel vessel, string instanceId)
        => vessel.Blueprint?.ByInstanceId(instanceId) is { } part
           && PartCatalog.Resolve(part) is { WingControlDeflectionRad: > 0 };

    /// <summary>Flips the surface; returns whether anything changed.</summary>
    public static bool Toggle(Vessel vessel, string instanceId)
        => HasControlSurface(vessel, instanceId)
           && SetEnabled(vessel, instanceId, vessel.State.DisabledControlSurfaceIds.Contains(instanceId));

    /// <summary>Returns whether the state changed.</summary>
    public static bool SetEnabled(Vessel vessel, string instanceId, bool enabled)
    {
        if (!HasControlSurface(vessel, instanceId)) return false;
        var disabled = vessel.State.DisabledControlSurfaceIds;
        return enabled ? disabled.Remove(instanceId) : disabled.Add(instanceId);
    }
}
