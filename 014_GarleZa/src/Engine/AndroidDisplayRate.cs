using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Asks the Android <c>Window</c> for the refresh rate a game's frame cap implies, through the
/// display-rate plugin singleton.
///
/// Editor builds are left at the OS rate.
/// </summary>
internal static class AndroidDisplayRate
{
	private static readonly StringName PluginName = "GarleZaDisplayRate";
	private static readonly StringName RequestMethod = "requestRefreshRate";
	private static readonly StringName PowerSaveMethod = "isPowerSaveMode";

	/// <summary>The panel's own minimum — no floor below this is requested.</summary>
	private const int MinPanelHz = 60;
	/// <summary>
	/// Makes the missing-plugin warning appear once per process rather than on every call.
	/// </summary>
	private static bool _missingReported;

	/// <summary>
	/// Requests a refresh-rate floor for the given frame cap; a cap of 0 or less stops
	/// requesting a rate, so the mode returns to the OS default.
	/// </summary>
	public static void Request(int fpsCap)
	{
		var plugin = Plugin();
		if (plugin is null) { return; }
		// 0 releases the constraint. Capped runs request the cap itself, never below the
		// panel's own minimum.
		int floor = fpsCap <= 0 ? 0 : Math.Max(fpsCap, MinPanelHz);
		// Cap 30 sends 60, cap 144 sends 144, cap -1 sends 0.
		plugin.Call(RequestMethod, (float)floor);
	}

	/// <summary>
	/// Whether the OS is running this process under its battery-saver power profile.
	/// </summary>
	public static bool PowerSaveMode()
	{
		var plugin = Plugin();
		// Without the plugin this reports false and the plugin is never called.
		return plugin is not null && plugin.Call(PowerSaveMethod).AsBool();
	}

	private static GodotObject Plugin()
	{
		// Other platforms return null silently, so only Android builds lacking the plugin warn.
		if (!OS.HasFeature("android")) { return null; }
		if (Godot.Engine.HasSingleton(PluginName)) { return Godot.Engine.GetSingleton(PluginName); }
		if (!_missingReported)
		{
			_missingReported = true;
			GD.PushWarning($"[fps] {PluginName} is missing from this build; "
				+ "the display refresh rate is left to the OS.");
		}
		return null;
	}
}
