using Godot;
using GarleZa.Community;

namespace GarleZa.UI;

/// <summary>A backup prompt added to an upload's status when the identity has no backup yet.</summary>
public static class CommunityBackupNudge
{
    /// <summary>Appends the nudge to <paramref name="status"/> and drops a backup button below it.</summary>
    public static void Offer(Node owner, UiModal modal, Label status, CommunityClient client)
    {
        // An identity that cannot be recovered offers NO backup button.
        CommunityIdentity signIn;
        // Reading the identity can throw when it cannot be recovered. The status is then left
        // unchanged.
        try { signIn = client.Identity; }
        catch (CommunityIdentityRecoveryException) { return; }

        // Only an identity with a creator id and no backup marker gets the nudge.
        if (signIn.BackedUpAt != null || signIn.CreatorId == null) return;
        status.Text += GarleZa.Loc.T(" Back up your identity so you can manage this upload from another device or after reinstalling.");
        // Declared first so the callback can refer to it. The button may already be freed when the
        // backup finishes, hence the validity check.
        Button backup = null;
        backup = modal.AddAction(GarleZa.Loc.T("BACK UP IDENTITY"), () => CommunityIdentityActions.Backup(owner, client, () =>
        {
            if (!GodotObject.IsInstanceValid(backup)) return;
            backup.Disabled = true;
            backup.Text = GarleZa.Loc.T("BACKED UP");
        }));
    }
}
