/*
 * Shows a compact deck panel with live counts for the active vessel's parts, dock bonds, solar
 * panels, engines, lights and stored charge, along with pairs of buttons that send bulk station
 * commands. The buttons do not change the vessel themselves: each tap plays a click and passes its
 * command to whatever handler is set on CommandRequested. On each frame while the panel is
 * visible, it gets the vessel from VesselGetter, summarises it, and rewrites the grid only when
 * the summary key has changed.
 */
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>Active-vessel station controls: solar arrays, engines, and lights — related parts toggled in one gesture.</summary>
public partial class StationManagerPanel : DeckContextPanel
{
    /// <summary>
    /// Snapshot of every displayed value, so record-struct equality lets RefreshSummary skip grid
    /// updates when nothing has changed. Charge is stored as tenths of a kWh to follow the
    /// one-decimal display, so 12.34 kWh becomes 123, and changes finer than the shown precision do
    /// not alter the key.
    /// </summary>
    private readonly record struct StationSummaryKey(
        int Parts,
        int Bonds,
        int SolarOpen,
        int Solar,
        int EnginesOn,
        int Engines,
        int LightsOn,
        int Lights,
        long ChargeTenths);

    private DeckReadoutGrid _summary;
    private StationSummaryKey _lastSummary;
    /// <summary>
    /// Whether a vessel was present on the last refresh; when this changes, the grid's visibility
    /// is toggled.
    /// </summary>
    private bool _hasSummary;

    public System.Action<StationCommand> CommandRequested { get; set; }
    public System.Func<Vessel> VesselGetter { get; set; }

    /// <summary>
    /// These row indices must follow the AddRow order in _Ready, or values will be written into the
    /// wrong rows.
    /// </summary>
    private const int PartsRow = 0;
    private const int BondsRow = 1;
    private const int SolarRow = 2;
    private const int EnginesRow = 3;
    private const int LightsRow = 4;
    private const int ChargeRow = 5;

    public override void _Ready()
    {
        base._Ready();
        Title = Loc.T("Space station");
        Width = 200f;
        var column = Body;

        _summary = new DeckReadoutGrid { MinValueWidth = 56f };
        _summary.AddRow(Loc.T("Parts"));
        _summary.AddRow(Loc.T("Dock bonds"));
        _summary.AddRow(Loc.T("Solar panels"));
        _summary.AddRow(Loc.T("Engines"));
        _summary.AddRow(Loc.T("Lights"));
        _summary.AddRow(Loc.T("Charge"));
        column.AddChild(_summary);

        AddSection(column, Loc.T("Solar panels"),
            (Loc.T("Open all"), StationCommand.OpenAllSolarPanels),
            (Loc.T("Close all"), StationCommand.CloseAllSolarPanels));
        AddSection(column, Loc.T("Engines"),
            (Loc.T("Enable all"), StationCommand.EnableAllEngines),
            (Loc.T("Disable all"), StationCommand.DisableAllEngines));
        AddSection(column, Loc.T("Lights"),
            (Loc.T("Enable all"), StationCommand.EnableAllLights),
            (Loc.T("Disable all"), StationCommand.DisableAllLights));
    }

    private void AddSection(
        VBoxContainer column,
        string text,
        params (string Label, StationCommand Command)[] actions)
    {
        column.AddChild(new DeckRule { Vertical = false });
        column.AddChild(new DeckText { Text = text, Color = AppTheme.Deck.Label });
        var row = new HBoxContainer();
        row.AddThemeConstantOverride(
            "separation",
            Mathf.RoundToInt(AppTheme.Deck.S(4f)));
        foreach (var (label, command) in actions)
        {
            var buttonCommand = command;
            var deckButton = new DeckKey
            {
                Text = label,
                Touch = AppTheme.IsMobile,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            // A tap plays the UI click if an audio instance exists and then raises
            // CommandRequested; if nothing is subscribed, the tap only clicks.
            TouchTapHandler.Attach(deckButton, () =>
            {
                UiAudio.Instance?.PlayClick();
                CommandRequested?.Invoke(buttonCommand);
            });
            row.AddChild(deckButton);
        }
        column.AddChild(row);
    }

    public override void _Process(double delta)
    {
        // Hidden panels skip the per-frame summary work.
        if (!Visible) return;
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var vessel = VesselGetter?.Invoke();
        var hasVessel = vessel != null;
        if (hasVessel != _hasSummary)
        {
            _hasSummary = hasVessel;
            _summary.Visible = hasVessel;
            // Clearing the cached key when a vessel appears or disappears makes the next
            // comparison start fresh instead of matching the previous vessel's values.
            _lastSummary = default;
        }
        if (vessel == null) return;
        var s = StationOps.Summarize(vessel);
        var charge = vessel.State.ChargeKwh;
        var key = new StationSummaryKey(
            s.PartCount,
            s.DockBondCount,
            s.SolarPanelsOpen,
            s.SolarPanelCount,
            s.EnginesEnabled,
            s.EngineCount,
            s.LightsOn,
            s.LightCount,
            charge > 0.0 ? (long)System.Math.Round(charge * 10.0) : -1L);
        if (key == _lastSummary) return;
        _lastSummary = key;
        _summary.SetValue(PartsRow, s.PartCount.ToString(), "", AppTheme.Deck.Ink);
        _summary.SetValue(BondsRow, s.DockBondCount.ToString(), "", AppTheme.Deck.Ink);
        _summary.SetValue(SolarRow, $"{s.SolarPanelsOpen}/{s.SolarPanelCount}", Loc.T("open"), AppTheme.Deck.Ink);
        _summary.SetValue(EnginesRow, $"{s.EnginesEnabled}/{s.EngineCount}", Loc.T("on"), AppTheme.Deck.Ink);
        _summary.SetValue(LightsRow, $"{s.LightsOn}/{s.LightCount}", Loc.T("on"), AppTheme.Deck.Ink);
        _summary.SetRowVisible(ChargeRow, charge > 0.0);
        if (charge > 0.0)
            _summary.SetValue(ChargeRow, charge.ToString("0.#"), "kWh", AppTheme.Deck.Ink);
    }

    /// <summary>Refresh the summary, then open beside the given button.</summary>
    public void OpenBeside(Rect2 buttonGlobalRect)
    {
        // The summary is refreshed first because _Process skips hidden panels, so the grid could
        // otherwise show stale values at the moment it opens.
        RefreshSummary();
        Open(buttonGlobalRect);
    }
}
