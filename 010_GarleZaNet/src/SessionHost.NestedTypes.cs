#nullable enable
using System.Buffers.Binary;
using System.Collections.Concurrent;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
///     Serves a save as an authority-domain shared world: a mission control whose
///     clients each connect, spawn a vessel, and fly together on one authoritative
///     simulation.
/// </summary>
public sealed partial class SessionHost
{
    private readonly partial record struct AuthorityMotionCandidate;

    /// <summary>A smaller ordered neighbour list cannot hide an omitted minimum.</summary>
    private sealed class NeighbourOrder : IComparer<Vessel>
    {
        /// <summary>
        /// Stateless, so one shared instance serves every sort.
        /// </summary>
        internal static readonly NeighbourOrder Instance = new();

        public int Compare(Vessel? a, Vessel? b)
        {
            // Vessels are grouped by primary body first, using ordinal comparison so the order
            // does not depend on culture. A null vessel throws here rather than sorting first.
            int body = string.CompareOrdinal(a!.PrimaryBody.Id, b!.PrimaryBody.Id);
            // Within one body the order is by X coordinate alone, so two vessels with equal X
            // compare as equal and their relative order after an unstable sort is unspecified.
            return body != 0 ? body : a.State.Position.X.CompareTo(b.State.Position.X);
        }
    }

    /// <summary>
    ///     The rest-frame sample used for authenticated gravitational navigation.
    ///     Its body is an explicit candidate, so a public snapshot omission,
    ///     renderer exaggeration, interactive focus, or late bubble cannot supply
    ///     the viewpoint by falling back to what the phone chose to show.
    /// </summary>
    private readonly record struct MotionViewpoint(string BodyId, Vec2D Position);

    private sealed class Bubble
    {
        internal required Peer Owner;
        internal required AuthorityDomainRuntime Runtime;
        /// <summary>
        /// Read through the runtime on every access rather than cached, so it always reflects the
        /// encounter the runtime currently holds.
        /// </summary>
        internal WorldState World => this.Runtime.Encounter.State;
        internal Savegame? Template;
        internal required ulong Clock;
        internal required string SpawnPrefix;
        internal ulong SpawnScope;
        internal required BubbleCommitCheck Check;
        internal ServerJourney? Journey;
        internal required List<Vessel> Entry;
        internal required double EntryTime;
        internal required double OpenedAt;
        /// <summary>
        /// Rate and RateLogged both start at 1.0, so they only differ once a rate change has been
        /// applied.
        /// </summary>
        internal double Rate = 1.0;
        internal double BubbleTime;
        internal double RateLogged = 1.0;
        /// <summary>
        /// Negative infinity compares earlier than any real time, so the first comparison against a
        /// clock value always finds it older.
        /// </summary>
        internal double RateLoggedAt = double.NegativeInfinity;
        /// <summary>
        ///     A rate request throttled or pre-setup is the phone's intent, not
        ///     the world's rate: keeping the two apart leaves the ledger
        ///     replayable from its own records without remembering a snapshot.
        /// </summary>
        internal int RateChangesUnlogged;
        internal bool ClockReportRefused;
        /// <summary>
        ///     Every vessel's last received controls and the times they came in on,
        ///     so a vessel left uncommanded holds still instead of drifting forever
        ///     on its own velocity — and so the live bubble can pace itself off the
        ///     slowest controlled vessel's link to the host.
        /// </summary>
        internal readonly Dictionary<string, (double Time, MotionAnchor? Command)> Motion =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Ordinal comparers on these maps and the vessel set keep id lookups exact and independent
        /// of culture.
        /// </summary>
        internal readonly Dictionary<string, double> MotionReceivedAt = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, double> MotionRate = new(StringComparer.Ordinal);
        /// <summary>Per-bubble delta clocks: seeded only ever by COMMITTED payloads.</summary>
        internal ulong StateSequence;
        internal ulong SyncSequence;
        internal readonly HashSet<string> Vessels = new(StringComparer.Ordinal);
        internal readonly List<Peer> Riders = [];
    }

    /// <summary>
    ///     The builder-park memo: the source save, how many parts each owner
    ///     still had IN it, and the effect generation. The park is a pure
    ///     function of those, so an unchanged save skips the rebuild — the
    ///     one-tick count alone lets a merge revert look like a quiet tick
    ///     between two busy ones.
    /// </summary>
    private readonly record struct BuilderStamp(
        GridBlueprint Blueprint,
        int PartOwners,
        int CrewOwners,
        int Generation,
        string Key);

    /// <summary>A counterparty left the share list; any shared-rocket reply
    /// a peer was about to receive must lead with that fact.</summary>
    private readonly record struct PendingSharingNotice(
        string PeerId,
        string Name,
        bool Before,
        double Due);

    /// <summary>One banned identity and when it was banned.</summary>
    public readonly record struct BanRow(string Key, string Name, string SinceUtc);

    /// <summary>One rocket in the session's shared library, as listed to a peer.</summary>
    public readonly record struct SharedRocket(
        string Id, string Name, string OwnerName, int Version,
        string UpdatedUtc, int PartCount, bool Mine, bool CanDelete);

    /// <summary>One open control-request dialog and how long it has waited.</summary>
    public readonly partial record struct ControlPromptInfo(
        string VesselId, string RequesterId, string RequesterName, double Age);
}
