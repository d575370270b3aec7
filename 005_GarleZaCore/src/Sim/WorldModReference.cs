/*
 * Names a mod by id, version and content hash, and checks the hash's format.
 */
namespace GarleZa.Core.Sim;

public sealed record WorldModReference
{
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string ContentHash { get; init; }

    /// <summary>
    /// Accepts only exactly 64 lowercase hex characters, so any uppercase letter fails the check.
    /// </summary>
    public bool HasValidContentHash =>
        ContentHash is not null &&
        ContentHash.Length == 64 &&
        ContentHash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
