using System;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>
/// What a launched blueprint takes out of a colony's ledgers, split by what the mass is made of.
///
/// A part's dry mass is split between metal, rare and exotic grades, either as its catalog entry declares
/// or by what the part does. A filled tank's contents are billed on top, in the grade they are costed as.
/// </summary>
public static class MaterialCost
{
    /// <summary>What share of a part's mass is rare and exotic, or <c>(0, 0)</c> for all-metal.</summary>
    public static (double Rare, double Exotic) Split(PartDef def)
    {
        var declared = def.Materials;

        if (declared != null)
        {
            var rare = Share(declared.Rare);
            var exotic = Share(declared.Exotic);

            // When the shares exceed 1, exotic is kept and rare is cut to the rest. For example,
            // rare 0.7 and exotic 0.5 become (0.5, 0.5).
            return rare + exotic > 1 ? (1 - exotic, exotic) : (rare, exotic);
        }

        // Each capability raises the share to its own figure; shares are not summed. A command
        // part with a battery is 0.5 rare. The largest rare (0.6) and exotic (0.3) shares sum to
        // 0.9, so metal never goes negative.
        var need = 0.0;
        var exoticNeed = 0.0;

        if (def.Command != null)
        {
            need = Max(need, 0.5);
        }

        if (def.ReactionWheelTorque > 0)
        {
            need = Max(need, 0.4);
        }

        if (def.Battery != null)
        {
            need = Max(need, 0.5);
        }

        if (def.Solar != null)
        {
            need = Max(need, 0.45);
        }

        if (def.Telescope != null || def.GeoScanner != null)
        {
            need = Max(need, 0.6);
        }

        if (def.Laser != null)
        {
            need = Max(need, 0.5);
        }

        if (def.LaunchPad != null)
        {
            need = Max(need, 0.1);
        }

        if (def.Crew != null)
        {
            need = Max(need, 0.25);
        }

        if (def.Engine is { } engine)
        {
            // An ion engine that needs a medium takes less of the rare grade, and no exotic.
            var deepSpace = engine.FuelType == FuelType.Ion && engine.NeedsMedium;
            // An ion engine needing a medium is 0.3 rare, any other ion engine 0.45, and every
            // other engine 0.25.
            need = Max(need, deepSpace ? 0.3 : engine.FuelType == FuelType.Ion ? 0.45 : 0.25);

            if (engine.FuelType == FuelType.Nuclear || (engine.FuelType == FuelType.Ion && !deepSpace))
            {
                exoticNeed = Max(exoticNeed, 0.15);
            }
        }

        if (def.Rcs != null)
        {
            need = Max(need, 0.2);
        }

        if (def.Extractor != null)
        {
            need = Max(need, 0.2);
        }

        if (def.Grabber != null)
        {
            need = Max(need, 0.2);
        }

        if (def.Docking != null)
        {
            need = Max(need, 0.15);
        }

        if (def.Wheel != null)
        {
            need = Max(need, 0.15);
        }

        if (def.Drill != null)
        {
            need = Max(need, 0.15);
        }

        if (def.Hinge != null || def.Piston != null || def.Winch != null)
        {
            need = Max(need, 0.1);
        }

        if (def.Radioisotope != null)
        {
            need = Max(need, 0.2);
            exoticNeed = Max(exoticNeed, 0.3);
        }

        if (def.Sail != null)
        {
            exoticNeed = Max(exoticNeed, 0.2);
        }

        return (need, exoticNeed);
    }

    /// <summary>
    /// The whole dry bill of <paramref name="part"/>, by grade. Zero for a part the catalog does not know.
    /// </summary>
    public static MaterialBill Of(GridPart part)
    {
        var def = PartCatalog.Resolve(part);

        // A part the catalog cannot resolve bills nothing.
        return def == null ? MaterialBill.Zero : Of(def, part);
    }

    /// <summary>
    /// Like <see cref="Of(GridPart)"/> but for a part whose catalog entry is already resolved, billed at its
    /// tapered dry mass when a <paramref name="taper"/> is given. Any balloon gas is left out of the billed mass.
    /// </summary>
    public static MaterialBill Of(PartDef def, GridPart part, TankTaper taper = null)
    {
        // A part that supports an engine multiplier is billed once per engine.
        var instancesPerPart = def.SupportsEngineMultiplier ? Math.Max(1, part.EngineMultiplier) : 1;

        // Gas is taken off before multiplying, so each engine instance is billed without it.
        var restDry = (TankTaperResolver.EffectiveDryMass(part, def, taper) - BalloonGas.GasMass(def, part)) *
            instancesPerPart;

        // A non-finite or non-positive mass bills nothing, as when gas outweighs the dry mass.
        if (!double.IsFinite(restDry) || restDry <= 0)
        {
            return MaterialBill.Zero;
        }

        var (rare, exotic) = Split(def);

        // For example, 100 kg with rare 0.5 and exotic 0.15 bills 35 metal, 50 rare and 15 exotic.
        return new MaterialBill(restDry * (1 - rare - exotic), restDry * rare, restDry * exotic);
    }

    /// <summary>
    /// The deduction for launching <paramref name="blueprint"/>: every part, taper-aware, plus the contents of
    /// every filled tank, plus every packed spare and its contents. A packed spare's contents in a material
    /// the <paramref name="colonyBudget"/> cannot launch loaded are not billed.
    /// </summary>
    public static MaterialBill OfBlueprint(GridBlueprint blueprint, MaterialBill? colonyBudget = null)
    {
        var total = MaterialBill.Zero;
        var tapers = TankTaperResolver.Resolve(blueprint);

        for (var index = 0; index < blueprint.Parts.Count; index++)
        {
            var part = blueprint.Parts[index];
            var def = PartCatalog.Resolve(part);

            if (def == null)
            {
                continue;
            }

            // A part with no resolved taper gets null and is billed untapered.
            tapers.TryGetValue(part.InstanceId, out var partTaper);

            total += Of(def, part, partTaper);
            // No budget is passed, so the contents of the blueprint's own tanks are always billed.
            total = WithContents(total, part, def, partTaper, null, 1);
        }

        foreach (var (alias, packed) in PackedSpares.Stores(blueprint))
        {
            for (var row = 0; row < packed.Count; row++)
            {
                var item = packed[row];

                // A row with a zero or negative count bills nothing.
                if (item.Count <= 0)
                {
                    continue;
                }

                var def = PartCatalog.Resolve(item.Part);

                if (def == null)
                {
                    continue;
                }

                // A packed row is not an instance of the blueprint, so it carries no taper.
                total += Of(def, item.Part) * item.Count;
                // The budget applies only to packed spares.
                total = WithContents(total, item.Part, def, null, colonyBudget, item.Count);
            }
        }

        return total;
    }

    /// <summary>
    /// The bill of <paramref name="count"/> launched parts: their dry mass plus the contents of a filled tank.
    /// With <paramref name="emptyBins"/>, contents in a material are not billed.
    /// </summary>
    public static MaterialBill Launched(
        GridPart part,
        PartDef def,
        TankTaper taper,
        bool emptyBins = false,
        int count = 1)
    {
        var bill = Of(def, part, taper) * count;

        return WithContents(
            bill,
            part,
            def,
            taper,
            emptyBins ? MaterialBill.Zero : null,
            count);
    }

    /// <summary>
    /// Adds the grade a part's contents are costed as, from its <see cref="GridPart.TankFillFraction"/> and its
    /// effective fuel capacity.
    /// </summary>
    static MaterialBill WithContents(
        MaterialBill total,
        GridPart part,
        PartDef def,
        TankTaper taper,
        MaterialBill? colonyBudget,
        int count)
    {
        // An unfilled or capacity-less tank deducts nothing.
        var tank = def.Tank;

        // The negated test also treats a NaN capacity as no capacity.
        if (tank == null || !(tank.Capacity > 0))
        {
            return total;
        }

        // A NaN fill survives the clamp and the test below. The finiteness check at the end then
        // drops it.
        var fraction = Math.Clamp(part.TankFillFraction, 0, 1);

        if (fraction <= 0)
        {
            return total;
        }

        if (ContentsKind(part, def) is not { } kind)
        {
            return total;
        }

        if (colonyBudget is { } budget)
        {
            // A material the budget cannot launch loaded is not billed.
            if (ResourceKinds.IsMaterial(kind) && !ColonyLaunch.BinsLaunchLoaded(budget, kind))
            {
                return total;
            }
        }

        // Through the effective capacity, so the bill prices exactly the contents the tapered hull holds.
        var effective = TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * fraction * count;

        // A non-finite amount leaves the bill unchanged rather than poisoning it.
        return double.IsFinite(effective)
            ? total.With(kind, total[kind] + effective)
            : total;
    }

    /// <summary>
    /// The one grade a tank's contents are costed as, or <c>null</c> when it carries none. A tank without any
    /// capacity carries nothing; a solid tank is costed as fuel; otherwise <see cref="ResourceKinds.OfTank"/>
    /// decides, and failing that the contents are fuel unless the part is a radioisotope source.
    /// </summary>
    public static ResourceKind? ContentsKind(GridPart part, PartDef def)
    {
        var tank = def.Tank;

        if (tank == null || !(tank.Capacity > 0))
        {
            return null;
        }

        // A solid tank's contents are costed as fuel.
        if (SolidPropellant.IsSolidTank(part, def))
        {
            return ResourceKind.Fuel;
        }

        if (ResourceKinds.OfTank(part, def) is { } declared)
        {
            return declared;
        }

        // Any other tank is costed as fuel, except a radioisotope source, which charges nothing.
        return def.Radioisotope == null
            ? ResourceKind.Fuel
            : null;
    }

    /// <summary>
    /// The part's declared <see cref="MaterialsSpec"/> share, defensively clamped into <c>[0, 1]</c>: a
    /// non-finite or negative declared value reads as 0 (no share), and values above 1 cap at the whole-mass
    /// share. Keeps a corrupt catalog or save value from inventing negative or >100%-mass grades.
    /// </summary>
    static double Share(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    static double Max(double a, double b) => a > b ? a : b;
}
