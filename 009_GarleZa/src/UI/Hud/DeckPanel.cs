namespace GarleZa.UI.Hud;

using Godot;

/// <summary>
/// The deck's rectangular panel chassis: a flat fill, a framed outline, and two layout rules.
/// It fits its children across the padded interior and reports their largest minimum size plus
/// the insets as its own minimum size.
/// </summary>
public partial class DeckPanel : Container
{
  /// <summary>Full-interior panel fill (the prompt row / an unfilled band).</summary>
  public Color Fill { get; init; } = AppTheme.Deck.ScrimSolid;

  /// <summary>Vertical interior inset (each side), design px. Null uses the default.</summary>
  public float? VerticalPaddingDesign { get; init; }
  float PadY => AppTheme.Deck.S(VerticalPaddingDesign ?? 6f);
  /// <summary>The component floor on the deck-wide interior insets.</summary>
  static float PadX => AppTheme.Deck.S(8f);

  /// <summary>
  /// Infinity paints the whole height until DrawnHeight limits it.
  /// </summary>
  float _drawnHeight = float.PositiveInfinity;
  public float DrawnHeight
  {
    get => _drawnHeight;
    set
    {
      if (_drawnHeight == value) return;
      _drawnHeight = value;
      QueueRedraw();
    }
  }

  public override void _Ready() =>
    // Containers don't inherit mouse_filter in 4.x.
    MouseFilter = MouseFilterEnum.Stop;

  public override void _EnterTree() =>
    AppTheme.Deck.Changed += OnDeckChanged;
  public override void _ExitTree() =>
    AppTheme.Deck.Changed -= OnDeckChanged;
  /// <summary>
  /// A theme change alters the S() scaling, so the minimum size, child layout and painted frame are
  /// all refreshed.
  /// </summary>
  void OnDeckChanged()
  {
    UpdateMinimumSize();
    QueueSort();
    QueueRedraw();
  }

  /// <summary>
  /// Hidden children take no space. With a 100x20 child, PadX scaled to 8 and PadY to 6, the
  /// minimum is 116x32.
  /// </summary>
  public override Vector2 _GetMinimumSize()
  {
    var childMax = Vector2.Zero;
    for (var i = 0; i < GetChildCount(); i++)
      if (GetChild(i) is Control { Visible: true } c)
        childMax = childMax.Max(c.GetCombinedMinimumSize());
    return new Vector2(
      Mathf.Ceil(childMax.X + 2 * PadX),
      Mathf.Ceil(childMax.Y + 2 * PadY));
  }

  public override void _Notification(int what)
  {
    if (what != NotificationSortChildren) return;
    // Max(0) keeps the interior from going negative when the panel is smaller than its insets.
    var inner = new Rect2(PadX, PadY,
      Mathf.Max(0f, Size.X - 2 * PadX),
      Mathf.Max(0f, Size.Y - 2 * PadY));
    for (var i = 0; i < GetChildCount(); i++)
      if (GetChild(i) is Control c)
        FitChildInRect(c, inner);
  }

  public override void _Draw()
  {
    var h = Mathf.Min(Size.Y, DrawnHeight);
    // A zero or negative height skips the frame entirely.
    if (h <= 0) return;
    DeckChrome.Frame(
      this,
      DeckChrome.Snap(this, new Rect2(Vector2.Zero, new Vector2(Size.X, h))),
      Fill,
      AppTheme.Deck.Line);
  }
  // The foot band's 6-design-px floor, scaled by the deck.
  public static float BottomPad => AppTheme.Deck.S(6f);

  // Inert chrome: clicks in its paint don't pass to the canvas.
  public override void _GuiInput(InputEvent @event)
  {
    if (@event is InputEventMouseButton) AcceptEvent();
  }
}
