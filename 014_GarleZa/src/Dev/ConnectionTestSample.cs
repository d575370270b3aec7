/*
 * Produces a connection-test run that needs no network. Start gives ConnectionTestRunner.Start a
 * fixed DeviceSnapshot, a relay factory that throws when invoked, and five canned probe steps.
 * Each step waits 120 ms and then returns a prebuilt ProbeResult. The report's statuses therefore
 * come out the same on every run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using GarleZa.Net.Diagnostics;
using GarleZa.Net;

namespace GarleZa.Dev;

/// <summary>
/// A fixed results list so the report can be reviewed on a screen without a network.
/// </summary>
internal static class ConnectionTestSample
{
    /// <summary>
    /// The relay factory throws InvalidOperationException if it is ever invoked. None of the steps
    /// below calls it, because each step ignores both arguments it receives.
    /// </summary>
    public static ConnectionTestRun Start() =>
        ConnectionTestRunner.Start(
            new DeviceSnapshot("Android 14", "Pixel 8", "Tensor G3", 8, 8192L, "Mali-G715",
                "0.3.1", "release",
                "/storage/emulated/0/Android/media/rf", true, "https://api.example.invalid"),
            () => throw new InvalidOperationException("sample run has no relay"), Steps());

    /// <summary>
    /// Expected outcomes in order: device Pass, network Warn, nat Warn, relay Pass, and turn Skip
    /// via ProbeResult.Skip. Only the relay step attaches numeric metrics.
    /// </summary>
    private static IReadOnlyList<ProbeStep> Steps() =>
        [
            Step("device", "This device", async () => new ProbeBuilder()
                .Detail("System", "Android 14", false)
                .Detail("Processor", "Tensor G3 (8 threads)", false)
                .Detail("Memory", "8.0 GB", false)
                .Build("device", "This device", ProbeStatus.Pass, "Android 14, 8 threads, 8.0 GB memory")),

            Step("network", "Network connection", async () => new ProbeBuilder()
                .Detail("Main connection", "rmnet0 (Mobile data)", false)
                .Detail("IPv6", "available", false)
                .Build("network", "Network connection", ProbeStatus.Warn, "Mobile data",
                    "Mobile data is a poor choice for hosting: carriers share addresses and delay swings.")),

            Step("nat", "NAT and UDP (direct connections)", async () => new ProbeBuilder()
                .Detail("stun.cloudflare.com:3478", "203.0.113.7:41233", true)
                .Detail("Port kept by the NAT", "no", false)
                .Build("nat", "NAT and UDP (direct connections)", ProbeStatus.Warn,
                    "Behind a NAT that picks a new public port for every destination.",
                    "Friends will usually need the relay. Hosting from home Wi-Fi works better.")),

            Step("relay", "Relay speed and delay", async () => new ProbeBuilder()
                .Detail("To the relay and back twice, idle", "median 61 ms, 95th 140 ms", false)
                .Detail("Upload speed (out to the relay and back)", "9.4 Mbps", false)
                .Metric("relay_up_mbps", 9.4).Metric("relay_idle_median_ms", 61.0).Metric("relay_idle_p95_ms", 140.0)
                .Build("relay", "Relay speed and delay", ProbeStatus.Pass,
                    "About 31 ms to the relay and back, upload 9.4 Mbps")),

            Step("turn", "UDP relay route (the fallback)", async ()
                => ProbeResult.Skip("turn", "UDP relay route (the fallback)",
                    "No UDP relay credentials were available.")),
        ];

    /// <summary>
    /// Every step gets the same 5-second limit, far above the 120 ms it actually takes.
    /// </summary>
    private static ProbeStep Step(string id, string title, Func<Task<ProbeResult>> run) =>
        new(id, title, TimeSpan.FromSeconds(5), async (_, _) =>
        {
            // This short wait gives each step a nonzero duration before its canned result is
            // produced.
            await Task.Delay(120);
            return await run();
        });
}
