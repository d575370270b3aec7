/*
 * Builds the detail sheet for a community mod and handles the actions it offers: install or
 * update, use in a Sandbox, report, and block the creator. It also builds the cards for the
 * player's own uploads and runs their unpublish flow, supplies made-up demo mods, and builds the
 * header name widget. OpenModDetails sets up the sheet and picks its action buttons from ModState.
 * Full detail text loads asynchronously unless the mod id starts with "demo-", and every path that
 * would reach the network stops early for those ids. The async handlers share _client, _cancel and
 * the _status label, and recheck IsInstanceValid after each await because the sheet or scene may
 * be gone by then.
 */
using Godot;
using GarleZa.Community;
using GarleZa.Engine.Audio;
using GarleZa.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core;
using GarleZa.Mods;

namespace GarleZa.UI;

public partial class CommunityScene : Control
{
    private void OpenModDetails(CommunityMod mod)
    {
        // The null-conditional call lets the sheet open even when no UiAudio instance exists.
        UiAudio.Instance?.PlayClick();

        // 600 is the sheet width passed to UiModal.Open; the mod title becomes its heading.
        var sheet = UiModal.Open(this, mod.Title, 600.0f);
        sheet.CloseOnBackdropTap = true;

        var shot = ModPreviewPlate(mod, 48);
        // Width 0 leaves the horizontal size to ExpandFill, so only DetailPlateHeight fixes the
        // plate's height.
        shot.CustomMinimumSize = new Vector2(0, DetailPlateHeight);
        shot.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        sheet.Content.AddChild(shot);
        sheet.Content.AddChild(UiKit.SansLabel(Loc.F("by {0} · version {1}", mod.AuthorName, mod.Version), 14, AppTheme.TextSecondary));
        if (mod.Summary.Length > 0)
            sheet.Content.AddChild(UiKit.BodyLabel(mod.Summary, 14, AppTheme.TextPrimary));
        // A warning notice appears when the mod adds shaders, replaces the solar system, or uses
        // any galaxy setting other than "stock".
        if (mod.Contents.Shaders > 0 || mod.Contents.ReplacesSolarSystem || mod.Contents.Galaxy != "stock")
            sheet.Content.AddChild(UiKit.BodyLabel(ModNotice(mod.Contents), 11, AppTheme.Warning));

        // InstalledVersion is null when the package is not on this device, and the "On this
        // device" row reads "Not installed" in that case.
        var installed = InstalledVersion(mod.PackageId);
        var facts = new List<(string, string)>
        {
            (Loc.T("Contents"), ContentsLine(mod.Contents, 6)),
            (Loc.T("Size"), CommunityClient.SizeText(mod.ArchiveBytes)),
            (Loc.T("Downloads"), $"{mod.Downloads:N0}"),
            (Loc.T("On this device"), installed == null ? Loc.T("Not installed") : Loc.F("Version {0}", installed)),
            (Loc.T("Mod id"), mod.PackageId),
        };
        // Credit the mod's own author first when the mod names one.
        var credited = mod.CreditedAuthor;
        // Inserting at index 0 puts the credited author above every other fact row.
        if (credited != null) facts.Insert(0, (Loc.T("Mod author"), credited));
        sheet.Content.AddChild(UiKit.FactsGrid([.. facts]));

        if (mod.RocketCount > 0)
        {
            var show = UiKit.OutlinedButton(
                Loc.P(mod.RocketCount, "SHOW {0} ROCKET BUILT WITH IT", "SHOW {0} ROCKETS BUILT WITH IT"),
                () =>
                {
                    // The sheet closes before the rockets list opens, so the two never stack.
                    sheet.Close();
                    ShowRocketsUsing(mod);
                },
                LucideIcons.Rocket);
            show.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            sheet.Content.AddChild(show);
        }

        if (mod.Tags.Count > 0)
        {
            var tags = new HFlowContainer();
            // Theme constants are integers, so the scaled spacing from AppTheme.S is rounded
            // first.
            tags.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(6)));
            tags.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(6)));
            foreach (var tag in mod.Tags)
                tags.AddChild(Pill(ModCategoryName(tag), AppTheme.TextSecondary));
            sheet.Content.AddChild(tags);
        }

        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        sheet.Content.AddChild(body);
        // Demo mods skip the network fetch and render their own embedded description right away.
        if (!mod.Id.StartsWith("demo-"))
            FillModDetails(mod, body);
        else
            FillModText(body, mod);

        // In compact portrait the report button is a loose outlined button with no callback.
        // Otherwise it comes from sheet.AddAction with an empty callback, and in both cases the
        // real handler is attached just below.
        var report = CompactLayout && AppTheme.IsPortrait
            ? UiKit.OutlinedButton(Loc.T("REPORT"), null, LucideIcons.Flag)
            : sheet.AddAction(Loc.T("REPORT"), () => { });
        report.TooltipText = Loc.T("Report this mod");
        report.Pressed += () => OpenModReportMenu(mod, report);
        // A button with no parent yet is the compact case. It goes at the end of the content after
        // a 12-unit spacer instead of in the action row.
        if (report.GetParent() == null)
        {
            report.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            sheet.Content.AddChild(UiKit.Spacer(12));
            sheet.Content.AddChild(report);
        }

        var state = ModState(mod);
        // A mod that is ready gets only the primary USE IN SANDBOX action. Returning here means no
        // install button is added.
        if (state == ModInstallState.Ready)
        {
            var play = sheet.AddAction(Loc.T("USE IN SANDBOX"), () =>
            {
                // The package id is handed to the mods screen before the scene change, so that
                // screen can start with this mod chosen.
                ModsScreenHandoff.UseInSandbox(mod.PackageId);
                GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
            }, primary: true);
            play.TooltipText = Loc.T("Choose a Sandbox to play with this mod");
            return;
        }

        // In the update state, the installed copy stays playable through a secondary action, and
        // the primary update button is added below.
        if (state == ModInstallState.Update)
        {
            var play = sheet.AddAction(Loc.T("USE IN SANDBOX"), () =>
            {
                ModsScreenHandoff.UseInSandbox(mod.PackageId);
                GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
            });
            // The null-forgiving operator assumes that the update state only arises when an
            // installed version exists.
            play.TooltipText = Loc.F("Play with the installed version {0}", installed!);
        }

        // The variable is declared before it is assigned so the lambda can capture it and pass its
        // own button to InstallMod.
        Button? install = null;
        install = sheet.AddAction(state == ModInstallState.Update ? Loc.F("UPDATE TO {0}", mod.Version) : Loc.T("INSTALL"),
            () => InstallMod(mod, install!, sheet), primary: true);
    }

    private static string ModNotice(CommunityModContents contents)
    {
        // Sentences are collected in a fixed order (solar system, galaxy, shaders) and joined with
        // single spaces.
        var notes = new List<string>();
        if (contents.ReplacesSolarSystem)
            notes.Add(Loc.T("It replaces the solar system in the Sandboxes that select it."));
        // Only "procedural" and "empty" have galaxy sentences; any other value adds no galaxy
        // note.
        if (contents.Galaxy == "procedural")
            notes.Add(Loc.T("It replaces the galaxy with a generated universe."));
        else if (contents.Galaxy == "empty")
            notes.Add(Loc.T("It removes the other stars."));
        if (contents.Shaders > 0)
            notes.Add(Loc.T("It changes how the game draws some things (custom shaders), which can affect performance."));
        return string.Join(" ", notes);
    }

    private static string ModCategoryName(string code)
    {
        // Returns the localized label of the first category whose code matches.
        foreach (var (label, categoryCode) in CommunityClient.ModCategories)
            if (categoryCode == code)
                return Loc.T(label);
        // An unknown code is shown as-is rather than dropped.
        return code;
    }

    /// <summary>
    /// This is async void, so exceptions must be caught here. The catch covers both network
    /// failures and cancellation through _cancel.
    /// </summary>
    private async void FillModDetails(CommunityMod mod, VBoxContainer target)
    {
        var loading = UiKit.SansLabel(Loc.T("Loading details…"), 11, AppTheme.TextSecondary);
        target.AddChild(loading);
        try
        {
            var detailed = await _client.ModDetailAsync(mod.Id, _cancel.Token);
            // If the sheet was closed while the request ran, target has been freed and nothing is
            // touched.
            if (!IsInstanceValid(target)) return;
            loading.QueueFree();
            FillModText(target, detailed);
        }
        catch (Exception ex)
        {
            if (!IsInstanceValid(target)) return;
            // The loading label is reused for the error message, so the body never stays empty.
            loading.Text = Loc.F("Details unavailable: {0}", Loc.T(ex.Message));
        }
    }

    private static void FillModText(VBoxContainer target, CommunityMod mod)
    {
        // The full description often begins with the summary; that part is dropped
        // rather than printed twice.
        var description = mod.Description?.Trim();
        // Ordinal comparison strips the summary only when it is an exact prefix. For example, a
        // demo description of summary + "\n\nWorks in any Sandbox…" is reduced to "Works in any
        // Sandbox…".
        if (description != null && mod.Summary.Length > 0 && description.StartsWith(mod.Summary, StringComparison.Ordinal))
            description = description[mod.Summary.Length..].Trim();
        if (!string.IsNullOrWhiteSpace(description))
            target.AddChild(UiKit.BodyLabel(description, 14, AppTheme.TextPrimary));
        if (!string.IsNullOrWhiteSpace(mod.Notes))
        {
            target.AddChild(UiKit.SectionLabel(Loc.F("WHAT'S NEW IN {0}", mod.Version)));
            target.AddChild(UiKit.BodyLabel(mod.Notes, 14, AppTheme.TextPrimary));
        }
        // Entry 0 is skipped, so a single-entry history shows nothing.
        if (mod.History is { Count: > 1 })
        {
            var previous = new List<string>();
            // Lists at most five earlier versions, indices 1 through 5. The demo history of two
            // entries gives "Earlier versions: 1.0.0".
            for (int i = 1; i < mod.History.Count && i < 6; i++) previous.Add(mod.History[i].Item1);
            target.AddChild(UiKit.BodyLabel(Loc.F("Earlier versions: {0}", string.Join(", ", previous)), 11, AppTheme.TextSecondary));
        }
    }

    private async void InstallMod(CommunityMod mod, Button button, UiModal? sheet)
    {
        if (mod.Id.StartsWith("demo-"))
        {
            _status.Text = Loc.T("Screenshot demo: connect to the service to install this mod.");
            return;
        }
        // The button stays disabled while the download runs, so it cannot be pressed twice.
        button.Disabled = true;
        _status.Text = Loc.F("Installing {0} ({1})…", mod.Title, CommunityClient.SizeText(mod.ArchiveBytes));
        try
        {
            var result = await CommunityModInstaller.DownloadAndInstallAsync(_client, mod.Id, mod.PackageId, _library, _cancel.Token);
            // The installed versions are refreshed before the sheet reopens, so the reopened sheet
            // computes its new state from fresh data.
            await RefreshInstalledAsync();
            if (!IsInstanceValid(this)) return;
            // A non-null result.Kept is used directly as the status text. Otherwise the message
            // depends on whether install started from a sheet, and the sheet-less message also
            // tells the player how to play the mod.
            _status.Text = result.Kept ?? (sheet != null
                ? Loc.F("Installed {0} {1}.", result.Name, result.Version)
                : Loc.F("Installed {0} {1}. Open it and choose USE IN SANDBOX to play with it.", result.Name, result.Version));
            if (sheet != null && IsInstanceValid(sheet))
            {
                // The actions were chosen when the sheet opened, so it is closed and reopened to
                // show USE IN SANDBOX. It is not reopened when Kept is set.
                sheet.Close();
                if (result.Kept == null) OpenModDetails(mod);
            }
            if (IsInstanceValid(button)) button.Disabled = false;
            ShowModKeysState();
        }
        catch (Exception ex)
        {
            if (!IsInstanceValid(this)) return;
            _status.Text = Loc.F("Could not install {0}: {1}", mod.Title, Loc.T(ex.Message));
            if (IsInstanceValid(button)) button.Disabled = false;
        }
    }

    private void OpenModReportMenu(CommunityMod mod, Button button)
    {
        var reasons = ReportReasons;
        var menu = OverlayChrome.ActionMenu(Loc.T("Report mod"));
        // Each reason's menu id is its index in ReportReasons, and the handler uses that id to
        // index back into the array.
        for (int i = 0; i < reasons.Length; i++)
            menu.AddItem(Loc.T(reasons[i].Item1), i);
        if (mod.CreatorId != null)
        {
            menu.AddSeparator();
            // Id 100 is reserved for blocking, so the reason list must stay shorter than 100
            // entries to avoid a clash.
            menu.AddItem(Loc.T("Block this creator"), 100);
        }
        menu.IdPressed += id =>
        {
            if (id == 100)
            {
                try
                {
                    _blocked.Block(mod.CreatorId!);
                    _status.Text = Loc.F("Blocked {0}. Their uploads are now hidden.", mod.AuthorName);
                    // The Mods tab is rebuilt only when it is showing, so the blocked creator's
                    // uploads disappear at once.
                    if (_tab == Tab.Mods) ShowMods();
                }
                catch (Exception ex)
                {
                    _status.Text = Loc.F("Could not update blocked creators: {0}", Loc.T(ex.Message));
                }
                return;
            }
            SubmitModReport(mod, button, reasons[(int)id].Item2);
        };
        // The menu is freed whenever it hides, whether an item was chosen or not.
        menu.PopupHide += menu.QueueFree;
        // The menu opens at the report button's bottom-left corner.
        OverlayChrome.PopupAt(this, menu, button.GlobalPosition + new Vector2(0, button.Size.Y));
    }

    private async void SubmitModReport(CommunityMod mod, Button button, string reason)
    {
        if (mod.Id.StartsWith("demo-"))
        {
            _status.Text = Loc.T("Screenshot demo: reporting is disabled.");
            return;
        }
        // On success the button stays disabled, so a sheet can send only one report. It is
        // re-enabled only after a failure.
        button.Disabled = true;
        try
        {
            await _client.ReportModAsync(mod.Id, reason, _cancel.Token);
            if (!IsInstanceValid(this)) return;
            _status.Text = Loc.T("Report received. Thank you.");
        }
        catch (Exception ex)
        {
            if (!IsInstanceValid(this)) return;
            _status.Text = Loc.F("Could not report mod: {0}", Loc.T(ex.Message));
            if (IsInstanceValid(button)) button.Disabled = false;
        }
    }

    /// <summary>
    /// Groups _mineMods entries by Id, keeping both the first-seen order of groups and the list
    /// order within each group. For example, ids A, B, A give [[A1, A2], [B1]]. A null list yields
    /// an empty result.
    /// </summary>
    private List<List<CommunityOwnedMod>> OwnedModGroups()
    {
        var groups = new List<List<CommunityOwnedMod>>();
        if (_mineMods == null) return groups;
        var byId = new Dictionary<string, List<CommunityOwnedMod>>(StringComparer.Ordinal);
        foreach (var version in _mineMods)
        {
            if (!byId.TryGetValue(version.Id, out var group))
            {
                group = [];
                byId[version.Id] = group;
                groups.Add(group);
            }
            group.Add(version);
        }
        return groups;
    }

    private Control OwnedModCard(CommunityOwnedMod latest)
    {
        var card = new PanelContainer();
        card.AddUiStyleboxOverride("panel", UiKit.RoundBox(AppTheme.Surface, AppTheme.WithA(AppTheme.Accent, 0.2f), 1));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(10)));
        card.AddChild(row);

        var meta = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        meta.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        meta.AddChild(CardTitle(latest.Title, false));
        var stats = new HFlowContainer();
        stats.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(10)));
        stats.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4)));
        // The status pill is hidden when the mod itself is pending and this version was rejected.
        // The rejected pill below covers that case alone.
        if (!(latest.ModStatus == "pending" && latest.Status == "rejected"))
            stats.AddChild(StatusPill(latest.ModStatus));
        // A pending version above number 1 is an update in review. A pending first version gets no
        // extra pill here.
        if (latest.Status == "pending" && latest.VersionNumber > 1)
            stats.AddChild(Pill(Loc.T("UPDATE IN REVIEW"), AppTheme.Warning));
        if (latest.Status == "rejected")
            stats.AddChild(Pill(latest.VersionNumber > 1 ? Loc.T("UPDATE REJECTED") : Loc.T("REJECTED"), AppTheme.Danger));
        var version = UiKit.MonoLabel("v" + latest.Version, 11, AppTheme.TextSecondary);
        version.VerticalAlignment = VerticalAlignment.Center;
        stats.AddChild(version);
        stats.AddChild(MetaStat(LucideIcons.Download, $"{latest.Downloads:N0}"));
        if (latest.RocketCount > 0)
            stats.AddChild(MetaStat(LucideIcons.Rocket, Loc.P(latest.RocketCount, "{0} rocket", "{0} rockets")));
        meta.AddChild(stats);
        meta.AddChild(Trimmed(UiKit.SansLabel(latest.PackageId, 11, AppTheme.TextDim)));
        if (!string.IsNullOrWhiteSpace(latest.ReviewReason))
            meta.AddChild(UiKit.BodyLabel(Loc.F("Review note: {0}", latest.ReviewReason), 11, AppTheme.Warning));
        row.AddChild(meta);

        // Only published mods can be unpublished.
        if (latest.ModStatus == "published")
        {
            var unpublish = UiKit.OutlinedButton(Loc.T("UNPUBLISH"));
            unpublish.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            unpublish.Pressed += () => ConfirmUnpublishMod(latest, unpublish);
            // In compact portrait the button goes under the text column; otherwise it sits at the
            // end of the row.
            if (CompactLayout && AppTheme.IsPortrait)
            {
                unpublish.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
                meta.AddChild(unpublish);
            }
            else
            {
                row.AddChild(unpublish);
            }
        }
        return card;
    }

    private void ConfirmUnpublishMod(CommunityOwnedMod mod, Button button)
    {
        // When rockets depend on the mod, the warning states their count and says they leave the
        // Hangar too.
        var detail = mod.RocketCount > 0
            ? Loc.P(mod.RocketCount,
                "{0} published rocket uses this mod. It leaves the Hangar too until you publish the mod again.",
                "{0} published rockets use this mod. They leave the Hangar too until you publish the mod again.")
            : Loc.T("It leaves the Hangar. Players who installed it keep their copy.");
        var modal = UiModal.Open(this, Loc.T("UNPUBLISH MOD?"), 440.0f);
        modal.Content.AddChild(UiKit.BodyLabel(detail, 14, AppTheme.TextPrimary));
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        // The confirm modal closes before the request starts.
        modal.AddAction(Loc.T("UNPUBLISH"), () => { modal.Close(); UnpublishMod(mod, button); }, false, true);
    }

    private async void UnpublishMod(CommunityOwnedMod mod, Button button)
    {
        // The button stays disabled after success, and LoadMine reloads the player's uploads. It
        // is re-enabled only on failure.
        button.Disabled = true;
        try
        {
            await _client.UnpublishModAsync(mod.Id, _cancel.Token);
            if (!IsInstanceValid(this)) return;
            _status.Text = Loc.T("Mod unpublished.");
            LoadMine();
        }
        catch (Exception ex)
        {
            if (!IsInstanceValid(this)) return;
            _status.Text = Loc.F("Could not unpublish: {0}", Loc.T(ex.Message));
            button.Disabled = false;
        }
    }

    // ------------------------------------------------------------------ demo fixtures
    // Made-up mods for screenshots; nothing here touches the network.

    /// <summary>Fill the Mods tab with made-up mods and show it, without touching the network.</summary>
    public void DevShowModsDemo()
    {
        // Replaces the list in place, and the installed map below stands in for device state.
        _modItems.Clear();
        _modItems.AddRange(DemoMods());
        // The heavy-lift entry matches its listed version 2.1.0, while the TRAPPIST entry is 1.0.0
        // against a listed 1.2.0.
        _installedVersions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["skylab.heavy-lift"] = "2.1.0",
            ["orbit.trappist"] = "1.0.0",
        };
        // Clears the paging cursor, so the list is treated as holding no further pages.
        _modNextCursor = null;
        _tab = Tab.Mods;
        BuildToolbar();
        ShowMods();
    }

    /// <summary>Open the detail sheet of the second demo mod.</summary>
    public void DevOpenModDetails()
    {
        // Index 1 needs at least two items, so the demo list is loaded first when the list is
        // empty.
        if (_modItems.Count == 0) DevShowModsDemo();
        // The second demo mod replaces the solar system, so its sheet shows the warning notice,
        // the rockets button and two tags.
        OpenModDetails(_modItems[1]);
    }

    private static List<CommunityMod> DemoMods()
    {
        return
        [
            Demo("demo-m1", "skylab.heavy-lift", "2.1.0", "Heavy Lift Parts", "skylab",
                "Big engines, wide tanks and fairings for heavy launchers.",
                new CommunityModContents(24, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0, false, "stock"), 18400, 42, true),
            Demo("demo-m2", "orbit.trappist", "1.2.0", "TRAPPIST-1 System", "exoplanetfan",
                "Seven rocky worlds around a red dwarf, at real scale.",
                new CommunityModContents(0, 8, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0, true, "stock"), 9100, 7, false,
                "systems", "planets"),
            Demo("demo-m3", "glow.plumes", "1.0.3", "Vivid Plumes", "luma",
                "Brighter engine plumes and re-entry glow.",
                new CommunityModContents(0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 2, 0, false, "stock"), 5200, 0, false,
                "visuals"),
            Demo("demo-m4", "hud.flightplan", "0.4.0", "Flight Plan Windows", "navigator",
                "Extra instrument windows for planning burns.",
                new CommunityModContents(0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, false, "stock"), 2100, 1, false,
                "hud"),
        ];
    }

    /// <summary>
    /// A mod with no tags falls back to "parts". Every demo gets a 3,400,000-byte archive, one
    /// release note and a two-entry history. Its description starts with the summary, so
    /// FillModText strips that prefix.
    /// </summary>
    private static CommunityMod Demo(string id, string package, string version, string title, string author,
        string summary, CommunityModContents contents, int downloads, int rockets, bool featured, params string[] tags)
        => new(id, "v1", "creator-" + author, package, version, title, author, summary, tags.Length > 0 ? tags : new[] { "parts" },
            contents, 3_400_000, downloads, featured, "", "", "", "", rockets,
            summary + "\n\nWorks in any Sandbox: choose Select mods when you create or open one.",
            "Fixed a tank that was too light.",
            new (string, string?)[] { (version, null), ("1.0.0", null) },
            null);

    /// <summary>Whether the header shows the player's name beside its rename key.</summary>
    private static bool HeaderShowsName => !CompactLayout;

    private void BuildHeaderName()
    {
        _headerName = new HBoxContainer { Name = "ProfileName", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _headerNameLabel = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        _headerNameLabel.VerticalAlignment = VerticalAlignment.Center;
        _headerNameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _headerNameLabel.ClipText = true;
        _headerNameLabel.MouseFilter = MouseFilterEnum.Stop;
        // The dialog opens on left-button release, not press.
        _headerNameLabel.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
                OpenNameDialog();
        };
        _headerName.AddChild(_headerNameLabel);

        _headerNameKey = new Button { Name = "ChangeName", TooltipText = Loc.T("Change your name") };
        // The key button goes through RunBottomAction, while a click on the label calls
        // OpenNameDialog directly.
        _headerNameKey.Pressed += () => RunBottomAction(OpenNameDialog);
        _headerName.AddChild(_headerNameKey);

        _page.HeaderActions.AddChild(_headerName);
        // Layout is applied after both children exist, because ApplyHeaderNameLayout returns early
        // until then.
        ApplyHeaderNameLayout();
        RefreshHeaderName();
    }

    private void ApplyHeaderNameLayout()
    {
        // Returns early until BuildHeaderName has created all three controls, so calling this
        // beforehand is harmless.
        if (_headerName == null || _headerNameKey == null || _headerNameLabel == null) return;
        _headerName.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        LucideIcons.ApplyTo(_headerNameKey, LucideIcons.User);
        EditorTopBarChrome.StyleIconButton(_headerNameKey, AppTheme.TextPrimary, 18, 40f, true);
        _headerNameLabel.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(12));
        _headerNameLabel.CustomMinimumSize = new Vector2(0.0f, 0.0f);
        // The label is hidden in compact layout, leaving only the icon key.
        _headerNameLabel.Visible = HeaderShowsName;
        RefreshHeaderName();
    }
}
