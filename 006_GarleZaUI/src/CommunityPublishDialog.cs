/*
 * Builds the dialog that publishes a rocket blueprint to the community service, and bakes the PNG
 * preview that goes with it. `_Ready` lays out the form and starts two background loads.
 * `CheckMods` decides which installed mods the rocket depends on and whether they are already on
 * the server. `LoadUpdateTargets` fetches the creator's earlier uploads so one can be replaced.
 * `Next` is the action button's handler: it refuses while the mod check is unfinished or blocked,
 * runs a browser verification round trip, then submits. Every async path re-checks `Alive` after
 * each await, because the dialog can close while a request is in flight.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Community;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.UI;

public partial class CommunityPublishDialog : Control
{
    /// <summary>
    /// Opens the verification URL and returns Godot's `Error`. It defaults to `OS.ShellOpen`, and
    /// `Next` calls it only through this field, so another opener can be put in place.
    /// </summary>
    Func<string, Error> _openVerificationBrowser = OS.ShellOpen;
    /// <summary>
    /// Assigned by `Open` before the node enters the tree. The `null!` fields are all filled in
    /// `_Ready`, so they must not be touched before it runs.
    /// </summary>
    CraftBlueprint _craft = null!;
    CommunityClient _client = null!;
    CommunityUploadVerification _verification = null!;
    UiModal _modal = null!;
    LineEdit _title = null!;
    OptionButton _tag = null!;
    OptionButton _target = null!;
    Label _status = null!;
    CommunityFormStatus _form = null!;
    Button _action = null!;
    TextEdit _description = null!;
    VBoxContainer _modsBox = null!;
    /// <summary>
    /// Stays null while a mod check is running, and `Next` refuses to publish until it is set. The
    /// list holds the package ids of mods whose content the rocket uses.
    /// </summary>
    List<string>? _requiredMods;
    /// <summary>
    /// When non-null, this holds the message from the latest `ShowModsBlocked`, and `Next` shows it
    /// instead of uploading.
    /// </summary>
    string? _modsBlocking;
    /// <summary>
    /// Generation counter for `CheckMods`. Each call takes a new number, and a run that finds a
    /// newer number after an await drops its results.
    /// </summary>
    int _modsCheck;
    /// <summary>
    /// Index i in this list matches item i+1 of `_target`, because item 0 is "New rocket".
    /// `LoadUpdateTargets` appends to both together to keep them in step.
    /// </summary>
    readonly List<(string Id, string Title)> _updateTargets = new();
    bool _includeFlightProgram = true;
    /// <summary>
    /// Optional active mods the creator chose to list. `Next` merges them into the submitted mod
    /// list after the required ones.
    /// </summary>
    readonly HashSet<string> _listedMods = new();
    /// <summary>
    /// Picture supplied by the caller. When it is null, `Next` bakes one with `PreviewPng`.
    /// </summary>
    byte[]? _snapshotPng;

    // Works out which installed mods this rocket uses, looks each one up on the Hangar,
    // and says what is missing before anything goes up.
    async void CheckMods()
    {
        // Resetting to null and clearing the box means `Next` blocks again until this run
        // finishes. A retry or a re-check after publishing a mod therefore starts from a clean
        // list.
        int check = ++_modsCheck;
        _requiredMods = null;
        _modsBlocking = null;
        _listedMods.Clear();
        foreach (Node child in _modsBox.GetChildren())
            child.QueueFree();

        ModStore store = new();
        LibraryScan scan;
        try
        {
            scan = await store.ScanAsync();
        }
        catch (Exception e)
        {
            // The dialog may have closed, or a newer check may have started, while the scan ran.
            // Only the current live run may write to the box.
            if (!Alive || check != _modsCheck) return;
            ShowModsBlocked(Loc.F("Could not read your mod library: {0}", Loc.T(e.Message)));
            return;
        }
        if (!Alive || check != _modsCheck) return;

        // Mods that are active in the current world, keyed by id with ordinal comparison. They are
        // passed to the dependency scan and used to pick optional mods.
        HashSet<string> active = new(StringComparer.Ordinal);
        foreach (GarleZa.Core.Sim.WorldModReference reference in Mods.WorldContent.ActiveMods)
            active.Add(reference.Id);
        DependencyScan found = CommunityModDependencies.Scan(
            Blueprint, scan.Mods, StockContent.FromCatalogs(), active);

        List<string> required = new();
        foreach (ModRequirement requirement in found.Required) required.Add(requirement.PackageId);
        List<InstalledMod> optional = new();
        // An optional mod is active but not required by any part. For example, if mods A and B are
        // active and only A's parts are used, B is offered as an optional listing.
        foreach (InstalledMod mod in scan.Mods)
            if (active.Contains(mod.Manifest.Id) && !required.Contains(mod.Manifest.Id))
                optional.Add(mod);

        // A stock rocket with no active extras needs no mod section. Setting `_requiredMods` to
        // the empty list unblocks `Next` at once.
        if (found.IsStock && optional.Count == 0)
        {
            _requiredMods = required;
            _modsBox.Visible = false;
            return;
        }
        _modsBox.Visible = true;
        _modsBox.AddChild(UiKit.SectionLabel(Loc.T("MODS")));
        Label status = UiKit.BodyLabel(Loc.T("Checking the Hangar for this rocket's mods…"),
            11, AppTheme.TextSecondary);
        _modsBox.AddChild(status);
        // Content that no installed mod claims cannot be matched on the server, so the server
        // lookup is skipped entirely. `_requiredMods` is still set, so `Next` shows this blocking
        // message rather than the "still checking" one.
        if (found.Unresolved.Count > 0)
        {
            status.Text = "";
            ShowModsBlocked(Loc.F("These parts or styles are not in any installed mod, so the Hangar cannot check them: {0}. Remove them, or install the mod they came from.", string.Join(", ", Shorten(found.Unresolved))));
            _requiredMods = required;
            return;
        }

        // A single lookup covers both required and optional ids. The optional ids are needed later
        // to decide which toggles to offer.
        List<string> ids = new(required);
        foreach (InstalledMod mod in optional) ids.Add(mod.Manifest.Id);
        Dictionary<string, CommunityOwnedMod> mine = new(StringComparer.Ordinal);
        IReadOnlyList<CommunityModLookup> hangar;
        try
        {
            hangar = await _client.LookupModsAsync(ids);
            // My Uploads is the one place the creator's own unapproved mods are visible, with the
            // packaged mod id.
            if (_client.Identity.CreatorId != null)
                foreach (CommunityOwnedMod owned in await _client.MyModsAsync())
                    if (!mine.ContainsKey(owned.PackageId)) mine[owned.PackageId] = owned;
        }
        catch (Exception e)
        {
            if (!Alive || check != _modsCheck) return;
            status.Text = "";
            ShowModsBlocked(Loc.F("Could not check this rocket's mods with the Hangar: {0}", Loc.T(e.Message)), retry: true);
            _requiredMods = required; // the retry re-reads _requiredMods
            return;
        }
        if (!Alive || check != _modsCheck) return;

        // The explanatory line appears only when there are required mods. With only optional mods
        // it stays hidden.
        status.Text = found.Required.Count == 0 ? ""
            : Loc.T("Downloaders are offered these mods with the rocket. Its parts are checked against the Hangar's copy of each mod.");
        status.Visible = status.Text.Length > 0;
        List<string> notInHangar = new();
        foreach (ModRequirement requirement in found.Required)
        {
            CommunityModLookup? entry = Find(hangar, requirement.PackageId);
            mine.TryGetValue(requirement.PackageId, out CommunityOwnedMod? owned);
            InstalledMod? installed = FindInstalled(scan.Mods, requirement.PackageId);
            string state; UiColor color;
            // The badge is chosen in order: bundled with the game, found on the server (green if
            // the versions match, caution colour otherwise), the creator's own mod awaiting
            // review, or missing. Only the missing case adds to `notInHangar` and so blocks
            // publishing; a version mismatch does not.
            if (entry is {Bundled: true})
            { state = Loc.T("COMES WITH THE GAME"); color = AppTheme.Success; }
            else if (entry is not null)
            {
                state = entry.Version == requirement.Version
                    ? Loc.F("IN THE HANGAR · V{0}", entry.Version)
                    : Loc.F("HANGAR HAS V{0}, YOU HAVE V{1}", entry.Version, requirement.Version);
                color = entry.Version == requirement.Version ? AppTheme.Success : AppTheme.Caution;
            }
            else if (owned is {Status: "pending"})
            { state = Loc.T("YOURS, AWAITING REVIEW"); color = AppTheme.Warning; }
            else
            { state = Loc.T("NOT IN THE HANGAR"); color = AppTheme.Danger; notInHangar.Add(requirement.Name); }
            // An installed mod that is neither in the Hangar nor awaiting review can be published from here.
            Action? publishMod = entry is null && (owned is not {Status: "pending"}) && (installed is not null)
                ? () => CommunityModPublishDialog.Open(this, installed!, CheckMods) : null;
            _modsBox.AddChild(ModRow(requirement.Name,
                Loc.F("{0} · {1} used", requirement.PackageId, Loc.P(requirement.Ids.Count, "{0} item", "{0} items")),
                state, color, publishMod));
            // A mod that is merely queued is still not in the Hangar, and the message must say what
            // the rocket is waiting for.
            if (entry is null && owned is {Status: "pending"})
                _modsBox.AddChild(UiKit.BodyLabel(Loc.T("The rocket can be reviewed once your mod is approved."),
                    11, AppTheme.TextSecondary));
        }
        // An optional mod gets a toggle only when the server knows it or the creator's copy is
        // pending. Unknown optional mods are silently skipped. Toggles start off, so nothing
        // optional is listed unless chosen.
        foreach (InstalledMod mod in optional)
        {
            CommunityModLookup? entry = Find(hangar, mod.Manifest.Id);
            bool pending = entry is null && mine.TryGetValue(mod.Manifest.Id, out CommunityOwnedMod? ownedMod) && ownedMod.Status == "pending";
            if (entry is null && !pending) continue;
            string id = mod.Manifest.Id;
            _modsBox.AddChild(UiKit.ToggleRow(Loc.F("Also list {0}", mod.Manifest.Name), false,
                on => { if (on) _listedMods.Add(id); else _listedMods.Remove(id); }));
        }
        // `_requiredMods` is set only after the box is fully built. `Next` therefore cannot run
        // against a half-finished check.
        _requiredMods = required;
        if (notInHangar.Count > 0)
            ShowModsBlocked(notInHangar.Count == 1
                ? Loc.F("Publish {0} to the Hangar first (it can still be awaiting review), then publish this rocket.", notInHangar[0])
                : Loc.F("Publish these mods to the Hangar first (they can still be awaiting review): {0}.", string.Join(", ", notInHangar)));
    }

    /// <summary>
    /// Caps the list at five entries plus a remainder note. For example, 7 ids give the first five,
    /// then "and 2 more".
    /// </summary>
    static IEnumerable<string> Shorten(IReadOnlyList<string> ids)
    {
        for (int i = 0; i < ids.Count && i < 5; i++) yield return ids[i];
        if (ids.Count > 5) yield return Loc.F("and {0} more", ids.Count - 5);
    }

    /// <summary>
    /// Linear search by exact package id. If several entries match, the first one wins.
    /// </summary>
    static CommunityModLookup? Find(IReadOnlyList<CommunityModLookup> list, string packageId)
    {
        foreach (CommunityModLookup entry in list) if (entry.PackageId == packageId) return entry;
        return null;
    }

    static InstalledMod? FindInstalled(IReadOnlyList<InstalledMod> mods, string packageId)
    {
        foreach (InstalledMod mod in mods) if (mod.Manifest.Id == packageId) return mod;
        return null;
    }

    /// <summary>
    /// Each call appends another message label, and the last call's message is the one `Next`
    /// shows. The retry button re-runs the whole check, which clears the box first.
    /// </summary>
    void ShowModsBlocked(string message, bool retry = false)
    {
        _modsBlocking = message;
        _modsBox.Visible = true;
        Label problem = UiKit.BodyLabel(message, 11, AppTheme.DangerBright);
        _modsBox.AddChild(problem);
        if (retry)
        {
            Button again = UiKit.OutlinedButton(Loc.T("CHECK AGAIN"), CheckMods, LucideIcons.RefreshCw);
            again.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
            _modsBox.AddChild(again);
        }
    }

    /// <summary>
    /// One mod line: the name and detail are trimmed with an ellipsis to fit, a status badge sits
    /// to their right, and a publish button follows only when `publish` is given.
    /// </summary>
    static Control ModRow(string name, string detail, string state, UiColor color, Action? publish)
    {
        HBoxContainer row = new() {SizeFlagsHorizontal = SizeFlags.ExpandFill};
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        VBoxContainer text = new() {SizeFlagsHorizontal = SizeFlags.ExpandFill};
        text.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
        Label title = UiKit.SansLabel(name, 14, AppTheme.TextPrimary);
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(title);
        Label parts = UiKit.SansLabel(detail, 11, AppTheme.TextSecondary);
        parts.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(parts);
        row.AddChild(text);
        PanelContainer badge = UiKit.StatusBadge(state, color);
        badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(badge);
        if (publish is not null)
        {
            Button button = UiKit.OutlinedButton(Loc.T("PUBLISH MOD"), publish, LucideIcons.CloudUpload);
            button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(button);
        }
        return row;
    }

    GridBlueprint Blueprint => _craft.Blueprint;

    /// <summary>
    /// Adding the dialog as a child triggers `_Ready`, which builds the whole form. The snapshot,
    /// when given, replaces the baked preview on submit.
    /// </summary>
    public static void Open(Node parent, CraftBlueprint craft, byte[]? snapshotPng = null)
    {
        CommunityPublishDialog dialog = new() {_craft = craft, _snapshotPng = snapshotPng};
        parent.AddChild(dialog);
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-screen root ignores the mouse itself. Input handling is left to the modal that
        // `_Ready` opens inside it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Keeps running while the game is paused.
        ProcessMode = ProcessModeEnum.Always;
        // Creates a client only if none was assigned before the node entered the tree.
        _client ??= new CommunityClient();
        _verification = new CommunityUploadVerification(_client);
        _modal = UiModal.Open(this, Loc.T("PUBLISH TO COMMUNITY"), 520f);
        // Closing the modal frees this node, and the `Alive` checks in the async methods then stop
        // any pending work.
        _modal.Closed += QueueFree;
        VBoxContainer content = _modal.Content;
        // If identity reconciliation throws a recovery error, the dialog shows only that message
        // and a close button. It returns before building the form, so `Next` is never wired.
        try { PlayerProfileHost.Profile.Reconcile(_client.Identity); }
        catch (CommunityIdentityRecoveryException error)
        {
            content.AddChild(UiKit.BodyLabel(Loc.T(error.Message), 14, AppTheme.Warning));
            _modal.AddAction(Loc.T("CLOSE"), _modal.Close);
            return;
        }

        Label intro = UiKit.SansLabel(Loc.T("Public rockets are reviewed before appearing in the Hangar."), 11, AppTheme.TextSecondary);
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(intro);

        // A rocket can carry a Sandbox flight program (a saved autopilot), and by default the Hangar
        // publish includes it. Downloaders receive it paused and must explicitly arm it.
        if (_craft.Program is not null)
        {
            Label warning = UiKit.BodyLabel(Loc.P(_craft.Program.EventStacks.Count,
                "Includes a Sandbox flight program: {0} event, {1} part roles. Downloaders receive it paused and must review or explicitly arm it.",
                "Includes a Sandbox flight program: {0} events, {1} part roles. Downloaders receive it paused and must review or explicitly arm it.",
                _craft.Program.Roles.Count), 11, AppTheme.Warning);
            warning.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            content.AddChild(warning);
            content.AddChild(UiKit.ToggleRow(Loc.T("Include flight program"), true, include => _includeFlightProgram = include));
        }

        content.AddChild(UiKit.SectionLabel(Loc.T("PUBLISH AS")));
        _target = new OptionButton();
        _target.AddItem(Loc.T("New rocket"));
        // Index 0 is "New rocket" and leaves the title alone. Any higher index copies that
        // upload's title. `_title` is created a few lines later, which is before any selection can
        // fire.
        _target.ItemSelected += index =>
        {
            if (index > 0) _title.Text = _updateTargets[(int)index - 1].Title;
        };
        content.AddChild(_target);
        // This runs asynchronously. Update entries appear in the option list after the server
        // replies, and stay absent if the creator has no id or the request fails.
        LoadUpdateTargets();

        content.AddChild(UiKit.SectionLabel(Loc.T("ROCKET TITLE")));
        _title = new LineEdit {Text = Blueprint.Name, MaxLength = 120};
        UiKit.ApplyLineEdit(_title);
        content.AddChild(_title);

        content.AddChild(CommunityPublishingAs.Build(this, _client));

        content.AddChild(UiKit.SectionLabel(Loc.T("CATEGORY")));
        _tag = new OptionButton();
        // Each category's id is stored as item metadata. `Next` reads it back from the selected
        // item to build the tag list.
        foreach ((string label, string id) in CommunityCategoryCatalog.All)
        {
            _tag.AddItem(Loc.T(label));
            _tag.SetItemMetadata(_tag.ItemCount - 1, id);
        }
        content.AddChild(_tag);
        content.AddChild(UiKit.SectionLabel(Loc.T("DESCRIPTION (OPTIONAL)")));
        _description = CommunityFormFields.MultiLine("", Loc.T("How to fly it, what it carries, staging tips"), 120f);
        content.AddChild(_description);

        // The mods the rocket needs to fly.
        _modsBox = new VBoxContainer {SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false};
        _modsBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        content.AddChild(_modsBox);
        // Starts the mod check without waiting, so `_requiredMods` stays null until it completes.
        CheckMods();

        Label legal = UiKit.SansLabel(Loc.T("By publishing, you confirm this is your design and accept the Community Guidelines, content license and Privacy Notice."), 11, AppTheme.TextSecondary);
        legal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(legal);
        HBoxContainer policyRow = new();
        policyRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        policyRow.AddChild(PolicyButton(Loc.T("GUIDELINES"), 132f, () => OS.ShellOpen("https://game-site.example/community/guidelines")));
        policyRow.AddChild(PolicyButton(Loc.T("PRIVACY POLICY"), 168f, () => OS.ShellOpen("https://game-site.example/privacy/")));
        content.AddChild(policyRow);

        _form = new CommunityFormStatus(Loc.T("A one-time browser check is required before upload."));
        _status = UiKit.SansLabel(_form.Text, 11, AppTheme.TextSecondary);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(_status);
        // Editing any field lets the form status replace a shown refusal or error with its current
        // text.
        _title.TextChanged += _ => OnFieldEdited();
        _description.TextChanged += OnFieldEdited;
        _tag.ItemSelected += _ => OnFieldEdited();

        _modal.AddAction(Loc.T("CANCEL"), _modal.Close);
        _action = _modal.AddAction("", null, primary: true);
        _action.Pressed += Next;
        // A stored pending ticket means an earlier verification may already be done. The button
        // then offers to finish it instead of starting a new browser check.
        if (_client.Identity.PendingTicketId is null)
            _action.Text = Loc.T("VERIFY IN BROWSER");
        else
        {
            _action.Text = Loc.T("CHECK & PUBLISH");
            _status.Text = Loc.T("Finishing a previous verification. Press CHECK & PUBLISH.");
        }

        // An imported picture cannot be uploaded to the Hangar. State it where the creator acts,
        // before the verification round trip, not only as a failure on submit.
        if (GarleZa.Core.Rocket.Decal.DecalImportRules.ContainsImportedImage(Blueprint))
        {
            _status.Text = Loc.T(GarleZa.Core.Rocket.Decal.DecalImportRules.HangarMessage);
            UiThemeBinding.AddUiColorOverride(_status, "font_color", AppTheme.DangerBright);
            _action.Text = Loc.T("CAN'T UPLOAD");
            _action.Disabled = true;
        }
    }

    // A creator editing an existing upload publishes a new version of it instead of a duplicate.
    async void LoadUpdateTargets()
    {
        // Without a creator id there are no uploads to fetch, so only "New rocket" is offered.
        if (_client.Identity.CreatorId is null) return;
        try
        {
            IReadOnlyList<CommunityOwnedRocket> rockets = await _client.MyRocketsAsync();
            if (!Alive) return;
            HashSet<string> seen = new();
            foreach (CommunityOwnedRocket rocket in rockets)
            {
                // Duplicate ids in the reply are listed once.
                if (!seen.Add(rocket.Id)) continue;
                // An upload qualifies as a target when its rocket status is "published" or
                // "pending" and its own status is not "pending".
                if ((rocket.RocketStatus != "published" && rocket.RocketStatus != "pending") || rocket.Status == "pending") continue;
                _updateTargets.Add((rocket.Id, rocket.Title));
                _target.AddItem(Loc.F("Update · {0}", rocket.Title));
            }
        }
        catch { /* a failed load simply leaves only the new-rocket entry */ }
    }

    /// <summary>
    /// This holds only while this node is valid, still in the tree, not queued for deletion, and
    /// its modal is valid and not closing. It is tested after every await before touching the UI.
    /// </summary>
    bool Alive => GodotObject.IsInstanceValid(this) && IsInsideTree() && !IsQueuedForDeletion()
        && GodotObject.IsInstanceValid(_modal) && !_modal.IsClosing;

    void OnFieldEdited()
    {
        // If other code has written to the status label directly, the form status is first told
        // about that text. `FieldEdited` then works from what is actually on screen.
        if (_status.Text != _form.Text) _form.Show(_status.Text);
        if (_form.FieldEdited()) _status.Text = _form.Text;
    }

    async void Next()
    {
        // Guards against re-entry while an upload is in progress (the button is disabled then). It
        // also blocks imported pictures even if the button was re-enabled.
        if (!Alive || _action.Disabled || Core.Rocket.Decal.DecalImportRules.ContainsImportedImage(Blueprint)) return;
        if (_requiredMods is null)
        { _status.Text = Loc.T("Still checking which mods this rocket uses. Try again in a moment."); return; }
        if (_modsBlocking is not null) { _status.Text = Loc.T(_modsBlocking); return; }
        // The button stays disabled for the whole attempt. Every return path below re-enables it,
        // except a return taken because the dialog is no longer alive.
        _action.Disabled = true;
        bool consumedTicket = false;
        try
        {
            string title = CommunityTextRules.NormalizeRocketTitle(_title.Text);
            string description = CommunityTextRules.NormalizeDescription(_description.Text);
            // The normalized title is written back, so the creator sees exactly what was sent.
            _title.Text = title;
            await PlayerProfileHost.SyncQuietly(_client);
            if (!Alive) return;
            CommunityUploadCheck check = await _verification.PrepareAsync();
            if (!Alive) return;
            // First press: the check needs a browser visit, so this press ends here. The next
            // press calls `PrepareAsync` again to collect the result.
            if (check.BrowserUrl is string verificationUrl)
            {
                Error openError = _openVerificationBrowser(verificationUrl);
                _status.Text = openError == Error.Ok
                    ? Loc.T("Complete the check in your browser, then return and press CHECK & PUBLISH. If you canceled, press it again to reopen the check.")
                    : Loc.T("Could not open your browser. Press CHECK & PUBLISH to try again.");
                _action.Text = Loc.T("CHECK & PUBLISH");
                _action.Disabled = false;
                return;
            }
            // A consumed ticket means the earlier verification was already used. That changes both
            // the success message and how a 403 is handled below.
            consumedTicket = check.Consumed;
            _status.Text = Loc.T("Uploading securely…");
            // `_target.Selected` maps to `_updateTargets` with an offset of one. For example,
            // selection 2 gives `_updateTargets[1].Id`, and 0 means a new rocket.
            string? updateId = _target.Selected > 0 ? _updateTargets[_target.Selected - 1].Id : null;
            CraftBlueprint payload = _includeFlightProgram ? _craft
                : new CraftBlueprint(Blueprint, null, null, true);
            // Required mods come first, then the chosen optional ones, with duplicates skipped.
            List<string> mods = new(_requiredMods);
            foreach (string id in _listedMods) if (!mods.Contains(id)) mods.Add(id);
            CommunityUploadResult result = await _client.SubmitAsync(
                payload, title, [_tag.GetItemMetadata(_tag.Selected).AsString()],
                check.TicketId, _snapshotPng ?? PreviewPng(Blueprint), updateId, mods: mods, description: description);
            // Verification state is cleared before the `Alive` check. The used ticket is therefore
            // forgotten even if the dialog closed during the upload.
            _verification.Clear();
            if (!Alive) return;
            _status.Text = consumedTicket ? Loc.F("Recovered your earlier submission. Status: {0}.", result.Status)
                : updateId is not null ? Loc.T("Update submitted for review. The current version stays in the Hangar until it's approved.")
                : Loc.F("Submitted for review. Status: {0}.", result.Status);
            _action.Text = Loc.T("DONE");
            // After success, the primary button closes the dialog instead of submitting again.
            _action.Pressed -= Next;
            _action.Pressed += QueueFree;
            _action.Disabled = false;
            CommunityBackupNudge.Offer(this, _modal, _status, _client);
        }
        catch (Exception error)
        {
            if (!Alive) return;
            // A 403 on a consumed ticket is reported as an already-used verification rather than a
            // generic failure. Clearing the verification state can itself throw, so that case has
            // its own message.
            if (consumedTicket && error is CommunityException { StatusCode: 403 })
            {
                try
                {
                    _verification.Clear();
                    _action.Text = Loc.T("VERIFY IN BROWSER");
                    _status.Text = Loc.T("That verification was already used. Check MY UPLOADS, or verify again for another upload.");
                    _action.Disabled = false;
                    return;
                }
                catch (Exception clearError)
                {
                    _status.Text = Loc.F("Could not save verification state: {0}", Loc.T(clearError.Message));
                    _action.Disabled = false;
                    return;
                }
            }
            // All other failures go through the form status as a refusal, which `OnFieldEdited`
            // can later replace.
            _form.ShowRefusal(Loc.F("Could not publish: {0}", Loc.T(error.Message)));
            _status.Text = _form.Text;
            _action.Disabled = false;
        }
    }

    /// <summary>
    /// Public entry point for baking the same preview that `Next` falls back to.
    /// </summary>
    public static byte[] BakePreviewPng(GridBlueprint bp) => PreviewPng(bp);

    static byte[] PreviewPng(GridBlueprint bp)
    {
        // Draws a 512×512 RGBA canvas on a flat background. Blueprints with frames use the polygon
        // painter; the rest are drawn as axis-aligned cell rectangles.
        Image img = Image.CreateEmpty(512, 512, false, Image.Format.Rgba8);
        img.Fill(new Color(0.025f, 0.04f, 0.065f, 1f));
        if (bp.HasFrames) { PaintFramedPreview(img, bp, 512, 46); return img.SavePngToBuffer(); }
        // With no parts, min stays above max and the check below returns the blank background.
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (GridPart part in bp.Parts)
        {
            // A part's catalog size, not its origin: one larger part's origin can sit to the left of
            // every later part, so measuring only origins framed the preview too narrowly.
            (double cL, double cB, double cR, double cT) = SpanCells(part);
            minX = Math.Min(minX, cL); maxX = Math.Max(maxX, cR);
            minY = Math.Min(minY, cB); maxY = Math.Max(maxY, cT);
        }
        if (maxX <= minX) return img.SavePngToBuffer();
        // The span is kept at least one cell on each axis. The fit targets 420 pixels, leaving 46
        // on each side.
        double width = Math.Max(1.0, maxX - minX), height = Math.Max(1.0, maxY - minY);
        double raw = 420.0 / Math.Max(width, height);
        // For example, a 10×30-cell craft gives raw = 420/30 = 14, so the scale is 14 and the
        // craft draws 140×420 pixels. A 600-cell span gives 0.7, which is kept fractional.
        double scale = raw >= 1.0 ? Math.Floor(raw) : raw; // never invent detail by upscaling
        // Centres the drawing. In the 10×30 example, ox = (512−140)/2 = 186 and oy = (512−420)/2 =
        // 46.
        double ox = (512.0 - width * scale) * 0.5;
        double oy = (512.0 - height * scale) * 0.5;
        foreach (GridPart part in bp.Parts)
        {
            (double left, double bottom, double right, double top) = SpanCells(part);
            // A tint packs red, green and blue into bits 16–23, 8–15 and 0–7.
            Color color = part.TintRgb is int tintRgb
                ? new Color(((tintRgb >> 16) & 0xFF) / 255f, ((tintRgb >> 8) & 0xFF) / 255f, (tintRgb & 0xFF) / 255f)
                : PartTint(part.CatalogId);
            double x0 = Math.Clamp(ox + (left - minX) * scale, 0, 512);
            // Image rows grow downward while grid y grows upward, so y is measured from `maxY`.
            double y0 = Math.Clamp(oy + (maxY - top) * scale, 0, 512);
            double x1 = Math.Clamp(ox + (right - minX) * scale, 0, 512);
            double y1 = Math.Clamp(oy + (maxY - bottom) * scale, 0, 512);
            int ix = (int)Math.Round(x0), iy = (int)Math.Round(y0);
            // Each rectangle is at least one pixel on each side, so tiny parts stay visible when
            // scaled down.
            img.FillRect(new Rect2I(ix, iy, Math.Max(1, (int)Math.Round(x1) - ix), Math.Max(1, (int)Math.Round(y1) - iy)), color);
        }
        return img.SavePngToBuffer();
    }

    /// <summary>
    /// The cell span comes from the catalog definition. If the part cannot be resolved, it falls
    /// back to a 1×1 cell at its grid position.
    /// </summary>
    static (double Left, double Bottom, double Right, double Top) SpanCells(GridPart part) =>
        PartCatalog.Resolve(part) is { } placed
            ? PartPlacement.CellSpan(placed, part)
            : (part.GridX, part.GridY, part.GridX + 1, part.GridY + 1);

    static void PaintFramedPreview(Image image, GridBlueprint bp, int size, int pad)
    {
        (double left, double bottom, double right, double top) = PartFrames.CraftSilhouette(bp);
        // The longer side of the silhouette is fitted into `size − 2·pad` pixels and the drawing
        // is centred. With 512 and 46, scale = 420/extent.
        double extent = Math.Max(right - left, top - bottom);
        if (extent <= 0) return;
        double scale = (size - 2 * pad) / extent;
        double centerX = (left + right) * 0.5, centerY = (bottom + top) * 0.5;
        Vector2[] points = new Vector2[4];
        foreach (GridPart part in bp.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            // Parts missing from the catalog are skipped here, unlike the grid painter, which
            // draws them as one cell.
            if (def is null) continue;
            (double pl, double pb, double w, double h) = PartPlacement.RectMetres(def, part);
            var pose = bp.PoseOf(part);
            for (int v = 0; v < 4; v++)
            {
                // The corners are visited in ring order: (pl,pb), (pl+w,pb), (pl+w,pb+h),
                // (pl,pb+h). They are then moved by the part's pose and mapped to pixels with y
                // flipped.
                var corner = pose.Apply(new Vec2D(v == 0 || v == 3 ? pl : pl + w, v < 2 ? pb : pb + h));
                points[v] = new Vector2(
                    (float)(size * 0.5 + (corner.X - centerX) * scale),
                    (float)(size * 0.5 - (corner.Y - centerY) * scale));
            }
            Color color = part.TintRgb is int tintRgb ? Color.FromHtml($"#{tintRgb:X6}") : PartTint(part.CatalogId);
            // Scanline fill sampled at each row's pixel centre. Each polygon edge that crosses the
            // row adds an x intersection, and the row is filled between the smallest and largest.
            for (int y = 0; y < size; y++)
            {
                double sample = y + 0.5;
                double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
                for (int a = 0; a < points.Length; a++)
                {
                    Vector2 v0 = points[a], v1 = points[(a + 1) % points.Length];
                    // This skips edges that lie entirely above or below the sample line, which
                    // also keeps horizontal edges out of the division.
                    if ((v0.Y > sample) == (v1.Y > sample)) continue;
                    double x = v0.X + (sample - v0.Y) * (v1.X - v0.X) / (v1.Y - v0.Y);
                    minimum = Math.Min(minimum, x); maximum = Math.Max(maximum, x);
                }
                if (maximum <= minimum) continue;
                // `Ceiling(x − 0.5)` gives the first pixel whose centre lies at or beyond x. The
                // fill therefore covers pixels whose centres fall within the span.
                int x0 = (int)Math.Clamp(Math.Ceiling(minimum - 0.5), 0, size);
                int x1 = (int)Math.Clamp(Math.Ceiling(maximum - 0.5), 0, size);
                if (x1 > x0) image.FillRect(new Rect2I(x0, y, x1 - x0, 1), color);
            }
        }
    }

    /// <summary>
    /// Checks are made in order: engine, then tank, then command. A part with several of these gets
    /// the first match, and an unknown id gets the default colour.
    /// </summary>
    static Color PartTint(string catalogId)
    {
        PartDef? def = PartCatalog.TryById(catalogId);
        if (def?.Engine is not null) return new Color(0.62f, 0.64f, 0.68f);
        if (def?.Tank is not null) return new Color(0.82f, 0.84f, 0.88f);
        if (def?.Command is not null) return new Color(0.70f, 0.78f, 0.86f);
        return new Color(0.55f, 0.58f, 0.64f);
    }

    static Button PolicyButton(string text, float minWidth, Action action)
    {
        Button button = UiKit.OutlinedButton(text, action);
        // The requested width and 44-pixel height pass through `AppTheme.TouchMin`. Wrapping and
        // clipping are off so the label shows on one line.
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(minWidth, 44f));
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        button.ClipText = false;
        return button;
    }
}
