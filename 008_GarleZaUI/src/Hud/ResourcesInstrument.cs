using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// Fuel by burn group: one bar per group of tanks that burns together, with what is left, the net flow,
/// and the time that flow leaves it.
/// </summary>
/// <remarks>
/// The rows are the <i>group</i> rather than the tank. A craft carries a dozen tanks and two or three
/// burns, and the number that matters is the burn's, shared between every tank that lights with it. A
/// group that knows its fuel is named after it; one bound to a stage is named after the stage.
/// <para>
/// Rates are a <i>net</i> over the last refresh, and the battery and fuel cells close the list in the
/// same columns.
/// </para>
/// </remarks>
public sealed partial class ResourcesInstrument : IHudInstrument, IHudWindowScroll
{
    private const double RefreshSeconds = 0.25;
    /// <summary>
    /// A fill below 15 % reads amber (see FillColor).
    /// </summary>
    private const double LowFraction = 0.15;

    /// <summary>Below this many seconds of battery left the time cell reads amber.</summary>
    private const double BatteryCautionSeconds = 600d;

    /// <summary>Change-marker slots kept per row.</summary>
    private const int KeysPerRow = 5;

    private const string BatteryName = "Battery";
    private const string FuelCellsName = "Fuel cells";

    /// <inheritdoc/>
    /// <remarks>
    /// A craft with more groups than fit reaches the rest by dragging the list.
    /// </remarks>
    public float MaxBodyShare => MaxListFraction;

    /// <summary>Past this share of the window the rows scroll rather than grow the window to hold them.</summary>
    private const float MaxListFraction = 0.5f;

    /// <summary>
    /// The table. Its rows are counted each refresh, and its cells are written from the sampler.
    /// </summary>
    private DeckTable _table;

    private int _name;
    private int _bar;
    private int _amount;
    private int _flow;
    private int _time;

    private readonly ResourceRatesSampler _sampler = new();
    private double _sinceRefresh = double.MaxValue;
    private bool _hasContent;

    /// <summary>Change markers, <see cref="KeysPerRow"/> slots per row.</summary>
    private long[] _keys = new long[6 * KeysPerRow];

    /// <summary>
    /// The name each row was last painted with; a row whose name changes has its markers reset and
    /// repaints.
    /// </summary>
    private string[] _names = new string[6];

    /// <summary>
    /// _names, _tags and _keys start at six rows and grow together in EnsureCapacity, so a row
    /// index is valid in all three or in none.
    /// </summary>
    private string[] _tags = new string[6];

    public string Id => "resources";
    public string Title => Loc.T("Resources");
    public bool HasContent => _hasContent;
    public string EmptyText => Loc.T("Shows while the craft carries fuel or batteries");

    /// <summary>
    /// The leftover of each kind that matters, refreshed only when a figure it is built from has
    /// actually changed: this is read every frame, so building it every frame would build a string
    /// sixty times a second to say what did not move.
    /// </summary>
    private long _miniKey = long.MinValue;
    private int _miniFuel = -1;
    private int _miniCharge = -1;
    private bool _miniDirty = true;
    private string _mini = "";

    /// <summary>
    /// Fuel first, charge after it: the leftover of each kind, so the minimized title says the same
    /// figures the window does without restating every row.
    /// </summary>
    public string MiniSummary
    {
        get
        {
            // The string is rebuilt only while it is marked dirty; every other read returns the
            // cached one.
            if (!_miniDirty) return _mini;
            _miniDirty = false;
            var fuel = _miniFuel >= 0 ? Loc.F("Fuel {0} %", _miniFuel) : "";
            var charge = _miniCharge >= 0 ? Loc.F("Battery {0} %", _miniCharge) : "";
            // The dot is added only when both parts are present, so a craft with only fuel or only
            // a battery shows a single figure.
            _mini = fuel.Length > 0 && charge.Length > 0 ? fuel + " · " + charge : fuel + charge;
            return _mini;
        }
    }

    public bool IsRelevant(HudContext context) => context != HudContext.Eva;

    public Control BuildContent()
    {
        _table = new DeckTable
        {
            Name = "Resources",
            StretchColumn = 1,
        };
        _name = _table.AddColumn(Loc.T("Tank"), "", DeckTable.Align.Left, 0f, 12);
        _bar = _table.AddBarColumn(56f, "");
        _amount = _table.AddColumn(Loc.T("Left"), "", DeckTable.Align.Right, 44f, 14);
        _flow = _table.AddColumn(Loc.T("Flow"), "", DeckTable.Align.Right, 40f, 14);
        _time = _table.AddColumn(Loc.T("Time"), "", DeckTable.Align.Right, 34f, 14);
        // Every slot starts at long.MinValue, so the first comparison in each one counts as a
        // change and paints.
        Array.Fill(_keys, long.MinValue);

        _table.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _table.SizeFlagsVertical = Control.SizeFlags.Fill;
        return _table;
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged) return;
        _sinceRefresh = 0;

        // New vessel, new baselines: zero rates now rather than a spurious flow at the seam.
        if (frame.VesselChanged) _sampler.Reset();
        _sampler.Sample(frame.World, frame.Vessel);

        var fuelRows = _sampler.Count;

        // The battery row follows the fuel groups and only shows when the craft stores charge; the fuel
        // cell row follows it when the blueprint carries fuel cells. The footer starts at the battery
        // when there are fuel rows above it.
        var batteryRow = _sampler.MaxChargeKwh > 0;
        // The pattern also needs a blueprint, so a vessel without one gets no fuel cell row.
        var fuelCellRow = frame.Vessel.Blueprint is { } fuelCellBlueprint
            && VesselBlueprintRuntimeInfo.Of(fuelCellBlueprint).FuelCells.Count > 0;
        // Rows run fuel groups, then battery, then fuel cells. With three groups and a battery,
        // the fuel cells land at row 4.
        var rowCount = fuelRows + (batteryRow ? 1 : 0) + (fuelCellRow ? 1 : 0);
        _hasContent = rowCount > 0;
        // Storage must grow before any write, because the writers index _names and _keys by row.
        EnsureCapacity(rowCount);

        _table.SetRowCount(rowCount);
        _table.FooterFrom = batteryRow && fuelRows > 0 ? fuelRows : -1;
        for (var row = 0; row < fuelRows; row++) WriteGroup(row);
        if (batteryRow) WriteBattery(fuelRows);
        if (fuelCellRow) WriteFuelCells(fuelRows + (batteryRow ? 1 : 0), frame.Vessel);

        UpdateMini();
    }

    /// <summary>Grows the row storage to fit the craft's group count, doubling on the way up.</summary>
    private void EnsureCapacity(int rows)
    {
        if (_names.Length >= rows) return;
        // Doubles unless the jump is bigger: going from 6 to 7 rows gives 12, and from 6 to 30
        // gives 30.
        var capacity = Math.Max(rows, _names.Length * 2);
        Array.Resize(ref _names, capacity);
        Array.Resize(ref _tags, capacity);
        var keys = new long[capacity * KeysPerRow];
        Array.Fill(keys, long.MinValue);
        // Old markers are copied so rows that kept their place don't repaint, while new slots
        // start at MinValue. Array.Resize keeps names and tags the same way.
        Array.Copy(_keys, keys, _keys.Length);
        _keys = keys;
    }

    /// <summary>Compares and records a row's value under the slot it lives in, so equal values pour nothing.</summary>
    private bool Changed(int row, int slot, long key)
    {
        // The slot runs from 0 to KeysPerRow - 1; a larger slot would land in the next row's
        // markers.
        ref var stored = ref _keys[row * KeysPerRow + slot];
        if (stored == key) return false;
        stored = key;
        return true;
    }

    private void WriteBattery(int row)
    {
        // A different name means this row showed something else before: everything that compares
        // against the stored values has to repaint.
        if (_names[row] != BatteryName)
        {
            _names[row] = BatteryName;
            _tags[row] = null;
            for (var i = 0; i < KeysPerRow; i++) _keys[row * KeysPerRow + i] = long.MinValue;
            _table.SetCell(row, _name, BatteryName, "", AppTheme.Deck.Label);
        }

        var charge = _sampler.ChargeFraction;
        // A non-finite charge fraction draws an empty bar, which FillColor turns red.
        _table.SetBar(row, _bar, (float)(double.IsFinite(charge) ? charge : 0d), FillColor(charge));
        // Keyed in hundredths of a kWh, the grain the text shows below 100: 12.347 kWh gives 1235.
        if (Changed(row, 0, (long)Math.Round(_sampler.ChargeKwh * 100)))
        {
            var amount = _sampler.ChargeKwh;
            _table.SetCell(row, _amount, amount >= 100 ? amount.ToString("#,0") : amount.ToString("0.00"),
                "kWh", amount > 0 ? AppTheme.Deck.Ink : AppTheme.Deck.Red);
        }

        var net = _sampler.NetKw;
        // Below half a watt (0.0005 kW) the net counts as still and reads "--".
        var netMoving = double.IsFinite(net) && Math.Abs(net) >= 0.0005;

        // Flow gets two decimals below ten kilowatts: a battery's net is often a few watts at a time.
        if (Changed(row, 1, netMoving ? (long)Math.Round(net * 1000) : long.MaxValue))
        {
            if (!netMoving) Missing(row, _flow);
            else _table.SetCell(row, _flow, Signed(net, Math.Abs(net) >= 10 ? "0.0" : "0.00"), "kW",
                AppTheme.Deck.Ink);
        }

        // Time to empty first; time to full only while not discharging.
        var discharging = _sampler.SecondsToEmpty;
        var charging = _sampler.SecondsToFull;
        if (double.IsFinite(discharging))
        {
            var caution = discharging < BatteryCautionSeconds;
            if (Changed(row, 2,
                    PowerClockKey(discharging) * 4 + (caution ? 1 : 0)))
            {
                _table.SetCell(row, _time,
                    PowerClock(discharging), "",
                    caution ? AppTheme.Deck.Amber : AppTheme.Deck.Ink);
            }
            return;
        }

        if (double.IsFinite(charging))
        {
            if (Changed(row, 2,
                    PowerClockKey(charging) * 4 + 2))
            {
                _table.SetCell(row, _time,
                    PowerClock(charging), Loc.T("full"), AppTheme.Deck.Ink);
            }
            return;
        }

        // When neither clock is finite the cell reads "--", keyed so it paints only once.
        if (Changed(row, 2, long.MaxValue)) Missing(row, _time);
    }

    private void WriteFuelCells(int row, Vessel vessel)
    {
        if (_names[row] != FuelCellsName)
        {
            _names[row] = FuelCellsName;
            _tags[row] = null;
            for (var i = 0; i < KeysPerRow; i++) _keys[row * KeysPerRow + i] = long.MinValue;
            _table.SetCell(row, _name, FuelCellsName, "", AppTheme.Deck.Label);
            // Fuel cells have no amount, so the dash is written once, together with the name.
            Missing(row, _amount);
        }

        var rated = ElectricSource.FuelCellRatedKw(vessel);
        var supplied = vessel.State.LastFuelCellKw;
        // The share is clamped to a full bar; with no rating the bar is empty and red.
        var share = rated > 0 ? Math.Clamp(supplied / rated, 0d, 1d) : 0d;
        _table.SetBar(row, _bar, (float)share, rated > 0 ? AppTheme.Deck.Ink : AppTheme.Deck.Red);

        // Uses the same half-watt threshold as the battery, and a negative supply counts as not
        // driving.
        var driving = supplied >= 0.0005;
        if (Changed(row, 1, driving ? (long)Math.Round(supplied * 1000) : long.MaxValue))
        {
            if (!driving) Missing(row, _flow);
            else _table.SetCell(row, _flow, Signed(supplied, supplied >= 10 ? "0.0" : "0.00"), "kW", AppTheme.Deck.Ink);
        }

        // When not driving there is no finite time, so the cell reads "--".
        var seconds = driving ? ElectricSource.FuelCellSecondsLeft(vessel) : double.PositiveInfinity;
        var finite = double.IsFinite(seconds);
        if (Changed(row, 2, finite ? PowerClockKey(seconds) : long.MaxValue))
        {
            if (!finite)
            {
                Missing(row, _time);
                return;
            }

            _table.SetCell(row, _time, PowerClock(seconds), "", AppTheme.Deck.Ink);
        }
    }

    /// <summary>
    /// The change key for <see cref="PowerClock"/>: one band per unit, each resolved to the grain the
    /// text shows (whole seconds, tenths of an hour, tenths of a day, then whole days), so crossing a
    /// unit repaints the cell.
    /// </summary>
    private static long PowerClockKey(double seconds)
    {
        // For example, 9,000 s (2.5 h) gives 1,000,000,025, and 150 days gives 2,000,010,150.
        // Tenths of a day below 100 days reach at most 1,000, under the 10,000 offset, and seconds
        // stay below 3,600, so no two bands meet.
        if (seconds < 3600) return (long)Math.Round(seconds);
        var hours = seconds / 3600d;
        if (hours < 48) return 1_000_000_000L + (long)Math.Round(hours * 10);
        var days = hours / 24d;
        return 2_000_000_000L + (days < 100 ? (long)Math.Round(days * 10) : 10_000L + (long)Math.Round(days));
    }

    /// <summary>
    /// Switches to hours past one, to day units past two days, with one decimal, so a long reading stays
    /// legible. Under an hour the stage clock spelling is used.
    /// </summary>
    private static string PowerClock(double seconds)
    {
        // These thresholds match PowerClockKey, so keep the two in step. The invariant culture
        // keeps the decimal point the same in every language.
        if (seconds < 3600) return StagesInstrument.Clock(seconds);
        var hours = seconds / 3600d;
        var invariant = CultureInfo.InvariantCulture;
        if (hours < 48) return hours.ToString("0.0", invariant) + " h";
        var days = hours / 24d;
        // For example, 200,000 s is 55.6 h, which reads "2.3 d". From 100 days (2,400 h) the
        // reading is in whole days.
        return days.ToString(hours >= 2400 ? "#,0" : "0.0", invariant) + " d";
    }

    /// <summary>
    /// Fill per group: plain while there is room, amber when a group is nearly dry, red when it
    /// holds nothing and the engines on it are about to stop.
    /// </summary>
    private static Color FillColor(double fraction)
    {
        // NaN counts as empty.
        if (!double.IsFinite(fraction) || fraction <= 0) return AppTheme.Deck.Red;
        // A fill of exactly 15 % reads plain.
        if (fraction < LowFraction) return AppTheme.Deck.Amber;
        return AppTheme.Deck.Ink;
    }

    /// <summary>
    /// What to call a group: its stage when it is bound to one, else its fuel by name, else what the
    /// propellant kind is.
    /// </summary>
    internal static string GroupName(in ResourceGroupRow group)
    {
        // A stage number wins over a fuel name, and a number of zero or below falls through.
        if (group.StageNumber > 0) return StageNames.Get(group.StageNumber);
        if (!string.IsNullOrWhiteSpace(group.FuelName)) return group.FuelName;
        // Sealed is checked before solid, so a sealed group is never called solid fuel.
        if (group.IsSealed) return Loc.T("Isotope");
        return group.IsSolid ? Loc.T("Solid fuel") : Loc.T("Liquid fuel");
    }

    private void Missing(int row, int column) =>
        _table.SetCell(row, column, "--", "", AppTheme.Deck.Unit);

    /// <summary>
    /// The mass figure's change marker: a kilogram below a tonne, a tenth of a tonne above it, the grain
    /// <see cref="MassText"/> writes in.
    /// </summary>
    private static long MassKey(double kg) =>
        kg < 1000 ? (long)Math.Round(kg) * 2 + 1 : (long)Math.Round(kg / 100d) * 2;

    /// <summary>
    /// Tonnes from a tonne up, where the kilogram spelling stops fitting a column, to one decimal below
    /// a hundred tonnes.
    /// </summary>
    private static void MassText(double kg, out string value, out string unit)
    {
        // From 1,000 kg the reading is in tonnes, with tenths below 100 t and whole tonnes above:
        // 2,460 kg reads 2.5 t, and 150,000 kg reads 150 t.
        if (kg >= 1000)
        {
            var megagrams = kg / 1000;
            value = megagrams >= 100 ? megagrams.ToString("#,0") : megagrams.ToString("0.0");
            unit = "t";
            return;
        }

        // A negative mass prints as 0 kg.
        value = Math.Max(0d, kg).ToString("0");
        unit = "kg";
    }

    /// <summary>Tonnes a second from a tonne a second up, the same spelling the mass cell takes.</summary>
    private static void FlowText(double kgPerSecond, out string value, out string unit)
    {
        // Consumption is the negation of the net rate: what the row shows is what leaves the tank.
        var draw = -kgPerSecond;
        // For example, a net of −1,500 kg/s is a draw of 1,500 and reads "+1.50 t/s", while a tank
        // filling at 2 kg/s reads "−2.0 kg/s".
        var magnitude = Math.Abs(draw);
        if (magnitude >= 1000)
        {
            value = Signed(draw / 1000, "0.00");
            unit = "t/s";
            return;
        }

        value = Signed(draw, magnitude >= 100 ? "0" : "0.0");
        unit = "kg/s";
    }

    /// <summary>A number with its sign: a plus in front of a positive value, a true minus sign in front of a negative one.</summary>
    private static string Signed(double value, string format) =>
        value > 0 ? "+" + value.ToString(format) : value < 0 ? "−" + (-value).ToString(format) : value.ToString(format);

    /// <summary>Stage names, rebuilt only when the language changes.</summary>
    private static class StageNames
    {
        private static string[] _names = Array.Empty<string>();
        private static int _generation = -1;

        public static string Get(int number)
        {
            // A language change empties the cache, so the names are rebuilt in the new language on
            // their next use.
            if (_generation != Loc.Generation)
            {
                _generation = Loc.Generation;
                _names = Array.Empty<string>();
            }
            if (number >= _names.Length)
            {
                // The cache grows to at least eight names and at least number + 1: asking for
                // stage 11 builds 12 names, index 0 included.
                var wider = new string[Math.Max(number + 1, 8)];
                for (var i = 0; i < wider.Length; i++)
                    wider[i] = i < _names.Length ? _names[i] : Loc.F("Stage {0}", i);
                _names = wider;
            }
            return _names[number];
        }
    }
}
