/*
 * Shows one part as a clickable row in a results list, with a mini render, the part's name, a meta
 * line and optional lock and note marks. The constructor builds the child layout once, in either a
 * stacked form (meta under the name) or a single-line form (meta to the right). Bind fills in a
 * part and can be called again with others; it changes only properties whose values differ and
 * creates the note and lock labels the first time they are needed. SetSelected and Bind record
 * state that ApplyState turns into plates and text colours. SetInView switches the thumbnail's
 * drawing on or off.
 */
using Godot;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// A part in a results list: the mini render, full name and a caller-supplied meta line; a
/// locked part shows faded.
internal sealed partial class PartSearchRow : Button {
    /// The live mini render; paints only in view.
    private sealed partial class PartThumb : Godot.Control {
        /// <summary>
        /// Opacity of the thumbnail for a locked part; unlocked parts use 1.
        /// </summary>
        private const float LockedAlpha = 0.4f;
        private PartDef? _def;
        private bool _live;

        /// <summary>
        /// Ignores the mouse so clicks reach the row button, and clips so the render stays inside
        /// its square.
        /// </summary>
        public PartThumb() {
            MouseFilter = MouseFilterEnum.Ignore;
            ClipContents = true;
        }

        public void Show(PartDef def, bool locked) {
            float alpha = locked ? LockedAlpha : 1f;
            // Modulate is written only when the alpha actually changes. A change of lock state
            // alone needs no redraw, because modulate applies on top of the drawn content.
            if (!Godot.Mathf.IsEqualApprox(Modulate.A, alpha)) {
                Modulate = AppTheme.WithA(Colors.White, alpha);
            }

            // The same def (by reference) keeps the current drawing, so rebinding an unchanged
            // part queues no redraw.
            if (ReferenceEquals(_def, def)) {
                return;
            }

            _def = def;
            QueueRedraw();
        }

        /// A part spends nothing on drawing until it is on screen; the list reports which rows are.
        public void SetLive(bool live) {
            if (_live == live) {
                return;
            }

            _live = live;
            // A redraw is queued only when turning live; turning off skips it, and the next draw
            // stays empty.
            if (live) {
                QueueRedraw();
            }
        }

        public override void _Draw() {
            // Draws nothing until the row is live and a part has been set.
            if (!_live || _def is null) {
                return;
            }

            PaletteTile.DrawFittedPart(this, new Rect2(Vector2.Zero, Size), _def);
        }
    }

    /// <summary>
    /// Theme item names are cached once so the override calls don't convert strings each time.
    /// </summary>
    private static readonly StringName FontColor = "font_color";
    private static readonly StringName NormalBox = "normal";
    private static readonly StringName HoverBox = "hover";
    private static readonly StringName PressedBox = "pressed";
    private static readonly StringName HoverPressedBox = "hover_pressed";
    private static readonly StringName DisabledBox = "disabled";
    private static readonly StringName FocusBox = "focus";
    private readonly PartThumb _thumb = new PartThumb();
    private readonly HBoxContainer _line;
    private readonly Label _name;
    private readonly Label _meta;
    private readonly HBoxContainer _metaLine;
    private readonly bool _stacked;
    private readonly bool _longMeta;
    private readonly UiStyleBox _restPlate;
    private readonly UiStyleBox _hoverPlate;
    private readonly UiStyleBox _selectedPlate;
    private Label? _lock;
    private Label? _note;
    private bool _selected;
    private bool _locked;
    private bool _emphasis;
    /// <summary>
    /// Null until the first ApplyState, so that first call never matches and always applies the
    /// plates and colours.
    /// </summary>
    private (bool selected, bool locked, bool emphasis)? _applied;
    /// <summary>
    /// Stretch ratio of the name against the meta line's default of 1 in long-meta rows, so the
    /// name gets about 1.4/2.4 of the shared width.
    /// </summary>
    private const float NameShareOfLongMeta = 1.4f;

    public PartSearch.Entry? Entry { get; private set; }

    public PartSearchRow(bool stacked, float height, bool longMeta = false) {
        _stacked = stacked;
        _longMeta = longMeta;
        FocusMode = FocusModeEnum.None;
        ClipText = true;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, height));
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // The resting plate is the surface colour at zero alpha, so an unselected row shows its
        // parent's background.
        _restPlate = Plate(AppTheme.WithA(AppTheme.Surface, 0f));
        _hoverPlate = Plate(AppTheme.ForModes(
            AppTheme.WithA(Colors.White, 0.05f),
            AppTheme.WithA(Colors.Black, 0.05f)));
        _selectedPlate = Plate(AppTheme.AccentMuted);
        // Pressed and hover-pressed always use the selected plate. Normal, hover and disabled
        // depend on selection and are set in ApplyState.
        UiThemeBinding.AddUiStyleboxOverride(this, PressedBox, _selectedPlate);
        UiThemeBinding.AddUiStyleboxOverride(this, HoverPressedBox, _selectedPlate);
        UiThemeBinding.AddUiStyleboxOverride(this, FocusBox, AppTheme.EmptyFocus());
        MarginContainer pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        int horizontal = Mathf.RoundToInt(AppTheme.S(8f));
        pad.AddThemeConstantOverride("margin_left", horizontal);
        // The right margin is 4 scaled units wider than the left.
        pad.AddThemeConstantOverride("margin_right", horizontal + Mathf.RoundToInt(AppTheme.S(4f)));
        pad.AddThemeConstantOverride("margin_top", 0);
        pad.AddThemeConstantOverride("margin_bottom", 0);
        AddChild(pad);

        _line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
        pad.AddChild(_line);

        // Example: if the minimum height came out at 48 and S returned its input, the thumb would
        // be 36 square stacked and 40 single-line.
        float thumbSide = CustomMinimumSize.Y - AppTheme.S(stacked ? 12 : 8);
        _thumb.CustomMinimumSize = new Vector2(thumbSide, thumbSide);
        _thumb.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _line.AddChild(_thumb);

        _name = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
        _name.AddThemeFontOverride("font", AppTheme.SansMediumFont);
        _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _name.VerticalAlignment = VerticalAlignment.Center;
        _name.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _meta = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
        _meta.VerticalAlignment = VerticalAlignment.Center;

        _metaLine = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _metaLine.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));

        if (stacked) {
            VBoxContainer stack = new VBoxContainer {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            };
            stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(1f)));
            stack.AddChild(_name);
            _meta.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _meta.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _metaLine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _metaLine.AddChild(_meta);
            stack.AddChild(_metaLine);
            _line.AddChild(stack);
        } else {
            _line.AddChild(_name);
            // Without long meta, the meta line hugs its content at the right end and the name
            // takes the rest.
            _metaLine.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            if (longMeta) {
                _name.SizeFlagsStretchRatio = NameShareOfLongMeta;
                _metaLine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                _meta.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                _meta.HorizontalAlignment = HorizontalAlignment.Right;
                _meta.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            }

            _metaLine.AddChild(_meta);
            _line.AddChild(_metaLine);
        }

        ApplyState();
    }

    public void Bind(PartSearch.Entry entry, string meta, bool locked, string note) {
        Entry = entry;
        _locked = locked;
        // A non-empty note marks the row as emphasised; it decides the note's visibility and feeds
        // ApplyState.
        _emphasis = note.Length > 0;
        string title = PartPalette.DisplayName(entry.Def);
        string nameText = title;
        if (_name.Text != nameText) {
            _name.Text = nameText;
        }

        // In single-line rows without long meta, a note after the meta gets a dot separator, for
        // example meta "2.1 t" and note "new" show "2.1 t ·" then the note. Long-meta rows skip
        // the dot.
        string metaText = !_longMeta && meta.Length > 0 && note.Length > 0 ? $"{meta} ·" : meta;
        if (_meta.Text != metaText) {
            _meta.Text = metaText;
        }

        if (_meta.Visible != metaText.Length > 0) {
            _meta.Visible = metaText.Length > 0;
        }

        // The note label is made on the first non-empty note and appended after the meta. After
        // that it is only hidden or shown, never removed.
        if (note.Length > 0 && _note is null) {
            _note = UiKit.MonoLabel("", 11, AppTheme.Warning);
            UiThemeBinding.AddUiColorOverride(_note, FontColor, AppTheme.Warning);
            _note.VerticalAlignment = VerticalAlignment.Center;
            _metaLine.AddChild(_note);
        }

        if (_note is not null) {
            if (_note.Text != note) {
                _note.Text = note;
            }

            if (_note.Visible != _emphasis) {
                _note.Visible = _emphasis;
            }
        }

        // Single-line rows always keep the meta line. Stacked rows hide it when there is neither
        // meta nor note, so it takes no space under the name.
        bool metaShown = !_stacked || metaText.Length > 0 || _emphasis;
        if (_metaLine.Visible != metaShown) {
            _metaLine.Visible = metaShown;
        }

        // The lock icon is created on first need and appended to the end of the main line, after
        // the meta line.
        if (locked && _lock is null) {
            _lock = UiKit.IconLabel(LucideIcons.Lock, 12, AppTheme.TextDim);
            UiThemeBinding.AddUiColorOverride(_lock, FontColor, AppTheme.TextDim);
            _lock.VerticalAlignment = VerticalAlignment.Center;
            _line.AddChild(_lock);
        }

        if (_lock is not null && _lock.Visible != locked) {
            _lock.Visible = locked;
        }

        // Tooltips are set only on desktop, e.g. "Name (locked)" for a locked part; other
        // platforms get an empty tooltip.
        string tip = !AppTheme.IsDesktop ? "" : locked ? $"{title} (locked)" : title;
        if (TooltipText != tip) {
            TooltipText = tip;
        }

        // ApplyState runs last so the name colour reflects the lock state just stored.
        _thumb.Show(entry.Def, locked);
        ApplyState();
    }

    /// <summary>
    /// Unchanged selection returns early without touching styles.
    /// </summary>
    public void SetSelected(bool selected) {
        if (_selected == selected) {
            return;
        }

        _selected = selected;
        ApplyState();
    }

    /// Whether the row is in the strip's view; mini-render spend starts where this turns on.
    public void SetInView(bool inView) {
        _thumb.SetLive(inView);
    }

    private static UiStyleBox Plate(UiColor fill) {
        return AppTheme.Box(fill, AppTheme.WithA(AppTheme.Surface, 0f), 2, 0, 0f, 0f);
    }

    private void ApplyState() {
        (bool selected, bool locked, bool emphasis) state = (_selected, _locked, _emphasis);
        if (_applied == state) {
            return;
        }

        _applied = state;
        // A selected row keeps the selected plate in every button state, including hover and
        // disabled.
        UiStyleBox face = _selected ? _selectedPlate : _restPlate;
        UiThemeBinding.AddUiStyleboxOverride(this, NormalBox, face);
        UiThemeBinding.AddUiStyleboxOverride(this, DisabledBox, face);
        UiThemeBinding.AddUiStyleboxOverride(this, HoverBox, _selected ? _selectedPlate : _hoverPlate);
        // Name colour order: selected wins, then locked, then the normal primary text.
        UiThemeBinding.AddUiColorOverride(_name, FontColor,
            _selected ? AppTheme.AccentBright : _locked ? AppTheme.TextSecondary : AppTheme.TextPrimary);
        UiThemeBinding.AddUiColorOverride(_meta, FontColor,
            _selected ? AppTheme.TextPrimary : AppTheme.TextSecondary);
    }
}
