namespace GarleZa.Core.Hud;

/// <summary>What one press of a region's pin key did. Only <see cref="Pinned"/> persists and resets the
/// overlap cycle; Unpin floats a surfaced hidden child back so Alt+F5 can surface the next one.</summary>
public enum HudPinResult
{
    /// <summary>
    /// Pinned is zero, so a default-initialised result reads as Pinned rather than Invalid.
    /// </summary>
    Pinned = 0,
    Unpinned = 1,

    /// <summary>The region already has four pinned children.</summary>
    Full = 2,

    /// <summary>Top-level, or not in a layout.</summary>
    Invalid = 3,
}
