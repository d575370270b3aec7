using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Community;
using GarleZa.Engine.Audio;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{

    // --------------------------------------------------------------- Layers

    // Every part here is hidden only because its layer was.
    // Puts those layers back.
    // Returns whether any layer came back.
    private bool RevealLayersOf(IEnumerable<GridPart> parts)
    {
        // A null result means no layer was revealed. No toast is shown and the method returns
        // false.
        if (_layerVisibility.RevealLayersOf(parts) is not { } revealed)
            return false;

        // One layer is named; several are counted.
        ShowBuilderToast(revealed.Count == 1
            ? Loc.F("{0} layer shown again", LayerLabel(revealed[0]))
            : Loc.P(revealed.Count, "{0} layer shown again", "{0} layers shown again"));

        return true;
    }

    // L toggles the layer panel. H hides the selected layers, Alt+H shows every layer.
    private bool HandleLayerVisibilityShortcut(InputEventKey key)
    {
        // Key repeat would toggle on every repeat. Shifted combinations are left to other
        // handlers.
        if (key.Echo || key.ShiftPressed) return false;

        // Falls back to the physical key when the event carries no logical keycode.
        var code = key.Keycode != Godot.Key.None ? key.Keycode : key.PhysicalKeycode;

        // Alt+L is not treated as the panel toggle.
        if (code == Godot.Key.L && !key.AltPressed)
        {
            ToggleLayersPanel();
            return true;
        }

        if (code != Godot.Key.H)
            return false;

        if (key.AltPressed)
            ShowAllLayers();
        else
            HideSelectedLayers();

        return true;
    }

    private void ToggleLayersPanel()
    {
        UiAudio.Instance?.PlayClick();

        if (LayersPanelOpen)
            CloseLayersPanel();
        else
            OpenLayersPanel();

        SyncLayersFab();
    }

    // Non-blocking and anchored to the canvas so the stack stays fully workable while it is open. The title bar is the drag handle; placing the card once does not trap it anymore.
    private void OpenLayersPanel()
    {
        if (LayersPanelOpen)
            return;

        var panel = BuildLayersPanelContent();

        if (AppTheme.IsMobile)
        {
            var dock = OpenPartInspector(Loc.T("LAYERS"), LayersDockWidth);
            dock.Name = "LayersDock";
            dock.Content.AddChild(panel);
            _layersDock = dock;
			_viewBeforeLayersDock = _canvas.Controller.ViewState;
            _canvas.RequestFrameBlueprintAtMostCurrentZoom();
            dock.Closing += () =>
			{
				// A handler from an earlier dock can still fire after a newer one has opened. It
				// must not clear the newer dock's state.
				if (_layersDock != dock)
                    return;

                _layersDock = null;

                // The view saved when the dock opened is put back. CloseLayersDock clears it
                // first, so closing that way keeps the current view.
                if (_viewBeforeLayersDock is { } view)
                {
					_viewBeforeLayersDock = null;
					_canvas.Controller.ViewState = view;
				}
                ForgetLayersPanel();
			};
		}
        else
        {
            var modal = UiModal.OpenNonBlocking(_host, Loc.T("LAYERS"), 380f, true,
                UiModal.Placement.Right);
            modal.Name = "LayersDialog";
            modal.UseCompactHeaderSpacing();
            modal.Content.AddChild(panel);
            modal.EnableHeaderDrag();

            var inset = AppTheme.S(12);
            modal.PlaceCard(_canvasHost.GetGlobalRect().Position + new Vector2(inset, inset));

            _layersDialog = modal;
            modal.Closing += () =>
            {
                if (_layersDialog != modal)
                    return;

                _layersDialog = null;
                ForgetLayersPanel();
            };

            // Resized is subscribed only once across openings. FitLayersCard returns early when no
            // live dialog exists, so the handler can stay attached.
            if (!_layersCardFitHooked)
            {
                _layersCardFitHooked = true;
                _canvasHost.Resized += FitLayersCard;
            }
            FitLayersCard();
        }

        SyncLayersUi();
    }

    private void FitLayersCard()
    {
        // Only a dialog that is still open and not closing is resized.
        if (_layersDialog is not { IsClosing: false } modal) return;

        var inset = AppTheme.S(12);
        // Canvas height minus the inset above and below, but never under the minimum. Example: a
        // 700 px canvas with a 12 px inset gives 676.
        modal.SetMaximumCardHeight(Mathf.Max(AppTheme.S(LayersCardMinHeight),
            _canvasHost.Size.Y - inset * 2));
    }

    // Closes whichever host the panel is in.
    private void CloseLayersPanel()
    {
        // Whichever host is not open is null, and its call does nothing.
        _layersDialog?.Close();
        _layersDock?.Close();
    }

    // Mobile: closes the inspector.
    private void CloseLayersDock()
    {
        // Cleared before closing so the Closing handler leaves the view where it is.
        _viewBeforeLayersDock = null;

        _layersDock?.Close();
    }

    // Either host can close the panel (its own ✕, or the other one opening).
    // Whatever else still has to go when that happens.
    private void ForgetLayersPanel()
    {
        // The rows are about to be discarded, so a drag in progress is dropped without putting its
        // row back.
        EndLayerRowDrag(apply: false);
        _layerSettingsDialog?.Close();
        _layerRows.Clear();
        _layerRowsBox = null;
        _layersEmpty = null;
        _layersShowAll = null;
        _layersMerge = null;
        _layersSelection = null;
        _layersSelectionLabel = null;
        _layersPlacementHint = null;
        SyncLayersFab();
    }

    // The rows live inside a scrolling container on the dialog, so a blueprint with thirty layers still fits the canvas's vertical space.
    private Control BuildLayersPanelContent()
    {
        var column = new VBoxContainer
        {
            Name = "LayersPanel",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        _layerRowsBox = new VBoxContainer
        {
            Name = "LayerRows",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _layerRowsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        column.AddChild(_layerRowsBox);

        _layersEmpty = UiKit.BodyLabel(Loc.T("No parts yet."), 12, AppTheme.TextDim);
        _layersEmpty.Name = "LayersEmpty";
        _layersEmpty.Visible = false;
        column.AddChild(_layersEmpty);

        _layersPlacementHint = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        _layersPlacementHint.Name = "LayersPlacementHint";
        _layersPlacementHint.Visible = false;
        column.AddChild(_layersPlacementHint);

        _layersShowAll = UiKit.OutlinedButton(Loc.T("SHOW ALL"), () =>
        {
            UiAudio.Instance?.PlayClick();
            if (_layerVisibility.AnyHidden) ShowAllLayers();
            else HideAllLayers();
        });
        _layersShowAll.Name = "LayersShowAll";
        _layersShowAll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        _layersMerge = UiKit.OutlinedButton(Loc.T("MERGE VISIBLE"), () =>
        {
            UiAudio.Instance?.PlayClick();
            MergeVisibleLayers();
        });
        _layersMerge.Name = "LayersMergeVisible";
        _layersMerge.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _layersMerge.Visible = false;
        if (AppTheme.IsDesktop)
            _layersMerge.TooltipText = Loc.T("Merge the shown layers into one. Hidden layers stay as they are");

        var actions = new HBoxContainer
        {
            Name = "LayersActions",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        actions.AddChild(_layersShowAll);
        actions.AddChild(_layersMerge);
        column.AddChild(actions);

        _layersSelection = new VBoxContainer
        {
            Name = "LayersSelection",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        _layersSelection.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        _layersSelection.AddChild(UiKit.DimRule());

        var selectionRow = new HBoxContainer
        {
            Name = "SelectionLayerRow",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        selectionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));

        _layersSelectionLabel = UiKit.SansLabel("", 13, AppTheme.TextPrimary);
        _layersSelectionLabel.Name = "SelectionLayer";
        _layersSelectionLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _layersSelectionLabel.VerticalAlignment = VerticalAlignment.Center;
        _layersSelectionLabel.ClipText = true;
        selectionRow.AddChild(_layersSelectionLabel);
        AddLayerStepKeys(selectionRow);
        _layersSelection.AddChild(selectionRow);
        column.AddChild(_layersSelection);

        var hint = UiKit.BodyLabel(
            AppTheme.IsMobile
                ? Loc.T("Tap a layer to rename it. Hold a layer and drag it to restack. Hidden parts stay on the rocket and still launch.")
                : Loc.T("Double-click a layer to rename it. Hold a layer and drag it to restack. Hidden parts stay on the rocket and still launch."),
            11, AppTheme.TextDim);
        hint.Name = "LayersHint";
        column.AddChild(hint);

        UiFocus.DisableForTree(column);
        return column;
    }

    private void AddLayerStepKeys(HBoxContainer row)
    {
        bool desktop = AppTheme.IsDesktop;
        // One square key of the row; the layer rows follow a step that moved something.
        void AddLayerStepKey(string name, string icon, string tooltip, Func<bool> step)
        {
            var button = UiKit.OutlinedButton("", () =>
            {
                UiAudio.Instance?.PlayClick();
                if (step()) SyncLayersUi();
            }, icon);
            button.Name = name;
            button.TooltipText = tooltip;
            button.CustomMinimumSize = new Vector2(AppTheme.S(UiKit.FormRowHeight), AppTheme.S(UiKit.FormRowHeight));
            row.AddChild(button);
        }

        AddLayerStepKey("LayerToBack", LucideIcons.ChevronsDown,
            desktop ? Loc.T("Send to back (Shift+[)") : Loc.T("Send to back"), () => MoveSelectedLayerToExtreme(front: false));
        AddLayerStepKey("LayerBackward", LucideIcons.ChevronDown,
            desktop ? Loc.T("Send backward ([)") : Loc.T("Send backward"), () => ShiftSelectedLayer(-1));
        AddLayerStepKey("LayerForward", LucideIcons.ChevronUp,
            desktop ? Loc.T("Bring forward (])") : Loc.T("Bring forward"), () => ShiftSelectedLayer(1));
        AddLayerStepKey("LayerToFront", LucideIcons.ChevronsUp,
            desktop ? Loc.T("Bring to front (Shift+])") : Loc.T("Bring to front"), () => MoveSelectedLayerToExtreme(front: true));
    }

    // Sync the rows to the blueprint: ~60 Hz and cheap when nothing has changed.
    private void SyncLayersUi()
    {
        SyncLayersFab();

        // The rows box may already have been freed when the panel closed.
        if (!LayersPanelOpen || _layerRowsBox == null || !GodotObject.IsInstanceValid(_layerRowsBox))
            return;

        // A lifted row is mid-drag; rebuilding now would free it under the pointer.
        if (_layerDragLifted)
            return;

        var inUse = BuilderLayerVisibility.InUse(_blueprint);

        // Only when the set of layers changed, so a button that was clicked survives the sync beneath it — its ButtonUp has to land on the node it started on.
        if (!RowsMatch(inUse))
            RebuildLayerRows(inUse);

        // Which rows the selection sits on, so every layer it touches is lit at once.
        HashSet<int>? lit = null;
        foreach (var id in _selectedInstanceIds)
        {
            var p = FindByInstanceId(id);
            // The set is created only once a selected part is found, so it stays null when nothing
            // resolves.
            if (p != null) (lit ??= new HashSet<int>()).Add(p.Layer);
        }

        // Index pairing relies on _layerRows matching inUse in count and order, which the
        // RowsMatch check or the rebuild just above guarantees.
        for (var i = 0; i < _layerRows.Count; i++)
            SyncLayerRow(_layerRows[i], inUse[i].PartCount, inUse, lit);

        if (_layersEmpty != null && _layersEmpty.Visible != (inUse.Count == 0))
            _layersEmpty.Visible = inUse.Count == 0;

        if (_layersShowAll != null)
        {
            // While any layer is hidden the button reads SHOW ALL and shows them; otherwise it
            // reads HIDE ALL.
            bool allShown = _layerVisibility.AnyHidden;
            string wanted = allShown ? Loc.T("SHOW ALL") : Loc.T("HIDE ALL");
            if (_layersShowAll.Text != wanted)
            {
                _layersShowAll.Text = wanted;
                if (AppTheme.IsDesktop)
                    _layersShowAll.TooltipText = allShown
                        ? TooltipKeys.Compose(Loc.T("Show every layer"), "Alt+H")
                        : Loc.T("Hide every layer");
            }
            // With no layers in use there is nothing to show or hide.
            bool none = inUse.Count == 0;
            if (_layersShowAll.Disabled != none) _layersShowAll.Disabled = none;
        }

        // Merging needs at least two visible layers, so the button is hidden below that.
        bool canMerge = _layerVisibility.VisibleCount(inUse) >= 2;
        if (_layersMerge != null && _layersMerge.Visible != canMerge) _layersMerge.Visible = canMerge;

        if (_layersPlacementHint != null)
        {
            var soloed = _layerVisibility.SoloedLayer(inUse);
            string hint = soloed is { } layer
                ? Loc.F("New parts go on {0}.", LayerLabel(layer))
                : "";
            if (_layersPlacementHint.Text != hint) _layersPlacementHint.Text = hint;
            // The placement hint appears only while a single layer is soloed.
            bool wanted = soloed != null;
            if (_layersPlacementHint.Visible != wanted) _layersPlacementHint.Visible = wanted;
        }

        if (_layersSelection is not null)
        {
            var anySelected = _selectedInstanceIds.Count > 0;
            if (_layersSelection.Visible != anySelected)
                _layersSelection.Visible = anySelected;

            string selectionLabel = anySelected
                ? Loc.F("Selection: {0}", SelectedLayerLabel())
                : "";
            if (_layersSelectionLabel is not null && _layersSelectionLabel.Text != selectionLabel)
                _layersSelectionLabel.Text = selectionLabel;
        }
    }

    // Rows are rebuilt only when the in-use layer numbers change, which is rare. Everything else is set per row in SyncLayerRow.

    // Rows built for `inUse`: same layers, same order.
    // Equal count is not enough, either: a layer emptied and refilled in one stroke keeps the count and changes the layers, and then the hidden/soloed flags the row was built with are wrong.
    private bool RowsMatch(List<BuilderLayerEntry> inUse)
    {
        if (inUse.Count != _layerRows.Count) return false;
        for (var i = 0; i < inUse.Count; i++)
            if (inUse[i].Layer != _layerRows[i].Layer) return false;
        return true;
    }

    private void RebuildLayerRows(List<BuilderLayerEntry> inUse)
    {
        // RemoveChild first, so the old rows leave the box at once. QueueFree alone only frees
        // them at the end of the frame, and they would sit beside the new rows until then.
        foreach (var child in _layerRowsBox!.GetChildren())
        {
            _layerRowsBox.RemoveChild(child);
            child.QueueFree();
        }
        _layerRows.Clear();

        foreach (var entry in inUse)
        {
            var row = BuildLayerRow(entry.Layer);
            _layerRows.Add(row);
        }

        // The new rows arrive after the panel was built, so they need the same treatment again.
        UiFocus.DisableForTree(_layerRowsBox);
    }

    // One row per layer.
    private LayerRow BuildLayerRow(int layer)
    {
        var row = new LayerRow
        {
            Layer = layer
        };
        row.Panel = new PanelContainer
        {
            Name = "Layer" + (layer < 0 ? "Back" + (-layer) : layer > 0 ? "Front" + layer : "Main"),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        row.Panel.AddUiStyleboxOverride("panel", new StyleBoxEmpty());

        if (AppTheme.IsDesktop)
            row.Panel.TooltipText = Loc.T("Double-click to rename. Hold and drag to restack");

        row.Panel.GuiInput += ev =>
        {
            switch (ev)
            {
                // Double-click renames on desktop.
                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } button
                    when button.DoubleClick && !AppTheme.IsMobile:
                    EndLayerRowDrag(apply: false);
                    // The first press of the double-click already armed a drag, and it is dropped
                    // here before the rename opens.
                    OpenRenameLayerDialog(row.Layer);
                    break;

                // Any other press may become a drag once it is held.
                case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
                    // Stored as a global Y, because every later comparison is made against global
                    // rects.
                    ArmLayerRowDrag(row, (row.Panel.GetGlobalTransform() * press.Position).Y);
                    break;

                // Only the armed row feeds the pointer. The flag tells the poll not to overwrite
                // this position.
                case InputEventMouseMotion motion when _layerDrag == row:
                    _layerDragPointerY = (row.Panel.GetGlobalTransform() * motion.Position).Y;
                    _layerDragMotionSeen = true;
                    break;
            }
        };

        // Eye | Layer name | N parts | ONLY | ⋯ | Delete — the ⋯ button opens everything else.
        var inner = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        inner.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        row.Panel.AddChild(inner);

        row.Eye = UiKit.IconButton(LucideIcons.Eye, () =>
        {
            UiAudio.Instance?.PlayClick();
            SetLayerHidden(layer, !_layerVisibility.IsHidden(layer));
        }, 40);
        row.Eye.Name = "Eye";
        inner.AddChild(row.Eye);

        row.Name = UiKit.SansLabel(LayerLabel(layer), 13, AppTheme.TextPrimary);
        row.Name.Name = "LayerName";
        row.Name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.Name.VerticalAlignment = VerticalAlignment.Center;
        row.Name.ClipText = true;
        inner.AddChild(row.Name);

        row.Count = UiKit.SansLabel("", 12, AppTheme.TextDim);
        row.Count.Name = "PartCount";
        row.Count.VerticalAlignment = VerticalAlignment.Center;
        inner.AddChild(row.Count);

        row.Only = UiKit.Chip(Loc.T("ONLY"), false, () =>
        {
            UiAudio.Instance?.PlayClick();
            SoloLayer(layer);
            // Synced immediately, so the chip and the rows change on this click and not only on
            // the next pass.
            SyncLayersUi();
        }, 8);
        row.Only.Name = "Only";
        row.Only.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        row.Only.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.Only.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, FabSideTight));
        inner.AddChild(row.Only);

        var more = UiKit.IconButton(LucideIcons.Ellipsis, () =>
        {
            UiAudio.Instance?.PlayClick();
            OpenLayerSettingsDialog(layer);
        }, 40);
        more.Name = "More";
        more.TooltipText = Loc.T("Layer settings");
        inner.AddChild(more);

        row.Delete = UiKit.IconButton(LucideIcons.Trash, () =>
        {
            UiAudio.Instance?.PlayClick();
            ConfirmDeleteLayer(layer);
        }, 40);
        row.Delete.Name = "Delete";
        row.Delete.AddUiColorOverride("font_color", AppTheme.Danger);
        row.Delete.AddUiColorOverride("font_hover_color", AppTheme.Danger);
        row.Delete.AddUiColorOverride("font_pressed_color", AppTheme.Danger);
        if (AppTheme.IsDesktop)
            row.Delete.TooltipText = Loc.F("Delete {0} and its parts", LayerLabel(layer));
        inner.AddChild(row.Delete);

        _layerRowsBox!.AddChild(row.Panel);
        return row;
    }

    // State a row shows, written only when it has changed.
    private void SyncLayerRow(LayerRow row, int partCount,
        List<BuilderLayerEntry> inUse, HashSet<int>? selectedLayers)
    {
        var label = LayerLabel(row.Layer);

        if (row.Label != label)
        {
            row.Label = label;
            row.Name.Text = label;
            // Forces the eye and ONLY tooltips to be rewritten with the new name on this pass.
            row.Hidden = null;
            row.Soloed = null;
            if (AppTheme.IsDesktop)
                row.Delete.TooltipText = Loc.F("Delete {0} and its parts", label);
        }

        bool hidden = _layerVisibility.IsHidden(row.Layer);
        if (row.Hidden != hidden)
        {
            row.Hidden = hidden;
            row.Eye.Text = hidden ? LucideIcons.EyeOff : LucideIcons.Eye;
            row.Eye.AddUiColorOverride("font_color", hidden ? AppTheme.TextDim : AppTheme.TextPrimary);
            if (AppTheme.IsDesktop)
                row.Eye.TooltipText = hidden ? Loc.F("Show {0}", label) : Loc.F("Hide {0}", label);
        }

        // 0 = normal, 1 = hidden (dimmed), 2 = holds part of the selection (accent). Hidden wins
        // over selected.
        int nameTint = hidden ? 1 : selectedLayers != null && selectedLayers.Contains(row.Layer) ? 2 : 0;
        if (row.NameTint != nameTint)
        {
            row.NameTint = nameTint;
            row.Name.AddUiColorOverride("font_color",
                nameTint == 1 ? AppTheme.TextDim :
                nameTint == 2 ? AppTheme.Accent :
                AppTheme.TextPrimary);
        }

        float opacity = _layerVisibility.OpacityOf(row.Layer);
        if (row.PartCount != partCount || row.Opacity != opacity)
        {
            row.PartCount = partCount;
            row.Opacity = opacity;
            // Example: 3 parts at opacity 0.45 reads "3 parts · 45%". Full opacity adds no suffix.
            row.Count.Text = Loc.P(partCount, "{0} part", "{0} parts")
                + (opacity < 1 ? " · " + Mathf.RoundToInt(opacity * 100) + "%" : "");
        }

        bool soloed = _layerVisibility.IsSoloed(row.Layer, inUse);
        if (row.Only.ButtonPressed != soloed) row.Only.ButtonPressed = soloed;

        // One layer used: soloing it decides nothing.
        bool soloable = inUse.Count > 1;
        // Disabled has to equal !soloable, so Disabled equal to soloable means the chip is in the
        // wrong state and gets flipped. The property is written only when it changes.
        if (row.Only.Disabled == soloable) row.Only.Disabled = !soloable;
        if (row.Soloed != soloed)
        {
            row.Soloed = soloed;
            if (AppTheme.IsDesktop)
                row.Only.TooltipText = soloed ? Loc.T("Show every layer") : Loc.F("Show only {0}", label);
        }
    }

    // Mouse-down on a row: wait to see whether this is a drag before doing anything. Moving before the threshold leaves it a plain click. Keeps the row in its slot until then.
    // Touch: only as long as the finger stays still
    // Moving first means the page is being dragged, so the row is never lifted.
    private void ArmLayerRowDrag(LayerRow row, float pressY)
    {
        // Only one row can be armed at a time. A row that is no longer listed is ignored.
        if (_layerDrag != null || !GodotObject.IsInstanceValid(row.Panel)) return;

        var from = _layerRows.IndexOf(row);
        if (from < 0) return;

        _layerDrag = row;
        _layerDragFrom = from;
        _layerDragLifted = false;
        _layerDragPressY = pressY;
        _layerDragPointerY = pressY;
        _layerDragMotionSeen = false;
        _layerDragLastPolledY = row.Panel.GetGlobalMousePosition().Y;
        // Distance from the row's top edge to the press point, so the row keeps the same spot
        // under the pointer while it moves.
        _layerDragGrabOffset = pressY - row.Panel.GetGlobalRect().Position.Y;
        _layerDragPressMs = Time.GetTicksMsec();
        UpdateProcessEnabled();
    }

    // Process only while the left button is still down; drop the drag the moment it isn't.
    private void ProcessLayerRowDrag()
    {
        var row = _layerDrag;
        if (row == null)
            return;
        // Releasing the button, or the row or the box going away, ends the drag and puts the row
        // back.
        if (!GodotObject.IsInstanceValid(row.Panel) || _layerRowsBox == null || !Godot.Input.IsMouseButtonPressed(MouseButton.Left))
        {
            EndLayerRowDrag(apply: true);
            return;
        }

        var pointerY = row.Panel.GetGlobalMousePosition().Y;

        // No motion event since the last poll: take the polled pointer when it has moved.
        if (!_layerDragMotionSeen && !Mathf.IsEqualApprox(pointerY, _layerDragLastPolledY))
            _layerDragPointerY = pointerY;
        _layerDragLastPolledY = pointerY;
        _layerDragMotionSeen = false;

        float allowance = _layerDragPointerY;

        // Not yet a drag: tiny movements are still just a click.
        if (!_layerDragLifted)
        {
            // A move of 8 scaled pixels from the press point counts as far. On mobile, moving far
            // before the lift cancels the drag so the page can scroll. On desktop, either moving
            // far or holding for LayerRowHoldMs lifts the row. On mobile only holding still does.
            bool movedFar = Math.Abs(allowance - _layerDragPressY) >= AppTheme.S(8);
            bool heldLongEnoughOnDesktop = Time.GetTicksMsec() - _layerDragPressMs >= LayerRowHoldMs;

            if (movedFar && AppTheme.IsMobile)
            {
                EndLayerRowDrag(apply: false);
                return;
            }
            if (!movedFar && !heldLongEnoughOnDesktop)
                return;

            LiftLayerRow(row);
        }

        int from = _layerRows.IndexOf(row);

        // Leave its own length free at top and bottom, so the pull ends at the edge of the list rather than as soon as any other row closes the distance.
        float top = Math.Clamp(allowance - _layerDragGrabOffset - _layerRowsBox.GetGlobalRect().Position.Y,
            0f, Math.Max(0f, _layerRowsBox.Size.Y - row.Panel.Size.Y));
        row.Panel.Position = new Vector2(row.Panel.Position.X, top);

        // Centre of the dragged row where it now sits.
        float midY = _layerRowsBox.GetGlobalRect().Position.Y + top + row.Panel.Size.Y / 2f;

        // Only one neighbour is swapped per call, so a fast pull moves the row one slot per frame.
        // Going up compares the higher of the row centre and the pointer, going down the lower, so
        // either one crossing the neighbour's centre is enough.
        if (from > 0 && Math.Min(midY, allowance) < RowMidY(from - 1))
            SwapLayerRows(from, from - 1);
        else if (from < _layerRows.Count - 1 && Math.Max(midY, allowance) > RowMidY(from + 1))
            SwapLayerRows(from, from + 1);
    }

    // Written centre of the row at `index`. While the dragged row travels its pull distance it sits wherever the finger puts it, so its own centre says nothing about the slot the bar has to cross, and the comparison has to use this instead.
    private float RowMidY(int index)
    {
        var r = _layerRows[index].Panel.GetGlobalRect();
        return r.Position.Y + r.Size.Y / 2f;
    }

    // Pick the row up: draw it above the others and stop the surrounding scroll from following the pointer.
    private void LiftLayerRow(LayerRow row)
    {
        _layerDragLifted = true;
        // Drawn above the sibling rows it passes over.
        row.Panel.ZIndex = 1;

        var lift = AppTheme.LitBox(AppTheme.Accent, 0f, 0f, true, true);
        lift.BgColor = FabOnFill;
        row.Panel.AddUiStyleboxOverride("panel", lift);

        // Finds the nearest DragScroll ancestor and stops it from dragging, so the list does not
        // scroll along with the lifted row.
        for (Node? n = row.Panel.GetParent(); n != null; n = n.GetParent())
        {
            if (n is not DragScroll scroll)
                continue;

            _layerDragScroll = scroll;
            scroll.DragEnabled = false;
            break;
        }

        UiAudio.Instance?.PlayClick();
    }
}
