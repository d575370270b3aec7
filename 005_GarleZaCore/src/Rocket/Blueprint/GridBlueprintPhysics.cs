using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Mass, thrust and extent of a grid blueprint, rolled up from its parts. Positions are in the
/// blueprint's metre frame at rest (x right, y down); the centre of mass is mass-weighted over part centres.
/// </summary>
public sealed class GridBlueprintPhysics
{
    /// <summary>Mass a seated crew member adds (kg).</summary>
    public const double CrewMemberMassKg = 150d;

    public double DryMass { get; private set; }
    public double FuelMass { get; private set; }
    public double CrewMass { get; private set; }
    public double TotalMass { get; private set; }
    /// <summary>Summed thrust of the enabled engines (launch escape excluded), vacuum and sea level (N).</summary>
    public double MaxThrustVacuum { get; private set; }
    public double MaxThrustSeaLevel { get; private set; }
    /// <summary>Torque of the parts whose reaction wheels are switched on (N·m).</summary>
    public double ReactionWheelTorque { get; private set; }
    public double Width { get; private set; }
    public double Height { get; private set; }
    public (double X, double Y) BboxMin { get; private set; }
    public (double X, double Y) BboxMax { get; private set; }
    public (double X, double Y) BboxCentre => ((BboxMin.X + BboxMax.X) * 0.5, (BboxMin.Y + BboxMax.Y) * 0.5);
    public (double X, double Y) CentreOfMass { get; private set; }
    /// <summary>Moment of inertia about the centre of mass, each part a uniform rectangle (kg m²).</summary>
    public double MomentOfInertia { get; private set; }

    private static readonly ConditionalWeakTable<GridBlueprint, Tuple<int, GridBlueprintPhysics>> Cache = new();

    /// <summary>
    /// The blueprint's physics. Live tables (fuel per tank, crew and stored items per part) override
    /// the launch fill; with none given, the result is cached per blueprint and catalog generation.
    /// </summary>
    public static GridBlueprintPhysics Of(GridBlueprint blueprint,
        IReadOnlyDictionary<string, double>? tankFuelKg = null,
        IReadOnlyDictionary<string, IReadOnlyList<CrewMember>>? crewByPart = null,
        IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>>? inventoryByPart = null)
    {
        bool plain = tankFuelKg is null && crewByPart is null && inventoryByPart is null;
        int generation = PartCatalog.Generation;
        if (plain && Cache.TryGetValue(blueprint, out var hit) && hit.Item1 == generation)
            return hit.Item2.Snapshot();
        var physics = new GridBlueprintPhysics();
        physics.Compute(blueprint, tankFuelKg, crewByPart, inventoryByPart);
        if (plain) Cache.AddOrUpdate(blueprint, Tuple.Create(generation, physics.Snapshot()));
        return physics;
    }

    /// <summary>Recomputes <paramref name="physics"/> in place, so holders of the instance see the new values.</summary>
    public static void UpdateLive(GridBlueprintPhysics physics, GridBlueprint blueprint,
        IReadOnlyDictionary<string, double>? tankFuelKg,
        IReadOnlyDictionary<string, IReadOnlyList<CrewMember>>? crewByPart,
        IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>>? inventoryByPart)
        => physics.Compute(blueprint, tankFuelKg, crewByPart, inventoryByPart);

    private void Compute(GridBlueprint blueprint,
        IReadOnlyDictionary<string, double>? tankFuelKg,
        IReadOnlyDictionary<string, IReadOnlyList<CrewMember>>? crewByPart,
        IReadOnlyDictionary<string, IReadOnlyList<InventoryItem>>? inventoryByPart)
    {
        double dry = 0, fuel = 0, crew = 0, stored = 0, vacuum = 0, seaLevel = 0, wheel = 0, mx = 0, my = 0;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        var bodies = new List<(double Mass, double Cx, double Cy, double W, double H)>(blueprint.Parts.Count);
        Dictionary<string, TankTaper>? tapers = null;
        foreach (GridPart part in blueprint.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def) continue;
            var (x, y, w, h) = PartPlacement.RectMetres(def, part);
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x + w); maxY = Math.Max(maxY, y + h);

            tapers ??= TankTaperResolver.Resolve(blueprint);
            tapers.TryGetValue(part.InstanceId, out TankTaper? taper);
            int engineMult = def.SupportsEngineMultiplier ? part.EngineMultiplier : 1;
            double partDry = Math.Max(0d, TankTaperResolver.EffectiveDryMass(part, def, taper) * engineMult);
            double partFuel = 0, partCrew = 0, partStored = 0;
            if (def.Tank is not null)
                partFuel = tankFuelKg is not null && tankFuelKg.TryGetValue(part.InstanceId, out double kg)
                    ? Math.Max(0d, kg)
                    : Math.Max(0d, TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * part.TankFillFraction);
            if (def.Crew is not null)
                partCrew = (crewByPart is not null && crewByPart.TryGetValue(part.InstanceId, out var roster)
                    ? roster.Count : CrewSeats.EffectiveLaunchCount(def, part)) * CrewMemberMassKg;
            // Stored items count in the total only, as VesselPoseSnapshot.PartMass counts them.
            if (inventoryByPart is { Count: > 0 } && SuitInventory.IsHolder(def)
                && inventoryByPart.TryGetValue(part.InstanceId, out var items))
                partStored = SuitInventory.StoredMassKg(SuitInventory.IsSuitBagHolder(def), items);
            dry += partDry; fuel += partFuel; crew += partCrew; stored += partStored;

            if (def.Engine is not null && def.LaunchEscape is null && part.EngineEnabled)
            {
                double thrust = def.MaxThrust * part.EngineMultiplier * TankTaperResolver.OverrideAreaRatio(def, part)
                    * SolidGrain.ScaleFor(blueprint, part.InstanceId);
                vacuum += thrust;
                seaLevel += thrust * def.DesignThrustScale();
            }
            if (part.ReactionWheelEnabled) wheel += def.ReactionWheelTorque;

            // The floor keeps every part from being massless.
            double mass = Math.Max(0.001d, partDry + partFuel + partCrew + partStored);
            double cx = x + w * 0.5, cy = y + h * 0.5;
            bodies.Add((mass, cx, cy, w, h));
            mx += mass * cx; my += mass * cy;
        }

        if (bodies.Count == 0) minX = minY = maxX = maxY = 0;
        double total = dry + fuel + crew + stored;
        double massSum = 0;
        foreach (var b in bodies) massSum += b.Mass;
        (double X, double Y) com = massSum > 0 ? (mx / massSum, my / massSum) : ((minX + maxX) * 0.5, (minY + maxY) * 0.5);
        double inertia = 0;
        foreach (var b in bodies)
        {
            double dx = b.Cx - com.X, dy = b.Cy - com.Y;
            inertia += b.Mass * ((b.W * b.W + b.H * b.H) / 12d + dx * dx + dy * dy);
        }

        DryMass = dry; FuelMass = fuel; CrewMass = crew; TotalMass = total;
        MaxThrustVacuum = vacuum; MaxThrustSeaLevel = seaLevel; ReactionWheelTorque = wheel;
        BboxMin = (minX, minY); BboxMax = (maxX, maxY);
        Width = maxX - minX; Height = maxY - minY;
        CentreOfMass = com; MomentOfInertia = inertia;
    }

    /// <summary>Mass-weighted centre of the given parts at their launch fill, or null when none resolves.</summary>
    public static (double X, double Y)? SelectionCentreOfMass(GridBlueprint blueprint, IReadOnlyList<GridPart> selected)
    {
        if (selected.Count == 0) return null;
        var physics = Of(blueprint.With(parts: selected.ToArray()));
        return physics.TotalMass > 0 ? physics.CentreOfMass : null;
    }

    /// <summary>The part's silhouette in its own frame: its placed rectangle (minX, minY, maxX, maxY).</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) PartSilhouetteExtents(GridPart part, PartDef def)
    {
        var (x, y, w, h) = PartPlacement.RectMetres(def, part);
        return (x, y, x + w, y + h);
    }

    /// <summary>Bounds of every part silhouette under its frame pose; (0,0,0,0) when nothing resolves.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) SilhouetteExtents(GridBlueprint blueprint)
        => PartFrames.CraftSilhouette(blueprint);

    /// <summary>
    /// Where the bounding-box centre sat when framed parts were laid out at their poses: the centre of
    /// the posed silhouette. Null for a blueprint without frames.
    /// </summary>
    public static (double X, double Y)? LegacyFrameCentre(GridBlueprint blueprint)
    {
        if (!blueprint.HasFrames) return null;
        var (x0, y0, x1, y1) = SilhouetteExtents(blueprint);
        return ((x0 + x1) * 0.5, (y0 + y1) * 0.5);
    }

    public GridBlueprintPhysics Snapshot() => (GridBlueprintPhysics)MemberwiseClone();

    public void CopyValuesFrom(GridBlueprintPhysics source)
    {
        Span<double> state = stackalloc double[CheckpointLength];
        source.CaptureCheckpoint(state);
        Restore(state);
    }

    /// <summary>Number of doubles in a checkpoint.</summary>
    public const int CheckpointLength = 16;

    /// <summary>Writes the 16 values in a fixed order; <see cref="RestoreCheckpoint"/> reads the same order.</summary>
    public void CaptureCheckpoint(Span<double> state)
    {
        state[0] = DryMass; state[1] = FuelMass; state[2] = CrewMass; state[3] = TotalMass;
        state[4] = MaxThrustVacuum; state[5] = MaxThrustSeaLevel; state[6] = ReactionWheelTorque;
        state[7] = Height; state[8] = Width; state[9] = BboxMin.X; state[10] = BboxMin.Y;
        state[11] = BboxMax.X; state[12] = BboxMax.Y; state[13] = CentreOfMass.X; state[14] = CentreOfMass.Y;
        state[15] = MomentOfInertia;
    }

    public static GridBlueprintPhysics RestoreCheckpoint(ReadOnlySpan<double> state)
    {
        var physics = new GridBlueprintPhysics();
        physics.Restore(state);
        return physics;
    }

    private void Restore(ReadOnlySpan<double> s)
    {
        DryMass = s[0]; FuelMass = s[1]; CrewMass = s[2]; TotalMass = s[3];
        MaxThrustVacuum = s[4]; MaxThrustSeaLevel = s[5]; ReactionWheelTorque = s[6];
        Height = s[7]; Width = s[8]; BboxMin = (s[9], s[10]); BboxMax = (s[11], s[12]);
        CentreOfMass = (s[13], s[14]); MomentOfInertia = s[15];
    }
}
