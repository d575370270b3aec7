/*
 * Builds the Shader Lab screens: a list of every shader with its status, and an editor for one
 * shader with a square live preview, a compile status line and Apply and Reset buttons in the page
 * footer. BuildList reads the ShaderOverrides entries, marks each row with one status, and hands a
 * tapped name to the open callback. BuildEditor starts from the shader's draft or its saved text
 * and restarts a one-shot timer on every edit, so ShaderOverrides.Check runs only after typing
 * pauses; the first problem it reports tints its line. A counter shared by Check and Apply lets
 * only the newest result reach the screen. A Target bundles the delegates and texts an editor
 * uses, with Lab routing to ShaderOverrides, and keeps unsaved drafts that outlive the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using GarleZa.Engine;
using static Godot.Control;

namespace GarleZa.UI;

/// <summary>The game's shaders as editable text (the ContentEditor's Shader Lab tab).</summary>
internal static class ShaderLabView
{
    /// <summary>
    /// Seconds of pause after the last edit before the text is compiled; each edit restarts the
    /// wait.
    /// </summary>
    private const double CheckDelaySeconds = 0.5;
    /// <summary>
    /// Scaled minimum height given to the preview square when it is created; both layout branches
    /// of BuildEditor later replace it.
    /// </summary>
    private const float PreviewHeight = 132f;
    /// <summary>How wide the editor/preview columns are, side by side.</summary>
    private const float PreviewColumnWidth = 220f;

    /// <summary>The preview shrinks to fit at the game's short rotated landscape.</summary>
    private const float ShortPreviewHeight = 64f;

    /// <summary>What Shader Lab edits: where a shader's saved text comes from, how it is applied and reset, and
    /// the texts shown for it.</summary>
    internal sealed class Target
    {
        /// <summary>
        /// Shown by BuildEditor's screen header as the label above the shader name.
        /// </summary>
        public required string ParentLabel { get; init; }

        /// <summary>Passed to the screen header along with <see cref="ParentLabel"/>.</summary>
        public bool OnArtwork { get; init; }

        /// <summary>
        /// Returns the text in force for a shader name. The editor falls back to it when there is
        /// no draft, and a text equal to it is not kept as a draft and leaves Apply disabled.
        /// </summary>
        public required Func<string, string> Saved { get; init; }
        /// <summary>
        /// Together with IsRejected, decides whether Reset stays enabled and which text a passing
        /// check or apply shows.
        /// </summary>
        public required Func<string, bool> HasCopy { get; init; }
        public required Func<string, bool> IsRejected { get; init; }
        /// <summary>
        /// Compiles and puts the given code in force for the name; its result is reported the same
        /// way as a background check.
        /// </summary>
        public required Func<SceneTree, string, string, Task<ShaderOverrides.CheckResult>> Apply { get; init; }
        public required Action<string> Reset { get; init; }
        /// <summary>
        /// These texts go through Loc.T where they are shown, not when the target is built.
        /// </summary>
        public required string ResetBody { get; init; }
        public required string LiveText { get; init; }
        public required string AppliedText { get; init; }
        public required string CheckedText { get; init; }
        public string ApplyLabel { get; init; } = GarleZa.Loc.Mark("Apply");

        /// <summary>Unsaved copies, keyed by shader name, so leaving the tab does not lose a draft.</summary>
        public Dictionary<string, string> Drafts { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The default target: BuildEditor uses it when given none, and BuildList reads its drafts for
    /// markers and clears them on Reset all.
    /// </summary>
    internal static readonly Target Lab = new()
    {
        ParentLabel = "SHADER LAB",
        Saved = ShaderOverrides.LocalCode,
        HasCopy = ShaderOverrides.IsModified,
        IsRejected = ShaderOverrides.IsRejected,
        Apply = ShaderOverrides.Apply,
        Reset = ShaderOverrides.Reset,
        ResetBody = GarleZa.Loc.Mark("The game goes back to the original and your edited copy is deleted."),
        LiveText = GarleZa.Loc.Mark("Your copy is live."),
        AppliedText = GarleZa.Loc.Mark("Applied. Your copy is live."),
        CheckedText = GarleZa.Loc.Mark("No errors. Apply to see it in the game."),
    };

    /// <summary>The editing text sizes: LARGER/SMALLER step through these.</summary>
    private static readonly int[] FontSteps = [11, 12, 13, 14, 16, 18];
    /// <summary>
    /// Index into FontSteps, shared by every editor for as long as the app runs; 2 selects size 13.
    /// The text-size buttons clamp it to 0..5.
    /// </summary>
    private static int _fontStep = 2;

    /// <summary>
    /// Words Highlighter colours with AppTheme.Caution; Types get Accent and BuiltIns get Success.
    /// </summary>
    private static readonly string[] Keywords =
    [
        "shader_type", "render_mode", "uniform", "varying", "const", "in", "out", "inout",
        "if", "else", "for", "while", "do", "switch", "case", "default", "break", "continue", "return", "discard",
        "struct", "global", "instance", "group_uniforms", "lowp", "mediump", "highp", "flat", "smooth",
        "true", "false", "source_color", "hint_range", "hint_default_white", "hint_default_black",
        "hint_default_transparent", "hint_screen_texture", "hint_normal",
        "filter_nearest", "filter_linear", "filter_linear_mipmap", "repeat_enable", "repeat_disable",
    ];

    private static readonly string[] Types =
    [
        "void", "bool", "int", "uint", "float",
        "vec2", "vec3", "vec4", "ivec2", "ivec3", "ivec4", "uvec2", "uvec3", "uvec4", "bvec2", "bvec3", "bvec4",
        "mat2", "mat3", "mat4",
        "sampler2D", "sampler2DArray", "sampler3D", "samplerCube",
    ];

    private static readonly string[] BuiltIns =
    [
        "COLOR", "UV", "VERTEX", "TIME", "PI", "TAU", "E", "TEXTURE", "TEXTURE_PIXEL_SIZE",
        "SCREEN_UV", "SCREEN_PIXEL_SIZE", "FRAGCOORD", "NORMAL", "POINT_COORD", "MODEL_MATRIX",
        "CANVAS_MATRIX", "SCREEN_MATRIX", "INSTANCE_CUSTOM", "AT_LIGHT_PASS",
    ];

    /// <summary>The list of every shader.</summary>
    public static void BuildList(Control owner, VBoxContainer stack, Action onBack, Action<string> open, Action repaint)
    {
        UiKit.AddScreenHeader(stack, GarleZa.Loc.T("SHADER LAB"), onBack, "MORE");
        stack.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Experimental. Edit a copy of any shader the game draws with and see it live, in the whole game. To ship a shader with a mod, add it in the mod's editor instead. The original is never changed: Reset brings it back. If a shader crashes the game, your copies are switched off on the next launch."), 13, AppTheme.TextSecondary));
        // While overrides are suspended, a warning and a button to turn them back on come before
        // the list.
        if (ShaderOverrides.Suspended)
        {
            stack.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Your shaders are switched off because the game closed unexpectedly while they were on."), 13, AppTheme.Warning));
            var resume = UiKit.OutlinedButton(GarleZa.Loc.T("Turn my shaders back on"), null, LucideIcons.Power, false, false, true, false);
            // The button is disabled first so a second tap cannot start another Resume. After the
            // await the screen may be gone, so it repaints only if the owner is still valid.
            resume.Pressed += async () =>
            {
                resume.Disabled = true;
                await ShaderOverrides.Resume(owner.GetTree());
                if (GodotObject.IsInstanceValid(owner))
                    repaint();
            };
            stack.AddChild(resume);
        }
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        stack.AddChild(list);
        // Starts true when any draft exists, even one whose shader is no longer listed, so the
        // Reset all button can still appear.
        var anyStatus = Lab.Drafts.Count > 0;
        foreach (var entry in ShaderOverrides.Entries)
        {
            var name = entry.Name;
            string? status = null;
            Color? marker = null;
            // Only one status per row, checked in order: a draft beats a saved copy, which beats a
            // rejected edit, which beats a mod replacement. A shader with both a draft and a saved
            // copy shows "Unapplied edits".
            if (Lab.Drafts.ContainsKey(name))
            {
                status = GarleZa.Loc.T("Unapplied edits");
                marker = AppTheme.Warning;
            }
            else if (ShaderOverrides.IsModified(name))
            {
                status = GarleZa.Loc.T("Modified");
                marker = AppTheme.Accent;
            }
            else if (ShaderOverrides.IsRejected(name))
            {
                status = GarleZa.Loc.T("Has errors, not applied");
                marker = AppTheme.Danger;
            }
            else if (ShaderOverrides.ModSource(name) != null)
            {
                status = GarleZa.Loc.T("Replaced by a mod");
                marker = AppTheme.AccentBright;
            }
            anyStatus |= status != null;
            list.AddChild(UiKit.DetailActionRow(entry.IsInclude ? LucideIcons.Link : LucideIcons.Sparkles, name, Describe(entry),
                () => open(name), status, marker));
        }
        // The Reset all button is added only when something is marked or saved. A row showing only
        // a mod replacement also counts.
        if (!anyStatus && !ShaderOverrides.HasSavedOverrides)
            return;
        // The button goes into the enclosing MenuPage footer; without a page there is nowhere to
        // put it.
        if (MenuPage.Of(stack) is not { } page)
            return;
        page.Footer.AddChild(UiKit.DialogButton(GarleZa.Loc.T("Reset all shaders"), () => UiModal.Confirm(owner, GarleZa.Loc.T("Reset all shaders?"), GarleZa.Loc.T("Every shader goes back to the original and your edited copies are deleted."), GarleZa.Loc.T("RESET ALL"), () =>
        {
            // Drafts are cleared too, so the repainted list has no stale "Unapplied edits" rows.
            ShaderOverrides.ResetAll();
            Lab.Drafts.Clear();
            repaint();
        }, destructive: true), false, true));
    }

    /// <summary>One shader, editable, with its effect on the right beside it. Every place a shader can be edited
    /// shares this layout, the header label saying which.</summary>
    public static void BuildEditor(Control owner, VBoxContainer stack, string name, Action onBack, Action repaint,
        Target? target = null)
    {
        // Callers that pass no target edit through Lab.
        target ??= Lab;
        Dictionary<string, string> drafts = target.Drafts;
        UiKit.AddScreenHeader(stack, name, onBack, target.ParentLabel, target.OnArtwork);
        // A shader that is no longer in the game gets a note instead of an editor.
        if (!ShaderOverrides.TryEntry(name, out var entry))
        {
            stack.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("This shader is not part of the game any more.")));
            return;
        }
        // The preview and its notes follow the editor in place, so the whole screen belongs to one scroll.
        MenuPage.Of(stack)?.UseOwnScrolling();
        // Taken once here for the asynchronous Check and Apply calls below.
        var tree = owner.GetTree();
        var portrait = AppTheme.IsPortrait;
        var shortLandscape = MenuPage.IsShortLandscape;
        // A draft left from an earlier visit wins over the saved text.
        var editor = new CodeEdit
        {
            Name = "ShaderCode",
            Text = drafts.TryGetValue(name, out var draft) ? draft : target.Saved(name),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, AppTheme.S(shortLandscape ? 72 : 160)),
            GuttersDrawLineNumbers = true,
            HighlightCurrentLine = true,
            IndentAutomatic = true,
            AutoBraceCompletionEnabled = true,
            AutoBraceCompletionHighlightMatching = true,
            DrawTabs = false,
            ScrollSmooth = true,
            WrapMode = portrait ? TextEdit.LineWrappingMode.Boundary : TextEdit.LineWrappingMode.None,
            SyntaxHighlighter = Highlighter(),
        };
        // A touch finger drags the text instead of selecting it, and this script is longer than the phone is tall.
        TextEditTouchScroll.Attach(editor);
        editor.AddThemeFontOverride("font", AppTheme.CodeFont);
        editor.AddThemeColorOverride("font_color", AppTheme.TextPrimary);
        editor.AddThemeColorOverride("line_number_color", AppTheme.TextDim);
        editor.AddThemeColorOverride("current_line_color", AppTheme.AccentMuted);
        // Uses the shared size step, so a size picked in one editor carries over to the next.
        ApplyFontStep(editor);
        var status = UiKit.BodyLabel("", 12, AppTheme.TextSecondary);
        status.Name = "ShaderStatus";
        // Stop lets the label receive the taps handled below that jump to the error line.
        status.MouseFilter = MouseFilterEnum.Stop;
        // Hidden until a passing check yields a canvas_item shader for it.
        var preview = new ColorRect
        {
            Name = "ShaderPreview",
            Color = Colors.White,
            Material = new ShaderMaterial(),
            UseParentMaterial = false,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var shaderBox = new PanelContainer { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        // A ratio of 1 with Fit keeps the preview square and centred in whatever space the column
        // gets.
        var shaderColumn = new AspectRatioContainer
        {
            Ratio = 1f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            AlignmentHorizontal = AspectRatioContainer.AlignmentMode.Center,
            AlignmentVertical = AspectRatioContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, AppTheme.S(PreviewHeight)),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        shaderColumn.AddChild(shaderBox);
        shaderBox.AddUiStyleboxOverride("panel", AppTheme.Box(AppTheme.Canvas, AppTheme.EdgeColor(0.09f, 0.16f), 2));
        shaderBox.AddChild(preview);
        var effect = UiKit.BodyLabel(GarleZa.Loc.T("Drawn on a plain square with the shader's default settings, so effects the game feeds with live data can look plain here."), 11, AppTheme.TextDim);
        Control editorColumn;
        if (portrait)
        {
            // One narrow column: the code above, the effect under it. Collapsed by default, so the editor keeps the screen.
            var disclosure = UiKit.Disclosure(GarleZa.Loc.T("Preview"));
            // In portrait the column width constant serves as the square's minimum height.
            shaderColumn.CustomMinimumSize = new Vector2(0, AppTheme.S(PreviewColumnWidth));
            disclosure.Body.AddChild(shaderColumn);
            disclosure.Body.AddChild(effect);
            editorColumn = disclosure;
        }
        else
        {
            var column = new VBoxContainer { CustomMinimumSize = new Vector2(AppTheme.S(PreviewColumnWidth), 0) };
            column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            // Landscape height: ShortPreviewHeight at the short landscape, otherwise the column
            // width, so the square matches the 220-unit column.
            shaderColumn.CustomMinimumSize = new Vector2(0, AppTheme.S(shortLandscape ? ShortPreviewHeight : PreviewColumnWidth));
            if (shortLandscape)
                shaderColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
            column.AddChild(UiKit.SectionLabel(GarleZa.Loc.T("PREVIEW")));
            column.AddChild(shaderColumn);
            // At the short rotated landscape the square fills the band and the note is the thing to give up.
            if (shortLandscape)
                effect.Free();
            else
                column.AddChild(effect);
            editorColumn = column;
        }
        // Modules have no preview.
        editorColumn.Visible = !entry.IsInclude;
        Button? apply = null;
        Button? reset = null;
        // Zero-based index of the tinted error line, or -1 when none is tinted.
        int errorLine = -1;
        // Raised by every Check and every Apply; a result is used only if the counter has not
        // moved since that call began.
        int checkTicket = 0;
        void ClearError()
        {
            // The text may have shrunk since the line was tinted, so an index past the end is only
            // forgotten.
            if (errorLine >= 0 && errorLine < editor.GetLineCount())
                editor.SetLineBackgroundColor(errorLine, Colors.Transparent);
            errorLine = -1;
        }
        void UpdateButtons()
        {
            var text = editor.Text;
            // Apply has nothing to do while the editor shows the text already in force.
            apply!.Disabled = text == target.Saved(name);
            // Reset's own test is never "no draft": after a rejected edit the editor already shows the original,
            // and the override still has to go.
            reset!.Disabled = !target.HasCopy(name) && !target.IsRejected(name) && text == ShaderOverrides.StockCode(name);
        }
        void Report(ShaderOverrides.CheckResult result, string okText)
        {
            ClearError();
            if (result.Ok)
            {
                status.Text = okText;
                status.AddThemeColorOverride("font_color", AppTheme.Success);
                // The preview shader is replaced only when the result carries one and the text is
                // a canvas_item shader; otherwise the square keeps what it showed.
                if (result.Preview != null && IsCanvasShader(editor.Text))
                {
                    ((ShaderMaterial)preview.Material!).Shader = result.Preview;
                    preview.Visible = true;
                }
                return;
            }
            var first = result.Problems[0];
            status.Text = first.Line > 0 ? GarleZa.Loc.F("Line {0}: {1}", first.Line, first.Message) : first.Message;
            status.AddThemeColorOverride("font_color", AppTheme.Danger);
            // A line of 0 or one past the end of the text gets the message without a tint.
            if (first.Line > 0 && first.Line <= editor.GetLineCount())
            {
                errorLine = first.Line - 1;
                editor.SetLineBackgroundColor(errorLine, AppTheme.StatusSurface(AppTheme.Danger));
            }
        }
        // The compiler only runs once typing pauses, so the status never fires mid-word.
        var timer = new Timer { OneShot = true, WaitTime = CheckDelaySeconds };
        // A result that arrives after the screen closed, or after a newer check started, is dropped.
        async void Check()
        {
            var ticket = ++checkTicket;
            var code = editor.Text;
            var result = await ShaderOverrides.Check(tree, name, code);
            // Dropped if the editor was freed or a newer Check or Apply started while this one was
            // awaited.
            if (!GodotObject.IsInstanceValid(editor) || ticket != checkTicket)
                return;
            // Text equal to the saved text shows LiveText when a copy exists and "This is the
            // original." when none does; any other text shows CheckedText.
            Report(result, code == target.Saved(name) ? target.HasCopy(name) ? GarleZa.Loc.T(target.LiveText) : GarleZa.Loc.T("This is the original.") : GarleZa.Loc.T(target.CheckedText));
        }
        var page = MenuPage.Of(stack);
        status.GuiInput += input =>
        {
            // Only a press counts, and only while a line is tinted.
            if (errorLine < 0 || input is not InputEventMouseButton { Pressed: true })
                return;
            editor.SetCaretLine(errorLine);
            editor.CenterViewportToCaret();
            editor.GrabFocus();
        };
        // The draft follows every keystroke, so leaving the tab with another open does not lose it. A replacement
        // of the whole text is one step in the editor's own history.
        void TextChanged()
        {
            var text = editor.Text;
            // Typing back to the saved text drops the draft instead of storing a copy equal to it.
            if (text == target.Saved(name))
                drafts.Remove(name);
            else
                drafts[name] = text;
            UpdateButtons();
            ClearError();
            // Starting the one-shot timer again pushes the pending check later.
            timer.Start();
        }
        void ReplaceText(string text)
        {
            // Identical text is skipped, which avoids an empty undo step and a needless
            // TextChanged.
            if (editor.Text == text)
                return;
            // The select-all and insert are grouped so a single Undo brings back the old text.
            editor.BeginComplexOperation();
            editor.SelectAll();
            editor.InsertTextAtCaret(text);
            editor.EndComplexOperation();
            // The caret returns to the start so the new text is shown from its top.
            editor.SetCaretLine(0);
            editor.SetCaretColumn(0);
        }
        var tools = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tools.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(4)));
        tools.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        tools.AddChild(Tool(LucideIcons.Undo, GarleZa.Loc.T("Undo"), editor.Undo));
        tools.AddChild(Tool(LucideIcons.Redo, GarleZa.Loc.T("Redo"), editor.Redo));
        tools.AddChild(Tool(LucideIcons.Copy, GarleZa.Loc.T("Copy everything"), () => DisplayServer.ClipboardSet(editor.Text)));
        // A shader WRITTEN in an outside editor is how these get made at all, so pasting one in must be one tap.
        tools.AddChild(Tool(LucideIcons.ClipboardPaste, GarleZa.Loc.T("Replace everything with the clipboard"), () =>
        {
            var clipboard = DisplayServer.ClipboardGet();
            // An empty or whitespace-only clipboard leaves the text untouched.
            if (!string.IsNullOrWhiteSpace(clipboard))
                ReplaceText(clipboard);
        }));
        // The step is clamped at 0; the Larger button below clamps it at the last index.
        tools.AddChild(Tool(LucideIcons.Minus, GarleZa.Loc.T("Smaller text"), () => { _fontStep = Math.Max(0, _fontStep - 1); ApplyFontStep(editor); }));
        tools.AddChild(Tool(LucideIcons.Plus, GarleZa.Loc.T("Larger text"), () => { _fontStep = Math.Min(FontSteps.Length - 1, _fontStep + 1); ApplyFontStep(editor); }));
        // Goes through ReplaceText, so loading the stock code can be undone and is kept as a draft
        // when it differs from the saved text.
        tools.AddChild(UiKit.OutlinedButton(GarleZa.Loc.T("Load original"), () => ReplaceText(ShaderOverrides.StockCode(name)), LucideIcons.History, false, false, false, false));
        stack.AddChild(tools);
        // Portrait stacks editor, status and the collapsible preview; landscape puts the preview
        // beside the editor, with the status under both.
        if (portrait)
        {
            stack.AddChild(editor);
            stack.AddChild(status);
            stack.AddChild(editorColumn);
        }
        else
        {
            var body = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
            body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
            body.AddChild(editor);
            body.AddChild(editorColumn);
            stack.AddChild(body);
            stack.AddChild(status);
        }
        // After confirmation the target's Reset runs, the draft is dropped and the whole screen is
        // rebuilt from the saved text.
        reset = UiKit.DialogButton(GarleZa.Loc.T("Reset"), () => UiModal.Confirm(owner, GarleZa.Loc.T("Reset this shader?"), GarleZa.Loc.T(target.ResetBody), GarleZa.Loc.T("RESET"), () =>
        {
            target.Reset(name);
            drafts.Remove(name);
            repaint();
        }, destructive: true), false, true);
        // Built without an action; ApplyNow is attached to Pressed below.
        apply = UiKit.DialogButton(GarleZa.Loc.T(target.ApplyLabel), null, true);
        async void ApplyNow()
        {
            // The pending timer is stopped and the counter raised, so no check started earlier can
            // overwrite the apply result.
            apply.Disabled = true;
            timer.Stop();
            var ticket = ++checkTicket;
            var code = editor.Text;
            var result = await target.Apply(tree, name, code);
            if (!GodotObject.IsInstanceValid(editor) || ticket != checkTicket)
                return;
            // A check that passed is the text that is now in force, so it stops being a draft.
            if (result.Ok && editor.Text == code)
                drafts.Remove(name);
            // After a successful apply the status reads AppliedText while a copy exists, or "This
            // is the original." once none does.
            Report(result, target.HasCopy(name) ? GarleZa.Loc.T(target.AppliedText) : GarleZa.Loc.T("This is the original."));
            // Recomputed here because Apply was disabled at the start and the saved text may now
            // differ.
            UpdateButtons();
        }
        apply.Pressed += ApplyNow;
        // Without a MenuPage the Reset and Apply buttons are not shown.
        page?.Footer.AddChild(reset);
        page?.Footer.AddChild(apply);
        // Connected after the text was set above, so building the screen does not create a draft.
        editor.TextChanged += TextChanged;
        timer.Timeout += Check;
        // A Timer runs only inside the tree; as the editor's child it leaves with the editor.
        editor.AddChild(timer);
        UpdateButtons();
        // The first check runs one delay after the screen opens, so the status appears without any
        // typing.
        timer.Start();
    }

    /// <summary>A square icon button for the editor's own history and clipboard.</summary>
    private static Button Tool(string icon, string tooltip, Action action)
    {
        var button = UiKit.IconButton(icon, action);
        button.TooltipText = tooltip;
        // ShrinkCenter keeps the icon from stretching to the height of taller buttons in the same
        // row.
        button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return button;
    }

    private static void ApplyFontStep(CodeEdit editor) =>
        editor.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(FontSteps[_fontStep]));

    /// <summary>Only a canvas_item shader is shown on the preview square.</summary>
    private static bool IsCanvasShader(string code) =>
        code.Contains("shader_type canvas_item", StringComparison.Ordinal);

    /// <summary>The list subtitle: a plain count for a shader, the same plus its meaning for an include.</summary>
    internal static string Describe(ShaderOverrides.Entry entry)
    {
        // Counts newlines plus one: empty code gives 1, "a\nb" gives 2, and a trailing newline
        // adds one more.
        var lines = 1;
        var code = ShaderOverrides.StockCode(entry.Name);
        for (var i = 0; i < code.Length; i++)
            if (code[i] == '\n')
                lines++;
        return entry.IsInclude
            ? GarleZa.Loc.F("Shared code used by other shaders, {0} lines", lines)
            : GarleZa.Loc.F("{0} lines", lines);
    }

    private static CodeHighlighter Highlighter()
    {
        // A new highlighter for each editor, with the word lists below added as keyword colours.
        var highlighter = new CodeHighlighter
        {
            NumberColor = AppTheme.Warning,
            SymbolColor = AppTheme.TextSecondary,
            FunctionColor = AppTheme.AccentBright,
            MemberVariableColor = AppTheme.TextPrimary,
        };
        foreach (var word in Keywords) highlighter.AddKeywordColor(word, AppTheme.Caution);
        foreach (var word in Types) highlighter.AddKeywordColor(word, AppTheme.Accent);
        foreach (var word in BuiltIns) highlighter.AddKeywordColor(word, AppTheme.Success);
        highlighter.AddColorRegion("//", "", AppTheme.TextDim, lineOnly: true);
        highlighter.AddColorRegion("/*", "*/", AppTheme.TextDim, lineOnly: false);
        highlighter.AddColorRegion("\"", "\"", AppTheme.Success, lineOnly: false);
        highlighter.AddColorRegion("#", "", AppTheme.DangerBright, lineOnly: true);
        return highlighter;
    }
}
