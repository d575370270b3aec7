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
        public BuilderController owner;

        public string name;

        public SavedRocketsPage state;

        public string from;

        public Action<string>? createAndMoveHandler;

        internal void MoveTo(string folder)
        {
            try
            {
                // Only IO and permission failures are caught here. Any other exception reaches the
                // caller.
                this.owner._store.MoveToFolder(this.name, folder);
            }
            catch (Exception value) when (value is System.IO.IOException || value is UnauthorizedAccessException)
            {
                GD.PushWarning($"blueprint move failed: {value.Message}");
                this.owner.ShowSavedError(this.state, GarleZa.Loc.F<string>("Move failed: {0}", value.Message));
                // The page still refreshes on failure, so the list matches whatever the store now
                // holds. The open blueprint's folder is not updated.
                this.owner.AfterFolderChange(this.state);
                return;
            }

            // Keeps the open blueprint's folder in step when it is the one being moved.
            if (this.name == this.owner._blueprint.Name)
            {
                this.owner._rocketFolder = folder;
            }

            this.owner.AfterFolderChange(this.state);
            // An empty folder name means moved out, so the message names the folder it left.
            this.owner.FlashIssues(folder == "" ? GarleZa.Loc.F<string, string>("moved out of {0}: {1}", this.from, this.name) : GarleZa.Loc.F<string, string>("moved to {0}: {1}", folder, this.name));
        }

        internal void MoveOut()
        {
            this.MoveTo("");
        }

        internal void PromptNewFolder()
        {
            // The handler is built once and reused on every later open.
            this.owner.OpenFolderNameDialog(this.state, GarleZa.Loc.T("NEW FOLDER"), "", GarleZa.Loc.T("CREATE AND MOVE"), this.createAndMoveHandler ?? (this.createAndMoveHandler = this.CreateFolderAndMove), null);
        }

        internal void CreateFolderAndMove(string typed)
        {
            // The move goes to the name CreateFolder returns, not the raw typed text. CreateFolder
            // runs outside MoveTo's catch, so its exceptions reach the caller.
            string folder = this.owner._store.CreateFolder(typed);
            this.MoveTo(folder);
        }
    }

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
        public BuilderController owner;

        public string capName;

        public UiModal modal;

        public GarleZa.Persistence.BlueprintStore store;

        public SavedRocketRow entry;

        public Label details;

        public SavedRocketsPage state;

        public Button more;

        public PanelContainer row;

        public Action? addHandler;

        public Action? deleteConfirmedHandler;

        public Action? deleteHandler;

        internal void LoadAndClose()
        {
            this.owner.LoadBlueprint(this.capName);
            this.modal.Close();
        }

        internal GridBlueprint DecodeListingForDetails()
        {
            return this.store.DecodeListed(this.entry.Listing);
        }

        internal GridBlueprint DecodeListingForPreview()
        {
            return this.store.DecodeListed(this.entry.Listing);
        }

        internal void MarkUnreadable()
        {
            // The row's label may already be freed when this runs. In that case nothing is
            // changed, including the entry's unreadable flag.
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
            MoreMenuScope pc = new MoreMenuScope();
            pc.rowScope = this;
            pc.copyError = this.state.CopyError;
            // The anchor sits just below the more button, in global coordinates. It is captured
            // now and reused later by the deferred move menu.
            pc.anchor = this.more.GlobalPosition + new Vector2(0f, this.more.Size.Y);
            OverlayActionMenu overlayActionMenu = new OverlayActionMenu(this.capName, PaletteTabAreaHeightPortrait);
            OverlayActionMenu overlayActionMenu2 = overlayActionMenu;
            string item = GarleZa.Loc.T("ADD TO CURRENT BUILD");
            Action? onActivate;
            if ((onActivate = this.addHandler) == null)
            {
                this.addHandler = onActivate = this.AddToCurrentBuild;
            }

            overlayActionMenu2.AddItem(item, onActivate);
            // The move menu opens on a deferred call, after this menu's activation has returned.
            overlayActionMenu.AddItem(GarleZa.Loc.T("MOVE TO FOLDER"), pc.DeferMoveMenu);
            overlayActionMenu.AddItem(GarleZa.Loc.T("COPY SHARE CODE"), pc.CopyShareCode);
            OverlayActionMenu overlayActionMenu3 = overlayActionMenu;
            string item2 = GarleZa.Loc.T("DELETE");
            if ((onActivate = this.deleteHandler) == null)
            {
                this.deleteHandler = onActivate = this.ConfirmDelete;
            }

            overlayActionMenu3.AddItem(item2, onActivate, enabled: true, destructive: true);
            overlayActionMenu.PopupAt(this.modal, pc.anchor);
        }

        internal void ShowError(string message)
        {
            this.owner.ShowSavedError(this.state, message);
        }

        internal void AddToCurrentBuild()
        {
            try
            {
                CraftBlueprint craftBlueprint = this.owner._store.LoadCraft(this.capName);
                this.owner.MergeBlueprintIntoCurrent(craftBlueprint.Blueprint);
                // The modal closes only on success, so a failure message stays on screen.
                this.modal.Close();
            }
            catch (System.Exception ex)
            {
                this.ShowError(GarleZa.Loc.F<string>("Add failed: {0}", ex.Message));
            }
        }

        internal void ConfirmDelete()
        {
            UiModal.Confirm(this.owner._host, GarleZa.Loc.T("DELETE BLUEPRINT"), GarleZa.Loc.F<string>("Delete \"{0}\"? This cannot be undone.", this.capName), GarleZa.Loc.T("DELETE"), this.deleteConfirmedHandler ?? (this.deleteConfirmedHandler = this.DeleteBlueprint), destructive: true);
        }

        internal void DeleteBlueprint()
        {
            try
            {
                // On failure the row, the built list and the library are left unchanged.
                this.owner._store.Delete(this.capName);
            }
            catch (System.Exception value)
            {
                GD.PushWarning($"blueprint delete failed: {value.Message}");
                this.owner.FlashIssues(GarleZa.Loc.F<string>("delete failed: {0}", value.Message));
                return;
            }

            // The row may be null; the listing is still removed below.
            this.row?.QueueFree();
            this.state.Built.Remove(this.entry);
            BlueprintLibrary? library = this.state.Library;
            if (library != null)
            {
                // Listings are matched by reference, so another listing with equal values is kept.
                // A new array replaces the library's listings; the old array is not mutated.
                List<BlueprintListing> list = new List<BlueprintListing>(library.Listings.Count);
                foreach (BlueprintListing listing in library.Listings)
                {
                    if (!ReferenceEquals(listing, this.entry.Listing))
                    {
                        list.Add(listing);
                    }
                }

                this.state.Library = library with
                {
                    Listings = list.ToArray()
                };
            }

            // Runs only after both the built rows and the library drop the entry, so the view sees
            // a consistent state.
            this.owner.ApplySavedView(this.state);
        }
    }

    /// <summary>The more button's menu actions — move the blueprint to a folder,
    ///     or copy its share code.</summary>
    private sealed class MoreMenuScope
    {
        public Vector2 anchor;

        public Label copyError;

        public SavedRowScope rowScope;

        public Action? moveMenuHandler;

        internal void DeferMoveMenu()
        {
            Callable.From(this.moveMenuHandler ?? (this.moveMenuHandler = this.OpenMoveMenu)).CallDeferred();
        }

        internal void OpenMoveMenu()
        {
            // The saved page may have closed between the deferral and this call.
            if (this.rowScope.state.Alive)
            {
                this.rowScope.owner.ShowMoveMenu(this.rowScope.state, this.rowScope.entry, this.anchor);
            }
        }

        internal void CopyShareCode()
        {
            try
            {
                CraftBlueprint craftBlueprint = this.rowScope.owner._store.LoadCraft(this.rowScope.capName);
                // A blueprint carrying a program warning is never encoded. The warning is passed
                // through Loc.T before it is shown.
                if (craftBlueprint.ProgramWarning != null)
                {
                    this.rowScope.ShowError(GarleZa.Loc.F<string>("Copy failed: {0}", GarleZa.Loc.T(craftBlueprint.ProgramWarning)));
                    return;
                }

                DisplayServer.ClipboardSet(BlueprintShareCode.Encode(craftBlueprint));
                // Clears any error left by an earlier failed copy.
                this.copyError.Visible = false;
                this.rowScope.owner.FlashIssues(GarleZa.Loc.F<string>("code copied: {0}", craftBlueprint.Blueprint.Name));
            }
            catch (System.Exception ex)
            {
                this.rowScope.ShowError(GarleZa.Loc.F<string>("Copy failed: {0}", ex.Message));
            }
        }
    }

    /// <summary>The Shapes flyout's keys — line, rectangle and ellipse and the
    ///     fill toggle.</summary>
    private sealed class ShapesFlyoutScope
    {
        public PaintToolState tools;

        public BuilderController owner;

        internal void BuildKeys(HBoxContainer keys)
        {
            ShapeKeysScope pc = new ShapeKeysScope();
            pc.flyout = this;
            pc.keys = keys;
            pc.AddShapeKey(PaintTool.Line, GarleZa.Loc.T("LINE"), "L");
            pc.AddShapeKey(PaintTool.Rectangle, GarleZa.Loc.T("RECT"), "R");
            pc.AddShapeKey(PaintTool.Ellipse, GarleZa.Loc.T("ELLIPSE"), "O");
            pc.keys.AddChild(BuilderController.FlyoutRule());
            // ToggleFilled reads this field. It is assigned before the button joins the tree, so
            // no click can reach a null.
            pc.filled = null;
            pc.filled = BuilderController.CaptionKey(LucideIcons.Contrast, GarleZa.Loc.T("FILLED"), GarleZa.Loc.T("Fill rectangles, ellipses and closed pen paths"), this.tools.FillShapes, pc.ToggleFilled, AppTheme.SurfaceRaised);
            pc.keys.AddChild(pc.filled);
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
            ShapeKeyScope pc = new ShapeKeyScope();
            pc.keysScope = this;
            pc.captured = tool;
            // On mobile the tooltip is the caption alone, without the shortcut key.
            this.keys.AddChild(BuilderController.CaptionKey(BuilderController.ShapeIcon(tool), caption, UI.AppTheme.IsMobile ? caption : TooltipKeys.Compose(caption, key), this.flyout.tools.Tool == tool, pc.Activate, AppTheme.SurfaceRaised));
        }

        internal void ToggleFilled()
        {
            this.flyout.tools.FillShapes = !this.flyout.tools.FillShapes;
            BuilderController.SetCaptionKeyActive(this.filled, this.flyout.tools.FillShapes);
            // Redraws an in-progress shape preview with the new fill state.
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
            // The flyout closes before the tool changes.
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
            cq pc;
            pc.keys = keys;
            this.AddModeKey(SymmetryMode.Off, LucideIcons.Minus, GarleZa.Loc.T("OFF"), GarleZa.Loc.T("No symmetry"), ref pc);
            this.AddModeKey(SymmetryMode.Horizontal, LucideIcons.FlipHorizontal2, GarleZa.Loc.T("SIDES"), GarleZa.Loc.T("Mirror left and right"), ref pc);
            this.AddModeKey(SymmetryMode.Vertical, LucideIcons.FlipVertical, GarleZa.Loc.T("ENDS"), GarleZa.Loc.T("Mirror top and bottom"), ref pc);
            this.AddModeKey(SymmetryMode.Quad, LucideIcons.Move, GarleZa.Loc.T("BOTH"), GarleZa.Loc.T("Mirror all four ways"), ref pc);
        }

        internal void AddModeKey(SymmetryMode mode, string icon, string caption, string tip, ref cq a)
        {
            SymmetryKeyScope pc = new SymmetryKeyScope();
            pc.flyout = this;
            pc.captured = mode;
            a.keys.AddChild(BuilderController.CaptionKey(icon, caption, tip, this.tools.Prefs.Symmetry == mode, pc.Activate, AppTheme.SurfaceRaised));
        }
    }

    /// <summary>One Symmetry-flyout key's activate — sets its captured mode.</summary>
    private sealed class SymmetryKeyScope
    {
        public SymmetryMode captured;

        public SymmetryFlyoutScope flyout;

        internal void Activate()
        {
            this.flyout.owner.ClosePaintFlyout();
            this.flyout.tools.Prefs.Symmetry = this.captured;
            this.flyout.owner.MarkPaintPrefsDirty();
            GarleZa.Engine.Audio.UiAudio.Instance?.PlayClick();
            // The palette is rebuilt so the flyout keys show the new mode as lit. The canvas may
            // be null.
            this.flyout.owner.RebuildPalette();
            this.flyout.owner._canvas?.QueueRedraw();
        }
    }

    /// <summary>One tank's fill target — the same legal fraction on every
    ///     selected tank.</summary>
    private sealed class TankFillScope
    {
        public double clamped;

        internal GridPart? Apply(GridPart p)
        {
            PartDef partDef = PartCatalog.Resolve(p);
            // Exact equality: a tank already at the target fraction is skipped.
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
            if (partDef?.MaxChargeKwh <= 0.0 || p.BatteryFillFraction == this.clamped)
            {
                return null;
            }

            GridPart p2 = p;
            double? num = this.clamped;
            // The fill fraction goes in the sixth argument of CopyPartWith.
            return BuilderController.CopyPartWith(p2, null, null, null, null, null, num);
        }
    }

    /// <summary>Part settings popup state — its titled pages, the selection's
    ///     setting rows and the toggles shared by the selection.</summary>
    private sealed partial class SettingsPopupScope
    {
        public List<(string Title, VBoxContainer Page)> groups;

        public BuilderController owner;

        public HashSet<PartSettingTarget> seenTargets;

        public List<PartSettingDescriptor> rows;

        public GridPart command;

        public GridPart valve;

        public Action? rebuildHandler;

        public Func<GridPart, GridPart?> priorityHandler;

        public Func<GridPart, GridPart?> crossfeedHandler;

        internal VBoxContainer PageFor(string title)
        {
            VBoxContainer lastVBox;
            // The first page with this title is reused, so each title gets exactly one page.
            foreach (var (item, result) in this.groups)
            {
                if (item == title)
                {
                    return result;
                }
            }

            lastVBox = BuilderController.NewPartSettingsPage();
            // Spaces are dropped from the node name, so "Fuel Tank" gives "GroupFuelTank".
            lastVBox.Name = "Group" + title.Replace(" ", "");
            this.groups.Add((title, lastVBox));
            return lastVBox;
        }

        internal void CollectRows(string instanceId)
        {
            // The part may no longer exist, in which case it adds no rows.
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
                // The first part to offer a target supplies its row. Later duplicates are dropped,
                // and rows keep first-seen order.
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
            // Both the host and the popup root may already be freed, so each is checked before the
            // rebuild.
            if (GodotObject.IsInstanceValid(this.owner._host) && this.owner._partSettingsPopupRoot != null && GodotObject.IsInstanceValid(this.owner._partSettingsPopupRoot))
            {
                this.owner.RebuildPartSettingsPopup();
            }
        }

        internal bool TogglePriorityCommand()
        {
            // The flip delegate is built once and reused on later clicks.
            return this.owner.UpdateSelectedParts(this.priorityHandler ?? (this.priorityHandler = WithPriorityFlipped));
        }

        /// <summary>Flips the priority flag on every selected command source that
        ///     matches the clicked one.</summary>
        internal GridPart? WithPriorityFlipped(GridPart p)
        {
            // Only parts whose flag still equals the clicked part's flag are flipped, so a mixed
            // selection converges on one value. If the clicked part is off, every off command
            // source turns on and those already on stay on.
            if ((PartCatalog.Resolve(p)?.Command == null) || p.PriorityCommand != this.command.PriorityCommand)
            {
                return null;
            }

            return new GridPart(p)
            {
                PriorityCommand = !this.command.PriorityCommand
            };
        }

        internal bool ToggleCrossfeed()
        {
            return this.owner.UpdateSelectedParts(this.crossfeedHandler ?? (this.crossfeedHandler = WithCrossfeedFlipped));
        }

        /// <summary>Flips the crossfeed default on every selected valve that
        ///     matches the clicked one.</summary>
        internal GridPart? WithCrossfeedFlipped(GridPart p)
        {
            // Same convergence rule as the priority toggle. Only valves whose state matches the
            // clicked valve flip, so after one click the whole selection shares the opposite of
            // the clicked valve's old state.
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
