using System;
using System.IO;
using Godot;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// Modal that shows the leak/perf diagnostics report with three ways out:
/// copy to clipboard, save to a file, or close. The report is the same text
/// <see cref="DiagnosticsCollector.BuildReport"/> returns.
/// </summary>
public static class DiagnosticsDialog
{
    // Static fields run before the translator exists, so the action labels
    // are marked for the extractor and cut over on first use.
    private static readonly string CopyLabel = Loc.Mark("COPY REPORT");
    private static readonly string SaveLabel = Loc.Mark("SAVE FILE");

    /// <summary>
    /// Open the dialog over <paramref name="parent"/>. Reports are built per
    /// open (not cached behind the modal) so the figures are fresh.
    /// </summary>
    public static Control Open(Node parent)
    {
        UiModal dialog = UiModal.Open(parent, Loc.T("DIAGNOSTICS"), 640f);
        dialog.CloseOnBackdropTap = true;

        Label blurb = UiKit.BodyLabel(Loc.T(
            "Performance and memory for this session. Tap COPY REPORT and paste it to the developers; it says what your device is and how memory grew while you played."),
            12, AppTheme.TextSecondary);
        dialog.Content.AddChild(blurb);
        dialog.Content.AddChild(UiKit.Spacer(8f));

        // Build once per open; copy and save use the same text.
        string report = DiagnosticsCollector.BuildReport();
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, AppTheme.S(AppTheme.IsCompact ? 260 : 340)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
        };
        var label = UiKit.MonoLabel(report, 11, AppTheme.TextPrimary);
        label.AddThemeFontOverride("font", AppTheme.CodeFont);
        // No wrapping, so each report line keeps its layout. Wide lines scroll sideways instead.
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        scroll.AddChild(label);
        ScrollEdgeFade.AttachBoth(scroll, label);
        dialog.Content.AddChild(scroll);

        var status = UiKit.SansLabel("", 12, AppTheme.Accent);
        status.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.Content.AddChild(status);
        MultiplayerLogToggle.AddTo(dialog.Content);

        // Declared before assignment so the callback can reach its own button. By the time it
        // runs, copy holds the button.
        Button copy = null;
        copy = dialog.AddAction(Loc.T(CopyLabel), () =>
        {
            // This copies the text built when the dialog opened. Pressing again copies the same
            // figures, not a fresh report.
            DisplayServer.ClipboardSet(report);
            // The button may already be freed once the dialog has closed.
            if (copy != null && GodotObject.IsInstanceValid(copy))
                copy.Text = Loc.T("COPIED");
            status.Text = Loc.T("Report copied. Paste it into Discord.");
        }, primary: true);
        dialog.AddAction(Loc.T(SaveLabel), () =>
        {
            string path = WriteReportFile(report);
            if (path != null)
            {
                status.Text = Loc.F("Saved to {0}", path);
            }
            else
            {
                status.Text = Loc.T("Could not write the file. Use COPY REPORT instead.");
            }
        });
        dialog.AddAction(Loc.T("CLOSE"), dialog.Close);
        return dialog;
    }

    /// <summary>
    /// Timestamped file under the app's diagnostics folder, returning its path,
    /// or null if the write failed (read-only store, full disk). The copy
    /// button stays the reliable fallback.
    /// </summary>
    private static string WriteReportFile(string report)
    {
        // Any failure returns null, so the status line points to COPY REPORT instead of throwing
        // out of the button handler.
        try
        {
            string dir = Path.Combine(AppPaths.Root, "diagnostics");
            // This does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // The name uses whole Unix seconds. Two saves within one second write the same file,
            // and the later one replaces the earlier.
            string path = Path.Combine(dir, $"diagnostics-{Time.GetUnixTimeFromSystem():F0}.txt");
            File.WriteAllText(path, report);
            return path;
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the user sees the fallback text.
            GD.PushWarning("diagnostics: could not write report: " + ex.Message);
            return null;
        }
    }
}
