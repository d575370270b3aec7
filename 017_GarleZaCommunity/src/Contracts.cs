/*
 * Immutable records describe community mods: a full listing entry, a page of entries with a
 * cursor, and an owner's view of a submitted version.
 */
using System.Text.Json;

namespace GarleZa.Community;

public sealed record CommunityMod(
    string Id,
    string VersionId,
    string CreatorId,
    string PackageId,
    string Version,
    string Title,
    string AuthorName,
    string Summary,
    IReadOnlyList<string> Tags,
    CommunityModContents Contents,
    long ArchiveBytes,
    int Downloads,
    bool Featured,
    string? PreviewUrl,
    string? DownloadUrl,
    string ArchiveSha256,
    string? PreviewSha256,
    int RocketCount,
    string? Description = null,
    string? Notes = null,
    IReadOnlyList<(string Version, string Notes)>? History = null,
    string? PackageAuthor = null)
{
    /// <summary>
    /// Yields the trimmed PackageAuthor only when it is non-blank and differs from AuthorName,
    /// ignoring case and edge spaces; " Ann " against "ann" gives null, while "Bob" gives "Bob".
    /// </summary>
    public string? CreditedAuthor => !string.IsNullOrWhiteSpace(PackageAuthor)
        && !string.Equals(PackageAuthor.Trim(), AuthorName.Trim(), StringComparison.OrdinalIgnoreCase)
            ? PackageAuthor.Trim()
            : null;
}

public sealed record CommunityModPage(IReadOnlyList<CommunityMod> Items, string? NextCursor);

/// <summary>
/// Status and ModStatus are separate strings, and SubmittedAt stays an unparsed, nullable string.
/// </summary>
public sealed record CommunityOwnedMod(
    string Id,
    string VersionId,
    string PackageId,
    string Version,
    string Title,
    string Status,
    string ModStatus,
    string? ReviewReason,
    int Downloads,
    string? SubmittedAt,
    int VersionNumber,
    int RocketCount);
