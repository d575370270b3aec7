using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>Client-side admin overrides that never touch the account: an admin
/// can impersonate a regular player to reproduce what they see.</summary>
internal static class SessionView
{
    /// <summary>Impersonate a regular player (admin-only role preview, account untouched).</summary>
    internal static bool InspectAsGuest;

    /// <summary>Role preview for this process; null when the real session applies.</summary>
    internal static bool? Admin => InspectAsGuest ? false : null;

    /// <summary>
    /// The preview beats the real role, and session is only read while the preview is off.
    /// </summary>
    internal static bool IsAdmin(GameSession session) => !InspectAsGuest && session.IsAdmin;
}
