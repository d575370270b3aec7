using System;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Assets;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
    // ---- Dock labels ---------------------------------------------------

    /// <summary>
    /// The slider + numeric readout pair the drawing dock uses everywhere
    /// a value has a friendlier reading than its raw number: "60%" across
    /// from a 0..1 slider, "12.5 cells" across from a sliderised pixel size.
    /// The readout is <b>editable</b> - <see cref="SliderValueField"/> keeps
    /// the mouse drag and adds click-to-type. <paramref name="onChange"/>
    /// gets back new readout text and owns turning the slider's value into
    /// a real result.
    /// </summary>
    private Control PaintSlider(string title, double value, double min, double max, double step,
        string readout, Func<double, string> onChange, out HSlider slider, out SliderValueField valueLabel,
        double inputScale = 1.0, Func<double, double>? toInput = null, Func<double, double>? fromInput = null)
    {
        var section = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Theme constants are integers, so the scaled spacing is rounded.
        section.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2.0f)));
        // The tiny Mono title and its numeric readout share a row; click
        // the readout to type an exact size/opacity past the slider's
        // coarse sensitivity.
        var labelRow = new HBoxContainer();
        var titleLabel = UiKit.MonoLabel(title, 11, AppTheme.TextDim);
        titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        labelRow.AddChild(titleLabel);
        var readoutLabel = new SliderValueField { Text = readout };
        labelRow.AddChild(readoutLabel);
        section.AddChild(labelRow);

        var controlSlider = new HSlider
        {
            MinValue = min, MaxValue = max, Step = step, Value = value,
            CustomMinimumSize = AppTheme.Size(112f, 20f),
            TooltipText = title,
        };
        controlSlider.AddToGroup("drag_scroll_opt_out");
        UiFocus.DisableFor(controlSlider);
        // Each slider change marks prefs dirty and redraws. The flush happens only when an exact
        // value is typed or a drag ends, so one gesture saves once rather than once per tick.
        readoutLabel.Bind(controlSlider, value, v =>
        {
            readoutLabel.Text = onChange(v);
            MarkPaintPrefsDirty();
            _canvas?.QueueRedraw();
        }, inputScale: inputScale, toInput: toInput, fromInput: fromInput);
        readoutLabel.ExactCommitted += FlushPaintPrefs;
        controlSlider.DragEnded += _ => FlushPaintPrefs();
        section.AddChild(controlSlider);
        slider = controlSlider;
        valueLabel = readoutLabel;
        return section;
    }

    private void SyncDrawToolbar()
    {
        var p = _paintDock;
        if (p == null || _paint == null) return;
        var tools = _paint.Tools;
        // Dock controls can be freed by a rebuild, so each one is checked before use.
        // SetValueNoSignal keeps this sync from feeding back through onChange and marking prefs
        // dirty.
        if (p.Size != null && GodotObject.IsInstanceValid(p.Size))
            p.SizeValue!.SetValueNoSignal(
                PaintToolState.SliderFromSize(tools.Brush.SizeCells),
                PaintToolState.SizeInputLabel(tools.Brush.SizeCells));
        if (p.Opacity != null && GodotObject.IsInstanceValid(p.Opacity))
            p.OpacityValue!.SetValueNoSignal(tools.Brush.Opacity,
                $"{Math.Round(tools.Brush.Opacity * 100.0)}%");
        if (p.Well != null && GodotObject.IsInstanceValid(p.Well))
            p.Well.SetColors(tools.Color, tools.SecondaryColor);
        RefreshBrushChip();
    }

    /// <summary>The X swatch crossing both wells: trade the two colours.</summary>
    private void SwapPaintColors()
    {
        PaintTools.SwapColors();
        // The curve preview is refreshed because swapping the colours changes how the pending pen
        // path is drawn. The toolbar sync then repaints both wells.
        _paint.RefreshCurvePreview();
        MarkPaintPrefsDirty();
        SyncDrawToolbar();
        UiAudio.Instance?.PlayClick();
    }

    /// <summary>The brush picker: which figure a drag draws once the mouse
    /// goes down. A radio list, because unlike paint mode a drag only ever
    /// makes one of these - so the picker always shows its outcome <i>before</i>
    /// you commit to it.</summary>
    private void OpenShapeMenu()
    {
        var tools = PaintTools;
        ShowPaintFlyout("ShapeTool", new ShapesFlyoutScope { tools = tools, owner = this }.BuildKeys);
    }

    private void OpenSymmetryMenu()
    {
        var tools = PaintTools;
        ShowPaintFlyout("SymmetryKey", new SymmetryFlyoutScope { tools = tools, owner = this }.BuildKeys);
    }

    /// <summary>The accessible name for a symmetry mode, spelled out.</summary>
    private static string SymmetryLabel(SymmetryMode mode) => mode switch
    {
        SymmetryMode.Vertical => GarleZa.Loc.T("Symmetry: left and right"),
        SymmetryMode.Horizontal => GarleZa.Loc.T("Symmetry: top and bottom"),
        SymmetryMode.Quad => GarleZa.Loc.T("Symmetry: all four ways"),
        _ => GarleZa.Loc.T("Symmetry: off"),
    };

    /// <summary>A divider between the flyout's groups. Thin because a flyout
    /// is a short, dense strip that a tall rule would just make taller.</summary>
    private static Control FlyoutRule()
    {
        var rule = PaintDockDivider();
        // The height is set to a fixed scaled 40 while the divider keeps its own width.
        rule.CustomMinimumSize = new Vector2(rule.CustomMinimumSize.X, AppTheme.S(40f));
        return rule;
    }

    private void ShowPaintFlyout(string anchorName, Action<HBoxContainer> fill)
    {
        // Only one flyout exists at a time; opening a second replaces the first rather than
        // stacking click catchers.
        ClosePaintFlyout();

        // If the tool isn't found in the palette, nothing opens and no click sound plays.
        if (FindLivePaletteNode(anchorName) is not Control anchor) return;
        UiAudio.Instance?.PlayClick();

        // A full-rect click catcher under the tray. Any click outside the
        // tray - off the tool, off the picker - makes the choice and tidies
        // up, so a consumed click never strands an invisible picker over
        // the editor.
        var layer = new Control
        {
            Name = "PaintFlyout",
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        layer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.GuiInput += e =>
        {
            // Any mouse or touch press is consumed here, so it closes the picker without reaching
            // the editor underneath. Releases are not handled.
            if ((e is InputEventMouseButton { Pressed: true })
                || (e is InputEventScreenTouch { Pressed: true }))
            {
                layer.AcceptEvent();
                ClosePaintFlyout();
            }
        };
        _host.AddChild(layer);
        _paintFlyout = layer;

        var pad = AppTheme.S(4f);
        var panel = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        UiThemeBinding.AddUiStyleboxOverride(panel, "panel", UiKit.RoundBox(AppTheme.SurfaceRaised,
            AppTheme.EdgeColor(0.24f, 0.3f), 1, pad, pad,
            AppTheme.WithA(AppTheme.Canvas, 0.55f),
            AppTheme.S(10f), 2f));
        // A flyout at the dock's own flex and separation, so its buttons
        // keep a dock tile's exact geometry and nothing recentres when the
        // picker opens or closes.
        var shapes = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        shapes.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2f)));
        panel.AddChild(shapes);
        fill(shapes);
        // Run after fill so the buttons fill added are covered as well.
        UiFocus.DisableForTree(panel);
        layer.AddChild(panel);
        _paintFlyoutPanel = panel;
        _paintFlyoutAnchor = anchor;
        _paintFlyoutAnchorName = anchorName;
        // Placement records the anchor rect and panel size that TrackPaintFlyout compares against.
        PlacePaintFlyout(panel, anchor);
    }

    /// <summary>Keeps the open flyout over its anchor while the palette's
    /// layout settles. When a palette rebuild has freed the anchor, it is
    /// re-resolved by name; the panel is only re-placed when the anchor's
    /// rect or the panel's size actually changed.</summary>
    private void TrackPaintFlyout()
    {
        if (_paintFlyout == null || !GodotObject.IsInstanceValid(_paintFlyoutPanel)) return;

        // The anchor is re-resolved by name when it has been freed or is queued for deletion. Only
        // if no live node with that name remains does the flyout close.
        if (!GodotObject.IsInstanceValid(_paintFlyoutAnchor)
            || _paintFlyoutAnchor!.IsQueuedForDeletion())
        {
            if (FindLivePaletteNode(_paintFlyoutAnchorName) is not Control refreshed)
            {
                ClosePaintFlyout(); // the anchor left the palette for good
                return;
            }
            _paintFlyoutAnchor = refreshed;
        }

        var rect = _paintFlyoutAnchor!.GetGlobalRect();
        // Placement is skipped only when both the anchor rect and the panel size match the values
        // PlacePaintFlyout last stored.
        if (rect == _paintFlyoutAnchorRect && _paintFlyoutPanel!.Size == _paintFlyoutSize) return;

        PlacePaintFlyout(_paintFlyoutPanel, _paintFlyoutAnchor);
    }

    /// <summary>A queued palette rebuild leaves the old anchor node alive
    /// for a frame - find the first still-live node carrying the name.</summary>
    private Node? FindLivePaletteNode(string name)
    {
        foreach (var node in _palette.FindChildren(name, recursive: true, owned: false))
        {
            // A node queued for deletion may still be findable this frame, so it is skipped in
            // favour of its live replacement with the same name.
            if (!((Node?)node).IsQueuedForDeletion()) return (Node)node;
        }
        return null;
    }

    /// <summary>Parks a flyout next to its tool - to the right in portrait,
    /// above it otherwise - clamped so a tool at either end of the windowed
    /// dock can't fling a row of choices off screen.</summary>
    private void PlacePaintFlyout(Control panel, Control anchor)
    {
        // Size is set to the combined minimum first, so the clamp and the stored size below use
        // the panel's real extent rather than whatever size it had before.
        panel.Size = panel.GetCombinedMinimumSize();
        var panelSize = panel.Size;
        _paintFlyoutSize = panelSize;
        var stickerRect = anchor.GetGlobalRect();
        _paintFlyoutAnchorRect = stickerRect;
        var boundsRect = _host.GetGlobalRect();
        var margin = AppTheme.S(8f);
        var gap = AppTheme.S(8f);
        // Portrait puts the panel to the right of the tool, centred vertically; other layouts
        // centre it above with a gap. For example, an anchor spanning x 100..140 with a 200-wide
        // panel gives at.X = 120 - 100 = 20, which the clamp below then lifts to the host's left
        // edge plus the margin.
        var at = AppTheme.IsPortrait
            ? new Vector2(stickerRect.End.X + gap, stickerRect.GetCenter().Y - panelSize.Y * 0.5f)
            : new Vector2(stickerRect.GetCenter().X - panelSize.X * 0.5f, stickerRect.Position.Y - gap - panelSize.Y);
        // The upper bound is never allowed below the lower one, so a panel wider or taller than
        // the host minus both margins pins to the left or top margin instead of giving Clamp an
        // inverted range.
        at.X = Mathf.Clamp(at.X, boundsRect.Position.X + margin,
            Mathf.Max(boundsRect.Position.X + margin, boundsRect.End.X - panelSize.X - margin));
        at.Y = Mathf.Clamp(at.Y, boundsRect.Position.Y + margin,
            Mathf.Max(boundsRect.Position.Y + margin, boundsRect.End.Y - panelSize.Y - margin));
        panel.GlobalPosition = at;
    }

    private void ClosePaintFlyout()
    {
        // Safe to call with nothing open. Nulling _paintFlyout also makes TrackPaintFlyout return
        // early.
        if (_paintFlyout != null && GodotObject.IsInstanceValid(_paintFlyout)) _paintFlyout.QueueFree();
        _paintFlyout = null;
        _paintFlyoutPanel = null;
        _paintFlyoutAnchor = null;
    }

    /// <summary>
    /// Desktop layout is used whenever the theme isn't mobile, whatever the orientation.
    /// </summary>
    private static BuilderController.PaintBarLayout CurrentPaintBarLayout =>
        AppTheme.IsMobile
            ? (AppTheme.IsPortrait ? BuilderController.PaintBarLayout.Portrait : BuilderController.PaintBarLayout.Landscape)
            : BuilderController.PaintBarLayout.Desktop;

    /// <summary>
    /// Styles the drawing session bar as a docked strip that follows the
    /// top bar's horizontal padding. The mobile layouts use tighter margins
    /// than the desktop one.
    /// </summary>
    private void StylePaintSessionBar()
    {
        if (_paintBarHost == null || !GodotObject.IsInstanceValid(_paintBarHost)) return;
        var mobile = _paintBarLayout != BuilderController.PaintBarLayout.Desktop;
        var bar = EditorTopBarChrome.DockStyle(EditorTopBarChrome.DockEdge.Bottom,
            mobile ? 8f : 12f, mobile ? 4f : 8f);
        if (_topBarPad != null)
        {
            // Portrait keeps the dock style's own left margin. The other layouts take the top
            // bar's left padding, and the right padding always follows the top bar when one
            // exists.
            if (_paintBarLayout != BuilderController.PaintBarLayout.Portrait)
            {
                bar.ContentMarginLeft = _topBarPad.GetThemeConstant("margin_left");
            }
            bar.ContentMarginRight = _topBarPad.GetThemeConstant("margin_right");
        }
        UiThemeBinding.AddUiStyleboxOverride(_paintBarHost, "panel", bar);
    }

    private void EnsurePaintSessionBar()
    {
        var layout = CurrentPaintBarLayout;
        if (_paintBarHost != null && GodotObject.IsInstanceValid(_paintBarHost))
        {
            // The bar is rebuilt only when the layout changes. For the same layout the existing
            // bar is reused.
            if (_paintBarLayout == layout) return;
            _paintBarHost.QueueFree();
            _paintBarHost = null;
        }
        _paintBarLayout = layout;
        void ToggleClosed()
        {
            var paint = _paint;
            // Toggles against the current closed state; does nothing while no paint session
            // exists.
            if (paint != null) paint.SetCurveClosed(!paint.PenPath.Closed);
        }
        void ToggleFill()
        {
            var tools = PaintTools;
            tools.FillShapes = !tools.FillShapes;
            _paint?.RefreshCurvePreview();
            // Clearing the key forces the next sync to restyle the fill button.
            _paintBarKey = null;
            UiAudio.Instance?.PlayClick();
        }
        var mobile = layout != BuilderController.PaintBarLayout.Desktop;

        var bar = new PanelContainer
        {
            Name = "PaintSessionBar",
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        // MoveChild to a sibling's index puts the bar just before that sibling: above the canvas
        // in portrait, above the middle row otherwise.
        if (layout == BuilderController.PaintBarLayout.Portrait)
        {
            _canvasColumn.AddChild(bar);
            _canvasColumn.MoveChild(bar, _canvasHost.GetIndex());
        }
        else
        {
            _rootColumn.AddChild(bar);
            _rootColumn.MoveChild(bar, _middleRow.GetIndex());
        }
        _paintBarHost = bar;
        StylePaintSessionBar();

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        bar.AddChild(root);

        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(mobile ? 8f : 12f)));
        root.AddChild(line);
        _paintBarIcon = UiKit.IconLabel(LucideIcons.Brush, 18, AppTheme.TextPrimary);
        _paintBarIcon.VerticalAlignment = VerticalAlignment.Center;
        line.AddChild(_paintBarIcon);
        var text = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        text.AddThemeConstantOverride("separation", 0);
        line.AddChild(text);
        _paintBarTitle = UiKit.MonoLabel(GarleZa.Loc.T("DRAWING"), 11, AppTheme.TextPrimary);
        _paintBarTitle.ClipText = true;
        _paintBarTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(_paintBarTitle);
        _paintBarHint = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        _paintBarHint.ClipText = true;
        _paintBarHint.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // The pen row sits on the main line except in portrait, where it
        // gets its own centred row under the hint.
        var penRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End,
        };
        penRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        _paintBarPenRow = penRow;
        // Cleared so that a mobile rebuild doesn't keep a label from an earlier desktop bar; the
        // sync checks for null before writing to it.
        _paintBarPenLabel = null;
        if (!mobile)
        {
            _paintBarPenLabel = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
            _paintBarPenLabel.VerticalAlignment = VerticalAlignment.Center;
            penRow.AddChild(_paintBarPenLabel);
            penRow.AddChild(PaintBarGap());
        }
        else if (layout == BuilderController.PaintBarLayout.Portrait)
        {
            penRow.Alignment = BoxContainer.AlignmentMode.Center;
        }
        if (mobile)
        {
            var hint = AppTheme.Surface;
            penRow.AddChild(CaptionKey(LucideIcons.X, GarleZa.Loc.T("CLEAR"),
                GarleZa.Loc.T("Clear the path"),
                active: false, onPressed: () => _paint?.ClearCurve(), ground: hint));
            _paintBarCloseButton = CaptionKey(LucideIcons.CircleDashed,
                GarleZa.Loc.T("CLOSE"), GarleZa.Loc.T("Join the last point back to the first"),
                active: false, onPressed: ToggleClosed, ground: hint);
            penRow.AddChild(_paintBarCloseButton);
            _paintBarFillButton = CaptionKey(LucideIcons.Contrast,
                GarleZa.Loc.T("FILL"), GarleZa.Loc.T("Fill the closed path"),
                active: false, onPressed: ToggleFill, ground: hint);
            penRow.AddChild(_paintBarFillButton);
            _paintBarApplyButton = CaptionKey(LucideIcons.Brush,
                GarleZa.Loc.T("PAINT"), GarleZa.Loc.T("Paint along the path with the brush (Enter)"),
                active: false, onPressed: () => _paint?.ApplyCurve(), ground: hint);
            penRow.AddChild(_paintBarApplyButton);
        }
        else
        {
            var clear = UiKit.OutlinedButton(GarleZa.Loc.T("CLEAR"), () => _paint?.ClearCurve(),
                LucideIcons.X, primary: false);
            clear.TooltipText = GarleZa.Loc.T("Clear the path");
            penRow.AddChild(clear);
            _paintBarCloseButton = UiKit.OutlinedButton(
                GarleZa.Loc.T("CLOSE PATH"), ToggleClosed, LucideIcons.CircleDashed,
                primary: false);
            _paintBarCloseButton.TooltipText = GarleZa.Loc.T("Join the last point back to the first");
            penRow.AddChild(_paintBarCloseButton);
            _paintBarFillButton = UiKit.OutlinedButton(
                GarleZa.Loc.T("FILL"), ToggleFill, LucideIcons.Contrast, primary: false);
            _paintBarFillButton.TooltipText = GarleZa.Loc.T("Fill the closed path");
            penRow.AddChild(_paintBarFillButton);
            _paintBarApplyButton = UiKit.OutlinedButton(GarleZa.Loc.T("PAINT PATH"), () => _paint?.ApplyCurve(),
                LucideIcons.Brush, primary: false);
            // Desktop composes the Enter shortcut into the tooltip; the mobile tooltip carries it
            // in the text.
            _paintBarApplyButton.TooltipText = TooltipKeys.Compose(GarleZa.Loc.T("Paint along the path with the brush"), "Enter");
            penRow.AddChild(_paintBarApplyButton);
        }

        Button discard;
        if (mobile)
        {
            discard = UiKit.IconButton(LucideIcons.Trash, DiscardDrawSession, 44f);
            UiThemeBinding.AddUiColorOverride(discard, "font_color", AppTheme.DangerBright);
            UiThemeBinding.AddUiColorOverride(discard, "font_hover_color", AppTheme.DangerBright);
        }
        else
        {
            discard = UiKit.OutlinedButton(GarleZa.Loc.T("DISCARD"), DiscardDrawSession, LucideIcons.Trash,
                primary: false);
        }
        discard.TooltipText = GarleZa.Loc.T("Throw this drawing away");

        var done = UiKit.OutlinedButton(GarleZa.Loc.T("DONE"), FinishDrawSession, LucideIcons.Check,
            primary: false);
        done.TooltipText = TooltipKeys.Compose(GarleZa.Loc.T("Add the drawing to the rocket and stop drawing"), "Esc");
        _paintBarDoneButton = done;

        // Portrait keeps discard and done on the main line and gives the hint its own wrapping row
        // above the pen row. In landscape the hint is never added to the tree.
        if (layout == BuilderController.PaintBarLayout.Portrait)
        {
            line.AddChild(discard);
            line.AddChild(PaintBarGap());
            line.AddChild(done);
            _paintBarHint.ClipText = false;
            _paintBarHint.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
            _paintBarHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _paintBarHint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            root.AddChild(_paintBarHint);
            root.AddChild(penRow);
        }
        else
        {
            if (layout == BuilderController.PaintBarLayout.Desktop) text.AddChild(_paintBarHint);
            line.AddChild(penRow);
            line.AddChild(PaintBarRule());
            line.AddChild(discard);
            line.AddChild(PaintBarGap());
            line.AddChild(done);
        }

        UiFocus.DisableForTree(bar);
        // The bar is built hidden, and _paintBarVisible is set to match. The next sync then sees a
        // visibility change, shows the bar and reruns the dependent layouts. Clearing the key
        // forces the text to refill.
        bar.Visible = false;
        _paintBarVisible = false;
        _paintBarKey = null;
    }

    private static Control PaintBarGap() => new()
    {
        CustomMinimumSize = new Vector2(AppTheme.S(8f), 0f),
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    private static Control PaintBarRule()
    {
        var rule = PaintDockDivider();
        rule.CustomMinimumSize = new Vector2(rule.CustomMinimumSize.X, AppTheme.S(PaletteTileCaptionBaseHeight));
        return rule;
    }

    /// <summary>
    /// Shows the drawing session bar while a decal is being drawn (outside
    /// launch-only mode) and refreshes its title, hint and pen-path controls
    /// whenever the tool, the pen path or the editing state changes.
    /// </summary>
    internal void SyncPaintSessionBar()
    {
        // The open flyout is re-tracked on every sync, so it follows its tool as the palette
        // settles.
        TrackPaintFlyout();
        var visible = IsDecalDrawModeActive && !_launchOnly;
        if (visible) EnsurePaintSessionBar();
        if (_paintBarHost == null || !GodotObject.IsInstanceValid(_paintBarHost)) return;
        // Showing or hiding the bar changes the space around the canvas and palette, so those
        // layouts and the launch emphasis are redone, but only on an actual change.
        if (visible != _paintBarVisible)
        {
            _paintBarVisible = visible;
            _paintBarHost.Visible = visible;
            _paintBarKey = null;
            LayoutLaunchStats();
            LayoutPaletteDock();
            RefreshLaunchEmphasis();
        }
        if (!visible || _paint == null) return;

        // Track the inputs that change this strip's text or enabled state,
        // and only rebuild them when one of those changed.
        var paint = _paint;
        // Anything that changes the strip's text or enabled state must be part of this key. A
        // value left out would leave the strip stale until some other field changes.
        var key = (paint.Tools.Tool, paint.PenPath.Count, paint.PenPath.Closed,
            _editingDrawTemplate != null, paint.Tools.FillShapes, AppTheme.IsPortrait);
        // Value tuples compare field by field, so an unchanged key skips the whole refresh.
        if (_paintBarKey is { } old && old == key) return;
        _paintBarKey = key;
        var (tool, anchors, closed, editing, fill, portrait) = key;

        _paintBarIcon.Text = ToolIcon(tool);
        // Portrait shows only the short state word, without the tool name.
        _paintBarTitle.Text = _paintBarLayout == BuilderController.PaintBarLayout.Portrait
            ? (editing ? GarleZa.Loc.T("EDITING") : GarleZa.Loc.T("DRAWING"))
            : (editing ? GarleZa.Loc.T("EDITING DRAWING · ") : GarleZa.Loc.T("DRAWING · ")) + ToolName(tool);
        // The pen row appears only for the Pen tool once at least one anchor exists.
        var pen = tool == PaintTool.Curve && anchors > 0;
        _paintBarHint.Text = PaintHint(tool, anchors);
        if (_paintBarLayout == BuilderController.PaintBarLayout.Portrait)
        {
            // In portrait the hint and the pen row stack under the main line, so the hint is
            // hidden while the pen row is showing.
            _paintBarHint.Visible = !pen;
        }
        _paintBarPenRow.Visible = pen;
        if (pen)
        {
            if (_paintBarPenLabel != null) _paintBarPenLabel.Text = PointsLabel(anchors).ToUpperInvariant();
            // A closed path needs at least three points, and painting along one needs at least
            // two. Fill stays off until the path is closed. For example, with 2 anchors PAINT is
            // enabled but CLOSE is not.
            _paintBarCloseButton.Disabled = anchors < 3;
            _paintBarFillButton.Disabled = !closed;
            _paintBarApplyButton.Disabled = anchors < 2;
            if (_paintBarLayout == BuilderController.PaintBarLayout.Desktop)
            {
                UiKit.ApplyDialogButton(_paintBarCloseButton, false, false, false, closed);
                // Fill shows as active only when it is switched on and the path is closed.
                UiKit.ApplyDialogButton(_paintBarFillButton, false, false, false, fill && closed);
                foreach (var stateful in new[] { _paintBarCloseButton, _paintBarFillButton, _paintBarApplyButton })
                    stateful.Modulate = stateful.Disabled ? AppTheme.WithA(Colors.White, 0.38f) : Colors.White;
            }
            else
            {
                SetCaptionKeyActive(_paintBarCloseButton, closed);
                SetCaptionKeyActive(_paintBarFillButton, fill && closed);
                SetCaptionKeyActive(_paintBarApplyButton, false);
            }
        }
    }

    private static string PointsLabel(int anchors) => GarleZa.Loc.P(anchors, "{0} point", "{0} points");

    /// <summary>
    /// Any tool not listed falls back to the brush name; ToolIcon below does the same with the
    /// brush icon.
    /// </summary>
    private static string ToolName(PaintTool tool) => tool switch
    {
        PaintTool.Eraser => GarleZa.Loc.T("ERASER"),
        PaintTool.Fill => GarleZa.Loc.T("FILL"),
        PaintTool.Line => GarleZa.Loc.T("LINE"),
        PaintTool.Rectangle => GarleZa.Loc.T("RECTANGLE"),
        PaintTool.Ellipse => GarleZa.Loc.T("ELLIPSE"),
        PaintTool.Curve => GarleZa.Loc.T("PEN"),
        PaintTool.Eyedropper => GarleZa.Loc.T("PICK COLOR"),
        _ => GarleZa.Loc.T("BRUSH"),
    };

    private static string ToolIcon(PaintTool tool) => tool switch
    {
        PaintTool.Eraser => LucideIcons.Eraser,
        PaintTool.Fill => LucideIcons.PaintBucket,
        PaintTool.Line or PaintTool.Rectangle or PaintTool.Ellipse => ShapeIcon(tool),
        PaintTool.Curve => LucideIcons.PenTool,
        PaintTool.Eyedropper => LucideIcons.Pipette,
        _ => LucideIcons.Brush,
    };
}
