using Godot;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Find-craft deck key: the craft's map glyph turned along its outward bearing, with a
/// trailing detail label such as the craft's altitude.
/// </summary>
public sealed partial class FindCraftKey : DeckKey
{
    /// <summary>
    /// One step of the bearing quantisation (2°), so that small jitter in the bearing
    /// does not redraw the key every tick.
    /// </summary>
    const float BearingStepRadians = 0.034906585f;

    /// <summary>
    /// Width template for the detail label, so the key does not change width with every
    /// small change of the value.
    /// </summary>
    private const string DetailTemplate = "99 km";

    private VesselMapIcon _icon;
    private Vector2 _bearing = Vector2.Up;
    /// <summary>
    /// Starts on the step of the initial bearing, so setting a bearing in the same step before any
    /// other change leaves the key undrawn again.
    /// </summary>
    private int _bearingStep = StepOf(Vector2.Up);
    private string _detail = string.Empty;
    private bool _lit, _aimless;

    /// <summary>Which glyph this craft wears.</summary>
    public VesselMapIcon Icon
    {
        get => _icon;
        set { if (_icon != value) { _icon = value; QueueRedraw(); } }
    }

    /// <summary>
    /// The glyph's outward bearing, as a screen-space unit vector. A zero vector marks the
    /// craft as aimless; the bearing only changes when its rounded step changes.
    /// </summary>
    public Vector2 Bearing
    {
        get => _bearing;
        set
        {
            // Written as a negated comparison so a NaN vector also counts as aimless, since any
            // comparison with NaN is false.
            bool aimless = !(value.LengthSquared() > 1e-12f);
            Vector2 clean = aimless ? Vector2.Up : value.Normalized();
            int step = StepOf(clean);
            // When the step is unchanged, the stored bearing keeps its last drawn value, so the
            // drawn glyph can sit up to one step (2°) away from the bearing it was given.
            if (step == _bearingStep && aimless == _aimless)
            {
                return;
            }
            _bearingStep = step;
            _bearing = clean;
            _aimless = aimless;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Step index of the screen angle: Vector2.Up has angle -π/2, giving step -45. Angles near ±π
    /// land on steps 90 and -90, so jitter across that seam still counts as a change.
    /// </summary>
    static int StepOf(Vector2 direction)
        => Mathf.RoundToInt(direction.Angle() / BearingStepRadians);

    /// <summary>Trailing label, e.g. "42 km"; "" before arrival.</summary>
    public string Detail
    {
        get => _detail;
        set
        {
            value ??= string.Empty;
            if (_detail == value)
            {
                return;
            }
            // Widths are measured before the assignment so the old and new text can be compared.
            // Layout is only redone when the width differs.
            bool widthChanged = DetailWidth(_detail) != DetailWidth(value);
            _detail = value;
            if (widthChanged)
            {
                UpdateMinimumSize();
            }
            QueueRedraw();
        }
    }

    /// <summary>
    /// "The key found it": the lamp and the label take the
    /// <see cref="DeckAnnunciator.Lamp.Selected"/> colour while this is true.
    /// </summary>
    public bool Lit
    {
        get => _lit;
        set
        {
            if (_lit == value)
            {
                return;
            }
            _lit = value;
            // A lit key reserves the trailing width even without a detail.
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    protected override Color LampColor
        => _lit ? DeckAnnunciator.ColorOf(DeckAnnunciator.Lamp.Selected) : Colors.Transparent;

    protected override Color TextColor => _lit ? LampColor : base.TextColor;

    protected override float LeadingWidth => AppTheme.Deck.S(Touch ? 16f : 11f);

    protected override float TrailingWidth
        => _detail.Length == 0 && !_lit
            ? 0f
            : Mathf.Ceil(Mathf.Max(DetailWidth(DetailTemplate), DetailWidth(_detail)));

    static float DetailWidth(string text)
        => AppTheme.HudFont.GetStringSize(
                text, HorizontalAlignment.Left, -1f, AppTheme.Deck.FontSize(11))
            .X;

    protected override void DrawTrailing(Rect2 slot, float baseline)
    {
        int fontSize = AppTheme.Deck.FontSize(11);
        // Nothing until a detail arrives.
        if (_detail.Length == 0)
        {
            return;
        }
        DrawString(
            AppTheme.HudFont,
            new Vector2(Mathf.Round(slot.Position.X), baseline),
            _detail,
            HorizontalAlignment.Left, -1f, fontSize,
            AppTheme.Deck.Label);
    }

    /// <summary>
    /// The glyph, drawn centred in the leading slot. Triangle and open-asterisk glyphs step
    /// their centre a tenth of the radius against the bearing; an aimless craft is drawn in
    /// the label colour.
    /// </summary>
    protected override void DrawLeading(Rect2 slot, Color color)
    {
        float radius = slot.Size.X * 0.5f;
        Vector2 center = slot.GetCenter();
#if GARLEZA_OTHER_VERSION // another version's open-asterisk marker: no craft here is drawn with it
        if (_icon == VesselMapIcon.Triangle || _icon == VesselMapIcon.AsteriskOpen)
#else
        if (_icon == VesselMapIcon.Triangle)
#endif
        {
            // With a 20-px slot, radius is 10 and the centre moves 1 px against the bearing.
            center += _bearing * (-radius * 0.1f);
        }

        if (_aimless)
        {
            color = AppTheme.Deck.Label;
        }

        VesselMarkerGlyphPainter.Draw(
            this, _icon, center, _bearing, radius, color, false, AppTheme.Deck.Hairline);
    }
}
