using System.Net;
using System.Net.NetworkInformation;

namespace GarleZa.Net.Diagnostics;

/// <summary>A network link observed on this device, reduced to what the Network panel draws.</summary>
/// <param name="Name">OS name of the adapter - the only stable identifier to bind a detected link to a user entry.</param>
/// <param name="Kind">The guessed kind of link - never authoritative.</param>
/// <param name="IsUp">Whether the OS reports the adapter as operational.</param>
/// <param name="HasGateway">
/// <c>true</c>/<c>false</c> when it could be determined, <c>null</c> otherwise: on some platforms
/// <see cref="NetworkInterface.GetIPProperties"/> cannot be read at all and says nothing either way.
/// </param>
/// <param name="SpeedMbps">Negotiated speed in Mbps, or <c>null</c> when not reported.</param>
/// <param name="Addresses">Every unicast address except link-local ones.</param>
public sealed record InterfaceInfo(
    string Name,
    LinkKind Kind,
    bool IsUp,
    bool? HasGateway,
    long? SpeedMbps,
    IReadOnlyList<IPAddress> Addresses);

/// <summary>
/// Observes the device's network links and says which one is carrying traffic.
/// </summary>
/// <remarks>
/// <para>
/// Every fact below is a guess. <see cref="LinkKind"/> is name-and-type guessing, and "carrying
/// traffic" is inferred from route sources, not confirmed.
/// </para>
/// </remarks>
public static class NetworkEnvironment
{
    /// <summary>Well-known public endpoints the OS must route through to reach the Internet.</summary>
    /// <remarks>
    /// A UDP "connect" transmits nothing - for UDP <c>connect()</c> only fixes the default
    /// destination and asks the kernel which source address it would use, so no packet leaves the
    /// device and no DNS round-trip is needed (and 1.1.1.1 is no resolver lookup for a numeric literal).
    /// </remarks>
    private static readonly IPAddress PublicV4 = IPAddress.Parse("1.1.1.1");
    private static readonly IPAddress PublicV6 = IPAddress.Parse("2606:4700:4700::1111");

    /// <summary>
    /// Describe every non-loopback interface. Never throws: a probe this tool watches must never be the
    /// thing that fails, so an adapter the OS refuses to describe is simply omitted.
    /// </summary>
    public static IReadOnlyList<InterfaceInfo> Describe()
        => Describe(NetworkInterface.GetAllNetworkInterfaces);

    /// <summary>Seam for tests.</summary>
    internal static IReadOnlyList<InterfaceInfo> Describe(Func<NetworkInterface[]> adapters)
    {
        var found = new List<InterfaceInfo>();

        NetworkInterface[] all;
        try
        {
            all = adapters();
        }
        catch (Exception ex) when (IsProbeFailure(ex))
        {
            // Failing to list adapters yields the same empty result as a device with none.
            return found;
        }

        foreach (NetworkInterface nic in all)
        {
            try
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var addresses = new List<IPAddress>();
                bool? hasGateway = null;
                // Kept outside the try so the gateway step can tell "could not read" from "read,
                // nothing there".
                IPInterfaceProperties? properties = null;

                try
                {
                    // If this throws, addresses stays empty and properties stays null. If the
                    // unicast loop throws partway, the addresses read so far are kept.
                    properties = nic.GetIPProperties();
                    foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                        if (!IsLinkLocal(unicast.Address))
                            addresses.Add(unicast.Address);
                }
                catch (Exception ex) when (IsProbeFailure(ex)) { }

                try
                {
                    // Null only when GetIPProperties threw, so an unreadable adapter keeps
                    // HasGateway null. A readable one with no gateways gets false.
                    if (properties is not null)
                    {
                        bool any = false;
                        foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                            if (!gateway.Address.Equals(IPAddress.Any)
                                && !gateway.Address.Equals(IPAddress.IPv6Any))
                                any = true;
                        hasGateway = any;
                    }
                }
                catch (Exception ex) when (IsProbeFailure(ex)) { }

                long? speedMbps = null;
                try
                {
                    // Speed is in bits per second, and zero or negative means not reported.
                    // Division truncates: 866_700_000 becomes 866, and anything under 1_000_000
                    // becomes 0 rather than null.
                    if (nic.Speed > 0)
                        speedMbps = nic.Speed / 1_000_000;
                }
                catch (Exception ex) when (IsProbeFailure(ex)) { }

                // An unreadable status counts as down, which keeps the adapter out of Primary and
                // HasGlobalIpv6.
                bool isUp = false;
                try
                {
                    isUp = nic.OperationalStatus == OperationalStatus.Up;
                }
                catch (Exception ex) when (IsProbeFailure(ex)) { }

                // Name and GuessKind sit outside the inner tries, so a probe failure here drops
                // this adapter through the outer catch.
                found.Add(new InterfaceInfo(
                    nic.Name,
                    GuessKind(nic.Name, nic.NetworkInterfaceType),
                    isUp,
                    hasGateway,
                    speedMbps,
                    addresses));
            }
            catch (Exception ex) when (IsProbeFailure(ex))
            {
                // One adapter this OS will not describe costs that adapter, never the rest.
            }
        }

        return found;
    }

    /// <summary>
    /// Only these four exception types are absorbed by the callers above; any other type
    /// propagates.
    /// </summary>
    internal static bool IsProbeFailure(Exception exception)
        => exception is NetworkInformationException
                     or PlatformNotSupportedException
                     or UnauthorizedAccessException
                     or IOException;

    /// <summary>
    /// Guess a link's kind from its OS name and type.
    /// Name-first, because plenty of real adapters are typed <c>Unknown</c>/<c>GenericModem</c>/<c>Tunnel</c>
    /// regardless of what they actually ride over (Android's <c>v4-rmnet_data*</c>, for instance).
    /// The type is only consulted when the name is inconclusive.
    /// </summary>
    public static LinkKind GuessKind(string name, NetworkInterfaceType type)
        => GuessKind(name, type, OperatingSystem.IsMacOS(), OperatingSystem.IsIOS());

    /// <summary>
    /// The platform flags are parameters so the Apple branches can be exercised on any OS.
    /// </summary>
    internal static LinkKind GuessKind(string name, NetworkInterfaceType type, bool mac, bool iphone)
    {
        // Invariant lowering with ordinal prefixes keeps the current culture out of the match.
        string lower = name.ToLowerInvariant();

        // Virtual overlays first: a "wireguard" / "tailscale0" name must never read as a radio.
        if (StartsWithAny(lower, "tun", "utun", "wg", "tap", "ppp", "ipsec", "gpd", "tailscale", "zt", "nordlynx", "proton"))
            return LinkKind.Vpn;

        // Order matters: this runs before the cellular check so that "rmnet_data_ipa" reads as
        // Virtual rather than matching the cellular "rmnet" prefix.
        if (StartsWithAny(lower, "docker", "veth", "br-", "bridge", "vmnet", "vboxnet", "virbr",
                          "vethernet", "awdl", "llw", "ap", "anpi", "p2p", "dummy", "rmnet_data_ipa"))
            return LinkKind.Virtual;

        if (StartsWithAny(lower, "rmnet", "ccmni", "pdp", "wwan", "cellular", "usb", "v4-rmnet", "mobile"))
            return LinkKind.Cellular;

        if (StartsWithAny(lower, "wlan", "wifi", "wi-fi", "wl"))
            return LinkKind.WiFi;

        // Apple's wired "ethernet" is "en" too on both macOS and iOS - Wi-Fi is en0 on iOS.
        if ((mac || iphone) && lower.StartsWith("en", StringComparison.Ordinal)
            && type != NetworkInterfaceType.Wireless80211)
        {
            // On iOS only en0 is taken as Wi-Fi. An "en" typed Wireless80211 skips this branch and
            // reaches WiFi through the type switch.
            return iphone && lower == "en0" ? LinkKind.WiFi : LinkKind.WiredOrWiFi;
        }

        // Name told us nothing: fall back on what the OS claims the interface type is.
        return type switch
        {
            NetworkInterfaceType.Wireless80211 => LinkKind.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet => LinkKind.Ethernet,
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => LinkKind.Cellular,
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => LinkKind.Vpn,
            _ => LinkKind.Unknown
        };
    }

    /// <summary>
    /// Returns on the first matching prefix; with no prefixes it returns false.
    /// </summary>
    private static bool StartsWithAny(string text, params string[] prefixes)
    {
        foreach (string prefix in prefixes)
            if (text.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// The interface actually carrying traffic, or <c>null</c> when no suitable up interface can be found.
    /// </summary>
    /// <remarks>
    /// Route sources first: <see cref="InternetRouteSources"/> names the source IP this device uses to
    /// reach a real Internet address, and the up, non-VPN, non-virtual interface carrying that IP
    /// <em>is</em> the one traffic actually leaves through.
    /// Otherwise the best-ranked up, non-virtual link wins; a link known to have no gateway is skipped,
    /// as is one whose gateway is unknown and which holds no address.
    /// </remarks>
    /// <param name="interfaces">From <see cref="Describe()"/>.</param>
    /// <param name="routeSources">
    /// Source IPs of the current routes to the Internet, from <see cref="InternetRouteSources"/>.
    /// Pass <c>null</c> to fall back on ranking alone.
    /// </param>
    public static InterfaceInfo? Primary(
        IReadOnlyList<InterfaceInfo> interfaces,
        IReadOnlyList<IPAddress>? routeSources = null)
    {
        if (routeSources is not null)
        {
            // Sources are tried in the order given, then interfaces in list order, so the first
            // source that matches wins. VPN links never match here; a VPN-routed source falls
            // through to ranking, where a VPN scores lowest.
            foreach (IPAddress source in routeSources)
                foreach (InterfaceInfo nic in interfaces)
                    if (nic.IsUp && nic.Kind is not (LinkKind.Vpn or LinkKind.Virtual))
                        foreach (IPAddress a in nic.Addresses)
                            if (SameAddress(a, source))
                                return nic;
        }

        InterfaceInfo? best = null;
        // Starting below every rank lets even a VPN at rank 1 be chosen when it is the only
        // candidate.
        int bestRank = -1;

        foreach (InterfaceInfo nic in interfaces)
        {
            if (!nic.IsUp || nic.Kind == LinkKind.Virtual)
                continue;
            if (nic.HasGateway == false)
                continue;
            // An unknown gateway is given the benefit of the doubt only if the link holds at least
            // one address.
            if (nic.HasGateway is null && nic.Addresses.Count == 0)
                continue;

            int rank = nic.Kind switch
            {
                LinkKind.Ethernet => 5,
                LinkKind.WiredOrWiFi => 5,   // generic en on macOS/iOS - plausibly the live link
                LinkKind.WiFi => 4,
                LinkKind.Cellular => 3,
                LinkKind.Unknown => 2,
                _ => 1                       // Vpn only if nothing better carries traffic
            };

            // Strict comparison means that on equal rank the interface earlier in the list wins.
            if (rank > bestRank)
            {
                best = nic;
                bestRank = rank;
            }
        }

        return best;
    }

    /// <summary>
    /// The source IPs of the routes this device currently uses to reach two well-known public
    /// endpoints - one per family. See <see cref="PublicV4"/>/<see cref="PublicV6"/> for why no
    /// packet is transmitted and why numeric literals keep resolution out of the measurement.
    /// Never throws: a platform with no route information simply yields fewer or no results.
    /// </summary>
    public static IReadOnlyList<IPAddress> InternetRouteSources()
    {
        var sources = new List<IPAddress>();

        // IPv4 is probed first, so a v4 source always precedes a v6 one, and Primary tries it
        // first.
        foreach (IPAddress dest in new[] { PublicV4, PublicV6 })
        {
            try
            {
                using var socket = new System.Net.Sockets.Socket(
                    dest.AddressFamily,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);

                // No datagram is sent - for UDP connect() only picks the route and records its source.
                socket.Connect(new IPEndPoint(dest, 53));

                // An unspecified local address means no source was chosen, so it is not reported.
                if (socket.LocalEndPoint is IPEndPoint local
                    && !local.Address.Equals(IPAddress.Any)
                    && !local.Address.Equals(IPAddress.IPv6Any))
                {
                    sources.Add(local.Address);
                }
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException || IsProbeFailure(ex))
            {
                // No route to that family (no IPv6, radio off) - that is an answer, not an error.
            }
        }

        return sources;
    }

    /// <summary>
    /// The VPN interface, of those present, that owns any of <paramref name="routeSources"/> - which is
    /// to say, the one actually carrying traffic right now. <c>null</c> when none does (split-tunnel
    /// empty, VPN connected but routing something else, or no VPN interface present at all).
    /// </summary>
    public static InterfaceInfo? VpnCarryingTraffic(
        IReadOnlyList<InterfaceInfo> interfaces,
        IReadOnlyList<IPAddress> routeSources)
    {
        foreach (InterfaceInfo nic in interfaces)
        {
            // A VPN that is down is never reported, even if it still holds a matching address.
            if (nic.Kind != LinkKind.Vpn || !nic.IsUp)
                continue;

            foreach (IPAddress source in routeSources)
                foreach (IPAddress address in nic.Addresses)
                    if (SameAddress(address, source))
                        return nic;
        }

        return null;
    }

    /// <summary>
    /// Compares raw bytes and family only. An IPv4-mapped IPv6 address never matches its IPv4 form,
    /// and no IPv6 scope ID takes part.
    /// </summary>
    private static bool SameAddress(IPAddress a, IPAddress b)
        => a.AddressFamily == b.AddressFamily && a.GetAddressBytes().AsSpan().SequenceEqual(b.GetAddressBytes());

    /// <summary>True for 169.254/16 (APIPA), fe80::/10 and IPv6 site-local - none is usable local connectivity.</summary>
    public static bool IsLinkLocal(IPAddress address)
    {
        // Site-local (fec0::/10) is treated like link-local and dropped as well.
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;

        byte[] b = address.GetAddressBytes();
        // IPv4 bytes are always four long; the length guard only matters for any other family
        // reaching here.
        return b is { Length: >= 2 } && b[0] == 169 && b[1] == 254;
    }

    /// <summary>IPv4 range label - <c>private</c>, <c>carrier-grade shared</c> (CGNAT), or <c>public</c>.</summary>
    public static string ClassifyV4(IPAddress address)
    {
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return "n/a";

        byte[] b = address.GetAddressBytes();
        if (b[0] == 10
            || b[0] == 172 && b[1] >= 16 && b[1] <= 31
            || b[0] == 192 && b[1] == 168)
            return Loc.T("private");
        // 100.64/10 - shared address space used by carrier-grade NAT.
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            return Loc.T("carrier-grade shared");
        return Loc.T("public");
    }

    /// <summary>
    /// True when some up, non-virtual interface holds a global-scope IPv6 (2000::/3).
    /// Link-local is not enough - a ULA (fc00::/7) is private locally and routes nowhere
    /// near v6 Internet, so it reads as "no" too, same as absence.
    /// </summary>
    public static bool HasGlobalIpv6(IReadOnlyList<InterfaceInfo> interfaces)
    {
        foreach (InterfaceInfo nic in interfaces)
        {
            // VPN links are counted here; only Virtual ones are skipped.
            if (!nic.IsUp || nic.Kind == LinkKind.Virtual)
                continue;

            foreach (IPAddress address in nic.Addresses)
            {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                    continue;
                if (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6Multicast)
                    continue;

                // 2000::/3 means the top three bits are 001, so the first byte is 0x20-0x3F:
                // 2606:4700:: passes (0x26), fd00:: does not (0xFD).
                byte first = address.GetAddressBytes()[0];
                if (first >= 0x20 && first <= 0x3F)
                    return true;
            }
        }
        return false;
    }
}
