using System;
using Godot;
using GarleZa.UI;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// The stage Δv breakdown: one row per shown stage plus a total row, with columns for Δv, TWR,
/// burn time and mass. Refreshes at 4 Hz, or at once when the vessel changes. Each written cell
/// remembers the value that produced it, so an unchanged value is not written again.
/// </summary>
public sealed partial class StagesInstrument : IHudInstrument, IHudTitleActions, IHudCarryState
{
    const double RefreshSeconds = 0.25;

    readonly StageDeltaVBuffer _buffer = new StageDeltaVBuffer();
    double _sinceRefresh = double.MaxValue;

    DeckTable _table;
    DeckWindow _window;
    bool _vacuum;
    bool _hasContent;

    // The table's column indices, assigned when the control is built.
    int _number, _deltaV, _twr, _burn, _mass;

    // The stage row each shown row came from; -1 for the total.
    int[] _shownStage = new int[8];

    // What each written cell holds, KeysPerRow apart per shown row: the value that produced it,
    // so an unchanged value writes nothing. long.MinValue forces the next write.
    const int KeysPerRow = 6;
    long[] _keys = new long[8 * KeysPerRow];

    // The mini summary for the shown buffer, recomputed only when what it reads has ticked over.
    long _miniKey = long.MinValue;
    double _miniStage = double.NaN;
    double _miniTotal = double.NaN;
    bool _miniDirty = true;
    string _mini = "";

    // The stage the view was last scrolled to, so the same one is not revealed again.
    int _revealedStage = int.MinValue;

    public string Id => "stages";
    public string Title => Loc.T("Stages");
    public bool HasContent => _hasContent;
    public string EmptyText => Loc.T("Shows while the craft has fuel and engines");

    public string MiniSummary
    {
        get
        {
            if (_miniDirty)
            {
                _miniDirty = false;
                _mini = double.IsFinite(_miniTotal)
                    ? double.IsFinite(_miniStage)
                        ? Loc.F("{0} · {1} total", _miniStage, _miniTotal)
                        : Loc.F("{0} total", _miniTotal)
                    : "";
            }
            return _mini;
        }
    }

    public bool IsRelevant(HudContext context) =>
        context is not (HudContext.Docking or HudContext.Eva);

    public Control BuildContent()
    {
        _table = new DeckTable
        {
            Name = "Stages",
            Markers = true,
            StretchColumn = 0 // the name takes what's left
        };
        _number = _table.AddColumn(Loc.T("Stage"), "", DeckTable.Align.Left, 0f, 14);
        _deltaV = _table.AddColumn("Δv", "m/s", DeckTable.Align.Right, 52f, 14);
        _twr = _table.AddColumn(Loc.T("TWR"), "", DeckTable.Align.Right, 30f, 14);
        _burn = _table.AddColumn(Loc.T("Burn"), "", DeckTable.Align.Right, 36f, 14);
        _mass = _table.AddColumn(Loc.T("Mass"), "t", DeckTable.Align.Right, 40f, 14);
        Array.Fill(_keys, long.MinValue);
        return _table;
    }

    public void AddTitleActions(DeckWindow window)
    {
        _window = window;
        window.AddTitleAction(new DeckWindow.TitleAction
        {
            Text = Loc.T("VAC"),
            Tooltip = Loc.T("Show vacuum Δv and TWR"),
            // Lit while the vacuum figures are the ones showing.
            Lamp = () => _vacuum ? DeckAnnunciator.Lamp.Caution : DeckAnnunciator.Lamp.Off,
            Pressed = () =>
            {
                _vacuum = !_vacuum;
                _sinceRefresh = double.MaxValue;
                _table.SetHeader(_deltaV, _vacuum ? Loc.T("Δv vac") : "Δv", "m/s");
                _table.SetHeader(_twr, _vacuum ? Loc.T("TWR vac") : Loc.T("TWR"), "");
                Array.Fill(_keys, long.MinValue);
                _window?.QueueRedraw();
            },
        });
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
            return;
        _sinceRefresh = 0;

        StageDeltaVTable.Refresh(frame.World, frame.Vessel, _buffer);
        int current = _buffer.CurrentIndex;

        int shown = 0;
        for (int i = 0; i < _buffer.Count; i++)
            if (Visible(i, current))
                shown++;
        _hasContent = shown > 0;

        UpdateMini(current);
        if (!_hasContent)
        {
            _table.SetRowCount(0);
            return;
        }

        EnsureCapacity(shown + 1);
        _table.SetRowCount(shown + 1);
        _table.FooterFrom = shown; // the total rides below the rule
        var context = frame.Context;
        bool brightenActivated =
            context is HudContext.Ascent or HudContext.Orbit;
        int row = 0;
        int selected = -1;
        for (int i = 0; i < _buffer.Count; i++)
        {
            if (!Visible(i, current)) continue;
            if (i == current) selected = row;
            WriteStage(row, i, brightenActivated);
            row++;
        }
        WriteTotal(row);

        KeepCurrentInView(selected, frame.VesselChanged);
    }

    public object CaptureState() =>
        _window is { RevealPending: true } ? int.MinValue : _revealedStage;

    public void RestoreState(object state)
    {
        if (state is int stage)
            _revealedStage = stage;
    }

    // Scrolls the current stage into view when the vessel changed or the current stage itself
    // changed; otherwise the scroll position is left alone.
    private void KeepCurrentInView(int row, bool vesselChanged)
    {
        if (_window == null) return;
        int current = row >= 0 ? _buffer.Row(_shownStage[row]).Number : -1;
        if (current == _revealedStage && !vesselChanged) return;
        _revealedStage = current;
        if (row < 0) return; // nothing started; there is nothing to put in view
        var (top, height) = _table.RowSpan(row);
        _window.RevealContent(top, height);
    }

    private void EnsureCapacity(int rows)
    {
        if (_shownStage.Length >= rows) return;
        int size = Math.Max(rows, _shownStage.Length * 2);
        Array.Resize(ref _shownStage, size);
        var keys = new long[size * KeysPerRow];
        Array.Fill(keys, long.MinValue);
        Array.Copy(_keys, keys, _keys.Length); // slots only ever widen, in rows of KeysPerRow
        _keys = keys;
    }

    // Whether the row's slot holds something else than what the caller is about to write,
    // recording the new key either way.
    private bool Changed(int row, int slot, long key)
    {
        ref long stored = ref _keys[row * KeysPerRow + slot];
        if (stored == key) return false;
        stored = key;
        return true;
    }

    private void WriteTotal(int row)
    {
        _shownStage[row] = -1;
        _table.SetMarker(row, Colors.Transparent);
        if (Changed(row, 0, -2))
            _table.SetCell(row, _number, Loc.T("Total"), "", AppTheme.Deck.Label);
        double v = _vacuum ? _buffer.TotalDeltaVVacuum : _buffer.TotalDeltaV;
        if (Changed(row, 1, Key(v, 1)))
            Number(row, _deltaV, v, "#,0", AppTheme.Deck.Ink);
        if (Changed(row, 2, -2))
            _table.SetCell(row, _twr, "", "", AppTheme.Deck.Ink);

        if (Changed(row, 3, Key(_buffer.TotalBurnSeconds, 1)))
        {
            if (_buffer.TotalBurnSeconds > 0)
                _table.SetCell(row, _burn, Clock(_buffer.TotalBurnSeconds), "", AppTheme.Deck.Ink);
            else
                Missing(row, _burn);
        }

        if (Changed(row, 4, Key(_buffer.MassKg, 10)))
            Mass(row, _buffer.MassKg);
    }

    // A reading as a whole number at the given scale; a non-finite reading keys as long.MaxValue.
    private static long Key(double value, double scale) =>
        double.IsFinite(value) ? (long)Math.Round(value * scale) : long.MaxValue;

    private void Number(int row, int column, double value, string format, Color color)
    {
        if (!double.IsFinite(value))
        {
            Missing(row, column);
            return;
        }
        _table.SetCell(row, column, value.ToString(format), "", color);
    }

    // A reading with no value shows as a dash.
    private void Missing(int row, int column)
    {
        _table.SetCell(row, column, "--", "", AppTheme.Deck.Unit);
    }

    // The stack's mass in tonnes, with more decimals for lighter stacks. A stack that carries
    // no mass shows the dash.
    private void Mass(int row, double kg)
    {
        if (!double.IsFinite(kg) || kg <= 0)
        {
            Missing(row, _mass);
            return;
        }
        double t = kg / 1000;
        string format = t >= 100 ? "#,0" : t >= 10 ? "0.0" : "0.00";
        _table.SetCell(row, _mass, t.ToString(format), "", AppTheme.Deck.Ink);
    }

    // A burn time as minutes and seconds; an hour or more adds the hours column.
    internal static string Clock(double seconds)
    {
        long whole = (long)Math.Round(seconds);
        if (whole < 3600)
            return string.Format("{0}:{1:00}", whole / 60, whole % 60);
        return string.Format("{0}:{1:00}:{2:00}", whole / 3600, whole / 60 % 60, whole % 60);
    }
}
