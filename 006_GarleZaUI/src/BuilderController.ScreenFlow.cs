/*
 * Developer and snapshot hooks for the builder screen that put it directly into a given state.
 * They select parts by catalog-id prefix, open or scroll the part settings popup, set a selected
 * part's skin or appearance, run a mirrored group move, simulate a long press, or swap in a debug
 * blueprint and frame it. Most finish with RefreshAll and a canvas redraw. Popups and the colour
 * picker are opened through CallDeferred, so they run after the current call stack has finished
 * setting up the state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// fraction 0 scrolls to the top and 1 to the bottom; with MaxValue 1000 and Page 200, 0.5
    /// scrolls to 400.
    /// </summary>
    public void DevScrollPartSettings(float fraction)
    {
        var scroll = _partSettingsPopupScroll;
        if (scroll is null) return;
        Callable.From(() =>
        {
            // The scroll container may have been freed before the deferred call runs.
            if (!GodotObject.IsInstanceValid(scroll)) return;
            var bar = scroll.GetVScrollBar();
            scroll.ScrollVertical = Mathf.RoundToInt((float)(bar.MaxValue - bar.Page) * fraction);
        }).CallDeferred();
    }

    /// <summary>
    /// Matching uses an ordinal, case-sensitive prefix test, and the view zooms to the overview
    /// before the popup opens; if nothing matches, only a warning is logged.
    /// </summary>
    public void DevOpenPartSettingsMulti(string catalogPrefix)
    {
        var ids = new List<string>();
        foreach (var p in _blueprint.Parts)
            if (DevMatchesPart(p, catalogPrefix))
                ids.Add(p.InstanceId);
        if (ids.Count == 0)
        {
            GD.PushWarning("DevOpenPartSettingsMulti: no part with prefix '" + catalogPrefix + "'");
            return;
        }
        SelectMany(ids);
        RefreshAll();
        _canvas.DevSetZoom(_canvas.Controller.DevOverviewZoom);
        _canvas.QueueRedraw();
        OpenPartSettingsPopup();
    }

    public void DevMirrorGroupMove(int dx)
    {
        SetMirrorMode(true);
        if (_mirrorFab is not null) _mirrorFab.ButtonPressed = true;
        var viable = new List<string>();
        foreach (var p in _blueprint.Parts)
        {
            var def = PartCatalog.Resolve(p);
            // Only parts with GridX below 0 and the Generic category are selected.
            if (def is null || p.GridX >= 0) continue;
            if (def.Category is PartCategory.Generic)
                viable.Add(p.InstanceId);
        }
        SelectMany(viable);
        // The primary part is whatever SelectMany left in _selectedInstanceId; if there is none,
        // the method returns with mirror mode already switched on.
        var primary = FindByInstanceId(_selectedInstanceId ?? "");
        if (primary is null) return;
        // The undo snapshot is pushed before the move so one undo reverts it.
        PushUndoForMove();
        // Asks to move the primary part dx columns within the same row; TryMoveSelected decides
        // whether the move happens.
        TryMoveSelected(primary.GridX + dx, primary.GridY);
        RefreshAll();
        _canvas.QueueRedraw();
    }

    private static bool DevMatchesPart(GridPart p, string catalogPrefix)
        => p.CatalogId.StartsWith(catalogPrefix, StringComparison.Ordinal)
           || p.CatalogId?.StartsWith(catalogPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// Selects only the first matching part in blueprint order.
    /// </summary>
    public void DevSelectPart(string catalogPrefix)
    {
        foreach (var p in _blueprint.Parts)
            if (DevMatchesPart(p, catalogPrefix))
            {
                SetSingleSelection(p.InstanceId);
                RefreshAll();
                _canvas.QueueRedraw();
                return;
            }
        GD.PushWarning("DevSelectPart: no part with prefix '" + catalogPrefix + "'");
    }

    public void DevLongPressPlacedPart(string catalogPrefix, float dragDx, float dragDy)
    {
        foreach (var p in _blueprint.Parts)
            if (DevMatchesPart(p, catalogPrefix))
            {
                var def = PartCatalog.Resolve(p);
                if (def is null) continue;
                // Aims at the centre of the rotated footprint in cells: a part at (3, 5) with a
                // rotated size of 2×4 gives (4, 7).
                var (rw, rh) = RotatedCellSize(p, def);
                _canvas.DevLongPressAtCell(p.GridX + rw * 0.5f, p.GridY + rh * 0.5f, new Vector2(dragDx, dragDy));
                return;
            }
        GD.PushWarning("DevLongPressPlacedPart: no part with prefix '" + catalogPrefix + "'");
    }

    public void DevSetPartSkin(string catalogPrefix, string skinId)
    {
        DevOpenPartSettings(catalogPrefix);
        // "default" becomes null.
        SetSelectedPartSkin(skinId == "default" ? null : skinId);
        RebuildPartSettingsPopup();
    }

    public void DevShowAppearancePreview(bool openSettings)
    {
        // Replaces the current blueprint with the preview blueprint before zooming and selecting.
        AdoptBlueprint(DebugScenarios.AppearanceStylePreviewBlueprint(), null);
        _canvas.DevSetZoom(0.2f);
        SetSingleSelection("coarse_checker");
        RefreshAll();
        _canvas.QueueRedraw();
        if (openSettings)
            Callable.From(OpenPartSettingsPopup).CallDeferred();
    }

    /// <summary>Snapshot seam for the per-part colour picker (<see cref="OpenPartColorPicker"/>): shows the appearance
    /// preview and opens the picker in a deferred call.</summary>
    public void DevOpenPartColorPicker()
    {
        DevShowAppearancePreview(openSettings: false);
        // Deferred so the picker opens after the preview set up just above.
        Callable.From(OpenPartColorPicker).CallDeferred();
    }

    /// <summary>Snapshot seam for the cargo bay settings popup. Swaps the screen to a cargo carrier, selects the
    /// mid bay, and opens the settings popup on it.</summary>
    public void DevShowCargoBaySettings()
    {
        AdoptBlueprint(DebugScenarios.CargoBayCarrierBlueprint(), null);
        _canvas.FrameBlueprintForSnapshot(_canvas.Size, 0.16f);
        SetSingleSelection("cc_bay_mid");
        RefreshAll();
        _canvas.QueueRedraw();
        Callable.From(OpenPartSettingsPopup).CallDeferred();
    }

    /// <summary>Snapshot seam for the launch escape flow: swaps to a built rocket, frames it, clears the selection
    /// and switches the palette to the Pad tab.</summary>
    public void DevShowLaunchEscapePreview()
    {
        AdoptBlueprint(DebugScenarios.LaunchEscapeBlueprint(), null);
        _canvas.FrameBlueprintForSnapshot(_canvas.Size, 0.16f);
        ClearSelection();
        RefreshAll();
        _canvas.QueueRedraw();
        SetActiveTab(BuilderPaletteTab.Safety);
    }

    /// <summary>Snapshot seam: launches the current rocket.</summary>
    public void DevLaunchCareerRocket() => OnLaunch();

    /// <summary>Sets the surface or colour appearance style of the first part matching the prefix.</summary>
    public void DevSetPartAppearance(string catalogPrefix, string channel, string styleId)
    {
        DevOpenPartSettings(catalogPrefix);
        // Any channel other than "surface" (in any letter case) is treated as the marking channel.
        var appearanceChannel = channel.Equals("surface", StringComparison.OrdinalIgnoreCase)
            ? PartAppearanceChannel.Surface
            : PartAppearanceChannel.Marking;
        // As with skins, "default" becomes null.
        SetSelectedPartAppearance(
            appearanceChannel,
            styleId == "default" ? null : styleId);
        RebuildPartSettingsPopup();
    }
}
