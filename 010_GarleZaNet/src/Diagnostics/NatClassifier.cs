using GarleZa;
using System.Net;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// What the NAT around this device is, by comparing the answers several STUN servers give about
/// it: Open, friendly, or symmetric.
/// </summary>
/// <remarks>
/// This is the single most useful fact about a game's connectivity: a friendly NAT means a
/// friend's address and port can reach you once you have tried to reach them; a symmetric NAT
/// means they usually cannot.
/// </remarks>
public static class NatClassifier
{
    /// <summary>
    /// Reads the consensus of the discovery answers; the first observed endpoint is the one the
    /// others are compared with.
    /// </summary>
    public static NatAssessment Classify(
        IReadOnlyList<StunMapping> mappings, IPEndPoint local, IReadOnlyCollection<IPAddress> localAddresses)
    {
        // Servers that gave no mapping are dropped, and order is kept so the first answer stays
        // the reference.
        var observed = new List<IPEndPoint>();
        foreach (StunMapping mapping in mappings)
            if (mapping.Mapped != null)
                observed.Add(mapping.Mapped);

        if (observed.Count == 0)
        {
            return new NatAssessment(NatKind.Blocked, false, ProbeStatus.Fail,
                Loc.T("No STUN server answered over UDP."),
                Loc.T("UDP looks blocked (a strict firewall, a school or work network, or a VPN). Direct connections will not work, so multiplayer falls back to the slower relay."));
        }

        var first = observed[0];
        // Port preservation is judged from the first answer alone.
        bool portPreserved = first.Port == local.Port;

        // If the public address is one of this device's own, the socket is not translated at all.
        bool atLocal = false;
        foreach (IPAddress address in localAddresses)
            if (address.Equals(first.Address))
                atLocal = true;

        // A public address outright: the socket is not translated at all, there is nothing to
        // classify.
        if (atLocal)
        {
            return new NatAssessment(NatKind.Open, portPreserved, ProbeStatus.Pass,
                Loc.T("This device has a public address: no NAT in the way."),
                Loc.T("Friends can connect directly. This is the best case for hosting."));
        }

        // With a single answer behind a NAT there is nothing to compare, so the NAT type stays
        // unknown.
        if (observed.Count < 2)
        {
            return new NatAssessment(NatKind.Unknown, portPreserved, ProbeStatus.Warn,
                Loc.T("Behind a NAT, but only one STUN server answered, so its type could not be compared."),
                Loc.T("Run the test again; if it stays like this the network may filter some UDP traffic."));
        }

        // A friendly NAT maps one local endpoint to the same public address and port no matter
        // where the packet is headed, so every server reports the same endpoint.
        bool portStable = observed.All(endPoint => endPoint.Port == first.Port);
        // A change of address also rules out a friendly NAT, even when the port stays the same.
        bool addressStable = observed.All(endPoint => endPoint.Address.Equals(first.Address));

        if (portStable && addressStable)
        {
            return new NatAssessment(NatKind.EndpointIndependent, portPreserved, ProbeStatus.Pass,
                Loc.T("Behind a NAT that keeps one public port for every destination (friendly)."),
                Loc.T("Direct connections should work for most players."));
        }

        // Any difference in port or address lands here. The summary only says which of the two
        // changed.
        return new NatAssessment(NatKind.PerDestination, portPreserved, ProbeStatus.Warn,
            addressStable
                ? Loc.T("Behind a NAT that picks a new public port for every destination (symmetric).")
                : Loc.T("The public address changes with the destination (several exits, or carrier-grade NAT)."),
            Loc.T("Direct connections between two such networks usually fail, so players will often fall back to the relay. Hosting from here works best when friends have friendly networks, or from a different network."));
    }
}
