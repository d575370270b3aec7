/*
 * Opens a modal for editing the display name tied to the player's Community identity, checking the
 * text as it is typed and saving it first to the local profile and then to the Hangar. If reading
 * the identity throws a recovery exception, the modal shows only that message and a close button.
 * Saving renames locally. If the identity still marks the name as pending, it then locks the field
 * and awaits a sync. A 4xx refusal reopens the field with the Hangar's message, while any other
 * failure closes the modal.
 */
using System;
using Godot;
using GarleZa.Community;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>Name editor for the player's Community identity; a placeholder name starts as an empty field.</summary>
public static class CommunityNameDialog
{
    public static readonly string Explanation = Loc.Mark("Shown on all your rockets and mods in the Community Hangar, and to other players in multiplayer.");

    public static UiModal Open(Node parent, CommunityClient client, Action renamed = null)
    {
        var modal = UiModal.Open(parent, Loc.T("YOUR NAME"), 440f);
        CommunityIdentity identity;
        try { identity = client.Identity; }
        catch (CommunityIdentityRecoveryException error)
        {
            modal.Content.AddChild(UiKit.BodyLabel(Loc.T(error.Message), 14, AppTheme.Warning));
            modal.AddAction(Loc.T("CLOSE"), modal.Close, true);
            return modal;
        }
        PlayerProfileHost.Profile.Reconcile(identity);
        var explanation = UiKit.BodyLabel(Loc.T(Explanation), 12, AppTheme.TextSecondary);
        modal.Content.AddChild(explanation);
        // A name that fails cleaning or is a placeholder opens as an empty field, so the player
        // types a fresh name instead of editing the placeholder.
        string initial = PlayerProfile.TryCleanName(identity.DisplayName, out string cleaned, out _)
            && !PlayerNames.IsPlaceholder(cleaned) ? cleaned : "";
        var edit = new LineEdit
        {
            Text = initial,
            PlaceholderText = Loc.T("Type your name"),
            MaxLength = 32,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        UiFocus.DisableFor(edit); edit.FocusMode = Control.FocusModeEnum.All;
        UiKit.ApplyLineEdit(edit, new Vector2(0f, 52f));
        modal.Content.AddChild(edit);
        var status = UiKit.BodyLabel("", 11, AppTheme.TextSecondary); status.Visible = false;
        modal.Content.AddChild(status);
        // Declared early so the TextChanged handler can capture it; AddAction assigns it below.
        Button save = null;
        // True while the Hangar sync is awaited; both handlers return early then, so further edits
        // and repeat saves cannot overlap the pending request.
        bool busy = false;
        void Show(string text, Color color) { status.Text = text; status.AddUiColorOverride("font_color", (UiColor)color); status.Visible = text.Length > 0; }
        edit.TextChanged += text =>
        {
            if (busy) return;
            var valid = PlayerProfile.TryCleanName(text, out _, out var problem);
            // Empty or whitespace input hides the warning but still disables Save, so a cleared
            // field is not shown as an error.
            Show(valid || string.IsNullOrWhiteSpace(text) ? "" : Loc.T(problem), AppTheme.Warning);
            save.Disabled = !valid;
        };
        async void Save()
        {
            if (busy) return;
            if (!PlayerProfile.TryCleanName(edit.Text, out _, out var problem))
            {
                if (problem != null) Show(Loc.T(problem), AppTheme.Warning);
                return;
            }
            try { PlayerProfileHost.Profile.Rename(edit.Text, identity); }
            catch (Exception error) when (error is ArgumentException or CommunityIdentityRecoveryException or System.IO.IOException or UnauthorizedAccessException)
            {
                Show(Loc.T(error.Message), AppTheme.Warning);
                return;
            }
            renamed?.Invoke();
            // When the rename needs no Hangar sync, the dialog closes at once.
            if (!identity.DisplayNamePending) { modal.Close(); return; }
            busy = true; save.Disabled = true; edit.Editable = false; Show(Loc.T("Saving…"), AppTheme.TextSecondary);
            // SyncAsync returns the name the Hangar kept; a refusal comes back as the Hangar's
            // answer to the request.
            string synced;
            string rejection = null;
            try { synced = await PlayerProfile.SyncAsync(client); }
            catch (CommunityException error) when (error.StatusCode is >= 400 and < 500)
            {
                synced = null;
                rejection = error.Message;
            }
            catch (Exception)
            {
                // The modal may have been freed or closed during the await, so it is checked
                // before closing.
                if (GodotObject.IsInstanceValid(modal) && !modal.IsClosing) modal.Close();
                renamed?.Invoke();
                return;
            }
            // The kept name is final: the player's name follows it.
            if (synced != null) PlayerProfileHost.Profile.AdoptIdentityName(identity);
            renamed?.Invoke();
            if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
            if (rejection == null) { modal.Close(); return; }
            // After a refusal the field is unlocked and the Hangar's message shown, so the player
            // can try another name.
            busy = false; edit.Editable = true; save.Disabled = false; Show(Loc.T(rejection), AppTheme.Warning);
        }
        edit.TextSubmitted += _ => Save();
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        save = modal.AddAction(Loc.T("SAVE NAME"), Save, true);
        save.Disabled = !PlayerProfile.TryCleanName(edit.Text, out _, out _);
        edit.CallDeferred(Control.MethodName.GrabFocus);
        return modal;
    }
}
