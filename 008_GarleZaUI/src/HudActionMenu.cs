using System;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>The action popup. The popup never covers the spot the anchor
/// occupies — its bottom-left corner sits just up-right of the anchor
/// point, so a thumb can still see what it tapped. Anchored menus track
/// the anchor object's screen position each frame (camera pan /
/// pinch-zoom), and close themselves if the anchor object is removed.
/// *Peer* HUD controls the user may want alongside its actions fill the
/// right-hand column instead (<see cref="SetSideWidget"/>), so the menu
/// never covers them. Every selection path — touch tap, mouse click —
/// fires the same Pressed chain.</summary>
public sealed partial class HudActionMenu : Control
{
    private readonly PanelContainer _chrome = new();
    private readonly VBoxContainer _items = new();
    private readonly HBoxContainer _columns = new();
    private readonly float _width;
    private readonly bool _deck;
    // Deck mode: the whole popup is *one shared frame* — a
    // DeckContextPanel whose body is the same header + rows column the
    // classic popup uses.
    private readonly DeckContextPanel? _panel;
    // Whether the popup is closing. While set, position tracking and
    // hit-testing stop.
    private bool _closing;
    // Target point of the popup: its bottom-left corner when anchored,
    // its top-left corner otherwise.
    private Vector2 _desiredPos;
    // Outside-press intent. Waiting for release keeps a camera drag over
    // the map from accidentally dismissing the menu.
    private Vector2 _outsidePressPos;
    private bool _outsideTracking, _outsideDragged;
    public HudActionMenu(
        string? header = null,
        float width = 272f,
        bool opaque = false,
        bool deck = false)
    {
        _width = width;
        _deck = deck;
        Theme = AppTheme.Shared;
        // Keeps tracking and dismissal running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // The root passes mouse input through, so only the chrome and its children take clicks.
        MouseFilter = MouseFilterEnum.Ignore;
        if (deck)
        {
            // The shared-frame popup: one DeckContextPanel fits the
            // board to its contents. Header + rows are the contents.
            _panel = new DeckContextPanel
            {
                Title = header ?? "",
                Width = width * 0.8f,
                // The panel handles outside presses itself: a clean tap
                // dismisses, a drag across to the map does not.
                Outside = DeckContextPanel.OutsidePress.CloseOnTap,
            };
            _panel.Closed += OnPanelClosed;
            _columns.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(8f)));
            _items.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(3f)));
            _items.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _columns.AddChild(_items);
            _panel.Body.AddChild(_columns);
            AddChild(_panel);
            // Deck mode builds no chrome. _chrome stays unparented, and all positioning belongs to
            // the panel.
            return;
        }
        UiThemeBinding.AddUiStyleboxOverride(
            _chrome, "panel",
            deck ? ActionMenuStyle.DeckChromeBox()
                 : ActionMenuStyle.ChromeBox(opaque));
        AddChild(_chrome);
        MarginContainer margin = new()
        {
            // Deck sizes are in deck space; the fitted frame owns its
            // interior padding, so no second tray margin is added there.
            CustomMinimumSize = deck
                ? AppTheme.Deck.Size(_width * 0.8f, 0f)
                : AppTheme.Size(_width, 0f),
        };
        foreach (string side in new[]
        {
            "margin_left", "margin_right", "margin_top", "margin_bottom",
        })
        {
            // Classic tray: 10 px sides and 8 px top and bottom, scaled.
            margin.AddThemeConstantOverride(side, Mathf.RoundToInt(deck
                ? 0f
                : AppTheme.S(side is "margin_left" or "margin_right" ? 10 : 8)));
        }

        _columns.AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(AppTheme.S(6f)));
        _items.AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(deck
                ? AppTheme.Deck.S(3f)
                : AppTheme.S(4f)));
        _items.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _columns.AddChild(_items);
        margin.AddChild(_columns);
        _chrome.AddChild(margin);
        if (!string.IsNullOrWhiteSpace(header))
        {
            AddHeader(header!);
        }
    }

    /// <summary>Adds a peer control shown beside the menu in the
    /// right-hand column.</summary>
    public void SetSideWidget(Control widget)
    {
        // Centred vertically against the item column.
        widget.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _columns.AddChild(widget);
    }

    /// <summary>Adds the header. A deck panel without a title takes it
    /// as its title instead.</summary>
    public void AddHeader(string text)
    {
        // A header passed to the constructor is already the title, so a later header becomes a
        // row.
        if (_panel is not null && _panel.Title.Length == 0)
        {
            _panel.Title = text;
            return;
        }
        _items.AddChild(_deck
            ? ActionMenuStyle.DeckHeader(text)
            : ActionMenuStyle.HeaderLabel(text, _width));
        AddSeparator();
    }

    /// <summary>Adds a non-interactive note row followed by a separator.</summary>
    public void AddDisabledNote(string text)
    {
        _items.AddChild(_deck
            ? ActionMenuStyle.DeckNote(text)
            : ActionMenuStyle.DisabledNoteLabel(text, _width));
        AddSeparator();
    }

    public void AddWidget(Control widget)
    {
        _items.AddChild(widget);
    }

    /// <summary>Adds one row of side-by-side buttons sharing the menu's
    /// width.</summary>
    public void AddActionRow(params (string Text, Action Action, bool Enabled, bool Destructive)[] actions)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride(
            "separation", Mathf.RoundToInt(AppTheme.S(4f)));
        foreach (var (text, action, enabled, destructive) in actions)
        {
            BaseButton button = _deck
                ? ActionMenuStyle.DeckItem(text, enabled, destructive)
                : ActionMenuStyle.ItemButton(text, enabled, destructive,
                    (_width - 28f) / actions.Length + 24f);
            button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Row buttons run only their action. Unlike AddItem, they never close the menu.
            button.Pressed += action;
            row.AddChild(button);
        }
        _items.AddChild(row);
    }

    /// <summary>Adds one action button; by default selecting it closes
    /// the menu.</summary>
    public void AddItem(
        string text,
        Action action,
        bool enabled = true,
        bool destructive = false,
        bool closeOnSelect = true)
    {
        BaseButton button = _deck
            ? ActionMenuStyle.DeckItem(text, enabled, destructive)
            : ActionMenuStyle.ItemButton(text, enabled, destructive, _width);
        button.Pressed += () =>
        {
            // The action runs first and the menu stays open while it runs. If it throws, Close is
            // not reached.
            action();
            if (closeOnSelect)
            {
                Close();
            }
        };
        _items.AddChild(button);
    }

    public void AddSeparator()
    {
        _items.AddChild(_deck
            ? ActionMenuStyle.DeckSeparator()
            : ActionMenuStyle.Separator());
    }

    /// <summary>Caller-supplied closure mapping a semantic anchor (a
    /// fleet id, a node name, a ship name) to its CURRENT screen
    /// position, or null when it can't be located this frame. Supplying
    /// this makes the menu track its object: it recomputes its position
    /// each frame as the map pans or zooms under it.</summary>
    public Func<Vector2?>? AnchorScreenPos { get; set; }

    /// <summary>Predicate: is the anchored object still there? When it
    /// returns false the popup hides and closes.</summary>
    public Func<bool>? AnchorStillValid { get; set; }

    /// <summary>Live alpha demand of the anchored chip (map idents
    /// only): the popup rides the same fade as its anchor chip, so a chip
    /// that fades away doesn't leave the popup floating. Returns 0..1;
    /// near 0 the popup is hidden. Unset for non-anchored popups.</summary>
    public Func<float>? AnchorVisibility { get; set; }

    // Last alpha applied from AnchorVisibility; -1 until the first tick.
    private float _appliedAnchorAlpha = -1f;

    /// <summary>Offset from the anchor to the popup's bottom-left corner:
    /// up and to the right, so the popup never covers the anchor
    /// itself.</summary>
    private static Vector2 AnchorNudge() => new(AppTheme.S(18f), -AppTheme.S(18f));

    /// <summary>Offset the viewport clamp applied to the anchored
    /// position before tracking took over; re-applied while riding the
    /// anchor.</summary>
    private Vector2 _anchorSlack = Vector2.Zero;

    /// <summary>The anchor path owns the position. Set once the anchor
    /// has moved; from then on the popup follows the anchor with the
    /// stored <see cref="_anchorSlack"/> instead of re-clamping.</summary>
    private bool _anchorRiding;

    /// <summary>Hit-test: is the point inside the popup's drawn box
    /// (header, items, side widget)? A deck panel hit-tests
    /// itself.</summary>
    public bool ContainsPoint(Vector2 point)
    {
        if (_closing)
        {
            return false;
        }
        // A hidden classic popup counts as no hit.
        return _panel is null
            ? IsVisibleInTree() && _chrome.GetGlobalRect().HasPoint(point)
            : _panel.ContainsPoint(point);
    }

    public override void _Process(double delta)
    {
        if (_closing)
        {
            return;
        }
        // Checked before the deck early return, so a deck popup also closes when its anchor goes
        // away.
        if (AnchorStillValid is not null && !AnchorStillValid())
        {
            // The anchored object is gone: hide at once and close.
            Visible = false;
            Close();
            return;
        }
        // AnchorVisibility and AnchorScreenPos are never read for a deck popup after opening.
        if (_panel is not null)
        {
            // Deck cards dock to their anchor, never map-anchored —
            // no tracking callbacks.
            return;
        }
        if (AnchorVisibility is not null)
        {
            // The popup rides the anchored chip's fade; it hides once
            // the chip is nearly transparent.
            float av = Mathf.Clamp(AnchorVisibility(), 0f, 1f);
            // _appliedAnchorAlpha starts at -1 and av lies in 0..1, so the first tick always
            // applies. After that, changes of 0.01 or less are skipped.
            if (Mathf.Abs(av - _appliedAnchorAlpha) > 0.01f)
            {
                _appliedAnchorAlpha = av;
                Modulate = AppTheme.WithA(Colors.White, av);
                Visible = av > 0.02f;
            }
        }
        if (AnchorScreenPos == null)
        {
            return;
        }
        Vector2? screen = AnchorScreenPos();
        // An anchor that can't be located this frame leaves the popup at its last position.
        if (!screen.HasValue)
        {
            return;
        }
        // Follow the anchor whenever it moves at all, in any direction.
        Vector2 target = screen.Value + AnchorNudge();
        // 0.25 is a squared distance, so moves under half a pixel are ignored. This keeps the
        // popup from being repositioned every frame over float jitter.
        if ((target - _desiredPos).LengthSquared() < 0.25f)
        {
            return;
        }
        // From the first real anchor move, the viewport clamp is no longer recomputed. The popup
        // keeps the offset the clamp gave it at open and moves rigidly with the anchor.
        _anchorRiding = true;
        _desiredPos = target;
        ApplyAnchoredPosition();
    }

    /// <summary>Adds the menu under <paramref name="parent"/> (if not yet
    /// parented) and shows it at the anchor, or at
    /// <paramref name="globalPos"/> when there is none.</summary>
    public void ShowAt(Node parent, Vector2 globalPos)
    {
        if (GetParent() is null)
        {
            parent.AddChild(this);
        }
        UiFocus.DisableForTree(this);
        if (_panel is not null)
        {
            // The deck panel handles outside presses itself.
            SetProcessUnhandledInput(false);
            Vector2 at = AnchorScreenPos?.Invoke() ?? globalPos;
            _panel.Open(new Rect2(at, Vector2.Zero));
            return;
        }
        Vector2? anchor = AnchorScreenPos?.Invoke();
        _desiredPos = anchor.HasValue
            ? anchor.Value + AnchorNudge()
            : globalPos;
        Position = _desiredPos;
        // Rows and widgets added after ShowAt change the chrome size. Each change re-runs the
        // clamp, or the anchored path that reuses the slack once riding.
        _chrome.Resized += ClampToViewport;
        // On the frame the menu is added, the chrome has no final size yet. Deferring lets layout
        // settle before the first clamp.
        Callable.From(ClampToViewport).CallDeferred();
        UiFade.Retrigger(_chrome);
    }

    private void ApplyAnchoredPosition()
    {
        // _desiredPos is the bottom-left corner.
        Vector2 topLeft = new(_desiredPos.X, _desiredPos.Y - _chrome.Size.Y);
        if (_anchorRiding)
        {
            Position = topLeft + _anchorSlack;
            return;
        }
        Vector2 clamped = ClampInsideViewport(topLeft);
        // Example: top-left (-20, 280) clamped to (8, 280) stores a slack of (28, 0).
        _anchorSlack = clamped - topLeft;
        Position = clamped;
    }

    private Vector2 ClampInsideViewport(Vector2 topLeft)
    {
        Vector2 view = GetViewport().GetVisibleRect().Size;
        Vector2 size = _chrome.Size;
        float pad = AppTheme.S(8f);
        // Math.Max keeps the upper bound at or above pad. For a popup wider than the view (view
        // 300, size 320, pad 8), the range is 8..8 and the popup pins to the left pad.
        return new Vector2(
            Mathf.Clamp(topLeft.X, pad, Math.Max(pad, view.X - size.X - pad)),
            Mathf.Clamp(topLeft.Y, pad, Math.Max(pad, view.Y - size.Y - pad)));
    }

    private void ClampToViewport()
    {
        // Resized can fire while the menu is out of the tree, where GetViewport is unusable.
        if (!IsInsideTree())
        {
            return;
        }
        if (AnchorScreenPos != null)
        {
            ApplyAnchoredPosition();
            return;
        }
        Position = ClampInsideViewport(_desiredPos);
    }

    public void Close()
    {
        if (_closing)
        {
            return;
        }
        if (_panel is not null)
        {
            // An open panel is closed through its own path. Teardown is left to OnPanelClosed,
            // which is subscribed to Closed in the constructor.
            if (_panel.IsOpen)
            {
                _panel.Close();
                return;
            }
            OnPanelClosed();
            return;
        }
        // Set before anything else, so a second Close (item press plus outside tap) returns early.
        // It also halts tracking and hit-testing during the mobile fade.
        _closing = true;
        SetProcessUnhandledInput(false);
        if (!AppTheme.IsMobile)
        {
            QueueFree();
            return;
        }
        // On mobile the chrome fades out briefly before the menu is freed.
        Tween fade = _chrome.CreateTween();
        fade.TweenProperty(_chrome, "modulate:a", 0f, 0.12f);
        fade.TweenCallback(Callable.From(QueueFree));
    }

    private void OnPanelClosed()
    {
        if (_closing)
        {
            return;
        }
        _closing = true;
        if (_panel is not null && _panel.Sheet && IsInsideTree())
        {
            // Give a sheet panel time to finish closing before freeing.
            GetTree().CreateTimer(0.2).Timeout += () =>
            {
                // The timer outlives the node if the menu is freed some other way within 0.2 s.
                if (IsInstanceValid(this))
                {
                    QueueFree();
                }
            };
            return;
        }
        QueueFree();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch touch:
                // Only the first finger counts. A second finger (pinch-zoom) neither starts nor
                // ends a dismiss.
                if (touch.Index != 0)
                {
                    return;
                }
                if (touch.Pressed)
                {
                    BeginOutsideTap(touch.Position);
                }
                else
                {
                    EndOutsideTap(touch.Position);
                }
                break;
            case InputEventScreenDrag drag:
                if (drag.Index == 0)
                {
                    MoveOutsideTap(drag.Position);
                }
                break;
            case InputEventMouseButton button:
                if (button.ButtonIndex != MouseButton.Left)
                {
                    return;
                }
                if (button.Pressed)
                {
                    BeginOutsideTap(button.Position);
                }
                else
                {
                    EndOutsideTap(button.Position);
                }
                break;
            case InputEventMouseMotion motion:
                // Motion without a prior outside press is ignored, because MoveOutsideTap checks
                // _outsideTracking.
                MoveOutsideTap(motion.Position);
                break;
        }
    }

    private void BeginOutsideTap(Vector2 pos)
    {
        // A press on the popup starts no dismiss. Its own buttons handle it.
        if (_chrome.GetGlobalRect().HasPoint(pos))
        {
            return;
        }
        _outsideTracking = true;
        _outsideDragged = false;
        _outsidePressPos = pos;
    }

    private void MoveOutsideTap(Vector2 pos)
    {
        if (!_outsideTracking || _outsideDragged)
        {
            return;
        }
        // Moving more than 12 scaled pixels marks the press as a camera drag. Releasing then will
        // not dismiss.
        if (pos.DistanceTo(_outsidePressPos) > AppTheme.S(12f))
        {
            _outsideDragged = true;
        }
    }

    private void EndOutsideTap(Vector2 pos)
    {
        if (!_outsideTracking)
        {
            return;
        }
        // Cleared first, so one press yields at most one close attempt.
        _outsideTracking = false;
        if (_outsideDragged)
        {
            return;
        }
        // A press outside that is released back over the popup does not dismiss.
        if (_chrome.GetGlobalRect().HasPoint(pos))
        {
            return;
        }
        Close();
    }
}
