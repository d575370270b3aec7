using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleZa.Net.Transport;

/// <summary>
/// Delivery class selected by the sender. A moved-and-held joystick is current only at the monotonic route
/// layer. The client and host generations own the distinct stale-intent checkout and desired-state meanings.
/// </summary>
public enum PacketLane : byte
{
    /// <summary>Bootstrap, offers, commits, acknowledgements, keep-alive, and other low-rate protocol state.</summary>
    Control = 0,

    /// <summary>State whose newest version supersedes saved transport bytes during a bounded outage.</summary>
    /// <remarks>
    /// Clients send current direct actuator intent on this lane through the transfer-cadenced peer path; the
    /// authority records it immediately but presentation treats authored inputs as default loop intent. The host
    /// may send newest masked game state here. Optional checkpoints and their credits remain reliable-only.
    /// Flight inputs, graph edit fragments, game events, late-join descriptors,
    /// chat, counterpart terrain modifications, and crater markers never use telemetry preemption or overwrite replacement.
    /// Launch quiescence offers scheduled from a past checkpoint retain their absolute tick only in reliable control,
    /// whose bounded retention refuses a prematurely short fixed-step dwell. Motion telemetry retains only the newest unlabelled cursor.
    /// </remarks>
    Motion = 1,

    /// <summary>Authority checkpoints, verified attitude actions, and encounter-terrain contributions.</summary>
    Bulk = 2
}

/// <summary>
/// Semantic kind carried in a protocol packet envelope.
/// </summary>
public enum PacketKind : byte
{
    /// <summary>A masked simulation or broadcast state payload used for packet loss recovery.</summary>
    Game = 1,

    /// <summary>A complete versioned world checkpoint for late join or resynchronization.</summary>
    Checkpoint = 2,

    /// <summary>Signed Guest upgrade offer carrying non-authoritative monotonic metrics and future source commands.</summary>
    RouteOffer = 3,

    /// <summary>Claimed peer signaling outcome until the host issues a signed commit.</summary>
    RouteReady = 4,

    /// <summary>Signed activation order fixing the generation's route and host/Guest cutover ticks.</summary>
    RouteCommit = 5,

    /// <summary>Guest receipt and measured-good gate for commit, all prior route source commands, and checkpoint.</summary>
    RouteAck = 6,

    /// <summary>Opaque immediate positive kernel-observable probe that is not consumed by relay.</summary>
    Ping = 7,

    /// <summary>Signed relay reflection of the many-to-one Ping payload, with reception and reply ticks.</summary>
    Pong = 8,

    /// <summary>Authoritative receipt from a client that finished atomic install of one exact checkpoint epoch.</summary>
    CheckpointCredit = 9
}

/// <summary>
/// Local that must send to a rendezvous lets; monotonic, finished with a drained failure.
/// </summary>
public enum PacketPeerState : byte
{
    /// <summary>
    /// Connecting is 0, so a default peer state is Connecting.
    /// </summary>
    Connecting = 0,
    Open = 1,
    Disconnected = 2,
    Failed = 3,
    Closed = 4
}

/// <summary>
/// Result of submitting a transport packet. A nonblocking would-wake loss is separate from
/// disconnection, fatal errors, and malformed packet rejection.
/// </summary>
public enum PacketSendResult : byte
{
    /// <summary>
    /// Sent is 0, so a default result reads as sent. WouldBlock is a separate value from Closed,
    /// and the two must not be treated alike.
    /// </summary>
    Sent = 0,
    WouldBlock = 1,
    Closed = 2,
    InvalidSize = 3
}

/// <summary>
/// Local route-generation progression. Only <see cref="Active"/> permits session delivery.
/// The signed-commit and ordered-ack variants prevent upgrade-before-bootstrap.
/// </summary>
public enum RoutePhase : byte
{
    /// <summary>
    /// Values rise with progress up to Active = 6, but Failed is 7. An ordered test such as "phase
    /// &gt;= Active" would therefore include Failed.
    /// </summary>
    Idle = 0,
    AwaitCheckpoint = 1,
    AwaitReady = 2,
    AwaitCommit = 3,
    AwaitAck = 4,
    SendingAck = 5,
    Active = 6,
    Failed = 7
}

/// <summary>The peer's safely readable WebRTC offer/answer/candidate signaling instruction.</summary>
public enum RtcSignalKind : byte { Offer, Answer, Candidate }

/// <summary>
/// Full is 0, so a default frame kind is Full rather than Delta.
/// </summary>
internal enum StateFrameKind : byte { Full, Delta }
