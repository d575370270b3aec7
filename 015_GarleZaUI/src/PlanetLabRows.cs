/*
 * Turns one lab parameter into its UI row. Build picks a slider, color swatch, dropdown or toggle
 * by the parameter's kind and seeds it from the current JSON value. Every user change goes back
 * through the edited callback as the parameter's path plus a fresh JsonValue. Numbers and integers
 * share one slider, and any kind not listed falls through to a toggle. No row writes back into
 * current; edited is the only way a value leaves.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Builds one planet-lab control of any <see cref="PlanetLabKind"/>.
/// </summary>
internal static class PlanetLabRows
{
    /// <summary>
    /// Loaded on the first slider and reused for every later one, so the scene file is loaded only
    /// once.
    /// </summary>
    private static PackedScene _sliderScene;
    /// <summary>
    /// Label width before AppTheme.S scaling; choice rows reserve it so their dropdowns line up.
    /// </summary>
    internal const float LabelColumn = 88f;

    public static Control Build(PlanetLabParam param, JsonNode current,
        Node pickerParent, Action<string, JsonNode> edited)
    {
        Control row = param.Kind switch
        {
            PlanetLabKind.Number or PlanetLabKind.Integer
                => Slider(param, current, edited),
            PlanetLabKind.Color => Color(param, current, pickerParent, edited),
            PlanetLabKind.Choice => Choice(param, current, edited),
            _ => Toggle(param, current, edited),
        };
        // An empty hint leaves the row's tooltip unset, though color and choice rows also copy the
        // hint onto their own buttons.
        if (param.Hint.Length > 0)
        {
            row.TooltipText = Loc.T(param.Hint);
        }
        return row;
    }

    private static Control Slider(PlanetLabParam param, JsonNode current,
        Action<string, JsonNode> edited)
    {
        _sliderScene ??= GD.Load<PackedScene>("res://scenes/engine_lab_slider_row.tscn");
        var row = _sliderScene.Instantiate<EngineLabSliderRow>();
        var integer = param.Kind == PlanetLabKind.Integer;
        row.Key = param.Path;
        row.LabelText = Loc.T(param.Label);
        row.Minimum = (float)param.Min;
        row.Maximum = (float)param.Max;
        // An int's slider steps whole numbers; a number's uses the descriptor's own step.
        row.Step = integer ? 1f : (float)param.Step;
        // The script's value can sit beyond the declared bounds; the slider stays usable past them.
        row.AllowAbove = true;
        // Large integer ranges reserve room for their widest value.
        if (integer && param.Max >= 1_000_000)
        {
            row.WidestValue = ((long)param.Max).ToString(CultureInfo.InvariantCulture);
        }
        row.AllowBelow = true;
        // The value is set only once the row is ready, and without a signal, so building a row
        // never fires edited. A value that PlanetLabJsonNumber.Read cannot give falls back to the
        // minimum.
        row.Ready += () =>
            row.SetValueNoSignal(
                PlanetLabJsonNumber.Read(current) ?? param.Min);
        // Integers are rounded, then clamped to the declared range: 7.6 with a range of 0 to 5
        // becomes 8, then 5. Math.Round's default rounding sends 2.5 to 2. Numbers pass through as
        // the slider gives them, unclamped.
        row.Edited += value => edited(param.Path,
            integer
                ? JsonValue.Create(
                    Math.Clamp((long)Math.Round(value), (long)param.Min, (long)param.Max))
                : JsonValue.Create(value));
        return row;
    }

    private static Control Color(PlanetLabParam param, JsonNode current,
        Node pickerParent, Action<string, JsonNode> edited)
    {
        var text = current?.GetValue<string>();
        // A missing or unparsable color still gets a row, showing the fallback swatch color until
        // the player picks one.
        var valid = ColorHex.TryParse(text, out var parsed);
        // A six-digit script color gets a six-digit color back: the lab imposes no alpha on
        // knobs the script author chose not to have one.
        var translucent = text is { Length: 9 };
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var label = new Label
        {
            Text = Loc.T(param.Label),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiKit.ApplySansLabel(label, 11, AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(label);
        var swatch = new ColorSwatchButton
        {
            Argb = valid ? parsed : 0xff808080u,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(56f, 34f)),
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = Loc.T(param.Hint),
        };
        swatch.Pressed += () =>
        {
            UiAudio.Instance?.PlayClick();
            BuilderColorPicker.Open(pickerParent, Loc.T(param.Label),
                swatch.Argb, false,
                picked =>
                {
                    // A null pick leaves both the swatch and the stored value untouched.
                    if (picked == null)
                    {
                        return;
                    }
                    // For a six-digit color, OR-ing in the top byte forces the pick opaque: a
                    // picked 0x40112233 is kept as 0xff112233.
                    swatch.Argb = translucent ? picked.Value : picked.Value | 0xff000000u;
                    swatch.QueueRedraw();
                    edited(param.Path, JsonValue.Create(ColorHex.Format(swatch.Argb.Value)));
                },
                translucent);
        };
        row.AddChild(swatch);
        return row;
    }

    private static Control Choice(PlanetLabParam param, JsonNode current,
        Action<string, JsonNode> edited)
    {
        // Ordinal comparison: choice ids are matched exactly.
        var choices = param.Choices ?? Array.Empty<string>();
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        var label = new Label
        {
            Text = Loc.T(param.Label),
            CustomMinimumSize = new Vector2(AppTheme.S(LabelColumn), 0),
        };
        UiKit.ApplySansLabel(label, 11, AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        row.AddChild(label);
        var option = new OptionButton
        {
            FitToLongestItem = false,
            ClipText = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, 36)),
            TooltipText = Loc.T(param.Hint),
        };
        // Stays -1 when the current value matches no choice, so the dropdown shows nothing
        // selected. If an id appears twice, the last match wins.
        var selected = -1;
        var value = current?.GetValue<string>();
        for (var i = 0; i < choices.Count; i++)
        {
            option.AddItem(Loc.T(choices[i]));
            if (string.Equals(choices[i], value, StringComparison.Ordinal))
            {
                selected = i;
            }
        }
        option.Selected = selected;
        UiFocus.DisableFor(option);
        // The index maps straight back into the id list because the items were added in the same
        // order.
        option.ItemSelected += index => edited(param.Path,
            JsonValue.Create(choices[(int)index]));
        row.AddChild(option);
        return row;
    }

    private static Control Toggle(PlanetLabParam param, JsonNode current,
        Action<string, JsonNode> edited)
    {
        // Anything but a JSON true starts the toggle off, including null, a missing value or a
        // non-bool.
        var on = current is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        return UiKit.ToggleRow(Loc.T(param.Label), on,
            next => edited(param.Path, JsonValue.Create(next)));
    }
}
