using GarleZa.Core.Sim;
using GarleZa.UI;
using Godot;
using Godot.Collections;

namespace GarleZa.UI.Hud
{
    // A guidance mode's annunciator: the mode's own stencil leads the row, so the pilot
    // can tell which mode it is without reading a word.
    public partial class DeckSasRow : DeckAnnunciator
    {
        public SasHoldMode Mode { get; set; }

        protected override float LeadingWidth => AppTheme.Deck.S(14f);
        protected override Color LitColor => DeckSasGlyph.ColorOf(Mode);

        protected override void DrawLeading(Rect2 slot, Color color)
        {
            Color glyph = DeckSasGlyph.ColorOf(Mode);
            // A mode that is merely on shows its glyph at 70% alpha.
            if (State == Lamp.On) glyph.A *= 0.7f;
            // Checked last so the disabled colour overrides the state dimming.
            if (Disabled) glyph = AppTheme.Deck.Unit;
            // Ticks reach 1.75r ≈ 0.49 of the shorter side, which keeps the glyph inside the slot.
            // For example, 14 px gives r 3.92 and a reach of 6.86.
            float radius = Mathf.Min(slot.Size.X, slot.Size.Y) * 0.28f;
            DeckSasGlyph.Draw(this, slot.GetCenter(), radius, Mode, glyph, AppTheme.Deck.Hairline * 1.5f);
        }
    }
}
