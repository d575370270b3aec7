using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Keeps a scroll area following its content down while it is freshly shown.
///
/// A log is built while its container is still hidden, so it lays out at
/// zero height and its range grows to the real content length a frame
/// later; something that should open at the end would start at the top.
/// Pinning keeps the bottom in view until the reader scrolls away from it.
/// </summary>
public sealed class ScrollPin
{
    private readonly ScrollContainer _scroll;
    private readonly VScrollBar _bar;
    /// <summary>
    /// Starts pinned, so the first layout lands at the bottom.
    /// </summary>
    private bool _pinned = true;

    public ScrollPin(ScrollContainer scroll)
    {
        _scroll = scroll;
        _bar = scroll.GetVScrollBar();
        _bar.Changed += OnRangeChanged;
        _bar.ValueChanged += OnValueChanged;
        // Becoming visible pins again, because the range only reaches its real length once the
        // area is laid out.
        scroll.VisibilityChanged += () =>
        {
            if (scroll.IsVisibleInTree())
                ToEnd();
        };
    }

    /// <summary>Resume following the bottom, e.g. after new lines arrive.</summary>
    public void ToEnd()
    {
        _pinned = true;
        Apply();
    }

    private void OnRangeChanged()
    {
        if (_pinned)
            Apply();
    }

    private void OnValueChanged(double value)
    {
        // Reaching the bottom again, by hand or by growth, resumes following.
        _pinned = value >= _bar.MaxValue - _bar.Page - 1.0;
    }

    private void Apply()
    {
        if (!GodotObject.IsInstanceValid(_scroll)) return;
        // Content shorter than the page gives a negative gap, clamped to 0. For example, MaxValue
        // 100 and Page 200 give a target of 0. This value satisfies the pin test, so writing it
        // keeps the area pinned.
        int target = (int)Math.Max(0, _bar.MaxValue - _bar.Page);
        if (_scroll.ScrollVertical != target)
            _scroll.ScrollVertical = target;
    }
}
