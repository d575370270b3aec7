namespace GarleZa.Community;

/// <summary>A creator's public profile: who, since when (ISO time), and how much they share.</summary>
public sealed record CommunityProfile(string CreatorId, string DisplayName, string? CreatedAt, int RocketCount, int ModCount)
{
    /// <summary>The creation date alone ("2026-06-14"), or "" when unknown.</summary>
    public string CreatedDay => CreatedAt is { Length: >= 10 } at ? at[..10] : "";

    public int UploadCount => RocketCount + ModCount;
}

/// <summary>A package id the Hangar already lists: its mod, title and newest approved version.</summary>
public sealed record CommunityModLookup(string PackageId, string? ModId, string? Title, string Version, bool Bundled = false);

/// <summary>The text of a mod's Hangar listing.</summary>
public sealed record CommunityModListing(string Title, string Summary, string Description, string? Notes, IReadOnlyList<string> Tags);

public sealed record CommunityModUploadResult(string ModId, string VersionId, string Version, string Status);

/// <summary>An upload ticket: one verified upload of the kinds it names.</summary>
public sealed record CommunityUploadTicket(string TicketId);

/// <summary>Where the player completes a ticket's human check; null once it is done.</summary>
public sealed record CommunityVerification(string? BrowserUrl);

/// <summary>Size limits of what is shared through and taken from the Hangar.</summary>
public static class ImportPolicy
{
    public const long MaxModArchiveBytes = 32L * 1024 * 1024;
    public const long MaxPreviewBytes = 2L * 1024 * 1024;
    /// <summary>Everything one upload ticket may carry: the archive and its preview.</summary>
    public const long MaxTicketTotalBytes = MaxModArchiveBytes + MaxPreviewBytes;
}
