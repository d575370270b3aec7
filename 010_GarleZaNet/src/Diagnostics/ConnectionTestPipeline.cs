using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Everything the connection test learned about this device. Gathered up front so every
/// probe and the final verdict agree about what was measured.
/// </summary>
/// <param name="Os">The OS description (<c>RuntimeInformation.OSDescription</c>).</param>
/// <param name="Model">The device model (<c>android.os.Build.MODEL</c>), empty when unknown.</param>
/// <param name="Cpu">The processor name, empty when unknown.</param>
/// <param name="Cores">The logical core count.</param>
/// <param name="MemoryMegabytes">The usable memory, in MiB.</param>
/// <param name="Gpu">The graphics device, empty when unknown.</param>
/// <param name="AppVersion">The game version.</param>
/// <param name="Build">The build identifier.</param>
/// <param name="DataRoot">Where the game keeps its data.</param>
/// <param name="IsMobile">Whether the build is a mobile one.</param>
/// <param name="ServiceUrl">The licence, update and telemetry host the probes asked about.</param>
public sealed record DeviceSnapshot(
    string Os,
    string Model,
    string Cpu,
    int Cores,
    long MemoryMegabytes,
    string Gpu,
    string AppVersion,
    string Build,
    string DataRoot,
    bool IsMobile,
    string ServiceUrl)
{
}

/// <summary>The finished picture: when the test ran, the device, every probe, and the verdict.</summary>
public sealed class ConnectionTestReport
{
    /// <summary>Builds a report from a finished run.</summary>
    public ConnectionTestReport(
        DateTime startedUtc,
        DeviceSnapshot device,
        IReadOnlyList<ProbeResult> results,
        HostVerdict verdict)
    {
        this.StartedUtc = startedUtc;
        this.Device = device;
        this.Results = results;
        this.Verdict = verdict;
    }

    /// <summary>When the test started, in UTC.</summary>
    public DateTime StartedUtc
    {
        get;
    }

    /// <summary>Where it ran.</summary>
    public DeviceSnapshot Device
    {
        get;
    }

    /// <summary>Every probe's result, in the order they ran.</summary>
    public IReadOnlyList<ProbeResult> Results
    {
        get;
    }

    /// <summary>The verdict drawn from them.</summary>
    public HostVerdict Verdict
    {
        get;
    }

    private static readonly Regex Ipv4 = new(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b", RegexOptions.Compiled);

    /// <summary>
    /// The lookarounds reject a match that touches a word character or colon, so hex runs inside
    /// longer tokens stay intact. Every form needs at least one colon, so a bare hex word never
    /// matches.
    /// </summary>
    private static readonly Regex Ipv6 = new(
        @"(?<![\w:])(?:(?:[0-9a-fA-F]{1,4}:){7}[0-9a-fA-F]{1,4}|(?:[0-9a-fA-F]{1,4}:){1,7}:(?:[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{1,4}){0,6})?|::(?:[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{1,4}){0,6})?)(?![\w:])",
        RegexOptions.Compiled);

    /// <summary>
    /// Replaces any IPv4 / IPv6 address with a neutral placeholder, leaving ports and the rest of the
    /// text untouched. A text-level backstop for the per-detail <see cref="ProbeDetail.IsAddress"/>
    /// flag, so an address a probe didn't think to flag still comes out clean.
    /// </summary>
    /// <param name="text">The text to mask.</param>
    /// <returns>The text with addresses replaced.</returns>
    public static string MaskAddresses(string text)
    {
        // IPv4 runs first. Neither placeholder contains a hex digit, and "xxxx::x" is hemmed in by
        // word characters, so the IPv6 pass never rewrites a placeholder.
        text = Ipv4.Replace(text, "x.x.x.x");
        return Ipv6.Replace(text, "xxxx::x");
    }

    /// <summary>Plain text, for a report people can paste into a support ticket.</summary>
    /// <param name="includeAddresses">Whether to print the real IP addresses.</param>
    /// <returns>The report.</returns>
    public string ToText(bool includeAddresses)
    {
        StringBuilder sb = new();
        sb.AppendLine("GARLEZA CONNECTION TEST");
        // Invariant culture keeps the date digits and separators the same on every device,
        // whatever its locale.
        sb.AppendLine(CultureInfo.InvariantCulture, $"{StartedUtc:yyyy-MM-dd HH:mm:ss} UTC, game {Device.AppVersion} ({Device.Build})");
        int headerLength = sb.Length;
        sb.AppendLine();
        sb.AppendLine($"VERDICT: {Verdict.Headline} [{Verdict.Level}]");

        // An empty capacity string means no capacity line is printed.
        if (Verdict.Capacity.Length > 0)
        {
            sb.AppendLine(Verdict.Capacity);
        }

        foreach (string reason in Verdict.Reasons)
        {
            sb.AppendLine("  - " + reason);
        }

        if (Verdict.Advice.Count > 0)
        {
            sb.AppendLine("What to try:");
            foreach (string tip in Verdict.Advice)
            {
                sb.AppendLine("  - " + tip);
            }
        }

        foreach (ProbeResult result in Results)
        {
            sb.AppendLine();
            sb.AppendLine($"[{StatusWord(result.Status)}] {result.Title}: {result.Summary}");
            foreach (ProbeDetail detail in result.Details)
            {
                // A flagged detail is replaced outright. An unflagged one is still masked by the
                // pass over the finished text below.
                sb.AppendLine($"    {detail.Label}: {(detail.IsAddress && !includeAddresses ? "(hidden)" : detail.Value)}");
            }

            if (!string.IsNullOrEmpty(result.Advice))
            {
                sb.AppendLine("    Note: " + result.Advice);
            }
        }

        string text = sb.ToString();
        // This pass over everything after the header also covers the headline, reasons, advice,
        // titles and summaries, which carry no IsAddress flag.
        return includeAddresses ? text : text[..headerLength] + MaskAddresses(text[headerLength..]);
    }

    /// <summary>The same report as JSON.</summary>
    /// <param name="includeAddresses">Whether to print the real IP addresses.</param>
    /// <returns>The report.</returns>
    public string ToJson(bool includeAddresses)
    {
        JsonObject root = new()
        {
            ["startedUtc"] = StartedUtc.ToString("O", CultureInfo.InvariantCulture),
            ["appVersion"] = Device.AppVersion,
            ["build"] = Device.Build,
            ["verdict"] = new JsonObject
            {
                ["level"] = Verdict.Level.ToString(),
                ["headline"] = MaskIf(!includeAddresses, Verdict.Headline),
                ["maxGuests"] = Verdict.MaxGuests,
                ["limit"] = Verdict.Limit.ToString(),
                ["capacity"] = Verdict.Capacity,
            },
        };

        JsonArray reasons = [];
        foreach (string reason in Verdict.Reasons)
        {
            GarleZa.Core.Codec.AotJson.Add(reasons, JsonValue.Create(MaskIf(!includeAddresses, reason)));
        }

        ((JsonObject)root["verdict"]!)["reasons"] = reasons;

        JsonArray steps = [];
        foreach (ProbeResult result in Results)
        {
            JsonObject step = new()
            {
                ["id"] = result.Id,
                ["status"] = result.Status.ToString(),
                ["summary"] = includeAddresses ? result.Summary : MaskAddresses(result.Summary),
                ["seconds"] = Math.Round(result.Seconds, 2),
            };

            // An empty object is written even when Metrics is null, so every step always carries
            // the "metrics", "tags" and "details" keys.
            JsonObject metrics = [];
            if (result.Metrics is not null)
            {
                foreach ((string key, double value) in result.Metrics)
                {
                    // Three decimals keep the JSON short, so 12.34567 becomes 12.346. Seconds
                    // above are cut to two, so 1.23456 becomes 1.23.
                    metrics[key] = Math.Round(value, 3);
                }
            }

            step["metrics"] = metrics;

            JsonObject tags = [];
            if (result.Tags is not null)
            {
                foreach ((string key, string value) in result.Tags)
                {
                    tags[key] = MaskIf(!includeAddresses, value);
                }
            }

            step["tags"] = tags;

            JsonObject details = [];
            foreach (ProbeDetail detail in result.Details)
            {
                // Labels become keys, so a repeated label overwrites the earlier detail's value.
                // Metrics and tags behave the same way with repeated keys.
                details[detail.Label] = detail.IsAddress && !includeAddresses ? "(hidden)" : MaskIf(!includeAddresses, detail.Value);
            }

            step["details"] = details;
            GarleZa.Core.Codec.AotJson.Add(steps, step);
        }

        root["steps"] = steps;
        return root.ToJsonString();
    }

    private static string MaskIf(bool mask, string value)
    {
        return mask ? MaskAddresses(value) : value;
    }

    private static string StatusWord(ProbeStatus status)
    {
        // Anything outside the named statuses prints as PENDING.
        return status switch
        {
            ProbeStatus.Pass => "OK",
            ProbeStatus.Warn => "WARN",
            ProbeStatus.Fail => "FAIL",
            ProbeStatus.Skipped => "SKIPPED",
            ProbeStatus.Running => "RUNNING",
            _ => "PENDING",
        };
    }
}

/// <summary>
/// The shared state threaded through every probe.
/// </summary>
public sealed class ConnectionTestContext
{
    /// <summary>What the device looks like.</summary>
    public required DeviceSnapshot Device
    {
        get;
        init;
    }

    /// <summary>Opens a TURN relay to the licence host. Injected rather than chosen by the
    /// hosts because the application's <c>OpenLicenseRelayAsync</c> needs the user's signed-in
    /// client and its configured thresholds, which only the game knows.</summary>
    public required Func<Task<RelayClient>> RelayFactory
    {
        get;
        init;
    }

    /// <summary>The lease from the relay-just-works probe, reused by the throughput probe.</summary>
    public TurnLease? Lease
    {
        get;
        set;
    }

    /// <summary>The CPU baseline measured before the tunnel comes up.</summary>
    public HostBenchmarkResult? CpuBaseline
    {
        get;
        set;
    }

    /// <summary>A UDP echo server to bounce the tunnel setup through, or <see langword="null"/> to
    /// skip it. The relay only exchanges frames with addresses its peers actually send from; the
    /// licence host may offer none, and then this is the one way to exercise the tunnel. Supplied
    /// by the host - the game points it at its own telemetry UDP listener.</summary>
    public IPEndPoint? UdpEchoTarget
    {
        get;
        set;
    }

    /// <summary>Narrates the run. Given the text of the next stage before it starts, so the
    /// previous one finishes rather than being cut off.</summary>
    public Action<string> Stage
    {
        get;
        set;
    } = static _ => { };

}

/// <summary>
/// One thing the connection test does: probe DNS and so on.
/// </summary>
/// <param name="Id">A stable identifier, for telemetry and reports.</param>
/// <param name="Title">What to call it to the person watching.</param>
/// <param name="Timeout">How long the runner should wait before declaring it stalled. The probe
/// still owns its own cancellation; this is the backstop.</param>
/// <param name="Run">The work.</param>
public sealed record ProbeStep(string Id, string Title, TimeSpan Timeout, Func<ConnectionTestContext, CancellationToken, Task<ProbeResult>> Run)
{
}

/// <summary>
/// A run in progress. The caller polls it - every frame, from the game loop - while the work
/// happens elsewhere, which is the only shape that works on a single-threaded app.
/// </summary>
public sealed class ConnectionTestRun
{
    private readonly object _gate = new();
    private readonly ProbeResult[] _results;
    private readonly CancellationTokenSource _cancellation = new();
    private int _version;
    private string _stage = "";
    private ConnectionTestReport? _report;

    /// <summary>The driver's own task, so a host can observe a faulted driver rather than racing it.</summary>
    public Task Finished
    {
        // Until the driver assigns its own task this is already completed, so IsFinished reads
        // true before the run starts.
        get; internal set;
    } = Task.CompletedTask;

    internal ConnectionTestRun(IReadOnlyList<ProbeStep> steps)
    {
        // One Pending entry per step, in step order, so a Snapshot taken before any probe runs
        // already has a row for each.
        _results = new ProbeResult[steps.Count];
        for (int i = 0; i < steps.Count; i++)
        {
            _results[i] = ProbeResult.Pending(steps[i].Id, steps[i].Title);
        }
    }

    /// <summary>Bumped on every change, so the caller can redraw without comparing results.</summary>
    public int Version => Volatile.Read(ref _version);

    /// <summary>Whether the driver has finished.</summary>
    public bool IsFinished => this.Finished.IsCompleted;

    /// <summary>Whether the run was stopped before it finished.</summary>
    public bool WasCancelled => _cancellation.IsCancellationRequested;

    /// <summary>The token the probes listen on.</summary>
    internal CancellationToken Token => _cancellation.Token;

    /// <summary>What is happening right now, in one line.</summary>
    public string Stage
    {
        get
        {
            lock (_gate)
            {
                return _stage;
            }
        }
    }

    /// <summary>The report, once the run has finished.</summary>
    public ConnectionTestReport? Report
    {
        get
        {
            lock (_gate)
            {
                return _report;
            }
        }
    }

    /// <summary>A copy of every result so far, pending ones included.</summary>
    /// <returns>The results.</returns>
    public IReadOnlyList<ProbeResult> Snapshot()
    {
        lock (_gate)
        {
            // This is a shallow copy taken under the lock. Set replaces array slots rather than
            // changing them, so the caller's copy never shifts under it.
            return (ProbeResult[])_results.Clone();
        }
    }

    /// <summary>Stops the run. The in-flight probe is cancelled too, where it can be; the ones
    /// that block in native code are abandoned.</summary>
    public void Cancel()
    {
        // WasCancelled reads the token, so calling this after the run has finished still makes
        // WasCancelled true.
        _cancellation.Cancel();
    }

    internal void Set(int index, ProbeResult result)
    {
        lock (_gate)
        {
            _results[index] = result;
        }

        // The version is bumped after the write, so a poller that sees the new number also sees
        // the new value. Seeing the value before the bump only means one extra redraw.
        Interlocked.Increment(ref _version);
    }

    internal void SetStage(string stage)
    {
        lock (_gate)
        {
            _stage = stage;
        }

        Interlocked.Increment(ref _version);
    }

    internal void Complete(ConnectionTestReport report)
    {
        lock (_gate)
        {
            _report = report;
        }

        Interlocked.Increment(ref _version);
    }

}
