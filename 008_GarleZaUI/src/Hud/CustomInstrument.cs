/*
 * Builds a HUD panel from a player-made definition and keeps it current each frame. BuildContent
 * walks the definition's rows once and turns them into stat and formula grid rows, bars and notes,
 * plus a row of action keys. Each shown row gets a Slot, and the sensor needs of every stat and
 * formula are merged. Refresh runs at most every 0.1 s, or at once when the vessel changes: it
 * samples stats, evaluates formulas within an instruction budget starting from a saved cursor, and
 * enables or disables program-signal keys. BuildContent must run before Refresh, because the slots
 * and needs are only filled in BuildContent.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim.Readout;
using GarleZa.UI;
using AppLoc = GarleZa.Loc;

namespace GarleZa.UI.Hud;

/// <summary>
/// A patch panel the player drew: numeric stats, formula rows, bars, notes; buttons at the foot.
/// </summary>
public sealed class CustomInstrument : IHudInstrument
{
    /// <summary>
    /// A vessel change skips this wait, so a new vessel never shows the old vessel's readings.
    /// </summary>
    const double RefreshSeconds = 0.1;

    /// <summary>Formula instructions one refresh may spend on this instrument.</summary>
    public const int InstructionBudget = 2048;

    /// <summary>
    /// These are the smallest widths in design units. The label width grows to fit the widest bar
    /// label, and the value width can only grow, at runtime, in GrowBarValues.
    /// </summary>
    const float BarLabelMin = 72f;
    const float BarValueMin = 56f;

    readonly CustomInstrumentDef _def;
    readonly HudServices _services;
    readonly ReadoutSampler _sampler = new();
    readonly List<Slot> _slots = new();
    readonly List<Slot> _formulaSlots = new();
    readonly List<(CustomInstrumentButton Def, DeckKey Button)> _buttons = new();

    ReadoutNeeds _statNeeds;
    ProgramSensorNeeds _formulaNeeds;
    bool _hasStats;
    int _formulaCursor;
    /// <summary>
    /// Starting at MaxValue makes the first Refresh run at once instead of waiting a full interval.
    /// </summary>
    double _sinceRefresh = double.MaxValue;

    float _barValueWidth = BarValueMin;
    readonly List<DeckBar> _bars = new();
    /// <summary>
    /// This is the first row that is not a note. MiniSummary stays empty until that row has printed
    /// a reading.
    /// </summary>
    Slot? _summarySlot;

    public CustomInstrument(CustomInstrumentDef def, HudServices services)
    {
        _def = def;
        _services = services;
    }

    public CustomInstrumentDef Def => _def;
    public string Id => _def.InstrumentId;
    public string Title => _def.Title;
    public bool HasContent => true;
    public string EmptyText => "";
    public string MiniSummary => _summarySlot?.Printed ?? "";

    public bool IsRelevant(HudContext context) => true;

    public Control BuildContent()
    {
        var stack = new VBoxContainer { Name = "Custom", MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2)));

        // Stat and formula rows that follow each other share one grid. A bar or a note sets grid
        // to null, so the next stat or formula starts a new grid below it.
        DeckReadoutGrid? grid = null;
        var barLabel = BarLabelMin;
        foreach (var row in _def.Rows)
        {
            var slot = new Slot { Row = row };
            switch (row.Kind)
            {
                // A Stat row with no Stat value fails this guard and falls to default, so it gets
                // no slot.
                case CustomRowKind.Stat when row.Stat is { } stat:
                    grid ??= AddGrid(stack);
                    slot.Grid = grid;
                    slot.GridRow = grid.AddRow(row.Label ?? "");
                    // The row stays hidden until RefreshStat gets a key other than long.MinValue.
                    grid.SetRowVisible(slot.GridRow, false);
                    _statNeeds |= ReadoutCatalog.NeedsOf(stat);
                    _hasStats = true;
                    break;

                case CustomRowKind.Formula:
                    grid ??= AddGrid(stack);
                    slot.Grid = grid;
                    slot.GridRow = grid.AddRow(RowLabel(row));
                    // A formula that fails to compile still gets a slot, and its row later shows
                    // Error.
                    slot.Formula = HudFormula.Compile(row.Formula);
                    AddFormula(slot);
                    break;

                case CustomRowKind.Bar:
                    grid = null;
                    slot.Formula = HudFormula.Compile(row.Formula);
                    if (row.MaxFormula is not null)
                        slot.Max = HudFormula.Compile(row.MaxFormula);
                    slot.Bar = new DeckBar { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                    slot.Bar.Set(RowLabel(row), "", 0f, AppTheme.Deck.Ink);
                    // Every bar takes the widest label seen, but never less than BarLabelMin, so
                    // the bars line up.
                    barLabel = Mathf.Max(barLabel, DesignWidth(RowLabel(row)));
                    stack.AddChild(slot.Bar);
                    _bars.Add(slot.Bar);
                    AddFormula(slot);
                    break;

                case CustomRowKind.Text:
                    grid = null;
                    stack.AddChild(new DeckNote { Text = row.Text ?? "" });
                    break;

                default:
                    // `continue` skips the summary and slot steps, so unknown kinds leave no
                    // trace.
                    continue;
            }
            if (row.Kind != CustomRowKind.Text) _summarySlot ??= slot;
            _slots.Add(slot);
        }
        // The widths are applied only after every bar exists, because a later bar may have a wider
        // label.
        foreach (var bar in _bars)
        {
            bar.LabelWidth = barLabel;
            bar.ValueWidth = _barValueWidth;
        }

        if (_def.Buttons.Count > 0)
        {
            // The divider appears only when rows sit above the keys.
            if (_def.Rows.Count > 0) stack.AddChild(new DeckRule { Vertical = false });
            var flow = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            flow.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
            flow.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
            stack.AddChild(flow);
            foreach (var button in _def.Buttons)
            {
                var key = new DeckKey { Text = button.Label, TooltipText = ActionHint(button) };
                var bound = button;
                // If RunAction is null, pressing the key does nothing.
                key.Pressed += () => _services.RunAction?.Invoke(bound);
                flow.AddChild(key);
                _buttons.Add((button, key));
            }
        }
        return stack;
    }

    static DeckReadoutGrid AddGrid(Control column)
    {
        var grid = new DeckReadoutGrid();
        column.AddChild(grid);
        return grid;
    }

    void AddFormula(Slot slot)
    {
        _formulaSlots.Add(slot);
        var formula = slot.Formula;
        if (formula is { IsValid: true })
            _formulaNeeds = HudFormulaContext.Union(_formulaNeeds, formula.Needs);
        var max = slot.Max;
        if (max is { IsValid: true })
            _formulaNeeds = HudFormulaContext.Union(_formulaNeeds, max.Needs);
    }

    /// <summary>
    /// An unnamed formula row shows its own text as the label, so a sum of two readouts is still
    /// recognisable on the deck; the name box is optional.
    /// </summary>
    static string RowLabel(CustomInstrumentRow row)
        => string.IsNullOrEmpty(row.Label) ? row.Formula ?? "" : row.Label;

    static float DesignWidth(string text) => DeckBar.DesignWidth(text);

    static string ActionHint(CustomInstrumentButton button) => button.Action switch
    {
        HudActionKind.Stage => AppLoc.T("Fire the next stage"),
        HudActionKind.ToggleSas => AppLoc.T("Turn SAS on or off"),
        HudActionKind.ToggleRcs => AppLoc.T("Turn RCS on or off"),
        HudActionKind.ToggleEngines => AppLoc.T("Turn the engines on or off"),
        HudActionKind.WarpTo => AppLoc.F("Warp to {0}", HudActionText.EventName(button.WarpTarget)),
        HudActionKind.OpenMap => AppLoc.T("Open the map"),
        HudActionKind.ProgramSignal => AppLoc.F("Press the program's {0} button", button.Signal!),
        _ => "",
    };

    public void Refresh(HudFrame frame)
    {
        // Time builds up across skipped frames, so the 0.1 s interval is measured in real time.
        _sinceRefresh += frame.RealDelta;
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
            return;
        _sinceRefresh = 0;
        if (frame.VesselChanged) _sampler.Reset();

        if (_hasStats)
        {
            var sample = _sampler.Sample(frame.World, frame.Vessel, _statNeeds);
            // Only Stat slots are handled here. Formula and bar slots are refreshed through
            // _formulaSlots.
            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                switch (slot.Row.Kind)
                {
                    case CustomRowKind.Stat: RefreshStat(slot, in sample); break;
                }
            }
        }

        if (_formulaSlots.Count > 0)
        {
            // One context, built with the merged needs, serves every formula in this refresh.
            var context = _services.Formulas.For(
                frame.World, frame.Vessel, _services.TimeWarp(), _formulaNeeds);
            RefreshFormulas(context);
        }

        for (var i = 0; i < _buttons.Count; i++)
        {
            var (def, button) = _buttons[i];
            if (def.Action != HudActionKind.ProgramSignal) continue;
            // The key is switched off while the running program lacks the named signal. The
            // property is written only when its value changes.
            var disabled = !_services.ProgramHasSignal(def.Signal ?? "");
            if (button.Disabled != disabled) button.Disabled = disabled;
        }
    }

    static void RefreshStat(Slot slot, in ReadoutSample sample)
    {
        // The `!` holds because only Stat rows with a value reach this method.
        var stat = slot.Row.Stat!.Value;
        var grid = slot.Grid!;
        var key = ReadoutText.Key(stat, in sample);
        // long.MinValue means the reading is not available. It is also the starting Key, so the
        // first available reading always counts as a change and gets drawn.
        var visible = key != long.MinValue;
        grid.SetRowVisible(slot.GridRow, visible);
        if (!visible || key == slot.Key) return;
        slot.Key = key;

        // An unnamed stat takes its label from the readout, and that label is refreshed whenever
        // the value changes.
        if (string.IsNullOrEmpty(slot.Row.Label))
            grid.SetLabel(slot.GridRow, DeckReadoutText.Label(stat, in sample));
        DeckReadoutText.Value(stat, in sample, out var value, out var unit);
        grid.SetValue(slot.GridRow, value, unit, ToneColor(ReadoutText.Tone(stat, in sample)));
        slot.Printed = Printed(string.IsNullOrEmpty(slot.Row.Label)
            ? DeckReadoutText.Label(stat, in sample) : slot.Row.Label, value, unit);
    }

    /// <summary>A reading joins the label, the value and its unit the way the grid shows them.</summary>
    static string Printed(string label, string value, string unit)
        => unit.Length > 0 ? $"{label} {value} {unit}" : $"{label} {value}";

    /// <summary>
    /// A refresh spreads over the instrument's formulas instead of one frame paying them all.
    /// The first formula always evaluates, a heavy one can never be starved.
    /// </summary>
    void RefreshFormulas(HudFormulaContext context)
    {
        var count = _formulaSlots.Count;
        var spent = 0;
        for (var i = 0; i < count; i++)
        {
            // Example: three formulas costing 1500, 1000 and 600, with the cursor at 0. Index 0
            // spends 1500; index 1 would reach 2500, which is over 2048, so the cursor becomes 1.
            // On the next refresh, 1000 plus 600 gives 1600, then index 0 would reach 3100, so the
            // cursor returns to 0.
            var index = (_formulaCursor + i) % count;
            var slot = _formulaSlots[index];
            var cost = (slot.Formula?.Cost ?? 0) + (slot.Max?.Cost ?? 0);
            // The i > 0 test means the first formula runs even when its cost alone is over the
            // budget.
            if (i > 0 && spent + cost > InstructionBudget)
            {
                _formulaCursor = index;
                return;
            }
            spent += cost;

            if (slot.Bar is { } bar) RefreshBar(slot, bar, context);
            else RefreshFormulaRow(slot, context);
        }
        // Every formula ran this time, so the next refresh starts again from the first.
        _formulaCursor = 0;
    }

    static void RefreshFormulaRow(Slot slot, HudFormulaContext context)
    {
        var grid = slot.Grid!;
        var row = slot.Row;
        if (slot.Formula is not { IsValid: true } formula)
        {
            // long.MaxValue marks the error state, so the Error text is written once and not
            // redrawn each refresh.
            if (slot.Key != long.MaxValue)
            {
                slot.Key = long.MaxValue;
                grid.SetText(slot.GridRow, AppLoc.T("Error"), AppTheme.Deck.Amber);
            }
            return;
        }
        formula.Evaluate(context, out var value);
        var key = HudValueFormat.Key(value, formula.Type, row.Unit, row.Decimals);
        if (key == slot.Key) return;
        slot.Key = key;

        HudValueFormat.Format(value, formula.Type, row.Unit, row.Decimals, out var text, out var unit);
        // A value that is not finite is drawn in the label color, not in ink.
        grid.SetValue(slot.GridRow, text, unit, double.IsFinite(value) ? AppTheme.Deck.Ink : AppTheme.Deck.Label);
        slot.Printed = Printed(RowLabel(row), text, unit);
    }

    void RefreshBar(Slot slot, DeckBar bar, HudFormulaContext context)
    {
        var row = slot.Row;
        var label = RowLabel(row);
        if (slot.Formula is not { IsValid: true } formula || (slot.Max is not null && !slot.Max.IsValid))
        {
            if (slot.Key != long.MaxValue)
            {
                slot.Key = long.MaxValue;
                bar.Set(label, AppLoc.T("Error"), 0, AppTheme.Deck.Amber);
            }
            return;
        }

        formula.Evaluate(context, out var value);
        // The row's fixed maximum is used unless a max formula exists, and the formula's result
        // then replaces it. When neither exists, max is NaN, `max > 0` is false, and the fraction
        // is 0.
        var max = row.MaxValue ?? double.NaN;
        slot.Max?.Evaluate(context, out max);
        // Example: a value of 30 against a max of 120 gives 0.25, and a value of 200 is clamped to
        // 1.
        var fraction = double.IsFinite(value) && max > 0 ? (float)Math.Clamp(value / max, 0, 1) : 0f;

        var key = HudValueFormat.Key(value, formula.Type, row.Unit, row.Decimals);
        if (key != slot.Key)
        {
            slot.Key = key;
            HudValueFormat.Format(value, formula.Type, row.Unit, row.Decimals, out var text, out var unit);
            slot.BarValue = unit.Length > 0 ? $"{text} {unit}" : text;
            slot.Printed = $"{label} {slot.BarValue}";
            GrowBarValues(slot.BarValue);
        }
        // The fraction is stored and drawn on every evaluation, even when the text key has not
        // changed.
        slot.BarFraction = fraction;
        bar.Set(label, slot.BarValue, fraction, AppTheme.Deck.Ink);
    }

    void GrowBarValues(string text)
    {
        // The extra 4 units are padding. The width only grows, so values do not jitter, and all
        // bars are updated together so they stay aligned.
        var need = DesignWidth(text) + 4;
        if (need <= _barValueWidth) return;
        _barValueWidth = Mathf.Ceil(need);
        foreach (var bar in _bars)
        {
            bar.ValueWidth = _barValueWidth;
            bar.UpdateMinimumSize();
            bar.QueueRedraw();
        }
    }

    static Color ToneColor(ReadoutTone tone) => tone switch
    {
        ReadoutTone.Warn => AppTheme.Deck.Amber,
        ReadoutTone.Danger => AppTheme.Deck.Red,
        _ => AppTheme.Deck.Ink,
    };

    /// <summary>
    /// Slot holds one row's widgets, compiled formulas and last output. Key caches the last
    /// formatted result, so widgets are touched only when the shown text changes.
    /// </summary>
    sealed class Slot
    {
        public required CustomInstrumentRow Row;
        public DeckReadoutGrid? Grid;
        /// <summary>
        /// The value stays -1 for bars, which have no grid row.
        /// </summary>
        public int GridRow = -1;
        public DeckBar? Bar;
        public HudFormula? Formula;
        public HudFormula? Max;

        /// <summary>
        /// long.MinValue is the starting value and also means a stat is unavailable.
        /// RefreshFormulaRow and RefreshBar use long.MaxValue to mark the Error state.
        /// </summary>
        public long Key = long.MinValue;
        public float BarFraction;
        public string BarValue = "";
        public string Printed = "";
    }
}
