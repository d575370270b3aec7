using System;

namespace GarleZa.UI.Hud;

/// <summary>Which deck hosts a catalog panel may appear in.</summary>
[Flags]
public enum HudHosts
{
    None = 0,
    Window = 1 << 0,
    Sheet = 1 << 1,
    /// <summary>
    /// Both ORs the two flags, so HasFlag(Both) holds only when both are set.
    /// </summary>
    Both = Window | Sheet,
}
