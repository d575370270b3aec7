/*
 * Turns an EVA draft into vessels and applies in-place edits to an existing craft. BuildPieces
 * splits a blueprint into mechanically connected groups and places each group as its own player
 * vessel, offset from the draft's layout state. LiveView and LiveBaseline fold a vessel's runtime
 * switch sets and live packed stores back into blueprint form. The public edit methods wrap one
 * edit as a single BatchOperation for the batch quote, check and commit path. ApplyEdit performs
 * the mutation in order: pay, refill the suit bag, reshape the target, reseed new parts, restore
 * rope links, then split the craft.
 */
using System.Globalization;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class EvaDraftConstruction
{
	/// <summary>
	/// Each mechanically connected component that is not rope-only becomes one vessel. Its
	/// placement comes from how far its bounding-box centre sits from the rope-free draft's centre.
	/// </summary>
	private static List<Vessel> BuildPieces(WorldState world, Vessel suit, GridBlueprint blueprint, VesselState layout, string bodyId, MaterialBill storeBudget)
	{
		List<Vessel> result = [];
		// The reference centre is measured on the blueprint without rope parts, so each piece's
		// offset is taken against that rope-free centre.
		GridBlueprint withoutRopes = RopePairResolver.WithoutRopeParts(blueprint);
		FramePose draftFrame = PartFrames.BodyGrid(withoutRopes);
		var draftBox = GridBlueprintPhysics.Of(withoutRopes, null, null, null).BboxCentre;
		Vec2D draftCentre = draftFrame.Apply(new Vec2D(draftBox.Item1, draftBox.Item2));
		foreach (HashSet<string> component in VesselPartitioner.Partition(blueprint, VesselPartitioner.MechanicalPair))
		{
			if (RopePairResolver.IsRopeOnlyComponent(blueprint, component))
			{
				continue;
			}
			List<GridPart> parts = [];
			foreach (var part in blueprint.Parts)
			{
				if (component.Contains(part.InstanceId))
				{
					parts.Add(part);
				}
			}
			GridBlueprint kept = blueprint.With(parts: parts, dockBonds: BlueprintSurgery.FilterDockBonds(blueprint.DockBonds, component), decals: BlueprintSurgery.FilterDecals(blueprint, component), stages: StageOps.FilterTo(blueprint.Stages, component, false));
			FramePose keptFrame = PartFrames.BodyGrid(kept);
			var keptBox = GridBlueprintPhysics.Of(kept, null, null, null).BboxCentre;
			Vec2D keptCentre = keptFrame.Apply(new Vec2D(keptBox.Item1, keptBox.Item2));
			// The difference is turned back into the draft's local frame. The Y flip and rotation
			// by the layout angle then map it to world space: local (2, 1) at angle 0 gives an
			// offset of (2, -1).
			Vec2D local = draftFrame.TurnInverse(keptCentre - draftCentre);
			Vec2D offset = new Vec2D(local.X, -local.Y).Rotated(layout.Angle);
			VesselState state = new VesselState
			{
				Position = layout.Position + offset,
				Angle = layout.Angle + keptFrame.AngleRad - draftFrame.AngleRad,
				Velocity = layout.Velocity + Vec2D.SpinVelocity(layout.AngularVelocity, offset),
				AngularVelocity = layout.AngularVelocity,
				EngineOn = false,
				RcsEnabled = RcsLaunchState.EnabledAtLaunch(kept),
				SasCalibration = SasCalibrationAngle.Normalize(kept.SasCalibration)
			};
			foreach (GridPart part in kept.Parts)
			{
				PartDef? def = PartCatalog.Resolve(part);
				if (def is null)
				{
					continue;
				}
				var max = BatteryNetwork.EffectiveMaxChargeKwh(part, def);
				state.MaxChargeKwh += max;
				// The fill fraction is clamped to [0, 1], so a 10 kWh battery with fill 1.4 holds
				// 10 kWh and one with fill -0.2 holds 0.
				state.ChargeKwh += max * double.Clamp(part.BatteryFillFraction, 0.0, 1.0);
				if (def.Crew != null)
				{
					// Crewed parts start with an empty crew list.
					state.CrewByPart[part.InstanceId] = [];
				}
			}
			kept = PackedSpares.Unpack(state, kept);
			// Piece index in the prefix keeps prefixes distinct within one call. FreshId still
			// checks the world for clashes.
			Vessel vessel = new Vessel(FreshId(world, suit.Id + "-" + result.Count), suit.PrimaryBody, state, kept, blueprint.Name) { Kind = VesselKind.Player, ContactPersistent = true };
			VesselFuel.EnsureSeeded(vessel);
			// With a body id, stores are stamped and their launched cost is deducted from the
			// local budget copy. That copy carries over to the next piece.
			if (bodyId != null)
			{
				ColonyProvenance.StampStores(vessel, bodyId, storeBudget);
				List<string> ids = [.. vessel.State.InventoryByPart.Keys];
				// Ordinal sorting fixes the order in which costs are taken, independent of
				// dictionary enumeration order.
				ids.Sort(StringComparer.Ordinal);
				foreach (var id in ids)
				{
					foreach (InventoryItem item in vessel.State.InventoryByPart[id])
					{
						PartDef? def = PartCatalog.Resolve(item.Part);
						if (def != null)
						{
							ColonyProvenance.Take(ref storeBudget, MaterialCost.Launched(item.Part, def, null, count: item.Count));
						}
					}
				}
			}
			result.Add(vessel);
		}
		return result;
	}
	/// <summary>
	/// Sums the cost of every resolvable part plus every packed spare times its count. Parts the
	/// catalog cannot resolve add nothing.
	/// </summary>
	private static MaterialBill DryCost(GridBlueprint blueprint)
	{
		var result = MaterialBill.Zero;
		Dictionary<string, TankTaper> taper = TankTaperResolver.Resolve(blueprint);
		foreach (GridPart part in blueprint.Parts)
		{
			PartDef? def = PartCatalog.Resolve(part);
			if (def != null)
			{
				// Parts with no taper entry keep the default band.
				taper.TryGetValue(part.InstanceId, out TankTaper band);
				result = result + MaterialCost.Of(def, part, band);
			}
		}
		foreach (var (_, items) in PackedSpares.Stores(blueprint))
		{
			foreach (InventoryItem item in items)
			{
				result = result + MaterialCost.Of(item.Part) * item.Count;
			}
		}
		return result;
	}
	/// <summary>
	/// Clamps each component at zero, so (-3, 2, 0, -1) becomes (0, 2, 0, 0).
	/// </summary>
	private static MaterialBill Positive(MaterialBill value) => new(double.Max(0.0, value.Metal), double.Max(0.0, value.Rare), double.Max(0.0, value.Exotic), double.Max(0.0, value.Fuel));
	/// <summary>
	/// Returns the first "prefix-build-i" not in use, counting from 1. If "A-0-build-1" is taken,
	/// it returns "A-0-build-2". Invariant culture keeps the number format the same on every
	/// locale.
	/// </summary>
	private static string FreshId(WorldState world, string suit)
	{
		int i = 1;
		while (true)
		{
			var id = suit + "-build-" + i.ToString(CultureInfo.InvariantCulture);
			if (!world.IsVesselIdInUse(id))
			{
				return id;
			}
			i++;
		}
	}
	/// <summary>
	/// Returns the stored blueprint itself when no part's runtime flags differ and there are no
	/// live stores. Otherwise it returns a copy with updated parts and spares.
	/// </summary>
	public static GridBlueprint LiveView(Vessel target)
	{
		GridBlueprint baseline = target.Blueprint;
		GridPart[]? parts = null;
		for (int i = 0; i < baseline.Parts.Count; i++)
		{
			GridPart blueprintPart = baseline.Parts[i];
			PartDef? def = PartCatalog.Resolve(blueprintPart);
			if (def is null)
			{
				continue;
			}
			var id = blueprintPart.InstanceId;
			// For each flag, parts that have the matching feature read it from runtime state and
			// other parts keep the blueprint value. Engines count as enabled when they are absent
			// from the disabled set.
			var engine = def.Engine is null ? blueprintPart.EngineEnabled : !target.State.DisabledEngineIds.Contains(id);
			var deployed = def.Deploy is null ? blueprintPart.DeployedAtSpawn : target.State.DeployedDeployableIds.Contains(id);
			var lights = def.TextureLitRef is null ? blueprintPart.CabinLightsOn : target.State.CabinLightsOnIds.Contains(id);
			var generator = GeneratorSwitch.IsSwitchable(def) ? target.State.GeneratorOffIds.Contains(id) : blueprintPart.GeneratorOff;
			if (engine == blueprintPart.EngineEnabled && deployed == blueprintPart.DeployedAtSpawn && lights == blueprintPart.CabinLightsOn && generator == blueprintPart.GeneratorOff)
			{
				continue;
			}
			// The parts array is copied only at the first differing part, and later differences
			// write into that same copy.
			parts ??= [.. baseline.Parts];
			parts[i] = new GridPart(blueprintPart) { EngineEnabled = engine, DeployedAtSpawn = deployed, CabinLightsOn = lights, GeneratorOff = generator };
		}
		var stores = PackedSpares.Live(target);
		if (parts is null && stores.Count == 0)
		{
			return baseline;
		}
		// Spares are replaced only when live stores exist.
		return baseline.With(parts: parts ?? [.. baseline.Parts], spares: stores.Count == 0 ? baseline.Spares : stores);
	}
	/// <summary>
	/// Overlays live stores only. Runtime switch states are not folded in here, unlike LiveView.
	/// </summary>
	public static GridBlueprint LiveBaseline(Vessel craft) => WithStores(craft.Blueprint, craft);
	private static GridBlueprint WithStores(GridBlueprint current, Vessel craft)
	{
		var stores = PackedSpares.Live(craft);
		return stores.Count == 0 ? current : current.With(spares: stores);
	}
	public static DraftQuote EditQuote(WorldState world, Vessel suit, Vessel target, GridBlueprint original, GridBlueprint draft, string? payerKey = null) => BatchQuote(world, suit, [new BatchOperation(target.Id, original, draft, default, 0.0, default)], payerKey);
	public static EvaBuildRefusal CheckEdit(WorldState world, Vessel suit, Vessel target, GridBlueprint original, GridBlueprint draft, string? payerKey = null) => CheckBatch(world, suit, [new BatchOperation(target.Id, original, draft, default, 0.0, default)], payerKey);
	public static DraftResult CommitEdit(WorldState world, Vessel suit, Vessel target, GridBlueprint original, GridBlueprint draft, string? payerKey = null, Func<WorldState, EvaBuildRefusal>? validateStaged = null)
	{
		BatchResult result = CommitBatch(world, suit, [new BatchOperation(target.Id, original, draft, default, 0.0, default)], payerKey, validateStaged);
		// The target id is reported only when the batch had no refusal.
		return new DraftResult(result.Refusal, result.Refusal == EvaBuildRefusal.None ? target.Id : null, result.Quote) { VesselIds = result.VesselIds, ChangedVesselIds = result.ChangedVesselIds };
	}
	/// <summary>
	/// Applies a prepared edit directly to the target. On refusal or failed payment it returns
	/// before any vessel state changes.
	/// </summary>
	private static DraftResult ApplyEdit(
		WorldState world,
		Vessel suit,
		Vessel target,
		GridBlueprint original,
		GridBlueprint draft,
		string? payerKey = null,
		bool returnRemoved = true,
		IReadOnlyDictionary<string, HashSet<string>>? excludedSupplyParts = null,
		IReadOnlySet<string>? ignoredCollisionIds = null,
		IReadOnlySet<string>? importedPartIds = null,
		IReadOnlyList<PackedSpare>? sparesBefore = null)
	{
		EditPrepared prepared = PrepareEdit(world, suit, target, original, draft, payerKey, true, excludedSupplyParts, ignoredCollisionIds, importedPartIds, sparesBefore);
		// When preparation produced no quote, a zero quote carrying the refusal is used. Either
		// way the quote records the blocker.
		DraftQuote quote = (prepared.Added?.Quote ?? new DraftQuote(default, default, default, default, 0, prepared.Refusal)) with { Clash = prepared.Blocker };
		if (prepared.Refusal != EvaBuildRefusal.None)
		{
			return new DraftResult(prepared.Refusal, null, quote);
		}
		Prepared added = prepared.Added!;
		GridPart[] taken = returnRemoved ? [.. prepared.Removed.Select(part => EvaConstruction.TemplateOf(target, part))] : [];
		// Supply is spent first, and the stock share is paid only if that succeeds. Either failure
		// is reported as NotEnoughMetal.
		if (!added.Supply.Spend(quote.Spent) || !PayStockShare(world, suit, payerKey, quote))
		{
			return new DraftResult(EvaBuildRefusal.NotEnoughMetal, null, quote);
		}
		IReadOnlyList<InventoryItem> bag = SuitInventory.Bag(added.BagProxy);
		foreach (GridPart part in taken)
		{
			bag = SuitInventory.Add(bag, part);
		}
		if (returnRemoved && prepared.Stores is StoreEdit dragged)
		{
			foreach ((string _, GridPart part) in dragged.TakenOut)
			{
				// Parts with a locked tank taper go through AddKeepingTaper so the taper is
				// preserved.
				bag = part.LockedTankTaper is null ? SuitInventory.Add(bag, part) : SuitInventory.AddKeepingTaper(bag, part);
			}
		}
		// Rope links are captured before parts are removed. After the rebuild they are remapped to
		// the target and reapplied.
		RopeTopologySnapshot? ropeTopology = RopeTopologySnapshot.Capture(world, target);
		Vec2D oldPosition = target.State.Position;
		VesselFuel.EnsureSeeded(target);
		// The set removes duplicate instance ids before runtime state is cleared.
		foreach (string id in new HashSet<string>(prepared.Removed.Select(x => x.InstanceId), StringComparer.Ordinal))
		{
			VesselRuntimeState.RemovePart(target.State, id);
		}
		// An edit that leaves no parts deletes the vessel. The suit bag is still updated, but no
		// split or reshape event occurs.
		if (prepared.Blueprint.Parts.Count == 0)
		{
			SuitInventory.SetBag(suit, bag);
			world.RemoveVessel(target);
			return new DraftResult(EvaBuildRefusal.None, target.Id, quote);
		}
		target.SetBlueprint(prepared.Blueprint, false);
		target.Name = prepared.Blueprint.Name;
		// Stages are filtered to ids that still exist in the new blueprint.
		target.Stages = StageOps.FilterTo(prepared.Blueprint.Stages, BlueprintSurgery.IdSet(prepared.Blueprint.Parts), false);
		target.State.Position = prepared.Candidate.State.Position;
		target.State.Angle = prepared.Candidate.State.Angle;
		// Absolute velocity, including the spin term, is the invariant: the mass centre and state origin differ.
		target.State.Velocity += Vec2D.SpinVelocity(target.State.AngularVelocity, target.State.Position - oldPosition);
		foreach (GridPart part in prepared.NewParts)
		{
			// Runtime entries under the new id are cleared before seeding, so the part starts
			// fresh.
			VesselRuntimeState.RemovePart(target.State, part.InstanceId);
			EvaConstruction.DraftSeedPart(target, part);
			if (added.ReusedParts != null && added.ReusedParts.TryGetValue(part.InstanceId, out GridPart source))
			{
				// Recycled tank content keeps its quantity.
				PartDef? def = PartCatalog.Resolve(part);
				if (def is { Tank: not null })
				{
					// Reused tanks keep the fuel mass held by their source part instead of a
					// freshly seeded amount.
					target.State.TankFuelKg[part.InstanceId] = HeldFuel(source);
				}
			}
		}
		// Switch differences are taken against the live view when one was prepared, otherwise
		// against the original blueprint.
		ApplyEditedSwitches(world, target, prepared.Live ?? original, prepared.Blueprint);
		if (prepared.Stores is StoreEdit edit && !edit.IsEmpty)
		{
			ApplyStores(target, edit, added.Loaded);
		}
		target.RebuildPhysics();
		SuitInventory.SetBag(suit, bag);
		ropeTopology?.RemapTo(target, target.Id);
		ropeTopology?.Apply(world);
		// Splitting runs after physics and ropes are rebuilt. The ids of the resulting vessels are
		// returned.
		IReadOnlyList<string> ids = SplitEditedCraft(world, suit, target);
		// OriginShift tells listeners how far the state origin moved during the reshape.
		world.SimEvents.Add(new EvaCraftReshapedEvent { VesselId = target.Id, OriginShift = target.State.Position - oldPosition, WasActive = world.ActiveVesselId == target.Id, AddedPartIds = [.. prepared.NewParts.Select(part => part.InstanceId)] });
		return new DraftResult(EvaBuildRefusal.None, target.Id, quote) { VesselIds = ids };
	}
}
