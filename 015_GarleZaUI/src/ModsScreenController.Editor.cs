using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using C = GarleZa.Loc;

namespace GarleZa.UI;

internal sealed partial class ModsScreenController
{
    private sealed partial class PartEditorScope
    {
        internal void OnAddLookChosen()
        {
            // Picks the first free id. For example, if "look" and "look3" already exist among two
            // styles, n starts at 3: "look" is taken, so "look3" is tried, then "look4" is chosen.
            var n = state.Styles.Count + 1;
            var id = "look";
            while (state.Styles.Any(st => st.Id == id)) id = "look" + (n++);
            // Only the Id is checked for clashes. The display name counts from the current total
            // before the add, so two existing styles give "Look 3" even if that name is already in
            // use.
            state.Styles.Add(new PartTextureStyleRef { Id = id, Name = $"Look {state.Styles.Count + 1}", Texture = "" });
            // The new look shows up in the art section, so that section is opened first.
            familyState.MoreArtOpen = true;
            RebuildMoreArt();
        }

        /// <summary>
        /// Adds a piece centred on the part's origin at half the part's size, with each side at
        /// least DialStep. A 2×1 template gives a 1×0.5 rect at (-0.5, -0.25), assuming DialStep is
        /// smaller than that.
        /// </summary>
        internal void AddPictureToDeploy(string reference)
        {
            var spec = state.Deploy;
            // With no spec yet, the piece list starts empty and a default DeployableSpec is used
            // below.
            var pieces = spec != null ? new List<DeployablePieceSpec>(spec.Pieces) : new List<DeployablePieceSpec>();
            var template = owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate);
            var w = System.Math.Max(DialStep, template.Width * 0.5);
            var h = System.Math.Max(DialStep, template.Height * 0.5);
            var pieceId = NextPieceId(pieces, reference);
            pieces.Add(new DeployablePieceSpec
            {
                Id = pieceId,
                Texture = reference,
                Rect = new PartLocalRect(-w * 0.5, -h * 0.5, w, h),
            });
            // Colliders from the existing spec are kept as they are, and a part that had no spec
            // gets an empty collider list.
            state.Deploy = new DeployableSpec((spec ?? new DeployableSpec())) { Pieces = pieces, Collision = spec?.Collision ?? System.Array.Empty<DeployableCollisionSpec>() };
            OnMovingPartsChanged();
            RefreshPreview();
            preview.SelectPiece(pieceId);
            SetStatus(C.T("Added picture. Drag it in the preview to place it."), false);
        }

        /// <summary>
        /// Copies the piece, shifts the copy and its pivot by the same nudge on both axes, and
        /// gives the copy a duplicate of every collider bound to the source.
        /// </summary>
        internal void DuplicateMovingPiece(string pieceId)
        {
            var spec = state.Deploy;
            if (spec == null) return;
            var index = -1;
            for (var i = 0; i < spec.Pieces.Count; i++) if (spec.Pieces[i].Id == pieceId) { index = i; break; }
            // An unknown id leaves everything unchanged.
            if (index < 0) return;
            var source = spec.Pieces[index];
            var pieces = new List<DeployablePieceSpec>(spec.Pieces);
            // The nudge is sized from the piece's smaller side, so narrow pieces get an offset
            // that fits their scale.
            var nudge = PartEditSnap.NudgeFor(System.Math.Min(source.Rect.W, source.Rect.H));
            // A piece with no picture names its copy after its own id instead.
            var id = NextPieceId(pieces, source.Texture.Length > 0 ? source.Texture : source.Id);
            var copy = new DeployablePieceSpec(source)
            {
                Id = id,
                Rect = new PartLocalRect(source.Rect.X + nudge, source.Rect.Y + nudge, source.Rect.W, source.Rect.H),
                Pivot = source.Pivot is { } p ? (Vec2D?)new Vec2D(p.X + nudge, p.Y + nudge) : null,
            };
            // The copy goes right after its source rather than at the end of the list.
            pieces.Insert(index + 1, copy);
            var collision = new List<DeployableCollisionSpec>(spec.Collision);
            // Loops over the spec's own colliders, not the list being added to, so the appended
            // copies are never visited.
            foreach (var collider in spec.Collision)
            {
                if (collider.Piece != pieceId) continue;
                collision.Add(new DeployableCollisionSpec
                {
                    Piece = id,
                    Shape = collider.Shape,
                    ThicknessMetres = collider.ThicknessMetres,
                    Polygons = collider.Polygons,
                });
            }
            state.Deploy = new DeployableSpec(spec) { Pieces = pieces, Collision = collision };
            OnMovingPartsChanged();
            RefreshPreview();
            preview.SelectPiece(id);
        }

        /// <summary>
        /// Drops the piece and every collider bound to it. An unknown id still rebuilds the spec
        /// with the same contents.
        /// </summary>
        internal void RemoveMovingPiece(string pieceId)
        {
            var spec = state.Deploy;
            if (spec == null) return;
            var pieces = spec.Pieces.Where(p => p.Id != pieceId).ToList();
            var collision = spec.Collision.Where(c => c.Piece != pieceId).ToList();
            // Removing the last piece clears the whole spec and switches moving-parts mode off.
            if (pieces.Count == 0) { state.Deploy = null; state.MovingPartsMode = false; }
            else state.Deploy = new DeployableSpec(spec) { Pieces = pieces, Collision = collision };
            // Clears the selection, since the selected piece may be the one that was just removed.
            preview.SelectPiece(null);
            OnMovingPartsChanged();
            RefreshPreview();
        }

        internal void LoadMovablePictureFromImage()
        {
            // A picked picture goes straight to AddPictureToDeploy, and picker messages go to the
            // status line with the same flag the other notice paths use.
            PicturePicker.Open(
                overlay,
                owner.BuildMovingPartsAssets(draftId),
                AddPictureToDeploy,
                message => SetStatus(message, true),
                C.T("Add picture"));
        }

        internal void ReportAssetNotice(string message) => SetStatus(message, true);

        /// <summary>
        /// Replaces one reference in each piece with another.
        /// </summary>
        internal void ReplacePictureReference(string oldRef, string newRef)
        {
            // Does not refresh anything itself: the shine path calls Draw and RefreshPreview after
            // it.
            var spec = state.Deploy;
            if (spec == null) return;
            var pieces = new List<DeployablePieceSpec>(spec.Pieces.Count);
            foreach (var piece in spec.Pieces)
            {
                // Pieces that don't match are reused as they are, and matching ones are copied
                // with the new texture.
                pieces.Add(piece.Texture == oldRef ? new DeployablePieceSpec(piece) { Texture = newRef } : piece);
            }
            state.Deploy = new DeployableSpec(spec) { Pieces = pieces, Collision = spec.Collision };
        }

        internal JsonObject BuildFilePartJson()
        {
            // Serialises the part as the editor currently shows it.
            var json = PartDefCodec.ToJson(owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate));
            // With a template, the saved base is the template's JSON, and only "deploy" is taken
            // from the edited state. Without one, the edited state's JSON is used whole.
            var baseJson = template != null ? PartDefCodec.ToJson(template) : json;
            // DeepClone is needed because a System.Text.Json node can belong to only one parent.
            if (!ReferenceEquals(baseJson, json)) baseJson["deploy"] = json["deploy"]?.DeepClone();
            // The whole family rides along: the editor shows one member at a time, so the save
            // carries the others too.
            var overrides = new JsonArray();
            // The first entry is the family's deploy. Each variant then adds its raw overrides,
            // its editor-state deploy, both, or neither, in variant order.
            AotJson.Add(overrides, PartDefCodec.ToJson(new PartDef { Deploy = familyState.Deploy }));
            foreach (var variant in familyState.Variants)
            {
                if (variant.OverridesJson != null) AotJson.Add(overrides, JsonNode.Parse(variant.OverridesJson));
                if (variant.EditorState != null) AotJson.Add(overrides, PartDefCodec.ToJson(new PartDef { Deploy = variant.EditorState.Deploy }));
            }
            baseJson["pendingVariantEdits"] = overrides;
            return baseJson;
        }

        // Asks before an uploaded image is deleted from the mod's image library; the delete
        // cannot be undone by cancelling the part editor.
        internal void PendingImageDelete(string file)
        {
            // The file is marked as pending while the confirm dialog is up.
            editorSession.PendingImageDelete = file;
            var dialog = UiModal.Confirm(
                overlay,
                C.T("Delete uploaded image?"),
                C.F("Permanently delete {0} from this mod's image library? This cannot be undone by canceling the part editor.", file),
                C.T("DELETE"),
                new UnusedImageDelete { file = file, owner = this }.Delete,
                true);
            // The pending mark is cleared whenever the dialog closes.
            dialog.Closing += () => editorSession.PendingImageDelete = null;
        }

        internal void ShineExistingMovablePicture(string reference)
        {
            // Expects a reference that starts with "images/". Draw only offers shine for those,
            // and the prefix is cut off to get the library file name.
            var original = owner.ShineSourceImage(draftId, reference.Substring("images/".Length));
            var bytes = owner._drafts.ReadImage(draftId, original);
            // An unreadable image stops here with a notice, and no editor is opened.
            if (bytes == null)
            {
                ReportAssetNotice(C.T("That picture could not be read."));
                return;
            }
            PictureShineEditor.Open(overlay, bytes, ShineSettings.Default, (png, _) =>
            {
                // A shine is a NEW image, so the original keeps whatever else uses it.
                var name = owner.ShinedImageName(draftId, original);
                var newRef = owner._drafts.WriteImage(draftId, name, png);
                // Drops any cached preview texture under the new file's key, so the preview loads
                // the freshly written image.
                owner._previewImageTextures.Remove(draftId + "/" + ModStore.ImageLibraryFileName(name));
                // Every piece that showed the old picture switches to the shined one.
                ReplacePictureReference(reference, newRef);
                Draw();               // the new picture appears straight away
                RefreshPreview();
            }, message => SetStatus(message, true));
        }

        internal void ReportShineNotice(string message) => SetStatus(message, true);

        internal void Draw()
        {
            // Section open or closed states are saved before the controls that hold them are
            // thrown away.
            SaveSectionStates();
            // QueueFree only frees a node at the end of the frame, so the children are also
            // detached right away. Otherwise the old rows would still sit beside the new ones this
            // frame.
            foreach (var child in picturesBox.GetChildren(false))
            {
                child?.QueueFree();
            }
            foreach (var child in picturesBox.GetChildren(false))
            {
                picturesBox.RemoveChild(child);
            }
            var pieces = state.Deploy?.Pieces ?? System.Array.Empty<DeployablePieceSpec>();
            // Collects the pictures this part uses, so the uploads list below shows only library
            // images that are not on the part.
            var used = new HashSet<string>();
            foreach (var piece in pieces)
            {
                if (piece.Texture.Length > 0) used.Add(piece.Texture);
                var builtIn = piece.Texture.StartsWith("res://", System.StringComparison.Ordinal);
                // One row per picture: a thumbnail, its name and its size, then its actions.
                var display = piece.Texture.Length == 0 ? C.T("(no picture)")
                    : DescribeImage(piece.Texture) + (builtIn ? C.T("  · built-in") : "");
                var (row, textBox, actionRow) = PickerRow(piece.Texture, display);
                textBox.AddChild(UiKit.SansLabel($"{piece.Rect.W:0.##}×{piece.Rect.H:0.##} m", 10, AppTheme.TextSecondary));
                // The id is captured per row so each button acts on its own piece.
                var capturedId = piece.Id;
                // A built-in picture cannot be edited in place, so it gets REPLACE instead.
                if (builtIn)
                {
                    var capturedRef = piece.Texture;
                    // Adds the chosen picture before removing the old piece. The replacement is a
                    // fresh centred piece, so the old piece's rect, motions and colliders are not
                    // carried over.
                    var replace = owner.SectionHeaderButton(C.T("REPLACE"), () =>
                    {
                        // REPLACEs THIS picture, and only this one: the image it points at stays,
                        // because some other part might still use it.
                        PicturePicker.Open(
                            overlay,
                            owner.BuildMovingPartsAssets(draftId),
                            added => { AddPictureToDeploy(added); RemoveMovingPiece(capturedId); },
                            message => { SetStatus(message, true); });
                    }, 78f);
                    actionRow.AddChild(replace);
                }
                // Shine is offered only for library images, never for built-ins or empty pieces.
                if (piece.Texture.StartsWith("images/", System.StringComparison.Ordinal))
                {
                    owner.AddIconButton(actionRow, LucideIcons.Sparkles, C.T("Add shine"), AppTheme.TextPrimary,
                        () => ShineExistingMovablePicture(piece.Texture), UseCompactEditorLayout, 30f, 13);
                }
                owner.AddIconButton(actionRow, LucideIcons.CopyPlus, C.T("Duplicate picture"), AppTheme.TextPrimary,
                    () => DuplicateMovingPiece(capturedId), UseCompactEditorLayout, 30f, 13);
                owner.AddIconButton(actionRow, LucideIcons.Trash, C.T("Remove picture"), AppTheme.Red,
                    () => RemoveMovingPiece(capturedId), UseCompactEditorLayout, 30f, 13);
                picturesBox.AddChild(row);
            }
            // Pictures saved in the mod but not used on this part; ADD puts one on this part.
            var uploads = owner._drafts.ListImages(draftId).Where(f => !used.Contains("images/" + f)).ToList();
            UiDisclosure? uploadsSection = null;
            if (uploads.Count > 0)
            {
                uploadsSection = UiKit.Disclosure(C.T("Other pictures in this mod"), familyState.UploadsOpen);
                uploadsSection.SetStatus(uploads.Count.ToString(), AppTheme.TextSecondary);
                // Filled once, on first open, so a closed section builds no thumbnails.
                Control? shelf = uploadsSection.Body;
                // Shared with the handler below, so the shelf is built at most once per Draw.
                bool filled = false;
                void FillShelf()
                {
                    if (filled) return;
                    filled = true;
                    foreach (var file in uploads)
                    {
                        var reference = "images/" + file;
                        void AddIt()
                        {
                            AddPictureToDeploy(reference);
                        }
                        // Underscores in the file name are shown as spaces.
                        var row = PickerRow(reference, file.Replace('_', ' '));
                        var add = owner.SectionHeaderButton(C.T("ADD"), AddIt, 64f); row.Actions.AddChild(add);
                        shelf.AddChild(row.Row);
                    }
                }
                // Opening the section later fills it then, and closing it does nothing.
                uploadsSection.ExpandedChanged += expanded =>
                {
                    if (!expanded) return;
                    FillShelf();
                };
                // A section that was open in the last Draw is filled straight away.
                if (familyState.UploadsOpen) FillShelf();
            }
            // The ANIMATE button with a summary of the current animation beside it.
            var animateRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            animateRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            var deployButton = UiKit.OutlinedButton(C.T("ANIMATE"), OpenDeployEditor, LucideIcons.Film);
            animateRow.AddChild(deployButton);
            var deploy = state.Deploy;
            // Counts motions across all pieces, and a missing spec counts as zero.
            var motionCount = deploy?.Pieces.Sum(p => p.Motions.Count) ?? 0;
            // With pieces, the parts that apply are joined. A spec with motion, 1.5 s to open and
            // three piece motions reads "opens in 1.5 s  ·  3 motions".
            var animateHint = UiKit.BodyLabel(
                deploy == null || deploy.Pieces.Count == 0
                    ? C.T("Moves the pictures you ADD (not the base picture): open, close, spin, roll, pulse or light up.")
                    : string.Join("  ·  ", new[]
                    {
                        deploy.HasMotion ? C.F("opens in {0:0.##} s", deploy.DeploySeconds) : null,
                        motionCount > 0 ? C.P(motionCount, "{0} motion", "{0} motions") : null,
                        !deploy.HasMotion && motionCount == 0 ? C.T("no animation yet") : null,
                    }.Where(x => x != null)),
                11, AppTheme.TextSecondary);
            animateHint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            animateHint.VerticalAlignment = VerticalAlignment.Center;
            animateRow.AddChild(animateHint);
            picturesBox.AddChild(animateRow);
            // The uploads section sits below the ANIMATE row.
            if (uploadsSection != null) picturesBox.AddChild(uploadsSection);
        }

        /// <summary>One picture row: a thumbnail, a name, and an action strip. Compact rows keep its
        /// actions on a SECOND line rather than shrinking the name to nothing beside them; with
        /// oneLine the row stays on a single line and the name ellipsizes.</summary>
        internal (Control Row, HBoxContainer TextBox, HBoxContainer Actions) PickerRow(string reference,
            string display, bool oneLine = false)
        {
            // In the compact layout the row stacks vertically, so the actions drop to their own
            // line under the name.
            Control row = UseCompactEditorLayout && !oneLine
                ? new VBoxContainer()
                : new HBoxContainer();
            row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            var textBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            textBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
            row.AddChild(textBox);
            var thumb = new TextureRect
            {
                CustomMinimumSize = AppTheme.Size(26f, 26f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Texture = owner.ResolvePreviewPieceTexture(draftId, reference),
            };
            textBox.AddChild(thumb);
            var nameLabel = UiKit.SansLabel(display, 11, AppTheme.TextPrimary);
            nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nameLabel.ClipText = true;
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            textBox.AddChild(nameLabel);
            var actionRow = new HBoxContainer
            {
                SizeFlagsHorizontal = UseCompactEditorLayout && !oneLine ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkBegin,
            };
            actionRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            row.AddChild(actionRow);
            return (row, textBox, actionRow);
        }

        internal void OpenDeployEditor()
        {
            // The dialog works on a part built from the unsaved editor state, not from the saved
            // part.
            var dialogPart = owner.PreviewDefFromState(CurrentPartId(), state, previewTemplate);
            // Refreshes the preview's art for that part before the dialog opens.
            owner.RefreshPreviewDeployArt(draftId, dialogPart);
            // The spec the dialog returns comes back through ApplyMovingParts.
            MovingPartsEditor.Open(owner._host, dialogPart, ApplyMovingParts, owner.BuildMovingPartsAssets(draftId));
        }

        /// <summary>Applies the spec the dialog returns, and keeps the collider consistent with it.</summary>
        internal void ApplyMovingParts(DeployableSpec spec)
        {
            // The collider this part had before animating. Kept so the note below speaks only
            // when a collider really was dropped.
            var lostCollider = state.Collider;
            // This runs while state.Deploy still holds the old spec, because ColliderAfterAnimate
            // compares the old spec with the new one.
            state.Collider = PartEditorModel.ColliderAfterAnimate(state.Collider, state.Deploy, spec);
            if (lostCollider != null && state.Collider == null)
                SetStatus(C.T("The part's own shape is its box again, because the part no longer folds away. Draw it under COLLISION if the body is a different shape."), false);
            state.Deploy = spec;
            // Moving-parts mode follows whether the new spec has any motion.
            state.MovingPartsMode = spec?.HasMotion == true;
            OnMovingPartsChanged();
            RefreshPreview();
        }
    }
}
