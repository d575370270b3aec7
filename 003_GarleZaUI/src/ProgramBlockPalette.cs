/*
 * Maps program block kinds to theme-aware UiColor pairs (dark and light) and derives the text,
 * socket, input-well, hover, zebra and shadow tones around them. Register builds each named face
 * from a ProgramBlockColors entry. It also files that face's selected, zebra and text steps in
 * Steps, keyed by the face. A face found in Steps uses its stored steps; any other tint gets the
 * default text or a tone lightened or darkened by the fallback constants. Sockets and wells pick
 * light or dark recesses by whether the face uses dark ink in the dark theme.
 */
using Godot;
using System.Collections.Generic;
using GarleZa.Core.Scripting;

namespace GarleZa.UI;

public static class ProgramBlockPalette
{
    const float WellActiveBlend = 0.4f;
    const float WellLightBlend = 0.45f;
    const float WellDarken = 0.32f;
    const float DarkShade = 0.3f;
    const float LightShade = 0.2f;
    const float FallbackSelectedLift = 0.18f;
    const float FallbackZebraDarken = 0.16f;
    /// <summary>
    /// Declared before the public faces because static initializers run in text order; Register
    /// needs this dictionary to exist already. A later face equal to an earlier one would replace
    /// its steps.
    /// </summary>
    static readonly Dictionary<UiColor,Resolved> Steps = new();
    /// <summary>
    /// The per-face steps stored by Register: hover/separator face, zebra face, text colour, and
    /// whether dark-theme text is dark.
    /// </summary>
    private readonly record struct Resolved(UiColor Selected,UiColor Zebra,UiColor Text,bool DarkInkInDarkTheme);
    public static readonly UiColor Event = Register(ProgramBlockColors.Event);
    public static readonly UiColor Action = Register(ProgramBlockColors.Action);
    public static readonly UiColor Guidance = Register(ProgramBlockColors.Guidance);
    public static readonly UiColor Flow = Register(ProgramBlockColors.Flow);
    public static readonly UiColor Wait = Register(ProgramBlockColors.Wait);
    public static readonly UiColor Message = Register(ProgramBlockColors.Message);
    public static readonly UiColor Data = Register(ProgramBlockColors.Data);
    public static readonly UiColor Log = Register(ProgramBlockColors.Log);
    public static readonly UiColor Success = Register(ProgramBlockColors.Success);
    public static readonly UiColor Failure = Register(ProgramBlockColors.Failure);
    public static readonly UiColor Comment = Register(ProgramBlockColors.Comment);
    public static readonly UiColor ReporterOperator = Register(ProgramBlockColors.ReporterOperator);
    public static readonly UiColor ReporterLogic = Register(ProgramBlockColors.ReporterLogic);
    public static readonly UiColor ReporterSensor = Register(ProgramBlockColors.ReporterSensor);
    public static readonly UiColor ReporterVariable = Register(ProgramBlockColors.ReporterVariable);
    public static readonly UiColor ReporterConvert = Register(ProgramBlockColors.ReporterConvert);
    public static readonly UiColor ReporterLiteral = Register(ProgramBlockColors.ReporterLiteral);
    /// <summary>
    /// Default text for faces not in Steps. Its dark side uses the same hex that Register compares
    /// DarkText against.
    /// </summary>
    public static readonly UiColor Text = new(
        Godot.Color.FromHtml("FFFFFF"),
        AppTheme.TextPrimary.Light);
    /// <summary>
    /// Recess tints for sockets: translucent black for faces with light ink in the dark theme,
    /// translucent white for dark-ink faces and for every light-theme socket.
    /// </summary>
    static readonly Color DarkRecess = AppTheme.WithA(Colors.Black,0.30f);
    static readonly Color DarkRecessHover = AppTheme.WithA(Colors.Black,0.44f);
    static readonly Color LightRecess = AppTheme.WithA(Colors.White,0.78f);
    static readonly Color LightRecessHover = AppTheme.WithA(Colors.White,0.96f);
    public static UiColor TextOn(UiColor face)
        => Steps.TryGetValue(face,out Resolved stepped) ? stepped.Text : Text;
    /// <summary>
    /// The dark side flips to the light recess only on dark-ink faces. The light side is always
    /// LightRecess.
    /// </summary>
    public static UiColor SocketOn(UiColor face)
        => new(DarkInk(face) ? LightRecess : DarkRecess,LightRecess);
    public static UiColor SocketHoverOn(UiColor face)
        => new(DarkInk(face) ? LightRecessHover : DarkRecessHover,LightRecessHover);
    /// <summary>
    /// False for any face not registered, so unknown tints get the dark recess and darkened well.
    /// </summary>
    static bool DarkInk(UiColor face) => Steps.TryGetValue(face,out Resolved s) && s.DarkInkInDarkTheme;
    /// <summary>The well behind a host's editors/reporters: in light mode pulled toward
    /// white; in dark mode darkened, or pulled toward white on faces with dark ink.</summary>
    public static Color WellOn(UiColor host) => AppTheme.IsLightMode
        ? host.Light.Lerp(Colors.White,WellLightBlend)
        :DarkInk(host) ? host.Dark.Lerp(Colors.White,WellLightBlend) :host.Dark.Darkened(WellDarken);

    /// <summary>Focus treatment for an input well: the resting well, pulled toward the accent.</summary>
    public static Color WellActiveOn(UiColor host) => WellOn(host).Lerp(AppTheme.Accent,WellActiveBlend);
    /// <summary>
    /// Turns one palette entry into its face pair and records its steps. Only the returned face is
    /// kept in the public fields.
    /// </summary>
    static UiColor Register(ProgramBlockColors.Entry entry)
    {
        UiColor face = Pair(entry.Dark.Face,entry.Light.Face);
        // DarkInkInDarkTheme is true whenever DarkText differs from "FFFFFF". The light-theme text
        // is always TextPrimary.Light, whatever the entry says.
        Steps[face] = new(
            Pair(entry.Dark.Selected,entry.Light.Selected),
            Pair(entry.Dark.Zebra,entry.Light.Zebra),
            new UiColor(Godot.Color.FromHtml(entry.DarkText),AppTheme.TextPrimary.Light),
            entry.DarkText != "FFFFFF");
        return face;
    }
    /// <summary>
    /// Arguments go dark first, then light, matching the UiColor constructor order used throughout.
    /// </summary>
    static UiColor Pair(string dark,string light) => new(Godot.Color.FromHtml(dark),Godot.Color.FromHtml(light));
    /// <summary>Hover/separator face for a step-palette tint: the per-theme step when this is one, else a derived tone.</summary>
    public static UiColor SelectedFace(UiColor tint)
        => Steps.TryGetValue(tint,out Resolved s) ? s.Selected : tint.Lightened(FallbackSelectedLift);
    /// <summary>Zebra-stripe face for a step-palette tint: the per-theme step when this is one, else a darkened tone.</summary>
    public static UiColor ZebraFace(UiColor tint)
        => Steps.TryGetValue(tint,out Resolved s) ? s.Zebra : tint.Darkened(FallbackZebraDarken);
    /// <summary>
    /// Darkened scales each channel by one minus the amount. A channel at 0.5 becomes 0.4 in light
    /// mode and 0.35 in dark mode.
    /// </summary>
    public static Color ShadeFor(Color face) => face.Darkened(AppTheme.IsLightMode ? LightShade : DarkShade);
    /// <summary>
    /// Kinds not listed fall through to AppTheme.TextSecondary.
    /// </summary>
    public static UiColor For(ProgramBlockKind kind)
        => kind switch
        {
            ProgramBlockKind.Action => Action,
            ProgramBlockKind.Guidance => Guidance,
            ProgramBlockKind.If or ProgramBlockKind.CallOperation or ProgramBlockKind.While or ProgramBlockKind.Return or ProgramBlockKind.StopEvent or ProgramBlockKind.Repeat or ProgramBlockKind.ContinueLoop or ProgramBlockKind.BreakLoop => Flow,
            ProgramBlockKind.WaitSeconds or ProgramBlockKind.WaitUntil => Wait,
            ProgramBlockKind.SetVariable or ProgramBlockKind.AskPlayer => Data,
            ProgramBlockKind.SendMessage or ProgramBlockKind.BroadcastMessage or ProgramBlockKind.SendTargetMessage => Message,
            ProgramBlockKind.Log or ProgramBlockKind.SetButtonColor or ProgramBlockKind.ShowValue or ProgramBlockKind.SetButtonText or ProgramBlockKind.ShowGauge or ProgramBlockKind.ClearDisplays or ProgramBlockKind.Verbose => Log,
            ProgramBlockKind.EndFailure => Failure,
            ProgramBlockKind.EndSuccess => Success,
            ProgramBlockKind.Comment or ProgramBlockKind.Disabled => Comment,
            _ => AppTheme.TextSecondary
        };
}
