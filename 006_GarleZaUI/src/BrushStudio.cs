/*
 * Builds the brush panel of the paint tool: a grid or strip of brush tiles from the tool's
 * library, save, reset, rename and delete actions, the core sliders, and a collapsible body of
 * tip, dynamics, texture, stabilizer, paint and app settings. Build takes the shared
 * PaintToolState plus callbacks. Small edits write a new BrushPreset through UpdateBrush and
 * redraw the live preview in place. Choices that change which controls exist, such as picking,
 * saving or deleting a brush or changing the tip shape, call rebuild so the caller can rebuild the
 * whole panel. Brush previews and tiles are painted by RenderPreview through the real stroke
 * pipeline, and the tile images are kept in a shared cache.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
namespace GarleZa.UI;

/// <summary>
/// The brush picker and its settings: a library of stock and saved brushes,
/// then size, opacity and the stabilizer, with the richer controls behind a
/// "More brush settings" disclosure. Every change lands on the canvas at once.
/// </summary>
internal static class BrushStudio
{
    /// <summary>
    /// Used twice: as the preview's minimum height and, scaled, as the width of the typed value box
    /// in compact slider rows.
    /// </summary>
    private const float CompactValueWidth = 64f;

    /// <summary>
    /// Tile thumbnails keyed by preset hash, colour and size, kept across panel rebuilds;
    /// RenderPreview clears it once it holds more than 256 entries.
    /// </summary>
    static readonly Dictionary<string, ImageTexture> ThumbCache = new();
    const int PreviewWidth = 220;
    const int PreviewHeight = 56;
    const int ThumbWidth = 128;
    const int ThumbHeight = 40;

    /// <summary>
    /// Static, so the disclosure's open or closed state survives each rebuild for the life of the
    /// process.
    /// </summary>
    static bool _moreExpanded;

    /// <summary>
    /// Appends every control to root in display order; on a phone some pieces move, for example the
    /// action buttons go into the disclosure and the preview is left for the title strip.
    /// </summary>
    public static void Build(VBoxContainer root, Node host, PaintToolState tools, Action onChanged, Action rebuild, Action<string> toast, int canvasPixelsPerCell, Action<int> onResolutionChange)
    {
        // A snapshot of the brush at build time, used for the title and the initial preview;
        // closures below read tools.Brush again so they see later edits.
        var brush = tools.Brush;
        bool mobile = AppTheme.IsMobile;

        var name = UiKit.SectionLabel(brush.Name);
        name.ClipText = true;                                          // a long custom name must not widen the panel
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        name.Visible = !mobile;                                        // the title strip carries it on a phone
        root.AddChild(name);

        // The tip preview.
        var preview = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = AppTheme.Size(0, CompactValueWidth),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Texture = RenderPreview(brush, tools.Color | 0xFF000000, PreviewWidth, PreviewHeight, cache: false),
        };var framed = new PanelContainer();
        // Frames the preview in a rounded box with a faint border so the tip reads against the
        // panel.
        UiThemeBinding.AddUiStyleboxOverride(framed, "panel", UiKit.RoundBox(AppTheme.SurfaceFill(AppTheme.SurfaceLow, 0.9f), AppTheme.WithA(AppTheme.TextDim, 0.25f), 1, 6));
        framed.AddChild(preview);

        // Redraws the live preview and title from the current tools state, then tells the caller,
        // without rebuilding the panel, so a slider drag stays responsive.
        void Refresh()
        {
            preview.Texture = RenderPreview(tools.Brush, tools.Color | 0xFF000000, PreviewWidth, PreviewHeight, cache: false);
            name.Text = UiKit.SectionText(tools.Brush.Name);
            onChanged();
        }

        // The only path for brush field edits: applies the change to the current preset and hands
        // the new value to UpdateBrush, then Refresh shows it.
        void Update(Func<BrushPreset, BrushPreset> change)
        {
            tools.UpdateBrush(change(tools.Brush));
            Refresh();
        }

        // A phone keeps the tip and its buttons on the title strip, so the preview rides with them.
        if (!mobile) root.AddChild(framed);

        // --- Brushes ---
        root.AddChild(UiKit.SectionLabel(Loc.T("BRUSHES")));
        // One opaque swatch colour for every tile, so tile thumbnails do not depend on the paint
        // colour and stay reusable in the cache.
        uint swatch = DecalDraw.ArgbFromColor(AppTheme.TextPrimary) | 0xFF000000;
        BoxContainer nameRow = null;
        // Three columns normally, two on a compact layout; on a phone this is swapped for a single
        // horizontal row inside a drag-scroll strip.
        Container thumbGrid = new GridContainer { Columns = AppTheme.IsCompact ? 2 : 3 };
        if (mobile)
        {
            nameRow = new HBoxContainer();
            thumbGrid = nameRow;
        }
        thumbGrid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
        thumbGrid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
        // Only the phone row gets a plain separation override; nameRow stays null otherwise.
        nameRow?.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));

        // One toggle tile per library preset; the tile whose id matches the current brush starts
        // pressed, gets the accent keycap and an accent caption.
        foreach (var preset in tools.Library)
        {
            var tile = new Button
            {
                ToggleMode = true,
                ButtonPressed = preset.Id == tools.Brush.Id,
                TooltipText = preset.BuiltIn ? Loc.T(preset.Name) : preset.Name,
                CustomMinimumSize = AppTheme.Size(mobile ? 96 : 0, 70),
                SizeFlagsHorizontal = mobile ? Control.SizeFlags.ShrinkBegin : Control.SizeFlags.ExpandFill,
                ClipContents = true,
            };
            UiKit.ApplyButton(tile, AppTheme.TextPrimary);
            if (preset.Id == tools.Brush.Id) Keycap.Attach(tile, KeycapChrome.Variant.Accent);
            var content = new VBoxContainer                            // the thumb and its name as one child, so one anchor keeps them clear of the selected tile's keycap
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Lifts the content off the tile's bottom edge by a small scaled margin, slightly
            // larger on mobile.
            content.OffsetBottom = -Mathf.Round(AppTheme.S(AppTheme.IsMobile ? 6f : 5f));
            content.AddThemeConstantOverride("separation", 2);
            var thumb = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = AppTheme.Size(0, ThumbHeight),
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Texture = RenderPreview(preset, swatch, ThumbWidth, ThumbHeight, cache: true),
            };
            content.AddChild(thumb);
            var caption = UiKit.SansLabel(preset.BuiltIn ? Loc.T(preset.Name) : preset.Name, 11,
                preset.Id == tools.Brush.Id ? AppTheme.Accent : AppTheme.TextSecondary);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            caption.MouseFilter = Control.MouseFilterEnum.Ignore;
            caption.ClipText = true;                                   // a long custom name must not push the tile wider
            content.AddChild(caption);
            tile.AddChild(content);
            // Copied into a local so each tile's handler selects its own preset.
            string id = preset.Id;
            // Selecting a brush triggers a full rebuild because the pressed state, keycap, action
            // buttons and every slider value depend on which brush is current.
            tile.Pressed += () =>
            {
                UiAudio.Instance?.PlayClick();
                tools.SelectBrush(id);
                onChanged();
                rebuild();
            };
            thumbGrid.AddChild(tile);
        }

        if (nameRow != null)
        {
            // On a phone the tiles scroll sideways by drag inside a fixed-height strip with no
            // visible bar.
            var strip = new DragScroll { Horizontal = true, HideBar = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = AppTheme.Size(0, 70) };
            strip.AddChild(nameRow);
            root.AddChild(strip);
            ScrollEdgeFade.AttachHorizontal(strip, nameRow, 28f);   // "more to either side" as a fade, floated over the strip
        }
        else root.AddChild(thumbGrid);

        // A modified stock brush is still the stock brush underneath: keep the settings
        // under SAVE AS NEW, and offer the way back to what you started from.
        var actions = new BoxContainer { Vertical = AppTheme.IsCompact };   // a half-width Save / Delete strip on a phone re-truncates both labels
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var save = new Button { Text = Loc.T("SAVE AS NEW"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        UiKit.ApplyButton(save, AppTheme.TextPrimary, new Vector2(0, 36f));
        save.TooltipText = Loc.T("Keep these settings as a brush of your own");
        // Suggests the current name plus " 2"; SaveCurrentAsNew returns null when the library
        // cannot take another brush, which raises a toast and leaves the panel as is.
        save.Pressed += () => AskName(host, tools.Brush.Name + " 2", newName =>
        {
            if (tools.SaveCurrentAsNew(newName) == null) { toast(Loc.T("Brush library is full")); return; }
            onChanged();
            rebuild();
        });
        actions.AddChild(save);

        // RESET appears only while the current stock brush differs from its stock settings, and
        // restores them.
        if (tools.CurrentBrushIsModifiedStock)
        {
            var reset = new Button { Text = Loc.T("RESET"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            UiKit.ApplyButton(reset, AppTheme.TextSecondary, new Vector2(0, 36f));
            reset.TooltipText = Loc.T("Back to the stock settings for this brush");
            reset.Pressed += () =>
            {
                tools.ResetCurrentBrush();
                onChanged();
                rebuild();
            };
            actions.AddChild(reset);
        }

        // Rename and delete are offered only for user brushes; stock brushes cannot be renamed or
        // removed here.
        if (!tools.Brush.BuiltIn)
        {
            var rename = new Button { Text = Loc.T("RENAME"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            UiKit.ApplyButton(rename, AppTheme.TextSecondary, new Vector2(0, 36f));
            // A rename goes through Update like any other field, then rebuilds so the tile caption
            // picks up the new name.
            rename.Pressed += () => AskName(host, tools.Brush.Name, newName => { Update(b => b with { Name = newName }); rebuild(); });
            actions.AddChild(rename);

            var remove = new Button { Text = Loc.T("DELETE"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            UiKit.ApplyButton(remove, AppTheme.Danger, new Vector2(0, 36f));
            remove.Pressed += () =>
            {
                // The id is read when DELETE is pressed, so confirming removes that brush even if
                // the dialog stays open a while.
                string id = tools.Brush.Id;
                UiModal.Confirm(host, Loc.T("Delete brush?"), Loc.F("{0} will be removed from your library.", tools.Brush.Name), Loc.T("DELETE"),
                    () =>
                {
                    tools.DeleteBrush(id);
                    onChanged();
                    rebuild();
                }, destructive: true);
            };
            actions.AddChild(remove);
        }
        // On a phone the actions are not placed here; they are added inside the disclosure body
        // further down.
        if (!mobile) root.AddChild(actions);

        root.AddChild(Divider());

        // --- The core four: the knobs most strokes actually need ---
        var coreSection = new VBoxContainer();
        coreSection.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        root.AddChild(coreSection);
        if (mobile)
        {
            // On a phone each folds its title, slider and value into one compact row.
            coreSection.AddChild(CompactSlider(Loc.T("Size"), PaintToolState.SliderFromSize(tools.Brush.SizeCells), 0, 1, 0.002,
                v => Update(b => b with { SizeCells = PaintToolState.SizeFromSlider(v) }),
                v => PaintToolState.SizeInputLabel(PaintToolState.SizeFromSlider(v)),
                inputScale: 1, toInput: PaintToolState.SizeMetresFromSlider, fromInput: PaintToolState.SliderFromMetres));
            // Opacity is held between 0.01 and 1 and shown as a percentage; typed values are
            // scaled by 100, so typing 40 sets 0.4.
            coreSection.AddChild(CompactSlider(Loc.T("Opacity"), tools.Brush.Opacity, 0.01, 1, 0.01,
                v => Update(b => b with { Opacity = v }), v => $"{Math.Round(v * 100)}%", inputScale: 100));
            // Steadiness writes the stabilizer preference rather than the brush, so it calls
            // onChanged directly and skips the preview redraw.
            coreSection.AddChild(CompactSlider(Loc.T("Steadiness"), tools.Prefs.StabilizerStrength, 0, 1, 0.01,
                v => { tools.SetStabilizer(v); onChanged(); }, v => $"{Math.Round(v * 100)}%", inputScale: 100));
        }
        else
        {
            coreSection.AddChild(UiKit.RangedSliderRow(Loc.T("Size"), PaintToolState.SliderFromSize(tools.Brush.SizeCells), 0, 1,
                v => Update(b => b with { SizeCells = PaintToolState.SizeFromSlider(v) }), 0.002,
                v => PaintToolState.SizeInputLabel(PaintToolState.SizeFromSlider(v)),
                toInput: PaintToolState.SizeMetresFromSlider, fromInput: PaintToolState.SliderFromMetres));
            coreSection.AddChild(UiKit.RangedSliderRow(Loc.T("Opacity"), tools.Brush.Opacity, 0.01, 1,
                v => Update(b => b with { Opacity = v }), 0.01));
            coreSection.AddChild(UiKit.SliderRow(Loc.T("Steadiness"), tools.Prefs.StabilizerStrength,
                v => { tools.SetStabilizer(v); onChanged(); }, 0.01));
            // Run only on the desktop rows, which have a child named "Value" whose width can
            // differ from row to row.
            ShareReadoutWidth(coreSection);
        }

        var more = UiKit.Disclosure(Loc.T("More brush settings"), _moreExpanded);
        // Records the user's last choice so the next rebuild opens the disclosure the same way.
        more.ExpandedChanged += open => _moreExpanded = open;
        root.AddChild(more);
        // From here root points at the disclosure body, so the following AddChild calls land
        // inside it until root is set back to outer.
        var outer = root;
        root = more.Body;
        if (mobile) root.AddChild(actions);

        // --- Tip ---
        root.AddChild(UiKit.SectionLabel(Loc.T("TIP")));
        // The option index is cast directly to BrushShape, so the order of these labels must match
        // the enum's order; a shape change rebuilds so the nib rows appear or disappear.
        root.AddChild(Choice(Loc.T("Shape"), new[] { Loc.T("ROUND"), Loc.T("SQUARE"), Loc.T("NIB"), Loc.T("SPRAY") }, (int)tools.Brush.Shape, i =>
        {
            Update(b => b with { Shape = (BrushShape)i });
            rebuild();
        }));
        root.AddChild(UiKit.SliderRow(Loc.T("Hardness"), tools.Brush.Hardness, v =>
            Update(b => b with { Hardness = v }), 0.01));
        root.AddChild(UiKit.RangedSliderRow(Loc.T("Spacing"), tools.Brush.Spacing, 0.01, 1,
            v => Update(b => b with { Spacing = v }), 0.01));

        // Nib angle and width apply only to the nib tip, so their rows exist only while that shape
        // is selected.
        if (tools.Brush.Shape == BrushShape.Nib)
        {
            root.AddChild(UiKit.RangedSliderRow(Loc.T("Nib angle"), tools.Brush.NibAngleDeg, 0, 180,
                v => Update(b => b with { NibAngleDeg = v }), 1, v => $"{v:0}°"));
            root.AddChild(UiKit.RangedSliderRow(Loc.T("Nib width"), tools.Brush.NibRatio, 0.05, 1,
                v => Update(b => b with { NibRatio = v }), 0.01));
        }

        root.AddChild(Divider());

        // --- Dynamics ---
        root.AddChild(UiKit.SectionLabel(Loc.T("DYNAMICS")));
        root.AddChild(UiKit.RangedSliderRow(Loc.T("Flow"), tools.Brush.Flow, 0.01, 1,
            v => Update(b => b with { Flow = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Pressure size"), tools.Brush.PressureSize,
            v => Update(b => b with { PressureSize = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Pressure opacity"), tools.Brush.PressureOpacity,
            v => Update(b => b with { PressureOpacity = v }), 0.01));
        // Runs from -1 to 1: negative values read as fast thinning, positive as slow thinning, and
        // anything within 0.001 of zero as off; for example -0.35 shows "fast thin 35%".
        root.AddChild(UiKit.RangedSliderRow(Loc.T("Speed thinning"), tools.Brush.VelocitySize, -1, 1,
            v => Update(b => b with { VelocitySize = v }), 0.05,
            v => v < -0.001 ? Loc.F("fast thin {0}%", Math.Round(-v * 100)) :
                v > 0.001 ? Loc.F("slow thin {0}%", Math.Round(v * 100)) : Loc.T("off"), inputScale: 100));
        root.AddChild(UiKit.SliderRow(Loc.T("Taper start"), tools.Brush.TaperStart,
            v => Update(b => b with { TaperStart = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Taper end"), tools.Brush.TaperEnd,
            v => Update(b => b with { TaperEnd = v }), 0.01));

        root.AddChild(Divider());

        // --- Texture ---
        root.AddChild(UiKit.SectionLabel(Loc.T("TEXTURE")));
        root.AddChild(UiKit.SliderRow(Loc.T("Grain"), tools.Brush.Grain,
            v => Update(b => b with { Grain = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Scatter"), tools.Brush.Scatter,
            v => Update(b => b with { Scatter = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Size jitter"), tools.Brush.SizeJitter,
            v => Update(b => b with { SizeJitter = v }), 0.01));
        root.AddChild(UiKit.SliderRow(Loc.T("Opacity jitter"), tools.Brush.OpacityJitter,
            v => Update(b => b with { OpacityJitter = v }), 0.01));

        root.AddChild(Divider());

        // --- Stabilizer ---
        root.AddChild(UiKit.SectionLabel(Loc.T("STABILIZER")));
        // Anything other than Rope shows as SMOOTH, and picking SMOOTH writes Streamline.
        root.AddChild(Choice(Loc.T("Mode"), new[] { Loc.T("SMOOTH"), Loc.T("ROPE") }, tools.Prefs.StabilizerMode == StabilizerMode.Rope ? 1 : 0, i =>
        {
            // Index 1 stores Rope and index 0 stores Streamline, so any other mode in the
            // preferences becomes Streamline once SMOOTH is picked.
            tools.Prefs.StabilizerMode = i == 1 ? StabilizerMode.Rope : StabilizerMode.Streamline;
            // Preference edits are followed by Touch before onChanged, for each setting in this
            // panel that writes tools.Prefs.
            tools.Touch();
            onChanged();
        }));
        root.AddChild(Toggle(Loc.T("Post-correction: refit the line after each stroke"), tools.Prefs.PostCorrection, v =>
        {
            tools.Prefs.PostCorrection = v; tools.Touch(); onChanged();
        }));
        root.AddChild(Toggle(Loc.T("Finish line: complete the stroke where the pen lifted"), tools.Prefs.FinishLine, v =>
        {
            tools.Prefs.FinishLine = v; tools.Touch(); onChanged();
        }));
        root.AddChild(Toggle(Loc.T("Shape snap: hold still at the end to snap to a shape"), tools.Prefs.ShapeSnap, v =>
        {
            tools.Prefs.ShapeSnap = v; tools.Touch(); onChanged();
        }));

        root.AddChild(Divider());

        // --- Paint ---
        root.AddChild(UiKit.SectionLabel(Loc.T("PAINT")));

        // Maps Behind to 1, AlphaLock to 2 and everything else to Normal at 0, and the switch maps
        // back the same way.
        root.AddChild(Choice(Loc.T("Blend"), new[] { Loc.T("NORMAL"), Loc.T("BEHIND"), Loc.T("LOCK") },
            tools.Blend == PaintBlend.Behind ? 1 : tools.Blend == PaintBlend.AlphaLock ? 2 : 0, i =>
        {
            tools.Blend = i switch { 1 => PaintBlend.Behind, 2 => PaintBlend.AlphaLock, _ => PaintBlend.Normal };
            onChanged();
        }));

        root.AddChild(UiKit.SliderRow(Loc.T("Fill tolerance"), tools.Prefs.FillTolerance,
            v => { tools.Prefs.FillTolerance = v; tools.Touch(); onChanged(); }, 0.01));

        // Pixels-per-cell choices in the same order as the labels below; the second entry reuses
        // ThumbWidth, so it equals 128.
        var resolutions = new[] { 64, ThumbWidth, 256, 512 };
        int current = Array.IndexOf(resolutions, canvasPixelsPerCell);
        // A resolution outside this list has no option of its own, so the control falls back to
        // showing the second entry, 128.
        if (current < 0) current = 1;
        root.AddChild(Choice(Loc.T("Canvas detail (mm per pixel, coarser is lighter)"),
            new[] { "3.2", "1.6", "0.8", "0.4" }, current, i => onResolutionChange(resolutions[i])));

        // --- App ---
        root.AddChild(Toggle(Loc.T("Stylus pressure"), tools.Prefs.UsePressure, v =>
        { tools.Prefs.UsePressure = v; tools.Touch(); onChanged(); }));
        root.AddChild(Toggle(Loc.T("Show brush cursor"), tools.Prefs.ShowBrushCursor, v =>
        { tools.Prefs.ShowBrushCursor = v; tools.Touch(); onChanged(); }));

        // Back to the outer container, so the divider and hint sit below the disclosure whether it
        // is open or closed.
        root = outer;
        root.AddChild(Divider());
        // A phone gets the touch gestures; other devices get the keyboard shortcut list.
        var hint = UiKit.BodyLabel(AppTheme.IsMobile ? Loc.T("Two-finger tap undoes, three-finger tap redoes. Pinch to zoom while drawing.") : Loc.T("Shortcuts: B brush, E eraser, G fill, L line, R rectangle, O ellipse, P pen, I eyedropper, [ and ] size, X swap colors, Shift constrains shapes, Enter or Esc finishes the drawing."),
            11, AppTheme.TextSecondary);
        root.AddChild(hint);
    }

    /// <summary>
    /// Gives every row's value readout in the group the width of the widest one,
    /// so the sliders line up.
    /// </summary>
    static void ShareReadoutWidth(Control group)
    {
        // Looks one level down for each row, then anywhere inside it for a control named "Value";
        // rows without one are skipped.
        var values = new List<Control>();
        foreach (var node in group.GetChildren())
            if (node is Node n && n.FindChild("Value", recursive: true, owned: false) is Control value)
                values.Add(value);

        // With readouts at 48 and 64 wide, wide becomes 64 and both are set to 64, keeping their
        // own heights.
        float wide = 0f;
        foreach (var value in values) wide = Mathf.Max(wide, value.CustomMinimumSize.X);
        foreach (var value in values)
            value.CustomMinimumSize = new(wide, value.CustomMinimumSize.Y);
    }


    /// <summary>
    /// A slider row with a narrow title and a typed value box, for when width is
    /// the scarce thing.
    /// </summary>
    static Control CompactSlider(string title, double value, double min, double max, double step, Action<double> onChange,
        Func<double, string> readout, double inputScale = 1, Func<double, double> toInput = null, Func<double, double> fromInput = null)
    {
        // Title, slider and value box share one row, so the title has a fixed width of 84 scaled
        // units and the slider takes the rest.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        var label = UiKit.SansLabel(title, 13, AppTheme.TextPrimary);
        label.CustomMinimumSize = AppTheme.Size(84, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);

        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = value,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = AppTheme.Size(0, 32),
        };
        // The panel's drag scroll leaves the slider alone, and it takes no focus.
        slider.AddToGroup("drag_scroll_opt_out");
        // The slider is kept out of keyboard focus, as the existing note says, through the UiFocus
        // helper.
        UiFocus.DisableFor(slider);
        row.AddChild(slider);

        // The value box is bound to the slider, so dragging and typing set the same value.
        var box = new SliderValueField();
        // The box gets the starting value, the change callback, the readout formatter and the
        // input conversions, so both typing and dragging report through onChange.
        box.Bind(slider, value, onChange, readout, inputScale, toInput, fromInput);
        // Only the width is fixed; the box keeps whatever minimum height it set for itself.
        box.CustomMinimumSize = new(Mathf.Round(AppTheme.S(CompactValueWidth)), box.CustomMinimumSize.Y);
        row.AddChild(box);
        return row;
    }

    /// <summary>
    /// A small caption over a merged button row that plays a click before passing the chosen index
    /// on.
    /// </summary>
    static Control Choice(string title, string[] options, int selected, Action<int> onChange)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        column.AddChild(UiKit.BodyLabel(title, 11, AppTheme.TextSecondary));
        var row = UiMergedButtonRow.Choice(options, selected, i => { UiAudio.Instance?.PlayClick(); onChange(i); });
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.CustomMinimumSize = AppTheme.Size(0, 48);
        column.AddChild(row);
        return column;
    }

    /// <summary>
    /// A labelled toggle with a fixed minimum height that plays a click before reporting the new
    /// value.
    /// </summary>
    static Control Toggle(string text, bool value, Action<bool> onChange)
    {
        var row = UiToggle.Labeled(text, value);
        row.CustomMinimumSize = AppTheme.Size(0, 36f);
        row.Toggled += v => { UiAudio.Instance?.PlayClick(); onChange(v); };
        return row;
    }

    static Control Divider()
    {
        Control rule = UiKit.DimRule();
        rule.CustomMinimumSize = AppTheme.Size(0, 1);
        return rule;
    }

    /// <summary>
    /// Opens a modal with a text field; SAVE and Enter both trim the text and do nothing while it
    /// is empty, so the dialog stays open until there is a name or CANCEL closes it.
    /// </summary>
    static void AskName(Node host, string initial, Action<string> done)
    {
        var modal = UiModal.Open(host, Loc.T("Brush name"), AppTheme.IsCompact ? 320 : 400);
        // The name length is capped by ThumbHeight, which makes the limit 40 characters.
        var edit = new LineEdit { Text = initial, MaxLength = ThumbHeight, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        UiKit.ApplyLineEdit(edit, new Vector2(0, 40), 14);
        modal.Content.AddChild(edit);
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        modal.AddAction(Loc.T("SAVE"), () =>
        {
            string next = edit.Text.Trim();
            if (next.Length == 0) return;
            modal.Close();
            done(next);
        }, primary: true);
        edit.TextSubmitted += _ =>
        {
            string next = edit.Text.Trim();
            if (next.Length == 0) return;
            modal.Close();
            done(next);
        };
        // Deferred so focus is requested after the current frame's work, when the modal has been
        // fully built.
        edit.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>Paints the brush's own tip as it would land: a wavy sweep across the face, with the pressure easing on and off.</summary>
    public static ImageTexture RenderPreview(BrushPreset brush, uint argb, int width, int height, bool cache)
    {
        // The key joins the preset's hash, the colour in hex and the size, so the same settings,
        // colour and size share one texture; uncached calls use an empty key that is never looked
        // up.
        string key = cache ? brush.GetHashCode() + "|" + argb.ToString("X8") + "|" + width + "x" + height : "";
        if (cache && ThumbCache.TryGetValue(key, out var cached)) return cached;

        // Rendered through the brush's own pipeline, so the thumbnail shows
        // the actual tip rather than a guess at it.
        const double thumbDetail = 4;         // source pixels per output pixel, for the antialiased downscale
        const int pixelsPerCell = 128;        // 32 output pixels per cell, times thumbDetail
        // For the 220 by 56 preview this gives 6.875 by 1.75 cells, and for a 128 by 40 thumb 4 by
        // 1.25 cells.
        double cellsX = width / 32.0;                    // so the sweep spans the same fraction of the width at any thumbnail size
        double cellsY = height / 32.0;
        // Clamped so a huge brush still fits the strip and a tiny one stays visible; for the
        // preview the size lands between 0.06 and 0.9625 cells.
        double size = Math.Clamp(brush.SizeCells, 0.06, cellsY * 0.55);
        var thumbBrush = brush with { SizeCells = size };

        var sweep = new List<StrokePoint>();
        const int steps = 64;
        for (int i = 0; i < steps; i++)
        {
            // Sixty-four points run from 12% to 88% of the width, making one full sine wave up and
            // down about mid-height with an amplitude of 22% of the height.
            double x = 0.12 * cellsX + (i / (double)(steps - 1)) * 0.76 * cellsX;
            double y = -(cellsY * 0.5) + Math.Sin(i / (double)(steps - 1) * Math.PI * 2) * cellsY * 0.22;
            // Pressure starts at 0.35, reaches 1.0 halfway and falls back to 0.35, so pressure
            // settings show as a swell in the middle.
            double along = 0.35 + 0.65 * Math.Sin(i / (double)(steps - 1) * Math.PI);   // eases on and off, so pressure reads
            sweep.Add(new StrokePoint(x, y, along, i * 9.0));
        }

        var smoothed = new List<StrokePoint>();
        // The raw sweep is smoothed into a denser curve before rasterizing, as a real stroke would
        // be.
        StrokeStabilizer.CatmullRom(sweep, 0.01, smoothed);

        var canvas = new PaintCanvas(pixelsPerCell, 1);
        var mask = new StrokeMask();
        // The stroke is drawn into a mask at 128 pixels per cell using the clamped preset, then
        // merged opaque with the brush's own opacity in normal blend.
        new StrokeRasterizer(mask).RenderPolyline(smoothed, thumbBrush, pixelsPerCell, 1, true, 11);
        PaintBlending.MergeStroke(canvas, mask, argb | 0xFF000000, thumbBrush.Opacity, PaintBlend.Normal);

        // Reads a region four times the output size, 880 by 224 source pixels for the preview, and
        // averages it down to the output size for smooth edges.
        var flat = PaintFlatten.Downscale(PaintFlatten.Read(canvas, new PixelRect(0, 0, width * (int)thumbDetail, height * (int)thumbDetail)), width, height);
        var texture = ImageTexture.CreateFromImage(Image.CreateFromData(width, height, false, Image.Format.Rgba8, flat.Rgba));
        if (cache)
        {
            // At 257 stored thumbs the next new one empties the cache first, so it then holds just
            // that one.
            if (ThumbCache.Count > 256) ThumbCache.Clear();
            ThumbCache[key] = texture;
        }
        return texture;
    }
}
