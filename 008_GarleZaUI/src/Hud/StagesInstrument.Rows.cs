using System;
using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>The stage rows and the mini summary of the stage Δv breakdown.</summary>
public sealed partial class StagesInstrument
{
    // A stage shows from the one being flown on, while it still has fuel and engines to burn it;
    // with no such stage nothing shows.
    private bool Visible(int index, int current)
    {
        if (current < 0 || index < current) return false;
        ref StageDeltaVRow stage = ref _buffer.Row(index);
        return stage.FuelKg > 0 && stage.EngineCount > 0;
    }

    // The current stage's Δv and the total, in whole metres per second as the table shows them.
    private void UpdateMini(int current)
    {
        double total = !_hasContent ? double.NaN
            : Math.Round(_vacuum ? _buffer.TotalDeltaVVacuum : _buffer.TotalDeltaV);
        double stage = current < 0 ? double.NaN
            : Math.Round(_vacuum ? _buffer.Row(current).DeltaVVacuum : _buffer.Row(current).DeltaV);
        long key = Key(total, 1) * 31 + Key(stage, 1);
        if (key == _miniKey) return;
        _miniKey = key;
        _miniTotal = total;
        _miniStage = stage;
        _miniDirty = true;
    }

    private void WriteStage(int row, int index, bool brightenActivated)
    {
        _shownStage[row] = index;
        ref StageDeltaVRow stage = ref _buffer.Row(index);
        // The stage being flown is marked; while the craft climbs or orbits it reads in full ink,
        // above the stages queued behind it.
        bool lit = stage.IsCurrent && brightenActivated;
        if (Changed(row, 5, stage.IsCurrent ? (lit ? 2 : 1) : 0))
            _table.SetMarker(row, stage.IsCurrent ? AppTheme.Deck.Cyan : Colors.Transparent);
        if (Changed(row, 0, stage.Number * 4L + (lit ? 2 : 0) + (stage.IsCurrent ? 1 : 0)))
        {
            string name = string.IsNullOrEmpty(stage.Tag)
                ? stage.Number.ToString()
                : stage.Number + " " + stage.Tag;
            _table.SetCell(row, _number, name, "",
                lit ? AppTheme.Deck.Ink : stage.IsCurrent ? AppTheme.Deck.Title : AppTheme.Deck.Label);
        }

        double v = _vacuum ? stage.DeltaVVacuum : stage.DeltaV;
        if (Changed(row, 1, Key(v, 1)))
            Number(row, _deltaV, v, "#,0", AppTheme.Deck.Ink);
        double twr = _vacuum ? stage.TwrVacuum : stage.Twr;
        if (Changed(row, 2, Key(twr, 100)))
            Number(row, _twr, twr, "0.00", twr < 1 ? AppTheme.Deck.Amber : AppTheme.Deck.Ink);

        if (Changed(row, 3, Key(stage.BurnSeconds, 1)))
        {
            if (stage.BurnSeconds > 0)
                _table.SetCell(row, _burn, Clock(stage.BurnSeconds), "", AppTheme.Deck.Ink);
            else
                Missing(row, _burn);
        }

        if (Changed(row, 4, Key(stage.StartMassKg, 10)))
            Mass(row, stage.StartMassKg);
    }
}
