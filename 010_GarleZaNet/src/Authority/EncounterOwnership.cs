/*
 * Keeps a session-wide index of which encounter domain owns each local (non-remote) vessel and
 * each pilot, and refuses membership changes that would give an identifier two owners, exceed
 * capacity, or leave a pilot, tether or grab pointing across domains. Single-domain changes run as
 * a transaction: Prepare (or Add) validates the live world and stores one Proposal, then Commit
 * rewrites the index or Cancel drops it. Multi-domain changes go through PrepareBatch, which
 * builds replacement dictionaries and returns a PreparedBatch that swaps them in on Commit. While
 * a proposal or batch is open, every other mutating entry point fails, and the scratch sets used
 * by validation are shared instance state.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
namespace GarleZa.Net.Authority;

internal sealed class EncounterOwnership
{
    /// <summary>
    /// Hard ceiling for the configurable vessel limit; BatchView also uses it to bound vessel and
    /// rope counts in any single view.
    /// </summary>
    internal const int MaximumVessels = 65_536;

    /// <summary>
    /// Session totals checked against the sum over all domains, not per domain; the constructor
    /// bounds them to 1..65,536 vessels and 1..33 pilots.
    /// </summary>
    private readonly int _maximumVessels;
    private readonly int _maximumPilots;
    /// <summary>
    /// Vessel id to owning domain, holding local vessels only; remote projections are never
    /// indexed. Not readonly because a committed batch replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, EncounterDomain> _vessels =
        new(StringComparer.Ordinal);
    private Dictionary<string, EncounterDomain> _pilots =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Last committed snapshot per domain, used to detect drift and to remove the right identifiers
    /// when membership is replaced.
    /// </summary>
    private Dictionary<EncounterDomain, Membership> _domains = new();
    /// <summary>
    /// Reusable scratch sets cleared at the start of each ValidateContents call, so that method
    /// must not run for two domains at once.
    /// </summary>
    private readonly HashSet<string> _seenVessels =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenWorldVessels =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenPilots =
        new(StringComparer.Ordinal);
    /// <summary>
    /// At most one of these is non-null at a time, because both Prepare paths call RequireIdle
    /// first; either one blocks all other mutations.
    /// </summary>
    private PreparedBatch? _batch;
    private Proposal? _proposal;

    /// <summary>
    /// Builds the complete post-batch index for every registered domain plus any new domains named
    /// in plans. Registered domains without a plan keep their current live view. The result is
    /// stored as the open batch and is only applied by PreparedBatch.Commit.
    /// </summary>
    internal PreparedBatch PrepareBatch(
        params EncounterOwnershipPlan[] plans)
    {
        // Fails if a single-domain proposal or another batch is still open.
        RequireIdle();
        ArgumentNullException.ThrowIfNull(plans);
        int count = plans.Length;
        // Accepts 1 to 256 plans, matching the 256-boundary cap enforced below.
        if (count < 1 || count > 256)
        {
            throw new ArgumentException(
                "Ownership batch participant count exceeds its bounds.",
                nameof(plans));
        }
        // Keyed by domain so a repeated domain is caught by TryAdd; entries are removed as
        // registered domains consume them, leaving only new domains.
        var requests = new Dictionary<EncounterDomain,
            EncounterOwnershipPlan>();
        foreach (EncounterOwnershipPlan plan in plans)
        {
            if (plan.Domain == null || plan.World == null ||
                plan.Vessels == null || plan.Pilots == null ||
                plan.Ropes == null || !requests.TryAdd(
                    plan.Domain, plan))
            {
                throw new ArgumentException(
                    "Ownership batch has an invalid or repeated domain.",
                    nameof(plans));
            }
        }
        // Running totals shared with the local AddBoundary helper, which fills them as each
        // boundary is created.
        var boundaries = new List<BatchBoundary>();
        long retainedFacts = 0;
        var domainIds = new HashSet<ulong>();
        var worlds = new HashSet<WorldState>();

        // Final views must have distinct domain ids and distinct WorldState instances, so two
        // domains can never end up sharing one world object.
        void AddBoundary(EncounterDomain domain, BatchView final,
            bool existing)
        {
            if (!domainIds.Add(domain.Id) || !worlds.Add(final.World))
            {
                throw new InvalidOperationException(
                    "Final domains require unique identifiers and world handles.");
            }
            // Checked before adding, so the list never grows past 256 entries.
            if (boundaries.Count == 256)
            {
                throw new InvalidOperationException(
                    "Ownership domain capacity exhausted.");
            }
            var boundary = new BatchBoundary(domain, final, existing);
            // Counts both the captured Before view and the Final view, because the batch keeps
            // both alive. A single BatchView is capped at 131,072 facts, so one boundary whose
            // Before and Final views both reach that cap uses the entire 262,144 budget, and any
            // second non-empty boundary would fail.
            retainedFacts += boundary.Before.FactCount + final.FactCount;
            if (retainedFacts > 262_144)
            {
                throw new InvalidOperationException(
                    "Ownership batch retained fact capacity exhausted.");
            }
            boundaries.Add(boundary);
        }

        // Every registered domain becomes an existing boundary, so the dictionaries built below
        // cover the whole session and can replace the current ones outright.
        foreach (var membership in _domains)
        {
            (EncounterDomain domain, Membership previous) = membership;
            // Throws unless the live domain still matches its committed snapshot; a domain that
            // drifted must go through RequireCurrent or Prepare/Commit first.
            RequireExactRegisteredBoundary(domain, previous);
            // A plan overrides the domain's final view; without a plan, the current live world,
            // vessels, pilots and ropes are carried forward unchanged.
            BatchView final =
                requests.Remove(domain, out EncounterOwnershipPlan plan)
                    ? new BatchView(plan.World, plan.Vessels, plan.Pilots, plan.Ropes)
                    : new BatchView(domain.World, domain.World.Vessels,
                        domain.Pilots, domain.World.RopePairs);
            AddBoundary(domain, final, true);
        }
        // Plans left over name domains that are not registered yet; they join the batch as new
        // boundaries with Existing set to false.
        foreach ((EncounterDomain domain, EncounterOwnershipPlan plan) in
            requests)
        {
            AddBoundary(domain, new BatchView(
                plan.World, plan.Vessels, plan.Pilots, plan.Ropes), false);
        }
        if (boundaries.Count > 256)
        {
            throw new InvalidOperationException(
                "Ownership domain capacity exhausted.");
        }
        // Fresh dictionaries, so a failure anywhere below leaves the committed index untouched.
        var vessels = new Dictionary<string, EncounterDomain>(
            StringComparer.Ordinal);
        var pilots = new Dictionary<string, EncounterDomain>(
            StringComparer.Ordinal);
        var domains = new Dictionary<EncounterDomain, Membership>();
        int humanPilots = 0;
        foreach (BatchBoundary boundary in boundaries)
        {
            BatchView final = boundary.Final;
            var localVessels = new List<Vessel>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Remote vessels only need a unique id within their own view, whereas local vessels
            // must also be unique across every final view in the batch.
            foreach (Vessel vessel in final.Vessels)
            {
                if (string.IsNullOrWhiteSpace(vessel.Id) || !seen.Add(vessel.Id))
                {
                    throw new InvalidOperationException(
                        "Vessel identifiers must be unique within a domain view.");
                }
                if (!vessel.Remote)
                {
                    if (!vessels.TryAdd(vessel.Id, boundary.Domain))
                    {
                        throw new InvalidOperationException(
                            "A vessel has more than one final authoritative owner.");
                    }
                    localVessels.Add(vessel);
                }
            }
            // Pilot ids must be unique across the whole batch. Each pilot's vessel id is recorded
            // in the same order as the pilots so later drift checks can compare positionally.
            var pilotVessels = new string[final.Pilots.Length];
            for (int i = 0; i < final.Pilots.Length; i++)
            {
                EncounterPilot pilot = final.Pilots[i];
                if (string.IsNullOrWhiteSpace(pilot.Id) ||
                    !pilots.TryAdd(pilot.Id, boundary.Domain))
                {
                    throw new InvalidOperationException(
                        "A pilot has more than one final authoritative owner.");
                }
                // Non-autonomous pilots count toward the session-wide limit of 17, checked after
                // all boundaries are processed.
                if (!pilot.IsAutonomous) humanPilots++;
                pilotVessels[i] = pilot.VesselId;
            }
            // The snapshot takes the restoration version captured at preparation, so a later
            // RequireCurrent compares against that version.
            domains.Add(boundary.Domain, new Membership(
                final.World, localVessels.ToArray(),
                final.Pilots, pilotVessels)
            {
                RestorationVersion = boundary.Restoration
            });
        }
        // Totals are checked against the configured limits only after every view has been merged,
        // for example 4,097 local vessels fails under the default limit of 4,096.
        if (vessels.Count > _maximumVessels ||
            pilots.Count > _maximumPilots ||
            humanPilots > 17)
        {
            throw new InvalidOperationException(
                "Final session ownership capacity exhausted.");
        }
        // Link checks need the complete merged vessel map, so they run only after all ownership is
        // known.
        foreach (BatchBoundary boundary in boundaries)
        {
            ValidateFinalLinks(boundary, vessels);
        }
        var result = new PreparedBatch(this, boundaries.ToArray(),
            vessels, pilots, domains);
        // Confirms immediately that nothing moved between the captured Before views and now; only
        // after this does the batch become the open transaction.
        result.ValidateBoundaries(false);
        _batch = result;
        return result;
    }

    /// <summary>
    /// Requires the same world instance, the same restoration version, the same local vessel and
    /// pilot objects in the same order, and the same pilot vessel ids as the committed snapshot.
    /// </summary>
    private static void RequireExactRegisteredBoundary(
        EncounterDomain domain, Membership membership)
    {
        // Ownership is index input, not authority to overwrite live world
        // collections. A drifted domain must refresh before batching.
        if (!ReferenceEquals(domain.World, membership.World) ||
            domain.RestorationVersion != membership.RestorationVersion ||
            !MatchesLocal(domain.World.Vessels, membership.Vessels) ||
            !Matches(domain.Pilots, membership.Pilots) ||
            !MatchesVesselIds(domain.Pilots, membership.PilotVessels))
        {
            throw new InvalidOperationException(
                "Refresh or restore committed domain membership " +
                "before preparing a batch.");
        }
    }

    /// <summary>
    /// Enforces cross-references in one final view against the merged vessel map: a vessel counts
    /// as local only if it maps to this boundary's domain.
    /// </summary>
    private static void ValidateFinalLinks(
        BatchBoundary boundary,
        Dictionary<string, EncounterDomain> vessels)
    {
        BatchView view = boundary.Final;
        bool HasVessel(string? id)
        {
            return id != null &&
                vessels.TryGetValue(id, out EncounterDomain? owner) &&
                ReferenceEquals(owner, boundary.Domain);
        }
        foreach (EncounterPilot pilot in view.Pilots)
        {
            // A pilot whose vessel is not local here is tolerated only when the domain already
            // existed, the vessel has no owner anywhere in the batch, and the pilot object and its
            // vessel id are unchanged since preparation.
            if (!HasVessel(pilot.VesselId))
            {
                if (!boundary.Existing ||
                    vessels.ContainsKey(pilot.VesselId) ||
                    !boundary.Before.HasUnchangedPilot(pilot))
                {
                    throw new InvalidOperationException(
                        "A new or moved pilot must reference a local " +
                        "authoritative craft.");
                }
                // Even a tolerated pilot may not point at a vessel that is present in this view as
                // a remote projection.
                foreach (Vessel vessel in view.Vessels)
                {
                    if (vessel.Id == pilot.VesselId)
                        throw new InvalidOperationException(
                            "A pilot cannot reference a remote projection.");
                }
            }
        }
        foreach (RopePair rope in view.Ropes)
        {
            // Either both rope ends are local to this domain or neither is; a rope joining a local
            // vessel to a foreign or unknown one is rejected.
            if (HasVessel(rope.VesselIdA) != HasVessel(rope.VesselIdB))
            {
                throw new InvalidOperationException(
                    "Both tether endpoints must belong to the final domain.");
            }
        }
        // Only local vessels' grabs are checked; a remote vessel's anchors are not this domain's
        // responsibility.
        foreach (Vessel vessel in view.Vessels)
        {
            if (vessel.Remote) continue;
            foreach (GrabberAnchor anchor in
                vessel.State.GrabberAnchors.Values)
            {
                if (anchor.Kind == GrabberAnchorKind.Vessel &&
                    !HasVessel(anchor.TargetVesselId))
                {
                    throw new InvalidOperationException(
                        "A grabbed vessel must belong to the final domain.");
                }
            }
        }
    }

    internal int VesselCount => _vessels.Count;
    internal int PilotCount => _pilots.Count;

    /// <summary>
    /// Checks headroom before vessels are added, for example a limit of 4,096 with 4,090 indexed
    /// allows a count of at most 6. Negative counts are rejected.
    /// </summary>
    internal void ValidateAdditionalVessels(int count)
    {
        RequireIdle();
        if (count < 0 || count > _maximumVessels - _vessels.Count)
            throw new InvalidOperationException(
                "Session ownership capacity exhausted.");
    }

    /// <summary>
    /// Defaults give 4,096 vessels and 33 pilots per session; values outside 1..65,536 and 1..33
    /// throw.
    /// </summary>
    internal EncounterOwnership(
        int maximumVessels = 4096,
        int maximumPilots = 33)
    {
        if (maximumVessels < 1 ||
            maximumVessels > MaximumVessels)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumVessels));
        }
        if (maximumPilots < 1 ||
            maximumPilots > 33)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumPilots));
        }
        _maximumVessels = maximumVessels;
        _maximumPilots = maximumPilots;
    }

    /// <summary>
    /// Returns null for ids that are unowned or belong to remote projections, since only local
    /// vessels are indexed.
    /// </summary>
    internal EncounterDomain? VesselDomain(string id) =>
        _vessels.GetValueOrDefault(id);

    internal EncounterDomain? PilotDomain(string id) =>
        _pilots.GetValueOrDefault(id);

    /// <summary>
    /// Registers a domain in one step by running a full prepare and commit against an empty
    /// snapshot. If validation fails, the domain is not added.
    /// </summary>
    internal void Add(EncounterDomain domain)
    {
        RequireIdle();
        if (_domains.ContainsKey(domain))
            throw new InvalidOperationException(
                "Domain ownership is already registered.");
        // An empty starting snapshot means the capacity check sees this domain as contributing
        // nothing yet, and Commit has no previous ids to remove.
        var membership = new Membership(domain.World,
            Array.Empty<Vessel>(), Array.Empty<EncounterPilot>(),
            Array.Empty<string>());
        // Runs before the domain is added, so ValidateContents does not count the new domain among
        // the existing ones.
        PrepareCore(domain, membership);
        _domains.EnsureCapacity(_domains.Count + 1);
        _domains.Add(domain, membership);
        Commit(domain);
    }

    /// <summary>
    /// Unregistered domains are ignored. Otherwise every id from the committed snapshot is dropped
    /// from both indexes, not from the live world.
    /// </summary>
    internal void Remove(EncounterDomain domain)
    {
        RequireIdle();
        if (!_domains.Remove(domain, out Membership? membership)) return;
        foreach (Vessel vessel in membership.Vessels)
            _vessels.Remove(vessel.Id);
        foreach (EncounterPilot pilot in membership.Pilots)
            _pilots.Remove(pilot.Id);
    }

    /// <summary>
    /// Confirms the live domain still matches its committed snapshot. When the world instance or
    /// restoration version changed, matching is by id rather than by object, and the snapshot is
    /// then refreshed to the new objects.
    /// </summary>
    internal void RequireCurrent(EncounterDomain domain)
    {
        RequireIdle();
        Membership membership = Get(domain);
        WorldState world = domain.World;
        IReadOnlyList<EncounterPilot> pilots = domain.Pilots;
        // Count checks come first so the positional loops below can index the snapshot arrays
        // without overrunning them.
        if (CountLocal(world.Vessels) != membership.Vessels.Length ||
            pilots.Count != membership.Pilots.Length)
        {
            throw new InvalidOperationException(
                "Domain membership changed outside an authoritative " +
                "transaction.");
        }
        // A replaced world or a restore gives new objects for the same identities, so only ids can
        // be compared; otherwise the exact same objects are required.
        bool worldChanged = !ReferenceEquals(world, membership.World) ||
            domain.RestorationVersion != membership.RestorationVersion;
        int vesselIndex = 0;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            if (vessel.Remote) continue;
            // vesselIndex walks only local vessels, matching the compacted layout of the snapshot
            // array.
            if (worldChanged
                ? vessel.Id != membership.Vessels[vesselIndex].Id
                : !ReferenceEquals(vessel,
                    membership.Vessels[vesselIndex]))
            {
                throw new InvalidOperationException(
                    "Vessel membership changed outside an authoritative " +
                    "transaction.");
            }
            vesselIndex++;
        }
        for (int i = 0; i < membership.Pilots.Length; i++)
        {
            if (worldChanged
                ? pilots[i].Id != membership.Pilots[i].Id
                : !ReferenceEquals(pilots[i], membership.Pilots[i]))
            {
                throw new InvalidOperationException(
                    "Pilot membership changed outside an authoritative " +
                    "transaction.");
            }
        }
        if (!MatchesVesselIds(pilots, membership.PilotVessels))
        {
            throw new InvalidOperationException(
                "Pilot vessel membership changed outside an authoritative " +
                "transaction.");
        }
        // Re-runs the ownership and link rules even when membership is unchanged, because anchors,
        // ropes or pilot vessels may have changed.
        ValidateContents(domain, membership);
        // The index dictionaries are not touched here because ids are identical; only the
        // snapshot's object references and version are updated.
        if (!worldChanged) return;
        Vessel[] vessels = CopyLocal(world.Vessels);
        EncounterPilot[] runners = Copy(pilots);
        membership.World = world;
        membership.Vessels = vessels;
        membership.Pilots = runners;
        membership.RestorationVersion = domain.RestorationVersion;
    }

    /// <summary>
    /// Starts a single-domain transaction for a registered domain; it must be followed by Commit or
    /// Cancel before anything else can mutate ownership.
    /// </summary>
    internal void Prepare(EncounterDomain domain)
    {
        RequireIdle();
        PrepareCore(domain, Get(domain));
    }

    private void PrepareCore(EncounterDomain domain,
        Membership membership)
    {
        ValidateContents(domain, membership);
        // Exact reference equality lets an unchanged snapshot be kept
        // without replacing collections.
        WorldState world = domain.World;
        IReadOnlyList<EncounterPilot> source = domain.Pilots;
        // Reusing the existing array when every local vessel is the same object lets Commit detect
        // "no change" by reference and skip rewriting the dictionary.
        Vessel[] vessels = MatchesLocal(world.Vessels, membership.Vessels)
            ? membership.Vessels
            : CopyLocal(world.Vessels);
        EncounterPilot[] runners = Matches(source,
            membership.Pilots)
            ? membership.Pilots
            : Copy(source);
        // Reserves are advisory. Commit writes the dictionaries.
        _vessels.EnsureCapacity(_vessels.Count -
            membership.Vessels.Length + vessels.Length);
        _pilots.EnsureCapacity(_pilots.Count -
            membership.Pilots.Length + runners.Length);
        // The pilot-vessel array is only rebuilt when some pilot's vessel id differs from the
        // snapshot.
        string[] assignments = membership.PilotVessels;
        if (!MatchesVesselIds(source, assignments))
        {
            assignments = new string[source.Count];
            for (int i = 0; i < source.Count; i++)
                assignments[i] = source[i].VesselId;
        }
        // Storing the proposal is what makes RequireIdle fail until Commit or Cancel clears it.
        _proposal = new Proposal(domain, world, vessels, runners,
            assignments);
    }

    /// <summary>
    /// Applies the pending proposal for this domain. Existing ids are removed before new ones are
    /// added, so a vessel that stays in the same domain is not seen as a duplicate key.
    /// </summary>
    internal void Commit(EncounterDomain domain)
    {
        // Fails unless the pending proposal belongs to exactly this domain object.
        if (_proposal is not { Domain: { } proposedDomain } proposed ||
            !ReferenceEquals(proposedDomain, domain))
        {
            throw new InvalidOperationException(
                "Domain ownership proposal is missing.");
        }
        // For Add, the membership inserted just before this call is the one updated here.
        Membership membership = Get(domain);
        // The accepted membership is committed wholesale.
        if (!ReferenceEquals(proposed.Vessels, membership.Vessels))
        {
            foreach (Vessel vessel in membership.Vessels)
                _vessels.Remove(vessel.Id);
            foreach (Vessel vessel in proposed.Vessels)
                _vessels.Add(vessel.Id, domain);
        }
        if (!ReferenceEquals(proposed.Pilots, membership.Pilots))
        {
            foreach (EncounterPilot pilot in membership.Pilots)
                _pilots.Remove(pilot.Id);
            foreach (EncounterPilot pilot in proposed.Pilots)
                _pilots.Add(pilot.Id, domain);
        }
        // The snapshot version is read from the live domain at commit time rather than from the
        // proposal.
        membership.World = proposed.World;
        membership.Vessels = proposed.Vessels;
        membership.Pilots = proposed.Pilots;
        membership.PilotVessels = proposed.PilotVessels;
        membership.RestorationVersion = domain.RestorationVersion;
        _proposal = null;
    }

    /// <summary>
    /// Does nothing when there is no proposal or it belongs to a different domain, so calling it
    /// after a failed Prepare is harmless.
    /// </summary>
    internal void Cancel(EncounterDomain domain)
    {
        if (_proposal is not { Domain: { } proposedDomain } ||
            !ReferenceEquals(proposedDomain, domain))
        {
            return;
        }
        _proposal = null;
    }

    /// <summary>
    /// Validates the domain's live world against the rest of the session, using the committed
    /// snapshot only to exclude this domain's own current share from the totals.
    /// </summary>
    private void ValidateContents(EncounterDomain domain,
        Membership membership)
    {
        WorldState world = domain.World;
        IReadOnlyList<EncounterPilot> runners = domain.Pilots;
        // Headroom excludes the domain's own current entries, for example limit 4,096 with 4,000
        // indexed, of which 100 are this domain's, allows up to 196 local vessels.
        if (CountLocal(world.Vessels) >
                _maximumVessels -
                    (_vessels.Count - membership.Vessels.Length) ||
            runners.Count >
                _maximumPilots -
                    (_pilots.Count - membership.Pilots.Length))
        {
            throw new InvalidOperationException(
                "Session ownership capacity exhausted.");
        }
        // Clearing here is required because these sets are shared fields reused on every call.
        _seenVessels.Clear();
        _seenWorldVessels.Clear();
        _seenPilots.Clear();
        // Starts from the number of non-autonomous pilots already committed in other domains, so
        // the limit of 17 is session-wide.
        int humanPilots = 0;
        foreach ((EncounterDomain other, Membership membershipD) in
            _domains)
        {
            if (ReferenceEquals(other, domain)) continue;
            foreach (EncounterPilot pilot in membershipD.Pilots)
                if (!pilot.IsAutonomous) humanPilots++;
        }
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            if (string.IsNullOrWhiteSpace(vessel.Id) ||
                !_seenWorldVessels.Add(vessel.Id))
            {
                throw new InvalidOperationException(
                    "Vessel identifiers must be unique within a domain view.");
            }
            // Remote vessels only need unique ids within the view; they are never checked against
            // ownership.
            if (vessel.Remote) continue;
            if (!_seenVessels.Add(vessel.Id))
            {
                throw new InvalidOperationException(
                    $"Vessel {vessel.Id} is duplicated within domain " +
                    $"{domain.Id}.");
            }
            // A vessel id already owned by another domain must first be released there before this
            // domain may claim it.
            if (_vessels.TryGetValue(vessel.Id, out EncounterDomain? owner) &&
                !ReferenceEquals(owner, domain))
            {
                throw new InvalidOperationException(
                    $"Vessel {vessel.Id} has more than one authoritative " +
                    $"owner (domain {domain.Id}, existing {owner.Id}).");
            }
        }
        for (int i = 0; i < runners.Count; i++)
        {
            EncounterPilot pilot = runners[i];
            // The pre-increment counts this pilot before the comparison, so the 18th
            // non-autonomous pilot in the session throws.
            if (!pilot.IsAutonomous && ++humanPilots > 17)
            {
                throw new InvalidOperationException(
                    "Session human controller capacity exhausted.");
            }
            if (string.IsNullOrWhiteSpace(pilot.Id) ||
                !_seenPilots.Add(pilot.Id) ||
                (_pilots.TryGetValue(pilot.Id, out EncounterDomain? owner) &&
                 !ReferenceEquals(owner, domain)))
            {
                throw new InvalidOperationException(
                    "Pilot identifier has more than one authoritative owner.");
            }
            // A pilot whose vessel is missing from this world passes here; it fails only if the
            // vessel is a remote projection or is owned by another domain.
            Vessel? vessel = world.ById(pilot.VesselId);
            if ((vessel != null && vessel.Remote) ||
                (_vessels.TryGetValue(pilot.VesselId,
                    out EncounterDomain? vesselOwner) &&
                 !ReferenceEquals(vesselOwner, domain)))
            {
                throw new InvalidOperationException(
                    "Pilot and its vessel belong to different domains.");
            }
        }
        // Pilot, tether and grab references are local only if both ends
        // are in this same domain.
        foreach ((EncounterDomain other, Membership membershipD) in
            _domains)
        {
            // Claiming a vessel that another domain's pilot still sits in would split a pilot from
            // its craft, so it is rejected.
            if (ReferenceEquals(other, domain)) continue;
            foreach (string vesselId in membershipD.PilotVessels)
                if (_seenVessels.Contains(vesselId))
                    throw new InvalidOperationException(
                        "A vessel is still referenced by a pilot in another " +
                        "domain.");
        }
        // Ropes with both ends outside the local set pass, which allows tethers between remote
        // projections.
        foreach (RopePair rope in world.RopePairs)
        {
            bool a = _seenVessels.Contains(rope.VesselIdA);
            bool b = _seenVessels.Contains(rope.VesselIdB);
            if (a != b)
                throw new InvalidOperationException(
                    "Both tether endpoints must belong to this domain.");
        }
        // A grab on another vessel needs a non-null target that is local to this same domain.
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            if (world.Vessels[i].Remote) continue;
            foreach (GrabberAnchor grab in
                world.Vessels[i].State.GrabberAnchors.Values)
            {
                if (grab.Kind != GrabberAnchorKind.Vessel) continue;
                if (grab.TargetVesselId == null ||
                    !_seenVessels.Contains(grab.TargetVesselId))
                {
                    throw new InvalidOperationException(
                        "A grabbed vessel must belong to the same domain.");
                }
            }
        }
    }

    private Membership Get(EncounterDomain domain)
    {
        if (!_domains.TryGetValue(domain, out Membership? membership))
            throw new InvalidOperationException(
                "Domain ownership is not registered.");
        return membership;
    }

    private void RequireIdle()
    {
        // One shared guard for both transaction kinds, so a batch and a single-domain proposal can
        // never overlap.
        if (_proposal != null || _batch != null) throw new InvalidOperationException(
                "Complete the domain ownership transaction first.");
    }

    /// <summary>
    /// Same length and the same object at every position; equal-valued but distinct objects count
    /// as different.
    /// </summary>
    private static bool Matches<T>(IReadOnlyList<T> source, T[] previous)
        where T : class
    {
        if (source.Count != previous.Length) return false;
        for (int i = 0; i < previous.Length; i++)
            if (!ReferenceEquals(source[i], previous[i])) return false;
        return true;
    }

    /// <summary>
    /// Compares only the non-remote subset, in order, against a snapshot that stores just local
    /// vessels.
    /// </summary>
    private static bool MatchesLocal(IReadOnlyList<Vessel> source,
        Vessel[] previous)
    {
        var locals = new List<Vessel>();
        for (int i = 0; i < source.Count; i++)
            if (!source[i].Remote) locals.Add(source[i]);
        return Matches(locals, previous);
    }

    private static int CountLocal(IReadOnlyList<Vessel> source)
    {
        int count = 0;
        for (int i = 0; i < source.Count; i++)
            if (!source[i].Remote) count++;
        return count;
    }

    /// <summary>
    /// Returns the shared empty array when there are no local vessels, which then matches other
    /// empty snapshots by length only.
    /// </summary>
    private static Vessel[] CopyLocal(IReadOnlyList<Vessel> source)
    {
        int count = CountLocal(source);
        if (count == 0) return Array.Empty<Vessel>();
        var result = new Vessel[count];
        int index = 0;
        for (int i = 0; i < source.Count; i++)
            if (!source[i].Remote) result[index++] = source[i];
        return result;
    }

    /// <summary>
    /// Compares assigned vessel ids by value in pilot order; a reordered pilot list fails even if
    /// the same ids are present.
    /// </summary>
    private static bool MatchesVesselIds(
        IReadOnlyList<EncounterPilot> pilots, string[] previous)
    {
        if (pilots.Count != previous.Length) return false;
        for (int i = 0; i < previous.Length; i++)
            if (pilots[i].VesselId != previous[i]) return false;
        return true;
    }

    /// <summary>
    /// Always returns a new array unless the source is empty, so the result is not affected by
    /// later changes to the source list.
    /// </summary>
    private static T[] Copy<T>(IReadOnlyList<T> source)
    {
        if (source.Count == 0) return Array.Empty<T>();
        var result = new T[source.Count];
        for (int i = 0; i < result.Length; i++) result[i] = source[i];
        return result;
    }

    /// <summary>
    /// An open multi-domain transaction holding the replacement index. It is applied only by
    /// Commit, and Dispose cancels it unless it was already committed.
    /// </summary>
    internal sealed class PreparedBatch : IDisposable
    {
        private readonly EncounterOwnership _owner;
        private readonly BatchBoundary[] _boundaries;
        private readonly Dictionary<string, EncounterDomain> _vessels;
        private readonly Dictionary<string, EncounterDomain> _pilots;
        private readonly Dictionary<EncounterDomain, Membership> _domains;
        /// <summary>
        /// Set by both Commit and Cancel so a later Dispose is a no-op.
        /// </summary>
        private bool _finished;

        internal PreparedBatch(EncounterOwnership owner,
            BatchBoundary[] boundaries,
            Dictionary<string, EncounterDomain> vessels,
            Dictionary<string, EncounterDomain> pilots,
            Dictionary<EncounterDomain, Membership> domains)
        {
            _owner = owner;
            _boundaries = boundaries;
            _vessels = vessels;
            _pilots = pilots;
            _domains = domains;
        }

        /// <summary>
        /// Checks that the live domains still equal their captured Before views, with the clock
        /// unchanged, ahead of installing the final views.
        /// </summary>
        internal void ValidateBeforeInstallation()
        {
            RequireActive();
            ValidateBoundaries(false);
        }

        /// <summary>
        /// Checks that each domain now shows exactly its Final view, with the clock unchanged,
        /// before the index may be swapped.
        /// </summary>
        internal void ValidateInstalled()
        {
            RequireActive();
            ValidateBoundaries(true);
        }

        /// <summary>
        /// Each boundary checks three things: the clock and restoration version captured at
        /// preparation, the appropriate view against the live domain, and the Final view's recorded
        /// facts. Any mismatch throws.
        /// </summary>
        internal void ValidateBoundaries(bool installed)
        {
            foreach (BatchBoundary boundary in _boundaries)
            {
                boundary.ValidateClock();
                // The clock captured at preparation is the intended common
                // boundary.
                (installed ? boundary.Final : boundary.Before)
                    .ValidateLive(boundary.Domain);
                // The Final view is fact-checked in both phases because its objects may be shared
                // with the live world and be modified in place.
                boundary.Final.ValidateFacts();
            }
        }

        /// <summary>
        /// Commit succeeds only once each domain's live world, vessels, pilots and ropes match its
        /// Final view element by element, at the same clock as when the batch was prepared.
        /// </summary>
        internal void Commit()
        {
            ValidateInstalled();
            // Replaces all three dictionaries wholesale; the previous ones and any per-domain
            // snapshots they held are dropped.
            _owner._vessels = _vessels;
            _owner._pilots = _pilots;
            _owner._domains = _domains;
            _owner._batch = null;
            _finished = true;
        }

        internal void Cancel()
        {
            // Idempotent after Commit or Cancel, so a using block may safely dispose a committed
            // batch.
            if (_finished) return;
            RequireActive();
            _owner._batch = null;
            _finished = true;
        }

        public void Dispose() => Cancel();

        private void RequireActive()
        {
            if (_finished || !ReferenceEquals(_owner._batch, this))
                throw new InvalidOperationException(
                    "Ownership batch is no longer active.");
        }
    }

    /// <summary>
    /// One domain's state at batch preparation: the live view, the planned final view, and the
    /// clock readings that must still hold when the batch is validated and committed.
    /// </summary>
    internal sealed class BatchBoundary
    {
        internal readonly EncounterDomain Domain;
        /// <summary>
        /// Always captured from the live domain at construction, even for domains that are not
        /// registered yet.
        /// </summary>
        internal readonly BatchView Before;
        internal readonly BatchView Final;
        /// <summary>
        /// True for domains that were already registered; only these may keep an unchanged pilot
        /// whose vessel has no local owner.
        /// </summary>
        internal readonly bool Existing;
        internal readonly ulong Restoration;
        /// <summary>
        /// Clock readings captured here. An installed replacement world must report the same sim,
        /// epoch and universe times as the world it replaces.
        /// </summary>
        private readonly ulong _tick;
        private readonly double _time;
        private readonly double _epoch;
        private readonly PreciseTime _universe;

        internal BatchBoundary(EncounterDomain domain,
            BatchView final, bool existing)
        {
            Domain = domain;
            Final = final;
            Existing = existing;
            // Built from live collections through BatchView, which copies them, so later edits to
            // the live lists do not alter this capture.
            Before = new BatchView(domain.World, domain.World.Vessels,
                domain.Pilots, domain.World.RopePairs);
            Restoration = domain.RestorationVersion;
            _tick = domain.Clock.CompletedTick;
            _time = domain.World.SimTime;
            _epoch = domain.World.EpochSimTime;
            _universe = domain.World.UniverseTime;
        }

        /// <summary>
        /// Fails if the domain was restored, advanced a tick, or its world's times differ from
        /// preparation.
        /// </summary>
        internal void ValidateClock()
        {
            if (Domain.RestorationVersion != Restoration ||
                Domain.Clock.CompletedTick != _tick ||
                Domain.World.SimTime != _time ||
                Domain.World.EpochSimTime != _epoch ||
                Domain.World.UniverseTime != _universe)
                throw new InvalidOperationException(
                    "Ownership batch domain boundary changed.");
        }
    }

    /// <summary>
    /// Frozen copy of a world's vessel, pilot and rope lists plus the mutable facts inside them, so
    /// a later check can detect either a list change or an in-place change.
    /// </summary>
    internal sealed class BatchView
    {
        internal readonly WorldState World;
        internal readonly Vessel[] Vessels;
        internal readonly EncounterPilot[] Pilots;
        internal readonly RopePair[] Ropes;
        /// <summary>
        /// Number of vessels, pilots, ropes and grab anchors; capped at 131,072 per view whenever
        /// the view has at least one vessel.
        /// </summary>
        internal readonly long FactCount;
        /// <summary>
        /// Per-vessel copies of fields that can change without replacing the vessel object.
        /// </summary>
        private readonly bool[] _remote;
        private readonly bool[] _autonomous;
        private readonly string[] _pilotVessels;
        private readonly string[] _ropeA;
        private readonly string[] _ropeB;
        /// <summary>
        /// A key/value copy of each vessel's anchors, in the same order as Vessels, so replaced
        /// anchor objects and added or removed keys can be detected.
        /// </summary>
        private readonly KeyValuePair<string, GrabberAnchor>[][] _anchors;

        internal BatchView(WorldState world, IReadOnlyList<Vessel> vessels,
            IReadOnlyList<EncounterPilot> pilots,
            IReadOnlyList<RopePair> ropes)
        {
            // Hard size limits apply before any copying: up to 65,536 vessels or ropes and 33
            // pilots.
            if (vessels.Count > MaximumVessels ||
                pilots.Count > 33 ||
                ropes.Count > MaximumVessels)
                throw new InvalidOperationException(
                    "Ownership view exceeds its bounded inventory.");
            World = world;
            Vessels = Copy(vessels);
            Pilots = Copy(pilots);
            Ropes = Copy(ropes);
            // Widened to long before summing, then grows by each vessel's anchor count in the loop
            // below.
            FactCount = (long)Vessels.Length + Pilots.Length + Ropes.Length;
            _remote = new bool[Vessels.Length];
            _anchors = new KeyValuePair<string, GrabberAnchor>[Vessels.Length][];
            for (int i = 0; i < Vessels.Length; i++)
            {
                Vessel vessel = Vessels[i] ??
                    throw new ArgumentException(
                        "Null vessel in ownership plan.");
                _remote[i] = vessel.Remote;
                Dictionary<string, GrabberAnchor> anchors =
                    vessel.State.GrabberAnchors;
                FactCount += anchors.Count;
                // Checked after each vessel, so a view is rejected as soon as its anchors push the
                // total past 131,072.
                if (FactCount > 131_072)
                    throw new InvalidOperationException(
                        "Too many ownership links.");
                _anchors[i] = new KeyValuePair<string,
                    GrabberAnchor>[anchors.Count];
                int index = 0;
                foreach (var anchor in anchors)
                {
                    // Null entries in the copied lists or anchor values are rejected here, so
                    // later checks can dereference them freely.
                    if (anchor.Value == null)
                        throw new ArgumentException(
                            "Null grab anchor in ownership plan.");
                    _anchors[i][index] = anchor;
                    index++;
                }
            }
            _autonomous = new bool[Pilots.Length];
            _pilotVessels = new string[Pilots.Length];
            for (int i = 0; i < Pilots.Length; i++)
            {
                EncounterPilot pilot = Pilots[i] ??
                    throw new ArgumentException(
                        "Null pilot in ownership plan.");
                _autonomous[i] = pilot.IsAutonomous;
                _pilotVessels[i] = pilot.VesselId;
            }
            _ropeA = new string[Ropes.Length];
            _ropeB = new string[Ropes.Length];
            for (int i = 0; i < Ropes.Length; i++)
            {
                RopePair rope = Ropes[i] ??
                    throw new ArgumentException("Null rope in ownership plan.");
                _ropeA[i] = rope.VesselIdA;
                _ropeB[i] = rope.VesselIdB;
            }
        }

        /// <summary>
        /// The live domain must hold this view's world instance and the same vessel (remote ones
        /// included), pilot and rope objects in order; then each recorded fact is rechecked.
        /// </summary>
        internal void ValidateLive(EncounterDomain domain)
        {
            if (!ReferenceEquals(World, domain.World) ||
                !Matches(domain.World.Vessels, Vessels) ||
                !Matches(domain.Pilots, Pilots) ||
                !Matches(domain.World.RopePairs, Ropes))
            {
                throw new InvalidOperationException(
                    "Installed ownership differs from its prepared view.");
            }
            ValidateFacts();
        }

        /// <summary>
        /// True only if this exact pilot object was in the view and its vessel id has not changed
        /// since capture.
        /// </summary>
        internal bool HasUnchangedPilot(EncounterPilot pilot)
        {
            for (int i = 0; i < Pilots.Length; i++)
            {
                if (ReferenceEquals(Pilots[i], pilot) &&
                    _pilotVessels[i] == pilot.VesselId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares current remote flags, anchors, pilot vessel ids and autonomy, and rope
        /// endpoints with the values recorded at construction.
        /// </summary>
        internal void ValidateFacts()
        {
            for (int i = 0; i < Vessels.Length; i++)
            {
                Dictionary<string, GrabberAnchor> anchors =
                    Vessels[i].State.GrabberAnchors;
                // Anchor counts are compared first, so the key lookups below also detect added
                // entries, not just removed or replaced ones.
                if (Vessels[i].Remote != _remote[i] ||
                    anchors.Count != _anchors[i].Length)
                {
                    throw new InvalidOperationException(
                        "Prepared vessel ownership changed.");
                }
                foreach (KeyValuePair<string, GrabberAnchor> anchor in
                    _anchors[i])
                {
                    if (!anchors.TryGetValue(anchor.Key, out GrabberAnchor?
                        current) || !ReferenceEquals(current, anchor.Value))
                    {
                        throw new InvalidOperationException(
                            "Prepared grab ownership changed.");
                    }
                }
            }
            for (int i = 0; i < Pilots.Length; i++)
            {
                if (Pilots[i].VesselId != _pilotVessels[i] ||
                    Pilots[i].IsAutonomous != _autonomous[i])
                {
                    throw new InvalidOperationException(
                        "Prepared pilot ownership changed.");
                }
            }
            for (int i = 0; i < Ropes.Length; i++)
            {
                if (Ropes[i].VesselIdA != _ropeA[i] ||
                    Ropes[i].VesselIdB != _ropeB[i])
                {
                    throw new InvalidOperationException(
                        "Prepared tether ownership changed.");
                }
            }
        }
    }

    /// <summary>
    /// Committed snapshot for one domain; Vessels holds only local vessels, and PilotVessels lines
    /// up with Pilots by index.
    /// </summary>
    internal sealed class Membership
    {
        /// <summary>
        /// Restoration version of the domain when this snapshot was taken; a difference means the
        /// snapshot must be matched by id.
        /// </summary>
        internal ulong RestorationVersion;
        internal WorldState? World;
        internal Vessel[] Vessels;
        internal EncounterPilot[] Pilots;
        internal string[] PilotVessels;

        public Membership(WorldState? world, Vessel[] vessels,
            EncounterPilot[] pilots, string[] pilotVessels)
        {
            World = world;
            Vessels = vessels;
            Pilots = pilots;
            PilotVessels = pilotVessels;
        }
    }

    /// <summary>
    /// Pending single-domain change computed by PrepareCore; its arrays may be the snapshot's own
    /// arrays when nothing changed.
    /// </summary>
    private readonly record struct Proposal(EncounterDomain Domain,
        WorldState World,
        Vessel[] Vessels, EncounterPilot[] Pilots, string[] PilotVessels);
}
