/*
 * Runs a connection test built by a supplied factory, follows it frame by frame, and draws one
 * expandable row per probe, then a verdict card and copy and save buttons. A start, from the
 * button or from Begin, calls OnStartPressed, which builds a run and clears all per-run state.
 * From then on _Process polls the run's stage, version and finished flag. A new version makes
 * Refresh rebuild only the rows whose result object changed, through ReplaceRow and BuildRow, and
 * a finished run makes Finish build the verdict once. _shown and _expanded are parallel lists
 * indexed like the children of _results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using GarleZa.Engine;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The connection and host check: each probe reports live, then a verdict
/// and the steps to try are shown.
///
/// It never starts by itself, because it spends about 15 MB of data and asks
/// for the player's attention. The entry point calls <see cref="Begin"/> after
/// the player has chosen to start.
/// </summary>
public sealed partial class ConnectionTestPanel : VBoxContainer
{
    /// <summary>Folder under <see cref="AppPaths.Root"/>.</summary>
    private const string ReportFolder = "connection_reports";

    /// <summary>
    /// Factory called on every start, so each test gets a fresh run object; the previous run is
    /// simply replaced.
    /// </summary>
    private readonly Func<ConnectionTestRun> _start;
    private readonly Label _stage;
    private readonly ProgressBar _progress;
    private readonly Button _startButton;
    private readonly VBoxContainer _results;
    private readonly VBoxContainer _verdict;
    private readonly VBoxContainer _actions;
    private readonly Label _status;

    /// <summary>
    /// Null until the first start; after the run finishes it stays set so COPY REPORT and SAVE
    /// REPORT can still read its report.
    /// </summary>
    private ConnectionTestRun? _run;
    /// <summary>
    /// Reset to -1 on every start so a version number left over from the previous run is not
    /// mistaken for the new run's.
    /// </summary>
    private int _seenVersion = -1;
    /// <summary>
    /// Makes sure Finish runs once per run even though _Process keeps seeing IsFinished on every
    /// later frame.
    /// </summary>
    private bool _finishedShown;
    /// <summary>
    /// Read when a row is built and when report text is produced, so rows already on screen keep
    /// the setting they were built with until they are rebuilt.
    /// </summary>
    private bool _includeAddresses;

    /// <summary>Rows already on screen, so each rebuild touches only new ones.</summary>
    private readonly List<ProbeResult?> _shown = new();

    /// <summary>Whether each row was open, so the player's own toggle survives
    /// the next snapshot.</summary>
    private readonly List<bool> _expanded = new();

    /// <summary>
    /// Holds the untranslated stage string, so the label is only set again when the stage actually
    /// changes.
    /// </summary>
    private string _lastStageText = "";

    /// <param name="start">Builds a run; defaults to the browser's launcher.</param>
    public ConnectionTestPanel(Func<ConnectionTestRun>? start = null)
    {
        _start = start ?? ConnectionTestLauncher.Start;

        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Pass;
        // Spacing goes through AppTheme.S and is rounded, because a theme constant takes a whole
        // number.
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(12f)));

        AddChild(UiKit.BodyLabel(
            Loc.T("Checks whether this device and connection are good enough to host a world: your network type, whether friends can reach you directly, the speed and delay to our relay, and how fast this device simulates a busy world. "
                + "It takes under a minute and uses about 15 MB of data."),
            13,
            AppTheme.TextSecondary));

        // The toggle only writes the flag; it rebuilds nothing on screen.
        AddChild(UiKit.ToggleRow(
            Loc.T("Include IP addresses in the report"),
            false,
            on => _includeAddresses = on));
        AddChild(UiKit.BodyLabel(
            Loc.T("Off by default. Your addresses are hidden in what you copy or save; leave it off unless we ask."),
            11,
            AppTheme.TextSecondary));

        _startButton = UiKit.DialogButton(Loc.T("START TEST"), OnStartPressed, primary: true);
        _startButton.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 52f));
        _startButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddChild(_startButton);

        // Refresh writes the share of finished probes into this bar as a value from 0 to 1.
        _progress = UiKit.ProgressBar(0d, 0d, 1d, 8f);
        _progress.Visible = false;
        AddChild(_progress);

        _stage = UiKit.BodyLabel("", 12, AppTheme.Accent);
        _stage.Visible = false;
        AddChild(_stage);

        // Child order sets the screen order: the verdict card sits above the probe rows, with the
        // report buttons below them.
        _verdict = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        AddChild(_verdict);

        _results = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _results.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        AddChild(_results);

        _actions = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        _actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _actions.AddChild(UiKit.DialogButton(Loc.T("COPY REPORT"), CopyReport));
        _actions.AddChild(UiKit.DialogButton(Loc.T("SAVE REPORT"), SaveReport));
        AddChild(_actions);

        _status = UiKit.BodyLabel("", 12, AppTheme.Accent);
        AddChild(_status);
    }

    /// <summary>
    /// Cancels a running test before its host releases the panel, so no probe
    /// keeps running behind a screen the player has left.
    /// </summary>
    public void Stop() => _run?.Cancel();

    /// <summary>
    /// Leaving the scene tree cancels any running test, the same as the host calling Stop.
    /// </summary>
    public override void _ExitTree() => Stop();

    /// <summary>
    /// False when there is no run yet, and false again once the run reports finished.
    /// </summary>
    private bool Running => _run is { IsFinished: false };

    /// <summary>Starts the test once the player has chosen to run it.</summary>
    public void Begin() => OnStartPressed();

    private void OnStartPressed()
    {
        // A second press while running cancels instead of restarting; the button stays disabled
        // until Finish re-enables it as RUN AGAIN once the run reports finished.
        if (Running)
        {
            _run?.Cancel();
            _startButton.Text = Loc.T("STOPPING");
            _startButton.Disabled = true;
            return;
        }

        // Every piece of per-run state is reset here, because Refresh and Finish compare against
        // it.
        _run = _start();
        _seenVersion = -1;
        _finishedShown = false;
        _shown.Clear();
        _expanded.Clear();
        foreach (Node child in _results.GetChildren())
        {
            child.QueueFree();
        }
        _verdict.Visible = false;
        _actions.Visible = false;
        _status.Text = "";
        _lastStageText = "";

        _startButton.Text = Loc.T("CANCEL TEST");
        _progress.Visible = true;
        _stage.Visible = true;
    }

    public override void _Process(double delta)
    {
        if (_run is not { } run)
        {
            return;
        }

        string stage = run.Stage;
        // Compared before translation, so Loc.T is not called on frames where the stage is
        // unchanged.
        if (stage != _lastStageText)
        {
            _lastStageText = stage;
            _stage.Text = Loc.T(stage);
        }

        int version = run.Version;
        if (version != _seenVersion)
        {
            _seenVersion = version;
            // A snapshot is taken only when the version moves, so frames without news cost
            // nothing.
            Refresh(run.Snapshot());
        }

        // This check comes after the refresh, so the last rows are drawn before the verdict
        // appears.
        if (run.IsFinished && !_finishedShown)
        {
            _finishedShown = true;
            Finish(run);
        }
    }

    /// <summary>Rebuilds only the rows that changed since the last frame.</summary>
    private void Refresh(IReadOnlyList<ProbeResult> snapshot)
    {
        // Every status other than Pending or Running counts as done, including any status that
        // shows as SKIPPED.
        int finished = 0;
        for (int i = 0; i < snapshot.Count; i++)
        {
            ProbeResult result = snapshot[i];
            if (result.Status is not (ProbeStatus.Pending or ProbeStatus.Running))
            {
                finished++;
            }

            // Grows both lists so index i exists; a new slot holds null, which never equals a
            // result, so its row is always built.
            while (_shown.Count <= i)
            {
                _shown.Add(null);
                _expanded.Add(false);
            }

            // Compared by reference: a row is rebuilt only when its result object changed.
            if (!ReferenceEquals(_shown[i], result))
            {
                _shown[i] = result;
                ReplaceRow(i, result);
            }
        }

        // An empty snapshot gives 0 rather than a division by zero; for example, 3 of 6 probes
        // done gives 0.5.
        _progress.Value = snapshot.Count == 0 ? 0d : (double)finished / snapshot.Count;
    }

    private void ReplaceRow(int index, ProbeResult result)
    {
        // When index is past the last child there is nothing to remove, and the new row is added
        // at the end.
        if (index < _results.GetChildCount())
        {
            Node old = _results.GetChild(index);
            // The open state is written back because the rebuilt row below
            // would otherwise start from its own default.
            if (old is UiDisclosure previous)
            {
                _expanded[index] = previous.Expanded;
            }
            // Removing before freeing updates the child count at once, since QueueFree only
            // deletes later. With five rows, replacing row 2 leaves four, AddChild puts the new
            // one at position 4, and MoveChild puts it back at 2.
            _results.RemoveChild(old);
            old.QueueFree();
        }

        Control row = BuildRow(index, result);
        _results.AddChild(row);
        _results.MoveChild(row, index);
    }

    private Control BuildRow(int index, ProbeResult result)
    {
        string title = StatusWord(result.Status) + "   " + Loc.T(result.Title);
        // Warn and Fail rows are always built open, so a row of that kind the player closed opens
        // again whenever it is rebuilt.
        bool open = _expanded[index] || result.Status is ProbeStatus.Warn or ProbeStatus.Fail;
        var row = UiKit.Disclosure(title, open);
        row.Body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));

        if (result.Summary.Length > 0)
        {
            row.Body.AddChild(UiKit.BodyLabel(Loc.T(result.Summary), 12, AppTheme.TextPrimary));
        }

        foreach (ProbeDetail d in result.Details)
        {
            // A hidden address shows a placeholder on screen too, not only in the
            // copyable report, or a glance at the panel would undo the setting.
            string value = d.IsAddress && !_includeAddresses ? Loc.T("(hidden)") : d.Value;
            row.Body.AddChild(UiKit.BodyLabel(Loc.F("{0}: {1}", Loc.T(d.Label), value), 11, AppTheme.TextSecondary));
        }

        if (!string.IsNullOrEmpty(result.Advice))
        {
            row.Body.AddChild(UiKit.BodyLabel(Loc.T(result.Advice), 12, AppTheme.Warning));
        }

        return row;
    }

    private void Finish(ConnectionTestRun run)
    {
        _startButton.Disabled = false;
        _startButton.Text = Loc.T("RUN AGAIN");
        _progress.Visible = false;
        _stage.Visible = false;

        // Without a report only the controls are reset; the verdict and the report buttons stay
        // hidden.
        ConnectionTestReport? report = run.Report;
        if (report is null)
        {
            return;
        }

        // Clears the card left by an earlier run before the new one is added.
        foreach (Node child in _verdict.GetChildren())
        {
            child.QueueFree();
        }
        _verdict.Visible = true;

        PanelContainer card = UiKit.Card(18f, 14f);
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        card.AddChild(body);

        if (run.WasCancelled)
        {
            body.AddChild(UiKit.StatusBadge(Loc.T("STOPPED"), AppTheme.TextDim));
            body.AddChild(UiKit.BodyLabel(
                Loc.T("The test was stopped before it finished, so the verdict below is partial."),
                12,
                AppTheme.TextSecondary));
        }

        HostVerdict verdict = report.Verdict;
        // Any level not named here shows as POOR, and LevelTint gives it the danger colour.
        body.AddChild(UiKit.StatusBadge(verdict.Level switch
        {
            HostLevel.Great => Loc.T("GREAT"),
            HostLevel.Good => Loc.T("GOOD"),
            HostLevel.Marginal => Loc.T("MARGINAL"),
            _ => Loc.T("POOR"),
        }, LevelTint(verdict.Level)));
        body.AddChild(UiKit.BodyLabel(Loc.T(verdict.Headline), 14, AppTheme.TextPrimary));

        if (verdict.Capacity.Length > 0)
        {
            body.AddChild(UiKit.BodyLabel(Loc.T(verdict.Capacity), 13, AppTheme.TextPrimary));
        }

        foreach (string reason in verdict.Reasons)
        {
            body.AddChild(UiKit.BodyLabel("• " + Loc.T(reason), 12, AppTheme.TextSecondary));
        }

        if (verdict.Advice.Count > 0)
        {
            body.AddChild(UiKit.SectionLabel(Loc.T("WHAT TO TRY")));
            foreach (string step in verdict.Advice)
            {
                body.AddChild(UiKit.BodyLabel("• " + Loc.T(step), 12, AppTheme.TextPrimary));
            }
        }

        _verdict.AddChild(card);
        // The report buttons appear only after a report exists, which is also when they have
        // something to copy or save.
        _actions.Visible = true;
    }

    /// <summary>
    /// Returns an empty string when there is no run or no report, and CopyReport then does nothing.
    /// </summary>
    private string ReportText() => _run?.Report?.ToText(_includeAddresses) ?? "";

    private void CopyReport()
    {
        string text = ReportText();
        if (text.Length == 0)
        {
            return;
        }
        DisplayServer.ClipboardSet(text);
        _status.Text = Loc.T("Report copied. Paste it into Discord.");
    }

    private void SaveReport()
    {
        ConnectionTestReport? report = _run?.Report;
        if (report is null)
        {
            return;
        }
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this runs safely on
            // every save.
            string root = Path.Combine(AppPaths.Root, ReportFolder);
            Directory.CreateDirectory(root);

            // The file name carries the time only, so no machine name or
            // address lands in it.
            string stamp = report.StartedUtc.ToString("yyyyMMdd-HHmmss");
            // The stamp comes from the report's start time, so saving the same run twice writes
            // over the same files.
            string path = Path.Combine(root, $"connection-test-{stamp}.txt");
            File.WriteAllText(path, report.ToText(_includeAddresses));

            // A JSON copy of the same report is saved next to it.
            File.WriteAllText(Path.ChangeExtension(path, ".json"), report.ToJson(_includeAddresses));

            _status.Text = Loc.F("Saved to {0}", path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file system and permission errors are caught; if the JSON write fails, the text
            // file already written stays on disk.
            _status.Text = Loc.T("Could not write the file. Use COPY REPORT instead.");
        }
    }

    /// <summary>
    /// Any status not named here shows as SKIPPED.
    /// </summary>
    private static string StatusWord(ProbeStatus status) => status switch
    {
        ProbeStatus.Pending => Loc.T("WAITING"),
        ProbeStatus.Running => Loc.T("RUNNING"),
        ProbeStatus.Pass => Loc.T("OK"),
        ProbeStatus.Warn => Loc.T("WARN"),
        ProbeStatus.Fail => Loc.T("FAIL"),
        _ => Loc.T("SKIPPED"),
    };

    /// <summary>
    /// Great and Good share the success colour; only the badge word tells them apart.
    /// </summary>
    private static UiColor LevelTint(HostLevel level) => level switch
    {
        HostLevel.Great or HostLevel.Good => AppTheme.Success,
        HostLevel.Marginal => AppTheme.Warning,
        _ => AppTheme.Danger,
    };
}
