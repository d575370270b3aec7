using Godot;

namespace GarleZa.UI;

/// <summary>
/// Shared keycap affordance for HUD controls. Every element draws the same
/// keycap with a rim stroke — one shared component, so a row of HudButtons
/// matches any future addition and restyling is a single edit.
/// <see cref="Outlined"/> swaps the uniform stroke for the outlined look.
/// </summary>
public partial class HudButton : Button
{
    private float _cut = 8f;
    private HudButtonBg? _bg;
    private bool _outlined = true;
    private UiColor _glyph;
    private bool _groupSelected;
    private KeycapChrome.Variant? _chromeVariant;
    private bool _held;

    /// <summary>Outer corner clip (px).</summary>
    public float Cut
    {
        get => _cut;
        set
        {
            // Approximate compare avoids redraws from float noise.
            if (Mathf.IsEqualApprox(_cut, value)) return;
            _cut = value;
            // Before _Ready only the field changes.
            if (_bg == null) return;
            _bg.Cut = value;
            _bg.QueueRedraw();
        }
    }

    /// <summary>true = outlined stroke (persistent controls);
    /// false = uniform rim stroke (tray-ordered options, toggled tools).</summary>
    public bool Outlined
    {
        get => _outlined;
        set
        {
            if (_outlined == value) return;
            _outlined = value;
            if (_bg == null) return;
            _bg.IsOutlined = value;
            ApplyGlyphColors(true);
            _bg.Wake();
            _bg.QueueRedraw();
        }
    }

    public bool DrawChrome { get; set; } = true;
    public bool DrawGroupFeedback { get; set; } = true;
    public float ContentPaddingX { get; set; } = 12f;
    public bool NeutralGroupText { get; set; } = false;
    public bool GroupSelected
    {
        get => _groupSelected;
        set
        {
            if (_groupSelected == value) return;
            _groupSelected = value;
            ApplyGroupTextColors();
        }
    }

    public KeycapChrome.Variant? ChromeVariant
    {
        get => _chromeVariant;
        set
        {
            if (_chromeVariant == value) return;
            _chromeVariant = value;
            if (_bg == null) return;
            _bg.StyleVariant = value;
            ApplyGlyphColors();
            _bg.Wake();
            _bg.QueueRedraw();
        }
    }

    /// <summary>Physical cell corners (tl, tr, bl, br) — which outer corners
    /// of a stock rim this button clips.</summary>
    public Vector4? GroupCellCorners { get; set; }

    public bool Held
    {
        get => _held;
        set
        {
            if (_held == value) return;
            _held = value;
            _bg?.Wake();
            _bg?.QueueRedraw();
        }
    }

    /// <summary>Glyph-only keycap: icon with no word beneath. Zeroes x padding
    /// so the glyph's horizontal offset is exact; still one shared chrome.</summary>
    public bool IconButton { get; set; } = false;

    /// <summary>Spatial identity accent — this function's rim + glyph. Null
    /// keeps the shared semantic role.</summary>
    public UiColor? Accent { get; set; }

    /// <summary>Solid accent fill with a contrast glyph. Set it over
    /// <see cref="Accent"/>.</summary>
    public bool ContrastGlyph { get; set; } = false;

    /// <summary>Set the spatial accent and redraw. Null resets to the
    /// button's semantic role.</summary>
    public void SetAccent(UiColor? accent)
    {
        if (Accent == accent) return;
        Accent = accent;
        _bg?.QueueRedraw();
    }

    /// <summary>Fill the keycap with one solid color, keeping the keycap
    /// shape. Solid fill ⇒ no outlined stroke, and a contrast glyph. Null
    /// reverts to the themed rim + glyph.</summary>
    public void SetFill(UiColor? fill)
    {
        bool solid = fill.HasValue;
        // Skips only when accent, outline and contrast already all match the requested fill.
        if (Accent == fill && _outlined == !solid && ContrastGlyph == solid) return;
        Accent = fill;
        ContrastGlyph = solid;
        // Sets the field directly so the glyph is recoloured below without preserveDark.
        _outlined = !solid;
        if (_bg == null) return;
        _bg.IsOutlined = !solid;
        ApplyGlyphColors();
        _bg.Wake();
        _bg.QueueRedraw();
    }

    private void ApplyGlyphColors(bool preserveDark = false)
    {
        // Precedence: the Primary variant always takes Cta. A contrast glyph applies only with an
        // accent and no outline. Outlined falls back to TextPrimary; otherwise the fallback is the
        // theme Accent.
        var color = _chromeVariant == KeycapChrome.Variant.Primary
            ? AppTheme.Cta
            : ContrastGlyph && Accent != null && !Outlined
                ? AppTheme.TextPrimary
                : Outlined ? (Accent ?? AppTheme.TextPrimary) : (Accent ?? AppTheme.Accent);
        // Keeps the previous dark-mode glyph colour and takes only the new light one. _glyph is
        // always set here, because _Ready applies glyph colours before _bg exists, and the
        // Outlined setter returns early until then.
        if (preserveDark) color = new UiColor(_glyph.Dark, color.Light);
        _glyph = color;
        this.AddUiColorOverride("font_color", color);
        this.AddUiColorOverride("font_hover_color", color);
        this.AddUiColorOverride("font_pressed_color", color);
        this.AddUiColorOverride("font_hover_pressed_color", color);
        this.AddUiColorOverride("font_disabled_color", AppTheme.DisabledColor(color, 0.35f));
        // The glyph overrides above replace the group text colours, so those are reapplied
        // afterwards to win.
        if (NeutralGroupText) ApplyGroupTextColors();
    }

    private void ApplyGroupTextColors()
    {
        if (!NeutralGroupText) return;
        var color = GroupSelected ? AppTheme.AccentBright : AppTheme.TextPrimary;
        // At rest an unselected label uses TextSecondary, while hover and pressed use TextPrimary.
        this.AddUiColorOverride("font_color", GroupSelected
            ? AppTheme.AccentBright
            : AppTheme.TextSecondary);
        this.AddUiColorOverride("font_hover_color", color);
        this.AddUiColorOverride("font_pressed_color", color);
    }

    public HudButton()
    {
        FocusMode = FocusModeEnum.None;
        Flat = true;
        AutowrapMode = TextServer.AutowrapMode.Off;
        ClipText = false;
    }

    public override void _Ready()
    {
        RefreshContentPadding();
        ApplyGlyphColors();

        // Setters called before _Ready only store fields; the background picks them up here.
        _bg = new HudButtonBg { Btn = this, Cut = _cut, IsOutlined = _outlined,
            StyleVariant = _chromeVariant };
        base.AddChild(_bg);
        // Index 0 so every other child draws over the background.
        MoveChild(_bg, 0);

        Resized += SyncBgSize;
        MouseEntered += () => _bg?.Wake();
        MouseExited += () => _bg?.Wake();
        // Size may not be final during _Ready; Resized covers later changes.
        CallDeferred(MethodName.SyncBgSize);
    }

    public void RefreshContentPadding()
    {
        float padX = IconButton ? 0f : AppTheme.S(ContentPaddingX);
        this.AddUiStyleboxOverride("normal",
            Cf(0f));
        this.AddUiStyleboxOverride("hover",
            Cf(0f));
        // Pressed shifts content down: top grows and bottom shrinks by the same amount, so height
        // is unchanged. With S(4)=4 and PressShift 2, top is 6 and bottom 2, still 8 in total.
        this.AddUiStyleboxOverride("pressed",
            Cf(Keycap.PressShift));
        this.AddUiStyleboxOverride("hover_pressed",
            Cf(Keycap.PressShift));
        this.AddUiStyleboxOverride("focus",
            Cf(0f));
        this.AddUiStyleboxOverride("disabled",
            Cf(0f));
        _bg?.RefreshContentStyles();
        StyleBoxEmpty Cf(float topShift = 0) => new()
        {
            ContentMarginLeft = padX, ContentMarginRight = padX,
            ContentMarginTop = AppTheme.S(4f) + topShift,
            ContentMarginBottom = AppTheme.S(4f) - topShift,
        };
    }

    private void SyncBgSize()
    {
        if (_bg == null) return;
        _bg.Position = Vector2.Zero;
        _bg.Size = Size;
        _bg.QueueRedraw();
    }
}
