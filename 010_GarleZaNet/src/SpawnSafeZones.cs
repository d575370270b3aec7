using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using Sim = GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// Launch protection around a body's pad structures, so a vessel cannot
/// spawn on top of another's pad.
///
/// The store records WHICH vessels are protected, not a pad per vessel.
///
/// Zones open around each structure of a body, or around the default surface site
/// when the body has no spawn pad.
/// </summary>
public sealed class SpawnSafeZones
{
    /// <summary>Radius of a zone around a structure or the default surface site;
    /// a structure widens it by half its width.</summary>
    public const double ZoneRadiusMetres = 300.0;

    /// <summary>A vessel counts as arrived when its surface closes on the one it landed
    /// beside to within this much.</summary>
    public const double ReachSlackMetres = 5.0;

    /// <summary>How far beyond touching a protected vessel still has its pairs latched
    /// for pass-through.</summary>
    public const double PassThroughSlackMetres = 250.0;

    /// <summary>How long a contact suppression outlives the frame that granted it.
    /// Parting is judged at the live gap rather than through this timer.</summary>
    public const double LatchSeconds = 60.0;

    /// <summary>How far apart the surfaces of an arrived pair may drift before the
    /// arrival is dropped.</summary>
    public const double PartedSlackMetres = 4.0;

    /// <summary>The most partners read from one announced arrival.</summary>
    internal const int MaximumAnnouncedArrivals = 256;

    // ---- arrivals ----

    /// <summary>An announced arrival between two vessels, on the body they came to rest on.</summary>
    private readonly List<Arrival> _arrivals = new();

    /// <summary>
    /// A is the vessel that arrived and B its partner. The order is not normalised, so lookups test
    /// both orders.
    /// </summary>
    private readonly struct Arrival
    {
        public readonly string A, B;
        public readonly string BodyId;

        public Arrival(string a, string b, string bodyId)
        { A = a; B = b; BodyId = bodyId; }
    }

    private readonly struct Zone
    {
        public readonly Vec2D Centre;
        public readonly double Radius;

        public Zone(Vec2D centre, double radius)
        { Centre = centre; Radius = radius; }
    }

    /// <summary>Keyed by the catalogue rather than the world id: structures are loaded under
    /// that id, so the two are set together and one key represents them.</summary>
    private ConditionalWeakTable<StructureCatalog, Dictionary<string, List<Zone>>>
        _zones = new();

    /// <summary>Vessels that have given up launch protection.</summary>
    private readonly HashSet<string> _optedOut = new();

    /// <summary>
    /// In the sole world this is rebuilt from scratch on every refresh. A domain only adds and
    /// removes the vessels it holds.
    /// </summary>
    private HashSet<string> _protected = new();
    /// <summary>
    /// Keys latched during the current refresh. Any pass-through pair missing from here when the
    /// refresh ends is unlatched.
    /// </summary>
    private HashSet<string> _nextPairs
        = new(StringComparer.Ordinal);
    private readonly List<string> _scratch = new();
    private readonly HashSet<string> _seen
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Bumped whenever an id leaves the seen set or the whole state is restored. Every world's seen
    /// mark then goes stale, and the next refresh re-runs inheritance.
    /// </summary>
    private int _seenEpoch;
    private readonly List<string> _inherited = new();

    /// <summary>
    /// Per world, this records the membership version and epoch of the last refresh. While both are
    /// unchanged, the inheritance pass is skipped.
    /// </summary>
    private readonly ConditionalWeakTable<WorldState, SeenMark>
        _seenMarks = new();

    private sealed class SeenMark
    {
        public bool Valid;
        public int Membership;
        public int Epoch;
    }

    /// <summary>
    /// True for the domain whose externally authorized topology mutation is in
    /// flight. Only then are opt-outs inherited by new vessels reported.
    /// </summary>
    internal bool ReportsInherited { get; set; }


    /// <summary>
    /// The copy an orbit domain keeps of this one: the opt-outs, every present vessel as
    /// seen, and each latched pair on one body that the zones alone would not hold, as an
    /// arrival.
    /// </summary>
    internal SpawnSafeZones CopyFor(Sim.WorldState world)
    {
        SpawnSafeZones copy = new SpawnSafeZones();
        // Opt-outs are copied before ZoneHolds runs below, so an opted-out vessel does not count
        // as protected there.
        copy._optedOut.UnionWith(_optedOut);
        for (int i = 0; i < world.Vessels.Count; i++)
            copy._seen.Add(world.Vessels[i].Id);
        foreach (string key in world.VesselPassThroughPairs)
        {
            int cut = key.IndexOf('|');
            // A key needs text on both sides of the '|' separator. A key with no separator, or
            // with an empty side, is skipped.
            if (cut <= 0 || cut == key.Length - 1)
                continue;
            Sim.Vessel a = world.ById(key.Substring(0, cut));
            Sim.Vessel b = world.ById(key.Substring(cut + 1));
            // A pair the copy's own zones will re-latch is skipped. Only pairs the zones would not
            // hold are kept, and they are kept as arrivals.
            if (a == null || b == null || copy.ZoneHolds(world, a, b))
                continue;
            if (a.PrimaryBody.Id != b.PrimaryBody.Id)
                continue;
            copy._arrivals.Add(new Arrival(a.Id, b.Id, a.PrimaryBody.Id));
        }
        return copy;
    }

    /// <summary>
    /// Whether a contact between the two is held by a zone: two contact vessels of
    /// different owners on one body, at least one protected inside a zone, within
    /// pass-through reach of each other.
    /// </summary>
    private bool ZoneHolds(
        Sim.WorldState world, Sim.Vessel a, Sim.Vessel b)
    {
        if (!Sim.VesselKindPolicy.ParticipatesInVesselContact(a) ||
            !Sim.VesselKindPolicy.ParticipatesInVesselContact(b) ||
            a.PrimaryBody.Id != b.PrimaryBody.Id || SameOwner(a, b))
            return false;
        bool protectsA = !_optedOut.Contains(a.Id) && InsideZone(world, a);
        bool protectsB = !_optedOut.Contains(b.Id) && InsideZone(world, b);
        if (!protectsA && !protectsB)
            return false;
        // For example, bounding radii of 20 and 30 give a reach of 20 + 30 + 250 = 300 metres
        // between centres.
        double near = VesselCollisionGeometry.BoundingRadius(a) +
                      VesselCollisionGeometry.BoundingRadius(b)
                      + PassThroughSlackMetres;
        return (a.State.Position -
                b.State.Position).Length <= near;
    }

    // ------------------------------------------------------------------
    // persistence
    // ------------------------------------------------------------------

    /// <summary>
    /// The opt-outs and arrivals whose vessels still exist in the world.
    /// </summary>
    internal JsonObject Encode(Sim.WorldState world)
    {
        // "solid" holds the opt-outs. Ids no longer in the world are left out.
        JsonArray solid = new JsonArray();
        foreach (string id in _optedOut)
            if (world.ById(id) != null)
                solid.Add(id);
        JsonArray arrivals = new JsonArray();
        foreach (Arrival a in _arrivals)
            if (world.ById(a.A) != null && world.ById(a.B) != null)
                arrivals.Add(new JsonObject { ["a"] = a.A, ["b"] = a.B,
                    ["body"] = a.BodyId });
        return new JsonObject { ["solid"] = solid, ["arrivals"] = arrivals };
    }

    internal void Restore(Sim.WorldState world, JsonObject snapshot)
    {
        // The epoch bump invalidates every world's seen mark, so the refresh at the end re-runs
        // inheritance.
        _seenEpoch++;
        _optedOut.Clear();
        _protected.Clear();
        _nextPairs.Clear();
        _arrivals.Clear();
        _seen.Clear();
        _inherited.Clear();
        // Replacing the table drops every cached zone list. They rebuild from the catalogue on the
        // next read.
        _zones = new ConditionalWeakTable<StructureCatalog, Dictionary<string, List<Zone>>>();
        // Restore is lenient. A non-string entry, or one naming an absent vessel, is dropped
        // silently rather than rejected.
        if (snapshot?["solid"] is JsonArray solid)
            foreach (JsonNode node in solid)
                if (node is JsonValue v
                    && v.TryGetValue(out string id) && world.ById(id) != null)
                    _optedOut.Add(id);
        if (snapshot?["arrivals"] is JsonArray arrivals)
            foreach (JsonNode node in arrivals)
            {
                if (node is not JsonObject o) continue;
                string a = NetProtocol.Str(o, "a");
                string b = NetProtocol.Str(o, "b");
                string bodyId = NetProtocol.Str(o, "body");
                // A self-pair is dropped, as is an arrival whose vessels are not both on the
                // recorded body.
                if (a == b || world.ById(a)?.PrimaryBody.Id != bodyId ||
                    world.ById(b)?.PrimaryBody.Id != bodyId) continue;
                _arrivals.Add(new Arrival(a, b, bodyId));
            }
        // Protection and latches are rebuilt from the restored opt-outs and arrivals.
        Refresh(world);
    }

    /// <summary>
    /// Everything the protection holds is captured: the encoded state, the latched
    /// pass-through pairs and the protected vessels, to be re-seeded through
    /// <see cref="RestoreRestart"/>.
    /// </summary>
    internal JsonObject CaptureRestart(Sim.WorldState world)
    {
        JsonObject capture = Encode(world);
        JsonArray pairs = new JsonArray();
        foreach (string key in world.VesselPassThroughPairs)
        {
            int cut = key.IndexOf('|');
            // Each "a|b" key is stored as a two-element array. Malformed keys are skipped, as in
            // CopyFor.
            if (cut > 0 && cut < key.Length - 1)
                pairs.Add(new JsonArray(key.Substring(0, cut), key.Substring(cut + 1)));
        }
        JsonArray protectedIds = new JsonArray();
        foreach (string id in _protected)
            protectedIds.Add(id);
        capture["pairs"] = pairs;
        capture["protected"] = protectedIds;
        return capture;
    }

    /// <summary>
    /// Re-seeds protection interrupted by a restart onto a fresh session.
    /// </summary>
    /// <remarks>
    /// Carries every zone datum the pair pass reads (<c>solid</c>, <c>arrivals</c>) and
    /// refuses a snapshot that omits one. The catalogue-keyed cache is not restored:
    /// on a fresh session it rebuilds from the catalogue on first read.
    /// </remarks>
    internal int RestoreRestart(JsonObject snapshot)
    {
        // Restart seeding only goes onto an empty store. Merging it into live protection throws
        // instead.
        if (_protected.Count != 0 || _arrivals.Count != 0 || _optedOut.Count != 0)
            throw new InvalidOperationException(
                "Restart protection requires a fresh session.");
        // All four collections are required. A missing one rejects the whole snapshot.
        if (snapshot["pairs"] is not JsonArray pairs ||
            snapshot["protected"] is not JsonArray ids ||
            snapshot["solid"] is not JsonArray solid ||
            snapshot["arrivals"] is not JsonArray arrivals)
            throw new InvalidDataException("Incomplete restart launch protection.");
        int entries = 0;
        foreach (JsonArray collection in new[] { pairs, ids, solid, arrivals })
        {
            // Each collection is capped at 16384 entries, so the returned total is at most 65536.
            // The checked add throws on overflow rather than wrapping.
            if (collection.Count > 16384)
                throw new InvalidDataException("Restart protection collection limit exceeded.");
            entries = checked(entries + collection.Count);
        }
        // Unlike Restore, a duplicate opt-out throws.
        foreach (JsonNode node in solid)
            if (!_optedOut.Add(RestartIdentity(node)))
                throw new InvalidDataException("Duplicate restart solid vessel.");
        HashSet<(string, string)> units = new();
        foreach (JsonNode node in arrivals)
        {
            if (node is not JsonObject unit)
                throw new InvalidDataException("Invalid restart arrival.");
            string a = RestartIdentity(unit["a"]), b = RestartIdentity(unit["b"]), body = RestartIdentity(unit["body"]);
            // Key orders the pair, so (a, b) and (b, a) count as the same arrival.
            if (a == b || !units.Add(Key(a, b)))
                throw new InvalidDataException("Duplicate restart arrival.");
            _arrivals.Add(new Arrival(a, b, body));
        }
        HashSet<(string, string)> dedup = new();
        foreach (JsonNode node in pairs)
        {
            if (node is not JsonArray pair || pair.Count != 2)
                throw new InvalidDataException("Invalid restart protection pair.");
            string a = RestartIdentity(pair[0]), b = RestartIdentity(pair[1]);
            // A pair must be in strictly ascending ordinal order, which also rejects a == b. A
            // repeat of an earlier pair throws.
            if (string.CompareOrdinal(a, b) >= 0 || !dedup.Add((a, b)))
                throw new InvalidDataException("Invalid restart launch protection pair.");
        }
        foreach (JsonNode node in ids)
            if (!_protected.Add(RestartIdentity(node)))
                throw new InvalidDataException("Invalid restart protected vessel.");
        return entries;
    }

    /// <summary>
    /// An identity must be a string that is not empty or all whitespace, at most 4096 characters
    /// long. Anything else throws.
    /// </summary>
    internal static string RestartIdentity(JsonNode node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out string id)
            || string.IsNullOrWhiteSpace(id) || id.Length > 4096)
            throw new InvalidDataException("Invalid restart protection identity.");
        return id;
    }

    private List<Zone> ZonesOf(
        Sim.WorldState world, CelestialBody body)
    {
        // Zones are cached per catalogue and then per body id. A catalogue that is no longer
        // referenced lets its cache be collected.
        if (!_zones.TryGetValue(world.Structures, out Dictionary<string, List<Zone>> byBody))
        {
            byBody = new Dictionary<string, List<Zone>>(StringComparer.Ordinal);
            _zones.Add(world.Structures, byBody);
        }
        // A body's zones are built once per catalogue and reused after that.
        if (byBody.TryGetValue(body.Id, out List<Zone> found))
            return found;

        found = new List<Zone>();
        IReadOnlyList<StructureDef> structures =
            world.Structures.ByBody(body.Id);
        // Every structure gets a zone, pad or not. The default site is added only when no
        // structure on the body is a spawn pad.
        bool concretePad = false;
        for (int i = 0; i < structures.Count; i++)
        {
            StructureDef structure = structures[i];
            concretePad |= structure.IsSpawnPad;
            found.Add(new Zone(
                SurfacePoint(body, structure.Angle),
                ZoneRadiusMetres + Math.Max(0.0, structure.Width) * 0.5));
        }
        if (!concretePad)
            found.Add(new Zone(
                SurfacePoint(body,
                    SurfaceSpawnSite.DefaultAngle(body)),
                ZoneRadiusMetres));
        byBody[body.Id] = found;
        return found;
    }

    private static Vec2D SurfacePoint(
        CelestialBody body, double angle)
    {
        // Angle is in radians and the point is body-centred, the same frame vessel positions are
        // compared in.
        return new Vec2D(Math.Cos(angle), Math.Sin(angle)) *
            body.SurfaceRadiusAt(angle);
    }

    /// <summary>True while the vessel reaches into any zone of its own body.</summary>
    public bool InsideZone(
        Sim.WorldState world, Sim.Vessel vessel)
    {
        List<Zone> zones = ZonesOf(world, vessel.PrimaryBody);
        if (zones.Count == 0) return false;
        double hull = VesselCollisionGeometry.BoundingRadius(vessel);
        for (int i = 0; i < zones.Count; i++)
        {
            Zone zone = zones[i];
            // A vessel reaches a zone when its bounding sphere overlaps the zone's disc. For
            // example, a 300 metre zone and a 15 metre hull count within 315 metres of the centre.
            if ((vessel.State.Position - zone.Centre).Length <=
                zone.Radius + hull)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Marks a vessel that has come to rest beside another, and every vessel that was already
    /// parked beside it.
    ///
    /// <paramref name="launchedWith"/> is what travelled up with a vessel rather than being
    /// left behind; those vessels are not recorded as arrivals beside it.
    /// </summary>
    public void Track(
        Sim.WorldState world, Sim.Vessel arrived,
        IReadOnlySet<string> launchedWith = null)
    {
        _seen.Add(arrived.Id);
        // Tracking a vessel again lifts any earlier opt-out.
        _optedOut.Remove(arrived.Id);
        // A vessel outside vessel contact is still marked seen and cleared of its opt-out, but it
        // gets no arrivals.
        if (!Sim.VesselKindPolicy.ParticipatesInVesselContact(arrived))
            return;
        double hull = VesselCollisionGeometry.BoundingRadius(arrived);
        foreach (Sim.Vessel other in world.Vessels)
        {
            if (other == arrived ||
                launchedWith?.Contains(other.Id) == true ||
                !Sim.VesselKindPolicy.ParticipatesInVesselContact(other) ||
                other.PrimaryBody.Id != arrived.PrimaryBody.Id)
                continue;
            // For example, radii of 20 and 30 pair the vessels within 55 metres between centres.
            double near = hull + VesselCollisionGeometry.BoundingRadius(other)
                               + ReachSlackMetres;
            if ((other.State.Position - arrived.State.Position).Length <= near
                && !ArrivalHolds(arrived.Id, other.Id))
                _arrivals.Add(new Arrival(
                    arrived.Id, other.Id, arrived.PrimaryBody.Id));
        }
    }

    /// <summary>
    /// Records an arrival the simulation has already judged, against the partners it found.
    ///
    /// This is not a second judgement: no distance is measured here. Partners that are
    /// unknown, on another body or already paired are skipped, and at most
    /// <see cref="MaximumAnnouncedArrivals"/> entries are read.
    /// </summary>
    internal void Announced(Sim.WorldState world, Sim.Vessel arrived,
        string splitFrom, JsonArray partners)
    {
        _seen.Add(arrived.Id);

        // A fragment of a vessel that gave up protection inherits the opt-out.
        if (splitFrom != null && _optedOut.Contains(splitFrom))
        {
            _optedOut.Add(arrived.Id);
            return;
        }
        _optedOut.Remove(arrived.Id);

        if (partners == null) return;
        int announced = 0;
        foreach (JsonNode node in partners)
        {
            // Every node counts toward the cap, including non-strings and skipped partners.
            // Reading stops at the 257th node.
            if (++announced > MaximumAnnouncedArrivals) return;
            if (node is JsonValue value
                && value.TryGetValue(out string id) && id != arrived.Id)
            {
                Sim.Vessel partner = world.ById(id);
                if (partner == null
                    || partner.PrimaryBody.Id
                        != arrived.PrimaryBody.Id
                    || ArrivalHolds(arrived.Id, id))
                    continue;
                _arrivals.Add(new Arrival(
                    arrived.Id, id, arrived.PrimaryBody.Id));
            }
        }
    }

    internal JsonArray ArrivalPartners(string vesselId)
    {
        // Returns null rather than an empty array when the vessel has no arrivals.
        JsonArray partners = null;
        for (int i = 0; i < _arrivals.Count; i++)
        {
            Arrival arrival = _arrivals[i];
            string other = arrival.A == vesselId ? arrival.B
                : arrival.B == vesselId ? arrival.A : null;
            if (other != null)
                (partners ??= new JsonArray()).Add(other);
        }
        return partners;
    }

    private bool ArrivalHolds(string a, string b)
    {
        for (int i = 0; i < _arrivals.Count; i++)
        {
            Arrival u = _arrivals[i];
            if ((u.A == a && u.B == b) || (u.A == b && u.B == a))
                return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // pass-through latching
    // ------------------------------------------------------------------

    /// <summary>
    /// Holds or releases the per-pair suppression that lets vessels spawn/launch
    /// intersecting without mutual deflection.
    /// </summary>
    public void Refresh(Sim.WorldState world)
    {
        Refresh(world, true);
    }

    /// <summary>
    /// Refreshes for one domain of a shared world: arrivals whose vessels are missing
    /// here are kept, and protection is not cleared wholesale.
    /// </summary>
    internal void RefreshDomain(Sim.WorldState world)
    {
        Refresh(world, false);
    }

    /// <summary>
    /// Forgets marks that no longer name a vessel, so a mark cannot outlive the thing it named.
    /// </summary>
    internal void Prune(Func<string, bool> exists)
    {
        // Iterating backwards keeps indices valid across RemoveAt.
        for (int i = _arrivals.Count - 1; i >= 0; i--)
            if (!exists(_arrivals[i].A) || !exists(_arrivals[i].B))
                _arrivals.RemoveAt(i);
        // Ids are collected first so each set is not modified while it is being enumerated.
        _scratch.Clear();
        foreach (string id in _protected)
            if (!exists(id)) _scratch.Add(id);
        for (int i = 0; i < _scratch.Count; i++) _protected.Remove(_scratch[i]);

        _scratch.Clear();
        foreach (string id in _seen)
            if (!exists(id)) _scratch.Add(id);
        for (int i = 0; i < _scratch.Count; i++) _seen.Remove(_scratch[i]);
        // Dropping a seen id invalidates the seen marks, so inheritance is re-run on the next
        // refresh.
        if (_scratch.Count > 0)
            _seenEpoch++;

        _scratch.Clear();
        foreach (string id in _optedOut)
            if (!exists(id)) _scratch.Add(id);
        for (int i = 0; i < _scratch.Count; i++) _optedOut.Remove(_scratch[i]);
    }

    /// <summary>
    /// Marks a vessel as seen and, when it is new and split from an opted-out source,
    /// opts it out as well, reporting it while <see cref="ReportsInherited"/> is set.
    /// </summary>
    private void Inherit(Sim.Vessel vessel)
    {
        if (!_seen.Add(vessel.Id))
            return; // a vessel we already know is not newly born
        string source = vessel.SplitSourceId;
        if (source == null || !_optedOut.Contains(source))
            return; // a source that kept its protection passes no opt-out on
        if (_optedOut.Add(vessel.Id) && ReportsInherited)
            _inherited.Add(vessel.Id);
    }

    /// <summary>
    /// Reports the most recent inherited vessel first. When none remain it returns false with an
    /// empty id.
    /// </summary>
    internal bool TakeInherited(out string vesselId)
    {
        if (_inherited.Count == 0)
        {
            vesselId = "";
            return false;
        }
        vesselId = _inherited[^1];
        _inherited.RemoveAt(_inherited.Count - 1);
        return true;
    }

    private void Refresh(Sim.WorldState world, bool soleWorld)
    {
        for (int i = _arrivals.Count - 1; i >= 0; i--)
        {
            Arrival pair = _arrivals[i];
            Sim.Vessel first = world.ById(pair.A);
            Sim.Vessel second = world.ById(pair.B);
            // A domain keeps an arrival whose vessel is missing here, since that vessel may sit in
            // another domain. The sole world drops it.
            if (first == null || second == null)
            {
                if (soleWorld)
                    _arrivals.RemoveAt(i);
                continue;
            }
            // A change of body drops the arrival even in a domain.
            if (first.PrimaryBody.Id != pair.BodyId ||
                second.PrimaryBody.Id != pair.BodyId)
            {
                _arrivals.RemoveAt(i);
                continue;
            }
            // For example, radii of 20 and 30 keep the arrival while the centres are within 54
            // metres.
            double near = VesselCollisionGeometry.BoundingRadius(first) +
                VesselCollisionGeometry.BoundingRadius(second) + PartedSlackMetres;
            if ((first.State.Position - second.State.Position).Length > near)
                _arrivals.RemoveAt(i);
        }

        // Only the sole owner of the world clears protection wholesale.
        if (soleWorld)
            _protected.Clear();
        IReadOnlyList<Sim.Vessel> vessels = world.Vessels;
        // The seen set can only outnumber the present vessels if some seen id is gone, so the scan
        // is skipped otherwise.
        if (soleWorld && _seen.Count > vessels.Count)
        {
            _scratch.Clear();
            foreach (string id in _seen)
                if (world.ById(id) == null) _scratch.Add(id);
            for (int i = 0; i < _scratch.Count; i++) _seen.Remove(_scratch[i]);
            if (_scratch.Count > 0)
                _seenEpoch++;
        }
        SeenMark mark = _seenMarks.GetValue(
            world,
            _ => new SeenMark());
        bool sameSeenSet = mark.Valid
            && mark.Membership == world.MembershipVersion
            && mark.Epoch == _seenEpoch;
        bool anyProtected = false;
        for (int i = 0; i < vessels.Count; i++)
        {
            Sim.Vessel vessel = vessels[i];
            if (!sameSeenSet)
                Inherit(vessel);
            // Enemy vessels get no protection.
            if (ProtectsPlayers(vessel) && InsideZone(world, vessel)
                && !_optedOut.Contains(vessel.Id))
            {
                _protected.Add(vessel.Id);
                anyProtected = true;
            }
            else if (!soleWorld && _protected.Count > 0)
                _protected.Remove(vessel.Id);
        }
        mark.Valid = true;
        mark.Membership = world.MembershipVersion;
        mark.Epoch = _seenEpoch;

        _nextPairs.Clear();
        // If nothing here is protected, no pair can be suppressed and every nearby
        // lookup below is guaranteed to find nothing, so the O(vessels^2) proximity
        // pass is skipped.
        if (anyProtected)
            for (int i = 0; i < vessels.Count; i++)
            {
                Sim.Vessel recent = vessels[i];
                if (!_protected.Contains(recent.Id))
                    continue;
                double recentBound =
                    VesselCollisionGeometry.BoundingRadius(recent);
                for (int j = 0; j < vessels.Count; j++)
                {
                    if (i == j)
                        continue;
                    Sim.Vessel other = vessels[j];
                    if (!ProtectsPlayers(other) ||
                        other.PrimaryBody.Id != recent.PrimaryBody.Id ||
                        SameOwner(recent, other))
                        continue;
                    double thresh = recentBound +
                        VesselCollisionGeometry.BoundingRadius(other);
                    Vec2D delta = recent.State.Position -
                        other.State.Position;
                    double gap = delta.Length;
                    // With radii of 20 and 30, the pair is latched for pass-through within 300
                    // metres. Its contact timer is renewed only within 55 metres.
                    if (gap > thresh + PassThroughSlackMetres)
                        continue;
                    Latch(world,
                        Sim.OrbitalContactResolver.CachedPairKey(recent.Id, other.Id),
                        gap <= thresh + ReachSlackMetres);
                }
            }

        // Every announced arrival is renewed on each refresh, whether or not its pair
        // was close enough for the pass above.
        for (int i = 0; i < _arrivals.Count; i++)
        {
            Arrival arrival = _arrivals[i];
            // A domain renews only arrivals whose two vessels are both present here.
            if (soleWorld
                || (world.ById(arrival.A) != null &&
                    world.ById(arrival.B) != null))
                Latch(world, Sim.OrbitalContactResolver.CachedPairKey(
                    arrival.A, arrival.B), true);
        }

        // Pairs not latched on this refresh are released.
        _scratch.Clear();
        // Keys are collected first, so the pair set is not changed while it is enumerated.
        foreach (string key in world.VesselPassThroughPairs)
            if (!_nextPairs.Contains(key)) _scratch.Add(key);
        for (int i = 0; i < _scratch.Count; i++)
            Unlatch(world, _scratch[i]);
    }

    private void Latch(Sim.WorldState world, string key, bool holdContact)
    {
        // Only pairs that hold contact push the suppression to LatchSeconds past the current sim
        // time. Others keep pass-through without an extended timer.
        if (holdContact)
            world.VesselCollisionSuppressionUntil[key] =
                world.SimTime + LatchSeconds;
        // Each key is added to the world at most once per refresh.
        if (_nextPairs.Add(key))
            world.VesselPassThroughPairs.Add(key);
    }

    private static void Unlatch(Sim.WorldState world, string key)
    {
        world.VesselCollisionSuppressionUntil.Remove(key);
        world.VesselPassThroughPairs.Remove(key);
    }

    /// <summary>Whether a store key names the vessel on either side of the pair.</summary>
    private static bool Names(string key, string vesselId)
    {
        // Checking for the separator next to the id stops a prefix from matching. For example,
        // "v2" does not match "v1|v22", because neither key[2] nor key[3] pairs a '|' with an
        // exact "v2" side.
        return key.Length > vesselId.Length &&
               ((key[vesselId.Length] == '|' && key.StartsWith(vesselId, StringComparison.Ordinal)) ||
                (key[key.Length - vesselId.Length - 1] == '|' && key.EndsWith(vesselId, StringComparison.Ordinal)));
    }

    private static bool ProtectsPlayers(Sim.Vessel v) =>
        v.Kind != Sim.VesselKind.Enemy &&
        Sim.VesselKindPolicy.ParticipatesInVesselContact(v);

    private static bool SameOwner(Sim.Vessel a, Sim.Vessel b) =>
        string.Equals(a.LeaseOwnerId ?? "host", b.LeaseOwnerId ?? "host",
            StringComparison.Ordinal);

    /// <summary>
    /// Ordinal order makes the tuple the same whichever order the ids are given in.
    /// </summary>
    private static (string, string) Key(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

    /// <summary>True while the vessel's protection holds.</summary>
    public bool IsProtected(string vesselId) => _protected.Contains(vesselId);

    /// <summary>True if the vessel was consciously surrendered and has not touched again.</summary>
    public bool IsOptedOut(string vesselId) => _optedOut.Contains(vesselId);

    /// <summary>
    /// Whether this pair shares protection: either vessel is protected, or the two
    /// have an arrival between them.
    /// </summary>
    public bool Shares(string vesselA, string vesselB) =>
        _protected.Contains(vesselA) || _protected.Contains(vesselB) ||
        ArrivalHolds(vesselA, vesselB);

    /// <summary>Whether any protection mentions this vessel.</summary>
    public bool Involves(string vesselId)
    {
        if (_protected.Contains(vesselId)) return true;
        for (int i = 0; i < _arrivals.Count; i++)
            if (_arrivals[i].A == vesselId || _arrivals[i].B == vesselId)
                return true;
        return false;
    }

    /// <summary>
    /// Surrenders protection: the vessel is opted out, its arrivals are dropped and every
    /// latched pair naming it is released. Returns how many pairs were released.
    /// </summary>
    public int Release(Sim.WorldState world, string vesselId)
    {
        // The opt-out is recorded first, so the next refresh cannot restore the protection.
        _optedOut.Add(vesselId);
        _protected.Remove(vesselId);
        for (int i = _arrivals.Count - 1; i >= 0; i--)
            if (_arrivals[i].A == vesselId || _arrivals[i].B == vesselId)
                _arrivals.RemoveAt(i);
        _scratch.Clear();
        foreach (string key in world.VesselPassThroughPairs)
            if (Names(key, vesselId)) _scratch.Add(key);
        for (int i = 0; i < _scratch.Count; i++)
            Unlatch(world, _scratch[i]);
        // The count of released pairs is read after the loop, while _scratch still holds them.
        return _scratch.Count;
    }

    /// <summary>
    /// Drops the opt-out once a vessel is gone, so that a future vessel reusing the id
    /// does not start opted out.
    /// </summary>
    public void Forget(string vesselId)
    {
        _optedOut.Remove(vesselId);
        _protected.Remove(vesselId);
        // Dropping a seen id invalidates the seen marks, so inheritance is re-run on the next
        // refresh.
        if (_seen.Remove(vesselId))
            _seenEpoch++;
    }
}
