namespace GarleZa.Core.Colony;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;

/// <summary>
/// The colony's living inventory of ground deposits: which bodies have
/// been surveyed and which individual deposits have been found.
/// </summary>
/// <remarks>
/// <para><b>Performance contract.</b> This object is read on hot paths.
/// Readers may keep a cached reference; every change to the contents is
/// reported through <see cref="Version"/>.</para>
///
/// <para><b>Copy-on-write.</b> State mutations detach the internal record
/// via <see cref="Own"/> before writing, and <see cref="CopyFrom"/> installs
/// a whole record and marks both parties shared. Copying a survey that
/// already holds the same record pays no allocation, and the first
/// subsequent mutation copies once.</para>
/// </remarks>
public sealed class ResourceSurvey
{
    /// <summary>System-scan entries carry this prefix on a body id. The
    /// payload after it is a loaded <c>StarSystemDef.Id</c>.</summary>
    /// <remarks>
    /// The prefix is the only thing that distinguishes the two kinds of
    /// entry once they share a collection.
    /// </remarks>
    public const string SystemPrefix = "system:";

    /// <summary>Ceiling on body records in each collection. Render
    /// derivation and save cost are proportional to the total, so an
    /// unbounded set is a denial of service.</summary>
    public const int MaxEntries = 4096;

    /// <summary>Ceiling on system-scan entries on their own.</summary>
    public const int MaxSystemEntries = 2048;

    /// <summary>
    /// True while another survey may hold the same record. Only Own() and Clear() reset it, by
    /// installing a record no one else holds.
    /// </summary>
    private bool _shared;
    /// <summary>
    /// Coverage note from the last RevealAll, kept outside the record so cloning never carries it.
    /// Only CopyFrom copies it, and removals reset it to null.
    /// </summary>
    private string _revealedAllOf;

    /// <summary>
    /// These are views of the current record, read afresh on each access, so after Own() they
    /// address the detached copy. Code that writes through them must call Own() first, or the write
    /// lands on a record another survey still reads.
    /// </summary>
    public HashSet<string> SurveyedBodies => _records.Surveyed;
    public Dictionary<string, HashSet<string>> RevealedDeposits => _records.Revealed;
    public Dictionary<string, HashSet<int>> SampledSectors => _records.Sampled;
    public int Version { get; private set; }

    /// <summary>
    /// Detaches the record before a mutation so a foreign reference can
    /// never observe it. Only entered while shared, i.e. once per copy.
    /// </summary>
    private Records Own()
    {
        if (_shared)
        {
            _records = _records.Clone();
            _shared = false;
        }
        return _records;
    }

    private void Changed()
    {
        // Changed() always runs after Own(), so it clears the caches of the writable record only.
        // A party still sharing the old record keeps caches that match its unchanged data.
        _records.Signature = null;
        _records.Legacy = null;
        Version++;
    }

    /// <summary>
    /// Which bodies hold revealed legacy deposits, memoised on the current
    /// record and discarded by every change.
    /// </summary>
    private LegacyMemo Legacy()
    {
        LegacyMemo memo = _records.Legacy;
        if (memo is not null)
        {
            return memo;
        }
        memo = new LegacyMemo();
        foreach ((string bodyId, HashSet<string> ids) in _records.Revealed)
        {
            foreach (string id in ids)
            {
                if (!ResourceDeposits.IsLegacyId(bodyId, id))
                {
                    continue;
                }
                // One legacy id is enough to mark the body, so the inner loop stops at the first.
                memo.Bodies.Add(bodyId);
                break;
            }
        }
        _records.Legacy = memo;
        return memo;
    }

    /// <summary>True when the body carries revealed legacy deposits.</summary>
    public bool HasLegacy(string bodyId)
    {
        return Legacy().Bodies.Contains(bodyId);
    }

    /// <summary>
    /// The body's deposits with the legacy records revealed on it: the
    /// legacy records first, in ascending ordinal id order, followed by
    /// the generated records as <see cref="ResourceDeposits.Of"/> returns
    /// them. Memoised per body on the current record; the lists are
    /// additionally keyed on the body instance, because a caller's body can
    /// come from a cache that has been invalidated.
    /// </summary>
    internal IReadOnlyList<ResourceDeposit> WithLegacy(CelestialBody body)
    {
        LegacyMemo memo = Legacy();
        // The lock serialises building and storing lists when several readers use the same memo.
        lock (memo.Lists)
        {
            // Both the body id and the instance must match. A list built for an earlier instance
            // of the same body is rebuilt and replaces the entry.
            if (memo.Lists.TryGetValue(body.Id, out (CelestialBody Body, IReadOnlyList<ResourceDeposit> List) hit)
                && ReferenceEquals(hit.Body, body))
            {
                return hit.List;
            }
            IReadOnlyList<ResourceDeposit> normal = ResourceDeposits.Of(body);
            List<ResourceDeposit> list = new(normal.Count + 4);
            if (RevealedDeposits.TryGetValue(body.Id, out HashSet<string> ids))
            {
                foreach (string id in ids)
                {
                    if (!ResourceDeposits.IsLegacyId(body.Id, id))
                    {
                        continue;
                    }
                    ResourceDeposit deposit = LegacyResourceDeposits.ById(body, id);
                    if (deposit is not null)
                    {
                        list.Add(deposit);
                    }
                }
            }
            // Only the legacy records are sorted. The generated ones are appended afterwards in
            // the order Of returns them.
            list.Sort(static (ResourceDeposit a, ResourceDeposit b)
                => string.CompareOrdinal(a.Id, b.Id));
            for (int i = 0; i < normal.Count; i++)
            {
                list.Add(normal[i]);
            }
            // The cache holds an array copy, so a caller cannot cast the result back to a list and
            // extend the cached value.
            ResourceDeposit[] result = list.ToArray();
            memo.Lists[body.Id] = (body, result);
            return result;
        }
    }

    /// <summary>
    /// Removes a revealed deposit record from the body. Returns false when
    /// the deposit was not revealed.
    /// </summary>
    public bool Forget(string bodyId, string depositId)
    {
        if (!RevealedDeposits.TryGetValue(bodyId, out HashSet<string> ids) || !ids.Contains(depositId))
        {
            return false;
        }
        // The lookup above is on the read view, so a miss returns without detaching. After Own()
        // the set is fetched again, because the earlier one may belong to the shared record.
        Records writable = Own();
        HashSet<string> own = writable.Revealed[bodyId];
        own.Remove(depositId);
        // An emptied body is removed so RevealedDeposits.Count counts only bodies with entries,
        // which is what the MaxEntries test in AddRevealed compares.
        if (own.Count == 0)
        {
            writable.Revealed.Remove(bodyId);
        }
        _revealedAllOf = null;
        Changed();
        return true;
    }

    /// <summary>True when nothing has been surveyed, revealed or sampled.</summary>
    public bool IsEmpty => SurveyedBodies.Count == 0 && RevealedDeposits.Count == 0 && SampledSectors.Count == 0;

    /// <summary>True when the body or system entry has been surveyed.</summary>
    public bool IsSurveyed(string bodyId) => SurveyedBodies.Contains(bodyId);

    /// <summary>True when the deposit has been found by orbital scan.</summary>
    public bool IsRevealed(ResourceDeposit deposit)
    {
        return RevealedDeposits.TryGetValue(deposit.BodyId, out HashSet<string> ids) && ids.Contains(deposit.Id);
    }

    /// <summary>True when the given ground sector of the body has been
    /// closely sampled.</summary>
    public bool IsSampled(string bodyId, int sector)
    {
        return SampledSectors.TryGetValue(bodyId, out HashSet<int> sector_set) && sector_set.Contains(sector);
    }

    /// <summary>The number of deposit records revealed on the body, without
    /// resolving any of them.</summary>
    public int RevealedCount(string bodyId)
    {
        return RevealedDeposits.TryGetValue(bodyId, out HashSet<string> ids) ? ids.Count : 0;
    }

    /// <summary>True for a system-scan entry; the test is the prefix
    /// alone.</summary>
    public static bool IsSystemEntry(string id) => id.StartsWith(SystemPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Marks the body or system surveyed. Returns whether the state
    /// changed. Membership is tested first, so a repeated mark is
    /// allocation-free.
    /// </summary>
    public bool MarkSurveyed(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || SurveyedBodies.Contains(id))
        {
            return false;
        }
        // Body entries are counted as the total minus system entries. With 4096 bodies and 10
        // systems surveyed, Count is 4106, and 4106 - 10 = 4096 refuses a new body while a system
        // can still be added.
        bool system = IsSystemEntry(id);
        if (system)
        {
            // A bare prefix names no system.
            if (_records.SystemEntries >= MaxSystemEntries || id.Length == SystemPrefix.Length)
            {
                return false;
            }
        }
        else if (SurveyedBodies.Count - _records.SystemEntries >= MaxEntries)
        {
            return false;
        }
        // All refusals happen before Own(), so a rejected or repeated mark never clones a shared
        // record.
        Records writable = Own();
        if (system)
        {
            // SystemEntries must move in step with the system ids in Surveyed. The body cap
            // depends on it, and RetainSystems and Sanitize decrement it on removal.
            writable.SystemEntries++;
        }
        writable.Surveyed.Add(id);
        Changed();
        return true;
    }

    /// <summary>
    /// The validated form of <see cref="MarkSurveyed"/>. When the scope
    /// supplies a catalog, a system entry must name a system in it; when
    /// the scope resolves the body, it must have ground. Without a
    /// resolver the entry is accepted as it is.
    /// </summary>
    public bool RecordSurveyed(string id, RecordScope scope)
    {
        if (string.IsNullOrWhiteSpace(id) || SurveyedBodies.Contains(id))
        {
            return false;
        }
        if (IsSystemEntry(id))
        {
            GalacticCatalog galaxy = scope?.Galaxy;
            // With a catalog the cap is tested before the lookup, so a full system list skips the
            // catalog. Without one, MarkSurveyed still enforces the cap and rejects a bare prefix.
            if (galaxy is not null
                && (_records.SystemEntries >= MaxSystemEntries
                    || galaxy.TryById(id[SystemPrefix.Length..]) is null))
            {
                return false;
            }
        }
        else
        {
            CelestialBody body = scope?.BodyOf?.Invoke(id);
            if (body is not null && !ResourceProfile.HasGround(body))
            {
                return false;
            }
        }
        return MarkSurveyed(id);
    }

    /// <summary>
    /// Records a revealed deposit by its external ids. When the scope
    /// resolves the body, the deposit must exist on it; otherwise the ids
    /// are accepted through <see cref="RevealId"/>.
    /// </summary>
    public bool RecordRevealed(string bodyId, string depositId, RecordScope scope)
    {
        if (string.IsNullOrEmpty(bodyId) || string.IsNullOrEmpty(depositId))
        {
            return false;
        }
        CelestialBody body = scope?.BodyOf?.Invoke(bodyId);
        if (body is not null)
        {
            ResourceDeposit deposit = ResourceDeposits.ById(body, depositId);
            return deposit is not null && Reveal(deposit);
        }
        return RevealId(bodyId, depositId);
    }

    /// <summary>
    /// Records a sampled sector by its external ids. Checked against the
    /// body's sector count when the scope resolves the body; otherwise
    /// accepted through <see cref="MarkSampled"/>.
    /// </summary>
    public bool RecordSampled(string bodyId, int sector, RecordScope scope)
    {
        if (string.IsNullOrEmpty(bodyId))
        {
            return false;
        }
        CelestialBody body = scope?.BodyOf?.Invoke(bodyId);
        // A negative sector passes this check and is rejected by the range test in MarkSampled.
        if (body is not null && sector >= ResourceDeposits.SectorCount(body))
        {
            return false; // not a ground body's sector index
        }
        return MarkSampled(bodyId, sector);
    }

    /// <summary>Marks the deposit found by scan.</summary>
    public bool Reveal(ResourceDeposit deposit)
    {
        return AddRevealed(deposit.BodyId, deposit.Id);
    }

    /// <summary>Marks a deposit revealed by its external ids rather than
    /// its object, provided the ids are well formed.</summary>
    public bool RevealId(string bodyId, string depositId)
    {
        return ResourceDeposits.IsWellFormedId(bodyId, depositId) && AddRevealed(bodyId, depositId);
    }

    private bool AddRevealed(string bodyId, string depositId)
    {
        if (RevealedDeposits.TryGetValue(bodyId, out HashSet<string> entries))
        {
            // At most 64 deposit ids per body, while MaxEntries caps how many bodies hold any.
            // Both are tested on the read view before Own().
            if (entries.Count >= 64 || entries.Contains(depositId))
            {
                return false;
            }
        }
        else if (RevealedDeposits.Count >= MaxEntries)
        {
            return false;
        }
        Records writable = Own();
        if (!writable.Revealed.TryGetValue(bodyId, out HashSet<string> own))
        {
            // New sets use the ordinal comparer, matching the sets Clone builds.
            writable.Revealed[bodyId] = own = new HashSet<string>(StringComparer.Ordinal);
        }
        own.Add(depositId);
        Changed();
        return true;
    }

    /// <summary>
    /// Surveys every body of <paramref name="system"/> with ground and
    /// reveals every deposit on each, then notes once for the whole system
    /// whether everything ended up covered. Returns whether anything
    /// changed.
    /// </summary>
    public bool RevealAll(SolarSystem system, string systemId)
    {
        // Changed() bumps Version for every single add, so comparing with the starting value tells
        // whether any mark or reveal took effect.
        int before = Version;
        bool covered = true;
        for (int i = 0, n = system.Bodies.Count; i < n; i++)
        {
            CelestialBody body = system.Bodies[i];
            if (!ResourceProfile.HasGround(body))
            {
                continue;
            }
            MarkSurveyed(body.Id);
            // A mark refused at the cap clears the flag.
            covered &= IsSurveyed(body.Id);
            IReadOnlyList<ResourceDeposit> deposits = ResourceDeposits.Of(body);
            for (int d = 0; d < deposits.Count; d++)
            {
                Reveal(deposits[d]);
                // Reading back with IsRevealed counts deposits that were already revealed as
                // covered, and clears the flag for any refused at a cap.
                covered &= IsRevealed(deposits[d]);
            }
        }
        // A system whose bodies all lack ground leaves covered true and is noted as covered. The
        // note replaces any earlier system's.
        _revealedAllOf = covered ? systemId : null;
        return Version != before;
    }

    /// <summary>True when the last <see cref="RevealAll"/> pass found
    /// every body of the system with ground covered; a sweep that bails
    /// at the cap leaves this null, so it cannot read as covered. The
    /// comparison is ordinal.</summary>
    public bool HasRevealedAll(string systemId)
        => _revealedAllOf is not null && string.Equals(_revealedAllOf, systemId, StringComparison.Ordinal);

    /// <summary>Marks one sector of one ground body closely sampled. A body
    /// holds at most 32 sectors; the cap counts bodies and not
    /// sectors.</summary>
    public bool MarkSampled(string bodyId, int sector)
    {
        // Valid sectors are 0 to 31, so a body's set never exceeds 32 entries.
        if (sector < 0 || sector >= 32 || string.IsNullOrWhiteSpace(bodyId))
        {
            return false;
        }
        if (SampledSectors.TryGetValue(bodyId, out HashSet<int> own))
        {
            if (own.Contains(sector))
            {
                return false;
            }
        }
        else if (SampledSectors.Count >= MaxEntries)
        {
            return false;
        }
        Records writable = Own();
        if (!writable.Sampled.TryGetValue(bodyId, out HashSet<int> owned))
        {
            writable.Sampled[bodyId] = owned = new HashSet<int>();
        }
        owned.Add(sector);
        Changed();
        return true;
    }

    /// <summary>Forgets all survey knowledge, as if nothing had ever
    /// been surveyed. The new record starts empty and unshared, freeing
    /// the old one for the other party. Version advanced only when there
    /// was state to lose.</summary>
    public void Clear()
    {
        // The coverage note is dropped even when the store is already empty, since it lives
        // outside the record.
        _revealedAllOf = null;
        if (IsEmpty)
        {
            return;
        }
        // A fresh record is installed instead of clearing in place, because a sharing party still
        // reads the old one. The new record starts with empty caches.
        _records = new Records();
        _shared = false;
        Version++;
    }

    /// <summary>
    /// Replaces this survey's data with another's, sharing the record
    /// until the first mutation. Version advances only when the data are
    /// not already the same object, so repeated copies of the same store
    /// are free and leave every cache running.
    /// </summary>
    public void CopyFrom(ResourceSurvey source)
    {
        if (ReferenceEquals(source, this))
        {
            return;
        }
        // The coverage note is not part of the record, so it is copied
        // separately.
        _revealedAllOf = source._revealedAllOf;
        // The note is copied before this test, so a repeated copy of the same record still picks
        // up the source's latest coverage.
        if (ReferenceEquals(_records, source._records))
        {
            return;
        }
        // Both sides are marked shared, so whichever writes first clones. The source's Version
        // does not move, because its contents are unchanged, and the caches on the shared record
        // stay valid for both.
        _records = source._records;
        _shared = true;
        source._shared = true;
        Version++;
    }

    /// <summary>
    /// Adds another survey's knowledge to this one. The change is
    /// observed through Version like every other mutation.
    /// </summary>
    public void MergeFrom(ResourceSurvey source)
    {
        MergeFrom(source, null);
    }

    /// <summary>
    /// Adds another survey's entries for bodies that <paramref name="keepBody"/>
    /// allows, or every body when it is null. System entries are not
    /// subject to the predicate.
    /// </summary>
    public void MergeFrom(ResourceSurvey source, Func<string, bool>? keepBody)
    {
        if (ReferenceEquals(source, this))
        {
            return;
        }
        // Each entry goes through the public marking methods, so caps and id checks all apply.
        // Entries over a cap are dropped without notice, and Version moves once per entry added.
        foreach (string id in source.SurveyedBodies)
        {
            if (keepBody is null || IsSystemEntry(id) || keepBody(id))
            {
                MarkSurveyed(id);
            }
        }
        foreach ((string bodyId, HashSet<string> deposits) in source.RevealedDeposits)
        {
            if (keepBody is not null && !keepBody(bodyId))
            {
                continue;
            }
            foreach (string depositId in deposits)
            {
                // RevealId checks the form of each id again rather than trusting the source.
                RevealId(bodyId, depositId);
            }
        }
        foreach ((string bodyId, HashSet<int> sectors) in source.SampledSectors)
        {
            if (keepBody is not null && !keepBody(bodyId))
            {
                continue;
            }
            foreach (int sector in sectors)
            {
                MarkSampled(bodyId, sector);
            }
        }
    }

    /// <summary>
    /// Installs progress captured against the same save baseline, where the
    /// live store may already hold entries the baseline lacks. Unlike
    /// <see cref="MergeFrom"/>, entries for bodies that
    /// <paramref name="authoritative"/> accepts and that the source does not
    /// hold are removed before the source is merged in. System entries are
    /// left untouched.
    /// </summary>
    public void AdoptFrom(ResourceSurvey source, Func<string, bool>? authoritative)
    {
        if (ReferenceEquals(source, this) || ReferenceEquals(_records, source._records))
        {
            return;
        }
        // As in MergeFrom, a null predicate accepts every body.
        authoritative ??= static _ => true;
        // Contradicts runs first, so that when the live store holds nothing the source lacks, no
        // clone is made and adoption is a plain merge.
        bool contradicts = Contradicts(source, authoritative);
        if (contradicts)
        {
            Records writable = Own();
            List<string>? removed = null;
            // Removals are collected and applied after the loop, because removing from a set while
            // enumerating it throws.
            foreach (string bodyId in writable.Surveyed)
            {
                if (!IsSystemEntry(bodyId) && authoritative(bodyId)
                    && !source.SurveyedBodies.Contains(bodyId))
                {
                    (removed ??= []).Add(bodyId);
                }
            }
            if (removed is not null)
            {
                foreach (string bodyId in removed)
                {
                    writable.Surveyed.Remove(bodyId);
                }
                // The list is cleared and reused for the next collection.
                removed.Clear();
            }
            foreach ((string bodyId, HashSet<string> live) in writable.Revealed)
            {
                if (!authoritative(bodyId))
                {
                    continue;
                }
                if (!source.RevealedDeposits.TryGetValue(bodyId, out HashSet<string> baseline))
                {
                    (removed ??= []).Add(bodyId);
                }
                else
                {
                    // IntersectWith changes only the value set, not the dictionary being
                    // enumerated, so it runs in place. Example: live {a, b, c} with baseline {a,
                    // c} leaves {a, c}; with baseline {d} it leaves nothing and the body is queued
                    // for removal.
                    live.IntersectWith(baseline);
                    if (live.Count == 0)
                    {
                        (removed ??= []).Add(bodyId);
                    }
                }
            }
            if (removed is not null)
            {
                foreach (string bodyId in removed)
                {
                    writable.Revealed.Remove(bodyId);
                }
                removed.Clear();
            }
            foreach ((string bodyId, HashSet<int> live) in writable.Sampled)
            {
                if (!authoritative(bodyId))
                {
                    continue;
                }
                if (!source.SampledSectors.TryGetValue(bodyId, out HashSet<int> baseline))
                {
                    (removed ??= []).Add(bodyId);
                }
                else
                {
                    live.IntersectWith(baseline);
                    if (live.Count == 0)
                    {
                        (removed ??= []).Add(bodyId);
                    }
                }
            }
            if (removed is not null)
            {
                foreach (string bodyId in removed)
                {
                    writable.Sampled.Remove(bodyId);
                }
            }
            // SystemEntries needs no adjustment, because system entries are never removed here.
            _revealedAllOf = null;
            Changed();
        }

        // After the removals the live store holds nothing the source lacks for authoritative
        // bodies, so the merge makes them match the source. Other bodies keep their extra entries.
        MergeFrom(source);
    }

    /// <summary>True when this survey holds progress for an authoritative
    /// body that the source lacks. Does not resolve bodies.</summary>
    private bool Contradicts(ResourceSurvey source, Func<string, bool>? authoritative)
    {
        // The three tests mirror the removal conditions in AdoptFrom, so this returns true exactly
        // when that pass would remove something.
        foreach (string bodyId in SurveyedBodies)
        {
            if (!IsSystemEntry(bodyId) && authoritative(bodyId)
                && !source.SurveyedBodies.Contains(bodyId))
            {
                return true;
            }
        }
        foreach ((string bodyId, HashSet<string> revealed) in RevealedDeposits)
        {
            if (!authoritative(bodyId))
            {
                continue;
            }
            if (!source.RevealedDeposits.TryGetValue(bodyId, out HashSet<string> baseline)
                || !revealed.IsSubsetOf(baseline))
            {
                return true;
            }
        }
        foreach ((string bodyId, HashSet<int> sampled) in SampledSectors)
        {
            if (!authoritative(bodyId))
            {
                continue;
            }
            if (!source.SampledSectors.TryGetValue(bodyId, out HashSet<int> baseline)
                || !sampled.IsSubsetOf(baseline))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Keeps entries for systems accepted by predicate and drops
    /// other system-scan records. Persistent body ids are unchanged. The
    /// predicate receives the id AFTER the prefix, which is the loaded
    /// <c>StarSystemDef.Id</c>.</summary>
    public void RetainSystems(Func<string, bool> keep)
    {
        List<string> dropped = null;
        foreach (string id in SurveyedBodies)
        {
            // An entry is kept when keep returns true for its id without the prefix.
            if (IsSystemEntry(id) && !keep(id[SystemPrefix.Length..]))
            {
                (dropped ??= []).Add(id);
            }
        }
        if (dropped is null)
        {
            return;
        }
        // Own() comes after the scan, so a pass that drops nothing leaves a shared record shared.
        Records writable = Own();
        foreach (string id in dropped)
        {
            writable.Surveyed.Remove(id);
        }
        // Example: dropping 3 of 10 system ids leaves SystemEntries at 7, so Count minus
        // SystemEntries still equals the number of body entries.
        writable.SystemEntries -= dropped.Count;
        Changed();
    }

    /// <summary>
    /// Removes system entries that name no system in the catalog, surveyed
    /// bodies without ground, revealed ids that name no deposit on their
    /// body, and sampled sectors beyond the body's sector count. Entries
    /// for bodies that do not resolve are dropped only when
    /// <c>dropUnresolved</c> is set. Returns whether anything changed.
    /// </summary>
    public bool Sanitize(
        Func<string, CelestialBody> bodyOf,
        bool dropUnresolved,
        GalacticCatalog catalog = null)
    {
        GalacticCatalog galaxy = catalog ?? GalacticCatalog.Default;
        // Own() comes before the loops because the removals below go through the public views,
        // which address the writable record only once it is detached.
        Records writable = Own();
        bool changed = false;
        List<string> dropped = null;
        foreach (string id in SurveyedBodies)
        {
            if (IsSystemEntry(id))
            {
                if (galaxy.TryById(id[SystemPrefix.Length..]) is null)
                {
                    (dropped ??= []).Add(id);
                }
                continue;
            }
            CelestialBody body = bodyOf(id);
            // An unresolved body is dropped only when dropUnresolved is set. A resolved body is
            // dropped when it has no ground.
            if (body is null
                ? dropUnresolved
                : !ResourceProfile.HasGround(body))
            {
                (dropped ??= []).Add(id);
            }
        }
        if (dropped is not null)
        {
            foreach (string id in dropped)
            {
                if (SurveyedBodies.Remove(id))
                {
                    changed = true;
                    // Only ids actually removed adjust SystemEntries.
                    if (IsSystemEntry(id))
                    {
                        writable.SystemEntries--;
                    }
                }
            }
            dropped.Clear();
        }
        // Revealed deposits: every id must name a real deposit on its body.
        foreach ((string bodyId, HashSet<string> ids) in RevealedDeposits)
        {
            CelestialBody body = bodyOf(bodyId);
            if (body is null)
            {
                if (dropUnresolved)
                {
                    (dropped ??= []).Add(bodyId);
                }
                continue;
            }
            // RemoveWhere edits the value set, not the dictionary being enumerated. Emptied bodies
            // are removed after the loop.
            changed |= ids.RemoveWhere(id => ResourceDeposits.ById(body, id) is null) > 0;
            if (ids.Count == 0)
            {
                (dropped ??= []).Add(bodyId);
            }
        }
        if (dropped is not null)
        {
            foreach (string bodyId in dropped)
            {
                changed |= RevealedDeposits.Remove(bodyId);
            }
            dropped.Clear();
        }
        // Sampled sectors: every sector must be within the body's sector count.
        foreach ((string bodyId, HashSet<int> sectors) in SampledSectors)
        {
            CelestialBody body = bodyOf(bodyId);
            if (body is null)
            {
                if (dropUnresolved)
                {
                    (dropped ??= []).Add(bodyId);
                }
                continue;
            }
            int sectorCount = ResourceDeposits.SectorCount(body);
            changed |= sectors.RemoveWhere(s => s >= sectorCount) > 0;
            if (sectors.Count == 0)
            {
                (dropped ??= []).Add(bodyId);
            }
        }
        if (dropped is not null)
        {
            foreach (string bodyId in dropped)
            {
                changed |= SampledSectors.Remove(bodyId);
            }
        }
        if (changed)
        {
            // The coverage note is cleared because a removed entry may have been part of the
            // covered system.
            _revealedAllOf = null;
            Changed();
        }
        return changed;
    }

    /// <summary>Keeps body entries the predicate accepts. System-scan
    /// entries are not subject to it.</summary>
    public void RetainBodies(Func<string, bool> keep)
    {
        bool changed = false;
        _revealedAllOf = null;
        Own(); // every mutation below must land on an unshared record
        // Keys are copied to lists first, because removing from a collection while enumerating it
        // throws. System entries are kept without asking keep, so SystemEntries stays correct.
        // Every revealed and sampled key is put to keep.
        foreach (string id in new List<string>(SurveyedBodies))
        {
            if (!IsSystemEntry(id) && !keep(id))
            {
                changed |= SurveyedBodies.Remove(id);
            }
        }
        foreach (string id in new List<string>(RevealedDeposits.Keys))
        {
            if (!keep(id))
            {
                changed |= RevealedDeposits.Remove(id);
            }
        }
        foreach (string id in new List<string>(SampledSectors.Keys))
        {
            if (!keep(id))
            {
                changed |= SampledSectors.Remove(id);
            }
        }
        if (changed)
        {
            Changed();
        }
    }

    /// <summary>Order-independent fingerprint of the knowledge (sets
    /// enumerate in no particular order).</summary>
    public long Signature()
    {
        // Memoised on the record instance and cleared by every change.
        Records records = _records;
        // The result is stored on the record itself, so any change clears it and a clone keeps it.
        return records.Signature ??= ComputeSignature();
    }

    /// <summary>The uncached fingerprint.</summary>
    private long ComputeSignature()
    {
        // The terms are summed, and addition is commutative, so set enumeration order does not
        // change the result. The sum may overflow and wraps unless the build enables overflow
        // checking.
        long sum = 17;
        foreach (string id in SurveyedBodies)
        {
            sum += Mix(ResourceDeposits.Hash(id));
        }
        foreach ((string bodyId, HashSet<string> deposits) in RevealedDeposits)
        {
            foreach (string id in deposits)
            {
                // XOR with 81 keeps a deposit id's term different from a surveyed entry spelled
                // the same way.
                sum += Mix(ResourceDeposits.Hash(id) ^ 81UL);
            }
        }
        foreach ((string bodyId, HashSet<int> sectors) in SampledSectors)
        {
            foreach (int sector in sectors)
            {
                // Adding 1 before multiplying keeps sector 0 from giving a zero mask, which would
                // make the term equal to a surveyed entry with the same body id. The product wraps
                // as unsigned arithmetic.
                sum += Mix(ResourceDeposits.Hash(bodyId) ^ (unchecked((ulong)sector + 1) * 0x9E3779B97F4A7C15UL));
            }
        }
        return sum;
    }

    /// <summary>Splitmix64 finaliser: spreads each term before it is added
    /// to the commutative sum.</summary>
    private static long Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return unchecked((long)(z ^ (z >> 31)));
    }

    private Records _records = new();

    /// <summary>
    /// The record the public collections are views of. Every mutation
    /// detaches the writer first via <see cref="Own"/> and
    /// <see cref="CopyFrom"/> swaps in one whole record.
    /// </summary>
    private sealed class Records
    {
        /// <summary>How many of the surveyed entries are system-scan
        /// entries.</summary>
        public int SystemEntries;

        /// <summary>Fingerprint cache, cleared alongside <see cref="Version"/>.</summary>
        public long? Signature;

        /// <summary>Bodies holding legacy deposits, cleared alongside
        /// <see cref="Version"/>.</summary>
        public LegacyMemo Legacy;

        /// <summary>
        /// A detached copy of this record, caches included: the copy holds
        /// the same data the caches describe.
        /// </summary>
        public Records Clone()
        {
            Records copy = new()
            {
                SystemEntries = SystemEntries,
                Signature = Signature,
                Legacy = Legacy,
            };
            copy.Surveyed.UnionWith(Surveyed);
            foreach ((string bodyId, HashSet<string> ids) in Revealed)
            {
                copy.Revealed[bodyId] = new HashSet<string>(ids, StringComparer.Ordinal);
            }
            foreach ((string bodyId, HashSet<int> sectors) in Sampled)
            {
                copy.Sampled[bodyId] = new HashSet<int>(sectors);
            }
            return copy;
        }

        public readonly HashSet<string> Surveyed
            = new(StringComparer.Ordinal);
        public readonly Dictionary<string, HashSet<string>> Revealed
            = new(StringComparer.Ordinal);
        public readonly Dictionary<string, HashSet<int>> Sampled
            = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Which bodies hold legacy deposits, and the materialised list per
    /// body. The lists are keyed on the body instance in addition to the
    /// record: a caller's body can come from a cache that has since been
    /// invalidated, and a list built for the old instance must not be
    /// served to the new one.
    /// </summary>
    private sealed class LegacyMemo
    {
        public readonly HashSet<string> Bodies
            = new(StringComparer.Ordinal);
        public readonly Dictionary<string, (CelestialBody Body, IReadOnlyList<ResourceDeposit> List)> Lists
            = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Optional resolver context a caller supplies so the Record* methods
    /// validate against resolved bodies and a catalog. All components are
    /// optional.
    /// </summary>
    public sealed class RecordScope
    {
        public Func<string, CelestialBody> BodyOf { get; init; }
        public GalacticCatalog Galaxy { get; init; }
    }
}
