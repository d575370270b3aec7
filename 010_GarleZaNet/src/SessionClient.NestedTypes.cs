/*
 * Declares the nested types that SessionClient uses for connection phase, peers, environment
 * refreshes, held motion packets, checkpoint decoding on join, and welcome and journey state. It
 * also declares a few public records and a one-shot focus signal. HeldMotion holds most of the
 * logic: it keeps copied motion packets sorted by sequence, with the count capped by
 * HeldMotionPerCraft. SessionFocusSignal remembers one vessel id until Take consumes it.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core.Navigation;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    public enum Phase { Connecting, Joined, Rejected, Disconnected, Reconnecting }

    public readonly record struct PeerBubble(ulong Clock, double Time, double Rate);

    public sealed class PeerInfo
    {
        public required string Id { get; init; }
        public string Name = "", Key = "";
        public bool CoHost, Away, Hosting;
    }

    private sealed record EnvironmentRefresh(
        uint Generation,
        string System,
        ulong CoverageFloor,
        JsonObject SafeZones,
        IReadOnlySet<string>? PrivateVessels = null);

    private sealed class HeldMotion
    {
        /// <summary>
        /// These five arrays run in parallel, so slot i in each describes the same held packet and
        /// every shift must move all five together; only the first Count slots are live.
        /// </summary>
        internal readonly PooledBytes[] Messages = new PooledBytes[32];
        internal readonly ulong[] Topologies = new ulong[32];
        internal readonly ulong[] Sequences = new ulong[32];
        internal readonly double[] ReceivedAt = new double[32];
        internal readonly ulong[] Completed = new ulong[32];
        internal int Count;
        internal double Newest;

        internal void Add(
            ReadOnlySpan<byte> message,
            ulong topology,
            ulong sequence,
            double now,
            ulong completed)
        {
            // When full, the oldest packet is released and the rest move down; the new one is then
            // inserted in sequence order.
            if (Count == HeldMotionPerCraft)
            {
                Messages[0].Release();
                for (var moved = 1; moved < Count; moved++)
                {
                    Messages[moved - 1] = Messages[moved];
                    Topologies[moved - 1] = Topologies[moved];
                    Sequences[moved - 1] = Sequences[moved];
                    ReceivedAt[moved - 1] = ReceivedAt[moved];
                    Completed[moved - 1] = Completed[moved];
                }
                Count--;
            }
            var slot = Count;
            // This is an insertion step that walks back while the previous sequence is larger, so
            // equal sequences keep arrival order. For example, with 3, 5, 9 held and 6 arriving,
            // the 9 moves up and 6 lands in slot 2, giving 3, 5, 6, 9.
            for (; slot > 0 && Sequences[slot - 1] > sequence; slot--)
            {
                Messages[slot] = Messages[slot - 1];
                Topologies[slot] = Topologies[slot - 1];
                Sequences[slot] = Sequences[slot - 1];
                ReceivedAt[slot] = ReceivedAt[slot - 1];
                Completed[slot] = Completed[slot - 1];
            }
            // The span is copied into a pooled buffer that this holder owns; eviction and Clear
            // release it.
            Messages[slot] = PooledBytes.Copy(message);
            Topologies[slot] = topology;
            Sequences[slot] = sequence;
            ReceivedAt[slot] = now;
            Completed[slot] = completed;
            Count++;
            // Newest is the receive time of the latest Add, not of the highest sequence held.
            Newest = now;
        }

        internal void Clear()
        {
            for (var slot = 0; slot < Count; slot++) Messages[slot].Release();
            // This drops references to the released buffers, while the other arrays keep old
            // values that Count marks as dead.
            Array.Clear(Messages);
            Count = 0;
        }
    }

    private enum JoinInstallStep
    {
        None,
        Waiting,
        Installed,
        Failed
    }

    private sealed class JoinDecode
    {
        public required CheckpointTransfer Transfer;
        public Task? Work;
        public EncounterStateCheckpoint? Result;
        public Exception? Error;
        /// <summary>
        /// Marked volatile so a change made on one thread is seen by code on another, such as the
        /// Work task.
        /// </summary>
        public volatile bool Abandoned;
    }

    private enum WelcomeBuild
    {
        None,
        ShowStatus,
        AwaitUniverse
    }

    private sealed record JourneyDestination(Simulator Simulator, JsonObject Envelope);
}

/// <summary>Another of our own craft, elsewhere, that the player can hand off to and fly.</summary>
public sealed record CraftElsewhere(string VesselId, string Name, string SystemId, string BodyName, string Situation, string Pilot);

/// <summary>A craft another peer is flying. <see cref="Source"/> is the peer's world, and
/// <paramref name="Vessel"/> is the craft itself.</summary>
public readonly record struct JourneyGhost(WorldState Source, Vessel Vessel);

public sealed class SessionFocusSignal
{
    private string? _vesselId;

    public string? PendingVesselId => _vesselId;

    public void Mark(string? vesselId) => _vesselId = vesselId;

    /// <summary>
    /// Take clears the pending id whether or not it matches. After Mark("a"), Take("b") returns
    /// false, and a later Take("a") also returns false.
    /// </summary>
    public bool Take(string? activeVesselId)
    {
        var matches = _vesselId is not null &&
                      string.Equals(_vesselId, activeVesselId, StringComparison.Ordinal);
        _vesselId = null;
        return matches;
    }
}
