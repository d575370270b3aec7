/*
 * Keeps one player profile, backed by the frontend settings, and ties its name to the shared
 * community identity. A rename is validated first, then saved against the identity; if that save
 * fails, it is retried without one. When the identity still has a display name pending, a
 * background sync is started, and any failure there is only printed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;
using GarleZa.Community;
using GarleZa.UI;

namespace GarleZa.Engine;

public static class PlayerProfileHost
{
	public static PlayerProfile Profile { get; } = new(new SettingsStore());

	// The reconciled community identity, or null while it is unreadable; the failure
	// is only logged as a warning.
	public static CommunityIdentity ReconciledIdentity()
	{
		try
		{
			// Reconcile runs only after Shared succeeds; exceptions of types other than the three
			// caught ones pass to the caller.
			var identity = CommunityIdentity.Shared();
			Profile.Reconcile(identity);
			return identity;
		}
		catch (Exception e) when (e is CommunityIdentityRecoveryException or IOException or UnauthorizedAccessException)
		{
			GD.PushWarning($"Community identity unavailable for the player name: {e.Message}");
			return null;
		}
	}

	// Returns the validation error, or null once the name has been taken. When the
	// identity cannot be saved, the name is still kept locally.
	public static string Rename(string raw)
	{
		if (!PlayerProfile.TryCleanName(raw, out _, out var error)) return error;
		var identity = ReconciledIdentity();
		try { Profile.Rename(raw, identity); }
		catch (Exception e) when (e is CommunityIdentityRecoveryException or IOException or UnauthorizedAccessException)
		{
			GD.PushWarning($"Could not save the Hangar name: {e.Message}");
			// Any exception from this second attempt is not caught here.
			Profile.Rename(raw, null);
		}
		// A null identity, from the catch in ReconciledIdentity, starts no sync.
		if (identity is { DisplayNamePending: true })
			_ = SyncQuietly();
		return null;
	}

	public static async Task<string> SyncQuietly(CommunityClient client = null)
	{
		try { return await PlayerProfile.SyncAsync(client ?? new CommunityClient(null, null, null), default); }
		catch (Exception e)
		{
			GD.Print($"Hangar rename not sent yet: {e.Message}");
			return null;
		}
	}

	private sealed class SettingsStore : IPlayerNameStore
	{
		public string Name => FrontendHost.Current?.Settings.PlayerName;

		public bool HangarLinked => FrontendHost.Current?.Settings.HangarNameLinked ?? false;
		public string LinkedCreator => FrontendHost.Current?.Settings.HangarNameCreator;

		public void Save(string name, bool hangarLinked, string linkedCreator)
		{
			// The static name is set even when there is no current host.
			FrontendHost.PlayerName = name;
			if (FrontendHost.Current is not { } host) return;
			// Unchanged values skip the settings write.
			if (host.Settings.PlayerName == name
				&& host.Settings.HangarNameLinked == hangarLinked
				&& host.Settings.HangarNameCreator == linkedCreator)
				return;
			host.Settings.PlayerName = name;
			host.Settings.HangarNameLinked = hangarLinked;
			host.Settings.HangarNameCreator = linkedCreator;
			try { host.SaveSettings(); }
			catch (Exception e) { GD.PushWarning($"Could not save the player name: {e.Message}"); }
		}
	}
}
