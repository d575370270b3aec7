using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Rocket;

/// <summary>
/// The solid-rocket grain flywheel. A physical grain is spent as it burns, and the motor's
/// drawing scale follows it: the network's remaining grain against the reference grain of the motors
/// that fire it, floored at <see cref="MinimumScale"/>. The taper is cosmetic; it does not touch
/// thrust or mass, and it is derived from the blueprint, so the assembly view and the saved blueprint
/// agree. Network-keyed:
/// the tanks served by one motor are one grain.
/// </summary>
public static class SolidGrain
{
    /// <summary>The floor the taper bottoms out at: an unfuelled casing still reads as a casing.</summary>
    public const double MinimumScale = 0.02;

    /// <summary>
    /// The solid motor's taper drawing scale: the remaining grain against the reference total, clamped
    /// between the floor and the motor's maximum; 1 for a motor that has no scale.
    /// </summary>
    public static double ScaleFor(GridBlueprint blueprint, string engineInstanceId)
        => ScalesOf(blueprint).TryGetValue(engineInstanceId, out var scale) ? scale : 1;

    /// <summary>The taper scale of every solid motor in <paramref name="blueprint"/>, by engine instance id.</summary>
    public static IReadOnlyDictionary<string, double> ScalesOf(GridBlueprint? blueprint)
        => DerivedOf(blueprint).Scales;

    /// <summary>
    /// True when <paramref name="engineInstanceId"/> is a solid motor with no solid propellant left to
    /// burn: the part reads as dead hardware. A motor with no fuel network reads as empty too.
    /// </summary>
    public static bool HasNoGrain(GridBlueprint blueprint, string engineInstanceId)
    {
        var part = blueprint.ByInstanceId(engineInstanceId);
        if (part == null || PartCatalog.Resolve(part)?.Engine is not { IsSolidMotor: true, ReferenceGrainKg: > 0 })
            return false;
        var network = FuelNetworkResolver.ForPart(FuelNetworkResolver.Of(blueprint), engineInstanceId);
        return network is not { MaxFuelMass: > 0 };
    }

    /// <summary>Resolved burn curve for a solid motor, or the engine's own curve when unmapped.</summary>
    public static SolidThrustCurve CurveFor(GridBlueprint? blueprint, string engineInstanceId, EngineSpec engine)
        => DerivedOf(blueprint).Curves.TryGetValue(engineInstanceId, out var curve) ? curve : engine.ThrustCurve;

    /// <summary>The grain profile of a solid network: the one most of its solid tanks carry.</summary>
    /// <remarks>
    /// A tank whose profile is out of range counts as the first profile. Share ties go to the profile
    /// whose first tank comes earliest in the hull.
    /// </remarks>
    public static SolidGrainProfile NetworkProfile(GridBlueprint blueprint, FuelNetwork network)
    {
        // share counts solid tanks per profile slot, and first holds the hull index of each slot's
        // first tank, where int.MaxValue means the slot has no tank yet.
        Span<int> share = stackalloc int[ProfileSlots];
        Span<int> first = stackalloc int[ProfileSlots];
        first.Fill(int.MaxValue);
        var parts = blueprint.Parts;
        for (int index = 0; index < parts.Count; index++)
        {
            var tank = parts[index];
            if (network.TankInstanceIds.Contains(tank.InstanceId) && PartCatalog.Resolve(tank) is { } tankDef
                && SolidPropellant.IsSolidTank(tank, tankDef))
            {
                // The unsigned cast catches negative and too-large grain values in one test, and
                // both fall into slot 0.
                int slot = (int)tank.Grain is var g && (uint)g < ProfileSlots ? g : 0;
                share[slot]++;
                if (first[slot] == int.MaxValue) first[slot] = index;
            }
        }

        // Only a strictly larger share wins, and an equal share wins only when that slot has tanks
        // and its first tank comes earlier. For example, shares {2, 2} with slot 1 first seen at
        // index 3 and slot 0 at index 5 give slot 1. A network with no solid tanks gives profile
        // 0.
        int major = 0;
        for (int i = 1; i < ProfileSlots; i++)
            if (share[i] > share[major] || (share[i] == share[major] && share[i] > 0 && first[i] < first[major]))
                major = i;
        return (SolidGrainProfile)major;
    }

    /// <summary>
    /// Stamps one shared grain profile onto every LOADED solid tank of the networks that the
    /// <paramref name="seedInstanceIds"/> parts belong to (a part with no solid network stamps
    /// itself), returning null when every such tank already carries it.
    /// </summary>
    /// <remarks>
    /// One grain per motor: every tank a network's engines fire shares that grain's geometry, so the
    /// casing profile and the live burn field both read one block. Empty tanks keep
    /// their own <see cref="GridPart.Grain"/>. The caller owns
    /// the undo boundary.
    /// </remarks>
    public static GridBlueprint? WithNetworkProfile(GridBlueprint blueprint,
        IEnumerable<string> seedInstanceIds, SolidGrainProfile profile)
    {
        var networks = FuelNetworkResolver.Of(blueprint);
        var stampIds = new HashSet<string>();
        foreach (var id in seedInstanceIds)
        {
            // The seed itself is always a candidate, so a seed outside any solid network can still
            // be stamped.
            stampIds.Add(id);
            var network = FuelNetworkResolver.ForPart(networks, id);
            if (network is { IsSolid: true })
                stampIds.UnionWith(network.TankInstanceIds);
        }
        var changed = false;
        var reparts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            // A part is rewritten only when it is a loaded solid tank on a different profile.
            // Empty tanks and other parts pass through unchanged.
            if (stampIds.Contains(part.InstanceId) && part.Grain != profile
                && PartCatalog.Resolve(part) is { } def && SolidPropellant.IsSolidLoaded(part, def))
            {
                changed = true;
                reparts.Add(new GridPart(part) { Grain = profile });
                continue;
            }
            reparts.Add(part);
        }
        // Null, rather than an equal copy, tells the caller nothing changed.
        return changed ? blueprint.With(parts: reparts) : null;
    }

    private static Derived DerivedOf(GridBlueprint? blueprint) => Cache.Get(blueprint);

    /// <summary>Taper scale for one network: remaining grain against the fielded motors' reference total.</summary>
    public static double Scale(double networkGrainKg, double totalReferenceKg, double maxScale)
        => totalReferenceKg <= 0 ? 1
            : Math.Clamp(networkGrainKg / totalReferenceKg, MinimumScale, Math.Max(MinimumScale, maxScale));

    private static Derived Compute(GridBlueprint blueprint)
    {
        // A hull with no solid motor skips network resolution and shares the empty result.
        var hasSolidMotor = false;
        foreach (var part in blueprint.Parts)
            if (PartCatalog.Resolve(part)?.Engine is { IsSolidMotor: true })
            {
                hasSolidMotor = true;
                break;
            }
        if (!hasSolidMotor)
            return Derived.Empty;
        var scales = new Dictionary<string, double>();
        var curves = new Dictionary<string, SolidThrustCurve>();
        foreach (var network in FuelNetworkResolver.Of(blueprint))
        {
            var profile = NetworkProfile(blueprint, network);
            // When there is no preset, no curve is recorded, and CurveFor falls back to the
            // engine's own curve.
            SolidThrustCurve? preset = SolidGrainProfiles.PresetCurve(profile);

            // Each solid motor adds its reference grain times its multiplier and area ratio. Two
            // 100 kg motors at ratio 1 give 200 kg.
            double totalGrain = 0;
            foreach (var engineId in network.EngineInstanceIds)
            {
                var engine = blueprint.ByInstanceId(engineId);
                var def = engine == null ? null : PartCatalog.Resolve(engine);
                if (def?.Engine is not { IsSolidMotor: true } solid)
                    continue;
                // The curve is stored for every solid motor on the network, including one with no
                // reference grain.
                if (preset != null)
                    curves[engineId] = preset;
                if (solid.ReferenceGrainKg > 0)
                    totalGrain += solid.ReferenceGrainKg * engine!.EngineMultiplier
                        * TankTaperResolver.OverrideAreaRatio(def, engine);
            }
            // A network whose motors carry no reference grain gets no scales, so ScaleFor returns
            // 1 for its motors.
            if (totalGrain <= 0)
                continue;
            // This second pass runs after the total is complete, so every motor divides by the
            // whole network's reference. Motors differ only by their own MaxGrainScale cap.
            foreach (var engineId in network.EngineInstanceIds)
            {
                var engine = blueprint.ByInstanceId(engineId);
                var def = engine == null ? null : PartCatalog.Resolve(engine);
                if (def?.Engine is not { IsSolidMotor: true, ReferenceGrainKg: > 0 } solid)
                    continue;
                // With 200 kg of reference: 50 kg of grain gives 0.25, an empty network gives the
                // 0.02 floor, and 300 kg with MaxGrainScale 1.2 gives 1.2.
                scales[engineId] = Scale(network.MaxFuelMass, totalGrain, solid.MaxGrainScale);
            }
        }
        return new Derived(scales, curves);
    }

    /// <summary>One layout, one blueprint instance: both fields resolve per hull revision.</summary>
    private static readonly BlueprintMemo<Derived> Cache = new(Compute);

    /// <summary>
    /// Sized from the profile table, so adding a profile widens the counting in NetworkProfile.
    /// </summary>
    private static readonly int ProfileSlots = SolidGrainProfiles.All.Length;

    private sealed class Derived(IReadOnlyDictionary<string, double> scales, Dictionary<string, SolidThrustCurve> curves)
    {
        public static readonly Derived Empty = new(new Dictionary<string, double>(), new Dictionary<string, SolidThrustCurve>());
        public readonly IReadOnlyDictionary<string, double> Scales = scales;
        public readonly Dictionary<string, SolidThrustCurve> Curves = curves;
    }
}
