using Godot;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Every single-player entry point creates a <see cref="WorldState"/>; each one routes through
/// <see cref="ApplyTo"/> so the owner's standing debris choice applies to a sandbox and a
/// Mission Lab run exactly as it does to a fresh save.
/// </summary>
public static class DebrisPreference
{
    /// <summary>
    /// A null setting means no choice was made: mobile gets Explode and everything else
    /// Keep. A stored choice wins on any platform.
    /// </summary>
    public static DebrisMode Mode(UserSettings settings)
        => settings.DebrisMode ?? (OS.HasFeature("mobile") ? DebrisMode.Explode : DebrisMode.Keep);

    /// <summary>
    /// Sets the preference only. Call <see cref="WorldState.CreateFreshDebris"/>
    /// afterwards, once the galaxy has been assigned — creating debris needs a sky.
    /// The off switch is a setting, so it belongs in every world that carries one.
    /// </summary>
    public static void ApplyTo(WorldState world, UserSettings settings)
    {
        // Without settings the world keeps its own debris fields.
        if (settings == null) return;
        world.DebrisMode = Mode(settings);
        // Percent to fraction, unclamped: 75 becomes 0.75.
        world.DebrisKeepFraction = settings.DebrisKeepPercent / 100.0;
    }
}
