using Godot;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Net;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;

using static GarleZa.Loc;
namespace GarleZa.UI;

/// <summary>
/// The builder's launch target sheet: a window over the galaxy's map browser,
/// its action strip the launch button — the same browser the player reads from
/// the Mission Control tab's galaxy host, so «LAUNCH» here and the map agree on
/// which systems are in reach. Owns the whole modal recipe — sticky backdrop,
/// upright full-height surface (the tall screen replaces a tall window:
/// <see cref="ContentHeightFraction"/> over an effectively infinite natural
/// height), the subtitle strip — so the builder's fixed frame and its swap to
/// the galaxy map can never drift apart.
/// </summary>
public static class BuilderLaunchTargetDialog
{
    /// <summary>The container's height as a fraction of the screen.</summary>
    private const float ContentHeightFraction = 0.82f;

    /// <summary>A content height no screen reaches, so the floor wins.</summary>
    private const float FillContentHeight = 4000f;

    public static UiModal Open(Node parent, string subtitle)
    {
        // The fraction equals its cap, and the minimum height is beyond any screen, so the window
        // always takes 82% of the screen height whatever the content. On a 1000-pt screen that is
        // 820.
        var modal = UiModal.Open(parent, T("LAUNCH TARGET"), 760f,
            portraitContentHeightFraction: ContentHeightFraction,
            landscapeContentHeightFraction: ContentHeightFraction);
        modal.CloseOnBackdropTap = true;
        modal.DisableContentScroll(); // the galaxy host owns its own scrolling

        var strip = new MarginContainer();
        // Only the left side is inset, scaled through AppTheme.S. It is rounded because theme
        // constants are integers, and the other sides are zeroed explicitly.
        strip.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(12f)));
        strip.AddThemeConstantOverride("margin_right", 0);
        strip.AddThemeConstantOverride("margin_top", 0);
        strip.AddThemeConstantOverride("margin_bottom", 0);
        strip.AddChild(UiKit.SansLabel(subtitle, 12, AppTheme.TextSecondary));
        // The strip is added before returning, so anything the caller appends comes after the
        // subtitle.
        modal.Content.AddChild(strip);
        return modal;
    }
}
