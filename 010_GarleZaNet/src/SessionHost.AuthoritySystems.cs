/*
 * Brings further stellar systems under host simulation authority. It also keeps peers' views and
 * control slots in line with those systems. PrepareAuthoritySystem builds an isolated WorldState
 * for a navigable system, reusing a background-warmed catalog when one fits. AdmitAuthoritySystem
 * then runs that world through a prepared admission, which prepares ownership, validates
 * publication and commits. Requests that need a system before its content is warm are queued in
 * _awaitingSystems. ResumeAwaitingSystems retries them once SystemReadyToOpen reports every listed
 * system ready, and it drops finished warmups that nothing waits on. Peers whose client shows a
 * different system than the host has them in are moved by an environment transfer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Persistence;

namespace GarleZa.Net
{
   public sealed partial class SessionHost
   {
      /// <summary>
      /// Builds the world for a system but does not admit it; the result still has to go through
      /// AdmitAuthoritySystem or a prepared admission. It throws if the system is already under
      /// authority or is unknown or not navigable.
      /// </summary>
      internal WorldState PrepareAuthoritySystem(string systemId)
      {
         using var measured = HostProfile.Measure("Host.System.Prepare");
         if (_authoritySystems.ContainsKey(systemId)) throw new InvalidOperationException("The stellar system already has authority.");
         StarSystemDef star = GalacticCatalog.Default.TryById(systemId);
         if (star == null || !star.IsNavigable) throw new ArgumentException("The destination is not a navigable stellar system.", nameof(systemId));
         _authorityArchives.TryGetValue(systemId, out var archive);
         WorldState local = _session.World;
         // Reuse only content the background warmup produced for this very overlay; an archived system brings its own.
         IReadOnlyList<BodyDef> warmed = archive == null ? WarmedCatalog(systemId) : null;
         // The warmed catalog is rebuilt with the session's own scale and terrain generation,
         // which admission later requires to match. With no usable warm catalog, null is passed
         // and no prebuilt system is supplied.
         SolarSystem system = warmed == null ? null : SolarSystem.FromCatalog(warmed, local.SolarSystem.Scale, local.SolarSystem.TerrainGeneration);
         WorldState state = local.PrepareStellarSystemWorld(star, archive, system);
         // Each vessel in the prepared world takes its lease owner from the host's lease table.
         foreach (var vessel in state.Vessels) vessel.LeaseOwnerId = LeaseOwner(vessel.Id);
         return state;
      }

      /// <summary>
      /// Admission with no extra ownership entries, in the fixed order prepare ownership, validate
      /// publication, commit; the prepared admission is disposed on return or on any throw.
      /// </summary>
      internal ulong AdmitAuthoritySystem(WorldState world)
      {
         using var measured = HostProfile.Measure("Host.System.Admit");
         using PreparedAuthoritySystem prepared = PrepareAuthoritySystemAdmission(world);
         prepared.PrepareOwnership([]);
         prepared.ValidatePublication();
         prepared.Commit();
         return prepared.Domain.Id;
      }

      internal PreparedAuthoritySystem PrepareAuthoritySystemAdmission(WorldState world) => new(this, world);

      /// <summary>
      /// Rejects a world unless authority is running, the system is not yet under authority and the
      /// world holds at least one vessel. The world must also carry no crossing, dormant or
      /// interstellar frames and share the session's clock, gravity model, scale and terrain
      /// generation. Its content mods must match the session's one by one in the same order. Domain
      /// ids 0 and ulong.MaxValue both count as exhausted.
      /// </summary>
      void ValidateAuthoritySystemAdmission(WorldState world)
      {
         ArgumentNullException.ThrowIfNull(world);
         if (_authorityScheduler == null) throw new InvalidOperationException("Authority is unavailable.");
         var local = _session.World;
         string systemId = world.Galaxy.CurrentSystemId;
         if (_authoritySystems.ContainsKey(systemId)) throw new InvalidOperationException("The stellar system already has authority.");
         if (world.Vessels.Count == 0) throw new InvalidOperationException("An unoccupied destination must not be scheduled.");
         if (world.Galaxy.InterstellarVessels.Count > 0 || world.Galaxy.DormantFormations.Count > 0
            || world.Galaxy.DormantSystems.Count > 0 || world.Galaxy.HasInterstellarLocalFrame)
            throw new InvalidOperationException("Physical system admission cannot contain crossing or archived frames.");
         if (world.SimTime != local.SimTime || world.EpochSimTime != local.EpochSimTime
            || world.Galaxy.UniverseTimeOffset != local.Galaxy.UniverseTimeOffset
            || world.Galaxy.HomeSystemId != local.Galaxy.HomeSystemId
            || world.GravityModel != local.GravityModel
            || !world.SolarSystem.Scale.Equals(local.SolarSystem.Scale)
            || world.SolarSystem.TerrainGeneration != local.SolarSystem.TerrainGeneration)
            throw new InvalidOperationException("Destination admission requires the session's environment and clock.");
         if (world.ContentMods.Count != local.ContentMods.Count)
            throw new InvalidOperationException("Destination content differs from the session.");
         for (int i = 0; i < world.ContentMods.Count; i++) if (world.ContentMods[i] != local.ContentMods[i])
            throw new InvalidOperationException("Destination content differs from the session.");
         if (_nextAuthorityDomainId == 0 || _nextAuthorityDomainId == ulong.MaxValue)
            throw new InvalidOperationException("Authority identifiers are exhausted.");
         foreach (var vessel in world.Vessels)
         {
            // Every craft must be locally owned; remote copies cannot be admitted.
            if (vessel.Remote) throw new InvalidOperationException("Destination admission requires owned physical craft.");
            // The archive of the system being admitted is skipped, since its craft are the ones
            // being restored. A craft id found in any other system's archive is rejected.
            foreach (var (archivedId, archived) in _authorityArchives) if (archivedId != systemId)
               foreach (var dormant in archived.Vessels) if (dormant.Id == vessel.Id)
                  throw new InvalidOperationException("Destination craft is already owned by a dormant system.");
         }
         // The world must be a separate instance from every live domain's state, so no two domains
         // simulate the same object.
         foreach (var runtime in _authorityDomains)
            if (ReferenceEquals(runtime.Encounter.State, world))
               throw new InvalidOperationException("Destination preparation requires an isolated world.");
      }

      /// <summary>
      /// Marks the world shared, copies the host rules and cheats into it, and wraps it in an
      /// encounter simulator. It then builds the body and terrain timelines, the authority and the
      /// domain, all keyed by the given domain id at generation 1. The runtime is non-root. On any
      /// throw, the terrain timeline is disposed and the body cursor released before rethrowing.
      /// </summary>
      AuthorityDomainRuntime BuildAuthoritySystemRuntime(WorldState world, ulong id, double networkTime)
      {
         using var measured = HostProfile.Measure("Host.System.Runtime");
         world.SharedWorld = true;
         world.PrivateTimeline = false;
         world.SharedRules.CopyFrom(Rules);
         ApplyCheatsTo(world);
         var encounter = new EncounterSimulator(new Simulator(world, _session.Sim.MissionCatalog));
         CanonicalBodyHistory bodyHistory = null;
         CanonicalBodyCursor bodyCursor = null;
         EncounterTerrainTimeline windowTerrain = null;
         try
         {
            EncounterBodyTimeline bodies = null;
            // Only patched-conics worlds get a canonical body timeline; otherwise bodies stays
            // null for both the domain and the runtime.
            if (world.GravityModel == GravityModel.PatchedConics)
            {
               bodyHistory = new(world.SolarSystem, world.Bodies, 1UL);
               bodyCursor = bodyHistory.CreateCursor(id);
               var request = new CanonicalBodyWindowRequest(bodyHistory, bodyCursor, world.EvalTime, world.EvalTime);
               CanonicalBodyAdvance advance;
               // The window spans a single instant at EvalTime. It is pumped in budgets of 8 until
               // it leaves Pending.
               do advance = request.Pump(8); while (advance.Status == CanonicalBodyAdvanceStatus.Pending);
               // A finished window with no result throws here, and the catch below then releases
               // the cursor taken above.
               bodies = new EncounterBodyTimeline(encounter, bodyHistory, bodyCursor,
                  request.Result ?? throw new InvalidOperationException("Canonical body baseline is unavailable."));
            }
            // The terrain journal and timeline both use ColonyOwnersRecheckTicks, and the writer
            // shares the domain id with the body cursor.
            var terrainJournal = new CanonicalTerrainJournal(world.SolarSystem, ColonyOwnersRecheckTicks);
            windowTerrain = new EncounterTerrainTimeline(encounter, terrainJournal, terrainJournal.CreateWriter(id, 1UL),
               terrainJournal.CaptureBaseline(), ColonyOwnersRecheckTicks);
            var authority = new EncounterAuthority(encounter, id, 1, windowTerrain);
            var domain = new EncounterDomain(encounter, authority, networkTime, bodies);
            return new(encounter, authority, domain, windowTerrain, bodies, bodyCursor, root: false,
               beforeStep: PrepareAuthorityStep, terrainJournal, bodyHistory, MayControl, JoinRefusedByLock, CraftOwnersOf);
         }
         catch
         {
            // Only objects that were actually created are cleaned up; the cursor is released only
            // when both it and its history exist.
            windowTerrain?.Dispose();
            if (bodyHistory != null && bodyCursor != null) bodyHistory.Release(bodyCursor);
            throw;
         }
      }

      /// <summary>
      /// When no background runner is set, SystemReadyToOpen reports every system ready and no
      /// warmup is ever started.
      /// </summary>
      internal Func<Action, Task> BackgroundWork { get; set; }
      internal Func<Action, Task> LaunchDesignWork { get; set; }
      internal int AwaitingSystemCount => _awaitingSystems.Count;

      /// <summary>Is the system's content warmed and ready to open? Starts warming it in the background when it
      /// has not been yet.</summary>
      internal bool SystemReadyToOpen(string systemId)
      {
         // With no runner, or with the system already simulated, there is nothing to wait for.
         if (BackgroundWork == null || _authoritySystems.ContainsKey(systemId)) return true;
         if (_systemWarmups.TryGetValue(systemId, out var warmup))
         {
            // A build still running keeps the system not ready, so requests for it stay queued.
            if (!warmup.Build.IsCompleted) return false;
            var failure = warmup.Build.Exception?.GetBaseException();
            // A failure is logged once per warmup. Readiness is still reported below, so opening
            // goes ahead without warmed content, because WarmedCatalog only accepts a build that
            // completed successfully.
            if (failure != null)
            {
               if (!warmup.FailureLogged) Log?.Invoke("Could not prepare " + systemId + " ahead: " + failure.Message);
               warmup.FailureLogged = true;
               warmup.Catalog = null; // The last attempt failed outright; the next one starts over rather than hangs.
            }
            return true;
         }
         StarSystemDef def = GalacticCatalog.Default.TryById(systemId);
         // Unknown or non-navigable ids report ready, so the caller proceeds and
         // PrepareAuthoritySystem rejects them there.
         if (def == null || !def.IsNavigable) return true;
         WorldState local = _session.World;
         // Scale, terrain generation, overlay and any archived catalog are read on the calling
         // thread, so the background build works from values fixed at request time.
         SolarSystemScale scale = local.SolarSystem.Scale;
         TerrainGeneration gen = local.SolarSystem.TerrainGeneration;
         GalaxyOverlay overlay = GalaxyOverlay.Current;
         IReadOnlyList<BodyDef> archived = _authorityArchives.TryGetValue(systemId, out var archive)
            ? archive.System.AuthoredCatalog : null;
         var start = new SystemWarmup { Overlay = overlay };
         start.Build = BackgroundWork(() =>
         {
            IReadOnlyList<BodyDef> catalog = StarSystemContent.Warm(
               archived ?? StarSystemContent.BuildCatalog(def, overlay), scale, gen);
            // An archived catalog is warmed but not kept, since PrepareAuthoritySystem ignores
            // warmed catalogs whenever an archive exists.
            if (archived == null) start.Catalog = catalog;
         });
         // The warmup is recorded before the completion check below.
         _systemWarmups[systemId] = start;
         // If the runner completed the work at once, the recursive call takes the existing-warmup
         // branch and handles any failure; otherwise the system is not ready yet.
         return start.Build.IsCompleted && SystemReadyToOpen(systemId);
      }

      /// <summary>Warms the surfaces of every system under authority: all at once when <paramref name="now"/> is set,
      /// otherwise gradually.</summary>
      internal void WarmSurfaces(SurfaceWarmup warmup, System.Action<string> report, bool now)
      {
         // Only systems under authority are warmed; one still waiting to open is not touched here.
         foreach (var runtime in _authoritySystems.Values)
            if (now) warmup.PrepareNow(runtime.Encounter.State, report); else warmup.Update(runtime.Encounter.State, report);
      }

      /// <summary>
      /// Gives the warmed catalog only for a build that completed successfully under the same
      /// overlay instance that is current now. A changed overlay or an archive-based warmup, whose
      /// Catalog is never set, yields null.
      /// </summary>
      IReadOnlyList<BodyDef> WarmedCatalog(string systemId)
      {
         if (!_systemWarmups.TryGetValue(systemId, out var warmup) || !warmup.Build.IsCompletedSuccessfully
            || !ReferenceEquals(warmup.Overlay, GalaxyOverlay.Current)) return null;
         return warmup.Catalog;
      }

      /// <summary>
      /// Returns false when the system is already ready, so the caller goes ahead at once; true
      /// means the retry is queued.
      /// </summary>
      bool AwaitSystem(string systemId, Peer requester, Action retry, object key = null, string subject = null, Action superseded = null)
         => AwaitSystems([systemId], requester, retry, key, subject, superseded);

      /// <summary>The multi-system form: the retry runs once every system of the group is ready to open, and a
      /// request whose key is already waiting is not queued twice.</summary>
      bool AwaitSystems(IReadOnlyList<string> systemIds, Peer requester, Action retry, object key = null,
         string subject = null, Action superseded = null)
      {
         // Ready now means nothing is queued. A keyed request already waiting counts as queued and
         // is not added twice; keys compare with Equals, so equal values match, not only the same
         // object.
         if (AllReadyToOpen(systemIds)) return false;
         if (key != null) foreach (var waiting in _awaitingSystems)
            if (Equals(waiting.Key, key)) return true;
         _awaitingSystems.Add(new AwaitingSystem(systemIds.ToArray(), requester, key, subject, retry, superseded));
         return true;
      }

      bool AllReadyToOpen(IReadOnlyList<string> systemIds)
      {
         bool ready = true;
         // The non-short-circuit &= calls SystemReadyToOpen for every id. For example, with three
         // unready systems, all three warmups start in one call rather than one per retry.
         for (int i = 0; i < systemIds.Count; i++) ready &= SystemReadyToOpen(systemIds[i]);
         return ready;
      }

      /// <summary>Drops every waiting request for the given subject, telling each through its superseded callback.</summary>
      void SupersedeWaitingMoves(string subjectPeerId)
      {
         // A null subject matches nothing. The walk runs backwards, so RemoveAt does not skip the
         // next entry, and each callback runs after its request is removed.
         if (subjectPeerId == null) return;
         for (int i = _awaitingSystems.Count - 1; i >= 0; i--)
         {
            var waiting = _awaitingSystems[i];
            if (waiting.Subject != subjectPeerId) continue;
            _awaitingSystems.RemoveAt(i);
            waiting.Superseded?.Invoke();
         }
      }

      void ResumeAwaitingSystems()
      {
         // With nothing waiting, only the cleanup of finished warmups is due.
         if (_awaitingSystems.Count == 0)
         {
            if (_systemWarmups.Count > 0) DropFinishedWarmups();
            return;
         }
         int i = 0;
         while (i < _awaitingSystems.Count)
         {
            var waiting = _awaitingSystems[i];
            // Only a request not yet ready advances the index; a ready one is removed, so the same
            // index then holds the next entry.
            if (!AllReadyToOpen(waiting.SystemIds)) { i++; continue; }
            _awaitingSystems.RemoveAt(i);
            var requester = waiting.Requester;
            // A request whose peer left or is not joined is dropped without running. Host-side
            // requests with no requester always run.
            if (requester == null || (_peers.Contains(requester) && requester.Joined))
            {
               try { waiting.Retry(); }
               catch (Exception error) when (error is not OutOfMemoryException)
               {
                  Log?.Invoke("A request waiting for " + waiting.SystemId + " failed: " + error.Message);
                  if (requester != null) Notify(requester, Loc.Wire("That could not be done right now.", []));
               }
               i = 0; // The retry may have queued another.
            }
         }
         DropFinishedWarmups();
      }

      /// <summary>A finished warmup nothing is waiting on leaves the table, its failure logged if it had not been yet.</summary>
      void DropFinishedWarmups()
      {
         // Ids are gathered first and removed afterwards, as the dictionary cannot change while it
         // is enumerated.
         List<string> finished = null;
         foreach (var (id, warmup) in _systemWarmups) if (warmup.Build.IsCompleted)
         {
            bool waitedOn = false;
            // A warmup some queued request still lists is kept, because its readiness decides when
            // that request runs.
            foreach (var waiting in _awaitingSystems) if (waiting.SystemIds.Contains(id)) { waitedOn = true; break; }
            if (!waitedOn) (finished ??= []).Add(id);
         }
         if (finished == null) return;
         foreach (var id in finished)
         {
            var warmup = _systemWarmups[id];
            var failure = warmup.Build.Exception?.GetBaseException();
            if (failure != null && !warmup.FailureLogged)
               Log?.Invoke("Could not prepare " + id + " ahead: " + failure.Message);
            _systemWarmups.Remove(id);
         }
      }

      /// <summary>
      /// Counts how many times a peer's game was moved to the system the host has them in.
      /// </summary>
      internal int ViewReconciliations { get; private set; }
      /// <summary>
      /// Only joined, present peers outside journeys, the builder and bubbles, whose client has
      /// reported a system and who may switch environment, are reconciled.
      /// </summary>
      bool HasOrdinaryView(Peer peer)
         => peer.Joined && !peer.Away && peer.RidingJourneyOf == null && !peer.InBuilder
            && peer.DeliveredSystemId != null && !InBubble(peer.Id) && CanSwitchEnvironment(peer);

      /// <summary>Moves every peer with an ordinary view whose game shows another system than the one the host
      /// has them in.</summary>
      void ReconcilePeerViews()
      {
         for (int i = 0; i < _peers.Count; i++)
         {
            var peer = _peers[i];
            if (HasOrdinaryView(peer)) ReconcilePeerView(peer);
         }
      }

      /// <summary>
      /// Compares the client's reported system ordinally with the system of the peer's authority
      /// domain. On a mismatch the current active craft stays in focus if it exists there;
      /// otherwise the first focus candidate is used. With no candidate, the reported system is
      /// overwritten to stop repeated moves and the link is closed. Otherwise focus is committed if
      /// it changed, and an environment transfer is sent.
      /// </summary>
      void ReconcilePeerView(Peer peer)
      {
         var runtime = AuthorityRuntimeForPeer(peer.Id);
         var world = runtime.Encounter.State;
         if (string.Equals(world.Galaxy.CurrentSystemId, peer.DeliveredSystemId, StringComparison.Ordinal)) return;
         string focus = peer.ActiveVesselId is { } current && world.ById(current) != null ? current : FirstFocusIn(world);
         Log?.Invoke($"{peer.Name}'s game shows {peer.DeliveredSystemId} but the server has them in {world.Galaxy.CurrentSystemId}: moving their game there");
         ViewReconciliations++;
         if (focus == null)
         {
            peer.DeliveredSystemId = world.Galaxy.CurrentSystemId;
            peer.Link.Close();
            return;
         }
         if (peer.ActiveVesselId != focus) CommitAuthorityFocus(peer, focus);
         SendEnvironmentTransfer(peer, runtime, focus, 0);
      }

      void HandleViewReport(Peer peer, JsonObject message)
      {
         string system = NetProtocol.OptStr(message, "system");
         // Missing or empty reports, and peers without an ordinary view, are ignored.
         if (system == null || system.Length == 0 || !HasOrdinaryView(peer)) return;
         // Near the handoff the newest ownership may have outrun this delayed sample.
         if (Now - peer.EnvironmentSentAt < 10.0) return;
         peer.DeliveredSystemId = system;
         ReconcilePeerView(peer);
      }

      /// <summary>
      /// Matches ws, wss, relay or rtc scheme tokens, bracketed IPv6 literals with an optional
      /// port, and dotted IPv4 addresses with an optional port.
      /// </summary>
      static readonly Regex Endpoint = new(
         @"\b(?:ws|wss|relay|rtc):[^\s,;)]+|\[[0-9A-Fa-f:.%]+\](?::\d+)?|\b\d{1,3}(?:\.\d{1,3}){3}(?::\d+)?\b",
         RegexOptions.CultureInvariant);
      /// <summary>
      /// Matches the word "identity" followed by one token up to whitespace, comma, semicolon or
      /// closing parenthesis.
      /// </summary>
      static readonly Regex IdentityPrefix = new(@"identity [^\s,;)]+", RegexOptions.CultureInvariant);

      /// <summary>
      /// Rule names are marked for localization; each string is also the name shown for that rule.
      /// </summary>
      internal static readonly string BombsRuleName = Loc.Mark("bombs and weapon damage"),
         TakeoverRuleName = Loc.Mark("taking over parked craft"),
         TeleportRuleName = Loc.Mark("teleporting for everyone"),
         DrillsRuleName = Loc.Mark("drills"),
         EveryoneCoHostRuleName = Loc.Mark("co-host powers for everyone who joins"),
         CommNetworkRuleName = Loc.Mark("the communication network");

      static readonly BlueprintMemo<CraftAloneSize> CraftAloneSizes = new(null, false, false);
      /// <summary>
      /// The default starter blueprint is encoded once, on first use, and shared.
      /// </summary>
      static readonly Lazy<string> StockStarterEncoding = new(() => BlueprintCodec.Encode(DefaultBlueprints.Starter()));
      /// <summary>
      /// A blueprint counts as the stock starter only when its encoding equals the default
      /// starter's exactly.
      /// </summary>
      static readonly BlueprintMemo<bool> StockStarterMemo = new(
         blueprint => BlueprintCodec.Encode(blueprint) == StockStarterEncoding.Value, false, false);

      /// <summary>
      /// Holds one authority domain's simulator, authority, domain, timelines, journals and body
      /// cursor, plus its recovery, checkpoint and publication bookkeeping. The constructor wires
      /// the join, comm-owner, step and control policies into the encounter.
      /// </summary>
      internal sealed class AuthorityDomainRuntime
      {
         internal readonly EncounterSimulator Encounter;
         internal readonly EncounterAuthority Authority;
         internal readonly EncounterDomain Domain;
         internal readonly EncounterTerrainTimeline Terrain;
         internal readonly CanonicalTerrainJournal TerrainJournal;
         internal readonly CanonicalBodyHistory BodyHistory;
         internal readonly EncounterBodyTimeline Bodies;
         internal readonly CanonicalBodyCursor BodyCursor;
         internal readonly bool Root;
         internal double FrameStartSimTime;
         internal ulong ObservedRestoration;
         internal Exception ObservedFailure;
         internal int RecoveryAttempts;
         internal double RecoveryWindowStart;
         internal double NextRecoveryTime;
         internal ulong PublishedTick;
         internal EncounterContentContext CheckpointContent;
         /// <summary>
         /// Records the inputs the cached checkpoint content was built from, alongside
         /// CheckpointContent.
         /// </summary>
         internal (int ProcessedEntries, double ReservedCpu, int Generation) CheckpointContentInputs;

         internal AuthorityDomainRuntime(EncounterSimulator encounter, EncounterAuthority authority,
            EncounterDomain domain, EncounterTerrainTimeline terrain, EncounterBodyTimeline bodies,
            CanonicalBodyCursor bodyCursor, bool root, Action<WorldState> beforeStep,
            CanonicalTerrainJournal terrainJournal, CanonicalBodyHistory bodyHistory,
            Func<Vessel, EncounterPilot, bool> riderPolicy,
            Func<Vessel, Vessel, bool> joinPolicy, Func<Vessel, IReadOnlyList<string>> commOwners)
         {
            encounter.State.JoinRefused = joinPolicy;
            encounter.State.CommOwners = commOwners;
            encounter.BeforeStep = beforeStep;
            encounter.MayControl = riderPolicy;
            Encounter = encounter;
            Authority = authority;
            Domain = domain;
            Terrain = terrain;
            TerrainJournal = terrainJournal;
            BodyHistory = bodyHistory;
            Bodies = bodies;
            BodyCursor = bodyCursor;
            Root = root;
            // The domain starts out published up to its current tick.
            PublishedTick = encounter.Tick;
         }
      }

      readonly partial record struct AuthorityMotionCandidate(AuthorityDomainRuntime Runtime, Vessel Vessel,
         bool Interactive, string BubbleOwner = null, double? HeldUntil = null);

      /// <summary>
      /// Binds a peer, or the host, to a craft as pilot if it holds the lease, else as passenger if
      /// it rides aboard; otherwise nothing happens. Peers in a bubble are skipped, but the host
      /// never is. It returns quietly if the id is already bound, no vessel is given, or the vessel
      /// is missing or remote.
      /// </summary>
      void AddAuthorityPilot(string id, string vesselId)
      {
         if (_authorityPilots.ContainsKey(id) || vesselId == null) return;
         if (id == HostPeerId ? false : InBubble(id)) return;
         var runtime = AuthorityRuntimeForVessel(vesselId);
         if (runtime == null || runtime.Encounter.State.ById(vesselId) is not { Remote: false } vessel) return;
         // A craft with no lease counts as the host's. Reclaiming means the owner takes back a
         // craft an autonomous controller is flying, which bypasses the 33-pilot scheduler cap but
         // not the 17-binding cap.
         bool reclaiming = (LeaseOwner(vesselId) ?? HostPeerId) == id && runtime.Encounter.HasAutonomousController(vesselId);
         if (_authorityPilots.Count >= 17
            || (!reclaiming && _authorityScheduler.Ownership.PilotCount >= 33))
         {
            // The no-slot message goes out once per id until a later bind succeeds and clears the
            // mark.
            if (_controllerCapacityNotified.Add(id))
            {
               var message = Loc.Wire("The world has no free control slots. Reclaim an automated craft or wait for a program to finish.", []);
               if (id == HostPeerId) NotifyHost(message);
               else if (PeerById(id) is { } peer) Notify(peer, message);
            }
            return;
         }
         if ((LeaseOwner(vesselId) ?? HostPeerId) == id) runtime.Encounter.AddPilot(id, vessel, PlayerKey(id));
         else if (RidesAboard(vessel, id)) runtime.Encounter.AddPassenger(id, vessel, PlayerKey(id));
         else return;
         var binding = runtime.Authority.BindPilot(id);
         // A fresh bind takes the client's navigation, clamped to this world; a reclaim keeps the
         // existing pilot navigation.
         if (!reclaiming && PeerById(id) is { } client)
         {
            binding.Pilot.Navigation.CopyFrom(client.AuthorityNavigation);
            binding.Pilot.Navigation.KeepWithin(runtime.Encounter.State);
         }
         binding.Commands.AuthorizeAction = action => AuthorizePilotAction(id, binding, runtime, action);
         _authorityPilots.Add(id, binding);
         _controllerCapacityNotified.Remove(id);
         _authorityPilotDomains.Add(id, runtime);
         // The host is recorded in the pilot maps but never in the per-peer domain map, and is not
         // sent a binding.
         if (id != HostPeerId) _authorityPeerDomains[id] = runtime;
         _authorityScheduler?.CommitMembership(runtime.Domain, Now);
         if (id != HostPeerId)
         {
            SendBinding(PeerById(id), _authorityPilots[id]);
            TellReturningRider(PeerById(id));
         }
      }

      /// <summary>
      /// Formats usage as "used of limit (percent%)" with invariant culture; for example, 512 bytes
      /// of 2048 shows 25%, with at most one decimal place.
      /// </summary>
      internal static string Size(long bytes, long limit) => FormattableString.Invariant($"{CheckpointBudget.Size(bytes)} of {CheckpointBudget.Size(limit)} ({bytes * 100.0 / limit:0.#}%)");
   }
}
