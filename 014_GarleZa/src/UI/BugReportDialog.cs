/*
 * Open builds a modal with a description field, a status label and the multiplayer log toggle. Its
 * CREATE REPORT action locks the form and hands the modal, session and description to
 * MultiplayerBugReport.Create. When the callback runs it closes that modal and opens a second one
 * through ShowResult on the same parent. ShowResult shows either the error or the report's size,
 * saved path and findings, plus actions for saving, copying or showing the file. FindingsPreview
 * cuts the findings block out of the report text for that window.
 */
using System.Text;
using Godot;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>
/// The in-game "report a problem" window for networked sessions. The player describes
/// what went wrong, the report is created from the session, and the result window shows
/// where it was saved and its findings, and lets the player save a copy, copy the text
/// or show the file.
/// </summary>
public static class BugReportDialog
{
    /// <summary>
    /// Enforced by the LineEdit's MaxLength, so typed or pasted text stops at 1000 characters.
    /// </summary>
    private const int DescriptionMaxChars = 1000;

    /// <summary>
    /// Open the report window for the current session. Null when the session is not
    /// networked.
    /// </summary>
    public static Control Open(Node parent)
    {
        GameSession session = Bootstrap.Session;
        // The property pattern also rejects a null session, so callers must handle a null return
        // and show nothing.
        if (session is not { IsNetworked: true })
        {
            return null;
        }

        UiModal modal = UiModal.Open(parent, Loc.T("REPORT A PROBLEM"), 600f);
        modal.Content.AddChild(UiKit.BodyLabel(
            Loc.T(
                "Say what went wrong (for example: my camera keeps drifting sideways), then create the report. "
                + "It holds the last minute of your flight, your connection and the server's view of you, so the "
                + "developer can see what happened. No passwords, keys or IP addresses are included."),
            color: AppTheme.TextSecondary));
        modal.Content.AddChild(UiKit.Spacer(8f));

        LineEdit description = new()
        {
            PlaceholderText = Loc.T("What went wrong?"), MaxLength = DescriptionMaxChars,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        UiKit.ApplyLineEdit(description, new Vector2(0f, 44f), fontSize: 14);
        modal.Content.AddChild(description);

        Label status = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(status);
        modal.Content.AddChild(UiKit.Spacer(8f));
        MultiplayerLogToggle.AddTo(modal.Content);

        // Declared first so the action's lambda can reference the button that AddAction returns.
        Button create = null;
        create = modal.AddAction(Loc.T("CREATE REPORT"), () =>
        {
            // The button stays disabled once creation starts, so a second press does nothing and
            // Create runs at most once per window.
            if (create == null || create.Disabled)
            {
                return;
            }

            create.Disabled = true;
            description.Editable = false;
            // The status wording depends on session.IsClient.
            status.Text = session.IsClient
                ? Loc.T("Asking the server for its side...")
                : Loc.T("Writing the report...");
            MultiplayerBugReport.Create(modal, session, description.Text, result =>
            {
                if (!GodotObject.IsInstanceValid(modal))
                {
                    // The window was closed while the report was being created.
                    return;
                }

                // The input window is closed before the result opens, and the result is attached
                // to the original parent rather than the closing modal.
                modal.Close();
                ShowResult(parent, result);
            });
        });
        modal.AddAction(Loc.T("CLOSE"), modal.Close, primary: false);
        return modal;
    }

    /// <summary>
    /// Where the finished report went and what the player does with it: save a copy,
    /// copy the text, or show the file.
    /// </summary>
    private static void ShowResult(Node parent, MultiplayerBugReport.Result result)
    {
        // A null Error means success; any non-null Error shows only the message and a CLOSE
        // action.
        UiModal modal = UiModal.Open(parent, result.Error == null
            ? Loc.T("REPORT READY") : Loc.T("REPORT FAILED"), 600f);
        if (result.Error != null)
        {
            modal.Content.AddChild(UiKit.BodyLabel(
                Loc.F("The report could not be written: {0}", result.Error),
                color: AppTheme.TextSecondary));
            modal.AddAction(Loc.T("CLOSE"), modal.Close, primary: false);
            return;
        }

        // The size is the UTF-8 byte count, not the character count. For example, 3,584 bytes
        // gives 3.5, which the {0:0} format rounds to "4 KB".
        double kilobytes = Encoding.UTF8.GetByteCount(result.Text) / 1024.0;
        modal.Content.AddChild(UiKit.BodyLabel(
            result.Path != null
                ? Loc.F("Saved ({0:0} KB). Send the file to the developer, for example by attaching it in Discord.", kilobytes)
                : Loc.F("The report ({0:0} KB) could not be kept in the game's folder. Save a copy or copy the text instead.", kilobytes),
            color: AppTheme.TextSecondary));
        // A null Path means the report exists only as text in memory, so no path label is shown.
        if (result.Path != null)
        {
            Label path = UiKit.MonoLabel(result.Path, fontSize: 11, color: AppTheme.TextSecondary);
            // Arbitrary wrapping lets a long path with no spaces break anywhere instead of
            // overflowing the window.
            path.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
            modal.Content.AddChild(path);
        }

        modal.Content.AddChild(UiKit.Spacer(8f));
        modal.Content.AddChild(UiKit.SectionLabel(Loc.T("FINDINGS")));
        // The report's findings section with its indentation trimmed.
        Label findings = UiKit.MonoLabel(FindingsPreview(result.Text), fontSize: 11,
            color: AppTheme.TextPrimary);
        findings.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(findings);

        Label status = UiKit.SansLabel("", 12, AppTheme.Accent);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(status);

        // The write callback reports its own exception in the status label and returns false.
        // Errors from the picker itself arrive through onError.
        modal.AddAction(Loc.T("SAVE A COPY"), () => NativeFilePicker.SaveFile(
            modal, "txt", Loc.T("Bug report"), Loc.T("Save the bug report"),
            MultiplayerBugReport.SuggestedName(System.DateTime.UtcNow),
            write: path =>
            {
                try
                {
                    NativeFilePicker.WriteAllBytes(path, Encoding.UTF8.GetBytes(result.Text));
                    return true;
                }
                catch (System.Exception error)
                {
                    status.Text = Loc.F("Could not save the copy: {0}", error.Message);
                    return false;
                }
            },
            onSaved: _ => status.Text = Loc.T("Copy saved."),
            onError: message => status.Text = message));

        Button copy = null;
        copy = modal.AddAction(Loc.T("COPY TEXT"), () =>
        {
            DisplayServer.ClipboardSet(result.Text);
            // The validity check avoids writing to a button that has already been freed.
            if (copy != null && GodotObject.IsInstanceValid(copy))
            {
                copy.Text = Loc.T("COPIED");
            }

            status.Text = Loc.T("Copied. Pasting it into Discord attaches it as a file.");
        }, primary: false);
        // SHOW FILE is offered only when a file was written and the platform is not mobile.
        if (result.Path != null && !OS.HasFeature("mobile"))
        {
            modal.AddAction(Loc.T("SHOW FILE"), () => OS.ShellShowInFileManager(result.Path), primary: false);
        }

        modal.AddAction(Loc.T("CLOSE"), modal.Close, primary: false);
    }

    /// <summary>
    /// The report's FINDINGS section without its indentation.
    /// </summary>
    internal static string FindingsPreview(string report)
    {
        // This is an ordinal, case-sensitive search for the first "FINDINGS" anywhere in the
        // report.
        int header = report.IndexOf("FINDINGS", System.StringComparison.Ordinal);
        if (header < 0)
        {
            return "";
        }

        // The section starts after the newline that ends the header line, so the header itself is
        // left out.
        int start = report.IndexOf('\n', header) + 1;
        // The section ends at the first blank line; without one it runs to the end of the report.
        int end = report.IndexOf("\n\n", start, System.StringComparison.Ordinal);
        string section = end < 0 ? report[start..] : report[start..end];
        string[] lines = section.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Trim strips the indentation and any trailing whitespace, including a carriage return
            // left by the split on '\n'.
            lines[i] = lines[i].Trim();
        }

        return string.Join("\n", lines);
    }
}
