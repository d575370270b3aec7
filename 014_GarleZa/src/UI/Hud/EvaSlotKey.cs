using System.Globalization;
using Godot;
using Core = GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI.Hud;

/// <summary>One EVA slot: the part's art inside the key and its count as an
/// engraved chip.</summary>
public partial class EvaSlotKey : DeckAnnunciator
{
    private const float DesktopSide = 40f;
    private const float ArtInset = 5f;
    private const float PlannedArtAlpha = 0.55f;
    /// <summary>Dash length of the magenta planned frame.</summary>
    private const float PlannedDashPx = 4f;

    private Core::PartDef? _part;
    private int _count;
    private bool _planned;

    public EvaSlotKey()
    {
        InkWhenOff = true;
        FocusMode = FocusModeEnum.None;
    }

    public Core::PartDef? Part
    {
        get => _part;
        set
        {
            // The check compares references, so only the same PartDef object skips the redraw.
            if (ReferenceEquals(_part, value)) return;
            _part = value;
            // A key without a part is always disabled.
            Disabled = value is null;
            // A part-less key ignores the mouse so clicks pass through to
            // whatever lies behind it.
            MouseFilter = value is null ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
            QueueRedraw();
        }
    }

    public int Count
    {
        get => _count;
        set { if (_count == value) return; _count = value; QueueRedraw(); }
    }

    /// <summary>Reserved but not yet placed: a dashed magenta frame and a washed
    /// part art.</summary>
    public bool Planned
    {
        get => _planned;
        set { if (_planned == value) return; _planned = value; QueueRedraw(); }
    }

    /// <summary>The line the base key draws gives way to the planned mark when the
    /// part is planned and the lamp is off, so the slot never shows two frames.</summary>
    protected override Color FrameColor => Planned && State == Lamp.Off
        ? Colors.Transparent : base.FrameColor;

    /// <summary>
    /// Clearing Selected sets the lamp to Off whatever state it held before.
    /// </summary>
    public bool Selected { get => State == Lamp.Selected; set => State = value ? Lamp.Selected : Lamp.Off; }

    public override Vector2 _GetMinimumSize()
    {
        // A transparent placeholder is still primary action surface, so the touch
        // minimum applies whether or not it already carries a part.
        float side = Touch ? AppTheme.TouchMin(new Vector2(0, 48)).Y : AppTheme.Deck.S(DesktopSide);
        return new Vector2(Mathf.Ceil(side), Mathf.Ceil(side));
    }

    public override void _Draw()
    {
        if (_part is null)
        {
            // A placeholder is still a carrying object, so it draws the glass
            // plate, not clear air.
            var placeholder = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
            DeckChrome.Frame(this, placeholder, AppTheme.Deck.Glass, AppTheme.Deck.Line);
            return;
        }

        // The key face carries the part's art; a planned, unlit key gets the
        // dashed reserved frame.
        var frame = DrawKeyFace(out var plate);
        if (Planned && State == Lamp.Off)
        {
            // The path is inset by half a hairline so the centred dashed stroke stays inside the
            // frame.
            var reserved = frame.Grow(-AppTheme.Deck.Hairline * 0.5f);
            float dash = AppTheme.Deck.S(PlannedDashPx);
            var ink = AppTheme.Deck.Magenta;
            // The four sides run clockwise: top, right, bottom, left.
            DrawDashedLine(reserved.Position, new Vector2(reserved.End.X, reserved.Position.Y),
                ink, AppTheme.Deck.Hairline, dash, aligned: false);
            DrawDashedLine(new Vector2(reserved.End.X, reserved.Position.Y), reserved.End,
                ink, AppTheme.Deck.Hairline, dash, aligned: false);
            DrawDashedLine(reserved.End, new Vector2(reserved.Position.X, reserved.End.Y),
                ink, AppTheme.Deck.Hairline, dash, aligned: false);
            DrawDashedLine(new Vector2(reserved.Position.X, reserved.End.Y), reserved.Position,
                ink, AppTheme.Deck.Hairline, dash, aligned: false);
        }
        float inset = AppTheme.Deck.S(ArtInset);
        var art = LegendRect(frame, plate, frame.Size.Y).Grow(-inset);
        // Art is skipped when the inset leaves a pixel or less, as on a very small key.
        if (art.Size.X > 1 && art.Size.Y > 1)
        {
            StagePartPreviewTile.DrawArtwork(this, art, _part);
            // Reserved is not placed: a translucent sheet wash over the part art.
            if (Planned)
            {
                // The wash is one pixel larger than the art on every side, so it covers the art's
                // edges.
                var washed = art.Grow(1f);
                var wash = AppTheme.Deck.SheetFace;
                // This alpha replaces whatever alpha SheetFace carries.
                wash.A = 0.45f;
                DrawRect(washed, wash);
            }
        }
        // A count of one, zero or less shows no chip.
        if (Count <= 1) return;

        // Invariant culture keeps the digits the same in every locale, for example "×12".
        string chip = "×" + Count.ToString(CultureInfo.InvariantCulture);
        var size = DeckChrome.ChipSize(chip);
        // The chip is pinned to the bottom-right corner, inset by two hairlines from each edge.
        var bar = new Rect2(frame.End - size - new Vector2(AppTheme.Deck.Hairline * 2, AppTheme.Deck.Hairline * 2), size);
        DeckChrome.Frame(this, bar, AppTheme.Deck.ScrimSolid, AppTheme.Deck.Line);
        var font = AppTheme.HudBoldFont;
        int chipSize = AppTheme.Deck.FontSize(10);
        float tx = font.GetStringSize(chip, fontSize: chipSize).X;
        float y = DeckChrome.CenteredBaseline(font, chipSize, bar.Position.Y, bar.Size.Y);
        DrawString(font, new Vector2(bar.Position.X + (bar.Size.X - tx) * 0.5f, y), chip, fontSize: chipSize,
            modulate: AppTheme.Deck.Ink);
    }
}
