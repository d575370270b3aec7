/*
 * Builds the draft mod editor page of the mods screen, along with the row, header and button
 * helpers its sections share. ShowDraftEditor may start composing the draft's preview context on a
 * worker thread. It then clears any open modal and view, mounts a page, and lets a DraftEditorForm
 * fill its sections, adding long lists a few rows per frame. The counter _draftApplyRequest ties
 * each async step to the editor that started it, so a stale row loop or composition result does
 * nothing once another editor opens. Layout helpers switch between stacked rows in compact or
 * mobile themes and side-by-side rows elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.UI;
using static Godot.Control;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    // The draft editor. While this view is open the draft is composed with its preview mods and
    // published, so the main menu previews the edits live.
    private void ShowDraftEditor(InstalledMod draft)
    {
        var applyContext = AuthoringApplyContext(draft.Manifest.Id);
        var form = new DraftEditorForm { applyContext = applyContext, owner = this, draft = draft, manifest = draft.Manifest };
        // Composition runs on the thread pool only when AppliedAlready finds nothing for this
        // context. A null task means the systems section is filled at once, further down.
        Task<ModManager.PreparedApply> composing = AppliedAlready(applyContext) == null
            ? Task.Run(form.PrepareApply) : null;
        // Incrementing the counter makes pending progressive-row loops and
        // PublishDraftPreviewWhenComposed calls from an earlier editor see a mismatch and stop.
        int request = ++_draftApplyRequest;
        _saveApplyWarning = null;
        _jsonItemEditor = null;
        if (_viewSlot == null || _contentColumn == null)
        {
            return;
        }

        // The modal and both editor views are torn down before the new page is mounted, so the
        // view slot holds only this page.
        _modal?.QueueFree();
        _modal = null;
        CloseCreateDraftView();
        CloseDraftEditorView();

        // The list column and the view slot swap visibility; CloseDraftEditorView swaps them back.
        _contentColumn.Visible = false;
        _viewSlot.Visible = true;
        var pageMount = MountPage();
        _draftEditorPage = pageMount.Item1;
        var page = pageMount.Item2;

        var col = page.Body;
        var m = draft.Manifest;
        _draftEditorColumn = col;
        // PublishDraftPreviewWhenComposed reads this id for its fallback apply when composition
        // yields no result.
        _draftEditorId = draft.Manifest.Id;
        UiKit.AddScreenHeader(col, Loc.T("EDIT MOD"), form.Back, Loc.T("MODS"), true);

        var content = new VBoxContainer();
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        content.MouseFilter = MouseFilterEnum.Pass;
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        col.AddChild(content);
        form.content = content;

        // -- details
        var detailsSection = form.AddSection("ModDetailsCard");
        detailsSection.AddChild(UiKit.SectionLabel(Loc.T("MOD DETAILS")));
        detailsSection.AddChild(DraftLine(Loc.T("Name"), m.Name, out var nameInput));
        detailsSection.AddChild(DraftLine(Loc.T("Version"), m.Version, out var versionInput));
        detailsSection.AddChild(DraftLine(Loc.T("Author"), m.Author, out var authorInput));
        detailsSection.AddChild(DraftLine(Loc.T("Description"), m.Description, out var descInput));
        detailsSection.AddChild(DraftLine(Loc.T("Load order"), m.LoadOrder.ToString(), out var orderInput));
        (form.name, form.version, form.author, form.description, form.loadOrder) =
            (nameInput, versionInput, authorInput, descInput, orderInput);

        // -- parts
        var partsSection = form.AddSection("ModPartsCard");
        partsSection.AddChild(DraftSectionHeader(Loc.F("ROCKET PARTS ({0})", m.Parts.Count), Loc.T("ADD PART"), form.AddPart, Loc.T("FROM GAME"), form.AddStockPart));
        if (m.Parts.Count == 0)
        {
            partsSection.AddChild(EmptyDraftHint(Loc.T("No rocket parts yet.")));
        }
        else
        {
            // With the default first of 6, ten parts add rows 0 to 5 in this frame, then rows 6
            // and 7 on the next frame and 8 and 9 on the one after.
            AddRowsProgressively(partsSection, m.Parts.Count, form.PartRow, request);
        }

        // -- systems; filled in once the composed system exists.
        var systemsSection = form.AddSection("ModSystemsCard");
        // This section is kept empty for now; form.AddSystems fills it, either directly below or
        // once the preview is published.
        form.systemsSection = systemsSection;

        // -- deep sky: nebula / galaxy storyboard.
        AddDeepSkyCard(form.AddSection("ModDeepSkyCard"), m.Id);

        // -- shaders: render effect replacements
        AddShadersCard(form.AddSection(ShadersCardName), m.Id);

        // -- preview against other mods
        var previewSection = form.AddSection("ModPreviewCard");
        previewSection.AddChild(UiKit.SectionLabel(Loc.T("EDITOR PREVIEW")));
        previewSection.AddChild(UiKit.BodyLabel(Loc.T("Choose other mods to preview alongside this one in the editor."), 11, AppTheme.TextSecondary));
        previewSection.AddChild(UiKit.ActionRow(LucideIcons.Globe, Loc.T("Editor preview mods"), form.Preview));

        var error = UiKit.SansLabel("", 11, AppTheme.Caution);
        error.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(UiKit.Spacer(6));
        col.AddChild(error);
        form.error = error;

        // -- bottom actions, centered so this lone narrow pair doesn't sit flush left.
        col.AddChild(UiKit.Spacer(12));
        col.AddChild(UiKit.DimRule());
        col.AddChild(UiKit.Spacer(8));
        bool compactActions = AppTheme.IsCompact || AppTheme.IsMobile;
        var actions = new HBoxContainer();
        actions.Alignment = BoxContainer.AlignmentMode.Center;
        actions.SizeFlagsHorizontal = compactActions ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        col.AddChild(actions);
        // Width 0 in compact layouts lets both buttons share the row. On desktop both JSON and
        // SAVE get 140 so the centred pair matches.
        int jsonWidth = compactActions ? 0 : 140;
        AddListAction(actions, Loc.T("JSON"), jsonWidth, form.EditJson);
        AddListAction(actions, Loc.T("SAVE"), jsonWidth, form.Save, primary: true);

        if (composing == null)
        {
            form.AddSystems();
            return;
        }
        // This mouse-stopping control lives on the page until the preview is live. Its validity
        // also tells the async step whether the page still exists.
        var blocker = new Control { MouseFilter = MouseFilterEnum.Stop };
        _draftEditorPage.AddChild(blocker);
        PublishDraftPreviewWhenComposed(composing, applyContext, request, blocker, form.AddSystems);
    }

    private void AddRowsProgressively(Container parent, int count, Func<int, Control> make, int request, Action done = null, int first = 6)
        => AddRowsProgressively(parent, count, make, () => request == _draftApplyRequest, done, first);

    private async void AddRowsProgressively(Container parent, int count, Func<int, Control> make, Func<bool> current, Action done = null, int first = 6)
    {
        for (int i = 0; i < count; i++)
        {
            // After the first `first` rows, the loop waits one frame before every second row, so
            // rows arrive two per frame.
            if (i >= first && (i - first) % 2 == 0)
            {
                await _host.ToSignal(_host.GetTree(), SceneTree.SignalName.ProcessFrame);
                // The parent may have been freed, or another editor may have started, during the
                // frame wait; the loop then quits without calling done.
                if (!current() || !GodotObject.IsInstanceValid(parent))
                {
                    return;
                }
            }
            parent.AddChild(make(i));
        }
        // done runs only when every row was added; an early return skips it.
        done?.Invoke();
    }

    private async void PublishDraftPreviewWhenComposed(Task<ModManager.PreparedApply> composing, ApplyContext context, int request, Control blocker, Action whenLive)
    {
        ModManager.PreparedApply prepared = null;
        try
        {
            // Only IO, access and invalid-operation failures are swallowed below. They leave
            // prepared null, which leads to the fallback apply; any other exception leaves this
            // async void method.
            prepared = await composing;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }

        // A stale request or a freed blocker means the page was closed or replaced. Nothing is
        // published and whenLive never runs.
        if (request != _draftApplyRequest || !GodotObject.IsInstanceValid(blocker))
        {
            return;
        }

        if (prepared != null)
        {
            // Publishing the prepared apply here, after the await, keeps the worker thread to
            // composing only.
            ShowApplied(context, ModManager.Publish(prepared));
        }
        else
        {
            // Without a prepared result, the context is applied again by the editor id currently
            // stored in the field.
            ApplyAuthoringContext(_draftEditorId);
        }

        // The blocker goes before whenLive, so the systems section is added to a page that accepts
        // input again.
        blocker.QueueFree();
        whenLive();
    }

    private void ShowPreviewContent(InstalledMod editing)
    {
        var m = UiModal.Open(_host, Loc.T("EDITOR PREVIEW MODS"), 560f);
        m.Content.AddChild(UiKit.BodyLabel(Loc.T("Choose the other packs this draft builds on. This only changes the editor preview; saved worlds keep their own copies."), 13, AppTheme.TextSecondary));
        // The selection starts from the saved base mods for this draft. Toggles change only this
        // set until PREVIEW is pressed; CANCEL discards it.
        var selected = AuthoringContext.Bases(AuthoringSettings, _installed, editing.Manifest.Id).ToHashSet();
        // The draft itself is never offered. If the draft replaces the solar system, other
        // solar-system replacers are hidden too.
        foreach (var mod in _installed.Where(mod => mod.Manifest.Id != editing.Manifest.Id && !(editing.Manifest.ReplaceSolarSystem && mod.Manifest.ReplaceSolarSystem)))
        {
            var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var toggle = new UiToggle { ButtonPressed = selected.Contains(mod.Manifest.Id) };
            row.AddChild(toggle); row.AddChild(UiKit.BodyLabel(mod.Manifest.Name, 13));
            toggle.Toggled += on => { if (on) selected.Add(mod.Manifest.Id); else selected.Remove(mod.Manifest.Id); };
            m.Content.AddChild(row);
        }
        var error = UiKit.BodyLabel("", 11, AppTheme.Danger); m.Content.AddChild(error);
        m.AddAction(Loc.T("CANCEL"), m.Close);
        m.AddAction(Loc.T("PREVIEW"), () =>
        {
            // At most one selected mod may replace the solar system; with two ticked, the error
            // shows and the modal stays open.
            if (_installed.Count(mod => selected.Contains(mod.Manifest.Id) && mod.Manifest.ReplaceSolarSystem) > 1)
            {
                error.Text = Loc.T("Choose only one solar system.");
                return;
            }
            // The bases are stored, the settings saved and the context reapplied before closing,
            // so the live preview reflects the new choice.
            AuthoringContext.SetBases(AuthoringSettings, editing.Manifest.Id, selected);
            FrontendHost.Current?.SaveSettings();
            ApplyAuthoringContext(editing.Manifest.Id);
            m.Close();
        });
    }

    private void CloseDraftEditorView()
    {
        // Clearing the id and freeing the page also invalidates a pending blocker, which is a
        // child of that page.
        _draftEditorId = null;
        _deepSkyEditor = null;
        if (_draftEditorPage != null)
        {
            _draftEditorPage.QueueFree();
            _draftEditorPage = null;
        }
        _draftEditorColumn = null;
        if (_viewSlot != null)
        {
            _viewSlot.Visible = false;
        }
        if (_contentColumn != null)
        {
            _contentColumn.Visible = true;
        }
    }

    /// <summary>
    /// This is evaluated on every read, so a theme change affects rows built afterwards.
    /// </summary>
    private static bool UseCompactEditorLayout => AppTheme.IsCompact || AppTheme.IsMobile;

    /// <summary>
    /// In compact layouts the row stacks vertically; otherwise it is horizontal with the label to
    /// the left.
    /// </summary>
    private static BoxContainer EditorFieldRow()
    {
        BoxContainer row = UseCompactEditorLayout ? new VBoxContainer() : new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        return row;
    }

    /// <summary>
    /// The LineEdit comes back through the out parameter, so the caller can read the edited text
    /// later.
    /// </summary>
    private Control DraftLine(string label, string value, out LineEdit input)
    {
        var row = EditorFieldRow();
        var lbl = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        if (!UseCompactEditorLayout)
        {
            // A fixed scaled label width of 150 on desktop lines the inputs up across rows; in
            // compact layouts the label sits above the input instead.
            lbl.CustomMinimumSize = new Vector2(AppTheme.S(150f), 0);
        }
        row.AddChild(lbl);
        input = new LineEdit { Text = value, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddChild(input);
        return row;
    }

    /// <summary>
    /// The caller owns the value label; this method sets its text and makes it trim with an
    /// ellipsis rather than widen the row.
    /// </summary>
    private Control SpriteRow(string initialText, Label value, Action onPick, Action onClear, string label = "sprite", Action onPaste = null, string pickLabel = null, Action onShine = null, string clearLabel = null)
    {
        pickLabel ??= Loc.T("PICK");
        clearLabel ??= Loc.T("CLEAR");
        BoxContainer row = UseCompactEditorLayout ? new VBoxContainer() : new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // On desktop controls and actions are the row itself, so everything shares one line. In
        // compact layouts they are two full-width rows stacked inside it.
        BoxContainer controls = UseCompactEditorLayout ? new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill } : row;
        if (UseCompactEditorLayout)
        {
            controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            row.AddChild(controls);
        }
        var lbl = UiKit.SansLabel(label, 13, AppTheme.TextPrimary);
        if (!UseCompactEditorLayout)
        {
            lbl.CustomMinimumSize = new Vector2(AppTheme.S(150f), 0);
        }
        controls.AddChild(lbl);
        value.Text = initialText;
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        value.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        controls.AddChild(value);
        var actions = UseCompactEditorLayout ? new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill } : row;
        if (UseCompactEditorLayout)
        {
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            row.AddChild(actions);
        }
        void AddActionButton(string text, Action action, float desktopMinWidth)
        {
            actions.AddChild(SectionHeaderButton(text, action, desktopMinWidth));
        }
        // Button width grows with label length: 26 plus 8 per character, so a four-letter PICK
        // asks for 58. Paste and shine appear only when their callbacks are given, always between
        // pick and clear.
        AddActionButton(pickLabel, onPick, 26f + pickLabel.Length * 8f);
        if (onPaste != null) AddActionButton(Loc.T("PASTE"), onPaste, 66f);
        if (onShine != null) AddActionButton(Loc.T("SHINE"), onShine, 66f);
        AddActionButton(clearLabel, onClear, 26f + clearLabel.Length * 8f);
        return row;
    }

    private void PickDraftSprite(Action<byte[]> onPicked)
        => PickDraftSpriteWithName((_, bytes) => onPicked(bytes));

    private void PickDraftSpriteWithName(Action<string, byte[]> onPicked)
    {
        // The picked bytes are converted with ImageUpload.ToPng before the callback, and picker
        // messages are written to _summary.
        NativeFilePicker.OpenImage(
            _host,
            Loc.T("Pick image"),
            (fileName, bytes) => onPicked(fileName, ImageUpload.ToPng(bytes)),
            message => _summary.Text = message,
            false);
    }

    /// <summary>
    /// Returns a toggle-mode pill button; the caller reads ButtonPressed or hooks its toggle
    /// signal.
    /// </summary>
    private static Button AbilityChip(string label, string hint, bool on)
    {
        StyleBoxFlat Pill(UiColor bg, UiColor border) => UiKit.RoundBox(bg, border, cornerRadius: 14f, borderWidth: 1, marginX: 5f, marginY: 2f);
        var btn = new Button
        {
            Text = label,
            ToggleMode = true,
            ButtonPressed = on,
            TooltipText = hint,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, AppTheme.S(32f)),
        };
        btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
        var normal = Pill(AppTheme.WithA(AppTheme.TextPrimary, 0.05f), AppTheme.WithA(AppTheme.TextDim, 0.55f));
        var hover = Pill(AppTheme.WithA(AppTheme.TextPrimary, 0.10f), AppTheme.WithA(AppTheme.TextSecondary, 0.85f));
        var pressed = Pill(AppTheme.WithA(AppTheme.Accent, 0.22f), AppTheme.AccentBright);
        btn.AddUiStyleboxOverride("normal", normal);
        btn.AddUiStyleboxOverride("hover", hover);
        btn.AddUiStyleboxOverride("pressed", pressed);
        // A pressed chip keeps the pressed look on hover, since hover_pressed reuses that style.
        btn.AddUiStyleboxOverride("hover_pressed", pressed);
        btn.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        btn.AddUiColorOverride("font_color", AppTheme.TextSecondary);
        btn.AddUiColorOverride("font_hover_color", AppTheme.TextPrimary);
        btn.AddUiColorOverride("font_pressed_color", AppTheme.AccentBright);
        btn.AddUiColorOverride("font_hover_pressed_color", AppTheme.AccentBright);
        return btn;
    }

    private Control DraftSectionHeader(string text, string actionLabel = null, Action action = null,
        string action2Label = null, Action action2 = null)
    {
        // Width is 26 plus 8.5 per character, never under 96. An eight-character ADD PART gives 94
        // and is raised to 96, while nine-character FROM GAME gives 102.5.
        float MinWidthFor(string s) => Math.Max(96f, 26f + s.Length * 8.5f);

        if (UseCompactEditorLayout)
        {
            var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            column.AddChild(UiKit.SectionLabel(text));
            // A button appears only when both its label and its callback are set. The second row
            // is added only if at least one such pair exists.
            if (actionLabel != null && action != null || action2Label != null && action2 != null)
            {
                var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
                column.AddChild(row);
                // The secondary action is placed before the primary one, matching the desktop
                // order below.
                if (action2Label != null && action2 != null)
                {
                    row.AddChild(SectionHeaderButton(action2Label, action2));
                }
                if (actionLabel != null && action != null)
                {
                    row.AddChild(SectionHeaderButton(actionLabel, action));
                }
            }
            return column;
        }

        var row0 = new HBoxContainer();
        row0.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var label = UiKit.SectionLabel(text);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row0.AddChild(label);
        if (action2Label != null && action2 != null)
        {
            row0.AddChild(SectionHeaderButton(action2Label, action2, MinWidthFor(action2Label)));
        }
        if (actionLabel != null && action != null)
        {
            row0.AddChild(SectionHeaderButton(actionLabel, action, MinWidthFor(actionLabel)));
        }
        return row0;
    }

    private Button SectionHeaderButton(string label, Action action, float minWidth = 96f)
    {
        var button = UiKit.OutlinedButton(label, action);
        // Max keeps any minimum width OutlinedButton already set. Compact layouts request 0 and
        // expand instead.
        button.CustomMinimumSize = new Vector2(Mathf.Max(button.CustomMinimumSize.X, AppTheme.S(UseCompactEditorLayout ? 0f : minWidth)), button.CustomMinimumSize.Y);
        button.SizeFlagsHorizontal = UseCompactEditorLayout ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
        button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return button;
    }

    private static Label EmptyDraftHint(string text)
    {
        var label = UiKit.SansLabel(
            text,
            11,
            AppTheme.ForModes(AppTheme.WithA(AppTheme.TextPrimary, 0.72f), AppTheme.TextSecondary));
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    // One draft list entry: a summary of the node with edit, copy, JSON and remove actions.
    private Control DraftCatalogRow(JsonNode node, string kind, Action onEdit, Action onJson, Action onRemove, ModManifest manifest = null, Action onDuplicate = null)
    {
        var panel = UiKit.RowCard(null);
        BoxContainer row = UseCompactEditorLayout ? new VBoxContainer() : new HBoxContainer();
        // This separation is a raw 10 pixels, not scaled through AppTheme.S like the other
        // spacings.
        row.AddThemeConstantOverride("separation", 10);
        panel.AddChild(row);
        var info = UiKit.SansLabel(DraftNodeSummary(node, kind, manifest), 13, AppTheme.TextPrimary);
        info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(info);
        Container actions = row;
        if (UseCompactEditorLayout)
        {
            actions = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            row.AddChild(actions);
        }
        if (onEdit != null)
        {
            AddIconButton(actions, LucideIcons.Pencil, Loc.F("Edit {0}", kind), AppTheme.Accent, () =>
            {
                UiAudio.Instance?.PlayClick();
                onEdit.Invoke();
            }, expand: UseCompactEditorLayout, side: 42f);
        }
        if (onDuplicate != null)
        {
            // The kind fills both placeholders, as in copying a part as a new part.
            AddIconButton(actions, LucideIcons.CopyPlus, Loc.F("Copy {0} as a new {0}", kind), AppTheme.TextPrimary, () =>
            {
                UiAudio.Instance?.PlayClick();
                onDuplicate.Invoke();
            }, expand: UseCompactEditorLayout, side: 42f);
        }
        var jsonButton = UiKit.OutlinedButton(Loc.T("JSON"), () =>
        {
            UiAudio.Instance?.PlayClick();
            onJson();
        });
        jsonButton.TooltipText = Loc.F("Edit {0} JSON", kind);
        jsonButton.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 42f));
        jsonButton.SizeFlagsHorizontal = UseCompactEditorLayout ? SizeFlags.ExpandFill : SizeFlags.ShrinkCenter;
        jsonButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        actions.AddChild(jsonButton);

        AddIconButton(actions, LucideIcons.Trash, Loc.F("Remove {0}", kind), AppTheme.Red, () =>
        {
            UiAudio.Instance?.PlayAlert();
            // onRemove runs only after the confirmation is accepted; cancelling leaves the draft
            // unchanged.
            ShowConfirm(Loc.F("REMOVE {0}?", kind.ToUpperInvariant()), Loc.F("Remove this {0} from the draft?", kind),
                Loc.T("REMOVE"), AppTheme.Danger, () => onRemove(), "CANCEL");
        }, expand: UseCompactEditorLayout, side: 42f);
        return panel;
    }
}
