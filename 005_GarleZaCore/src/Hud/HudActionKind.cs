namespace GarleZa.Core.Hud;

/// <summary>What an action slot does when the player confirms it. The defaults are the scripted demo's
/// timeline cues, the defaults keep its button rotation, and each member has its classic equivalent.</summary>
public enum HudActionKind : byte
{
    /// <summary>
    /// Stage is zero, so an unset action kind reads as Stage.
    /// </summary>
    Stage = 0,
    ToggleSas = 1,
    ToggleRcs = 2,
    ToggleEngines = 3,
    WarpTo = 4,
    OpenMap = 5,
    ProgramSignal = 6,
}
