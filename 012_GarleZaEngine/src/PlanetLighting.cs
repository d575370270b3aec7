using GarleZa.Core.Bodies;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>Day/night lighting switch, app setting by default; the studio preview overrides it for its own bodies.</summary>
internal static class PlanetLighting
{
    /// <summary>
    /// Studio preview override; wins over the app setting.
    /// </summary>
    public static bool? StudioPreview { get; set; }
    /// <summary>
    /// Parses as StudioPreview ?? (setting == true), so a missing host or settings means off.
    /// </summary>
    public static bool Enabled => StudioPreview ?? FrontendHost.Current?.Settings.DayNightLighting == true;

    /// <summary>Key salt for flat-baked planet art.</summary>
    public const ulong FlatKeySalt = 5497003196160495180UL;

    /// <summary>True when lighting is on and the art is not baked with global light.</summary>
    public static bool BakesFlat(BodyAppearance appearance) =>
        Enabled && !PlanetArtBaker.BakesGlobalLight(appearance, true);
}
