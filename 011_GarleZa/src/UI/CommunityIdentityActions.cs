using System;
using Godot;
using GarleZa.Community;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Backup, restore and key reset of the Hangar identity.
/// </summary>
/// <remarks>
/// The copy is the only way back in on a new device, and losing it strands the uploads
/// for good — so restore warns before it replaces this device's identity, and both flows
/// confirm with the Hangar before writing anything.
/// </remarks>
public static class CommunityIdentityActions
{
    /// <summary>
    /// Callbacks run after awaits and pickers, when the modal may already be freed or out of the
    /// tree. Every late UI update checks this first.
    /// </summary>
    private static bool Alive(Node node) => GodotObject.IsInstanceValid(node) && node.IsInsideTree();

    /// <param name="done">Run after the file is written, e.g. to close the modal the button lives in.</param>
    public static void Backup(Node owner, CommunityClient client, Action done = null)
    {
        var modal = UiModal.Open(owner, GarleZa.Loc.T("BACK UP IDENTITY"), 460f, true);
        modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("This file is your Hangar account. With it " +
                                                                   "you can manage your uploads from another " +
                                                                   "device or after reinstalling the game."),
            14, AppTheme.TextPrimary));
        modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Anyone who has it can unpublish your uploads " +
                                                                   "and play as you. Keep it private: never post " +
                                                                   "it or send it to anyone, including the developers."),
            12, AppTheme.Warning));
        var status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        status.Visible = false;
        modal.Content.AddChild(status);

        modal.AddAction(GarleZa.Loc.T("CANCEL"), modal.Close);
        Button save = null;
        save = modal.AddAction(GarleZa.Loc.T("SAVE BACKUP"), async () =>
        {
            // Disabled while the check runs so a second press cannot start another export. Every
            // failure path enables it again.
            save.Disabled = true;
            status.Visible = true;
            status.Text = GarleZa.Loc.T("Preparing the backup…");
            byte[] bytes;
            try
            {
                /* Confirm the key before handing out a file for it. */
                await client.ProfileAsync();
                // Exported only after the profile check succeeds, so a key the Hangar rejects
                // never reaches a file.
                bytes = client.Identity.ExportBackup();
            }
            catch (Exception ex)
            {
                // The modal may have closed during the await. In that case nothing is touched.
                if (!Alive(modal)) return;
                status.Text = GarleZa.Loc.F("Could not prepare the backup: {0}", GarleZa.Loc.T(ex.Message));
                UiThemeBinding.AddUiColorOverride(status, "font_color", AppTheme.Warning);
                save.Disabled = false;
                return;
            }
            if (!Alive(modal)) return;
            status.Text = GarleZa.Loc.T("Choose where to save it.");
            // The backup bytes are read before the picker opens.
            NativeFilePicker.SaveFile(owner, "json", "GarleZa identity backup",
                GarleZa.Loc.T("Save identity backup"),
                "garleza-hangar-identity.json",
                path =>
                {
                    try
                    {
                        // On a failed write the button is enabled again, so the player can pick
                        // another location.
                        NativeFilePicker.WriteAllBytes(path, bytes);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        GD.PushWarning("Identity backup write failed: " + ex.Message);
                        if (Alive(modal))
                        {
                            status.Text = GarleZa.Loc.F("Could not write the backup: {0}", GarleZa.Loc.T(ex.Message));
                            UiThemeBinding.AddUiColorOverride(status, "font_color", AppTheme.Warning);
                            save.Disabled = false;
                        }
                        return false;
                    }
                },
                _ =>
                {
                    // Record that the player HAS a backup, so the upload flow stops nudging.
                    try
                    {
                        // Stored as a round-trip UTC timestamp. If saving fails, the file is still
                        // written and only logged, so the nudge may come back.
                        client.Identity.BackedUpAt = DateTime.UtcNow.ToString("o");
                        client.Identity.Save();
                    }
                    catch (Exception ex)
                    {
                        GD.PushWarning("Could not record the identity backup: " + ex.Message);
                    }
                    // done runs even when the modal is gone. The nudge's callback checks its own
                    // button.
                    if (Alive(modal)) modal.Close();
                    done?.Invoke();
                },
                error =>
                {
                    if (!Alive(modal)) return;
                    status.Text = GarleZa.Loc.T(error);
                    UiThemeBinding.AddUiColorOverride(status, "font_color", AppTheme.Warning);
                    save.Disabled = false;
                });
            save.Disabled = false;
        }, true);
    }

    /// <summary>
    /// Reads a backup, checks it against the Hangar, and confirms before it replaces the
    /// identity this device uses.
    /// </summary>
    public static void Restore(Node owner, Action installed)
    {
        NativeFilePicker.OpenFile(owner, "json", "GarleZa identity backup", GarleZa.Loc.T("Restore identity backup"),
            path =>
            {
                byte[] bytes;
                // Files are read up to a cap of 65536 bytes. A read failure shows a notice and
                // never reaches the Hangar check.
                try { bytes = NativeFilePicker.ReadAllBytes(path, 65536); }
                catch (Exception ex) { Notice(owner, GarleZa.Loc.T("CAN'T RESTORE"), GarleZa.Loc.F("The file could not be read: {0}", GarleZa.Loc.T(ex.Message))); return; }
                CheckBackup(owner, bytes, installed);
            },
            error => Notice(owner, GarleZa.Loc.T("CAN'T RESTORE"), error));
    }

    /// <summary>
    /// Runs again from the start after BACK UP CURRENT, with the same bytes. The restore is then
    /// confirmed afresh.
    /// </summary>
    private static async void CheckBackup(Node owner, byte[] bytes, Action installed)
    {
        CommunityIdentity backup;
        // A malformed backup stops here, before any modal opens or any request is made.
        try { backup = CommunityIdentity.ReadBackup(bytes); }
        catch (CommunityIdentityBackupException ex) { Notice(owner, GarleZa.Loc.T("CAN'T RESTORE"), ex.Message); return; }

        var modal = UiModal.Open(owner, GarleZa.Loc.T("RESTORE IDENTITY"), 460f, true);
        var body = UiKit.BodyLabel(GarleZa.Loc.T("Checking the backup with the Hangar…"), 14, AppTheme.TextPrimary);
        modal.Content.AddChild(body);
        var cancel = modal.AddAction(GarleZa.Loc.T("CANCEL"), modal.Close);

        // This client also fetches the current profile and backs up the current identity below.
        var client = new CommunityClient(null, null, null);
        CommunityProfile restored;
        try { restored = await client.BackupProfileAsync(backup); }
        catch (Exception ex)
        {
            if (!Alive(modal)) return;
            // Backup errors show their own message. Any other failure is reported as a connection
            // problem.
            body.Text = ex is CommunityIdentityBackupException ? GarleZa.Loc.T(ex.Message) : GarleZa.Loc.T("Could not reach the Hangar to check this backup. Check your connection and try again.");
            UiThemeBinding.AddUiColorOverride(body, "font_color", AppTheme.Warning);
            cancel.Text = GarleZa.Loc.T("CLOSE");
            return;
        }

        // Whether these uploads are already the signed-in profile, and whether THIS device's
        // key still has uploads of its own. Either decides what the player is warned about.
        CommunityIdentity current = null;
        try { current = CommunityIdentity.Shared(); }
        catch (CommunityIdentityRecoveryException) { current = null; }
        CommunityProfile existing = null;
        // Fetched only when this device holds a different creator. A failed fetch leaves existing
        // null, which the warning below treats as "may have uploads".
        if (current?.CreatorId is not null && current.CreatorId != restored.CreatorId)
            try { existing = await client.ProfileAsync(); } catch (Exception) { existing = null; }
        if (!Alive(modal)) return;

        // Nothing to do only when both the creator and the public key match. The same creator with
        // another key still gets the restore prompt.
        if (current?.CreatorId == restored.CreatorId
            && current.PublicKeySpkiBase64() == backup.PublicKeySpkiBase64())
        {
            body.Text = GarleZa.Loc.T("This backup is already the identity this game uses. Nothing needs restoring.");
            cancel.Text = GarleZa.Loc.T("CLOSE");
            return;
        }

        // A labelled TABLE rather than a prose sentence, so the player compares references
        // and counts field by field instead of parsing sentences.
        body.Text = GarleZa.Loc.F("Restore {0}?", restored.DisplayName);
        modal.Content.AddChild(UiKit.FactsGrid(
        [
            (GarleZa.Loc.T("Creator since"), restored.CreatedDay.Length > 0 ? restored.CreatedDay : GarleZa.Loc.T("Unknown")),
            (GarleZa.Loc.T("Rockets"), restored.RocketCount.ToString()),
            (GarleZa.Loc.T("Mods"), restored.ModCount.ToString()),
        ]));
        // The warning is shown when a different current profile has uploads or could not be
        // checked. One known to have none gets the copy note instead.
        if (current?.CreatorId is not null && current.CreatorId != restored.CreatorId
            && (existing == null || existing.UploadCount > 0))
        {
            var uploads = existing?.UploadCount;
            var countLine = uploads is int count
                ? GarleZa.Loc.P(count, "This device's current profile, {1}, has {0} upload. ", "This device's current profile, {1}, has {0} uploads. ", existing.DisplayName)
                : GarleZa.Loc.T("This device's current profile may have uploads. ");
            modal.Content.AddChild(UiKit.BodyLabel(countLine +
                                                   GarleZa.Loc.T("After restoring you can only manage them with a backup of it."),
                12, AppTheme.Warning));
            modal.AddAction(GarleZa.Loc.T("BACK UP CURRENT"), () =>
            {
                // The prompt closes first. Once the current backup file is written, CheckBackup
                // repeats, so the player confirms the restore again.
                modal.Close();
                Backup(owner, client, () => CheckBackup(owner, bytes, installed));
            });
        }
        else
        {
            modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("The identity this device uses now is kept as a copy " +
                                                                       "in the game's data folder."),
                12, AppTheme.TextSecondary));
        }

        modal.AddAction(GarleZa.Loc.T("RESTORE"), () =>
        {
            try
            {
                /* A name still pending the one-off confirmation comes across as set,
                   so the confirmation is not asked a second time on another device. */
                backup.DisplayName = restored.DisplayName;
                backup.DisplayNamePending = false;
                /* An identity that predates the marker is marked as backed up by
                   being restored. */
                backup.BackedUpAt ??= DateTime.UtcNow.ToString("o");
                // Install is the step that replaces this device's identity. Nothing before RESTORE
                // writes to it.
                CommunityIdentity.Install(backup);
                /* Keep the player profile's name in step with the restored identity. */
                PlayerProfileHost.Profile.AdoptIdentityName(backup);
            }
            catch (Exception ex)
            {
                // A failed install keeps the modal open with the error, and installed is not
                // called.
                body.Text = GarleZa.Loc.T(ex.Message);
                UiThemeBinding.AddUiColorOverride(body, "font_color", AppTheme.Warning);
                return;
            }
            modal.Close();
            installed();
        }, true);
    }

    /// <summary>Resets this device's signing key on the Hangar, after the player confirms.</summary>
    public static void ResetKey(Node owner, CommunityClient client, Action reset)
    {
        var modal = UiModal.Open(owner, GarleZa.Loc.T("RESET IDENTITY KEY?"), 460f, true);
        modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Use this if your backup file was shared or lost. Your profile, " +
                                                                   "name and uploads stay. Every backup you made and every other " +
                                                                   "device using this identity stop working."),
            14, AppTheme.TextPrimary));
        var status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        status.Visible = false;
        modal.Content.AddChild(status);

        modal.AddAction(GarleZa.Loc.T("CANCEL"), modal.Close);
        Button go = null;
        go = modal.AddAction(GarleZa.Loc.T("RESET KEY"), async () =>
        {
            // Disabled during the reset so it cannot be sent twice.
            go.Disabled = true;
            status.Visible = true;
            status.Text = GarleZa.Loc.T("Resetting…");
            try { await client.ResetKeyAsync(); }
            catch (Exception ex)
            {
                if (!Alive(modal)) return;
                status.Text = GarleZa.Loc.F("Could not reset the key: {0}", GarleZa.Loc.T(ex.Message));
                UiThemeBinding.AddUiColorOverride(status, "font_color", AppTheme.Warning);
                go.Disabled = false;
                return;
            }
            /* An old backup no longer matches, so drop the "backed up" marker —
               otherwise the upload flow would not nudge for a backup that is wrong now. */
            try
            {
                client.Identity.BackedUpAt = null;
                client.Identity.Save();
            }
            catch (Exception ex) { GD.PushWarning("Could not clear the backup date: " + ex.Message); }
            if (Alive(modal)) modal.Close();
            // reset runs even if the modal was closed meanwhile.
            reset();
        }, false, true);
    }

    private static void Notice(Node owner, string title, string message)
    {
        // A notice for an owner that is freed or out of the tree is dropped.
        if (!Alive(owner)) return;
        var modal = UiModal.Open(owner, title, 420f, true);
        modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T(message), 14, AppTheme.TextPrimary));
        modal.AddAction(GarleZa.Loc.T("CLOSE"), modal.Close, true);
    }
}
