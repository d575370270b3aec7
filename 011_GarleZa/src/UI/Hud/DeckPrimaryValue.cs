using GarleZa.UI;
using Godot;
using Godot.Collections;

namespace GarleZa.UI.Hud
{
    // The main number on an instrument deck, with its unit small beside it. The widest
    // reading seen so far, or the reserved text, keeps its width, so a changing digit
    // never shoves a neighbour.
    public partial class DeckPrimaryValue : Control
    {
        string _value = "--";
        string _unit = "";
        Color _color = AppTheme.Deck.Ink;
        int _token = 26;
        float _heldValue;
        float _heldUnit;

        public string Value
        {
            get => _value;
            // Equal text returns early, so re-setting the same reading costs no measure or redraw.
            set { if (_value == value) return; _value = value; Remeasure(); }
        }

        public string Unit
        {
            get => _unit;
            set { if (_unit == value) return; _unit = value; Remeasure(); }
        }

        public Color Color
        {
            get => _color;
            set { if (_color == value) return; _color = value; QueueRedraw(); }
        }

        public Color UnitColor { get; set; } = AppTheme.Deck.Unit;

        // Which font size token the value's own face comes from.
        public int FontToken
        {
            get => _token;
            // Held widths were measured at the old size, so they are cleared rather than kept as a
            // floor.
            set { if (_token == value) return; _token = value; ResetHeld(); }
        }

        // The widest string the value will ever be, reserved ahead of time so that a
        // counter stepping through digits never takes more room than its widest self.
        public string ReserveText { get; set; } = "";

        public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

        /// <summary>
        /// The handler is removed on leaving the tree so a detached control is not re-measured. A
        /// theme change can alter font sizes and scale, which makes the held widths stale.
        /// </summary>
        public override void _EnterTree() => AppTheme.Deck.Changed += ResetHeld;

        public override void _ExitTree() => AppTheme.Deck.Changed -= ResetHeld;

        // Clear the held widths so the next measure starts again from zero.
        public void ResetHeld()
        {
            _heldValue = 0f;
            _heldUnit = 0f;
            Remeasure();
        }

        /// <summary>
        /// Layout is asked again only when a held width grew. A plain digit change just redraws.
        /// </summary>
        void Remeasure()
        {
            var before = new Vector2(_heldValue, _heldUnit);
            Measure();
            if (before != new Vector2(_heldValue, _heldUnit)) UpdateMinimumSize();
            QueueRedraw();
        }

        void Measure()
        {
            int valueSize = AppTheme.Deck.FontSize(_token);
            int unitSize = AppTheme.Deck.FontSize(11);
            // Held widths only grow. For example, "9.8" at 22.3 px holds 23, "12.4" at 30.1 px
            // raises it to 31, and going back to "9.8" keeps 31.
            _heldValue = Mathf.Max(_heldValue, Mathf.Ceil(AppTheme.HudFont
                .GetStringSize(_value, HorizontalAlignment.Left, -1f, valueSize).X));
            if (ReserveText.Length > 0) _heldValue = Mathf.Max(_heldValue, Mathf.Ceil(
                AppTheme.HudFont.GetStringSize(ReserveText, HorizontalAlignment.Left, -1f, valueSize).X));
            // The unit always uses token 11, whatever FontToken is.
            _heldUnit = Mathf.Max(_heldUnit, Mathf.Ceil(
                AppTheme.HudFont.GetStringSize(_unit, HorizontalAlignment.Left, -1f, unitSize).X));
        }

        /// <summary>
        /// The gap stays while a unit width is held, even if the unit is now empty, so the value
        /// does not slide right.
        /// </summary>
        float UnitGap => _unit.Length > 0 || _heldUnit > 0f ? AppTheme.Deck.S(4f) : 0f;

        public override Vector2 _GetMinimumSize()
        {
            // Measured here too, so the first layout sees the initial "--" before any setter has
            // run.
            Measure();
            int valueSize = AppTheme.Deck.FontSize(_token);
            return new Vector2(
                Mathf.Ceil(_heldValue + UnitGap + _heldUnit),
                Mathf.Ceil(AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(valueSize)));
        }

        public override void _Draw()
        {
            Font font = AppTheme.HudFont;
            int valueSize = AppTheme.Deck.FontSize(_token);
            int unitSize = AppTheme.Deck.FontSize(11);
            float baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, valueSize, 0f, Size.Y));
            // Everything is right-aligned. For example, width 100, held unit 20 and gap 4 put the
            // unit at x 80 and the value's right edge at 76.
            float unitRight = Size.X - _heldUnit;
            float valueRight = unitRight - UnitGap;
            // The live width is used, not the held one, so the number always sits against the
            // unit.
            float valueW = font.GetStringSize(_value, HorizontalAlignment.Left, -1f, valueSize).X;
            DrawString(font, new Vector2(Mathf.Round(valueRight - valueW), baseline), _value,
                HorizontalAlignment.Left, -1f, valueSize, _color);
            if (_unit.Length > 0)
                DrawString(font, new Vector2(Mathf.Round(unitRight), baseline), _unit,
                    HorizontalAlignment.Left, -1f, unitSize, UnitColor);
        }
    }
}
