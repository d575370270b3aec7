namespace GarleZa.Core.Hud;

/// <summary>What an event row's step keys move to: the next event of the same kind (on the same
/// orbit) or a designated node. One set, so a programming UI can offer the same confirm kinds everywhere.</summary>
public enum HudEventKind : byte
{
    /// <summary>
    /// Apoapsis is zero, so an unset event kind reads as Apoapsis.
    /// </summary>
    Apoapsis = 0,
    Periapsis = 1,
    ManeuverNode = 2,
    BurnStart = 3,
    SoiChange = 4,
    ClosestApproach = 5,
    Impact = 6,
}
