using System;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket;

namespace GarleZa.UI;

/// <summary>
/// One stage's combined cell for the flight HUD: a horizontal fill gauge doubling as the tank
/// selector, with stage-number, short-tag and percentage labels. Each label is drawn twice: once
/// in ink over the whole plate, and once in the sheet-face tone inside a clip that spans only the
/// filled part of the gauge. The same cell can also be configured as a charge readout
/// (<see cref="ConfigureElectric"/>), where a lightning glyph replaces the number and tag.
/// </summary>
public partial class StageBar : Control
{
    private const int TextSize = 8;
    private const string WidestTag = "WWW";
    private const float TapSlop = 8f;

    private static readonly StringName FontName = "font";
    private static readonly StringName FontSizeName = "font_size";
    private static readonly string[] PercentText =
        Enumerable.Range(0, 101).Select(i => i.ToString(CultureInfo.InvariantCulture) + "%").ToArray();
    private readonly HBoxContainer _row = new();
    private readonly Label _icon = new();
    private readonly Label _number = new();
    private readonly Label _tag = new();
    private readonly Label _label = new();
    private readonly Control _inkClip = new();
    private readonly HBoxContainer _inkRow = new();
    private readonly Label _inkIcon = new();
    private readonly Label _inkNumber = new();
    private readonly Label _inkTag = new();
    private readonly Label _inkLabel = new();
    /// <summary>
    /// Negative so the first SyncInkClip always applies.
    /// </summary>
    private float _inkWidth = -1f;
    private float _fillFraction;
    private UiColor _fillColor = Colors.White;

    /// <summary>The normal fuel fill tone.</summary>
    public static UiColor FuelColor => AppTheme.Deck.Ink;

    /// <summary>The sheet face's own text tone, used by the labels drawn inside the fill.</summary>
    public static UiColor LabelColor => AppTheme.Deck.SheetFace;

    /// <summary>Charge normal: the same instrument ink as the adjacent propellant.</summary>
    public static UiColor ChargeColor => AppTheme.Deck.Ink;

    /// <summary>The compact name is kept for existing call sites, but charge is not a second color.</summary>
    public static UiColor ChargeFullColor => AppTheme.Deck.Ink;

    /// <summary>Charge charging.</summary>
    public static UiColor ChargingColor => AppTheme.Deck.Green;

    /// <summary>Charge draining from operations.</summary>
    public static UiColor ChargeDrainColor => AppTheme.Deck.Amber;

    /// <summary>Charge empty.</summary>
    public static UiColor ChargeEmptyColor => AppTheme.Deck.Red;

    /// <summary>The lightning glyph when the cell reports a normal or draining charge.</summary>
    public static UiColor ChargeIconColor => AppTheme.Deck.Amber;

    /// <summary>The lightning glyph when the cell's charge is isolated.</summary>
    public static UiColor ChargeIconIsolatedColor => AppTheme.Deck.Red;

    public bool InteractionLocked { get; set; }

    /// <summary>
    /// The tank this cell selects when tapped. A press remembers the id it started on; a release
    /// only fires when it lands inside the cell and the cell has not been rebound to another tank
    /// in the meantime.
    /// </summary>
    public string TapTankId;

    public Action<string> OnTapped;

    private bool _armed;
    private string _pressedId;
    private Action<string> _pressedTap;
    private Vector2 _pressAt;

    private float _lastDrawnFill = float.NaN;
    private Vector2 _lastMinSize = new(-1f, -1f);
    private string _lastLabelText;
    private int _lastNumber;
    private string _lastTag = "";
    private int _lastPct = -1;
    private string _lastArrow;

    private bool _iconShown;

    /// <summary>Whether the lightning glyph currently wears the isolated tone.</summary>
    private bool _iconIsolated;

    private void OnBarInput(InputEvent ev)
    {
        if (ev is InputEventMouseMotion motion)
        {
            // Slop is scaled by the UI scale, so the drag distance that cancels a tap keeps its
            // visual size on dense screens.
            if (_armed && motion.GlobalPosition.DistanceTo(_pressAt) > AppTheme.S(TapSlop)) CancelPress();
            return;
        }

        if (ev is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b) return;
        // While locked, an armed press is dropped and buttons are still consumed so nothing
        // underneath reacts.
        if (InteractionLocked)
        {
            CancelPress();
            AcceptEvent();
            return;
        }
        // With no tank bound, the event is not accepted and passes on to other controls.
        if (TapTankId == null) return;
        // Desktop mouse taps switch on press; touch (and emulated mouse) taps wait for a release
        // inside the slop window.
        if (b.Pressed)
        {
            // A real desktop mouse selects on press; touch and emulated mouse wait for the
            // release.
            if (AppTheme.IsDesktop && !GarleZa.Engine.PointerInput.IsEmulatedMouse(b))
            {
                OnTapped?.Invoke(TapTankId);
            }
            else
            {
                _armed = true;
                _pressedId = TapTankId;
                // The handler is captured at press time, so the release fires the callback that
                // was bound when the press began.
                _pressedTap = OnTapped;
                _pressAt = b.GlobalPosition;
            }
        }
        else if (_armed)
        {
            // The release belongs to the press, but only fires when it lands inside the cell and
            // the cell still carries the tank it was pressed for.
            var pressedId = _pressedId;
            var tap = _pressedTap;
            // Checks against the cell's local rectangle; a release dragged outside counts as a
            // cancel.
            bool releasedHere = new Rect2(Vector2.Zero, Size).HasPoint(b.Position);
            // If the cell was reconfigured for another tank between press and release, the release
            // is dropped.
            bool notRebound = pressedId == TapTankId;
            CancelPress();
            if (releasedHere && notRebound && pressedId != null) tap?.Invoke(pressedId);
        }
        AcceptEvent();
    }

    public override void _Notification(int what)
    {
        // A cell that is hidden or starts scrolling must not fire on a later release.
        if (what == NotificationVisibilityChanged || what == NotificationScrollBegin)
            CancelPress();
    }

    public void CancelPress()
    {
        _armed = false;
        _pressedId = null;
        _pressedTap = null;
    }

    public override void _Draw()
    {
        _lastDrawnFill = _fillFraction;
        var full = new Rect2(Vector2.Zero, Size);
        DrawRect(full, AppTheme.Deck.Glass, filled: true);
        // Gauge: the empty track is carried by the faceplate; the filled span uses the cell's fill colour.
        var gauge = Mathf.Round(Size.X * _fillFraction);
        if (gauge > 0) DrawRect(new(0, 0, gauge, Size.Y), _fillColor);

        // Control-face hairline, drawn after the fill so the stroke sits over the edge.
        var plate = GarleZa.UI.Hud.DeckChrome.SnapInside(this, full);
        float t = AppTheme.Deck.Hairline;
        // Any fill in ChargeEmptyColor, which includes an isolated charge, gets a red outline.
        var stroke = _fillColor == ChargeEmptyColor ? AppTheme.Deck.Red : AppTheme.Deck.LineStrong;
        // The stroke is inset by half its width so it stays inside the plate; it is skipped when
        // the plate is no wider or taller than the hairline.
        if (plate.Size.X > t && plate.Size.Y > t)
            DrawRect(plate.Grow(-t * 0.5f), stroke, filled: false, width: t);
    }

    /// <summary>
    /// Lays both label rows over the whole cell; the inner row lives inside a clip that spans only
    /// the filled part of the gauge.
    /// </summary>
    private void LayoutInner()
    {
        _row.Position = Vector2.Zero;
        _row.Size = Size;
        _inkRow.Position = Vector2.Zero;
        _inkRow.Size = Size;
        // SyncInkClip returns early when only the width is unchanged, but the clip height follows
        // Size.Y, so the cached width is reset to force a full re-apply after a resize.
        _inkWidth = -1f;
        SyncInkClip();
        QueueRedraw();
    }

    /// <summary>
    /// Position + width of the face clip: it covers the filled span of the gauge.
    /// </summary>
    private void SyncInkClip()
    {
        var w = Mathf.Round(Size.X * _fillFraction);
        if (w == _inkWidth) return;
        _inkWidth = w;
        _inkClip.Position = Vector2.Zero;
        _inkClip.Size = new(w, Size.Y);
    }

    public void RefreshResponsiveLayout()
    {
        var fs = AppTheme.FontSize(TextSize);
        // Both rows get the same size so the face-tone copy lies exactly over the ink copy.
        foreach (var label in new[] { _number, _tag, _label, _icon, _inkNumber, _inkTag, _inkLabel, _inkIcon })
            label.AddThemeFontSizeOverride(FontSizeName, fs);
        var sep = Mathf.RoundToInt(AppTheme.S(2f));
        _row.AddThemeConstantOverride(StageFuelHud.SeparationName, sep);
        _inkRow.AddThemeConstantOverride(StageFuelHud.SeparationName, sep);
        // Tag widths depend on font size, so the fit is redone after a size change.
        FitTag();
        QueueRedraw();
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop; // the whole cell is one tank button

        BuildRow(_row, _icon, _number, _tag, _label, AppTheme.Deck.Ink, ChargeIconColor);
        AddChild(_row);

        // The clip ignores the mouse so the press reaches the whole cell.
        _inkClip.MouseFilter = MouseFilterEnum.Ignore;
        _inkClip.ClipContents = true;
        // Inside the fill, text and glyph both take the sheet-face tone to contrast with the fill.
        BuildRow(_inkRow, _inkIcon, _inkNumber, _inkTag, _inkLabel, LabelColor, LabelColor);
        _inkClip.AddChild(_inkRow);
        AddChild(_inkClip);
        Resized += LayoutInner;
        GuiInput += OnBarInput;
    }

    private static void BuildRow(HBoxContainer row, Label icon, Label number, Label tag, Label percent,
                                 UiColor textColor, UiColor iconColor)
    {
        row.MouseFilter = MouseFilterEnum.Ignore;
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.AddThemeConstantOverride(StageFuelHud.SeparationName, Mathf.RoundToInt(AppTheme.S(2f)));
        icon.MouseFilter = MouseFilterEnum.Ignore;
        icon.Visible = false;
        icon.AddThemeFontOverride("font", LucideIcons.Font);
        icon.Text = LucideIcons.Zap;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.AddThemeFontSizeOverride(FontSizeName, AppTheme.FontSize(TextSize));
        UiThemeBinding.AddUiColorOverride(icon, "font_color", iconColor);
        row.AddChild(icon);

        StyleText(number, textColor);
        number.Visible = false;
        row.AddChild(number);
        StyleText(tag, textColor);
        tag.Visible = false;
        row.AddChild(tag);
        StyleText(percent, textColor);
        percent.HorizontalAlignment = HorizontalAlignment.Center;
        row.AddChild(percent);
    }

    private static void StyleText(Label label, UiColor color)
    {
        label.MouseFilter = MouseFilterEnum.Ignore;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AddThemeFontOverride("font", AppTheme.HudFont);
        label.AddThemeFontSizeOverride(FontSizeName, AppTheme.FontSize(TextSize));
        UiThemeBinding.AddUiColorOverride(label, "font_color", color);
    }

    private void FitTag()
    {
        if (_lastTag.Length == 0) return;
        var font = _tag.GetThemeFont(FontName);
        var fs = _tag.GetThemeFontSize(FontSizeName);
        var widest = font.GetStringSize(WidestTag, fontSize: fs).X;
        // Tags wider than "WWW" are clipped to that width; shorter tags get no minimum and size to
        // their text. Both rows get the same setting so their glyphs stay aligned.
        bool clip = font.GetStringSize(_lastTag, fontSize: fs).X > widest;
        var size = new Vector2(clip ? Mathf.Ceil(widest) : 0f, 0f);
        _tag.ClipText = clip;
        _tag.CustomMinimumSize = size;
        _inkTag.ClipText = clip;
        _inkTag.CustomMinimumSize = size;
    }

    public void Configure(
        double current, double capacity, int number, string tag, float width, float height, UiColor fillColor, UiColor labelColor)
    {
        SetDimensions(width, height);
        // Clears the electric-mode cache so a later ConfigureElectric rebuilds its label and
        // arrow.
        _lastPct = -1;
        _lastArrow = null;
        if (_iconShown)
        {
            _iconShown = false;
            _icon.Visible = false;
            _inkIcon.Visible = false;
        }
        // Zero or negative capacity reads as empty; over-full clamps to 1.
        var fraction = (float)Math.Clamp(capacity > 0 ? current / capacity : 0.0, 0.0, 1.0);
        // Compares against the fill last painted rather than the last configured one, so drift
        // below 0.0005 (0.5 to 0.5004) never forces a repaint, while _fillFraction still takes the
        // new value for the next draw.
        var dirty = Math.Abs(fraction - _lastDrawnFill) > 0.0005f || fillColor != _fillColor;
        _fillFraction = fraction;
        _fillColor = fillColor;
        if (number != _lastNumber)
        {
            _lastNumber = number;
            // A number of zero or less hides the stage number.
            var text = number > 0 ? number.ToString(CultureInfo.InvariantCulture) : "";
            _number.Text = text;
            _number.Visible = number > 0;
            _inkNumber.Text = text;
            _inkNumber.Visible = number > 0;
            dirty = true;
        }
        if (tag != _lastTag)
        {
            _lastTag = tag;
            _tag.Text = tag;
            _tag.Visible = tag.Length > 0;
            _inkTag.Text = tag;
            _inkTag.Visible = tag.Length > 0;
            FitTag();
            dirty = true;
        }
        // Percentages are 0..100, so the precomputed table avoids per-tick formatting.
        var labelText = PercentText[FuelGauge.Percent(current, capacity)];
        if (labelText != _lastLabelText)
        {
            _lastLabelText = labelText;
            _label.Text = labelText;
            _label.Visible = true;
            _inkLabel.Text = labelText;
            _inkLabel.Visible = true;
            dirty = true;
        }
        SyncInkClip();
        if (dirty) QueueRedraw();
    }

    /// <summary>
    /// Charge readout for a stage whose fuel cell doubles as the power cell. Charging adds an up
    /// arrow after the percentage, draining a down arrow; an isolated charge shows neither and
    /// turns the lightning glyph red.
    /// </summary>
    public void ConfigureElectric(
        double current, double capacity, float width, float height, bool charging, bool draining,
        bool isolated = false)
    {
        var capped = capacity > 0 ? Math.Clamp(current / capacity, 0.0, 1.0) : 0.0;
        // The fraction is clamped first, so pct is always 0..100; Math.Round rounds halves to
        // even, so 0.125 gives 12.
        var pct = (int)Math.Round(capped * 100.0);
        // Precedence: isolated, then draining, charging, empty (at most 0.001), full (at least
        // 0.999), normal.
        var fillColor = isolated ? ChargeEmptyColor : draining ? ChargeDrainColor : charging ? ChargingColor : capped <= 0.001 ? ChargeEmptyColor : capped >= 0.999 ? ChargeFullColor : ChargeColor;
        // Follows the same precedence, so an isolated charge shows no arrow even while draining or
        // charging.
        var arrow = isolated ? "" : draining ? " ↓" : charging ? " ↑" : "";

        SetDimensions(width, height);
        var dirty = Math.Abs((float)capped - _lastDrawnFill) > 0.0005f || fillColor != _fillColor;
        _fillColor = fillColor;
        _fillFraction = (float)capped;
        // Electric mode: no number, no tag — the bolt icon stands in.
        if (!_iconShown)
        {
            _iconShown = true;
            _icon.Visible = true;
            _inkIcon.Visible = true;
        }
        // Records 0 and an empty tag so a later Configure sees a change and shows its number and
        // tag again.
        if (_lastNumber != 0) { _lastNumber = 0; _number.Visible = false; _inkNumber.Visible = false; }
        if (_lastTag.Length > 0) { _lastTag = ""; _tag.Visible = false; _inkTag.Visible = false; }
        // Only the ink-row glyph is recoloured; the copy inside the fill keeps LabelColor.
        if (isolated != _iconIsolated)
        {
            _iconIsolated = isolated;
            UiThemeBinding.AddUiColorOverride(_icon, "font_color",
                isolated ? ChargeIconIsolatedColor : ChargeIconColor);
        }
        if (pct != _lastPct || arrow != _lastArrow)
        {
            _lastPct = pct;
            _lastArrow = arrow;
            _lastLabelText = $"{pct}%{arrow}";
            _label.Text = _lastLabelText;
            _label.Visible = true;
            _inkLabel.Text = _lastLabelText;
            _inkLabel.Visible = true;
            dirty = true;
        }
        SyncInkClip();
        if (dirty) QueueRedraw();
    }

    public void SetDimensions(float width, float height)
    {
        var size = new Vector2(width, height);
        // Skips re-assigning an unchanged minimum size, which would otherwise trigger a relayout
        // each tick.
        if (size == _lastMinSize) return;
        _lastMinSize = size;
        CustomMinimumSize = size;
    }
}
