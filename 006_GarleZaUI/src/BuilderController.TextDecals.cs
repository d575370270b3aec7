/*
 * Handles decal authoring in the builder. Undo and redo go to the paint history while draw mode is
 * on, and to the blueprint history otherwise. Changing category commits pending strokes when
 * leaving category 3, the draw category. The text dialog rasterises text asynchronously, then adds
 * or updates a custom_text decal. A popup picks which parts selected decals paint, and helpers
 * snap or split decal cell positions. Each blueprint edit pushes undo, builds a new decal list,
 * replaces _blueprint through With, and redraws the canvas; new instance ids come from the shared
 * _decalCounter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Engine;
using GarleZa.Persistence;
using Godot;
using GBtn       = Godot.Button;
using GEvt       = Godot.InputEvent;
using GKey       = Godot.Key;
using GMb        = Godot.InputEventMouseButton;
using GMm        = Godot.InputEventMouseMotion;
using GVec       = Godot.Vector2;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
	/// <summary>
	/// While draw mode is active, undo steps back through paint strokes; otherwise it steps back
	/// through the blueprint undo stack.
	/// </summary>
	private void UndoDrawStrokeOrEdit()
	{
		if (IsDecalDrawModeActive) PaintUndo();
		else Undo();
	}

	private void RedoDrawStrokeOrEdit()
	{
		if (IsDecalDrawModeActive) PaintRedo();
		else Redo();
	}

	private void CommitPendingDrawStrokes()
	{
		// Returns when there is no paint session, or the session has neither content nor a curve;
		// otherwise the strokes become a decal.
		if (_paint is null || (!_paint.HasContent && !_paint.HasCurve)) return;
		CommitDrawDecal();
	}

	private void SelectDecalCategory(int category)
	{
		// Picking the category already in use does nothing, so draw mode is not left and entered
		// again.
		if (_selectedDecalCategory == category) return;
		// When leaving category 3, pending strokes are committed before draw mode is left.
		if (_selectedDecalCategory == 3)
		{
			CommitPendingDrawStrokes();
			LeaveDrawMode();
		}
		else
		{
			// The category to go back to is only recorded when entering category 3 from another
			// category, so it is never 3 itself.
			if (category == 3)
				_decalCategoryBeforeDraw = _selectedDecalCategory;
		}

		_selectedDecalCategory = category;
		if (category == 3)
			EnterDrawMode();
		// The canvas may not exist yet, hence the null-conditional call.
		_canvas?.QueueRedraw();
	}

	/// Text decal dialog: pick a font, colour and style, preview it live, then place it as a
	/// <c>custom_text</c> decal rasterised with the chosen palette. <c>existing</c> re-opens a placed
	/// text decal so its font, colour, style and words can be revised.
	private void OpenTextDecalDialog(Decal existing, string draft = null)
	{
		// Modal width is 720 on landscape mobile, 320 on compact screens and 440 otherwise.
		var modal = UiModal.Open(_host, existing is null ? Loc.T("Add text") : Loc.T("Edit text"),
			AppTheme.IsMobile && !AppTheme.IsPortrait ? 720 : AppTheme.IsCompact ? 320 : 440);
		// An existing decal seeds every style value. New text gets the default tint, no bold or
		// italic, and spacing normalised from 0.
		uint textArgb = existing?.TintArgb ?? DefaultShapeTintArgb;
		string textFont = DecalTextStyle.NormalizeFont(existing?.TextFont);
		bool textBold = existing?.TextBold ?? false;
		bool textItalic = existing?.TextItalic ?? false;
		double textLetterSpacing = DecalTextStyle.NormalizeSpacing(existing?.TextLetterSpacing ?? 0);
		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
		VBoxContainer right = column;
		// By default right and root both alias the single column. Landscape mobile instead builds
		// two columns side by side inside an HBox.
		Control root = column;		if (AppTheme.IsMobile && !AppTheme.IsPortrait)
		{
			right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			right.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
			column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			root = new HBoxContainer();
			root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(16)));
			root.AddChild(column);
			root.AddChild(right);
			modal.SetLandscapeContentHeightFraction(0.88f);
			column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
			right.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
		}
		// Landscape mobile drops the "Text" heading, and likewise the "Style" heading below, to
		// save vertical space.
		if (!(AppTheme.IsMobile && !AppTheme.IsPortrait))
			column.AddChild(UiKit.SansLabel(Loc.T("Text"), 12, AppTheme.TextSecondary));
		// Starts from the existing decal's text, else the draft, else empty; input is capped at 64
		// characters.
		var edit = new LineEdit { Text = existing?.Text ?? draft ?? "", PlaceholderText = Loc.T("UNITED STATES"), MaxLength = 64 };
		UiKit.ApplyLineEdit(edit, new GVec(0, 46), 14);
		column.AddChild(edit);

		var preview = new PanelContainer { Name = "TextPreview" };
		UiThemeBinding.AddUiStyleboxOverride(preview, "panel", UiKit.RoundBox(AppTheme.TextSecondary, AppTheme.EdgeColor(0.14f, 0.20f), 1, AppTheme.S(12), AppTheme.S(8)));
		preview.CustomMinimumSize = AppTheme.Size(0, (AppTheme.IsMobile && !AppTheme.IsPortrait) ? 48 : 72);
		var previewLabel = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill,
		};
		preview.AddChild(previewLabel);
		var previewSize = AppTheme.FontSize(26);
		// Outline is on by default for new text, and vertical is off.
		bool outlineOn = existing?.TextOutline ?? true;
		bool verticalOn = existing?.TextVertical ?? false;
		// Stays null until the PLACE or APPLY action is added at the end, so refreshes before that
		// hand the editor a null button.
		Button placeButton = null;

		Font editFont = null;
		Font previewFont = null;
		// The text decal editor draws the edit field and the preview in the dialog's current
		// choices; the fonts are built again only after a change dropped them.
		var editor = new TextDecalEditor { Edit = edit, PreviewLabel = previewLabel, PreviewSize = previewSize };
		// Copies the dialog state into the editor. If either cached font was cleared, both fonts
		// are rebuilt; otherwise only the preview is redrawn. Every handler that changes the text,
		// font, weight, slant or spacing clears both locals to force that rebuild.
		void RefreshTextDialog()
		{
			(editor.TextFont, editor.TextBold, editor.TextItalic, editor.TextLetterSpacing) = (textFont, textBold, textItalic, textLetterSpacing);
			(editor.TextArgb, editor.OutlineOn, editor.VerticalOn, editor.PlaceButton) = (textArgb, outlineOn, verticalOn, placeButton);
			if (editFont is null || previewFont is null)
			{
				editor.RebuildFonts();
				(editFont, previewFont) = (editor.EditFont, editor.PreviewFont);
			}
			else
				editor.RefreshPreview();
		}
		// When the field leaves the tree, the cached references are dropped and the editor
		// disposes its fonts.
		edit.TreeExited += () => { editFont = null; previewFont = null; };
		edit.TreeExited += editor.DisposeFonts;
		// Each keystroke clears the fonts, so typing always rebuilds them.
		edit.TextChanged += _ =>
		{
			editFont = null;
			previewFont = null;
			RefreshTextDialog();
		};
		column.AddChild(preview);
		// This first refresh runs with both fonts null, so fonts are built before the font picker
		// exists.
		RefreshTextDialog();

		right.AddChild(UiKit.SansLabel(Loc.T("Font"), 12, AppTheme.TextSecondary));
		var fontChoices = UiKit.Disclosure("");
		fontChoices.Name = "FontPicker";
		// Five fonts are offered. If textFont matches none of the ids, the disclosure title stays
		// empty.
		foreach ((string id, string title) in new[]
		{
			("inter", "Inter"),
			("inter-medium", "Inter Medium"),
			("space-grotesk", "Space Grotesk"),
			("space-grotesk-bold", "Space Grotesk Bold"),
			("jetbrains-mono", "JetBrains Mono"),
		})
		{
			if (textFont == id)
				fontChoices.SetTitle(title, DecalAuthoring.TextFont(id));
			// Choosing a font updates the title in that font, forces a font rebuild, refreshes the
			// preview and collapses the list.
			Button choice = UiKit.OutlinedButton(title, () =>
			{
				textFont = id;
				fontChoices.SetTitle(title, DecalAuthoring.TextFont(id));
				editFont = null;
				previewFont = null;
				RefreshTextDialog();
				fontChoices.Expanded = false;
			});
			// Each choice is drawn in its own typeface.
			choice.AddThemeFontOverride("font", DecalAuthoring.TextFont(id));
			fontChoices.Body.AddChild(choice);
		}

		right.AddChild(fontChoices);
		// Landscape mobile puts the style row in the left column under the preview. Otherwise it
		// goes to right, which in the single-column layout is the same column.
		VBoxContainer styleColumn = (AppTheme.IsMobile && !AppTheme.IsPortrait) ? column : right;
		if (!(AppTheme.IsMobile && !AppTheme.IsPortrait))
			styleColumn.AddChild(UiKit.SansLabel(Loc.T("Style"), 12, AppTheme.TextSecondary));
		// Portrait uses a two-column grid; other layouts let the chips wrap in a flow container.
		Container styleRow = AppTheme.IsPortrait ? new GridContainer { Columns = 2 } as Container : new HFlowContainer();
		styleRow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
		styleRow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
		// One style switch in the style row.
		Button ToggleChip(string label, bool on, string tooltip, Action<bool> changed)
		{
			var chip = new Button { Text = label, ToggleMode = true, ButtonPressed = on, TooltipText = tooltip };
			UiKit.ApplyButton(chip, AppTheme.TextPrimary);
			chip.Toggled += value => changed(value);
			styleRow.AddChild(chip);
			return chip;
		}
		ToggleChip(Loc.T("BOLD"), textBold, Loc.T("Heavier letters"), v =>
		{
			textBold = v;
			editFont = null;
			previewFont = null;
			RefreshTextDialog();
		});
		ToggleChip(Loc.T("ITALIC"), textItalic, Loc.T("Slanted letters"), v =>
		{
			textItalic = v;
			editFont = null;
			previewFont = null;
			RefreshTextDialog();
		});
		// Outline refreshes the preview without rebuilding fonts. The vertical chip only records
		// the flag, which is read at place time and on the next refresh.
		var outlineCheck = ToggleChip(Loc.T("OUTLINE"), existing?.TextOutline ?? true,
			Loc.T("Dark edge so light text reads on light hulls"),
			v => { outlineOn = v; RefreshTextDialog(); });
		var verticalCheck = ToggleChip(Loc.T("VERTICAL"), existing?.TextVertical ?? false,
			Loc.T("Stack the letters top-to-bottom (down the hull)"), v => { verticalOn = v; });
		styleColumn.AddChild(styleRow);
		var swatch = new ColorSwatchButton { Argb = textArgb, TooltipText = Loc.T("Text color"), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		UiKit.ApplyButton(swatch, AppTheme.TextPrimary, new GVec(FabSideTouch, 44), 14);
		// Clearing is disallowed. A null result leaves the colour unchanged, while a picked colour
		// updates the swatch and preview.
		void OpenTextColorPopup() => BuilderColorPicker.Open(_host, Loc.T("Text color"), textArgb, allowClear: false, argb =>
		{
			if (argb is not { } picked) return;
			textArgb = picked;
			swatch.Argb = picked;
			RefreshTextDialog();
		});
		swatch.Pressed += OpenTextColorPopup;
		var colorLabel = UiKit.SansLabel(Loc.T("Color"), 13, AppTheme.TextPrimary);
		colorLabel.VerticalAlignment = VerticalAlignment.Center;
		colorLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		colorLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		var colorRow = new HBoxContainer();
		colorRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
		colorRow.AddChild(colorLabel);
		colorRow.AddChild(swatch);
		right.AddChild(colorRow);
		// The slider spans -0.10 to 0.50. Each value is normalised and then forces a font rebuild.
		right.AddChild(UiKit.RangedSliderRow(Loc.T("Letter spacing"), textLetterSpacing, -0.10, 0.50,
			v => { textLetterSpacing = DecalTextStyle.NormalizeSpacing(v); editFont = null; previewFont = null; RefreshTextDialog(); }));
		var actionsMargin = new MarginContainer();
		int actionsTopPad = Mathf.RoundToInt(AppTheme.S(4));
		actionsMargin.AddThemeConstantOverride("margin_left", 0);
		actionsMargin.AddThemeConstantOverride("margin_right", 0);
		actionsMargin.AddThemeConstantOverride("margin_top", actionsTopPad);
		actionsMargin.AddThemeConstantOverride("margin_bottom", actionsTopPad);
		// root is either the single column or the two-column HBox, depending on the layout chosen
		// above.
		actionsMargin.AddChild(root);
		modal.Content.AddChild(actionsMargin);
		edit.FocusMode = Control.FocusModeEnum.All;
		edit.GrabFocus();
		modal.AddAction(Loc.T("CANCEL"), modal.Close);
		// Empty or whitespace-only text shows a toast and keeps the dialog open. Otherwise
		// rasterising starts and the modal closes at once. The callback runs later with the
		// captured values, and passes the existing instance id so the decal is updated instead of
		// added.
		placeButton = modal.AddAction(existing is null ? Loc.T("PLACE") : Loc.T("APPLY"), () =>
		{
			string text = edit.Text.Trim();
			if (text.Length == 0) { ShowBuilderToast(Loc.T("Type some text first")); return; }
			// The raster lands a frame later; a null one is dropped with the same note. It draws the
			// recipe's text, stacked one letter a line when vertical, as a reload draws it.
			DecalAuthoring.RasterizeTextAsync(_host, verticalOn ? VerticalizeText(text) : text, outlineOn, image =>
			{
				if (image is null)
				{
					ShowBuilderToast(Loc.T("Type some text first"));
					return;
				}
				ApplyTextDecalRaster(existing?.InstanceId, text, textArgb, outlineOn, verticalOn, image, textFont, textBold, textItalic, textLetterSpacing);
			}, textFont, textBold, textItalic, textLetterSpacing);
			modal.Close();
		}, primary: true);
		// Pressing Enter in the field goes through the same validation as clicking the button.
		edit.TextSubmitted += _ => placeButton.EmitSignal(Button.SignalName.Pressed);
	}

	/// <summary>
	/// Splits by text elements, so combining marks and surrogate pairs stay on one line, and joins
	/// them with newlines. "AB" becomes "A\nB", and empty text stays empty.
	/// </summary>
	private static string VerticalizeText(string text)
	{
		var characters = new System.Text.StringBuilder(text.Length * 2);
		var elements = StringInfo.GetTextElementEnumerator(text);
		bool first = true;
		while (elements.MoveNext())
		{
			if (!first) characters.Append('\n');
			characters.Append(elements.GetTextElement());
			first = false;
		}
		return characters.ToString();
	}

	private void ApplyTextDecalRaster(string editingInstanceId, string text, uint textArgb, bool textOutline,
		bool textVertical, Image image, string textFont = "inter",
		bool textBold = false, bool textItalic = false, double textLetterSpacing = 0)
	{
		// Width over height of the raster. It drives which side keeps its length when sizing the
		// decal.
		float aspect = (float)image.GetWidth() / image.GetHeight();
		// The encoded recipe serves as both the texture key and CustomPngBase64. It holds the
		// stacked text when vertical, while the decal's Text field keeps the unstacked words.
		string dataUri = new TextDecalRecipe
		{
			Text = textVertical ? VerticalizeText(text) : text,
			Outline = textOutline,
			Font = textFont,
			Bold = textBold,
			Italic = textItalic,
			LetterSpacing = textLetterSpacing,
		}.Encode();
		// Caches the raster under that key so the decal can draw it without rasterising again.
		DecalCustomTextures.Remember(dataUri, image);
		// Undo is pushed before the decal list is rebuilt, so one undo reverts the whole placement
		// or edit.
		PushUndo();
		var decals = new List<Decal>(_blueprint.Decals);
		Decal existing = editingInstanceId is null ? null : FindDecalByInstanceId(editingInstanceId);
		string stored;
		if (existing is not null)
		{
			// If the decal vanished while rasterising, nothing is changed.
			int index = decals.FindIndex(d => d.InstanceId == existing.InstanceId);
			if (index < 0) return;
			long? resizedWidth = null, resizedHeight = null;
			// Wide text keeps the height and recomputes the width; tall text keeps the width. For
			// example, height 2 at aspect 3.4 gives width round(6.8) = 7, never below 1.
			if (aspect >= 1f) resizedWidth = Math.Max(1, (int)Math.Round(existing.HeightCells * aspect));
			else resizedHeight = Math.Max(1, (int)Math.Round(existing.WidthCells / aspect));
			// The mirror twin is looked up in the unchanged blueprint. It then gets the same tint
			// and content and is reflected from the updated decal, so it follows the new size.
			Decal twin = _mirrorMode ? DecalMirrorTwin.Find(existing, _blueprint.Decals, MirrorPlacementAxisX) : null;
			decals[index] = existing.With(widthCells: resizedWidth, heightCells: resizedHeight).WithTint(textArgb)
				.WithCustomContent(dataUri, text, textOutline, textVertical, textFont, textBold, textItalic, textLetterSpacing);
			if (twin is not null)
			{
				int twinIndex = decals.FindIndex(q => q.InstanceId == twin.InstanceId);
				decals[twinIndex] = DecalMirrorTwin.Reflect(
					twin.WithTint(textArgb).WithCustomContent(dataUri, text, textOutline, textVertical, textFont, textBold, textItalic, textLetterSpacing),
					existing,
					decals[index],
					MirrorPlacementAxisX);
			}
			stored = existing.InstanceId;
		}
		else
		{
			int widthCells;
			int heightCells;
			// New text gets 2 cells on its short side. For example, aspect 0.4 gives width 2 and
			// height round(5.0) = 5.
			if (aspect >= 1f) { heightCells = 2; widthCells = Math.Max(1, (int)Math.Round(heightCells * aspect)); }
			else { widthCells = 2; heightCells = Math.Max(1, (int)Math.Round(widthCells / aspect)); }
			// Centres the decal on the canvas's centre cell by subtracting half of each extent
			// before rounding.
			Vec2D center = _canvas.CentreCell();
			// Ids are "d" followed by the post-incremented counter. CapturePlacementTargets then
			// sets the active frame and the covered parts.
			var placed = CapturePlacementTargets(new Decal
			{
				InstanceId = $"d{_decalCounter++}",
				AssetId = "custom_text",
				SurfaceShading = true,
				GridX = RoundCell(center.X - widthCells / 2.0),
				GridY = RoundCell(center.Y - heightCells / 2.0),
				WidthCells = widthCells,
				HeightCells = heightCells,
				TintArgb = textArgb,
				CustomPngBase64 = dataUri,
				Text = text,
				TextOutline = textOutline,
				TextVertical = textVertical,
				TextFont = textFont,
				TextBold = textBold,
				TextItalic = textItalic,
				TextLetterSpacing = textLetterSpacing,
			});
			decals.Add(placed);
			stored = placed.InstanceId;
		}
		// Selects the placed or edited decal once the new list is in the blueprint.
		_blueprint = _blueprint.With(decals: decals);
		SelectDecal(stored);
		_canvas.QueueRedraw();
	}


	/// <summary>
	/// Returns null when nothing is selected; otherwise looks the decal up by the remembered
	/// instance id.
	/// </summary>
	public Decal SelectedDecal()
		=> _selectedDecalInstanceId is null ? null : FindDecalByInstanceId(_selectedDecalInstanceId);

	/// <summary>
	/// A decal from another frame is copied into the active frame. If it covers no visible parts,
	/// it keeps no explicit target list.
	/// </summary>
	private Decal CapturePlacementTargets(Decal decal)
	{
		if (decal.FrameId != _activeFrameId)
			decal = new Decal(decal) { FrameId = _activeFrameId };
		IReadOnlyList<string> targets = DecalTargets.CaptureVisible(_blueprint, decal);
		return targets.Count == 0 ? decal : decal.WithTargetParts(targets);
	}

	private IReadOnlyList<Decal> DecalsFollowing(IReadOnlyList<GridPart> parts)
		=> DecalTargets.FollowAnchors(_blueprint, parts);

	/// <summary>
	/// Adds mirror copies of anchored decals for each part-twin pair, with fresh ids from the
	/// shared counter. The anchored list comes back unchanged when there are no twins.
	/// </summary>
	private IReadOnlyList<Decal> DecalsFollowing(IReadOnlyList<GridPart> parts, IReadOnlyDictionary<string, string> partTwins)
	{
		IReadOnlyList<Decal> anchored = DecalsFollowing(parts);
		if (partTwins is null || partTwins.Count <= 0) return anchored;
		var twins = DecalMirrorTwin.ForPartTwins(
			anchored,
			partTwins,
			MirrorPlacementAxisX,
			() => $"d{_decalCounter++}");
		if (twins.Count == 0) return anchored;
		var combined = new List<Decal>(anchored.Count + twins.Count);
		combined.AddRange(anchored);
		combined.AddRange(twins);
		return combined;
	}

	/// <summary>
	/// Every decal in the selection set gets the list. A null list makes each decal capture its own
	/// visible parts now, stored as an explicit list. The guard only checks that a primary decal
	/// exists.
	/// </summary>
	private void SetSelectedDecalTargets(IReadOnlyList<string> targets)
	{
		if (SelectedDecal() is null) return;
		var decals = new List<Decal>(_blueprint.Decals);
		for (int i = 0; i < decals.Count; i++)
		{
			var decal = decals[i];
			if (_selectedDecalInstanceIds.Contains(decal.InstanceId))
				decals[i] = decal.WithTargetParts(new List<string>(targets ?? DecalTargets.CaptureVisible(_blueprint, decal)));
		}
		PushUndo();
		_blueprint = _blueprint.With(decals: decals);
		RefreshAll();
		_canvas.QueueRedraw();
	}

	// ---------------- panels / dialogs ----------------
	private void OpenSelectedDecalSurfaceMenu()
	{
		// Acts as a toggle: pressing again while the popup is open closes it.
		if (_decalSurfacePopup is not null)
		{
			CloseDecalSurfacePopup();
			return;
		}
		var decal = SelectedDecal();
		if (decal is null) return;
		// Closes the other inspectors so only this popup is shown.
		CloseDecalSettingsPopup();
		ClosePartSettingsPopup();
		CloseTransformDock();
		// The primary decal is moved to the front of the group before shared candidate parts are
		// computed.
		var group = SelectedDecals();
		group.RemoveAll(other => other.InstanceId == decal.InstanceId);
		group.Insert(0, decal);
		var candidates = DecalTargets.SharedCandidates(_blueprint, group);
		var popup = OpenPartInspector(Loc.T("DECAL SURFACE"), 340);
		_decalSurfacePopup = popup;
		_decalSurfacePopupSelectionKey = DecalSettingsSelectionKey();
		// Closing only clears state if this popup is still the current one, so an old popup cannot
		// clear a newer one.
		popup.Closing += () => { if (ReferenceEquals(_decalSurfacePopup, popup)) CloseDecalSurfacePopup(); };
		// Candidates are computed once at open, and each rebuild reuses them.
		_refreshDecalSurfaceBody = () => RefreshDecalSurfaceBody(popup, candidates);
		_refreshDecalSurfaceBody();
	}

	/// <summary>
	/// The surface popup's body: what the decal paints now, automatic (the parts it covers), no
	/// surface, and one toggle per part every selected decal overlaps. Each change is one undo
	/// step through SetSelectedDecalTargets; the body is built again after the click returns.
	/// </summary>
	private void RefreshDecalSurfaceBody(BuilderInspectorDock popup, IReadOnlyList<GridPart> candidates)
	{
		// Stops when the popup was freed or the selection is gone.
		if (!GodotObject.IsInstanceValid(popup) || SelectedDecal() is not { } decal) return;
		foreach (Node child in popup.Content.GetChildren())
		{
			popup.Content.RemoveChild(child);
			child.QueueFree();
		}
		var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
		popup.Content.AddChild(body);
		body.AddChild(UiKit.BodyLabel(DecalSurfaceSummary(decal), 13, AppTheme.TextPrimary));

		void Apply(IReadOnlyList<string> targets)
		{
			SetSelectedDecalTargets(targets);
			// The rebuild is deferred so the body is not freed while its own button's handler is
			// still running.
			Callable.From(() => _refreshDecalSurfaceBody?.Invoke()).CallDeferred();
		}

		var choices = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		choices.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6f)));
		var automatic = UiKit.OutlinedButton(Loc.T("AUTOMATIC"), () => Apply(null),
			selected: DecalTargetsAreAuto(decal));
		automatic.TooltipText = Loc.T("Paint every part the decal covers");
		choices.AddChild(automatic);
		var none = UiKit.OutlinedButton(Loc.T("NO SURFACE"), () => Apply(Array.Empty<string>()),
			selected: decal.TargetPartInstanceIds is { Count: 0 });
		none.TooltipText = Loc.T("The decal floats over the parts without painting any");
		choices.AddChild(none);
		body.AddChild(choices);

		// With no part shared by every selected decal, only the two mode buttons are offered.
		if (candidates.Count == 0)
		{
			body.AddChild(UiKit.BodyLabel(Loc.T("The selected decals share no part to paint."), 12, AppTheme.TextSecondary));
			return;
		}
		// A decal without its own pick paints what it covers now, so the toggles start from that.
		IReadOnlyList<string> current = decal.TargetPartInstanceIds ?? DecalTargets.CaptureVisible(_blueprint, decal);
		foreach (GridPart part in candidates)
		{
			string id = part.InstanceId;
			// Shows the localised catalog name when the part resolves, else its raw catalog id.
			string name = PartCatalog.Resolve(part) is { } def ? Loc.T(def.Name) : part.CatalogId;
			body.AddChild(UiKit.ToggleRow(name, current.Contains(id), on =>
			{
				// The new list drops the id and re-adds it when on, so ids never repeat and a
				// newly enabled part goes last.
				var next = new List<string>(current);
				next.Remove(id);
				if (on) next.Add(id);
				Apply(next);
			}));
		}
	}

	private void CloseDecalSurfacePopup()
	{
		// With no popup open, this only clears the two fields.
		_decalSurfacePopup?.Close();
		_decalSurfacePopup = null;
		_decalSurfacePopupSelectionKey = null;
	}

	// ---------------- input ----------------
	public bool DecalCellSnap => DecalSnap && !FineMode;

	/// Classic SNAP: shared helpers for Fine corner grid (&lt; 1 cell authoring).
	public double SnapDecalCells(double cells)
	{
		if (!DecalSnap || !FineMode) return cells;
		return BuilderFinePlacement.SnapCornerCells(cells, Precision);
	}

	/// <summary>
	/// Corner snapping applies whenever snap is on, in fine or coarse mode.
	/// </summary>
	public double SnapDecalCornerCells(double cells)
	{
		if (!DecalSnap) return cells;
		return BuilderFinePlacement.SnapCornerCells(cells, Precision);
	}

	/// <summary>
	/// In coarse mode, rounds half away from zero with a minimum of 1: 2.5 becomes 3 and 0.3
	/// becomes 1. In fine mode, the minimum is one precision step, and a step of zero or less
	/// leaves the value as is.
	/// </summary>
	public double SnapDecalExtentCells(double cells)
	{
		if (!DecalSnap) return cells;
		if (!FineMode) return Math.Max(1.0, Math.Round(cells, MidpointRounding.AwayFromZero));
		double step = PrecisionStepMetres / CellMetres;
		return step <= 0 ? cells : Math.Max(step, SnapDecalCells(cells));
	}

	/// Fine drop anchor: integer parent + sub in [0,1).
	public (long gridX, double subX) DecalDropAnchor(double cells)
	{
		if (DecalCellSnap) return (RoundCell(cells), 0.0);
		return SplitDecalCells(SnapDecalCells(cells));
	}

	private static (long gridX, double subX) SplitDecalCells(double cells)
	{
		// The 1e-9 nudge lets values a hair below an integer floor up. For example, 2.9999999999
		// gives (3, 0.0) after the tiny negative remainder is clamped, and 3.25 gives (3, 0.25).
		long whole = (long)Math.Floor(cells + 1e-9);
		double sub = cells - whole;
		return (whole, sub < 1e-9 ? 0.0 : sub);
	}

	private static Decal ShiftedDecalCopy(Decal source, string instanceId, double dx, double dy)
	{
		// Whole-cell moves use integer offsets directly. Fractional moves recombine grid, sub and
		// delta and split again: GridX 4, SubX 0.75 and dx 0.5 give (5, 0.25).
		if (dx == Math.Floor(dx) && dy == Math.Floor(dy))
			return source.Duplicate(instanceId, (int)dx, (int)dy);
		var (gx, subX) = SplitDecalCells(source.GridX + source.SubX + dx);
		var (gy, subY) = SplitDecalCells(source.GridY + source.SubY + dy);
		return source.Duplicate(instanceId, 0, 0).With(gridX: gx, gridY: gy, subX: subX, subY: subY);
	}


}
