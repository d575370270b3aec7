/*
 * Draws a "seen" check in the success colour, or a hollow dim square when not done, centred in its
 * box. Width comes from the scaled 14 and height from the layout; the property redraws only on an
 * actual change.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>Shared "seen / not yet" glyph: a check or a hollow square.</summary>
public partial class DiscoveryMark : Control
{
    public const float Width = 14f;

    private bool _done;

    public bool Done
    {
        get => _done;
        set
        {
            if (_done == value)
                return;
            _done = value;
            QueueRedraw();
        }
    }

    public DiscoveryMark() => MouseFilter = MouseFilterEnum.Ignore;

    public override Vector2 _GetMinimumSize() => new(Mathf.Ceil(AppTheme.S(Width)), 0f);

    public override void _Draw()
    {
        float s = AppTheme.S(8f);
        Vector2 c = new Vector2(Size.X * 0.5f, Size.Y * 0.5f);
        float th = System.Math.Max(1f, AppTheme.S(1.5f));
        if (_done)
        {
            Color col = AppTheme.Success;
            DrawLine(c + new Vector2(-s * 0.5f, 0f), c + new Vector2(-s * 0.1f, s * 0.4f), col, th, true);
            DrawLine(c + new Vector2(-s * 0.1f, s * 0.4f), c + new Vector2(s * 0.55f, -s * 0.45f), col, th, true);
        }
        else
        {
            // Rounding the half-size and adding 0.5 puts the 1 px outline on pixel centres; at s =
            // 8, e = 3 and the square is 6 wide.
            float e = Mathf.Round(s * 0.35f);
            var r = new Rect2(Mathf.Round(c.X - e) + 0.5f, Mathf.Round(c.Y - e) + 0.5f, e * 2f, e * 2f);
            DrawRect(r, AppTheme.TextDim, false, 1f);
        }
    }
}
