using Godot;
using GarleZa.Net;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Everything the context-free connection test needs that is engine-side: a device snapshot
/// read from <c>OS</c>/<see cref="MultiplayerRelay"/>, the <see cref="ConnectionTestRunner"/> wiring,
/// and the deep link that prefills the support-email body. Kept out of <c>GarleZa.Net</c> —
/// which stays engine-agnostic — and out of the Settings screen, whose job is presentation.
/// </summary>
public static class ConnectionTestLauncher
{
    /// <summary>
    /// Starts the battery: CreateLobby, JoinLobby, one short WebSocket round-trip and a TCP connect to
    /// the default port. The relay connection is the thing under test, so the runner opens a FRESH one
    /// for each RELAY step rather than reusing <see cref="MultiplayerRelay.TryGet"/> — an already-open
    /// socket would pass without the handshake ever being proven.
    /// </summary>
    public static ConnectionTestRun Start()
        => ConnectionTestRunner.Start(Describe(), MultiplayerRelay.CreateAsync);

    /// <summary>
    /// Reads the device once, up front — the report is written in whatever state the battery finished
    /// in, and by then the verdict, not the device, is what changes.
    /// </summary>
    public static DeviceSnapshot Describe()
    {
        // The key is absent where GetMemoryInfo is unsupported; -1 keeps it off the high end rather than zero.
        long physical = OS.GetMemoryInfo().TryGetValue("physical", out var value) ? value.AsInt64() : -1;

        // With default as the fallback, a project with no version setting yields a Nil Variant, so
        // the type is checked before AsString is called on it.
        var version = ProjectSettings.GetSetting("application/config/version", default);
        // A blank version falls through to UpdateChecker.CurrentVersion through the
        // IsNullOrWhiteSpace test below.
        string app = version.VariantType == Variant.Type.Nil ? "" : version.AsString();

        // Every field is read once, here. MemoryMegabytes stays -1 when the memory key was missing or
        // reported zero or less.
        return new DeviceSnapshot(
            Os: OS.GetName() + " " + OS.GetVersion(),
            Model: OS.GetModelName(),
            Cpu: OS.GetProcessorName(),
            Cores: OS.GetProcessorCount(),
            MemoryMegabytes: physical > 0 ? physical / MegabyteInBytes : -1,
            Gpu: RenderingServer.GetVideoAdapterName(),
            AppVersion: string.IsNullOrWhiteSpace(app) ? UpdateChecker.CurrentVersion : app,
            Build: OS.IsDebugBuild() ? "debug" : "release",
            DataRoot: AppPaths.Root,
            IsMobile: OS.HasFeature("mobile"),
            ServiceUrl: MultiplayerRelay.BaseUrl);
    }

    /// <summary>
    /// Binary megabytes: 17,179,869,184 physical bytes divide to 16384 MB, and integer division
    /// drops any remainder.
    /// </summary>
    private const long MegabyteInBytes = 1024L * 1024L;
}
