using Godot;

namespace GarleZa.UI;

/// <summary>
/// Toggle row: one hit target with a check glyph boxed inside it.
///
/// <para>
/// The check is drawn by a <see cref="ToggleGlyph"/> child placed at the trailing
/// edge of a labelled row (or the leading edge with <see cref="BoxLeading"/>); the
/// text is moved off it by a content margin of the check plus the label gap.
/// </para>
/// </summary>
public partial class UiToggle : Button
{
    /// <summary>
    /// These are design units, scaled through AppTheme.S like the other sizes.
    /// </summary>
    private const float BoxMetres = 24f;
    private const float RowHeight = 40f;

    /// <summary>The drawn square's side, in viewport px (scales with DPI).</summary>
    public float BoxSide => AppTheme.S(BoxMetres);

    private ToggleGlyph _glyph;
    private bool _boxLeading;

    /// <summary>Which end the check sits on; trailing by default.</summary>
    public bool BoxLeading
    {
        get => _boxLeading;
        set
        {
            if (_boxLeading == value) return;
            _boxLeading = value;
            // Before the node is ready, only the flag is stored, and _Ready applies the styles.
            if (!IsNodeReady()) return;
            ApplyContentStyles();
            SyncGlyph();
        }
    }

    /// <summary>The gap between the check and the text, in design units — 12 by
    /// default.</summary>
    public float LabelGap
    {
        get => _labelGap;
        set
        {
            if (Mathf.IsEqualApprox(_labelGap, value)) return;
            _labelGap = value;
            if (IsNodeReady()) ApplyContentStyles();
        }
    }

    private float _labelGap = 12f;
    /// <summary>
    /// A value of -1 means no styling yet. SyncGlyph compares this with BoxSide to restyle after a
    /// scale change.
    /// </summary>
    private float _styledBoxSide = -1f;

    public UiToggle()
    {
        ToggleMode = true;

        // Flat: the row's state comes from the check glyph, not from one of
        // Godot's button frames.
        Flat = true;
        FocusMode = FocusModeEnum.None;

        // Long labels wrap at word boundaries.
        AutowrapMode = TextServer.AutowrapMode.Word;

        ClipText = false;
        // The row is at least one check wide, and at least the touch minimum tall.
        CustomMinimumSize = new Vector2(BoxSide, AppTheme.TouchMin(new Vector2(0, RowHeight)).Y);

        AddThemeFontOverride("font", AppTheme.HudFont);
    }

    /// <summary>
    /// A labelled on/off row, styled with <see cref="ApplyLabelStyle"/>.
    /// </summary>
    public static UiToggle Labeled(string text, bool pressed = false)
    {
        var toggle = new UiToggle { Text = text, ButtonPressed = pressed };
        ApplyLabelStyle(toggle);
        return toggle;
    }

    /// <summary>
    /// Paints a button as a labelled on/off row: 14 px HUD font with the primary
    /// text colour in every enabled state and the disabled text colour when disabled.
    ///
    /// <para>
    /// Does not touch <c>ButtonPressed</c>, so restyling an already-populated
    /// control keeps the host's pressed state.
    /// </para>
    /// </summary>
    public static void ApplyLabelStyle(Button check)
    {
        check.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        check.AddThemeFontOverride("font", AppTheme.HudFont);

        UiThemeBinding.AddUiColorOverride(check, "font_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(check, "font_pressed_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(check, "font_hover_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(check, "font_hover_pressed_color", AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(check, "font_disabled_color", AppTheme.TextDisabled);

        UiFocus.DisableFor(check);

        // An already-built UiToggle restyles in place; a not-yet-ready one is
        // finished by _Ready.
        if (check is UiToggle self && self.IsNodeReady())
        {
            self.ApplyContentStyles();
            self.SyncGlyph();
        }
    }

    /// <summary>The six content-state styleboxes the content margin steers.</summary>
    private static readonly StringName[] ContentStates =
        ["normal", "hover", "pressed", "hover_pressed", "focus", "disabled"];

    /// <summary>
    /// Label row, text leading: every content state moves the text off the check by
    /// one check-plus-gap of content margin, so the check sits inside the row rather
    /// than painting across the text. Labelless toggles keep all margins zero.
    /// </summary>
    private void ApplyContentStyles()
    {
        _styledBoxSide = BoxSide;
        var labeled = !string.IsNullOrEmpty(Text);
        if (labeled) Alignment = HorizontalAlignment.Left;

        // One empty box is shared by all six content states, so they carry the same margin.
        var content = new StyleBoxEmpty();
        // For example, at scale 1 this is round(24 × 0.72) = 17 plus a gap of 12, which makes a 29
        // px margin.
        float boxSide = Mathf.Round(BoxSide * 0.72f) + AppTheme.S(_labelGap);
        if (labeled && _boxLeading) content.ContentMarginLeft = boxSide;
        else if (labeled) content.ContentMarginRight = boxSide;
        foreach (var state in ContentStates)
            UiThemeBinding.AddUiStyleboxOverride(this, state, content);
    }

    public override void _Ready()
    {
        ApplyContentStyles();
        _glyph = new ToggleGlyph { Owner_ = this };
        AddChild(_glyph);
        // At index 0 the glyph is drawn before any later children.
        MoveChild(_glyph, 0);
        Resized += SyncGlyph;
        Toggled += _ => _glyph?.Wake();
        MouseEntered += () => _glyph?.Wake();
        MouseExited += () => _glyph?.Wake();
        // This is deferred so the first placement uses the button's laid-out Size.
        CallDeferred(MethodName.SyncGlyph);
    }

    /// <summary>Wakes the check glyph so it redraws; for callers that restyle the
    /// button without pressing it.</summary>
    public void SyncVisual() => _glyph?.Wake();

    private void SyncGlyph()
    {
        if (_glyph == null) return;
        // A scale change alters BoxSide, so the margins are rebuilt before the glyph is placed.
        if (!Mathf.IsEqualApprox(_styledBoxSide, BoxSide)) ApplyContentStyles();

        // With a label the check sits at the trailing edge unless BoxLeading is
        // set; without one it fills the whole button.
        bool labeled = !string.IsNullOrEmpty(Text);
        _glyph.Position = labeled && !_boxLeading
            ? new Vector2(Size.X - BoxSide, 0)
            : Vector2.Zero;
        // A labelled glyph spans the full row height.
        _glyph.Size = labeled ? new Vector2(BoxSide, Size.Y) : Size;
        _glyph.QueueRedraw();
    }
}
