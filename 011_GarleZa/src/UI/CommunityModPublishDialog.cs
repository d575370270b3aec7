/*
 * Builds and runs a modal form that publishes one installed mod, either as a new community listing
 * or as an update of the player's own listing. Open sets the mod and close callback before adding
 * the control, and _Ready builds the form and starts Prepare. Prepare packs the mod on a worker
 * thread, picks a preview picture and checks the server, then either records a reason in _blocking
 * or clears it. Next, the primary action, refuses while _blocking is set or the archive and
 * picture are missing. Otherwise it builds the listing, may send the player to a browser check and
 * wait for another press, then uploads. After every await, Alive is checked so a closed dialog is
 * left untouched.
 */
using System;
using System.Linq;
using Godot;
using GarleZa.Community;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>One public mod at a time. Someone else's is never overwritten: publish a new version or change the id.</summary>
public partial class CommunityModPublishDialog : Control
{
    /// <summary>
    /// Starts non-null so Next refuses to publish until Prepare finishes every check; Next shows it
    /// through Loc.T, so a stored reason is translated when displayed.
    /// </summary>
    private string? _blocking = Loc.Mark("Checking the Hangar…");

    /// <summary>
    /// Set by Open's object initializer before AddChild, which is what lets _Ready read it.
    /// </summary>
    private InstalledMod _mod = null!;
    private Action? _closed;
    private UiModal _modal = null!;
    private LineEdit _title = null!;
    private LineEdit _summary = null!;
    private TextEdit _description = null!;
    private TextEdit _notes = null!;
    private Control _notesBlock = null!;
    private OptionButton _category = null!;
    private TextureRect _picture = null!;
    private Label _pictureNote = null!;
    private Label _target = null!;
    private Label _status = null!;
    private CommunityFormStatus _form = null!;
    private Button _action = null!;
    /// <summary>
    /// PNG bytes of the picture currently chosen, whether from the mod's art, the placeholder or
    /// the player's file; sent with the upload.
    /// </summary>
    private byte[]? _preview;
    /// <summary>
    /// Server id of the player's existing listing for this mod id; null means the upload creates a
    /// new listing.
    /// </summary>
    private string? _updateModId;
    /// <summary>
    /// Packed mod bytes; null until Prepare's worker step returns, and Next treats null as still
    /// preparing.
    /// </summary>
    private byte[]? _archive;
    private CommunityClient? _client;
    private CommunityUploadVerification? _verification;

    public static void Open(Node parent, InstalledMod mod, Action? closed = null)
    {
        // Fields are filled in the initializer, not after AddChild, because entering the tree runs
        // _Ready, which needs _mod.
        var dialog = new CommunityModPublishDialog { _mod = mod, _closed = closed };
        parent.AddChild(dialog);
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-rect root lets clicks pass through and keeps processing even if the tree is
        // paused; the modal handles its own input.
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = ProcessModeEnum.Always;
        // Only created here when nothing assigned a client beforehand.
        _client ??= new CommunityClient();
        _verification = new CommunityUploadVerification(_client);

        _modal = UiModal.Open(this, Loc.T("PUBLISH MOD TO HANGAR"), 560f);
        // The caller's callback runs first, then the dialog frees itself.
        _modal.Closed += () => { _closed?.Invoke(); QueueFree(); };
        var content = _modal.Content;

        try
        {
            // If the profile cannot be matched to the client identity, only the message and a
            // close button are shown. The form, the primary action and Prepare are never created,
            // so Next cannot run.
            PlayerProfileHost.Profile.Reconcile(_client.Identity);
        }
        catch (CommunityIdentityRecoveryException ex)
        {
            content.AddChild(UiKit.BodyLabel(Loc.T(ex.Message), 14, AppTheme.Warning));
            _modal.AddAction(Loc.T("CLOSE"), _modal.Close);
            return;
        }

        var manifest = _mod.Manifest;

        content.AddChild(UiKit.BodyLabel(Loc.T(
            "Public mods are reviewed before they appear in the Hangar. Players get exactly this version; to change it later, raise its version and publish again."),
            11, AppTheme.TextSecondary));
        content.AddChild(UiKit.FactsGrid(new[]
        {
            (Loc.T("Mod"), manifest.Name),
            (Loc.T("Mod id"), manifest.Id),
            (Loc.T("Version"), manifest.Version),
            (Loc.T("Contents"), ContentsText(manifest)),
        }));

        _target = UiKit.BodyLabel(Loc.T("Checking the Hangar…"), 11, AppTheme.TextSecondary);
        content.AddChild(_target);
        // _form keeps the canonical status message and _status shows it; OnFieldEdited and Next
        // keep the two in step.
        _form = new CommunityFormStatus(Loc.T("Publishing opens your browser once for a quick human check, then uploads the mod."));
        _status = UiKit.BodyLabel(_form.Text, 11, AppTheme.TextSecondary);
        content.AddChild(_status);

        content.AddChild(UiKit.SectionLabel(Loc.T("PICTURE")));
        var pictureRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pictureRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));
        var plate = new CommunityPreviewPlate
        {
            Top = AppTheme.IsLightMode ? AppTheme.SurfaceBright : AppTheme.ArtworkPreviewSurface,
            Bottom = AppTheme.IsLightMode ? AppTheme.SurfaceBright : AppTheme.ArtworkPreviewSurface,
            CustomMinimumSize = AppTheme.Size(112f, 112f),
        };
        // Fit, so any shape is shown in full.
        _picture = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        _picture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        plate.AddChild(_picture);
        pictureRow.AddChild(plate);
        var pictureSide = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        pictureSide.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _pictureNote = UiKit.BodyLabel(Loc.T("Made from the mod's own art."), 11, AppTheme.TextSecondary);
        pictureSide.AddChild(_pictureNote);
        var chooseButton = UiKit.OutlinedButton(Loc.T("CHOOSE PICTURE"), ChoosePicture, LucideIcons.Image);
        chooseButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        pictureSide.AddChild(chooseButton);
        pictureRow.AddChild(pictureSide);
        content.AddChild(pictureRow);

        content.AddChild(UiKit.SectionLabel(Loc.T("TITLE")));
        // Starts as the mod's name; Prepare replaces it with the existing listing's title when
        // this is an update.
        _title = new LineEdit { Text = manifest.Name, MaxLength = 120 };
        UiKit.ApplyLineEdit(_title, fontSize: 14);
        content.AddChild(_title);
        content.AddChild(CommunityPublishingAs.Build(this, _client, manifest.Author));

        content.AddChild(UiKit.SectionLabel(Loc.T("ONE-LINE SUMMARY")));
        // Defaults to the description's first sentence, capped at the field's 160 characters by
        // FirstSentence.
        _summary = new LineEdit { Text = FirstSentence(manifest.Description, 160), PlaceholderText = Loc.T("What it adds, in one line"), MaxLength = 160 };
        UiKit.ApplyLineEdit(_summary, fontSize: 14);
        content.AddChild(_summary);

        content.AddChild(UiKit.SectionLabel(Loc.T("DESCRIPTION")));
        _description = CommunityFormFields.MultiLine(manifest.Description, Loc.T("What it adds, how to use it, credits"), 120f);
        content.AddChild(_description);

        // Shown only when this version replaces an existing mod.
        _notesBlock = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        ((VBoxContainer)_notesBlock).AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _notesBlock.AddChild(UiKit.SectionLabel(Loc.T("WHAT'S NEW IN THIS VERSION")));
        _notes = CommunityFormFields.MultiLine("", Loc.T("Fixes and additions since the last version"), 72f);
        _notesBlock.AddChild(_notes);
        content.AddChild(_notesBlock);

        content.AddChild(UiKit.SectionLabel(Loc.T("CATEGORY")));
        _category = new OptionButton();
        var suggested = SuggestedCategory(manifest);
        // Each item stores its category id as metadata, which Next reads back. The suggested id
        // becomes selected, and if no id matches, the option button's default selection stays.
        foreach (var (label, id) in CommunityClient.ModCategories)
        {
            _category.AddItem(Loc.T(label));
            _category.SetItemMetadata(_category.ItemCount - 1, id);
            if (id == suggested) _category.Selected = _category.ItemCount - 1;
        }
        content.AddChild(_category);
        content.AddChild(UiKit.BodyLabel(Loc.T("By publishing, you confirm you made this mod or may share everything in it, and accept the Community Guidelines, content license and Privacy Notice."), 11, AppTheme.TextSecondary));
        var policyLinks = new HBoxContainer();
        policyLinks.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        policyLinks.AddChild(PolicyButton(Loc.T("GUIDELINES"), 132f, () =>
            OS.ShellOpen("https://hangar.example/community/guidelines")));
        policyLinks.AddChild(PolicyButton(Loc.T("PRIVACY POLICY"), 168f, () =>
            OS.ShellOpen("https://hangar.example/privacy/")));
        content.AddChild(policyLinks);

        // Every editable field reports edits, so a stale error in the status line can be replaced
        // once the player changes something.
        _title.TextChanged += _ => OnFieldEdited();
        _summary.TextChanged += _ => OnFieldEdited();
        _description.TextChanged += OnFieldEdited;
        _notes.TextChanged += OnFieldEdited;
        _category.ItemSelected += _ => OnFieldEdited();

        _modal.AddAction(Loc.T("CANCEL"), _modal.Close);
        // The primary button is created without a handler; Next is attached on the following line
        // and later swapped for Close after success.
        _action = _modal.AddAction("", null, primary: true);
        _action.Pressed += Next;
        // A pending ticket means a browser check was started earlier, so the label says the next
        // press will check it.
        _action.Text = _client.Identity.PendingTicketId != null ? Loc.T("CHECK & PUBLISH") : Loc.T("PUBLISH");

        // Not awaited: the form is usable at once while the mod is packed and the server is
        // queried.
        Prepare();
    }

    private static Button PolicyButton(string text, float minWidth, Action action)
    {
        var button = UiKit.OutlinedButton(text, action);
        button.CustomMinimumSize = AppTheme.TouchMin(new Vector2(minWidth, 44f));
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        button.ClipText = false;
        return button;
    }

    /// <summary>False once the dialog is gone, so work finishing late does nothing.</summary>
    private bool Alive => GodotObject.IsInstanceValid(this) && IsInsideTree()
        && !IsQueuedForDeletion() && GodotObject.IsInstanceValid(_modal) && !_modal.IsClosing;

    /// <summary>What the mod currently adds, named per part.</summary>
    internal static string ContentsText(ModManifest manifest)
    {
        // Only non-zero counts are listed. Structure presets count as structures and appearance
        // styles as skins. For example, 2 parts plus 1 structure and 1 preset gives "2 parts, 2
        // structures".
        var parts = new System.Collections.Generic.List<string>();
        void AddIf(int count, string text) { if (count > 0) parts.Add(text); }
        AddIf(manifest.Parts.Count, Loc.P(manifest.Parts.Count, "{0} part", "{0} parts"));
        AddIf(manifest.Bodies.Count, Loc.P(manifest.Bodies.Count, "{0} planet", "{0} planets"));
        var structures = manifest.Structures.Count + manifest.StructurePresets.Count;
        AddIf(structures, Loc.P(structures, "{0} structure", "{0} structures"));
        AddIf(manifest.StarSystems.Count, Loc.P(manifest.StarSystems.Count, "{0} star system", "{0} star systems"));
        var skins = manifest.Skins.Count + manifest.AppearanceStyles.Count;
        AddIf(skins, Loc.P(skins, "{0} skin", "{0} skins"));
        AddIf(manifest.Asteroids.Count, Loc.P(manifest.Asteroids.Count, "{0} asteroid", "{0} asteroids"));
        AddIf(manifest.HudWindows.Count, Loc.P(manifest.HudWindows.Count, "{0} HUD window", "{0} HUD windows"));
        // With nothing counted, the text names either a solar-system replacement or a
        // settings-only mod.
        if (parts.Count == 0) parts.Add(manifest.ReplaceSolarSystem ? Loc.T("Replaces the solar system") : Loc.T("Settings only"));
        return string.Join(", ", parts);
    }

    /// <summary>Overridable in publishing.</summary>
    internal static string SuggestedCategory(ModManifest manifest)
    {
        // The order of checks sets priority: a mod with both planets and parts is suggested as
        // "planets". Structure presets are not counted here, unlike in ContentsText.
        if (manifest.ReplaceSolarSystem || manifest.StarSystems.Count > 0) return "systems";
        if (manifest.Bodies.Count > 0) return "planets";
        if (manifest.Parts.Count > 0) return "parts";
        if (manifest.Structures.Count > 0) return "structures";
        if (manifest.HudWindows.Count > 0) return "hud";
        if (manifest.Skins.Count + manifest.AppearanceStyles.Count > 0) return "visuals";
        return "gameplay";
    }

    /// <summary>The first sentence of a description, used as the summary by default.</summary>
    internal static string FirstSentence(string text, int max)
    {
        // Newlines become spaces and the cut is at the first ". ". For example, "Adds rockets.
        // Also fuel." gives "Adds rockets.". A period at index 0 does not count, because end must
        // be positive.
        var t = text.Trim().Replace('\n', ' ');
        var end = t.IndexOf(". ", StringComparison.Ordinal);
        if (end > 0) t = t[..(end + 1)];
        // Overlong text keeps max-1 characters plus a period. For example, with max 160, 200
        // characters with no sentence break give at most 159 characters followed by "." for at
        // most 160.
        if (t.Length > max) t = t[..(max - 1)].TrimEnd() + ".";
        return t;
    }

    /// <summary>Picture, id and version are all decided before the dialog offers to publish.</summary>
    private async void Prepare()
    {
        // There are three stages: pack and picture, the bundled-mod check, then the server check.
        // Any early return leaves _blocking set, so publishing stays refused.
        try
        {
            // Off the main thread, or a large mod freezes the dialog while it opens.
            var store = new ModStore(null, "mods");
            var id = _mod.Manifest.Id;
            var (archive, pictureBytes) = await System.Threading.Tasks.Task.Run(() =>
            {
                // A missing bundle becomes an exception on the worker, rethrown at the await and
                // shown by the catch below.
                var bundle = store.ReadBundle(id)
                    ?? throw new InvalidOperationException("The mod's files could not be read.");
                return (ModPack.Pack(bundle), CommunityModPicture.FromBundle(bundle));
            });
            // The pack result is only applied if the dialog is still open.
            if (!Alive) return;
            _archive = archive;
            if (pictureBytes != null)
                ShowPicture(pictureBytes, Loc.T("Made from the mod's own art."));
            else
                ShowPicture(CommunityModPicture.Placeholder(_mod.Manifest.Name), Loc.T("No art found in the mod: choose a picture."));
            // The limit is 32 MiB, which is 33,554,432 bytes. The picture is still shown so the
            // player sees the mod, but publishing is blocked.
            if (archive.Length > 32L * 1024 * 1024)
            {
                Block(Loc.F("This mod is {0}; the Hangar accepts {1} at most. Smaller pictures will make it fit.",
                    CommunityClient.SizeText(archive.Length), CommunityClient.SizeText(32L * 1024 * 1024)));
                return;
            }
        }
        catch (Exception ex)
        {
            if (!Alive) return;
            Block(Loc.F("Could not prepare the mod: {0}", Loc.T(ex.Message)));
            return;
        }

        // Runs after packing, so a pack failure reports its own message first. Mods shipped with
        // the game, and ids with this prefix, are refused.
        if (BundledMods.IsBundled(_mod.Manifest.Id) || _mod.Manifest.Id.StartsWith("spacegame.", StringComparison.Ordinal))
        {
            Block(Loc.T("This mod comes with the game, so it is not published to the Hangar. To share your own version, duplicate it in MODS and give it a new id."));
            return;
        }

        try
        {
            // published is the first of the player's own listings with this package id and decides
            // update versus new. others holds every non-rejected one for the version check.
            CommunityOwnedMod? published = null;
            var others = new System.Collections.Generic.List<CommunityOwnedMod>();
            // Without an identity there are no mods of yours, so do not ask.
            if (_client!.Identity.CreatorId != null)
            {
                foreach (var mod in await _client.MyModsAsync())
                {
                    if (mod.PackageId != _mod.Manifest.Id) continue;
                    published ??= mod;
                    if (mod.Status != "rejected") others.Add(mod);
                }
            }
            // The lookup tells whether any creator uses this id; if it is taken and none of the
            // player's listings match, the id belongs to someone else.
            var claimed = await _client.LookupModsAsync(new[] { _mod.Manifest.Id });
            if (!Alive) return;

            if (published == null && claimed.Count > 0)
            {
                Block(Loc.F("Another creator already shares a mod with the id \"{0}\". Give your mod its own id in its settings (MODS, edit the mod), then publish.", _mod.Manifest.Id));
                return;
            }

            if (published != null)
            {
                // The update id and notes field are set before the status checks, so a blocked
                // update still shows as an update.
                _updateModId = published.Id;
                _title.Text = published.Title;
                _notesBlock.Visible = true;
                if (published.Status == "pending")
                {
                    Block(Loc.F("Version {0} of this mod is awaiting review. You can publish another update after it is reviewed.", published.Version));
                    return;
                }
                if (published.ModStatus is "hidden" or "removed")
                {
                    Block(Loc.T("This mod was taken down by moderation, so it cannot be updated. Check MY UPLOADS in the Community Hangar for the reason."));
                    return;
                }
                foreach (var other in others)
                {
                    // Every non-rejected listing must be strictly older. For example, an existing
                    // 1.2.0 with a manifest at 1.2.0 compares as 0 and blocks. Pairs where either
                    // version fails to parse are skipped.
                    if (!ModVersion.TryParse(other.Version, out var old) || !ModVersion.TryParse(_mod.Manifest.Version, out var current))
                        continue;
                    if (current.CompareTo(old) <= 0)
                    {
                        Block(Loc.F("Raise this mod's version above {0} in its settings, then publish the update. Players who installed {0} keep their copy.", other.Version));
                        return;
                    }
                }
                _target.Text = Loc.F("Publishes version {0} as an update of your Hangar mod. The current version stays up until the update is approved.", _mod.Manifest.Version);
            }
            else
            {
                // A new listing needs no target note, so the label is hidden.
                _target.Visible = false;
            }
            // Reached only when every check passed; this is the single place publishing becomes
            // allowed.
            _blocking = null;
        }
        catch (Exception ex)
        {
            if (!Alive) return;
            Block(Loc.F("Could not check the Hangar: {0}", Loc.T(ex.Message)));
        }
    }

    private void Block(string reason)
    {
        // Next later shows the same reason in the status line when the player presses the action.
        _blocking = reason;
        _target.Text = reason;
        UiThemeBinding.AddUiColorOverride(_target, "font_color", AppTheme.DangerBright);
    }

    private void ShowPicture(byte[] png, string note)
    {
        // The bytes are stored even if decoding fails; the displayed texture is only replaced when
        // the PNG loads.
        _preview = png;
        var image = new Image();
        if (image.LoadPngFromBuffer(png) == Error.Ok)
            _picture.Texture = ImageTexture.CreateFromImage(image);
        _pictureNote.Text = note;
    }

    private void ChoosePicture()
    {
        // The conversion runs on a worker thread. If the file cannot be read, the message changes
        // but the previous picture and _preview stay.
        UiAudio.Instance?.PlayClick();
        // Any image the user picks is accepted, then made what the Hangar asks for.
        NativeFilePicker.OpenImage(this, Loc.T("Choose a picture for the mod"),
            async (_, bytes) =>
            {
                _pictureNote.Text = Loc.T("Preparing the picture…");
                var png = await System.Threading.Tasks.Task.Run(() => CommunityModPicture.FromImageBytes(bytes));
                if (!Alive) return;
                if (png == null)
                {
                    _pictureNote.Text = Loc.T("That picture could not be read. Choose a PNG, WebP or JPEG.");
                    return;
                }
                ShowPicture(png, Loc.T("Your picture."));
            },
            error => { if (Alive) _pictureNote.Text = Loc.F("Could not open the picture: {0}", Loc.T(error)); },
            true);
    }

    private void OnFieldEdited()
    {
        // If the label was written directly, for example by Next, that text is first copied into
        // _form. The label is only rewritten when _form reports that the edit changed its message.
        if (_status.Text != _form.Text) _form.Show(_status.Text);
        if (_form.FieldEdited()) _status.Text = _form.Text;
    }

    private void RevealStatus()
    {
        // Walks up the parents to the nearest ScrollContainer and scrolls it so the status line is
        // in view before a message is written.
        for (Node? node = _status; node != null; node = node.GetParent())
            if (node is ScrollContainer scroller) { scroller.EnsureControlVisible(_status); break; }
    }

    private async void Next()
    {
        // The button is disabled during async work, so a second press while an upload runs does
        // nothing.
        if (!Alive || _action.Disabled) return;
        RevealStatus();

        if (_blocking != null) { _status.Text = Loc.T(_blocking); return; }
        if (_archive == null || _preview == null) { _status.Text = Loc.T("Still preparing the mod. Try again in a moment."); return; }

        // It is re-enabled on the browser path, after success and after failure; only a closed
        // dialog leaves it disabled.
        _action.Disabled = true;
        // Records whether the verification ticket was used up, which decides how a 403 answer is
        // read below.
        var consumed = false;
        try
        {
            // The notes text is sent only for updates, where the notes block is visible. The
            // category comes from the metadata stored when the list was filled.
            var listing = new CommunityModListing(
                CommunityTextRules.NormalizeModTitle(_title.Text),
                CommunityTextRules.NormalizeModSummary(_summary.Text),
                CommunityTextRules.NormalizeDescription(_description.Text, 4000, "Description"),
                _notesBlock.Visible ? CommunityTextRules.NormalizeDescription(_notes.Text, 1000, "What's new") : null,
                new[] { _category.GetItemMetadata(_category.Selected).AsString() });

            await PlayerProfileHost.SyncQuietly(_client!);
            if (!Alive) return;
            var check = await _verification!.PrepareAsync();
            if (!Alive) return;
            // A browser URL means verification is not finished. The browser opens, the button
            // re-enables, and the next press runs Next again from the top.
            if (check.BrowserUrl != null)
            {
                var opened = OS.ShellOpen(check.BrowserUrl);
                _status.Text = opened == Error.Ok
                    ? Loc.T("Complete the check in your browser, then return and press CHECK & PUBLISH.")
                    : Loc.T("Could not open your browser. Press CHECK & PUBLISH to try again.");
                _action.Text = Loc.T("CHECK & PUBLISH");
                _action.Disabled = false;
                return;
            }
            consumed = check.Consumed;
            _status.Text = Loc.F("Uploading {0}…", CommunityClient.SizeText(_archive.Length));
            // A null update id creates a new listing; otherwise the upload is submitted as an
            // update of that listing.
            var result = await _client!.SubmitModAsync(_archive, listing, check.TicketId, _preview, _updateModId);
            _verification.Clear();
            if (!Alive) return;
            _status.Text = _updateModId != null
                ? Loc.F("Update {0} submitted for review. The current version stays in the Hangar until it is approved.", result.Version)
                : Loc.T("Submitted for review. Follow it in the Community Hangar under MY UPLOADS.");
            _action.Text = Loc.T("DONE");
            // After success the handler is swapped, so pressing DONE closes the modal instead of
            // publishing again.
            _action.Pressed -= Next;
            _action.Pressed += _modal.Close;
            _action.Disabled = false;
            CommunityBackupNudge.Offer(this, _modal, _status, _client);
        }
        catch (Exception ex)
        {
            if (!Alive) return;
            // A 403 after a consumed ticket means that verification was already spent. It is
            // cleared and the label reset, so the next press starts a fresh check.
            if (consumed && ex is CommunityException { StatusCode: 403 })
            {
                _verification!.Clear();
                _action.Text = Loc.T("PUBLISH");
                _status.Text = Loc.T("That verification was already used for another upload. Verify again to publish this mod.");
            }
            else
            {
                // Other failures go through _form so OnFieldEdited can later replace the refusal
                // once the player edits a field.
                _form.ShowRefusal(Loc.F("Could not publish: {0}", Loc.T(ex.Message)));
                _status.Text = _form.Text;
            }
            _action.Disabled = false;
        }
    }
}
