namespace GarleZa.Core.Hud;

/// <summary>
/// The factory-default size of each built-in HUD window, in design points. Sized for the
/// content the window actually shows, so a window holding longer text opens wider than one
/// holding a single readout. The player may still resize every window freely.
/// </summary>
public static class HudWindowDefaults
{
    /// <summary>The factory default width and height for <paramref name="id"/>, in design points.</summary>
    public static (double Width, double Height) Size(string id) => id switch
    {
        // Width fits the longest label ("Operation Mode", "PROPULSION CONTROL UNIT") unclipped;
        // height fits that label plus its series health line under it.
        "flight" => (240, 190),
        // Orbit rows pair a long label ("Time to Periapsis") with a value and unit; tall enough
        // for seven labelled rows without a scrollbar.
        "orbit" => (240, 250),
        // Steering, the gear/brake/chute/light rows, then four cards each carrying a label and a
        // two-line value.
        "landing" => (260, 280),
        // Arrow, bearing and distance, then three cards each carrying a label and a two-line value.
        "nav" => (280, 300),
        // Two rows of up to four cards, each a label above a value.
        "automation" => (280, 240),
        "resources" => (360, 130),
        "stages" => (280, 140),
        "log" or "programlog" => (280, 180),
        _ => (220, 160),
    };
}
