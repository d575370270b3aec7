using System;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>The fuel-group rows and the mini summary of the resources instrument.</summary>
public sealed partial class ResourcesInstrument
{
    private void WriteGroup(int row)
    {
        ref readonly ResourceGroupRow group = ref _sampler[row];
        var name = GroupName(in group);
        // A row that showed another group before has everything repainted.
        if (_names[row] != name || _tags[row] != group.Tag)
        {
            _names[row] = name;
            _tags[row] = group.Tag;
            for (var i = 0; i < KeysPerRow; i++) _keys[row * KeysPerRow + i] = long.MinValue;
            _table.SetCell(row, _name, name, "", AppTheme.Deck.Label);
        }

        var fraction = group.Fraction;
        _table.SetBar(row, _bar, (float)(double.IsFinite(fraction) ? fraction : 0d), FillColor(fraction));

        if (Changed(row, 0, MassKey(group.AmountKg)))
        {
            MassText(group.AmountKg, out var value, out var unit);
            _table.SetCell(row, _amount, value, unit, group.AmountKg > 0 ? AppTheme.Deck.Ink : AppTheme.Deck.Red);
        }

        // The sampler's flow is positive while the group drains; the cell shows the draw, so the
        // net handed to FlowText is its negation. Below a tenth of a kilogram a second it reads "--".
        var flow = group.FlowKgPerSecond;
        var moving = double.IsFinite(flow) && Math.Abs(flow) >= 0.05;
        if (Changed(row, 1, moving ? (long)Math.Round(flow * 10) : long.MaxValue))
        {
            if (!moving) Missing(row, _flow);
            else
            {
                FlowText(-flow, out var value, out var unit);
                _table.SetCell(row, _flow, value, unit, AppTheme.Deck.Ink);
            }
        }

        var seconds = group.SecondsLeft;
        var timed = double.IsFinite(seconds) && seconds > 0;
        if (Changed(row, 2, timed ? PowerClockKey(seconds) : long.MaxValue))
        {
            if (!timed) Missing(row, _time);
            else _table.SetCell(row, _time, PowerClock(seconds), "", FillColor(fraction));
        }
    }

    // Whole percent of all the fuel left and of the battery's charge; -1 when the craft carries none.
    private void UpdateMini()
    {
        double amount = 0, capacity = 0;
        for (var i = 0; i < _sampler.Count; i++)
        {
            amount += _sampler[i].AmountKg;
            capacity += _sampler[i].CapacityKg;
        }
        var fuel = capacity > 0 ? (int)Math.Round(100 * Math.Clamp(amount / capacity, 0d, 1d)) : -1;
        var charge = _sampler.MaxChargeKwh > 0 && double.IsFinite(_sampler.ChargeFraction)
            ? (int)Math.Round(100 * Math.Clamp(_sampler.ChargeFraction, 0d, 1d)) : -1;
        long key = ((long)fuel << 32) | (uint)charge;
        if (key == _miniKey) return;
        _miniKey = key;
        _miniFuel = fuel;
        _miniCharge = charge;
        _miniDirty = true;
    }
}
