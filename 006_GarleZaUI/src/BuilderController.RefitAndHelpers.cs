/*
 * Applies a staged refit of a recovered craft, then prepares the picture-import screens and holds
 * the small state objects that the builder's dialogs wire up. A refit takes one of three routes. A
 * joined peer submits the design and awaits the host's answer. The host applies it directly.
 * Without a network session, the local save is loaded, refitted and written on a worker thread. On
 * success the code clears the builder and save handoff fields and sets the career hub handoff so
 * the next scene opens Fleet. Picture import keeps one mutable crop record shared by its sliders,
 * preview and import action, while the helper classes carry fields set by their creator and expose
 * handlers for signals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    /// <summary>Applies a refit staged in this vehicle editor to the shared world or the local save, then returns to Fleet.</summary>
    private async void ApplyRecoveredRefitReturn(
        GameSession? network, string? name, string id, long revision,
        GridBlueprint design, UiModal modal)
    {
        // Reentrancy guard: the flag is set before the first await, so a second press while a
        // refit is in flight returns at once; the finally block clears it on every outcome.
        if (_recoveredRefitApplying)
            return;
        _recoveredRefitApplying = true;
        // The modal closes before any work starts, and the curtain acquired next is released in
        // finally whether the refit succeeds, throws or the host vanishes.
        modal.Close();
        var curtain = LoadingCurtain.Hold(_host, Loc.T("REFITTING VEHICLE"));
        try
        {
            // A non-null session means the design goes to the shared world; otherwise the local
            // save named by name is edited.
            if (network is not null)
            {
                // A second world may have been joined while this editor was
                // open. Never clear the pointer from a stale session.
                if (!ReferenceEquals(FrontendHost.Session, network) || !network.IsNetworked)
                    throw new InvalidOperationException(
                        "The shared world changed. Reopen Fleet before applying this refit.");
                var refitClient = network.Client;
                // The property pattern only matches a non-null client, so the host side, where
                // Client is null, falls through to the host branch below.
                if (refitClient is { State: not SessionClient.Phase.Joined })
                    throw new InvalidOperationException(Loc.T(
                        "Reconnect to the shared world before applying this refit."));
                // A client that reached Joined means this process is a peer and must wait for the
                // host's verdict.
                if (refitClient is not null)
                {
                    // Joined peer: submit the exact staged design.
                    await AwaitRecoveredRefit(network, refitClient, id, revision, design);
                }
                else
                {
                    // The host path is synchronous: a missing Host or a refusal throws with the
                    // host's message or a fallback, and the catch below shows it.
                    string? err = null;
                    if (network.Host is null
                        || !network.Host.OperateRecoveredCraftAsHost(id, revision, "refit", design, out err))
                        throw new InvalidOperationException(err ?? "Refit unavailable.");
                }
            }
            else
            {
                var saves = new SavegameStore();
                // Loading, refitting and writing the save run on the thread pool so file work
                // stays off the main thread; an exception thrown inside surfaces at the await and
                // reaches the catch.
                await Task.Run(() =>
                {
                    var save = saves.Load(name!);
                    // The world is rebuilt from the save as it is now on disk, and the revision
                    // captured with the staged design is passed along, so a refused refit leaves
                    // the file unwritten.
                    WorldState expectedWorld = SavegameAdapter.FromSavegame(save);
                    bool refit = expectedWorld.TryRefitRecoveredCraft(
                        id, null, revision, design, out string err);
                    if (!refit)
                        throw new InvalidOperationException(err ?? "The stored craft changed.");
                    // The refitted world is captured back into the loaded save before writing, so
                    // only the fleet state changes.
                    saves.Save(FleetSaveCapture.CaptureFleetSave(save, expectedWorld));
                });
            }
            // After the awaits, the host node may have been freed or removed from the tree; the
            // refit has already been applied, but no handoff or scene change is attempted then.
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree())
                return;
            // Builder and save handoffs are cleared first so the hub does not reopen this editor
            // or a save; the hub fields then point it at Fleet for the same session or save.
            BuilderHandoff.PendingRecoveredCraftId = null;
            BuilderHandoff.PendingRecoveredCraftSession = null;
            BuilderHandoff.PendingBlueprint = null;
            SaveHandoff.PendingNewSaveName = null;
            SaveHandoff.PendingSaveName = null;
            CareerHubHandoff.PendingSharedSession = network;
            CareerHubHandoff.PendingSaveName = name;
            CareerHubHandoff.PendingFleet = true;
            CareerHubHandoff.PendingDestination = CareerHubDestination.Program;
            LoadingCurtain.ChangeScene(_host, "res://scenes/career_hub.tscn", "Fleet");
        }
        catch (Exception refusal)
        {
            // Refusal messages are passed through Loc.T and flashed only while the host can still
            // show them.
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree())
                FlashIssues(Loc.T(refusal.Message));
        }
        finally
        {
            _recoveredRefitApplying = false;
            // The curtain may already be gone with a scene change, so it is released only while
            // still valid.
            if (GodotObject.IsInstanceValid(curtain)) LoadingCurtain.Release(curtain);
        }
    }

    /// <summary>
    /// Clears and refills the imported pictures list; both the edit callback and each delete call
    /// it again, so it is the list's single refresh path.
    /// </summary>
    private void RebuildImportedDecalsSection(VBoxContainer list, UiModal modal)
    {
        // QueueFree defers deletion to the end of the frame, so the old rows vanish then while the
        // new ones are added now.
        foreach (Node child in list.GetChildren())
            child.QueueFree();
        var images = ImportedDecals.Images;
        if (images.Count == 0)
        {
            list.AddChild(UiKit.SansLabel(
                Loc.T("No imported pictures."), 13, AppTheme.TextSecondary));
            return;
        }
        foreach (var image in images)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride(
                "separation", Mathf.RoundToInt(AppTheme.S(8)));
            // ImportedAsset may return null, which leaves the thumbnail empty instead of failing
            // the row.
            row.AddChild(new TextureRect
            {
                Texture = ImportedAsset(image.Id)?.Texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = AppTheme.Size(FabSideTouch, FabSideTouch)
            });
            var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var name = UiKit.SansLabel(image.Name, 13, AppTheme.TextPrimary);
            name.ClipText = true;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            text.AddChild(name);
            text.AddChild(UiKit.SansLabel(Loc.F(
                "{0} × {1} px · default {2} cells", image.PixelWidth,
                image.PixelHeight, image.WidthCells), 11, AppTheme.TextSecondary));
            row.AddChild(text);
            // The editor gets a rebuild callback so the row shows a changed name or width after
            // editing.
            row.AddChild(UiKit.OutlinedButton(Loc.T("EDIT"), () =>
                OpenEditImportedDecal(image, () => RebuildImportedDecalsSection(list, modal))));
            // The confirmation opens over this modal and runs Delete only when confirmed.
            row.AddChild(UiKit.OutlinedButton(Loc.T("DELETE"), () =>
                UiModal.Confirm(modal, Loc.T("Delete picture"),
                    Loc.F("Delete “{0}” from your imported pictures? Decals already placed on rockets keep their picture.",
                        image.Name),
                    Loc.T("DELETE"), Delete, true), null, false, true));
            list.AddChild(row);
            // A local function per iteration captures that iteration's image, so each row deletes
            // its own picture.
            void Delete()
            {
                try
                {
                    // The stored picture is removed first, then the controller's loaded asset for
                    // that id is dropped so the palette cannot show it.
                    ImportedDecals.Remove(image.Id);
                    ForgetImportedAsset(image.Id);
                }
                catch (Exception refusal) when (refusal is InvalidDataException
                    or IOException or UnauthorizedAccessException)
                {
                    FlashIssues(Loc.T("PICTURE COULD NOT BE DELETED"));
                }
                // The list and palette are rebuilt even after a failed delete, so they reflect
                // whatever the store now holds.
                RebuildImportedDecalsSection(list, modal);
                RebuildPalette();
            }
        }
    }

    /// <summary>Fills the crop step of the picture import and returns the action that imports the cropped picture and places it on the canvas.</summary>
    private Action RebuildDecalImportStepCrop(
        VBoxContainer right, Godot.Image source, DecalCrop crop, TextureRect preview,
        int widthCells, Label summary, List<(SliderValueField Slider,
            Func<DecalCrop, double> Read)> cropSliders,
        LineEdit nameEdit, UiModal modal, Label status)
    {
        // Recomputes the 480 px preview and the size summary from the shared crop and widthCells;
        // the crop is converted to pixels, fitted inside 1024 px, and then turned into cells and
        // metres.
        void RefreshPreview()
        {
            preview.Texture = DecalImportProcessor.Preview(source, crop, 480);
            var (left, top, width, height) = crop.ToPixels(
                source.GetWidth(), source.GetHeight());
            var (texturePixels, heightPixels) = DecalImportRules.FitInside(width, height, 1024);
            var (cells, cellsTall) = DecalImportRules.Cells(widthCells, texturePixels, heightPixels);
            summary.Text = Loc.F("{0} × {1} cells · {2:0.0} × {3:0.0} m on the rocket",
                cells, cellsTall, DecalImportRules.Metres(cells), DecalImportRules.Metres(cellsTall));
        }

        // Each crop slider runs from 0 to 0.8 in 0.01 steps and is shown as a whole percent. Its
        // value field is recorded together with a read function, so the preset buttons can move it
        // later.
        void AddCropSlider(string label, Func<DecalCrop, double> read,
            Func<DecalCrop, double, DecalCrop> write)
        {
            // A slider's value is the fraction cropped from its own edge, so 0 is no crop.
            var slider = UiKit.RangedSliderRow(label,
                0, 0, 0.8, value =>
                {
                    // The crop local is shared by every closure here, so the preview, the other
                    // sliders and Import all see this new value.
                    crop = write(crop, value);
                    RefreshPreview();
                }, 0.01, value => $"{value * 100:0}%", 100);
            cropSliders.Add((
                ((Node)slider).GetNode<SliderValueField>("Controls/Value"), read));
            right.AddChild(slider);
        }
        // The width slider starts at widthCells clamped into 1..MaxWidthCells, and each change is
        // rounded to a whole cell count.
        right.AddChild(UiKit.RangedSliderRow(
                Loc.T("Width"), Math.Clamp(widthCells, 1, DecalImportRules.MaxWidthCells),
                1, DecalImportRules.MaxWidthCells, value =>
                {
                    widthCells = (int)Math.Round(value);
                    RefreshPreview();
                }, 1))
            ;
        right.AddChild(preview);
        right.AddChild(summary);
        // The preview is filled once before the crop sliders exist, so the step never shows an
        // empty picture.
        RefreshPreview();
        // Left and top store the slider value directly, but each is clamped to at most 0.01 short
        // of the opposite edge, so at least 1% of the picture always stays.
        AddCropSlider(Loc.T("Crop left edge"), value => value.Left,
            (value, edge) => value with { Left = Mathf.Clamp(edge, 0, value.Right - 0.01) });
        // Right and bottom are stored as positions, so the slider value is inverted: a right
        // slider of 0.2 gives Right = 0.8, clamped to no less than Left + 0.01.
        AddCropSlider(Loc.T("Crop right edge"), value => 1 - value.Right,
            (value, edge) => value with { Right = Mathf.Clamp(1 - edge, value.Left + 0.01, 1) });
        AddCropSlider(Loc.T("Crop top edge"), value => value.Top,
            (value, edge) => value with { Top = Mathf.Clamp(edge, 0, value.Bottom - 0.01) });
        AddCropSlider(Loc.T("Crop bottom edge"), value => 1 - value.Bottom,
            (value, edge) => value with
            {
                Bottom = Mathf.Clamp(1 - edge, value.Top + 0.01, 1)
            });
        // Presets are normalized first, and each slider is moved with SetValueNoSignal. This keeps
        // their write callbacks from re-clamping against the old crop, and crop is then replaced
        // and previewed once.
        void SetAllCropSliders(DecalCrop target)
        {
            target = target.Normalized();
            foreach (var (slider, read) in cropSliders)
                slider.SetValueNoSignal(read(target));
            crop = target;
            RefreshPreview();
        }
        right.AddChild(UiKit.TextButton(Loc.T("Centre square"), () =>
            SetAllCropSliders(DecalCrop.CentredSquare(source.GetWidth(), source.GetHeight()))));
        right.AddChild(UiKit.TextButton(Loc.T("Use the whole picture"),
            () => SetAllCropSliders(DecalCrop.None)));

        // Crops the source, encodes it, stores it under the typed name and width, and then places
        // the new asset at the canvas centre cell.
        void Import()
        {
            try
            {
                // The cropped working image is disposed when Import leaves, after encoding has
                // produced the PNG.
                using var working = DecalImportProcessor.Crop(source, crop);
                var prepared = DecalImportProcessor.Encode(working);
                var stored = ImportedDecals.Import(prepared.Png,
                    nameEdit.Text, widthCells);
                // The id's loaded asset is dropped before the palette rebuild, so the palette and
                // placement load the stored picture.
                ForgetImportedAsset(stored.Id);
                modal.Close();
                _selectedDecalCategory = 5;
                RebuildPalette();
                TryPlaceDecalAssetCenteredAt(ImportedPalettePrefix + stored.Id,
                    GridCanvasExtensions.CentreCell(_canvas));
                _canvas?.QueueRedraw();
            }
            catch (Exception refusal) when (refusal is InvalidDataException
                or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Only the listed file and argument errors are shown in the status label; the
                // modal stays open so the user can change the crop or name and retry.
                status.Text = refusal.Message;
                status.Visible = true;
            }
        }
        // The import is returned rather than run, so the caller decides which button triggers it.
        return Import;
    }

    /// <summary>Waits for the host's answer to one recovered-craft refit.</summary>
    private sealed class RecoveredRefitAnswer
    {
        public string Id;
        public string? Refusal;
        public bool Answered;
        public SessionClient Client;

        /// <summary>
        /// Answers for other crafts or other operations are ignored; a matching answer records its
        /// error text and marks the refit answered.
        /// </summary>
        internal void OnCompleted(string craftId, string operation, string error)
        {
            if (craftId != Id || operation != "fleet-refit")
                return;
            Refusal = error;
            Answered = true;
        }

        /// <summary>
        /// Unsubscribes from the client's completion event; the handler stays attached until this
        /// is called.
        /// </summary>
        internal void Detach() => Client.RecoveredOperationCompleted -= OnCompleted;
    }

    /// <summary>A typed value field with step buttons that refreshes its dependants after each change.</summary>
    private sealed class StepperField
    {
        public LineEdit Value;
        public Func<string> ValueText;
        public List<Action> Refreshers;
        public Func<string, bool> ApplyTypedValue;
        public Action Decrease;
        public Action Increase;

        internal void ShowValue()
        {
            if (GodotObject.IsInstanceValid(Value))
                Value.Text = ValueText();
        }

        internal void RefreshAll()
        {
            foreach (var refresh in Refreshers)
                refresh();
        }

        internal void CommitTyped()
        {
            // Unchanged text is a no-op, so losing focus without editing does not refresh
            // dependants.
            if (Value.Text == ValueText())
                return;
            // A rejected value puts back the current text and skips the refresh, leaving the model
            // untouched.
            if (!ApplyTypedValue(Value.Text))
            {
                Value.Text = ValueText();
                return;
            }
            RefreshAll();
        }

        /// <summary>
        /// Enter commits the same way focus loss does, then drops focus from the field.
        /// </summary>
        internal void OnSubmitted(string submitted)
        {
            CommitTyped();
            Value.ReleaseFocus();
        }

        /// <summary>
        /// The step action changes the model first, then every dependant refreshes, including the
        /// field's own text if it is listed.
        /// </summary>
        internal void OnDecrease()
        {
            UiAudio.Instance?.PlayClick();
            Decrease();
            RefreshAll();
        }

        internal void OnIncrease()
        {
            UiAudio.Instance?.PlayClick();
            Increase();
            RefreshAll();
        }
    }

    /// <summary>A typed engine cover size applied to the selected parts that carry their own size.</summary>
    private sealed class CoverSizeEdit
    {
        public LineEdit Edit;
        public string ShownText;
        public HashSet<string> BoundIds;
        public BuilderController Owner;
        public Func<double?, double?> Clean;
        public Func<GridPart, double?> Stored;
        public Func<GridPart, double, GridPart> With;

        internal void Commit()
        {
            // The edit only applies to the selection it was built for; if the selected ids
            // changed, the typed text is ignored so other parts are not resized.
            if (Edit.Text == ShownText || !BoundIds.SetEquals(Owner._selectedInstanceIds))
                return;
            // Clean receives the parsed number, or null, and returns null for anything it rejects;
            // the old text comes back with a toast.
            if (Clean(ParseInvariant(Edit.Text)) is not { } value)
            {
                Edit.Text = ShownText;
                Owner.ShowBuilderToast(
                    Loc.T("Enter a number. Restored the previous value."), null, null, null, true);
                return;
            }
            // The field and ShownText take the cleaned value's text, so a later commit of the same
            // text is a no-op.
            Edit.Text = ShownText = CoverSizeText(value);
            // Parts without their own cover size, or that already hold this value, map to null;
            // the others get a copy carrying the new size.
            Owner.UpdateSelectedParts(part =>
                !HasOwnCoverSize(part) || Stored(part) == value
                    ? null
                    : With(part, value));
        }

        internal void OnSubmitted(string submitted)
        {
            Commit();
            Edit.ReleaseFocus();
        }
    }

    /// <summary>Switches a part between the fitted engine cover and its own stored size.</summary>
    private sealed class CoverSizeMode
    {
        public bool Custom;
        public GridBlueprint Blueprint;

        /// <summary>
        /// Returns a changed copy of the part, or null when the part already matches the requested
        /// mode.
        /// </summary>
        internal GridPart? Apply(GridPart part)
        {
            // Leaving custom mode clears both stored sleeve sizes, so the part falls back to the
            // fitted cover.
            if (!Custom)
            {
                if (!HasOwnCoverSize(part))
                    return null;
                return new GridPart(part)
                {
                    SleeveTopWidthMeters = null,
                    SleeveLengthMeters = null
                };
            }
            // Entering custom mode copies the currently fitted shape, cleaned, into the part;
            // parts that already have their own size, or whose fitted shape cannot be resolved,
            // are left alone.
            if (HasOwnCoverSize(part)
                || !EngineSleeveResolver.TryFittedShape(Blueprint, part.InstanceId, out var fitted))
                return null;
            return new GridPart(part)
            {
                SleeveTopWidthMeters = SleeveShape.CleanTopWidth(fitted.TopWidthMeters),
                SleeveLengthMeters = SleeveShape.CleanLength(fitted.LengthMeters)
            };
        }
    }

    /// <summary>The shared rockets list of a world and the upload of this design to it.</summary>
    private sealed class SharedRocketsState
    {
        public Label Status;
        public bool Busy;
        public BuilderController Owner;
        public int UploadNo;
        public GameSession Session;
        public Button Share;
        public VBoxContainer Rows;
        public int ShownRevision;
        public LineEdit Search;
        public UiModal Modal;
        public bool WasJoined;

        internal void SetStatus(string text, bool error)
        {
            if (!GodotObject.IsInstanceValid(Status))
                return;
            Status.Text = text;
            UiThemeBinding.AddUiColorOverride(Status, "font_color",
                error ? AppTheme.Warning : AppTheme.Accent);
            Status.Visible = text.Length > 0;
        }

        internal void ShareRocket(string? id)
        {
            // One upload at a time: presses while Busy do nothing.
            if (Busy)
                return;
            // A null code aborts before Busy is set, so nothing needs undoing.
            string? code = Owner.SharedRocketCode();
            if (code is null)
                return;
            Busy = true;
            // Each upload takes a new number, and the answer and the timeout both act only if it
            // is still current. A timeout on upload 3 moves UploadNo to 4, so a late answer from
            // upload 3 returns without touching the status.
            int mine = ++UploadNo;
            SetStatus(id is null ? Loc.T("Sharing…") : Loc.T("Updating…"), false);
            Session.ShareRocket(id, Owner._blueprint.Name, code, (stored, error) =>
            {
                if (mine != UploadNo)
                    return;
                Busy = false;
                if (error is not null)
                {
                    SetStatus(Loc.T(error), true);
                    return;
                }
                SetStatus(id is null
                    ? Loc.F("Shared “{0}” with this world.", Owner._blueprint.Name)
                    : Loc.F("Updated “{0}”.", Owner._blueprint.Name), false);
            });
            AfterSharedRocketWait(Share, () =>
            {
                // The timeout fires only if this upload is still current and unanswered; bumping
                // UploadNo discards any later answer.
                if (mine != UploadNo || !Busy)
                    return;
                UploadNo++;
                Busy = false;
                SetStatus(Loc.T(SharedRocketNoAnswer), true);
            });
        }

        internal void OnShareClicked()
        {
            UiAudio.Instance?.PlayClick();
            ShareRocket(null);
        }

        internal void Rebuild()
        {
            ClearChildren(Rows);
            // The revision shown is recorded first, so OnProcess rebuilds only when the session
            // reports a newer list.
            ShownRevision = Session.SharedRocketsRevision;
            // A client with no list yet and revision 0 is still waiting for the host, so the share
            // button is left as it is.
            if (Session.Client is not null && !Session.SharedRocketsAvailable && ShownRevision == 0)
            {
                Rows.AddChild(UiKit.BodyLabel(Loc.T("Asking the host…"), 11, AppTheme.TextDim));
                return;
            }
            // A host without shared rockets disables sharing instead of offering an upload that
            // cannot be stored.
            if (!Session.SharedRocketsAvailable)
            {
                Share.Disabled = true;
                Rows.AddChild(UiKit.BodyLabel(
                    Loc.T("This host does not keep shared rockets."), 11, AppTheme.TextSecondary));
                return;
            }
            Share.Disabled = false;
            string query = Search.Text.Trim();
            int shown = 0;
            foreach (SessionHost.SharedRocket rocket in Session.SharedRockets)
            {
                // The trimmed query matches the rocket name or its owner name, ignoring case; an
                // empty query shows every rocket.
                if (query.Length > 0
                    && !rocket.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !rocket.OwnerName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    continue;
                shown++;
                Rows.AddChild(Owner.SharedRocketRow(Session, rocket, Modal, ShareRocket, SetStatus));
            }
            // An empty result explains itself differently for a filtered search and for a world
            // with no shared rockets.
            if (shown == 0)
                Rows.AddChild(UiKit.BodyLabel(query.Length > 0
                    ? Loc.F("No shared rocket matches “{0}”.", query)
                    : Loc.T("Nobody has shared a rocket yet. Share yours with the button above."),
                    11, AppTheme.TextSecondary));
        }

        internal void OnSearchChanged(string text) => Rebuild();

        internal void OnProcess(double delta)
        {
            var client = Session.Client;
            // A host, with no client, counts as joined, so the list is requested on the first
            // frame, when WasJoined is still false.
            bool joined = client is null || client.State == SessionClient.Phase.Joined;
            // Rejoining after a drop requests the list again, because the edge from not joined to
            // joined triggers the refresh.
            if (joined && !WasJoined)
                Session.RefreshSharedRockets();
            WasJoined = joined;
            if (Session.SharedRocketsRevision != ShownRevision)
                Rebuild();
        }
    }

    /// <summary>Hooks of the SAS calibration dialog.</summary>
    private sealed class SasCalibrationHooks
    {
        public SasCalibrationPanel Panel;
        public BuilderController Owner;
        public UiModal Modal;

        internal void CommitEdit()
        {
            // The panel's pending edit is committed before the gesture ends, so it is recorded
            // inside that gesture's history step.
            Panel.CommitPendingEdit();
            Owner._stageEditHistory.EndGesture();
        }

        internal void OnClosed()
        {
            // Only the dialog still registered on the owner clears the references, so closing an
            // older dialog cannot drop a newer one.
            if (!ReferenceEquals(Owner._sasCalibrationDialog, Modal))
                return;
            Owner._sasCalibrationDialog = null;
            Owner._sasCalibrationPanel = null;
        }
    }

    /// <summary>The text decal editor: its field, live preview and fonts.</summary>
    private sealed partial class TextDecalEditor
    {
        public LineEdit Edit;
        public Label PreviewLabel;
        public bool VerticalOn;
        public uint TextArgb;
        public bool OutlineOn;
        public int PreviewSize;
        public Button? PlaceButton;
        public FontVariation? EditFont;
        public FontVariation? PreviewFont;
        public string TextFont;
        public bool TextBold;
        public bool TextItalic;
        public double TextLetterSpacing;
        public UiDisclosure FontChoices;
        public Container StyleRow;
        public UiModal Modal;
        public ColorSwatchButton Swatch;
        public Button OutlineCheck;
        public Button VerticalCheck;
        public GarleZa.Core.Rocket.Decal.Decal? Existing;
        public BuilderController Owner;

        internal void RefreshPreview()
        {
            string text = Edit.Text.Trim();
            // Blank or whitespace-only text shows an empty preview; vertical mode shows the text
            // after VerticalizeText.
            PreviewLabel.Text = text.Length == 0 ? "" : VerticalOn ? VerticalizeText(text) : text;
            UiThemeBinding.AddUiColorOverride(PreviewLabel, "font_color",
                DecalDraw.ColorFromArgb(TextArgb));
            // With outline on, the outline width scales with the preview size; with outline off it
            // is 0.
            PreviewLabel.AddThemeConstantOverride("outline_size",
                OutlineOn ? Mathf.RoundToInt(PreviewSize * ReferenceImageOpacityStep) : 0);
            UiThemeBinding.AddUiColorOverride(PreviewLabel, "font_outline_color",
                DecalAuthoring.TextOutlineColor);
            // Vertical text uses a fixed themed size instead of PreviewSize.
            PreviewLabel.AddThemeFontSizeOverride("font_size",
                VerticalOn ? AppTheme.FontSize(14) : PreviewSize);
            // Placing stays disabled while the trimmed text is empty.
            if (PlaceButton is not null)
                PlaceButton.Disabled = text.Length == 0;
        }

        internal void RebuildFonts()
        {
            var oldEditFont = EditFont;
            var oldPreviewFont = PreviewFont;
            // New fonts are built and assigned before the old ones are disposed, so neither
            // control ever holds a disposed font.
            EditFont = DecalAuthoring.CreateTextFont(TextFont, TextBold, TextItalic,
                TextLetterSpacing, Edit.GetThemeFontSize("font_size"), null);
            Edit.AddThemeFontOverride("font", EditFont);
            PreviewFont = DecalAuthoring.CreateTextFont(TextFont, TextBold, TextItalic,
                TextLetterSpacing, PreviewSize, null);
            PreviewLabel.AddThemeFontOverride("font", PreviewFont);
            oldEditFont?.Dispose();
            oldPreviewFont?.Dispose();
            RefreshPreview();
        }

        /// <summary>
        /// Disposes both current fonts; after this the controls must not render with them again.
        /// </summary>
        internal void DisposeFonts()
        {
            EditFont?.Dispose();
            PreviewFont?.Dispose();
        }

        internal void OnTextChanged(string text) => RefreshPreview();
    }
}
