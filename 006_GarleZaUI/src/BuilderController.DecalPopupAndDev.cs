/*
 * Builds the decal settings popup for the builder's selected decals and adds dev-only hooks that
 * put the builder into set states. The popup is built top to bottom from one primary decal
 * (SelectedDecal) plus the whole selection. Most controls apply a change to every selected decal
 * through the SetSelectedDecal* helpers, then call RebuildDecalSettingsPopup so the controls show
 * the new values. Action buttons go through AddDecalSettingsAction, whose callback returns true to
 * ask for that rebuild. The dev methods write fields such as _blueprint, _spawnOrbit, the
 * selection and the staging state directly, then refresh the canvas or panels.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Shown values come from the primary decal, while the "any selected decal" checks decide which
    /// sections appear. So a mixed selection can show a section whose toggle state is the primary
    /// decal's alone.
    /// </summary>
    private void BuildDecalSettingsPopupContent(VBoxContainer root)
    {
        // With no primary decal the popup stays empty.
        var decal = SelectedDecal();
        if (decal == null) return;
        var selected = SelectedDecals();
        AddDecalSettingsHeader(root, decal, selected.Count);
        AddDecalGroupActions(root);
        root.AddChild(UiKit.SectionLabel(Loc.T("TRANSFORM")));
        AddDecalOnlySelectionToggle(root);
        var transforms = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        transforms.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(4f)));
        root.AddChild(transforms);
        // RotateSelected is passed as the Func<bool> itself, so its return value decides whether
        // the popup is rebuilt.
        AddDecalSettingsAction(transforms, Loc.T("ROTATE 90°"),
            Loc.T("Rotate the decal a quarter turn"), RotateSelected);
        AddDecalSettingsAction(transforms, Loc.T("FLIP H"),
            Loc.T("Flip the decal left to right"), () => FlipSelectedDecals(false));
        AddDecalSettingsAction(transforms, Loc.T("FLIP V"),
            Loc.T("Flip the decal top to bottom"), () => FlipSelectedDecals(true));
        // The distort toggle only changes builder mode, not decal data. It refreshes the floating
        // buttons and redraws the canvas instead of rebuilding the popup, and it needs _canvas to
        // be set.
        var distort = UiToggle.Labeled(Loc.T("Transform corners individually"), _decalDistortMode);
        distort.CustomMinimumSize = AppTheme.Size(0f, FabSideTight);
        distort.TooltipText = Loc.T("Move each decal corner independently");
        distort.Toggled += on =>
        {
            UiAudio.Instance?.PlayClick();
            _decalDistortMode = on;
            RefreshFabVisibility();
            _canvas!.QueueRedraw();
        };
        root.AddChild(distort);
        // The reset button appears only when the primary decal is warped, even if other selected
        // decals are warped too.
        if (decal.Warped)
            AddDecalSettingsAction(root, Loc.T("RESET CORNER SHAPE"),
                Loc.T("Square the corners again"), () =>
                {
                    ResetSelectedDecalDistortion();
                    // Returns true so the popup is rebuilt from the reset corner state.
                    return true;
                });
        // Any selected decal lying on a part is enough to show the clip toggle. Its initial state
        // is the primary decal's.
        if (selected.Exists(DecalIsOnAPart))
            AddDecalShapeClipSetting(root, decal.ClipToPartShape);
        AddDecalSurfaceShadingSetting(root, decal.SurfaceShading);
        // The selection counts as mixed when any decal's scale differs from the primary's by more
        // than 1e-9. For example, 1.0 and 1.25 show "Mixed".
        bool scaleMixed = selected.Exists(d => Math.Abs(
            d.TextureScale - decal.TextureScale) > 1e-9);
        AddDecalTextureScaleSetting(root, decal.TextureScale, scaleMixed);
        // The color section appears when at least one selected decal can take a tint.
        if (selected.Exists(DecalSupportsTint))
        {
            root.AddChild(MakeDialogDivider());
            root.AddChild(UiKit.SectionLabel(Loc.T("COLOR")));
            AddDecalColorPresets(root, decal);
            var colorActions = new HBoxContainer();
            colorActions.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.S(8f)));
            // ORIGINAL is offered only while some selected decal carries a tint. Passing null
            // clears the tint on the whole selection.
            if (selected.Exists(d => d.TintArgb != null))
            {
                var remove = new Button
                {
                    Text = Loc.T("ORIGINAL"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                };
                UiKit.ApplyButton(remove, AppTheme.TextSecondary,
                    new Vector2(0, 38), 11);
                remove.Pressed += () =>
                {
                    SetSelectedDecalTint(null);
                    RebuildDecalSettingsPopup();
                };
                colorActions.AddChild(remove);
            }
            var more = new Button
            {
                Text = Loc.T("MORE COLORS"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            UiKit.ApplyButton(more, AppTheme.TextPrimary, new Vector2(0, 38), 11);
            more.Pressed += () =>
            {
                // The popup is closed before the color picker opens, so the two are not shown
                // together.
                CloseDecalSettingsPopup();
                OpenSelectedDecalColorPicker();
            };
            colorActions.AddChild(more);
            root.AddChild(colorActions);
        }
        if (CanEditDrawing(decal))
        {
            root.AddChild(MakeDialogDivider());
            AddDecalSettingsAction(root, Loc.T("EDIT DRAWING"),
                Loc.T("Open the drawing in DRAW"), () =>
                {
                    CloseDecalSettingsPopup();
                    EditSelectedDrawDecal();
                    // Returns false because the popup was already closed, so a rebuild is not
                    // wanted.
                    return false;
                });
        }
        AddDecalOrderSetting(root, decal);
        root.AddChild(MakeDialogDivider());
        root.AddChild(UiKit.SectionLabel(Loc.T("SELECTION")));
        var selectActions = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        selectActions.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(4f)));
        root.AddChild(selectActions);
        AddDecalSettingsAction(selectActions, Loc.T("SELECT ALL"),
            Loc.T("Select every decal on the craft"), () =>
            {
                SelectAllDecals();
                return false;
            });
        AddDecalSettingsAction(selectActions, Loc.T("MIRROR COPY"),
            Loc.T("Copy the selection mirrored to the other side"), () =>
            {
                DuplicateSelectedDecalsMirrored();
                return false;
            });
        var copyActions = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        copyActions.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(4f)));
        root.AddChild(copyActions);
        AddDecalSettingsAction(copyActions, Loc.T("COPY"),
            Loc.T("Copy the selection"), CopySelection);
        AddDecalSettingsAction(copyActions, Loc.T("PASTE"),
            Loc.T("Paste the copied decals"), () => { PasteSelection(); return false; });
        // Only a primary decal with text gets the text editor button.
        if (decal.Text != null)
        {
            root.AddChild(MakeDialogDivider());
            AddDecalSettingsAction(root, Loc.T("EDIT TEXT"),
                Loc.T("Change the decal's text"), () =>
                {
                    CloseDecalSettingsPopup();
                    EditSelectedTextDecal();
                    return false;
                });
        }
    }

    /// <summary>Names what the buttons below act on: the decal itself, or — when several
    /// are selected — how many.</summary>
    private void AddDecalSettingsHeader(VBoxContainer root, Decal decal, int selectedCount)
    {
        // With several decals selected the header shows only the count, not any one decal's name.
        if (selectedCount > 1)
        { AddInspectorSubject(root, Loc.F("{0} decals selected", selectedCount)); return; }
        // Image decals use the registry name. They fall back to the raw AssetId when the registry
        // has no entry or no name.
        var name = decal.Text == null
            ? DecalImageRegistry.ById(decal.AssetId)?.Name ?? decal.AssetId
            : Loc.T("Text decal");
        AddInspectorSubject(root, name);
    }

    private void AddDecalOrderSetting(VBoxContainer root, Decal decal)
    {
        root.AddChild(MakeDialogDivider());
        root.AddChild(UiKit.SectionLabel(Loc.T("DRAW ORDER")));
        var row = new HBoxContainer { Name = "DecalOrderRow" };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        // Neighbors gives two values for the decal in the blueprint's decal list. A zero means
        // nothing on that side.
        var (below, above) = DecalStackOrder.Neighbors(_blueprint.Decals, decal.InstanceId);
        // Both zero gives "No overlap", no decal above gives "On top", and none below gives "At
        // the back". For example, (below 2, above 0) shows "On top".
        var place = UiKit.SansLabel(below == 0 && above == 0 ? Loc.T("No overlap")
            : above == 0 ? Loc.T("On top") : below == 0 ? Loc.T("At the back") : Loc.T("In between"),
            13, AppTheme.TextPrimary);
        place.Name = "DecalOrderPlace";
        place.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        place.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(place);
        // Desktop tooltips also name the bracket keyboard shortcuts.
        bool desktop = AppTheme.IsDesktop;
        // Each order button plays a click, runs its restack and rebuilds only if the restack
        // returns true. It is a square of scaled FormRowHeight.
        void OrderButton(string node, string icon, string tip, Func<bool> action)
        {
            var button = UiKit.OutlinedButton("", () =>
            {
                UiAudio.Instance?.PlayClick();
                if (action()) RebuildDecalSettingsPopup();
            }, icon);
            button.Name = node;
            button.TooltipText = tip;
            button.CustomMinimumSize = new Vector2(
                (float)AppTheme.S(UiKit.FormRowHeight),
                (float)AppTheme.S(UiKit.FormRowHeight));
            row.AddChild(button);
        }
        OrderButton("DecalToBack", LucideIcons.ChevronsDown,
            desktop ? Loc.T("Send to back (Shift+[)") : Loc.T("Send to back"),
            () => RestackSelectedDecals(forward: false, toExtreme: true));
        OrderButton("DecalBackward", LucideIcons.ChevronDown,
            desktop ? Loc.T("Send backward ([)") : Loc.T("Send backward"),
            () => RestackSelectedDecals(forward: false, toExtreme: false));
        OrderButton("DecalForward", LucideIcons.ChevronUp,
            desktop ? Loc.T("Bring forward (])") : Loc.T("Bring forward"),
            () => RestackSelectedDecals(forward: true, toExtreme: false));
        OrderButton("DecalToFront", LucideIcons.ChevronsUp,
            desktop ? Loc.T("Bring to front (Shift+])") : Loc.T("Bring to front"),
            () => RestackSelectedDecals(forward: true, toExtreme: true));
        row.TooltipText = Loc.T("Higher decals draw over the decals they overlap");
        root.AddChild(row);
    }

    /// <summary>
    /// A decal counts as tintable when the registry marks its image tintable, when it is a text
    /// decal, or when it already has a tint. The last case keeps ORIGINAL reachable for a tinted,
    /// otherwise untintable image.
    /// </summary>
    private static bool DecalSupportsTint(Decal decal) =>
        DecalImageRegistry.ById(decal.AssetId)?.Tintable == true
        || decal.Text != null || decal.TintArgb != null;

    private void AddDecalColorPresets(VBoxContainer root, Decal decal)
    {
        var grid = new HFlowContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Alignment = FlowContainer.AlignmentMode.Begin,
        };
        grid.AddThemeConstantOverride("h_separation",
            Mathf.RoundToInt(AppTheme.S(6f)));
        grid.AddThemeConstantOverride("v_separation",
            Mathf.RoundToInt(AppTheme.S(6f)));
        // Compact layouts get larger swatches: 48 instead of 34.
        int diameter = AppTheme.IsCompact ? 48 : 34;
        var swatchSize = new Vector2(diameter, diameter);
        foreach (var (name, color) in BuilderColorPicker.PresetColors)
        {
            // A swatch shows as selected only when the primary decal's tint equals that preset
            // exactly.
            var swatch = new ColorSwatchButton
            {
                Argb = color,
                Selected = decal.TintArgb == color,
                TooltipText = Loc.T(name),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            UiKit.ApplyButton(swatch, AppTheme.TextPrimary, swatchSize, 14);
            uint captured = color;
            // Each swatch applies its own preset to all selected decals, then rebuilds so the
            // selected mark moves.
            swatch.Pressed += () =>
            {
                SetSelectedDecalTint(captured);
                RebuildDecalSettingsPopup();
            };
            grid.AddChild(swatch);
        }
        root.AddChild(grid);
    }

    /// <summary>
    /// Scale moves in quarter steps, and the buttons keep it within 0.25 to 4. The 1e-9 tolerance
    /// keeps the ends exact despite floating-point error.
    /// </summary>
    private void AddDecalTextureScaleSetting(VBoxContainer root, double textureScale,
        bool mixed = false)
    {
        root.AddChild(MakeDialogDivider());
        root.AddChild(UiKit.SectionLabel(Loc.T("TEXTURE SCALE")));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(8f)));
        var smaller = new Button
        {
            Text = "−",
            TooltipText = Loc.T("Make the texture smaller and repeat it more"),
            Disabled = textureScale <= 0.25 + 1e-9,
        };
        UiKit.ApplyButton(smaller, AppTheme.TextPrimary, new Vector2(44, 40), 13);
        smaller.Pressed += () =>
        {
            // Steps down and snaps to the nearest quarter. For example, 1.1 gives (0.85 × 4) =
            // 3.4, rounded to 3, which is 0.75.
            SetSelectedDecalTextureScale(Math.Round(
                (textureScale - 0.25) * 4) / 4);
            RebuildDecalSettingsPopup();
        };
        row.AddChild(smaller);
        // Invariant culture keeps the decimal point a dot. For example, 1.25 shows "1.25×" and 2
        // shows "2×".
        var value = new Button
        {
            Text = mixed ? Loc.T("Mixed")
                : textureScale.ToString("0.##", CultureInfo.InvariantCulture) + "×",
            TooltipText = Loc.T("Reset texture scale to 1×"),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // The value button is dimmed when the scale is already exactly 1 and not mixed, since
        // pressing it would change nothing.
        UiKit.ApplyButton(value, !mixed && Math.Abs(textureScale - 1) < 1e-9
            ? AppTheme.TextSecondary : AppTheme.TextPrimary, new Vector2(0, 40), 13);
        value.Pressed += () =>
        {
            SetSelectedDecalTextureScale(1);
            RebuildDecalSettingsPopup();
        };
        row.AddChild(value);
        var larger = new Button
        {
            Text = "+",
            TooltipText = Loc.T("Make the texture larger"),
            Disabled = textureScale >= 4 - 1e-9,
        };
        UiKit.ApplyButton(larger, AppTheme.TextPrimary, new Vector2(44, 40), 13);
        larger.Pressed += () =>
        {
            // Steps up and snaps to the nearest quarter. For example, 1.1 gives (1.35 × 4) = 5.4,
            // rounded to 5, which is 1.25.
            SetSelectedDecalTextureScale(Math.Round(
                (textureScale + 0.25) * 4) / 4);
            RebuildDecalSettingsPopup();
        };
        row.AddChild(larger);
        root.AddChild(row);
    }

    /// <summary>
    /// Tooltip and description both describe the current state. The popup rebuild after a toggle
    /// switches them to the new one.
    /// </summary>
    private void AddDecalShapeClipSetting(VBoxContainer root, bool enabled)
    {
        root.AddChild(MakeDialogDivider());
        var header = SettingRow();
        var toggle = UiToggle.Labeled(Loc.T("Clip to part shapes"), enabled);
        toggle.CustomMinimumSize = AppTheme.Size(0f, FabSideTight);
        toggle.TooltipText = enabled
            ? Loc.T("Trim this decal to opaque pixels in its target parts")
            : Loc.T("Keep this decal whole across transparent holes and part bounds");
        toggle.Toggled += next =>
        {
            UiAudio.Instance?.PlayClick();
            SetSelectedDecalShapeClip(next);
            RebuildDecalSettingsPopup();
        };
        header.AddChild(toggle);
        var description = UiKit.SansLabel(enabled
            ? Loc.T("Follows the visible outline of every target part.")
            : Loc.T("Full artwork may cross holes and overflow part bounds."),
            11, AppTheme.TextSecondary);
        description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        header.AddChild(description);
        root.AddChild(header);
    }

    /// <summary>
    /// Works like the clip setting: the toggle applies to the whole selection and the rebuild
    /// updates the description.
    /// </summary>
    private void AddDecalSurfaceShadingSetting(VBoxContainer root, bool enabled)
    {
        root.AddChild(MakeDialogDivider());
        var header = SettingRow();
        var toggle = UiToggle.Labeled(Loc.T("Follow surface lighting"), enabled);
        toggle.CustomMinimumSize = AppTheme.Size(0f, FabSideTight);
        toggle.TooltipText = Loc.T(
            "Keep decal colors solid while following the part's gradient");
        toggle.Toggled += next =>
        {
            UiAudio.Instance?.PlayClick();
            SetSelectedDecalSurfaceShading(next);
            RebuildDecalSettingsPopup();
        };
        header.AddChild(toggle);
        var description = UiKit.SansLabel(enabled
            ? Loc.T(
                "Uses the target part's light and shadow without fading the artwork.")
            : Loc.T("Artwork keeps its original flat lighting."),
            11, AppTheme.TextSecondary);
        description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        header.AddChild(description);
        root.AddChild(header);
    }

    /// <summary>
    /// Shared row button: plays a click, runs the action and rebuilds the popup only when the
    /// action returns true.
    /// </summary>
    private void AddDecalSettingsAction(BoxContainer root, string text, string tooltip,
        Func<bool> action)
    {
        var button = UiKit.OutlinedButton(text, () =>
        {
            UiAudio.Instance?.PlayClick();
            if (action()) RebuildDecalSettingsPopup();
        });
        button.TooltipText = tooltip;
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.CustomMinimumSize = new Vector2(0, UiKit.FormRowHeight);
        root.AddChild(button);
    }

    public void DevOpenSpawnBodyDialog() => OpenSpawnBodyDialog();

    /// <summary>Dev-only: open the launch-target dialog on the star search page, or,
    /// when a system is given, on that system's sites page.</summary>
    public void DevOpenSpawnOtherSystems(string query, string? systemId)
    {
        // The query is stored before the dialog opens, ready for the star search page.
        _starQuery = query;
        var frame = BuilderLaunchTargetDialog.Open(_host,
            "Currently " + SpawnBodyDisplayName());
        // Assumes the dialog frame always has a Content container.
        frame.Content!.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.S(12f)));
        // A null, empty or whitespace system id opens the search page. Otherwise the sites page
        // opens for that system.
        if (string.IsNullOrWhiteSpace(systemId))
            ShowStarSearchPage(frame);
        else
            ShowStarSitesPage(frame, systemId, null);
    }

    /// <summary>Dev-only: reset the launch orbit to the body's default altitude and
    /// open the launch-body dialog.</summary>
    public void DevOpenSpawnOrbitDialog()
    {
        // Resolves the spawn body from the home catalog at the current progression scale. If the
        // id is not found, the orbit is left as it was and the dialog still opens.
        var body = SolarSystem.FromCatalog(HomeBodies,
                SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale)).TryById(_spawnBodyId);
        if (body != null)
            _spawnOrbit = new OrbitSpawn(OrbitSpawn.DefaultAltitude(body), OrbitSpawn.DefaultAngleRad);
        OpenSpawnBodyDialog();
    }

    /// <summary>Dev-only: turn on the physics overlays (and optionally
    /// select the first few parts) so screenshots show the exact rendering.</summary>
    public void DevShowPhysicsOverlays(int selectFirstParts)
    {
        // With no current host settings the overlays stay as they are, and only the part selection
        // below applies.
        var settings = FrontendHost.Current?.Settings;
        if (settings != null)
        {
            settings.BuilderShowColliders = true;
            settings.BuilderShowCentreOfMass = true;
            settings.BuilderShowAeroCentre = true;
            settings.BuilderShowThrustCentre = true;
        }
        if (selectFirstParts > 0 && _blueprint.Parts.Count > 0)
        {
            var ids = new List<string>();
            // Takes the first min(part count, selectFirstParts) parts in blueprint order. For
            // example, 5 parts and a request for 3 select the first three.
            for (int i = 0; i < _blueprint.Parts.Count && i < selectFirstParts; i++)
                ids.Add(_blueprint.Parts[i].InstanceId);
            SelectMany(ids);
        }
        _canvas?.QueueRedraw();
    }

    /// <summary>Dev-only: load a reference image from disk.</summary>
    public void DevLoadReferenceImage(string path) => TryLoadReferenceImage(path);

    /// <summary>Dev-only bench: a compound winch run through placement, selection,
    /// toggling, rotation, flips, moving, duplication, deletion, undo/redo and mirrored
    /// pairs, then left on the canvas with its part settings open.</summary>
    public void DevCompoundWinchBench()
    {
        // Mirror mode is off so the first placement makes exactly one winch.
        _mirrorMode = false;
        _blueprint = new GridBlueprint { Name = "Compound Winch" };
        ClearSelection();
        TryPlaceCatalogAt("winch_4_4", 0, 0);
        // The catalog winch expands into three parts on placement.
        Require(_blueprint.Parts.Count == 3, "one placement creates the complete winch");
        string winchId = _blueprint.Parts[0].InstanceId;
        // Iterates a snapshot of the parts. Selecting any one part must select all three, and
        // toggling that part must clear the whole group.
        foreach (var part in _blueprint.Parts.ToArray())
        {
            Select(part.InstanceId);
            Require(_selectedInstanceIds.Count == 3, "select any component");
            ToggleSelect(part.InstanceId);
            Require(_selectedInstanceIds.Count == 0, "toggle the complete group");
        }
        Select(winchId + ":end");
        // Four quarter turns return to the start. RequireTopology runs after each transform,
        // expecting 1 here and 2 in the mirrored phase.
        for (int i = 0; i < 4; i++)
        {
            RotateSelected();
            RequireTopology(1);
        }
        // Each flip is applied twice so the orientation ends where it began.
        FlipSelected(); RequireTopology(1);
        FlipSelected(); RequireTopology(1);
        FlipSelectedVertical(); RequireTopology(1);
        FlipSelectedVertical(); RequireTopology(1);
        var grabber = FindByInstanceId(winchId + ":end");
        // Moves the group 3 cells right and 2 down relative to the end part's cell.
        TryMoveSelected(grabber.GridX + 3, grabber.GridY + 2);
        RequireTopology(1);
        // The duplicate must add its own three parts and leave only the new copy selected.
        DuplicateSelected();
        Require(_blueprint.Parts.Count == 6 && _selectedInstanceIds.Count == 3,
            "independent duplicate");
        // Deleting one selected part must remove the whole duplicate group. Undo and redo then
        // restore and remove all three again.
        DeletePart(_selectedInstanceId!);
        Require(_blueprint.Parts.Count == 3,
            "delete entire duplicate");
        Undo();
        Require(_blueprint.Parts.Count == 6, "undo group deletion");
        Redo();
        Require(_blueprint.Parts.Count == 3, "redo group deletion");
        RequireTopology(1);
        // Fresh blueprint with mirroring on. Placement at x = 20 should yield a mirrored pair, so
        // the topology check expects 2.
        _blueprint = new GridBlueprint();
        ClearSelection();
        _mirrorMode = true;
        TryPlaceCatalogAt("winch_4_4", 20, 0);
        Select(_blueprint.Parts[0].InstanceId + ":end");
        RotateSelected(); RequireTopology(2);
        FlipSelected(); RequireTopology(2);
        var mirrored = FindByInstanceId(_selectedInstanceId!);
        TryMoveSelected(mirrored.GridX + 2, mirrored.GridY + 1);
        RequireTopology(2);
        _mirrorMode = false;
        GD.Print("COMPOUND BUILDER PASS: placement, selection, toggle, rotation, flips, move, duplicate, delete, undo, redo, mirrored pairs");
        // The second phase builds the display scene directly rather than through editor actions.
        // It makes a 4×4 cell winch, then sets its cable length to 2.
        var parts = CompoundParts.Instantiate(new GridPart
        {
            InstanceId = "bench-winch", CatalogId = "winch_4_4", WidthMetres = CellMetres * 4,
            HeightMetres = CellMetres * 4,
        });
        _blueprint = CompoundParts.WithCableLength(new GridBlueprint
        {
            Name = "Compound Winch", Parts = parts,
        }, parts[0], 2, CellMetres);
        // Adds a probe above the winch and a hook grabber (Rotation 2) 15 cells below it.
        parts = new List<GridPart>(_blueprint.Parts)
        {
            new GridPart
            {
                InstanceId = "bench-probe", CatalogId = "command_probe",
                GridY = 4, WidthMetres = CellMetres * 4, HeightMetres = 0.6,
            },
            new GridPart
            {
                InstanceId = "bench-hook", CatalogId = "grabber_4_4",
                GridY = -15, Rotation = 2, WidthMetres = CellMetres * 4, HeightMetres = CellMetres * 4,
            },
        };
        _blueprint = _blueprint.With(parts: parts);
        // The history is cleared so undo cannot step back into the bench steps.
        _undoStack.Clear();
        _redoStack.Clear();
        RefreshAll();
        Select("bench-winch:end");
        _canvas!.FrameBlueprintForSnapshot(_canvas.Size, 0.3f);
        OpenPartSettingsPopup();
    }

    /// <summary>Dev-only: open the staging panel over the auto-generated stages and
    /// select the second stage when there is one.</summary>
    public void DevOpenStagingPanel()
    {
        // Toggles only when the panel is closed, since toggling an open panel would close it.
        if (_stagingDialog == null) ToggleStagingPanel();
        var stages = StageOps.AutoGenerate(_blueprint);
        // Adds one empty stage so there is always at least one to select.
        if (stages.Count == 0) stages.Add(new StageSpec());
        ApplyStageEdit(stages);
        // Selects the second stage when there is one, otherwise the first.
        _stagingEditor!.Select(stages.Count > 1 ? 1 : 0);
        _stagingEditor!.Refresh(force: true);
        GridCanvasExtensions.DevSetZoom(_canvas!, _canvas!.Controller.DevOverviewZoom);
        _canvas!.QueueRedraw();
    }

    /// <summary>Dev-only: pin the stats to one stage, select a stage, and optionally
    /// close the panel again.</summary>
    public void DevPinStage(int pinned, int? select, bool close)
    {
        DevOpenStagingPanel();
        // The pinned stage is set before the launch stats are recomputed at the end. Closing the
        // panel does not clear the pin.
        _pinnedStatsStage = pinned;
        _stagingEditor!.Select(select);
        _stagingEditor!.Refresh(force: true);
        if (close) ToggleStagingPanel();
        UpdateLaunchStats();
    }

    /// <summary>Dev-only: select the bottom row of the staging panel.</summary>
    public void DevSelectBottomStage()
    {
        DevOpenStagingPanel();
        // Clears the selection before selecting index 0, so index 0 is applied starting from no
        // selection.
        _stagingEditor?.Select(null);
        _stagingEditor?.Select(0);
    }
}
