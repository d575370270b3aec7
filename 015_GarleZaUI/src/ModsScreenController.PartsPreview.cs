/*
 * Drives one part-variant editor on the mods screen: switching between size or configuration
 * variants, resetting or hand-editing their override JSON, choosing, shining or clearing the base
 * picture, and rebuilding the collapsible "More pictures" section. The methods share the scope's
 * `state` (the part being edited), `familyState` (selected variant, scroll, disclosure state) and
 * `variantRow`, plus labels created elsewhere in the editor. Variant switches and override dialogs
 * first call ValidateForSave and stop when it returns null. Picture changes update `state`, then
 * re-register the preview sprite and redraw the preview. RebuildMoreArt tears down the section's
 * controls and recreates them from `state`, so any change that adds or removes rows calls it
 * again.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
	sealed partial class PartEditorScope {
		/// <summary>
		/// Returns false and changes nothing when ValidateForSave returns null. Otherwise it stores
		/// the scroll offset and chosen index in familyState, rebuilds the whole editor through
		/// owner.ShowPartEditor, and returns true.
		/// </summary>
		internal bool SelectVariant(int selected) {
			if (ValidateForSave() is null) {
				return false;
			}
			// Falls back to 0 when no scroll container is found in the overlay. The value travels
			// to ShowPartEditor inside familyState.
			familyState.EditorScroll = FindScrollIn(overlay)?.ScrollVertical ?? 0;
			familyState.SelectedVariant = selected;
			// A negative index such as -1 skips this step. Any index of 0 or more must lie inside
			// Variants, and that variant's cached EditorTemplate is dropped before the editor is
			// shown again.
			if ((selected >= 0)) {
				familyState.Variants[selected].EditorTemplate = null;
			}
			owner.ShowPartEditor(draftId, existingJson, index, familyState, default, stockOverride, copyFrom);
			return true;
		}
		internal void ConfirmResetOverrides() {
			if (ValidateForSave() is null) {
				return;
			}
			// A null variantRow.Key means the row is a size, and a non-null key means a
			// configuration; the warning text differs to match. ResetOverrides is passed as the
			// confirm action.
			UiModal.Confirm(owner._host, Loc.T("RESET VERSION OVERRIDES"), ((variantRow.Key == null) ? Loc.T("Remove this size's custom properties, pictures and animation? The preset dimensions stay unchanged.") : Loc.T("Remove this configuration's custom properties, dimensions, pictures and animation? Its key and name stay unchanged.")), Loc.T("RESET OVERRIDES"), ResetOverrides);
		}
		internal void ResetOverrides() {
			// Clears the row's override JSON, editor state and template, then rebuilds the editor
			// with the same arguments SelectVariant uses. Validation happens beforehand in
			// ConfirmResetOverrides.
			variantRow.OverridesJson = null;
			variantRow.EditorState = null;
			variantRow.EditorTemplate = null;
			owner.ShowPartEditor(draftId, existingJson, index, familyState, default, stockOverride, copyFrom);
		}
		internal void OpenOverridesEditor() {
			// The scope object is created before validation and is simply discarded when
			// validation fails.
			var scope = new OverridesJsonEdit();
			scope.owner = this;
			if (ValidateForSave() is null) {
				return;
			}
			scope.dialog = UiModal.Open(owner._host, ((variantRow.Key == null) ? Loc.T("SIZE OVERRIDES") : Loc.T("CONFIGURATION OVERRIDES")), 680F);
			scope.dialog.Content.AddChild(UiKit.BodyLabel(Loc.T("Every part field is supported. Remove a field to inherit it again. Set a behavior or picture to null to remove it from this choice."), 11, AppTheme.TextSecondary));
			// Seeds the editor with the row's current override JSON, or "{}" when it has none.
			scope.json = new TextEdit {
				Text = variantRow.OverridesJson ?? "{}", CustomMinimumSize = AppTheme.Size(0, PreviewColumnWidth), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
			};
			TextEditTouchScroll.Attach(scope.json);
			scope.dialog.Content.AddChild(scope.json);
			scope.error = UiKit.BodyLabel("", 11, AppTheme.DangerBright);
			scope.dialog.Content.AddChild(scope.error);
			// The Apply handler reads the text edit and error label stored on the same scope.
			scope.dialog.AddAction(Loc.T("APPLY"), new Action(scope.Apply), true);
		}
		internal void OnNameChanged(string t) {
			state.Name = t;
			refreshScope();
		}
		internal void OnKeyChanged(string t) {
			variantRow.Key = t;
			refreshScope();
		}
		internal void InvokeAddPicture() {
			addPictureAction?.Invoke();
		}
		internal void UpdateNoPictureHint() {
			if (!GodotObject.IsInstanceValid(noPictureHint)) {
				return;
			}
			// Shows the hint only when the sprite label reads the localized "none" or "(removed)"
			// and the deploy has no pieces. A null Deploy counts as zero pieces.
			noPictureHint.Visible = (((spriteLabel.Text == Loc.T("none")) || (spriteLabel.Text == Loc.T("(removed)"))) && (((state.Deploy?.Pieces.Count) ?? 0) == 0));
		}
		/// <summary>
		/// Order matters. The new bytes and the cleared flag are set first, and DropOldArt runs
		/// while InheritedArtId still holds the previous value. The shine is reset because
		/// OpenShineEditor would otherwise start from the old ShineOriginal. Only then are the
		/// preview sprite registration and the preview refreshed.
		/// </summary>
		internal void ApplyBaseSprite(byte[] bytes) {
			state.PendingSprite = bytes;
			state.SpriteCleared = false;
			DropOldArt();
			state.InheritedArtId = null;
			state.ShineOriginal = null;
			state.Shine = null;
			spriteLabel.Text = Loc.T("(selected)");
			UpdateNoPictureHint();
			owner.RefreshPreviewSpriteRegistration(draftId, existingPartId, state);
			RefreshPreview();
		}
		internal void DropOldArt() {
			// Any message from the model is shown as a non-error status. The More pictures section
			// is refreshed either way.
			var message = PartEditorModel.DropArtForOldPicture(state);
			if ((message != null)) {
				SetStatus(message, false);
			}
			refreshMoreArt();
		}
		/// <summary>
		/// Works through a fallback chain: pending bytes first, then null if the picture was
		/// cleared, then the cached preview texture encoded as PNG, then the draft's saved sprite,
		/// then the inherited art's texture, and finally null. For example, a new part with an
		/// empty existingPartId and no cached preview skips the draft read entirely.
		/// </summary>
		internal byte[] CurrentBaseSprite() {
			{
				var pending = state.PendingSprite;
				if ((pending != null)) {
					return pending;
				}
			}
			if (state.SpriteCleared) {
				return null;
			}
			var image = PartSpriteCache.TextureFor(PreviewSpriteId)?.GetImage();
			if (((image != null) && !image.IsEmpty())) {
				// Godot images have to be decompressed before they can be encoded to PNG.
				if (image.IsCompressed()) {
					image.Decompress();
				}
				return image.SavePngToBuffer();
			}
			byte[] saved;
			// Reading from drafts needs both the saved-sprite flag and a non-empty part id. A null
			// read falls through to the inherited art.
			if ((state.HasSavedSprite && (existingPartId.Length > 0))) {
				saved = owner._drafts.ReadPartSprite(draftId, existingPartId);
				if ((saved != null)) {
					return saved;
				}
			}
			var inheritedId = state.InheritedArtId;
			if ((inheritedId != null)) {
				var inherited = PartSpriteCache.TextureFor(inheritedId)?.GetImage();
				if (((inherited != null) && !inherited.IsEmpty())) {
					if (inherited.IsCompressed()) {
						inherited.Decompress();
					}
					return inherited.SavePngToBuffer();
				}
			}
			return null;
		}
		internal void OpenShineEditor() {
			var scope = new PartShineApply();
			scope.owner = this;
			// Prefers the stored ShineOriginal over the current base sprite. When both are null,
			// the editor is not opened and an error status asks for a base picture.
			scope.source = (state.ShineOriginal ?? CurrentBaseSprite());
			if ((scope.source == null)) {
				SetStatus(Loc.T("Choose a base picture first."), true);
				return;
			}
			// Starts from the part's existing shine settings, or from ShineSettings.Default when
			// there are none. Editor errors are routed to the status line.
			PictureShineEditor.Open(overlay, scope.source, (state.Shine ?? ShineSettings.Default), scope.Apply, new Action<string>(message => {
				SetStatus(message, true);
			}));
		}
		internal void PickBasePicture() {
			// Picked references go to LoadPictureReference, and raw picked bytes go to
			// OnPictureBytesPicked. Both paths end in ApplyBaseSprite.
			PicturePicker.Open(overlay, owner.BuildMovingPartsAssets(draftId), new Action<string>(LoadPictureReference), new Action<string>(message => {
				SetStatus(message, true);
			}), Loc.T("Choose base picture"), OnPictureBytesPicked);
		}
		internal void LoadPictureReference(string reference) {
			// An "images/" prefix selects the draft's image store with the prefix stripped, so
			// "images/tank.png" reads "tank.png". Any other reference is looked up as a built-in
			// picture. A null result stops with an error status.
			var png = (reference.StartsWith("images/", StringComparison.Ordinal) ? owner._drafts.ReadImage(draftId, reference.Substring("images/".Length)) : PicturePicker.BuiltInPng(reference));
			if ((png == null)) {
				SetStatus(Loc.T("That picture could not be read."), true);
				return;
			}
			ApplyBaseSprite(png);
		}
		internal void ShowPictureError(string message) {
			SetStatus(message, true);
		}
		internal void OnPictureBytesPicked(string name, byte[] bytes) {
			ApplyBaseSprite(bytes);
		}
		/// <summary>
		/// Mirrors ApplyBaseSprite but sets SpriteCleared, so CurrentBaseSprite returns null
		/// instead of falling back to cached or saved art. InheritedArtId is left untouched here.
		/// </summary>
		internal void ClearBaseSprite() {
			state.PendingSprite = null;
			state.SpriteCleared = true;
			state.ShineOriginal = null;
			state.Shine = null;
			DropOldArt();
			spriteLabel.Text = Loc.T("(removed)");
			UpdateNoPictureHint();
			owner.RefreshPreviewSpriteRegistration(draftId, existingPartId, state);
			RefreshPreview();
		}
		internal void RebuildMoreArt() {
			var scope = new MoreArtScope();
			scope.owner = this;
			// Does nothing if the container has already been freed. The scope object created above
			// is then unused.
			if (!GodotObject.IsInstanceValid(moreArt)) {
				return;
			}
			// QueueFree defers deletion to the end of the frame, so the old children are only
			// scheduled for removal when new ones are added.
			foreach (var child in moreArt.GetChildren()) {
				child?.QueueFree();
			}
			// Cleared on every rebuild, before the layer number rows are added again.
			state.LayeredBadFields.Clear();
			// Counts applicable slots with art, plus looks, plus one for a skin tag and one for
			// layered art. For example, 2 filled slots, 1 look and a skin tag give 4.
			var pictureCount = ((PartEditorModel.ArtSlots.Count(SlotHasArt) + state.Styles.Count) + ((state.SkinTag != null) ? 1 : 0) + ((state.LayeredArt != null) ? 1 : 0));
			var disclosure = UiKit.Disclosure(Loc.T("More pictures"), familyState.MoreArtOpen);
			disclosure.SetStatus(((pictureCount == 0) ? Loc.T("none") : pictureCount.ToString()), AppTheme.TextSecondary);
			disclosure.ExpandedChanged += OnMoreArtToggled;
			moreArt.AddChild(disclosure);
			scope.body = disclosure.Body;
			scope.body.AddChild(UiKit.BodyLabel(Loc.T("Optional art drawn with the base picture: lit windows, a paint base, lamps, an inside view, and other looks players can pick. Choose from this mod's pictures or the built-in ones."), 11, AppTheme.TextSecondary));
			foreach (var slot in PartEditorModel.ArtSlots) {
				var slotScope = new ArtSlotEdit();
				slotScope.scope = scope;
				slotScope.slot = slot;
				// Slots that do not apply to this part get no row at all.
				if (!SlotApplies(slotScope.slot.Key)) {
					continue;
				}
				slotScope.key = slotScope.slot.Key;
				var current = state.Art.GetValueOrDefault(slotScope.key);
				var label = UiKit.SansLabel("", 13, AppTheme.TextSecondary);
				var row = owner.SpriteRow((current == null) ? Loc.T("none") : DescribeImage(current), label, new Action(slotScope.ChoosePicture), new Action(slotScope.Clear), Loc.T(slotScope.slot.Label), null, Loc.T("CHOOSE"), null, null);
				slotScope.scope.body.AddChild(FieldBox(row, Loc.T(slotScope.slot.Hint)));
			}
			scope.body.AddChild(UiKit.SectionLabel(Loc.T("Moving layer")));
			scope.body.AddChild(UiKit.BodyLabel(Loc.T("Two pictures drawn instead of the base picture: a fixed body and a moving piece, like the stock engines' swiveling nozzles. It works only on a part that is mainly an engine, a wheel or a wing; ANIMATE works on any part."), 11, AppTheme.TextSecondary));
			scope.layered = state.LayeredArt;
			// Builds two rows, body ("main") and moving ("rotor"). Both use RemoveLayeredArt as
			// their clear action, so clearing either one removes the whole layered art.
			foreach (var (which, layerLabel) in new[]{ ("main", Loc.T("Body picture")), ("rotor", Loc.T("Moving picture")) }) {
				var layerScope = new LayerPictureEdit();
				layerScope.scope = scope;
				layerScope.which = which;
				layerScope.layerLabel = layerLabel;
				var texture = ((layerScope.scope.layered == null) ? null : ((layerScope.which == "main") ? layerScope.scope.layered.MainTexture : layerScope.scope.layered.RotorTexture));
				var textureLabel = UiKit.SansLabel("", 13, AppTheme.TextSecondary);
				layerScope.scope.body.AddChild(owner.SpriteRow(string.IsNullOrEmpty(texture) ? Loc.T("none") : DescribeImage(texture), textureLabel, new Action(layerScope.ChoosePicture), RemoveLayeredArt, layerScope.layerLabel, null, Loc.T("CHOOSE"), null, null));
			}
			// The kind choice and pivot/box numbers exist only while layered art is set.
			if ((scope.layered != null)) {
				var kindScope = new LayerKindEdit();
				kindScope.scope = scope;
				kindScope.kinds = new[]{ "engineGimbal", "wheelSpin", "controlSurface", "propellerSpin" };
				var kindLabels = new List<string> { Loc.T("Engine steering"), Loc.T("Wheel rolling"), Loc.T("Fin steering"), Loc.T("Propeller spin") };
				// When the current kind is not in the list, FindIndex gives -1 and Math.Max shows
				// the first choice, "Engine steering".
				var kindIndex = Array.FindIndex(kindScope.kinds, kindScope.scope.IsLayerKind);
				var mainType = PartEditorModel.MainTypeOf(state);
				var warning = PartEditorModel.LayerKindWarning(kindScope.scope.layered.LayerKind, mainType);
				// The comparison ignores case, so "PropellerSpin" also gets the blade hint.
				var kindHint = (kindScope.scope.layered.LayerKind.Equals("propellerSpin", StringComparison.OrdinalIgnoreCase) ? Loc.T("The moving picture is one blade seen from the side: it narrows and widens as it spins. Only Pivot across is used.") : Loc.T("What makes the moving picture turn."));
				OptionButton kindChoice;
				var kindLine = owner.ChoiceLine(Loc.T("Moves with"), kindLabels.ToArray(), Math.Max(0, kindIndex), out kindChoice);
				kindScope.scope.body.AddChild(FieldBox(kindLine, kindHint));
				if (warning != null) {
					kindScope.scope.body.AddChild(UiKit.BodyLabel(warning, 11, AppTheme.WarningBright));
				}
				kindChoice.ItemSelected += kindScope.OnKindSelected;
				// Each setter returns a copy made with a record `with` expression that changes one
				// component. RotorPivot holds (U, V) and RotorRect holds (X, Y, W, H).
				kindScope.scope.AddLayerNumber("pivotX", Loc.T("Pivot across"), kindScope.scope.layered.RotorPivot.Item1, Loc.T("Where it turns, as a share of the moving picture's box: 0 left edge, 1 right edge."), (art, v) => art with { RotorPivot = (v, art.RotorPivot.V) });
				kindScope.scope.AddLayerNumber("pivotY", Loc.T("Pivot down"), kindScope.scope.layered.RotorPivot.Item2, Loc.T("0 top edge, 1 bottom edge. On an engine the flame bends about this point too."), (art, v) => art with { RotorPivot = (art.RotorPivot.U, v) });
				kindScope.scope.AddLayerNumber("boxX", Loc.T("Box left"), kindScope.scope.layered.RotorRect.Item1, Loc.T("Where the moving picture sits, as shares of the part from its top-left corner. The whole part is 0, 0, 1, 1."), (art, v) => art with { RotorRect = (v, art.RotorRect.Y, art.RotorRect.W, art.RotorRect.H) });
				kindScope.scope.AddLayerNumber("boxY", Loc.T("Box top"), kindScope.scope.layered.RotorRect.Item2, "", (art, v) => art with { RotorRect = (art.RotorRect.X, v, art.RotorRect.W, art.RotorRect.H) });
				kindScope.scope.AddLayerNumber("boxW", Loc.T("Box width"), kindScope.scope.layered.RotorRect.Item3, "", (art, v) => art with { RotorRect = (art.RotorRect.X, art.RotorRect.Y, v, art.RotorRect.H) });
				kindScope.scope.AddLayerNumber("boxH", Loc.T("Box height"), kindScope.scope.layered.RotorRect.Item4, "", (art, v) => art with { RotorRect = (art.RotorRect.X, art.RotorRect.Y, art.RotorRect.W, v) });
			}
			scope.body.AddChild(ErrorLabel("layeredArt"));
			foreach (var field in PartEditorFields.PictureRepeat) {
				scope.body.AddChild(FieldRow(field));
			}
			// Collects every catalog tag, removing duplicates and sorting ordinally. A saved tag
			// missing from the catalog is appended so it can still be selected.
			scope.skinTags = PartSkinCatalog.All.SelectMany(skin => skin.Tags).Distinct(StringComparer.Ordinal).OrderBy(tag => tag, StringComparer.Ordinal).ToList();
			if (((state.SkinTag != null) && !scope.skinTags.Contains(state.SkinTag))) {
				scope.skinTags.Add(state.SkinTag);
			}
			var skinChoices = new[]{ Loc.T("None") }.Concat(scope.skinTags.Select(tag => Loc.T(tag))).ToArray();
			OptionButton skinChoice;
			// Index 0 is "None", and the tag at list position i is shown at i + 1.
			var skinLine = owner.ChoiceLine(Loc.T("Paint skins"), skinChoices, ((state.SkinTag == null) ? 0 : (scope.skinTags.IndexOf(state.SkinTag) + 1)), out skinChoice);
			skinChoice.ItemSelected += scope.OnSkinTagSelected;
			scope.body.AddChild(FieldBox(skinLine, Loc.T("Lets players pick one of the game's skins of this family for each placed part. Some skins replace the base picture; color skins tint it, so add a Paint base for bright colors.")));
			// The starting-skin choice appears only when a skin tag is set, which also keeps
			// SkinInFamily from comparing against a null tag.
			if ((state.SkinTag != null)) {
				var startSkinScope = new StartSkinEdit();
				startSkinScope.scope = scope;
				startSkinScope.familySkins = PartSkinCatalog.All.Where(SkinInFamily).ToList();
				var startSkinChoices = new[]{ Loc.T("None") }.Concat(startSkinScope.familySkins.Select(skin => skin.Name)).ToArray();
				// A start skin outside the family gives -1 + 1 = 0, which selects "None".
				var startSkinIndex = (startSkinScope.familySkins.FindIndex(IsStartSkin) + 1);
				OptionButton startSkinChoice;
				var startSkinLine = owner.ChoiceLine(Loc.T("Starting skin"), startSkinChoices, startSkinIndex, out startSkinChoice);
				startSkinChoice.ItemSelected += startSkinScope.OnSkinSelected;
				startSkinScope.scope.body.AddChild(FieldBox(startSkinLine, Loc.T("The skin a newly placed copy wears before the player picks one.")));
			}
			scope.AddStartStyleChoice(Loc.T("Starting look"), "startBaseStyle", state.StartBaseStyleId, state.Styles.Select(look => (look.Id, look.Name)), new Action<string>(SetStartBaseStyle));
			// With no skin tag, ForTag is queried with an empty string.
			scope.AddStartStyleChoice(Loc.T("Starting markings"), "startMarkingStyle", state.StartMarkingStyleId, PartAppearanceStyleCatalog.ForTag(state.SkinTag ?? "", PartAppearanceChannel.Marking).Select(style => (style.Id, style.Name)), new Action<string>(SetStartMarkingStyle));
			scope.AddStartStyleChoice(Loc.T("Starting surface"), "startSurfaceStyle", state.StartSurfaceStyleId, PartAppearanceStyleCatalog.ForTag(state.SkinTag ?? "", PartAppearanceChannel.Surface).Select(style => (style.Id, style.Name)), new Action<string>(SetStartSurfaceStyle));
			var tintLine = owner.PartFieldLine(Loc.T("Starting color"), state.StartTintText, out var tintEdit);
			tintEdit.Name = "startTint";
			tintEdit.PlaceholderText = Loc.T("none");
			tintEdit.TextChanged += OnStartTintChanged;
			scope.body.AddChild(FieldBox(tintLine, Loc.T("The paint color a newly placed copy starts with, as #RRGGBB. Empty = the picture's own colors."), ErrorLabel("startTint")));
			scope.body.AddChild(UiKit.SectionLabel(Loc.T("Other looks")));
			scope.body.AddChild(UiKit.BodyLabel(Loc.T("Alternate base pictures players can pick for each placed part, like the banded and plain tanks."), 11, AppTheme.TextSecondary));
			// Each look gets a picture row, two sub-picture rows and a name field. The edit
			// objects capture the look's index and its value at build time.
			for (var index = 0; index < state.Styles.Count; index++) {
				var lookScope = new LookEdit();
				lookScope.owner = scope;
				lookScope.index = index;
				lookScope.look = state.Styles[index];
				var lookTextureLabel = UiKit.SansLabel("", 13, AppTheme.TextSecondary);
				var lookRow = owner.SpriteRow((lookScope.look.Texture.Length == 0) ? Loc.T("none") : DescribeImage(lookScope.look.Texture), lookTextureLabel, new Action(lookScope.ChoosePicture), new Action(lookScope.Remove), Loc.F("Look {0}", (lookScope.index + 1)), null, Loc.T("CHOOSE"), null, Loc.T("REMOVE"));
				lookScope.owner.body.AddChild(lookRow);
				foreach (var (lookKey, lookLabel) in new[]{ ("white", Loc.T("Its paint base")), ("lit", Loc.T("Its lit windows")) }) {
					var partScope = new LookLayerEdit();
					partScope.style = lookScope;
					partScope.lookKey = lookKey;
					partScope.lookLabel = lookLabel;
					// "white" maps to TextureWhite and "lit" maps to TextureLit.
					var partTexture = ((partScope.lookKey == "white") ? partScope.style.look.TextureWhite : partScope.style.look.TextureLit);
					var partLabel = UiKit.SansLabel("", 13, AppTheme.TextSecondary);
					partScope.style.owner.body.AddChild(owner.SpriteRow((partTexture == null) ? Loc.T("none") : DescribeImage(partTexture), partLabel, new Action(partScope.ChoosePicture), new Action(partScope.Clear), partScope.lookLabel, null, Loc.T("CHOOSE"), null, null));
				}
				var nameLine = owner.PartFieldLine(Loc.T("Look name"), lookScope.look.Name, out var nameEdit);
				nameEdit.TextChanged += lookScope.Rename;
				lookScope.owner.body.AddChild(FieldBox(nameLine, Loc.T("Shown when players pick a look. REMOVE above deletes this look.")));
			}
			var styleErrors = ErrorLabel("textureStyles");
			scope.body.AddChild(styleErrors);
			scope.body.AddChild(owner.SectionHeaderButton(Loc.T("ADD LOOK"), new Action(OnAddLookChosen), 120F));
		}
		internal bool SlotApplies(string key) {
			// Docking and parachute slots depend on the part's abilities. Slots starting with
			// "sleeve" apply only to separators, and every other slot always applies.
			switch (key) {
				case "matedTexture":
					return state.Abilities.Contains(PartAbility.Docking);
				case "expendedTexture":
					return state.Abilities.Contains(PartAbility.Parachute);
			}
			return (!key.StartsWith("sleeve", StringComparison.Ordinal) || state.IsSeparator);
		}
		internal bool SlotHasArt(PartEditorModel.ArtSlot slot) {
			// Used for the disclosure count, so art left in a slot that no longer applies is not
			// counted.
			return (SlotApplies(slot.Key) && (state.Art.GetValueOrDefault(slot.Key) != null));
		}
		internal void OnMoreArtToggled(bool open) {
			familyState.MoreArtOpen = open;
		}
		internal void ShowArtError(string message) {
			SetStatus(message, true);
		}
		internal void SetLayeredArt(LayeredArtRef next) {
			state.LayeredArt = next;
			RefreshPreview();
		}
		internal void ShowLayerError(string message) {
			SetStatus(message, true);
		}
		internal void RemoveLayeredArt() {
			// The whole section is rebuilt so the kind and number rows disappear along with the
			// layered art.
			SetLayeredArt(null);
			state.LayeredBadFields.Clear();
			RebuildMoreArt();
		}
		internal bool SkinInFamily(PartSkinDef skin) {
			return skin.Tags.Contains(state.SkinTag);
		}
		internal bool IsStartSkin(PartSkinDef skin) {
			return (skin.Id == state.StartSkinId);
		}
		internal void SetStartBaseStyle(string value) {
			state.StartBaseStyleId = value;
		}
		internal void SetStartMarkingStyle(string value) {
			state.StartMarkingStyleId = value;
		}
		internal void SetStartSurfaceStyle(string value) {
			state.StartSurfaceStyleId = value;
		}
		internal void OnStartTintChanged(string t) {
			// Typing in the field hides any earlier error shown for it.
			state.StartTintText = t;
			HideError("startTint");
		}
		internal void ShowLookError(string message) {
			SetStatus(message, true);
		}
		internal void ShowLookPartError(string message) {
			SetStatus(message, true);
		}
	}
}
