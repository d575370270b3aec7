/*
 * Builds a popup action menu whose rows (headers, notes, separators and buttons) are stacked in a
 * vertical list inside a styled chrome panel, in a regular or deck variant chosen at construction.
 * Callers construct it, add rows, and call PopupAt, which opens it at its measured minimum size,
 * clamped inside the safe area. Rows can still be added after popup, because changes to the
 * chrome's minimum size trigger a deferred resize and reposition. Pressing an item runs its action
 * and then closes the menu, with a short fade on mobile; hiding the popup frees it.
 */
using System;
using Godot;

namespace GarleZa.UI;

public sealed partial class OverlayActionMenu : PopupPanel
{
    /// <summary>
    /// Every row goes into this list, so the order of Add calls is the order on screen.
    /// </summary>
    private readonly VBoxContainer _items = new();
    /// <summary>
    /// Carries the visible background and is the node that is measured and faded, since the popup's
    /// own panel is left empty and transparent.
    /// </summary>
    private readonly PanelContainer _chrome = new();
    /// <summary>
    /// Width requested at construction; regular rows and headers are sized from it.
    /// </summary>
    private readonly float _width;
    private readonly bool _deck;
    /// <summary>
    /// Set once a mobile fade-out starts, so repeated presses during the fade neither rerun actions
    /// nor start a second tween.
    /// </summary>
    private bool _closing;

    public OverlayActionMenu(string header = null, float width = 272f, bool deck = false)
    {
        _width = width;
        _deck = deck;
        Theme = AppTheme.Shared;
        ProcessMode = ProcessModeEnum.Always;
        Exclusive = false;
        // Any hide, including a click outside the popup, frees the menu, so an instance cannot be
        // shown again.
        PopupHide += QueueFree;

        Transparent = true;
        TransparentBg = true;
        this.AddUiStyleboxOverride("panel", new StyleBoxEmpty());
        // Without this override the popup's own panel would draw its theme background behind the
        // transparent window.
        _chrome.AddUiStyleboxOverride("panel", deck ? ActionMenuStyle.DeckChromeBox() : ActionMenuStyle.ChromeBox(false));
        AddChild(_chrome);

        var body = new MarginContainer
        {
            CustomMinimumSize = deck ? AppTheme.Deck.Size(width * 0.8f, 0f) : AppTheme.Size(width, 0f),
        };
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            // Horizontal padding is 10 and vertical padding is 8 before scaling; the deck variant
            // sets all four to zero.
            var value = side == "margin_left" || side == "margin_right" ? 10 : 8;
            body.AddThemeConstantOverride(side, Mathf.RoundToInt(deck ? 0f : AppTheme.S(value)));
        }
        _items.AddThemeConstantOverride("separation", Mathf.RoundToInt(deck ? AppTheme.Deck.S(3f) : AppTheme.S(4f)));
        body.AddChild(_items);
        _chrome.AddChild(body);

        // A null, empty or whitespace-only header adds no header row.
        if (!string.IsNullOrWhiteSpace(header))
            AddHeader(header);
    }

    private void CloseFading()
    {
        // Off mobile the menu is freed at once and _closing is never set.
        if (!AppTheme.IsMobile)
        {
            QueueFree();
            return;
        }
        if (_closing)
            return;
        _closing = true;
        var tween = _chrome.CreateTween();
        tween.TweenProperty(_chrome, "modulate:a", 0f, 0.12f);
        tween.TweenCallback(Callable.From(QueueFree));
    }

    public void AddHeader(string text)
    {
        _items.AddChild(_deck ? ActionMenuStyle.DeckHeader(text) : ActionMenuStyle.HeaderLabel(text, _width));
        AddSeparator();
    }

    public void AddDisabledNote(string text)
    {
        _items.AddChild(_deck ? ActionMenuStyle.DeckNote(text) : ActionMenuStyle.DisabledNoteLabel(text, _width));
        AddSeparator();
    }

    public void AddItem(
        string text,
        Action action,
        bool enabled = true,
        bool destructive = false,
        string icon = null
    )
    {
        BaseButton btn;
        if (_deck)
        {
            btn = ActionMenuStyle.DeckItem(text, enabled, destructive);
        }
        else
        {
            var flat = ActionMenuStyle.ItemButton(text, enabled, destructive, _width);
            if (icon is not null)
                ActionMenuStyle.AddLeadingIcon(flat, icon, destructive);
            btn = flat;
        }
        // The action runs before the close starts, and the _closing check drops presses that
        // arrive while a fade is running.
        btn.Pressed += () =>
        {
            if (_closing)
                return;
            action();
            CloseFading();
        };
        _items.AddChild(btn);
    }

    public void AddSeparator() => _items.AddChild(_deck ? ActionMenuStyle.DeckSeparator() : ActionMenuStyle.Separator());

    /// <summary>Pops the menu near <paramref name="globalPos"/>, clamped on-screen.</summary>
    public void PopupAt(Node parent, Vector2 globalPos)
    {
        // Reparenting happens only on the first call, so an already-parented menu stays where it
        // is.
        if (GetParent() == null)
            parent.AddChild(this);
        UiFocus.DisableForTree(this);
        // Size is measured from the chrome and rounded up so that the integer popup rect does not
        // clip fractional content.
        var measuredMinimum = _chrome.GetCombinedMinimumSize().Ceil();
        var size = new Vector2I(Mathf.CeilToInt(measuredMinimum.X), Mathf.CeilToInt(measuredMinimum.Y));
        Popup(new Rect2I(ClampedPosition(parent, globalPos, measuredMinimum), size));
        // Measured again one frame later, once the layout has settled; the width only grows, while
        // the height follows the new minimum.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !Visible || !GodotObject.IsInstanceValid(parent))
                return;
            var deferredMinimum = _chrome.GetCombinedMinimumSize().Ceil();
            var measuredSize = new Vector2I(Mathf.Max(Size.X, Mathf.CeilToInt(deferredMinimum.X)), Mathf.CeilToInt(deferredMinimum.Y));
            if (measuredSize != Size)
                Size = measuredSize;
            var position = ClampedPosition(parent, globalPos, Size);
            if (position != Position)
                Position = position;
        }).CallDeferred();
        // Headings, disabled notes, and actions may be added to the returned menu after popping up.
        _chrome.MinimumSizeChanged += () => Callable.From(() =>
        {
            // The menu may already be hidden or freed when this deferred call runs, so it does
            // nothing in that case.
            if (!GodotObject.IsInstanceValid(this) || !Visible || !GodotObject.IsInstanceValid(parent))
                return;
            var measured = _chrome.GetCombinedMinimumSize().Ceil();
            var newSize = new Vector2I(Mathf.Max(Size.X, Mathf.CeilToInt(measured.X)), Mathf.CeilToInt(measured.Y));
            if (newSize != Size)
                Size = newSize;
            var newPosition = ClampedPosition(parent, globalPos, Size);
            if (newPosition != Position)
                Position = newPosition;
        }).CallDeferred();
        // Restarts the chrome's fade-in on every popup.
        UiFade.Retrigger(_chrome);
    }

    /// <summary>
    /// Keeps the menu within the visible viewport, minus the safe-area insets and an extra 8-unit
    /// scaled margin on each side. For example, with an 800 px wide viewport, zero insets and a
    /// margin of 8, the right limit is 792; a 272 px menu requested at x=700 is moved to 520. If
    /// the menu is wider than the available space, Math.Max pins it to the left edge.
    /// </summary>
    private static Vector2I ClampedPosition(Node parent, Vector2 requested, Vector2 size)
    {
        var viewport = parent.GetViewport().GetVisibleRect().Size;
        var insets = UiSafeArea.InsetsPx();
        var m = AppTheme.S(8f);
        var left = insets.Left + m;  // clear the cutout / waterfall curves
        var top = insets.Top + m;
        var right = viewport.X - insets.Right - m;
        var bottom = viewport.Y - insets.Bottom - m;
        return new Vector2I(
            Mathf.RoundToInt(Mathf.Clamp(requested.X, left, Math.Max(left, right - size.X))),
            Mathf.RoundToInt(Mathf.Clamp(requested.Y, top, Math.Max(top, bottom - size.Y)))
        );
    }
}
