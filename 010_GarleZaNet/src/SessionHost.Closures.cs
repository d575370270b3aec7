/*
 * Holds the objects SessionHost passes to core simulation callbacks; each one carries captured
 * values and methods that forward to host or simulation calls. The EVA draft, batch and edit
 * closures share one Scope, reached through EvaDraftClosure. Their checkpoint methods store the
 * host's refusal text and turn a non-null text into PersistenceClaimChanged. Their publish methods
 * pass the committed result and the builder peer's Id to a host publish method. The stage, sun and
 * earth closures reach the world through a shared PowerClosure, and PilotLeaseClosure reaches the
 * host through TeleportClosure.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    private sealed partial class EvaDraftClosure
    {
        public string draftCheckpointError;
        public GarleZa.Core.Sim.EvaDraftConstruction.DraftResult committed;
        public string editing;
        public Scope scope;

        /// <summary>What the draft closures share: the host, the domain, the builder and their suit.</summary>
        internal sealed class Scope
        {
            public SessionHost host;
            public AuthorityDomainRuntime runtime;
            public Peer peer;
            public string suitId;
        }

        internal GarleZa.Core.Sim.EvaBuildRefusal CheckpointDraft(GarleZa.Core.Sim.WorldState staged)
        {
            // The text stays in the field so the caller can still read it after receiving the
            // refusal, while a null text lets the staged world through as None.
            draftCheckpointError = scope.host.EvaBatchCheckpointRefusal(staged);
            if (draftCheckpointError != null)
                return GarleZa.Core.Sim.EvaBuildRefusal.PersistenceClaimChanged;
            return GarleZa.Core.Sim.EvaBuildRefusal.None;
        }

        internal void PublishDraft()
        {
            // Reads committed exactly as it is, so the draft result must be assigned before this
            // runs.
            scope.host.PublishEvaDraft(scope.runtime, committed, scope.peer.Id);
        }
    }

    private sealed class EvaBatchClosure
    {
        public string checkpointError;
        public GarleZa.Core.Sim.EvaDraftConstruction.BatchResult committedBatch;
        public List<GarleZa.Core.Sim.EvaDraftConstruction.BatchOperation> operations;
        public EvaDraftClosure draft;

        internal GarleZa.Core.Sim.EvaBuildRefusal CheckpointBatch(GarleZa.Core.Sim.WorldState staged)
        {
            // Uses the same host check as the draft closure, so a batch is refused for the same
            // reasons a single draft would be.
            checkpointError = draft.scope.host.EvaBatchCheckpointRefusal(staged);
            if (checkpointError != null)
                return GarleZa.Core.Sim.EvaBuildRefusal.PersistenceClaimChanged;
            return GarleZa.Core.Sim.EvaBuildRefusal.None;
        }

        internal void PublishBatch()
        {
            draft.scope.host.PublishEvaDraftBatch(draft.scope.runtime, committedBatch, operations, draft.scope.peer.Id);
        }
    }

    private sealed class EvaEditClosure
    {
        public string editCheckpointError;
        public GarleZa.Core.Sim.EvaDraftConstruction.DraftResult committedEdit;
        public GarleZa.Core.Rocket.Blueprint.GridBlueprint original;
        public EvaDraftClosure draft;

        internal GarleZa.Core.Sim.EvaBuildRefusal CheckpointEdit(GarleZa.Core.Sim.WorldState staged)
        {
            editCheckpointError = draft.scope.host.EvaBatchCheckpointRefusal(staged);
            if (editCheckpointError != null)
                return GarleZa.Core.Sim.EvaBuildRefusal.PersistenceClaimChanged;
            return GarleZa.Core.Sim.EvaBuildRefusal.None;
        }

        internal void PublishEdit()
        {
            // Besides the result, this passes the suit id, the draft's editing value and the
            // original blueprint, which this class holds itself.
            draft.scope.host.PublishEvaDraftEdit(draft.scope.runtime, committedEdit, draft.scope.suitId, draft.editing, original, draft.scope.peer.Id);
        }
    }

    private sealed class PowerClosure
    {
        public SessionHost host;

        public string kind;

        public string targetPeerId;

        public string byPeerId;

        public string byName;

        public TeleportDestination destination;

        public WorldState world;

        internal void Apply()
        {
            // A non-null text from UsePower goes back only to the peer that used the power, and
            // null means nothing is told.
            string text = host.UsePower(kind, targetPeerId, byPeerId, byName, destination);
            if (text != null)
            {
                host.Tell(byPeerId, text);
            }
        }

        internal void Spin(Vessel v)
        {
            // Next(2) picks 0 or 1, so the change is -6.0 or +6.0, and repeated calls add up.
            v.State.AngularVelocity += (host._powerRandom.Next(2) == 0 ? -1 : 1) * 6.0;
        }
    }

    private sealed class FireStageClosure
    {
        public bool fired;

        public PowerClosure power;

        internal void Fire(Vessel v)
        {
            // Only the latest call's result is kept, because each call overwrites fired.
            fired = PilotCommandResolver.FireNextStage(power.world, v);
        }
    }

    private sealed class PaintClosure
    {
        public GridBlueprint painted;

        internal void Paint(Vessel v)
        {
            v.SetBlueprint(painted);
        }
    }

    private sealed class SunPlacementClosure
    {
        public SolarSystem system;

        public Vec2D position;

        public PowerClosure power;

        internal void Place(Vessel v)
        {
            // Velocity is set to zero and the vessel keeps its current angle.
            GarleZa.Core.Sim.TeleportPlacement.PlaceAt(power.world, v, system.Sun, position, Vec2D.Zero, v.State.Angle);
        }
    }

    private sealed class EarthPlacementClosure
    {
        public CelestialBody earth;

        public PowerClosure power;

        internal void Place(Vessel v)
        {
            // Unlike the sun placement, this one uses the fixed point (1.0, 0.0) and resets the
            // angle to 0.0.
            GarleZa.Core.Sim.TeleportPlacement.PlaceAt(power.world, v, earth, new Vec2D(1.0, 0.0), Vec2D.Zero, 0.0);
        }
    }

    private sealed class TeleportClosure
    {
        public SessionHost host;

        public TeleportOutcome placed;

        public TeleportDestination destination;

        internal bool TryPlace(WorldState target, Vessel moved)
        {
            // The outcome is stored even when it is not Placed, so the caller can read why
            // placement failed.
            return (placed = GarleZa.Core.Sim.TeleportPlacement.Place(target, moved, destination, null)) == TeleportOutcome.Placed;
        }
    }

    private sealed class PilotLeaseClosure
    {
        public string pilot;

        public TeleportClosure teleport;

        internal bool IsPilotedBy(Vessel other)
        {
            // String == compares values, so a null pilot matches a vessel whose lease owner is
            // also null.
            return teleport.host.LeaseOwner(other.Id) == pilot;
        }
    }

    /// <summary>
    /// The scopes below are structs, so assigning one copies it, but its reference fields still
    /// point to the same shared objects.
    /// </summary>
    private struct SurfaceScope
    {
        public Dictionary<string, string> keys;

        public SessionHost host;
    }

    private struct BubbleScope
    {
        public Bubble bubble;

        public SessionHost host;

        public string world;

        public string state;
    }

    private struct HostingScope
    {
        public List<SaveVesselSource> saved;

        public Peer hosting;

        public SessionHost host;

        public string key;
    }

    private struct MapLabel
    {
        public string name;

        public VesselMapIcon? icon;

        public uint? color;

        public bool found;
    }
}
