using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

/// <summary>Refuel craft from the colony's fuel stock: quote, reach/ownership checks, shared apply.</summary>
public static class ColonyRefuel
{
	/// <summary>Within this much kilograms of the tank's capacity the craft reads as full (the refuel is refused).</summary>
	public const double FullSlackKg = 0.5;

	/// <summary>Metres of reach from the landed craft within which the refuel applies (docked sits ON the vehicle).</summary>
	public const double ReachMeters = 250;

	// WHY: every client localizes from this one message table through the same resource key.
	public static string Text(ColonyRefuelRefusal refusal) => refusal switch
	{
		ColonyRefuelRefusal.NoCraft => Loc.T("There is no craft to refuel."),
		ColonyRefuelRefusal.NotLanded => Loc.T("Refueling needs the craft at rest on the ground."),
		ColonyRefuelRefusal.NoTanks => Loc.T("This craft has no liquid fuel tanks."),
		ColonyRefuelRefusal.AlreadyFull => Loc.T("The tanks are already full."),
		ColonyRefuelRefusal.TooFar => Loc.T("Get closer to the craft to refuel it."),
		ColonyRefuelRefusal.OtherPlayersCraft => Loc.T("That craft belongs to another player."),
		ColonyRefuelRefusal.NotEnoughFuel => Loc.T("Not enough fuel. Mine more and add fuel depots."),
		ColonyRefuelRefusal.PrivateTimeline => Loc.T(WorldState.PrivateTimelineEditNotice),
		ColonyRefuelRefusal.NoFuelBudget => Loc.T("This colony has no fuel budget. Mine fuel and add a fuel depot."),
		ColonyRefuelRefusal.OverFuelBudget => Loc.T("This craft already carries as much fuel as the colony's budget allows."),
		_ => "",
	};

	/// <summary>True if any part of the craft is owned by another player on the relaxed
	/// (multiplayer) world. The craft twin of the colony module refusal: fuel is not
	/// theirs to take without takeover.</summary>
	public static bool BelongsToAnother(WorldState world, Vessel craft, string? playerKey)
	{
		// A null player key, a world that allows takeover, or a craft without a blueprint never
		// counts as another player's.
		if (playerKey == null || world.SharedRules.AllowTakeover || craft.Blueprint is not { } bp)
			return false;
		// One part owned by someone else is enough to refuse the whole craft.
		for (var i = 0; i < bp.Parts.Count; i++)
			if (ColonyOwnership.OwnedByAnother(world, craft, bp.Parts[i].InstanceId, playerKey))
				return true;
		return false;
	}

	/// <summary>The liquid fuel the craft's tanks can still take, in kilograms (parts whose
	/// capacity is not finite are skipped), plus whether it has any liquid-fuel tank at all
	/// and (through out) the fuel its fuel-holding tanks currently carry.</summary>
	public static double MissingKg(Vessel craft, out bool hasTanks, out double heldKg)
	{
		hasTanks = false;
		heldKg = 0;
		if (craft.Blueprint is not { } bp)
			return 0;
		var tapers = TankTaperResolver.Resolve(bp);
		var missing = 0.0;
		for (var i = 0; i < bp.Parts.Count; i++)
		{
			var part = bp.Parts[i];
			var def = PartCatalog.Resolve(part);
			// Parts with no tank, or whose contents are not fuel, count neither toward the fuel
			// carried nor toward the fuel missing.
			if (def?.Tank is null || MaterialCost.ContentsKind(part, def) != ResourceKind.Fuel)
				continue;
			// Solid tanks and tanks of another kind still add to heldKg below, but they are never
			// refilled and do not make hasTanks true.
			var isFuelTank = !global::GarleZa.Core.Rocket.Parts.SolidPropellant.IsSolidTank(part, def)
				&& ResourceKinds.OfTank(part, def) == ResourceKind.Fuel;
			tapers.TryGetValue(part.InstanceId, out var taper);
			var capacityKg = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
			if (!double.IsFinite(capacityKg))
				continue;
			// With no recorded balance, the blueprint's fill fraction is used, clamped to 0..1.
			// For example, an 800 kg tank at 0.25 reads as 200 kg.
			var currentKg = craft.State.TankFuelKg.TryGetValue(part.InstanceId, out var held)
				? held
				: capacityKg * System.Math.Clamp(part.TankFillFraction, 0.0, 1.0);
			// NaN, infinite or negative balances read as 0, so heldKg can never fall below zero.
			currentKg = double.IsFinite(currentKg) ? System.Math.Max(0.0, currentKg) : 0.0;
			heldKg += currentKg;
			if (!isFuelTank)
				continue;
			hasTanks = true;
			// An overfull tank adds nothing, rather than cancelling out another tank's shortfall.
			if (capacityKg > currentKg)
				missing += capacityKg - currentKg;
		}
		return missing;
	}

	/// <summary>The validated quote: the kg that would be added (0 with the refusal otherwise),
	/// the colony stock the player could draw (infinity = unlimited) and this craft's or vehicle's remaining own fuel budget.</summary>
	public static ColonyRefuelQuote Quote(WorldState world, Vessel pilot, Vessel craft, string? playerKey)
	{
		// A private timeline is refused before any other check.
		if (world.PrivateTimeline)
			return Refused(ColonyRefuelRefusal.PrivateTimeline);
		if (craft.Kind != VesselKind.Player || craft.Blueprint == null || !TransportedSupply.AuthorityKeeps(world, craft))
			return Refused(ColonyRefuelRefusal.NoCraft);
		var body = craft.PrimaryBody!;
		// A pilot refuelling their own vehicle skips the distance check.
		if (!ReferenceEquals(pilot, craft) && !InReach(pilot, craft))
			return Refused(ColonyRefuelRefusal.TooFar);
		if (BelongsToAnother(world, craft, playerKey))
			return Refused(ColonyRefuelRefusal.OtherPlayersCraft);
		// WHY: fueling is propellant loading on the ground: the craft must be at rest ON a colony.
		if (!ResourceProfile.HasGround(body) || !ColonyBudget.IsColonyMember(world, craft, body))
			return Refused(ColonyRefuelRefusal.NotLanded);
		var missing = MissingKg(craft, out var hasTanks, out var carriedKg);
		if (!hasTanks)
			return Refused(ColonyRefuelRefusal.NoTanks);
		var paid = ColonyStockPayment.Required(world, playerKey);
		// WHY: a paying player draws on their own charged stock at this body, as Apply takes
		// it; otherwise the colony's fuel budget counts the fuel the craft already carries.
		// Unlimited resources, training or a program without resource limits make that
		// budget infinite.
		// WHY slack: floating-point rounding leaves an exactly full craft a hair short;
		// under FullSlackKg the tanks read as full.
		var pool = paid ? ColonyStockPayment.Available(world, body.Id, playerKey).Fuel
			: !world.ResourcesUnlimitedFor(playerKey) && !world.Progression.IsTraining
			&& world.Progression.Program?.Rules.ResourceLimits != false
				? ColonyBudget.Measure(world, body, playerKey).Budget(ResourceKind.Fuel)
				: double.PositiveInfinity;
		// A paying player is limited by their stock. Otherwise the budget is net of the fuel
		// already carried. Example: budget 1000, carried 700, missing 500 gives 300 kg.
		var amount = double.IsPositiveInfinity(pool)
			? missing
			: System.Math.Min(missing, paid ? pool : pool - carriedKg);
		// When carried exceeds the budget, the amount goes negative and is clamped to 0 here, so
		// the check at 128 refuses it. A refused quote still reports pool and carried.
		var quote = new ColonyRefuelQuote(System.Math.Max(0.0, amount), pool, carriedKg, ColonyRefuelRefusal.None);
		// The full check comes before the pool checks, so a full craft reads AlreadyFull even at a
		// depot-less colony.
		if (missing < FullSlackKg)
			return quote with { Refusal = ColonyRefuelRefusal.AlreadyFull };
		if (pool <= 0) // depot-less or the stock is empty
			return quote with { Refusal = ColonyRefuelRefusal.NoFuelBudget };
		if (amount < FullSlackKg) // the craft already carries as much fuel as the colony allows
			return quote with { Refusal = ColonyRefuelRefusal.OverFuelBudget };
		return quote;
	}

	/// <summary>
	/// Every field is zeroed; only the refusal carries information.
	/// </summary>
	private static ColonyRefuelQuote Refused(ColonyRefuelRefusal refusal) =>
		new(0, 0, 0, refusal);

	/// <summary>True if the pilot is close enough to the craft on the same body to refuel it.
	/// The reach grows with the craft's bounding radius, so a big vehicle stays in reach
	/// from its edge.</summary>
	public static bool InReach(Vessel pilot, Vessel craft)
	{
		if (!ReferenceEquals(pilot.PrimaryBody, craft.PrimaryBody))
			return false;
		// Example: a craft with a 40 m bounding radius is in reach within 290 m.
		var reach = ReachMeters + VesselRuntimePhysics.BoundingRadius(craft);
		// Squared lengths are compared, which avoids a square root.
		return (pilot.State.Position - craft.State.Position).LengthSquared <= reach * reach;
	}

	/// <summary>Perform a refuel request: validate fully, move the colony's fuel into the
	/// craft's tanks, emit the event either way. The mutation boundary shared by every
	/// client; returns the refusal.</summary>
	public static ColonyRefuelRefusal Apply(WorldState world, Vessel pilot, string targetId, string? playerKey)
	{
		var craft = world.ById(targetId);
		// An unknown id goes through the same refusal-event path as any other refusal.
		var quote = craft == null ? Refused(ColonyRefuelRefusal.NoCraft) : Quote(world, pilot, craft, playerKey);
		var wasActive = world.ActiveVesselId == pilot.Id;
		if (quote.Refusal != ColonyRefuelRefusal.None)
		{
			world.SimEvents.Add(new ColonyRefuelRefusedEvent { VesselId = pilot.Id, Refusal = quote.Refusal, WasActive = wasActive });
			return quote.Refusal;
		}
		// The quote is recomputed above, so payment is decided against the current stock, not a
		// stale client quote.
		var paid = ColonyStockPayment.Required(world, playerKey);
		// WHY: payment comes first and covers the quoted kilograms; unfunded means no fuel moves.
		if (paid && !ColonyStockPayment.TryPay(world, craft!.PrimaryBody!.Id, playerKey,
				new MaterialBill(0, 0, 0, quote.AddedKg), null, out _, true))
		{
			world.SimEvents.Add(new ColonyRefuelRefusedEvent
			{ VesselId = pilot.Id, Refusal = ColonyRefuelRefusal.NotEnoughFuel, WasActive = wasActive });
			return ColonyRefuelRefusal.NotEnoughFuel;
		}
		// WHY: tanks topped up from a limited colony budget are marked as made on this body;
		// a paid fill or an unlimited one is not marked.
		var filled = paid || double.IsPositiveInfinity(quote.BudgetKg) ? null : new List<string>();
		// Fill may add less than quoted, so the event reports the kilograms actually added.
		var addedKg = Fill(craft!, quote.AddedKg, filled);
		// Tanks are marked only when a limited budget paid for the fuel and at least one tank
		// changed.
		if (filled is { Count: > 0 })
			EvaConstruction.MarkMadeOn(world, craft!, filled, craft!.PrimaryBody!.Id, MadeOfKinds.Fuel);
		world.SimEvents.Add(new ColonyRefueledEvent
			{ VesselId = pilot.Id, TargetVesselId = craft!.Id, Kg = addedKg, WasActive = wasActive });
		return ColonyRefuelRefusal.None;
	}

	/// <summary>Seed missing balances then raise every liquid-fuel tank's balance toward its
	/// capacity (tank by tank, up to the kilograms), adding at most the request. Returns the
	/// kilograms actually added; when <paramref name="filled"/> is given it collects the id
	/// of every tank the top-up changed (what the caller marks as colony fuel).</summary>
	private static double Fill(Vessel craft, double kg, List<string>? filled)
	{
		// Balances are seeded first, so an absent balance can safely read as 0 below.
		VesselFuel.EnsureSeeded(craft);
		var bp = craft.Blueprint!;
		var tapers = TankTaperResolver.Resolve(bp);
		var added = 0.0;
		// Filling stops once less than 1e-9 kg remains, so floating-point dust does not touch
		// further tanks.
		for (var i = 0; i < bp.Parts.Count && kg - added > 1e-9; i++)
		{
			var part = bp.Parts[i];
			var def = PartCatalog.Resolve(part);
			if (def?.Tank is null || global::GarleZa.Core.Rocket.Parts.SolidPropellant.IsSolidTank(part, def)
				|| ResourceKinds.OfTank(part, def) != ResourceKind.Fuel)
				continue;
			tapers.TryGetValue(part.InstanceId, out var taper);
			var capacityKg = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
			// Zero or non-finite capacities are skipped; they have no room to fill.
			if (!double.IsFinite(capacityKg) || capacityKg <= 0)
				continue;
			craft.State.TankFuelKg.TryGetValue(part.InstanceId, out var currentKg);
			// WHY: a corrupt negative balance would inflate the top-up beyond the
			// tank's capacity, and the vehicle reads the mass back clamped to it.
			currentKg = double.IsFinite(currentKg) ? System.Math.Max(0.0, currentKg) : 0.0;
			// Example: capacity 500, holding 420, 200 kg left to give. This adds 80, and the next
			// tank gets the remaining 120.
			var add = System.Math.Min(capacityKg - currentKg, kg - added);
			if (add <= 0)
				continue;
			craft.State.TankFuelKg[part.InstanceId] = currentKg + add;
			added += add;
			filled?.Add(part.InstanceId);
		}
		return added;
	}

	/// <summary>The craft a pilot currently refuels: the pilot's own vehicle when they are not
	/// an astronaut, otherwise the nearest craft in reach that is a colony member, not another
	/// player's, has liquid-fuel tanks and is not full. The shared targeting rule behind the
	/// client's refuel prompt; null when there is nothing to top up.</summary>
	public static Vessel? TargetFor(WorldState world, Vessel active, string? playerKey)
	{
		// A non-astronaut always targets their own vehicle, even a full one. Quote refuses it
		// later.
		if (active.Kind != VesselKind.Astronaut)
			return active.Blueprint != null ? active : null;
		Vessel? best = null;
		var bestDistance = double.PositiveInfinity;
		var body = active.PrimaryBody;
		foreach (var craft in world.Vessels)
		{
			// The cheap filters run first. InReach also guarantees the craft is on the astronaut's
			// body.
			if (craft == active || craft.Kind != VesselKind.Player || !TransportedSupply.AuthorityKeeps(world, craft) || !InReach(active, craft))
				continue;
			var to = craft.State.Position - active.State.Position;
			var distance = to.Length;
			// The distance test comes before the costlier checks. Because of >=, a tie keeps the
			// craft found first.
			if (distance >= bestDistance
				|| BelongsToAnother(world, craft, playerKey)
				|| !ColonyBudget.IsColonyMember(world, craft, body)
				|| MissingKg(craft, out var hasTanks, out _) < FullSlackKg
				|| !hasTanks)
				continue;
			best = craft;
			bestDistance = distance;
		}
		return best;
	}
}
