using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

// The standing name for one deposit is the dropdown row's chip: a leader from the spot to the chip's
// bottom edge, then the resource name with its richness pips and mine cap, laid out via DeckValueChip.
public sealed partial class DepositTagNode : Node2D
{
    const float LeaderPx = 26;
    const float LeaderWidthPx = 1;

    string _text = "";
    string _shownText = "";

    /// <summary>
    /// -1 differs from any mine count Bind sets, so a Place before Bind still restyles.
    /// </summary>
    int _mines = -1;
    int _cap;
    int _drawnRevision = -1;

    // Measured every Restyle.
    Vector2 _chipSize;
    ResourceKind _kind;

    /// <summary>
    /// NaN never compares equal, so the first Place writes every property.
    /// </summary>
    Vector2 _appliedPosition = new(float.NaN, float.NaN);
    float _appliedScale = float.NaN;
    float _appliedRotation = float.NaN;
    float _appliedAlpha = float.NaN;

    // A hidden Node2D takes no draw.
    bool _shown = true;

    public void Bind(ResourceDeposit deposit)
    {
        _kind = deposit.Kind;
        _text = ResourceKinds.Tag(deposit.Kind) + " " + ProspectText.Pips(deposit.Richness);
        _cap = deposit.MineCap;
        _mines = 0;
        Restyle();
    }

    // Only what changed since the last call is applied.
    public void Place(Vector2 foot, float metresPerPx, float rotation, int mines, float alpha)
    {
        if (foot != _appliedPosition)
        {
            _appliedPosition = foot;
            Position = foot;
        }
        if (metresPerPx != _appliedScale)
        {
            _appliedScale = metresPerPx;
            Scale = new Vector2(metresPerPx, metresPerPx);
        }
        if (rotation != _appliedRotation)
        {
            _appliedRotation = rotation;
            Rotation = rotation;
        }
        if (alpha != _appliedAlpha)
        {
            _appliedAlpha = alpha;
            Modulate = new Color(1, 1, 1, alpha);
        }
        // A theme revision bump re-measures the chip even when the mine count is unchanged, since
        // both text and size depend on the deck theme.
        if (mines != _mines || _drawnRevision != AppTheme.Deck.Revision)
        {
            _mines = mines;
            Restyle();
        }
    }

    // Applied on a change only.
    public void SetShown(bool shown)
    {
        // Skips rewriting Visible when nothing changed.
        if (shown == _shown)
        {
            return;
        }
        _shown = shown;
        Visible = shown;
    }

    // The chip's rectangle in this node's local frame, centred above the leader standing on `foot`.
    public Rect2 ChipRect(Vector2 foot)
    {
        // Example: a 80x20 chip with S(26) = 26 gives a rect at foot + (-40, -46), so its bottom
        // edge meets the leader's top.
        return new Rect2(foot + new Vector2(-_chipSize.X * 0.5f, -AppTheme.Deck.S(LeaderPx) - _chipSize.Y), _chipSize);
    }

    void Restyle()
    {
        _drawnRevision = AppTheme.Deck.Revision;
        // The mine cap is named beside the name and richness.
        _shownText = _text + "  " + BodyResourceSummary.CapText(_mines, _cap);
        // ChipRect reads this size, so it must be measured before the next draw or layout query.
        _chipSize = DeckValueChip.MeasureName(_shownText);
        QueueRedraw();
    }

    public override void _Draw()
    {
        Color ink = AppTheme.ResourceOnArtwork(_kind);
        float line = AppTheme.Deck.S(LeaderWidthPx);
        Vector2 top = new(0, -AppTheme.Deck.S(LeaderPx));
        // Glass under the leader, three times its width.
        DrawLine(Vector2.Zero, top, AppTheme.Deck.Glass, 3 * line, antialiased: false);
        DrawLine(Vector2.Zero, top, ink, line, antialiased: false);
        // Drawn at the local origin because Position already carries the foot.
        DeckValueChip.DrawName(this, ChipRect(Vector2.Zero).Position, _shownText, ink, 1);
    }
}
