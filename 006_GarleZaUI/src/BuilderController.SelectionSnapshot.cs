/*
 * Captures the builder's selection as a primary id, a decal id, and arrays of selected part and
 * decal instance ids, with membership checks.
 */
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Engine;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

internal sealed partial class BuilderController {

	public readonly record struct SelectionSnapshot(string Primary, string Decal, string[] Parts, string[] Decals) {
		public bool Contains(string instanceId) {
			// Linear scan using ordinal string equality, so matches are exact and case-sensitive.
			return System.Array.IndexOf(Parts, instanceId) >= 0;
		}

		public bool ContainsDecal(string instanceId) {
			return System.Array.IndexOf(Decals, instanceId) >= 0;
		}
	}
}
