/*
 * Translates a script-side ProgramColor into this screen's theme accent, deck colour and localized
 * label. Any value outside the five named colours falls through to null or to a default, so
 * callers can keep their own styling. Labels walks every enum value, so a label's index lines up
 * with that value's position for list-style editors.
 */
using Godot;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

/// <summary>Maps a neutral script value to this screen's style choices.</summary>
public static class ProgramColorStyle
{
    public static UiColor? AccentOf(ProgramColor color) => color switch
    {
        ProgramColor.Red => AppTheme.Danger,
        ProgramColor.Orange => AppTheme.AccentHot,
        ProgramColor.Green => AppTheme.Success,
        ProgramColor.Blue => AppTheme.Accent,
        ProgramColor.Grey => AppTheme.TextDim,
        _ => null,
    };

    public static Color? DeckOf(ProgramColor color) => color switch
    {
        ProgramColor.Red => AppTheme.Deck.Red,
        ProgramColor.Orange => AppTheme.Deck.Amber,
        ProgramColor.Green => AppTheme.Deck.Green,
        ProgramColor.Blue => AppTheme.Deck.SasAscent,
        ProgramColor.Grey => AppTheme.Deck.Unit,
        _ => null,
    };

    /// <summary>
    /// Falls back to the bright accent whenever AccentOf returns null, so a notice always gets some
    /// tint.
    /// </summary>
    public static UiColor NoticeTint(ProgramColor color) =>
        AccentOf(color) ?? AppTheme.AccentBright;

    public static string LabelOf(ProgramColor color) => color switch
    {
        ProgramColor.Red => Loc.T("Red"),
        ProgramColor.Orange => Loc.T("Orange"),
        ProgramColor.Green => Loc.T("Green"),
        ProgramColor.Blue => Loc.T("Blue"),
        ProgramColor.Grey => Loc.T("Gray"),
        _ => Loc.T("Default"),
    };

    public static string[] Labels()
    {
        // GetValues returns members sorted by underlying value, so labels[i] always names
        // values[i].
        var values = System.Enum.GetValues<ProgramColor>();
        var labels = new string[values.Length];
        for (var i = 0; i < values.Length; i++)
            labels[i] = LabelOf(values[i]);
        return labels;
    }

    /// <summary>Labels for editors where the neutral default means "keep the
    /// original colour" rather than "apply default".</summary>
    public static string[] OriginalLabels()
    {
        var labels = Labels();
        // Only the entry for the lowest-valued member is replaced; Labels builds a fresh array on
        // each call, so this never alters another caller's copy.
        labels[0] = Loc.T("Original");
        return labels;
    }
}
