/*
 * Packs forwarded pilot input into one binary packet and parses it back with strict validation. A
 * 20-byte header precedes 1 to 32 entries. The header holds kind 5, a zero reserved byte, a
 * little-endian entry count, then domain and epoch. Each entry is either a controls entry or a
 * command entry. A controls entry carries seven axis doubles and an optional throttle. A command
 * entry carries a command id and a length-prefixed PilotActionCodec action. Writers call
 * WriteHeader once, then WriteEntry per entry, sizing buffers with EntryBytes; TryRead succeeds
 * only when every field checks out and the entries consume the packet exactly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace GarleZa.Net.Authority;

internal static class ForwardedPilotInputCodec
    {
        internal const byte MessageKind = 5;
        /// <summary>
        /// Kind byte, reserved byte, ushort entry count, then the domain and epoch ulongs:
        /// 1+1+2+8+8 = 20 bytes, at offsets 0, 1, 2, 4 and 12.
        /// </summary>
        internal const int HeaderBytes = 1 + 1 + sizeof(ushort) + sizeof(ulong) + sizeof(ulong);
        internal const int MaximumEntries = 32;
        /// <summary>
        /// A limit of 128 fits in the single length byte written before each identifier.
        /// </summary>
        internal const int MaximumIdentifierBytes = 128;
        /// <summary>
        /// Entry kind tags are the first byte of each entry; ThrottleKnownFlag is the only bit
        /// allowed in a controls entry's flags byte.
        /// </summary>
        private const byte ControlsEntry = 1, CommandEntry = 2, ThrottleKnownFlag = 1;

        /// <summary>
        /// Checks only length and kind byte; TryRead also requires the reserved byte to be zero and
        /// validates everything after the header.
        /// </summary>
        internal static bool IsPacket(ReadOnlySpan<byte> packet) => packet.Length >= HeaderBytes && packet[0] == MessageKind;

        /// <summary>
        /// The vessel verbs a peer's prediction replays: engines, attitude hold, staging, chutes,
        /// fairings, mechanisms and docking. Throttle rides in the controls; targeting, planner,
        /// program, transfer and crew verbs stay with the host.
        /// </summary>
        internal static bool Forwards(Core.Sim.PilotActionKind kind) => kind is
            Core.Sim.PilotActionKind.ToggleEngineMaster or Core.Sim.PilotActionKind.Cutoff or Core.Sim.PilotActionKind.ForceEngineOff
            or Core.Sim.PilotActionKind.ToggleEngine or Core.Sim.PilotActionKind.ToggleRcs or Core.Sim.PilotActionKind.ToggleSas
            or Core.Sim.PilotActionKind.SasMode or Core.Sim.PilotActionKind.SasOffset or Core.Sim.PilotActionKind.SasAimAngle
            or Core.Sim.PilotActionKind.FireSeparator or Core.Sim.PilotActionKind.LaunchEscape or Core.Sim.PilotActionKind.FlightTermination
            or Core.Sim.PilotActionKind.DetonateBomb or Core.Sim.PilotActionKind.StageNext or Core.Sim.PilotActionKind.ActivateStage
            or Core.Sim.PilotActionKind.AdvanceParachutes or Core.Sim.PilotActionKind.CutParachutes or Core.Sim.PilotActionKind.AdvanceParachute
            or Core.Sim.PilotActionKind.CutParachute or Core.Sim.PilotActionKind.DeployParachutes or Core.Sim.PilotActionKind.DeployParachute
            or Core.Sim.PilotActionKind.SetParachutesDeployment or Core.Sim.PilotActionKind.SetParachuteDeployment
            or Core.Sim.PilotActionKind.JettisonFairing or Core.Sim.PilotActionKind.ToggleDeployable or Core.Sim.PilotActionKind.ToggleCargoBay
            or Core.Sim.PilotActionKind.ToggleWheel or Core.Sim.PilotActionKind.ToggleControlSurface or Core.Sim.PilotActionKind.ToggleGrabber
            or Core.Sim.PilotActionKind.ToggleJoint or Core.Sim.PilotActionKind.JointTarget or Core.Sim.PilotActionKind.Winch
            or Core.Sim.PilotActionKind.HingeTurnsTo or Core.Sim.PilotActionKind.HingeCwLimit or Core.Sim.PilotActionKind.HingeCcwLimit
            or Core.Sim.PilotActionKind.HingeTurnSpeed or Core.Sim.PilotActionKind.HingeReturnSpeed or Core.Sim.PilotActionKind.Undock;

        internal static bool ValidIdentifier(string id)
        {
            // Every char encodes to at least one UTF-8 byte, so more than 128 chars is rejected
            // before counting bytes; 100 two-byte chars pass here but give 200 bytes and fail
            // below.
            if (string.IsNullOrEmpty(id) || id.Length > MaximumIdentifierBytes) return false;
            // Control characters are rejected even though they encode validly.
            foreach (var c in id) if (char.IsControl(c)) return false;
            // The encoder throws on invalid input, so a string with an unpaired surrogate lands in
            // the catch and is rejected rather than encoded with a replacement.
            try { return Utf8.GetByteCount(id) <= MaximumIdentifierBytes; }
            catch (EncoderFallbackException) { return false; }
        }

        internal static int EntryBytes(in ForwardedPilotEntry entry)
        {
            // Zero marks an entry that WriteEntry will refuse.
            if (!entry.IsValid) return 0;
            // 3 covers the kind byte and two identifier length bytes; 24 is Pilot, Lease and Tick.
            // With two-byte ASCII pilot and vessel ids this is 3+2+2+24 = 31, so a controls entry
            // is 31+1+56 = 88 bytes, or 104 with a throttle.
            var common = 3 + Utf8.GetByteCount(entry.Binding.PilotId) + Utf8.GetByteCount(entry.Binding.VesselId) + 24;
            if (!entry.IsCommand) return common + 1 + 56 + (entry.ThrottleKnown ? 16 : 0);
            // The action's size is found by encoding it into scratch space of 1070 bytes, the same
            // cap TryReadEntry enforces on an action's length prefix.
            Span<byte> actionScratch = stackalloc byte[1070];
            // 8 for CommandId and 2 for the action length prefix.
            return common + 8 + 2 + PilotActionCodec.Write(actionScratch, entry.Action);
        }

        internal static void WriteHeader(Span<byte> destination, ulong domain, ulong epoch, int count)
        {
            // Same limits TryRead enforces, so a header written here is one the reader accepts.
            if (domain == 0 || epoch == 0 || count is < 1 or > MaximumEntries || destination.Length < HeaderBytes)
                throw new ArgumentException("Forwarded input header is invalid.");
            destination[0] = MessageKind; destination[1] = 0;
            BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)count);
            BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], domain);
            BinaryPrimitives.WriteUInt64LittleEndian(destination[12..], epoch);
        }

        internal static int WriteEntry(Span<byte> destination, in ForwardedPilotEntry entry)
        {
            // Sizing first validates the entry and ensures it fits before any byte is written.
            var byteCount = EntryBytes(entry);
            if (byteCount == 0 || destination.Length < byteCount) throw new ArgumentException("Forwarded input entry is invalid.");
            destination[0] = entry.IsCommand ? CommandEntry : ControlsEntry;
            var at = 1;
            at += WriteIdentifier(destination[at..], entry.Binding.PilotId);
            at += WriteIdentifier(destination[at..], entry.Binding.VesselId);
            BinaryPrimitives.WriteUInt64LittleEndian(destination[at..], entry.Binding.Pilot);
            BinaryPrimitives.WriteUInt64LittleEndian(destination[(at + 8)..], entry.Binding.Lease);
            BinaryPrimitives.WriteUInt64LittleEndian(destination[(at + 16)..], entry.Tick);
            at += 24;
            if (!entry.IsCommand)
            {
                destination[at++] = entry.ThrottleKnown ? ThrottleKnownFlag : (byte)0;
                var a = entry.Axes;
                BinaryPrimitives.WriteDoubleLittleEndian(destination[at..], a.Rotation);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 8)..], a.RcsTranslateX);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 16)..], a.RcsTranslateY);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 24)..], a.RcsYaw);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 32)..], a.WheelDrive);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 40)..], a.RcsScreenRotation);
                BinaryPrimitives.WriteDoubleLittleEndian(destination[(at + 48)..], a.JointRotation);
                at += 56;
                if (entry.ThrottleKnown)
                {
                    BinaryPrimitives.WriteDoubleLittleEndian(destination[at..], entry.Throttle);
                    BinaryPrimitives.WriteUInt64LittleEndian(destination[(at + 8)..], entry.ThrottleTick);
                    at += 16;
                }
                return at;
            }
            BinaryPrimitives.WriteUInt64LittleEndian(destination[at..], entry.CommandId); at += 8;
            // The action is written two bytes ahead and its length filled in afterwards, so no
            // separate sizing pass is needed here.
            var written = PilotActionCodec.Write(destination[(at + 2)..], entry.Action);
            BinaryPrimitives.WriteUInt16LittleEndian(destination[at..], (ushort)written);
            // Returns the bytes written for this entry, which is the offset of the next entry.
            return at + 2 + written;
        }

        private static int WriteIdentifier(Span<byte> destination, string id)
        {
            // Bytes go after a one-byte length slot; the count is stored as a single byte, which
            // holds identifiers within MaximumIdentifierBytes.
            var count = Utf8.GetBytes(id, destination[1..]);
            destination[0] = (byte)count;
            return 1 + count;
        }

        internal static bool TryRead(ReadOnlySpan<byte> packet, out ulong domain, out ulong epoch, List<ForwardedPilotEntry> entries)
        {
            // Outputs start zeroed and the list is emptied; domain and epoch are assigned before
            // the header checks, so on a false return they may hold parsed values.
            domain = epoch = 0; entries.Clear();
            if (!IsPacket(packet) || packet[1] != 0) return false;
            var count = BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]);
            domain = BinaryPrimitives.ReadUInt64LittleEndian(packet[4..]);
            epoch = BinaryPrimitives.ReadUInt64LittleEndian(packet[12..]);
            if (count < 1 || count > MaximumEntries || domain == 0UL || epoch == 0UL) return false;
            var at = HeaderBytes;
            for (var i = 0; i < count; i++)
            {
                // Any bad entry empties the list, so a failed read never leaves a partial result.
                if (!TryReadEntry(packet, ref at, out var entry)) { entries.Clear(); return false; }
                entries.Add(entry);
            }
            // Trailing bytes after the last entry reject the whole packet.
            if (at != packet.Length) { entries.Clear(); return false; }
            return true;
        }

        private static bool TryReadIdentifier(ReadOnlySpan<byte> packet, ref int at, out string id)
        {
            id = "";
            if (packet.Length - at < 1) return false;
            var n = packet[at];
            // A zero length, one above 128, or one running past the packet end is rejected before
            // decoding.
            if (n == 0 || n > MaximumIdentifierBytes || packet.Length - at - 1 < n) return false;
            // Utf8 throws on malformed sequences instead of substituting, and the catch turns that
            // into false.
            try { id = Utf8.GetString(packet.Slice(at + 1, n)); }
            catch (DecoderFallbackException) { return false; }
            at += 1 + n;
            // Decoded text must also pass ValidIdentifier, which rejects control characters.
            return ValidIdentifier(id);
        }

        private static bool TryReadEntry(ReadOnlySpan<byte> packet, ref int at, out ForwardedPilotEntry entry)
        {
            entry = default;
            if (packet.Length - at < 1) return false;
            var kind = packet[at]; if (kind is not (ControlsEntry or CommandEntry)) return false;
            // Parsing uses the local cursor b, copied to at only on success, so a failed entry
            // leaves at unchanged.
            var b = at + 1;
            if (!TryReadIdentifier(packet, ref b, out var pilot) || !TryReadIdentifier(packet, ref b, out var vessel) || packet.Length - b < 24) return false;
            var binding = new ForwardedBinding(pilot, vessel,
                BinaryPrimitives.ReadUInt64LittleEndian(packet[b..]), BinaryPrimitives.ReadUInt64LittleEndian(packet[(b + 8)..]));
            var tick = BinaryPrimitives.ReadUInt64LittleEndian(packet[(b + 16)..]); b += 24;
            if (kind == ControlsEntry)
            {
                if (packet.Length - b < 1 + 56) return false;
                // Any bit besides ThrottleKnownFlag rejects the entry, so flags is 0 or 1 from
                // here on.
                var flags = packet[b++]; if ((flags & ~ThrottleKnownFlag) != 0) return false;
                var a = new PilotControlAxes(
                    BinaryPrimitives.ReadDoubleLittleEndian(packet[b..]), BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 8)..]),
                    BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 16)..]), BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 24)..]),
                    BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 32)..]), BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 40)..]),
                    BinaryPrimitives.ReadDoubleLittleEndian(packet[(b + 48)..])); b += 56;
                // Without a known throttle, the throttle value and its tick stay zero.
                var known = flags == ThrottleKnownFlag; var throttle = 0D; var throttleTick = 0UL;
                if (known)
                {
                    if (packet.Length - b < 16) return false;
                    throttle = BinaryPrimitives.ReadDoubleLittleEndian(packet[b..]);
                    throttleTick = BinaryPrimitives.ReadUInt64LittleEndian(packet[(b + 8)..]); b += 16;
                }
                entry = new ForwardedPilotEntry(binding, tick, a, known, throttle, throttleTick, 0, default);
            }
            else
            {
                // Needs room for the command id and the two-byte length prefix.
                if (packet.Length - b < 8 + 2) return false;
                var commandId = BinaryPrimitives.ReadUInt64LittleEndian(packet[b..]);
                var length = BinaryPrimitives.ReadUInt16LittleEndian(packet[(b + 8)..]); b += 10;
                // A zero command id or a length above the 1070-byte cap is rejected, and the
                // action must decode from a slice of exactly length bytes.
                if (commandId == 0 || length > 1070 || packet.Length - b < length
                    || !PilotActionCodec.TryRead(packet.Slice(b, length), out var action)) return false;
                b += length;
                entry = ForwardedPilotEntry.Command(binding, tick, commandId, action);
            }
            // Final check through ForwardedPilotEntry.IsValid, the same test EntryBytes applies
            // when writing.
            if (!entry.IsValid) return false;
            at = b;
            return true;
        }

        /// <summary>
        /// No byte-order mark and throwOnInvalidBytes set, which is why the encode and decode calls
        /// above catch fallback exceptions.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
    }
