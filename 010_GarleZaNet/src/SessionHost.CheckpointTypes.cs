/*
 * Nested helper types for SessionHost that measure, encode and hold encounter checkpoints and
 * related transfers. CheckpointSize totals checkpoint section lengths and tests them against half
 * of fixed limits. RouteCheckpointJob encodes one encounter's checkpoint at most once, whichever
 * of Run, RunOffLoop or RunIfNotRun reaches it first, and keeps the packed payload or the error
 * until TakePayload. PendingSave holds a save and finishes its restart checkpoint only in
 * Complete, dropping it on a budget failure when omission is allowed. The other types hold
 * mod-transfer progress, publication markers, a comparer over one side of a provenance key and a
 * bench comparison of a payload with live bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.ExceptionServices;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Navigation;
using GarleZa.Core.Rocket;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Checkpoint size in four measures; as a record struct it has value equality.
    /// </summary>
    internal readonly record struct CheckpointSize(long Objects, long Runtime, long Encoded, long Elements)
    {
        internal static CheckpointSize Of(EncounterCheckpointSections sections) =>
            new(sections.Objects.Length, sections.Runtime.Length, sections.EncodedLength, sections.ElementCount);

        internal static CheckpointSize Of(SessionRestartCheckpointCodec.EncounterCheckpointSize size) =>
            new(size.Objects, size.Runtime, size.Encoded, size.Elements);

        /// <summary>
        /// Adds field by field, so sizes of several encounters can be totalled before
        /// FarBelowBudget is checked.
        /// </summary>
        public static CheckpointSize operator +(CheckpointSize a, CheckpointSize b) =>
            new(a.Objects + b.Objects, a.Runtime + b.Runtime, a.Encoded + b.Encoded, a.Elements + b.Elements);

        /// <summary>
        /// True only when every measure is at most half its limit; for example Runtime of 2 MiB
        /// gives 4 MiB and passes, while one byte more fails. A single measure over half makes the
        /// whole result false.
        /// </summary>
        internal bool FarBelowBudget =>
            Objects * 2 <= LaunchDesignMaxDecodedBytes &&
            Runtime * 2 <= 4 * 1024 * 1024 &&
            Encoded * 2 <= MaximumIndexedArtBytes &&
            Elements * 2 <= 512 * 1024;
    }

    internal readonly record struct SaveMeasurementSource(
        EncounterSimulator[] Encounters,
        double CapturedAt,
        long LaunchSerial);

    /// <summary>
    /// Start values of long.MinValue and negative infinity lie below any ordinary stamp or time.
    /// </summary>
    private sealed class EnvironmentPublication
    {
        internal long Owners;
        internal int OwnersAge;
        internal long Items = long.MinValue;
        internal long Ropes = long.MinValue;
        internal long Survey = long.MinValue;
        internal long ColonyStocks = long.MinValue;
        internal double ColonyStocksSentAt = double.NegativeInfinity;
        internal long OwnersShape = long.MinValue;
        /// <summary>
        /// Ordinal comparison, so ids match only when identical character by character.
        /// </summary>
        internal readonly HashSet<string> Thrown = new(StringComparer.Ordinal);
        internal readonly List<string> Scratch = [];
    }

    /// <summary>A mod archive queued for a client, sent in chunks of <see cref="ModChunkBytes"/>.</summary>
    internal sealed class PendingModTransfer
    {
        internal readonly string Id;
        internal readonly string Version;
        internal readonly string Hash;
        internal readonly byte[] Bytes;
        internal readonly int ChunkCount;
        /// <summary>
        /// Index of the next chunk to send, starting at 0.
        /// </summary>
        internal int NextChunk;

        public PendingModTransfer(string id, string version, string hash, byte[] bytes)
        {
            Id = id; Version = version; Hash = hash; Bytes = bytes;
            // Ceiling division with a floor of 1: a length of exactly two chunks gives 2, one byte
            // more gives 3, and an empty archive still counts as one chunk.
            ChunkCount = Math.Max(1, (bytes.Length + ModChunkBytes - 1) / ModChunkBytes);
        }
    }

    /// <summary>Compares only one side of a provenance key: the lineage before the
    /// separator, or the part after it.</summary>
    private sealed class ProvenanceKeyPart : IEqualityComparer<string>
    {
        internal const char Separator = '\u001F';
        internal static readonly ProvenanceKeyPart Lineage = new(true);
        internal static readonly ProvenanceKeyPart Part = new(false);
        private readonly bool _lineage;

        private ProvenanceKeyPart(bool lineage)
        {
            _lineage = lineage;
        }

        private ReadOnlySpan<char> Of(string value)
        {
            int split = value.IndexOf(Separator);
            if (split < 0) return value.AsSpan();
            return _lineage ? value.AsSpan(0, split) : value.AsSpan(split + 1);
        }

        /// <summary>
        /// Two nulls are equal; null never equals a string.
        /// </summary>
        public bool Equals(string? a, string? b) =>
            a is not null && b is not null ? Of(a).SequenceEqual(Of(b)) : ReferenceEquals(a, b);

        /// <summary>
        /// Hashes the same span Equals compares, so keys that compare equal share a hash.
        /// </summary>
        public int GetHashCode(string value) => string.GetHashCode(Of(value));
    }

    /// <summary>Draft transport for a base design, built at most once per blueprint.</summary>
    private sealed class EvaDraftWire
    {
        /// <summary>
        /// Key is derived from the computed code inside the memo, so the two stay consistent for
        /// each blueprint.
        /// </summary>
        private static readonly BlueprintMemo<EvaDraftWire> Cache = new(b =>
        {
            string code = EvaDraftWireCode(b);
            return new EvaDraftWire { Code = code, Key = NetProtocol.EvaDraftBaseKey(code) };
        });
        public required string Code { get; init; }
        public required string Key { get; init; }
        public static EvaDraftWire Of(GridBlueprint blueprint) => Cache.Get(blueprint);
    }

    /// <summary>
    /// Encodes one encounter's checkpoint, on a worker or on the loop, and keeps the result for a
    /// single later take.
    /// </summary>
    internal sealed class RouteCheckpointJob
    {
        private readonly Authority.EncounterContentContext _content;
        private EncounterSimulator? _encounter;
        private CheckpointPayload? _payload;
        private Exception? _error;
        internal PacketSession Session = null!;
        internal RouteCheckpoint Point;
        internal long StartedAt;
        private bool _done;
        private int _slotReleased;
        internal Task Task = Task.CompletedTask;

        internal RouteCheckpointJob(EncounterSimulator encounter,
            Authority.EncounterContentContext content, Authority.EncounterCheckpointAddress address,
            bool detached)
        {
            _encounter = encounter;
            _content = content;
            Address = address;
            Detached = detached;
        }
        internal Authority.EncounterCheckpointAddress Address { get; }
        internal bool Detached { get; }

        internal void Run()
        {
            TryRun();
        }

        internal void RunOffLoop()
        {
            TryRun(4);
        }
        internal bool TryRun()
        {
            return TryRun(null);
        }
        private bool TryRun(int? quality)
        {
            // Taking the simulator atomically lets only the first caller encode; racing or later
            // calls get null and return false, and the job drops its reference to the simulator.
            EncounterSimulator? simulator = Interlocked.Exchange(ref _encounter, null);
            if (simulator is null) return false;
            try
            {
                byte[] raw;
                using (HostProfile.Measure("Join.EncodeCheckpoint"))
                    raw = AdmittedEncounterCheckpointCodec.Encode(simulator, _content, Address);
                // Off-loop runs pack at quality 4; other runs use the default packing.
                using (HostProfile.Measure("Join.Pack"))
                    _payload = CheckpointPayload.Adopt(quality is { } q
                        ? PayloadCompression.Pack(raw, q)
                        : PayloadCompression.Pack(raw));
            }
            catch (Exception ex)
            { _error = ex; /* surfaced by TakePayload */ }
            // Volatile write comes after the payload or error is set, so a reader that sees Done
            // also sees the result.
            Volatile.Write(ref _done, true);
            return true;
        }
        /// <summary>Consumes the route's send slot exactly once.</summary>
        internal bool ReleaseSlot() =>
            Interlocked.Exchange(ref _slotReleased, 1) == 0;

        /// <summary>Cheap ack-side probe only, never a blocking wait under the host lock.</summary>
        internal bool Done => Volatile.Read(in _done);
        /// <summary>If submitted work has not started yet, finish it here.</summary>
        internal void RunIfNotRun()
        {
            TryRun();
        }
        internal CheckpointPayload TakePayload()
        {
            // Rethrows with the original stack trace; without a stored error and before encoding,
            // the null payload throws instead.
            if (_error is not null) ExceptionDispatchInfo.Throw(_error);
            return _payload ?? throw new InvalidOperationException("The route checkpoint was not encoded.");
        }
    }

    /// <summary>
    /// MatchesLive is false when Live is null or unpacking fails or exceeds 64 MiB; otherwise it
    /// compares the unpacked bytes exactly.
    /// </summary>
    internal sealed record BenchJoin(RouteCheckpointJob Job, Task Task, long Started, byte[]? Live)
    {
        internal bool MatchesLive(CheckpointPayload payload) =>
            Live is not null &&
            PayloadCompression.TryUnpack(payload.Bytes, 64 * 1024 * 1024, out byte[] haul) &&
            haul.AsSpan().SequenceEqual(Live);
    }

    private sealed record CraftAloneSize(string StartBodyId, CheckpointSize Size);

    private sealed class JourneyRefusedException(string message)
        : InvalidOperationException(message);

    /// <summary>A save whose restart checkpoint is finished only when it is completed. When
    /// omission is allowed, a restart over a checkpoint budget leaves the save without it.</summary>
    internal sealed class PendingSave
    {
        private readonly Savegame _save;
        private readonly SessionRestartCheckpointCodec.Prepared? _restart;
        private readonly bool _mayOmitRestart;

        internal PendingSave(Savegame save, SessionRestartCheckpointCodec.Prepared? restart,
            bool mayOmitRestart, SaveMeasurementSource? measurementSource = null)
        {
            _save = save;
            _restart = restart;
            _mayOmitRestart = mayOmitRestart;
            MeasurementSource = measurementSource;
        }

        internal SaveMeasurementSource? MeasurementSource { get; }
        internal SessionRestartCheckpointCodec.EncounterCheckpointSize[]? DomainSizes => _restart?.DomainSizes;

        /// <summary>
        /// With no restart to finish, Complete returns the save unchanged while Omission already
        /// holds the error.
        /// </summary>
        internal static PendingSave Omitted(Savegame save, InvalidDataException error) =>
            new(save, null, true) { Omission = error };

        internal InvalidDataException? Omission { get; private set; }

        internal Savegame Complete()
        {
            // No prepared restart means nothing to finish, which also covers Omitted saves.
            if (_restart is null) return _save;
            try
            {
                return _save with
                {
                    AuthorityRestart = Convert.ToBase64String(SessionRestartCheckpointCodec.Finish(_restart))
                };
            }
            catch (InvalidDataException ex) when (_mayOmitRestart && CheckpointBudget.TryGetSection(ex, out _))
            {
                // Only budget failures that CheckpointBudget recognises reach here, and only when
                // omission is allowed; other exceptions propagate to the caller.
                Omission = ex;
                return _save;
            }
        }
    }
}
