using System.Collections.Generic;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// One lean column of mini state cards for the phone HUD. It shows all its cards at once in a single
/// small stack and hides itself outright when there are none. Each row is one
/// <see cref="HudMiniCard"/>. The host feeds content on demand: <see cref="SetCount"/>, then
/// <see cref="SetCard"/> for each row.
/// </summary>
public partial class HudMiniCards : VBoxContainer
{
    private readonly List<HudMiniCard> _cards = new();
    private float _maximumWidthPx;

    internal System.Action<string>? CardTapped;

    /// <summary>
    /// The column's width ceiling. It is passed on to every card, and negative values are clamped to 0.
    /// </summary>
    public float MaximumWidthPx
    {
        get => _maximumWidthPx;
        set
        {
            value = Mathf.Max(0f, value);
            if (Mathf.IsEqualApprox(_maximumWidthPx, value)) return;
            _maximumWidthPx = value;
            foreach (var card in _cards) card.MaximumWidthPx = value;
            UpdateMinimumSize();
        }
    }

    public override void _Ready()
    {
        // Lets input in the gaps between cards pass through; cards handle their own taps.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        ApplySpacing();
    }

    public override void _EnterTree()
    {
        // Subscribing only while in the tree keeps theme changes from reaching a detached column.
        AppTheme.Deck.Changed += ApplySpacing;
    }

    public override void _ExitTree()
    {
        AppTheme.Deck.Changed -= ApplySpacing;
    }

    private void ApplySpacing()
    {
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4f)));
    }

    /// <summary>Show exactly <paramref name="count"/> card(s), creating more rows as needed. Hide the
    /// column when the count is 0.</summary>
    public void SetCount(int count)
    {
        // Rows are never removed: a smaller count only hides the surplus, so they are reused
        // later. A zero or negative count hides every row and the column.
        while (_cards.Count < count)
        {
            var card = new HudMiniCard { MaximumWidthPx = MaximumWidthPx };
            // Reads CardTapped at tap time, so a handler assigned after the rows exist still
            // receives taps.
            card.Tapped = id => CardTapped?.Invoke(id);
            _cards.Add(card);
            AddChild(card);
        }

        for (var index = 0; index < _cards.Count; index++)
        {
            var shown = index < count;
            if (_cards[index].Visible != shown) _cards[index].Visible = shown;
        }

        var anyShown = count > 0;
        if (Visible != anyShown) Visible = anyShown;

        AlignTitles(count);
    }

    /// <summary>Give every currently-shown card the same label-column width: the widest label's need,
    /// rounded up.</summary>
    private void AlignTitles(int count)
    {
        var widest = 0f;
        for (var index = 0; index < count && index < _cards.Count; index++)
            widest = Mathf.Max(widest, _cards[index].TitleWidth);
        // Rounds up so no label is clipped, e.g. a widest need of 37.2 gives every row 38.
        widest = Mathf.Ceil(widest);
        for (var index = 0; index < count && index < _cards.Count; index++)
            _cards[index].TitleColumn = widest;
    }

    /// <summary>Set the content of slot <paramref name="index"/>. <paramref name="instrumentId"/> identifies
    /// what the card is about.</summary>
    public void SetCard(int index, string instrumentId, string title, string summary)
    {
        // Titles are aligned only in SetCount, so titles set here are aligned at the next SetCount
        // call. The index must be below the highest count requested so far.
        _cards[index].Set(instrumentId, title, summary);
    }

    /// <summary>Whether any currently-shown card represents <paramref name="instrumentId"/>.</summary>
    public bool Shows(string instrumentId)
    {
        // A hidden column reports nothing, even if its rows are still marked visible.
        if (!IsVisibleInTree()) return false;
        foreach (var card in _cards)
            if (card.Visible && card.Id == instrumentId) return true;
        return false;
    }

    /// <summary>Append the hit rect of every currently-shown card to <paramref name="into"/>.</summary>
    public void CollectRects(List<Rect2> into)
    {
        if (!IsVisibleInTree()) return;
        foreach (var card in _cards)
            if (card.IsVisibleInTree()) into.Add(card.GetGlobalRect());
    }

    /// <summary>True if <paramref name="point"/> falls inside the rect of any shown card.</summary>
    public bool IsPointOverCard(Vector2 point)
    {
        if (!IsVisibleInTree()) return false;
        foreach (var card in _cards)
            if (card.IsVisibleInTree() && card.GetGlobalRect().HasPoint(point)) return true;
        return false;
    }
}
