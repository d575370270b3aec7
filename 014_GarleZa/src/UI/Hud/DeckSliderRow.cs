using System;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A slider with its name and live value above the track. <see cref="Changed"/> fires on every
/// change of the value; <see cref="Committed"/> fires once per drag, measured against the value
/// the drag began from, and once per change made outside a drag.
/// </summary>
public partial class DeckSliderRow : VBoxContainer
{
    private readonly DeckText _label = new() { Color = AppTheme.Deck.Label };
    private readonly DeckText _value = new() { Color = AppTheme.Deck.Ink, FontToken = 14, AlignRight = true };
    private readonly HSlider _slider = new() { FocusMode = FocusModeEnum.None };
    private double _current;
    private double _dragFrom;
    private bool _syncing;
    private bool _dragging;

    /// <summary>Fires per change; the owner applies the value behind it.</summary>
    public Action<double> Changed { get; set; }

    /// <summary>Fires once when an edit has come to rest.</summary>
    public Action<double> Committed { get; set; }

    /// <summary>Renders the value as text; defaults to up to two decimals.</summary>
    public Func<double, string> Format { get; set; } = v => v.ToString("0.##");

    /// <summary>The step the row was built with.</summary>
    public double Step { get; set; }

    /// <summary>The value the slider currently shows.</summary>
    public double Value => _current;

    public DeckSliderRow()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_label);
        head.AddChild(_value);
        AddChild(head);

        _slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _slider.CustomMinimumSize = new Vector2(AppTheme.Deck.S(160f), 0f);
        DeckSliderStyle.Apply(_slider);
        _slider.ValueChanged += OnSlider;
        // Record the value at drag start so that only a net change over the whole drag commits.
        _slider.DragStarted += () => { _dragging = true; _dragFrom = _current; };
        _slider.DragEnded += _ =>
        {
            _dragging = false;
            // A drag that ends where it began commits nothing.
            if (_current != _dragFrom)
            {
                Committed?.Invoke(_current);
            }
        };
        AddChild(_slider);
    }

    /// <summary>Builds a row showing <paramref name="value"/> within the given range.</summary>
    public static DeckSliderRow Create(string label, double value, double min, double max,
        Action<double> changed, double step = 0d, Func<double, string> format = null)
    {
        var row = new DeckSliderRow { Step = step, Changed = changed };
        if (format is not null)
        {
            row.Format = format;
        }
        row._label.Text = label;
        // _syncing makes OnSlider ignore the events raised while the range and value are set, so
        // building a row fires neither Changed nor Committed.
        row._syncing = true;
        row._slider.MinValue = min;
        // A max at or below min becomes min + 1 so the range is never empty.
        row._slider.MaxValue = max > min ? max : min + 1d;
        // A step of zero or less leaves the slider continuous.
        row._slider.Step = step > 0d ? step : 0d;
        row._slider.Value = value;
        row._syncing = false;
        // Read the value back from the slider, which may have clamped or snapped the requested
        // one.
        row._current = row._slider.Value;
        row._value.Text = row.Format(row._current);
        return row;
    }

    private void OnSlider(double value)
    {
        // A repeated value raises no events, so owners never see the same value twice in a row.
        if (_syncing || value == _current)
        {
            return;
        }
        _current = value;
        _value.Text = Format(_current);
        Changed?.Invoke(_current);
        // Outside a drag, each change is already settled and commits at once.
        if (!_dragging)
        {
            Committed?.Invoke(_current);
        }
    }
}
