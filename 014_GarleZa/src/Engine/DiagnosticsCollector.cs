using Godot;
using System;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// The live half of the diagnostics feature: owns the sampling, watches FPS between samples, and
/// builds the human-readable report.
public static class DiagnosticsCollector
{
	public static MemoryRecorder Recorder { get; } = new();

	public static WorldState? World { get; set; }
	public static Simulator? Simulator { get; set; }

	private static double _sessionSeconds;
	/// <summary>
	/// Positive infinity lets the first nonzero reading become the floor.
	/// </summary>
	private static double _minFps = double.PositiveInfinity;
	private static double _fpsFloorResetAt;

	// The FPS floor is reset once a minute.
	private const double MinFpsWindowSeconds = 60;

	/// 0 before the first frame is rendered.
	public static double MinFps => double.IsPositiveInfinity(_minFps) ? 0 : _minFps;

	public static void Tick(double delta)
	{
		_sessionSeconds += delta;
		// GetFramesPerSecond can transiently report 0 (it averages a frame-time window), which would read
		// as an unplayable frame in every report.
		double fps = Godot.Engine.GetFramesPerSecond();
		if (fps > 0 && fps < _minFps) _minFps = fps;
		// Once the window expires, the floor restarts from the current frame. At 61 s, a dip at 30
		// s no longer shows, and after the reset the floor covers only the frames since.
		if (_sessionSeconds - _fpsFloorResetAt > MinFpsWindowSeconds)
		{
			_fpsFloorResetAt = _sessionSeconds;
			_minFps = fps > 0 ? fps : double.PositiveInfinity;
		}
		// Tick offers samples on the recorder's schedule, while SampleNow calls Record.
		if (Recorder.ShouldSample(_sessionSeconds))
		{
			var sample = Sample();
			Recorder.Offer(ref sample);
		}
	}

	/// Takes a sample right away and records it.
	public static MemorySample SampleNow()
	{
		var sample = Sample();
		Recorder.Record(ref sample);
		return sample;
	}

	private static MemorySample Sample()
	{
		var world = World;
		int debris = 0, parts = 0;
		string primary = "-";
		double timeScale = 1;
		int vesselCount = 0;
		// With no world, the sample reports zero counts, "-" as the body and a time scale of 1.
		if (world != null)
		{
			var vessels = world.Vessels;
			vesselCount = vessels.Count;
			for (int i = 0; i < vessels.Count; i++)
			{
				var vessel = vessels[i];
				if (vessel.Kind == VesselKind.Debris) debris++;
				// A vessel without a blueprint adds no parts.
				parts += vessel.Blueprint?.Parts.Count ?? 0;
			}
			timeScale = world.TimeScale;
			// "-" also covers an active vessel id that ById does not find.
			primary = world.ById(world.ActiveVesselId)?.PrimaryBody.Id ?? "-";
		}
		return new MemorySample
		{
			SimTime = world?.SimTime ?? 0,
			SessionSeconds = _sessionSeconds,
			ManagedBytes = GC.GetTotalMemory(forceFullCollection: false),
			EngineStaticBytes = (long)OS.GetStaticMemoryUsage(),
			TotalAllocatedBytes = GC.GetTotalAllocatedBytes(precise: false),
			Gen0Collections = GC.CollectionCount(0),
			Gen1Collections = GC.CollectionCount(1),
			Gen2Collections = GC.CollectionCount(2),
			VesselCount = vesselCount,
			DebrisCount = debris,
			PartCount = parts,
			RewindShortCount = Simulator?.RewindHistory.Short.Count ?? 0,
			RewindLongCount = Simulator?.RewindHistory.Long.Count ?? 0,
			PrimaryBodyId = primary,
			TimeScale = timeScale,
		};
	}

	public static DiagnosticDeviceInfo DeviceInfo()
	{
		Vector2I screen = DisplayServer.WindowGetSize();
		// Android details are checked first. Desktop adds the backend, and otherwise only the
		// method name is shown.
		string renderer = AndroidRenderer.Current() is { } android
			? $"{RenderingServer.GetCurrentRenderingMethod()} ({android.Reason})"
			: DesktopRenderer.Current() is { } desktop
				? $"{RenderingServer.GetCurrentRenderingMethod()} {desktop.Backend} ({desktop.Reason})"
				: RenderingServer.GetCurrentRenderingMethod();
		return new DiagnosticDeviceInfo
		{
			Model = OS.GetModelName(),
			Os = OS.GetName() + " " + OS.GetVersion(),
			Cpu = OS.GetProcessorName(),
			CpuCores = OS.GetProcessorCount(),
			Gpu = RenderingServer.GetVideoAdapterName(),
			Renderer = renderer,
			TotalRamBytes = TotalRamBytes(),
			GameVersion = GameVersion(),
			ScreenSize = $"{screen.X}x{screen.Y}",
			Fps = Godot.Engine.GetFramesPerSecond(),
			MinFps = MinFps,
		};
	}

	private static long TotalRamBytes()
	{
		// An absent key reports as the "not captured" value -1 rather than as 0 bytes of memory.
		if (OS.GetMemoryInfo().TryGetValue("physical", out var physical) && physical.AsInt64() is > 0 and var total)
			return total;
		return -1;
	}

	/// An unset version comes back as a nil Variant that must not be read as "".
	private static string GameVersion()
	{
		var version = ProjectSettings.GetSetting("application/config/version");
		string value = version.VariantType == Variant.Type.Nil ? "" : version.AsString();
		return string.IsNullOrWhiteSpace(value) ? "dev" : value;
	}

	public static string BuildReport()
	{
		// This sample makes the report include the state at the moment it is built.
		SampleNow();
		string report = DiagnosticReport.Build(Recorder, DeviceInfo());
		// Surfacing the last death here is what turns invisible crashes into bug reports.
		string? crash = CrashLog.Latest(AppPaths.Root);
		if (crash != null) report += "\n--- LAST CRASH ---\n" + crash + "\n";
		return report;
	}
}
