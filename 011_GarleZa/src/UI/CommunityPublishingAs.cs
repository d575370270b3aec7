/*
 * Builds a labelled row showing the player's current Community display name, a button that opens
 * the name dialog, and a note beneath it. Apply fills the name and note from the client identity.
 * It runs once at build time and again through the dialog's renamed callback, so the row follows
 * every rename. The note warns when the name is a placeholder, credits a separate mod author when
 * one is given, and otherwise explains that the name appears on uploads.
 */
using System;
using Godot;
using GarleZa.Community;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>Shared identity control shown where a person would otherwise mistake the uploader for the mod
/// author.</summary>
public static class CommunityPublishingAs
{
    public static Control Build(Node owner, CommunityClient client, string credit = null)
    {
        var stack = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        stack.AddChild(UiKit.SectionLabel(Loc.T("YOUR NAME")));
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        var name = UiKit.SansLabel("", 14, AppTheme.TextPrimary);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.VerticalAlignment = VerticalAlignment.Center; name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; name.ClipText = true;
        row.AddChild(name);
        var note = UiKit.BodyLabel("", 11, AppTheme.TextSecondary);
        var change = UiKit.OutlinedButton(Loc.T("CHANGE"), () => CommunityNameDialog.Open(owner, client, Apply));
        change.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(change);
        stack.AddChild(row); stack.AddChild(note);
        void Apply()
        {
            // The dialog can call back after this control has been freed, so Apply stops when the
            // label is no longer valid.
            if (!GodotObject.IsInstanceValid(name)) return;
            string text;
            try { text = client.Identity.DisplayName; }
            catch (CommunityIdentityRecoveryException ex)
            {
                name.Text = ""; name.TooltipText = "";
                note.Text = ex.Message;
                note.AddUiColorOverride("font_color", AppTheme.Warning);
                return;
            }
            name.Text = text; name.TooltipText = text;
            bool placeholder = PlayerNames.IsPlaceholder(text);
            // The credit is dropped when it is empty or equals the player's name ignoring case and
            // surrounding spaces; e.g. credit " pilot " against the name "Pilot" yields no author
            // line.
            string author = string.IsNullOrWhiteSpace(credit) || string.Equals(credit.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase) ? null : credit.Trim();
            note.Text = placeholder
                ? Loc.T("Pick a name so players know this upload is yours. It shows on every upload you make.")
                : author != null ? Loc.F("The mod's own author, {0}, is shown beside your name as a credit.", author) : Loc.T("Your name shows on all your uploads. Changing it updates every one of them.");
            note.AddUiColorOverride("font_color", placeholder ? AppTheme.Warning : AppTheme.TextSecondary);
        }
        Apply();
        return stack;
    }
}
