/*
 * Immutable record of one rocket version's review state, download count and submission time.
 */
namespace GarleZa.Community;

/// <summary>
/// Omitted trailing fields default to a published first version with no dependencies.
/// </summary>
public sealed record CommunityOwnedRocket(
    string Id,
    string VersionId,
    string Title,
    string Status,
    string ReviewReason,
    int Downloads,
    string SubmittedAt,
    string RocketStatus = "published",
    int VersionNumber = 1,
    bool HasFlightProgram = false,
    IReadOnlyList<CommunityDependency>? Dependencies = null,
    bool DependencyUnavailable = false);
