/*
 * Requests are kept twice, as an event in the world's event list and in the vessel's dictionary
 * keyed by part instance id. ConsumeRequests matches each event back to its vessel by reference
 * and activates it. Activation shatters the vessel at the terminating part's world position,
 * pushes the fragments outwards, and removes the fragment holding that part.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim
{
	// Requests are stored in the owning VesselState, so replay and save/load use the ordinary
	// post-step boundary. ConsumeRequests is the sole resolver mutation boundary. Activation wakes
	// the vessel, and the fragments' own steps then carry them onwards.
	public static class FlightTerminationResolver
	{
		private const double BreakupImpulseSpeedMetresPerSecond = 12.0;

		public static bool Request(WorldState world, Vessel vessel, string partInstanceId)
		{
			var part = vessel.Blueprint?.ByInstanceId(partInstanceId);
			if (part == null || PartCatalog.Resolve(part)?.FlightTermination == null || !world.ContainsVessel(vessel))
				return false;
			var requests = vessel.State.FlightTerminationRequests ??= new Dictionary<string, FlightTerminationRequestedEvent>();
			// A repeat request for a part whose stored event is still listed succeeds without
			// adding a second event; otherwise a fresh event replaces the stale entry.
			if (requests.TryGetValue(partInstanceId, out var existing) && world.SimEvents.Contains(existing))
				return true;
			var request = new FlightTerminationRequestedEvent
			{
				VesselId = vessel.Id,
				PartInstanceId = partInstanceId
			};
			requests[partInstanceId] = request;
			world.SimEvents.Add(request);
			return true;
		}

		public static void ConsumeRequests(WorldState world)
		{
			// The count is read once, so events appended during activation are not visited in this
			// pass.
			for (int i = 0, count = world.SimEvents.Count; i < count; i++)
				if (world.SimEvents[i] is FlightTerminationRequestedEvent request &&
					TryTakeRequest(world, request, out var vessel, out var partId))
					Activate(world, vessel, partId);
		}

		internal static void DiscardRequests(WorldState world)
		{
			// This clears the matching dictionary entries without activating anything; the events
			// themselves stay in the list.
			for (var i = 0; i < world.SimEvents.Count; i++)
				if (world.SimEvents[i] is FlightTerminationRequestedEvent request)
					TryTakeRequest(world, request, out _, out _);
		}

		private static bool TryTakeRequest(WorldState world, FlightTerminationRequestedEvent request,
			out Vessel vessel, out string partId)
		{
			for (var v = 0; v < world.Vessels.Count; v++)
			{
				vessel = world.Vessels[v];
				var requests = vessel.State.FlightTerminationRequests;
				if (requests == null) continue;
				// Matching is by reference, so only the exact stored instance counts. Returning
				// right after Remove keeps the dictionary from being enumerated again once it has
				// changed.
				foreach (var (candidatePartId, candidate) in requests)
					if (ReferenceEquals(candidate, request))
					{
						partId = candidatePartId;
						requests.Remove(partId);
						return true;
					}
			}
			vessel = null;
			partId = null;
			return false;
		}

		public static bool Activate(WorldState world, Vessel vessel, string partInstanceId)
		{
			var part = vessel.Blueprint?.ByInstanceId(partInstanceId);
			var def = part == null ? null : PartCatalog.Resolve(part);
			if (def?.FlightTermination == null || !world.ContainsVessel(vessel)) return false;
			// Read before the shatter and reported in the activated event.
			var wasActive = world.ActiveVesselId == vessel.Id;
			var origin = PartWorldPosition(vessel, part, def);
			vessel.Sleeping = false;
			var fragments = BreakupResolver.Shatter(world, vessel, new FlightTerminated(),
				intentional: true,
				impactSpeed: BreakupImpulseSpeedMetresPerSecond,
				impactPoint: origin);
			// No fragments while the vessel is still in the world means nothing broke off, so no
			// activated event is added.
			if (fragments.Count == 0 && world.ContainsVessel(vessel)) return false;
			ExplosionScatter.ApplyRadialBurst(vessel.Id, origin, fragments, BreakupImpulseSpeedMetresPerSecond);
			foreach (var fragment in fragments)
			{
				// Only the first fragment carrying the terminating part is removed, and its id is
				// dropped from the first shattered event that names this vessel as origin.
				if (fragment.Part.InstanceId != partInstanceId) continue;
				world.RemoveVessel(fragment.Vessel);
				foreach (var simEvent in world.SimEvents)
					if (simEvent is VesselShatteredEvent shattered &&
						shattered.OriginVesselId == vessel.Id)
					{
						shattered.FragmentIds.Remove(fragment.Vessel.Id);
						break;
					}
				break;
			}
			world.SimEvents.Add(new FlightTerminationActivatedEvent
			{
				OriginVesselId = vessel.Id,
				WasActive = wasActive
			});
			return true;
		}

		private static Vec2D PartWorldPosition(Vessel vessel, GridPart part, PartDef def)
		{
			var local = VesselPoseSnapshot.For(vessel).TransformBodyPoint(part.InstanceId,
				VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def));
			// Rotates the body-local point by the vessel angle, then adds the vessel position: at
			// angle π/2, local (1, 0) becomes (0, 1).
			var cosine = System.Math.Cos(vessel.State.Angle);
			var sine = System.Math.Sin(vessel.State.Angle);
			return vessel.State.Position + new Vec2D(local.X * cosine - local.Y * sine,
				local.X * sine + local.Y * cosine);
		}
	}
}
