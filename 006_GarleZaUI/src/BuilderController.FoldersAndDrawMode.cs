/*
 * Drives the saved-rockets page's folder and rocket rows and the builder's draw mode. The folder
 * half builds one row per library folder, opens folders by setting _savedFolder, and refreshes the
 * view through ApplySavedView. It also routes rename, delete and move actions through _store, then
 * updates _savedFolder when the open folder is renamed or removed. The paint half creates the
 * paint layer on first access to PaintLayer and disposes it when the canvas leaves the tree. It
 * also handles eyedropper sampling, fill bounds, undo and tool switching, and saves paint
 * preferences after a delay driven by _paintPrefsDirtySinceMs and repeated TickPaintPrefs calls.
 */
using System;
using System.Collections.Generic;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using Godot;
using static Godot.Control;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
        // ---- Folders ----

        private void UpdateSavedStatus(SavedRocketsPage state)
        {
            var library = state.Library;
            if (library is null) return;
            // While Request is positive and fewer rocket rows exist than listings, the row set is
            // incomplete, so the status stays hidden instead of briefly reporting an empty or
            // unmatched view.
            if (state.Request > 0 && state.Built.Count < library.Listings.Count)
            {
                if (state.Status.Visible) state.Status.Visible = false;
                return;
            }
            // Looks for any visible rocket row first, then any visible folder row, skipping nodes
            // that were already freed.
            var anyRow = false;
            foreach (var row in state.Built)
                if (GodotObject.IsInstanceValid(row.Row) && row.Row.Visible) { anyRow = true; break; }
            if (!anyRow)
                foreach (var folder in state.Folders)
                    if (GodotObject.IsInstanceValid(folder.Row) && folder.Row.Visible) { anyRow = true; break; }
            // The checks run in priority order. A visible row or a completely empty library hides
            // the status. Otherwise a search gets the no-match text, and then an open folder gets
            // the empty-folder hint. For example, filter "abc" with every row hidden shows "No
            // blueprint matches “abc”."
            if (anyRow || library.Listings.Count == 0 && library.Folders.Count == 0)
            {
                if (state.Status.Visible) state.Status.Visible = false;
            }
            else if (state.Filter.Length > 0)
            {
                ShowSavedStatus(state, Loc.F("No blueprint matches “{0}”.", state.Filter));
            }
            else if (_savedFolder != "")
            {
                ShowSavedStatus(state, Loc.T("This folder is empty. Pick MOVE TO FOLDER in a rocket's menu to put it here."));
            }
            else if (state.Status.Visible) state.Status.Visible = false;
        }

        private void OpenSavedFolder(SavedRocketsPage state, string folder)
        {
            // Reopening the current folder does nothing unless a search is active. Opening any
            // folder during a search clears the search box and the filter.
            if (_savedFolder == folder && state.Filter.Length == 0) return;
            _savedFolder = folder;
            if (state.Filter.Length > 0)
            {
                state.Search.Text = "";
                state.Filter = "";
            }
            // _savedFolder is set before ApplySavedView so the view is built for the new folder,
            // and the scroll resets afterwards to show its top.
            ApplySavedView(state);
            state.Modal.Scroll.ScrollVertical = 0;
        }

        /// <summary>
        /// Wraps the icon in a fixed 40x40 centered box that ignores the mouse, so presses on the
        /// glyph reach the row card.
        /// </summary>
        private static Control FolderGlyph(string icon)
        {
            var holder = new CenterContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                CustomMinimumSize = AppTheme.Size(40, 40),
            };
            holder.AddChild(UiKit.IconLabel(icon, 22, AppTheme.TextSecondary));
            return holder;
        }

        private void RebuildSavedFolderRows(SavedRocketsPage state)
        {
            // Both the tracking list and the row nodes are cleared, so state.Folders and
            // state.FolderRows stay in step. Rows are then rebuilt in the library's folder order.
            state.Folders.Clear();
            ClearChildren(state.FolderRows);
            var library = state.Library;
            if (library is null) return;
            foreach (var folderName in library.Folders)
            {
                var name = folderName;
                var row = UiKit.RowCard(() => OpenSavedFolder(state, name));
                row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, PaletteCategoryKeyBaseWidth));

                var hbox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
                hbox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
                row.AddChild(hbox);
                hbox.AddChild(FolderGlyph(LucideIcons.Folder));

                var texts = new VBoxContainer
                {
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    SizeFlagsVertical = SizeFlags.ShrinkCenter,
                    MouseFilter = MouseFilterEnum.Ignore,
                };
                texts.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
                var nameLabel = UiKit.SansLabel(name, 14, AppTheme.TextPrimary);
                nameLabel.AddThemeFontOverride("font", AppTheme.SansMediumFont);
                nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
                texts.AddChild(nameLabel);
                // The details label starts empty; the SavedFolderRow keeps a reference to it as
                // Details.
                var details = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
                texts.AddChild(details);
                hbox.AddChild(texts);

                var more = UiKit.PlainIconButton(LucideIcons.Ellipsis, null, 40);
                // Every other child ignores the mouse so presses fall through to the row card.
                // This button is set to Stop so it takes its own press.
                more.MouseFilter = MouseFilterEnum.Stop;
                more.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                more.TooltipText = Loc.T("Folder actions");
                more.Pressed += () => ShowFolderMenu(state, name, more);
                hbox.AddChild(more);

                state.FolderRows.AddChild(row);
                state.Folders.Add(new SavedFolderRow { Name = name, Row = row, Details = details });
            }
        }

        /// <summary>
        /// The menu offers rename and delete for one folder and opens just below the anchor
        /// control.
        /// </summary>
        private void ShowFolderMenu(SavedRocketsPage state, string folder, Control anchor)
        {
            var owner = state.Modal;
            var menu = new OverlayActionMenu(folder, PaletteTabAreaHeightPortrait);
            // The current name is both the dialog's starting text and its renaming argument. The
            // store returns the name that actually results, and if the open folder was the renamed
            // one, _savedFolder follows it.
            menu.AddItem(Loc.T("RENAME"), () => OpenFolderNameDialog(state,
                Loc.T("RENAME FOLDER"), folder, Loc.T("RENAME"), name =>
            {
                var resulting = _store.RenameFolder(folder, name);
                if (BlueprintStore.SameFolder(_savedFolder, folder)) _savedFolder = resulting;
                AfterFolderChange(state);
            }, folder));
            // The count is read when the menu opens, and 0 when the folder has no entry in Counts.
            // It picks the confirmation text: 0 gives the plain question, 1 the singular note, and
            // 3 gives "Its 3 rockets are kept…".
            var count = state.Counts.GetValueOrDefault(folder);
            menu.AddItem(Loc.T("DELETE"), () => UiModal.Confirm(_host, Loc.T("DELETE FOLDER"),
                count switch
                {
                    0 => Loc.F("Delete the folder \"{0}\"?", folder),
                    1 => Loc.F("Delete the folder \"{0}\"? Its rocket is kept and moved out of the folder.", folder),
                    _ => Loc.F("Delete the folder \"{0}\"? Its {1} rockets are kept and moved out of the folder.", folder, count),
                }, Loc.T("DELETE"), () =>
            {
                // Only IO and access errors are caught. They are logged and shown on the page, and
                // the view is still refreshed so it matches what the store now holds.
                try { _store.DeleteFolder(folder); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    GD.PushWarning("blueprint folder delete failed: " + ex.Message);
                    ShowSavedError(state, ex.Message);
                    AfterFolderChange(state);
                    return;
                }
                // Deleting the folder that is currently open returns the page to the top level.
                if (BlueprintStore.SameFolder(_savedFolder, folder)) _savedFolder = "";
                AfterFolderChange(state);
            }, destructive: true), destructive: true);
            menu.PopupAt(owner, anchor.GlobalPosition + new Vector2(0, anchor.Size.Y));
        }

        private void ShowSavedError(SavedRocketsPage state, string message)
        {
            // Shows the message in the page's CopyError label.
            var label = state.CopyError;
            var modal = state.Modal;
            label.Text = message;
            label.Visible = true;
            // Once the frame has settled, bring the message into view.
            Callable.From(() =>
            {
                // The deferred call can run after the modal started closing or the label was
                // freed, so both are checked before scrolling.
                if (GodotObject.IsInstanceValid(label) && label.Visible && !modal.IsClosing)
                    modal.Scroll.EnsureControlVisible(label);
            }).CallDeferred();
        }

        /// <summary>
        /// A modal with one name field. Confirm is enabled only while _store.FolderNameError
        /// returns null for the current text, and renaming is passed to that check unchanged (null
        /// when creating).
        /// </summary>
        private void OpenFolderNameDialog(SavedRocketsPage state, string title, string initial,
            string confirmText, Action<string> commit, string? renaming = null)
        {
            var modal = UiModal.Open(_host, title, LayersDockWidth, false);
            modal.DisableContentScroll();

            var edit = new LineEdit
            {
                Text = initial,
                PlaceholderText = Loc.T("Folder name"),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SelectAllOnFocus = true,
                MaxLength = SavedRowsFirstBudget,
            };
            UiKit.ApplyLineEdit(edit, new Vector2(0, 44), 14, true);
            UiFocus.DisableFor(edit);
            // Set after UiFocus.DisableFor, so the field's final focus mode is All whatever that
            // call set.
            edit.FocusMode = FocusModeEnum.All;
            modal.Content.AddChild(edit);

            var problem = UiKit.BodyLabel("", 11, AppTheme.Warning);
            problem.Visible = false;
            modal.Content.AddChild(problem);

            modal.AddAction(Loc.T("CANCEL"), modal.Close, false);
            var confirm = modal.AddAction(confirmText, null, true);

            void Validate()
            {
                var error = _store.FolderNameError(edit.Text, renaming);
                confirm.Disabled = error != null;
                problem.Visible = error != null;
                problem.Text = error ?? "";
            }
            // Both the button and Enter go through this guard, so an invalid name is never
            // committed. The commit runs before the modal closes.
            void Confirm()
            {
                if (confirm.Disabled) return;
                commit(edit.Text);
                modal.Close();
            }
            confirm.Pressed += Confirm;
            edit.TextChanged += _ => Validate();
            edit.TextSubmitted += _ => Confirm();
            // Runs once up front so an invalid initial text disables Confirm before any typing.
            Validate();

            // On desktop, focus is grabbed one frame later, once the modal is in the tree. The
            // call re-checks that the field still exists and is visible, and mobile skips this
            // entirely.
            if (!AppTheme.IsMobile) Callable.From(() =>
            {
                if (!GodotObject.IsInstanceValid(edit) || !edit.IsVisibleInTree()) return;
                edit.GrabFocus();
            }).CallDeferred();
        }

        /// Puts one rocket in a folder ("" parks it at the top level).
        private void ShowMoveMenu(SavedRocketsPage state, SavedRocketRow row, Vector2 at)
        {
            var name = row.Listing.Name;
            var from = row.Listing.Folder;
            // The scope objects carry the rocket, source folder and page into the menu callbacks.
            var move = new FolderMoveScope { owner = this, name = name, state = state, from = from };
            var menu = new OverlayActionMenu(Loc.T("Move to folder"), ColonyNoteMinWidth);
            // NO FOLDER appears only for a rocket already inside a folder. The rocket's own folder
            // is left out of the targets, compared with SameFolder, and NEW FOLDER comes last.
            if (from != "")
                menu.AddItem(Loc.T("NO FOLDER"), move.MoveOut,
                    icon: LucideIcons.FolderOutput);
            var library = state.Library;
            if (library is not null)
            {
                foreach (var folder in library.Folders)
                {
                    if (BlueprintStore.SameFolder(folder, from)) continue;
                    var target = folder;
                    menu.AddItem(target, new FolderTargetScope { target = target, move = move }.Activate, icon: LucideIcons.Folder);
                }
            }
            menu.AddItem(Loc.T("NEW FOLDER"), move.PromptNewFolder,
                icon: LucideIcons.FolderPlus);
            menu.PopupAt(state.Modal, at);
        }

        // ---- Saved rockets page ----

        internal static string SavedRocketDetails(bool current, int parts, int stages)
        {
            var details = (current ? Loc.T("Open in builder") + " · " : "")
                + Loc.P(parts, "{0} part", "{0} parts");
            if (stages > 0) details += " · " + Loc.P(stages, "{0} stage", "{0} stages");
            return details;
        }

        /// <summary>
        /// Builds one rocket row and its SavedRocketRow entry. A SavedRowScope holds everything the
        /// row's callbacks need, so loading, decoding and the more menu all read from it.
        /// </summary>
        private SavedRocketRow SavedRocketRowFor(SavedRocketsPage state, BlueprintListing listing)
        {
            var modal = state.Modal;
            var capName = listing.Name;
            var scope = new SavedRowScope { owner = this, capName = capName, modal = modal, store = _store, state = state };
            PanelContainer row = null!;
            row = UiKit.RowCard(scope.LoadAndClose);
            row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0, PaletteCategoryKeyBaseWidth));
            // Starting visibility comes from SavedRowShows, so new rows respect the current folder
            // and filter.
            row.Visible = SavedRowShows(state, listing);
            // A listing counts as current when its name matches the open blueprint's name exactly
            // (ordinal). Only a KeycapPanel row gets the accent chrome.
            var current = string.Equals(capName, _blueprint.Name, StringComparison.Ordinal);
            if (current && row is KeycapPanel accentedRow)
                accentedRow.Configure(KeycapChrome.Variant.Accent, 2f, 12f, 8f);

            var hbox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            hbox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12)));
            row.AddChild(hbox);

            hbox.AddChild(BlueprintThumbnailQueue.Plate(out var thumbnail));

            var texts = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            texts.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
            var nameLabel = UiKit.SansLabel(capName, 14, AppTheme.TextPrimary);
            nameLabel.AddThemeFontOverride("font", AppTheme.SansMediumFont);
            nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            texts.AddChild(nameLabel);
            var details = SavedRocketDetails(current, listing.PartCount, listing.StageCount);
            Label detailsLabel = null!;
            detailsLabel = UiKit.SansLabel(details, 12, current ? AppTheme.AccentBright : AppTheme.TextSecondary);
            detailsLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            texts.AddChild(detailsLabel);
            hbox.AddChild(texts);

            var entry = new SavedRocketRow
            {
                Row = row,
                Details = detailsLabel,
                BaseDetails = details,
                Listing = listing,
                ShownDetails = details,
            };
            var store = _store;

            // The cost pill is added only when Embedded is set. It is keyed by path and stamp, so
            // a changed file gets a new key.
            if (Embedded is not null)
            {
                var pill = new EvaCostPillRow();
                texts.AddChild(pill);
                pill.Price($"{listing.Path}|{listing.Stamp}", scope.DecodeListingForDetails);
            }

            // The entry, label and row are stored on the scope before the thumbnail queue gets the
            // decode and unreadable callbacks, so those callbacks find them set.
            scope.entry = entry;
            scope.details = detailsLabel;
            scope.row = row;
            state.Thumbnails.Add(row, thumbnail, listing.Path, listing.Stamp,
                scope.DecodeListingForPreview, scope.MarkUnreadable);

            var more = UiKit.PlainIconButton(LucideIcons.Ellipsis, null, 40);
            more.MouseFilter = MouseFilterEnum.Stop;
            more.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            more.TooltipText = Loc.T("More actions");
            scope.more = more;
            more.Pressed += scope.OpenMoreMenu;
            hbox.AddChild(more);
            return entry;
        }

        /// <summary>
        /// Reading PaintLayer creates the layer on first use; PaintLayerIfCreated reads it without
        /// creating one. The eyedropper counts as armed either through the one-shot flag or through
        /// the Eyedropper tool.
        /// </summary>
        internal BuilderPaintLayer PaintLayer => _paint ??= CreatePaintLayer();
        internal BuilderPaintLayer? PaintLayerIfCreated => _paint;
        internal PaintToolState PaintTools => PaintLayer.Tools;
        internal bool EyedropperArmed => _eyedropperArmed || (_paint is not null && _paint.Tools.Tool == PaintTool.Eyedropper);

        /// Creates the paint layer from the saved paint preferences, with a
        /// canvas resolution picked for the rocket's size when none is set.
        private BuilderPaintLayer CreatePaintLayer()
        {
            // Default preferences are used when no frontend host is running. A CanvasPixelsPerCell
            // of 0 means the resolution is chosen from the rocket's size.
            var prefs = FrontendHost.Current?.Settings.Paint ?? new GarleZa.Core.Rocket.Decal.Paint.PaintPreferences();
            var tools = new PaintToolState(prefs);
            var pixelsPerCell = prefs.CanvasPixelsPerCell != 0 ? prefs.CanvasPixelsPerCell : AutoCanvasPixelsPerCell();
            var layer = new BuilderPaintLayer(tools, pixelsPerCell,
                AppTheme.IsMobile ? PaintHistoryBytesMobile : PaintHistoryBytesDesktop);
            layer.Changed += () => _canvas?.QueueRedraw();
            layer.HistoryChanged += RefreshFabVisibility;
            layer.FillBoundsProvider = RocketFootprintPixels;

            // Without a canvas, the layer is returned unattached. With one, the layer is disposed
            // when the canvas leaves the tree, but only if it is still the current layer, so a
            // later replacement is not torn down.
            if (_canvas is not null)
            {
                layer.AttachTo(_canvas);
                layer.OverlayDraw += _canvas.Controller.DrawPaintOverlay;
                _canvas.TreeExiting += () =>
                {
                    if (ReferenceEquals(_paint, layer))
                    {
                        layer.Dispose();
                        _paint = null;
                    }
                };
            }
            return layer;
        }

        /// Pixels per cell for a fresh canvas: halved from 512 (down to 64) until
        /// the rocket's longest side fits in 8192 pixels, capped at 128 on mobile.
        private int AutoCanvasPixelsPerCell()
        {
            var bounds = BlueprintCellBounds();
            // An empty rocket is treated as 20 cells long. For example, extent 30: 512×30 = 15360
            // > 8192, so 256×30 = 7680 fits and gives 256, or 128 on mobile. Extent 200 stops at
            // the floor of 64 even though 64×200 is still over 8192.
            var extent = bounds is Rect2 b ? Math.Max(b.Size.X, b.Size.Y) : 20f;
            var pixels = 512;
            while (pixels > 64 && extent * pixels > 8192f)
                pixels /= 2;
            if (AppTheme.IsMobile)
                pixels = Math.Min(pixels, 128);
            return pixels;
        }

        /// The pixel area a fill may spread over: the parts under the seed cell
        /// (or the whole rocket when none is there), joined with what is already
        /// painted, grown by one cell.
        private GarleZa.Core.Rocket.Decal.Paint.PixelRect? RocketFootprintPixels(Vector2 seedCell)
        {
            // Parts whose definition doesn't resolve are skipped. Every resolved part that covers
            // the seed cell is merged in, so overlapping parts widen the area.
            Rect2? cells = null;
            foreach (var part in _blueprint.Parts)
            {
                var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
                if (def is null) continue;
                var (cellsX, cellsY) = RotatedCellSize(part, def);
                var rect = new Rect2(part.GridX, part.GridY, cellsX, cellsY);
                if (rect.HasPoint(seedCell))
                    cells = cells is Rect2 c ? c.Merge(rect) : rect;
            }
            cells ??= BlueprintCellBounds();
            var painted = _paint?.ContentBoundsCells();
            if (!cells.HasValue && !painted.HasValue) return null;

            var bounds = cells ?? painted!.Value;
            if (cells.HasValue && painted.HasValue)
                bounds = bounds.Merge(painted.Value);
            // Growing by one cell lets a fill reach just past the outermost edges.
            bounds = bounds.Grow(1f);
            var pixelsPerCell = PaintLayer.PixelsPerCell;
            // Cell y and pixel y run in opposite directions, so the y range is negated and
            // swapped. For example, grown bounds x −1..3 and y −1..4 at 64 pixels per cell give
            // pixel x −64..192 and y −256..64.
            return GarleZa.Core.Rocket.Decal.Paint.PixelRect.FromBounds(
                (int)Math.Floor(bounds.Position.X * pixelsPerCell),
                (int)Math.Floor(-bounds.End.Y * pixelsPerCell),
                (int)Math.Ceiling(bounds.End.X * pixelsPerCell),
                (int)Math.Ceiling(-bounds.Position.Y * pixelsPerCell));
        }

        /// The union of every placed part's cell footprint, or null for an empty
        /// rocket.
        private Rect2? BlueprintCellBounds()
        {
            // The first resolved part seeds the bounds and later ones widen them. A rocket whose
            // parts all fail to resolve also returns null.
            var have = false;
            var minX = 0f; var minY = 0f; var maxX = 0f; var maxY = 0f;
            foreach (var part in _blueprint.Parts)
            {
                var def = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
                if (def is null) continue;
                var (cellsX, cellsY) = RotatedCellSize(part, def);
                if (!have)
                {
                    minX = part.GridX; minY = part.GridY;
                    maxX = part.GridX + cellsX; maxY = part.GridY + cellsY;
                    have = true; continue;
                }
                minX = Math.Min(minX, part.GridX); minY = Math.Min(minY, part.GridY);
                maxX = Math.Max(maxX, part.GridX + cellsX); maxY = Math.Max(maxY, part.GridY + cellsY);
            }
            return have ? new Rect2(minX, minY, maxX - minX, maxY - minY) : null;
        }

        /// Sets the paint layer's mirror axes from the rocket.
        internal void PreparePaintSession()
        {
            var layer = PaintLayer;
            layer.SymmetryAxisX = MirrorPlacementAxisX;
            var bounds = BlueprintCellBounds();
            // The horizontal axis sits at the vertical middle of the parts. For example, bounds
            // starting at y 2 with height 6 give 5, and a rocket with no parts gives 0.
            layer.SymmetryAxisY = bounds is Rect2 b ? b.Position.Y + b.Size.Y * 0.5 : 0;
        }

        /// Arms the eyedropper: the next touch on the canvas samples a color.
        internal void ArmEyedropper()
        {
            _eyedropperArmed = true;
            _canvas?.QueueRedraw();
        }

        /// <summary>
        /// Samples a color at a canvas point, makes it the current opaque color, and puts back the
        /// tool that was active before the eyedropper.
        /// </summary>
        internal void SampleColorAtCanvasPoint(Vector2 canvasLocal)
        {
            var paint = PaintLayer;
            uint? color = null;
            try
            {
                // The rendered pixel under the point first; the paint layer's
                // own sample is the fallback.
                var viewport = GetViewport();
                // The canvas-local point goes through the canvas's global transform and then the
                // viewport's final transform to reach a screen pixel. That pixel is clamped into
                // the captured image.
                var global = _canvas.GetGlobalTransformWithCanvas() * canvasLocal;
                var screen = viewport.GetFinalTransform() * global;
                var img = viewport.GetTexture()?.GetImage();
                if (img is not null && img.GetWidth() > 0 && img.GetHeight() > 0)
                {
                    var px = Math.Clamp((int)screen.X, 0, img.GetWidth() - 1);
                    var py = Math.Clamp((int)screen.Y, 0, img.GetHeight() - 1);
                    color = DecalDraw.ArgbFromColor(img.GetPixel(px, py));
                }
            }
            catch (Exception ex)
            {
                GD.PushWarning("Eyedropper could not read the viewport: " + ex.Message);
            }
            if (!color.HasValue)
                color = paint.SampleCanvas(_canvas.Controller.PaintCellAt(canvasLocal));

            _eyedropperArmed = false;
            if (paint.Tools.Tool == PaintTool.Eyedropper)
                paint.Tools.Tool = _toolBeforeEyedropper;

            if (color is { } c)
            {
                // The alpha byte is forced to full, so 0x00336699 becomes 0xFF336699.
                paint.Tools.Color = c | 0xFF000000u;
                paint.Tools.CommitColorToRecents();
                paint.RefreshCurvePreview();
                UiAudio.Instance?.PlayClick();
            }
            // Preferences are marked dirty and the palette is rebuilt even when no color was
            // found, because the tool may have changed above.
            MarkPaintPrefsDirty();
            RebuildPalette();
            _canvas?.QueueRedraw();
        }

        private void EnterDrawMode()
        {
            if (HasLockedImports)
            {
                RejectLockedImportEdit();
                return;
            }

            // Reading PaintLayer creates the layer before the session bar and canvas need it.
            _ = PaintLayer;
            if (_selectedInstanceIds.Count > 0 || _selectedDecalInstanceIds.Count > 0)
                ClearSelection();
            RefreshFabVisibility();
            SyncPaintSessionBar();
            _canvas?.QueueRedraw();
        }

        private void LeaveDrawMode()
        {
            // The popups close and any gesture or curve is abandoned before the edit state is
            // dropped. Preferences are then saved at once rather than after the usual delay.
            CloseBrushStudioPopup();
            ClosePaintFlyout();
            _eyedropperArmed = false;
            _paint?.CancelGesture();
            _paint?.ClearCurve();
            _editingDrawTemplate = null;
            _editStartBlueprint = null;
            FlushPaintPrefs();
            SyncPaintSessionBar();
            RefreshFabVisibility();
        }

        /// Puts back the drawing that was lifted off the blueprint for editing,
        /// then selects it again. No-op when no drawing is being edited.
        private void RestoreEditedDrawing()
        {
            var editing = _editingDrawTemplate;
            if (editing is null) return;
            // Rewind to the snapshot taken when the drawing was lifted.
            if (_editStartBlueprint is not null && _undoStack.Count > 0 && ReferenceEquals(_blueprint, _editLiftedBlueprint))
            {
                _undoStack.RemoveLast();
                _blueprint = _editStartBlueprint;
            }
            else
            {
                // No snapshot to rewind to: put it back at its original index.
                var decals = new List<GarleZa.Core.Rocket.Decal.Decal>(_blueprint.Decals);
                // The saved index is clamped to the current list. For example, index 5 with 3
                // decals inserts at 3.
                decals.Insert(Math.Clamp(_editStartIndex, 0, decals.Count), editing);
                _blueprint = _blueprint.With(null, null, null, decals);
            }
            _editingDrawTemplate = null;
            _editStartBlueprint = null;
            SelectDecal(editing.InstanceId);
            RefreshAll();
        }

        private void MarkPaintPrefsDirty()
        {
            if (_paint is null) return;
            _paint.Tools.Touch();
            // Only the first unsaved change records a time, so the save delay counts from that
            // change, not the latest one.
            if (_paintPrefsDirtySinceMs == 0)
                _paintPrefsDirtySinceMs = Time.GetTicksMsec();
        }

        internal void FlushPaintPrefs()
        {
            // The timer is cleared even when nothing needs saving.
            _paintPrefsDirtySinceMs = 0;
            if (_paint is null || !_paint.Tools.Dirty) return;
            FrontendHost.Current?.SaveSettings();
            _paint.Tools.MarkSaved();
        }

        internal void TickPaintPrefs()
        {
            if (_paint is null) return;
            // Picks up dirtiness that was set without going through MarkPaintPrefsDirty.
            if (_paint.Tools.Dirty && _paintPrefsDirtySinceMs == 0)
                _paintPrefsDirtySinceMs = Time.GetTicksMsec();
            // Saves once the delay has passed, but not while a gesture is active, so a save does
            // not land in the middle of a stroke.
            if (_paintPrefsDirtySinceMs != 0
                && Time.GetTicksMsec() - _paintPrefsDirtySinceMs > PaintPrefsFlushDelayMs
                && !_paint.IsGestureActive)
                FlushPaintPrefs();
        }

        internal void PaintUndo()
        {
            if (_paint is null) return;
            // A curve in progress loses its newest point rather than a whole edit.
            if (_paint.Tools.Tool == PaintTool.Curve && _paint.HasCurve)
            {
                _paint.RemoveLastAnchor();
                UiAudio.Instance?.PlayClack();
                RefreshFabVisibility();
                return;
            }
            // The sound plays only when Undo reports a change, but the buttons refresh either way.
            if (_paint.Undo())
                UiAudio.Instance?.PlayClack();
            RefreshFabVisibility();
        }

        internal void PaintRedo()
        {
            if (_paint is null) return;
            if (_paint.Redo())
                UiAudio.Instance?.PlayClick();
            RefreshFabVisibility();
        }

        private void SetPaintTool(PaintTool tool)
        {
            var state = PaintTools;
            // Picking the tool that is already active only disarms a one-shot eyedropper.
            if (state.Tool == tool)
            {
                if (_eyedropperArmed)
                {
                    _eyedropperArmed = false;
                    _canvas?.QueueRedraw();
                }
                return;
            }
            // PaintTools above has already created the layer, so _paint is set here.
            _paint!.CancelGesture();
            // The previous tool is remembered only on the way into the eyedropper, so
            // SampleColorAtCanvasPoint can return to it.
            if (tool == PaintTool.Eyedropper && state.Tool != PaintTool.Eyedropper)
                _toolBeforeEyedropper = state.Tool;
            if (state.Tool == PaintTool.Curve && tool != PaintTool.Curve)
                _paint.ClearCurve();
            state.Tool = tool;
            // Only Line, Rectangle and Ellipse are recorded as the last shape tool.
            if (tool is PaintTool.Line or PaintTool.Rectangle or PaintTool.Ellipse)
                _lastShapeTool = tool;
            _eyedropperArmed = false;
            UiAudio.Instance?.PlayClick();
            RebuildPalette();
            _canvas?.QueueRedraw();
        }

}
