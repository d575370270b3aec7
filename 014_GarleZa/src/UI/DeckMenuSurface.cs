using System;
using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Menu card a deck button opens: a bottom sheet on mobile, a popover
/// otherwise. Callers add rows to the returned VBoxContainer.
/// </summary>
internal sealed class DeckMenuSurface
{
    private readonly Control _host;
    private readonly string _title;
    private readonly float _designWidth;

    private DeckPopover _popover;
    private DeckContextPanel _sheet;

    public DeckMenuSurface(Control host, string title, float designWidth)
    {
        _host = host;
        _title = title;
        _designWidth = designWidth;
    }

    /// <summary>Fired when the card closes.</summary>
    public event Action Closed;

    /// <summary>
    /// Either card may have been freed while this still holds its reference, so validity is checked
    /// before asking whether it is open.
    /// </summary>
    public bool IsOpen =>
        _sheet != null ? GodotObject.IsInstanceValid(_sheet) && _sheet.IsOpen
            : _popover != null && GodotObject.IsInstanceValid(_popover) && !_popover.IsClosed;

    /// <summary>On-screen rect of the card once opened, else empty.</summary>
    public Rect2 CardRect => !IsOpen ? new Rect2() : _sheet != null ? _sheet.CardRect : _popover.GetGlobalRect();

    /// <summary>The card's root control once opened, else null.</summary>
    public Control Card => !IsOpen ? null : _sheet != null ? (Control)_sheet : _popover;

    /// <summary>
    /// Open the card anchored to `anchorGlobal` (the opening deck button) and
    /// return its content VBox. On mobile the existing sheet is reused and its
    /// rows are cleared first.
    /// </summary>
    public VBoxContainer Open(Rect2 anchorGlobal)
    {
        if (AppTheme.IsMobile)
        {
            if (_sheet == null || !GodotObject.IsInstanceValid(_sheet))
            {
                _sheet = new DeckContextPanel
                {
                    Title = _title,
                    Width = _designWidth,
                    Outside = DeckContextPanel.OutsidePress.Close,
                };
                // Hooked only when the sheet is created, so reusing the sheet across opens never
                // stacks Closed handlers.
                _sheet.Closed += () => Closed?.Invoke();
                _host.AddChild(_sheet);
            }
            VBoxContainer rows = _sheet.Body;
            // QueueFree alone defers deletion to the end of the frame. RemoveChild first empties
            // Body now, so the caller's new rows are its only children.
            for (int i = rows.GetChildCount() - 1; i >= 0; i--)
            {
                Node child = rows.GetChild(i);
                rows.RemoveChild(child);
                child.QueueFree();
            }
            _sheet.Open(anchorGlobal);
            return rows;
        }

        var popover = _popover = DeckPopover.Open(_host, _title, _designWidth);
        // In portrait no anchor is passed, so the popover is not placed beside the button.
        popover.PlaceBeside(AppTheme.IsPortrait ? (Rect2?)null : anchorGlobal);
        popover.Closing += () =>
        {
            // A later Open replaces _popover. An older popover closing afterwards must not clear
            // the newer one or fire Closed on its behalf.
            if (_popover != popover)
                return;
            _popover = null;
            Closed?.Invoke();
        };
        return popover.Content;
    }

    public void Close()
    {
        if (_sheet != null && GodotObject.IsInstanceValid(_sheet))
            _sheet.Close();
        _popover?.Close();
    }
}
