// The in-builder colour picker: a square hue/saturation area beside a vertical
// value ladder, an RGB slider mode, editable hex code, 16 presets,
// recent colours persisted in settings, saved colour slots and an opacity slider.

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>One completed part-colour gesture, as reported through <c>onPartPicked</c>.</summary>
/// <remarks>
/// <para>
/// <c>Argb</c> is <strong>the colour tint</strong> (<c>0xAARRGGBB</c>, always opaque), or <c>null</c> when
/// the tint was removed with ORIGINAL COLORS. <c>ColorEdited</c> tells whether the picker, the hex code or
/// ORIGINAL COLORS was touched during the gesture.
/// </para>
/// <para>
/// <c>Opacity</c> is a <c>0..1</c> fraction for the part's draw opacity, and it arrives as part of the same
/// gesture rather than as a second event, so one colour choice stays one report.
/// </para>
/// <para>
/// Value semantics with <see langword="record"/> equality.
/// </para>
/// </remarks>
public readonly record struct PartColorPick(uint? Argb, bool ColorEdited, double Opacity);

/// <summary>
/// The builder colour picker: a square, a value ladder, RGB sliders, the hex code, 16 presets,
/// recent colours, 8 saved slots, and an opacity slider.
/// </summary>
public static class BuilderColorPicker
{
    public static IReadOnlyList<(string Name, uint Argb)> PresetColors => Presets;
    public const uint DefaultWhiteArgb = 0xFFF2F1EC;

    static uint Opaque(int rgb) => (uint)(0xFF000000 | (uint)rgb);

    static readonly (string Name, uint Argb)[] Presets =
    {
        (Loc.Mark("White"), Opaque(0xF2F1EC)),
        (Loc.Mark("Light gray"), Opaque(0xC9CCD1)),
        (Loc.Mark("Gray"), Opaque(0x8A8F94)),
        (Loc.Mark("Dark gray"), Opaque(0x4A4D52)),
        (Loc.Mark("Near black"), Opaque(0x26282B)),
        (Loc.Mark("Red"), 0xFFD8483C),
        (Loc.Mark("Insulation orange"), Opaque(0xE8742C)),
        (Loc.Mark("Amber"), 0xFFEFB93C),
        (Loc.Mark("Yellow"), 0xFFEFD76C),
        (Loc.Mark("Green"), 0xFF46C776),
        (Loc.Mark("Teal"), 0xFF2FA39A),
        (Loc.Mark("Cyan"), 0xFF40CCEC),
        (Loc.Mark("Blue"), 0xFF3B6ED8),
        (Loc.Mark("Navy"), 0xFF24365E),
        (Loc.Mark("Violet"), 0xFFB892FF),
        (Loc.Mark("Magenta"), 0xFFC5589E),
    };

    /// <summary>Lowest opacity the general picker offers, so a colour never becomes fully invisible.</summary>
    const int MinOpacityPercent = 5;

    /// <summary>Stable name of the opacity slider.</summary>
    public const string OpacitySliderName = "ColorPickerOpacity";

    /// <summary>
    /// Opens the picker; <paramref name="onPicked"/>
    /// receives the chosen colour (including alpha) or <see langword="null"/> for ORIGINAL COLORS.
    /// </summary>
    public static void Open(Node parent, string title, uint? currentArgb, bool allowClear, Action<uint?> onPicked, bool allowOpacity = true, Action onEyedropper = null)
        => OpenCore(parent, title, currentArgb, allowClear, allowOpacity, onEyedropper, onPicked, null, null);

    /// <summary>
    /// Opens the picker for one <strong>part</strong>, which is what the part-colour gesture uses.
    /// <list type="bullet">
    /// <item><paramref name="currentArgb"/> is the part's colour tint.</item>
    /// <item><paramref name="opacity"/> is the part's draw opacity as a <c>0..1</c> fraction.</item>
    /// <item><paramref name="onPicked"/> receives the whole gesture as one <see cref="PartColorPick"/>, because
    /// the tint and the opacity must land together - see that type.</item>
    /// </list>
    /// </summary>
    public static void OpenForPart(
        Node parent, string title, uint currentArgb, double opacity, bool allowClear, Action<PartColorPick> onPicked)
        => OpenCore(parent, title, currentArgb, allowClear, allowOpacity: false, null, null, opacity, onPicked);

    static void OpenCore(
        Node parent, string title, uint? currentArgb, bool allowClear, bool allowOpacity, Action onEyedropper,
        Action<uint?> onPicked, double? partOpacity, Action<PartColorPick> onPartPicked)
    {
        // Settings may be absent. Then slots start empty and are kept only for this opening, and
        // Recent is not shown.
        var settings = FrontendHost.Current?.Settings;
        // Eight fixed slots that always display - the first save fills slot 0, never "appears".
        uint[] slots = settings?.SavedColorSlots ?? new uint[8];
        var recent = settings?.Paint.RecentColors;

        // Releases any focused control before the picker opens.
        parent.GetViewport()?.GuiReleaseFocus();
        var modal = UiModal.Open(
            parent,
            title,
            AppTheme.IsCompact ? 340 : 540,
            opaqueBackdrop: false,
            backdropAlpha: 0.82f);
        // With no current tint, the picker starts on the first preset.
        uint current = currentArgb ?? Presets[0].Argb;
        // A stored alpha below the 5 percent floor is raised to it, matching the slider's minimum.
        // Without opacity, or with no current tint, alpha starts fully opaque.
        byte alpha = allowOpacity && currentArgb is { } tinted
            ? Math.Max(PaintColor.A(tinted), PaintColor.PercentToAlpha(MinOpacityPercent))
            : (byte)255;
        // Whether this picker edits a part. Only the part flavour lets the opacity
        // read back the part's <i>existing</i> opacity.
        bool partFlavour = onPartPicked != null;
        // Rounded to a whole percent, matching the slider's step.
        var partPercent = Math.Round(Math.Clamp(partOpacity ?? 1, 0, 1) * 100);
        // This overrides the value just computed, so a part's alpha always comes from its opacity
        // and not from its tint.
        if (partFlavour)
        {
            // Seeded from the part, so it only moves once this gesture changes the value.
            alpha = PaintColor.PercentToAlpha(partPercent);
        }
        // Set on the first touch of the picker, the hex code or ORIGINAL COLORS, and reported with the gesture
        // so an opacity-only change can leave the part's tint alone.
        bool colorEdited = false;
        bool saveMode = false;
        bool closed = false;
        bool cleared = false;

        // Replaces only the top byte. The colour's own alpha is discarded, because the picker
        // keeps alpha in its own variable.
        uint WithAlpha(uint argb) => (argb & 0x00FFFFFFu) | ((uint)alpha << 24);

        void Close()
        {
            // Close is idempotent, so modal.Close runs at most once however many paths reach it.
            if (closed)
            {
                return;
            }
            closed = true;
            modal.Close();
        }

        // Reports the chosen colour to whichever callback this picker was opened with.
        void Apply(uint? argb)
        {
            switch (onPartPicked)
            {
                case not null:
                    // The part flavour always reports the tint as opaque and sends opacity
                    // separately as a fraction, so 37 percent arrives as 0.37 beside an 0xFFRRGGBB
                    // tint. partPercent is a double from Math.Round, so the division is not
                    // integer division.
                    onPartPicked(new PartColorPick(
                        argb is { } a ? a | 0xFF000000 : null, colorEdited, partPercent / 100));
                    break;
                default:
                    // The general flavour folds the chosen alpha into the colour instead. With
                    // alpha 0x80, 0xFF3B6ED8 is reported as 0x803B6ED8. ORIGINAL COLORS still
                    // reports null.
                    onPicked(argb is { } c ? WithAlpha(c) : null);
                    break;
            }
        }
        // DONE: plays the click, feeds Recent, reports the colour, then closes this picker even if the callback throws.
        void Commit(uint? argb)
        {
            UiAudio.Instance?.PlayClick();
            // Only a real colour goes into Recent, stored opaque. ORIGINAL COLORS (null) is not
            // recorded, and nothing is recorded without settings.
            if (argb is { } a && settings is not null)
            {
                settings.Paint.PushRecentColor(a | 0xFF000000);
                FrontendHost.Current?.SaveSettings();
            }
            // Apply runs inside try/finally, so the picker closes even when the callback throws;
            // the exception still propagates. Recent has already been saved by then.
            try
            {
                Apply(argb);
            }
            finally
            {
                Close();
            }
        }
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
        // This also sets how many Recent swatches show and the width of the preset and saved
        // grids.
        int columns = AppTheme.IsCompact ? 4 : 8;
        var swatch = new Vector2(AppTheme.IsCompact ? 52 : 48, 44);

        // Current/preview swatch + editable hex code.
        var preview = new ColorSwatchButton { Argb = WithAlpha(current), TooltipText = Loc.T("Current color"), Disabled = true };
        UiKit.ApplyButton(preview, AppTheme.TextPrimary, new Vector2(64, 40), 14);
        var hex = new LineEdit { Text = PaintColor.ToHex(current), PlaceholderText = "#RRGGBB", MaxLength = 9, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, TooltipText = Loc.T("Hex color code") };
        UiKit.ApplyLineEdit(hex, new Vector2(0, 36), 14, true);
        hex.AddThemeFontOverride("font", AppTheme.MonoFont);
        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        topRow.AddChild(preview, false, Node.InternalMode.Disabled);
        topRow.AddChild(hex, false, Node.InternalMode.Disabled);
        // The eyedropper: read the colour of a part you have already built. Shown only when the caller supplies one.
        if (onEyedropper != null)
        {
            var dropper = new Button { Text = LucideIcons.Pipette, TooltipText = Loc.T("Pick a color from the rocket") };
            dropper.AddThemeFontOverride("font", LucideIcons.Font);
            UiKit.ApplyButton(dropper, AppTheme.TextPrimary, new Vector2(44, 40), 16);
            // The eyedropper closes the picker without reporting anything, and only then hands
            // over to its callback.
            dropper.Pressed += () => { UiAudio.Instance?.PlayClick(); Close(); onEyedropper(); };
            topRow.AddChild(dropper, false, Node.InternalMode.Disabled);
        }
        content.AddChild(topRow, false, Node.InternalMode.Disabled);

        // SQUARE / WHEEL / SLIDERS mode selector. The modes go back and forth over one colour, so the
        // choice is remembered in settings rather than reset to the square every time the picker opens.
        int mode = settings?.Paint.ColorPickerMode ?? 0;
        // Mode 1 shows the wheel and mode 2 hides the area for the sliders; any other stored value
        // falls back to the square.
        var area = new HsvColorArea
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = AppTheme.Size(0, AppTheme.IsCompact ? 170 : 210),
            Layout = mode == (int)HsvColorArea.Shape.Wheel ? HsvColorArea.Shape.Wheel : HsvColorArea.Shape.Square,
            Visible = mode != 2,
        };
        area.SetArgb(current, true);
        var sliders = new ChannelSliders(current) { Visible = mode == 2 };
        var modeRow = new HBoxContainer();
        modeRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var modeButtons = UiMergedButtonRow.Choice(
            new[] { Loc.T("SQUARE"), Loc.T("WHEEL"), Loc.T("SLIDERS") }, mode,
            selected =>
            {
                UiAudio.Instance?.PlayClick();
                mode = selected;
                area.Layout = selected == 1 ? HsvColorArea.Shape.Wheel : HsvColorArea.Shape.Square;
                area.Visible = selected != 2;
                sliders.Visible = selected == 2;
                // Persisted at once: the mode is a display preference.
                if (settings is not null)
                {
                    settings.Paint.ColorPickerMode = selected;
                    FrontendHost.Current?.SaveSettings();
                }
            });
        modeButtons.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        modeButtons.CustomMinimumSize = AppTheme.Size(0, 36);
        modeRow.AddChild(modeButtons, false, Node.InternalMode.Disabled);
        content.AddChild(modeRow, false, Node.InternalMode.Disabled);
        content.AddChild(area, false, Node.InternalMode.Disabled);
        content.AddChild(sliders, false, Node.InternalMode.Disabled);
        // Raised while this code writes hex.Text itself. The TextChanged handler then ignores that
        // write instead of treating it as typing.
        bool updatingHex = false;
        void SetCurrent(uint argb, bool fromHex)
        {
            // current is always forced opaque. Because of that, a saved slot can never hold 0 and
            // read back as empty.
            current = argb | 0xFF000000u;
            // Any colour input undoes ORIGINAL COLORS, so a tint picked after clearing is the one
            // DONE reports.
            cleared = false;
            colorEdited = true;
            preview.Argb = cleared ? null : WithAlpha(current);
            preview.QueueRedraw();
            if (!fromHex)
            {
                updatingHex = true;
                hex.Text = PaintColor.ToHex(current);
                updatingHex = false;
            }
        }

        // A preset, recent or saved swatch becomes the current colour and is mirrored into every input.
        void Choose(uint argb)
        {
            UiAudio.Instance?.PlayClick();
            SetCurrent(argb, false);
            area.SetArgb(current, true);
            sliders.SetArgb(current);
        }

        // Each input updates only the other one and the hex code, never itself.
        area.ColorChanged += () => { SetCurrent(area.Argb, false); sliders.SetArgb(current); };
        sliders.ColorChanged += () => { SetCurrent(sliders.Argb, false); area.SetArgb(current, true); };

        // Folded from the hex code directly, without writing the code back, so the inputs cannot
        // overwrite the code while the user is mid-typing and fight them for the caret.
        hex.TextChanged += text =>
        {
            // Partial or invalid text is ignored, so current stays at the last colour that parsed.
            if (updatingHex || !PaintColor.TryParseHex(text, out uint parsed))
            {
                return;
            }
            SetCurrent(parsed, fromHex: true);
            area.SetArgb(current, true);
            sliders.SetArgb(current);
        };
        hex.TextSubmitted += submitted =>
        {
            if (PaintColor.TryParseHex(submitted, out uint parsed))
            {
                // Submitting goes through Choose, which rewrites the code in the form ToHex
                // produces and plays the click.
                Choose(parsed);
            }
            hex.ReleaseFocus();
        };

        // Opacity rides on the picker rather than being a second hunt through the part's own controls: pick
        // the colour and its transparency in one gesture.
        if (allowOpacity || partFlavour)
        {
            var opacityRow = new HBoxContainer();
            opacityRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            opacityRow.AddChild(UiKit.SectionLabel(Loc.T("OPACITY")), false, Node.InternalMode.Disabled);
            // The general picker reads its starting percentage back from the alpha, which is
            // already at least 5 percent.
            double opacityPercent = partFlavour ? partPercent : PaintColor.AlphaToPercent(alpha);
            var opacity = new ScrollFriendlySlider { Name = OpacitySliderName };
            // Only a part may go down to 0 percent. The general picker stops at MinOpacityPercent.
            opacity.MinValue = partFlavour ? 0 : MinOpacityPercent;
            opacity.MaxValue = 100;
            opacity.Step = 1;
            opacity.Value = opacityPercent;
            // ExpandFill is what lets the value column keep its position regardless of the % text width.
            opacity.CustomMinimumSize = AppTheme.Size(0, 28);
            opacity.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            opacity.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            UiFocus.DisableFor(opacity);
            var opacityValue = new SliderValueField();
            if (partFlavour)
            {
                opacityRow.TooltipText = Loc.T(
                    "How see-through the part is drawn. It changes only the look: the part still collides, holds fuel and works as before.");
            }
            // The callback updates both partPercent and alpha whichever flavour is open; Apply
            // decides which of them is reported.
            opacityValue.Bind(opacity, opacityPercent, v =>
            {
                partPercent = v;
                alpha = PaintColor.PercentToAlpha(v);
                preview.Argb = cleared ? null : WithAlpha(current);
                preview.QueueRedraw();
            }, v => $"{v:0}%", typedStep: 1);
            opacityRow.AddChild(opacity, false, Node.InternalMode.Disabled);
            opacityRow.AddChild(opacityValue, false, Node.InternalMode.Disabled);
            content.AddChild(opacityRow, false, Node.InternalMode.Disabled);
        }

        // Recent: the user's last few picks, persisted in settings.
        if (recent != null && recent.Count > 0)
        {
            content.AddChild(UiKit.SectionLabel(Loc.T("RECENT")), false, Node.InternalMode.Disabled);
            var recentRow = new HBoxContainer();
            recentRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
            int shown = 0;
            foreach (uint saved in recent)
            {
                // Post-increment caps Recent at one row of columns swatches: 4 when compact, 8
                // otherwise.
                if (shown++ >= columns)
                {
                    break;
                }
                var rs = new ColorSwatchButton { Argb = saved, TooltipText = PaintColor.ToHex(saved) };
                UiKit.ApplyButton(rs, AppTheme.TextPrimary, swatch, 14);
                rs.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                uint captured = saved;
                rs.Pressed += () => Choose(captured);
                recentRow.AddChild(rs, false, Node.InternalMode.Disabled);
            }
            content.AddChild(recentRow, false, Node.InternalMode.Disabled);
        }

        // Presets.
        content.AddChild(UiKit.SectionLabel(Loc.T("PRESETS")), false, Node.InternalMode.Disabled);
        var grid = new GridContainer { Columns = columns };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
        foreach ((string name, uint argb) in Presets)
        {
            // Selected needs an exact match including alpha, so a translucent current colour
            // highlights no preset.
            var b = new ColorSwatchButton { Argb = argb, Selected = currentArgb == argb, TooltipText = Loc.T(name) };
            UiKit.ApplyButton(b, AppTheme.TextPrimary, swatch, 14);
            uint captured = argb;
            b.Pressed += () => Choose(captured);
            grid.AddChild(b, false, Node.InternalMode.Disabled);
        }
        content.AddChild(grid, false, Node.InternalMode.Disabled);

        // Saved: 8 fixed slots that ALWAYS display. SAVE TO SLOT toggles save mode - tapping an empty slot
        // stores the current color; tapping a saved slot loads it; in save mode it overwrites that slot.
        var savedHeader = new HBoxContainer();
        savedHeader.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        savedHeader.AddChild(UiKit.SectionLabel(Loc.T("SAVED")), false, Node.InternalMode.Disabled);
        var savedSpacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        savedHeader.AddChild(savedSpacer, false, Node.InternalMode.Disabled);
        var saveToggle = new Button { Text = Loc.T("SAVE TO SLOT"), ToggleMode = true, TooltipText = Loc.T("Then tap a slot to store the current color there") };
        UiKit.ApplyButton(saveToggle, AppTheme.TextSecondary, new Vector2(120, 34), 11);
        savedHeader.AddChild(saveToggle, false, Node.InternalMode.Disabled);
        content.AddChild(savedHeader, false, Node.InternalMode.Disabled);
        var savedGrid = new GridContainer { Columns = columns };
        savedGrid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
        savedGrid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
        var slotButtons = new ColorSwatchButton[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = new ColorSwatchButton
            {
                Argb = slots[i] != 0 ? slots[i] : null,
                EmptyGlyph = true,
                TooltipText = slots[i] == 0 ? Loc.T("Empty slot; tap to save the current color") : Loc.F("Saved color {0}", i + 1)
            };
            UiKit.ApplyButton(slot, AppTheme.TextPrimary, swatch, 14);
            slotButtons[i] = slot;
            int idx = i;
            slot.Pressed += () =>
            {
                // An empty slot always stores the colour. A filled slot stores only in save mode,
                // otherwise it loads.
                if (slots[idx] == 0 || saveMode)
                {
                    slots[idx] = current;
                    if (settings is not null)
                    {
                        // The whole array is written back and saved at once; a slot change does
                        // not wait for DONE.
                        settings.SavedColorSlots = slots;
                        FrontendHost.Current?.SaveSettings();
                    }
                    slotButtons[idx].Argb = current;
                    slotButtons[idx].TooltipText = Loc.F("Saved color {0}", idx + 1);
                    slotButtons[idx].QueueRedraw();
                    saveMode = false;
                    // NoSignal keeps Toggled from firing, so saveMode is reset explicitly on the
                    // line above.
                    saveToggle.SetPressedNoSignal(false);
                    UiAudio.Instance?.PlayClick();
                }
                else
                {
                    // Loading a slot goes through Choose, so every input and the hex code follow
                    // it.
                    Choose(slots[idx]);
                }
            };
            savedGrid.AddChild(slot, false, Node.InternalMode.Disabled);
        }
        saveToggle.Toggled += pressed => saveMode = pressed;
        content.AddChild(savedGrid, false, Node.InternalMode.Disabled);

        // Optional ORIGINAL COLORS (remove the tint).
        if (allowClear)
        {
            var clearRow = new HBoxContainer();
            var clearSpacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            clearRow.AddChild(clearSpacer, false, Node.InternalMode.Disabled);
            var clear = new Button { Text = Loc.T("ORIGINAL COLORS") };
            UiKit.ApplyButton(clear, AppTheme.TextSecondary, new Vector2(140, 34), 11);
            clear.TooltipText = Loc.T("Remove the tint");
            clear.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                // current is kept, so a later colour input restores a tint. Until then DONE
                // reports null.
                cleared = true;
                colorEdited = true;
                preview.Argb = null;
                preview.QueueRedraw();
                // Emptying the code under the guard keeps the handler from reading the empty text.
                updatingHex = true;
                hex.Text = "";
                updatingHex = false;
            };
            clearRow.AddChild(clear, false, Node.InternalMode.Disabled);
            content.AddChild(clearRow, false, Node.InternalMode.Disabled);
        }

        modal.Content.AddChild(content);
        // Cancel reports nothing and leaves settings untouched apart from slot and mode changes
        // already saved.
        modal.AddAction(Loc.T("CANCEL"), () =>
        {
            if (closed)
            {
                return;
            }
            closed = true;
            modal.Close();
        }, primary: false);
        modal.AddAction(Loc.T("DONE"), () =>
        {
            // cleared wins over current, so after ORIGINAL COLORS the report is null even though
            // current still holds a colour.
            uint? argb = cleared ? null : current;
            Commit(argb);
        });
        // Any other dismissal marks the picker closed too, so it is not closed a second time.
        // A no-op after Cancel or DONE.
        modal.Closed += () => closed = true;
    }
}
