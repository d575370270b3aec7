using System.Collections.Generic;
using Godot;
using GarleZa.Core.Sim;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Display label and hue for a ship's SAS hold mode. The hues are the deck palette's own
/// prograde / retrograde / maneuver / radial / target colors.</summary>
public static class SasModeStyle
{
    /// <summary>
    /// SailAccelerate shares Prograde's hue, SailBrake shares Retrograde's, and Aim shares
    /// Maneuver's. Hold and any unlisted mode fall to SasHold.
    /// </summary>
    public static UiColor ColorOf(SasHoldMode mode) => mode switch
    {
        SasHoldMode.Prograde or SasHoldMode.SailAccelerate => AppTheme.Deck.SasPrograde,
        SasHoldMode.Retrograde or SasHoldMode.SailBrake => AppTheme.Deck.SasRetrograde,
        SasHoldMode.Maneuver or SasHoldMode.Aim => AppTheme.Deck.SasManeuver,
        SasHoldMode.Node => AppTheme.Deck.SasNode,
        SasHoldMode.RadialIn => AppTheme.Deck.SasRadialIn,
        SasHoldMode.RadialOut => AppTheme.Deck.SasRadialOut,
        SasHoldMode.Target => AppTheme.Deck.SasTarget,
        SasHoldMode.AntiTarget => AppTheme.Deck.SasAntiTarget,
        SasHoldMode.Ascent => AppTheme.Deck.SasAscent,
        _ => AppTheme.Deck.SasHold,
    };

    /// <summary>The operator-facing word for a hold mode.</summary>
    public static string LabelOf(SasHoldMode mode) => mode switch
    {
        SasHoldMode.Hold => T("KEEP STEADY"),
        SasHoldMode.Ascent => T("ASCENT"),
        SasHoldMode.Prograde => T("PROGRADE"),
        SasHoldMode.Retrograde => T("RETROGRADE"),
        SasHoldMode.RadialIn => T("RADIAL IN"),
        SasHoldMode.RadialOut => T("RADIAL OUT"),
        SasHoldMode.Target => T("TARGET"),
        SasHoldMode.AntiTarget => T("ANTI-TARGET"),
        SasHoldMode.Maneuver or SasHoldMode.Aim => T("MANEUVER"),
        SasHoldMode.Node => T("NODE"),
        SasHoldMode.SailAccelerate => T("SAIL FASTER"),
        SasHoldMode.SailBrake => T("SAIL SLOWER"),
        _ => mode.ToString().ToUpperInvariant(),
    };

    // A soft-edged ring, built once per pixel size.
    static readonly Dictionary<int, ImageTexture> IconCache = new();

    public static ImageTexture RingIcon()
    {
        // Never under 10 px. A new scale gives a new diameter, so it gets its own cached texture.
        var dia = Mathf.Max(10, Mathf.RoundToInt(AppTheme.S(13f)));
        if (IconCache.TryGetValue(dia, out var cached))
            return cached;

        var img = Image.CreateEmpty(dia, dia, false, Image.Format.Rgba8);
        // Centre of the pixel grid. For 13 px, c = 6, outer = 5.5 and inner = 2.75.
        var c = (dia - 1) * 0.5f;
        var outer = dia * 0.5f - 1f;
        var inner = outer * 0.5f;
        for (var y = 0; y < dia; y++)
            for (var x = 0; x < dia; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // Two one-pixel ramps give soft edges outside outer and inside inner. At d = 5.5,
                // alpha is 0.5 × 1 = 0.5.
                var alpha = Mathf.Clamp(outer + 0.5f - d, 0f, 1f) * Mathf.Clamp(d - inner + 0.5f, 0f, 1f);
                if (alpha > 0f)
                    img.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }

        var tex = ImageTexture.CreateFromImage(img);
        IconCache[dia] = tex;
        return tex;
    }
}
