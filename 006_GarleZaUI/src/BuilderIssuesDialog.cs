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

namespace GarleZa.UI;

/// <summary>
/// The builder's sticky issues modal: the full list of problems, blockers
/// first, each error-block line carrying an optional one-click Fix (delete the
/// bad parts). Opens fresh from the bar tally on every press.
/// </summary>
public static class BuilderIssuesDialog
{
    public static UiModal Open(Node parent, string title)
    {
        // This only opens the frame and adds backdrop closing; the caller fills in the rows and
        // Fix buttons.
        var modal = UiModal.Open(parent, title, 460f);
        // A backdrop tap loses nothing, because every press rebuilds the list from the tally.
        modal.CloseOnBackdropTap = true;
        return modal;
    }
}
