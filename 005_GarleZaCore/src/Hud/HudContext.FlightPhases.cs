namespace GarleZa.Core.Hud;

/// <summary>Which phase of flight a screen is showing, for the layouts that placed regions per context.</summary>
public enum HudContext
{
    /// <summary>
    /// Launch is zero, so an unset context reads as Launch; Interstellar, at nine, comes last.
    /// </summary>
    Launch = 0,
    Ascent = 1,
    Orbit = 2,
    Transfer = 3,
    Rendezvous = 4,
    Docking = 5,
    Descent = 6,
    Surface = 7,
    Eva = 8,

    /// <summary>Between stars. The warp leg makes a station approach, but that is rendezvous with a person,
    /// not with a patched-conics ship, so its docking task is scoped to orbit and transfer instead.</summary>
    Interstellar = 9,
}
