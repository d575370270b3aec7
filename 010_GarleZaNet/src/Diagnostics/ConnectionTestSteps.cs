/*
 * Builds the client's connection test as an ordered list of named steps, each with a time limit
 * and an async function that takes the shared ConnectionTestContext and returns a ProbeResult
 * built with ProbeBuilder. Steps hand state forward through the context, so the order in Default
 * matters. The device step stores CpuBaseline for the cpu step, the nat step stores UdpEchoTarget
 * for the relay step's loaded UDP echoes, and the relay step stores Lease for the ice and turn
 * steps. Each step reports progress through context.Stage, records details, tags and metrics, and
 * chooses Pass, Warn or Fail from fixed thresholds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Core;
using Loc = GarleZa.Loc;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// The client's own probes, measured from this game instead of from a backend's picture of
/// the world.
/// </summary>
public static class ConnectionTestSteps
{
    /// <summary>
    /// Datagrams in the idle UDP measurement. Sent one every <see cref="UdpEchoInterval"/>
    /// rather than all at once.
    /// </summary>
    internal const int UdpIdleEchoes = 100;

    // Public STUN servers, asked in this order.
    private static readonly (string Host, int Port)[] StunServers =
    {
        ("stun.cloudflare.com", 3478),
        ("stun.l.google.com", 19302),
        ("stun1.l.google.com", 19302)
    };

    // 100 ms between sends rather than back to back, so the idle sample is spread over
    // 10 seconds (see UdpIdleEchoes above).
    internal static readonly TimeSpan UdpEchoInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Passed to every echo series together with UdpEchoInterval, both in the idle run in NatAsync
    /// and in the loaded run that RelayAsync hands to RelayProbe.
    /// </summary>
    private static readonly TimeSpan UdpEchoDrain = TimeSpan.FromSeconds(1.5);

    private static TimeSpan Seconds(double seconds) => TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// The steps in the order they run, each with its time limit. The heavyweight benchmark
    /// goes last.
    /// </summary>
    public static IReadOnlyList<ProbeStep> Default() => new[]
    {
        new ProbeStep("device", Loc.T("This device"), Seconds(25), DeviceAsync),
        new ProbeStep("network", Loc.T("Network connection"), Seconds(15), NetworkAsync),
        new ProbeStep("api", Loc.T("Reaching the game service"), Seconds(40), ApiAsync),
        new ProbeStep("nat", Loc.T("NAT and UDP (direct connections)"), Seconds(30), NatAsync),
        new ProbeStep("relay", Loc.T("Relay speed and delay"), Seconds(80), RelayAsync),
        new ProbeStep("webrtc", Loc.T("WebRTC on this device"), Seconds(30), WebRtcAsync),
        new ProbeStep("ice", Loc.T("Finding routes to other players"), Seconds(30), IceAsync),
        new ProbeStep("turn", Loc.T("UDP relay route (the fallback)"), Seconds(40), TurnAsync),
        new ProbeStep("cpu", Loc.T("Hosting speed"), Seconds(30), CpuAsync)
    };

    /// <summary>
    /// Rounds to whole milliseconds using the invariant culture, so 12.6 becomes "13 ms" whatever
    /// the user's locale is. NaN or infinity becomes "n/a" instead of a number.
    /// </summary>
    private static string Ms(double value) =>
        double.IsFinite(value) ? string.Create(CultureInfo.InvariantCulture, $"{value:0} ms") : "n/a";

    /// <summary>
    /// Same pattern as Ms with one decimal place, so 2.345 becomes "2.3 Mbps" and a non-finite rate
    /// becomes "n/a".
    /// </summary>
    private static string Mbps(double value) =>
        double.IsFinite(value) ? string.Create(CultureInfo.InvariantCulture, $"{value:0.0} Mbps") : "n/a";

    /// <summary>
    /// Always passes. It reports the device snapshot and, as a side effect, runs a 1.2 second
    /// simulation benchmark on the thread pool so the UI thread is not blocked. The cancellation
    /// token goes to both Task.Run and the benchmark itself.
    /// </summary>
    private static async Task<ProbeResult> DeviceAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        DeviceSnapshot device = context.Device;
        // Stage updates the progress text shown while the step runs. Each step calls it before its
        // slow part.
        context.Stage(Loc.T("Timing the simulation on this device"));

        // A short run, kept as the baseline the hosting-speed step compares against.
        HostBenchmarkResult cpu =
            await Task.Run(() => HostBenchmark.Run(TimeSpan.FromSeconds(1.2), cancellation), cancellation)
                .ConfigureAwait(false);
        // CpuAsync divides its own realtime factor by this baseline's. If this assignment never
        // runs, CpuAsync falls back to HostBenchmarkResult.None.
        context.CpuBaseline = cpu;

        // Megabytes are shown as gigabytes with one decimal, so 16384 becomes "16.0 GB". Zero or a
        // negative value is treated as not known.
        string memory = device.MemoryMegabytes > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{device.MemoryMegabytes / 1024.0:0.0} GB")
            : Loc.T("unknown");

        // The Build arguments are the step id, its title, the status, a one-line summary and
        // advice; advice is null here because this step never warns.
        return new ProbeBuilder()
            .Detail(Loc.T("System"), device.Os)
            .Detail(Loc.T("Device"), device.Model)
            .Detail(Loc.T("Processor"), Loc.F("{0} ({1} threads)", device.Cpu, device.Cores))
            .Detail(Loc.T("Memory"), memory)
            .Detail(Loc.T("Graphics"), device.Gpu)
            .Detail(Loc.T("Game"), $"{device.AppVersion} ({device.Build})")
            .Detail(Loc.T("Data folder"), device.DataRoot)
            .Tag("mobile", device.IsMobile ? "yes" : "no")
            .Build("device", Loc.T("This device"), ProbeStatus.Pass,
                Loc.F("{0}, {1} threads, {2} memory", device.Os, device.Cores, memory), null);
    }

    /// <summary>
    /// Does no awaiting, so the result is wrapped in a completed task. Primary and VPN detection
    /// both take the interface list and the source addresses of internet routes, so a VPN adapter
    /// that is up but does not carry the default traffic is not treated as active.
    /// </summary>
    private static Task<ProbeResult> NetworkAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        IReadOnlyList<InterfaceInfo> interfaces = NetworkEnvironment.Describe();
        IReadOnlyList<IPAddress> sources = NetworkEnvironment.InternetRouteSources();
        InterfaceInfo? primary = NetworkEnvironment.Primary(interfaces, sources);
        InterfaceInfo? vpn = NetworkEnvironment.VpnCarryingTraffic(interfaces, sources);
        bool vpnActive = vpn is not null;

        // Counts VPN adapters that are up. This number only chooses between "none carrying
        // internet traffic" and "none seen" when no VPN carries the traffic.
        int vpnCount = 0;
        foreach (InterfaceInfo info in interfaces)
        {
            if (info.Kind == LinkKind.Vpn && info.IsUp)
            {
                vpnCount++;
            }
        }

        ProbeBuilder builder = new();
        foreach (InterfaceInfo info in interfaces)
        {
            // Interfaces that are down or have no address are left out of the details, but they
            // still count toward primary and VPN detection above.
            if (!info.IsUp || info.Addresses.Count == 0)
            {
                continue;
            }
            List<string> rendered = new();
            foreach (IPAddress address in info.Addresses)
            {
                // Only IPv4 addresses get the ClassifyV4 label in parentheses. IPv6 addresses are
                // shown as plain text.
                rendered.Add(address.AddressFamily == AddressFamily.InterNetwork
                    ? $"{address} ({NetworkEnvironment.ClassifyV4(address)})"
                    : address.ToString());
            }
            builder.Detail($"{info.Name} ({KindName(info.Kind)})", string.Join(", ", rendered), true);
        }

        // Unknown when there is no primary interface. That case is also the only one that fails
        // below.
        LinkKind primaryKind = primary?.Kind ?? LinkKind.Unknown;
        bool ipv6 = NetworkEnvironment.HasGlobalIpv6(interfaces);

        builder
            .Detail(Loc.T("Main connection"),
                primary is null ? Loc.T("none found") : $"{primary.Name} ({KindName(primaryKind)})")
            .Detail(Loc.T("VPN"), vpnActive ? Loc.F("active ({0})", vpn!.Name)
                : vpnCount > 0 ? Loc.T("none carrying internet traffic") : Loc.T("none seen"))
            .Detail("IPv6", ipv6 ? Loc.T("available") : Loc.T("not available"))
            .Tag("link", primaryKind.ToString())
            .Tag("vpn", vpnActive ? "yes" : "no");

        // No primary connection means Fail. Cellular or an active VPN means Warn, and anything
        // else passes. For example, Wi-Fi carried through a VPN gives Warn.
        ProbeStatus status = primary is null
            ? ProbeStatus.Fail
            : primaryKind == LinkKind.Cellular || vpnActive
                ? ProbeStatus.Warn
                : ProbeStatus.Pass;

        string summary = primary is null
            ? Loc.T("No working network connection was found.")
            : vpnActive ? Loc.F("{0} with a VPN", KindName(primaryKind)) : KindName(primaryKind);

        // Cellular advice wins over VPN advice when both apply. A plain link gets no advice.
        string? advice = primaryKind == LinkKind.Cellular
            ? Loc.T("Mobile networks sit behind carrier NAT and vary a lot, so they make a poor host.")
            : vpnActive
                ? Loc.T("A VPN changes the route, the NAT type and the delay of everything below.")
                : null;

        return Task.FromResult(builder.Build("network", Loc.T("Network connection"), status, summary, advice));
    }

    /// <summary>
    /// Any kind not listed here, including Unknown, is shown as "unknown type".
    /// </summary>
    private static string KindName(LinkKind kind) => kind switch
    {
        LinkKind.WiFi => Loc.T("Wi-Fi"),
        LinkKind.Ethernet => Loc.T("cable"),
        LinkKind.WiredOrWiFi => Loc.T("cable or Wi-Fi"),
        LinkKind.Cellular => Loc.T("mobile network"),
        LinkKind.Vpn => Loc.T("VPN"),
        LinkKind.Virtual => Loc.T("virtual"),
        _ => Loc.T("unknown type")
    };

    private static async Task<ProbeResult> ApiAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        context.Stage(Loc.T("Timing requests to the game service"));
        Uri target = new(new Uri(context.Device.ServiceUrl), "/download/latest.json");
        // Sends 12 requests. The returned value carries DNS, connect and first-request times,
        // statistics for the repeated requests, a connect result per address family, and an error.
        HttpLatency latency = await HttpLatencyProbe.RunAsync(target, 12, null, cancellation).ConfigureAwait(false);

        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Service"), target.Host)
            .Detail(Loc.T("Resolved to"), latency.Address ?? "n/a", true)
            .Detail(Loc.T("Name lookup"), Ms(latency.DnsMs))
            .Detail(Loc.T("Connection set-up"), Ms(latency.ConnectMs))
            .Detail(Loc.T("First request (with TLS)"), Ms(latency.FirstRequestMs))
            .Detail(Loc.T("Repeated requests"), latency.Requests.Describe());
        // Writes the request statistics as metrics with the "api" prefix, alongside the DNS and
        // connect timings that follow.
        latency.Requests.AddTo(builder, "api");
        builder.Metric("api_dns_ms", latency.DnsMs)
            .Metric("api_connect_ms", latency.ConnectMs);

        // Reads the interfaces again rather than reusing the network step's result, so this step
        // does not depend on that one having run.
        bool deviceHasIpv6 = NetworkEnvironment.HasGlobalIpv6(NetworkEnvironment.Describe());
        string ipv6State = Ipv6State(latency, deviceHasIpv6);

        // A family's line appears only when the latency probe returned a result for that family.
        if (latency.Ipv4 is not null)
        {
            builder.Detail(Loc.T("IPv4 connection"),
                DescribeFamily(latency.Ipv4, Loc.T("the service has no IPv4 address")));
        }
        if (latency.Ipv6 is not null)
        {
            // When Ipv6State reports "none" although the service did offer an IPv6 address, the
            // device had nothing to send from. That case is shown as a network without IPv6, not
            // as a failure.
            builder.Detail(Loc.T("IPv6 connection"),
                ipv6State == "none" && latency.Ipv6.Offered
                    ? Loc.T("this network has no IPv6")
                    : DescribeFamily(latency.Ipv6, Loc.T("the service has no IPv6 address")));
        }
        // The tag is written even on failure, so the IPv6 state is recorded whether or not the
        // service answered.
        builder.Tag("ipv6", ipv6State);

        // A failure still returns the builder with every detail gathered so far, so the timings
        // and IPv6 lines stay visible next to the error.
        if (latency.Error is not null)
        {
            return builder
                .Detail(Loc.T("Problem"), latency.Error)
                .Build("api", Loc.T("Reaching the game service"), ProbeStatus.Fail,
                    Loc.T("The game service could not be reached."),
                    Loc.T("Check the internet connection, a firewall, a proxy or a VPN."));
        }

        // The route counts as slow above a 150 ms median or 2% loss. A 160 ms median with no loss
        // is slow.
        bool slow = latency.Requests.MedianMs > 150 || latency.Requests.LossPercent > 2;

        // Broken IPv6 only warns: the game still connects over IPv4.
        string? advice = slow
            ? Loc.T("A slow or lossy route to the service makes joining and the relay slow too.")
            : ipv6State == "broken"
                ? Loc.T("IPv6 on this network does not reach the internet, so the game connects over IPv4. Restarting the router, or turning IPv6 off in its settings, fixes other apps that stall the same way.")
                : null;

        // Slow or broken IPv6 gives Warn. The summary gains ", IPv6 not working" only in the
        // broken case, as in "90 ms per request, 0% lost, IPv6 not working".
        return builder.Build("api", Loc.T("Reaching the game service"), slow || ipv6State == "broken"
                ? ProbeStatus.Warn
                : ProbeStatus.Pass,
            Loc.F("{0} per request, {1:0}% lost", Ms(latency.Requests.MedianMs), latency.Requests.LossPercent)
            + (ipv6State == "broken" ? Loc.T(", IPv6 not working") : ""),
            advice);
    }

    /// <summary>
    /// How this device's own IPv6 behaved in the api step. The distinction that matters is
    /// "advertised but does not work" against "this network never offered one": only the
    /// first is reported as broken.
    /// </summary>
    internal static string Ipv6State(HttpLatency latency, bool deviceHasIpv6)
    {
        // No IPv6 result from the probe at all.
        if (latency.Ipv6 is null)
        {
            return "unknown";
        }
        // The service has no IPv6 address, so nothing was tried.
        if (!latency.Ipv6.Offered)
        {
            return "none";
        }
        // The IPv6 connection worked, so the remaining checks are not needed.
        if (latency.Ipv6.Connected)
        {
            return "ok";
        }
        // The service offered an address this machine has nothing to send from, so the
        // failure says nothing about the machine.
        if (!deviceHasIpv6)
        {
            return "none";
        }
        // The IPv4 connection did not answer either, so nothing is known about IPv6 being the
        // cause and nothing will be said about it.
        if (latency.Ipv4?.Connected != true)
        {
            return "unknown";
        }
        // Reached only when the service offered IPv6, the IPv6 connect failed, the device has a
        // global IPv6 address and IPv4 did connect. Only this combination points at this network's
        // IPv6.
        return "broken";
    }

    /// <summary>
    /// Gives the supplied "not offered" text, or the connect time, or the error text, checked in
    /// that order.
    /// </summary>
    private static string DescribeFamily(FamilyConnect family, string notOffered)
    {
        if (!family.Offered)
        {
            return notOffered;
        }
        return family.Error is null ? Ms(family.Ms) : Loc.F("failed: {0}", family.Error);
    }

    /// <summary>
    /// The UDP test that matters: hole punching for a direct connection needs a NAT that hands
    /// out one stable public port per private port, independently of the destination. Also
    /// whether a UDP round trip, the thing a direct connection rides on, actually works.
    /// </summary>
    private static async Task<ProbeResult> NatAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // Queries the servers in StunServers, classifies the NAT from the mappings they report,
        // then times a series of UDP echoes on the same socket.
        context.Stage(Loc.T("Asking public servers what address they see"));

        // One socket for every query, on purpose, so the mappings can be compared.
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system pick a free port on every IPv4 interface. LocalEndPoint is read
        // after binding so the real port is known for the classifier and the details.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        IPEndPoint local = (IPEndPoint)socket.LocalEndPoint!;

        List<StunMapping> mappings = new();
        // The queries run one after another, each with a 2.5 second timeout, so three silent
        // servers take about 7.5 seconds. The mappings list keeps StunServers order, and the echo
        // loop below relies on that when it indexes StunServers by i.
        foreach ((string host, int port) in StunServers)
        {
            mappings.Add(await StunClient.BindAsync(socket, host, port, TimeSpan.FromSeconds(2.5), cancellation)
                .ConfigureAwait(false));
        }

        // Collects the addresses of every interface, including ones that are down, so the
        // classifier can compare the mapped address with local ones.
        var localAddresses = new List<IPAddress>();
        foreach (InterfaceInfo info in NetworkEnvironment.Describe())
        {
            localAddresses.AddRange(info.Addresses);
        }

        // Status, summary, advice, the NAT kind and port preservation all come from this
        // classification. The echo measurement below can only add to it.
        NatAssessment assessment = NatClassifier.Classify(mappings, local, localAddresses);

        ProbeBuilder builder = new();
        List<double> measured = new();
        // One detail per server, showing the mapped address and round trip on success, otherwise
        // the error or "no answer".
        foreach (StunMapping mapping in mappings)
        {
            builder.Detail(mapping.Server,
                mapping.Succeeded ? Loc.F("{0} in {1}", mapping.Mapped!, Ms(mapping.RoundTripMs)) : mapping.Error ?? Loc.T("no answer"),
                mapping.Succeeded);
            if (mapping.Succeeded)
            {
                measured.Add(mapping.RoundTripMs);
            }
        }
        builder.Detail(Loc.T("Local UDP port"), local.Port.ToString(CultureInfo.InvariantCulture), true)
            .Detail(Loc.T("Port kept by the NAT"), assessment.PortPreserved ? Loc.T("yes") : Loc.T("no"))
            .Tag("nat", assessment.Kind.ToString());
        // The median is recorded only when at least one server answered. The total number of
        // servers asked is also passed in.
        if (measured.Count > 0)
        {
            builder.Metric("stun_median_ms", LatencyStats.From(measured, mappings.Count).MedianMs);
        }

        // Start from the classifier's verdict. A bad echo result may downgrade Pass but never
        // improves anything.
        ProbeStatus status = assessment.Status;
        string summary = assessment.Summary;
        string? advice = assessment.Advice;

        // On the same socket, so the local port is the one a hosted session would have. The
        // first server that answered above and resolves is the one measured.
        for (int i = 0; i < mappings.Count; i++)
        {
            // Servers that did not answer the binding query are skipped, so the echo goes to a
            // server already known to reply.
            if (!mappings[i].Succeeded)
            {
                continue;
            }

            (string host, int port) = StunServers[i];
            // Resolves the name again, as IPv4 only to match the socket. If that fails, the next
            // answering server is tried.
            IPEndPoint? server = await StunClient.ResolveAsync(host, port, AddressFamily.InterNetwork, cancellation)
                .ConfigureAwait(false);
            if (server is null)
            {
                continue;
            }

            // RelayAsync reads this target for its loaded echo series. If no server answers and
            // resolves, it is not set here.
            context.UdpEchoTarget = server;
            context.Stage(Loc.T("Timing delay and lost packets over UDP"));

            // Datagrams spread out rather than fired back to back (see UdpIdleEchoes).
            LatencyStats udp = await StunClient.EchoSeriesAsync(socket, server, UdpIdleEchoes,
                UdpEchoInterval, UdpEchoDrain, cancellation).ConfigureAwait(false);
            udp.AddTo(builder, "udp_idle");
            builder.Detail(Loc.T("UDP delay (10 s of packets)"), udp.Describe());

            // The gap between the 95th percentile and the median measures delay spikes. With a 40
            // ms median and a 150 ms p95 the spread is 110 ms, over the 100 ms limit.
            double spread = udp.P95Ms - udp.MedianMs;
            if (udp.LossPercent > 2 || spread > 100 || udp.JitterMs > 30)
            {
                // The UDP figures are added to the summary whenever a threshold is crossed,
                // whatever the status.
                summary += " " + Loc.F("UDP delay {0:0} ms, up to {1:0} ms, {2:0.#}% lost.",
                    udp.MedianMs, udp.P95Ms, udp.LossPercent);
                // Only a passing status is lowered to Warn, together with new advice. An existing
                // Warn or Fail keeps the classifier's advice.
                if (status == ProbeStatus.Pass)
                {
                    status = ProbeStatus.Warn;
                    advice = Loc.T("Unsteady delay or lost packets show up as stutter and jumps for every player.");
                }
            }
            // Only the first server that answers and resolves is measured.
            break;
        }

        return builder.Build("nat", Loc.T("NAT and UDP (direct connections)"), status, summary, advice);
    }

    // --- WebRTC relay ---------------------------------------------------------------------

    private static async Task<ProbeResult> RelayAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // The relay client comes from a factory in the context. Any failure to create it is turned
        // into a Fail result.
        RelayClient client;
        try
        {
            context.Stage(Loc.T("Signing in to the multiplayer relay"));
            client = await context.RelayFactory().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException && !cancellation.IsCancellationRequested)
        {
            // OutOfMemoryException and exceptions thrown after cancellation are not caught here,
            // so cancellation still ends the step.
            return ProbeResult.Failed("relay", Loc.T("Relay speed and delay"),
                Loc.F("Could not prepare the relay connection: {0}", RelayProbe.Describe(exception)),
                Loc.T("The relay needs the game's online identity; check the internet connection."));
        }

        // UDP echoes to the server the NAT step measured, on a socket of their own, for the
        // delay while uploading.
        IPEndPoint? echoServer = context.UdpEchoTarget;
        // Without an echo target from the NAT step no function is passed, and the loaded UDP line
        // reads "not measured".
        Func<CancellationToken, Task<LatencyStats>>? echo = echoServer is null
            ? null
            : async token =>
            {
                using Socket socket = new(echoServer.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Each call makes its own socket, bound to the wildcard address of the target's
                // family so IPv4 and IPv6 targets both work.
                socket.Bind(new IPEndPoint(echoServer.AddressFamily == AddressFamily.InterNetwork
                    ? IPAddress.Any : IPAddress.IPv6Any, 0));
                // The count is derived from a three-second window: 3000 / 100 ms gives 30 echoes
                // at the usual interval.
                return await StunClient.EchoSeriesAsync(socket, echoServer,
                    3000 / (int)UdpEchoInterval.TotalMilliseconds,
                    UdpEchoInterval, UdpEchoDrain, token).ConfigureAwait(false);
            };

        // RelayProbe gets the Stage callback so it can report its own sub-stages, and it runs the
        // echo function while it uploads.
        RelayMeasurement measurement =
            await RelayProbe.RunAsync(client, context.Stage, cancellation, echo).ConfigureAwait(false);
        // Stored even when null. IceAsync and TurnAsync change behavior on whether a lease is
        // present.
        context.Lease = measurement.Lease;

        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Open a room"), Ms(measurement.RoomCreateMs))
            .Detail(Loc.T("Connect (host side)"), Ms(measurement.HostConnectMs))
            .Detail(Loc.T("Connect (guest side)"), Ms(measurement.GuestConnectMs))
            // Idle and loaded are separated on purpose: an unloaded connection tells us the
            // path, a loaded one tells us whether the connection floods its own uplink.
            .Detail(Loc.T("To the relay and back twice, idle"), measurement.Idle.Describe())
            .Detail(Loc.T("Upload speed (out to the relay and back)"), Mbps(measurement.UploadMbps))
            .Detail(Loc.T("UDP delay while uploading"),
                measurement.UdpUnderUpload.HasSamples
                    ? measurement.UdpUnderUpload.Describe()
                    : Loc.T("not measured (UDP did not answer)"))
            .Detail(Loc.T("Relay delay behind the upload"), measurement.UnderUpload.Describe())
            .Detail(Loc.T("UDP relay credentials"), measurement.Lease is null
                ? Loc.F("not available ({0})", measurement.LeaseReason ?? Loc.T("unknown reason"))
                : Loc.F("received in {0}", Ms(measurement.TurnLeaseMs)));

        // Idle, loaded-relay and loaded-UDP statistics are written with separate prefixes. The UDP
        // set is written only when it has samples.
        measurement.Idle.AddTo(builder, "relay_idle");
        measurement.UnderUpload.AddTo(builder, "relay_up");
        if (measurement.UdpUnderUpload.HasSamples)
        {
            measurement.UdpUnderUpload.AddTo(builder, "udp_loaded");
        }
        builder.Metric("relay_up_mbps", measurement.UploadMbps)
            .Metric("relay_room_ms", measurement.RoomCreateMs)
            .Metric("relay_connect_ms", measurement.GuestConnectMs);

        // Details and metrics are all recorded before the error check, so a failed run still keeps
        // whatever was measured.
        if (measurement.Error is not null)
        {
            return builder
                .Detail(Loc.T("Problem"), measurement.Error)
                .Build("relay", Loc.T("Relay speed and delay"), ProbeStatus.Fail,
                    Loc.F("The relay test could not finish: {0}", measurement.Error),
                    Loc.T("The relay is where games run when no direct connection works. Check the connection, a proxy or a firewall."));
        }

        // Half the idle median is used as the one-way delay: a 180 ms median gives 90 ms. Because
        // the limit is 150 ms, the warning starts at a median above 300 ms.
        double oneWayMs = measurement.Idle.MedianMs / 2;
        // Warns below 2 Mbps of upload, above 150 ms one way, or above 2% idle loss.
        bool sluggish = measurement.UploadMbps < 2 || oneWayMs > 150 || measurement.Idle.LossPercent > 2;

        return builder.Build("relay", Loc.T("Relay speed and delay"),
            sluggish ? ProbeStatus.Warn : ProbeStatus.Pass,
            Loc.F("About {0} to the relay and back, upload {1}", Ms(oneWayMs), Mbps(measurement.UploadMbps)));
    }

    // --- WebRTC on this device ------------------------------------------------------------

    private static async Task<ProbeResult> WebRtcAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // Whether the binding itself exists, before doing anything to it. A missing native library
        // is a faulty installation.
        WebRtcLibraryStatus library = WebRtcProbe.CheckLibrary();
        // The library line and its file location are recorded before the usability check, so they
        // appear in both outcomes.
        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Native library"), library.Usable ? Loc.T("loaded") : Loc.T("not available"))
            .Detail(Loc.T("Library file"), library.Location ?? Loc.T("not found next to the game"));

        // A library that cannot be used fails the step with the "missing" tag. IceAsync and
        // TurnAsync make the same check and skip.
        if (!library.Usable)
        {
            return builder
                .Detail(Loc.T("Problem"), library.Error ?? Loc.T("unknown"))
                .Tag("webrtc", "missing")
                .Build("webrtc", Loc.T("WebRTC on this device"), ProbeStatus.Fail,
                    Loc.T("The fast WebRTC connection is not available."),
                    Loc.T("Without it every packet goes through the slow relay. This build is missing its native library; update or reinstall the game."));
        }

        // The loopback test needs no relay credentials, so this step does not depend on the relay
        // step.
        context.Stage(Loc.T("Testing WebRTC on this device"));
        // No lease: this is peer to peer inside this device.
        WebRtcPath loopback = await WebRtcProbe.LoopbackAsync(cancellation).ConfigureAwait(false);

        // Tagged "ok" because the library loaded, even if the loopback connection below fails.
        loopback.Latency.AddTo(builder, "webrtc_loopback");
        builder.Tag("webrtc", "ok").Metric("webrtc_loopback_mbps", loopback.BulkMbps)
            .Detail(Loc.T("Connect (inside this device)"), Ms(loopback.ConnectMs))
            .Detail(Loc.T("Packet delay"), loopback.Latency.Describe())
            .Detail(Loc.T("Packet rate"), Mbps(loopback.BulkMbps));

        // A loopback failure only warns, because the library itself loaded.
        if (loopback.Error is not null)
        {
            return builder
                .Detail(Loc.T("Problem"), loopback.Error)
                .Build("webrtc", Loc.T("WebRTC on this device"), ProbeStatus.Warn,
                    Loc.F("WebRTC loaded, but a test connection inside this device failed: {0}", loopback.Error),
                    Loc.T("A security tool or a network driver may be interfering with local UDP."));
        }

        // Inside one device, more than 20 ms median or more than 2% loss counts as sluggish.
        bool sluggish = loopback.Latency.LossPercent > 2 || loopback.Latency.MedianMs > 20;
        return builder.Build("webrtc", Loc.T("WebRTC on this device"), sluggish ? ProbeStatus.Warn : ProbeStatus.Pass,
            Loc.F("Working: {0} inside this device, {1}", Ms(loopback.Latency.MedianMs), Mbps(loopback.BulkMbps)));
    }

    // --- ICE: can this device reach other players, and by which route ---------------------

    private static async Task<ProbeResult> IceAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // Skips only when a status object comes back and says the library cannot be used. A null
        // status lets the step go on.
        WebRtcLibraryStatus library = WebRtcProbe.CheckLibrary();
        if (library is not null && !library.Usable)
        {
            return ProbeResult.Skip("ice", Loc.T("Finding routes to other players"), Loc.T("WebRTC is not available."));
        }

        context.Stage(Loc.T("Gathering connection routes"));
        // Gathers candidates with the lease if the relay step left one. Without a lease, relay
        // candidates are reported as not requested.
        IceGathering gathering = await WebRtcProbe.GatherAsync(context.Lease, cancellation).ConfigureAwait(false);

        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Local routes"), gathering.Host.ToString(CultureInfo.InvariantCulture))
            .Detail(Loc.T("Public routes (STUN)"), gathering.ServerReflexive.ToString(CultureInfo.InvariantCulture))
            .Detail(Loc.T("Relay routes (TURN)"),
                context.Lease is null ? Loc.T("not requested")
                    : gathering.Relay.ToString(CultureInfo.InvariantCulture))
            .Detail(Loc.T("Public route found after"), Ms(gathering.FirstServerReflexiveMs))
            .Detail(Loc.T("Relay route found after"), Ms(gathering.FirstRelayMs));
        // Each public address gets its own detail, numbered from 1.
        for (int i = 0; i < gathering.PublicAddresses.Count; i++)
        {
            builder.Detail(Loc.F("Route {0}", i + 1), gathering.PublicAddresses[i], true);
        }
        builder.Metric("ice_srflx", gathering.ServerReflexive)
            .Metric("ice_relay", gathering.Relay);
        // The error is recorded but does not decide the status by itself. The candidate counts
        // below do.
        if (gathering.Error is not null)
        {
            builder.Detail(Loc.T("Problem"), gathering.Error);
        }

        // No public and no relay candidate means UDP gets out by neither path, so the step fails.
        if (gathering.ServerReflexive == 0 && gathering.Relay == 0)
        {
            return builder.Build("ice", Loc.T("Finding routes to other players"), ProbeStatus.Fail,
                Loc.T("No public or relay route could be found."),
                Loc.T("UDP to the internet looks blocked on this network."));
        }
        // A relay candidate but no public one warns, because only the relay fallback remains.
        if (gathering.ServerReflexive == 0)
        {
            return builder.Build("ice", Loc.T("Finding routes to other players"), ProbeStatus.Warn,
                Loc.T("Only a relay route was found: direct connections cannot be made from here."));
        }
        // Missing relay candidates only matter when a lease was available to request them.
        if (context.Lease is not null && gathering.Relay == 0)
        {
            return builder.Build("ice", Loc.T("Finding routes to other players"), ProbeStatus.Warn,
                Loc.T("A public route was found, but the UDP relay could not be reached."),
                Loc.T("If a direct connection fails there is no fallback route."));
        }

        // Passing summary, with the relay time included only when a relay candidate was found.
        return builder.Build("ice", Loc.T("Finding routes to other players"), ProbeStatus.Pass,
            gathering.Relay > 0
                ? Loc.F("Public route in {0}, relay route in {1}",
                    Ms(gathering.FirstServerReflexiveMs), Ms(gathering.FirstRelayMs))
                : Loc.F("Public route in {0}", Ms(gathering.FirstServerReflexiveMs)));
    }

    private static async Task<ProbeResult> TurnAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // Checks the library as IceAsync does, then requires the lease stored by the relay step;
        // either gap gives a skip rather than a failure.
        WebRtcLibraryStatus library = WebRtcProbe.CheckLibrary();
        if (library is not null && !library.Usable)
        {
            return ProbeResult.Skip("turn", Loc.T("UDP relay route (the fallback)"), Loc.T("WebRTC is not available."));
        }
        if (context.Lease is null)
        {
            return ProbeResult.Skip("turn", Loc.T("UDP relay route (the fallback)"),
                Loc.T("No UDP relay credentials were available."));
        }

        context.Stage(Loc.T("Connecting through the UDP relay"));
        // Opens a WebRTC connection forced through the relay with the lease's credentials and
        // measures delay and transfer rate over it.
        WebRtcPath path = await WebRtcProbe.RelayedAsync(context.Lease, cancellation).ConfigureAwait(false);

        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Connect through the relay"), Ms(path.ConnectMs))
            .Detail(Loc.T("Packet delay"), path.Latency.Describe())
            .Detail(Loc.T("Transfer rate"), Mbps(path.BulkMbps));
        path.Latency.AddTo(builder, "turn");
        builder.Metric("turn_connect_ms", path.ConnectMs).Metric("turn_mbps", path.BulkMbps);

        // A connection failure is Fail, since the fallback route is then unavailable.
        if (path.Error is not null)
        {
            return builder.Detail(Loc.T("Problem"), path.Error)
                .Build("turn", Loc.T("UDP relay route (the fallback)"), ProbeStatus.Fail,
                    Loc.F("Could not connect through the UDP relay: {0}", path.Error),
                    Loc.T("Players who cannot connect directly will have no fast route. UDP may be blocked here."));
        }

        // Same limits as the api step: above a 150 ms median or above 2% loss warns.
        bool sluggish = path.Latency.MedianMs > 150 || path.Latency.LossPercent > 2;
        return builder.Build("turn", Loc.T("UDP relay route (the fallback)"),
            sluggish ? ProbeStatus.Warn : ProbeStatus.Pass,
            Loc.F("{0} through the relay, {1}", Ms(path.Latency.MedianMs), Mbps(path.BulkMbps)));
    }

    private static async Task<ProbeResult> CpuAsync(ConnectionTestContext context, CancellationToken cancellation)
    {
        // Runs a 2 second benchmark, longer than the 1.2 second baseline from DeviceAsync, and
        // compares the two to detect slowdown over the whole test.
        context.Stage(Loc.T("Timing the simulation again"));
        HostBenchmarkResult result =
            await Task.Run(() => HostBenchmark.Run(TimeSpan.FromSeconds(2), cancellation), cancellation).ConfigureAwait(false);

        // HostBenchmarkResult.None stands in when the device step stored no baseline.
        HostBenchmarkResult baseline = context.CpuBaseline ?? HostBenchmarkResult.None;
        // The ratio is NaN unless the baseline factor is finite and positive. A baseline of 8.0
        // against 5.0 now gives 0.625, shown as 63%.
        double throttleRatio = double.IsFinite(baseline.RealtimeFactor) && baseline.RealtimeFactor > 0
            ? result.RealtimeFactor / baseline.RealtimeFactor : double.NaN;

        ProbeBuilder builder = new ProbeBuilder()
            .Detail(Loc.T("Test world"), Loc.F("{0} craft in orbit", result.Vessels))
            .Detail(Loc.T("Time per simulation step"), Loc.F("{0:0.00} ms (95th {1:0.00} ms)", result.MeanMs, result.P95Ms))
            .Detail(Loc.T("Speed against real time"),
                string.Create(CultureInfo.InvariantCulture, $"{result.RealtimeFactor:0.0}x"))
            .Detail(Loc.T("Speed vs start of the test"),
                double.IsFinite(throttleRatio)
                    ? string.Create(CultureInfo.InvariantCulture, $"{throttleRatio * 100:0}%")
                    : "n/a")
            .Metric("cpu_realtime_factor", result.RealtimeFactor)
            .Metric("cpu_mean_ms", result.MeanMs)
            .Metric("cpu_p95_ms", result.P95Ms)
            .Metric("cpu_throttle_ratio", throttleRatio);

        // Judged by how far above real time the simulation runs; 1.0 is exactly real time.
        bool slowed = result.RealtimeFactor < 3 || (double.IsFinite(throttleRatio) && throttleRatio < 0.7);
        // Below 1.5x real time fails. Below 3x, or a ratio under 0.7, warns. So 2.0x gives Warn
        // and 1.2x gives Fail, and any failing result also carries the advice.
        bool unusable = result.RealtimeFactor < 1.5;

        return builder.Build("cpu", Loc.T("Hosting speed"),
            unusable ? ProbeStatus.Fail : slowed ? ProbeStatus.Warn : ProbeStatus.Pass,
            Loc.F("The world runs {0:0.0}x faster than real time", result.RealtimeFactor),
            slowed
                ? Loc.T("A host runs the whole shared world, so spare speed is what lets other players join.")
                : null);
    }
}
