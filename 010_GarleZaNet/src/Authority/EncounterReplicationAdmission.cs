using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// The receiving end of group replication for one bound address: admits content envelopes (art-referenced ones
/// through the art cache) and then frames, which name their content by fingerprint or carry everything inline.
/// </summary>
internal sealed class EncounterReplicationAdmission
{
    /// <summary>Content generations held at once; the oldest goes first.</summary>
    private const int MaximumRetainedContent = 4;

    private readonly Simulator _receiver;
    private readonly EncounterContentContext _context;
    private readonly EncounterCheckpointAddress _address;
    private readonly List<CheckpointImmutableContent> _content = new();
    private ulong _lastSequence;
    private bool _admittedAny;

    internal EncounterReplicationAdmission(Simulator receiver, EncounterContentContext context,
        EncounterCheckpointAddress address)
    {
        _receiver = receiver;
        _context = context;
        _address = address;
    }

    /// <summary>Admits a content envelope; with an art cache its paintings are resolved first, else <paramref name="missing"/> lists them.</summary>
    internal bool TryAdmitContent(ReadOnlySpan<byte> envelope, VesselArtWire.ArtCache? art, out string digest,
        out List<string>? missing)
    {
        digest = "";
        missing = null;
        if (!AdmittedEncounterCheckpointCodec.TryReadPayload(envelope, _receiver, _context, _address,
                AdmittedEncounterReplicationCodec.ContentKind, out ReadOnlySpan<byte> payload))
            return false;
        byte[]? table = null;
        try
        {
            if (art != null && !ContentArtWire.TryInternalize(payload, art, out table, out missing))
                return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
        if (!CheckpointImmutableContent.TryDecode(table ?? payload, _receiver.State.SolarSystem,
                out CheckpointImmutableContent? content) || content is null)
            return false;
        digest = content.Fingerprint;
        _content.RemoveAll(c => c.Fingerprint == content.Fingerprint);
        if (_content.Count >= MaximumRetainedContent) _content.RemoveAt(0);
        _content.Add(content);
        return true;
    }

    /// <summary>
    /// Admits a newer frame for the bound address. A frame whose content is not held yet names its fingerprint in
    /// <paramref name="missing"/>.
    /// </summary>
    internal bool TryAdmitFrame(ReadOnlySpan<byte> envelope, ulong sequence, ulong tick,
        out EncounterStateCheckpoint checkpoint, out string? missing, out GroupFrameProgress progress, int maximumBytes)
    {
        checkpoint = null!;
        missing = null;
        progress = default;
        if (envelope.Length > maximumBytes || (_admittedAny && sequence <= _lastSequence)
            || !AdmittedEncounterCheckpointCodec.HasEnvelope(envelope))
            return false;
        ushort kind = AdmittedEncounterCheckpointCodec.KindOf(envelope);
        if (kind is not (AdmittedEncounterReplicationCodec.FrameKind or AdmittedEncounterReplicationCodec.InlineFrameKind)
            || !AdmittedEncounterCheckpointCodec.TryReadPayload(envelope, _receiver, _context, _address, kind,
                out ReadOnlySpan<byte> payload))
            return false;
        CheckpointImmutableContent? content = null;
        if (kind == AdmittedEncounterReplicationCodec.FrameKind)
        {
            if (payload.Length < AdmittedEncounterReplicationCodec.PrefixBytes) return false;
            string fingerprint = Convert.ToHexString(payload[..AdmittedEncounterReplicationCodec.DigestBytes]);
            content = _content.Find(c => c.Fingerprint == fingerprint);
            if (content is null || !content.IsCurrent)
            {
                missing = fingerprint;
                return false;
            }
            payload = payload[AdmittedEncounterReplicationCodec.DigestBytes..];
        }
        if (!AdmittedEncounterReplicationCodec.TryReadProgress(payload, out progress)) return false;
        if (!EncounterStateCheckpointCodec.TryDecode(payload[AdmittedEncounterReplicationCodec.DigestBytes..],
                _receiver.State, out checkpoint, out _, _receiver.MissionCatalog, content: content,
                requireContentReferences: content != null)
            || checkpoint.Encounter.Tick != tick)
            return false;
        _lastSequence = sequence;
        _admittedAny = true;
        return true;
    }
}
