/*
 * Reads and writes the restart checkpoint. It is a framed envelope of magic, version, content
 * fingerprint, SHA-256 digest and payload. The payload holds root scheduler fields,
 * launch-protection JSON, the focus terrain with optional celestial history, then per-domain
 * sections, player membership, dormant archives, journeys, parked recoveries and rider mappings,
 * each read only when the stored version reaches the version that introduced it. Decode checks the
 * envelope and the fingerprint before DecodePayload rebuilds domains against the admitted
 * simulator. DecodePayload and Prepare both run Validate. Encoding is split: Prepare validates,
 * picks a version and pre-encodes fixed parts; Finish, allowed once per Prepared, captures each
 * domain's live state and wraps the payload in the envelope.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net.Authority;

/// <summary>Versioned materialized restart and residency boundary.</summary>
internal static class SessionRestartCheckpointCodec
{
    /// <summary>
    /// Stored in the exception's Data so IsContentChanged can tell a content mismatch apart from
    /// damaged bytes of the same exception type.
    /// </summary>
    private const string ContentChangedKey = "GarleZa.RestartContentChanged";

    private static InvalidDataException ContentChanged()
    {
        return new InvalidDataException(
            "Restart checkpoint requires the same simulation content.")
        {
            Data = { [ContentChangedKey] = true }
        };
    }

    /// <summary>
    /// Both the type and the key are required; an InvalidDataException thrown for damage carries no
    /// key and yields false.
    /// </summary>
    internal static bool IsContentChanged(Exception error)
        => error is InvalidDataException && error.Data.Contains(ContentChangedKey);

    // Section counts: v1 root-only; v2 adds immutable remote-player membership; v3 adds the
    // resident system environment plus its immutable canonical history; v4 adds dormant
    // system archives; v5 adds durable autonomous journeys; v6 adds deterministic remote
    // capital recoveries. v8 adds durable player→ship authority keys. An old boundary
    // deliberately admits no foreign riders: that mapping cannot be derived safely after
    // the ship crossed.
    private const int Magic = 0x52534652;
    /// <summary>
    /// Readers accept any stored version from FirstVersion through Version; sections introduced by
    /// later versions are simply absent from older payloads.
    /// </summary>
    private const int Version = 9;
    private const int FirstVersion = 1;
    /// <summary>
    /// Caps the whole envelope as well as each large blob inside it.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;
    internal const int MaximumDomains = 32;
    /// <summary>
    /// Upper bound on the v8 rider mapping count read in DecodePayload.
    /// </summary>
    internal const int MaximumRiders = 4096;

    internal static SessionRestartCheckpoint Decode(
        ReadOnlySpan<byte> bytes, Simulator admitted)
    {
        // The envelope hash is verified first, then the fingerprint, and only then is the payload
        // parsed, so damaged or foreign-content bytes never build domains.
        var payload = ReadEnvelope(bytes, out var fingerprint, out var version);
        var content = new EncounterContentContext(admitted);
        if (!content.MatchesStored(fingerprint))
            throw ContentChanged();
        // The stored version is passed on so sections newer than that version are not read.
        return DecodePayload(payload, admitted, content, version);
    }

    /// <summary>
    /// Verify the stored framing and hash of restart bytes whose committed index identifies
    /// different simulation content. This never constructs domains or admits an ECS create.
    /// </summary>
    internal static void ValidateIntegrity(ReadOnlySpan<byte> bytes)
        => ReadEnvelope(bytes, out _, out _);

    /// <summary>
    /// Read only the durable journeys of a restart boundary whose simulation content may have
    /// changed. Domain sections are skipped without being decoded; parked recoveries come
    /// back suspended.
    /// </summary>
    internal static IReadOnlyList<RestartJourneyCheckpoint> DecodeJourneysAcrossContent(
        ReadOnlySpan<byte> bytes)
    {
        // Skips every field before the journeys in exactly the order DecodePayload reads them;
        // reading any field with a different width would misalign all later sections.
        var payload = ReadEnvelope(bytes, out _, out var version);
        // Journeys were introduced at version 5, so older boundaries cannot answer this request.
        if (version < 5)
            throw new InvalidDataException("The restart checkpoint holds no journeys.");
        var reader = new CheckpointBinary.Reader(payload, 524288);
        // Kept only to confirm below that the root appears among the stored domain ids.
        var root = unchecked((ulong)reader.Long());
        reader.Long();
        reader.Double();
        // The spawn session is still parsed and must be a non-empty GUID, even though the value is
        // discarded.
        if (!Guid.TryParseExact(reader.RequiredString(), "N", out var spawnSession)
            || spawnSession == Guid.Empty)
            throw new InvalidDataException("Invalid restart spawn session.");
        reader.Long();
        reader.Int();
        reader.Long();
        // Launch protection must be present, but it is not parsed because the content may have
        // changed.
        if (reader.String(4194304) == null)
            throw new InvalidDataException("Missing restart launch protection.");
        reader.Blob(MaximumBytes);
        // Optional celestial history blob follows the focus terrain only when its presence flag is
        // set.
        if (reader.Bool())
            reader.Blob(4194304);
        var count = reader.Count();
        if (count is < 1 or > MaximumDomains)
            throw new InvalidDataException("Invalid restart domain count.");
        var ids = new List<ulong>(count);
        for (var i = 0; i < count; i++)
        {
            ids.Add(unchecked((ulong)reader.Long()));
            reader.Long();
            // The clock is skipped through its own reader because its encoded width is not fixed
            // here.
            EncounterDomainClock.ReadCheckpoint(ref reader);
            reader.Long();
            if (reader.Bool()) reader.Int();
            if (reader.Bool()) { reader.Double(); reader.Int(); }
            reader.Double();
            reader.Double();
            // Version 3 and later may carry a per-domain system environment: system id,
            // fingerprint, terrain sequence, terrain blob and optional body history.
            if (version >= 3 && reader.Bool())
            {
                reader.RequiredString();
                reader.RequiredString();
                reader.Long();
                reader.Blob(MaximumBytes);
                if (reader.Bool())
                    reader.Blob(4194304);
            }
            // Simulator state blob followed by the restart effects blob.
            reader.Blob(MaximumBytes);
            reader.Blob(4194304);
        }
        if (!ids.Contains(root))
            throw new InvalidDataException("Missing restart root domain.");
        if (version >= 2)
        {
            // Version 2 player-membership pairs are read and dropped.
            var players = reader.LargeCount(8);
            for (var i = 0; i < players; i++)
            {
                reader.RequiredString();
                reader.RequiredString();
            }
        }
        // The version 4 archive blob is skipped without decoding.
        if (version >= 4)
            reader.Blob(MaximumBytes);
        var journeys = new List<RestartJourneyCheckpoint>(
            SessionRestartJourneysCodec.Decode(reader.Blob(MaximumBytes)));
        if (version >= 6)
            foreach (var parked in SessionRestartJourneysCodec.Decode(reader.Blob(MaximumBytes)))
                journeys.Add(parked with { Suspended = true });
        return journeys;
    }

    /// <summary>Describe the first blueprint or inventory part the catalog cannot resolve.</summary>
    internal static string? UnresolvedPart(IReadOnlyList<Vessel> vessels)
    {
        // For example, catalog id "tank" with variant "long" on craft 7 gives "part 'tank' (long)
        // on craft 7"; a null or empty variant drops the parentheses.
        static string Describe(Vessel vessel, GridPart part)
            => "part '" + part.CatalogId + "'"
                + (string.IsNullOrEmpty(part.VariantId) ? "" : " (" + part.VariantId + ")")
                + " on craft " + vessel.Id;

        // For each vessel, blueprint parts are checked before inventory parts and the first
        // unresolved one is returned; null means every part resolved, which includes an empty
        // vessel list.
        foreach (var vessel in vessels)
        {
            foreach (var part in vessel.Blueprint.Parts)
                if (PartCatalog.Resolve(part) is null)
                    return Describe(vessel, part);
            foreach (var (_, items) in vessel.State.InventoryByPart)
                for (var i = 0; i < items.Count; i++)
                    if (PartCatalog.Resolve(items[i].Part) is null)
                        return Describe(vessel, items[i].Part);
        }
        return null;
    }

    private static ReadOnlySpan<byte> ReadEnvelope(
        ReadOnlySpan<byte> bytes, out string fingerprint, out int version)
    {
        // The size is checked before any parsing, so oversized input fails through the budget
        // error and not through a format error.
        if (bytes.Length > MaximumBytes)
            throw CheckpointBudget.Exceeded("restart", bytes.Length, MaximumBytes, true);
        var reader = new CheckpointBinary.Reader(bytes, 524288);
        // Magic is read first; the version is read and range-checked only if the magic matches,
        // and either failure throws before the fingerprint is read.
        if (reader.Int() != Magic || (version = reader.Int()) is < FirstVersion or > Version)
            throw new InvalidDataException("Unsupported restart checkpoint.");
        fingerprint = reader.RequiredString();
        // The digest is read with a 32-byte cap and below must be exactly 32 bytes, the SHA-256
        // output length.
        var digest = reader.Blob(MaximumDomains);
        var payload = reader.Blob(MaximumBytes);
        // Finished rejects trailing bytes after the payload. The stored digest is compared in
        // fixed time with a fresh hash of the payload.
        if (!reader.Finished || digest.Length != MaximumDomains
            || !CryptographicOperations.FixedTimeEquals(digest, SHA256.HashData(payload)))
            throw new InvalidDataException("Damaged restart checkpoint.");
        return payload;
    }

    private static SessionRestartCheckpoint DecodePayload(
        ReadOnlySpan<byte> payload, Simulator admitted,
        EncounterContentContext content, int version)
    {
        // Fields are read in the same order Prepare writes them into its head part.
        var payloadReader = new CheckpointBinary.Reader(payload, 524288);
        var root = unchecked((ulong)payloadReader.Long());
        // NextDomain; when nonzero, Validate requires every domain id to be below it.
        var next = unchecked((ulong)payloadReader.Long());
        var networkTime = payloadReader.Double();
        // An empty GUID parses here, but Validate rejects it afterward.
        if (!Guid.TryParseExact(payloadReader.RequiredString(), "N", out var spawnSession))
            throw new InvalidDataException("Invalid restart spawn session.");
        var nextScope = unchecked((ulong)payloadReader.Long());
        var scheduleIndex = payloadReader.Int();
        var terrain = unchecked((ulong)payloadReader.Long());
        var protection = payloadReader.String(4194304)
            ?? throw new InvalidDataException("Missing restart launch protection.");
        // Parses the protection JSON and adds the element count it reports to the reader's tally,
        // as each decoded nested section does below.
        payloadReader.IncludeElements(ValidateProtection(protection));
        // The focus terrain is decoded against the admitted simulator's solar system.
        if (!TerrainCheckpointCodec.TryDecode(
            payloadReader.Blob(MaximumBytes), admitted.State.SolarSystem,
            out var solarTerrain))
            throw new InvalidDataException("Invalid restart terrain.");
        CanonicalBodyHistory? bodies = null;
        // The optional celestial history is bound to the just-decoded focus terrain.
        if (payloadReader.Bool())
        {
            if (!CanonicalBodyHistoryCheckpointCodec.TryDecode(
                payloadReader.Blob(4194304), solarTerrain,
                out bodies, out var bodyElements))
                throw new InvalidDataException("Invalid restart celestial history.");
            payloadReader.IncludeElements(bodyElements);
        }
        // These bindings are shared by every domain that has no system environment of its own.
        var canon = bodies == null ? null : new CanonicalCheckpointBindings(bodies);
        var count = payloadReader.Count();
        // Between 1 and MaximumDomains domains; zero or 33 fail here.
        if (count is < 1 or > MaximumDomains)
            throw new InvalidDataException("Invalid restart domain count.");
        var domains = new RestartDomainCheckpoint[count];
        for (var i = 0; i < count; i++)
        {
            var id = unchecked((ulong)payloadReader.Long());
            var epoch = unchecked((ulong)payloadReader.Long());
            var clock = EncounterDomainClock.ReadCheckpoint(ref payloadReader);
            var catchUpTarget = unchecked((ulong)payloadReader.Long());
            int? warpBeforeCatchUp = payloadReader.Bool() ? payloadReader.Int() : null;
            (double, int)? deferredWarp = payloadReader.Bool()
                ? (payloadReader.Double(), payloadReader.Int()) : null;
            var scheduledRate = payloadReader.Double();
            var schedulerRate = payloadReader.Double();
            RestartSystemEnvironment? systemEnvironment = null;
            // Each domain defaults to the focus environment. A version 3 environment section
            // replaces the simulator, terrain, celestial system and canon for this domain only.
            var domainAdmitted = admitted;
            var domainCelestialSystem = solarTerrain;
            var domainTerrain = terrain;
            var domainCanon = canon;
            if (version >= 3 && payloadReader.Bool())
            {
                var systemId = payloadReader.RequiredString();
                // PrepareEnvironment returns the admitted simulator for the focus system and
                // builds another for a different system. The stored fingerprint must match that
                // system's content.
                domainAdmitted = PrepareEnvironment(admitted, systemId);
                if (!new EncounterContentContext(domainAdmitted, false).MatchesStored(
                    payloadReader.RequiredString()))
                    throw new InvalidDataException(
                        "Restart system requires the same simulation content.");
                domainTerrain = unchecked((ulong)payloadReader.Long());
                if (!TerrainCheckpointCodec.TryDecode(
                    payloadReader.Blob(MaximumBytes),
                    domainAdmitted.State.SolarSystem, out domainCelestialSystem))
                    throw new InvalidDataException("Invalid restart system terrain.");
                CanonicalBodyHistory? localBodies = null;
                if (payloadReader.Bool())
                {
                    if (!CanonicalBodyHistoryCheckpointCodec.TryDecode(
                        payloadReader.Blob(4194304),
                        domainCelestialSystem, out localBodies, out var elements))
                        throw new InvalidDataException("Invalid restart system celestial history.");
                    payloadReader.IncludeElements(elements);
                }
                systemEnvironment = new RestartSystemEnvironment(
                    systemId, domainTerrain, domainCelestialSystem, localBodies);
                // Local bodies replace the focus canon for this domain; an environment without
                // local history leaves the domain with no canon.
                domainCanon = localBodies == null ? null
                    : new CanonicalCheckpointBindings(localBodies);
            }
            var simulatorBytes = payloadReader.Blob(MaximumBytes);
            var effectBytes = payloadReader.Blob(4194304);
            // An empty effects blob is rejected. The decoded state's terrain sequence must equal
            // the domain terrain sequence, which is the environment's when present and otherwise
            // the root's.
            if (effectBytes.IsEmpty
                || !EncounterStateCheckpointCodec.TryDecode(simulatorBytes,
                    domainAdmitted.State, out var state, out var stateElements,
                    admitted.MissionCatalog, domainCanon, domainCelestialSystem, effectBytes)
                || state.TerrainSequence != domainTerrain)
                throw new InvalidDataException("Invalid restart domain state.");
            // The overlay validates against the focus environment before committing the
            // focus halves of any canonical buffers it restored.
            if (systemEnvironment != null) domainCanon?.ValidateOrder();
            payloadReader.IncludeElements(stateElements);
            // A stored catch-up target of zero means the domain has none.
            domains[i] = new(id, epoch, state.Encounter, clock,
                catchUpTarget == 0ul ? null : catchUpTarget, warpBeforeCatchUp,
                deferredWarp, scheduledRate, schedulerRate, systemEnvironment);
        }
        // Player keys compare ordinally; a repeated key fails the whole decode.
        var playerShips = new Dictionary<string, string>(StringComparer.Ordinal);
        if (version >= 2)
        {
            var players = payloadReader.LargeCount(8);
            for (var i = 0; i < players; i++)
            {
                var key = payloadReader.RequiredString();
                if (!playerShips.TryAdd(key, payloadReader.RequiredString()))
                    throw new InvalidDataException("Duplicate restart player.");
            }
        }

        IReadOnlyDictionary<string, DormantStellarSystem>? archives = null;
        if (version >= 4)
        {
            var archiveSavegame = payloadReader.Blob(MaximumBytes);
            // Archives decode against the root domain's state, so the root id must already be
            // among the decoded domains.
            var rootState = Array.Find(domains, domain => domain.Id == root)?.Encounter.State
                ?? throw new InvalidDataException("Missing restart root domain.");
            archives = SessionRestartArchivesCodec.Decode(archiveSavegame, rootState);
        }
        IReadOnlyList<RestartJourneyCheckpoint>? journeys = null;
        if (version >= 5)
        {
            journeys = SessionRestartJourneysCodec.Decode(payloadReader.Blob(MaximumBytes));
        }
        IReadOnlyList<RestartJourneyCheckpoint>? parkedFormations = null;
        if (version >= 6)
        {
            parkedFormations = SessionRestartJourneysCodec.Decode(payloadReader.Blob(MaximumBytes));
        }
        IReadOnlyDictionary<string, string>? riders = null;
        if (version >= 8)
        {
            // Rider mappings are capped at MaximumRiders and must have distinct ordinal keys;
            // before version 8 riders stay null.
            var riderCount = payloadReader.Count();
            if (riderCount > MaximumRiders) throw new InvalidDataException("Too many restart riders.");
            var mappings = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; i < riderCount; i++)
            {
                var key = payloadReader.RequiredString();
                if (!mappings.TryAdd(key, payloadReader.RequiredString()))
                    throw new InvalidDataException("Duplicate restart rider.");
            }
            riders = mappings;
        }
        // Trailing payload bytes are rejected, and the content context must still match the
        // admitted simulator after every section is decoded.
        if (!payloadReader.Finished || !content.IsCurrent(admitted))
            throw new InvalidDataException("Invalid restart boundary.");
        // Focus canon order is checked only once every domain has bound to it.
        canon?.ValidateOrder();
        var result = new SessionRestartCheckpoint(
            root, next, networkTime, spawnSession, nextScope, scheduleIndex, terrain,
            solarTerrain, bodies, protection, domains, playerShips, archives, journeys,
            parkedFormations, riders);
        // Cross-domain rules are checked on the assembled result before it is returned.
        Validate(result);
        return result;
    }

    /// <summary>
    /// Checks whole-checkpoint invariants that no single section can check alone; used both after
    /// decoding and before encoding.
    /// </summary>
    private static void Validate(SessionRestartCheckpoint checkpoint)
    {
        // Journeys plus parked recoveries may total at most 64; a missing list counts as zero.
        if ((checkpoint.Journeys?.Count ?? 0) + (checkpoint.ParkedFormations?.Count ?? 0)
            > 64)
            throw new InvalidDataException("Too many combined journey and parked recoveries.");
        // The schedule index must name an existing domain; with three domains it must be 0, 1 or
        // 2.
        if (checkpoint.SpawnSession == Guid.Empty || !double.IsFinite(checkpoint.NetworkTime) || checkpoint.NetworkTime < 0
            || checkpoint.Domains.Count is < 1 or > MaximumDomains
            || checkpoint.NextScheduleIndex < 0
            || checkpoint.NextScheduleIndex >= checkpoint.Domains.Count)
            throw new InvalidDataException("Invalid restart scheduler.");
        var ids = new HashSet<ulong>();
        var spawnScopes = new HashSet<ulong>();
        var owned = new Dictionary<string, ulong>(StringComparer.Ordinal);
        var controllerIds = new HashSet<string>(StringComparer.Ordinal);
        var localControllers = 0;
        // The root simulator defines the focus system, home system, gravity model and scale that
        // every domain must agree with.
        var admitted = SessionHost.RootSimulator(checkpoint);
        // Several loaded domains in one system must share their producer; dormant star
        // systems never join that cursor set even though their immutable states remain bound
        // for reactivation.
        var canonProducers = new Dictionary<CanonicalBodyHistory, int>();
        foreach (var domain in checkpoint.Domains)
        {
            var state = domain.Encounter.State;
            var environment = domain.Environment;
            // A domain with an environment uses only its local history, which may be null. A
            // domain without one uses the root history.
            var canonicals = environment?.Bodies
                ?? (environment == null ? checkpoint.Bodies : null);
            // The root terrain may be older than a farther system loaded later in its journey.
            var terrain = (environment?.Terrain
                ?? checkpoint.Terrain).CaptureTerrainState();
            // A domain must be in its environment's system, or in the focus system when it has
            // none. The home system, gravity model, scale and terrain generation must match the
            // root. The root domain must not carry an environment.
            if (state.Galaxy.CurrentSystemId != (environment?.SystemId
                    ?? admitted.State.Galaxy.CurrentSystemId)
                || state.Galaxy.HomeSystemId != admitted.State.Galaxy.HomeSystemId
                || (domain.Id == checkpoint.RootDomain && environment != null)
                || state.GravityModel != admitted.State.GravityModel
                || !state.SolarSystem.Scale.Equals(admitted.State.SolarSystem.Scale)
                || state.SolarSystem.TerrainGeneration != admitted.State.SolarSystem.TerrainGeneration)
                throw new InvalidDataException("Invalid restart system environment.");
            // Pilot ids are unique across all domains, with at most 33 in total and at most 17
            // that are not autonomous, counted over every domain together.
            foreach (var pilot in domain.Encounter.Pilots)
                if (!controllerIds.Add(pilot.Id) || controllerIds.Count > 33
                    || (!pilot.IsAutonomous && ++localControllers > 17))
                    throw new InvalidDataException("Invalid restart controller membership or capacity.");
            // Ids and epochs are nonzero and ids unique. When NextDomain is nonzero, ids stay
            // below it. Each clock's completed tick equals its encounter tick, and all clocks
            // share the checkpoint network time.
            if (domain.Id == 0ul || domain.Epoch == 0ul || !ids.Add(domain.Id)
                || (checkpoint.NextDomain != 0ul && domain.Id >= checkpoint.NextDomain)
                || domain.Clock.CompletedTick != domain.Encounter.Tick
                || domain.Clock.NetworkTime != checkpoint.NetworkTime)
                throw new InvalidDataException("Invalid restart domain clock or identity.");
            EncounterDomainClock.ValidateRate(domain.ScheduledRate);
            EncounterDomainClock.ValidateRate(domain.SchedulerRate);
            // Warp indices range from -4 up to one below the number of time-warp levels, and a
            // deferred warp value must be finite.
            if (domain.WarpBeforeCatchUp is { } knownWarp
                    && (knownWarp < -4 || knownWarp >= domain.Encounter.TimeWarp.Levels.Count)
                || domain.DeferredWarp is var (requestedWarp, requestedIndex)
                    && (!double.IsFinite(requestedWarp) || requestedIndex < -4
                        || requestedIndex >= domain.Encounter.TimeWarp.Levels.Count))
                throw new InvalidDataException("Invalid restart warp transition.");
            terrain.ValidateTarget(state.SolarSystem);
            // Every domain needs spawn ids from the checkpoint session with a distinct scope,
            // below NextSpawnScope when that is nonzero.
            if (state.SpawnIds is not { } spawnIds || spawnIds.Session != checkpoint.SpawnSession
                || !spawnScopes.Add(spawnIds.Scope)
                || (checkpoint.NextSpawnScope != 0ul && spawnIds.Scope >= checkpoint.NextSpawnScope))
                throw new InvalidDataException("Invalid restart spawn namespace.");
            // N-body domains must use the same history catalog as their producer. Each registers a
            // cursor and is counted per producer for the cursor check after the loop.
            if (state.GravityModel == GravityModel.NBody)
            {
                if (canonicals == null || state.CanonicalBodies?.Catalog != canonicals.Catalog)
                    throw new InvalidDataException("Restart domain does not share its canonical producer.");
                canonicals.CursorFor(domain.Id);
                canonProducers[canonicals] = canonProducers.GetValueOrDefault(canonicals) + 1;
                state.ValidateBodyWindow(state.CanonicalBodies, state.EvalTime, state.EvalTime);
            }
            else if (canonicals != null || state.CanonicalBodies != null)
                throw new InvalidDataException("Restart gravity model differs between domains.");
            // Each non-remote vessel belongs to exactly one domain; this map is reused below for
            // archives and ropes.
            foreach (var vessel in state.Vessels)
                if (!vessel.Remote && !owned.TryAdd(vessel.Id, domain.Id))
                    throw new InvalidDataException("Multiple restart domains own a vessel.");
        }
        if (!ids.Contains(checkpoint.RootDomain))
            throw new InvalidDataException("Missing restart root domain.");
        if (checkpoint.Archives != null)
            foreach (var (key, systemArchive) in checkpoint.Archives)
            {
                // Each archive's key must equal its system id, and that system must not also be
                // loaded as a domain.
                if (key != systemArchive.SystemId)
                    throw new InvalidDataException("Invalid dormant-system identity.");
                foreach (var domain in checkpoint.Domains)
                    if (domain.Encounter.State.Galaxy.CurrentSystemId == key)
                        throw new InvalidDataException(
                            "A restart system is both loaded and dormant.");
                var archiveIds = new HashSet<string>(StringComparer.Ordinal);
                // Archived vessels must orbit a body the archived system owns, be unique in the
                // archive, and not be owned elsewhere. Zero marks archive ownership because domain
                // ids are never zero.
                foreach (var vessel in systemArchive.Vessels)
                    if (!systemArchive.System.Owns(vessel.PrimaryBody)
                        || !archiveIds.Add(vessel.Id) || !owned.TryAdd(vessel.Id, 0ul))
                        throw new InvalidDataException("Invalid dormant vessel membership.");
                // Ropes in an archive must join two vessels of that same archive.
                foreach (var pair in systemArchive.RopePairs)
                    if (!archiveIds.Contains(pair.VesselIdA) || !archiveIds.Contains(pair.VesselIdB))
                        throw new InvalidDataException("Dormant restart rope crosses systems.");
            }
        foreach (var (bodies, count) in canonProducers)
            if (bodies.CaptureCheckpoint().Cursors.Count != count)
                throw new InvalidDataException("Restart celestial cursors differ from domain membership.");
        foreach (var domain in checkpoint.Domains)
        {
            if (domain.CatchUpTarget is { } target)
            {
                // A target must be another existing domain.
                if (target == domain.Id || !ids.Contains(target))
                    throw new InvalidDataException("Invalid restart catch-up target.");
                // Acyclicity is over the whole scheduler graph, not only nodes reachable from
                // a source. Walk from each participant; any repeated domain can never become idle.
                var seen = new HashSet<ulong> { domain.Id };
                ulong? cursor = target;
                // Follows targets from this domain until one has none. For A→B and B→A, starting
                // at A adds B, then reaches A again and throws.
                while (cursor is { } current)
                {
                    if (!seen.Add(current))
                        throw new InvalidDataException("Cyclic restart catch-up targets.");
                    cursor = null;
                    foreach (var node in checkpoint.Domains)
                        if (node.Id == current) { cursor = node.CatchUpTarget; break; }
                }
            }
            foreach (var rope in domain.Encounter.State.RopePairs)
            {
                // Unowned, remote and archived vessels map to zero or another id, so they count as
                // not local here.
                var aLocal = owned.GetValueOrDefault(rope.VesselIdA) == domain.Id;
                var bLocal = owned.GetValueOrDefault(rope.VesselIdB) == domain.Id;
                // A rope must have both ends owned by this domain or neither end owned by it.
                if (aLocal != bLocal) throw new InvalidDataException("Restart rope crosses authority domains.");
            }
        }
    }

    /// <summary>
    /// One stellar-system universe differs only by immutable environment; the independent
    /// domain clocks, creation gates, transactions, and ledger remain in
    /// <see cref="DomainRuntime"/>. Navigation keeps MissionCatalog and CRS identity stable.
    /// </summary>
    private static Simulator PrepareEnvironment(Simulator admitted, string systemId)
    {
        // The focus system reuses the admitted simulator unchanged. Any other id must name a
        // navigable system in the default galactic catalog.
        if (systemId == admitted.State.Galaxy.CurrentSystemId) return admitted;
        var definition = GalacticCatalog.Default.TryById(systemId);
        if (definition is not { IsNavigable: true }) throw new InvalidDataException(
            "Unknown restart stellar system.");
        var world = admitted.State.PrepareStellarSystemWorld(definition, null, null);
        // The new simulator keeps the admitted mission catalog.
        return new Simulator(world, admitted.MissionCatalog);
    }

    // Malformed Node access is part of the strict trusted input boundary: it cannot replace the
    // current domains/index/lease while the whole restart file still fails closed.
    private static int ValidateProtection(string text)
    {
        // Parses the text and restores it into a fresh SpawnSafeZones, returning the element count
        // that restore reports. A non-object root and malformed JSON both surface as
        // InvalidDataException; other exceptions pass through unchanged.
        try
        {
            var root = JsonNode.Parse(text) as JsonObject
                ?? throw new InvalidDataException("Invalid restart protection.");
            return new SpawnSafeZones().RestoreRestart(root);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Invalid restart protection.", error);
        }
    }

    /// <summary>
    /// Holds encoded parts in payload order: head, each domain header followed by live state
    /// captured at Finish, tail, optional archives, then the after-archives part.
    /// </summary>
    internal sealed class Prepared
    {
        /// <summary>
        /// Set atomically by Finish so a prepared encoding yields bytes at most once.
        /// </summary>
        internal int Finished;

        internal required int Version { get; init; }
        internal required string Fingerprint { get; init; }
        internal required Part Head { get; init; }
        internal required (Part Objects, EncounterSimulator Domain)[] Domains { get; init; }
        internal required Part Tail { get; init; }
        // Archives and the journeys after them are emitted inside the inner payload from
        // v4 onward.
        internal Savegame? Archives { get; init; }
        /// <summary>
        /// Defaults to no bytes and no elements for versions without trailing sections.
        /// </summary>
        internal Part AfterArchives { get; init; } = new([], 0);
        /// <summary>
        /// Filled only by a successful Finish, one entry per domain in order.
        /// </summary>
        internal EncounterCheckpointSize[] DomainSizes { get; set; } = [];
    }

    /// <summary>
    /// Encoded bytes together with the element count they carry, so splicing them into another
    /// writer keeps that writer's element tally accurate.
    /// </summary>
    internal readonly record struct Part(byte[] Bytes, int Elements)
    {
        internal static Part Of(CheckpointBinary.Writer w)
        {
            // Read before Finish so the count reflects everything written into this writer.
            var elements = w.ElementCount;
            return new(w.Finish(), elements);
        }
 
        /// <summary>
        /// Adds the elements first, then appends the bytes so the decoder reads these fields inline
        /// within the payload.
        /// </summary>
        internal void WriteTo(CheckpointBinary.Writer w)
        {
            w.IncludeElements(Elements);
            w.Bytes(Bytes);
        }
    }

    /// <summary>
    /// Exact retained sizes of one already-encoded domain's separated payloads. The decoded
    /// values are the committed snapshots whose storage the encoded bytes reproduce.
    /// </summary>
    internal readonly record struct EncounterCheckpointSize(
        long Objects, long Runtime, long Encoded, long Elements)
    {
        /// <summary>
        /// Takes the lengths and counts from sections that were already captured.
        /// </summary>
        internal static EncounterCheckpointSize Of(EncounterCheckpointSections sections)
            => new(sections.Objects.Length, sections.Runtime.Length,
                sections.EncodedLength, sections.ElementCount);
    }

    /// <summary>
    /// Stream the completed-tick payload and each nested encounter under measured,
    /// section-scoped budgets. The restart header is a fixed prefix, so no second copy is built.
    /// </summary>
    internal static byte[] Encode(
        SessionRestartCheckpoint checkpoint, EncounterContentContext content)
        => Finish(Prepare(checkpoint, content));

    /// <summary>
    /// Validates first, so an inconsistent checkpoint is never encoded. The version starts at 2 and
    /// is raised to the newest section that has data. For example, an environment plus journeys but
    /// no archives gives 5, and an empty archive blob is still written because readers expect it
    /// from version 4 on.
    /// </summary>
    internal static Prepared Prepare(SessionRestartCheckpoint checkpoint, EncounterContentContext content)
    {
        Validate(checkpoint);
        var version = 2;
        foreach (var domain in checkpoint.Domains)
            if (domain.Environment != null) { version = 3; break; }
        if (checkpoint.Archives is { Count: > 0 }) version = 4;
        if (checkpoint.Journeys is { Count: > 0 }) version = 5;
        if (checkpoint.ParkedFormations is { Count: > 0 }) version = 6;
        if (checkpoint.Riders is { Count: > 0 }) version = 8;
        var w = new CheckpointBinary.Writer(MaximumBytes, "restart");
        // Protection is validated, and its element count added, before any field is written.
        w.IncludeElements(ValidateProtection(checkpoint.SafeZones));
        w.Long(unchecked((long)checkpoint.RootDomain));
        w.Long(unchecked((long)checkpoint.NextDomain));
        w.Double(checkpoint.NetworkTime);
        w.String(checkpoint.SpawnSession.ToString("N"));
        w.Long(unchecked((long)checkpoint.NextSpawnScope));
        w.Int(checkpoint.NextScheduleIndex);
        w.Long(unchecked((long)checkpoint.TerrainSequence));
        // Head fields follow exactly the order DecodePayload reads.
        w.String(checkpoint.SafeZones, 4194304);
        // Immutable shadow topology for every loaded system: the focus terrain plus one
        // independently decodable state per distant domain. The celestial bodies inside
        // the terrain section travel separately because body-only changes deliberately
        // leave the full snapshot sequence at the shared producer's value.
        var terrain = TerrainCheckpointCodec.Encode(checkpoint.Terrain);
        w.Blob(terrain);
        w.Bool(checkpoint.Bodies is not null);
        if (checkpoint.Bodies is { } bodies)
        {
            var bytes = CanonicalBodyHistoryCheckpointCodec.Encode(bodies,
                out var bodyElements);
            w.Blob(bytes);
            w.IncludeElements(bodyElements);
        }
        // The domain count closes the head; each domain section follows as its own part.
        w.Count(checkpoint.Domains.Count);
        var head = Part.Of(w);
        var admitted = SessionHost.RootSimulator(checkpoint);
        // Content must match the root simulator before any domain is encoded.
        if (!content.IsCurrent(admitted))
            throw new InvalidDataException("Restart root uses different simulation content.");
        var domainParts = new (Part Objects, EncounterSimulator Domain)[checkpoint.Domains.Count];
        for (var i = 0; i < domainParts.Length; i++)
        {
            var domain = checkpoint.Domains[i];
            var domainSimulator = domain.Encounter.CheckpointSimulator();
            // A domain's fingerprint must equal that of its own system. The focus system uses the
            // supplied content, and any other system is rebuilt with PrepareEnvironment to obtain
            // its fingerprint.
            var domainContent = content.IsCurrent(domainSimulator)
                ? content : new EncounterContentContext(domainSimulator, false);
            var stellarSystem = domain.Encounter.State.Galaxy.CurrentSystemId
                == admitted.State.Galaxy.CurrentSystemId
                    ? content.Fingerprint
                    : new EncounterContentContext(PrepareEnvironment(admitted,
                        domain.Encounter.State.Galaxy.CurrentSystemId), false).Fingerprint;
            if (domainContent.Fingerprint != stellarSystem)
                throw new InvalidDataException("Restart domain uses different simulation content.");
            w = new CheckpointBinary.Writer(MaximumBytes, "restart");
            w.Long(unchecked((long)domain.Id));
            w.Long(unchecked((long)domain.Epoch));
            domain.Clock.WriteCheckpoint(w);
            w.Long(unchecked((long)(domain.CatchUpTarget ?? 0ul)));
            w.Bool(domain.WarpBeforeCatchUp is not null);
            if (domain.WarpBeforeCatchUp is { } knownWarp) w.Int(knownWarp);
            w.Bool(domain.DeferredWarp is not null);
            if (domain.DeferredWarp is var (requestedWarp, requestedIndex))
            { w.Double(requestedWarp); w.Int(requestedIndex); }
            w.Double(domain.ScheduledRate);
            w.Double(domain.SchedulerRate);
            // The environment flag exists only from version 3 on, which matches the decoder's
            // version check.
            if (version >= 3) w.Bool(domain.Environment != null);
            if (domain.Environment is { } env)
            {
                w.String(env.SystemId);
                // Stored so the decoder can compare it with content rebuilt from this system id.
                w.String(domainContent.Fingerprint);
                w.Long(unchecked((long)env.TerrainSequence));
                w.Blob(TerrainCheckpointCodec.Encode(env.Terrain));
                w.Bool(env.Bodies is not null);
                if (env.Bodies is { } localBodies)
                {
                    var bytes = CanonicalBodyHistoryCheckpointCodec.Encode(localBodies,
                        out var bodyElements);
                    w.Blob(bytes);
                    w.IncludeElements(bodyElements);
                }
            }
            // Only the domain header is fixed here; the encounter is kept so Finish can capture
            // its state later.
            domainParts[i] = (Part.Of(w), domain.Encounter);
        }
        w = new CheckpointBinary.Writer(MaximumBytes, "restart");
        // LastFlown becomes the version 2 player-membership section and is written empty when
        // null.
        var players = checkpoint.LastFlown ?? new Dictionary<string, string>();
        w.LargeCount(players.Count, "last flown");
        foreach (var (key, shipId) in players)
        {
            w.String(key);
            w.String(shipId);
        }
        var tail = Part.Of(w);
        // The archive savegame is captured now against the root state and completed in Finish.
        Savegame? archives = version >= 4
            ? SessionRestartArchivesCodec.Capture(admitted.State,
                checkpoint.Archives ?? new Dictionary<string, DormantStellarSystem>())
            : null;
        w = new CheckpointBinary.Writer(MaximumBytes, "restart");
        // Journeys, parked recoveries and riders share one part, each written only at the version
        // that reads it.
        if (version >= 5) w.Blob(SessionRestartJourneysCodec.Encode(
            checkpoint.Journeys ?? Array.Empty<RestartJourneyCheckpoint>()));
        if (version >= 6) w.Blob(SessionRestartJourneysCodec.Encode(
            checkpoint.ParkedFormations ?? Array.Empty<RestartJourneyCheckpoint>()));
        if (version >= 8)
        {
            var mappings = checkpoint.Riders ?? new Dictionary<string, string>();
            w.Count(mappings.Count);
            foreach (var (player, ship) in mappings) { w.String(player); w.String(ship); }
        }
        return new()
        {
            Version = version,
            Fingerprint = content.Fingerprint,
            Head = head,
            Domains = domainParts,
            Tail = tail,
            Archives = archives,
            AfterArchives = Part.Of(w),
        };
    }

    internal static byte[] Finish(Prepared prepared)
    {
        // The exchange lets only the first caller proceed, even across threads; any later call
        // throws.
        if (Interlocked.Exchange(ref prepared.Finished, 1) != 0)
            throw new InvalidOperationException("A prepared restart encoding finishes once.");
        var w = new CheckpointBinary.Writer(MaximumBytes, "restart");
        prepared.Head.WriteTo(w);
        var sizes = new EncounterCheckpointSize[prepared.Domains.Length];
        for (var i = 0; i < prepared.Domains.Length; i++)
        {
            var (objects, domain) = prepared.Domains[i];
            objects.WriteTo(w);
            // Each domain's state and restart effects are captured at this point, and their sizes
            // are recorded.
            var sections = EncounterStateCheckpointCodec.CaptureSections(domain, includeRestartEffects: true);
            sizes[i] = EncounterCheckpointSize.Of(sections);
            // Simulator bytes then effects bytes, the pair DecodePayload decodes together.
            w.Blob(sections.Encode());
            w.Blob(sections.RestartEffects.Span);
            w.IncludeElements(sections.ElementCount);
        }
        prepared.Tail.WriteTo(w);
        if (prepared.Archives != null)
            w.Blob(SessionRestartArchivesCodec.Finish(prepared.Archives));
        prepared.AfterArchives.WriteTo(w);
        // The finished payload is hashed, and the envelope holds magic, version, fingerprint,
        // digest and payload, the exact sequence ReadEnvelope reads.
        var payload = w.Finish();
        var envelope = new CheckpointBinary.Writer(MaximumBytes, "restart envelope");
        envelope.Int(Magic);
        envelope.Int(prepared.Version);
        envelope.String(prepared.Fingerprint);
        envelope.Blob(SHA256.HashData(payload));
        envelope.Blob(payload);
        var result = envelope.Finish();
        // Sizes are published only after the envelope has been built without error.
        prepared.DomainSizes = sizes;
        return result;
    }
}
