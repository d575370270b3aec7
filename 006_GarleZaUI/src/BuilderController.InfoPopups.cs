/*
 * Builds, shows and tears down the builder's information popups: part and decal info cards, the
 * rocket summary, and the builder settings panel. The open card is tracked in shared fields
 * (_partInfoPopup, _partInfoDef, _partInfoInstanceId, _partInfoSource, _refreshPartInfoBody,
 * _partInfoRightDismissal). HidePartInfo clears them, and DismissPartInfoOutside reads them to
 * close the card when a press lands outside it. ShowInfoCard either floats the rows as an overlay
 * panel or moves them into the inspector dock, keeping a closure that rebuilds the dock rows
 * later. The rocket summary runs the blueprint through physics, vessel partitioning, fuel networks
 * and stage and launch calculators. Each settings toggle writes UserSettings and saves at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Engine;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>
    /// Clears every tracking field before the null check, so the fields are reset even when no
    /// popup is open; callers that need the old values must read them first.
    /// </summary>
    public void HidePartInfo()
    {
        _partInfoRightDismissal = null;
        _partInfoDef = null;
        _partInfoInstanceId = null;
        _partInfoSource = null;
        if (_partInfoPopup == null)
            return;

        // The field is nulled before the popup is closed, so the dock's Closing handler sees it no
        // longer current and does not clear state a second time.
        Node popup = _partInfoPopup;
        _partInfoPopup = null;
        _refreshPartInfoBody = null;
        // An inspector dock is closed through its own Close call; any other popup node is queued
        // for freeing.
        if (popup is BuilderInspectorDock dock)
        {
            dock.Close();
            return;
        }
        popup.QueueFree();
    }

    /// <summary>
    /// Any mouse or touch press first clears the remembered right-click dismissal. Only a left or
    /// right mouse press, or a touch press, that falls outside both the card and the control that
    /// opened it closes a part card.
    /// </summary>
    private void DismissPartInfoOutside(InputEvent input)
    {
        // Any pressed mouse button counts here, including buttons that cannot dismiss the card
        // further down.
        bool isPress = input is InputEventMouseButton { Pressed: true }
            || input is InputEventScreenTouch { Pressed: true };
        if (isPress)
            _partInfoRightDismissal = null;

        // Only cards that carry a part definition and are Controls can be dismissed here; a decal
        // card leaves _partInfoDef null and returns early.
        if (_partInfoDef == null || _partInfoPopup is not Control popup)
            return;

        Vector2 position;
        if (input is InputEventMouseButton { Pressed: true } mouse
            && mouse.ButtonIndex is MouseButton.Left or MouseButton.Right)
        {
            position = mouse.Position;
        }
        else if (input is InputEventScreenTouch { Pressed: true } touch)
        {
            position = touch.Position;
        }
        else
        {
            return;
        }

        if (IsInsideControl(popup, position))
            return;
        // A press on the control that opened the card is left for that control to handle rather
        // than closing the card here.
        Control? source = _partInfoSource;
        if (source != null && IsInsideControl(source, position))
            return;

        // Captured before HidePartInfo, which nulls these fields.
        PartDef def = _partInfoDef;
        string? instanceId = _partInfoInstanceId;
        HidePartInfo();
        // Set after HidePartInfo because that call clears _partInfoRightDismissal. The tuple
        // records which part was dismissed by right-click and on which process frame.
        if (input is InputEventMouseButton { ButtonIndex: MouseButton.Right })
            _partInfoRightDismissal = (def, instanceId, Godot.Engine.GetProcessFrames());
    }

    /// <summary>
    /// Shows a decal card in the inspector dock (not as an overlay), with size in metres derived
    /// from the decal's cell size and a fixed mass of 0 kg.
    /// </summary>
    public void ShowDecalInfo(DecalAsset asset, Vector2 globalPos)
    {
        double cell = CellMetres;
        // An odd rotation value swaps width and height. For example, a 2×3-cell asset with
        // rotation 1 and CellMetres 0.5 reads "1.5 × 1.0 m".
        bool rotated = (asset.DefaultRotation & 1) == 1;
        int widthCells = rotated ? asset.DefaultHeightCells : asset.DefaultWidthCells;
        int heightCells = rotated ? asset.DefaultWidthCells : asset.DefaultHeightCells;
        string kind = asset.Category switch
        {
            "flag" => Loc.T("Flag decal"),
            "shapes" => Loc.T("Shape decal"),
            "imported" => Loc.T("Imported picture"),
            _ => Loc.T("Decal"),
        };
        var rows = new List<(string, string, UiColor?)>
        {
            (Loc.T("Category"), kind, null),
            (Loc.T("Size"), $"{widthCells * cell:F1} × {heightCells * cell:F1} m", null),
            (Loc.T("Mass"), "0 kg", null),
        };
        ShowInfoCard(asset.Name, rows, globalPos, AppTheme.Blue, false);
    }

    public void ShowRocketInfoPopup()
    {
        OpenStyledInfoPanel(StyledInfoPanelKind.RocketInfo);
    }

    public void ShowBuilderSettingsPopup()
    {
        OpenStyledInfoPanel(StyledInfoPanelKind.BuilderSettings);
    }

    /// <summary>
    /// Fills the rocket summary. Stage Δv is computed on the powered vehicle (the launch vehicle
    /// without staged supports), while thrust and TWR come from the launch vehicle at the launch
    /// site.
    /// </summary>
    private void BuildRocketInfoRows(VBoxContainer box)
    {
        if (_blueprint.Parts.Count == 0)
        {
            AddInfoTextLine(box, Loc.T("No parts placed yet."), null);
            return;
        }

        GridBlueprintPhysics physics = GridBlueprintPhysics.Of(_blueprint, null, null, null);
        List<HashSet<string>> vessels = VesselPartitioner.Partition(_blueprint, VesselPartitioner.MechanicalPair);
        IReadOnlyList<FuelNetwork> fuelNetworks = FuelNetworkResolver.Of(_blueprint);
        // A network counts as fed when it has a tank and positive fuel capacity. Blocked is fed
        // minus usable, clamped at zero: for example 3 fed and 1 usable give 2 blocked.
        int fedNetworks = fuelNetworks.Count(n => n.TankInstanceIds.Count > 0 && n.MaxFuelMass > 0d);
        int usableNetworks = fuelNetworks.Count(n => n.IsUsable);
        int blockedNetworks = Math.Max(0, fedNetworks - usableNetworks);
        GridBlueprint launchVehicle = PistonLayout.LaunchVehicle(_blueprint);
        GridBlueprint poweredVehicle = LaunchSupport.WithoutStagedSupports(launchVehicle);
        List<BuilderStageStatsCalculator.Stage> stages = BuilderStageStatsCalculator.Compute(
            poweredVehicle,
            _progression.VehicleBalance,
            SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale));
        BodyDef launchBody = LaunchBodyDef();
        BuilderLaunchStatsCalculator.Stats launchStats = BuilderLaunchStatsCalculator.Compute(launchVehicle, LaunchSite(launchBody));
        // Totals are plain sums over the powered stages, in vacuum and at sea level.
        double vacuumDeltaV = stages.Sum(s => s.DeltaVVacuum);
        double seaLevelDeltaV = stages.Sum(s => s.DeltaVSeaLevel);

        AddInfoSectionHeader(box, Loc.T("SUMMARY"));
        if (!NameInTopBar)
            AddInfoRow(box, Loc.T("Name"), HasRocketName ? _blueprint.Name : Loc.T("Not named yet"), null, false);

        // The displayed orbital-resource multiplier is the product of the accessibility and scale
        // multipliers.
        double resourceUse = VehicleBalanceRules.AccessibilityResourceUseMultiplier(_progression.VehicleBalance)
            * VehicleBalanceRules.ScaleResourceUseMultiplier(SolarSystemScale.FromLengthFactor(_progression.SolarSystemScale));
        AddInfoRow(box, Loc.T("Balance"),
            Loc.F("{0} · {1}× orbital resources", _progression.VehicleBalance, VehicleBalanceRules.FormatMultiplier(resourceUse)),
            null, false);
        AddInfoRow(box, Loc.T("Parts"), Loc.F("{0}  ·  {1} decals", _blueprint.Parts.Count, _blueprint.Decals.Count), null, false);
        // Any count other than exactly one vessel, including zero, is shown in the warning colour.
        AddInfoRow(box, Loc.T("Launch"),
            vessels.Count == 1 ? Loc.T("1 assembled vessel") : Loc.F("{0} separate vessels", vessels.Count),
            vessels.Count != 1 ? AppTheme.Warning : null,
            false);
        AddInfoRow(box, Loc.T("Fuel paths"),
            FuelPathSummary(usableNetworks, blockedNetworks),
            usableNetworks <= 0 ? AppTheme.Warning : null,
            false);
        AddInfoRow(box, Loc.T("Burn stages"),
            stages.Count > 0 ? Loc.F("{0} powered", stages.Count) : Loc.T("none"),
            null, false);
        AddInfoRow(box, Loc.T("Size"),
            BuilderFinePlacement.FormatMetres(physics.Width) + " × " + BuilderFinePlacement.FormatMetres(physics.Height) + " m",
            null, false);
        AddInfoRow(box, Loc.T("Mass"),
            Loc.F("{0} wet  ·  {1} dry", FormatMass(physics.TotalMass), FormatMass(physics.DryMass)),
            null, false);

        // A different instance means PistonLayout removed pad parts. The difference in part counts
        // is what stays behind, and liftoff mass is recomputed on the reduced vehicle.
        if (!ReferenceEquals(launchVehicle, _blueprint))
        {
            int padParts = _blueprint.Parts.Count - launchVehicle.Parts.Count;
            AddInfoRow(box, Loc.T("Launch tower"),
                Loc.P(padParts, "{0} part stays on the pad", "{0} parts stay on the pad"),
                null, false);
            AddInfoRow(box, Loc.T("Lifts off"),
                FormatMass(GridBlueprintPhysics.Of(launchVehicle, null, null, null).TotalMass),
                null, false);
        }

        AddInfoRow(box, Loc.T("Fuel"), FormatMass(physics.FuelMass), null, false);

        // Whether a launch orbit exists decides both the thrust wording and whether TWR gets a
        // pass or warn colour.
        bool inOrbit = LaunchOrbit() != null;
        AddInfoRow(box, Loc.T("Thrust"),
            inOrbit
                ? Loc.F("{0} in {1} orbit", FormatThrust(launchStats.Thrust), Loc.T(launchBody?.Name ?? LaunchBodyId))
                : Loc.F("{0} at {1} surface", FormatThrust(launchStats.Thrust), Loc.T(launchBody?.Name ?? LaunchBodyId)),
            null, false);

        double wheelTorque = GridBlueprintPhysics.Of(launchVehicle, null, null, null).ReactionWheelTorque;
        if (wheelTorque > 0d)
            AddInfoRow(box, Loc.T("Torque"), FormatTorque(wheelTorque), null, false);

        // A null TWR shows "N/A". On the surface a null TWR fails the >= 1 test and is coloured as
        // a warning; in orbit no colour is applied.
        string twrText = launchStats.Twr is double twr ? $"{twr:F2}" : Loc.T("N/A");
        UiColor? twrColor = !inOrbit
            ? (launchStats.Twr >= 1 ? AppTheme.Green : AppTheme.Warning)
            : null;
        AddInfoRow(box, Loc.T("Launch TWR"), twrText, twrColor, false);

        // With at least one stage, the Δv rows and stage table end the summary; otherwise the
        // missing-stage warning is shown instead.
        if (stages.Count > 0)
        {
            AddInfoRow(box, Loc.T("Total Δv"),
                Loc.F("{0} vac  ·  {1} SL", FormatDeltaV(vacuumDeltaV), FormatDeltaV(seaLevelDeltaV)),
                null, false);
            // Shown only when staged supports were removed, counting the parts excluded from the
            // Δv figures.
            if (!ReferenceEquals(poweredVehicle, launchVehicle))
            {
                AddInfoRow(box, Loc.T("Not in Δv"),
                    Loc.P(launchVehicle.Parts.Count - poweredVehicle.Parts.Count, "{0} part staged off the pad", "{0} parts staged off the pad"),
                    null, false);
            }
            AddInfoDivider(box);
            AddInfoSectionHeader(box, Loc.T("STAGES"));
            AddStageTable(box, stages);
            return;
        }

        AddInfoDivider(box);
        AddInfoTextLine(box,
            Loc.T("No usable fuel stage: add an enabled engine and fuel tank in the same fuel path."),
            AppTheme.Warning);
    }

    /// <summary>
    /// The order of these calls is the on-screen order of the settings panel.
    /// </summary>
    private void BuildBuilderSettingsRows(VBoxContainer box)
    {
        AddPlacementPrecisionChips(box);
        AddInfoDivider(box);
        AddInfoSectionHeader(box, Loc.T("BUILD OPTIONS"));
        AddMobilePartTouchTargetsToggle(box);
        box.AddChild(EditorHandleTargets.SettingRow());
        AddLassoTouchSelectToggle(box);
        AddDoubleTapSelectsConnectedToggle(box);
        AddDecalSnapToggle(box);
        AddResizePushToggle(box);
        AddDropOnPaletteDeletesToggle(box);
        AddClippingToggle(box);
        AddInfoDivider(box);
        AddOverlayToggles(box);
        AddInfoDivider(box);
        AddReferenceImageControls(box);
    }

    /// <summary>
    /// Each chip's handler captures its own loop-local choice and the shared chip list. Pressing a
    /// chip sets the precision and re-syncs every chip so only the chosen one is pressed. Index j
    /// lines up with PrecisionChoices because chips are added in that same order.
    /// </summary>
    private void AddPlacementPrecisionChips(VBoxContainer box)
    {
        AddInfoSectionHeader(box, Loc.T("PLACEMENT PRECISION"));
        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        int gap = Mathf.RoundToInt(AppTheme.S(4f));
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", gap);

        var chips = new List<Button>(PrecisionChoices.Length);
        PlacementPrecision current = Precision;
        for (int i = 0; i < PrecisionChoices.Length; i++)
        {
            PlacementPrecision choice = PrecisionChoices[i];
            Button chip = UiKit.Chip(BuilderFinePlacement.Label(choice), choice == current, null, 14f);
            chips.Add(UiKit.EnsureTouchMin(chip, false));
            chip.Pressed += () =>
            {
                SetPrecision(choice);
                for (int j = 0; j < chips.Count; j++)
                    chips[j].ButtonPressed = PrecisionChoices[j] == choice;
            };
            flow.AddChild(chip);
        }
        box.AddChild(flow);

        // The hint names the nudge arrows on mobile or compact layouts and the arrow-key shortcuts
        // otherwise.
        bool touchLayout = AppTheme.IsMobile || AppTheme.IsCompact;
        AddInfoTextLine(box,
            Loc.T("Finer steps place parts between cells and pull their edges flush to neighbors.") + " "
                + (touchLayout
                    ? Loc.T("Use the nudge arrows in Part Settings to move the selection by the step.")
                    : Loc.T("Arrow keys nudge the selection by the step (in finer steps, Shift: one cell, Alt: 1 mm).")),
            AppTheme.MutedText);
    }

    private void AddOverlayToggles(VBoxContainer box)
    {
        AddInfoSectionHeader(box, Loc.T("OVERLAYS"));
        AddOverlayToggle(box, Loc.T("Part colliders"), ShowCollidersOverlayEnabled,
            (settings, on) => settings.BuilderShowColliders = on);
        AddOverlayToggle(box, Loc.T("Center of mass"), ShowCentreOfMassOverlayEnabled,
            (settings, on) => settings.BuilderShowCentreOfMass = on);
        AddOverlayToggle(box, Loc.T("Aerodynamic center"), ShowAeroCentreOverlayEnabled,
            (settings, on) => settings.BuilderShowAeroCentre = on);
        AddOverlayToggle(box, Loc.T("Center of thrust"), ShowThrustCentreOverlayEnabled,
            (settings, on) => settings.BuilderShowThrustCentre = on);
    }

    /// <summary>
    /// The apply delegate writes the setting only when settings exist, but saving and a canvas
    /// redraw still follow, so the overlay updates at once.
    /// </summary>
    private void AddOverlayToggle(VBoxContainer box, string text, bool pressed, Action<UserSettings, bool> apply)
    {
        UiToggle toggle = BuilderSettingsToggle(text, pressed);
        toggle.Toggled += on =>
        {
            UserSettings? settings = FrontendHost.Current?.Settings;
            if (settings != null)
                apply(settings, on);
            FrontendHost.Current?.SaveSettings();
            _canvas?.QueueRedraw();
        };
        box.AddChild(toggle);
    }

    /// <summary>
    /// Closes any open styled panel or info card first, so only one is shown at a time. The title
    /// is localized here, so callers pass untranslated text.
    /// </summary>
    private void ShowInfoCard(string title, List<(string, string, UiColor?)> rows, Vector2 globalPos, UiColor titleColor, bool asOverlay = false)
    {
        title = Loc.T(title);
        if (_styledInfoPanelKind != StyledInfoPanelKind.None)
            CloseStyledInfoPanel();
        else
            HidePartInfo();

        var margin = new MarginContainer();
        foreach (string side in new[] { "left", "right" })
            margin.AddThemeConstantOverride("margin_" + side, Mathf.RoundToInt(AppTheme.S(14f)));
        foreach (string side in new[] { "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, Mathf.RoundToInt(AppTheme.S(10f)));

        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(5f)));
        // Overlay cards are at least the portrait palette width, and wrapped lines are constrained
        // to that same width.
        if (asOverlay)
            body.CustomMinimumSize = AppTheme.Size(PaletteTabAreaHeightPortrait, 0f);

        var titleLabel = new Label { Text = title };
        titleLabel.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        UiThemeBinding.AddUiColorOverride(titleLabel, "font_color", titleColor);
        body.AddChild(titleLabel);
        PopulateInfoRows(body, rows, asOverlay);
        margin.AddChild(body);

        if (asOverlay)
        {
            // The overlay ignores mouse input and draws above the builder at z-index 100. Its
            // placement size is at least the scaled palette width.
            var panel = new PanelContainer
            {
                Theme = AppTheme.Shared,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ZIndex = 100,
            };
            UiThemeBinding.AddUiStyleboxOverride(panel, "panel",
                UiKit.RoundBox(AppTheme.SurfaceFill(AppTheme.Surface, 0.96f), AppTheme.WithA(AppTheme.TextDim, 0.35f), 1, 12f, 8f, null, 0f, 2f));
            panel.AddChild(margin);
            AddChild(panel);
            _partInfoPopup = panel;
            Vector2 minSize = panel.GetCombinedMinimumSize();
            PlaceInfoOverlay(panel, globalPos,
                new Vector2I((int)Math.Max(minSize.X, AppTheme.S(PaletteTabAreaHeightPortrait)), (int)minSize.Y));
            return;
        }

        // In the dock path the margin and title label are discarded, because the dock receives the
        // title through OpenPartInspector; only the row body is moved into it.
        body.RemoveChild(titleLabel);
        titleLabel.QueueFree();
        margin.RemoveChild(body);
        margin.QueueFree();

        BuilderInspectorDock popup = OpenPartInspector(title, 340f);
        popup.Content.AddChild(body);
        // The refresh closure rebuilds the dock rows from the captured rows list, replacing
        // whatever content the dock holds.
        _refreshPartInfoBody = () =>
        {
            foreach (Node child in popup.Content.GetChildren())
            {
                popup.Content.RemoveChild(child);
                child.QueueFree();
            }
            var refreshed = new VBoxContainer();
            refreshed.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(5f)));
            PopulateInfoRows(refreshed, rows, false);
            popup.Content.AddChild(refreshed);
        };
        _partInfoPopup = popup;
        // The handler clears the tracking fields only if this dock is still the current popup, so
        // closing an older dock cannot wipe a newer card's state.
        popup.Closing += () =>
        {
            if (ReferenceEquals(_partInfoPopup, popup))
            {
                _partInfoPopup = null;
                _refreshPartInfoBody = null;
            }
            popup.Hide();
        };
    }

    /// <summary>
    /// A row with an empty or null label becomes a full-width wrapped text line. Any other row
    /// becomes a muted label on the left and a right-aligned value, coloured only when a colour is
    /// given.
    /// </summary>
    private static void PopulateInfoRows(VBoxContainer box, List<(string, string, UiColor?)> rows, bool asOverlay)
    {
        foreach (var (label, value, color) in rows)
        {
            if (string.IsNullOrEmpty(label))
            {
                var line = new Label { Text = value, AutowrapMode = TextServer.AutowrapMode.WordSmart };
                line.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                if (asOverlay)
                    ConstrainWrappedPopupLabel(line, PaletteTabAreaHeightPortrait);
                if (color.HasValue)
                    UiThemeBinding.AddUiColorOverride(line, "font_color", color.Value);
                box.AddChild(line);
            }
            else
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16f)));
                var name = new Label { Text = label };
                UiThemeBinding.AddUiColorOverride(name, "font_color", AppTheme.MutedText);
                name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                var valueLabel = new Label { Text = value };
                valueLabel.HorizontalAlignment = HorizontalAlignment.Right;
                if (color.HasValue)
                    UiThemeBinding.AddUiColorOverride(valueLabel, "font_color", color.Value);
                row.AddChild(name);
                row.AddChild(valueLabel);
                box.AddChild(row);
            }
        }
    }

    /// <summary>
    /// Setting both the minimum and the current width makes the label wrap at that scaled width.
    /// </summary>
    private static void ConstrainWrappedPopupLabel(Label label, float logicalWidth)
    {
        float width = AppTheme.S(logicalWidth);
        label.CustomMinimumSize = new Vector2(width, 0f);
        label.Size = new Vector2(width, label.Size.Y);
    }

    /// <summary>
    /// Picks the compact or regular size, then adds 5 in portrait when the viewport is at least
    /// 1000 wide, before theme scaling. For example, regular 13 on a 1080-wide portrait viewport
    /// gives FontSize(18).
    /// </summary>
    private static int InfoPopupFontSize(int compact, int regular)
    {
        int size = AppTheme.IsCompact ? compact : regular;
        if (AppTheme.IsPortrait && AppTheme.ViewportSize.X >= 1000f)
            size += 5;
        return AppTheme.FontSize(size);
    }

    private static void AddInfoSectionHeader(VBoxContainer box, string text)
    {
        Label header = UiKit.SectionLabel(text, false);
        header.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(12, 12));
        box.AddChild(header);
    }

    /// <summary>
    /// Shared styling for settings toggles; focus is disabled so the toggle takes no keyboard
    /// focus.
    /// </summary>
    private static UiToggle BuilderSettingsToggle(string text, bool pressed)
    {
        var toggle = new UiToggle { Text = text, ButtonPressed = pressed };
        toggle.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(13, 13));
        UiThemeBinding.AddUiColorOverride(toggle, "font_color", AppTheme.TextSecondary);
        UiThemeBinding.AddUiColorOverride(toggle, "font_pressed_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(toggle, "font_hover_color", AppTheme.TextPrimary);
        UiFocus.DisableFor(toggle);
        return toggle;
    }

    /// <summary>
    /// Writes the setting and saves immediately. Unlike overlay toggles, it does not redraw the
    /// canvas.
    /// </summary>
    private void AddMobilePartTouchTargetsToggle(VBoxContainer box)
    {
        UiToggle toggle = BuilderSettingsToggle(Loc.T("Easier small part selection"), MobilePartTouchTargetsEnabled);
        toggle.Toggled += enabled =>
        {
            UserSettings? settings = FrontendHost.Current?.Settings;
            if (settings != null)
                settings.EnlargeMobilePartTouchTargets = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(toggle);
    }

    /// <summary>
    /// Same pattern as the touch-target toggle: the value is written only when settings exist, and
    /// a save is requested either way.
    /// </summary>
    private void AddLassoTouchSelectToggle(VBoxContainer box)
    {
        UiToggle toggle = BuilderSettingsToggle(Loc.T("Permissive selection area"), LassoTouchSelectEnabled);
        toggle.Toggled += enabled =>
        {
            UserSettings? settings = FrontendHost.Current?.Settings;
            if (settings != null)
                settings.BuilderLassoTouchSelect = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(toggle);
    }
}
