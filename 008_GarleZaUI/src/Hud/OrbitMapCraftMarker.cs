using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The craft's place on the orbit chart: an arrowhead along its motion, with optional target and node marks.
/// </summary>
public partial class OrbitMapCraftMarker : Control
{
    private Vector2 _at;
    private Vector2 _nose = Vector2.Up;
    private long _drawnKey = long.MinValue;
    private bool _shown;
    private Vector2? _target;
    private Vector2? _node;

    /// <summary>
    /// Shared by every marker. They are filled and drawn within one _Draw call so no arrays are
    /// allocated per draw.
    /// </summary>
    private static readonly Vector2[] Arrow = new Vector2[5];
    private static readonly Vector2[] FillPoints = new Vector2[4];

    public override void _Ready()
    {
        // This full-rect overlay must not take clicks meant for the chart beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>Places the arrow. A near-zero nose keeps the last direction.</summary>
    public void Show(Vector2 at, Vector2 nose)
    {
        _shown = true;
        _at = at;
        // This threshold means a length under 1e-6.
        if (nose.LengthSquared() > 1e-12f) _nose = nose.Normalized();
        // Position in half pixels, angle in whole degrees. At (100.3, 50.2) facing +X: (201*8191 +
        // 100)*1000003 + 0.
        long key = ((long)Mathf.Round(at.X * 2) * 8191 + (long)Mathf.Round(at.Y * 2)) * 1000003
            + (long)Mathf.Round(Mathf.RadToDeg(_nose.Angle()));
        if (key == _drawnKey) return;
        _drawnKey = key;
        QueueRedraw();
    }

    /// <summary>Marks riding the arrow. Per frame safe: it only repaints when a mark actually moved or changed its nil.</summary>
    public void SetMarks(Vector2? target, Vector2? node)
    {
        // Nullable equality also catches a change between null and a value.
        if (_target == target && _node == node) return;
        _target = target;
        _node = node;
        QueueRedraw();
    }

    public void Hide()
    {
        if (!_shown) return;
        _shown = false;
        // After a Hide, the next Show redraws even at the same spot.
        _drawnKey = long.MinValue;
        QueueRedraw();
    }

    /// <summary>Forgets the last key, so the next Show repaints.</summary>
    public void Invalidate() => _drawnKey = long.MinValue;

    public override void _Draw()
    {
        if (!_shown) return;
        // At least 7 scaled units, otherwise 2.3% of the smaller side. A 600×400 chart gives 9.2.
        float size = Mathf.Max(AppTheme.Deck.S(7f), Mathf.Min(Size.X, Size.Y) * 0.023f);
        var perpendicular = new Vector2(-_nose.Y, _nose.X);
        Arrow[0] = _at + _nose * size;
        Arrow[1] = _at + perpendicular * (size * 0.7f) - _nose * (size * 0.75f);
        Arrow[2] = _at - _nose * (size * 0.3f);
        Arrow[3] = _at - perpendicular * (size * 0.7f) - _nose * (size * 0.75f);
        Arrow[4] = Arrow[0];
        // The wide dark outline goes first, and the fill on top leaves a rim.
        DrawPolyline(Arrow, AppTheme.Deck.ScrimSolid, AppTheme.Deck.S(2f), antialiased: true);
        DrawColoredPolygon(Fill, AppTheme.Deck.Ink);
        if (_target is { } target)
        {
            DrawCircle(target, AppTheme.Deck.S(4.5f), AppTheme.Deck.ScrimSolid);
            DrawArc(target, AppTheme.Deck.S(3f), 0, Mathf.Tau, 16, AppTheme.Deck.Cyan, AppTheme.Deck.Hairline * 1.5f, antialiased: true);
        }
        if (_node is { } node) DrawCircle(node, AppTheme.Deck.S(3f), AppTheme.Deck.Magenta);
    }

    // Arrow without its closing point: the fill takes each of the four corners once.
    private static Vector2[] Fill
    {
        get
        {
            for (var i = 0; i < 4; i++) FillPoints[i] = Arrow[i];
            return FillPoints;
        }
    }
}
