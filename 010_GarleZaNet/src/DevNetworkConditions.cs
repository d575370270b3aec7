using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// Development network impairment wrapped around a peer link, for
/// exercising profiles that loopback cannot produce on demand. Off in
/// release builds.
/// </summary>
public sealed class DevNetworkConditions
{
    /// <summary>
    /// Development netem conditions applied to peer links, parsed from
    /// <c>RF_MP_NETEM</c>; see <see cref="NetConditions"/>.
    /// </summary>
    public const string Variable = "RF_MP_NETEM";

    /// <summary>A development switch disabling packet routes.</summary>
    public const string RelayOnlyVariable = "RF_MP_RELAY_ONLY";

    /// <summary>
    /// Odd and large, so the four seeds of one instance are all distinct. With seed 5 they are 11,
    /// 12, 1,000,014 and 1,000,015.
    /// </summary>
    private const int PacketStreamOffset = 1_000_003;

    private readonly NetConditions.Direction _up, _down, _packetUp, _packetDown;
    private readonly Func<double> _now;

    /// <summary>Whether the development switch disables packet routes; only in a debug build.</summary>
    public static bool RelayOnlyFromEnvironment(bool debugBuild)
        => debugBuild && Environment.GetEnvironmentVariable(RelayOnlyVariable) == "1";

    /// <summary>A packet-peer factory for the development switch; always throws rather than returns a value.</summary>
    public static IRtcPacketPeer RefuseNativeRoute(RtcPeerOptions options)
        => throw new InvalidOperationException($"{RelayOnlyVariable}: native packet routes are off.");

    /// <summary>Uncorrelated fault directions over one profile, for links and for packet peers.</summary>
    public DevNetworkConditions(NetConditions conditions, Func<double> now)
    {
        Conditions = conditions;
        // Up and down use different seeds so their faults are uncorrelated.
        _up = new NetConditions.Direction(conditions, conditions.Seed * 2 + 1);
        _down = new NetConditions.Direction(conditions, conditions.Seed * 2 + 2);
        _packetUp = new NetConditions.Direction(conditions, conditions.Seed * 2 + 1 + PacketStreamOffset);
        _packetDown = new NetConditions.Direction(conditions, conditions.Seed * 2 + 2 + PacketStreamOffset);
        _now = now;
    }

    /// <summary>The parsed development profile.</summary>
    public NetConditions Conditions { get; }

    /// <summary>
    /// Built from <see cref="Variable"/>, but only in a debug build and
    /// only when the variable holds a valid profile.
    /// </summary>
    public static DevNetworkConditions? FromEnvironment(bool debugBuild, Action<string>? log)
    {
        var spec = Environment.GetEnvironmentVariable(Variable);
        // Even when set, the variable is ignored outside a debug build.
        if (!debugBuild || string.IsNullOrWhiteSpace(spec)) return null;
        if (!NetConditions.TryParse(spec, out var conditions, out var error))
        {
            log?.Invoke($"MP netem: ignoring {Variable}=\"{spec}\": {error}");
            return null;
        }
        // One clock per instance, shared by every link and peer it wraps.
        var clock = Stopwatch.StartNew();
        log?.Invoke($"MP netem: {conditions}");
        return new DevNetworkConditions(conditions, () => clock.Elapsed.TotalSeconds);
    }

    /// <summary>Wraps a fresh link in both directions of impairment.</summary>
    public IPeerLink Wrap(IPeerLink link) => new ImpairedPeerLink(link, _up, _down, _now);

    /// <summary>Wraps every link a reconnect produces with the same impairment.</summary>
    public Func<Task<IPeerLink>>? Wrap(Func<Task<IPeerLink>>? reconnect)
        => reconnect is null ? null : async () => Wrap(await reconnect());

    /// <summary>Wraps every packet peer a factory creates with the same impairment.</summary>
    public Func<RtcPeerOptions, IRtcPacketPeer> Wrap(Func<RtcPeerOptions, IRtcPacketPeer> factory)
        => options => new ImpairedPacketPeer(factory(options), _packetUp, _packetDown, _now);

    /// <summary>Totals for the status line: lost, duplicated, stalled.</summary>
    public (long Lost, long Duplicated, long Stalled) Counts =>
        (_up.Lost + _down.Lost + _packetUp.Lost + _packetDown.Lost,
         _up.Duplicated + _down.Duplicated + _packetUp.Duplicated + _packetDown.Duplicated,
         _up.Stalled + _down.Stalled + _packetUp.Stalled + _packetDown.Stalled);
}
