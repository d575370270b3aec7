/*
 * Builds the collapsible stage breakdown table for the builder's info popup, and runs the SAS
 * calibration dialog and the staging editor, which opens as a modal on desktop and as a page dock
 * on mobile. Every stage-list change goes through ApplyStageEdit, which records the previous
 * drafts, selection and pin in _stageEditHistory before replacing _stageDrafts.
 * OnStageDraftsChanged then drops an out-of-range pin and refreshes the preview and stats. Undo
 * and redo return snapshots that RestoreStageEdit applies without recording. Locked imports block
 * opening the editors, undo, redo and non-structural edits, while structural reconciliation after
 * part edits still goes through. Dialog and dock fields are cleared in Closed handlers only if
 * they still hold the closing instance.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI
{
    internal sealed partial class BuilderController
    {
        /// <summary>Stage breakdown table: columns sized to fit their header and values.</summary>
        private static void AddStageTable(VBoxContainer box, IReadOnlyList<BuilderStageStatsCalculator.Stage> stages)
        {
            // Clamps negative vacuum delta-v to zero and shows no decimals, so -12.4 gives "0" and
            // 1234.6 gives "1235". The same string sizes the column and fills the cell, so the
            // width always fits the value.
            static string Dv(BuilderStageStatsCalculator.Stage stage) =>
                $"{Math.Max(0.0, stage.DeltaVVacuum):F0}";

            Font font = AppTheme.SansFont;
            int bodyFont = InfoPopupFontSize(11, 13);
            int captionSize = InfoPopupFontSize(11, 12);

            // Measures a single unwrapped line (width -1 means no wrap limit) and rounds up, so a
            // label sized to this value does not clip on a fractional pixel.
            float Width(string text, int fontSize)
            {
                return Mathf.Ceil(font.GetStringSize(text, HorizontalAlignment.Left, -1,
                    fontSize, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound)
                    .X);
            }

            // Compact headers hold a '\n'. The column only needs the widest line, so "Δv vac\nm/s"
            // is as wide as the larger of "Δv vac" and "m/s", not the whole string.
            float HeaderWidth(string text)
            {
                float width = 0f;
                foreach (string line in text.Split('\n'))
                    width = Mathf.Max(width, Width(line, captionSize));
                return width;
            }

            // In compact mode the Δv and TWR headers split onto two lines, which narrows their
            // columns.
            bool compact = AppTheme.IsCompact;
            string deltaVTitle = compact ? Loc.T("Δv vac\nm/s") : Loc.T("Δv vac m/s");
            string twrTitle = compact ? Loc.T("TWR\nSL") : Loc.T("TWR SL");
            float deltaVWidth = HeaderWidth(deltaVTitle);
            float twrWidth = HeaderWidth(twrTitle);
            float burnWidth = Width(Loc.T("Burn"), captionSize);
            // The stage number column uses a two-digit body-font sample and not the "Stage"
            // caption, because the header's Stage cell expands to take any extra space.
            float stageWidth = Width("00", bodyFont);
            // Each numeric column ends up as wide as its header or its widest value across all
            // stages, so every row lines up. With no stages, the header widths alone are used.
            foreach (var stage in stages)
            {
                deltaVWidth = Mathf.Max(deltaVWidth, Width(Dv(stage), bodyFont));
                twrWidth = Mathf.Max(twrWidth, Width($"{stage.TwrSeaLevel:F2}", bodyFont));
                burnWidth = Mathf.Max(burnWidth, Width(StageBurnTime(stage), bodyFont));
            }

            // The header gets a blank spacer as wide as the caret, so its columns sit over the row
            // columns that follow each caret.
            float caretWidth = Mathf.Ceil(AppTheme.S(14f));
            int rowGap = Mathf.RoundToInt(AppTheme.S(12f));
            HBoxContainer header = StageTableRow(rowGap);
            header.AddChild(Spacer(caretWidth));
            header.AddChild(StageCell(Loc.T("Stage"), stageWidth, captionSize, AppTheme.TextSecondary,
                HorizontalAlignment.Left, expand: true));
            header.AddChild(StageCell(deltaVTitle, deltaVWidth, captionSize, AppTheme.TextSecondary));
            header.AddChild(StageCell(twrTitle, twrWidth, captionSize, AppTheme.TextSecondary));
            header.AddChild(StageCell(Loc.T("Burn"), burnWidth, captionSize, AppTheme.TextSecondary));
            // Bottom alignment puts one-line headers level with the last line of two-line compact
            // headers.
            foreach (Node child in header.GetChildren())
                if (child is Label label)
                    label.VerticalAlignment = VerticalAlignment.Bottom;
            // The pad gives the header the same right inset that each row card gets from
            // ContentMarginRight, so the right-aligned columns match.
            box.AddChild(StageTablePad(header));

            foreach (var stage in stages)
            {
                // Each stage gets its own collapsed region, added to the box just after its row
                // card, so it opens directly beneath that row.
                UiDisclosureRegion details = UiKit.DisclosureRegion(expanded: false, animateOnReady: false);
                var caret = new Label
                {
                    Text = LucideIcons.ChevronRight,
                    CustomMinimumSize = new Vector2(caretWidth, 0f),
                    VerticalAlignment = VerticalAlignment.Center,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                caret.AddThemeFontOverride("font", LucideIcons.Font);
                caret.AddThemeFontSizeOverride("font_size", captionSize);
                UiThemeBinding.AddUiColorOverride(caret, "font_color", AppTheme.TextSecondary);

                // The handler reads details.Expanded at click time, flips it, and sets this row's
                // caret to match. Both are captured per loop iteration, so each row only toggles
                // its own region.
                PanelContainer row = UiKit.RowCard(() =>
                {
                    bool expand = !details.Expanded;
                    details.SetExpanded(expand, animate: true);
                    caret.Text = expand ? LucideIcons.ChevronDown : LucideIcons.ChevronRight;
                });
                row.TooltipText = Loc.T("Show this stage's breakdown");
                // The empty stylebox leaves the row card without a drawn background. It keeps
                // vertical padding and the same right inset as the header pad.
                UiThemeBinding.AddUiStyleboxOverride(row, "panel", new StyleBoxEmpty
                {
                    ContentMarginTop = AppTheme.S(8f),
                    ContentMarginBottom = AppTheme.S(8f),
                    ContentMarginRight = SummaryValueRightInset(),
                });

                HBoxContainer rowBody = StageTableRow(rowGap);
                rowBody.AddChild(caret);
                // Number and role sit together with a tighter 8-unit gap than rowGap. This group
                // fills the leftover width and pushes the numeric columns to the right edge.
                var leftCells = new HBoxContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                leftCells.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
                leftCells.AddChild(StageCell(stage.Number.ToString(), stageWidth, bodyFont,
                    AppTheme.TextPrimary, HorizontalAlignment.Left));
                // Role has no minimum width and expands, so a long role is trimmed with an
                // ellipsis instead of widening the row and breaking column alignment.
                var role = StageCell(stage.Role, 0f, bodyFont, AppTheme.TextSecondary,
                    HorizontalAlignment.Left, expand: true);
                role.ClipText = true;
                role.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
                leftCells.AddChild(role);
                rowBody.AddChild(leftCells);
                rowBody.AddChild(StageCell(Dv(stage), deltaVWidth, bodyFont, AppTheme.TextPrimary));
                // A sea-level TWR of at least 1.15 is shown in green: 1.20 is green, while 1.10
                // uses the primary text colour.
                rowBody.AddChild(StageCell($"{stage.TwrSeaLevel:F2}", twrWidth, bodyFont,
                    stage.TwrSeaLevel >= 1.15 ? AppTheme.Green : AppTheme.TextPrimary));
                rowBody.AddChild(StageCell(StageBurnTime(stage), burnWidth, bodyFont, AppTheme.TextPrimary));
                row.AddChild(rowBody);
                box.AddChild(row);

                // The indent is the caret width plus a scaled 12, about the caret plus rowGap.
                // This starts the breakdown text near the stage number column.
                VBoxContainer detailsBox = details.Body;
                detailsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
                var indent = new MarginContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                };
                indent.AddThemeConstantOverride("margin_left",
                    Mathf.RoundToInt(caretWidth + AppTheme.S(12f)));
                indent.AddThemeConstantOverride("margin_right", 0);
                indent.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(4f)));
                indent.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(8f)));
                var rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
                indent.AddChild(rows);
                detailsBox.AddChild(indent);

                // These detail rows pass raw stage values to the formatters, unlike the Dv string
                // in the table, which clamps to zero.
                AddInfoRow(rows, "Δv",
                    Loc.F("{0} vac  ·  {1} SL", FormatDeltaV(stage.DeltaVVacuum),
                        FormatDeltaV(stage.DeltaVSeaLevel)));
                AddInfoRow(rows, Loc.T("Stack TWR"),
                    Loc.F("{0:F2} SL  ·  {1:F2} vac", stage.TwrSeaLevel, stage.TwrVacuum));
                AddInfoRow(rows, Loc.T("Burn"), StageBurnLabel(stage));
                AddInfoRow(rows, Loc.T("Stack"),
                    FormatMass(stage.StartWetMass) + " → " + FormatMass(stage.EndBurnMass));
                AddInfoRow(rows, Loc.T("Stage"),
                    Loc.F("{0} fuel  ·  {1} dry", FormatMass(stage.StageFuelMass),
                        FormatMass(stage.StageDryMass)));
                AddInfoRow(rows, Loc.T("Thrust"),
                    Loc.F("{0} SL  ·  {1} vac", FormatThrust(stage.ThrustSeaLevel),
                        FormatThrust(stage.ThrustVacuum)));
                AddInfoRow(rows, Loc.T("Parts"),
                    Loc.F("{0}  ·  {1}  ·  {2}",
                        Loc.P(stage.PartCount, "{0} part", "{0} parts"),
                        Loc.P(stage.EngineCount, "{0} engine", "{0} engines"),
                        Loc.P(stage.TankCount, "{0} tank", "{0} tanks")));
                box.AddChild(details);
            }
        }

        /// <summary>
        /// Precedence: a positive burn time is formatted; failing that, a positive electric draw
        /// shows "electric"; otherwise "0s". For example, BurnSeconds 0 with ElectricDrawKw 2 gives
        /// "electric".
        /// </summary>
        private static string StageBurnTime(BuilderStageStatsCalculator.Stage stage)
        {
            if (stage.BurnSeconds > 0.0)
                return FormatDuration(stage.BurnSeconds);
            if (stage.ElectricDrawKw > 0.0)
                return Loc.T("electric");
            return "0s";
        }

        /// <summary>
        /// Rows ignore the mouse, so clicks pass through to the enclosing row card and its toggle
        /// handler.
        /// </summary>
        private static HBoxContainer StageTableRow(int gap)
        {
            var row = new HBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            row.AddThemeConstantOverride("separation", gap);
            return row;
        }

        /// <summary>
        /// Wraps the header row with a top margin and the same right inset as the row cards.
        /// </summary>
        private static MarginContainer StageTablePad(Control row)
        {
            var shell = new MarginContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            shell.AddThemeConstantOverride("margin_left", 0);
            shell.AddThemeConstantOverride("margin_right",
                Mathf.RoundToInt(SummaryValueRightInset()));
            shell.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(4f)));
            shell.AddThemeConstantOverride("margin_bottom", 0);
            shell.AddChild(row);
            return shell;
        }

        /// <summary>
        /// Returns zero outside compact mode. In compact mode it is twice the rounded scaled 4; if
        /// S(4) is 6.2, that gives 6 × 2 = 12.
        /// </summary>
        private static float SummaryValueRightInset()
        {
            if (!AppTheme.IsCompact)
                return 0f;
            return Mathf.Round(AppTheme.S(4f)) * 2f;
        }

        private static Control Spacer(float width) => new()
        {
            CustomMinimumSize = new Vector2(width, 0f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        /// <summary>
        /// Width is only a minimum. Non-expanding cells use ShrinkEnd so they hug the right of
        /// their slot, and labels ignore the mouse so the row card gets the click.
        /// </summary>
        private static Label StageCell(string text, float width, int fontSize, UiColor color,
            HorizontalAlignment align = HorizontalAlignment.Right, bool expand = false)
        {
            var label = new Label
            {
                Text = text,
                HorizontalAlignment = align,
                VerticalAlignment = VerticalAlignment.Center,
                CustomMinimumSize = new Vector2(width, 0f),
            };
            label.SizeFlagsHorizontal = expand ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            label.AddThemeFontSizeOverride("font_size", fontSize);
            UiThemeBinding.AddUiColorOverride(label, "font_color", color);
            return label;
        }

        /// <summary>
        /// The click sound plays before any check. An open dialog that is not closing gets closed.
        /// A dialog that is still closing blocks reopening until its Closed handler clears the
        /// field. Only when no dialog exists does the lock check and opening follow.
        /// </summary>
        private void ToggleSasCalibrationPanel()
        {
            UiAudio.Instance?.PlayClick();
            if (_sasCalibrationDialog is { IsClosing: false })
            {
                _sasCalibrationDialog.Close();
                return;
            }
            if (_sasCalibrationDialog is not null)
                return;
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return;
            }

            // The gesture hooks bracket the panel's drag edits as gestures in the stage edit
            // history.
            var panel = new SasCalibrationPanel
            {
                GetContext = SasCalibrationContext,
                SetCalibration = SetSasCalibration,
                OnEditGestureStarted = _stageEditHistory.BeginGesture,
                OnEditGestureEnded = _stageEditHistory.EndGesture,
            };
            _sasCalibrationPanel = panel;
            UiModal modal = BuilderSasCalibrationDialog.Open(_host, panel);
            _sasCalibrationDialog = modal;
            // Places the card just below the calibration button, with a scaled 8-unit gap.
            modal.PlaceCard(_sasCalibrationButton.GetGlobalRect().Position
                + new Vector2(0f, _sasCalibrationButton.GetGlobalRect().Size.Y + AppTheme.S(8f)));
            // The pending edit is committed before EndGesture, so the last change falls inside the
            // open gesture before it is closed.
            modal.Closing += () =>
            {
                panel.CommitPendingEdit();
                _stageEditHistory.EndGesture();
            };
            // Clears the fields only if they still refer to this modal, so a later dialog's
            // references are kept.
            modal.Closed += () =>
            {
                if (_sasCalibrationDialog != modal)
                    return;
                _sasCalibrationDialog = null;
                _sasCalibrationPanel = null;
            };
        }

        /// <summary>
        /// With a stats stage, the panel gets the stage's own calibration. If the stage has none,
        /// it gets the value StageOps.EffectiveSasCalibration derives from the rocket value and the
        /// drafts up to index - 1. The flag says whether the stage sets its own.
        /// </summary>
        private SasCalibrationPanel.Context SasCalibrationContext()
        {
            int? statsStage = StatsStageIndex();
            if (statsStage is int index)
            {
                double? stageCalibration = _stageDrafts[index].SasCalibration;
                return new SasCalibrationPanel.Context(index,
                    stageCalibration ?? StageOps.EffectiveSasCalibration(_sasCalibration, _stageDrafts, index - 1),
                    stageCalibration.HasValue);
            }

            // The whole-rocket calibration is never a stage's own.
            return new SasCalibrationPanel.Context(null, _sasCalibration, StageOverrides: false);
        }

        /// <summary>
        /// A stage calibration becomes a stage edit, recorded in history, with null passed through
        /// as is. The whole-rocket path turns null into 0 and normalizes it. It bypasses
        /// ApplyStageEdit, so it adds no stage history entry.
        /// </summary>
        private void SetSasCalibration(double? calibration)
        {
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return;
            }

            if (StatsStageIndex() is int index)
            {
                ApplyStageEdit(StageOps.SetSasCalibration(_stageDrafts, index, calibration));
                _stagingEditor?.Refresh(true);
                return;
            }

            _sasCalibration = SasCalibrationAngle.Normalize(calibration ?? 0.0);
            UpdateLaunchStats();
        }

        /// <summary>
        /// Follows the same toggle pattern as the SAS panel. A dialog or dock that exists but is
        /// not counted as open blocks a second editor. The editor is built and stored before
        /// choosing dock or modal.
        /// </summary>
        private void ToggleStagingPanel()
        {
            if (StagingEditorOpen)
            {
                CloseStagingDialog();
                return;
            }
            if (_stagingDialog is not null || _stagingDock is not null)
                return;
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return;
            }

            _stagingEditor = BuildStagingEditor();
            StagingEditorPanel editor = _stagingEditor;
            if (AppTheme.IsMobile)
            {
                OpenStagingDock(editor);
                return;
            }

            UiModal modal = BuilderStagingDialog.Open(_host, editor);
            _stagingDialog = modal;
            BeginStagingInteractionMode();
            RefreshStagingGuidanceLayout();
            SyncStagingFab();

            // Captures the local editor rather than reading _stagingEditor, which
            // OnStagingEditorClosed later sets to null.
            modal.Closing += () => OnStagingEditorClosing(editor);
            modal.Closed += () =>
            {
                if (_stagingDialog != modal)
                    return;
                _stagingDialog = null;
                OnStagingEditorClosed();
            };
            _canvas.QueueRedraw();
        }

        /// <summary>Mobile: staging editor in a page dock.</summary>
        private void OpenStagingDock(StagingEditorPanel editor)
        {
            // The dock takes over the page, so the part info, popups and any inspector dock are
            // closed first.
            HidePartInfo();
            CloseBrushStudioPopup();
            CloseDecalSurfacePopup();
            _inspectorDock?.Close();

            var dock = new BuilderInspectorDock(Loc.T("STAGING"), StarSearchListHeight) { Name = "StagingDock" };
            dock.FillHeight();
            dock.Content.AddChild(editor);
            _stagingDock = dock;
            BeginStagingInteractionMode();
            MountInspectorDock(dock);
            UiFocus.DisableForTree(dock);
            // Saves the canvas view before framing the blueprint. The Closing handler restores it
            // once and then clears the saved value.
            _viewBeforeStagingDock = _canvas.Controller.ViewState;
            _canvas.RequestFrameBlueprintAtMostCurrentZoom();
            RefreshStagingGuidanceLayout();
            SyncStagingFab();

            dock.Closing += () =>
            {
                OnStagingEditorClosing(editor);
                if (_viewBeforeStagingDock is (Vec2D pan, float zoom) viewBefore)
                {
                    _viewBeforeStagingDock = null;
                    _canvas.Controller.ViewState = viewBefore;
                }
            };
            dock.Closed += () =>
            {
                if (_stagingDock != dock)
                    return;
                _stagingDock = null;
                OnStagingEditorClosed();
            };
            _canvas.QueueRedraw();
        }

        /// <summary>
        /// Runs while the editor is closing: it ends any gesture and clears the selection. Stats
        /// are then recomputed, since selection changes also trigger UpdateLaunchStats through
        /// OnSelectedChanged, and chrome and layout are refreshed.
        /// </summary>
        private void OnStagingEditorClosing(StagingEditorPanel editor)
        {
            _stageEditHistory.EndGesture();
            SyncStagingFab();
            editor.Select(null);
            UpdateLaunchStats();
            ApplyStagingChromeVisibility();
            RefreshFabVisibility();
            RefreshStagingGuidanceLayout();
        }

        /// <summary>
        /// Runs after the Closed guard has cleared the dialog or dock field, then drops the editor
        /// and restores the chrome.
        /// </summary>
        private void OnStagingEditorClosed()
        {
            _stagingEditor = null;
            ApplyStagingChromeVisibility();
            RefreshFabVisibility();
            FitFabColumn();
            _canvas.QueueRedraw();
        }

        /// <summary>
        /// These are unscaled units. RefreshStagingGuidanceLayout assigns them raw, while
        /// GuidanceRightInsetPixels scales them with AppTheme.S.
        /// </summary>
        private static float StagingSideInset => AppTheme.IsMobile ? 308f : 254f;

        private void RefreshStagingGuidanceLayout()
        {
            if (_guidance is null)
                return;

            // Portrait uses 64 on both sides, and the staging panel never widens the right inset
            // there. In landscape with the editor open, the right inset becomes 308 on mobile or
            // 254 on desktop.
            _guidance.LeftInset = AppTheme.IsPortrait ? 64f : 0f;
            _guidance.RightInset = StagingEditorOpen && !AppTheme.IsPortrait
                ? StagingSideInset : 64f;
            _guidance.RefreshLayout();
        }

        /// <summary>Right inset in pixels that keeps clear of the FAB column and the staging panel.</summary>
        private float GuidanceRightInsetPixels()
        {
            // Starts at a scaled 64. A visible, sized FAB column raises it to the distance from
            // the column's left edge to the viewport's right edge plus 8. For example, a 1920-wide
            // viewport with the column at 1800 gives 128.
            float inset = AppTheme.S(64f);
            if (_fabColumn is not null && _fabColumn.IsVisibleInTree())
            {
                Rect2 fab = _fabColumn.GetGlobalRect();
                if (fab.Size.X > 0f)
                    inset = Mathf.Max(inset, AppTheme.ViewportSize.X - fab.Position.X + AppTheme.S(8f));
            }
            if (StagingEditorOpen && !AppTheme.IsPortrait)
                inset = Mathf.Max(inset, AppTheme.S(StagingSideInset));
            return inset;
        }

        /// <summary>
        /// Clears the editor selection, then closes whichever container exists. The fields
        /// themselves are nulled by their Closed handlers.
        /// </summary>
        private void CloseStagingDialog()
        {
            if (_stagingDialog is null && _stagingDock is null)
                return;

            _stagingEditor?.Select(null);
            _stagingDialog?.Close();
            _stagingDock?.Close();
            _canvas.QueueRedraw();
        }

        private void BeginStagingInteractionMode()
        {
            ClearSelection();
            HidePartInfo();
            ClosePartSettingsPopup();
            CloseDecalSettingsPopup();
            CloseTransformDock();
            RefreshSelectionUi();
            ApplyStagingChromeVisibility();
        }

        private void ApplyPaletteVisibility()
        {
            if (_paletteDock is null || _launchOnly)
                return;
            // The palette hides while the staging editor is open on mobile, or while it is
            // collapsed for part settings. Launch-only mode skips this and keeps the state
            // ApplyLaunchOnlyChrome set.
            bool show = (!StagingEditorOpen || !AppTheme.IsMobile) && !PaletteCollapsedForPartSettings;
            if (show)
                UiFade.Show(_paletteDock);
            else
                UiFade.Hide(_paletteDock);
        }

        private void ApplyStagingChromeVisibility()
        {
            // On mobile with staging open, the palette, the FAB rail and the selection panel are
            // hidden. The rail is _fabRail when present, otherwise _fabColumn, and the selection
            // panel also needs _infoOpen.
            bool show = !StagingEditorOpen || !AppTheme.IsMobile;
            if (_paletteDock is not null)
            {
                if (show && !PaletteCollapsedForPartSettings)
                    UiFade.Show(_paletteDock);
                else
                    UiFade.Hide(_paletteDock);
            }
            if ((_fabRail ?? (Control?)_fabColumn) is Control rail)
            {
                if (show) UiFade.Show(rail);
                else UiFade.Hide(rail);
            }
            bool showSelection = show && _infoOpen;
            if (_selectionPanel is not null)
            {
                if (showSelection) UiFade.Show(_selectionPanel);
                else UiFade.Hide(_selectionPanel);
            }
        }

        /// <summary>
        /// Launch-only mode locks the name, disables every button under the host except back and
        /// launch, and keeps the palette visible but dimmed through a 0.45 surface modulate.
        /// </summary>
        private void ApplyLaunchOnlyChrome()
        {
            if (!_launchOnly)
                return;

            if (_nameEdit is not null)
                _nameEdit.Editable = false;

            RefreshTopBarOverflow();
            DisableBuilderButtonsExceptNavigationAndLaunch(_host);
            if (_paletteDock is not null)
            {
                _paletteDock.Visible = true;
                UiThemeBinding.SetUiModulate(_paletteDock, AppTheme.SurfaceFill((UiColor)Colors.White, 0.45f));
            }
            if (_fabColumn is not null)
                _fabColumn.Visible = true;
        }

        /// <summary>
        /// Recurses depth-first through all descendants, so buttons nested at any depth are
        /// disabled.
        /// </summary>
        private void DisableBuilderButtonsExceptNavigationAndLaunch(Node node)
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is Button button && button != _backButton && button != _launchButton)
                    button.Disabled = true;
                DisableBuilderButtonsExceptNavigationAndLaunch(child);
            }
        }

        /// <summary>
        /// Wires the editor to controller state. Stages are read live from _stageDrafts, edits go
        /// through ApplyStageEdit, and parts are looked up by instance id. Undo and redo report
        /// unavailable while imports are locked.
        /// </summary>
        private StagingEditorPanel BuildStagingEditor() => new()
        {
            GetStages = () => _stageDrafts,
            SetStages = ApplyStageEdit,
            ResolvePart = id =>
            {
                GridPart? placed = _blueprint.ByInstanceId(id);
                return placed is not null ? PartCatalog.Resolve(placed) : null;
            },
            IsFreeHinge = id => _blueprint.ByInstanceId(id)?.HingeFreeSwing == true,
            CanSwitchOff = delegate(string id)
            {
                GridPart? placed = _blueprint.ByInstanceId(id);
                PartDef? part = placed is null ? null : PartCatalog.Resolve(placed);
                // part is non-null only when placed was found, so placed! is reached only with a
                // placed part.
                return part is not null && StageOps.CanCycleAction(part, placed!);
            },
            OnAutoGenerate = () => ApplyStageEdit(StageOps.AutoGenerate(_blueprint)),
            OnSelectedChanged = _ =>
            {
                UpdateLaunchStats();
                _canvas.QueueStagingRedraw();
            },
            GetPinned = () => _pinnedStatsStage,
            SetPinned = index =>
            {
                _pinnedStatsStage = index;
                UpdateLaunchStats();
            },
            CanUndoStageEdit = () => !HasLockedImports && _stageEditHistory.CanUndo,
            CanRedoStageEdit = () => !HasLockedImports && _stageEditHistory.CanRedo,
            UndoStageEdit = UndoStageEdit,
            RedoStageEdit = RedoStageEdit,
            OnEditGestureStarted = _stageEditHistory.BeginGesture,
            OnEditGestureEnded = _stageEditHistory.EndGesture,
        };

        /// <summary>
        /// Ordinary editor edits are non-structural, so locked imports reject them.
        /// </summary>
        private void ApplyStageEdit(List<StageSpec> stages) => ApplyStageEdit(stages, structural: false);

        /// <summary>
        /// Returns early when the content is unchanged, so no empty history entry is recorded. The
        /// old drafts, selection and pin are recorded before the replacement, so undo can restore
        /// all three.
        /// </summary>
        private void ApplyStageEdit(List<StageSpec> stages, bool structural)
        {
            if (StageEditHistory.ContentEquals(_stageDrafts, stages))
                return;
            if (!structural && HasLockedImports)
            {
                RejectLockedImportEdit();
                return;
            }
            _stageEditHistory.Record(_stageDrafts, _stagingEditor?.SelectedIndex, _pinnedStatsStage);
            _stageDrafts = stages;
            OnStageDraftsChanged();
            _canvas.QueueStagingRedraw();
        }

        private void DropStagesEmptiedBy(ICollection<string> removedIds)
        {
            // Structural so a rocket with locked imports can still drop stages emptied by a part edit.
            ApplyStageEdit(StageOps.DropEmptiedBy(_stageDrafts, removedIds, PartIdsOf(_blueprint)),
                structural: true);
        }

        /// <summary>Reconcile the rebuilt stage list after an undo/redo part step.
        /// Structural so a locked rocket's history replay stays allowed.</summary>
        private void ReconcileStagesAfterHistoryStep(GridBlueprint from, IReadOnlyList<StageSpec> restoredStages)
        {
            // Compares part ids from the blueprint before the step with the current blueprint
            // while rebuilding the stage list.
            ApplyStageEdit(
                StageEditHistory.AfterPartHistoryStep(_stageDrafts, restoredStages,
                    PartIdsOf(from), PartIdsOf(_blueprint)),
                structural: true);
        }

        /// <summary>
        /// Collects instance ids into a set, so duplicate ids appear once and membership checks are
        /// fast.
        /// </summary>
        private static HashSet<string> PartIdsOf(GridBlueprint blueprint)
        {
            var ids = new HashSet<string>();
            foreach (GridPart part in blueprint.Parts)
                ids.Add(part.InstanceId);
            return ids;
        }

        private void OnStageDraftsChanged()
        {
            // Clears a pin that now points past the list. With three stages, a pin of 3 is cleared
            // while a pin of 2 is kept.
            if (_pinnedStatsStage is int pinned && pinned >= _stageDrafts.Count)
                _pinnedStatsStage = null;
            ScheduleStagingPreview();
            UpdateLaunchStats();
        }

        /// <summary>
        /// Hands the current drafts, selection and pin to the history. A null snapshot makes
        /// RestoreStageEdit return false.
        /// </summary>
        private bool UndoStageEdit()
        {
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return false;
            }
            return RestoreStageEdit(_stageEditHistory.Undo(_stageDrafts, _stagingEditor?.SelectedIndex, _pinnedStatsStage));
        }

        private bool RedoStageEdit()
        {
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return false;
            }
            return RestoreStageEdit(_stageEditHistory.Redo(_stageDrafts, _stagingEditor?.SelectedIndex, _pinnedStatsStage));
        }

        /// <summary>
        /// Does not call Record, so applying an undo or redo adds no new entry. The pin is restored
        /// before OnStageDraftsChanged, which may then clear it if it is out of range. The
        /// selection is restored after the drafts change, so the editor sees the new list.
        /// </summary>
        private bool RestoreStageEdit(StageEditHistory.Snapshot? snapshot)
        {
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return false;
            }
            if (snapshot is null)
                return false;

            _stageDrafts = snapshot.CopyStages();
            _pinnedStatsStage = snapshot.PinnedIndex;
            OnStageDraftsChanged();
            _stagingEditor?.RestoreSelection(snapshot.SelectedIndex);
            _canvas.QueueStagingRedraw();
            return true;
        }
    }
}
