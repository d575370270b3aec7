using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Inline progress readout — a single muted status line plus a thin bar — for
/// DesktopUpdater's download/unpack/restart. Hidden while the updater is idle,
/// so a normal launch shows nothing.
/// </summary>
public partial class UpdateProgressView : VBoxContainer {
    Label _status;
    ProgressBar _bar;
    /// <summary>The exact status text last applied to the widget.</summary>
    string _shownText;
    /// <summary>
    /// Null so the first frame always counts as a phase change, applying visibility and colour and
    /// raising PhaseChanged even when the updater starts out Idle.
    /// </summary>
    DesktopUpdater.Phase? _shownPhase;
    /// <summary>
    /// -1 never equals a computed value, so the first frame always sets the bar.
    /// </summary>
    double _shownValue = -1;
    public event System.Action<DesktopUpdater.Phase> PhaseChanged;
    public override void _Ready() {
        AddThemeConstantOverride("separation", (int)AppTheme.S(6f));
        _status = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_status);
        _bar = UiKit.ProgressBar(0);
        AddChild(_bar);
        Visible = false;
    }
    public override void _Process(double delta) {
        var phase = DesktopUpdater.Current;
        if (phase != _shownPhase) {
            _shownPhase = phase;
            var visible = phase != DesktopUpdater.Phase.Idle;
            if (Visible != visible) Visible = visible; // guard: no node notification every frame
            // On failure only the error line shows.
            _bar.Visible = phase != DesktopUpdater.Phase.Failed;
            _status.AddThemeColorOverride("font_color",
                phase == DesktopUpdater.Phase.Failed ? AppTheme.Danger : AppTheme.TextSecondary);
            PhaseChanged?.Invoke(phase);
        }
        // A floor of 1 keeps the percent division defined while the total is still 0. Example:
        // 45,678,000 of 120,000,000 bytes gives 38.065%, floored to 0.38.
        long total = System.Math.Max(1L, DesktopUpdater.TotalBytes), received = DesktopUpdater.ReceivedBytes;
        string text = phase switch {
            DesktopUpdater.Phase.Downloading => Loc.F("Downloading: {0:F0} of {1:F0} MB", received / 1e6, total / 1e6),
            DesktopUpdater.Phase.Verifying => Loc.T("Checking the download..."),
            DesktopUpdater.Phase.Unpacking => Loc.T("Unpacking..."),
            DesktopUpdater.Phase.Starting => Loc.T("Restarting to install..."),
            DesktopUpdater.Phase.Failed => DesktopUpdater.Error,
            _ => "",
        };
        // Reassign text only when it changes — each point of progress would
        // otherwise trigger a Label re-layout every download frame.
        if (text != _shownText) { _shownText = text; _status.Text = text; }
        // Whole-percent steps, so the bar is only touched when the shown value changes.
        double value = phase == DesktopUpdater.Phase.Downloading ? Mathf.Floor(100.0 * received / total) / 100.0 : 1.0;
        if (value != _shownValue) { _shownValue = value; _bar.Value = value; }
    }
}
