/*
 * Keeps one opaque ARGB colour in step with three rows, each pairing a 0–255 slider with a numeric
 * readout bound to it. SetArgb pushes a colour out to the readouts, and user edits come back
 * through OnSlider, which rebuilds the colour from all three sliders and raises ColorChanged.
 */
using Godot;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.UI;

/// The shared colour control: R/G/B sliders over one working colour, each
/// with a numeric readout. The alpha channel is always held opaque.
public sealed partial class ChannelSliders : VBoxContainer
{
    private const int ChannelCount = 3;

    private readonly ScrollFriendlySlider[] _sliders = new ScrollFriendlySlider[ChannelCount];
    private readonly SliderValueField[] _readouts = new SliderValueField[ChannelCount];
    private uint _argb;
    private bool _updating;

    public event System.Action? ColorChanged;

    public ChannelSliders(uint initial)
    {
        // OR-ing in 0xFF000000 forces the alpha byte to 255, so 0x00112233 is held as 0xFF112233.
        _argb = initial | 0xFF000000;
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));

        string[] names = ["R", "G", "B"];
        for (int i = 0; i < ChannelCount; i++)
        {
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            Label label = UiKit.MonoLabel(names[i], 11, AppTheme.TextSecondary);
            label.CustomMinimumSize = AppTheme.Size(16f, 0f);
            row.AddChild(label);
            ScrollFriendlySlider slider = new()
            {
                MinValue = 0,
                MaxValue = 255,
                Step = 1,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                CustomMinimumSize = AppTheme.Size(0f, 24f),
            };
            UiFocus.DisableFor(slider);
            row.AddChild(slider);
            SliderValueField value = new();
            // The readout owns the slider binding, and OnSlider runs on a change whatever the new
            // value is.
            value.Bind(slider, 0, _ => OnSlider(), v => v.ToString("0"));
            row.AddChild(value);
            _sliders[i] = slider;
            _readouts[i] = value;
            AddChild(row);
        }
        SetArgb(_argb);
    }

    public uint Argb => _argb;

    public void SetArgb(uint argb)
    {
        _argb = argb | 0xFF000000;
        // While set, this makes OnSlider ignore changes, so pushing a colour out never raises
        // ColorChanged.
        _updating = true;
        _readouts[0].SetValueNoSignal(PaintColor.R(_argb));
        _readouts[1].SetValueNoSignal(PaintColor.G(_argb));
        _readouts[2].SetValueNoSignal(PaintColor.B(_argb));
        _updating = false;
    }

    private void OnSlider()
    {
        if (_updating)
            return;
        // The colour is read from all three sliders, not just the moved one; whole steps within
        // 0–255 make each byte cast exact.
        SetArgb(PaintColor.Argb(255, (byte)_sliders[0].Value, (byte)_sliders[1].Value, (byte)_sliders[2].Value));
        ColorChanged?.Invoke();
    }
}
