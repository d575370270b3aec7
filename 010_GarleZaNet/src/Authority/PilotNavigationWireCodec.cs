/*
 * Converts one pilot navigation state to and from bytes through the checkpoint object table, where
 * the navigation must be the first entry with id 1. Encode throws if registering it yields any
 * other id. TryDecode fails when the table does not decode or id 1 resolves to no navigation
 * state.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Wire form for one pilot navigation snapshot.</summary>
internal static class PilotNavigationWireCodec
{
    internal static byte[] Encode(PilotNavigationState navigation, SolarSystem system)
    {
        var writer = new CheckpointReferences.Writer(system);
        if (writer.Register(navigation) != 1)
            throw new InvalidOperationException("Pilot navigation must lead its reference table.");
        return CheckpointObjectTableCodec.Encode(writer);
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem system,
        out PilotNavigationState navigation)
    {
        navigation = null!;
        if (!CheckpointObjectTableCodec.TryDecode(bytes, system, out var reader) || reader is null)
            return false;
        navigation = reader.Resolve<PilotNavigationState>(1);
        return navigation is not null;
    }
}
