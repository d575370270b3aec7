/*
 * Lets the builder finish a refit of a recovered vehicle and manage a tracing picture drawn on the
 * grid. The refit path reads the pending id, session and save name from the static handoff, prices
 * the baked design against either the live session world or a loaded save, then opens a
 * confirmation modal. AwaitRecoveredRefit sends a joined peer's request and polls each frame until
 * the host answers. The picture controls edit shared _referenceImage* fields, and each change
 * queues a canvas redraw. TrySetReferenceImage is the single entry point that installs a new
 * picture and resets its placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Community;
using GarleZa.Core;
using GarleZa.Persistence;
using GarleZa.Core.Physics;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Core.Maths;
using GarleZa.Net;

namespace GarleZa.UI
{
    internal sealed partial class BuilderController
    {
        /// <summary>
        /// async void, so nothing awaits it; every failure must be caught here and shown with
        /// FlashIssues.
        /// </summary>
        private async void CompleteRecoveredRefit()
        {
            // Blocks a second attempt while pricing or the review modal is in progress, or while
            // an apply is still running.
            if (_recoveredRefitPending || _recoveredRefitApplying)
                return;
            // Without a pending recovered id the builder was not opened for a refit, so there is
            // nothing to do.
            string? id = BuilderHandoff.PendingRecoveredCraftId;
            if (id == null)
                return;
            var network = BuilderHandoff.PendingRecoveredCraftSession;
            string? name = SaveHandoff.PendingNewSaveName;
            // No captured session but a networked current one means the handoff would fall through
            // to the local save path inside a shared world, so it is refused.
            if (network == null && FrontendHost.Session is { } currentSession && currentSession.IsNetworked)
            {
                FlashIssues(Loc.T(
                    "Reopen this shared vehicle from Fleet before applying its refit."));
                return;
            }
            // A captured session must still be the active frontend session and still networked,
            // otherwise the quote and apply would target a stale world.
            if (network != null &&
                (!ReferenceEquals(FrontendHost.Session, network) || !network.IsNetworked))
            {
                FlashIssues(Loc.T(
                    "Reconnect to the shared world before applying this refit."));
                return;
            }
            // The local path needs a save name to load; with neither a session nor a name it
            // returns without a message.
            if (network == null && name == null)
                return;
            SessionClient? client = network?.Client;
            // A session without a client skips this check; one with a client must be in the Joined
            // phase before a request can be sent.
            if (client != null && client.State != SessionClient.Phase.Joined)
            {
                FlashIssues(Loc.T(
                    "Reconnect to the shared world before applying this refit."));
                return;
            }

            // Pending strokes are committed first so the baked design, and therefore the price,
            // includes anything still being drawn.
            CommitPendingDrawStrokes();
            GridBlueprint design = BakedBlueprint();
            long revision = BuilderHandoff.PendingRecoveredCraftRevision;
            // Set before the first await so a repeated call during pricing returns at the guard
            // above.
            _recoveredRefitPending = true;
            // The pricing load can be as heavy as the original snapshot read; keep the same curtain
            // alive until this modal either opens or the attempt has clearly failed.
            var curtain = LoadingCurtain.Hold(_host, Loc.T("PRICING REFIT"));
            // Becomes true once the modal exists; from then the modal's TreeExited handler, not
            // the finally block, clears the pending flag.
            bool reviewOpened = false;
            try
            {
                var store = new SavegameStore();
                // A session world is used directly; only when there is none is the save read from
                // disk.
                WorldState world = network?.World;
                if (world == null)
                {
                    // Loading and conversion run on worker threads so the main thread keeps
                    // drawing the curtain.
                    Savegame source = await Task.Run(() => store.Load(name!));
                    world = await Task.Run(() => SavegameAdapter.FromSavegame(source));
                }
                string? playerKey = network?.LocalPlayerKey;
                // A null playerKey is what the local save path passes; the quote decides whether
                // the refit is allowed and its credit cost.
                var quote = world.QuoteRecoveredRefit(id, playerKey, design);
                if (!quote.Allowed)
                {
                    // The refusal text is localized; a missing refusal falls back to a generic
                    // message.
                    FlashIssues(Loc.T(quote.Refusal ?? Loc.Mark("The refit is unavailable.")));
                    return;
                }
                // The awaits above may outlive the builder; returning here leaves reviewOpened
                // false, so the finally block clears the pending flag.
                if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree())
                    return;

                var modal = UiModal.Open(
                    _host,
                    Loc.T("REFIT RECOVERED VEHICLE"),
                    width: EmbeddedTitleWithNewMinWidth);
                // Set immediately after opening so an exception in the remaining setup still
                // leaves flag cleanup to the TreeExited handler.
                reviewOpened = true;
                // Runs however the modal closes, so the pending id, revision, save name and
                // session are all dropped and a later call returns at the id check.
                modal.TreeExited += () =>
                {
                    _recoveredRefitPending = false;
                    BuilderHandoff.PendingRecoveredCraftId = null;
                    BuilderHandoff.PendingRecoveredCraftRevision = 0L;
                    SaveHandoff.PendingNewSaveName = null;
                    BuilderHandoff.PendingRecoveredCraftSession = null;
                };
                // FundsCost is shown with thousands separators, for example 12500 as "12,500".
                modal.Content.AddChild(UiKit.BodyLabel(
                    Loc.F<long>("Apply this refit for {0:N0} credits? Retained parts keep their fuel, crew and wear. Removed parts stay in a separate stored rack. Reuse the finished vehicle from Fleet.",
                                   quote.FundsCost)));
                // Closing here also runs the TreeExited handler, so choosing to keep editing
                // discards the handoff as well.
                modal.AddAction(Loc.T("KEEP EDITING"), modal.Close);
                modal.AddAction(Loc.T("APPLY REFIT"), () =>
                {
                    // Pass the session, save name, id, revision and design captured before the
                    // modal opened. The apply closes the modal, which runs the TreeExited handler
                    // clearing the handoff fields, but the call has already taken its own copies.
                    // It routes a joined peer through AwaitRecoveredRefit, a host through its own
                    // authority, a local save through the file, then returns to Fleet.
                    ApplyRecoveredRefitReturn(network, name, id, revision, design, modal);
                }, primary: true);
            }
            catch (Exception e)
            {
                // Covers load, conversion and quote failures; the exception message is passed
                // through Loc.T before display.
                FlashIssues(Loc.T(e.Message));
            }
            finally
            {
                // Only a failure before the modal opened resets the flag here.
                if (!reviewOpened)
                    _recoveredRefitPending = false;
                // The curtain is released on every path, as long as it has not already been freed.
                if (GodotObject.IsInstanceValid(curtain))
                    LoadingCurtain.Release(curtain);
            }
        }

        /// <summary>
        /// Sends one refit request and then polls once per frame, ticking the session itself. It
        /// returns normally only when the host confirms. A refusal, a lost connection, a 20 second
        /// silence or the builder leaving the tree all throw InvalidOperationException with
        /// localized text.
        /// </summary>
        private async Task AwaitRecoveredRefit(
            GameSession network,
            SessionClient client,
            string id,
            long revision,
            GridBlueprint design)
        {
            // Locals written by the event handler below and read by the polling loop.
            bool answered = false;
            string? refusal = null;

            // Ignores completions for other ids or other actions; an empty error string counts as
            // success.
            void OnOperationCompleted(string recoveredId, string action, string error)
            {
                if (recoveredId != id || action != "refit")
                    return;
                answered = true;
                refusal = error.Length == 0 ? null : error;
            }

            // Subscribed before the request is sent so a reply delivered during the first Tick
            // cannot be missed.
            client.RecoveredOperationCompleted += OnOperationCompleted;
            // If the builder is torn down mid-wait, this drops the subscription and clears the
            // handoff fields and both refit flags.
            void OnTreeExiting()
            {
                client.RecoveredOperationCompleted -= OnOperationCompleted;
                BuilderHandoff.PendingRecoveredCraftId = null;
                BuilderHandoff.PendingRecoveredCraftRevision = 0L;
                SaveHandoff.PendingNewSaveName = null;
                BuilderHandoff.PendingRecoveredCraftSession = null;
                _recoveredRefitPending = false;
                _recoveredRefitApplying = false;
            }

            _host.TreeExiting += OnTreeExiting;
            try
            {
                // The revision captured when the modal opened goes with the request, alongside the
                // baked design.
                client.RequestRecoveredCraftOperation(id, revision,
                    "refit", design);
                // Start time in milliseconds for the timeout check below.
                ulong started = Time.GetTicksMsec();
                // The scene itself may be replaced while the host completes the mutation.
                while (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree())
                {
                    // Every frame the captured session must still be the active one, still
                    // networked, still own this client, and the client must still be joined.
                    if (!ReferenceEquals(FrontendHost.Session, network)
                        || !network.IsNetworked
                        || !ReferenceEquals(network.Client, client)
                        || client.State != SessionClient.Phase.Joined)
                    {
                        throw new InvalidOperationException(Loc.T(
                            "The connection to the host was lost. Your refit design is still in the builder."));
                    }
                    // The session is ticked here with the frame delta; the completion event is
                    // raised during this tick, so answered is checked right after it.
                    network.Tick(_host.GetProcessDeltaTime());
                    if (answered)
                    {
                        if (refusal != null)
                            throw new InvalidOperationException(Loc.T(refusal));
                        return;
                    }
                    // Elapsed milliseconds are converted to seconds; for example 20000 ms gives
                    // 20.0, which hits the limit.
                    if ((Time.GetTicksMsec() - started) / 1000.0 >= 20.0)
                    {
                        throw new InvalidOperationException(Loc.T(
                            "The host did not answer the refit request. Your design is still in the builder; check Fleet before retrying."));
                    }
                    // Yields one process frame before the next poll.
                    await _host.ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                // Reached only when the loop condition fails, meaning the host was freed or left
                // the tree before an answer.
                throw new InvalidOperationException(Loc.T(
                    "The builder closed before the refit was confirmed."));
            }
            finally
            {
                // The handler is removed on every exit; the TreeExiting hook is removed only while
                // the host object is still valid.
                client.RecoveredOperationCompleted -= OnOperationCompleted;
                if (GodotObject.IsInstanceValid(_host))
                    _host.TreeExiting -= OnTreeExiting;
            }
        }

        /// <summary>The reference-image section at the head of the Visual utility panel: upload/size/nudge/opacity.</summary>
        private void AddReferenceImageControls(VBoxContainer box)
        {
            // Only the upload, paste and, when a picture exists, remove buttons are built without
            // an image; the numeric rows need a texture.
            AddInfoSectionHeader(box, Loc.T("REFERENCE IMAGE"));
            var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(7)));
            // The label switches between upload and replace depending on whether a texture is
            // loaded.
            var upload = new HudButton
            {
                Text = _referenceImageTexture == null
                    ? Loc.T("UPLOAD ROCKET PICTURE") : Loc.T("REPLACE PICTURE"),
                Outlined = true,
                Cut = 2f, ClipText = false,
                CustomMinimumSize = new Vector2(0, AppTheme.S(34)),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = Loc.T("Choose a rocket photo to trace on the builder grid"),
            };
            upload.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 12));
            upload.Pressed += OpenReferenceImageDialog;
            row.AddChild(upload);
            // REMOVE appears only when a picture is loaded.
            if (_referenceImageTexture != null)
            {
                var remove = new HudButton
                {
                    Text = Loc.T("REMOVE"),
                    Outlined = true,
                    Cut = 2f, ClipText = false,
                    Accent = AppTheme.Red,
                    CustomMinimumSize = AppTheme.Size(104, 34),
                    TooltipText = Loc.T("Remove the builder reference picture"),
                };
                remove.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 11));
                remove.Pressed += () =>
                {
                    UiAudio.Instance?.PlayDelete();
                    ClearReferenceImage();
                    // Set after clearing so the removal is recorded as deliberate;
                    // TrySetReferenceImage resets it when a new picture arrives.
                    _referenceImageExplicitlyRemoved = true;
                    _canvas.QueueRedraw();
                    // Rebuilding the panel swaps the button labels back and hides the numeric
                    // rows.
                    RefreshStyledInfoPanelIfOpen();
                };
                row.AddChild(remove);
            }
            var paste = new HudButton
            {
                Text = Loc.T("PASTE"),
                Outlined = true,
                Cut = 2f, ClipText = false,
                CustomMinimumSize = AppTheme.Size(76, 34),
                TooltipText = Loc.T("Paste an image copied to the clipboard"),
            };
            paste.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 12));
            paste.Pressed += PasteReferenceImageFromClipboard;
            row.AddChild(paste);
            box.AddChild(row);
            // Without a texture the sizing, placement and layer rows are not built.
            if (_referenceImageTexture == null) return;

            // Every value is exact metric UI text (lossless when retyped); nudging keeps full precision.
            var refreshers = new List<Action>();
            // Width and height share one scale, so both minus buttons divide by
            // ReferenceImageScaleStep and both plus buttons multiply by it; a typed value sets the
            // scale from the chosen edge.
            var sizeRow = MakeReferencePairRow();
            sizeRow.AddChild(MakeReferenceStepControl(Loc.T("Width"), () => FormatReferenceImageMeters(ReferenceImageSizeMeters().W),
                () => StepReferenceImageScale(1.0 / ReferenceImageScaleStep),
                () => StepReferenceImageScale(ReferenceImageScaleStep),
                text => TryApplyReferenceImageSize(text, true),
                Loc.T("Exact picture width in meters (mm and cm work too). The height follows."),
                refreshers));
            sizeRow.AddChild(MakeReferenceStepControl(Loc.T("Height"), () => FormatReferenceImageMeters(ReferenceImageSizeMeters().H),
                () => StepReferenceImageScale(1.0 / ReferenceImageScaleStep),
                () => StepReferenceImageScale(ReferenceImageScaleStep),
                text => TryApplyReferenceImageSize(text, false),
                Loc.T("Exact picture height in meters (mm and cm work too). The width follows."),
                refreshers));
            box.AddChild(sizeRow);

            var placementRow = MakeReferencePairRow();
            // Offsets are stored in grid cells and shown in metres via CellMetres; each step
            // button moves the picture one whole cell.
            placementRow.AddChild(MakeReferenceStepControl(Loc.T("X offset"), () => FormatReferenceImageMeters(_referenceImageOffsetXCells * CellMetres),
                () => { _referenceImageOffsetXCells -= 1; _canvas.QueueRedraw(); },
                () => { _referenceImageOffsetXCells += 1; _canvas.QueueRedraw(); },
                text => TryApplyReferenceImageOffset(text, true),
                Loc.T("Exact horizontal offset in meters (positive moves right)"),
                refreshers, LineEdit.VirtualKeyboardTypeEnum.Default));
            placementRow.AddChild(MakeReferenceStepControl(Loc.T("Y offset"), () => FormatReferenceImageMeters(_referenceImageOffsetYCells * CellMetres),
                () => { _referenceImageOffsetYCells -= 1; _canvas.QueueRedraw(); },
                () => { _referenceImageOffsetYCells += 1; _canvas.QueueRedraw(); },
                text => TryApplyReferenceImageOffset(text, false),
                Loc.T("Exact vertical offset in meters (positive moves up)"),
                refreshers, LineEdit.VirtualKeyboardTypeEnum.Default));
            box.AddChild(placementRow);

            var tuningRow = MakeReferencePairRow();
            // Opacity is stored as 0 to 1 and shown as a rounded percentage, for example 0.3 as
            // "30%"; steps are clamped to that range.
            tuningRow.AddChild(MakeReferenceStepControl(Loc.T("Opacity"), () => $"{Math.Round(_referenceImageOpacity * 100f):F0}%",
                () => { _referenceImageOpacity = Mathf.Clamp(_referenceImageOpacity - ReferenceImageOpacityStep, 0f, 1f);
                       _canvas.QueueRedraw(); },
                () => { _referenceImageOpacity = Mathf.Clamp(_referenceImageOpacity + ReferenceImageOpacityStep, 0f, 1f);
                       _canvas.QueueRedraw(); },
                TryApplyReferenceImageOpacity,
                Loc.T("Type an exact opacity percentage and press Enter"),
                refreshers));
            // Rotation steps pass through WrapReferenceImageRotation so the stored angle stays
            // within (-180, 180].
            tuningRow.AddChild(MakeReferenceStepControl(Loc.T("Rotation"), () => FormatReferenceImageRotation(_referenceImageRotationDeg),
                () => { _referenceImageRotationDeg = WrapReferenceImageRotation(_referenceImageRotationDeg - ReferenceImageRotationStepDeg);
                       _canvas.QueueRedraw(); },
                () => { _referenceImageRotationDeg = WrapReferenceImageRotation(_referenceImageRotationDeg + ReferenceImageRotationStepDeg);
                       _canvas.QueueRedraw(); },
                TryApplyReferenceImageRotation,
                Loc.T("Exact rotation in degrees (positive turns clockwise)"),
                refreshers, LineEdit.VirtualKeyboardTypeEnum.Default));
            box.AddChild(tuningRow);

            var layerRow = MakeReferencePairRow();
            var layerLabel = new Label
            {
                Text = Loc.T("Picture layer"),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            layerLabel.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 12));
            layerLabel.AddUiColorOverride("font_color", AppTheme.TextSecondary);
            layerRow.AddChild(layerLabel);
            // Index 0 means behind the rocket and 1 above it; the initial index comes from the
            // current flag.
            var layerChoice = UiMergedButtonRow.Choice(
                new[] { Loc.T("BEHIND ROCKET"), Loc.T("ABOVE ROCKET") },
                _referenceImageAboveRocket ? 1 : 0,
                selected =>
                {
                    _referenceImageAboveRocket = selected == 1;
                    _canvas.QueueRedraw();
                });
            layerChoice.CustomMinimumSize = AppTheme.Size(300, 36);
            layerChoice.SizeFlagsStretchRatio = 2f;
            layerRow.AddChild(layerChoice);
            box.AddChild(layerRow);
        }

        /// <summary>
        /// A flow container lets the two controls of a pair wrap onto separate lines when the panel
        /// is narrow.
        /// </summary>
        private static HFlowContainer MakeReferencePairRow()
        {
            var row = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(14)));
            row.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
            return row;
        }

        /// <summary>
        /// Builds one label, minus, text field, plus row. valueText supplies the display text,
        /// decrease and increase handle the buttons, and applyTypedValue parses typed text and
        /// reports success. The refresher added to refreshers re-syncs the field from valueText
        /// without overwriting text while the field is focused.
        /// </summary>
        private HBoxContainer MakeReferenceStepControl(string labelText, Func<string> valueText,
                                                              Action decrease, Action increase,
                                                              Func<string, bool> applyTypedValue,
                                                              string inputTooltip, List<Action> refreshers,
                                                              LineEdit.VirtualKeyboardTypeEnum keyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal)
        {
            var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1f };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(7)));
            var label = new Label
            {
                Text = labelText,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                CustomMinimumSize = new Vector2(AppTheme.S(64), 0),
            };
            label.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 12));
            label.AddUiColorOverride("font_color", AppTheme.TextSecondary);
            row.AddChild(label);
            // Declared before ApplyTyped because the local function captures it; it stays null
            // until the field is created below.
            LineEdit valueEdit = null;
            // While ApplyTyped runs, any nested call returns at once, so a single submission is
            // applied only once.
            bool applying = false;
            // Set when a refresh arrives during editing, so leaving the field applies the text
            // even if it now matches the shown value.
            bool applyOnNextRefresh = false;
            void ApplyTyped(string text)
            {
                if (applying) return;
                applying = true;
                applyOnNextRefresh = false;
                try
                {
                    // On success the field is rewritten to the canonical formatted value; on
                    // failure the old value is restored, and the apply callback has already
                    // flashed its own error.
                    if (applyTypedValue(text))
                    {
                        if (valueEdit != null) valueEdit.Text = valueText();
                        RefreshStyledInfoPanelIfOpen();
                    }
                    else if (valueEdit != null)
                    {
                        valueEdit.Text = valueText();
                    }
                }
                finally
                {
                    applying = false;
                }
            }
            valueEdit = new LineEdit
            {
                Text = valueText(),
                Alignment = HorizontalAlignment.Center,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                CustomMinimumSize = AppTheme.Size(80, 30),
                SelectAllOnFocus = true,
                VirtualKeyboardType = keyboardType,
                TooltipText = inputTooltip,
            };
            valueEdit.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(11, 12));
            refreshers.Add(() =>
            {
                if (valueEdit.HasFocus())
                {
                    applyOnNextRefresh = true;
                    return;
                }
                // Without focus the field simply takes the current value.
                valueEdit.Text = valueText();
            });
            valueEdit.TextSubmitted += text => ApplyTyped(text);
            valueEdit.FocusExited += () =>
            {
                // Leaving the field applies only changed text, compared after trimming and
                // ignoring case; for example " 1.5 M" against "1.5 m" is treated as unchanged.
                if (applyOnNextRefresh || !valueEdit.Text.StripEdges().Equals(valueText(), StringComparison.OrdinalIgnoreCase))
                    ApplyTyped(valueEdit.Text);
            };
            var minus = MakeReferenceStepButton(LucideIcons.Minus);
            // The panel is refreshed after each step so other displayed values that depend on the
            // change are updated too.
            minus.Pressed += () => { decrease(); RefreshStyledInfoPanelIfOpen(); };
            row.AddChild(minus);
            row.AddChild(valueEdit);
            var plus = MakeReferenceStepButton(LucideIcons.Plus);
            plus.Pressed += () => { increase(); RefreshStyledInfoPanelIfOpen(); };
            row.AddChild(plus);
            return row;
        }

        /// <summary>
        /// Metric width and height come from the source pixel size and the current scale.
        /// </summary>
        private (double W, double H) ReferenceImageSizeMeters()
            => BlueprintReferenceImage.SizeMeters(_referenceImagePixelSize.X, _referenceImagePixelSize.Y,
                _referenceImageScale);

        private void StepReferenceImageScale(double factor)
        {
            // Scale never drops below 1/60 (about 0.0167), however many times minus is pressed.
            _referenceImageScale = Math.Max(_referenceImageScale * factor, 1.0 / 60.0);
            _canvas.QueueRedraw();
        }

        private bool TryApplyReferenceImageSize(string text, bool width)
        {
            if (!NumberInput.TryParseLength(text, out double meters))
            {
                FlashIssues(Loc.T("SIZE MUST BE A LENGTH IN METERS"));
                return false;
            }
            // The width flag chooses which edge the typed metres apply to; the other edge follows
            // from the pixel aspect ratio.
            double? scale = BlueprintReferenceImage.ScaleForEdgeMeters(
                _referenceImagePixelSize.X, _referenceImagePixelSize.Y, meters, width);
            // A null or unusable scale is rejected with a message naming one cell length as the
            // smallest long side.
            if (scale == null || !BlueprintReferenceImage.IsUsableScale(scale.Value))
            {
                FlashIssues(Loc.F<string>("PICTURE'S LONG SIDE MUST BE {0} OR MORE",
                    FormatReferenceImageMeters(CellMetres).ToUpperInvariant()));
                return false;
            }
            // The same 1/60 floor used for stepping applies to typed sizes.
            _referenceImageScale = Math.Max(scale.Value, 1.0 / 60.0);
            _canvas.QueueRedraw();
            return true;
        }

        private bool TryApplyReferenceImageOpacity(string text)
        {
            // A trailing "%" is optional and 0 to 100 is inclusive; for example "45%" stores 0.45.
            if (!TryParseReferencePercentage(text, out double percent) || percent < 0 || percent > 100)
            {
                FlashIssues(Loc.T("OPACITY MUST BE BETWEEN 0% AND 100%"));
                return false;
            }
            _referenceImageOpacity = (float)(percent / 100.0);
            _canvas.QueueRedraw();
            return true;
        }

        private bool TryApplyReferenceImageOffset(string text, bool horizontal)
        {
            if (!NumberInput.TryParseLength(text, out double meters))
            {
                FlashIssues(Loc.T("OFFSET MUST BE A LENGTH IN METERS"));
                return false;
            }
            // Metres become cells rounded to six decimals, which trims floating-point noise so the
            // value formats back the same.
            double cells = Math.Round(meters / CellMetres, 6);
            if (horizontal) _referenceImageOffsetXCells = cells;
            else _referenceImageOffsetYCells = cells;
            _canvas.QueueRedraw();
            return true;
        }

        private bool TryApplyReferenceImageRotation(string text)
        {
            string trimmed = text.Trim();
            // A trailing degree sign is dropped so the displayed text, such as "12.5°", can be
            // submitted again unchanged.
            if (trimmed.EndsWith('°'))
                trimmed = trimmed[..^1].TrimEnd();
            if (!TryParseReferenceNumber(trimmed, out double degrees))
            {
                FlashIssues(Loc.T("ROTATION MUST BE A NUMBER"));
                return false;
            }
            _referenceImageRotationDeg = WrapReferenceImageRotation(degrees);
            _canvas.QueueRedraw();
            return true;
        }

        /// <summary>
        /// Maps any angle into (-180, 180]: 190 becomes -170, -190 becomes 170, 540 becomes 180 and
        /// -180 becomes 180.
        /// </summary>
        private static double WrapReferenceImageRotation(double degrees)
        {
            double wrapped = degrees % 360.0;
            if (wrapped > 180.0)
                wrapped -= 360.0;
            if (wrapped <= -180.0)
                wrapped += 360.0;
            // Returns positive zero in place of negative zero so the display never shows "-0".
            return wrapped == 0.0 ? 0.0 : wrapped;
        }

        private static bool TryParseReferencePercentage(string text, out double percent)
        {
            string trimmed = text.Trim();
            if (trimmed.EndsWith('%'))
                trimmed = trimmed[..^1].TrimEnd();
            return TryParseReferenceNumber(trimmed, out percent);
        }

        /// <summary>
        /// Parsing goes through NumberInput.TryParse, the same helper used for the rotation field.
        /// </summary>
        private static bool TryParseReferenceNumber(string text, out double value)
        {
            return NumberInput.TryParse(text, out value);
        }

        /// <summary>Metric text with a <c>m</c> suffix for one picture length (nearest millimetre, locale-safe).</summary>
        private static string FormatReferenceImageMeters(double meters)
        {
            // After DisplayRound to three places, values below MirrorAxisReachMetres print plainly
            // with up to three decimals, for example 1.5 as "1.5 m"; larger ones use exponent
            // form. The invariant culture keeps a dot as the decimal separator.
            double rounded = DisplayRound(meters, 3);
            return rounded.ToString(Math.Abs(rounded) < MirrorAxisReachMetres
                ? "0.###" : "0.###E+0", System.Globalization.CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Two decimal places plus a degree sign, which the rotation parser strips again.
        /// </summary>
        private static string FormatReferenceImageRotation(double degrees)
            => NumberInput.Format(degrees, 2) + "°";

        /// <summary>
        /// FocusMode None keeps a click on a step button from taking focus away from the text
        /// field.
        /// </summary>
        private static Button MakeReferenceStepButton(string icon)
        {
            var button = new Button
            {
                Flat = true,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = AppTheme.Size(34, 30),
            };
            LucideIcons.ApplyTo(button, icon);
            button.AddThemeFontSizeOverride("font_size", InfoPopupFontSize(14, 15));
            button.AddUiColorOverride("font_color", AppTheme.Accent);
            button.AddUiColorOverride("font_hover_color", AppTheme.AccentBright);
            button.AddUiStyleboxOverride("normal", UiKit.RoundBox(
                AppTheme.WithA(AppTheme.SurfaceRaised, 0.55f),
                AppTheme.WithA(AppTheme.Accent, 0.25f),
                borderWidth: 1, cornerRadius: 12, marginX: 8));
            button.AddUiStyleboxOverride("hover", UiKit.RoundBox(
                AppTheme.WithA(AppTheme.SurfaceRaised, 0.9f),
                AppTheme.WithA(AppTheme.Accent, 0.6f),
                borderWidth: 1, cornerRadius: 12, marginX: 8));
            return button;
        }

        private void OpenReferenceImageDialog()
        {
            UiAudio.Instance?.PlayClick();
            // The picked bytes are decoded and the image is disposed once TrySetReferenceImage
            // returns; picker errors are flashed as given.
            NativeFilePicker.OpenImage(_host, Loc.T("Choose rocket reference picture"),
                (_, bytes) =>
                {
                    using Image image = ImageUpload.Decode(bytes);
                    TrySetReferenceImage(image);
                },
                message => FlashIssues(message));
        }

        /// <summary>
        /// Loads a picture from a path; any read or decode exception is logged as a warning and
        /// shown as a generic load failure.
        /// </summary>
        private void TryLoadReferenceImage(string path)
        {
            try
            {
                // The file read and the decode are both bounded to 64 MB, and the encoded
                // image is capped again before canvas use.
                byte[] bytes = NativeFilePicker.ReadAllBytes(path);
                using Image image = ImageUpload.Decode(bytes);
                TrySetReferenceImage(image);
            }
            catch (Exception e)
            {
                GD.PushWarning($"reference image load failed: {e.Message}");
                FlashIssues(Loc.T("PICTURE COULD NOT BE LOADED"));
            }
        }

        private async void PasteReferenceImageFromClipboard()
        {
            UiAudio.Instance?.PlayClick();
            // Checked before the asynchronous read so an empty clipboard fails at once.
            if (!ClipboardImage.HasImage())
            {
                FlashIssues(Loc.T("NO IMAGE IN CLIPBOARD"));
                return;
            }
            using Image image = await ClipboardImage.ReadAsync();
            // The builder may have been closed while the clipboard read was still in flight.
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()) return;
            // A null result means the clipboard data could not be read as an image.
            if (image == null)
            {
                FlashIssues(Loc.T("PICTURE COULD NOT BE PASTED"));
                return;
            }
            TrySetReferenceImage(image);
        }

        /// <summary>
        /// The single place a new picture is accepted; it enforces size limits, stores the PNG
        /// bytes and texture, and resets all placement settings.
        /// </summary>
        private void TrySetReferenceImage(Image image)
        {
            // Cap the decoded pixel count: a tiny PNG can claim huge dimensions.
            if ((long)image.GetWidth() * image.GetHeight() > 67108864L)
            {
                // The product is computed as long so large dimensions cannot overflow int, for
                // example 50000×50000. The limit is 64 MP, so 8192×8192 passes and 8193×8192 is
                // refused.
                GD.PushWarning($"reference image is too large: {image.GetWidth()}×{image.GetHeight()}");
                FlashIssues(Loc.T("PICTURE IS TOO LARGE (64 MP MAX)"));
                return;
            }
            byte[] png;
            try
            {
                png = image.SavePngToBuffer(); // decoded formats re-encode losslessly to .png
            }
            catch (Exception e)
            {
                GD.PushWarning($"reference image encode failed: {e.Message}");
                FlashIssues(Loc.T("PICTURE COULD NOT BE SAVED"));
                return;
            }
            // An empty PNG or one over 64 MB is refused before any field changes, so the previous
            // picture stays in place.
            if (png.Length == 0 || png.Length > 67108864)
            {
                FlashIssues(Loc.T("PICTURE IS TOO LARGE TO EMBED (64 MB MAX)"));
                return;
            }
            // A new picture always starts at scale 1, centred with no offset, 30% opacity, behind
            // the rocket and unrotated; the removal flag is cleared.
            _referenceImageTexture = ImageTexture.CreateFromImage(image);
            _referenceImagePngBytes = png;
            _referenceImageExplicitlyRemoved = false;
            _referenceImagePixelSize = new Vector2I(image.GetWidth(), image.GetHeight());
            _referenceImageScale = 1.0;
            _referenceImageOffsetXCells = 0.0;
            _referenceImageOffsetYCells = 0.0;
            _referenceImageOpacity = 0.3f;
            _referenceImageAboveRocket = false;
            _referenceImageRotationDeg = 0.0;
            _canvas.QueueRedraw();
            // Rebuilding the panel swaps in the REPLACE label and the numeric rows for the new
            // picture.
            RefreshStyledInfoPanelIfOpen();
        }
    }
}
