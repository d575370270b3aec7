/*
 * Refreshes the HUD's battery figures and, for each fuel-bearing network of the vessel's
 * blueprint, its fuel amount, fill fraction, smoothed draw rate and time left. Sample runs once
 * per frame: the electric figures come straight from the vessel state, then the row arrays are
 * rebuilt only when the blueprint object or the vessel id changes. The previous amounts and the
 * previous sim time persist between calls, and together they yield each rate. A rebuild clears
 * that history, so rates restart from nothing.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Physics;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;



/// <summary>
/// Battery figures and, per fuel group, the amount left, an exponentially smoothed draw rate and
/// the time left at that rate.
/// </summary>
public sealed class ResourceRatesSampler
{
    /// <summary>
    /// Time constant of the smoothing: each sample moves the rate by step = 1 - exp(-elapsed / 1 s)
    /// toward the new reading, so 0.5 s elapsed moves it about 39% of the way.
    /// </summary>
    public const double FlowSmoothingSeconds = 1.0;

    /// <summary>
    /// Parallel arrays indexed by row; they only grow, so their length can exceed Count.
    /// </summary>
    private ResourceGroupRow[] _rows = new ResourceGroupRow[4];
    private double[] _previousKg = new double[4];
    private int[] _networkIndex = new int[4];
    private GridBlueprint _blueprint;
    private string _vesselId;
    private double _previousSimTime = double.NaN;

    /// <summary>Groups sampled this frame.</summary>
    public int Count { get; private set; }

    /// <summary>The group at <paramref name="index"/>; only the first <see cref="Count"/> are set.</summary>
    public ref readonly ResourceGroupRow this[int index] => ref _rows[index];

    public double ChargeKwh { get; private set; }
    public double MaxChargeKwh { get; private set; }
    public double NetKw { get; private set; }

    /// <summary>Battery fill fraction (0..1); NaN when the vessel has no battery capacity.</summary>
    public double ChargeFraction { get; private set; } = double.NaN;

    /// <summary>Seconds until the battery drains at the current NEGATIVE net rate; NaN otherwise.</summary>
    public double SecondsToEmpty { get; private set; } = double.NaN;

    /// <summary>Seconds until a charging battery fills; NaN otherwise.</summary>
    public double SecondsToFull { get; private set; } = double.NaN;

    /// <summary>
    /// Clearing the blueprint and vessel id forces a rebuild on the next Sample, which overwrites
    /// every row in use.
    /// </summary>
    public void Reset()
    {
        _blueprint = null;
        _vesselId = null;
        _previousSimTime = double.NaN;
        Count = 0;
    }

    /// <summary>Refreshes the battery figures and the fuel-group rows against the present netlist.</summary>
    public void Sample(WorldState world, Vessel vessel)
    {
        SampleElectric(vessel.State);

        var blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            Count = 0;
            _blueprint = null;
            return;
        }

        VesselFuel.EnsureSeeded(vessel);
        var networks = FuelNetworkResolver.Of(blueprint);
        // Compared by reference, so a new blueprint object rebuilds even when its content is
        // equal.
        bool rebuild = !ReferenceEquals(blueprint, _blueprint) || vessel.Id != _vesselId;
        if (rebuild)
        {
            Rebuild(blueprint, networks);
        }

        _blueprint = blueprint;
        _vesselId = vessel.Id;

        double now = world.SimTime;
        // Zero on the first sample and right after a rebuild. It is zero or negative when sim time
        // has not advanced, and then no rate is measured.
        double elapsed = double.IsNaN(_previousSimTime) || rebuild ? 0.0
            : now - _previousSimTime;
        double step = elapsed > 0 ? 1.0 - Math.Exp(-elapsed / FlowSmoothingSeconds) : 0.0;

        var tanks = vessel.State.TankFuelKg;
        for (int i = 0; i < Count; i++)
        {
            ref var row = ref _rows[i];
            var network = networks[_networkIndex[i]];
            double kg = 0.0;
            for (int k = 0; k < network.TankIds.Length; k++)
            {
                // Missing tanks and tanks at or below zero add nothing.
                if (tanks.TryGetValue(network.TankIds[k], out double v) && v > 0)
                {
                    kg += v;
                }
            }

            row.AmountKg = kg;
            row.Fraction = row.CapacityKg > 0 ? Math.Clamp(kg / row.CapacityKg, 0.0, 1.0) : double.NaN;

            if (elapsed > 0)
            {
                // Positive while fuel is drawn: 100 kg falling to 98 kg over 0.5 s gives 4 kg/s. A
                // NaN rate marks the first reading, which is taken as it stands.
                double instantaneous = (_previousKg[i] - kg) / elapsed;
                row.FlowKgPerSecond = double.IsNaN(row.FlowKgPerSecond)
                    ? instantaneous
                    : row.FlowKgPerSecond + step * (instantaneous - row.FlowKgPerSecond);
                _previousKg[i] = kg;
            }
            else if (rebuild || double.IsNaN(_previousSimTime))
            {
                _previousKg[i] = kg;
            }

            // Only a draining group gets a time left: 98 kg at 4 kg/s gives 24.5 s. A refilling
            // group has a negative flow and gets NaN.
            row.SecondsLeft = row.FlowKgPerSecond > 1e-9 && kg > 0
                ? kg / row.FlowKgPerSecond
                : double.NaN;
        }

        // The previous time moves only when the previous amounts do, so the two stay paired.
        if (elapsed > 0 || rebuild || double.IsNaN(_previousSimTime))
        {
            _previousSimTime = now;
        }
    }

    private void Rebuild(GridBlueprint blueprint, IReadOnlyList<FuelNetwork> networks)
    {
        // Fuel-bearing networks only.
        int count = 0;
        // First pass counts the rows so the arrays can be sized; the second pass must use the same
        // filter.
        for (int n = 0; n < networks.Count; n++)
        {
            if (networks[n].TankIds.Length > 0 && networks[n].MaxFuelMass > 0)
            {
                count++;
            }
        }

        // Grown arrays start empty, but every row up to count is rewritten below.
        if (_rows.Length < count)
        {
            _rows = new ResourceGroupRow[count];
            _previousKg = new double[count];
            _networkIndex = new int[count];
        }

        int row = 0;
        int stageCount = 0;
        for (int n = 0; n < networks.Count; n++)
        {
            var network = networks[n];
            // Stage numbers count every network that IsStage accepts, even those dropped for
            // having no fuel, so a shown row can skip a number; 0 means not a stage.
            int stageNumber = StageDeltaVTable.IsStage(blueprint, network) ? ++stageCount : 0;
            if (network.TankIds.Length > 0 && network.MaxFuelMass > 0)
            {
                _networkIndex[row] = n;
                _rows[row] = new ResourceGroupRow
                {
                    Tag = network.Tag,
                    FuelName = network.CustomFuelName,
                    Family = network.Family,
                    IsSolid = network.IsSolid,
                    IsSealed = network.IsSealed,
                    FeedsEngines = network.EngineInstanceIds.Count > 0,
                    TankCount = network.TankIds.Length,
                    StageNumber = stageNumber,
                    CapacityKg = network.MaxFuelMass,
                    FlowKgPerSecond = double.NaN,
                    SecondsLeft = double.NaN,
                };
                row++;
            }
        }

        Count = count;
        // Prior amounts belong to a different group set, so the next sample measures nothing.
        _previousSimTime = double.NaN;
    }

    private void SampleElectric(VesselState state)
    {
        ChargeKwh = state.ChargeKwh;
        MaxChargeKwh = state.MaxChargeKwh;
        NetKw = state.LastElectricNetKw;
        // Clamped so that charge beyond capacity still reads as full.
        ChargeFraction = state.MaxChargeKwh > 0 ? Math.Clamp(state.ChargeKwh / state.MaxChargeKwh, 0, 1) : double.NaN;
        SecondsToEmpty = double.NaN;
        SecondsToFull = double.NaN;
        if (!(state.MaxChargeKwh > 0))
        {
            return;
        }

        // The 1e-9 margin treats a near-zero net rate as idle. Energy in kWh over power in kW
        // gives hours: 2 kWh at -1 kW gives 2 h, or 7200 s.
        if (NetKw < -1e-9 && state.ChargeKwh > 0)
        {
            SecondsToEmpty = state.ChargeKwh / -NetKw * TimeConstants.SecondsPerHour;
        }
        else if (NetKw > 1e-9 && state.ChargeKwh < state.MaxChargeKwh)
        {
            SecondsToFull = (state.MaxChargeKwh - state.ChargeKwh) / NetKw * TimeConstants.SecondsPerHour;
        }
    }
}
