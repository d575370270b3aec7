/*
 * Drives the builder editor's actions: the preset list, loading or merging blueprints, the in-game
 * chat overlay, and the colony launch-site banner. A blueprint reaching the editor, whether
 * adopted whole or merged in, is first unbaked, then missing parts are repaired, then winch cables
 * are refreshed, then tapers are unlocked. It then replaces the shared _blueprint and resets or
 * advances the part and decal counters, the selection and the undo history. Parts the world lacks
 * collect into one modal notice that stays until closed. The colony banner reads a launch quote
 * that is cached per blueprint instance and recomputed when _blueprint is replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    // ---- Presets ----

    /// Every preset as a row: tap to load it, otherwise the same three-dots flyout a
    /// blueprint row opens.
    void AppendPresetsSection(VBoxContainer list, UiModal modal, BlueprintThumbnailQueue thumbnails,
                              string filter = "")
    {
        // Counts rows that pass the filter; zero adds the "no match" label after the loop.
        int shown = 0;
        foreach (PresetBlueprints.Preset preset in PresetBlueprints.Catalog)
        {
            // An empty filter passes every preset; otherwise the untranslated name or description
            // must contain it, ignoring case.
            if (filter.Length > 0
                && !preset.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !preset.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;
            shown++;
            // The row tap, thumbnail, price and flyout lambdas below all close over this copy.
            PresetBlueprints.Preset captured = preset;
            PanelContainer row = UiKit.RowCard(() =>
            {
                // The preset is decoded only when tapped, not while the list is built; a null
                // decode flashes the failure and leaves the modal open.
                var picked = PresetBlueprints.TryDecode(captured);
                if (picked == null)
                {
                    FlashIssues(Loc.F("preset failed: {0}", Loc.T(captured.Name)));
                    return;
                }
                // Program is an optional factory fed the decoded blueprint; with none, the adopted
                // build gets a null flight program.
                AdoptBlueprint(picked, captured.Program?.Invoke(picked));
                modal.Close();
            });
            row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, PaletteCategoryKeyBaseWidth));
            row.TooltipText = Loc.T(preset.Description);
            var presetLayout = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            presetLayout.AddThemeConstantOverride("separation",
                                                  Mathf.RoundToInt(AppTheme.S(12f)));
            row.AddChild(presetLayout);
            // The same front-on silhouette blueprints get, so the two sections read alike.
            Control presetThumb = BlueprintThumbnailQueue.Plate(out TextureRect presetImage);
            // The plate starts empty; the thumbnail queue fills presetImage later under the
            // "preset:" key, and its factory throws on a failed decode so the queue sees an error
            // rather than a null blueprint.
            presetLayout.AddChild(presetThumb);
            // Presets carry no file stamp.
            thumbnails.Add(row, presetImage, "preset:" + captured.Name, default,
                () => PresetBlueprints.TryDecode(captured)
                      ?? throw new InvalidDataException("preset does not decode"));
            var text = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            text.AddThemeConstantOverride("separation",
                                          Mathf.RoundToInt(AppTheme.S(2f)));
            Label title = UiKit.SansLabel(Loc.T(preset.Name), 14, AppTheme.TextPrimary);
            title.AddThemeFontOverride("font", AppTheme.SansMediumFont);
            title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            text.AddChild(title);
            Label summary = UiKit.SansLabel(Loc.T(preset.Description), 12, AppTheme.TextSecondary);
            summary.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            summary.AutowrapMode = TextServer.AutowrapMode.Off;
            text.AddChild(summary);
            // The cost pill only appears in embedded mode; it decodes the preset again under the
            // same "preset:" key the thumbnail uses.
            if (Embedded != null)
            {
                var row_price = new EvaCostPillRow();
                text.AddChild(row_price);
                row_price.Price("preset:" + captured.Name,
                    () => PresetBlueprints.TryDecode(captured));
            }
            presetLayout.AddChild(text);
            Button more = UiKit.PlainIconButton(LucideIcons.Ellipsis, null, 40f);
            // Stop makes the dots button take the press itself, so tapping it opens the flyout
            // instead of loading the preset through the row card.
            more.MouseFilter = Control.MouseFilterEnum.Stop;
            more.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            more.TooltipText = Loc.T("More actions");
            more.Pressed += () =>
            {
                // The preset flyout has one entry; unlike a row tap, it keeps the current build
                // and its history.
                var actions = new OverlayActionMenu(Loc.T(captured.Name), PaletteTabAreaHeightPortrait);
                actions.AddItem(Loc.T("ADD TO CURRENT BUILD"), () =>
                {
                    var picked = PresetBlueprints.TryDecode(captured);
                    if (picked == null)
                    {
                        FlashIssues(Loc.F("preset failed: {0}", Loc.T(captured.Name)));
                        return;
                    }
                    MergeBlueprintIntoCurrent(picked);
                    modal.Close();
                });
                // Anchored at the button's bottom-left corner so the menu drops just below it.
                actions.PopupAt(modal,
                    more.GlobalPosition + new Vector2(0, more.Size.Y));
            };
            presetLayout.AddChild(more);
            list.AddChild(row);
        }
        // Shown when the filter matched nothing, quoting the filter text back.
        if (shown == 0)
        {
            Label empty = UiKit.SansLabel(Loc.F("No preset matches “{0}”.", filter),
                                          11, AppTheme.TextSecondary);
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            list.AddChild(empty);
        }
    }

    /// Merge a blueprint into the live build without touching the file it came from
    /// or leaving the scene ("ADD TO CURRENT BUILD"). Part ids are renumbered by the
    /// merge so nothing collides, and the added parts end up all selected.
    void MergeBlueprintIntoCurrent(GridBlueprint incoming)
    {
        // Saved bakes are physics state, not a blueprint dialect.
        GridBlueprint merged = DecalBake.UnbakeToTopLevel(incoming);
        // The same repair the full adoption path uses; parts the world lacks are dropped and
        // reported in the left-out dialog.
        MissingPartRepair repair = BlueprintPartCheck.RepairMissingParts(merged);
        merged = repair.Blueprint;
        if (repair.RemovedPartCount > 0) ShowLeftOutParts(repair);
        merged = CompoundParts.RefreshWinchCables(merged);
        merged = TankTaperResolver.UnlockTapers(merged);
        // Repair can empty the incoming build; then nothing is merged and no undo entry is pushed.
        if (merged.Parts.Count == 0)
        {
            FlashIssues(Loc.T("nothing to add"));
            return;
        }
        // Drop into root space before merging.
        ActivateFrame(null);
        // The current counters are passed in so the appended ids continue past the live build's;
        // the result carries the next free numbers back.
        BlueprintMerge.Result added = BlueprintMerge.Append(_blueprint, merged, _instanceCounter,
                                                            _decalCounter);
        // Runs before _blueprint is swapped for the merged one, so one undo returns to the build
        // as it was before the merge.
        PushUndo();
        _blueprint = added.Blueprint;
        _instanceCounter = added.NextPartNumber;
        _decalCounter = added.NextDecalNumber;
        if (added.AddedStages.Count > 0)
        {
            // A fresh list is built rather than appending in place, so any other holder of the old
            // list reference does not see the change.
            _stageDrafts = new List<StageSpec>(_stageDrafts);
            _stageDrafts.AddRange(added.AddedStages);
            _stagingEditor?.Refresh(true);
        }
        // Selection is replaced, not extended: only the merged parts end up selected, and the
        // first added id becomes the primary selection.
        ClearSelection();
        foreach (string id in added.AddedPartIds)
        {
            _selectedInstanceIds.Add(id);
            _selectedInstanceId ??= id;
        }
        RefreshAll();
        _canvas.RequestFrameBlueprintInView();
        _canvas.QueueRedraw();
        // Loc.P picks the form by count: one added part reads "added 1 part: drag to place".
        FlashIssues(Loc.P((long)added.AddedPartIds.Count,
            "added {0} part: drag to place",
            "added {0} parts: drag to place"));
    }

    // ---- Blueprint actions ----

    void LoadBlueprint(string name)
    {
        try
        {
            var craft = _store.LoadCraft(name, true);
            // Adoption resets _rocketFolder to "", so the folder lookup must come after it.
            string avionicsNote =
                AdoptBlueprint(craft.Blueprint, craft.Program, craft.ProgramArmed, craft.UnreadableProgram);
            _rocketFolder = _store.FolderOf(name) ?? "";
            // Marked saved only after adoption, so the freshly loaded build does not count as
            // unsaved.
            MarkBlueprintSaved();
            if (_activeMissionId == "separate_launch_docking")
                _builderGuidanceLoadedBlueprintName = name;
            // A program warning joins the avionics note already flashed by AdoptBlueprint, giving
            // "note; warning", or stands alone when there is no note.
            if (craft.ProgramWarning != null)
                FlashIssues(avionicsNote != null
                    ? avionicsNote + "; " + Loc.T(craft.ProgramWarning)
                    : Loc.T(craft.ProgramWarning));
        }
        catch (Exception ex)
        {
            // Any failure while loading or adopting is printed to the Godot error log and flashed;
            // nothing is rethrown to the caller.
            GD.PrintErr("Load failed: " + ex.Message);
            FlashIssues(Loc.F("load failed: {0}", ex.Message));
        }
    }

    /// Install a decoded blueprint as the editor's current one.
    ///
    /// Parts this build no longer has are repaired first ([RepairMissingParts]). Returns
    /// the note naming the parts reset to a default version, or null.
    string AdoptBlueprint(GridBlueprint blueprint, FlightProgram program = null,
                          bool programArmed = true,
                          PreservedFlightProgram unreadableProgram = null)
    {
        // Outside the embedded-existing path, MergeEmbeddedImport may take the import itself;
        // editor state is then left untouched and no note is returned.
        if (!_adoptingEmbeddedExisting && MergeEmbeddedImport(blueprint)) return null;
        if (!_adoptingEmbeddedExisting) Embedded?.BeforeDraftImported?.Invoke();
        _rocketFolder = "";
        StopHistoryButtonRepeat();
        // Undo and redo history belong to the previous build, so both stacks and the coalescing
        // flags are reset.
        _undoStack.Clear();
        _redoStack.Clear();
        _undoCoalescing = false;
        _undoCoalescedPushed = false;
        _flightProgram = program;
        _flightProgramArmed = programArmed;
        // The preserved unreadable program is kept only when no readable program came with the
        // blueprint.
        _unreadableProgram = program == null ? unreadableProgram : null;
        _activeFrameId = null;
        // Unbaking comes first so the repair below checks the plain top-level parts.
        _blueprint = DecalBake.UnbakeToTopLevel(blueprint);
        // RepairMissingParts reads and rewrites _blueprint, so it must follow the assignment above
        // and precede the cable and taper passes.
        string avionicsNote = RepairMissingParts();
        _blueprint = CompoundParts.RefreshWinchCables(_blueprint);
        // Tapers are unlocked only for fresh imports; re-adopting an embedded existing draft keeps
        // them as they were.
        if (!_adoptingEmbeddedExisting) _blueprint = TankTaperResolver.UnlockTapers(_blueprint);
        // Reference image and SAS calibration are read from the blueprint as passed in, not from
        // the unbaked and repaired copy.
        RestoreReferenceImage(blueprint.ReferenceImage);
        SeedStageDrafts(blueprint.SasCalibration);
        _nameEdit.Text = _blueprint.Name;
        SyncNameDisplay();
        _paint?.Clear();
        _editingDrawTemplate = null;
        ClearSelection();
        _layerVisibility.Reset();
        // Recomputed from the adopted ids so parts and decals added later get numbers past the
        // highest ones present.
        RefreshInstanceCounters();
        if (!_adoptingEmbeddedExisting) Embedded?.DraftImported?.Invoke(_blueprint);
        RefreshAll();
        // In the external world view every adopted part starts selected.
        if (ExternalWorldView && !_adoptingEmbeddedExisting)
            SelectMany(_blueprint.Parts.Select(part => part.InstanceId));
        _canvas.RequestFrameBlueprintInView();
        _canvas.QueueRedraw();
        // The note is both flashed here and returned, so LoadBlueprint can flash it again joined
        // with a program warning.
        if (avionicsNote != null) FlashIssues(avionicsNote);
        return avionicsNote;
    }

    /// Check every part in the blueprint against this build's registry, resetting the
    /// ones that no longer exist to a default version or leaving them out.
    ///
    /// Returns the note naming the parts reset to a default version, or null when there
    /// are none. Left-out parts are reported separately through [ShowLeftOutParts].
    string RepairMissingParts()
    {
        // Returns the repaired copy and counts; _blueprint is replaced only when the repair
        // reports a change.
        MissingPartRepair repair = BlueprintPartCheck.RepairMissingParts(_blueprint);
        if (!repair.Changed) return null;
        _blueprint = repair.Blueprint;
        SavedRocketReplaceGuard.Prefetch();
        // Left-out ids can no longer be selected, so prune them from the selection.
        if (repair.RemovedPartCount > 0)
        {
            // Ids of the parts that survived the repair, used to drop removed ids from both the
            // multi-selection and the primary selection.
            var live = new HashSet<string>(_blueprint.Parts.Count);
            foreach (GridPart part in _blueprint.Parts) live.Add(part.InstanceId);
            _selectedInstanceIds.RemoveWhere(id => !live.Contains(id));
            if (_selectedInstanceId != null && !live.Contains(_selectedInstanceId))
                _selectedInstanceId = null;
            ShowLeftOutParts(repair);
        }
        // Only defaulted parts produce a note, naming up to three of them; with 5 defaulted the
        // plural form is used.
        if (repair.DefaultedPartCount <= 0) return null;
        return Loc.P((long)repair.DefaultedPartCount,
            "{0} part reset to the default version: {1}",
            "{0} parts reset to the default version: {1}",
            ShortList(repair.Defaulted, 3));
    }

    /// Strip any part this world doesn't have.
    ///
    /// No-op unless something is missing, so changing mods never touches a legal rocket.
    void LeaveOutUnavailableParts()
    {
        // Cheap check first, so a blueprint whose parts all resolve is not rebuilt at all.
        if (BlueprintPartCheck.AllPartsResolve(_blueprint)) return;
        string note = RepairMissingParts();
        if (note != null) FlashIssues(note);
        // Parts may have been removed, so the id counters are recomputed from what remains.
        RefreshInstanceCounters();
        _canvas.QueueRedraw();
    }

    /// Name the parts that were left out of the editor, in one dialog.
    ///
    /// A modal notice, not a timed one, so the player finds out the rocket changed.
    void ShowLeftOutParts(MissingPartRepair repair)
    {
        // Names pile up without duplicates across calls until the dialog closes, so repeated
        // repairs extend one list.
        foreach (string name in repair.Removed)
            if (!_leftOutPartIds.Contains(name)) _leftOutPartIds.Add(name);
        // IsInstanceValid guards against a modal that Godot has already freed; a closing modal
        // counts as gone.
        if (_leftOutPartsModal != null && GodotObject.IsInstanceValid(_leftOutPartsModal)
            && !_leftOutPartsModal.IsClosing)
        {
            // Already open: the text grew, so refresh the label rather than stacking
            // a second dialog over the first.
            if (_leftOutPartsModal.Content.GetChildCount() > 0
                && _leftOutPartsModal.Content.GetChild(0) is Label shown)
                shown.Text = LeftOutPartsText();
            return;
        }
        // Opening is deferred, and the callback rechecks that the host is still in the tree and
        // that names remain, since either may change before it runs.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()
                || _leftOutPartIds.Count == 0) return;
            var notice = UiModal.Open(_host, Loc.T("PARTS LEFT OUT"), 480f);
            _leftOutPartsModal = notice;
            // Closing clears the names and the modal reference, so the next repair starts a fresh
            // list and a fresh dialog.
            notice.Closed += () =>
            {
                _leftOutPartIds.Clear();
                _leftOutPartsModal = null;
            };
            // This label must be the content's first child: the already-open path above finds it
            // with GetChild(0) to refresh the text.
            notice.Content.AddChild(UiKit.BodyLabel(LeftOutPartsText(), 14,
                                                     AppTheme.TextPrimary));
            notice.Content.AddChild(UiKit.BodyLabel(
                Loc.T("You can keep building and launch without them. The saved rocket still has them until you save over it."),
                12, AppTheme.TextSecondary));
            notice.AddAction(Loc.T("OK"), notice.Close);
        }).CallDeferred();
    }

    /// <summary>
    /// Names up to six left-out parts, in the singular or plural sentence chosen by their count.
    /// </summary>
    string LeftOutPartsText()
    {
        return Loc.P((long)_leftOutPartIds.Count,
            "This rocket used {0} part this world doesn't have, so it was left out: {1}.",
            "This rocket used {0} parts this world doesn't have, so they were left out: {1}.",
            ShortList(_leftOutPartIds, 6));
    }

    /// "1 part" or "3 parts" - the number and its noun, so no caller writes the "s".
    static string PartCount(int count) =>
        Loc.P((long)count, "{0} part", "{0} parts");

    /// <summary>
    /// Delegates to the mods' saved-rocket check so both places shorten lists the same way.
    /// </summary>
    static string ShortList(IReadOnlyList<string> items, int shown)
        => global::GarleZa.Mods.SavedRocketReplaceCheck.ShortList(items, shown);

    /// <summary>
    /// Each counter ends one past the highest numeric suffix: parts "p3" and "p12" give 13. Ids
    /// without the prefix or a number are skipped, and an empty build gives 0.
    /// </summary>
    void RefreshInstanceCounters()
    {
        _instanceCounter = 0;
        _decalCounter = 0;
        foreach (GridPart part in _blueprint.Parts)
        {
            if (part.InstanceId.StartsWith("p") &&
                int.TryParse(part.InstanceId.Substring(1), out int n) && n >= _instanceCounter)
                _instanceCounter = n + 1;
        }
        foreach (GarleZa.Core.Rocket.Decal.Decal decal in _blueprint.Decals)
        {
            if (decal.InstanceId.StartsWith("d") &&
                int.TryParse(decal.InstanceId.Substring(1), out int n) && n >= _decalCounter)
                _decalCounter = n + 1;
        }
    }

    // ---- Chat ----

    /// Open, close and repoint the overlay to track the live connection.
    ///
    /// Called every Refresh(), because the session arrives asynchronously: the builder
    /// stands up before there is any session to watch.
    void SyncChat()
    {
        // Only a networked session counts; a local session is treated as no session.
        GameSession live = FrontendHost.Session is { IsNetworked: true } networked ? networked : null;
        // Nothing to do when the overlay exists and still points at the current session. With no
        // overlay and no session, this falls through, records null and returns below.
        if (_chatOverlay != null && live == _chatSession) return;
        _chatSession = live;
        if (_chatOverlay == null)
        {
            if (live == null) return;
            // The overlay is created once, on the first live session, and then kept; later changes
            // only repoint or close it.
            _chatOverlay = new ChatOverlay { FitToParent = true,
                UnreadChanged = count => ChatOverlay.ShowUnread(_chatBadge, count) };
            _canvasHost.AddChild(_chatOverlay);
        }
        // When the session ends the overlay is closed but kept, with its session set to null.
        if (live == null) _chatOverlay.Close();
        _chatOverlay.Session = live;
        // Visibility and the top bar overflow are touched only when the button's state actually
        // changes.
        if (_chatButton.Visible != (live != null))
        {
            _chatButton.Visible = live != null;
            RefreshTopBarOverflow();
        }
    }

    bool TryOpenChat(InputEvent @event)
    {
        // Only a fresh key press, not an echo or a Ctrl, Meta or Alt chord, that matches the chat
        // action opens chat, and only while a session and overlay exist.
        if (_chatSession == null || _chatOverlay == null || @event is not InputEventKey key
            || !key.Pressed || key.Echo || key.CtrlPressed || key.MetaPressed
            || key.AltPressed || !@event.IsActionPressed(ChatOpenAction))
            return false;
        // Marked handled so the same key press reaches no other input handler.
        GetViewport().SetInputAsHandled();
        _chatOverlay.Open();
        return true;
    }

    // ---- Colony launch site ----

    void BindColonyBanner()
    {
        // Bound by node path, so the scene must contain "ColonyBanner" with "Column/Flow" beneath
        // it.
        _colonyBanner = _canvasColumn.GetNode<PanelContainer>("ColonyBanner");
        _colonyFlow = _colonyBanner.GetNode<HFlowContainer>("Column/Flow");
    }

    void AdoptColonyLaunch(ColonyLaunchContext context)
    {
        // The context is kept only when its pad lies on the current spawn body and matches the
        // spawn structure; otherwise colony launch is cleared.
        _colonyLaunch = context != null
                        && context.Pad.BodyId == _spawnBodyId
                        && context.Pad.Encode() == _spawnStructureId
            ? context
            : null;
    }

    /// True when the launch site is the colony pad: not an orbit spawn or a star jump.
    bool AtColonyPad => _colonyLaunch is { } colony
                        && _spawnOrbit == null && _starTeleport == null
                        && (_storyMode ? _careerLaunchStructureId : _spawnStructureId)
                        == colony.Pad.Encode();

    /// <summary>
    /// The quote is cached by reference to the blueprint object, so any change that assigns a new
    /// _blueprint causes a requote. Callers check AtColonyPad first, which guarantees _colonyLaunch
    /// is set.
    /// </summary>
    ColonyLaunchQuote ColonyQuote()
    {
        if (!ReferenceEquals(_colonyQuoteBlueprint, _blueprint))
        {
            _colonyQuote = _colonyLaunch.Quote(_blueprint);
            _colonyQuoteBlueprint = _blueprint;
        }
        return _colonyQuote;
    }

    /// The launch-site cost refusal, in the same shape the target band uses.
    ///
    /// An affordable or still-empty build has no refusal - the banner shows the usage
    /// and the Launch button alone.
    Issue? ColonyIssue()
    {
        // Off the colony pad, or with no parts yet, there is nothing to refuse.
        if (!AtColonyPad || _blueprint.Parts.Count == 0) return null;
        ColonyLaunchRefusal refusal = ColonyQuote().Refusal;
        return refusal == ColonyLaunchRefusal.None
            ? null
            : new Issue { Text = _colonyLaunch.RefusalText(_blueprint, refusal), IsError = true,
                          BlocksLaunch = true };
    }

    /// Put the rocket on the colony pad.
    void SwitchToColonyPad()
    {
        // Clearing the star teleport and the orbit and pointing the spawn at the pad is what lets
        // AtColonyPad hold afterwards.
        ColonyLaunchContext colony = _colonyLaunch;
        if (colony == null) return;
        _starTeleport = null;
        _spawnBodyId = colony.Pad.BodyId;
        _spawnStructureId = colony.Pad.Encode();
        _spawnOrbit = null;
        OnLaunchSiteChanged();
    }

    void RefreshColonyBanner()
    {
        // Embedded mode has its own banner and never uses the colony one.
        if (Embedded != null)
        {
            RefreshEmbeddedBanner();
            return;
        }
        if (_colonyBanner == null) return;
        bool atPad = AtColonyPad;
        // The funding banner needs a program with funding rules and no training request, and it
        // only shows off the colony pad.
        bool funded = !atPad && _trainingRequest == null && _progression.Program is { Rules.Funding: true };
        bool show = atPad || funded;
        if (_colonyBanner.Visible != show) _colonyBanner.Visible = show;
        if (!show) return;
        // Built lazily, the first time the banner shows.
        if (_colonyNote == null) BuildColonyBanner();
        _colonyFlow.Visible = atPad;
        RefreshFundingBanner(funded);
        if (!atPad)
        {
            _colonyRefusal.Visible = false;
            return;
        }
        ColonyLaunchContext context = _colonyLaunch;
        ColonyLaunchQuote cost = ColonyQuote();
        // Maps a resource refusal to its row so that row turns red; a housing refusal maps to none
        // and colours the crew row instead.
        ResourceKind? refused = cost.Refusal switch
        {
            ColonyLaunchRefusal.NotEnoughMetal => ResourceKind.Metal,
            ColonyLaunchRefusal.NotEnoughRare => ResourceKind.Rare,
            ColonyLaunchRefusal.NotEnoughExotic => ResourceKind.Exotic,
            ColonyLaunchRefusal.NotEnoughFuel => ResourceKind.Fuel,
            _ => null,
        };
        _colonySite.Value = context.BodyName;
        foreach (ResourceKind kind in ResourceKinds.All)
        {
            BuilderStatReadout row = _colonyCosts[kind];
            // The metal row always shows, even at zero. The other resources show only when they
            // cost something.
            bool visible = kind == ResourceKind.Metal || cost.Cost[kind] > 0;
            // Visibility, text and colour are assigned only when they differ, here and below.
            if (row.Visible != visible) row.Visible = visible;
            if (!visible) continue;
            row.Value = BodyResourceSummary.FormatTonnes(cost.Cost[kind]);
            // The unit line names the budget, or the stock when resources are limited, plus any
            // bins.
            row.Unit = CostUnit(context.Budget[kind], context.Transported[kind],
                                context.ResourceLimits);
            row.ValueColor = refused == kind ? AppTheme.Danger : (UiColor?)null;
        }
        BuilderStatReadout crewRow = _colonyCrew;
        // Crew shows when the build needs crew or the colony has seats: 3 crew with 4 seats reads
        // "3 / 4", and with unlimited housing just "3".
        bool showCrew = cost.Crew > 0 || context.HousingSeats > 0;
        if (crewRow.Visible != showCrew) crewRow.Visible = showCrew;
        crewRow.Value = !context.HousingUnlimited
            ? cost.Crew.ToString(CultureInfo.CurrentCulture) + " / " + context.HousingSeats.ToString(CultureInfo.CurrentCulture)
            : cost.Crew.ToString(CultureInfo.CurrentCulture);
        crewRow.ValueColor = cost.Refusal == ColonyLaunchRefusal.NotEnoughHousing
            ? AppTheme.Danger : (UiColor?)null;
        // With resource limits, a fixed sentence explains that stored supplies are consumed;
        // otherwise the note describes bins for this budget.
        string note = context.ResourceLimits
            ? Loc.T("Launch consumes stored supplies and nearby bins. Loaded bins and packed supplies are included in the cost.")
            : ColonyLaunch.BinsNote(context.Budget);
        if (_colonyNote.Text != note) _colonyNote.Text = note;
        // An empty text means no refusal and hides the label below.
        string text = cost.Refusal == ColonyLaunchRefusal.None
            ? ""
            : context.RefusalText(_blueprint, cost.Refusal);
        if (_colonyRefusal.Text != text) _colonyRefusal.Text = text;
        bool show_refusal = text.Length > 0;
        if (_colonyRefusal.Visible != show_refusal) _colonyRefusal.Visible = show_refusal;
    }

    /// "t of budget 4.2" - what the slot holds, and where it came from if it is bins.
    static string CostUnit(double budgetKg, double binsKg, bool limited)
    {
        // An infinite budget skips both the source text and any bins part.
        if (double.IsPositiveInfinity(budgetKg)) return Loc.T("t (no limit)");
        string source = limited
            ? Loc.F("t from stock {0} t", BodyResourceSummary.FormatTonnes(budgetKg))
            : Loc.F("t of budget {0} t", BodyResourceSummary.FormatTonnes(budgetKg));
        // Bins are named only above half a kilogram, so negligible amounts add nothing to the
        // unit.
        return binsKg > 0.5
            ? Loc.F("{0} + bins {1} t", source, BodyResourceSummary.FormatTonnes(binsKg))
            : source;
    }

    /// <summary>
    /// Readouts are added in flow order: site, then each resource in ResourceKinds.All order, then
    /// crew, then the note; the refusal label sits in the column beneath the flow.
    /// </summary>
    void BuildColonyBanner()
    {
        // Dock styling with square edges.
        EditorTopBarChrome.StyleDock(_colonyBanner, EditorTopBarChrome.DockEdge.Bottom,
            marginY: 6);
        int gap = Mathf.RoundToInt(AppTheme.S(12f));
        _colonyFlow.AddThemeConstantOverride("h_separation", gap);
        _colonyFlow.AddThemeConstantOverride("v_separation",
                                             Mathf.RoundToInt(AppTheme.S(4f)));

        var column = _colonyFlow.GetParent<VBoxContainer>();
        column.AddThemeConstantOverride("separation",
                                        Mathf.RoundToInt(AppTheme.S(4f)));
        _colonySite = Readout(Loc.T("COLONY"), leadingRule: false);
        foreach (ResourceKind kind in ResourceKinds.All)
            _colonyCosts[kind] = Readout(ResourceKinds.Tag(kind), leadingRule: true);
        _colonyCrew = Readout(Loc.T("CREW"), leadingRule: true);
        _colonyNote = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        _colonyNote.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        _colonyNote.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _colonyNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A minimum width keeps the wrapping note from shrinking to a sliver in the flow.
        _colonyNote.CustomMinimumSize = new Vector2(AppTheme.S(ColonyNoteMinWidth), 0);
        _colonyFlow.AddChild(_colonyNote);

        _colonyRefusal = UiKit.BodyLabel("", 11, AppTheme.Danger);
        _colonyRefusal.Visible = false;
        column.AddChild(_colonyRefusal);
    }

    /// One readout on the single info row.
    BuilderStatReadout Readout(string caption, bool leadingRule)
    {
        // The value font drops from 13 to 12 on mobile; captions stay at 11.
        var readout = new BuilderStatReadout
        {
            Caption = caption, LeadingRule = leadingRule,
            ValueFont = AppTheme.IsMobile ? 12 : 13,
            CaptionFont = 11,
            SizeFlagsVertical = Control.SizeFlags.Fill,
        };
        _colonyFlow.AddChild(readout);
        return readout;
    }

    static bool DisconnectApplies(PartDef def)
    {
        // Every part category except Separator.
        return def.Category != PartCategory.Separator;
    }

    // Attach direction under a left/right mirror: the two horizontal directions swap
    // (see MirroredGridOffset).
    static int MirroredGridDir(int dir)
    {
        // Directions 1 and 3 swap, so 3 becomes 1; any other direction, such as 0 or 2, is
        // returned unchanged.
        return dir == 3 ? 1 : dir == 1 ? 3 : dir;
    }

}
