/*
 * Keeps one encounter in step with a canonical terrain journal through a single writer. Advance
 * reads commits published since the encounter's terrain revision, installs them, steps the
 * simulation and publishes the step's changes, and it rolls physics and terrain back when
 * publication is refused. A flag marks an operation in progress and blocks reentry. That flag
 * stays set from PreparePausedEdit until the prepared edit is released. When a failure leaves
 * local state uncertain, the timeline is marked Faulted, and only Resynchronize clears it by
 * reloading from a fresh baseline. RestorationVersion and HistoryIdentity let a prepared edit
 * detect restores or resyncs that happen between its steps.
 */
using System.Runtime.InteropServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

internal sealed class EncounterTerrainTimeline : IDisposable
{
    /// <summary>
    /// Upper limit on the constructor's per-advance commit count.
    /// </summary>
    private const int MaximumIncomingCommits = 4096;
    private readonly EncounterSimulator _encounter;
    private readonly CanonicalTerrainJournal _journal;
    private readonly TerrainDomainWriter _writer;
    private readonly List<TerrainCommit> _incoming;
    private readonly RewindFrameScratch _checkpointScratch = new();
    /// <summary>
    /// The physics checkpoint from the last successful advance is reused as storage for the next
    /// rollback capture.
    /// </summary>
    private EncounterCheckpoint? _spareCheckpoint;
    private readonly int _maximumIncomingCommits;
    private readonly long _maximumIncomingBytes;
    /// <summary>
    /// The highest encounter tick already accepted. Operations refuse to run if the encounter has
    /// been restored behind it.
    /// </summary>
    private ulong _acceptedThroughTick;
    private bool _disposed;
    private bool _operating;
    internal bool Faulted { get; private set; }
    internal ulong RestorationVersion { get; private set; }
    internal ulong PausedEditVersion { get; private set; }
    internal object JournalIdentity => _journal;
    internal object HistoryIdentity { get; private set; } = new();

    internal EncounterTerrainTimeline(
        EncounterSimulator encounter,
        CanonicalTerrainJournal journal,
        TerrainDomainWriter writer,
        CanonicalTerrainBaseline baseline,
        int maximumIncomingCommits = 120,
        long maximumIncomingBytes = 8L * 1024 * 1024)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(baseline);
        if (maximumIncomingCommits is < 1 or > MaximumIncomingCommits)
            throw new ArgumentOutOfRangeException(nameof(maximumIncomingCommits));
        if (maximumIncomingBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumIncomingBytes));
        journal.RequireWriter(writer);
        // The read status is discarded here. CaptureRestartCheckpoint, by contrast, insists the
        // baseline is current.
        journal.ReadAfter(baseline.Revision, out _);
        _encounter = encounter;
        _journal = journal;
        _writer = writer;
        _maximumIncomingCommits = maximumIncomingCommits;
        _maximumIncomingBytes = maximumIncomingBytes;
        _incoming = new(maximumIncomingCommits);
        encounter.BindCanonicalTerrain(this, baseline);
        // The tick is recorded after binding, so it reflects the encounter in its bound state.
        _acceptedThroughTick = encounter.Tick;
    }

    internal EncounterTerrainAdvance Advance(out TerrainCommit? produced,
        Action? prepareControls = null, Action? validatePhysics = null)
    {
        RequireReady();
        _encounter.RequireNoPreparedMembership();
        _operating = true;
        try { return AdvanceCore(out produced, prepareControls, validatePhysics); }
        finally { _operating = false; _incoming.Clear(); }
    }

    internal EncounterSimulator CaptureRestartCheckpoint(
        CanonicalTerrainBaseline baseline,
        long maximumBaselineBytes = 64L * 1024 * 1024)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        RequireReady();
        _journal.RequireWriter(_writer);
        if (maximumBaselineBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumBaselineBytes));
        if (_encounter.Tick < _acceptedThroughTick)
            throw new InvalidOperationException(
                "The encounter was restored behind ticks this timeline already accepted.");
        if (_journal.ReadAfter(baseline.Revision, out _) != TerrainReadStatus.Current)
            throw new InvalidOperationException(
                "Restart terrain baseline is not the current committed revision.");
        if (baseline.ReservedBytes > maximumBaselineBytes)
            throw new InvalidOperationException(
                "Restart terrain baseline exceeds its capture budget.");
        _operating = true;
        try
        {
            // When the journal has moved past retention or past the limits, the copy is made with
            // an empty commit list and flagged incomplete.
            bool incomplete = !GatherIncoming();
            return _encounter.CopyForRestartTerrain(
                baseline, CollectionsMarshal.AsSpan(_incoming), incomplete);
        }
        finally { _operating = false; _incoming.Clear(); }
    }

    internal PreparedPausedEdit PreparePausedEdit(ReadOnlySpan<TerrainBodyChange> changes)
    {
        RequireReady();
        _journal.RequireWriter(_writer);
        // A paused edit needs the encounter to be exactly at the journal head, with no unread
        // commits.
        if (_encounter.Tick < _acceptedThroughTick ||
            _journal.ReadAfter(_encounter.TerrainRevision!.Value, out _) !=
            TerrainReadStatus.Current)
            throw new InvalidOperationException("Paused terrain edits require the current canonical boundary.");
        CanonicalTerrainBaseline baseline = _journal.CaptureBaseline();
        baseline.ValidateTarget(_encounter.State.SolarSystem);
        if (_encounter.State.PendingTerrainRestore || _encounter.State.PendingStrikes.Count != 0)
            throw new InvalidOperationException("Resolve pending terrain commands before a paused edit.");
        // This guard keeps the later increments of both versions from overflowing.
        if (RestorationVersion == ulong.MaxValue || PausedEditVersion == ulong.MaxValue)
            throw new InvalidOperationException("Terrain edit restoration/version capacity exhausted.");
        // The ordinal follows the writer's last publication. If the last ordinal was 7 this gives
        // 8, and with no publication yet it gives 1.
        ulong ordinal = checked(unchecked((ulong)(_writer.LastPublication?.Ordinal ?? 0)) + 1);
        TerrainPublishStatus preparation = _journal.PreparePublish(
            _writer, _encounter.TerrainRevision!.Value, _encounter.Tick, ordinal,
            changes, out CanonicalTerrainJournal.PreparedTerrainPublication publication);
        if (preparation is not TerrainPublishStatus.Published and not TerrainPublishStatus.NoChanges)
            throw new InvalidOperationException($"Paused terrain preparation refused: {preparation}.");
        var rollback = new EncounterTerrainRollback(_encounter, this);
        TerrainCommit? commit = publication.Commit;
        // With no changes there is no commit, and no terrain is captured, only physics.
        if (commit != null)
            rollback.CaptureCommit(commit);
        var edit = new PreparedPausedEdit(this, publication, rollback, baseline);
        // The timeline stays in operation until the edit is released, so every call that checks
        // readiness throws meanwhile.
        _operating = true;
        return edit;
    }

    private EncounterTerrainAdvance AdvanceCore(
        out TerrainCommit? produced, Action? prepareControls, Action? validatePhysics)
    {
        _journal.RequireWriter(_writer);
        produced = null;
        if (_encounter.Tick < _acceptedThroughTick)
            throw new InvalidOperationException(
                "The encounter was restored behind ticks this timeline already accepted.");
        ulong ordinal = checked(unchecked((ulong)(_writer.LastPublication?.Ordinal ?? 0)) + 1);
        // A gap that cannot be bridged by reading commits asks the caller for a baseline, and
        // nothing is changed locally.
        if (!GatherIncoming())
            return EncounterTerrainAdvance.NeedsBaseline;
        EncounterTerrainRollback rollback;
        EncounterCheckpoint? recycled = _spareCheckpoint;
        // The spare checkpoint is taken out first, so a failed advance never hands back a
        // checkpoint that a restore may still be using.
        _spareCheckpoint = null;
        using (HostProfile.Measure("Host.RollbackCapture"))
            rollback = new(_encounter, this, recycled, _checkpointScratch);
        // The tick before stepping is what gets published with this step's changes.
        ulong previousTick = _encounter.Tick;
        bool risk = false;
        try
        {
            foreach (TerrainCommit incoming in _incoming)
            {
                // Each body is captured before the incoming commit changes it, so a rollback also
                // undoes foreign commits installed in this call.
                rollback.CaptureCommit(incoming);
                _encounter.InstallTerrainCommit(this, incoming, false);
            }
            prepareControls?.Invoke();
            _encounter.StepCanonicalTerrain(this, rollback);
            validatePhysics?.Invoke();
            TerrainPublishStatus publication = _journal.Publish(
                _writer, _encounter.TerrainRevision!.Value, previousTick,
                ordinal, _encounter.TerrainChanges, out produced);
            // Once the journal holds this step's commit, a later exception cannot be undone by
            // local restore alone, so the catch faults instead.
            risk = publication == TerrainPublishStatus.Published;
            if (publication is not TerrainPublishStatus.Published and
                not TerrainPublishStatus.NoChanges)
            {
                produced = null;
                Restore(rollback);
                // A refused publication leaves the journal unchanged. The encounter is rolled back
                // to its state before the advance, and the refusal is mapped to the result.
                return publication switch
                {
                    TerrainPublishStatus.BudgetExceeded => EncounterTerrainAdvance.BudgetExceeded,
                    TerrainPublishStatus.StaleRevision => EncounterTerrainAdvance.StaleRevision,
                    TerrainPublishStatus.StaleSource => EncounterTerrainAdvance.StaleSource,
                    _ => throw new InvalidOperationException("Unexpected terrain publication result."),
                };
            }
            if (produced != null)
                _encounter.InstallTerrainCommit(this, produced, true);
            _acceptedThroughTick = Math.Max(_acceptedThroughTick, _encounter.Tick);
            // Only a successful advance returns the checkpoint for reuse.
            _spareCheckpoint = rollback.Physics;
            return EncounterTerrainAdvance.Advanced;
        }
        catch
        {
            produced = null;
            // Local rollback is attempted only if neither this timeline nor the journal may
            // already hold the change. Otherwise the timeline faults and needs Resynchronize.
            if (risk || _journal.Faulted || Faulted)
            {
                Faulted = true;
                _encounter.FaultCanonicalTerrain(this);
            }
            else Restore(rollback);
            throw;
        }
    }

    internal EncounterTerrainResync Resynchronize(
        long maximumBaselineBytes = 64L * 1024 * 1024,
        bool preserveWorldIdentity = false)
    {
        // This deliberately skips the ready check, so it can run while Faulted.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_operating)
            throw new InvalidOperationException("Terrain advancement cannot reenter its coordinator.");
        _encounter.RequireNoPreparedMembership();
        if (maximumBaselineBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumBaselineBytes));
        _journal.RequireWriter(_writer);
        if (_encounter.Tick < _acceptedThroughTick)
            throw new InvalidOperationException(
                "The encounter was restored behind ticks this timeline already accepted.");
        _operating = true;
        try
        {
            CanonicalTerrainBaseline baseline = _journal.CaptureBaseline();
            if (baseline.ReservedBytes > maximumBaselineBytes)
                return EncounterTerrainResync.BudgetExceeded;
            // A fresh history object makes every edit prepared under the old identity fail
            // validation.
            var history = new object();
            if (preserveWorldIdentity)
                _encounter.ResynchronizeTerrainInPlace(this, baseline, history);
            else _encounter.ResynchronizeTerrain(this, baseline, history);
            HistoryIdentity = history;
            _incoming.Clear();
            Faulted = false;
            return EncounterTerrainResync.Ready;
        }
        finally { _operating = false; }
    }

    public void Dispose()
    {
        // Disposing during an operation throws. A second call after disposal returns without doing
        // anything.
        if (_operating)
            throw new InvalidOperationException("Complete terrain advancement before releasing its coordinator.");
        if (_disposed)
            return;
        _encounter.UnbindCanonicalTerrain(this);
        _incoming.Clear();
        _spareCheckpoint = null;
        _checkpointScratch.Clear();
        _disposed = true;
    }

    /// <summary>
    /// This walks the journal forward from the encounter's revision and collects commits until it
    /// reaches the head. It returns false with an empty list on any limit. With a limit of 120
    /// commits, the 121st unread commit gives false.
    /// </summary>
    private bool GatherIncoming()
    {
        _incoming.Clear();
        TerrainRevision revision = _encounter.TerrainRevision!.Value;
        long bytes = 0;
        while (true)
        {
            TerrainReadStatus status = _journal.ReadAfter(revision, out TerrainCommit commit);
            if (status == TerrainReadStatus.Current)
                return true;
            if (status == TerrainReadStatus.BeforeRetention ||
                _incoming.Count == _maximumIncomingCommits ||
                commit.ReservedBytes > _maximumIncomingBytes - bytes)
            {
                _incoming.Clear();
                return false;
            }
            _incoming.Add(commit);
            bytes += commit.ReservedBytes;
            revision = commit.After;
        }
    }

    internal void RequireDomain(ulong domain, ulong epoch)
    {
        RequireReady();
        RequireWriterDomain(domain, epoch);
    }

    private void RequireWriterDomain(ulong domain, ulong epoch)
    {
        _journal.RequireWriter(_writer);
        if (_writer.Domain != domain || _writer.Epoch != epoch)
            throw new InvalidOperationException("Terrain writer belongs to another authority domain.");
    }

    internal void RequireEncounter(EncounterSimulator encounter)
    {
        RequireReady();
        if (!ReferenceEquals(_encounter, encounter))
            throw new InvalidOperationException("Terrain timeline belongs to another encounter.");
    }

    /// <summary>
    /// Marks the timeline unusable until Resynchronize and tells the encounter its canonical
    /// terrain is faulted.
    /// </summary>
    internal void FaultInstallation()
    {
        Faulted = true;
        _encounter.FaultCanonicalTerrain(this);
    }

    private void RequireReady()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_operating)
            throw new InvalidOperationException("Terrain advancement cannot reenter its coordinator.");
        if (Faulted)
            throw new InvalidOperationException("Resynchronize the encounter after an interrupted terrain commit.");
    }

    private void Restore(EncounterTerrainRollback rollback)
    {
        try
        {
            rollback.Restore(this);
            // The version bump tells prepared edits that a restore happened. If the restore
            // throws, the timeline faults, because its state is then unknown.
            checked { RestorationVersion++; }
        }
        catch
        {
            Faulted = true;
            _encounter.FaultCanonicalTerrain(this);
            throw;
        }
    }

    /// <summary>
    /// A physics-only restore. It counts as a restoration, and a failure faults the timeline the
    /// same way as a terrain rollback.
    /// </summary>
    internal void RestorePreparedMembership(EncounterCheckpoint checkpoint)
    {
        RequireReady();
        if (RestorationVersion == ulong.MaxValue)
            throw new InvalidOperationException("Terrain restoration version capacity exhausted.");
        try { _encounter.RestorePhysicsCheckpoint(this, checkpoint); checked { RestorationVersion++; } }
        catch { Faulted = true; _encounter.FaultCanonicalTerrain(this); throw; }
    }

    /// <summary>
    /// Holds a journal publication prepared while the encounter is paused, with a snapshot of its
    /// boundary taken at preparation: tick, times, restoration version, history identity and
    /// terrain revision. Each later step checks the live encounter against that snapshot.
    /// </summary>
    internal sealed class PreparedPausedEdit
    {
        private readonly EncounterTerrainTimeline _owner;
        private readonly CanonicalTerrainJournal.PreparedTerrainPublication _publication;
        private readonly EncounterTerrainRollback _rollback;
        private readonly CanonicalTerrainBaseline _baseline;
        private readonly ulong _tick;
        private readonly double _simTime;
        private readonly double _epoch;
        private readonly PreciseTime _universeTime;
        private readonly ulong _restoration;
        private readonly object _history;
        private readonly TerrainRevision _before;
        /// <summary>
        /// Created at preparation and installed as the owner's history identity only when a commit
        /// is published.
        /// </summary>
        private readonly object _nextHistory = new();
        private bool _installed;
        private bool _released;

        internal PreparedPausedEdit(
            EncounterTerrainTimeline owner,
            CanonicalTerrainJournal.PreparedTerrainPublication publication,
            EncounterTerrainRollback rollback,
            CanonicalTerrainBaseline baseline)
        {
            _owner = owner; _publication = publication; _rollback = rollback; _baseline = baseline;
            _tick = owner._encounter.Tick;
            _simTime = owner._encounter.State.SimTime;
            _epoch = owner._encounter.State.EpochSimTime;
            _universeTime = owner._encounter.State.UniverseTime;
            _restoration = owner.RestorationVersion;
            _history = owner.HistoryIdentity;
            _before = owner._encounter.TerrainRevision!.Value;
        }

        internal void Validate(bool installed)
        {
            EncounterSimulator e = _owner._encounter;
            // Any drift from the prepared boundary aborts. After installation with a commit, the
            // expected revision is the commit's After revision; otherwise it is the revision from
            // preparation.
            if (_released || !_owner._operating || _installed != installed || _owner.Faulted ||
                e.Tick != _tick || e.State.SimTime != _simTime || e.State.EpochSimTime != _epoch ||
                e.State.UniverseTime != _universeTime || _owner.RestorationVersion != _restoration ||
                !ReferenceEquals(_owner.HistoryIdentity, _history) ||
                e.TerrainRevision != (installed && _publication.Commit != null
                    ? _publication.Commit.After : _before) ||
                e.State.PendingTerrainRestore || e.State.PendingStrikes.Count != 0)
                throw new InvalidOperationException("Paused terrain edit boundary changed.");
            if (_owner._journal.ValidatePrepared(_publication) != _publication.Status)
                throw new InvalidOperationException("Paused terrain journal publication became stale.");
            // Before installation, bodies must match the change targets. After installation, they
            // must match the expected results.
            if (!installed) _baseline.ValidateTarget(e.State.SolarSystem);
            else _publication.ValidateInstalledTerrain(e.State.SolarSystem);
            TerrainCommit? commit = _publication.Commit;
            if (commit != null)
                foreach (TerrainBodyChange change in commit.Changes)
                {
                    CelestialBody body = e.State.SolarSystem.ById(change.BodyId);
                    if (installed) change.Changes.ValidateResult(body);
                    else change.Changes.ValidateTarget(body);
                }
        }

        internal void Install()
        {
            // The flag is set before installing, so Abort restores the captured terrain even if
            // installation throws partway.
            _installed = true;
            TerrainCommit? commit = _publication.Commit;
            if (commit != null)
                _owner._encounter.InstallTerrainCommit(_owner, commit, false);
        }

        internal bool ValidateDomainIfOwner(
            EncounterTerrainTimeline timeline, ulong domain, ulong epoch)
        {
            // False means this edit belongs to another timeline, and the caller keeps searching.
            if (!ReferenceEquals(_owner, timeline))
                return false;
            Validate(true);
            ObjectDisposedException.ThrowIf(_owner._disposed, _owner);
            _owner.RequireWriterDomain(domain, epoch);
            return true;
        }

        internal void Publish()
        {
            // The final commit must return the status seen at preparation. A mismatch faults the
            // owner, because the encounter already holds the installed terrain.
            if (_owner._journal.CommitPrepared(_publication) != _publication.Status)
            {
                _owner.FaultInstallation();
                throw new InvalidOperationException("A prepared terrain publication changed during final publication.");
            }
            if (_publication.Commit != null)
            {
                // Only a real commit replaces the history identity and advances the edit version.
                // A no-change publication only releases.
                _owner.HistoryIdentity = _nextHistory;
                _owner._encounter.CompletePausedTerrainEdit(_owner, _nextHistory);
                _owner.PausedEditVersion++;
            }
            Release();
        }

        internal void Abort()
        {
            // Abort does nothing after release, so aborting a published or faulted edit is
            // harmless.
            if (_released)
                return;
            try
            {
                // A restore is needed only when terrain was actually installed. Release runs even
                // if the restore throws, and in that case the owner has already faulted.
                if (_installed && _publication.Commit != null)
                    _owner.Restore(_rollback);
            }
            finally { Release(); }
        }

        internal void FaultPublication()
        {
            _owner.FaultInstallation();
            Release();
        }

        private void Release()
        {
            _released = true;
            // Releasing clears the owner's in-progress flag, which lets the timeline accept other
            // operations again.
            _owner._operating = false;
        }
    }
}
