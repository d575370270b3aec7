using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The EVA construction verbs: marking, rebuilding and staging parts of a craft, the momentum exchange of a
/// catch, and the pricing of weld plans against the stock and supply within reach.
/// </summary>
public static partial class EvaConstruction
{
    /// <summary>Stamps the made-on mark onto the given parts of the target, then rebuilds the craft with them.</summary>
    public static void MarkMadeOn(WorldState world, Vessel target, System.Collections.Generic.IReadOnlyCollection<string> partIds,
        string bodyId, MadeOfKinds kinds)
    {
        // With no blueprint or no ids, nothing is marked.
        if (target.Blueprint == null || partIds.Count == 0) return;
        Assembly assembly = target.Structure;
        System.Collections.Generic.Dictionary<int, GridBlueprint> edits = null;
        for (int s = 0; s < assembly.Segments.Count; s++)
        {
            GridBlueprint segment = assembly.Segments[s];
            GridPart[] parts = null; // allocates only on a change
            for (int i = 0; i < segment.Parts.Count; i++)
            {
                GridPart part = segment.Parts[i];
                if (!Contains(partIds, part.InstanceId)) continue;
                GridPart marked = ColonyProvenance.Marked(part, bodyId, kinds);
                // Marked returns the same instance when nothing changes, so untouched parts cost
                // no copy.
                if (!ReferenceEquals(marked, part))
                {
                    parts ??= System.Linq.Enumerable.ToArray(segment.Parts);
                    parts[i] = marked;
                }
            }
            if (parts != null)
            {
                edits ??= new System.Collections.Generic.Dictionary<int, GridBlueprint>();
                edits[s] = segment.With(parts: parts);
            }
        }
        // With no change there is no rebuild and no reshape event.
        if (edits == null) return;
        Rebuild(world, target, edits, null);
    }

    private static bool Contains(System.Collections.Generic.IReadOnlyCollection<string> ids, string id)
    {
        foreach (string s in ids) if (s == id) return true;
        return false;
    }

    /// <summary>
    /// Rebuilds the craft from a set of per-segment edits: replaces the edited chunks, keeps the craft's pose
    /// through an anchor part, carries decals, stages and ropes along, and reports the reshape.
    /// </summary>
    /// <returns>False, with the craft untouched, when no anchor is found or the edits do not leave one connected piece.</returns>
    private static bool Rebuild(WorldState world, Vessel target,
        System.Collections.Generic.Dictionary<int, GridBlueprint> edits, string removedId, string reshapedId = null)
    {
        GridBlueprint oldBlueprint = target.Blueprint;
        Assembly oldStructure = target.Structure;
        // An anchor for the pose correction: the first part of the first segment the edits leave alone.
        GridPart anchor = null;
        for (int i = 0; i < oldStructure.Segments.Count && anchor == null; i++)
        {
            if (edits.ContainsKey(i)) continue;
            // An unedited but empty segment yields null, so the loop goes on to the next segment.
            anchor = oldStructure.Segments[i].Parts.Count > 0 ? oldStructure.Segments[i].Parts[0] : null;
        }
        // Failing that, a part of an edited segment that the edit keeps in the same place, matched by instance id.
        if (anchor == null)
            foreach (System.Collections.Generic.KeyValuePair<int, GridBlueprint> kv in edits)
            {
                foreach (GridPart kept in oldStructure.Segments[kv.Key].Parts)
                {
                    // The removed part cannot anchor, even if a segment still lists it.
                    if (kept.InstanceId == removedId) continue;
                    GridPart after = kv.Value.ByInstanceId(kept.InstanceId);
                    // Exact equality on grid, rotation and offsets: only a part that did not move
                    // at all can pin the pose.
                    if (after != null
                        && after.GridX == kept.GridX && after.GridY == kept.GridY && after.Rotation == kept.Rotation
                        && after.OffsetXMetres == kept.OffsetXMetres && after.OffsetYMetres == kept.OffsetYMetres)
                    {
                        anchor = kept;
                        break;
                    }
                }
                if (anchor != null) break;
            }
        // Every refusal happens before the vessel is touched, so a false return leaves the craft
        // as it was.
        if (anchor == null) return false;
        // The anchor part's world pose before the rebuild.
        SeparatorResolver.LiveAnchor? anchorPose = SeparatorResolver.CaptureLiveAnchor(
            VesselPoseSnapshot.For(target), anchor, target.State.PrecisePosition, target.State.Angle);
        Vec2D oldPosition = target.State.Position;

        // Keep the tank shapes and lock the tapers of every edited segment before the cut.
        var locked = new System.Collections.Generic.Dictionary<int, GridBlueprint>(edits.Count);
        foreach (var kv in edits)
            locked[kv.Key] = TankTaperResolver.LockTapers(KeepTankShapes(oldStructure.Segments[kv.Key], kv.Value, reshapedId));
        StructureSurgery.SplitResult split = StructureSurgery.ReplaceChunks(oldStructure, locked, target.State.JointAngle);

        System.Collections.Generic.IReadOnlyList<StructureSurgery.Piece> absorbed =
            StructureSurgery.PartitionConnected(split.Structure, split.ChunkPosesInOldBody);
        // Zero pieces or a split into several is refused rather than dropping parts.
        if (absorbed.Count != 1) return false;

        StructureSurgery.Piece piece = absorbed[0];
        GridBlueprint combined = StructureProjection.Flatten(piece.Structure, oldBlueprint.Name);
        if (combined.Parts.Count == 0) return false;

        // Decals and stages ride along, filtered to the parts that survived.
        var keptIds = BlueprintSurgery.IdSet(combined.Parts);
        // Kept so the reference check below can tell whether the strip replaced the parts.
        var flatParts = combined.Parts;
        combined = BlueprintSurgery.StripLoneWheelStrut(combined.With(
            decals: StructureProjection.DecalsOnFrames(BlueprintSurgery.FilterDecals(oldBlueprint, keptIds),
                oldBlueprint.Parts, combined.Parts),
            stages: StageOps.FilterTo(target.Stages, keptIds),
            referenceImage: oldBlueprint.ReferenceImage));

        // Reuse the piece's assembly only when the strut strip left the parts list instance
        // untouched; otherwise the structure is rebuilt from the final blueprint.
        Assembly newAssembly = ReferenceEquals(combined.Parts, flatParts)
            ? piece.Structure : Assembly.Of(combined);
        AssemblyCompiler.Prime(combined, newAssembly);

        // Rope topology is captured before the new blueprint is set and remapped onto the rebuilt craft after.
        RopeTopologySnapshot ropes = RopeTopologySnapshot.Capture(world, target);
        target.SetBlueprint(combined);
        // The vessel's stage list is filtered the same way as the blueprint's, so the two stay in
        // step.
        target.Stages = StageOps.FilterTo(target.Stages, keptIds);
        // Applying the anchor moves State.Position so the anchor part keeps its world pose;
        // bodyDelta below measures that move.
        if (anchorPose is SeparatorResolver.LiveAnchor held)
            SeparatorResolver.ApplyLiveAnchor(target, anchor, held, target.State.Angle);
        // The shifted origin keeps the velocity the spinning craft had at that point.
        Vec2D bodyDelta = target.State.Position - oldPosition;
        // Example: spin 0.1 rad/s with an origin shift 10 m long adds 1 m/s at right angles to the
        // shift.
        target.State.Velocity += Vec2D.SpinVelocity(target.State.AngularVelocity, bodyDelta);
        target.Rails = null;
        target.Sleeping = false;
        target.ContactPersistent = true;
        // Debris that still carries a command pod becomes a player craft again.
        if (target.Kind == VesselKind.Debris && PartDestructionResolver.HasCommandPod(combined))
            target.Kind = VesselKind.Player;
        ropes?.RemapTo(target, target.Id);
        ropes?.Apply(world);
        world.SimEvents.Add(new EvaCraftReshapedEvent
        {
            VesselId = target.Id,
            OriginShift = bodyDelta,
            WasActive = world.ActiveVesselId == target.Id,
        });
        return true;
    }

    /// <summary>
    /// Seeds what a part needs the instant it is built: its fuel (clamped to its capacity), an empty crew
    /// list, its deployed state, and its engine and generator switches. Then rebuilds the physics.
    /// </summary>
    private static void SeedAddedPart(Vessel target, GridPart placed)
    {
        PartDef def = PartCatalog.Resolve(placed);
        // An unknown catalog part seeds nothing and skips the physics rebuild.
        if (def == null) return;
        // The fuel map must exist before the tank entry is written.
        VesselFuel.EnsureSeeded(target);
        if (def.Tank != null)
        {
            // Fill fraction is clamped to [0,1] and scaled by the untapered capacity, then capped
            // by the capacity under the craft's resolved taper. Example: 1000 kg untapered at 0.8
            // gives 800; a tapered capacity of 600 leaves 600.
            double taper = TankTaperResolver.EffectiveFuelCapacity(placed, def, null) * Math.Clamp(placed.TankFillFraction, 0, 1);
            target.State.TankFuelKg[placed.InstanceId] = Math.Min(taper, Capacity(target, placed.InstanceId));
        }
        if (def.Crew != null)
            target.State.CrewByPart[placed.InstanceId] = Array.Empty<CrewMember>();
        DeployableSpec deploy = def.Deploy;
        if (deploy is { HasMotion: true } && placed.DeployedAtSpawn)
        {
            target.State.DeployedDeployableIds.Add(placed.InstanceId);
            target.State.DeployableFraction[placed.InstanceId] = 0;
        }
        if (def.Engine != null && !placed.EngineEnabled)
            target.State.DisabledEngineIds.Add(placed.InstanceId);
        if (placed.GeneratorOff && GeneratorSwitch.IsSwitchable(def))
            target.State.GeneratorOffIds.Add(placed.InstanceId);
        // Physics is rebuilt after every seed, so mass and fuel are counted at once.
        target.RebuildPhysics();
    }

    /// <summary>One tank's full capacity under its taper; a part that is not a tank holds nothing.</summary>
    private static double Capacity(Vessel target, string partId)
    {
        GridPart part = target.Blueprint.ByInstanceId(partId);
        if (part == null || PartCatalog.Resolve(part) is not { Tank: not null } def) return 0;
        // Tapers are resolved over the whole blueprint on each call.
        return TankTaperResolver.EffectiveFuelCapacity(part, def,
            TankTaperResolver.Resolve(target.Blueprint).TryGetValue(partId, out TankTaper taper) ? taper : null);
    }

    /// <summary>Clamps a tank's fuel to its current capacity.</summary>
    private static void ClampFuel(Vessel target, string partId)
    {
        if (!target.State.TankFuelKg.TryGetValue(partId, out double fuel)) return;
        double capacity = Capacity(target, partId);
        // Only lowers fuel; a tank with no entry stays without one.
        if (fuel > capacity) target.State.TankFuelKg[partId] = capacity;
    }

    /// <summary>
    /// Gives a just-built separator, propulsion or recovery part a new stage of its own at the end of the
    /// stage list. Returns false, leaving the stages alone, for any other part.
    /// </summary>
    private static bool StageAddedPart(Vessel target, GridPart placed)
    {
        PartDef def = PartCatalog.Resolve(placed);
        if (def == null || !(def.ActsAsSeparator
            || def.Category is PartCategory.Propulsion or PartCategory.Recovery)) return false;
        // A new list replaces the old one, so holders of the previous list see no change.
        target.Stages = new System.Collections.Generic.List<StageSpec>(target.Stages)
        {
            new StageSpec { PartIds = new System.Collections.Generic.List<string> { placed.InstanceId } },
        };
        return true;
    }

    private static void RaisePlaced(WorldState world, Vessel suit, Vessel target, GridPart placed, bool moved, bool staged)
    {
        PartDef def = PartCatalog.Resolve(placed);
        // If the def is unknown, the craft's position is used. Otherwise the part's current
        // blueprint entry is used, falling back to the passed part.
        Vec2D position = def == null ? target.State.Position : WorldCenter(target, target.Blueprint.ByInstanceId(placed.InstanceId) ?? placed, def);
        world.SimEvents.Add(new EvaPartPlacedEvent
        {
            VesselId = suit.Id,
            TargetVesselId = target.Id,
            PartInstanceId = placed.InstanceId,
            PartName = def?.Name ?? placed.CatalogId,
            Moved = moved,
            Staged = staged,
            WorldPosition = position,
            WasActive = world.ActiveVesselId == suit.Id,
        });
    }

    /// <summary>The craft's composite centre of mass in world coordinates.</summary>
    private static Vec2D CenterOfMass(Vessel vessel)
    {
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        return vessel.State.Position + pose.CentreOfMassBodyLocal().Rotated(vessel.State.Angle);
    }

    /// <summary>The craft's velocity at a world point, spin included.</summary>
    internal static Vec2D PointVelocity(Vessel vessel, Vec2D world)
    {
        return vessel.State.Velocity + Vec2D.SpinVelocity(
            vessel.State.AngularVelocity, world - vessel.State.Position);
    }

    /// <summary>A caught piece joins the suit's bag dynamically — the two masses exchange momentum.</summary>
    private static void CatchInSuit(Vessel suit, double suitMass, double kg, Vec2D velocity)
    {
        // The positive masses keep the division above from being by zero.
        if (!SuitInventory.SuitBagHasMass || kg <= 0 || suitMass <= 0) return;
        // Momentum is conserved. Example: a 100 kg suit at rest catching 20 kg at (6,0) m/s moves
        // at (1,0) m/s.
        var merged = (suit.State.Velocity * suitMass + velocity * kg) / (suitMass + kg);
        // A change below the threshold leaves the suit on its rails.
        if ((merged - suit.State.Velocity).Length < NegligibleHandOverMps) return;
        suit.State.Velocity = merged;
        suit.Rails = null;
    }

    /// <summary>
    /// Hands a piece's momentum to the craft: a linear change plus, where the craft has a moment of inertia,
    /// a spin about its composite centre of mass.
    /// </summary>
    internal static void HandOver(Vessel craft, double kg, Vec2D velocity, Vec2D at)
    {
        // An anchored craft takes no hit.
        if (craft.Anchored) return;
        // The impulse uses the piece's speed relative to the craft's own point velocity at the
        // contact, so matched motion hands over nothing.
        Vec2D delta = (velocity - PointVelocity(craft, at)) * kg;
        double mass = craft.Mass;
        // A massless craft, or a change below the negligible threshold, is left alone and keeps
        // its rails and sleep.
        if (mass <= 0 || delta.Length / mass < NegligibleHandOverMps) return;
        double inertia = VesselRuntimePhysics.Of(craft).MomentOfInertia;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(craft);
        Vec2D com = craft.State.Position + pose.CentreOfMassBodyLocal().Rotated(craft.State.Angle);
        // Spin is lever × impulse over inertia; a craft with no inertia takes only the linear
        // change.
        double spin = inertia > 0 ? (at - com).Cross(delta) / inertia : 0;
        // The origin's velocity gets the spin term about the centre of mass because State.Position
        // is not the centre of mass. Example: 10 kg closing at (0,2) m/s gives an impulse of
        // (0,20); mass 200 kg gives 0.1 m/s; lever (3,0) gives a torque term of 60, and I=600
        // gives 0.1 rad/s.
        craft.State.Velocity += delta / mass + Vec2D.SpinVelocity(spin, craft.State.Position - com);
        craft.State.AngularVelocity += spin;
        craft.Rails = null;
        craft.Sleeping = false;
    }

    /// <summary>A placed part's centre in world coordinates.</summary>
    private static Vec2D WorldCenter(Vessel vessel, GridPart part, PartDef def)
    {
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        Vec2D body = pose.PartCentreBodyLocal(part, def);
        return vessel.State.Position + body.Rotated(vessel.State.Angle);
    }

    /// <summary>The first "-partN" id after the suit's id that no vessel in the world uses.</summary>
    private static string FreshLooseId(WorldState world, string suitId)
    {
        // Counts up from -part0 until an id is free; invariant culture keeps the digits
        // culture-independent.
        for (int n = 0; ; n++)
        {
            string candidate = suitId + "-part" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!world.IsVesselIdInUse(candidate)) return candidate;
        }
    }

    /// <summary>The world hulls of a draft craft at its current placement, plus the hulls of its collider-off parts.</summary>
    internal static System.Collections.Generic.IEnumerable<(string partId, Vec2D[] polygon)> DraftReachPolygons(Vessel draft)
    {
        // The sequence is lazy; it reads the draft's pose when enumerated, not when called.
        foreach (VesselCollisionGeometry.WorldPolygon world in VesselCollisionGeometry.BuildWorldPolygons(draft, draft.State.Position, draft.State.Angle))
            yield return (world.PartInstanceId, world.Vertices);
        GridBlueprint blueprint = draft.Blueprint;
        if (blueprint == null) yield break;
        // The pose and static polygons are built only if some part has its collider off.
        bool any = false;
        foreach (GridPart part in blueprint.Parts)
            if (part.ColliderDisabled) { any = true; break; }
        if (!any) yield break;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(draft);
        foreach (BlueprintCollisionGeometry.LocalPolygon poly in BlueprintCollisionGeometry.StaticPolygons(blueprint))
        {
            // Parts with colliders were already yielded from the physics hulls above.
            if (blueprint.ByInstanceId(poly.PartInstanceId)?.ColliderDisabled != true) continue;
            Vec2D[] verts = new Vec2D[poly.Vertices.Count];
            for (int i = 0; i < verts.Length; i++)
            {
                Vec2D b = poly.Vertices[i];
                // Y is negated to bring blueprint-local vertices into the body frame.
                Vec2D body = pose.TransformBodyPoint(poly.PartInstanceId, new Vec2D(b.X, -b.Y));
                verts[i] = draft.State.Position + body.Rotated(draft.State.Angle);
            }
            yield return (poly.PartInstanceId, verts);
        }
    }

    // ---- Building material ---------------------------------

    /// <summary>
    /// Quotes a weld plan without doing it: the plan's cost, what it would spend, and the refusal reason if
    /// the supply is short. <paramref name="count"/> prices the first N entries only; a negative count prices all.
    /// </summary>
    public static WeldQuote QuoteWeld(WorldState world, Vessel suit, System.Collections.Generic.IReadOnlyList<WeldEntry> entries, int count = -1, string payerKey = null)
    {
        return QuoteWeld(world, entries, WeldBudget(world, suit, payerKey), WeldSupply(world, suit, payerKey).Available, count);
    }

    /// <summary>
    /// The same quote, priced against explicit stock: with colony production on, what the budget's stock share
    /// does not cover is spent from the transported supply; otherwise the spill past each group's budget is.
    /// </summary>
    public static WeldQuote QuoteWeld(WorldState world, System.Collections.Generic.IReadOnlyList<WeldEntry> entries, MaterialBill budget, MaterialBill transported, int count = -1)
    {
        if (ColonyProduction.Enabled(world))
        {
            MaterialBill total = MaterialBill.Zero;
            // A negative count prices every entry; a count past the end stops at the last entry.
            for (int i = 0; i < entries.Count && (count < 0 || i < count); i++)
                total += WeldPlan.CostOf(entries[i].Choice);
            // With colony production on, the whole plan's total is split once. The part the stock
            // share does not cover is spent from transport, with negative components dropped.
            MaterialBill paid = ColonyStockPayment.StockShare(total, budget);
            return Quoted(total, budget, transported, ColonyStockBook.Positive(total - paid));
        }
        // Befores are valued over all entries, even those past count.
        var (cost, spent) = Charge(world, entries, count < 0 ? entries.Count : count, budget, GroupBefores(world, entries));
        return Quoted(cost, budget, transported, spent);
    }

    /// <summary>
    /// Quotes one added part on top of a plan, as a ground mount, against the given budget and transported supply.
    /// </summary>
    public static WeldQuote QuoteNewPart(WorldState world, System.Collections.Generic.IReadOnlyList<WeldEntry> plan,
        PartChoice choice, MaterialBill budget, MaterialBill transported)
    {
        var entries = new WeldEntry[plan.Count + 1];
        for (int i = 0; i < plan.Count; i++) entries[i] = plan[i];
        // The new part is a ground mount with no vessel ref. Leaving the count out prices the
        // whole plan plus this part.
        entries[plan.Count] = new WeldEntry(choice, WeldMount.Ground, null, null, 1, 0, 0, false, false);
        return QuoteWeld(world, entries, budget, transported);
    }

    private static WeldQuote Quoted(MaterialBill cost, MaterialBill budget, MaterialBill transported, MaterialBill spent)
    {
        var quote = new WeldQuote(cost, budget, transported, spent, EvaBuildRefusal.None);
        // Any kind where spending exceeds the transported supply refuses the quote with that
        // shortfall.
        if (spent.FirstShort(transported) is { } short_) quote = quote with { Refusal = NotEnough(short_) };
        return quote;
    }

    /// <summary>The stock a weld may draw on at the nearest body; unlimited where welding is free.</summary>
    public static MaterialBill WeldBudget(WorldState world, Vessel suit, string payerKey = null)
    {
        // Free welding returns an unlimited budget, which Saved skips as infinite.
        if (FreeWelding(world, suit, payerKey)) return Unlimited;
        CelestialBody body = ColonyBudget.NearBody(world, suit);
        if (ColonyProduction.Enabled(world))
        {
            // With no near body the budget is zero, so everything must come from transport.
            return body == null
                ? MaterialBill.Zero
                : ColonyStockPayment.Available(world, body.Id, ColonyOwnership.PlayerOf(world, suit, payerKey));
        }
        if (body == null) return MaterialBill.Zero;
        var measure = ColonyBudget.Measure(world, body, ColonyOwnership.PlayerOf(world, suit, payerKey));
        return measure.Budgets;
    }

    /// <summary>The supply gathered within 250 m of the suit, the suit itself excluded.</summary>
    public static TransportedSupply WeldSupply(WorldState world, Vessel suit, string payerKey = null)
    {
        // The suit is excluded so its own bag is not counted as hauled supply.
        return TransportedSupply.Gather(world, suit.PrimaryBody, suit.State.Position, 250,
            ColonyOwnership.PlayerOf(world, suit, payerKey), suit);
    }

    /// <summary>What a built craft is worth: the material cost of every part under its taper.</summary>
    public static MaterialBill CraftValue(Vessel vessel)
    {
        MaterialBill total = MaterialBill.Zero;
        GridBlueprint blueprint = vessel?.Blueprint;
        if (blueprint == null) return total;
        // Tapers are resolved once for the whole blueprint rather than per part.
        System.Collections.Generic.Dictionary<string, TankTaper> tapers = TankTaperResolver.Resolve(blueprint);
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            GridPart part = blueprint.Parts[i];
            PartDef def = PartCatalog.Resolve(part);
            // Unknown parts add nothing to the value.
            if (def == null) continue;
            tapers.TryGetValue(part.InstanceId, out TankTaper taper);
            total += MaterialCost.Of(def, part, taper);
        }
        return total;
    }

    /// <summary>The craft's value plus the fuel it is missing.</summary>
    public static MaterialBill CraftBefore(Vessel vessel)
    {
        MaterialBill value = CraftValue(vessel);
        if (vessel?.Blueprint == null) return value;
        // Missing fuel is added, so a craft is valued as if its tanks were full.
        ColonyRefuel.MissingKg(vessel, out _, out double missing);
        return value.With(ResourceKind.Fuel, value.Fuel + missing);
    }

    /// <summary>What the one part is worth — <see cref="CraftValue"/>'s per-part term, plus its fuel contents.</summary>
    public static MaterialBill PartValue(GridPart part)
    {
        PartDef def = PartCatalog.Resolve(part);
        if (def == null) return MaterialBill.Zero;
        // With no taper, the part is valued as a standalone piece.
        var value = MaterialCost.Of(def, part, (TankTaper)null);
        // Only a part whose contents are fuel adds the fuel it holds.
        if (MaterialCost.ContentsKind(part, def) != ResourceKind.Fuel) return value;
        double kg = TankTaperResolver.EffectiveFuelCapacity(part, def, null) * Math.Clamp(part.TankFillFraction, 0, 1);
        // A non-finite or non-positive fuel load adds nothing.
        if (!double.IsFinite(kg) || kg <= 0) return value;
        return value.With(ResourceKind.Fuel, value.Fuel + kg);
    }

    private static string GroupOf(System.Collections.Generic.IReadOnlyList<WeldEntry> entries, int i, string[] groups)
    {
        WeldEntry entry = entries[i];
        // Every non-ground mount is a group of its own, keyed by its plan index.
        if (entry.Mount != WeldMount.Ground) return WeldEntry.Planned(i);
        int referent = WeldEntry.PlannedIndex(entry.VesselRef);
        // A ground mount on an earlier planned entry joins that entry's group. This needs groups
        // filled in index order, hence referent < i. A forward or non-planned reference falls back
        // to the vessel ref string.
        return referent >= 0 && referent < i ? groups[referent] : (entry.VesselRef ?? "");
    }

    private static System.Collections.Generic.Dictionary<string, MaterialBill> GroupBefores(WorldState world, System.Collections.Generic.IReadOnlyList<WeldEntry> entries)
    {
        var befores = new System.Collections.Generic.Dictionary<string, MaterialBill>(System.StringComparer.Ordinal);
        var groups = new string[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            groups[i] = GroupOf(entries, i, groups);
            if (!befores.ContainsKey(groups[i]))
                befores[groups[i]] = WeldEntry.PlannedIndex(groups[i]) >= 0 ? MaterialBill.Zero : CraftBefore(world.ById(groups[i]));
        }
        return befores;
    }

    /// <summary>Prices the first <paramref name="count"/> entries against <paramref name="budget"/>; returns their cost and the total each group spills past the budget on top of what its craft was worth before. <paramref name="savedByBudget"/>, when given, gets one entry per priced entry from <see cref="Saved"/>.</summary>
    private static (MaterialBill cost, MaterialBill spilled) Charge(WorldState world, System.Collections.Generic.IReadOnlyList<WeldEntry> entries, int count, MaterialBill budget,
        System.Collections.Generic.Dictionary<string, MaterialBill> befores, MadeOfKinds[] savedByBudget = null)
    {
        // Entries fold into one running total per group.
        var groups = new string[entries.Count];
        var added = new System.Collections.Generic.Dictionary<string, MaterialBill>(System.StringComparer.Ordinal);
        MaterialBill cost = MaterialBill.Zero;
        for (int i = 0; i < count && i < entries.Count; i++)
        {
            groups[i] = GroupOf(entries, i, groups);
            MaterialBill part = WeldPlan.CostOf(entries[i].Choice);
            cost += part;
            MaterialBill before = befores.TryGetValue(groups[i], out MaterialBill b) ? b : MaterialBill.Zero;
            MaterialBill prior = added.TryGetValue(groups[i], out MaterialBill a) ? a : MaterialBill.Zero;
            added[groups[i]] = prior + part;
            if (savedByBudget != null)
                savedByBudget[i] = Saved(budget, part, Overflow(budget, before, prior + part) - Overflow(budget, before, prior));
        }
        MaterialBill spilled = MaterialBill.Zero;
        // Each group's total is measured against the same budget on its own, on top of what its
        // craft was already worth.
        foreach ((string key, MaterialBill total) in added)
            spilled += Overflow(budget, befores.TryGetValue(key, out MaterialBill b) ? b : MaterialBill.Zero, total);
        return (cost, spilled);
    }

    /// <summary>
    /// The kinds the part needs that a finite, positive budget holds, where the part needs more of the kind
    /// than the transport paid for.
    /// </summary>
    private static MadeOfKinds Saved(MaterialBill budget, MaterialBill part, MaterialBill paidByTransport)
    {
        var saved = MadeOfKinds.None;
        // The first four ResourceKind values are scanned.
        for (int k = 0; k < 4; k++)
        {
            var kind = (ResourceKind)k;
            // Kinds the part does not need, or that the budget lacks or holds without limit, are
            // never marked as saved.
            if (part[kind] <= 0 || budget[kind] <= 0 || double.IsPositiveInfinity(budget[kind])) continue;
            // The 1e-6 margin keeps rounding from marking a kind as saved.
            if (part[kind] - paidByTransport[kind] > 1e-6) saved |= ColonyProvenance.Bit(kind);
        }
        return saved;
    }
}
