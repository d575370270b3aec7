
namespace GarleZa.Net.Diagnostics;

/// <summary>
/// A plain-English judgement of whether a network can host an armature world, with the numbers
/// each step produced and the concrete changes a player can make. Pure functions over probe
/// results, so the advice is tested without a network.
/// </summary>
public sealed record HostVerdict(
    HostLevel Level,
    string Headline,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Advice)
{
    /// <summary>A sustained upload below this cannot carry even a small group.</summary>
    internal const double MinimumUploadMbps = 2.0;

    /// <summary>An upload above this carries a busy world and friends joining at once.</summary>
    internal const double GoodUploadMbps = 5.0;

    /// <summary>Extra delay while the device is also uploading bulk data, above which hosting suffers.</summary>
    internal const double MaximumLoadedDelayGrowthMs = 400.0;

    /// <summary>Extra one-way delay while loaded that is worth mentioning.</summary>
    internal const double NoticeableLoadedDelayGrowthMs = 150.0;

    /// <summary>A median one-way delay above this is slow enough that a player feels it on their own movement.</summary>
    internal const double SlowMedianMs = 150.0;

    /// <summary>A median one-way delay above this is worth mentioning.</summary>
    internal const double NoticeableMedianMs = 80.0;

    /// <summary>Packet loss above this makes every remote player's motion jump.</summary>
    internal const double MaximumLossPercent = 2.0;

    /// <summary>Packet loss above this is worth mentioning.</summary>
    internal const double NoticeableLossPercent = 0.5;

    /// <summary>One-way delay spikes above this show up as visible stutters.</summary>
    internal const double SpikeMajorMs = 100.0;

    /// <summary>Delay spikes above this are worth mentioning.</summary>
    internal const double SpikeMinorMs = 40.0;

    /// <summary>One-way delay jitter above this shows up as players running ahead and snapping back.</summary>
    internal const double JitterMajorMs = 30.0;

    /// <summary>Delay jitter above this is worth mentioning.</summary>
    internal const double JitterMinorMs = 15.0;

    /// <summary>Below this the world simulation cannot run at real speed on this device, however good the network.</summary>
    internal const double MinimumRealtimeFactor = 1.5;

    /// <summary>Above this the device can host a busy world and friends joining at the same time.</summary>
    internal const double GoodRealtimeFactor = 3.0;

    /// <summary>Below this ratio the processor slowed down during the test, usually from heat or battery saving.</summary>
    internal const double MinimumThrottleRatio = 0.7;

    /// <summary>Per-player upload, in kilobytes per second, when players connect over WebRTC.</summary>
    internal const double WebRtcGuestKilobytesPerSecond = 36.0;

    /// <summary>Per-player upload, in kilobytes per second, when players are carried through the relay.</summary>
    internal const double RelayGuestKilobytesPerSecond = 55.0;

    /// <summary>The share of the measured upload that carrying other players may use; the rest is left for other traffic.</summary>
    internal const double UploadHeadroom = 0.7;

    /// <summary>How many other players an unsteady link is taken to carry.</summary>
    internal const int UnsteadyLinkGuests = 2;

    /// <summary>How many other players a device only a little faster than real time is taken to carry.</summary>
    internal const int SlowDeviceGuests = 2;

    /// <summary>From this many guests up, the count is stated as a floor rather than a measurement.</summary>
    internal const int MostGuestsStated = 9;

    /// <summary>
    /// Only these steps are checked for failure in the loop that lists unfinished steps.
    /// </summary>
    private static readonly string[] MeasuredSteps =
    [
        "network", "api", "nat", "cpu",
    ];

    /// <summary>
    /// A null count makes the capacity sentence say that too little was measured. An unmeasured
    /// setup is judged Marginal, as an unfinished step is.
    /// </summary>
    public static HostVerdict Unknown => new(HostLevel.Marginal,
        Loc.T("Not enough was measured to judge."), [], []) { Capacity = DescribeCapacity(null, HostLimit.None) };

    /// <summary>How many other players this setup can host comfortably, or 0 when it cannot host at all.</summary>
    public int? MaxGuests { get; init; }

    /// <summary>What decides <see cref="MaxGuests"/>, so a player knows whether nicer equipment would help.</summary>
    public HostLimit Limit { get; init; }

    /// <summary>
    /// A plain sentence a non-technical acquaintance can act on: how many friends this connection
    /// can play with, or why it cannot.
    /// </summary>
    public string Capacity { get; init; } = "";

    /// <summary>
    /// Kilobytes per second expressed in megabits per second, the unit an upload is measured in.
    /// </summary>
    internal static double GuestMbps(double kilobytesPerSecond)
    {
        // Uses 1024-byte kilobytes and decimal megabits. For example, 36 KB/s is 0.294912 Mbps and
        // 55 KB/s is 0.45056 Mbps.
        return kilobytesPerSecond * 1024.0 * 8.0 / 1_000_000.0;
    }

    /// <summary>
    /// Judges a run. <paramref name="results"/> may be in any order and may be missing steps the
    /// run never reached; every value read below is optional.
    /// </summary>
    public static HostVerdict Judge(IReadOnlyList<ProbeResult> results)
    {
        List<string> blockers = [];
        List<string> warnings = [];
        List<string> notes = [];
        List<string> advice = [];
        bool measuredQueueing = false;

        ProbeResult? network = Find("network", results);
        string? link = network?.Tag("link");
        if (link == "Cellular")
        {
            warnings.Add(Loc.T("The device is on a mobile network. Carriers put players behind shared NAT and the connection varies from minute to minute."));
            advice.Add(Loc.T("Host from a computer on Wi-Fi or a cable instead, or join a friend's world."));
        }
        else if (link == "WiFi")
        {
            notes.Add(Loc.T("The device is on Wi-Fi. A cable is steadier for hosting, and Wi-Fi spikes show up as lag for everyone."));
        }

        // Decides whether the advice mentions a cable or Wi-Fi. A missing network step counts as
        // such a link.
        bool reliableLink = link is "WiFi" or "WiredOrWiFi"
            or "Cellular" or null;

        if (network?.Tag("vpn") == "yes")
        {
            warnings.Add(Loc.T("A VPN is active. It changes the route and usually the NAT type, and adds delay."));
            advice.Add(Loc.T("Switch the VPN off while hosting, or test again without it."));
        }

        if (Find("api", results)?.Tag("ipv6") == "broken")
        {
            notes.Add(Loc.T("IPv6 on this network does not reach the internet. The game uses IPv4 instead, but the router's IPv6 is worth fixing."));
        }

        ProbeResult? nat = Find("nat", results);
        string? mapping = nat?.Tag("nat");
        switch (mapping)
        {
            case "Blocked":
                warnings.Add(Loc.T("UDP is blocked or STUN is unreachable, so direct connections cannot be made from here."));
                advice.Add(Loc.T("Try another network (not a school, work or guest network), or turn off the firewall rule that blocks UDP."));
                break;
            case "PerDestination":
                warnings.Add(Loc.T("The NAT picks a new public port for every destination (a symmetric or carrier-grade NAT), so friends often cannot connect directly."));
                advice.Add(Loc.T("Enable UPnP or forward a port on the router, or use a wired connection from a normal home router."));
                break;
        }

        // Any other mapping, including a missing NAT step, counts as direct connections being
        // unlikely. That turns UDP relay problems into warnings instead of notes.
        bool directLikely = mapping is "Open" or "EndpointIndependent";

        ProbeResult? webrtc = Find("webrtc", results);
        // A missing WebRTC step is treated as available, because a null status is not Fail.
        bool webrtcUnavailable = webrtc?.Status == ProbeStatus.Fail;
        if (webrtcUnavailable)
        {
            blockers.Add(Loc.T("The fast WebRTC connection is not available in this build, so every player is tunnelled through the slow relay."));
            advice.Add(Loc.T("Update the game, or reinstall it from the official download."));
        }
        else if (webrtc is { Status: ProbeStatus.Warn })
        {
            warnings.Add(Loc.T("The WebRTC loopback test lost or delayed packets, which points to CPU or driver trouble on this device."));
        }

        ProbeResult? udpRelay = Find("turn", results);
        // Used only in the message below.
        const double serverPushIntervalMs = 50;
        if (udpRelay is { Status: ProbeStatus.Fail })
        {
            warnings.Add(Loc.T("The UDP relay (the fallback for players who cannot connect directly) could not be reached."));
        }
        else if (udpRelay is { Status: ProbeStatus.Skipped })
        {
            if (directLikely)
            {
                notes.Add(Loc.T("The UDP relay fallback was not available, so a friend who cannot connect directly falls back to the slower relay."));
            }
            else
            {
                warnings.Add(Loc.F("Direct connections are unlikely from this network and the UDP relay fallback was not available, so friends fall back to the slower relay, where messages also wait up to {0:0} ms to be sent together.", serverPushIntervalMs));
            }
        }
        else if (udpRelay is { Status: ProbeStatus.Warn })
        {
            string sentence = Loc.F("The UDP relay route was slow or lost packets ({0:0} ms, {1:0.#}% lost). Friends who cannot connect directly will feel it.",
                udpRelay.Metric("turn_median_ms", double.NaN),
                udpRelay.Metric("turn_loss_percent", 0d));
            if (directLikely)
            {
                notes.Add(sentence);
            }
            else
            {
                warnings.Add(sentence);
            }
        }

        bool udpRelayAvailable = udpRelay?.Status is ProbeStatus.Pass or ProbeStatus.Warn;
        // True when every guest must go through the relay: WebRTC failed, or a direct path is
        // unlikely and the UDP relay is not up. It selects the 55 KB/s per-guest rate over 36
        // KB/s, both here and for the count below.
        bool relayIsDirectOnly = webrtcUnavailable || (!directLikely && !udpRelayAvailable);

        ProbeResult? armatureRelay = Find("relay", results);

        // The upload the relay measured; the player count below is derived from it.
        double measuredMbps = double.NaN;
        // A missing relay step is treated the same as an unreachable relay, so it blocks hosting.
        if (armatureRelay is null or { Status: ProbeStatus.Fail })
        {
            blockers.Add(Loc.T("The multiplayer relay could not be reached from this device."));
            advice.Add(Loc.T("Check the internet connection, a firewall or a proxy, then run the test again."));
        }
        else
        {
            double upMbps = armatureRelay.Metric("relay_up_mbps", double.NaN);
            measuredMbps = upMbps;
            double perGuestKBs = relayIsDirectOnly
                ? RelayGuestKilobytesPerSecond
                : WebRtcGuestKilobytesPerSecond;
            double perGuestMbps = GuestMbps(perGuestKBs) * 1000.0; // kbit/s, for a whole-player line
            // Comparisons with NaN are false, so a missing upload figure adds neither a warning
            // nor a note.
            if (upMbps < MinimumUploadMbps)
            {
                warnings.Add(Loc.F("Upload measured {0:0.0} Mbps. Every other player needs about {1:0} kbit/s of it all the time.", upMbps, perGuestMbps));
                advice.Add(Loc.T("Close apps that upload (cloud backup, streaming) and test again; a faster upload plan helps."));
            }
            else if (upMbps < GoodUploadMbps)
            {
                notes.Add(Loc.F("Upload measured {0:0.0} Mbps: enough for a small group.", upMbps));
            }

            // One way, so it is comparable with the UDP figures below.
            double roundTripMs = armatureRelay.Metric("relay_idle_median_ms", double.NaN) / 2.0;
            if (roundTripMs > SlowMedianMs)
            {
                warnings.Add(Loc.F("A round trip from this device to the relay takes about {0:0} ms on an idle line.", roundTripMs));
            }
            else if (roundTripMs > NoticeableMedianMs)
            {
                notes.Add(Loc.F("A round trip from this device to the relay takes about {0:0} ms.", roundTripMs));
            }

            double shortLoss = Math.Max(armatureRelay.Metric("relay_idle_loss_percent", 0d), armatureRelay.Metric("relay_up_loss_percent", 0d));
            if (shortLoss > MaximumLossPercent)
            {
                // The 1.5 s in this text is fixed wording; it is not read from the step.
                warnings.Add(Loc.F("{0:0}% of test messages through the relay got no answer within 1.5 s.", shortLoss));
            }
        }

        // Direct UDP figures when the NAT step measured them, otherwise half the relay's round trip.
        double idleMedianMs;
        double idleP95Ms;
        double idleJitterMs;
        double lossPercent;

        // Direct UDP figures are preferred. The relay fallback halves its round trips to make them
        // one way, and takes loss only from the UDP relay.
        if (nat is not null
            && double.IsFinite(nat.Metric("udp_idle_median_ms", double.NaN)))
        {
            idleMedianMs = nat.Metric("udp_idle_median_ms", double.NaN);
            idleP95Ms = nat.Metric("udp_idle_p95_ms", double.NaN);
            idleJitterMs = nat.Metric("udp_idle_jitter_ms", 0d);
            lossPercent = nat.Metric("udp_idle_loss_percent", 0d);
        }
        else
        {
            // Without relay results these become NaN and 0, so no spike, jitter or loss warning
            // can fire.
            idleMedianMs = armatureRelay is null ? double.NaN : armatureRelay.Metric("relay_idle_median_ms", double.NaN) / 2.0;
            idleP95Ms = armatureRelay is null ? double.NaN : armatureRelay.Metric("relay_idle_p95_ms", double.NaN) / 2.0;
            idleJitterMs = armatureRelay is null ? 0d : armatureRelay.Metric("relay_idle_jitter_ms", 0d) / 2.0;
            lossPercent = udpRelayAvailable
                ? udpRelay!.Metric("turn_loss_percent", double.NaN)
                : double.NaN;
        }

        // If either percentile is missing, this is NaN and only jitter can trigger the checks
        // below.
        double spikeMs = idleP95Ms - idleMedianMs;
        if (spikeMs > SpikeMajorMs || idleJitterMs > JitterMajorMs)
        {
            measuredQueueing = true;
            // The 1 in 20 wording follows from the 95th percentile.
            warnings.Add(Loc.F("The delay jumps around: usually {0:0} ms, but 1 in 20 packets took {1:0} ms or more. Players see this as stutter and sudden corrections.",
                idleMedianMs, idleP95Ms));
            if (reliableLink)
            {
                advice.Add(Loc.T("A cable to the router removes most delay spikes. On Wi-Fi, move closer to the router."));
            }
        }
        else if (spikeMs > SpikeMinorMs || idleJitterMs > JitterMinorMs)
        {
            notes.Add(Loc.F("The delay varies a little: usually {0:0} ms, sometimes {1:0} ms.", idleMedianMs, idleP95Ms));
        }

        // NaN loss, such as a relay fallback without the UDP relay, raises nothing.
        if (lossPercent > MaximumLossPercent)
        {
            measuredQueueing = true;
            warnings.Add(Loc.F("{0:0.#}% of UDP packets were lost. A lost motion update shows up as a jump.", lossPercent));
            advice.Add(reliableLink
                ? Loc.T("Lost packets usually come from weak Wi-Fi or a busy line. Try a cable and pause other downloads.")
                : Loc.T("Lost packets usually come from a busy line. Pause other downloads and streaming while hosting."));
        }
        else if (lossPercent > NoticeableLossPercent)
        {
            notes.Add(Loc.F("{0:0.#}% of UDP packets were lost.", lossPercent));
        }

        // Delay that grows while the line is carrying bulk data. A host is the other end of every
        // player's view, so its own queueing is everyone's queueing.
        double loadedMedianMs = armatureRelay?.Metric("udp_loaded_median_ms", double.NaN) ?? double.NaN;
        double idleMediumMs = nat?.Metric("udp_idle_median_ms", double.NaN) ?? double.NaN;
        // Growth is judged against the direct idle median only. Without it, the relay's own phases
        // are compared, and only when everyone goes through the relay.
        if (double.IsFinite(loadedMedianMs) && double.IsFinite(idleMediumMs))
        {
            double growthMs = loadedMedianMs - idleMediumMs;
            if (growthMs > MaximumLoadedDelayGrowthMs)
            {
                measuredQueueing = true;
                warnings.Add(Loc.F("Delay grew by {0:0} ms while this device was uploading. When the line is busy (a friend joining, a cloud backup), every player's motion waits behind it.", growthMs));
                advice.Add(Loc.T("Pause other uploads while hosting. If the router has a smart queue setting (SQM or QoS), turning it on usually fixes this."));
            }
            else if (growthMs > NoticeableLoadedDelayGrowthMs)
            {
                notes.Add(Loc.F("Delay grew by {0:0} ms while this device was uploading.", growthMs));
            }
        }
        else if (armatureRelay is not null && relayIsDirectOnly)
        {
            // No direct-path measurement to compare against, so fall back to the relay's own two phases.
            double growthMs = armatureRelay.Metric("relay_up_median_ms", 0d) - armatureRelay.Metric("relay_idle_median_ms", 0d);
            if (growthMs > MaximumLoadedDelayGrowthMs)
            {
                notes.Add(Loc.F("Through the relay, messages waited {0:0} ms behind a large transfer. On the relay a friend joining makes everyone's motion wait.", growthMs));
            }
        }

        ProbeResult? cpu = Find("cpu", results);

        // How many other players the device's own speed allows, when the CPU step bounded it.
        double freeThroughput = double.NaN;
        if (cpu is not null)
        {
            double factor = cpu.Metric("cpu_realtime_factor", double.NaN);
            // A NaN factor fails both tests, which leaves the device unbounded rather than
            // blocked. Below 1.5 the device allows 0 guests, from 1.5 up to 3 it allows 2, and
            // from 3 up there is no device bound.
            if (factor < MinimumRealtimeFactor)
            {
                freeThroughput = 0;
                blockers.Add(Loc.F("The simulation runs only {0:0.0}x faster than real time here. A host needs spare capacity for every other player.", factor));
                advice.Add(Loc.T("Host from a faster device; this one can play but not host."));
            }
            else if (factor < GoodRealtimeFactor)
            {
                // Matches the two players named in the warning text.
                freeThroughput = 2;
                warnings.Add(Loc.F("The simulation runs {0:0.0}x faster than real time: enough for one or two players, not for a busy world.", factor));
            }

            double throttle = cpu.Metric("cpu_throttle_ratio", double.NaN);
            // A NaN ratio raises no warning.
            if (throttle < MinimumThrottleRatio)
            {
                warnings.Add(Loc.F("The device slowed to {0:0}% of its starting speed during the test (heat or battery saving).", throttle * 100.0));
                advice.Add(Loc.T("Let the device cool, plug it in, and turn off battery saver before hosting a long session."));
            }
        }

        // Only these steps are reported as unfinished. WebRTC, the UDP relay and the multiplayer
        // relay already produced their own lines above. A failed NAT step is skipped when its
        // mapping was Blocked, because that is already explained.
        foreach (string id in MeasuredSteps)
        {
            ProbeResult? step = Find(id, results);
            if (id == "nat" && mapping == "Blocked")
            {
                continue;
            }

            if (step is { Status: ProbeStatus.Fail })
            {
                warnings.Add(Loc.F("\"{0}\" could not be completed: {1}", step.Title, step.Summary));
            }
        }

        // Example: 5 Mbps over WebRTC gives floor(0.7 × 5 / 0.294912) = 11 guests, and through the
        // relay floor(3.5 / 0.45056) = 7. When the relay failed or reported no upload, this stays
        // null and the count is unknown.
        int? byUpload = double.IsFinite(measuredMbps)
            ? (int)Math.Floor(UploadHeadroom * measuredMbps / GuestMbps(relayIsDirectOnly
                ? RelayGuestKilobytesPerSecond
                : WebRtcGuestKilobytesPerSecond))
            : null;
        // The constant pattern "is double.NaN" matches NaN, whereas "== double.NaN" never would. A
        // device bound therefore exists only when the CPU step set 0 or 2.
        int? byDevice = freeThroughput is double.NaN ? null : (int)freeThroughput;
        // An unsteady link caps the count at two, whatever the upload allows.
        int? byConnection = measuredQueueing ? UnsteadyLinkGuests : null;
        (int? guests, var limit) = Bound(byUpload, byDevice, byConnection);

        HostLevel level;
        string headline;
        // Each warning, including a failed step, counts toward the three that make the verdict
        // Poor.
        if (blockers.Count > 0 || warnings.Count >= 3)
        {
            level = HostLevel.Poor;
            headline = Loc.T("Not recommended for hosting");
        }
        else if (warnings.Count > 0)
        {
            level = HostLevel.Marginal;
            headline = Loc.T("Hosting will work with limits");
        }
        else if (notes.Count > 0)
        {
            level = HostLevel.Good;
            headline = Loc.T("Good for hosting");
        }
        else
        {
            level = HostLevel.Great;
            headline = Loc.T("Great for hosting");
        }

        // Reasons run from most to least serious: blockers, then warnings, then notes.
        List<string> reasons = new(blockers.Count + warnings.Count + notes.Count);
        reasons.AddRange(blockers);
        reasons.AddRange(warnings);
        reasons.AddRange(notes);
        // The same remedy can be reached from more than one check; only its first occurrence is
        // kept.
        return new HostVerdict(level, headline, reasons, Dedupe(advice))
        {
            MaxGuests = guests,
            Limit = limit,
            Capacity = DescribeCapacity(guests, limit),
        };
    }

    /// <summary>
    /// Folds the measured bounds into the advertised player count: the smallest bound that is known
    /// wins and names the reason.
    /// </summary>
    internal static (int? Guests, HostLimit Limit) Bound(int? byUpload, int? byDevice, int? byConnection)
    {
        // Without an upload figure the count stays unknown, unless the device alone rules out
        // hosting.
        if (byUpload is null)
        {
            // A device bound of 2 is not reported without an upload figure, since it might not be
            // the smallest bound.
            return byDevice is 0
                ? (0, HostLimit.Device)
                : (null, HostLimit.None);
        }

        // A negative upload bound is clamped to zero.
        int guests = Math.Max(0, byUpload.Value);
        HostLimit limit = HostLimit.Upload;
        // The comparisons are strict, so on a tie upload is named before device, and device before
        // connection.
        if (byDevice is int device && device < guests)
        {
            guests = device;
            limit = HostLimit.Device;
        }

        if (byConnection is int connection && connection < guests)
        {
            guests = connection;
            limit = HostLimit.Connection;
        }

        // From nine up, the count is a floor, and no single limit is named.
        return guests >= MostGuestsStated ? (MostGuestsStated, HostLimit.None) : (guests, limit);
    }

    /// <summary>
    /// The answer a player needs in their own words, naming the one thing that stops more when
    /// there is one. The advice lists the concrete remedies, so the sentence never repeats them.
    /// </summary>
    internal static string DescribeCapacity(int? guests, HostLimit limit)
    {
        if (guests is null)
        {
            return Loc.T("Not enough was measured to say how many players this connection can host.");
        }

        if (guests >= MostGuestsStated)
        {
            return Loc.F("You can host {0} or more other players here.", MostGuestsStated);
        }

        string reason = limit switch
        {
            HostLimit.Upload => Loc.T("Upload speed is the limit."),
            HostLimit.Device => Loc.T("This device's speed is the limit."),
            HostLimit.Connection => Loc.T("The unsteady connection is the limit."),
            _ => "",
        };

        if (guests is 0)
        {
            return Loc.F("This setup cannot host other players well right now. {0}", reason);
        }

        // Loc.P picks the singular or plural sentence from the count.
        return Loc.P((long)guests, "You can host about {0} other player here. {1}", "You can host about {0} other players here. {1}", reason);
    }

    /// <summary>
    /// Removes advice repeated word for word, keeping the first occurrence.
    /// </summary>
    private static IReadOnlyList<string> Dedupe(List<string> items)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> unique = new(items.Count);
        foreach (string item in items)
        {
            if (seen.Add(item))
            {
                unique.Add(item);
            }
        }

        return unique;
    }

    /// <summary>
    /// Returns the first result with an exactly matching id, or null when the run never reached
    /// that step. Later duplicates are ignored.
    /// </summary>
    private static ProbeResult? Find(string id, IReadOnlyList<ProbeResult> results)
    {
        foreach (ProbeResult step in results)
        {
            if (step.Id == id)
            {
                return step;
            }
        }

        return null;
    }
}
