using System;
using Godot;
using GarleZa.Engine.Audio;

namespace GarleZa.UI.Hud;

/// <summary>
/// A cockpit deck panel. It paints a fill and a framed border, and an optional title row at the
/// top that holds the upper-cased title, an optional HELP key (<see cref="TitleKey"/>) and an
/// optional close key. A rule divides the title row from the content, and every child control is
/// fitted into the padded body below it (<see cref="BodyRect"/>).
/// </summary>
public partial class DeckCard : Godot.Container
{
  /// <summary>Base size of the close key's cross, in design units.</summary>
  private const float CloseSlot = 10f;

  /// <summary>
  /// The widest the title may count toward the minimum width, in design units. The drawn title
  /// is elided against the measured row width by <see cref="TitleLine"/>.
  /// </summary>
  private const float MaxTitleDesignWidth = 220f;

  private TextLine _titleLine;
  private Font _titleLineFont;
  private int _titleLineSize;
  private string _titleLineText = "";
  private float _titleLineWidth = -1f;
  private string _title = "";
  private Color _stroke = AppTheme.Deck.Line;
  private Color _titleColor = AppTheme.Deck.Title;
  private Color _fill = AppTheme.Deck.ScrimSolid;
  private bool _closable;
  private bool _closeHover;
  private bool _closePressed;
  private bool _interactive = true;
  private bool _sheetEdge;
  private bool _dragging;
  private Vector2 _grabOffset;
  private float _padX = 8f;
  private float _padY = 6f;
  private float _titleRow = 22f;
  private string _titleKey = "";
  private bool _titleKeyHover;
  private bool _titleKeyPressed;
  private float _bottomInset;

  /// <summary>
  /// The title, stored upper-cased and drawn via <see cref="TitleLine"/> elided to the measured
  /// row width.
  /// </summary>
  public string Title
  {
    get => _title;
    set
    {
      // A null value throws here. Comparing after upper-casing means a change of case alone
      // triggers no relayout.
      var next = value.ToUpperInvariant();
      if (_title == next)
        return;
      _title = next;
      Relayout();
    }
  }

  /// <summary>The frame's stroke color, also used for the sheet edge's top rule.</summary>
  public Color Stroke
  {
    get => _stroke;
    set
    {
      if (_stroke == value)
        return;
      _stroke = value;
      QueueRedraw();
    }
  }

  /// <summary>The title text's color.</summary>
  public Color TitleColor
  {
    get => _titleColor;
    set
    {
      if (_titleColor == value)
        return;
      _titleColor = value;
      QueueRedraw();
    }
  }

  /// <summary>The panel's fill color.</summary>
  public Color Fill
  {
    get => _fill;
    set
    {
      if (_fill == value)
        return;
      _fill = value;
      QueueRedraw();
    }
  }

  public bool Closable
  {
    get => _closable;
    set
    {
      if (_closable == value)
        return;
      _closable = value;
      Relayout();
    }
  }

  /// <summary>Raised when the close key is clicked.</summary>
  public event Action CloseRequested;

  /// <summary>Raised when the HELP key is clicked.</summary>
  public event Action TitleKeyPressed;

  /// <summary>
  /// The HELP key's caption, stored upper-cased and drawn in a framed pill at the right of the
  /// title row, before the close key. Empty hides the key.
  /// </summary>
  public string TitleKey
  {
    get => _titleKey;
    set
    {
      // As with Title, a null value throws, and a change of case alone triggers no relayout.
      var key = value.ToUpperInvariant();
      if (_titleKey == key)
        return;
      _titleKey = key;
      Relayout();
    }
  }

  /// <summary>The title row's height in design units.</summary>
  public float TitleRowDesign
  {
    get => _titleRow;
    set
    {
      if (Mathf.IsEqualApprox(_titleRow, value))
        return;
      _titleRow = value;
      Relayout();
    }
  }

  /// <summary>
  /// Whether the panel stops mouse input; a non-interactive panel lets the mouse pass through.
  /// </summary>
  public bool Interactive
  {
    get => _interactive;
    set
    {
      _interactive = value;
      MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }
  }

  /// <summary>
  /// Whether the panel can be dragged by its title row. Default false. The panel is kept within
  /// the viewport while dragged.
  /// </summary>
  public bool Draggable
  {
    get;
    set;
  }

  /// <summary>Draggable only: raised once when a drag ends.</summary>
  public event Action Dragged;

  /// <summary>
  /// When set, the panel paints its plain fill with a top rule in <see cref="Stroke"/> instead of
  /// the framed border.
  /// </summary>
  public bool SheetEdge
  {
    get => _sheetEdge;
    set
    {
      if (_sheetEdge == value)
        return;
      _sheetEdge = value;
      QueueRedraw();
    }
  }

  /// <summary>Horizontal padding of the title row and body, in design units.</summary>
  public float PadX
  {
    get => _padX;
    set
    {
      if (Mathf.IsEqualApprox(_padX, value))
        return;
      _padX = value;
      Relayout();
    }
  }

  /// <summary>Height in pixels kept free below the body.</summary>
  public float BottomInsetPx
  {
    get => _bottomInset;
    set
    {
      if (Mathf.IsEqualApprox(_bottomInset, value))
        return;
      _bottomInset = value;
      Relayout();
    }
  }

  /// <summary>Vertical padding of the body, in design units.</summary>
  public float PadY
  {
    get => _padY;
    set
    {
      if (Mathf.IsEqualApprox(_padY, value))
        return;
      _padY = value;
      Relayout();
    }
  }

  public override void _Ready()
  {
    // Re-applied on ready so the mouse filter matches Interactive even if MouseFilter was set
    // another way before.
    MouseFilter = _interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    MouseExited += ClearTitleKeyHover;
  }

  public override void _EnterTree()
  {
    // Subscribing only while in the tree means a detached panel neither relayouts on theme changes
    // nor stays referenced by the event.
    AppTheme.Deck.Changed += Relayout;
  }

  public override void _ExitTree()
  {
    AppTheme.Deck.Changed -= Relayout;
  }

  /// <summary>
  /// Recomputes the minimum size, child layout and drawing whenever an input to them changes:
  /// the title, key, close mode, padding, title row height, or the theme.
  /// </summary>
  private void Relayout()
  {
    UpdateMinimumSize();
    QueueSort();
    QueueRedraw();
  }

  /// <summary>Whether the title row is drawn (and reserved): a label or a close key.</summary>
  private bool HasTitleRow => _title.Length > 0 || _closable;

  /// <summary>The title row's height in pixels: 0 when it is hidden.</summary>
  private float TitleHeight => HasTitleRow ? AppTheme.Deck.S(_titleRow) : 0f;

  /// <summary>The HELP key caption's font size: 10px, scaled.</summary>
  private static int TitleKeyFontSize => AppTheme.Deck.FontSize(10);

  /// <summary>
  /// The HELP key's pill rect at the right of the title row, before the close key: empty when
  /// there is no key or no title row.
  /// </summary>
  private Rect2 TitleKeyRect
  {
    get
    {
      // A key alone never creates a title row; without a title or close key the pill has no rect
      // and is neither drawn nor hit.
      if (_titleKey.Length == 0 || !HasTitleRow)
        return default;
      var titleH = TitleHeight;
      // The pill's vertical inset grows by a quarter of whatever the row exceeds 22 units. At
      // scale 1, a 22-unit row gives py 1 and key height 20; a 30-unit row gives py 3 and key
      // height 24.
      var py = AppTheme.Deck.S(1f) + (titleH - AppTheme.Deck.S(22f)) * 0.25f;
      var keyH = Mathf.Round(titleH - 2f * py);
      var font = AppTheme.HudBoldFont;
      var fontSize = TitleKeyFontSize;
      // The pill is at least 1.5 times its height wide, so a one-letter caption still reads as a
      // key. For key height 20 that is at least 30.
      var keyW = Mathf.Ceil(Mathf.Max(
        font.GetStringSize(_titleKey, HorizontalAlignment.Left, -1f, fontSize).X + 2f * AppTheme.Deck.S(5f),
        keyH * 1.5f
      ));
      // With a close key the pill ends where the close square (titleH wide) begins; otherwise it
      // ends at the right padding.
      var right = _closable ? Size.X - titleH : Size.X - AppTheme.Deck.S(_padX);
      return new Rect2(right - keyW, Mathf.Round((titleH - keyH) * 0.5f), keyW, keyH);
    }
  }

  /// <summary>
  /// The content container area: padded, with the title row reserved at the top and the bottom
  /// inset kept free.
  /// </summary>
  public Rect2 BodyRect
  {
    get
    {
      var px = AppTheme.Deck.S(_padX);
      var py = AppTheme.Deck.S(_padY);
      var top = TitleHeight + py;
      return new Rect2(
        px,
        top,
        Mathf.Max(0f, Size.X - 2f * px),
        Mathf.Max(0f, Size.Y - top - py - _bottomInset)
      );
    }
  }

  /// <summary>The close key's square at the right end of the title row.</summary>
  private Rect2 CloseRect
  {
    get
    {
      var titleH = TitleHeight;
      return new Rect2(Size.X - titleH, 0f, titleH, titleH);
    }
  }

  public override Vector2 _GetMinimumSize()
  {
    var content = Vector2.Zero;
    for (var i = 0; i < GetChildCount(); i++)
    {
      // Hidden and top-level children don't count toward the minimum size.
      if (
        GetChild(i) is Control child
        && child.Visible
        && !child.TopLevel
      )
      {
        var minSize = child.GetCombinedMinimumSize();
        content.X = Mathf.Max(content.X, minSize.X);
        content.Y = Mathf.Max(content.Y, minSize.Y);
      }
    }

    // The title row carries the label, the HELP key and the close key.
    var titleW = 0f;
    if (HasTitleRow)
    {
      var font = AppTheme.HudBoldFont;
      var fontSize = AppTheme.Deck.FontSize(11);
      // Capping the title's share keeps a long title from widening the panel; the drawn title is
      // elided to fit instead.
      titleW = Mathf.Min(
        font.GetStringSize(_title, HorizontalAlignment.Left, -1f, fontSize).X,
        AppTheme.Deck.S(MaxTitleDesignWidth)
      ) + (_closable ? TitleHeight : 0f);
      if (_titleKey.Length > 0)
        titleW += AppTheme.Deck.S(6f) + TitleKeyWidthEstimate();
    }

    var px = AppTheme.Deck.S(_padX);
    var py = AppTheme.Deck.S(_padY);
    // Rounded up so the minimum is whole pixels. The bottom inset is already in pixels and is
    // added unscaled.
    return new Vector2(
      Mathf.Ceil(Mathf.Max(content.X, titleW) + 2f * px),
      Mathf.Ceil(TitleHeight + content.Y + 2f * py + _bottomInset)
    );
  }

  /// <summary>
  /// The HELP key pill's width estimate (title-row height, no layout measurement) so a keyed
  /// pane's title row makes room for the key.
  /// </summary>
  private float TitleKeyWidthEstimate()
  {
    // Uses the same width formula as TitleKeyRect, but needs no Size, so it can feed the minimum
    // size before layout.
    var titleH = TitleHeight;
    var py = AppTheme.Deck.S(1f) + (titleH - AppTheme.Deck.S(22f)) * 0.25f;
    return Mathf.Ceil(Mathf.Max(
      AppTheme.HudBoldFont.GetStringSize(_titleKey, HorizontalAlignment.Left, -1f, TitleKeyFontSize).X + 2f * AppTheme.Deck.S(5f),
      (titleH - 2f * py) * 1.5f
    ));
  }

  public override void _Notification(int what)
  {
    if (what != (int)NotificationSortChildren)
      return;
    var body = BodyRect;
    // Every non-top-level child gets the same body rect, so children overlap rather than stack.
    // Hidden ones are fitted too.
    for (var i = 0; i < GetChildCount(); i++)
    {
      if (
        GetChild(i) is Control child
        && !child.TopLevel
      )
        FitChildInRect(child, body);
    }
  }

  public override void _Draw()
  {
    // The panel surface, snapped to the device-pixel grid: either a plain sheet with a top rule
    // or a framed fill.
    var local = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
    // The sheet style drops the frame and keeps only a top rule.
    if (_sheetEdge)
    {
      // The plain fill and a top rule in Stroke.
      DrawRect(local, _fill);
      DeckChrome.HLine(this, local.Position.X, local.End.X, local.Position.Y, _stroke);
    }
    else
      DeckChrome.Frame(this, local, _fill, _stroke);

    if (!HasTitleRow)
      return;
    var titleH = TitleHeight;
    var px = AppTheme.Deck.S(_padX);

    if (_title.Length > 0)
    {
      var font = AppTheme.HudBoldFont;
      var fontSize = AppTheme.Deck.FontSize(11);
      var baseline = DeckChrome.CenteredBaseline(font, fontSize, 0f, titleH);
      // The title may use the row from the left padding up to TitleTextRight.
      var line = TitleLine(font, fontSize, TitleTextRight() - (local.Position.X + px));
      // The text line is placed by its top, so lift the centered baseline by the ascent.
      line.Draw(
        GetCanvasItem(),
        new Vector2(Mathf.Round(local.Position.X + px), Mathf.Round(baseline) - line.GetLineAscent()),
        _titleColor
      );
    }

    if (_titleKey.Length > 0)
    {
      var rect = DeckChrome.Snap(this, TitleKeyRect);
      DeckChrome.Frame(
        this,
        rect,
        _titleKeyPressed ? AppTheme.Deck.PressLift : Colors.Transparent,
        _titleKeyHover ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line
      );
      var font = AppTheme.HudBoldFont;
      var fontSize = TitleKeyFontSize;
      var width = font.GetStringSize(_titleKey, HorizontalAlignment.Left, -1f, fontSize).X;
      var baseline = Mathf.Round(
        DeckChrome.CapCenteredBaseline(fontSize, rect.Position.Y, rect.Size.Y)
      );
      DrawString(
        font,
        new Vector2(Mathf.Round(rect.Position.X + (rect.Size.X - width) * 0.5f), baseline),
        _titleKey,
        HorizontalAlignment.Left,
        -1f,
        fontSize,
        _titleKeyHover || _titleKeyPressed ? AppTheme.Deck.Ink : AppTheme.Deck.Label
      );
    }

    if (_closable)
    {
      // A tall title row frames the close key in a box and draws a larger cross; the cross
      // lights on hover and press.
      var raster = _titleRow > 22f;
      var screw = AppTheme.Deck.S(CloseSlot) * (raster ? 0.8f : 0.5f);
      var mid = CloseRect.GetCenter();
      if (raster)
      {
        var py = AppTheme.Deck.S(1f) + (titleH - AppTheme.Deck.S(22f)) * 0.25f;
        var boxSize = Mathf.Round(titleH - 2f * py);
        var box = DeckChrome.Snap(
          this,
          new Rect2(mid - new Vector2(boxSize, boxSize) * 0.5f, new Vector2(boxSize, boxSize))
        );
        DeckChrome.Frame(
          this,
          box,
          _closePressed ? AppTheme.Deck.PressLift : Colors.Transparent,
          _closeHover ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line
        );
      }

      DeckChrome.Cross(
        this,
        new Rect2(mid - new Vector2(screw, screw) * 0.5f, new Vector2(screw, screw)),
        _closeHover || _closePressed ? AppTheme.Deck.Ink : raster ? AppTheme.Deck.Title : AppTheme.Deck.Label
      );
    }

    // The title/content divider snaps to the device-pixel grid in global canvas coordinates, so
    // it lands on a whole pixel wherever the panel sits.
    var origin = GetGlobalTransformWithCanvas().Origin;
    // Snapping the global Y and converting back keeps the divider on a whole device pixel even
    // when the panel sits at a fractional position.
    var ruleY = AppTheme.Deck.SnapToPixel(origin.Y + titleH) - origin.Y;
    DeckChrome.HLine(this, local.Position.X, local.End.X, ruleY, AppTheme.Deck.Line);
  }

  /// <summary>
  /// Right edge of the title text: 6 units before the HELP pill, else the right padding, else the
  /// close square.
  /// </summary>
  private float TitleTextRight()
  {
    if (_titleKey.Length > 0)
      return TitleKeyRect.Position.X - AppTheme.Deck.S(6f);
    if (!_closable)
      return Size.X - AppTheme.Deck.S(_padX);
    return Size.X - TitleHeight;
  }

  private TextLine TitleLine(Font font, int size, float width)
  {
    // Width is floored and kept at least 1, so a row with no room left still builds a valid line,
    // and small fractional changes don't defeat the cache below.
    width = Mathf.Max(1f, Mathf.Floor(width));
    // The shaped line is reused while text, size, font and width are unchanged, so a redraw
    // doesn't re-shape the title each frame.
    if (
      _titleLine != null
      && _titleLineText == _title
      && _titleLineSize == size
      && _titleLineFont == font
      && Mathf.IsEqualApprox(_titleLineWidth, width)
    )
      return _titleLine;
    _titleLine ??= new TextLine();
    _titleLine.Clear();
    _titleLine.AddString(_title, font, size);
    _titleLine.Width = width;
    _titleLine.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    _titleLineText = _title;
    _titleLineFont = font;
    _titleLineSize = size;
    _titleLineWidth = width;
    return _titleLine;
  }

  public override void _GuiInput(InputEvent @event)
  {
    if (@event is InputEventMouseMotion motion)
    {
      if (_dragging)
      {
        // Subtracting the grab offset keeps the point first grabbed under the pointer.
        MoveTo(motion.GlobalPosition - _grabOffset);
        AcceptEvent();
        return;
      }

      // Key hover is tracked before the closable check, so a panel with a HELP key but no close
      // key still lights its key.
      var keyHover = _titleKey.Length > 0 && TitleKeyRect.HasPoint(motion.Position);
      if (keyHover != _titleKeyHover)
      {
        _titleKeyHover = keyHover;
        QueueRedraw();
      }

      if (!_closable)
        return;
      var over = CloseRect.HasPoint(motion.Position);
      if (over == _closeHover)
        return;
      _closeHover = over;
      QueueRedraw();
      return;
    }

    if (
      @event is InputEventMouseButton button
      && button.ButtonIndex == MouseButton.Left
    )
    {
      var closeHit = _closable && CloseRect.HasPoint(button.Position);
      var keyHit = _titleKey.Length > 0 && TitleKeyRect.HasPoint(button.Position);
      if (button.Pressed)
      {
        // The press records which key it landed on; a key fires only if the release is also over
        // it, so sliding off before release cancels.
        _closePressed = closeHit;
        _titleKeyPressed = keyHit;
        // A drag starts only from the title row and only when the press missed both keys.
        if (closeHit || keyHit)
          QueueRedraw();
        else if (
          Draggable
          && HasTitleRow
          && (button.Position.Y < TitleHeight)
        )
        {
          _dragging = true;
          _grabOffset = button.GlobalPosition - GlobalPosition;
        }
      }
      else
      {
        if (_dragging)
        {
          // Dragged fires on every release that ends a drag, even if the panel never moved.
          _dragging = false;
          Dragged?.Invoke();
        }

        if (_titleKeyPressed)
        {
          _titleKeyPressed = false;
          QueueRedraw();
          if (keyHit)
          {
            UiAudio.Instance?.PlayClick();
            TitleKeyPressed?.Invoke();
          }
        }

        if (_closePressed)
        {
          _closePressed = false;
          QueueRedraw();
          if (closeHit)
          {
            UiAudio.Instance?.PlayClick();
            // The panel only raises the event; closing is left to the listener.
            CloseRequested?.Invoke();
          }
        }
      }

      // Non-interactive panels let even left clicks propagate.
      if (_interactive)
        AcceptEvent();
      return;
    }

    // Other mouse buttons and trackpad gestures are consumed by interactive panels.
    if (
      (@event is InputEventMouseButton || @event is InputEventPanGesture || @event is InputEventMagnifyGesture)
      && _interactive
    )
      AcceptEvent();
  }

  /// <summary>
  /// Clears a lit title-row close/HELP key when the pointer leaves the panel, redrawing only when
  /// one was lit.
  /// </summary>
  private void ClearTitleKeyHover()
  {
    // Redraws only if a key was actually lit.
    if (!_closeHover && !_titleKeyHover)
      return;
    _closeHover = false;
    _titleKeyHover = false;
    QueueRedraw();
  }

  private void MoveTo(Vector2 global)
  {
    var clamp = GetViewportRect();
    // The Max keeps the clamp range valid when the panel is larger than the viewport; the panel is
    // then pinned to the top-left. For a 1280-wide viewport at 0, a 300-wide panel gets x in [0,
    // 980], and a 1400-wide one gets x = 0.
    var x = Mathf.Clamp(
      global.X,
      clamp.Position.X,
      Mathf.Max(clamp.Position.X, clamp.End.X - Size.X)
    );
    var y = Mathf.Clamp(
      global.Y,
      clamp.Position.Y,
      Mathf.Max(clamp.Position.Y, clamp.End.Y - Size.Y)
    );
    GlobalPosition = new Vector2(x, y);
  }
}
