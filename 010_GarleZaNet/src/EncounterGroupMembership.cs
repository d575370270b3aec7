using System.Numerics;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// The rigid connected component a controlled vessel currently moves with, plus the vessels that
/// are close enough to be worth naming as an encounter (the only vessels the step resolves
/// bilaterally and the only ones a collision can target). The membership is rebuilt on every
/// call from the ropes, grabbers and ladders in the world and from proximity; only each
/// member's admission and exit times carry over between builds.
/// </summary>
internal sealed class EncounterGroupMembership
{
    /// <summary>
    /// Upper bound on the number of vessels in one group.
    /// </summary>
    internal const int MaximumVessels = 64;

    /// <summary>
    /// A member that is no longer close enough stays in the group while it was admitted less than
    /// this long ago.
    /// </summary>
    internal const double MinimumDwellSeconds = 1.0;

    /// <summary>
    /// A member that is no longer close enough also stays in the group for this long after it
    /// first left proximity.
    /// </summary>
    internal const double ExitHoldSeconds = 0.5;

    internal IReadOnlySet<string> Members => _members;
    internal int Count => _members.Count;

    /// <summary>
    /// Drops the admission and exit times, so every vessel in the next build starts a fresh dwell;
    /// the member set itself stays until the next build.
    /// </summary>
    internal void Forget()
    {
        _residence.Clear();
        _held.Clear();
    }

    /// <summary>
    /// Returns <see langword="false"/> when a rope, grabber or ladder link needs a vessel as a
    /// member but the sixty-four-member cap has been reached. The cap prevents one request from
    /// forcing unbounded bilateral collision work. Optional proximity candidates still stop at the
    /// cap without making the build fail.
    /// </summary>
    internal bool Build(WorldState world, Vessel controlled, string? boardCabinId,
        double horizonSeconds, double retainHorizonSeconds = 0, double now = 0,
        IReadOnlyList<EncounterPilot>? pilots = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(controlled);
        // Held status is worked out again on every build from the saved times; only _residence
        // carries over.
        _members.Clear();
        _held.Clear();
        _nearby.Clear();
        _frontier.Clear();
        // The controlled vessel is always the first member, so Count is at least one after a
        // build.
        _members.Add(controlled.Id);
        _frontier.Add(controlled);

        // A cabin being boarded joins the group from the start.
        if (boardCabinId is not null)
        {
            Vessel? cabin = world.ById(boardCabinId);
            if (cabin is not null && !cabin.Ghost && _members.Add(cabin.Id))
                _frontier.Add(cabin);
        }
        // Linked vessels take cap slots before any proximity candidate, so a full group fails
        // rather than quietly dropping a tether.
        if (!ExpandConstraints(world)) return false;

        // Breadth-first from the controlled vessel; once the cap is reached, the rest of the
        // frontier is left unexplored.
        while (_frontier.Count > 0 && _members.Count < MaximumVessels)
        {
            Vessel current = _frontier[0];
            _frontier.RemoveAt(0);
            bool currentIsForeign = PilotedByAnother(current, controlled, pilots);
            _nearby.Clear();
            foreach (Vessel vessel in world.Vessels)
            {
                // Held members are tested again from each new frontier vessel, so one that is near
                // again can become a full member.
                if (_members.Contains(vessel.Id) && !_held.Contains(vessel.Id))
                    continue;
                if (vessel.Ghost || ClientEncounterPrediction.IsProvisional(vessel.Id))
                    continue;
                // An entry exists only for vessels that were members after the previous build,
                // because Settle removes the rest, unless Forget cleared it.
                bool recentlyImmediate = _residence.TryGetValue(vessel.Id, out Residence residence);
                // Those vessels get the wider of the two horizons, so a vessel on the boundary
                // does not flip in and out between builds.
                double radius = recentlyImmediate
                    ? Math.Max(horizonSeconds, retainHorizonSeconds) : horizonSeconds;
                bool foreign = currentIsForeign || PilotedByAnother(vessel, controlled, pilots);
                // A pair involving a vessel another pilot controls uses the bounded-rotation test.
                bool nearby = foreign
                    ? OrbitalContactResolver.MayContactWithinBoundedRotation(world, current, vessel, radius)
                    : OrbitalContactResolver.MayResolveContactWithin(world, current, vessel, radius);
                if (nearby)
                {
                    if (_held.Remove(vessel.Id))
                        continue; // already a member; no longer only held
                }
                else if (_held.Contains(vessel.Id) || !recentlyImmediate || !Holds(residence, now))
                {
                    // Skipped when already held from an earlier frontier vessel, when it was not a
                    // member last build, or when both its dwell and its exit hold have run out.
                    continue;
                }
                else
                {
                    _held.Add(vessel.Id); // out of proximity but still within its hold: kept as a held member
                }
                // Distance is measured from the controlled vessel, not the current one, and is
                // left squared because only the order matters.
                _nearby.Add((vessel, (vessel.State.Position - controlled.State.Position).LengthSquared));
            }
            // Nearest first, name order on an exact tie: the boundary of what joins when the cap
            // is hit is a deterministic answer, never a hash seed's.
            _nearby.Sort((a, b) =>
            {
                int distance = a.Distance.CompareTo(b.Distance);
                return distance != 0 ? distance : string.CompareOrdinal(a.Vessel.Id, b.Vessel.Id);
            });
            // A vessel that is already a member is not queued again, and candidates past the cap
            // are dropped without failing the build.
            for (int i = 0; i < _nearby.Count && _members.Count < MaximumVessels; i++)
                if (_members.Add(_nearby[i].Vessel.Id)) _frontier.Add(_nearby[i].Vessel);
            if (!ExpandConstraints(world)) return false;
        }
        _nearby.Clear();
        _frontier.Clear();
        Settle(now);
        return true;
    }

    /// <summary>
    /// Example: a vessel admitted at 10.0 and out of proximity from 10.2 is kept through 10.7 by
    /// the exit hold and before 11.0 by the dwell, so it drops at 11.0. A NaN exit time means this
    /// is its first build out of proximity.
    /// </summary>
    private static bool Holds(Residence residence, double now) =>
        now - residence.AdmittedAt < MinimumDwellSeconds
        || double.IsNaN(residence.ExitSince)
        || now - residence.ExitSince < ExitHoldSeconds;

    private void Settle(double now)
    {
        foreach (string id in _members)
        {
            if (!_residence.TryGetValue(id, out Residence residence))
            {
                // A NaN exit time marks a member that is in proximity or linked.
                _residence[id] = new(now, double.NaN);
            }
            else if (_held.Contains(id))
            {
                // Only the first build out of proximity sets the exit time, so the exit hold
                // counts from then and is not renewed.
                if (double.IsNaN(residence.ExitSince))
                {
                    _residence[id] = residence with { ExitSince = now };
                }
            }
            else if (!double.IsNaN(residence.ExitSince))
            {
                // Back in proximity, so a later exit starts a fresh hold.
                _residence[id] = residence with { ExitSince = double.NaN };
            }
        }
        // Vessels that left the group lose their times and start a new dwell if they return. Ids
        // are gathered first because the dictionary cannot change while it is being enumerated.
        _departed.Clear();
        foreach (string id in _residence.Keys)
            if (!_members.Contains(id)) _departed.Add(id);
        for (int i = 0; i < _departed.Count; i++)
            _residence.Remove(_departed[i]);
        _departed.Clear();
    }

    /// <summary>
    /// True when a pilot holds this vessel's controls and the vessel is not the controlled one.
    /// </summary>
    private static bool PilotedByAnother(Vessel vessel, Vessel controlled,
        IReadOnlyList<EncounterPilot>? pilots)
    {
        if (pilots is null || ReferenceEquals(vessel, controlled)) return false;
        foreach (EncounterPilot pilot in pilots)
            if (pilot.HasControl && pilot.VesselId == vessel.Id) return true;
        return false;
    }

    /// <summary>
    /// Repeats until a full pass adds nothing, because a vessel added late in a pass can link to
    /// entries already passed over. Each link pulls in both ends.
    /// </summary>
    private bool ExpandConstraints(WorldState world)
    {
        bool added = true;
        while (added)
        {
            added = false;
            foreach (RopePair pair in world.RopePairs)
            {
                if (_members.Contains(pair.VesselIdA) && !Add(world, pair.VesselIdB, ref added))
                    return false;
                if (_members.Contains(pair.VesselIdB) && !Add(world, pair.VesselIdA, ref added))
                    return false;
            }
            foreach (Vessel vessel in world.Vessels)
            {
                foreach (GrabberAnchor anchor in vessel.State.GrabberAnchors.Values)
                {
                    if (anchor.Kind != GrabberAnchorKind.Vessel || anchor.TargetVesselId is null)
                        continue;
                    if (_members.Contains(vessel.Id) && !Add(world, anchor.TargetVesselId, ref added))
                        return false;
                    if (_members.Contains(anchor.TargetVesselId) && !Add(world, vessel.Id, ref added))
                        return false;
                }
                string? ladder = vessel.State.Astronaut?.LadderVesselId;
                if (ladder is not null)
                {
                    if (_members.Contains(vessel.Id) && !Add(world, ladder, ref added))
                        return false;
                    if (_members.Contains(ladder) && !Add(world, vessel.Id, ref added))
                        return false;
                }
            }
        }
        return true;
    }

    private bool Add(WorldState world, string id, ref bool added)
    {
        if (_members.Contains(id)) return true;
        Vessel? vessel = world.ById(id);
        // A link to a missing or ghost vessel is ignored rather than failing the build.
        if (vessel is null || vessel.Ghost) return true;
        // Members never exceed the cap, so equality means full.
        if (_members.Count == MaximumVessels) return false;
        _members.Add(id);
        _held.Remove(id);
        _frontier.Add(world.ById(id));
        added = true;
        return true;
    }

    private readonly HashSet<string> _members = new(StringComparer.Ordinal);
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    // Kept across builds; cleared by Forget.
    private readonly Dictionary<string, Residence> _residence = new(StringComparer.Ordinal);
    private readonly List<string> _departed = new(MaximumVessels);
    private readonly List<(Vessel Vessel, double Distance)> _nearby = new(MaximumVessels);
    private readonly List<Vessel> _frontier = new(MaximumVessels);

    private readonly record struct Residence(double AdmittedAt, double ExitSince);
}
