/*
 * Lists the mods a community rocket needs, lets the player install them before adding the rocket,
 * and loads and filters the mod list for this partial scene class. Install state is a snapshot in
 * _installedVersions: RefreshInstalledAsync rebuilds it, and InstalledVersion feeds it to
 * CommunityModInstaller.Plan, so every label and decision reflects the last scan. A rocket flows
 * from OpenDependencySheet (plan, dialog) to InstallDependenciesThenAdd (re-plan, download each,
 * refresh) to AddRocket. Generation counters (_cardBatchGen, _loadGen) let stale async work notice
 * it was superseded and stop, and installs use a token linked to the scene-wide _cancel source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Godot;
using GarleZa.Community;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// Browser for the Community Hangar. Rockets can be added to the local library, and the mods
/// they need can be installed to the mod library.
/// </summary>
public partial class CommunityScene : Control
{
    /// <summary>
    /// Returns the same label so it can be wrapped inline; the ellipsis trim keeps a long title
    /// from widening its row.
    /// </summary>
    private static Label Trimmed(Label label)
    {
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        return label;
    }

    private void ClearList()
    {
        // Bumping the generation makes any AddCardsProgressively loop still waiting on a frame
        // stop instead of adding cards to the cleared list.
        _cardBatchGen++;
        foreach (Node child in _list.GetChildren())
        {
            // RemoveChild takes the card out of layout immediately, while QueueFree only frees it
            // at the end of the frame.
            _list.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Adds cards one per frame (after six) so opening the tab, switching tabs or changing a filter
    /// keeps the page responsive instead of building every card in one frame.
    /// </summary>
    private async void AddCardsProgressively<T>(Container parent, List<T> rockets, Func<T, Control> make, Action? after)
    {
        // The generation is captured once and compared after every frame wait.
        int gen = _cardBatchGen;
        for (int i = 0; i < rockets.Count; i++)
        {
            // Since any number modulo 1 is zero, every index from 6 on waits one frame before its
            // card is added: with 10 rockets, cards 0–5 appear at once and cards 6–9 take four
            // more frames.
            if (i >= 6 && (i - 6) % 1 == 0)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // Stops if ClearList ran meanwhile or the container was freed; in that case the
                // after callback is not invoked.
                if (gen != _cardBatchGen || !GodotObject.IsInstanceValid(parent))
                {
                    return;
                }
            }
            parent.AddChild(make(rockets[i]));
        }
        // Runs only once every card has been added.
        after?.Invoke();
    }

    /// <summary>
    /// The planning flag switches to future-tense wording for the requirements dialog; an Update
    /// step then shows the installed and required versions, and any state not listed falls through
    /// to the uninstalled text.
    /// </summary>
    private static string StateLabel(ModInstallStep step, bool planning) => step.State switch
    {
        ModInstallState.Ready => Loc.T("INSTALLED"),
        ModInstallState.Bundled => Loc.T("COMES WITH THE GAME"),
        ModInstallState.Update => planning
            ? Loc.F("UPDATE {0} TO {1}", step.InstalledVersion!, step.Dependency.Version)
            : Loc.T("UPDATE AVAILABLE"),
        ModInstallState.Missing => planning ? Loc.T("WILL BE INSTALLED") : Loc.T("NOT INSTALLED"),
        _ => Loc.T("UNINSTALLED"),
    };

    /// <summary>
    /// Update and any unlisted state share the neutral secondary colour.
    /// </summary>
    private static UiColor StateColor(ModInstallStep step) => step.State switch
    {
        ModInstallState.Ready or ModInstallState.Bundled => AppTheme.Success,
        ModInstallState.Missing => AppTheme.Danger,
        _ => AppTheme.TextSecondary,
    };

    /// <summary>
    /// One dependency requirement: a state pill, optionally with a button opening the mod's details.
    /// On compact portrait the pill sits on a second line under the title.
    /// </summary>
    private Control DependencyRow(ModInstallStep step, Action? open, bool planning = false)
    {
        var dependency = step.Dependency;
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        var icon = UiKit.IconLabel(LucideIcons.Puzzle, 14, AppTheme.TextSecondary);
        icon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(icon);

        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        text.AddChild(Trimmed(UiKit.SansLabel(Loc.T(dependency.Title), 14, AppTheme.TextPrimary)));
        // An empty version string means the dependency accepts any version.
        string version = dependency.Version.Length > 0 ? Loc.F("Version {0}", dependency.Version) : Loc.T("Any version");
        text.AddChild(Trimmed(UiKit.SansLabel(version, 11, AppTheme.TextSecondary)));
        row.AddChild(text);

        // On compact portrait the pill joins the text column under the version line, and
        // ShrinkBegin stops it stretching across that column.
        if (CompactLayout && AppTheme.IsPortrait)
        {
            var pill = Pill(StateLabel(step, planning), StateColor(step));
            pill.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            text.AddChild(pill);
        }
        else
        {
            row.AddChild(Pill(StateLabel(step, planning), StateColor(step)));
        }
        // The info button appears only when the caller passes an action; the planning dialog
        // passes null.
        if (open != null)
        {
            var details = UiKit.IconButton(LucideIcons.Info, open);
            details.TooltipText = Loc.T("About this mod");
            row.AddChild(details);
        }
        return row;
    }

    /// <summary>Plan the dependencies of a rocket against what is installed now.</summary>
    private IReadOnlyList<ModInstallStep> PlanFor(CommunityRocket rocket) =>
        CommunityModInstaller.Plan(rocket.Mods, InstalledVersion);

    /// <summary>The dialog's dependency block: fills in once the installed mods are known.</summary>
    private void AddRocketModsSection(UiModal sheet, CommunityRocket rocket)
    {
        sheet.Content.AddChild(UiKit.SectionLabel(Loc.T("NEEDS MODS")));
        var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        sheet.Content.AddChild(rows);
        // The section header and an empty row container appear immediately; rows arrive when the
        // asynchronous fill finishes.
        FillDependencyRows(rows, rocket, sheet);
    }

    /// <summary>Loads the current install state and fills the rows.</summary>
    private async void FillDependencyRows(VBoxContainer rows, CommunityRocket rocket, UiModal? sheet)
    {
        // Demo rockets skip the library scan and use whatever _installedVersions already holds,
        // such as the map seeded by DevOpenDependencySheet.
        if (!rocket.Id.StartsWith("demo-"))
        {
            try { await RefreshInstalledAsync(); }
            catch (Exception) { /* no library yet: everything is uninstalled */ }
        }
        // The dialog may have been closed while the scan was running.
        if (!GodotObject.IsInstanceValid(rows))
        {
            return;
        }
        // Clears any rows from an earlier fill; the nodes are freed at the end of the frame.
        foreach (Node child in rows.GetChildren())
        {
            child.QueueFree();
        }
        foreach (var step in PlanFor(rocket))
        {
            // A dependency with a null ModId, or a call without a sheet, gets no details button.
            string? modId = step.Dependency.ModId;
            Action? openMod = modId != null && sheet != null
                ? () => OpenDependencyMod(modId, sheet)
                : null;
            rows.AddChild(DependencyRow(step, openMod));
        }
    }

    /// <summary>Close this rocket's dialog and open the mod's details.</summary>
    private async void OpenDependencyMod(string modId, UiModal sheet)
    {
        // Reuses an entry from the loaded mod list when there is one, and only otherwise asks the
        // service for the details.
        var mod = _modItems.Find(mod => mod.Id == modId);
        try
        {
            mod ??= await _client.ModDetailAsync(modId, _cancel.Token);
            // The scene may have been freed while the details were fetched.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            // The player may already have closed the rocket dialog.
            if (GodotObject.IsInstanceValid(sheet))
            {
                sheet.Close();
            }
            OpenModDetails(mod);
        }
        catch (Exception error)
        {
            if (GodotObject.IsInstanceValid(this))
            {
                _status.Text = Loc.F("Could not open the mod: {0}", Loc.T(error.Message));
            }
        }
    }

    /// <summary>The requirements dialog for a rocket that uses mods: install them first, or add the rocket only.</summary>
    private async void OpenDependencySheet(CommunityRocket rocket, Button source, bool updateButton)
    {
        // The click plays before the scan so feedback is immediate.
        UiAudio.Instance?.PlayClick();
        if (!rocket.Id.StartsWith("demo-"))
        {
            try
            {
                await RefreshInstalledAsync();
            }
            catch (Exception)
            {
                // Ignore an unreadable library: the plan then treats everything as missing.
            }
            // The scene may have been freed during the scan.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
        }
        // The two checks are independent, so one step can land in both lists; noSource only
        // controls the built-in-mod warning below.
        var plan = PlanFor(rocket);
        var toInstall = new List<ModInstallStep>();
        var noSource = new List<ModInstallStep>();
        foreach (var step in plan)
        {
            if (step.NeedsDownload)
            {
                toInstall.Add(step);
            }
            if (step.State == ModInstallState.Missing)
            {
                noSource.Add(step);
            }
        }

        var sheet = UiModal.Open(this, Loc.T("THIS ROCKET USES MODS"), 520);
        sheet.CloseOnBackdropTap = true;
        // Loc.P picks the form by count: 1 gives the singular sentence, 3 gives "3 mods will be
        // installed…".
        string summary = toInstall.Count == 0
            ? Loc.T("Everything it needs is on this device.")
            : Loc.P(toInstall.Count,
                "{0} mod will be installed to your mod library first.",
                "{0} mods will be installed to your mod library first.");
        sheet.Content.AddChild(UiKit.BodyLabel(summary, 14, AppTheme.TextPrimary));
        var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        // Rows are built in planning mode, so they use future-tense labels and have no info
        // buttons.
        foreach (var step in plan)
        {
            rows.AddChild(DependencyRow(step, null, planning: true));
        }
        sheet.Content.AddChild(rows);
        if (noSource.Count > 0)
        {
            sheet.Content.AddChild(UiKit.BodyLabel(
                Loc.T("A mod that comes with the game was uninstalled from this device. Restore the game's built-in mods from MODS to fly this rocket with all its parts."),
                11, AppTheme.Warning));
        }
        sheet.Content.AddChild(UiKit.BodyLabel(
            Loc.T("To fly it, open a Sandbox and choose Select mods. A world without these mods opens the rocket with their parts left out."),
            11, AppTheme.TextSecondary));

        var progress = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        progress.Visible = false;
        sheet.Content.AddChild(progress);

        // Names cover every dependency in the plan, not just those to install, and feed both notes
        // passed to AddRocket.
        var names = new List<string>();
        foreach (var step in plan)
        {
            names.Add(step.Dependency.Title);
        }
        string note = Loc.F("It uses {0}: open a Sandbox and choose Select mods to fly it.", string.Join(", ", names));

        // go is declared before it is assigned so the action lambda can pass its own button; the
        // lambda only runs on click, after the assignment.
        Button go = null!;
        bool compact = CommunityScene.CompactLayout && AppTheme.IsPortrait;
        // Compact portrait omits the Cancel action, leaving the backdrop tap to close the dialog.
        if (!compact)
        {
            sheet.AddAction(Loc.T("CANCEL"), sheet.Close);
        }
        Button? rocketOnly = null;
        // The rocket-only choice appears only when something needs downloading.
        if (toInstall.Count > 0)
        {
            rocketOnly = sheet.AddAction(Loc.T("ROCKET ONLY"), () =>
            {
                sheet.Close();
                AddRocket(rocket, source, updateButton, modsChecked: true, modsNote:
                    Loc.F("Its mods were not installed, so some parts are left out until you install {0}.", string.Join(", ", names)));
            });
            rocketOnly.TooltipText = Loc.T("Add the rocket without installing its mods");
        }
        // Only mods present in _modItems add to the size: with two mods to install and one listed
        // at 3 MB, the tooltip says 3 MB; with none listed, no tooltip is set.
        long bytes = 0;
        foreach (var step in toInstall)
        {
            var mod = _modItems.Find(mod => mod.Id == step.Dependency.ModId);
            if (mod != null)
            {
                bytes += mod.ArchiveBytes;
            }
        }
        // Label by count: 0 gives the plain add text, 1 the singular install text, 3 "INSTALL 3
        // MODS AND ADD".
        string goLabel = toInstall.Count == 0
            ? Loc.T("ADD TO BLUEPRINTS")
            : toInstall.Count == 1 ? Loc.T("INSTALL MOD AND ADD") : Loc.F("INSTALL {0} MODS AND ADD", toInstall.Count);
        // After a failed download the same button turns into RETRY and calls this method again
        // with the same steps.
        go = sheet.AddAction(goLabel, () => InstallDependenciesThenAdd(rocket, toInstall, sheet, go, rocketOnly, progress, source, updateButton, note), primary: true);
        if (bytes > 0)
        {
            go.TooltipText = Loc.F("Download {0}", CommunityClient.SizeText(bytes));
        }
    }

    /// <summary>
    /// Downloads and installs every dependency that is still needed (checked again now), then adds
    /// the rocket. A failed download offers Retry / Rocket only.
    /// </summary>
    private async void InstallDependenciesThenAdd(CommunityRocket rocket, List<ModInstallStep> steps, UiModal sheet, Button go, Button? rocketOnly, Label progress, Button source, bool updateButton, string note)
    {
        // Demo rockets never download; the progress label explains this and the dialog stays open.
        if (rocket.Id.StartsWith("demo-"))
        {
            progress.Visible = true;
            progress.Text = Loc.T("Screenshot demo: connect to the service to install these mods.");
            return;
        }
        // The linked source cancels when the scene-wide token cancels or when CloseSheet runs, and
        // is disposed when the method returns.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);

        // Closing the dialog cancels the installs; the check avoids cancelling twice.
        void CloseSheet()
        {
            if (!stop.IsCancellationRequested)
            {
                stop.Cancel();
            }
        }

        bool Stopped() => stop.IsCancellationRequested;

        // The handler is attached before the first await so a close mid-download cancels it, and
        // it is detached in the finally block.
        sheet.Closed += CloseSheet;
        go.Disabled = true;
        if (rocketOnly != null)
        {
            rocketOnly.Disabled = true;
        }
        // A backdrop tap is disabled while installing and is re-enabled on failure.
        sheet.CloseOnBackdropTap = false;
        progress.Visible = true;
        int installed = 0;
        List<string> kept = [];
        
        // Each step is planned again against the current snapshot, so anything installed since the
        // dialog opened is skipped: a retry after 1 of 3 succeeded only downloads the other 2.
        var remaining = new List<ModInstallStep>();
        foreach (var step in steps)
        {
            if (CommunityModInstaller.Plan((IReadOnlyList<CommunityDependency>)[step.Dependency], InstalledVersion)[0].NeedsDownload)
            {
                remaining.Add(step);
            }
        }
        
        try
        {
            for (int i = 0; i < remaining.Count; i++)
            {
                var dependency = remaining[i].Dependency;
                // The colour is reset on each pass because a failure turns it red.
                UiThemeBinding.AddUiColorOverride(progress, "font_color", AppTheme.TextSecondary);
                progress.Text = remaining.Count == 1
                    ? Loc.F("Installing {0}…", dependency.Title)
                    : Loc.F("Installing {0} ({1} of {2})…", dependency.Title, i + 1, remaining.Count);
                CommunityModInstaller.Result result;
                try
                {
                    // The snapshot is refreshed after each install so the re-planning on a retry
                    // sees it.
                    result = await CommunityModInstaller.DownloadAndInstallAsync(_client, dependency.ModId!, dependency.PackageId, _library, stop.Token);
                    await RefreshInstalledAsync();
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception error)
                {
                    // An error that arrives after the dialog was closed is treated as a stop, not
                    // shown.
                    if (Stopped())
                    {
                        return;
                    }
                    UiThemeBinding.AddUiColorOverride(progress, "font_color", AppTheme.DangerBright);
                    progress.Text = Loc.F("Could not install {0}: {1}", dependency.Title,
                        Loc.T(error.Message));
                    // The buttons and backdrop are re-enabled so the player can retry or add only
                    // the rocket.
                    go.Text = Loc.T("RETRY");
                    go.Disabled = false;
                    if (rocketOnly != null)
                    {
                        rocketOnly.Disabled = false;
                    }
                    sheet.CloseOnBackdropTap = true;
                    return;
                }
                
                // A non-null Kept message is appended to the note, and that mod is not counted as
                // installed.
                if (result.Kept != null)
                {
                    kept.Add(Loc.T(result.Kept));
                }
                else
                {
                    installed++;
                }
                
                // Checked after each mod so a close between downloads stops before the next one.
                if (Stopped())
                {
                    return;
                }
            }
        }
        finally
        {
            // The handler is removed only while the sheet node is still valid.
            if (GodotObject.IsInstanceValid(sheet))
            {
                sheet.Closed -= CloseSheet;
            }
            // This runs for every exit from the try, but the message appears only when the
            // installs were cancelled after at least one mod succeeded.
            if (stop.IsCancellationRequested && GodotObject.IsInstanceValid(this) && installed > 0)
            {
                _status.Text = Loc.P(installed, "Canceled. {0} mod stayed installed; the rocket was not added.", "Canceled. {0} mods stayed installed; the rocket was not added.");
            }
        }

        // Covers a close that happened during the last download.
        if (!GodotObject.IsInstanceValid(this) || Stopped())
        {
            return;
        }
        sheet.Close();
        // With 2 installed and one kept message, the result is "Installed 2 mods. " + the
        // uses-note + " " + the kept message; with 0 installed, the prefix is empty.
        string noteText = (installed == 0 ? "" : Loc.P(installed, "Installed {0} mod. ", "Installed {0} mods. ")) + note
                          + (kept.Count > 0
                              ? " " + string.Join(" ", kept)
                              : "");
        AddRocket(rocket, source, updateButton, modsChecked: true, modsNote: noteText);
        ShowModKeysState();
    }

    /// <summary>Headless screenshot hook: open the requirements dialog for the Heavy Lifter demo rocket.</summary>
    public void DevOpenDependencySheet()
    {
        // Installed state is seeded locally, since the demo rocket skips the library scan.
        _installedVersions = new Dictionary<string, string>(StringComparer.Ordinal) { ["symevex.fun-nbody"] = "1.4.0" };
        // The id starts with "demo-", so both the library scan and the downloads are skipped, and
        // the refresh button stands in as the source button.
        var demo = new CommunityRocket("demo-deps", "v1", "creator-9", "Heavy Lifter", "skylab", ["launch-vehicle"],
            140, 20L, 80L, 2400, "", "", "", "", false, false, Dependencies:
            [
                new CommunityDependency("skylab.heavy-lift", "demo-m1", "Heavy Lift Parts", "2.1.0", false),
                new CommunityDependency("glow.plumes", "demo-m3", "Vivid Plumes", "1.0.3", false),
                new CommunityDependency("symevex.fun-nbody", null, "Pocket Worlds (N-body)", "1.4.0", true),
            ], Description: "Lifts 40 t to low orbit.");
        OpenDependencySheet(demo, _refreshButton, updateButton: false);
    }

    /// <summary>Walk the library and remember what version of each id is installed.</summary>
    private async Task RefreshInstalledAsync()
    {
        // The scan result is copied into an ordinal map; if two mods share an id, the later
        // version overwrites the earlier one.
        var library = await _library.ScanAsync();
        var installed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var mod in library.Mods)
        {
            installed[mod.Manifest.Id] = mod.Manifest.Version;
        }
        // The whole map is swapped in at the end, so readers never see a half-built map, and a
        // failed scan leaves the old one untouched.
        _installedVersions = installed;
    }

    /// <summary>
    /// Returns null when the package id is not installed.
    /// </summary>
    private string? InstalledVersion(string packageId) => _installedVersions.TryGetValue(packageId, out string? version) ? version : null;
    /// <summary>
    /// Plans a one-item dependency list built from the listed mod and returns its single state.
    /// </summary>
    private ModInstallState ModState(CommunityMod mod) => CommunityModInstaller.Plan((IReadOnlyList<CommunityDependency>)[AsDependency(mod)], InstalledVersion)[0].State;

    private static CommunityDependency AsDependency(CommunityMod mod) =>
        new(mod.PackageId, mod.Id, mod.Title, mod.Version, false);

    private Button ModCategoryButton()
    {
        // The dropdown shows the matching category label in upper case, or the all-categories text
        // when _modTag is null or matches nothing.
        string current = Loc.T("ALL CATEGORIES");
        foreach (var (label, code) in CommunityClient.ModCategories)
        {
            if (code == _modTag)
            {
                current = Loc.T(label).ToUpperInvariant();
            }
        }
        // A choice rebuilds the toolbar, so this button shows the new label, and reloads mods from
        // the first page.
        var button = FilterDropdown(LucideIcons.Tag, current, _modTag != null, Loc.T("Filter by mod category"), 170, anchor => OpenChoiceMenu(Loc.T("MOD CATEGORY"), Loc.T("All categories"), CommunityClient.ModCategories, _modTag, code =>
        {
            _modTag = code;
            BuildToolbar();
            LoadMods(reset: true);
        }, anchor));
        // The field keeps the latest button after each toolbar rebuild.
        _modCategoryButton = button;
        return button;
    }

    private Button ModContentsButton()
    {
        string current = Loc.T("ANY CONTENT");
        foreach (var (label, code) in CommunityClient.ModContentFilters)
        {
            if (code == _modContains)
            {
                current = Loc.T(label).ToUpperInvariant();
            }
        }
        var button = FilterDropdown(LucideIcons.Layers, current, _modContains != null, Loc.T("Show mods that add this"), 170, anchor => OpenChoiceMenu(Loc.T("CONTAINS"), Loc.T("Any content"), CommunityClient.ModContentFilters, _modContains, code =>
        {
            _modContains = code;
            BuildToolbar();
            LoadMods(reset: true);
        }, anchor));
        _modContentsButton = button;
        return button;
    }

    private void OpenChoiceMenu(string title, string allLabel, IReadOnlyList<(string Label, string? Code)> choices, string? current, Action<string?> choose, Button anchor)
    {
        var menu = new OverlayActionMenu(title, CompactLayout ? 250 : 240);
        // The all entry maps to null, and an item calls choose only when it differs from the
        // current value, so picking the active filter does not reload.
        menu.AddItem(allLabel, () => { if (current != null) choose(null); }, true);
        foreach (var (label, code) in choices) { var value = code; menu.AddItem(Loc.T(label), () => { if (current != value) choose(value); }, true); }
        // The menu opens just below the anchor button.
        menu.PopupAt(this, anchor.GlobalPosition + new Vector2(0, anchor.Size.Y));
    }

    private Control ModFilterBar(CommunityMod mod)
    {
        var bar = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        bar.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        var label = UiKit.BodyLabel(Loc.F("Rockets built with {0}", mod.Title), 14, AppTheme.TextPrimary);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(label);

        // Clearing the mod filter and reloading from the first page shows the unfiltered catalogue
        // again.
        var reset = UiKit.OutlinedButton(Loc.T("SHOW ALL"), () =>
        {
            _rocketModFilter = null;
            LoadCatalog(reset: true);
        }, LucideIcons.X, accent: false);
        reset.TooltipText = Loc.T("Show every rocket again");
        reset.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(reset);
        return bar;
    }

    /// <summary>Browse the rockets that use this mod.</summary>
    private void ShowRocketsUsing(CommunityMod mod)
    {
        // The filter is set before the toolbar is rebuilt, so the toolbar can show it, and before
        // the catalogue reloads from the first page.
        _rocketModFilter = mod;
        _tab = Tab.Browse;
        BuildToolbar();
        LoadCatalog(reset: true);
    }

    private async void LoadMods(bool reset)
    {
        // Each call takes a new generation, and results from an older call are dropped below.
        int gen = ++_loadGen;
        // A reset starts from the first page and empties the list; otherwise the next page is
        // appended using the saved cursor.
        if (reset)
        {
            _modItems.Clear();
            _modNextCursor = null;
            ClearList();
        }
        _status.Text = Loc.T("Loading mods…");

        try
        {
            // The library scan starts before the page request and is awaited after it, so the two
            // overlap; a failed scan is ignored.
            var installed = RefreshInstalledAsync();
            var page = await _client.ModsPageAsync(_modSort, _modTag, _modContains, _modSearch,
                reset ? null : _modNextCursor, _cancel.Token);
            try { await installed; }
            catch (Exception) { /* no library yet: everything is uninstalled */ }
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen)
            {
                return;
            }
            foreach (var mod in page.Items)
            {
                // Entries are merged by id: a mod already in the list is replaced, and a new one
                // is appended, so overlapping pages never duplicate.
                int existing = _modItems.FindIndex(item => item.Id == mod.Id);
                if (existing < 0)
                {
                    _modItems.Add(mod);
                }
                else
                {
                    _modItems[existing] = mod;
                }
            }
            _modNextCursor = page.NextCursor;
            ShowMods();
        }
        catch (Exception ex)
        {
            // Errors from a superseded or freed load are ignored so they do not overwrite the
            // newer status.
            if (!GodotObject.IsInstanceValid(this) || gen != _loadGen)
            {
                return;
            }
            _status.Text = Loc.F("Community Hangar unavailable: {0}", Loc.T(ex.Message));
            ShowNotice(LucideIcons.Globe, Loc.T("Could not reach the Hangar"),
                Loc.T("Check your connection and try again."), Loc.T("RETRY"), () => LoadMods(reset: true));
        }
    }
}
