using System;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    private void AddDoubleTapSelectsConnectedToggle(VBoxContainer box)
    {
        var row = BuilderSettingsToggle(
            Loc.T(AppTheme.IsMobile ? "Double-tap selects connected parts" : "Double-click selects connected parts"),
            DoubleTapSelectsConnected);
        row.TooltipText = Loc.T("A second quick tap on a part selects everything connected to it. Off makes it a normal tap.");
        row.Toggled += enabled =>
        {
            // With no host settings the value is not stored, but the save call is still attempted
            // and is skipped only when there is no host.
            var s = FrontendHost.Current?.Settings;
            if (s is not null) s.BuilderDoubleTapSelectsConnected = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(row);
    }

    private void AddDecalSnapToggle(VBoxContainer box)
    {
        var row = BuilderSettingsToggle(Loc.T("Snap decals to the grid"), DecalSnapEnabled);
        row.TooltipText = Loc.T("Decal moves land on the grid, or on the placement step in a finer mode. Off keeps the exact position.");
        row.Toggled += enabled =>
        {
            var s = FrontendHost.Current?.Settings;
            if (s is not null) s.BuilderSnapDecals = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(row);
    }

    private void AddResizePushToggle(VBoxContainer box)
    {
        var row = BuilderSettingsToggle(Loc.T("Push parts when resizing"), ResizePushesParts);
        row.TooltipText = Loc.T("Making a part bigger or smaller moves the parts attached to it so nothing overlaps. Off leaves them where they are.");
        row.Toggled += enabled =>
        {
            var s = FrontendHost.Current?.Settings;
            if (s is not null) s.BuilderResizePushesParts = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(row);
    }

    private void AddDropOnPaletteDeletesToggle(VBoxContainer box)
    {
        var row = BuilderSettingsToggle(Loc.T("Delete when dropped on the parts bar"), DropOnPaletteDeletes);
        row.TooltipText = Loc.T("Dragging a part or decal onto the parts bar deletes it. Off places it there like anywhere else.");
        row.Toggled += enabled =>
        {
            var s = FrontendHost.Current?.Settings;
            if (s is not null) s.BuilderDropOnPaletteDeletes = enabled;
            FrontendHost.Current?.SaveSettings();
        };
        box.AddChild(row);
    }

    private void AddClippingToggle(VBoxContainer box)
    {
        var row = BuilderSettingsToggle(Loc.T("Part clipping (overlap allowed)"), ClippingEnabled);
        // The toggle is disabled in story mode, and SetPartClipping also returns early there, so
        // no path changes clipping during a mission.
        row.Disabled = _storyMode;
        if (_storyMode)
        {
            row.TooltipText = Loc.T("Part clipping is unavailable during missions");
        }
        row.Toggled += SetPartClipping;
        box.AddChild(row);
    }

    private void SetPartClipping(bool on)
    {
        if (_storyMode)
        {
            return;
        }

        var s = FrontendHost.Current?.Settings;
        if (s is not null)
        {
            s.CheatPartClipping = on;
        }

        FrontendHost.Current?.SaveSettings();
        // Clipping changes what the design allows, so the views and the canvas are refreshed.
        RefreshAll();
        _canvas?.QueueRedraw();
    }

    // A key: value row shared by the decal and part inspector popups.
    // Compact rows get a real minimum key width; the desktop keeps its looser packed form.
    // valueColor tints the value; wrapValue lets a long value flow onto extra lines rather than
    // being cut off, so no part or decal detail is hidden.
    private static void AddInfoRow(VBoxContainer box, string key, string value, UiColor? valueColor = null, bool wrapValue = false)
    {
        var keyLabel = new Label { Text = key };
        UiThemeBinding.AddUiColorOverride(keyLabel, "font_color", AppTheme.MutedText);
        keyLabel.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 13));

        var valueLabel = new Label { Text = value, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        valueLabel.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 13));
        valueLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (valueColor is { } c)
        {
            UiThemeBinding.AddUiColorOverride(valueLabel, "font_color", c);
        }

        bool compact = AppTheme.IsCompact;
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(compact ? 4f : 16f)));
        keyLabel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        // Key width is fixed in both modes and long keys are trimmed with an ellipsis, so values
        // line up in a column.
        keyLabel.CustomMinimumSize = AppTheme.Size(compact ? CompactInfoKeyWidth : 96f, 0f);
        keyLabel.ClipText = true;
        keyLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        valueLabel.HorizontalAlignment = HorizontalAlignment.Right;
        // This replaces the autowrap set in the initialiser. Without wrapValue the value stays on
        // one line and is trimmed with an ellipsis.
        valueLabel.AutowrapMode = wrapValue ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        valueLabel.ClipText = !wrapValue;
        if (!wrapValue)
        {
            valueLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        }
        row.AddChild(keyLabel);
        row.AddChild(valueLabel);
        if (compact)
        {
            // The fixed spacer keeps the right-aligned value off the popup's right edge in compact
            // mode.
            row.AddChild(new Control
            {
                CustomMinimumSize = AppTheme.Size(4f, 0f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
        }

        box.AddChild(row);
    }

    // Free-standing informational note.
    // Inherits the box's theme colour unless an explicit tint is supplied.
    private static void AddInfoTextLine(VBoxContainer box, string text, UiColor? color)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(12, 13));
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (color is { } c)
        {
            UiThemeBinding.AddUiColorOverride(label, "font_color", c);
        }
        box.AddChild(label);
    }

    private static void AddInfoDivider(VBoxContainer box)
    {
        var divider = UiThemeBinding.WithUiColor(
            new ColorRect { CustomMinimumSize = new Vector2(0, AppTheme.S(1f)) },
            AppTheme.WithA(AppTheme.MutedText, 0.2f));
        divider.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        box.AddChild(divider);
    }

    // With nothing in either fuel path group the stat reads "none"
    // rather than "0 powered · 0 tank-only", which says the same thing at twice the length.
    private static string FuelPathSummary(int powered, int tankOnly)
    {
        if (powered <= 0 && tankOnly <= 0)
        {
            return Loc.T("none");
        }

        string poweredText = Loc.F("{0} powered", powered);
        string tankOnlyText = Loc.F("{0} tank-only", tankOnly);
        if (tankOnly <= 0)
        {
            return poweredText;
        }

        // (3, 0) gives "3 powered", (0, 2) gives "2 tank-only", and (3, 2) gives both, joined by a
        // dot.
        return powered <= 0 ? tankOnlyText : Loc.F("{0}  ·  {1}", poweredText, tankOnlyText);
    }

    private static string FormatMass(double kg)
    {
        // 2500 kg shows as "2.5 t", and 1e10 kg becomes 1e7 t, shown as "1.00×10⁷ t".
        if (kg >= 1e10)
        {
            return Scientific(kg / 1000.0) + " t";
        }

        if (kg >= 1000.0)
        {
            return $"{kg / 1000.0:F1} t";
        }

        return $"{kg:F0} kg";
    }

    private static string Scientific(double value)
    {
        // Zero, negative, NaN and infinite values have no logarithm, so they fall back to plain
        // one-decimal text.
        if (!double.IsFinite(value) || value <= 0.0)
        {
            return $"{value:F1}";
        }
        // 12345 gives exp 4 and mant 1.2345, shown as "1.23×10⁴". 9996 gives mant 9.996, which is
        // moved to 0.9996 with exp 4 and prints as "1.00×10⁴".
        int exp = (int)System.Math.Floor(System.Math.Log10(value));
        double mant = value / System.Math.Pow(10, exp);
        // 9.995 rounds to "10.00" at two decimals, which collides with the next decade.
        if (mant >= 9.995)
        {
            mant /= 10;
            exp++;
        }
        var sb = new System.Text.StringBuilder();
        // Each character of the exponent is mapped to its superscript form, and a minus sign to a
        // superscript minus. The invariant culture keeps the digits ASCII so the index c - '0'
        // stays in range.
        foreach (char c in exp.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            sb.Append(c == '-' ? '⁻' : "⁰¹²³⁴⁵⁶⁷⁸⁹"[c - '0']);
        }
        return $"{mant:F2}×10{sb}";
    }

    private static string FormatThrust(double newtons)
    {
        if (newtons >= MirrorAxisReachMetres)
        {
            return $"{newtons / MirrorAxisReachMetres:F2} MN";
        }

        return $"{newtons / 1000.0:F0} kN";
    }

    private static string FormatTorque(double newtonMetres)
    {
        if (newtonMetres >= MirrorAxisReachMetres)
        {
            // "0.##" drops trailing zeros. At the kN·m level, 1500 N·m reads "1.5 kN·m", while
            // anything below 1000 N·m reads as whole N·m.
            return $"{newtonMetres / MirrorAxisReachMetres:0.##} MN·m";
        }

        return newtonMetres >= 1000.0 ? $"{newtonMetres / 1000.0:0.#} kN·m" : $"{newtonMetres:F0} N·m";
    }

    private static string FormatDeltaV(double metresPerSecond)
    {
        // Zero and negative values both read "0 m/s", so no minus sign is ever shown. FormatIsp
        // does the same.
        return metresPerSecond <= 0.0 ? "0 m/s" : $"{metresPerSecond:F0} m/s";
    }

    private static string FormatIsp(double seconds)
    {
        return seconds <= 0.0 ? "0" : $"{seconds:F0}";
    }

    private static string FormatDuration(double seconds)
    {
        if (seconds <= 0.0)
        {
            return "0s";
        }

        if (seconds < 60.0)
        {
            return $"{seconds:F0}s";
        }

        // Whole minutes and rounded leftover seconds. 119.6 s gives 1 and round(59.6) = 60, which
        // the next step carries into "2m 00s" rather than "1m 60s".
        int totalSeconds = (int)(seconds / 60.0);
        int remainder = (int)System.Math.Round(seconds - (totalSeconds * 60));
        if (remainder == 60)
        {
            totalSeconds++;
            remainder = 0;
        }

        return $"{totalSeconds}m {remainder:00}s";
    }

    private static string StageBurnLabel(BuilderStageStatsCalculator.Stage stage)
    {
        // The burn label shows time, then Isp in vacuum and at sea level, plus electric draw when
        // there is any. A stage with electric draw but no burn reads "electric". A stage with
        // neither reads "0s".
        if (stage.BurnSeconds > 0.0)
        {
            string propellant = Loc.F(
                "{0}  ·  Isp {1}/{2}",
                FormatDuration(stage.BurnSeconds),
                FormatIsp(stage.IspVacuum),
                FormatIsp(stage.IspSeaLevel));
            return stage.ElectricDrawKw > 0.0 ? $"{propellant}  ·  {stage.ElectricDrawKw:F1} kW" : propellant;
        }

        return stage.ElectricDrawKw > 0.0
            ? Loc.F("electric  ·  {0:F1} kW", stage.ElectricDrawKw)
            : "0s";
    }

    private static string PrettyCategory(PartCategory category) => Loc.T(category.ToString());

    // Drops an overlay at the anchor, flipped to stay on screen and clear of the
    // screen-edge safety margin.
    private void PlaceInfoOverlay(Control panel, Vector2 anchor, Vector2I sz)
    {
        Vector2 vp = GetViewportRect().Size;
        var (inL, inT, inR, inB) = UiSafeArea.InsetsPx();
        float margin = AppTheme.S(8f);
        float minX = inL + margin;
        float minY = inT + margin;
        float maxX = vp.X - inR - margin;
        float maxY = vp.Y - inB - margin;
        float x = anchor.X + margin;
        float y = anchor.Y + margin;
        // The overlay is flipped to the other side of the anchor only when it would pass the right
        // or bottom limit.
        if (x + sz.X > maxX) x = anchor.X - sz.X - margin;
        if (y + sz.Y > maxY) y = anchor.Y - sz.Y - margin;
        // After flipping, the position is clamped into the safe area. Max keeps the upper bound at
        // least the lower one, so a panel larger than the safe area is pinned to the top-left edge
        // rather than given an inverted range.
        x = Mathf.Clamp(x, minX, Mathf.Max(minX, maxX - sz.X));
        y = Mathf.Clamp(y, minY, Mathf.Max(minY, maxY - sz.Y));
        panel.Position = new Vector2(Mathf.RoundToInt(x), Mathf.RoundToInt(y));
        panel.CustomMinimumSize = sz;
        panel.Size = sz;
    }

    // "1.8 km on Mars, 277 m to open fully": the deploy ceiling on the body being
    // inspected, then the ceiling below which the chute is fully open on that same body.
    private static string ParachuteCeilingText(PartDef def, GarleZa.Core.Bodies.CelestialBody body)
    {
        string bodyName = Loc.T(body.DisplayName);
        // An airless body is answered before any ceiling is computed.
        if (body.Atmosphere is null)
        {
            return Loc.F("{0}: no air, never opens", bodyName);
        }

        double onBody = GarleZa.Core.Sim.ParachuteEnvelope.DeployCeiling(body, def, false);
        double fullyOpen = GarleZa.Core.Sim.ParachuteEnvelope.DeployCeiling(body, def, true);
        return Loc.F(
            "{0} on {1}, {2} to open fully",
            TelemetryText.Length(onBody),
            bodyName,
            TelemetryText.Length(fullyOpen));
    }

    // Turning the UI scale still applies to the open inspector, but its body keeps
    // the geometry it was built with until it is rebuilt. The tuple is the
    // whole input of that geometry: scale plus the two modes that select widths.
    private void RefreshInspectorBodySizing()
    {
        var key = (AppTheme.UiScale, AppTheme.IsPortrait, AppTheme.IsCompact);
        if (_inspectorBodyLayoutKey == key)
        {
            return;
        }
        // The key is stored before any early return, so a scale change seen while no dock is open
        // is not replayed as a rebuild when a dock opens later.
        _inspectorBodyLayoutKey = key;

        // The open dock is matched by identity against each known popup.
        var dock = _inspectorDock;
        // The transform dock is never rebuilt here, and a closing dock is left to finish closing.
        if (dock is null || dock.IsClosing || ReferenceEquals(dock, _transformDock))
        {
            return; // built against the new scale when it opens
        }

        // Each popup has its own rebuild. An open dock that matches none of them is left as built.
        Action? rebuild = ReferenceEquals(dock, _decalSettingsPopup) ? RebuildDecalSettingsPopup
            : ReferenceEquals(dock, _brushStudioPopup) ? RebuildBrushStudioPopup
            : ReferenceEquals(dock, _partSettingsPopup) ? RebuildPartSettingsPopup
            : ReferenceEquals(dock, _decalSurfacePopup) ? _refreshDecalSurfaceBody
            : ReferenceEquals(dock, _partInfoPopup) ? _refreshPartInfoBody
            : ReferenceEquals(dock, _layersDock) ? RebuildLayersBodyForLayout
            : null;
        if (rebuild is null)
        {
            return;
        }
        RebuildInspectorBodyPreservingDrafts(dock, rebuild);
    }

    // Owned content replaces its row panels so every sized element moves with their
    // geometry; the panel size and position are left as the player sized and dragged them.
    private void RebuildLayersBodyForLayout()
    {
        var dock = _layersDock;
        if (dock is null)
        {
            return;
        }

        foreach (var child in dock.Content.GetChildren())
        {
            // Each child is detached now rather than only queued for freeing, so the old content
            // is gone from Content before the new panel is added.
            dock.Content.RemoveChild(child);
            child.QueueFree();
        }
        // This is cleared before the build, so it holds nothing from the removed content.
        _layerRows.Clear();
        dock.Content.AddChild(BuildLayersPanelContent());
        // The new rows are synced to the current layer state.
        SyncLayersUi();
    }

    // Rebuilds a dock body while keeping what the player was typing: the text, caret
    // and selection of each LineEdit are carried over to its replacement in order.
    //
    // Scroll is restored deferred because the rebuilt body lays out in a later frame
    // and would otherwise snap the list to the top. LineEdit focus is restored because
    // the rebuild frees the field the player is typing in.
    private static void RebuildInspectorBodyPreservingDrafts(BuilderInspectorDock dock, Action rebuild)
    {
        var fields = dock.Content.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToArray();
        // From and To are both 0 when nothing is selected, which the restore loop reads as "no
        // selection" and skips Select.
        var drafts = fields.Select(edit => (
            Text: edit.Text,
            Caret: edit.CaretColumn,
            Focused: edit.HasFocus(),
            From: edit.HasSelection() ? edit.GetSelectionFromColumn() : 0,
            To: edit.HasSelection() ? edit.GetSelectionToColumn() : 0)).ToArray();
        int scroll = dock.Scroll.ScrollVertical;

        // The old fields are freed by the rebuild; keep them from emitting while that happens.
        foreach (var edit in fields)
        {
            edit.SetBlockSignals(true);
        }

        rebuild();

        var replacements = dock.Content.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToArray();
        // Replacements are paired with drafts by position in tree order, so the rebuild must
        // create its LineEdits in the same order as before. If it creates more or fewer, only the
        // first shared count carry drafts and the rest keep what the rebuild gave them.
        for (int i = 0; i < System.Math.Min(drafts.Length, replacements.Length); i++)
        {
            var edit = replacements[i];
            // Signals stay blocked while text, caret and selection are restored, so change
            // handlers never see the restored draft as a new edit by the player.
            edit.SetBlockSignals(true);
            edit.Text = drafts[i].Text;
            edit.CaretColumn = drafts[i].Caret;
            if (drafts[i].From != drafts[i].To)
            {
                edit.Select(drafts[i].From, drafts[i].To);
            }
            edit.SetBlockSignals(false);
        }

        // Runs after the rebuilt body has laid out.
        Callable.From(() =>
        {
            // A rebuilt dock can already be closing or out of the tree by the time this
            // deferred call arrives, so IsInstanceValid alone is not enough.
            if (!GodotObject.IsInstanceValid(dock) || dock.IsClosing || !dock.IsInsideTree())
            {
                return;
            }
            dock.Scroll.ScrollVertical = scroll;
            for (int i = 0; i < System.Math.Min(drafts.Length, replacements.Length); i++)
            {
                if (!drafts[i].Focused || !GodotObject.IsInstanceValid(replacements[i]))
                {
                    continue;
                }
                replacements[i].GrabFocus();
                // GrabFocus does not move the scroll.
                dock.Scroll.EnsureControlVisible(replacements[i]);
            }
        }).CallDeferred();
    }

    // Recomputes the validation chip and the Launch gate.
    private void UpdateIssues()
    {
        // This is recorded before any early return, so every path below leaves the checked
        // blueprint current.
        _embeddedCheckedBlueprint = _blueprint;
        RefreshEmbeddedErrorParts();
        RefreshColonyBanner();

        // An empty vehicle is not an issue: nothing is wrong with having built nothing yet.
        if (Embedded != null && _blueprint.Parts.Count == 0)
        {
            bool builtThisRun = (Embedded.BuiltPartIds?.Invoke().Count ?? 0) > 0;
            if (!builtThisRun)
            {
                // The chip is hidden and launch stays blocked.
                SetIssuesChip("", AppTheme.TextPrimary);
                SetLaunchReady(false);
                return;
            }
        }

        if (_launchOnly)
        {
            // In launch-only mode nothing here can block the launch.
            SetIssuesChip("", AppTheme.TextPrimary);
            SetLaunchReady(true);
            return;
        }

        var issues = ComputeIssues();
        if (issues.Count == 0)
        {
            SetIssuesChip("", AppTheme.TextPrimary);
            SetLaunchReady(true);
            return;
        }

        bool hasError = issues.Exists(i => i.IsError);

        // With exactly one issue the chip can show its words inline rather than a
        // bare count the player would have to open the panel to decode.
        SetIssuesChip(
            Loc.P(issues.Count, "{0} ISSUE", "{0} ISSUES"),
            IssueSeverityTint(hasError),
            compactText: issues.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
            inlineText: issues.Count == 1 && issues[0].Text.Length > 0 ? issues[0].Text : null);
        // Only issues marked BlocksLaunch block the launch. An error changes the tint but not the
        // gate.
        SetLaunchReady(!issues.Exists(i => i.BlocksLaunch));
    }

    private static UiColor IssueSeverityTint(bool isError) => IssueListRows.SeverityTint(isError);

    private void BuildIssuesChip()
    {
        // The chip's visual lives in an HBox (icon + text) laid over the button.
        _issuesLabel.Text = "";
        _issuesLabel.Flat = false;
        _issuesLabel.FocusMode = Control.FocusModeEnum.None;
        _issuesLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // At least 44pt tall on touch.
        if (AppTheme.IsMobile)
        {
            // On touch the chip's height is raised to at least the touch minimum of a 44-unit
            // target.
            _issuesLabel.CustomMinimumSize = new Vector2(0, AppTheme.TouchMin(new Vector2(0, 44)).Y);
        }
        _issuesLabel.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        _issuesLabel.TooltipText = Loc.T("Show issues");
        // The overlay ignores the mouse so clicks and hover reach the button underneath.
        _issuesChipPad = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _issuesChipPad.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _issuesLabel.AddChild(_issuesChipPad);
        var hbox = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        _issuesChipPad.AddChild(hbox);
        _issuesChipIcon = UiKit.IconLabel(IssueAlertGlyph, 11, AppTheme.Warning);
        _issuesChipIcon.VerticalAlignment = VerticalAlignment.Center;
        hbox.AddChild(_issuesChipIcon);
        _issuesChipText = UiKit.SansLabel("", 11, AppTheme.Warning);
        _issuesChipText.VerticalAlignment = VerticalAlignment.Center;
        _issuesChipText.AutowrapMode = TextServer.AutowrapMode.Off;
        hbox.AddChild(_issuesChipText);
        // The chip takes no part in keyboard focus.
        UiFocus.DisableFor(_issuesLabel);
        ApplyIssuesChip();
    }

    // Updates the validation chip state. Hidden when the text is empty.
    // compactText replaces the text on compact bars; inlineText is shown when the bar has room for it.
    private void SetIssuesChip(string text, UiColor tint, string glyph = null, string compactText = null,
        string inlineText = null)
    {
        glyph ??= IssueAlertGlyph;
        bool show = text.Length > 0;
        if (_issuesLabel.Visible != show)
        {
            _issuesLabel.Visible = show;
            SyncIssuesSlot();
        }
        // Visibility is synced before this check, so hiding and showing still happen when the
        // content is unchanged. Identical content skips the restyle.
        if (_issuesChipFullText == text && _issuesChipCompactText == compactText
            && _issuesChipInlineText == inlineText && _issuesChipTint == tint && _issuesChipGlyph == glyph)
        {
            return;
        }
        _issuesChipFullText = text;
        _issuesChipCompactText = compactText;
        _issuesChipInlineText = inlineText;
        _issuesChipTint = tint;
        _issuesChipGlyph = glyph;
        ApplyIssuesChip();
    }

    // True where the bar cannot show the full text: the count falls back to its bare form and the
    // full line moves to the tooltip.
    private static bool IssuesChipCompact => AppTheme.IsCompact;

    // The chip's one font size, shared by the icon and the text so the two
    // always read as one badge.
    private static int IssuesChipFontSize => AppTheme.FontSize(AppTheme.IsMobile ? 14 : 11);

    // Minimum width for the current icon + text chip.
    private float IssuesChipWidth(string text)
    {
        int fontSize = IssuesChipFontSize;
        // These padding and separation values must match the ones ApplyIssuesChip applies, or the
        // measured width drifts from the drawn chip.
        int padX = Mathf.RoundToInt(AppTheme.S(8f));
        int sep = Mathf.RoundToInt(AppTheme.S(4f));
        // +2 px absorbs the difference between the measured and the drawn glyph width.
        float inset = AppTheme.S(2f);
        float width = LucideIcons.Font.GetStringSize(_issuesChipGlyph, HorizontalAlignment.Left, -1, fontSize).X
            + AppTheme.SansMediumFont.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X
            + sep + padX * 2 + inset;
        return Mathf.Ceil(width);
    }

    private string IssuesChipCountText =>
        IssuesChipCompact && _issuesChipCompactText is not null ? _issuesChipCompactText : _issuesChipFullText;

    private bool IssuesChipInlineFits(float room) =>
        _issuesChipInlineText is not null
            && IssuesChipWidth(_issuesChipInlineText) - IssuesChipWidth(IssuesChipCountText) <= room;

    // The top bar reports how much spare width the chip may use for its inline text.
    private void SetIssuesChipInlineRoom(float room)
    {
        _issuesChipInlineRoom = room;
        // The chip is re-applied only when the fit result flips, not on every report of room.
        if (IssuesChipInlineFits(room) != _issuesChipShowsInline)
        {
            ApplyIssuesChip();
        }
    }

    private void ApplyIssuesChip()
    {
        StyleBoxFlat Face(UiColor fill, UiColor edge) =>
            UiKit.RoundBox(fill, edge, 1, 0f, 0f, default(UiColor?), 0f, 2f);

        // This is called from BuildIssuesChip and from the setters, and it does nothing until the
        // chip's labels exist.
        if (_issuesChipText is null)
        {
            return;
        }

        bool compact = IssuesChipCompact && _issuesChipCompactText is not null;

        // The inline text is shown only when it fits the room the bar reported.
        _issuesChipShowsInline = IssuesChipInlineFits(_issuesChipInlineRoom);
        string sentence = _issuesChipShowsInline ? _issuesChipInlineText : IssuesChipCountText;
        if (_issuesChipText.Text != sentence)
        {
            _issuesChipText.Text = sentence;
        }
        // On a compact bar showing the bare count, the full line moves into the tooltip so it
        // stays reachable.
        string tooltip = compact && !_issuesChipShowsInline
            ? _issuesChipFullText
            : Loc.T("Show issues");
        if (_issuesLabel.TooltipText != tooltip)
        {
            _issuesLabel.TooltipText = tooltip;
        }

        UiColor tint = _issuesChipTint;
        int issuesChipFontSize = IssuesChipFontSize;
        _issuesChipIcon.Text = _issuesChipGlyph;
        _issuesChipIcon.AddThemeFontSizeOverride("font_size", issuesChipFontSize);
        UiThemeBinding.AddUiColorOverride(_issuesChipIcon, "font_color", tint);
        _issuesChipText.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        _issuesChipText.AddThemeFontSizeOverride("font_size", issuesChipFontSize);
        UiThemeBinding.AddUiColorOverride(_issuesChipText, "font_color", tint);
        int padX = Mathf.RoundToInt(AppTheme.S(8f));
        int sep = Mathf.RoundToInt(AppTheme.S(4f));
        _issuesChipPad.AddThemeConstantOverride("margin_left", padX);
        _issuesChipPad.AddThemeConstantOverride("margin_right", padX);
        _issuesChipPad.AddThemeConstantOverride("margin_top", 0);
        _issuesChipPad.AddThemeConstantOverride("margin_bottom", 0);

        // The width comes from IssuesChipWidth so it matches the chip's measured glyph, separation and text.
        var innerHBox = (HBoxContainer)_issuesChipText.GetParent();
        innerHBox.AddThemeConstantOverride("separation", sep);
        // The width is measured from the text just set, so the inline and count forms each size
        // the chip to themselves.
        _issuesLabel.CustomMinimumSize = new Vector2(IssuesChipWidth(_issuesChipText.Text), AppTheme.S(AppTheme.IsMobile ? 40f : 28f));

        // Docked-panel chip: tinted face + edge in normal, hover, pressed.
        var stat = Face(AppTheme.StatusSurface(tint), AppTheme.WithA(tint, 0.4f));
        var hover = Face(AppTheme.ForModes(AppTheme.WithA(tint, 0.26f), AppTheme.StatusSurface(tint).Darkened(0.06f)), AppTheme.WithA(tint, 0.75f));
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "normal", stat);
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "hover", hover);
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "pressed", hover);
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "hover_pressed", hover);
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "disabled", stat);
        UiThemeBinding.AddUiStyleboxOverride(_issuesLabel, "focus", AppTheme.EmptyFocus());
    }

    // Launch is styled as the bar's filled primary button.
    private void RefreshLaunchEmphasis()
    {
        EditorTopBarChrome.StyleBarPrimary(_launchButton);
        UiThemeBinding.AddUiColorOverride(_launchButton, "font_disabled_color", LaunchDisabledText);
        if (!IsDecalDrawModeActive)
        {
            return;
        }

        // In decal draw mode the button carries a keycap and secondary text colours.
        bool iconOnly = _launchButton.Text.Length <= 1;
        // A text label gets 16 px more room, split evenly on both sides.
        Keycap.Attach(_launchButton, KeycapChrome.Variant.Primary,
            marginX: iconOnly ? 2f : 10f, marginY: 0f);
        foreach (string colorName in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
        {
            UiThemeBinding.AddUiColorOverride(_launchButton, colorName, AppTheme.TextSecondary);
        }
    }
}
