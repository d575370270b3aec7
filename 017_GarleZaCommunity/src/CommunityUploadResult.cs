/*
 * Groups the rocket id, version id and status reported for one upload.
 */
namespace GarleZa.Community;

public sealed record CommunityUploadResult(string RocketId, string VersionId, string Status);
