/*
 * Handles the actions on individual rocket rows and cards in the Community screen: previews,
 * reports, blocking, the player's own submissions, unpublishing, and adding or removing downloaded
 * rockets as local blueprints. Network calls go through _client and share _cancel.Token. The async
 * void handlers check IsInstanceValid after each await, because the scene or a row may be freed
 * while a request runs. Imports are tracked in _added, which maps a Community rocket id to the
 * saved blueprint name and a content fingerprint. IsAdded, AddRocket and RemoveRocket keep that
 * map in step with BlueprintStore. Ids starting with "demo-" come from the demo lists and never
 * reach the service for reports or downloads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using GarleZa.Community;
using GarleZa.Persistence;

namespace GarleZa.UI
{
    /// <summary>The Community tab: free player-made rockets. A downloaded rocket is imported into the
    /// player's own blueprints, so they open it from the builder's LOAD list like any other save.</summary>
    public partial class CommunityScene : Control
    {
        /// <summary>
        /// Builds a small icon-and-text row, used on owned cards for the download count and the
        /// submission date. MouseFilter Ignore keeps the row from taking mouse events.
        /// </summary>
        private Control MetaStat(string icon, string text)
        {
            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            var i = UiKit.IconLabel(icon, 11, AppTheme.TextSecondary);
            i.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(i);
            var l = UiKit.SansLabel(text, 11, AppTheme.TextSecondary);
            l.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(l);
            return row;
        }

        /// <summary>
        /// Wraps a status badge so it keeps its own height inside taller rows. It also ignores the
        /// mouse, like MetaStat.
        /// </summary>
        private static Control Pill(string text, UiColor color)
        {
            var pill = (Control)UiKit.StatusBadge(text, color);
            pill.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            pill.MouseFilter = MouseFilterEnum.Ignore;
            return pill;
        }

        /// <summary>
        /// Fetches the preview bytes, then decodes them through Task.Run so the work happens off
        /// the calling thread. The texture is assigned only if the row still exists after both
        /// awaits. The fallback control is hidden only once a decoded image has actually been
        /// applied.
        /// </summary>
        private async void LoadPreview(CommunityRocket rocket, TextureRect target, Control fallback)
        {
            try
            {
                // Previews are only decoded while their target is still live, so late responses for
                // discarded rows cost nothing.
                byte[] bytes = await _client.PreviewAsync(rocket, _cancel.Token);
                if (!IsInstanceValid(target)) return;
                Image? image = await Task.Run(() => DecodePreview(bytes));
                // A second validity check is needed because the row can be freed while decoding
                // runs, even though it was alive when the download finished.
                if (image == null || !IsInstanceValid(target)) return;
                target.Texture = ImageTexture.CreateFromImage(image);
                fallback.Visible = false;
            }
            catch { /* previews are decoration; a missing or invalid image leaves the fallback */ }
        }

        /// <summary>
        /// Tries PNG first, then WebP on the same Image; any other format makes the method return
        /// null. A decoded image wider or taller than 768 pixels is also rejected, so a 1024×512
        /// PNG yields null and the caller keeps its fallback.
        /// </summary>
        private static Image? DecodePreview(byte[] bytes)
        {
            var image = new Image();
            var error = image.LoadPngFromBuffer(bytes);
            if (error != Error.Ok) error = image.LoadWebpFromBuffer(bytes);
            return error == Error.Ok && image.GetWidth() <= 768 && image.GetHeight() <= 768
                ? image : null;
        }

        /// <summary>
        /// Each menu item id is the index into ReportReasons, and id 100 is reserved for blocking.
        /// The reason list must stay below 100 entries so the ids do not collide.
        /// </summary>
        private void OpenReportMenu(CommunityRocket rocket, Button button)
        {
            var menu = OverlayChrome.ActionMenu(Loc.T("Report rocket"));
            for (int i = 0; i < ReportReasons.Length; i++)
                menu.AddItem(Loc.T(ReportReasons[i].Label), i);
            // Blocking needs a creator id, so the option is offered only when the rocket carries
            // one.
            if (rocket.CreatorId != null)
            {
                menu.AddSeparator();
                menu.AddItem(Loc.T("Block this creator"), 100);
            }
            menu.IdPressed += id =>
            {
                // Any id other than 100 is cast back to an index into ReportReasons.
                if (id == 100L) { BlockCreator(rocket); return; }
                SubmitReport(rocket, button, ReportReasons[(int)id].Value);
            };
            // The menu is freed as soon as it hides, so each call builds a fresh menu with its own
            // handler.
            menu.PopupHide += menu.QueueFree;
            // Places the menu just below the button, at the button's global position shifted down
            // by its height.
            OverlayChrome.PopupAt(this, menu, button.GlobalPosition + new Vector2(0f, button.Size.Y));
        }

        /// <summary>
        /// On success the button stays disabled, so the same row cannot report twice. It is
        /// re-enabled only when the request fails.
        /// </summary>
        private async void SubmitReport(CommunityRocket rocket, Button button, string reason)
        {
            if (rocket.Id.StartsWith("demo-"))
            {
                _status.Text = Loc.T("Screenshot demo: reporting is disabled.");
                return;
            }
            button.Disabled = true;
            try
            {
                // A freed scene cannot be touched after this await; both the success path and the
                // failure path return early in that case.
                await _client.ReportAsync(rocket.Id, reason, _cancel.Token);
                if (!IsInstanceValid(this)) return;
                _status.Text = Loc.T("Report received. Thank you.");
            }
            catch (Exception ex)
            {
                if (!IsInstanceValid(this)) return;
                // The exception message is passed through Loc.T like the rest of the status text.
                _status.Text = Loc.F("Could not report rocket: {0}", Loc.T(ex.Message));
                button.Disabled = false;
            }
        }

        /// <summary>
        /// Block persists through _blocked and may throw. On success ShowBrowse rebuilds the browse
        /// list so the creator's rockets disappear straight away.
        /// </summary>
        private void BlockCreator(CommunityRocket rocket)
        {
            if (rocket.CreatorId == null) return;
            try
            {
                _blocked.Block(rocket.CreatorId);
                ShowBrowse();
                _status.Text = Loc.F("Blocked {0}. Their uploads are now hidden.", rocket.AuthorName);
            }
            catch (Exception ex) { _status.Text = Loc.F("Could not update blocked creators: {0}", Loc.T(ex.Message)); }
        }

        /// <summary>
        /// Shows one row per blocked creator id, labelled with the raw id. Unblocking closes the
        /// modal and rebuilds the browse list, so the modal never shows an id that has already been
        /// removed.
        /// </summary>
        private void OpenBlockedCreators()
        {
            var modal = UiModal.Open(this, Loc.T("BLOCKED CREATORS"), 460f);
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Their rockets and previews stay hidden on this device."), 11, AppTheme.TextSecondary));
            // Each lambda captures its own foreach variable, so each row unblocks the id it shows.
            foreach (var id in _blocked.Ids)
                modal.Content.AddChild(UiKit.ActionRow(LucideIcons.Unlock, id, () =>
                {
                    try { _blocked.Unblock(id); modal.Close(); ShowBrowse(); _status.Text = Loc.T("Creator unblocked."); }
                    catch (Exception ex) { _status.Text = Loc.F("Could not unblock creator: {0}", Loc.T(ex.Message)); }
                }));
            modal.AddAction(Loc.T("DONE"), modal.Close, true, false);
        }

        /// <summary>
        /// Groups _mineItems by rocket id in first-seen order: the dictionary finds a rocket's
        /// group and the list keeps display order. Only the first entry of each group is rendered
        /// and treated as the latest version. For example, items with ids A, A, B, C give three
        /// cards, and A's card uses its first entry. _mineItems must be loaded before this runs.
        /// </summary>
        private void ShowMine()
        {
            ClearList();
            _list.AddChild(ProfileCard());
            var rockets = new List<List<CommunityOwnedRocket>>();
            var rocketGroups = new Dictionary<string, List<CommunityOwnedRocket>>();
            foreach (var rocket in _mineItems!)
            {
                if (!rocketGroups.TryGetValue(rocket.Id, out var group))
                {
                    group = new List<CommunityOwnedRocket>();
                    rocketGroups[rocket.Id] = group;
                    rockets.Add(group);
                }
                group.Add(rocket);
            }
            var mods = OwnedModGroups();
            // The count covers rocket groups plus mod groups, not individual versions.
            int items = rockets.Count + mods.Count;
            // When _mineMods is null the total counts rockets only, and the note tells the player
            // mods could not be loaded.
            _status.Text = Loc.P(items, "{0} submission", "{0} submissions")
                + (_mineMods == null ? Loc.T(" · mods unavailable right now") : "");
            // Section headers appear only when both rockets and mods are listed; a list with only
            // one kind has no headers.
            if (rockets.Count > 0 && mods.Count > 0)
                _list.AddChild(UiKit.SectionLabel(Loc.T("ROCKETS")));
            foreach (var versions in rockets)
                _list.AddChild(OwnedCard(versions[0]));
            if (mods.Count > 0)
            {
                if (rockets.Count > 0) _list.AddChild(UiKit.SectionLabel(Loc.T("MODS")));
                foreach (var mod in mods) _list.AddChild(OwnedModCard(mod[0]));
            }
            // The empty notice is shown only when there are neither rockets nor mods.
            if (items == 0)
                ShowNotice(LucideIcons.CloudUpload, Loc.T("Nothing published yet"),
                        Loc.T("Publish a rocket from the Builder (SHARE, then PUBLISH), or a mod from the MODS screen (PUBLISH TO HANGAR)."));
        }

        /// <summary>
        /// Builds the card for a rocket's latest version. RocketStatus describes the rocket as a
        /// whole and drives the status pill and the unpublish button. Status describes this
        /// version's review, for example an update that is pending or rejected.
        /// </summary>
        private Control OwnedCard(CommunityOwnedRocket latest)
        {
            var panel = new PanelContainer();
            UiThemeBinding.AddUiStyleboxOverride(panel, "panel", UiKit.RoundBox(
                AppTheme.Surface, AppTheme.WithA(AppTheme.Accent, 0.2f), 1));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10f)));
            panel.AddChild(row);
            var left = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            left.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            left.AddChild(CardTitle(latest.Title, false));
            var meta = new HFlowContainer();
            meta.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(10f)));
            meta.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4f)));
            // A rocket that is still pending overall with a rejected latest version gets no
            // PENDING pill. The rejection pill below then stands alone.
            if (!(latest.RocketStatus == "pending" && latest.Status == "rejected"))
                meta.AddChild(StatusPill(latest.RocketStatus));
            // A pending version above 1 is an update under review, shown next to the status pill
            // of the current rocket.
            if (latest.Status == "pending" && latest.VersionNumber > 1)
                meta.AddChild(Pill(Loc.T("UPDATE IN REVIEW"), AppTheme.Warning));
            if (latest.Status == "rejected")
                meta.AddChild(Pill(latest.VersionNumber > 1 ? Loc.T("UPDATE REJECTED") : Loc.T("REJECTED"), AppTheme.Danger));
            if (latest.VersionNumber > 1)
            {
                var version = UiKit.MonoLabel($"v{latest.VersionNumber}", 10, AppTheme.TextSecondary);
                version.VerticalAlignment = VerticalAlignment.Center;
                meta.AddChild(version);
            }
            if (latest.HasFlightProgram)
                meta.AddChild(Pill(Loc.T("AUTOMATED"), AppTheme.TextSecondary));
            meta.AddChild(MetaStat(LucideIcons.Download, $"{latest.Downloads:N0}"));
            // Shows the leading yyyy-MM-dd part of an ISO timestamp. Shorter strings, including
            // empty ones, skip the date stat rather than throwing on the slice.
            if (latest.SubmittedAt.Length >= 10)
                meta.AddChild(MetaStat(LucideIcons.Clock, latest.SubmittedAt[..10]));
            left.AddChild(meta);
            if (latest.DependencyUnavailable)
                left.AddChild(UiKit.BodyLabel(
                    Loc.T("Hidden from the Hangar while one of its mods is not published."),
                    11, AppTheme.Warning));
            if (!string.IsNullOrWhiteSpace(latest.ReviewReason))
            {
                var reason = UiKit.SansLabel(Loc.F("Review note: {0}", latest.ReviewReason), 10, AppTheme.Warning);
                reason.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                left.AddChild(reason);
            }
            row.AddChild(left);
            // Only published rockets get an UNPUBLISH button, and pressing it first asks for
            // confirmation in a modal.
            if (latest.RocketStatus == "published")
            {
                var button = UiKit.OutlinedButton(Loc.T("UNPUBLISH"));
                button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                button.Pressed += () =>
                {
                    var modal = UiModal.Open(this, Loc.T("UNPUBLISH ROCKET?"), 440f);
                    modal.Content.AddChild(UiKit.BodyLabel(
                        Loc.T("It leaves the Hangar. Players who added it keep their copy."),
                        14, AppTheme.TextPrimary));
                    modal.AddAction(Loc.T("CANCEL"), modal.Close);
                    modal.AddAction(Loc.T("UNPUBLISH"), () => { modal.Close(); Unpublish(latest, button); }, false, true);
                };
                // In a compact portrait layout the button sits under the text in the left column;
                // otherwise it goes at the end of the row.
                if (CompactLayout && AppTheme.IsPortrait)
                {
                    button.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
                    left.AddChild(button);
                }
                else
                {
                    row.AddChild(button);
                }
            }
            return panel;
        }

        /// <summary>
        /// Maps the known status strings to a colour and a translated label. Any other status is
        /// shown upper-cased in the secondary text colour instead of failing.
        /// </summary>
        private Control StatusPill(string status)
        {
            var color = status switch
            {
                "published" => AppTheme.Success,
                "pending" => AppTheme.Warning,
                "rejected" or "removed" => AppTheme.Danger,
                "hidden" => AppTheme.Caution,
                _ => AppTheme.TextSecondary,
            };
            var label = status switch
            {
                "published" => Loc.T("PUBLISHED"),
                "pending" => Loc.T("PENDING"),
                "rejected" => Loc.T("REJECTED"),
                "removed" => Loc.T("REMOVED"),
                "hidden" => Loc.T("HIDDEN"),
                _ => status.ToUpperInvariant(),
            };
            return Pill(label, color);
        }

        /// <summary>
        /// On success the button stays disabled and LoadMine is called to refresh the list. Only a
        /// failure re-enables the button.
        /// </summary>
        private async void Unpublish(CommunityOwnedRocket rocket, Button button)
        {
            button.Disabled = true;
            try
            {
                await _client.UnpublishAsync(rocket.Id, _cancel.Token);
                if (!IsInstanceValid(this)) return;
                _status.Text = Loc.T("Rocket unpublished.");
                LoadMine();
            }
            catch (Exception ex)
            {
                if (!IsInstanceValid(this)) return;
                _status.Text = Loc.F("Could not unpublish: {0}", Loc.T(ex.Message));
                button.Disabled = false;
            }
        }

        /// <summary>True when this Community rocket is still in the player's blueprint list.</summary>
        private bool IsAdded(CommunityRocket rocket)
        {
            // No mapping means the rocket was never added, or its tracking has already been
            // dropped.
            var name = _added.SavedNameFor(rocket.Id);
            if (name == null) return false;
            var store = new BlueprintStore();
            if (store.Exists(name))
            {
                var tracked = _added.ContentFingerprintFor(rocket.Id);
                // An older mapping without a fingerprint counts as added for as long as the saved
                // file exists.
                if (tracked == null) return true;
                var current = store.ContentFingerprint(name);
                // Counts as added when the fingerprints match, ignoring case, or when the store
                // returns no current fingerprint.
                if (current == null || string.Equals(tracked, current, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Reached when the file is gone or its fingerprint differs. As a side effect, calling
            // IsAdded can clear the rocket's tracking in _added.
            _added.Unmark(rocket.Id); // deleted or changed since it was added; stop tracking it
            return false;
        }

        /// <summary>
        /// Chooses between remove and add from IsAdded, which may clear stale tracking before the
        /// decision is made.
        /// </summary>
        private void ToggleAdd(CommunityRocket rocket, Button button, bool updateButton = true)
        {
            if (IsAdded(rocket)) RemoveRocket(rocket, button, updateButton);
            else AddRocket(rocket, button, updateButton);
        }

        /// <summary>
        /// A rocket with mods first goes to OpenDependencySheet; only a call with modsChecked set
        /// goes on to download. modsNote, when given, is appended to the final status message.
        /// </summary>
        private async void AddRocket(CommunityRocket rocket, Button button, bool updateButton = true, bool modsChecked = false, string? modsNote = null)
        {
            if (rocket.Mods.Count > 0 && !modsChecked)
            {
                OpenDependencySheet(rocket, button, updateButton);
                return;
            }
            if (rocket.Id.StartsWith("demo-"))
            {
                _status.Text = Loc.T("Screenshot demo: connect to the service to add this rocket.");
                return;
            }
            button.Disabled = true;
            // The button shows a placeholder while the download runs, but only when this button's
            // label is managed here.
            if (updateButton) button.Text = Loc.T("…");
            try
            {
                var blueprint = await _client.DownloadCraftAsync(rocket, _cancel.Token);
                var store = new BlueprintStore();
                var baseName = CommunityBlueprintName(rocket, blueprint.Blueprint.Name);
                var name = baseName;
                int n = 2;
                while (store.Exists(name)) name = $"{baseName} ({n++})";
                // When the name is unchanged the downloaded blueprint is reused as is. Otherwise
                // it is rebuilt with the new name and the same program data.
                var savedBlueprint = blueprint.Blueprint.Name == name ? blueprint
                    : new CraftBlueprint(blueprint.Blueprint.With(name: name), blueprint.Program,
                        blueprint.ProgramWarning, blueprint.ProgramArmed, null);
                // The player may have left the Community screen while the download ran.
                if (!IsInstanceValid(this)) return;
                // The fingerprint is read back from the saved file. Later, IsAdded and
                // RemoveRocket compare against it to tell whether the player has edited the
                // blueprint.
                store.Save(savedBlueprint);
                _added.Mark(rocket.Id, name, store.ContentFingerprint(name));
                // There are three outcomes. With no program warning, the plain message is shown.
                // With a warning and no program, the rocket was added without automation. With a
                // warning and a program, automation is paused.
                _status.Text = (savedBlueprint.ProgramWarning is null
                        ? Loc.F("Added \"{0}\" to your blueprints. Open it from the builder's LOAD list.", name)
                        : savedBlueprint.Program is null
                            ? Loc.F("Added \"{0}\" without automation. {1}", name, Loc.T(savedBlueprint.ProgramWarning))
                            : Loc.F("Added \"{0}\" with automation paused. Review it before launch.", name))
                    + (modsNote == null ? "" : " " + modsNote);
                button.Disabled = false;
                // When the label is not managed here, ShowQuickAddState sets the button from a
                // fresh IsAdded check.
                if (updateButton)
                {
                    button.Text = Loc.T("REMOVE");
                    UiKit.ApplyDialogButton(button, false, false, false, false);
                }
                else ShowQuickAddState(button, IsAdded(rocket));
            }
            catch (Exception ex)
            {
                // On failure the button is re-enabled and its label is put back to ADD.
                if (!IsInstanceValid(this)) return;
                _status.Text = Loc.F("Could not add rocket: {0}", Loc.T(ex.Message));
                button.Disabled = false;
                if (updateButton) button.Text = Loc.T("ADD");
            }
        }

        /// <summary>
        /// Uses the trimmed Community title. A blank or whitespace-only title falls back to the
        /// blueprint's own name.
        /// </summary>
        private static string CommunityBlueprintName(CommunityRocket rocket, string fallback)
        {
            var title = rocket.Title.Trim();
            return title.Length > 0 ? title : fallback;
        }

        /// <summary>
        /// Deletes the local blueprint only when its current fingerprint still matches the one
        /// recorded at import. If the delete throws, the method returns before Unmark, so tracking
        /// is kept. In every other case tracking is removed and the file, if edited, is left in
        /// place.
        /// </summary>
        private void RemoveRocket(CommunityRocket rocket, Button button, bool updateButton = true)
        {
            var savedName = _added.SavedNameFor(rocket.Id);
            var trackedFingerprint = _added.ContentFingerprintFor(rocket.Id);
            var store = new BlueprintStore();
            bool deleted = false;
            // Only the exact save that this Community import created is eligible for automatic cleanup. A legacy mapping
            // without a fingerprint, or a changed/renamed copy, remains user-owned.
            if (savedName != null && trackedFingerprint != null && store.Exists(savedName) &&
                string.Equals(trackedFingerprint, store.ContentFingerprint(savedName), StringComparison.OrdinalIgnoreCase))
            {
                try { store.Delete(savedName); deleted = true; }
                catch (Exception ex) { _status.Text = Loc.F("Could not remove rocket: {0}", Loc.T(ex.Message)); return; }
            }
            _added.Unmark(rocket.Id);
            // deleted is only true when savedName was non-null, which is what the null-forgiving
            // operator relies on.
            _status.Text = deleted ? Loc.F("Removed \"{0}\" from your blueprints.", savedName!)
                : Loc.T("Removed Community tracking. Your local blueprint was kept because it is legacy or has changed.");
            // Mirrors AddRocket: either the label and style are reset here, or the quick-add state
            // is refreshed.
            if (updateButton)
            {
                button.Text = Loc.T("ADD TO BLUEPRINTS");
                UiKit.ApplyDialogButton(button, true, false, false, false);
            }
            else ShowQuickAddState(button, IsAdded(rocket));
        }

        /// <summary>
        /// Adds the empty-state block to the list. An action button appears only when both its text
        /// and its callback are given.
        /// </summary>
        private void ShowNotice(string icon, string title, string hint,
            string? actionText = null, Action? action = null)
        {
            var center = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // The cast relies on UiKit.EmptyState returning a VBoxContainer.
            var content = (VBoxContainer)UiKit.EmptyState(icon, title, hint);
            if (actionText != null && action != null)
            {
                content.AddChild(UiKit.Spacer(6f));
                var button = UiKit.DialogButton(actionText, action);
                button.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
                content.AddChild(button);
            }
            center.AddChild(content);
            _list.AddChild(center);
        }

        /// <summary>
        /// Replaces the player's submissions, mods and profile with fixed sample data, switches to
        /// the Mine tab, then rebuilds the toolbar and the list. The sample rocket and mod ids
        /// repeat across versions, so ShowMine's grouping collapses each of them into one card.
        /// </summary>
        public void DevShowMineDemo()
        {
            _mineItems = new List<CommunityOwnedRocket>
            {
                new("demo-1", "v2", "Aurora Heavy", "pending", null, 1240, "2026-07-21T08:30:00Z", "published", 2, true, null, false),
                new("demo-1", "v1", "Aurora Heavy", "published", null, 1240, "2026-07-02T10:00:00Z", "published", 1, false, null, false),
                new("demo-2", "v1", "Selene Lander", "pending", null, 0, "2026-07-19T09:12:00Z", "pending"),
                new("demo-3", "v1", "Dustwalker Mk2", "rejected", "Title contains another creator's name. Please rename and resubmit.", 0, "2026-07-15T17:40:00Z", "pending"),
            };
            _mineMods = new List<CommunityOwnedMod>
            {
                new("demo-m1", "v3", "skylab.heavy-lift", "2.1.0", "Heavy Lift Parts", "pending", "published", null, 18400, "2026-10-30T08:00:00Z", 3, 42),
                new("demo-m1", "v2", "skylab.heavy-lift", "2.0.0", "Heavy Lift Parts", "published", "published", null, 18400, "2026-10-01T08:00:00Z", 2, 42),
                new("demo-m2", "v1", "skylab.tiny-probes", "0.1.0", "Tiny Probes", "rejected", "pending", "The preview shows another creator's logo. Use your own picture and resubmit.", 0, "2026-10-28T08:00:00Z", 1, 0),
            };
            _profile = new CommunityProfile("demo-creator", "astraljane", "2026-06-14T09:00:00Z", 3, 2);
            _tab = Tab.Mine;
            BuildToolbar();
            ShowMine();
        }

        public void DevOpenRocketWithMods()
        {
            // Fills the demo browse list if it is empty, then opens the first entry, which in the
            // demo list carries a mod dependency.
            if (_browseItems.Count == 0) ShowDemo();
            OpenDetails(_browseItems[0]);
        }

        /// <summary>
        /// Replaces the browse items with sample rockets whose ids start with "demo-". Adding and
        /// reporting therefore stop before any request is made. _nextCursor is cleared before the
        /// list is rebuilt.
        /// </summary>
        private void ShowDemo()
        {
            _browseItems.Clear();
            _browseItems.AddRange(new[]
            {
                new CommunityRocket("demo-heavy", "v1", "creator-1", "Peregrine IX", "astraljane",
                    new[] { "launch-vehicle" }, 86, 18, 72, 12400, "", "", "", "", true, true,
                    Dependencies: new[] { new CommunityDependency("skylab.heavy-lift", "demo-m1", "Heavy Lift Parts", "2.1.0", false) }),
                new CommunityRocket("demo-lander", "v1", "creator-2", "Long March Cargo", "tianwen",
                    new[] { "lander", "experimental" }, 34, 22, 31, 8200),
                new CommunityRocket("demo-rover", "v1", "creator-3", "Vostok Classic", "gagarin_fan",
                    new[] { "rover" }, 47, 38, 18, 6700),
                new CommunityRocket("demo-station", "v1", "creator-4", "Minmus Hopper", "greenfriend",
                    new[] { "station", "replica" }, 128, 64, 52, 5100),
                new CommunityRocket("demo-hopper", "v1", "creator-5", "Heavy Foundry Mk4", "boostedboy",
                    new[] { "lander" }, 29, 18, 24, 4800),
                new CommunityRocket("demo-sailor", "v1", "creator-6", "Ion Sailor", "solwind",
                    new[] { "experimental" }, 33, 14, 20, 3900),
            });
            _nextCursor = null;
            ShowBrowse();
        }
    }
}
