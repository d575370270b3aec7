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
/// The builder's load list: a tall window asking for more than one row at a
/// time and keeping the frame still when the list refills beneath it. The
/// refresh lands asynchronously, so leaving the window's natural height to
/// drift with its own content resized it under the finger tap by tap.
/// </summary>
public static class BuilderLoadDialog
{
    /// <summary>Natural height of one blueprint row — its 44-logical-pt touch
    /// floor plus the row's vertical padding (6 above, 6 below). The rows pack
    /// flush a row apart, never wider: see <see cref="BuilderController.AppendSavedListings"/>.</summary>
    public const float RowHeight = 56f;

    public static UiModal Open(Node parent)
    {
        // The size comes from a screen fraction, not from the rows, so an async refill leaves the
        // frame still. On a 1000-pt screen the content asks for 760 under a 780 cap.
        var modal = UiModal.Open(parent, T("LOAD BLUEPRINT"), 640f,
            portraitContentHeightFraction: 0.76f);
        modal.CloseOnBackdropTap = true;
        modal.HideHeaderRule();
        return modal;
    }
}
