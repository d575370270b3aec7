using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>Part settings popup swatch rows: the selected parts' base texture, color/skin, opacity and appearance styles.</summary>
internal sealed partial class BuilderController
{
    /// <summary>
    /// Restyles each button by index; isSelected gets the same index as the list.
    /// </summary>
    private static void ApplySwatchSelection(List<Button> buttons, Func<int, bool> isSelected)
    {
        for (var i = 0; i < buttons.Count; i++)
        {
            var on = isSelected(i);
            buttons[i].AddUiStyleboxOverride("normal", SwatchStyle(on, hover: false));
            buttons[i].AddUiStyleboxOverride("hover", SwatchStyle(on, hover: true));
            // The pressed look is always the selected one, so a click lights the swatch before the
            // popup rebuilds.
            buttons[i].AddUiStyleboxOverride("pressed", SwatchStyle(selected: true, hover: false));
        }
    }

    private static Button NewSwatchButton(string tooltip, bool shrinkCenter = false)
    {
        var btn = new Button
        {
            CustomMinimumSize = AppTheme.Size(40f, 40f),
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            ClipContents = true,
        };
        // ShrinkCenter keeps the swatch at its minimum size instead of stretching to the row.
        if (shrinkCenter)
        {
            btn.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            btn.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        }

        // There is no focus ring and no focus, so clicks don't leave a keyboard highlight.
        btn.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        UiFocus.DisableFor(btn);
        return btn;
    }

    // The 3px inset lets the coloured ring around the *whole* button show on the swatch art.
    private static void AddSwatchInset(Button btn, Control content)
    {
        // The 3px is scaled by the UI scale and rounded to whole pixels.
        var inset = Mathf.RoundToInt(AppTheme.S(3f));
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        content.OffsetLeft = inset;
        content.OffsetTop = inset;
        content.OffsetRight = -inset;
        content.OffsetBottom = -inset;
        btn.AddChild(content);
    }

    private void AddBaseStyleSetting(VBoxContainer root, PartDef refDef, string? currentStyleId)
    {
        var section = SettingRow();
        var lampSelection = BeaconPattern.IsNavLight(refDef);
        section.AddChild(UiKit.SectionLabel(lampSelection ? Loc.T("LAMP COLOR") : Loc.T("BASE TEXTURE")));
        var materialSkin = MaterialSkinOverridingBaseStyles();
        // A material skin replaces the base texture. The section then shows only the hint and no
        // swatches.
        if (materialSkin != null)
        {
            section.AddChild(PartSettingsHint(Loc.F("{0} is a finish of its own. Pick another color to change the base texture.", Loc.T(materialSkin.Name))));
            root.AddChild(section);
            return;
        }

        var styles = refDef.TextureStyles;
        var artKey = PartArtKey.For(refDef);

        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

        // The Default swatch uses the part's normal skinned/base art so it reads as the same thing.
        var ids = new List<string?>(styles.Count + 1) { null };
        foreach (var s in styles) ids.Add(s.Id);

        var buttons = new List<Button>(ids.Count);
        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            // ids has the Default null at index 0, so style i sits at styles[i - 1] and button i
            // matches ids[i].
            var style = id == null ? null : styles[i - 1];
            var preview = style == null
                ? PartSpriteCache.TextureFor(artKey)
                : PartBaseStyleSpriteCache.TextureFor(artKey, style.Id);
            var btn = NewSwatchButton(
                style != null ? Loc.T(style.Name) : (lampSelection ? Loc.T("Red") : Loc.T("Default")));

            if (preview != null)
            {
                var art = new TextureRect
                {
                    Texture = preview,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                AddSwatchInset(btn, art);
            }

            btn.Pressed += () =>
            {
                // Rebuild and redraw only when some part changed. The rebuilt popup reads the new
                // current style.
                if (!SetSelectedPartBaseStyle(id)) return;
                RebuildPartSettingsPopup();
                _canvas.QueueRedraw();
            };
            buttons.Add(btn);
            flow.AddChild(btn);
        }

        void Sync(string? styleId)
        {
            ApplySwatchSelection(buttons, i => ids[i] == styleId);
        }

        Sync(currentStyleId);
        FitSwatchGrid(flow);
        section.AddChild(flow);
        root.AddChild(section);
    }

    private bool SetSelectedPartBaseStyle(string? styleId)
    {
        return UpdateSelectedParts(part =>
        {
            var def = PartCatalog.Resolve(part);
            // Parts without texture styles are left as they are, and so are parts that don't offer
            // this style id. A mixed selection changes only the parts where the id is valid.
            if (def == null || def.TextureStyles.Count <= 0) return null;
            if (styleId != null && PartTextureStyleRef.ById(def.TextureStyles, styleId) == null) return null;
            // A null result means "unchanged". UpdateSelectedParts returns false when every part
            // gives null.
            return part.BaseStyleId == styleId ? null : new GridPart(part) { BaseStyleId = styleId };
        });
    }

    /// <summary>The color row: a Default reset swatch, the palette (lamp colors for lamp glass), the tag's skins,
    /// universal tint colors for untagged parts and a custom color swatch, followed by the opacity slider.</summary>
    private void AddTextureSkinSetting(VBoxContainer root, string? skinTag, string? currentSkinId)
    {
        var section = SettingRow();
        section.Name = "GuidanceSetting_skin";
        section.AddChild(UiKit.SectionLabel(Loc.T("COLOR")));

        var skinDef = SelectedSkinDef(skinTag);
        // Without a tag there are no skins, only palette and universal colours.
        var skins = skinTag == null ? [] : OrderedSkinsForTag(skinTag);
        var hasLampGlass = skinDef?.LampGlassRef != null;
        // Lamp glass swaps the career palette for the lamp colours.
        var choices = hasLampGlass
            ? BeaconPattern.LampColors.Select(c => new CareerAppearancePalette.ColorChoice(c.Name, c.Rgb)).ToList()
            : CareerAppearancePalette.StartingColors;

        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

        // (id, tintRgb, label, skin)
        var entries = new List<(string? id, int? tint, string label, PartSkinDef? skin)>(
            skins.Count + choices.Count + 1)
        {
            (null, null, Loc.Mark("Default"), null),
        };
        for (var i = 0; i < choices.Count; i++)
        {
            var c = choices[i];
            entries.Add((null, c.TintRgb, c.Name, null));
        }
        foreach (var skin in skins)
        {
            entries.Add((skin.Id, null, skin.Name, skin));
        }

        // Parts without a skin tag or lamp glass also get the universal tint colors.
        if (skinTag == null && !hasLampGlass)
        {
            foreach (var (name, tintRgb) in UniversalTintColors())
            {
                entries.Add((null, tintRgb, name, null));
            }
        }

        var buttons = new List<Button>(entries.Count);
        // Real part art is shown only when every tintable selected part shares one skin tag or
        // part id and the part has no lamp glass. Otherwise tint entries fall back to flat colour
        // squares and Default to the reset icon.
        var swatchArtDef = SelectionSharesSwatchArt() && skinDef?.LampGlassRef == null ? skinDef : null;

        for (var i = 0; i < entries.Count; i++)
        {
            var (id, tint, label, skin) = entries[i];
            var ( swatchArt, swatchTint) = SkinSwatchArt(swatchArtDef, skin, tint);

            var btn = NewSwatchButton(Loc.T(label), shrinkCenter: true);
            // This is reached only by the Default entry when no art resolved. With shared art,
            // Default shows the part's normal art instead of the icon.
            if (swatchArt == null && skin == null && tint == null)
            {
                btn.AddThemeFontOverride("font", LucideIcons.Font);
                btn.Text = LucideIcons.RotateCcw;
                btn.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
                btn.AddUiColorOverride("font_color", AppTheme.TextPrimary);
                btn.AddUiColorOverride("font_hover_color", AppTheme.AccentBright);
                btn.AddUiColorOverride("font_pressed_color", AppTheme.AccentBright);
            }
            else if (swatchArt != null)
            {
                var art = new TextureRect
                {
                    Texture = swatchArt,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    SelfModulate = swatchTint,
                };
                AddSwatchInset(btn, art);
            }
            else
            {
                var swatch = new ColorRect { Color = swatchTint, MouseFilter = Control.MouseFilterEnum.Ignore };
                AddSwatchInset(btn, swatch);
            }

            btn.Pressed += () =>
            {
                if (!SetSelectedPartSkinOrTint(id, tint)) return;
                RebuildPartSettingsPopup();
                _canvas.QueueRedraw();
            };
            buttons.Add(btn);
            flow.AddChild(btn);
        }

        // The custom swatch stays a fixed-size square at the end of the preset row and lights up whenever the
        // selected part's colour is nothing the palette carries. Opening the picker rebuilds this popup, which
        // re-reads the toggle and the colour it just set.
        var selectedTint = SelectedPartTintRgb();
        var customActive = selectedTint != null;
        // Selected tint is non-null here, so Default and skin entries (tint null) never match it.
        // Only a palette or universal colour clears the flag.
        for (var i = 0; customActive && i < entries.Count; i++)
        {
            if (entries[i].tint == selectedTint) customActive = false;
        }
        var custom = NewSwatchButton(Loc.T("Custom color"), shrinkCenter: true);
        custom.AddThemeFontOverride("font", LucideIcons.Font);
        custom.Text = LucideIcons.Plus;
        custom.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
        custom.AddUiColorOverride("font_color", customActive ? AppTheme.AccentBright : AppTheme.TextPrimary);
        custom.AddUiColorOverride("font_hover_color", AppTheme.AccentBright);
        custom.AddUiColorOverride("font_pressed_color", AppTheme.AccentBright);
        custom.AddUiStyleboxOverride("normal", SwatchStyle(customActive, hover: false));
        custom.AddUiStyleboxOverride("hover", SwatchStyle(customActive, hover: true));
        custom.AddUiStyleboxOverride("pressed", SwatchStyle(selected: true, hover: false));
        custom.Pressed += OpenPartColorPicker;
        flow.AddChild(custom);

        void Sync(string? currentSkinId, int? currentTint)
        {
            // Both the skin id and the tint must match. Default is (null, null), so it lights only
            // when the part has neither. Two entries with the same tint would both light.
            ApplySwatchSelection(buttons, i => string.Equals(entries[i].id, currentSkinId, StringComparison.Ordinal)
                && entries[i].tint == currentTint);
        }

        Sync(currentSkinId, selectedTint);
        FitSwatchGrid(flow);
        section.AddChild(flow);
        root.AddChild(section);
        AddPartOpacitySetting(root);
    }

    /// <summary>
    /// One colour swatch: a colour entry sets the tint, a skin entry the skin, and Default clears
    /// both, folded into one undo step.
    /// </summary>
    private bool SetSelectedPartSkinOrTint(string? id, int? tint)
    {
        if (tint.HasValue) return SetSelectedPartTintRgb(tint);
        if (id != null) return SetSelectedPartSkin(id);
        _undoCoalescing = true;
        _undoCoalescedPushed = false;
        try
        {
            return SetSelectedPartSkin(null) | SetSelectedPartTintRgb(null);
        }
        finally
        {
            _undoCoalescing = false;
            _undoCoalescedPushed = false;
        }
    }

    /// <summary>The "Opacity" slider under the color swatches, in percent; one value for the whole selection.</summary>
    private void AddPartOpacitySetting(VBoxContainer root)
    {
        // The child count is taken before the slider row is added, so MarkSliderMixed gets that
        // row's index.
        var firstSliderIndex = root.GetChildCount();
        // A stored fraction becomes a percent, so 0.35 shows as 35%.
        var percent = SelectedPartOpacity() * 100.0;
        var row = AddSliderSetting(root, Loc.T("Opacity"), $"{percent:F0}%", AppTheme.TextPrimary, 0, 100, 1, Math.Round(percent), (v, label) =>
        {
            label.Text = $"{v:F0}%";
            // The slider value goes back to a fraction (35 becomes 0.35). It is written on every
            // change without rebuilding the popup.
            SetSelectedPartOpacity(v / 100.0);
        });
        row.Name = "GuidanceSetting_opacity";
        row.TooltipText = Loc.T("How see-through the part is drawn. It changes only the look: the part still collides, holds fuel and works as before.");
        if (SelectedPartOpacitiesDiffer()) MarkSliderMixed(root, firstSliderIndex);
    }

    /// <summary>Opacity as a 0..1 fraction of the first tintable selected part; 1 when there is none.</summary>
    private double SelectedPartOpacity()
    {
        // Falls back to 1 (opaque) when no selected part supports tinting.
        return FirstSelectedPartWhere(def => def.SupportsTintColor)?.EffectiveOpacity ?? 1.0;
    }

    /// <summary>Whether the selection disagrees on part opacity (the shared slider then opens on a "Mixed" readout).</summary>
    private bool SelectedPartOpacitiesDiffer()
    {
        double? first = null;
        foreach (var id in _selectedInstanceIds)
        {
            var part = FindByInstanceId(id);
            // Missing and untintable parts don't count. Values are compared exactly as doubles.
            if (part == null || PartCatalog.Resolve(part)?.SupportsTintColor != true) continue;
            if (first == null) first = part.EffectiveOpacity;
            else if (first != part.EffectiveOpacity) return true;
        }

        return false;
    }

    /// <summary>Opens the custom color dialog for the selected parts with their color and opacity, applies what it returns and rebuilds the popup.</summary>
    private void OpenPartColorPicker()
    {
        BuilderColorPicker.OpenForPart(_host, Loc.T("Part color"), SelectedPartColorArgb(), SelectedPartOpacity(), allowClear: true, pick =>
        {
            SetSelectedPartColorAndOpacity(pick);
            RebuildPartSettingsPopup();
        });
    }

    /// <summary>Applies a dialog result to the tintable selected parts: the opacity always, and the color only when the dialog edited it.
    /// A new color replaces any skin. False when nothing changed.</summary>
    private bool SetSelectedPartColorAndOpacity(PartColorPick pick)
    {
        var stored = GridPart.NormalizeOpacity(pick.Opacity);
        // Only the low 24 RGB bits are kept and the alpha byte is dropped, so 0x80336699 becomes
        // 0x336699. A cleared colour stays null.
        var tint = pick.Argb is { } argb ? ((int)argb & 0xFFFFFF) : (int?)null;
        return UpdateSelectedParts(part =>
        {
            if (PartCatalog.Resolve(part)?.SupportsTintColor != true) return null;
            var result  = part;
            // The colour is written only when the dialog edited it and either the tint differs or
            // a new tint lands on a part that still carries a skin, so re-picking the same colour
            // still drops the skin.
            if (pick.ColorEdited && (part.TintRgb != tint || (tint != null && part.SkinId != null)))
            {
                // A cleared color removes the tint but keeps the skin.
                result = new GridPart(result) { SkinId = tint == null ? part.SkinId : null, TintRgb = tint };
            }

            // Normalised values are compared, so opacities that normalise alike count as no
            // change.
            if (GridPart.NormalizeOpacity(result.Opacity) != stored)
            {
                result = new GridPart(result) { Opacity = stored };
            }

            // An unchanged part reports nothing, so a dialog that altered nothing returns false.
            return result == part ? null : result;
        });
    }

    /// <summary>Writes the selected parts' opacity, skipped where a part already has it. False when nothing changed.</summary>
    private bool SetSelectedPartOpacity(double opacity)
    {
        var stored = GridPart.NormalizeOpacity(opacity);
        return UpdateSelectedParts(part => (PartCatalog.Resolve(part)?.SupportsTintColor ?? false)
            && GridPart.NormalizeOpacity(part.Opacity) != stored
                ? new GridPart(part) { Opacity = stored }
                : null);
    }

    // ---- Skin ordering ----

    /// <summary>One comparator for skin ordering (catalog and universal colors): White, Gray and Black first in that order,
    /// then the rest by name, ignoring case.</summary>
    private static int CompareSkinNames(string a, string b)
    {
        // Names outside the preferred table get int.MaxValue, so they sort after White, Gray and
        // Black. Ties fall back to name order ignoring case: "Black" comes before "blue".
        var ao = PreferredSkinOrder.TryGetValue(a, out var ai) ? ai : int.MaxValue;
        var bo = PreferredSkinOrder.TryGetValue(b, out var bi) ? bi : int.MaxValue;
        var byPreferred = ao.CompareTo(bo);
        return byPreferred != 0 ? byPreferred : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>All skins for a part tag except those named White, ordered.</summary>
    private static IReadOnlyList<PartSkinDef> OrderedSkinsForTag(string tag)
    {
        var list = new List<PartSkinDef>(PartSkinCatalog.ForTag(tag));
        list.RemoveAll(skin => skin.Name.Equals("White", StringComparison.OrdinalIgnoreCase));

        list.Sort((a, b) => CompareSkinNames(a.Name, b.Name));
        return list;
    }

    /// <summary>The tint colors offered to every tintable part: each catalog skin without a texture that has a tint,
    /// except White, once per name, ordered.</summary>
    private static List<(string name, int tintRgb)> UniversalTintColors()
    {
        var colors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();

        foreach (var skin in PartSkinCatalog.All)
        {
            // Textured skins are skipped; only plain tint colours are offered universally.
            if (skin.TextureRef != null) continue;
            if (skin.TintRgb is not { } rgb) continue;
            if (skin.Name.Equals("White", StringComparison.OrdinalIgnoreCase)) continue;
            // The first skin with a given name wins, ignoring case, so "red" and "Red" make one
            // entry.
            if (colors.ContainsKey(skin.Name)) continue;
            colors[skin.Name] = rgb;
            names.Add(skin.Name);
        }

        names.Sort(CompareSkinNames);

        var list = new List<(string name, int tintRgb)>(names.Count);
        foreach (var name in names) list.Add((name, colors[name]));
        return list;
    }

    private PartDef? SelectedSkinDef(string? skinTag)
    {
        // With a tag, the first selected part of that tag; without one, the first tintable part.
        return FirstSelectedDefWhere(def => skinTag != null ? def.SkinTag == skinTag : def.SupportsTintColor);
    }

    private PartDef? SelectedTintableDef()
    {
        return FirstSelectedDefWhere(def => def.SupportsTintColor);
    }

    private bool SelectionSharesSwatchArt()
    {
        string? tag = null;
        foreach (var id in _selectedInstanceIds)
        {
            var pos = FindByInstanceId(id);
            if (pos == null) continue;
            var def = PartCatalog.Resolve(pos);
            if (def == null || !def.SupportsTintColor) continue;
            // Parts without a skin tag compare by their own id. Missing and untintable parts are
            // skipped, so an empty selection gives true.
            var art = def.SkinTag ?? def.Id;
            if (tag == null) tag = art;
            else if (tag != art) return false;
        }

        return true;
    }

    /// <summary>The swatch art and tint for one entry: a tint override shows the part's tint base art, a skin its own baked art
    /// (falling back to the tint base art for tinted skins), and otherwise the part's normal art.</summary>
    private static (Texture2D? art, Color tint) SkinSwatchArt(PartDef? def, PartSkinDef? skin, int? tintOverride = null)
    {
        var tint = Colors.White;
        Texture2D? art = null;
        if (tintOverride is { } core)
        {
            // Unpacks 0xRRGGBB into 0..1 channels at full alpha, so 0xFF8000 gives (1, 0.502, 0,
            // 1).
            tint = new Color(((core >> 16) & 0xFF) / 255f, ((core >> 8) & 0xFF) / 255f, (core & 0xFF) / 255f, 1f);
            if (def != null) art = PartTintBaseSpriteCache.TextureFor(PartArtKey.For(def));
        }
        else if (skin != null)
        {
            art = PartSkinSpriteCache.TextureFor(skin.Id);
            if (skin.TintRgb is { } colorRgb)
            {
                tint = new Color(((colorRgb >> 16) & 0xFF) / 255f, ((colorRgb >> 8) & 0xFF) / 255f, (colorRgb & 0xFF) / 255f, 1f);
                // A tinted skin with no baked art borrows the tint base art, which SelfModulate
                // then colours.
                if (art == null && def != null) art = PartTintBaseSpriteCache.TextureFor(PartArtKey.For(def));
            }
        }

        // The final fallback is the part's normal art. With no def the art stays null.
        if (art == null && def != null) art = PartSpriteCache.TextureFor(PartArtKey.For(def));
        return (art, tint);
    }

    /// <summary>A swatch row for one appearance channel of the selected parts' skin tag, each button showing the style's preview
    /// over a plain base; the first button clears the channel.</summary>
    private void AddAppearanceStyleSetting(VBoxContainer root, string skinTag, PartAppearanceChannel channel,
        string label, string? currentStyleId)
    {
        var section = SettingRow();
        section.AddChild(UiKit.SectionLabel(label.ToUpperInvariant()));

        var styles = PartAppearanceStyleCatalog.ForTag(skinTag, channel);
        var flow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };

        // First button: no channel at all ("None" for markings, a plain hull finish for the surface).
        var ids = new List<string?>(styles.Count + 1) { null };
        foreach (var s in styles) ids.Add(s.Id);

        var buttons = new List<Button>(ids.Count);
        for (var i = 0; i < ids.Count; i++)
        {
            var id = ids[i];
            // Same one-slot offset as ids: index 0 is the clearing button.
            var style = id == null ? null : styles[i - 1];
            var btn = NewSwatchButton(style != null ? Loc.T(style.Name) : (channel == PartAppearanceChannel.Marking ? Loc.T("None") : Loc.T("Smooth")));
            // The plain base is added first, so the style preview added after it draws on top.
            var art = new ColorRect { Color = SwatchPreviewBase, MouseFilter = Control.MouseFilterEnum.Ignore };
            AddSwatchInset(btn, art);

            if (style != null && PartAppearanceStyleSpriteCache.TextureFor(style.Id) is { } preview)
            {
                var img = new TextureRect
                {
                    Texture = preview,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                AddSwatchInset(btn, img);
            }

            btn.Pressed += () =>
            {
                // SetSelectedPartAppearance touches only parts whose tag offers the style (or its
                // same-named counterpart), and picking the style already in effect writes nothing.
                if (!SetSelectedPartAppearance(channel, id)) return;
                RebuildPartSettingsPopup();
                _canvas.QueueRedraw();
            };
            buttons.Add(btn);
            flow.AddChild(btn);
        }

        void Sync(string? styleId)
        {
            ApplySwatchSelection(buttons, i => ids[i] == styleId);
        }

        Sync(currentStyleId);
        FitSwatchGrid(flow);
        section.AddChild(flow);
        root.AddChild(section);
    }

    // ---- Shared helpers ----

    private string? SelectedSkinTag()
    {
        return FirstSelectedDefWhere(def => def.SkinTag != null)?.SkinTag;
    }

    private string? SelectedSkinId()
    {
        // The first tagged part's skin id, which is null when that part has none.
        return FirstSelectedPartWhere(def => def.SkinTag != null)?.SkinId;
    }
}
