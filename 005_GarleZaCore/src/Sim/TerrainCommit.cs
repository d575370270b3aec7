/*
 * Packages the terrain change sets made against one revision of a solar system catalog, so they
 * can be replayed on, or confirmed against, a system with the same definition identity.
 * Construction drops empty change sets and advances the sequence by one. ApplyTo checks every
 * target body before it changes any of them, while AcceptProducedState only checks that the target
 * already holds the result. Both require the caller's revision to equal Before, and both then set
 * it to After.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

internal sealed class TerrainCommit {
    internal const long BaseReservedBytes = 256;
    internal const long ReservedBytesPerBody = 32;
    private readonly object _catalogIdentity;
    private readonly TerrainBodyChange[] _changes;

    internal TerrainRevision Before { get; }
    internal TerrainRevision After { get; }
    internal TerrainCommitSource Source { get; }
    internal long ReservedBytes { get; }
    internal ReadOnlySpan<TerrainBodyChange> Changes => _changes;

    internal TerrainCommit(SolarSystem system, TerrainRevision before, TerrainCommitSource source,
        ReadOnlySpan<TerrainBodyChange> changes, int count, long reservedBytes) {
        _catalogIdentity = system.DefinitionIdentity;
        Before = before;
        // checked makes a sequence at ulong.MaxValue throw OverflowException instead of wrapping
        // to zero.
        After = new TerrainRevision(before.Journal, checked(before.Sequence + 1));
        Source = source;
        ReservedBytes = reservedBytes;
        // count must be at least the number of non-empty entries in changes, or the loop below
        // overruns the array.
        _changes = new TerrainBodyChange[count];
        int output = 0;
        foreach (var change in changes) {
            if (change.Changes.IsEmpty) continue;
            // The stored id is read back from the body that system resolves, not copied from the
            // input.
            _changes[output++] = new TerrainBodyChange(system.ById(change.BodyId).Id, change.Changes);
        }
    }

    internal void ApplyTo(SolarSystem target, ref TerrainRevision revision) {
        ValidateBoundary(target, revision);
        // A first pass runs every validation, so a failure is raised before any body is modified
        // by the second pass.
        foreach (var change in _changes) change.Changes.ValidateTarget(target.ById(change.BodyId));
        foreach (var change in _changes) change.Changes.ApplyTo(target.ById(change.BodyId));
        revision = After;
    }

    internal void AcceptProducedState(SolarSystem target, ref TerrainRevision revision) {
        ValidateBoundary(target, revision);
        foreach (var change in _changes) change.Changes.ValidateResult(target.ById(change.BodyId));
        revision = After;
    }

    private void ValidateBoundary(SolarSystem target, TerrainRevision revision) {
        ArgumentNullException.ThrowIfNull(target);
        // The catalog is compared by reference, so a system whose definition is equal but
        // separately built is rejected.
        if (revision != Before || !ReferenceEquals(target.DefinitionIdentity, _catalogIdentity)) {
            throw new InvalidOperationException("Terrain commit belongs to another revision or catalog.");
        }
    }
}
