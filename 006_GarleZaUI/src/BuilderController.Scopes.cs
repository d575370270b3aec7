/*
 * Holds small state objects that each capture what one builder UI callback needs: saved-blueprint
 * rows and their menus, folder moves, paint-tool keys and flyouts, the palette's scroll-bar room,
 * part style, texture and appearance swatches, and per-part edit functions. The owning controller
 * creates each object and fills its public fields before handing one of its methods out as a
 * delegate, so every field must be set before the first call. The methods do little themselves:
 * they call back into the owner's store, selection and redraw methods. Delegates that are handed
 * out more than once are cached in nullable fields, so repeated calls pass the same instance. The
 * per-part Apply functions return a changed copy of the part, or null when that part is left
 * alone.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
///     Factory-side UI — palette, paint tools, part settings and saved blueprints.
/// </summary>
internal sealed partial class BuilderController
{
    /// <summary>Moves a saved blueprint into a folder, or out of one.</summary>
    private sealed class FolderMoveScope
    {
        /// <summary>
        /// Controller whose store, open blueprint and view-refresh methods every call here goes
        /// through.
        /// </summary>
        public BuilderController owner;

        /// <summary>
        /// Blueprint name given to the store's move, and compared with the open blueprint's name to
        /// decide whether the controller's folder record changes too.
        /// </summary>
        public string name;

        public SavedRocketsPage state;

        /// <summary>
        /// Folder the blueprint is leaving; it is used only in the "moved out of" message.
        /// </summary>
        public string from;

        /// <summary>
        /// Filled on the first PromptNewFolder, so later prompts reuse the same delegate.
        /// </summary>
        public Action<string>? createAndMoveHandler;

        /// <summary>
        /// Asks the store to move the blueprint. On an IO or access error it logs a warning, shows
        /// the error on the saved page, refreshes the folder view and stops. Any other exception
        /// type is not caught here and propagates to the caller. On success the view is refreshed
        /// and a message names the destination.
        /// </summary>
        internal void MoveTo(string folder)
        {
            try
            {
                this.owner._store.MoveToFolder(this.name, folder);
            }
            catch (Exception value) when (value is System.IO.IOException || value is UnauthorizedAccessException)
            {
                GD.PushWarning($"blueprint move failed: {value.Message}");
                this.owner.ShowSavedError(this.state, GarleZa.Loc.F<string>("Move failed: {0}", value.Message));
                this.owner.AfterFolderChange(this.state);
                return;
            }

            // When the moved blueprint is the one open in the builder, the controller's record of
            // its folder is set to match the store.
            if (this.name == this.owner._blueprint.Name)
            {
                this.owner._rocketFolder = folder;
            }

            this.owner.AfterFolderChange(this.state);
            // An empty folder means the blueprint left its folder. For example, moving "A" with
            // from "Probes" and folder "" flashes "moved out of Probes: A".
            this.owner.FlashIssues(folder == "" ? GarleZa.Loc.F<string, string>("moved out of {0}: {1}", this.from, this.name) : GarleZa.Loc.F<string, string>("moved to {0}: {1}", folder, this.name));
        }

        internal void MoveOut()
        {
            // The empty string is the value MoveTo treats as "out of any folder".
            this.MoveTo("");
        }

        internal void PromptNewFolder()
        {
            // The dialog opens with an empty name field, and on confirm it hands the typed text to
            // CreateFolderAndMove.
            this.owner.OpenFolderNameDialog(this.state, GarleZa.Loc.T("NEW FOLDER"), "", GarleZa.Loc.T("CREATE AND MOVE"), this.createAndMoveHandler ?? (this.createAndMoveHandler = this.CreateFolderAndMove), null);
        }

        internal void CreateFolderAndMove(string typed)
        {
            // MoveTo receives the name CreateFolder returns, not the raw typed text. An exception
            // from CreateFolder is not caught here, so no move is attempted.
            string folder = this.owner._store.CreateFolder(typed);
            this.MoveTo(folder);
        }
    }

    /// <summary>
    /// Binds one destination folder to a shared move, so each folder item in a menu gets its own
    /// parameterless Activate.
    /// </summary>
    private sealed class FolderTargetScope
    {
        public string target;

        public FolderMoveScope move;

        internal void Activate()
        {
            this.move.MoveTo(this.target);
        }
    }

    /// <summary>A saved blueprint row's state — loading, adding, sharing, moving
    ///     and deleting the blueprint.</summary>
    private sealed class SavedRowScope
    {
        /// <summary>
        /// Controller used for loading, merging, deleting and error display; its _store serves
        /// every store call except listing decodes.
        /// </summary>
        public BuilderController owner;

        /// <summary>
        /// Blueprint name used to load, merge, delete and copy it, and shown as the menu title and
        /// in the delete prompt.
        /// </summary>
        public string capName;

        public UiModal modal;

        /// <summary>
        /// Store used only to decode this row's listing.
        /// </summary>
        public GarleZa.Persistence.BlueprintStore store;

        /// <summary>
        /// The row's listing entry; it is flagged unreadable on decode trouble and removed from the
        /// page's built list on delete.
        /// </summary>
        public SavedRocketRow entry;

        public Label details;

        public SavedRocketsPage state;

        public Button more;

        /// <summary>
        /// The row's container. It may be null, and it is freed after a successful delete.
        /// </summary>
        public PanelContainer row;

        public Action? addHandler;

        public Action? deleteConfirmedHandler;

        public Action? deleteHandler;

        internal void LoadAndClose()
        {
            // Loads the blueprint into the builder first, then closes the saved-blueprints modal.
            this.owner.LoadBlueprint(this.capName);
            this.modal.Close();
        }

        /// <summary>
        /// Decodes this row's listing through the row's store.
        /// </summary>
        internal GridBlueprint DecodeListingForDetails()
        {
            return this.store.DecodeListed(this.entry.Listing);
        }

        /// <summary>
        /// Does the same decode as DecodeListingForDetails, on the same listing.
        /// </summary>
        internal GridBlueprint DecodeListingForPreview()
        {
            return this.store.DecodeListed(this.entry.Listing);
        }

        /// <summary>
        /// Flags the entry and swaps the details text for a caution-coloured notice. If the details
        /// label has already been freed, it returns early and the entry is not flagged.
        /// </summary>
        internal void MarkUnreadable()
        {
            if (!GodotObject.IsInstanceValid(this.details))
            {
                return;
            }

            this.entry.Unreadable = true;
            this.details.Text = GarleZa.Loc.T("This file cannot be read");
            this.details.AddThemeColorOverride("font_color", AppTheme.Caution);
        }

        internal void OpenMoreMenu()
        {
            // A fresh menu scope is built on each open, sharing this row and the page's copy-error
            // label.
            MoreMenuScope scope = new MoreMenuScope();
            scope.rowScope = this;
            scope.copyError = this.state.CopyError;
            // Anchors the menu just below the more button. For example, a button at (100, 40) with
            // height 32 gives (100, 72).
            scope.anchor = this.more.GlobalPosition + new Vector2(0f, this.more.Size.Y);
            OverlayActionMenu overlayActionMenu = new OverlayActionMenu(this.capName, PaletteTabAreaHeightPortrait);
            string item = GarleZa.Loc.T("ADD TO CURRENT BUILD");
            Action? onActivate;
            // The add handler is cached on first open, so later opens pass the same delegate.
            if ((onActivate = this.addHandler) == null)
            {
                this.addHandler = onActivate = this.AddToCurrentBuild;
            }

            overlayActionMenu.AddItem(item, onActivate);
            // The move item does not open the move menu at once; DeferMoveMenu queues it for a
            // deferred call.
            overlayActionMenu.AddItem(GarleZa.Loc.T("MOVE TO FOLDER"), scope.DeferMoveMenu);
            overlayActionMenu.AddItem(GarleZa.Loc.T("COPY SHARE CODE"), scope.CopyShareCode);
            string item2 = GarleZa.Loc.T("DELETE");
            if ((onActivate = this.deleteHandler) == null)
            {
                // The delete item opens a confirmation first; the actual delete runs only from
                // that dialog.
                this.deleteHandler = onActivate = this.ConfirmDelete;
            }

            overlayActionMenu.AddItem(item2, onActivate, enabled: true, destructive: true);
            overlayActionMenu.PopupAt(this.modal, scope.anchor);
        }

        internal void ShowError(string message)
        {
            this.owner.ShowSavedError(this.state, message);
        }

        /// <summary>
        /// Loads the full craft by name and merges its blueprint into the current build. Any
        /// exception leaves the modal open and shows the message on the saved page.
        /// </summary>
        internal void AddToCurrentBuild()
        {
            try
            {
                CraftBlueprint craftBlueprint = this.owner._store.LoadCraft(this.capName);
                this.owner.MergeBlueprintIntoCurrent(craftBlueprint.Blueprint);
                this.modal.Close();
            }
            catch (System.Exception ex)
            {
                this.ShowError(GarleZa.Loc.F<string>("Add failed: {0}", ex.Message));
            }
        }

        internal void ConfirmDelete()
        {
            // The confirm dialog is parented to the controller's host, and DeleteBlueprint is
            // cached as its confirm action.
            UiModal.Confirm(this.owner._host, GarleZa.Loc.T("DELETE BLUEPRINT"), GarleZa.Loc.F<string>("Delete \"{0}\"? This cannot be undone.", this.capName), GarleZa.Loc.T("DELETE"), this.deleteConfirmedHandler ?? (this.deleteConfirmedHandler = this.DeleteBlueprint), destructive: true);
        }

        /// <summary>
        /// Deletes from the store first. If that throws, it logs, flashes the error and returns
        /// before any UI or page state changes.
        /// </summary>
        internal void DeleteBlueprint()
        {
            try
            {
                this.owner._store.Delete(this.capName);
            }
            catch (System.Exception value)
            {
                GD.PushWarning($"blueprint delete failed: {value.Message}");
                this.owner.FlashIssues(GarleZa.Loc.F<string>("delete failed: {0}", value.Message));
                return;
            }

            // After a successful delete, the row is freed and the entry leaves the built list
            // before the library is rebuilt and the view reapplied.
            this.row?.QueueFree();
            this.state.Built.Remove(this.entry);
            BlueprintLibrary? library = this.state.Library;
            if (library != null)
            {
                List<BlueprintListing> list = new List<BlueprintListing>(library.Listings.Count);
                foreach (BlueprintListing listing in library.Listings)
                {
                    // Compares listings by reference, so only this row's own listing object is
                    // dropped, even if another listing has equal values.
                    if (!ReferenceEquals(listing, this.entry.Listing))
                    {
                        list.Add(listing);
                    }
                }

                // The with expression copies the library record with the filtered array, keeping
                // its other properties.
                this.state.Library = library with
                {
                    Listings = list.ToArray()
                };
            }

            // Re-renders the saved page from the updated state.
            this.owner.ApplySavedView(this.state);
        }
    }

    /// <summary>The more button's menu actions — move the blueprint to a folder,
    ///     or copy its share code.</summary>
    private sealed class MoreMenuScope
    {
        /// <summary>
        /// Screen point under the more button, reused as the move menu's position.
        /// </summary>
        public Vector2 anchor;

        /// <summary>
        /// Page-level copy error label, hidden again after a successful copy.
        /// </summary>
        public Label copyError;

        public SavedRowScope rowScope;

        public Action? moveMenuHandler;

        internal void DeferMoveMenu()
        {
            // Runs OpenMoveMenu through a deferred call instead of from inside the current menu's
            // activation; the delegate is cached on the first use.
            Callable.From(this.moveMenuHandler ?? (this.moveMenuHandler = this.OpenMoveMenu)).CallDeferred();
        }

        internal void OpenMoveMenu()
        {
            // The page may no longer be alive by the time the deferred call runs; in that case
            // nothing opens.
            if (this.rowScope.state.Alive)
            {
                this.rowScope.owner.ShowMoveMenu(this.rowScope.state, this.rowScope.entry, this.anchor);
            }
        }

        /// <summary>
        /// Loads the full craft. A non-null ProgramWarning blocks the copy and is shown, localized,
        /// as the error. Otherwise the encoded share code goes to the system clipboard, any earlier
        /// copy error is hidden, and the blueprint's name is flashed. Any exception is shown as
        /// "Copy failed".
        /// </summary>
        internal void CopyShareCode()
        {
            try
            {
                CraftBlueprint craftBlueprint = this.rowScope.owner._store.LoadCraft(this.rowScope.capName);
                if (craftBlueprint.ProgramWarning != null)
                {
                    this.rowScope.ShowError(GarleZa.Loc.F<string>("Copy failed: {0}", GarleZa.Loc.T(craftBlueprint.ProgramWarning)));
                    return;
                }

                DisplayServer.ClipboardSet(BlueprintShareCode.Encode(craftBlueprint));
                this.copyError.Visible = false;
                this.rowScope.owner.FlashIssues(GarleZa.Loc.F<string>("code copied: {0}", craftBlueprint.Blueprint.Name));
            }
            catch (System.Exception ex)
            {
                this.rowScope.ShowError(GarleZa.Loc.F<string>("Copy failed: {0}", ex.Message));
            }
        }
    }

    /// <summary>A part's decal draw context — its definition, effective size
    ///     and taper.</summary>
    private sealed class DecalPartScope
    {
        /// <summary>
        /// The part being drawn; only its corner offsets are read when drawing.
        /// </summary>
        public GridPart p;

        public PartDef def;

        /// <summary>
        /// Effective width passed to the decal draw; effH below is the matching height.
        /// </summary>
        public double effW;

        public double effH;

        public TankTaper? taper;

        /// <summary>
        /// Supplies _host, which Draw passes as the first argument to DrawPartDecal.
        /// </summary>
        public BuilderController owner;
    }

    /// <summary>Draws one decal slice of its part.</summary>
    private sealed class DecalSliceScope
    {
        public PartDecal slice;

        public DecalPartScope part;

        internal void Draw()
        {
            // Passes an identity transform, the slice's own clip flag and the part's corner
            // offsets. Definition, size and taper come from the shared part scope, so every slice
            // of one part is drawn with the same values.
            GarleZa.Engine.DecalDraw.DrawPartDecal(this.part.owner._host, this.slice, this.part.def, this.slice.ClipToPartShape, this.part.effW, this.part.effH, Transform2D.Identity, 1f, this.part.taper, null, this.part.p.CornerOffsetsMetres);
        }
    }

    /// <summary>Adds the paint bar's draw-tool keys.</summary>
    private sealed class PaintKeysScope
    {
        public BoxContainer keys;

        public PaintToolState tools;

        public BuilderController owner;

        /// <summary>
        /// Each key gets its own PaintKeyScope holding its tool. The key starts lit when that tool
        /// is the current one, and keys are appended in call order.
        /// </summary>
        internal void AddToolKey(PaintTool tool, string icon, string tip)
        {
            PaintKeyScope scope = new PaintKeyScope();
            scope.keysScope = this;
            scope.captured = tool;
            this.keys.AddChild(BuilderController.PaintToolKey(icon, tip, this.tools.Tool == tool, scope.Activate));
        }
    }

    /// <summary>One paint-bar key's activate — selects its captured draw tool.</summary>
    private sealed class PaintKeyScope
    {
        public PaintTool captured;

        public PaintKeysScope keysScope;

        internal void Activate()
        {
            this.keysScope.owner.SetPaintTool(this.captured);
        }
    }

    /// <summary>The Shapes flyout's keys — line, rectangle and ellipse and the
    ///     fill toggle.</summary>
    private sealed class ShapesFlyoutScope
    {
        public PaintToolState tools;

        public BuilderController owner;

        /// <summary>
        /// Adds the line, rectangle and ellipse keys, then a rule, then the filled toggle.
        /// </summary>
        internal void BuildKeys(HBoxContainer keys)
        {
            ShapeKeysScope scope = new ShapeKeysScope();
            scope.flyout = this;
            scope.keys = keys;
            scope.AddShapeKey(PaintTool.Line, GarleZa.Loc.T("LINE"), "L");
            scope.AddShapeKey(PaintTool.Rectangle, GarleZa.Loc.T("RECT"), "R");
            scope.AddShapeKey(PaintTool.Ellipse, GarleZa.Loc.T("ELLIPSE"), "O");
            scope.keys.AddChild(BuilderController.FlyoutRule());
            scope.filled = null;
            // The filled button is stored on the shared key scope because ToggleFilled later
            // re-lights that same button; it starts lit when FillShapes is on.
            scope.filled = BuilderController.CaptionKey(LucideIcons.Contrast, GarleZa.Loc.T("FILLED"), GarleZa.Loc.T("Fill rectangles, ellipses and closed pen paths"), this.tools.FillShapes, scope.ToggleFilled, AppTheme.SurfaceRaised);
            scope.keys.AddChild(scope.filled);
        }
    }

    /// <summary>One Shapes-flyout key's wiring — its captured shape tool and the
    ///     filled toggle captured into it.</summary>
    private sealed class ShapeKeysScope
    {
        public HBoxContainer keys;

        public Button filled;

        public ShapesFlyoutScope flyout;

        internal void AddShapeKey(PaintTool tool, string caption, string key)
        {
            ShapeKeyScope scope = new ShapeKeyScope();
            scope.keysScope = this;
            scope.captured = tool;
            // On mobile the tooltip is just the caption; otherwise it is composed with the
            // shortcut key, such as "L" for Line.
            this.keys.AddChild(BuilderController.CaptionKey(BuilderController.ShapeIcon(tool), caption, UI.AppTheme.IsMobile ? caption : TooltipKeys.Compose(caption, key), this.flyout.tools.Tool == tool, scope.Activate, AppTheme.SurfaceRaised));
        }

        /// <summary>
        /// Flips the fill preference, re-lights the toggle and refreshes the curve preview. Unlike
        /// the shape keys, it does not close the flyout.
        /// </summary>
        internal void ToggleFilled()
        {
            this.flyout.tools.FillShapes = !this.flyout.tools.FillShapes;
            BuilderController.SetCaptionKeyActive(this.filled, this.flyout.tools.FillShapes);
            this.flyout.owner._paint.RefreshCurvePreview();
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
        }
    }

    /// <summary>One Shapes-flyout key's activate — selects its captured shape tool.</summary>
    private sealed class ShapeKeyScope
    {
        public PaintTool captured;

        public ShapeKeysScope keysScope;

        internal void Activate()
        {
            // The flyout is closed before the tool changes.
            this.keysScope.flyout.owner.ClosePaintFlyout();
            this.keysScope.flyout.owner.SetPaintTool(this.captured);
        }
    }

    /// <summary>The Symmetry flyout's mode keys.</summary>
    private sealed class SymmetryFlyoutScope
    {
        public PaintToolState tools;

        public BuilderController owner;

        internal void BuildKeys(HBoxContainer keys)
        {
            // SymmetryKeyRow is a struct; its keys field is assigned before the row is passed by
            // reference to each AddModeKey.
            SymmetryKeyRow row;
            row.keys = keys;
            this.AddModeKey(SymmetryMode.Off, LucideIcons.Minus, GarleZa.Loc.T("OFF"), GarleZa.Loc.T("No symmetry"), ref row);
            // Vertical mirroring is captioned SIDES (left and right), and Horizontal is captioned
            // ENDS (top and bottom).
            this.AddModeKey(SymmetryMode.Vertical, LucideIcons.FlipHorizontal2, GarleZa.Loc.T("SIDES"), GarleZa.Loc.T("Mirror left and right"), ref row);
            this.AddModeKey(SymmetryMode.Horizontal, LucideIcons.FlipVertical, GarleZa.Loc.T("ENDS"), GarleZa.Loc.T("Mirror top and bottom"), ref row);
            this.AddModeKey(SymmetryMode.Quad, LucideIcons.Move, GarleZa.Loc.T("BOTH"), GarleZa.Loc.T("Mirror all four ways"), ref row);
        }

        internal void AddModeKey(SymmetryMode mode, string icon, string caption, string tip, ref SymmetryKeyRow row)
        {
            SymmetryKeyScope scope = new SymmetryKeyScope();
            scope.flyout = this;
            scope.captured = mode;
            // Each key starts lit when the saved preference already equals its mode.
            row.keys.AddChild(BuilderController.CaptionKey(icon, caption, tip, this.tools.Prefs.Symmetry == mode, scope.Activate, AppTheme.SurfaceRaised));
        }
    }

    /// <summary>One Symmetry-flyout key's activate — sets its captured mode.</summary>
    private sealed class SymmetryKeyScope
    {
        public SymmetryMode captured;

        public SymmetryFlyoutScope flyout;

        /// <summary>
        /// Closes the flyout, stores the mode in the paint preferences and marks them dirty. It
        /// then rebuilds the palette and requests a canvas redraw when a canvas exists.
        /// </summary>
        internal void Activate()
        {
            this.flyout.owner.ClosePaintFlyout();
            this.flyout.tools.Prefs.Symmetry = this.captured;
            this.flyout.owner.MarkPaintPrefsDirty();
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            this.flyout.owner.RebuildPalette();
            this.flyout.owner._canvas?.QueueRedraw();
        }
    }

    /// <summary>Reserves the height of the palette's horizontal scroll bar while
    ///     the bar is hidden.</summary>
    private sealed class PaletteRoomScope
    {
        public Control room;

        public HScrollBar bar;

        public ScrollContainer scroll;

        /// <summary>
        /// Returns early if the spacer has been freed.
        /// </summary>
        internal void Reserve()
        {
            if (!GodotObject.IsInstanceValid(this.room))
            {
                return;
            }

            // While the bar is visible nothing is reserved. While it is hidden, the spacer takes
            // the bar's minimum height plus the theme separation; for example 8 + 4 gives 12, so
            // the area keeps the same height either way.
            float height = (this.bar.Visible ? 0f : (this.bar.GetCombinedMinimumSize().Y + this.scroll.GetThemeConstant("scrollbar_h_separation")));
            // The size is written only when it actually differs, so repeated calls with the same
            // height leave the spacer alone.
            if (!Mathf.IsEqualApprox(this.room.CustomMinimumSize.Y, height))
            {
                this.room.CustomMinimumSize = new Vector2(0f, height);
            }
        }
    }

    /// <summary>The part styles section — lights the selected style's swatch.</summary>
    private sealed class BaseStyleScope
    {
        /// <summary>
        /// The buttons and ids lists are parallel, so index i of one matches index i of the other.
        /// </summary>
        public List<Button> buttons;

        public List<string> ids;

        public BuilderController owner;

        internal void Highlight(string selectedId)
        {
            // Lights each swatch whose id equals the selected id.
            ApplySwatchSelection(this.buttons, i => this.ids[i] == selectedId);
        }
    }

    /// <summary>Selects a part's base style, and re-lights the section.</summary>
    private sealed class BaseStyleKeyScope
    {
        public string id;

        public BaseStyleScope section;

        /// <summary>
        /// Sets the style on the selection and re-lights the section in place, without rebuilding
        /// the popup.
        /// </summary>
        internal void Activate()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            this.section.owner.SetSelectedPartBaseStyle(this.id);
            this.section.Highlight(this.id);
        }
    }

    /// <summary>The part textures section — which entry is lit, and applying one.</summary>
    private sealed class TextureScope
    {
        /// <summary>
        /// Each choice is either a skin (Id) or a tint-only entry (null Id with a Tint), held in
        /// parallel with buttons.
        /// </summary>
        public List<(string Id, int? Tint, string Label, PartSkinDef? Skin)> choices;

        public List<Button> buttons;

        public BuilderController owner;

        /// <summary>
        /// Tries three passes. First, an exact match on both id and tint. Then, only when a skin id
        /// is given with no tint and the catalog knows it: an untextured skin matches a tint-only
        /// entry with the skin's TintRgb. Finally, an entry whose label equals the skin's name,
        /// ignoring case. Returns -1 when nothing matches.
        /// </summary>
        internal int IndexOf(string selectedSkinId, int? selectedTintRgb)
        {
            for (int i = 0; i < this.choices.Count; i++)
            {
                if (this.choices[i].Id == selectedSkinId && this.choices[i].Tint == selectedTintRgb)
                {
                    return i;
                }
            }

            if (selectedSkinId != null && !selectedTintRgb.HasValue)
            {
                PartSkinDef partSkinDef = PartSkinCatalog.TryById(selectedSkinId);
                if (partSkinDef != null)
                {
                    // The TextureRef test is part of the loop condition, so textured skins skip
                    // this pass entirely.
                    for (int i = 0; partSkinDef.TextureRef == null && i < this.choices.Count; i++)
                    {
                        if (this.choices[i].Id == null && this.choices[i].Tint.HasValue && this.choices[i].Tint == partSkinDef.TintRgb)
                        {
                            return i;
                        }
                    }

                    for (int i = 0; i < this.choices.Count; i++)
                    {
                        // For example, a skin named "Chrome" matches a choice labelled "CHROME".
                        if (string.Equals(this.choices[i].Label, partSkinDef.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        internal void Highlight(string selectedSkinId, int? selectedTintRgb)
        {
            // A result of -1 matches no index, so no swatch is lit.
            int selectedIndex = this.IndexOf(selectedSkinId, selectedTintRgb);
            BuilderController.ApplySwatchSelection(this.buttons, isSelected);
            bool isSelected(int i)
            {
                return i == selectedIndex;
            }
        }
    }

    /// <summary>One part-texture lane's activate — a tinted entry sets the legacy
    ///     tint, the rest set the skin; both rebuild the popup.</summary>
    private sealed class TextureKeyScope
    {
        public (string Id, int? Tint, string Label, PartSkinDef? Skin) choice;

        public TextureScope section;

        /// <summary>
        /// A tinted choice sets the tint value; any other choice sets its skin id, which may be
        /// null. Both paths then rebuild the part settings popup.
        /// </summary>
        internal void Activate()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            ((!choice.Tint.HasValue) ? ((Action)delegate
            {
                this.section.owner.SetSelectedPartSkin(this.choice.Id);
            }) : ((Action)delegate
            {
                var tuple = this.choice;
                // Tint is known to have a value on this branch, so the default here is never used.
                int value = tuple.Tint.GetValueOrDefault();
                this.section.owner.SetSelectedPartTintRgb(value);
            }))();
            this.section.owner.RebuildPartSettingsPopup();
        }
    }

    /// <summary>One part-appearance lane — its swatch ids and the channel it
    ///     recolours.</summary>
    private sealed class AppearanceScope
    {
        public List<Button> buttons;

        public List<string> ids;

        public BuilderController owner;

        /// <summary>
        /// The appearance channel this lane's swatches recolour.
        /// </summary>
        public PartAppearanceChannel channel;

        internal void Highlight(string selectedId)
        {
            // Lights each swatch whose id equals the selected id, matched by index as in the style
            // section.
            ApplySwatchSelection(this.buttons, i => this.ids[i] == selectedId);
        }
    }

    /// <summary>One part-appearance swatch's handler — applies its captured id.</summary>
    private sealed class AppearanceKeyScope
    {
        public string id;

        public AppearanceScope lane;

        /// <summary>
        /// Applies the swatch's id on this lane's channel, then re-lights the lane in place.
        /// </summary>
        internal void Activate()
        {
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            this.lane.owner.SetSelectedPartAppearance(this.lane.channel, this.id);
            this.lane.Highlight(this.id);
        }
    }

    /// <summary>Maps each selected part onto the selected catalog skin, or onto
    ///     base (untinted).</summary>
    private sealed class SkinScope
    {
        /// <summary>
        /// A null skinId means "back to base". In that case skin is not consulted.
        /// </summary>
        public string skinId;

        public PartSkinDef? skin;

        /// <summary>
        /// A null skinId applies only to parts that support tint colour, and clears both the skin
        /// and the tint. Otherwise the part's skin tag must be among the skin's tags, in which case
        /// the id is used as is. Failing that, the part's tag is searched for a skin with the same
        /// name, and that skin's id is used. A part with no resolvable definition or tag is left
        /// unchanged.
        /// </summary>
        internal GridPart? Apply(GridPart p)
        {
            PartDef partDef = PartCatalog.Resolve(p);
            string skinId = null;
            bool applies = false;
            if (this.skinId == null)
            {
                applies = partDef?.SupportsTintColor ?? false;
            }
            else if (partDef?.SkinTag != null && this.skin != null)
            {
                if (System.Linq.Enumerable.Contains(this.skin.Tags, partDef.SkinTag))
                {
                    applies = true;
                    skinId = this.skinId;
                }
                else
                {
                    // For example, a skin tagged only for one part kind maps onto a part of
                    // another kind through that kind's skin of the same name.
                    foreach (PartSkinDef item in PartSkinCatalog.ForTag(partDef.SkinTag))
                    {
                        if (item.Name == this.skin.Name)
                        {
                            applies = true;
                            skinId = item.Id;
                            break;
                        }
                    }
                }
            }

            // Returns null when the skin doesn't apply, or when the part already has the target
            // skin and no tint.
            if (!applies || (p.SkinId == skinId && !p.TintRgb.HasValue))
            {
                return null;
            }

            GridPart result = new GridPart(p)
            {
                SkinId = skinId
            };
            // Any tint is cleared along with setting the skin, so the result shows the skin alone.
            int? tintRgb = null;
            result = new GridPart(result) { TintRgb = tintRgb };
            return result;
        }
    }

    /// <summary>Sets the explode-on-impact mode on every selected detonator.</summary>
    private sealed class DetonatorModeScope
    {
        public bool next;

        internal GridPart? Apply(GridPart p)
        {
            // Only bomb-category parts change; a part already in the requested mode returns null.
            PartDef partDef = PartCatalog.Resolve(p);
            if (partDef?.Category != PartCategory.Bomb || p.BombExplodesOnImpact == this.next)
            {
                return null;
            }

            return new GridPart(p)
            {
                BombExplodesOnImpact = this.next
            };
        }
    }

    /// <summary>One tank's fill target — the same legal fraction on every
    ///     selected tank.</summary>
    private sealed class TankFillScope
    {
        public double clamped;

        internal GridPart? Apply(GridPart p)
        {
            // Only fuel-category parts change, and a tank whose fraction already exactly equals
            // the target returns null.
            PartDef partDef = PartCatalog.Resolve(p);
            if (partDef?.Category != PartCategory.Fuel || p.TankFillFraction == this.clamped)
            {
                return null;
            }

            return new GridPart(p)
            {
                TankFillFraction = this.clamped
            };
        }
    }

    /// <summary>One battery's stored-energy target — the same legal fraction on every
    ///     selected battery, built as a full copy because the fraction is a
    ///     nullable double.</summary>
    private sealed class BatteryFillScope
    {
        public double clamped;

        internal GridPart? Apply(GridPart p)
        {
            PartDef partDef = PartCatalog.Resolve(p);
            // Parts whose definition reports a charge capacity of zero or less, or that already
            // hold the target fraction, return null.
            if (partDef?.MaxChargeKwh <= 0.0 || p.BatteryFillFraction == this.clamped)
            {
                return null;
            }

            double? num = this.clamped;
            // The fraction goes to CopyPartWith in the sixth optional slot, with null in the five
            // slots before it.
            return BuilderController.CopyPartWith(p, null, null, null, null, null, num);
        }
    }

    /// <summary>Matches a stored decal design by its id.</summary>
    private sealed class DecalDesignScope
    {
        public string id;

        /// <summary>
        /// Compares ids with ordinal string equality.
        /// </summary>
        internal bool Matches(CustomDecalLibrary.Design d)
        {
            return d.Id == this.id;
        }
    }

    /// <summary>One fairing panel's keep toggle — its face bit across the
    ///     selection.</summary>
    private sealed class FairingFaceScope
    {
        public FairingKeptFaces face;

        internal bool IsKept(GridPart p)
        {
            // A panel is kept when its face bit is set; other bits do not affect the result.
            return (p.FairingKeptFaces & this.face) != 0;
        }

        /// <summary>
        /// Sets or clears only this face's bit. For example, kept A|B with face B and v false gives
        /// A.
        /// </summary>
        internal GridPart WithKept(GridPart p, bool v)
        {
            return new GridPart(p)
            {
                FairingKeptFaces = (v ? (p.FairingKeptFaces | this.face) : (p.FairingKeptFaces & ~this.face))
            };
        }
    }

    /// <summary>One parachute's canopy-count target — the same legal count on
    ///     every selected parachute, built as a full copy because the setting
    ///     is a nullable int.</summary>
    private sealed class CanopyCountScope
    {
        public int next;

        internal GridPart? Apply(GridPart p)
        {
            // Only recovery-category parts change, and a part already at the target count returns
            // null.
            PartDef partDef = PartCatalog.Resolve(p);
            if (partDef?.Category != PartCategory.Recovery || p.ParachuteCanopyCount == this.next)
            {
                return null;
            }

            int? num = this.next;
            // The count goes to CopyPartWith in the ninth optional slot, after eight nulls.
            return BuilderController.CopyPartWith(p, null, null, null, null, null, null, null, null, num);
        }
    }

    /// <summary>Part settings popup state — its titled pages, the selection's
    ///     setting rows and the toggles shared by the selection.</summary>
    private sealed partial class SettingsPopupScope
    {
        /// <summary>
        /// Pages in the order their titles were first requested.
        /// </summary>
        public List<(string Title, VBoxContainer Page)> groups;

        public BuilderController owner;

        /// <summary>
        /// Setting targets already given a row, so a setting shared by several selected parts
        /// appears once.
        /// </summary>
        public HashSet<PartSettingTarget> seenTargets;

        public List<PartSettingDescriptor> rows;

        /// <summary>
        /// The clicked command part; its current priority flag decides which selected parts flip.
        /// </summary>
        public GridPart command;

        /// <summary>
        /// The clicked valve; its current crossfeed state decides which selected valves flip.
        /// </summary>
        public GridPart valve;

        public Action? rebuildHandler;

        public Func<GridPart, GridPart?> priorityHandler;

        public Func<GridPart, GridPart?> crossfeedHandler;

        /// <summary>
        /// Returns the existing page for a title, or creates one named "Group" plus the title
        /// without spaces (for example "Flight Control" gives "GroupFlightControl") and appends it.
        /// </summary>
        internal VBoxContainer PageFor(string title)
        {
            VBoxContainer lastVBox;
            foreach (var (item, result) in this.groups)
            {
                if (item == title)
                {
                    return result;
                }
            }

            lastVBox = BuilderController.NewPartSettingsPage();
            lastVBox.Name = "Group" + title.Replace(" ", "");
            this.groups.Add((title, lastVBox));
            return lastVBox;
        }

        /// <summary>
        /// Skips ids with no part and parts with no definition. Each descriptor is added only the
        /// first time its target is seen, so row order follows the first part that exposes each
        /// setting.
        /// </summary>
        internal void CollectRows(string instanceId)
        {
            GridPart gridPart = this.owner.FindByInstanceId(instanceId);
            if (gridPart == null)
            {
                return;
            }

            PartDef partDef = PartCatalog.Resolve(gridPart);
            if (partDef == null)
            {
                return;
            }

            foreach (PartSettingDescriptor item in PartSettingsSchema.EffectiveFor(partDef))
            {
                if (this.seenTargets.Add(item.Target))
                {
                    this.rows.Add(item);
                }
            }
        }

        /// <summary>A switch flipped a setting still visible on the open popup; the
        ///     popup is rebuilt to show the fresh values.</summary>
        internal void RefreshIfOpen()
        {
            // Rebuilds only when the host is still valid and the popup root is set and still
            // valid.
            if (GodotObject.IsInstanceValid(this.owner._host) && this.owner._partSettingsPopupRoot != null && GodotObject.IsInstanceValid(this.owner._partSettingsPopupRoot))
            {
                this.owner.RebuildPartSettingsPopup();
            }
        }

        /// <summary>
        /// Runs the cached flip over the selection and returns UpdateSelectedParts' result.
        /// </summary>
        internal bool TogglePriorityCommand()
        {
            return this.owner.UpdateSelectedParts(this.priorityHandler ?? (this.priorityHandler = WithPriorityFlipped));
        }

        /// <summary>Flips the priority flag on every selected command source that
        ///     matches the clicked one.</summary>
        internal GridPart? WithPriorityFlipped(GridPart p)
        {
            // Only command parts whose flag equals the clicked one are flipped. For example, if
            // the clicked part is false, the false parts become true and parts already true are
            // left alone.
            if ((PartCatalog.Resolve(p)?.Command == null) || p.PriorityCommand != this.command.PriorityCommand)
            {
                return null;
            }

            return new GridPart(p)
            {
                PriorityCommand = !this.command.PriorityCommand
            };
        }

        /// <summary>
        /// Runs the cached valve flip over the selection and returns UpdateSelectedParts' result.
        /// </summary>
        internal bool ToggleCrossfeed()
        {
            return this.owner.UpdateSelectedParts(this.crossfeedHandler ?? (this.crossfeedHandler = WithCrossfeedFlipped));
        }

        /// <summary>Flips the crossfeed default on every selected valve that
        ///     matches the clicked one.</summary>
        internal GridPart? WithCrossfeedFlipped(GridPart p)
        {
            // Only valves that are supported and in the same state as the clicked one are flipped;
            // valves already at the new state are left alone.
            if (!CrossfeedValve.Supports(PartCatalog.Resolve(p)) || p.CrossfeedOpen != this.valve.CrossfeedOpen)
            {
                return null;
            }

            return new GridPart(p)
            {
                CrossfeedOpen = !this.valve.CrossfeedOpen
            };
        }

        /// <summary>Flips the RCS-during-launch default across the selection.</summary>
        internal bool ToggleRcsLaunch()
        {
            return this.owner.ToggleRcsLaunchDefault();
        }

        /// <summary>Flips the selected reaction wheels' default across the selection.</summary>
        internal bool ToggleReactionWheel()
        {
            return this.owner.ToggleSelectedReactionWheelDefault();
        }

        /// <summary>Flips the selected tanks' RCS-draw default across the selection.</summary>
        internal bool ToggleTankRcsDrain()
        {
            return this.owner.ToggleSelectedTankRcsDrain();
        }
    }
}
