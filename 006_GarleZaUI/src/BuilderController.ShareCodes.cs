using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Persistence;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

/// <summary>
/// BuilderController — blueprint signatures, share-code copy/import, the import prompt
/// and the load dialog's share section.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>
    /// Hash that stands for the saved state of the design, the reference image and the open
    /// program. It reads _flightProgram, _flightProgramArmed and _unreadableProgram from the
    /// controller, so equal blueprints with different programs give different signatures.
    /// </summary>
    private string BlueprintSignature(Core.Rocket.Blueprint.GridBlueprint bp)
    {
        try
        {
            var before = bp.With(
                name: null, parts: null, dockBonds: null, decals: null, stages: null, referenceImage: null,
                frames: null, spares: null);
            using var h = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            h.AppendData(System.Text.Encoding.UTF8.GetBytes(
                global::GarleZa.Persistence.BlueprintCodec.Encode(before)));
            var reference = bp.ReferenceImage;
            if (reference != null)
            {
                h.AppendData(reference.PngBytes);
                // Invariant culture and the "R" round-trip format keep the text identical across
                // locales, and any change to scale, offset, opacity or rotation changes the hash.
                var meta = string.Join("|",
                    reference.Scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    reference.OffsetXCells.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    reference.OffsetYCells.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    reference.Opacity.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    reference.AboveRocket ? "above" : "behind",
                    reference.RotationDeg.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                h.AppendData(System.Text.Encoding.UTF8.GetBytes(meta));
            }
            // Embedded program joins the signature: arming / breakpoints / programs are saved edits.
            if (_flightProgram is not null)
            {
                h.AppendData(System.Text.Encoding.UTF8.GetBytes(
                    Persistence.FlightProgramCodec.Encode(_flightProgram)));
                // The armed flag is hashed as one byte, so arming or disarming alone counts as an
                // unsaved edit.
                h.AppendData(new[] { (byte)(_flightProgramArmed ? 1 : 0) });
            }
            else if (_unreadableProgram is not null)
            {
                // Preserved program bytes join the signature so a future-build save
                // doesn't false-positive the title "modified" indicator.
                h.AppendData(System.Text.Encoding.UTF8.GetBytes(_unreadableProgram.ProgramJson));
            }
            // Uppercase hex of the 32-byte SHA-256 digest, so 64 characters.
            return Convert.ToHexString(h.GetHashAndReset());
        }
        catch
        {
            // Defensive fallback must avoid the very round-trip that failed.
            return bp.Parts.Count + ":" + bp.Decals.Count;
        }
    }

    /// <summary>
    /// A design with no parts and no decals never reports unsaved changes, whatever the signature
    /// says.
    /// </summary>
    private bool HasUnsavedChanges() =>
        (_blueprint.Parts.Count > 0 || _blueprint.Decals.Count > 0) &&
        BlueprintSignature(BakedBlueprint(true)) != _savedSignature;

    private void CopyShareCode()
    {
        // Only parts are checked here, so a design with decals but no parts cannot be copied.
        if (_blueprint.Parts.Count == 0)
        {
            FlashIssues(Loc.T("nothing to copy"));
            return;
        }
        // Runs before the blueprint is baked below so pending strokes are part of the copied code.
        CommitPendingDrawStrokes();
        // Preserved (future-build) program is unplayable here but must still copy
        // through exactly — the codec below has no Program and would copy the rocket
        // unprogrammed.
        if (_flightProgram is null && _unreadableProgram is not null)
        {
            FlashIssues(Loc.T("copy failed: this rocket's program can't be read by this version. Remove the automation to share the rocket"));
            return;
        }
        // A program isn't transportable to another craft with its bindings
        // intact — refuse while any role would be unverifiable (deleted part,
        // or an input that now reads a different element).
        if (ProgramRoleProblem() is { } roleProblem)
        {
            FlashIssues(Loc.F("copy failed: automation role needs rebinding: {0}", roleProblem));
            return;
        }
        try
        {
            // Pins are stripped from the copied frames. The armed flag travels with the program.
            DisplayServer.ClipboardSet(Persistence.BlueprintShareCode.Encode(new Persistence.CraftBlueprint(
                Core.Rocket.Blueprint.PartFrames.WithoutPins(BakedBlueprint(false)), _flightProgram, null, _flightProgramArmed, null)));
            FlashIssues(Loc.T("rocket + program code copied"));
        }
        catch (Exception ex)
        {
            FlashIssues(Loc.F("copy failed: {0}", ex.Message));
        }
    }

    private void CopyProgramShareCode()
    {
        if (_flightProgram is null)
        {
            FlashIssues(Loc.T("this rocket has no program to copy"));
            return;
        }
        try
        {
            DisplayServer.ClipboardSet(Persistence.FlightProgramShareCode.Encode(_flightProgram));
            FlashIssues(Loc.T("program-only code copied"));
        }
        catch (Exception ex)
        {
            FlashIssues(Loc.F("copy failed: {0}", ex.Message));
        }
    }

    private bool ImportProgramShareCode()
    {
        var text = DisplayServer.ClipboardGet();
        // A whitespace-only clipboard is rejected before any decode is tried.
        if (string.IsNullOrWhiteSpace(text)) { FlashIssues(Loc.T("clipboard is empty")); return false; }
        try
        {
            var imported = Persistence.FlightProgramShareCode.Decode(text);
            // Decoding and porting happen before PushUndo, so a bad code throws before the program
            // or the undo history changes.
            var ported = Core.Scripting.FlightProgramRoleRebinder.PortToCraft(
                BakedBlueprint(true), imported.Program);
            // Undo is pushed before the fields change so one undo restores the previous program.
            PushUndo();
            _flightProgram = ported.Program;
            // An imported program always starts disarmed. Clearing the preserved unreadable
            // program lets the import replace it.
            _flightProgramArmed = false;
            _unreadableProgram = null;
            RefreshAll();
            // With zero unresolved roles the message names the program. Otherwise it gives the
            // count of roles left unbound.
            FlashIssues(ported.UnresolvedRoles == 0
                ? Loc.F("imported “{0}” paused; roles matched by part type", imported.Program.Name)
                : Loc.F("imported paused; {0} role(s) need compatible parts", ported.UnresolvedRoles));
            return true;
        }
        catch (Exception ex)
        {
            FlashIssues(Loc.F("program import failed: {0}", ex.Message));
            return false;
        }
    }

    private CraftBlueprint ImportShareCodeFromClipboard()
    {
        var text = DisplayServer.ClipboardGet();
        if (string.IsNullOrWhiteSpace(text)) { FlashIssues(Loc.T("clipboard is empty")); return null; }
        CraftBlueprint craft;
        try
        {
            // Unlimited byte budget — craft share-codes are small and saves are
            // local; avoid hard-capping a craft if any part ever grows large.
            craft = Persistence.BlueprintShareCode.DecodeCraft(text, long.MaxValue);
        }
        catch (Persistence.BlueprintShareCodeException ex) { FlashIssues(ex.Message); return null; }
        catch (Exception ex) { FlashIssues(Loc.F("import failed: {0}", ex.Message)); return null; }
        // Renaming happens before saving, so the save uses a name that is not already in the
        // store's list.
        var decoded = RenameImportedBlueprint(craft.Blueprint);
        var imported = craft with { Blueprint = decoded };
        try
        {
            // The design is saved before the missing-part check, so missing catalog parts never
            // block an import. They are only reported.
            _store.Save(imported);
            // Name the parts the catalog no longer has rather than silently
            // dropping them.
            var missing = Core.Rocket.Blueprint.BlueprintPartCheck.MissingPartIds(imported.Blueprint);
            if (missing.Count > 0)
            {
                // At most four ids are listed. For example, 7 missing parts show four ids plus "
                // +3 more".
                var shown = string.Join(", ", missing.Take(4));
                if (missing.Count > 4) shown += Loc.F(" +{0} more", missing.Count - 4);
                FlashIssues(Loc.F("imported \"{0}\" - missing parts: {1}", imported.Blueprint.Name, shown));
            }
            else
                FlashIssues(Loc.F("imported \"{0}\"", imported.Blueprint.Name));
            return imported;
        }
        catch (Exception ex) { FlashIssues(Loc.F("import save failed: {0}", ex.Message)); return null; }
    }

    // Role problems of an imported craft's program against its own blueprint;
    // null when there is no program or every role validates.
    private static string ProgramRoleProblemFor(CraftBlueprint craft)
    {
        if (craft.Program is null) return null;
        try
        {
            // Only ArgumentException is treated as a role problem. Any other exception propagates
            // to the caller.
            Core.Scripting.FlightProgramCraftValidator.Validate(craft.Blueprint, craft.Program);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    // Ready-to-fly programmed rockets are common; let the player decide whether to
    // replace the open design with one immediately instead of staring at an updated
    // TITLE tile and wondering why nothing changed.
    private void ShowImportedBlueprintPrompt(CraftBlueprint imported)
    {
        var modal = UiModal.Open(_host, Loc.T("BLUEPRINT IMPORTED"), 440f);
        modal.Content.AddChild(UiKit.BodyLabel(Loc.F("“{0}” was saved to your blueprints. Load it now?",
            imported.Blueprint.Name)));
        if (imported.Program is not null)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(
                "Includes a Sandbox automation program. It is paused until you review it and explicitly arm it before launch."),
                12, AppTheme.Warning));
            var roleProblem = ProgramRoleProblemFor(imported);
            if (roleProblem is not null)
                modal.Content.AddChild(UiKit.BodyLabel(Loc.F("Some of its part roles need review: {0}", roleProblem), 12, AppTheme.Warning));
        }
        else if (imported.ProgramWarning is not null)
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(imported.ProgramWarning), 12, AppTheme.Warning));
        var missing = Core.Rocket.Blueprint.BlueprintPartCheck.MissingPartIds(imported.Blueprint);
        if (missing.Count > 0)
            modal.Content.AddChild(UiKit.BodyLabel(Loc.P((long)missing.Count, "{0} part is not available in the current catalog and will be left out.", "{0} parts are not available in the current catalog and will be left out."), 12, AppTheme.Warning));
        // Closing only dismisses the prompt. The import is already saved either way.
        modal.AddAction(Loc.T("CLOSE"), () => { UiAudio.Instance?.PlayClack(); modal.Close(); });
        var load = modal.AddAction(Loc.T("LOAD NOW"), () =>
        {
            UiAudio.Instance?.PlayClick();
            // The design is loaded by its post-rename name, which is the name it was saved under.
            LoadBlueprint(imported.Blueprint.Name);
            modal.Close();
        }, primary: true);
        load.CustomMinimumSize = AppTheme.TouchMin(new Vector2(ExactMassFieldWidth, 44));
        load.AutowrapMode = TextServer.AutowrapMode.Off;
    }

    private Core.Rocket.Blueprint.GridBlueprint RenameImportedBlueprint(Core.Rocket.Blueprint.GridBlueprint decoded)
    {
        // Names are compared case-insensitively, so "Falcon" collides with "falcon".
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in _store.List()) used.Add(existing.Name);
        var name = decoded.Name;
        // If "Falcon" is taken, the name becomes "Falcon (imported)". If that is taken too, it
        // tries "Falcon (imported 2)", then 3, and so on. Numbering starts at 2.
        if (used.Contains(name))
        {
            name = decoded.Name + " (imported)";
            var n = 2;
            while (used.Contains(name)) name = $"{decoded.Name} (imported {n++})";
        }
        // An unchanged name returns the same instance. Otherwise only the name is replaced.
        return name == decoded.Name ? decoded
            : decoded.With(name: name, parts: null, dockBonds: null, decals: null, stages: null,
                referenceImage: null, frames: null,
                spares: null);
    }

    private static Label MakeSectionCaption(string text) =>
        // Quiet "SECTION ∙ INFO" caption — small secondary sans label
        UiKit.SansLabel(text, 11, AppTheme.TextSecondary);

    // Styles one of the dialog's full-width tappable rows — a LOAD/PRESET card
    // or an ISSUES line: a rounded hairline-bordered card that brightens on
    // hover. The call site supplies the semantic tint.
    private static Button StyleRowCard(Button btn, UiColor tint, int fontSize = 14)
    {
        btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        btn.Alignment = HorizontalAlignment.Left;
        btn.ClipText = true;
        // Pass mouse events on so dragging / scrolling the card list also
        // reaches the list's ScrollContainer instead of stopping at the button.
        btn.MouseFilter = Control.MouseFilterEnum.Pass;
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(fontSize));
        btn.AddUiColorOverride("font_color", tint);
        btn.AddUiColorOverride("font_hover_color", (UiColor)Colors.White);
        btn.AddUiColorOverride("font_pressed_color", (UiColor)Colors.White);
        btn.AddUiStyleboxOverride("normal", RowCardStyle(tint, 0.045f, 0.16f));
        btn.AddUiStyleboxOverride("hover", RowCardStyle(tint, 0.12f, 0.38f));
        // The pressed state always uses the accent colour, whatever tint the call site passed.
        btn.AddUiStyleboxOverride("pressed", RowCardStyle(AppTheme.Accent, 0.20f, 0.60f));
        btn.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(btn);
        return btn;
    }

    // Rounded card: tinted fill and 1 px tinted hairline at the given alphas,
    // 14 px corner radius.
    private static StyleBoxFlat RowCardStyle(UiColor tint, float fill, float border) =>
        // content margins keep the two row layouts (issues pill, preset card)
        // unchanged.
        UiKit.RoundBox(AppTheme.WithA(tint, fill), AppTheme.WithA(tint, border), 1, 14, 10,
            null, 0f, 2f);

    // Exact load dialog — LOAD tab list with SEARCH/filter, PRESETS tab, IMPORT / EXPORT
    // tab (paste to import, copy the selected design as code), and per-design actions
    // (OPEN / VIEW / PREVIEW / PUBLISH / DELETE) on saved designs. VIEW and PREVIEW both
    // open the read-only 3D preview; the distinct palette icons still separate the card
    // actions. Embedded maps have no remote transport, so their Publish action remains
    // hidden. Each tab rebuilds the dialog's content slot.
    private void OpenLoadDialog(string initialFilter = "", int initialTab = 0)
    {
        var modal = BuilderLoadDialog.Open(_host);
        // "LOAD" with no context was ambiguous - inside Eva it IMPORTS a design
        // from the outside world, not YOUR rockets. Plain load keeps its title
        // (terminology contract).
        if (Embedded != null) modal.SetTitle(Loc.T("IMPORT ROCKET"));
        var content = modal.Content;
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        _tabsSlot = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _tabsSlot.AddThemeConstantOverride("separation", 0);
        _page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        _page.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        if (Embedded != null)
        {
            var note = UiKit.SansLabel(Loc.T(EvaImportNote), 11, AppTheme.TextSecondary);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            note.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            content.AddChild(note);
        }
        content.AddChild(_tabsSlot);
        content.AddChild(_page);

        var session = FrontendHost.Session;
        var networked = session is { IsNetworked: true };
        _tabNames = networked
            ? new[] { Loc.Mark("SAVED"), Loc.Mark("PRESETS"), Loc.Mark("SHARED"), Loc.Mark("IMPORT / EXPORT") }
            : new[] { Loc.Mark("SAVED"), Loc.Mark("PRESETS"), Loc.Mark("IMPORT / EXPORT") };
        // The clamp keeps a caller's tab index valid for either tab set. The SHARED tab exists
        // only when networked, so it moves IMPORT / EXPORT from index 2 to 3. Asking for 3 offline
        // lands on 2.
        _loadTab = Mathf.Clamp(initialTab, 0, _tabNames.Length - 1);
        _loadFilter = initialFilter;
        _presetFilter = "";
        // Tabs are built before the page, and both read _loadTab and the filters set just above.
        RebuildLoadTabs(modal);
        RebuildLoadPage(modal);
        // Every tab rebuild resets the scroll position; the dialog opens at the top.
        modal.Scroll.ScrollVertical = 0;
    }

    // The I/O flow: narrow portrait stacks, neutral desktop pairs, then the
    // semantic publish action receives the remaining company in the section.
    // Embedded maps keep the paired local actions without a brand action.
    private void AppendShareCodeSection(VBoxContainer list, UiModal modal)
    {
        list.AddChild(MakeSectionCaption(Embedded != null
            ? Loc.T("ROCKET")
            : Loc.T("ROCKET + PROGRAM")));
        list.AddChild(UiKit.BodyLabel(Loc.T(
            "Complete craft and automation. Worlds and flight progress stay local."), 11, AppTheme.TextSecondary));
        var grid = LoadDialogActionGrid(3);
        var copyRocket = LoadDialogAction(Loc.T("COPY ROCKET"), LucideIcons.Copy, () =>
        {
            UiAudio.Instance?.PlayClick();
            CopyShareCode();
        });
        copyRocket.TooltipText = Loc.T("Copy the rocket and its attached program");
        grid.AddChild(copyRocket);
        var importRocket = LoadDialogAction(Loc.T("IMPORT ROCKET"), LucideIcons.ClipboardPaste, () =>
        {
            UiAudio.Instance?.PlayClick();
            var imported = ImportShareCodeFromClipboard();
            if (imported is null) return;
            // The handler is attached before Close so the prompt opens only after the load dialog
            // has gone, even if Close raises Closed right away.
            modal.Closed += () => ShowImportedBlueprintPrompt(imported);
            modal.Close();
        });
        importRocket.TooltipText = Loc.T("Replace the current build from a programmed-rocket code");
        grid.AddChild(importRocket);
        if (Embedded != null)
        {
            list.AddChild(grid);
            return;
        }
        var publish = LoadDialogAction(Loc.T("PUBLISH"), LucideIcons.CloudUpload);
        publish.TooltipText = Loc.T("Publish the rocket and attached program; no Sandbox data is shared");
        publish.Pressed += async () =>
        {
            UiAudio.Instance?.PlayClick();
            // Publishing refuses a design with no parts, like copying does.
            if (_blueprint.Parts.Count == 0) { FlashIssues(Loc.T("nothing to publish")); return; }
            CommitPendingDrawStrokes();
            byte[] snapshot = null;
            // A failed snapshot is ignored and the publish dialog opens with a null image.
            try { snapshot = await BakeVesselSnapshotAsync(512); } catch { }
            CommunityPublishDialog.Open(_host,
                new CraftBlueprint(BakedBlueprint(false), _flightProgram, null, _flightProgramArmed, null), snapshot);
        };
        grid.AddChild(publish);
        list.AddChild(grid);
        list.AddChild(UiKit.Spacer(8));

        list.AddChild(MakeSectionCaption(Loc.T("PROGRAM ONLY")));
        list.AddChild(UiKit.BodyLabel(Loc.T(
            "Imports paused and rebinds compatible roles for review."), 11, AppTheme.TextSecondary));
        var programGrid = LoadDialogActionGrid(2);
        var copyProgram = LoadDialogAction(Loc.T("COPY PROGRAM"), LucideIcons.Copy, CopyProgramShareCode);
        copyProgram.TooltipText = Loc.T("Copy only the visual flight program");
        programGrid.AddChild(copyProgram);
        var importProgram = LoadDialogAction(Loc.T("IMPORT PROGRAM"), LucideIcons.ClipboardPaste, () =>
        {
            // On a failed import the dialog stays open so the error flash can be seen.
            if (!ImportProgramShareCode()) return;
            modal.Close();
            // Deferred to idle time so the studio opens after this button's handler and the modal
            // close have returned.
            Callable.From(OpenAutomationStudio).CallDeferred();
        });
        importProgram.TooltipText = Loc.T("Attach a compatible program to this rocket, paused");
        programGrid.AddChild(importProgram);
        if (BuilderAutomationAllowed)
        {
            // Removal is offered for a readable program and also for preserved bytes that this
            // build cannot read, but only where builder automation is allowed.
            if (_flightProgram is not null
                || _unreadableProgram != null)
            {
                var remove = LoadDialogAction(Loc.T("REMOVE PROGRAM"), LucideIcons.Trash, () =>
                {
                    modal.Close();
                    ConfirmRemoveAutomation();
                });
                remove.TooltipText = Loc.T("Remove the flight program from this rocket");
                programGrid.AddChild(remove);
            }
        }
        list.AddChild(programGrid);
    }

    private static GridContainer LoadDialogActionGrid(int wideColumns)
    {
        var grid = new GridContainer
        {
            // Raw width is the wrong phone signal when the dialog has been
            // shrunk for a trackpad/Movie Maker desktop window.
            Columns = AppTheme.IsPortrait ? 1 : wideColumns,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Both gaps scale through AppTheme.S so spacing follows the UI scale, like the dialog
        // content's separation.
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
        return grid;
    }

    private static Button LoadDialogAction(string text, string icon, System.Action action = null)
    {
        // Actions with a null callback, such as PUBLISH, get their Pressed handler attached by the
        // caller.
        var button = UiKit.OutlinedButton(text, action, icon);
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return button;
    }
}
