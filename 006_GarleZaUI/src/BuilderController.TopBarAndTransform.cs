using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;


namespace GarleZa.UI {

/// <summary>
/// Wires docked panel controls.
/// </summary>
internal sealed partial class BuilderController
{
	private void RefreshTopBarOverflow()
	{
		if (_topBarOverflow == null || _topBarRow == null)
		{
			return;
		}
		// The list order is the priority. Tools are hidden from the end, so earlier entries stay
		// on the bar longest.
		var tools = new List<Button>
		{
			_embeddedNewKey, _saveButton, Embedded == null ? _rocketInfoButton : null,
			_storyMode || Embedded != null ? null : _spawnBodyButton, _loadButton,
			_builderSettingsButton, _storyMode || Embedded != null ? null : _automationButton,
			_clearButton,
		};
		// Removing the excluded entries keeps list indices in step with shownCount.
		tools.RemoveAll(b => b == null);
		SyncIssuesSlot();
		float gap = TopBarGap;
		float fixedWidth = 0f;
		int fixedCount = 0;
		foreach (Node child in _topBarRow.GetChildren())
		{
			// The overflow button and the two rule marks are added separately, as withOverflow and
			// marksWidth. The tools are counted per shown count. Everything else visible is fixed
			// width.
			if (!(child is Control c) || !c.Visible || c == _topBarOverflow
				|| c == _ruleSetup || c == _ruleFile || tools.Contains(c as Button))
			{
				continue;
			}
			fixedWidth += c == _issuesSlot && _issuesLabel.Visible
				? IssuesChipWidth(IssuesChipCountText) : ControlSlotWidth(c);
			fixedCount++;
		}
		float BarMax()
		{
			// Before the first layout pass the scroll has zero width. The bar width minus the pad
			// margins stands in for it, or the viewport width when the bar is also zero.
			if (_topBarScroll.Size.X > 0f)
			{
				return _topBarScroll.Size.X;
			}
			float width = _topBar.Size.X > 0f ? _topBar.Size.X : AppTheme.ViewportSize.X;
			return width - _topBarPad.GetThemeConstant("margin_left")
				- _topBarPad.GetThemeConstant("margin_right");
		}
		float RowWidth(int shown, bool withOverflow)
		{
			float w = fixedWidth + (withOverflow ? ControlSlotWidth(_topBarOverflow) : 0f);
			for (int i = 0; i < shown; i++)
			{
				w += ControlSlotWidth(tools[i]);
			}
			int n = fixedCount + shown + (withOverflow ? 1 : 0);
			// The gaps sit only between items. For example, 3 fixed controls, 4 tools and the
			// overflow button make 8 items and 7 gaps. With 0 items there are 0 gaps.
			return w + gap * Math.Max(0, n - 1);
		}
		float rowMax = BarMax();
		int shownCount = tools.Count;
		// Outside the embedded builder, an available waiting journey or test flight forces the
		// overflow menu on, even when every tool would fit.
		bool embeddedTest = Embedded == null
			&& (WaitingJourneyAvailable || TestFlightAvailable);
		bool spill = embeddedTest || RowWidth(shownCount, false) > rowMax;
		float marksWidth = ControlSlotWidth(_ruleSetup) + ControlSlotWidth(_ruleFile) + gap * 2f;
		bool showWorkshopMarks = DesktopStatsInTopBar && !spill
			&& RowWidth(shownCount, false) + marksWidth <= rowMax;
		if (spill)
		{
			// A width-caused spill means the full row already failed without the overflow button,
			// so it also fails with it, and the search starts one tool lower. A forced spill
			// starts from all tools and drops one only while the row is too wide.
			shownCount = embeddedTest ? tools.Count : tools.Count - 1;
			while (shownCount > 0 && RowWidth(shownCount, true) > rowMax)
			{
				shownCount--;
			}
		}
		// This can go negative when the row is still too wide with every tool in the menu.
		SetIssuesChipInlineRoom(rowMax - RowWidth(shownCount, spill)
			- (showWorkshopMarks ? marksWidth : 0f));
		for (int i = 0; i < tools.Count; i++)
		{
			bool show = i < shownCount;
			if (tools[i].Visible != show)
			{
				tools[i].Visible = show;
			}
		}
		// In story mode these two buttons are left out of tools, so the loop above never hides
		// them; they are hidden here.
		if (_storyMode)
		{
			if (_automationButton != null && _automationButton.Visible)
			{
				_automationButton.Visible = false;
			}
			if (_spawnBodyButton != null && _spawnBodyButton.Visible)
			{
				_spawnBodyButton.Visible = false;
			}
		}
		// Each rule mark separates two visible groups. The file mark needs both the save and
		// advanced groups visible.
		bool setupVisible = showWorkshopMarks && AnyButtonShown(
			_rocketInfoButton, _spawnBodyButton, _automationButton);
		bool saveVisible = AnyButtonShown(_saveButton, _loadButton);
		bool advancedVisible = AnyButtonShown(_clearButton, _builderSettingsButton);
		SetVisibleIfChanged(_ruleSetup, setupVisible && (saveVisible || advancedVisible));
		SetVisibleIfChanged(_ruleFile, showWorkshopMarks && saveVisible && advancedVisible);
		if (_topBarOverflow.Visible != spill)
		{
			_topBarOverflow.Visible = spill;
		}
		// With no spill the overflow button is hidden, so its menu must not stay open.
		if (!spill)
		{
			_topBarMenuPopup?.Close();
		}
		ApplyEmbeddedChrome();
	}

	/// <summary>
	/// Overflow is measured last, so the widths it reads reflect the styling just applied.
	/// </summary>
	private void LayoutTopBar()
	{
		if (_topBar == null)
		{
			return;
		}
		if (_topBarSlot != null)
		{
			EditorTopBarChrome.LayoutSlot(_topBarSlot, true);
		}
		StyleBuilderTopBarPanel();
		RestyleTopBarControls();
		RefreshTopBarOverflow();
	}

	private void StyleBuilderTopBarPanel()
	{
		EditorTopBarChrome.StylePanel(_topBar);
		if (_topBar.GetThemeStylebox("panel") is UiStyleBox panel)
		{
			panel.BorderColor = new UiColor(SolidRule(AppTheme.Surface.Dark, AppTheme.TextDim.Dark),
				SolidRule(AppTheme.Surface.Light, AppTheme.TextDim.Light));
		}
	}

	private static Color SolidRule(Color surface, Color rule)
	{
		Color row = surface.Lerp(rule, TopBarDividerAlpha);
		// The blend is forced opaque, so the divider never shows what lies behind the bar. With a
		// factor of 0.5, a surface of 0.2 and a rule of 0.6 give 0.4.
		return new Color(row.R, row.G, row.B, 1f);
	}

	private void ReleaseNameFocusIfOutside(Vector2 screenPos)
	{
		if (_partSettingsPopupRoot != null)
		{
			var popupField = GetViewport().GuiGetFocusOwner() as LineEdit;
			if (popupField != null && _partSettingsPopupRoot.IsAncestorOf(popupField)
				&& !popupField.GetGlobalRect().HasPoint(screenPos))
			{
				popupField.ReleaseFocus();
			}
		}
		if (!_nameEdit.HasFocus() || _nameEdit.GetGlobalRect().HasPoint(screenPos))
		{
			return;
		}
		_nameEdit.ReleaseFocus();
	}

	private void StartTrainingDraftAutosave()
	{
		if (_trainingRequest == null)
		{
			return;
		}
		// The flag is set before the first save, because SaveTrainingDraft does nothing until it
		// is true. The timer is a child, so it stops with this node.
		_trainingDraftReady = true;
		Timer timer = new() { WaitTime = SharedRocketAnswerSeconds, Autostart = true };
		timer.Timeout += () => SaveTrainingDraft(showError: false);
		AddChild(timer);
		SaveTrainingDraft(showError: false);
	}

	/// <summary>Saves the unfinished training build as a draft.</summary>
	public bool SaveTrainingDraft(bool showError = false)
	{
		if (!_trainingDraftReady || _trainingRequest == null)
		{
			return true;
		}
		try
		{
			var request = _trainingRequest;
			var store = new GarleZa.Persistence.TrainingStore();
			// A stale attempt is skipped and counted as success, so an older builder never
			// overwrites a newer attempt's draft.
			if (!store.IsCurrent(request.LessonId, request.AttemptToken))
			{
				return true;
			}
			var mission = GarleZa.Core.Training.TrainingCatalog.Stock.ById(
				request.LessonId).Mission;
			store.SaveDraft(new GarleZa.Persistence.TrainingBuilderDraft
			{
				LessonId = request.LessonId,
				AttemptToken = request.AttemptToken,
				LessonVersion = mission.ScenarioVersion,
				Craft = new GarleZa.Persistence.CraftBlueprint(
					BakedBlueprint(true), _flightProgram,
					null, _flightProgramArmed,
					_flightProgram == null
						? _unreadableProgram : null),
				CompletedGuidanceStepIds = _builderGuidanceCompleted.ToArray(),
				SpawnBodyId = _spawnBodyId,
				SpawnStructureId = _spawnStructureId,
				ContinuingFlight = request.ContinuingSession != null,
			});
			return true;
		}
		catch (Exception e)
		{
			GD.PrintErr("Training draft could not be saved: " + e.Message);
			if (showError)
			{
				UiModal.Open(_host, GarleZa.Loc.T("DRAFT NOT SAVED"), 520f)
					.Content.AddChild(UiKit.BodyLabel(
						GarleZa.Loc.F("{0} Your previous draft has been kept.", e.Message)));
			}
			return false;
		}
	}

	/// <summary>
	/// Compound members never distort, even with the mode flag set. The result is true when there
	/// is no target.
	/// </summary>
	public bool PartDistortMode => _partDistortMode && TransformTarget is not { CompoundRootId: not null };

	/// <summary>Sets the selected part's corner offsets. Its mirror twin, when one is linked, gets the mirror image too.</summary>
	public bool SetSelectedPartCornerOffsets(double[] offsets)
	{
		if (HasLockedImportSelection)
		{
			RejectLockedImportEdit();
			return false;
		}
		if (_selectedInstanceId == null)
		{
			return false;
		}
		GridPart part = FindByInstanceId(_selectedInstanceId);
		if (part == null || !PartSupportsTransform(part))
		{
			return false;
		}
		// Normalization can yield null, meaning no warp. Comparing before any copy makes a repeat
		// call a no-op that returns false.
		double[] normalized = PartWarp.Normalize(offsets);
		if (PartWarp.SameWarp(part.CornerOffsetsMetres, normalized))
		{
			return false;
		}
		GridPart edited = new(part) { CornerOffsetsMetres = normalized };
		if (normalized != null)
		{
			// A warped part must stay a convex quad.
			PartDef def = PartCatalog.Resolve(part);
			// Without a resolvable definition the convexity check is skipped.
			if (def != null && !PartFootprint.IsConvexQuad(PartWarp.LocalCorners(def, edited)))
			{
				return false;
			}
		}
		// This method pushes no undo entry itself; callers such as ResetSelectedPartCorners do
		// that.
		GridPart twin = MirrorTwinOf(part);
		var parts = new List<GridPart>(_blueprint.Parts.Count);
		foreach (GridPart p in _blueprint.Parts)
		{
			if (p.InstanceId == part.InstanceId)
			{
				parts.Add(edited);
			}
			else if (twin != null && p.InstanceId == twin.InstanceId)
			{
				parts.Add(MirrorImageOf(edited, p));
			}
			else
			{
				parts.Add(p);
			}
		}
		_blueprint = _blueprint.With(parts: parts, decals: DecalsFollowing(parts));
		RefreshForDrag();
		_refreshSolidBurnPreview?.Invoke();
		_canvas.QueueRedraw();
		return true;
	}

	/// <summary>Clears the selected part's distortion as one undo entry. False when nothing changed.</summary>
	public bool ResetSelectedPartCorners()
	{
		if (HasLockedImportSelection)
		{
			RejectLockedImportEdit();
			return false;
		}
		if (_selectedInstanceId == null)
		{
			return false;
		}
		GridPart part = FindByInstanceId(_selectedInstanceId);
		if (part == null || !part.Warped)
		{
			return false;
		}
		PushUndo();
		bool changed = SetSelectedPartCornerOffsets(new double[8]);
		FlushDeferredRefresh();
		return changed;
	}

	// ---- Transform dock (CAD-style inspector for the selection) ----

	/// <summary>Clears the selection's turn, its size and its distortion in one step, as one undo entry. False when nothing changed.</summary>
	public bool ResetSelectedTransform()
	{
		if (HasLockedImportSelection)
		{
			RejectLockedImportEdit();
			return false;
		}
		if (_selectedInstanceIds.Count == 0)
		{
			return false;
		}
		// Change is detected by reference. Every edit below replaces _blueprint with a new
		// instance, so if it is still the same object nothing changed, and the undo entry pushed
		// next is dropped again.
		var before = _blueprint;
		PushUndo();
		List<GridPart> working = null;
		for (int i = 0; i < _blueprint.Parts.Count; i++)
		{
			GridPart part = _blueprint.Parts[i];
			if (!part.Warped || !_selectedInstanceIds.Contains(part.InstanceId) || !PartSupportsTransform(part))
			{
				continue;
			}
			// The list is copied only once the first warped part is found.
			working ??= new List<GridPart>(_blueprint.Parts);
			GridPart reset = new(part) { CornerOffsetsMetres = null };
			working[i] = reset;
			GridPart twin = MirrorTwinOf(part);
			// A selected twin is reset on its own pass, so only an unselected twin is mirrored
			// here.
			if (twin != null && !_selectedInstanceIds.Contains(twin.InstanceId))
			{
				int twinAt = working.FindIndex(p => p.InstanceId == twin.InstanceId);
				if (twinAt >= 0)
				{
					working[twinAt] = MirrorImageOf(reset, twin);
				}
			}
		}
		if (working != null)
		{
			_blueprint = _blueprint.With(parts: working, decals: DecalsFollowing(working));
		}
		if (SelectionResizable)
		{
			// No angle and no size: the parts go back to their preset size. The undo entry was
			// pushed above.
			SetSelectedSizeAndTilt(0d, null, null, pushUndo: false);
		}
		var selected = new HashSet<string>(_selectedInstanceIds);
		if (SelectionTurnAvailable)
		{
			var box = SelectionTransform.BoxOf(_blueprint, selected, _activeFrameId);
			// The turn is undone only when the whole selection shares one nonzero angle, by
			// turning back about its centre.
			if (box is { Mixed: false, AngleDeg: not 0d })
			{
				PlaceSelection(FramePose.TurnAbout(box.Value.Centre, -box.Value.AngleDeg));
				ActivateFrameOfSelection();
			}
		}
		if (ReferenceEquals(_blueprint, before))
		{
			DropUnusedUndo();
			return false;
		}
		RefreshAll();
		_canvas.QueueRedraw();
		return true;
	}

	/// <summary>The step, in degrees, a rotation knob turn lands on.</summary>
	public double TransformKnobStepDeg { get; private set; }

	public bool PartSizeHandlesActive =>
		_transformMode && PartSizeHandlesAvailable && _selectedDecalInstanceId == null;

	private bool PartSizeHandlesAvailable
	{
		get
		{
			if (HasLockedImportSelection)
			{
				return false;
			}
			return TransformTarget is { } part && PartSupportsResize(part);
		}
	}

	/// <summary>The one part the transform dock works on: the selected part for a single pick, or the compound's root when every picked part belongs to that one compound. Null for any other multi-selection.</summary>
	private GridPart TransformTarget
	{
		get
		{
			if (_selectedInstanceId == null || _selectedInstanceIds.Count == 0)
			{
				return null;
			}
			// A single pick is returned as it is, even when it is a compound child.
			if (_selectedInstanceIds.Count == 1)
			{
				return FindByInstanceId(_selectedInstanceId);
			}
			string root = null;
			foreach (string id in _selectedInstanceIds)
			{
				string picked = FindByInstanceId(id)?.CompoundRootId;
				if (picked == null || (root != null && picked != root))
				{
					return null;
				}
				root = picked;
			}
			// A multi-selection needs every part in one compound. Any part outside a compound, or
			// a second root, gives null.
			return root == null ? null : FindByInstanceId(root);
		}
	}

	/// <summary>The instance id of the part the transform dock works on, or null when there is none.</summary>
	public string TransformTargetId => TransformTarget?.InstanceId;

	/// <summary>
	/// Compound roots are excluded too, unlike PartSupportsResize, which lets a root through.
	/// </summary>
	private static bool PartSupportsTransform(GridPart part) =>
		part.CompoundRootId == null && !CrewSpecies.IsSpecies(part.CatalogId);

	private static bool PartSupportsResize(GridPart part) =>
		(part.CompoundRootId == null || part.CompoundRootId == part.InstanceId)
		&& !CrewSpecies.IsSpecies(part.CatalogId);

	/// <summary>One compound child resizes with all its siblings through the root, never alone.</summary>
	private static bool FollowsCompoundRoot(GridPart part) =>
		part.CompoundRootId != null && part.CompoundRootId != part.InstanceId;

	/// <summary>True when every selected part resizes with the handles. Imported rockets stay locked as a whole; compound kits pass only when the selection is exactly whole kits.</summary>
	private bool SelectionResizable
	{
		get
		{
			if (HasLockedImportSelection || _selectedInstanceIds.Count == 0)
			{
				return false;
			}
			foreach (string id in _selectedInstanceIds)
			{
				GridPart part = FindByInstanceId(id);
				if (part == null)
				{
					return false;
				}
				// A compound child only passes when its root is selected with it.
				bool whole = FollowsCompoundRoot(part)
					? _selectedInstanceIds.Contains(part.CompoundRootId)
					: PartSupportsResize(part);
				if (!whole)
				{
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>The count the size dock works in: a compound root is one unit however many child parts it carries.</summary>
	private int SelectionSizeUnits()
	{
		// For example, a root with 3 selected children plus 1 plain part counts as 2.
		int n = 0;
		foreach (string id in _selectedInstanceIds)
		{
			GridPart part = FindByInstanceId(id);
			if (part != null && !FollowsCompoundRoot(part))
			{
				n++;
			}
		}
		return n;
	}

	/// <summary>Carries each compound's children along with any of the given ids that is a compound root.</summary>
	private static GridBlueprint FollowCompoundRoots(GridBlueprint before, GridBlueprint after, IEnumerable<string> ids)
	{
		foreach (string id in ids)
		{
			GridPart part = after.ByInstanceId(id);
			if (part != null && part.CompoundRootId == id)
			{
				// Each follow builds on the previous result, so several roots accumulate in one
				// blueprint.
				after = CompoundParts.FollowRoot(before, after, id);
			}
		}
		return after;
	}

	private void ToggleTransformMode() => SetTransformMode(!_transformMode);

	/// <summary>Switches transform mode, opening or closing the Transform dock with it.</summary>
	private void SetTransformMode(bool on)
	{
		// Even when unchanged, the button is brought back in line with the mode.
		if (_transformMode == on)
		{
			SyncTransformFab();
			return;
		}
		_transformMode = on;
		if (on)
		{
			OpenTransformDock();
		}
		else
		{
			CloseTransformDock();
			_canvas?.Controller.EndPartSizeGesture();
		}
		RefreshFabVisibility();
		_canvas?.QueueRedraw();
	}

	private void SyncTransformFab()
	{
		if (_transformFab == null || _transformFab.ButtonPressed == _transformMode)
		{
			return;
		}
		// Setting the state without the signal keeps the toggle from re-entering SetTransformMode.
		_transformFab.SetPressedNoSignal(_transformMode);
		_transformFab.TooltipText = _transformMode ? GarleZa.Loc.T("Transform: on") : GarleZa.Loc.T("Transform: off");
	}

	/// <summary>True when the Transform dock has something to act on: a selection, and no decal selected.</summary>
	private bool TransformDockAvailable => _selectedInstanceIds.Count > 0 && _selectedDecalInstanceId == null;

	/// <summary>Closes the dock without switching transform mode off.</summary>
	private void CloseTransformDock()
	{
		var dock = _transformDock;
		if (dock != null)
		{
			// The close() below fires the dock's Closing hook too; flagging it lets the hook drop the dock's state without touching the mode the caller is deliberately keeping.
			_closingTransformDockQuietly = true;
			// The finally resets the flag even if Close throws, so later user closes still switch
			// the mode off.
			try
			{
				dock.Close();
			}
			finally
			{
				_closingTransformDockQuietly = false;
			}
		}
		UnbindTransformFields();
		_canvas?.QueueRedraw();
	}

	/// <summary>Forgets the fields the dock had bound and the blueprint they displayed.</summary>
	private void UnbindTransformFields()
	{
		_transformAngleEdit = null;
		_transformWidthEdit = null;
		_transformHeightEdit = null;
		_transformXEdit = null;
		_transformYEdit = null;
		_transformDisplayedBlueprint = null;
	}

	/// <summary>Stores the keyboard inset the inspector reports and reapplies the root's safe-area insets when it changed.</summary>
	private void SetInspectorKeyboardInset(int inset)
	{
		if (_inspectorKeyboardInset == inset)
		{
			return;
		}
		_inspectorKeyboardInset = inset;
		ApplyRootSafeAreaInsets();
	}

	/// <summary>Opens the inspector dock, replacing whatever is docked. It retires the info chip, the part settings popup and the decal panels - one entity, never two windows.</summary>
	private BuilderInspectorDock OpenPartInspector(string title, float width = 340f)
	{
		BuilderInspectorDock previous = _inspectorDock;
		// This is read before the closes below, which can close the previous dock.
		bool wasOpen = previous != null && !previous.IsClosing;
		HidePartInfo();
		ClosePartSettingsPopup();
		CloseTransformDock();
		CloseDecalSettingsPopup();
		CloseDecalSurfacePopup();
		CloseBrushStudioPopup();
		CloseLayersDock();
		var dock = new BuilderInspectorDock(title, width);
		_inspectorDock = dock;
		_inspectorBodyLayoutKey = (AppTheme.UiScale, AppTheme.IsPortrait, AppTheme.IsCompact);
		dock.KeyboardInsetChanged += (inset) =>
		{
			// A replaced dock's late events must not touch the newer dock or its inset.
			if (_inspectorDock == dock)
			{
				SetInspectorKeyboardInset(inset);
			}
		};
		dock.Closing += () =>
		{
			if (_inspectorDock == dock)
			{
				SetInspectorKeyboardInset(0);
				_inspectorDock = null;
			}
			FitFabColumn();
		};
		MountInspectorDock(dock);
		UiFocus.DisableForTree(dock);
		if (!wasOpen && AppTheme.IsCompact)
		{
			_canvas.RequestKeepSelectionInView();
		}
		return dock;
	}

	/// <summary>Mounts or remounts the live inspector surface for the current layout. Portrait stacks it in the root column right below _middleRow; desktop keeps it as the last column of _middleRow.</summary>
	private void MountInspectorDock(BuilderInspectorDock dock)
	{
		bool portrait = AppTheme.IsPortrait;
		Node target = portrait ? (Node)_rootColumn : _middleRow;
		if (dock.GetParent() != target)
		{
			dock.GetParent()?.RemoveChild(dock);
			target.AddChild(dock);
		}
		// Passing -1 moves the dock to the end.
		target.MoveChild(dock, portrait ? _middleRow.GetIndex() + 1 : -1);
		dock.ApplyLayout(portrait);
		FitFabColumn();
	}

	private void OpenTransformTool()
	{
		if (!TransformDockAvailable)
		{
			return;
		}
		if (!_transformMode)
		{
			SetTransformMode(true);
		}
		else if (_transformDock == null)
		{
			OpenTransformDock();
		}
		_canvas.QueueRedraw();
	}

	/// <summary>Opens the Transform dock for the current selection.</summary>
	private void OpenTransformDock()
	{
		if (!TransformDockAvailable)
		{
			return;
		}
		BuilderInspectorDock dock = OpenPartInspector(GarleZa.Loc.T("TRANSFORM"), StarSearchListHeight);
		dock.Name = "TransformDock";
		_transformDock = dock;
		dock.Closing += () =>
		{
			// A dock that was already replaced leaves the newer dock's state alone.
			if (_transformDock != dock)
			{
				return;
			}
			_transformDock = null;
			_transformDockKey = null;
			UnbindTransformFields();
			// Only a close that is not quiet also ends transform mode.
			if (!_closingTransformDockQuietly)
			{
				_transformMode = false;
				_canvas?.Controller.EndPartSizeGesture();
				SyncTransformFab();
				_canvas?.QueueRedraw();
			}
			ApplyPaletteVisibility();
		};
		BuildTransformDockContent(dock.Content);
		DisableButtonFocusInTree(dock.Content);
		_transformDockKey = TransformDockKey();
		ApplyPaletteVisibility();
		_canvas.Controller.RequestFrameTransformInView();
	}

	/// <summary>Which blocks the dock is tracking, as one comparable key.</summary>
	private string TransformSelectionKey()
	{
		if (_selectedInstanceIds.Count == 0)
		{
			return null;
		}
		var ids = new List<string>(_selectedInstanceIds);
		// Ordinal sorting makes the same set give the same key in any pick order, such as "a,b".
		ids.Sort(StringComparer.Ordinal);
		return string.Join(",", ids);
	}

	/// <summary>What the dock's contents are built for; when this key changes, the contents are rebuilt.</summary>
	private string TransformDockKey()
	{
		var selected = new HashSet<string>(_selectedInstanceIds);
		GridPart sizeTarget = PartSizeHandlesAvailable ? TransformTarget : null;
		// For example "a,b|r-a-" for a resizable, unwarped pair with free angles and no fine mode.
		return (TransformSelectionKey() ?? "")
			+ "|" + (SelectionResizable ? "r" : "-")
			+ (sizeTarget?.Warped == true ? "w" : "-")
			+ (SelectionTransform.HasFreeAngles(_blueprint, selected) ? "a" : "-")
			+ (FineMode ? "f" : "-");
	}

	/// <summary>Keeps the Transform dock in step with the selection while transform mode is on.</summary>
	private void UpdateTransformDockState()
	{
		if (!_transformMode)
		{
			return;
		}
		if (!TransformDockAvailable)
		{
			SetTransformMode(false);
			return;
		}
		if (_transformDock != null)
		{
			if (_transformDockKey != TransformDockKey())
			{
				RebuildTransformDock();
			}
			return;
		}
		// Another open inspector keeps the column.
		BuilderInspectorDock inspector = _inspectorDock;
		// When another inspector holds the column, the dock waits until that one closes.
		if (inspector != null && !inspector.IsClosing)
		{
			return;
		}
		OpenTransformDock();
	}

	/// <summary>Rebuilds the transform dock's contents in place, keeping the dock itself.</summary>
	private void RebuildTransformDock()
	{
		BuilderInspectorDock dock = _transformDock;
		if (dock == null)
		{
			return;
		}
		foreach (Node child in dock.Content.GetChildren())
		{
			// Removed before freeing because QueueFree waits until the frame ends. The old nodes
			// would otherwise still sit in the container, and the rebuilt fields, which reuse the
			// same names, would be renamed or missed by FindChild.
			dock.Content.RemoveChild(child);
			child.QueueFree();
		}
		UnbindTransformFields();
		BuildTransformDockContent(dock.Content);
		DisableButtonFocusInTree(dock.Content);
		_transformDockKey = TransformDockKey();
	}

	private void RefreshTransformDockLayout()
	{
		BuilderInspectorDock dock = _transformDock;
		// Rebuilding happens only when the UI scale differs from the one the content was built at.
		if (dock == null || dock.IsClosing
			|| Mathf.IsEqualApprox(_transformContentScale, AppTheme.UiScale))
		{
			return;
		}
		var editState = new Dictionary<string, (string Text, int Caret, int SelectFrom, int SelectTo)>();
		string focused = null;
		foreach (string name in new[] { "TransformPositionX", "TransformPositionY", "TransformAngle", "TransformAngleSnap", "TransformWidth", "TransformHeight" })
		{
			if (dock.Content.FindChild(name, recursive: true, owned: false) is LineEdit edit)
			{
				editState[name] = (edit.Text, edit.CaretColumn,
					edit.HasSelection() ? edit.GetSelectionFromColumn() : 0,
					edit.HasSelection() ? edit.GetSelectionToColumn() : 0);
				if (edit.HasFocus())
				{
					focused = name;
				}
			}
		}
		int scroll = dock.Scroll.ScrollVertical;
		RebuildTransformDock();
		foreach (var (name, state) in editState)
		{
			if (dock.Content.FindChild(name, recursive: true, owned: false) is LineEdit edit)
			{
				// Signals are blocked so restoring text does not fire the fields' change handlers.
				edit.SetBlockSignals(true);
				try
				{
					edit.Text = state.Text;
					edit.CaretColumn = state.Caret;
					if (state.SelectFrom != state.SelectTo)
					{
						edit.Select(state.SelectFrom, state.SelectTo);
					}
				}
				finally
				{
					edit.SetBlockSignals(false);
				}
			}
		}
		// Scroll and focus are deferred until the rebuilt content has laid out. The dock may be
		// gone by then.
		Callable.From(() =>
		{
			if (!GodotObject.IsInstanceValid(dock) || dock.IsClosing || !dock.IsInsideTree())
			{
				return;
			}
			dock.Scroll.ScrollVertical = scroll;
			if (focused != null && dock.Content.FindChild(focused, recursive: true, owned: false) is LineEdit edit)
			{
				edit.GrabFocus();
				dock.Scroll.EnsureControlVisible(edit);
			}
		}).CallDeferred();
	}

	private static string MetresText(double metres) => InvariantStr(DisplayRound(metres, 4));

	private static string AngleText(double degrees) => InvariantStr(DisplayRound(degrees, 3));

	/// <summary>Rounds away floating-point dust and the negative zero it can land on, so no displayed value ever prints as "-0".</summary>
	internal static double DisplayRound(double value, int digits)
	{
		double rounded = Math.Round(value, digits);
		// Negative zero compares equal to 0, so for example -0.00001 at 4 digits prints "0", not
		// "-0".
		return rounded == 0d ? 0d : rounded;
	}
}
}
