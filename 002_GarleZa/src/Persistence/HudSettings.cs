using GarleZa.Core.Hud;

namespace GarleZa.Persistence;

/// The HUD configuration as the game keeps it: one layout for the desktop and
/// one for touch, serialized together as one document.
public sealed class HudSettings
{
    public HudLayout Desktop { get; set; } = new(touch: false);
    public HudLayout Touch { get; set; } = new(touch: true);

    public HudLayout For(bool touch) => touch ? Touch : Desktop;

    /// <summary>
    /// True only when both layouts are default; EncodeSettings then writes an empty object.
    /// </summary>
    public bool IsDefault => Desktop.IsDefault && Touch.IsDefault;
}
