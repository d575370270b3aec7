using Godot;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>For when something goes wrong once and will not happen again on
/// demand. Turned on before playing, it writes the session's network log to
/// a file. Turned off, it costs nothing, and the file can be handed to the
/// developer afterwards.
///
/// Shown only while actually online: offline there is no log to switch on.</summary>
public static class MultiplayerLogToggle
{
	public static void AddTo(Control content)
	{
		var session = Bootstrap.Session;
		// Offline there is nothing to record, so the panel adds no rows.
		if (session is null || !session.IsNetworked) return;

		// The side picks which log path is shown to the player.
		string side = session.Host is not null ? "host" : "client";
		string root = AppPaths.Root;
		var status = UiKit.SansLabel("", 12, AppTheme.TextSecondary);
		status.AutowrapMode = TextServer.AutowrapMode.WordSmart;

		void Refresh()
		{
			status.Text = NetDiagnostics.IsArmed(root)
				? Loc.T("Recording. Play until the problem happens, then send this file to the developer, and turn the switch off afterwards (it slows the game a little):\n")
					+ NetDiagnostics.PathFor(root, side)
				: "";
		}

		content.AddChild(UiKit.ToggleRow(
			Loc.T("Record the full multiplayer log"),
			NetDiagnostics.IsArmed(root),
			on =>
			{
				bool logged = NetDiagnostics.SetArmed(root, on);
				// Live logging only matters mid-session; the next connection
				// reads the file switch on its own.
				if (logged && session.Diagnostics is { } diag)
					logged = diag.SetFileLogging(root, on);
				// If arming or live logging fails, the switch is disarmed again so it never stays
				// half on.
				if (!logged)
				{
					NetDiagnostics.SetArmed(root, false);
					status.Text = Loc.T("Could not write the log file here. Use REPORT A PROBLEM instead.");
					return;
				}
				Refresh();
			}));
		content.AddChild(UiKit.BodyLabel(
			Loc.T("For lag, rubber-banding or other players stuttering that builds up over time. Turn it on before the problem shows up so the log covers it."),
			12, AppTheme.TextSecondary));
		content.AddChild(status);
		// A switch armed before this panel opened shows its path straight away.
		Refresh();
	}
}
