/*
 * Decides, after vessels break apart, which piece each claimant ends up on and whether it holds
 * control. Assign groups the recorded splits into families under their first source vessel and
 * scores every live, controllable piece of a claimant's family. It sorts claimants strongest first
 * and hands out pieces greedily, so a piece goes to at most one controlling claimant. It clears
 * world.VesselSplits, so one call consumes a batch of splits. RecordDockClaim uses the same
 * ownership rules to leave each claimant one control claim on one side of a docked host.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim;

/// <summary>The shared rule for which split product keeps crew/command control.</summary>
public static class SplitControlPolicy
{
    public const string LocalPlayerKey = "";

    /// <param name="OwnsUnrecordedCrew">The pre-crew local owner of crew who have no persisted player claim.</param>
    public readonly record struct Claimant(string Id, string VesselId, string ClaimKey, bool Controlling,
        bool OwnsEveryCrew = false, bool OwnsUnrecordedCrew = false)
    {
        /// <summary>
        /// OwnsEveryCrew overrides everything. Otherwise a crew member with a recorded owner
        /// belongs here only if that owner equals ClaimKey, and unrecorded crew belong here only
        /// when OwnsUnrecordedCrew is set.
        /// </summary>
        internal bool Owns(WorldState world, string crewMemberId)
        {
            if (OwnsEveryCrew) return true;
            return world.CrewOwners.TryGetValue(crewMemberId, out string? owner)
                ? owner == ClaimKey : OwnsUnrecordedCrew;
        }

        /// <summary>
        /// Unrecorded crew never count as another's. A piece whose crew are all unrecorded
        /// therefore has OtherCrew 0 and is not treated as foreign-only.
        /// </summary>
        internal bool OwnedByOther(WorldState world, string crewMemberId) =>
            !OwnsEveryCrew && world.CrewOwners.TryGetValue(crewMemberId, out string? owner) && owner != ClaimKey;
    }

    /// <summary>
    /// Decided stays false for claimants the policy does not place. Their VesselId and Controls are
    /// then copied unchanged from the claimant.
    /// </summary>
    public readonly record struct Assignment(bool Decided, string VesselId, bool Controls);

    /// <summary>
    /// One scored piece for one claimant. Claim and Priority are set by Measure only when the piece
    /// is powered.
    /// </summary>
    private readonly record struct Option(string VesselId, int OwnCrew, int OtherCrew,
        bool Controllable, bool Claim, bool Priority, bool IsDefault, string LowestPartId);
    /// <summary>
    /// Index points into both the claimants list and the results array.
    /// </summary>
    private sealed record Choice(int Index, Claimant Claimant, List<Option> Options);

    /// <summary>
    /// When this is false, Assign returns right after filling the pass-through results.
    /// </summary>
    public static bool AnySplits(WorldState world) => world.VesselSplits.Count > 0;

    public static void Assign(WorldState world, IReadOnlyList<Claimant> claimants, Assignment[] results)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(claimants);
        ArgumentNullException.ThrowIfNull(results);
        // A longer results array is allowed, and the slots beyond claimants.Count are left
        // untouched.
        if (results.Length < claimants.Count)
            throw new ArgumentException("One result per claimant.", nameof(results));
        for (int i = 0; i < claimants.Count; i++)
            results[i] = new Assignment(false, claimants[i].VesselId, claimants[i].Controlling);
        if (!AnySplits(world)) return;

        // This runs while VesselSplits is still filled, because Families reads the list next and
        // it is cleared right after.
        OrbitalContactResolver.InheritSplitExclusions(world);
        var families = Families(world, out var rootOf, out var hints);
        world.VesselSplits.Clear();
        var choices = new List<Choice>();
        for (int i = 0; i < claimants.Count; i++)
        {
            Claimant c = claimants[i];
            // A claimant whose vessel was not part of any split is skipped, so its result keeps
            // Decided false.
            if (!rootOf.TryGetValue(c.VesselId, out string? root)) continue;
            List<string> members = families[root];
            // A live piece marked ReceivesControl in the family wins. Otherwise the claimant's own
            // vessel is preferred if it still exists and is not an asteroid.
            string? preferredId = hints.TryGetValue(root, out string? hint) && Live(world, hint) != null
                ? hint : Live(world, c.VesselId)?.Id;
            Vessel? preferred = preferredId == null ? null : world.ById(preferredId);
            bool preferredLost = preferred == null || !VesselKindPolicy.IsControllable(preferred);
            var options = new List<Option>();
            foreach (string id in members)
            {
                var piece = Live(world, id);
                if (piece == null || !VesselKindPolicy.IsControllable(piece)) continue;
                Option option = Measure(world, c, piece, id == preferredId);
                // Pieces without own crew, claim, priority or default status are admitted only
                // when the preferred piece is gone or uncontrollable. Even then, a piece carrying
                // another player's crew is left out.
                if (option.OwnCrew > 0 || option.Claim || option.Priority || option.IsDefault ||
                    (preferredLost && option.OtherCrew == 0)) options.Add(option);
            }
            options.Sort(CompareOptions);
            choices.Add(new Choice(i, c, options));
        }
        if (choices.Count == 0) return;
        choices.Sort(CompareChoices);
        var claimed = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Choice choice in choices)
        {
            Option? foreign = null;
            string? chosen = null;
            // The first unclaimed piece with own crew wins. Once a piece with own crew turns out
            // to be taken, it is remembered as foreign, and from then on only later pieces with
            // own crew can still be chosen.
            foreach (Option option in choice.Options)
            {
                if (option.OwnCrew > 0)
                {
                    if (!claimed.ContainsKey(option.VesselId)) { chosen = option.VesselId; break; }
                    foreign ??= option;
                }
                else if (foreign == null && !claimed.ContainsKey(option.VesselId))
                {
                    chosen = option.VesselId; break;
                }
            }
            if (chosen != null) { claimed[chosen] = choice.Index; results[choice.Index] = new Assignment(true, chosen, true); continue; }
            // Example: claimants A and B share crewed piece P. A is sorted first, takes P and
            // controls it. B then finds P claimed, rides on P as foreign and gets Controls false.
            if (foreign != null) { results[choice.Index] = new Assignment(true, foreign.Value.VesselId, false); continue; }
            // With no usable option, the claimant stays on its own vessel. It controls only if
            // that vessel is live, it was already controlling, and no earlier claimant took it.
            Vessel? local = Live(world, choice.Claimant.VesselId);
            bool controls = local != null && choice.Claimant.Controlling && !claimed.ContainsKey(local.Id);
            if (controls) claimed[local!.Id] = choice.Index;
            results[choice.Index] = new Assignment(true, choice.Claimant.VesselId, controls);
        }
    }

    public static void RecordDockClaim(WorldState world, DockedEvent docked, in Claimant claimant, bool guestSide)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(docked);
        if (world.ById(docked.HostVesselId) is not Vessel host || host.Blueprint is not { } bp) return;
        var guestIds = new HashSet<string>(StringComparer.Ordinal);
        // GuestPartIdMap values are the guest parts' ids as they appear on the host. guestSide
        // picks which of the two sets counts.
        if (docked.GuestPartIdMap != null) foreach ((_, string cloneId) in docked.GuestPartIdMap) guestIds.Add(cloneId);
        var claims = host.State.ControlClaimByPart;
        string? existing = null;
        var strands = new List<string>();
        // All of this key's claims are collected, but only the lowest-id one on the requested side
        // is kept. The rest, on either side, are removed just below.
        foreach ((string part, string owner) in claims)
        {
            if (owner != claimant.ClaimKey) continue;
            strands.Add(part);
            if (guestIds.Contains(part) != guestSide) continue;
            if (existing == null || string.CompareOrdinal(part, existing) < 0) existing = part;
        }
        foreach (string part in strands) if (part != existing) claims.Remove(part);
        if (existing != null) return;

        // Choice order: the lowest-id part holding crew this claimant owns, then the lowest-id
        // command part, then the lowest-id part on that side.
        string? selected = null, command = null, fallback = null;
        foreach (GridPart part in bp.Parts)
        {
            string id = part.InstanceId;
            if (guestIds.Contains(id) != guestSide) continue;
            if (fallback == null || string.CompareOrdinal(id, fallback) < 0) fallback = id;
            if (PartCatalog.Resolve(part)?.Category == PartCategory.Command &&
                (command == null || string.CompareOrdinal(id, command) < 0)) command = id;
            if (!host.State.CrewByPart.TryGetValue(id, out var crew)) continue;
            for (int i = 0; i < crew.Count; i++)
            {
                if (!claimant.Owns(world, crew[i].Id)) continue;
                if (selected == null || string.CompareOrdinal(id, selected) < 0) selected = id;
                break;
            }
        }
        string? claimed = selected ?? command ?? fallback;
        // A part already claimed under another key is not overwritten, so the claimant can end up
        // with no claim.
        if (claimed != null && !claims.ContainsKey(claimed)) claims[claimed] = claimant.ClaimKey;
    }

        private static Option Measure(WorldState world, in Claimant claimant, Vessel piece, bool isDefault)
        {
            // Crew that are neither own nor another's, such as unrecorded crew without
            // OwnsUnrecordedCrew, count in neither total.
            int own = 0, other = 0;
            foreach ((_, IReadOnlyList<CrewMember> crew) in piece.State.CrewByPart)
                foreach (CrewMember member in crew)
                    if (claimant.Owns(world, member.Id)) own++;
                    else if (claimant.OwnedByOther(world, member.Id)) other++;
            bool mine = false, elsewhere = false;
            foreach ((_, string owner) in piece.State.ControlClaimByPart)
                if (owner == claimant.ClaimKey) mine = true;
                else elsewhere = true;
            bool powered = (VesselKindPolicy.HasCrewAboard(piece) || VesselPower.HasElectricPower(piece))
                && !CommandSwitch.IsDark(piece);
            // A priority command block can only count when the piece is powered, has no foreign
            // claim unless it also has one of ours, and carries no other-owned crew unless it also
            // carries own crew.
            bool priority = (!elsewhere || mine) && (other == 0 || own > 0) && powered;
            bool priorityClaim = false;
            mine = mine && VesselKindPolicy.IsControllable(piece) && powered;

            // The lowest part id gives a stable tie-break. A piece with no blueprint parts falls
            // back to its vessel id.
            string lowest = piece.Id;
            if (piece.Blueprint?.Parts is { Count: > 0 } parts)
            {
                lowest = parts[0].InstanceId;
                foreach (GridPart block in parts)
                {
                    if (string.CompareOrdinal(block.InstanceId, lowest) < 0) lowest = block.InstanceId;
                    // The block must be flagged PriorityCommand, resolve to a catalog command
                    // entry, have its generator switch on, and be unclaimed or claimed by this
                    // key.
                    if (priority && block.PriorityCommand && PartCatalog.Resolve(block)?.Command != null &&
                        GeneratorSwitch.IsOn(piece.State, block.InstanceId) &&
                        (!piece.State.ControlClaimByPart.TryGetValue(block.InstanceId, out string? stated) ||
                        stated == claimant.ClaimKey))
                    {
                        priorityClaim = true;
                    }
                }
            }
            return new Option(piece.Id, own, other, VesselKindPolicy.IsControllable(piece), mine,
                priorityClaim, isDefault, lowest);
        }

        private static int CompareOptions(Option a, Option b)
        {
            int c = CompareStrength(a, b, true); if (c != 0) return c;
            // After strength, more own crew wins, then the ordinal-lowest part id, then the vessel
            // id. This gives every pair a fixed order.
            c = b.OwnCrew.CompareTo(a.OwnCrew); if (c != 0) return c;
            c = string.CompareOrdinal(a.LowestPartId, b.LowestPartId);
            return c != 0 ? c : string.CompareOrdinal(a.VesselId, b.VesselId);
        }
        // A foreign-owned floater is a contested wreck rather than a viable command object.
        // Unowned pieces (uncrewed or legacy/unknown-owner crew) remain precedence candidates
        // so a real player who appears later can still join the connected component.
        private static int ForeignOnly(Option option) => option.OwnCrew == 0 && option.OtherCrew > 0 ? 1 : 0;

        /// <summary>
        /// Claimants with any option come first. Next come the stronger top option without
        /// preference, controlling claimants, more own crew on the top option, and finally the
        /// ordinal claimant id.
        /// </summary>
        private static int CompareChoices(Choice a, Choice b)
        {
            bool ar = a.Options.Count > 0, br = b.Options.Count > 0;
            if (ar != br) return ar ? -1 : 1;
            if (ar && CompareStrength(a.Options[0], b.Options[0]) is int c and not 0) return c;
            if (a.Claimant.Controlling != b.Claimant.Controlling)
                return a.Claimant.Controlling ? -1 : 1;
            if (ar && b.Options[0].OwnCrew.CompareTo(a.Options[0].OwnCrew) is int d and not 0) return d;
            return string.CompareOrdinal(a.Claimant.Id, b.Claimant.Id);
        }

        /// <summary>
        /// Each key is a bool where false sorts first. The order is: has own crew, not
        /// foreign-only, controllable, priority if requested, own claim, default piece.
        /// </summary>
        private static int CompareStrength(Option a, Option b, bool usePreference = false)
        {
            int c = (a.OwnCrew <= 0).CompareTo(b.OwnCrew <= 0); if (c != 0) return c;
            c = ForeignOnly(a).CompareTo(ForeignOnly(b)); if (c != 0) return c;
            c = (!a.Controllable).CompareTo(!b.Controllable); if (c != 0) return c;
            // Player preference outranks the crewed/default fallback.
            if (usePreference)
            {
                c = (!a.Priority).CompareTo(!b.Priority);
                if (c != 0) return c;
            }
            c = (!a.Claim).CompareTo(!b.Claim); if (c != 0) return c;
            return (!a.IsDefault).CompareTo(!b.IsDefault);
        }

        /// <summary>
        /// Missing vessels and asteroids both give null, so neither can become a preferred piece or
        /// an option.
        /// </summary>
        private static Vessel? Live(WorldState world, string id)
        {
            Vessel? vessel = world.ById(id);
            return vessel != null && vessel.Kind != VesselKind.Asteroid ? vessel : null;
        }

        private static Dictionary<string, List<string>> Families(WorldState world,
            out Dictionary<string, string> rootOf, out Dictionary<string, string> hints)
        {
            var families = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            rootOf =  new Dictionary<string, string>(StringComparer.Ordinal);
            hints = new Dictionary<string, string>(StringComparer.Ordinal);
            var splits = world.VesselSplits;
            // Splits are read in order. A source seen earlier as a piece joins its existing root,
            // so chained splits form one family. TryAdd keeps a piece under the first root that
            // lists it, and a later ReceivesControl split replaces an earlier hint.
            for (int i = 0; i < splits.Count; i++)
            {
                VesselSplit split = splits[i];
                if (!rootOf.TryGetValue(split.SourceVesselId, out string? root))
                    { root = split.SourceVesselId; rootOf[root] = root; families[root] = [root]; }
                if (rootOf.TryAdd(split.PieceVesselId, root)) families[root].Add(split.PieceVesselId);
                if (split.ReceivesControl) hints[root] = split.PieceVesselId;
            }
            return families;
        }
}
