/*
 * Builds, styles and rebuilds the Body Studio editor's header bar and workspace. BindSceneNodes
 * caches header and workspace nodes by fixed scene paths. WireStaticActions and ApplyStaticLayout
 * then use those cached fields to connect and style the header controls. RebuildWorkspace resets
 * every preview and form reference, clears the workspace and picks one of three layouts (short
 * landscape, stacked or docked) from the device flags, then fills the new containers through
 * RebuildForm and RebuildPreview. Sections are chosen from a docked tab rail or from a modal
 * picker opened by a dropdown button, and preview time warp steps through a table of rates built
 * in powers of ten.
 */
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using System.Collections.Generic;
using System.Text.Json;
using static Godot.Control;
using GodotFileAccess = Godot.FileAccess;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Caches header and workspace nodes by their fixed paths in the scene; the later setup methods
    /// dereference these fields, so this must run before them.
    /// </summary>
    private void BindSceneNodes()
    {
        _backgroundLayer = _host.GetNode<CanvasLayer>("BackgroundLayer");
        _uiLayer = _host.GetNode<CanvasLayer>("UiLayer");
        _host.GetNode<ColorRect>("BackgroundLayer/Backdrop").SetUiColor(AppTheme.Canvas);
        _rootMargin = _host.GetNode<MarginContainer>("UiLayer/Root/Shell/RootMargin");
        _header = _host.GetNode<HBoxContainer>("UiLayer/Root/Shell/TopBar/Pad/Header");
        _backButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/BackButton");
        _title = _host.GetNode<Label>("UiLayer/Root/Shell/TopBar/Pad/Header/Titles/Title");
        _status = _host.GetNode<Label>("UiLayer/Root/Shell/TopBar/Pad/Header/Titles/Status");
        _sectionButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/SectionButton");
        _headerActions = _host.GetNode<HBoxContainer>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions");
        _headerUndoButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/UndoButton");
        _headerRedoButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/RedoButton");
        _headerDeleteButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/DeleteButton");
        _headerSaveButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/SaveButton");
        _headerPreviewButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/PreviewButton");
        _headerApplyButton = _host.GetNode<Button>("UiLayer/Root/Shell/TopBar/Pad/Header/HeaderActions/ApplyButton");
        _workspace = _host.GetNode<Control>("UiLayer/Root/Shell/RootMargin/Page/Workspace");
    }

    /// <summary>
    /// Each call adds another handler to every signal, so this is meant to run once per scene.
    /// </summary>
    private void WireStaticActions()
    {
        _backButton.Pressed += Back;
        BackShortcut.Attach(_host, _backButton);
        _sectionButton.Pressed += ShowSectionPicker;
        _headerUndoButton.Pressed += UndoTabEdit;
        _headerRedoButton.Pressed += RedoTabEdit;
        _headerDeleteButton.Pressed += ToggleBodyRemoval;
        // SaveDraft is called through a lambda so the parameterless Pressed signal need not match
        // SaveDraft's own signature.
        _headerSaveButton.Pressed += () => SaveDraft();
        // The toggle state decides whether BuildShortLandscapeWorkspace shows the preview or the
        // form, so the whole workspace is rebuilt rather than just hiding a node.
        _headerPreviewButton.Toggled += open => { _landscapePreviewOpen = open; RebuildWorkspace(); };
        _headerApplyButton.Pressed += Apply;
    }

    private void ApplyStaticLayout()
    {
        AppTheme.ApplyTo(_host.GetNode<Control>("UiLayer/Root"));
        // The section button and preview toggle appear only in short landscape, where there is
        // neither a tab rail nor a stacked section bar.
        bool shortLandscape = UsesShortLandscape();
        EditorTopBarChrome.StylePanel(_host.GetNode<PanelContainer>("UiLayer/Root/Shell/TopBar"));
        UiSafeArea.ApplyToRoot(_rootMargin);
        _header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        _headerActions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        _backButton.Text = LucideIcons.ChevronLeft;
        EditorTopBarChrome.StyleIconButton(_backButton, AppTheme.TextSecondary, 20);
        EditorTopBarChrome.StylePad(_host.GetNode<MarginContainer>("UiLayer/Root/Shell/TopBar/Pad"), true, _backButton);
        EditorTopBarChrome.StyleTitle(_title);
        _title.Visible = true;
        RefreshTitle();
        EditorTopBarChrome.StyleSubtitle(_status);
        ApplyStatus();
        _sectionButton.Visible = shortLandscape;
        ApplySectionButton();
        ApplyBodyRemovalAction();
        // Desktop tooltips append the keyboard shortcut; other platforms get the bare label.
        ApplyTool(_headerUndoButton, LucideIcons.Undo, AppTheme.IsDesktop ? TooltipKeys.Compose(Loc.T("Undo"), TooltipKeys.Command("Z")) : Loc.T("Undo"));
        ApplyTool(_headerRedoButton, LucideIcons.Redo, AppTheme.IsDesktop ? TooltipKeys.Compose(Loc.T("Redo"), [TooltipKeys.Command("Shift+Z"), TooltipKeys.Command("Y")]) : Loc.T("Redo"));
        RefreshHeaderHistoryButtons();
        ApplyTool(_headerSaveButton, LucideIcons.Save, Loc.T("Save draft (APPLY adds the body to the mod)"));
        _headerPreviewButton.Visible = shortLandscape;
        ApplyTool(_headerPreviewButton, LucideIcons.Eye, Loc.T("Show the preview"));
        // Restores the saved toggle state without emitting Toggled, which would otherwise trigger
        // a full workspace rebuild during setup.
        _headerPreviewButton.SetPressedNoSignal(_landscapePreviewOpen);
        // Compact and mobile layouts show a check icon in place of the text label to save header
        // width.
        _headerApplyButton.Text = AppTheme.IsCompact || AppTheme.IsMobile ? LucideIcons.Check : Loc.T("APPLY");
        EditorTopBarChrome.StylePrimaryButton(_headerApplyButton, 18);
    }

    /// <summary>
    /// Uses the trimmed "name" value, falling back to the localized "Body Studio" when it is empty
    /// or whitespace. The text is written only when it changes.
    /// </summary>
    private void RefreshTitle()
    {
        if (_title == null) return;
        string name = _model.DisplayValue("name").Trim();
        string title = name.Length > 0 ? name : GarleZa.Loc.T("Body Studio");
        if (_title.Text != title) _title.Text = title;
    }

    /// <summary>
    /// Shows a transient status message while it is non-empty and the engine clock is before
    /// _statusHoldUntilMsec, then falls back to the identity subtitle.
    /// </summary>
    private void ApplyStatus()
    {
        if (_status == null) return;
        bool holding = _statusText.Length > 0 && Time.GetTicksMsec() < _statusHoldUntilMsec;
        var subtitle = holding ? _statusText : SubtitleIdentity();
        if (_status.Text != subtitle) _status.Text = subtitle;
        _status.Visible = _status.Text.Trim().Length > 0;
        // The tooltip keeps the last status text even after the hold expires, so an expired
        // message can still be read on hover.
        _status.TooltipText = _statusText;
        // The danger color is used only for a held error; an expired error reverts to the
        // secondary color.
        _status.AddUiColorOverride("font_color",
            holding && _statusIsError ? AppTheme.DangerBright : AppTheme.TextSecondary);
    }

    /// <summary>
    /// Builds the owner part as "system · mod" when editing a star system, otherwise the mod name
    /// alone. Validation issues replace the unsaved marker: with two issues the result is "owner ·
    /// 2 issues" even when _dirty is set.
    /// </summary>
    private string SubtitleIdentity()
    {
        string owner = EditsStarSystem
            ? ScopeSystemName() + " · " + ModDisplayName(_request.ModId)
            : ModDisplayName(_request.ModId);
        if (_validation.Count > 0)
            return owner + GarleZa.Loc.P(_validation.Count, " · {0} issue", " · {0} issues");
        return _dirty ? owner + Loc.T(" · Unsaved") : owner;
    }

    private void ApplySectionButton() => ApplySectionButton(_sectionButton);

    /// <summary>
    /// The visible text comes from the child labels "Text" and "Chevron" inside "Contents", so the
    /// button's own Text is cleared. Any button passed here must have that child structure, as
    /// BuildSectionDropdown creates it.
    /// </summary>
    private void ApplySectionButton(Button button)
    {
        HBoxContainer contents = button.GetNode<HBoxContainer>("Contents");
        Label text = contents.GetNode<Label>("Text");
        Label chevron = contents.GetNode<Label>("Chevron");
        button.Text = "";
        StyleTextTool(button, AppTheme.SansMediumFont, 13, AppTheme.TextPrimary);
        float separation = AppTheme.S(4);
        contents.AddThemeConstantOverride("separation", Mathf.RoundToInt(separation));
        // TabLabels is indexed by the current tab, so the dropdown always names the active
        // section.
        text.Text = Loc.T(TabLabels[_tab]);
        UiKit.ApplySansLabel(text, 13, AppTheme.TextPrimary);
        text.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        text.VerticalAlignment = VerticalAlignment.Center;
        UiKit.ApplyIconLabel(chevron, 12, AppTheme.TextSecondary);
        chevron.Text = LucideIcons.ChevronDown;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        // The child box is anchored over the button and does not size it, so the minimum width is
        // measured by hand: label width + chevron width + separation + 8 scaled units of padding
        // on each side. For example, 60 + 12 + 4 + 16 = 92, then rounded up.
        float width = AppTheme.SansMediumFont.GetStringSize(
            text.Text, HorizontalAlignment.Left, -1f, AppTheme.FontSize(13)).X
            + LucideIcons.Font.GetStringSize(chevron.Text, HorizontalAlignment.Left, -1f,
                AppTheme.FontSize(12)).X + separation + AppTheme.S(8) * 2f;
        button.CustomMinimumSize = new Vector2(Mathf.Ceil(width), button.CustomMinimumSize.Y);
    }

    private Button BuildSectionDropdown()
    {
        // Builds the same Contents/Text/Chevron structure that ApplySectionButton expects, for
        // layouts that create their own dropdown.
        var button = new Button { Name = "SectionPicker", TooltipText = GarleZa.Loc.T("Choose Body Studio section"), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        // The children ignore the mouse so that clicks fall through to the button underneath.
        var contents = new HBoxContainer
        {
            Name = "Contents",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        contents.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        contents.AddChild(new Label { Name = "Text", MouseFilter = Control.MouseFilterEnum.Ignore });
        contents.AddChild(new Label { Name = "Chevron", MouseFilter = Control.MouseFilterEnum.Ignore });
        button.AddChild(contents);
        ApplySectionButton(button);
        button.Pressed += ShowSectionPicker;
        return button;
    }

    private void ShowSectionPicker()
    {
        // Only one picker can be open at a time; a repeat press while it is open does nothing.
        if (_sectionPicker != null) return;
        UiModal modal = UiModal.Open(
            _uiLayer ?? (Node)_host,
            GarleZa.Loc.T("BODY STUDIO"),
            360f,
            true);
        _sectionPicker = modal;
        // The reference is cleared only if it still points to this modal, so a late Closing from
        // an older modal cannot drop a newer one.
        modal.Closing += () => { if (_sectionPicker == modal) _sectionPicker = null; };
        RebuildSectionPicker(modal);
    }

    /// <summary>
    /// Lists the available tabs with the current one marked, followed by a row that jumps to
    /// another body. Each action closes the modal before acting.
    /// </summary>
    private void RebuildSectionPicker(UiModal modal)
    {
        ClearChildren(modal.Content);
        var rail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rail.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        modal.Content.AddChild(rail);
        for (int i = 0; i < TabNames.Length; i++)
        {
            if (!TabAvailable(i)) continue;
            // C# for loops share one variable across iterations, so the loop index is copied to
            // give each closure its own tab index.
            int index = i;
            rail.AddChild(UiKit.NavItem(GarleZa.Loc.T(TabLabels[i]), "", i == _tab,
                () => { modal.Close(); SelectTab(index); }));
        }
        modal.Content.AddChild(UiKit.ActionRow(
            LucideIcons.Orbit,
            GarleZa.Loc.T("Edit another body"),
            () => { modal.Close(); ShowJumpPicker(); },
            false,
            GarleZa.Loc.T("Any planet, moon or star, here or in another system")));
    }

    private static void ApplyTool(Button button, string icon, string tooltip, int fontSize = 19)
    {
        LucideIcons.ApplyTo(button, icon);
        EditorTopBarChrome.StyleIconButton(button, AppTheme.TextSecondary, fontSize);
        button.TooltipText = tooltip;
    }

    /// <summary>
    /// Creates a fresh icon button; its default font size is 17, smaller than the 19 ApplyTool uses
    /// for header buttons.
    /// </summary>
    private static Button Tool(string icon, string tooltip, System.Action pressed, int fontSize = 17)
    {
        var b = new Button();
        ApplyTool(b, icon, tooltip, fontSize);
        b.Pressed += pressed;
        return b;
    }

    /// <summary>
    /// Resets the minimum width to zero so the text content drives the width. It then sets equal
    /// left and right content margins (8 scaled units unless padding is given) on each stylebox
    /// named in ToolPlateStates that the button actually has.
    /// </summary>
    private static void StyleTextTool(Button button, Font font, int fontSize, UiColor tint, float? padding = null)
    {
        EditorTopBarChrome.StyleIconButton(button, tint, fontSize);
        button.AddThemeFontOverride("font", font);
        button.AddUiColorOverride("font_hover_pressed_color", AppTheme.Accent);
        button.CustomMinimumSize = new Vector2(0, button.CustomMinimumSize.Y);
        float left = padding ?? AppTheme.S(8);
        foreach (string state in ToolPlateStates)
        {
            if (button.GetThemeStylebox(state) is StyleBox box)
            {
                box.ContentMarginLeft = left;
                box.ContentMarginRight = left;
            }
        }
    }

    /// <summary>
    /// Shown only when there is a target body id and the request has either an override body or an
    /// existing patch. The icon toggles between delete and restore according to whether the body is
    /// already in the scope's removed set.
    /// </summary>
    private void ApplyBodyRemovalAction()
    {
        Button button = _headerDeleteButton;
        bool available = !string.IsNullOrWhiteSpace(_targetBodyId)
            && (_request.OverrideBodyId != null || _request.ExistingPatch != null);
        button.Visible = available;
        if (!available)
            return;
        // The null-forgiving operators rely on _mod and _targetBodyId being set whenever the
        // action is available.
        bool removed = ScopeRemoved(_mod!.Manifest).Contains(_targetBodyId!);
        bool protectedBody = TargetBodyIsProtected();
        ApplyTool(button, removed ? LucideIcons.RotateCcw : LucideIcons.Trash,
            protectedBody
                ? GarleZa.Loc.T("The root star and this system's home body must remain available.")
                : removed
                    ? GarleZa.Loc.T("Restore this body when the mod is enabled.")
                    : GarleZa.Loc.T("Delete body: remove it, its descendants, and attached structures."));
        // A protected body keeps the button visible, with an explanatory tooltip, but disables it.
        button.Disabled = protectedBody;
    }

    private void RebuildWorkspace()
    {
        // Tears down the old preview and nulls every preview and form reference before the nodes
        // are cleared, so nothing keeps pointing at freed controls. The layout builders then
        // assign fresh ones.
        TearDownPreview();
        _previewBusy = false;
        _previewContainer = null!;
        _oreOverlay = null;
        _previewFrameBox = null!;
        _previewViewport = null;
        _previewCaption = null!;
        _previewWarpLabel = null;
        _form = null!;
        ClearChildren(_workspace);
        _headerPreviewButton.TooltipText = _landscapePreviewOpen ? GarleZa.Loc.T("Back to the form") : GarleZa.Loc.T("Show the preview");
        // Short landscape is tested first because its condition also satisfies
        // UsesStackedWorkspace; reversing the order would make the short landscape layout
        // unreachable.
        if (UsesShortLandscape())
            BuildShortLandscapeWorkspace();
        else if (UsesStackedWorkspace())
            BuildStackedWorkspace();
        else
            BuildDockedWorkspace();
        // Form and preview are filled only after a layout has created their containers.
        RebuildForm();
        RebuildPreview(true);
    }

    /// <summary>
    /// Lays out a fixed-width tab rail, the form and a right-docked preview with a minimum width of
    /// 380 scaled units. The rail does not expand, so extra width is shared between form and
    /// preview by FormStretchRatio against the preview's default ratio of 1.
    /// </summary>
    private void BuildDockedWorkspace()
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        row.AddThemeConstantOverride("separation", 0);
        _workspace.AddChild(row);
        row.AddChild(BuildTabRail());
        Control formPage = BuildFormScroll(16, 16, endOnBarGutter: false);
        formPage.SizeFlagsStretchRatio = FormStretchRatio;
        row.AddChild(formPage);
        var previewPanel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(AppTheme.S(380), 0) };
        EditorTopBarChrome.StyleDock(previewPanel, EditorTopBarChrome.DockEdge.Right, 12f, 12f);
        previewPanel.AddChild(BuildPreviewPanel());
        row.AddChild(previewPanel);
    }

    /// <summary>
    /// Stacks a section dropdown bar above one scroll area that holds a collapsible preview
    /// followed by the form.
    /// </summary>
    private void BuildStackedWorkspace()
    {
        var page = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        page.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        page.AddThemeConstantOverride("separation", 0);
        _workspace.AddChild(page);
        var sectionBar = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        EditorTopBarChrome.StyleDock(sectionBar, EditorTopBarChrome.DockEdge.Bottom, 0f, 0f);
        var picker = Padded(BuildSectionDropdown(), 4, 4, 4);
        picker.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        sectionBar.AddChild(picker);
        page.AddChild(sectionBar);
        var scroll = new DragScroll { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        page.AddChild(scroll);
        var stack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
        scroll.AddChild(stack);
        ScrollEdgeFade.Attach(scroll, stack, PlumeActivityTimelineHeightPx);
        UiDisclosure preview = UiKit.Disclosure(Loc.T("Preview"), _stackedPreviewOpen);
        _stackedPreview = preview;
        _stackedPageScroll = scroll;
        preview.Body.AddChild(BuildPreviewPanel());
        // A collapsed preview stops rendering its viewport. The open state is kept in
        // _stackedPreviewOpen, so it survives rebuilds.
        if (_previewViewport != null && !_stackedPreviewOpen)
            _previewViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        preview.ExpandedChanged += expanded =>
        {
            _stackedPreviewOpen = expanded;
            if (_previewViewport != null)
                _previewViewport.RenderTargetUpdateMode = expanded ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
        };
        stack.AddChild(Padded(preview, 12, 8, 0));
        stack.AddChild(BuildFormFlow(12, 0));
    }

    /// <summary>
    /// Shows exactly one full-screen page, either the preview or the form. The builder that is not
    /// used leaves its own references unset.
    /// </summary>
    private void BuildShortLandscapeWorkspace()
    {
        Control page = _landscapePreviewOpen
            ? Padded(BuildPreviewPanel(), 8, 8, 8)
            : BuildFormScroll(12, 8, endOnBarGutter: true);
        page.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _workspace.AddChild(page);
    }

    /// <summary>
    /// Left and right margins share the side value; every margin is scaled by AppTheme.S and
    /// rounded to whole pixels.
    /// </summary>
    private static MarginContainer Padded(Control child, float side, float top, float bottom)
    {
        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(AppTheme.S(side)));
        margin.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(AppTheme.S(side)));
        margin.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(AppTheme.S(top)));
        margin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(AppTheme.S(bottom)));
        margin.AddChild(child);
        return margin;
    }

    /// <summary>
    /// True only for mobile or compact devices that are not in portrait orientation.
    /// </summary>
    private static bool UsesShortLandscape() =>
        (AppTheme.IsMobile || AppTheme.IsCompact) && !AppTheme.IsPortrait;

    /// <summary>
    /// Covers every mobile, compact or portrait case, including those already claimed by
    /// UsesShortLandscape.
    /// </summary>
    private static bool UsesStackedWorkspace() =>
        AppTheme.IsMobile || AppTheme.IsCompact || AppTheme.IsPortrait;

    /// <summary>
    /// Builds the same available-tab list as the section picker, but selecting an item switches
    /// tabs directly with no modal to close.
    /// </summary>
    private Control BuildTabRail()
    {
        var panel = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(AppTheme.S(180), 0) };
        EditorTopBarChrome.StyleDock(panel, EditorTopBarChrome.DockEdge.Left, 8f, 8f);
        var scroll = new DragScroll { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var rail = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rail.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        scroll.AddChild(rail);
        ScrollEdgeFade.Attach(scroll, rail, PlumeActivityTimelineHeightPx);
        panel.AddChild(scroll);
        for (int i = 0; i < TabNames.Length; i++)
        {
            if (!TabAvailable(i)) continue;
            int index = i;
            rail.AddChild(UiKit.NavItem(GarleZa.Loc.T(TabLabels[i]), "", i == _tab, () => SelectTab(index)));
        }
        return panel;
    }

    /// <summary>
    /// With endOnBarGutter, once the scroll enters the tree it keeps its bar inside the flow's
    /// padding, using the second gutter value taken from the back button. Padded always returns a
    /// MarginContainer, so the pattern match succeeds.
    /// </summary>
    private Control BuildFormScroll(float side, float top, bool endOnBarGutter = false)
    {
        var scroll = new DragScroll { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        Control flow = BuildFormFlow(side, top);
        scroll.AddChild(flow);
        if (endOnBarGutter && flow is MarginContainer gutter)
        {
            int padding = EditorTopBarChrome.Gutters(_backButton).Item2;
            scroll.Ready += () => scroll.KeepBarInPadding(gutter, padding);
        }
        ScrollEdgeFade.Attach(scroll, flow, PlumeActivityTimelineHeightPx);
        return scroll;
    }

    private Control BuildFormFlow(float side, float top)
    {
        // Side effect: replaces _form, so only the most recently built flow receives form rows.
        _form = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _form.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        Control flow = Padded(_form, side, top, 0);
        // Vertical Fill overrides Padded's ExpandFill, so the flow's height follows its content
        // rather than stretching to fill the scroll area.
        flow.SizeFlagsVertical = SizeFlags.Fill;
        return flow;
    }

    private Control BuildPreviewWarpControl()
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        row.AddThemeConstantOverride("separation", 0);
        _previewWarpLabel = UiKit.MonoLabel(WarpLabel(_previewWarp), 11, AppTheme.TextPrimary);
        _previewWarpLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _previewWarpLabel.VerticalAlignment = VerticalAlignment.Center;
        // The fixed minimum width keeps the minus and plus buttons from shifting as the warp text
        // changes length.
        _previewWarpLabel.CustomMinimumSize = new Vector2(AppTheme.S(40), 0f);
        row.AddChild(Tool(LucideIcons.Minus, GarleZa.Loc.T("Slower preview time"), () => StepPreviewWarp(-1)));
        row.AddChild(_previewWarpLabel);
        row.AddChild(Tool(LucideIcons.Plus, GarleZa.Loc.T("Faster preview time"), () => StepPreviewWarp(1)));
        return row;
    }

    /// <summary>
    /// Clamps the step to the table's bounds. At either end the index is unchanged and the method
    /// returns early with no click sound: from index 0, stepping by -1 clamps back to 0 and stops.
    /// </summary>
    private void StepPreviewWarp(int direction)
    {
        int next = Math.Clamp(_previewWarpIndex + direction, 0, PreviewWarpLevels.Length - 1);
        if (next == _previewWarpIndex)
            return;
        _previewWarpIndex = next;
        _previewWarp = PreviewWarpLevels[next];
        if (_previewWarpLabel != null)
            _previewWarpLabel.Text = WarpLabel(_previewWarp);
        UiAudio.Instance?.PlayClick();
    }

    /// <summary>
    /// Produces 1, 10, 100 and so on while below the in-system maximum, then appends the maximum
    /// itself. A maximum of 5000 gives 1, 10, 100, 1000, 5000, and a maximum of 1000 gives 1, 10,
    /// 100, 1000 with no duplicate. A maximum of 1 or less yields only that maximum.
    /// </summary>
    private static double[] BuildPreviewWarpLevels()
    {
        var levels = new List<double>();
        for (double r = 1.0; r < TimeWarp.InSystemMaxRate; r *= 10.0)
            levels.Add(r);
        levels.Add(TimeWarp.InSystemMaxRate);
        return levels.ToArray();
    }
}
