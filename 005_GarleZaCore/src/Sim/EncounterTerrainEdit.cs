/*
 * Applies terrain edits to several paused timelines as one batch. Each timeline must have a
 * distinct journal. Prepare readies every participant, and if any preparation throws, it aborts
 * the ones already prepared. The caller then runs Install, may call ValidateDomain, and finishes
 * with Publish. Dispose aborts whatever has not finished. Each prepared participant keeps its
 * timeline marked as operating until it is published, faulted or aborted.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

internal readonly record struct EncounterTerrainEditRequest(
    EncounterTerrainTimeline Timeline,
    TerrainBodyChange[] Changes);

internal sealed class EncounterTerrainEditBatch : IDisposable
{
    private const int MaximumParticipants = 256;
    private readonly EncounterTerrainTimeline.PreparedPausedEdit[] _participants;
    private bool _installed;
    private bool _finished;

    private EncounterTerrainEditBatch(
        EncounterTerrainTimeline.PreparedPausedEdit[] participants)
    {
        _participants = participants;
    }

    internal static EncounterTerrainEditBatch Prepare(
        params EncounterTerrainEditRequest[] requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        // One to 256 participants are allowed. An empty batch is refused as well as an oversized
        // one.
        if (requests.Length is < 1 or > MaximumParticipants)
            throw new ArgumentException(
                "Paused terrain batch participant count exceeds its bounds.",
                nameof(requests));
        // Journal identity is compared through the HashSet, so two requests on the same journal
        // are rejected, as is a request with a null timeline or change array.
        var journals = new HashSet<object>();
        for (int i = 0; i < requests.Length; i++)
            if (requests[i].Timeline == null || requests[i].Changes == null ||
                !journals.Add(requests[i].Timeline.JournalIdentity))
                throw new ArgumentException(
                    "Paused terrain batches require one participant per distinct journal.",
                    nameof(requests));
        var participants = new EncounterTerrainTimeline.PreparedPausedEdit[requests.Length];
        int prepared = 0;
        try
        {
            for (; prepared < requests.Length; prepared++)
                participants[prepared] = requests[prepared].Timeline
                    .PreparePausedEdit(requests[prepared].Changes);
            return new EncounterTerrainEditBatch(participants);
        }
        catch
        {
            // Only the first `prepared` entries hold prepared edits. They are aborted newest
            // first, and the original exception is rethrown.
            for (int i = prepared - 1; i >= 0; i--)
                participants[i].Abort();
            throw;
        }
    }

    internal void Install()
    {
        if (_finished || _installed)
            throw new InvalidOperationException("Terrain batch is not awaiting installation.");
        try
        {
            // Every participant is validated before any installs, so a stale boundary stops the
            // batch before any encounter terrain is touched.
            for (int i = 0; i < _participants.Length; i++)
                _participants[i].Validate(false);
            for (int i = 0; i < _participants.Length; i++)
                _participants[i].Install();
            _installed = true;
        }
        catch
        {
            // Dispose aborts every participant, which restores the ones already installed and
            // releases the rest.
            Dispose();
            throw;
        }
    }

    internal void ValidatePublication()
    {
        if (_finished || !_installed)
            throw new InvalidOperationException("Terrain batch is not awaiting publication.");
        for (int i = 0; i < _participants.Length; i++)
            _participants[i].Validate(true);
    }

    internal void ValidateDomain(
        EncounterTerrainTimeline timeline, ulong domain, ulong epoch)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        if (_finished || !_installed)
            throw new InvalidOperationException(
                "Terrain domain proof requires an active installed batch.");
        // A participant bound to this timeline checks its own installed boundary and the writer
        // domain. If no participant owns the timeline, the timeline's ordinary ready and domain
        // check applies instead.
        for (int i = 0; i < _participants.Length; i++)
            if (_participants[i].ValidateDomainIfOwner(timeline, domain, epoch))
                return;
        timeline.RequireDomain(domain, epoch);
    }

    internal void Publish()
    {
        ValidatePublication();
        try
        {
            for (int i = 0; i < _participants.Length; i++)
                _participants[i].Publish();
            _finished = true;
        }
        catch
        {
            // The batch is marked finished before faulting, so a later Dispose does nothing. Each
            // participant faults its timeline, which then needs resynchronizing.
            _finished = true;
            for (int i = 0; i < _participants.Length; i++)
                _participants[i].FaultPublication();
            throw;
        }
    }

    public void Dispose()
    {
        if (_finished)
            return;
        _finished = true;
        Exception? failure = null;
        // Participants are aborted in reverse order. Every abort is attempted even after one
        // throws, and only the first failure is reported, wrapped.
        for (int i = _participants.Length - 1; i >= 0; i--)
        {
            try { _participants[i].Abort(); }
            catch (Exception e) { failure ??= e; }
        }
        if (failure != null)
            throw new InvalidOperationException("Paused terrain rollback failed.", failure);
    }
}
