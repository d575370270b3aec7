/*
 * Lists every GameKeyMap binding in a modal, grouped under a header per category, with a chip
 * button per row that shows the current key. Clicking a chip starts capture mode. While capture is
 * on, _Input swallows the key events and commits either a key chord or a lone modifier as a saved
 * override. The capture fields are reset together by CancelCapture, which also relabels every
 * chip, so any path out of capture leaves the chips in step with the settings.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Rebind the game-world actions (<see cref="GameKeyMap"/>): click a binding's chip, then press the
/// new key or modifier. Reset-defaults clears every override.</summary>
public partial class KeyBindingsDialog : Control
{
    /// <summary>
    /// Pairs each binding with its chip so RefreshChips can relabel all rows after any change.
    /// </summary>
    private readonly List<(GameKeyBinding Binding, Button Chip)> _rows = new();
    /// <summary>
    /// Non-null only while capture mode is on; _Input ignores every event otherwise.
    /// </summary>
    private GameKeyBinding? _capturing;
    private Button? _capturingChip;
    private UiModal? _modal;

    // A modifier pressed on its own is armed here and committed as the
    // binding on its release (Pressed:false) event.
    private Key _pendingModifier;

    /// <summary>
    /// Returns null and adds nothing when Bootstrap.Instance is missing, since reading and saving
    /// overrides needs it.
    /// </summary>
    public static KeyBindingsDialog? Open(Node parent)
    {
        if (Bootstrap.Instance == null) return null;
        var dlg = new KeyBindingsDialog();
        parent.AddChild(dlg);
        return dlg;
    }

    public override void _Ready()
    {
        // Always keeps _Input running even while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _modal = UiModal.Open(this, T("KEY BINDINGS"), 560f);
        _modal.CloseOnBackdropTap = true;
        // Frees the whole dialog once the modal closes, so nothing outlives it.
        _modal.Closed += QueueFree;
        var content = _modal.Content;

        var hint = UiKit.SansLabel(T("Click a key, then press the new binding. Esc cancels."), 12, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(hint);

        string? lastCategory = null;
        foreach (var binding in GameKeyMap.All)
        {
            if (binding.Category != lastCategory)
            {
                lastCategory = binding.Category;
                // More than one child means something besides the hint is already there, so the
                // first category gets no spacer and every later one does.
                if (content.GetChildCount() > 1) content.AddChild(UiKit.Spacer(8f)); // never above the hint
                content.AddChild(UiKit.SectionLabel(T(binding.Category)));
                content.AddChild(UiKit.DimRule());
            }
            content.AddChild(BuildRow(binding));
        }

        _modal.AddAction(T("RESET DEFAULTS"), () =>
        {
            var settings = Bootstrap.Instance;
            if (settings == null) return;
            // Ends any capture first so an armed modifier cannot commit after the overrides are
            // cleared.
            CancelCapture();
            GameKeyMap.ClearAllOverrides(settings.Settings);
            settings.SaveSettings();
            RefreshChips();
        });
        RefreshChips();
    }

    private Control BuildRow(GameKeyBinding binding)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var lbl = UiKit.SansLabel(T(binding.Label), 13, AppTheme.TextPrimary);
        lbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        lbl.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(lbl);
        // The chip must receive clicks for binding capture.
        var chip = UiKit.Button("", new Vector2(150f, 36f));
        chip.MouseFilter = MouseFilterEnum.Stop;
        chip.Pressed += () => BeginCapture(binding, chip);
        row.AddChild(chip);
        _rows.Add((binding, chip));
        return row;
    }

    private void BeginCapture(GameKeyBinding binding, Button chip)
    {
        // Clears a previous capture and restores that chip's label, so only one chip shows the
        // prompt at a time.
        CancelCapture();
        _capturing = binding;
        _capturingChip = chip;
        chip.Text = T("PRESS A KEY");
        chip.AddUiColorOverride("font_color", AppTheme.WarningBright);
    }

    private void CancelCapture()
    {
        _pendingModifier = Key.None;
        _capturing = null;
        _capturingChip = null;
        RefreshChips();
    }

    public override void _Input(InputEvent @event)
    {
        if (_capturing == null) return;
        if (@event is not InputEventKey key || key.Echo) return;
        // Consumes keys during capture so they do not also trigger game actions.
        GetViewport().SetInputAsHandled();

        // Prefers the physical keycode and falls back to Keycode when it is None.
        var pressedKey = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        if (key.Pressed)
        {
            if (key.Keycode == Key.Escape) { CancelCapture(); return; }
            // A lone modifier is only armed here. If a non-modifier key follows, it commits as a
            // chord with the modifier mask, and CancelCapture then drops the armed modifier.
            if (GameKeyMap.IsModifierKey(pressedKey)) { _pendingModifier = pressedKey; return; }
            Commit(GameKeyMap.Chord(pressedKey, key.GetModifiersMask()));
            return;
        }
        // Press Shift and release it with no other key, and Shift alone becomes the binding.
        if (_pendingModifier != Key.None && pressedKey == _pendingModifier) Commit(_pendingModifier);
    }

    private void Commit(Key bound)
    {
        var settings = Bootstrap.Instance;
        // A None key saves nothing, but capture still ends.
        if (settings != null && _capturing != null && bound != Key.None)
        {
            GameKeyMap.SetOverride(settings.Settings, _capturing.ActionId, bound);
            settings.SaveSettings();
        }
        CancelCapture();
    }

    private void RefreshChips()
    {
        var settings = Bootstrap.Instance;
        if (settings == null) return;
        foreach (var (binding, chip) in _rows)
        {
            chip.Text = GameKeyMap.BindingLabel(settings.Settings, binding);
            var overridden = GameKeyMap.IsOverridden(settings.Settings, binding.ActionId);
            // Removes the old color override before adding the new one, so the color is replaced.
            chip.RemoveUiColorOverride("font_color");
            chip.AddUiColorOverride("font_color", overridden ? AppTheme.AccentBright : AppTheme.TextPrimary);
        }
    }
}
