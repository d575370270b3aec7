/*
 * Opens a modal star index and fills its body with a search panel, so that picking an entry closes
 * the dialog and hands that entry to the caller. The modal is returned so the caller can keep a
 * handle to it.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>Modal star index — entry point for star system search.</summary>
public static class StarIndexDialog
{
    private const float Width = 640f;
    private const float PortraitHeightFraction = 0.76f;
    private const float LandscapeHeightFraction = 0.78f;
    private const float FillContentHeight = 4000f;

    public static UiModal Open(
        Node parent,
        Vec2D originLightYears,
        IReadOnlyList<GalacticIndexEntry> visited,
        Func<string, List<GalacticIndexEntry>, bool> resolveDesignation,
        Action<GalacticIndexEntry> onPick,
        string initialQuery = "",
        SystemQuery initialFind = null,
        string currentSystemId = null)
    {
        var modal = UiModal.Open(
            parent,
            Loc.T("STAR INDEX"),
            Width,
            portraitContentHeightFraction: PortraitHeightFraction,
            contentHeight: FillContentHeight,
            landscapeContentHeightFraction: LandscapeHeightFraction);
        modal.CloseOnBackdropTap = true;
        modal.HideHeaderRule();
        // The modal's own content scrolling is turned off, so the search panel built into the
        // content has to manage its own layout within the fixed content height.
        modal.DisableContentScroll();
        if (StarSearchPanel.IsShortScreen)
            modal.UseCompactHeaderSpacing();

        StarSearchPanel.Build(modal.Content, new StarSearchPanel.Options
        {
            OriginLightYears = originLightYears,
            CurrentSystemId = currentSystemId,
            Visited = visited,
            DistinctEntries = true,
            ResolveDesignation = resolveDesignation,
            OnPick = entry =>
            {
                // The modal is closed before the callback runs, so onPick can open another dialog
                // without this one still on screen.
                modal.Close();
                onPick(entry);
            },
            InitialQuery = initialQuery,
            Tabs = true,
            Find = !GalaxyOverlay.Current.EmptyGalaxy,
            InitialFind = initialFind,
            HeaderHost = modal.HeaderExtras
        });
        return modal;
    }
}
