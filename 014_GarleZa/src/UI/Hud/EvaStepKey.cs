/*
 * Draws an EVA step key as a direction arrow, optionally followed by a hint chip. The minimum size
 * is widened so the chip fits beside the base key's content. A framed key that lacks a hint or an
 * arrow is drawn entirely by DeckKey. Otherwise the key paints its own face, or only a press glow
 * when frameless, then draws either a centred arrow or a centred arrow-and-chip group.
 */
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>EVA step key: an arrow, optionally followed by a hint chip. A
/// frameless key only lights its glass while pressed or held.</summary>
public partial class EvaStepKey : DeckKey
{
    public bool Frameless { get; set; }

    public override Vector2 _GetMinimumSize()
    {
        var minimum = base._GetMinimumSize();
        // Without a hint the base size stands; with one, the chip width plus an S(8) gap is added.
        if (Hint.Length == 0) return minimum;
        return new Vector2(
            Mathf.Ceil(minimum.X + DeckChrome.ChipSize(Hint).X + AppTheme.Deck.S(8)),
            minimum.Y);
    }

    public override void _Draw()
    {
        if (!Frameless && (Hint.Length == 0 || Arrow is null)) { base._Draw(); return; }
        // A frameless key with no arrow set still points right.
        var direction = Arrow ?? DeckChrome.Direction.Right;
        var frame = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        if (Frameless)
        {
            if (IsPressed() || Held)
                DeckChrome.Frame(this, frame, AppTheme.Deck.PressLift, Colors.Transparent);
        }
        else
        {
            DrawKeyFace(out _);
        }
        if (Hint.Length == 0)
        {
            // A lone arrow: centred, dimmed while disabled.
            DeckChrome.Triangle(this, frame.GetCenter(),
                AppTheme.Deck.S(5 + (Touch ? 5 : 1)), direction,
                Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink);
            return;
        }
        var chip = DeckChrome.ChipSize(Hint);
        float gap = AppTheme.Deck.S(8);
        float margin = AppTheme.Deck.S(6);
        float arrow = AppTheme.Deck.S(5 + (Touch ? 5 : 1));
        float width = arrow + margin + chip.X;
        // The group is centred, but its left margin never drops below half the gap. In a 100-wide
        // frame a 60-wide group starts 20 in. In a narrow frame it starts at gap/2 and overflows
        // right.
        float x = frame.Position.X + Mathf.Max(gap * 0.5f, (frame.Size.X - width) * 0.5f);
        var color = Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink;
        DeckChrome.Triangle(this, new Vector2(x + arrow * 0.5f, frame.GetCenter().Y), arrow, direction, color);
        var tidy = DeckChrome.Snap(this, new Rect2(
            x + arrow + margin, frame.Position.Y + (frame.Size.Y - chip.Y) * 0.5f,
            chip.X, chip.Y));
        DeckChrome.Chip(this, tidy, Hint, AppTheme.Deck.Unit);
    }
}
