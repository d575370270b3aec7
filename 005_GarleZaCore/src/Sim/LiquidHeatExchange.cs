/*
 * Cools or heats vessel parts that touch a body's water. Measure finds which parts are in contact,
 * reusing a cached result while the vessel rests. Apply then moves each touching part's
 * temperature toward the water's temperature, and reports false once a breakable part passes its
 * maximum.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

internal static class LiquidHeatExchange
{
    internal const double HullAreaFactor = 4.0;

    internal static bool MayTouch(Vessel vessel) =>
        vessel.Blueprint is not null && vessel.PrimaryBody.Water is { HeatTransferWPerM2K: > 0.0 } &&
        WaterDisplacement.IsNearWater(vessel);
    internal static bool Measure(Vessel vessel, double evalTime)
    {
        if (!MayTouch(vessel)) return false;
        // A sleeping vessel whose cached splash rest still holds keeps its earlier contacts
        // instead of being re-measured.
        if (!(vessel.Sleeping && !SimFastPaths.Disabled && vessel.WaterWork is not null
              && vessel.Caches is { SplashRest: var rest } && rest.Holds(vessel)))
            WaterDisplacement.MeasureAt(vessel, vessel.State.Position, vessel.State.Angle, evalTime);
        return vessel.WaterWork?.PartContacts.Length > 0;
    }
    internal static bool Apply(Vessel vessel, VesselBlueprintRuntimeInfo info, double dt)
    {
        // A zero or negative step, or missing contact data or water, changes nothing and counts as
        // survival.
        if (dt <= 0.0 || vessel.WaterWork is not { } work || vessel.PrimaryBody.Water is not { } water)
            return true;
        ReadOnlySpan<WaterDisplacement.PartContact> contacts = work.PartContacts;
        double bath = water.TemperatureK, conductance = water.HeatTransferWPerM2K;
        var map = info.PartIndexOfBlueprintIndex;
        var thermal = info.ThermalParts;
        var parts = info.Parts;
        var temperatures = vessel.State.PartTemperatureK;
        bool alive = true;
        for (int i = 0; i < contacts.Length; i++)
        {
            var contact = contacts[i];
            // The unsigned cast also rejects negative part indices.
            if (!(contact.Fraction > 0.0) || (uint)contact.PartIndex >= (uint)map.Length) continue;
            int idx = map[contact.PartIndex];
            if (idx < 0) continue;
            var entry = parts[idx];
            double cp = thermal[idx].HeatCapacity;
            if (entry.Def.ThermalMass <= 0.0 || !(cp > 0.0)) continue;
            // Heat flow per kelvin scales with the part's projected area times 4. The wetted
            // fraction is capped at 1.
            double rate = conductance * HullAreaFactor * thermal[idx].ProjectedArea * Math.Min(contact.Fraction, 1.0);
            string id = entry.Part.InstanceId;
            // A part with no recorded temperature starts at 290 K.
            double temperature = temperatures.TryGetValue(id, out double v) ? v : 290.0;
            // This is exact exponential relaxation, so a large dt cannot overshoot the bath
            // temperature. With bath 280 K, part 400 K and rate·dt/cp = ln 2, the result is 340 K.
            double heated = bath + (temperature - bath) * Math.Exp(-rate * dt / cp);
            temperatures[id] = heated;
            if (!entry.Part.Unbreakable && heated > entry.Def.MaxTemperatureK) alive = false;
        }
        return alive;
    }
}
