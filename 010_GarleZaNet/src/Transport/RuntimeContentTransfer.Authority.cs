using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GarleZa.Net.Transport;

internal sealed partial class RuntimeContentTransfer
{
    /// <summary>
    /// Takes one content packet. With <paramref name="admit"/> this is the receiving peer: a
    /// manifest opens a transfer that Pump credits, credited chunks arrive in order, and the
    /// digest-checked payload goes to admit, answered Accepted or Refused. Without it this is the
    /// sender, which takes credit and that answer. Stale ids are ignored; malformed packets fail.
    /// </summary>
    internal RuntimeContentReceive Receive(PacketLane lane, ReadOnlySpan<byte> packet,
        Func<ReadOnlyMemory<byte>, bool>? admit)
    {
        if (!IsContent(packet)) return RuntimeContentReceive.NotContent;
        if (!Current()) return RuntimeContentReceive.Partial;
        if (packet.Length < HeaderBytes || packet[4] != Version) return Invalid();
        byte kind = packet[5];
        ulong id = BinaryPrimitives.ReadUInt64LittleEndian(packet[8..]);
        int value = BinaryPrimitives.ReadInt32LittleEndian(packet[16..]);
        if (admit != null && kind == Manifest)
        {
            if (lane != PacketLane.Bulk || packet.Length != ManifestBytes || id == 0 || value < 1 || value > _maximumBytes)
                return Invalid();
            // A retry comes under a higher id and restarts the transfer; an older one is stale.
            if (id <= _lastReceived) return RuntimeContentReceive.Partial;
            _lastReceived = _transferId = id;
            _incoming = new byte[value];
            _hash?.Dispose();
            _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            packet.Slice(HeaderBytes, 32).CopyTo(_digest);
            _offset = _granted = 0;
            // -1 differs from offset 0, so the next Pump sends the first credit.
            _lastCredit = -1;
            _reply = 0;
            _startedAt = double.NaN;
            return RuntimeContentReceive.Partial;
        }
        if (admit != null && kind == Chunk)
        {
            if (lane != PacketLane.Bulk) return Invalid();
            if (_incoming == null || id != _transferId) return RuntimeContentReceive.Partial;
            var body = packet[HeaderBytes..];
            // Chunks come in order, each full-sized but the last and inside the granted window.
            if (value != _offset || body.Length != Math.Min(ChunkBytes, _incoming.Length - _offset) || _offset + body.Length > _granted)
                return Invalid();
            body.CopyTo(_incoming.AsSpan(_offset));
            _hash!.AppendData(body);
            _offset += body.Length;
            _lastProgressAt = _now;
            if (_offset < _incoming.Length) return RuntimeContentReceive.Partial;
            Span<byte> actual = stackalloc byte[32];
            _hash.GetHashAndReset(actual);
            if (!actual.SequenceEqual(_digest)) return Invalid();
            byte[] payload = _incoming;
            _incoming = null;
            bool admitted = admit(payload);
            // Pump sends the answer: the digest with the length it covers.
            _reply = admitted ? Accepted : Refused;
            _replyLength = payload.Length;
            if (admitted) LastAdmittedTransfer = id; else LastRejectedTransfer = id;
            return admitted ? RuntimeContentReceive.Admitted : RuntimeContentReceive.Rejected;
        }
        if (admit == null && kind == Credit)
        {
            if (lane != PacketLane.Control || packet.Length != HeaderBytes) return Invalid();
            if (_source == null || id != _transferId) return RuntimeContentReceive.Partial;
            int allowed = BinaryPrimitives.ReadInt32LittleEndian(packet[20..]);
            // The peer cannot hold more than was sent, nor credit past the content.
            if (value < _acknowledged || value > _offset || allowed < value || allowed > _source.Length) return Invalid();
            _acknowledged = value;
            _credit = Math.Max(_credit, allowed);
            return RuntimeContentReceive.Partial;
        }
        if (admit == null && kind is Accepted or Refused)
        {
            if (lane != PacketLane.Control || packet.Length != ManifestBytes) return Invalid();
            if (_source == null || id != _transferId) return RuntimeContentReceive.Partial;
            if (value != _source.Length || _offset != _source.Length || !packet.Slice(HeaderBytes, 32).SequenceEqual(_source.Digest))
                return Invalid();
            _source = null;
            // Reported under the id TryStart returned, whatever retry id carried it.
            if (kind == Accepted)
            {
                LastAcknowledgedTransfer = _firstId;
                return RuntimeContentReceive.Acknowledged;
            }
            LastRejectedTransfer = _firstId;
            return RuntimeContentReceive.Rejected;
        }
        return Invalid();
    }
}
