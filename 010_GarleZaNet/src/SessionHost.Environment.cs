/*
 * Nested SessionHost types for the environment. MeteorFlight records a released rock, its target,
 * who released it and when. PreparedEnvironmentCheckpoint encodes and packs a view's checkpoint in
 * its constructor. Before its payload is used, Require confirms the view, address and content are
 * unchanged, and CountFirstActivation answers true only once.
 */
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    internal readonly partial record struct AuthorityMotionPublication;

    private readonly struct MeteorFlight
    {
        public readonly string RockId;
        public readonly string TargetId;
        public readonly string By;
        public readonly double ReleasedAt;
        public MeteorFlight(string rockId, string targetId, string by, double releasedAt)
        {
            RockId = rockId; TargetId = targetId; By = by; ReleasedAt = releasedAt;
        }
    }

    /// <summary>The view is retained because the host rejects a result after its
    /// world/content boundary changes.</summary>
    internal sealed class PreparedEnvironmentCheckpoint
    {
        internal readonly EncounterSimulator View;
        internal readonly Authority.EncounterCheckpointAddress Address;
        internal readonly Authority.EncounterContentContext Content;
        internal readonly CheckpointPayload Payload;
        private bool _counted;

        internal PreparedEnvironmentCheckpoint(EncounterSimulator view,
            Authority.EncounterCheckpointAddress address)
        {
            View = view;
            Address = address;
            // Content is captured from the view before encoding, so Require can later test it with
            // IsCurrent.
            Content = new(view.CheckpointSimulator());
            byte[] raw = AdmittedEncounterCheckpointCodec.Encode(view, Content, address);
            Payload = new(PayloadCompression.Pack(raw));
        }

        internal void Require(EncounterSimulator view, Authority.EncounterCheckpointAddress address)
        {
            // The view must be the very same instance, not merely an equal one, and the address
            // and content must still match.
            if (!ReferenceEquals(View, view) || Address != address ||
                !Content.IsCurrent(view.CheckpointSimulator()))
                throw new InvalidOperationException(
                    "Prepared environment payload belongs to another boundary.");
        }

        /// <summary>First successful client activation counts exactly once.</summary>
        internal bool CountFirstActivation()
        {
            // Returns true on the first call only; every later call returns false.
            if (_counted) return false;
            _counted = true;
            return true;
        }
    }
}
