using Godot;

namespace GarleZa.UI;

/// <summary>
/// A collapsible section: a full-width header button whose chevron mirrors the
/// open state, toggling a collapsed UiDisclosureRegion around the body — the
/// design's vertical-accordion pattern.
///
/// Why:
///   - One shared open/closed behaviour keeps dashboards and settings in step,
///     instead of each hand-rolling header + collapsible body.
/// </summary>
public partial class UiDisclosure : PanelContainer
{
    readonly VBoxContainer _stack;
    readonly Label _status;
    readonly Label _title;
    readonly Label _chevron;
    readonly MarginContainer _bodyMargin;
    readonly UiDisclosureRegion _region;
    bool _expanded;

    public VBoxContainer Body { get; }

    public bool Expanded
    {
        get => _expanded;
        set
        {
            // Unchanged values return early, so no animation restarts and no event fires.
            if (_expanded == value) return;
            _expanded = value;
            _region.SetExpanded(value);
            _chevron.Text = value ? LucideIcons.ChevronsUp : LucideIcons.ChevronsDown;
            // Raised when the toggle starts, not when the region's animation ends.
            ExpandedChanged?.Invoke(value);
        }
    }

    public event System.Action<bool> ExpandedChanged;

    public UiDisclosure() : this("") { }

    public UiDisclosure(string title, bool expanded = false)
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        this.AddUiStyleboxOverride("panel", UiKit.RoundBox(AppTheme.WithA(AppTheme.SurfaceRaised, 0.38f),
                                         AppTheme.WithA(AppTheme.TextDim, 0.34f), 1));

        _stack = new VBoxContainer();
        _stack.AddThemeConstantOverride("separation", 0);
        AddChild(_stack);

        var header = new Button
        {
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 42)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        header.AddUiStyleboxOverride("normal", UiKit.RoundBox(Colors.Transparent, Colors.Transparent, 0, 12, 8));
        header.AddUiStyleboxOverride("hover", UiKit.RoundBox(AppTheme.WithA(AppTheme.Accent, 0.08f), Colors.Transparent, 0, 12, 8));
        header.AddUiStyleboxOverride("pressed", UiKit.RoundBox(AppTheme.WithA(AppTheme.Accent, 0.14f), Colors.Transparent, 0, 12, 8));
        header.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        _stack.AddChild(header);

        // Header children ignore the mouse so every click in the row reaches the header button
        // beneath them.
        var headerMargin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        // A Button does not lay out its children, so the margin is anchored to fill it by hand.
        headerMargin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        int headerInset = Mathf.RoundToInt(AppTheme.S(12));
        headerMargin.AddThemeConstantOverride("margin_left", headerInset);
        headerMargin.AddThemeConstantOverride("margin_right", headerInset);
        // The header button itself already provides its 42px vertical spine;
        // this inner ring is only the symmetric left/right background inset.
        headerMargin.AddThemeConstantOverride("margin_top", 0);
        headerMargin.AddThemeConstantOverride("margin_bottom", 0);
        header.AddChild(headerMargin);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        headerMargin.AddChild(row);

        _title = UiKit.HeadingLabel(title, 13, AppTheme.TextPrimary);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _title.VerticalAlignment = VerticalAlignment.Center;
        // Long titles are cut with an ellipsis instead of widening the header and pushing the
        // status and chevron out.
        _title.ClipText = true;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(_title);

        _status = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
        _status.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_status);

        // Expanded shows ChevronsUp (click to close), collapsed ChevronsDown (click to open).
        _chevron = UiKit.IconLabel(expanded ? LucideIcons.ChevronsUp : LucideIcons.ChevronsDown,
                                   14, AppTheme.TextSecondary);
        _chevron.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_chevron);

        // The body lives in its own content region, which owns the shared collapse behaviour.
        _region = new UiDisclosureRegion(expanded);
        _stack.AddChild(_region);

        _bodyMargin = new MarginContainer();
        int margin = Mathf.RoundToInt(AppTheme.S(12));
        int bottomMargin = Mathf.RoundToInt(AppTheme.S(12));
        _bodyMargin.AddThemeConstantOverride("margin_left", margin);
        _bodyMargin.AddThemeConstantOverride("margin_right", margin);
        _bodyMargin.AddThemeConstantOverride("margin_top", margin);
        _bodyMargin.AddThemeConstantOverride("margin_bottom", bottomMargin);
        // The padding sits inside the region body, so it collapses and fades together with the
        // content.
        _region.Body.AddChild(_bodyMargin);

        Body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        _bodyMargin.AddChild(Body);
        // The backing field is set directly, so construction neither animates nor raises
        // ExpandedChanged.
        _expanded = expanded;
        // Toggling through the property keeps the region, chevron and event in step.
        header.Pressed += () => Expanded = !Expanded;
    }

    /// <summary>Small status chip beside the chevron ("NAV", "LIVE",...).</summary>
    public void SetStatus(string text, UiColor color)
    {
        _status.Text = text;
        _status.AddUiColorOverride("font_color", color);
    }

    /// <summary>A trailing header control separate from the disclosure toggle.
    /// The chevron is moved to the leading edge first, so the action follows
    /// the title and status.</summary>
    public void AddHeaderAction(Control action)
    {
        LeadWithChevron();
        // The chevron's parent is the header row, so the action is appended after the status
        // label.
        _chevron.GetParent().AddChild(action);
    }

    /// <summary>
    /// Keeps the expand/collapse glyph at the title's leading edge, so header
    /// actions added later do not push it away from the title.
    /// </summary>
    public void LeadWithChevron()
    {
        // Moving to index 0 again changes nothing, so repeated calls keep the same order.
        _chevron.GetParent().MoveChild(_chevron, 0);
    }

    public void SetTitle(string text, Font font)
    {
        _title.Text = text;
        _title.AddThemeFontOverride("font", font);
    }
}
