using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Battery charge badge, drawn by DeckLevelPlate with the CHARGE label. Isolated units are
/// framed red; the tint follows the charge level.
/// </summary>
public static class BatteryBadgePainter
{
    /// <summary>
    /// Kept as the untranslated key; Loc.T runs at each call rather than once here.
    /// </summary>
    static readonly string Word = Loc.Mark("CHARGE");

    /// <summary>Outer size of the whole plate for a unit.</summary>
    public static Vector2 BodySizeFor(float unit, bool role = false) =>
        DeckLevelPlate.SizeFor(unit, Loc.T(Word), role);

    /// <summary>Tint for the 0..1 reading, from DeckLevelPlate's level colors.</summary>
    public static Color StateTint(float frac, bool isolated) =>
        DeckLevelPlate.LevelColor(frac, isolated);

    /// <summary>
    /// Draws the badge into <paramref name="body"/>; an <paramref name="isolated"/> unit
    /// gets the red frame instead of <paramref name="frame"/>.
    /// </summary>
    public static void Draw(Control canvas, Rect2 body, float frac, Color frame, float fade,
        string role = null, bool isolated = false)
    {
        // Isolation swaps the frame for red and also passes through to the tint, so both frame and
        // fill reflect it.
        DeckLevelPlate.Draw(canvas, body, frac, Loc.T(Word),
            isolated ? AppTheme.Deck.Red : frame, StateTint(frac, isolated), fade, role);
    }
}
