using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Gives a craft a custom map marker and/or name. The choice can always be changed
/// afterwards by opening the dialog again.
/// </summary>
public static class VesselAppearanceDialog
{
    private readonly struct IconOption
    {
        public IconOption(string name, VesselMapIcon? icon) { Name = name; Icon = icon; }
        public string Name { get; }
        public VesselMapIcon? Icon { get; }
    }

    private readonly struct ColorOption
    {
        public ColorOption(string name, uint? argb) { Name = name; Argb = argb; }
        public string Name { get; }
        public uint? Argb { get; }
    }

    /// <summary>
    /// The marker shapes offered in the icon row, in display order.
    /// </summary>
    private static readonly IconOption[] IconOptions =
    {
        new(Loc.Mark("Arrow"), VesselMapIcon.Arrow),
        new(Loc.Mark("Triangle"), VesselMapIcon.Triangle),
        new(Loc.Mark("Circle"), VesselMapIcon.Circle),
        new(Loc.Mark("Diamond"), VesselMapIcon.Diamond),
        new(Loc.Mark("Square"), VesselMapIcon.Square),
    };

    /// <summary>
    /// Preset swatches as opaque ARGB, including the default white.
    /// </summary>
    private static readonly ColorOption[] ColorOptions =
    {
        new(Loc.Mark("White"), 0xFFFFFFFF),
        new(Loc.Mark("Cyan"), 0xFF40CCEC),
        new(Loc.Mark("Green"), 0xFF46C776),
        new(Loc.Mark("Amber"), 0xFFEFD76C),
        new(Loc.Mark("Red"), 0xFFEF6C6C),
        new(Loc.Mark("Violet"), 0xFFB892FF),
    };

    /// <summary>White, which is also the default when a vessel has no colour of its own.</summary>
    private const uint DefaultColorArgb = 0xFFFFFFFF;

    /// <summary>
    /// The icon and colour picked so far, shared by reference so every closure below
    /// sees the same values instead of capturing its own copy.
    /// </summary>
    private sealed class MarkerChoice
    {
        /// <summary>
        /// The icon is stored already resolved, never null, so saving always writes an explicit
        /// icon and colour, even when the player touched neither row.
        /// </summary>
        public VesselMapIcon Icon;
        public uint Color;
    }

    public static void Open(Node parent, Vessel vessel, System.Action onSaved,
        System.Action? onClosed = null)
    {
        var modal = UiModal.Open(parent, Loc.T("VESSEL MARKER"), 460f);
        // Runs whenever the modal raises Closed. SAVE also ends with Close, so this callback is
        // not limited to cancelling.
        modal.Closed += () => onClosed?.Invoke();
        var body = modal.Content;

        body.AddChild(UiKit.SansLabel(Loc.T("Name"), 12, AppTheme.TextSecondary));
        var edit = new LineEdit { Text = vessel.Name };
        UiKit.ApplyLineEdit(edit, new Vector2(360f, 46f));
        body.AddChild(edit);

        // The picker starts from this vessel's own override, or from its default when it has none.
        var choice = AddMarkerPicker(modal, vessel);

        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("SAVE"), () =>
        {
            // The vessel changes only here. Fields are written before onSaved so the callback sees
            // the new values. Closing comes last.
            vessel.Name = edit.Text;
            vessel.MapIconOverride = choice.Icon;
            vessel.MapColorArgb = choice.Color;
            onSaved();
            modal.Close();
        }, true);
    }

    /// <summary>
    /// Applies one marker to several vessels at once. A typed name is numbered per vessel;
    /// leaving it empty keeps the current names.
    /// </summary>
    public static void OpenForMany(
        Node parent,
        System.Collections.Generic.IReadOnlyList<Vessel> vessels,
        System.Action<System.Collections.Generic.IReadOnlyList<Vessel>> onSaved,
        System.Action? onClosed = null,
        int skipped = 0)
    {
        // With no vessels, no dialog opens and neither callback runs. Everything below also
        // indexes vessels[0].
        if (vessels.Count == 0)
        {
            return;
        }
        var modal = UiModal.Open(parent, Loc.T("CRAFT MARKERS"), 460f);
        modal.Closed += () => onClosed?.Invoke();
        var body = modal.Content;

        // Both plural forms read the same because "craft" is its own plural. Loc.P still picks the
        // form by count.
        var scope = Loc.P(vessels.Count, "Applies to {0} craft.", "Applies to {0} craft.");
        if (skipped > 0)
        {
            // skipped only extends this text; nothing below uses it.
            scope += " " + Loc.P(skipped, "{0} selected craft is not yours to rename.",
                "{0} selected craft are not yours to rename.");
        }
        var label = UiKit.SansLabel(scope, 12, AppTheme.TextSecondary);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.AddChild(label);

        body.AddChild(UiKit.SansLabel(Loc.T("Name"), 12, AppTheme.TextSecondary));
        var edit = new LineEdit
        {
            PlaceholderText = vessels.Count == 1
                ? vessels[0].Name
                : Loc.T("Keep current names"),
            MaxLength = 60,
        };
        // A single craft gets its name pre-filled. With several, the field stays empty, which
        // keeps every current name unless the player types one.
        if (vessels.Count == 1)
        {
            edit.Text = vessels[0].Name;
        }
        UiKit.ApplyLineEdit(edit, new Vector2(360f, 46f));
        body.AddChild(edit);

        if (vessels.Count > 1)
        {
            var hint = UiKit.SansLabel(Loc.T("A new name is numbered: Relay 1, Relay 2 and so on."),
                12, AppTheme.TextSecondary);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            body.AddChild(hint);
        }

        // The picker is seeded from the first vessel only. The default icon is resolved against
        // its kind, and that one icon is then written to every vessel in the list.
        var choice = AddMarkerPicker(modal, vessels[0]);

        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("SAVE"), () =>
        {
            for (int i = 0; i < vessels.Count; i++)
            {
                var v = vessels[i];
                // A null result leaves this vessel's name unchanged. i is zero-based and is passed
                // with the total count.
                var name = VesselBulkSelection.NumberedName(edit.Text, i, vessels.Count);
                if (name != null)
                {
                    v.Name = name;
                }
                v.MapIconOverride = choice.Icon;
                v.MapColorArgb = choice.Color;
            }
            onSaved(vessels);
            modal.Close();
        }, true);
    }

    /// <summary>
    /// Icon and colour grids shared by the single and bulk dialogs. Every button shows the
    /// actual marker rather than its name, so the player sees what the marker will look like.
    /// </summary>
    private static MarkerChoice AddMarkerPicker(UiModal modal, Vessel seed)
    {
        var choice = new MarkerChoice
        {
            Icon = seed.MapIconOverride ?? DefaultIconFor(seed),
            Color = seed.MapColorArgb ?? DefaultColorArgb,
        };
        var body = modal.Content;

        var iconButtons = new System.Collections.Generic.List<VesselMarkerIconButton>();
        var colorButtons = new System.Collections.Generic.List<VesselMarkerColorButton>();
        // Filled in below, before refresh first runs.
        VesselMarkerRainbowButton? customButton = null;

        // One place that re-reads the choice, so the grids, the selection ring and the
        // previews can never drift apart after an edit.
        void refresh()
        {
            // Icon buttons are tinted with the current colour, so the shape row previews the full
            // marker.
            RefreshIconButtons(iconButtons, choice.Icon, seed, ColorFromArgb(choice.Color));
            RefreshColorButtons(colorButtons, choice.Color);
            // Matching is exact on ARGB, so a picker colour equal to a preset lights that swatch
            // instead. customButton is assigned before the first refresh, and no handler can fire
            // earlier.
            customButton!.Selected = !System.Array.Exists(
                ColorOptions, o => o.Argb == choice.Color);
            customButton!.QueueRedraw();
        }

        body.AddChild(UiKit.SansLabel(Loc.T("Icon"), 12, AppTheme.TextSecondary));
        var iconRow = new HBoxContainer();
        iconRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        foreach (var option in IconOptions)
        {
            var captured = option;
            var button = new VesselMarkerIconButton
            {
                TooltipText = Loc.T(option.Name),
                MarkerIcon = option.Icon ?? DefaultIconFor(seed),
            };
            UiKit.ApplyButton(button, AppTheme.TextPrimary, new Vector2(52f, 46f));
            button.Pressed += () =>
            {
                choice.Icon = captured.Icon ?? DefaultIconFor(seed);
                refresh();
            };
            iconButtons.Add(button);
            iconRow.AddChild(button);
        }
        body.AddChild(iconRow);

        body.AddChild(UiKit.SansLabel(Loc.T("Color"), 12, AppTheme.TextSecondary));
        var colorRow = new HBoxContainer();
        colorRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        foreach (var option in ColorOptions)
        {
            var captured = option;
            var button = new VesselMarkerColorButton
            {
                TooltipText = Loc.T(option.Name),
                Argb = option.Argb,
            };
            UiKit.ApplyButton(button, AppTheme.TextPrimary, new Vector2(48f, 44f));
            button.Pressed += () =>
            {
                choice.Color = captured.Argb ?? DefaultColorArgb;
                refresh();
            };
            colorButtons.Add(button);
            colorRow.AddChild(button);
        }

        // Anything past the fixed six. The ring lights this rather than one of the rest, so a
        // bright purple never masquerades as Violet.
        customButton = new VesselMarkerRainbowButton
        {
            TooltipText = Loc.T("Custom color"),
        };
        UiKit.ApplyButton(customButton, AppTheme.TextPrimary, new Vector2(48f, 44f));
        // ArgbFromColor forces full alpha anyway; hiding the slider just keeps the picker from
        // offering a choice that gets dropped.
        var picker = new ColorPicker { EditAlpha = false };
        var pickerPopup = new PopupPanel();
        // Each change updates the choice and all previews at once. Closing the popup needs no
        // extra step.
        picker.ColorChanged += c =>
        {
            choice.Color = ArgbFromColor(c);
            refresh();
        };
        pickerPopup.AddChild(picker);
        customButton.Pressed += () =>
        {
            // The picker is resynced on every open, so it starts on the current colour even after
            // a preset was picked since the last open.
            picker.Color = ColorFromArgb(choice.Color);
            pickerPopup.PopupCentered();
        };
        colorRow.AddChild(customButton);
        body.AddChild(colorRow);

        // This sets the selection rings and tints before the modal is first shown.
        refresh();
        // A PopupPanel has to be in the tree before PopupCentered can show it.
        modal.AddChild(pickerPopup);
        return choice;
    }

    /// <summary>
    /// Updates each icon button's shape, selection ring and tint.
    /// </summary>
    private static void RefreshIconButtons(
        System.Collections.Generic.IReadOnlyList<VesselMarkerIconButton> buttons,
        VesselMapIcon? selectedIcon,
        Vessel vessel,
        Color glyphTint)
    {
        // The buttons list runs parallel to IconOptions: same order and count as built in
        // AddMarkerPicker.
        for (int i = 0; i < buttons.Count; i++)
        {
            var option = IconOptions[i];
            buttons[i].MarkerIcon = option.Icon ?? DefaultIconFor(vessel);
            buttons[i].Selected = option.Icon == selectedIcon;
            buttons[i].GlyphTint = glyphTint;
            buttons[i].QueueRedraw();
        }
    }

    private static void RefreshColorButtons(
        System.Collections.Generic.IReadOnlyList<VesselMarkerColorButton> buttons,
        uint? selectedColor)
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            // The buttons list runs parallel to ColorOptions, compared by exact ARGB value.
            buttons[i].Selected = ColorOptions[i].Argb == selectedColor;
            buttons[i].QueueRedraw();
        }
    }

    private static VesselMapIcon DefaultIconFor(Vessel vessel)
    {
        // Only docked stations default to Circle. Every other kind gets Arrow.
        return StationOps.IsStation(vessel) ? VesselMapIcon.Circle : VesselMapIcon.Arrow;
    }

    /// <summary>Converts an ARGB swatch back to an engine colour.</summary>
    public static Color ColorFromArgb(uint argb)
    {
        // Example: 0xFF40CCEC gives a = 1, r = 64/255 ≈ 0.251, g = 204/255 = 0.8, b = 236/255 ≈
        // 0.925.
        float a = ((argb >> 24) & 0xFF) / 255f;
        float r = ((argb >> 16) & 0xFF) / 255f;
        float g = ((argb >> 8) & 0xFF) / 255f;
        float b = (argb & 0xFF) / 255f;
        return new Color(r, g, b, a);
    }

    /// <summary>
    /// Packs a colour as opaque ARGB; the picker runs with EditAlpha off, so alpha is
    /// always forced to 0xFF.
    /// </summary>
    public static uint ArgbFromColor(Color c)
    {
        // Masking drops whatever alpha the colour carried. Example: Color(1, 0, 0, 0.5) packs to
        // 0xFFFF0000.
        return 0xFF000000u | (c.ToArgb32() & 0x00FFFFFFu);
    }
}
