using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony
{
    // Who owns a part, keyed by the vessel's launch lineage and the part's
    // instance id, and whose storage counts toward a colony.
    public static class ColonyOwnership
    {
        /// <summary>
        /// Joins a lineage id and a part instance id into a PartOwners key. OwnerOf and
        /// OwnedByAnother must build the key the same way.
        /// </summary>
        public const char KeySeparator = '\u001F';
        /// <summary>
        /// Key given to a suit whose crew has no recorded owner. CountsStorageOf never lets sharing
        /// apply to or from it.
        /// </summary>
        public const string Nobody = "\0nobody";

        public static bool OwnsPart(WorldState world, Vessel vessel, string partInstanceId,
            string? playerKey)
        {
            // A null player key means this world tracks no ownership.
            if (playerKey is null)
                return true; // a world whose parts carry no ownership
            return OwnerOf(world, vessel, partInstanceId) == playerKey;
        }

        // The first lineage id with a recorded owner for this part wins.
        public static string? OwnerOf(WorldState world, Vessel vessel, string partInstanceId)
        {
            foreach (var id in vessel.LaunchLineageIds)
                if (world.PartOwners.TryGetValue(id + KeySeparator + partInstanceId, out var owner))
                    return owner;

            return null;
        }

        // May this part's storage count toward stocking a colony on
        // bodyId? Always, in the player's own world (no ownership to
        // weigh); never for a part with no owner; anyone else's only
        // where they've opened the colony to these players
        public static bool CountsStorageOf(WorldState world, string? owner,
            string? playerKey, string bodyId)
        {
            if (playerKey is null) return true;
            if (owner is null) return false;
            if (owner == playerKey) return true;
            // Sharing is granted per owner and body, and never involves Nobody on either side.
            return playerKey != Nobody && owner != Nobody
                && world.ColonySharing.Shares(owner, bodyId);
        }

        // Is there any record that this part is somebody else's?
        // Keyed exactly as OwnerOf; a part with no record is nobody else's
        public static bool OwnedByAnother(WorldState world, Vessel vessel, string partInstanceId,
            string? playerKey)
        {
            if (playerKey is null)
                return false; // a world whose parts carry no ownership
            // Only the first lineage id with a record decides. A record naming this player returns
            // false even if a later lineage id names someone else.
            foreach (var id in vessel.LaunchLineageIds)
                if (world.PartOwners.TryGetValue(id + KeySeparator + partInstanceId, out var owner))
                    return owner != playerKey;

            return false;
        }

        /// <summary>
        /// Memoised per blueprint. A material tank counts as Material even if it is also a pad or
        /// an extractor. Pad ranks above infrastructure. Unresolved parts and parts with no role
        /// are left out.
        /// </summary>
        private static readonly BlueprintMemo<ColonyPart[]> RelevantParts = new(blueprint =>
        {
            List<ColonyPart>? found = null;
            foreach (var part in blueprint.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def == null) continue;
                ColonyPartRole? role =
                    ResourceKinds.OfTank(part, def) is { } kind && ResourceKinds.IsMaterial(kind)
                    ? ColonyPartRole.Material
                    : def.LaunchPad is not null
                    ? ColonyPartRole.LaunchPad
                    : def.Extractor is not null || def.Warehouse is not null || def.Crew is not null
                    ? ColonyPartRole.Infrastructure : null;
                if (role is not { } value) continue;
                (found ??= new List<ColonyPart>()).Add(new ColonyPart(part.InstanceId, value));
            }
            // A blueprint with no colony parts yields an empty array, never null.
            return found?.ToArray() ?? Array.Empty<ColonyPart>();
        });

        public static ColonyPart[] ColonyParts(Rocket.Blueprint.GridBlueprint blueprint)
            => RelevantParts.Get(blueprint);

        // Who a vessel's suit is, by its player's crew id.
        public static string? PlayerOf(WorldState world, Vessel suit)
            => PlayerOf(world, suit, null);

        /// <summary>
        /// Outside a shared world this is always null, matching the no-ownership null key. A
        /// non-empty stamped key wins. Otherwise a suit with no astronaut, or an unrecorded or
        /// empty crew key, becomes Nobody.
        /// </summary>
        public static string? PlayerOf(WorldState world, Vessel suit, string? stampedKey)
        {
            if (!world.SharedWorld) return null;
            if (!string.IsNullOrEmpty(stampedKey)) return stampedKey;
            var key = suit.State.Astronaut is { } crew
                && world.CrewOwners.TryGetValue(crew.CrewMemberId, out var k) && k.Length > 0
                ? k
                : Nobody;
            return key;
        }
    }
}
