/*
 * Turns a connection cause and its wait into text for the player: Chip builds the upper-case
 * banner line, or null when there is nothing to show, and Summary builds the plain sentence for
 * the settings screen. Chip's route-restoring line formats the ping through Ping and ends with a
 * seconds count from WholeSeconds. All text goes through Loc.T or Loc.F, including the two chip
 * fields, which are marked with Loc.Mark and looked up again when shown.
 */
using System.Globalization;

namespace GarleZa.Net;

public static class ConnectionHealthText
{
	/// <summary>
	/// Kept as fields so the same marked key is passed to Loc.T inside Chip.
	/// </summary>
	public static readonly string HostAwayChip = Loc.Mark("THE HOST'S CONNECTION DROPPED. WAITING FOR THEM TO COME BACK...");
	public static readonly string ServerSlowChip = Loc.Mark("THE SERVER IS RUNNING SLOW. EVERYONE MAY SEE LAG.");

	/// <summary>The banner chip, or null when there is nothing to say.
	/// `reconnectStatus` is the reason the link gave, English.</summary>
	public static string? Chip(ConnectionCause cause, double secondsWaiting, string? reconnectStatus, double pingSeconds = double.NaN)
		=> cause switch
		{
			ConnectionCause.RouteRestoring => (double.IsFinite(pingSeconds)
				? Loc.F("CONNECTION TO THE SERVER IS UNSTABLE (PING {0}). RECONNECTING...", Ping(true, pingSeconds).ToUpperInvariant())
				: Loc.T("CONNECTION TO THE SERVER IS UNSTABLE. RECONNECTING...")) + $" ({WholeSeconds(secondsWaiting)}s)",
			ConnectionCause.Reconnecting => (reconnectStatus ?? Loc.T("Connection lost. Reconnecting...")).ToUpperInvariant() + $" ({WholeSeconds(secondsWaiting)}s)",
			ConnectionCause.HostAway => Loc.T(HostAwayChip),
			ConnectionCause.WaitingForServer => Loc.F("WAITING FOR THE SERVER ({0}s)", WholeSeconds(secondsWaiting)),
			ConnectionCause.ServerSlow => Loc.T(ServerSlowChip),
			_ => null,
		};

	/// <summary>A seconds count for a chip, never NaN and never negative:
	/// an unreadable or bogus wait reads as 0s instead of "NaNs".</summary>
	public static int WholeSeconds(double seconds)
		=> double.IsFinite(seconds) && seconds > 0.0 ? (int)Math.Min(seconds, 99999.0) : 0;

	/// <summary>A plain sentence for the settings screen. Fair never claims
	/// the link is broken.</summary>
	public static string Summary(ConnectionLevel level, ConnectionCause cause)
		=> cause switch
		{
			ConnectionCause.Reconnecting => Loc.T("The connection was lost. Your game is reconnecting."),
			ConnectionCause.HostAway => Loc.T("The host's connection dropped. The world waits for them to come back."),
			ConnectionCause.RouteRestoring => Loc.T("Your connection to the server is unstable, so your game is restoring it. Your controls wait until it is back."),
			ConnectionCause.WaitingForServer => Loc.T("Nothing has arrived from the server for a few seconds. Craft keep moving on your screen until it answers."),
			ConnectionCause.ServerSlow => Loc.T("The server is running slower than real time, so everyone sees lag. It is not your connection."),
			ConnectionCause.SlowLink => level == ConnectionLevel.Poor
				? Loc.T("Your connection to the server is slow. Your controls arrive late and craft may jump back.")
				: Loc.T("Your connection is a little slow. Controls may feel slightly late."),
			ConnectionCause.UnstableLink => level == ConnectionLevel.Poor
				? Loc.T("Your connection is unstable. Expect craft to jump and controls to arrive late.")
				: Loc.T("Your ping varies a little. Other craft may move unevenly."),
			_ => Loc.T("Your connection to the server is good."),
		};

	/// <summary>
	/// Formats a latency for display, and also feeds the upper-cased ping inside the
	/// route-restoring chip.
	/// </summary>
	public static string Ping(bool measured, double seconds)
	{
		// A ping that was never measured, or is NaN or infinite, reads as a dash pair instead of a
		// number.
		if (!measured || !double.IsFinite(seconds))
		{
			return "--";
		}
		// Rounds to whole milliseconds before choosing a unit and clamps negatives to 0, so 0.9996
		// s becomes 1000 and takes the seconds branch.
		double ms = Math.Max(0.0, Math.Round(seconds * 1000.0));
		if (ms >= 1000)
		{
			// From one second up, one decimal in seconds: 1234 ms reads "1.2 s". The invariant
			// culture keeps the dot in every locale.
			return (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";
		}
		return ms.ToString("0", CultureInfo.InvariantCulture) + " ms";
	}
}
