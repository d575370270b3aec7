using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>The search that lives as you travel: it walks outward from where you are, adds what it
/// finds to your index, and stops at 3,000 light-years.</summary>
///
/// <remarks><para>The walk is a square spiral over 2 light-year cells around the origin. Each ring
/// examines, for every galaxy field within reach, the leaf cells on that ring inside the field's
/// footprint, and takes in every listed system whose cell lies on it.</para>
///
/// <para>A listed system needs no sample at all: its position is its own coordinates, so naming
/// one costs the same at the edge of the galaxy as under the feet. Each ring's hits are sorted by
/// distance from the origin before they are reported.</para>
///
/// <para>Candidates are composed after the ring is examined: composition writes a body list and a
/// tag set per candidate, so a dense ring fans its compositions across cores, while a small one
/// composes inline and pays nothing for the split.</para></remarks>
public sealed class SystemFinder
{
    /// <summary>How far out a search walks, whatever the dialog offers.</summary>
    public const Double MaximumRadiusLightYears = 3000;

    /// <summary>Below this a ring's candidates compose inline: one or two of them is all a disperse
    /// galaxy's ring holds, and the task the split costs would be that work's.</summary>
    private const Int32 ParallelThreshold = 3;

    /// <summary>Composition wants two cores and has not earned four: the walk owns a core while it
    /// streams and the renderer's worker runs alongside, and a six-core machine should keep one
    /// for the window rather than spend them all on a search.</summary>
    private const Int32 MaximumWorkers = 4;

    private readonly Vec2D _origin;
    private readonly GalaxyOverlay _overlay;

    /// <summary>
    /// Sorted by ring. _listedNext is the cursor into this list; it carries across calls and is
    /// rewound when a ring is cancelled.
    /// </summary>
    private System.Collections.Generic.List<(Int64 Ring, StarSystemDef System)> _listed;
    private Int32 _listedNext;
    /// <summary>
    /// The next ring to walk. It is written only under the gate, through Volatile, so
    /// SearchedLightYears can read it without the lock.
    /// </summary>
    private System.Int64 _ring;

    /// <summary>The walk's centre cell: the 2 light-year cell containing the origin, so a ring's
    /// distance from the origin is a whole number of ring widths (no grid, unlike the survey, so no
    /// odd-sample half offset).</summary>
    private System.Int64 _centreX, _centreY;
    /// <summary>
    /// Set by the first walk, which fixes the centre cell, the field scans and the listed systems
    /// for the life of the finder.
    /// </summary>
    private System.Boolean _started;
    /// <summary>
    /// Volatile so that Exhausted can be polled from another thread while a walk holds the gate.
    /// </summary>
    private volatile System.Boolean _exhausted;

    // Reused buffers: cleared at the start of every ring, and the two candidate lists are always
    // composed (inline or in parallel) before the next ring clears them.
    private readonly System.Collections.Generic.List<ProceduralStarSample> _candidates
        = new System.Collections.Generic.List<ProceduralStarSample>(16);
    private readonly System.Collections.Generic.List<StarSystemDef> _listedCandidates
        = new System.Collections.Generic.List<StarSystemDef>(4);
    private readonly System.Collections.Generic.List<FieldScan> _fields = new System.Collections.Generic.List<FieldScan>(2);
    /// <summary>One walk at a time, and the sample state its <see cref="_candidates"/> hold alive.
    /// Several spirals over the same rings would share the walk's buffers and position from two
    /// threads at once; a caller wanting more searches queues them.</summary>
    private readonly Object _gate = new Object();

    /// <summary>A search around <paramref name="originLightYears"/>, reading the given
    /// composition of the galaxy at that place: the revision is read before the walk starts, and
    /// the rings are composed against that overlay once each, no matter how many times the UI
    /// asks again.</summary>
    public SystemFinder(Vec2D originLightYears, SystemQuery query, GalaxyOverlay overlay = null)
    {
        _origin = originLightYears;
        Query = query;
        // Current is read here, once; an overlay that becomes current later never reaches this
        // finder.
        _overlay = overlay ?? GalaxyOverlay.Current;
    }

    public SystemQuery Query { get; }

    /// <summary>How far the spiral has reached, safe to read while a walk runs.</summary>
    public Double SearchedLightYears => System.Threading.Volatile.Read(in _ring) * 2.0;

    /// <summary>True at the 3,000 light-year limit or when nothing can match at all.</summary>
    public Boolean Exhausted
    {
        get => _exhausted;
        private set => _exhausted = value;
    }

    /// <summary>How many systems the walk has reported so far.</summary>
    public Int32 FoundCount { get; private set; }

    /// <summary>Walks outward until <paramref name="wanted"/> systems are found, the limit is
    /// reached, or <paramref name="cancel"/> is set. Call this as often as more results are
    /// wanted.</summary>
    /// <returns>How many were added to <paramref name="found"/> by this call.</returns>
    public Int32 Find(Int32 wanted, List<GalacticIndexEntry> found, CancellationToken cancel = default)
    {
        // Checked before taking the gate, so a null list never waits on a running walk.
        ArgumentNullException.ThrowIfNull(found);

        // Calls from several threads run one after another. The lock is reentrant, so a thread
        // already holding Gate can still call Find.
        lock (_gate)
        {
            return FindLocked(wanted, found, cancel);
        }
    }

    /// <summary>The gate itself, for a caller grouping work with the walk's own state.</summary>
    internal Object Gate => _gate;

    private Int32 FindLocked(Int32 wanted, List<GalacticIndexEntry> found, CancellationToken cancel)
    {
        // Returns before the catalogue scope opens; a wanted count of zero or less never advances
        // the walk.
        if (Exhausted || wanted <= 0) return 0;

        // One bounded catalogue scope around the whole walk: thousands of cells composed below
        // share it rather than each re-deciding whether to bound DeepSkyCatalog themselves
        // (ADR 0037).
        using var deepSky = DeepSkyCatalog.Use(_overlay.DeepSky);

        // Once this is set, every later call returns zero at its first check.
        if (_overlay.EmptyGalaxy || Query.Impossible() != null)
        {
            Exhausted = true;
            return 0;
        }

        // Rings are 2 light-years wide, rounded up: a radius of 25 gives ring 13, and the 3,000
        // limit gives 1500.
        var maxRing = (Int64)Math.Ceiling(Math.Min(Query.RadiusLightYears, MaximumRadiusLightYears) / 2.0);

        if (!_started)
        {
            const Double cell = 2.0;
            // Floor rather than truncation, so negative coordinates fall into the cell below: an
            // origin of (3.0, -0.5) is cell (1, -1).
            _centreX = (Int64)Math.Floor(_origin.X / cell);
            _centreY = (Int64)Math.Floor(_origin.Y / cell);
            FieldsWithin(Math.Min(Query.RadiusLightYears, MaximumRadiusLightYears));
            _listed = ListedWithin(maxRing);
            _started = true;
        }

        // Nothing can ever be found: there is no field in reach and no listed system left.
        if (_fields.Count == 0 && _listedNext >= _listed.Count) { Exhausted = true; return 0; }

        var added = 0;
        var scratch = new List<GalacticIndexEntry>(8);

        while (added < wanted && !cancel.IsCancellationRequested)
        {
            // With no fields, the walk stops as soon as the last listed system is consumed, rather
            // than stepping through empty rings up to the limit.
            if (_ring > maxRing || (_fields.Count == 0 && _listedNext >= _listed.Count))
            {
                Exhausted = true;
                break;
            }

            scratch.Clear();
            _candidates.Clear();
            _listedCandidates.Clear();

            // Examine first, compose after: composition spans cores on a dense ring.
            for (var f = 0; f < _fields.Count && !cancel.IsCancellationRequested; f++)
            {
                var survey = _fields[f];
                // ScanRing may stop partway on cancellation. The break below then drops scratch
                // and leaves _ring and _listedNext untouched, so the ring is walked whole next
                // time.
                ScanRing(in survey, _ring, scratch, cancel);
            }

            if (cancel.IsCancellationRequested) break;

            // Taken before ExamineListed moves the cursor, so that a cancelled ring can rewind it.
            var listedMark = _listedNext;
            ExamineListed(_ring, scratch);
            Compose(scratch, cancel);

            if (cancel.IsCancellationRequested)
            {
                // A ring is all or nothing: rewinding the listed systems lets the next call walk
                // this ring again without losing any of them.
                _listedNext = listedMark;
                break;
            }

            // Squared lengths give the same order as distances without a square root. List.Sort is
            // not stable, so systems at equal distances keep no particular order.
            scratch.Sort((a, b) => (a.PositionLightYears - _origin).LengthSquared.CompareTo(
                                   (b.PositionLightYears - _origin).LengthSquared));

            // A whole ring is added at once, so one call can add more than wanted; the count is
            // checked only between rings.
            found.AddRange(scratch);
            added += scratch.Count;
            FoundCount += scratch.Count;
            // Advanced only after a complete ring, so a cancelled ring is never counted as
            // searched.
            System.Threading.Volatile.Write(ref _ring, _ring + 1);
        }

        return added;
    }

    /// <summary>Every galaxy whose field could hold a system inside the search radius: the
    /// catalogued galaxies first, then those the cosmic web places within reach. Each contributes
    /// one field scan, centred on the origin's leaf cell in that field and clipped to the leaf
    /// cells its disc can cover.</summary>
    private void FieldsWithin(Double radiusLightYears)
    {
        // A galaxy already holding a field scan is not added twice.
        void Consider(GalaxyDef galaxy)
        {
            // A disc can reach the search circle only if the centres lie within the sum of the two
            // radii: a galaxy of radius 50,000 searched at 3,000 is kept within 53,000. The
            // comparison is squared to skip the root.
            var reach = galaxy.RadiusLightYears + radiusLightYears;
            if ((galaxy.PositionLightYears - _origin).LengthSquared > reach * reach) return;
            foreach (var existing in _fields)
            {
                if (existing.Field.Galaxy.Id == galaxy.Id) return;
            }
            var field = GalaxyStarField.For(galaxy);
            var (aLeafX, aLeafY) = field.LeafCellAt(_origin);
            var half = new Vec2D(galaxy.RadiusLightYears, galaxy.RadiusLightYears);
            // The footprint is the square bounding the disc, measured in the field's own leaf
            // cells.
            var (minX, minY) = field.LeafCellAt(galaxy.PositionLightYears - half);
            var (maxX, maxY) = field.LeafCellAt(galaxy.PositionLightYears + half);
            _fields.Add(new FieldScan(field, aLeafX, aLeafY, minX, maxX, minY, maxY));
        }

        // Catalogued galaxies are considered first, so one of them wins over a cosmic-web galaxy
        // with the same id.
        var catalogued = GalaxyCatalog.All;
        for (var i = 0; i < catalogued.Count; i++) Consider(catalogued[i]);

        // The galaxies the cosmic web places near the origin too. The list is read once, when the
        // walk starts, so the finder keeps its neighbourhood for the whole search.
        var hosted = new List<GalaxyDef>(4);
        CosmicWeb.GalaxiesNear(_origin, radiusLightYears, hosted);
        foreach (var galaxy in hosted) Consider(galaxy);
    }

    /// <summary>Examines the leaf cells on ring <paramref name="ring"/> around the field's own
    /// centre cell, clipped to the cells that field's footprint holds.</summary>
    private void ScanRing(in FieldScan at, long ring, List<GalacticIndexEntry> hits, CancellationToken cancel)
    {
        var field = at.Field;
        var aLeafX = at.CentreX;
        var aLeafY = at.CentreY;
        // A spiral centred on this field's own leaf cell, evaluating each candidate leaf cell
        // against this field's footprint only, so a cell is attributed to the field that holds it.

        if (ring == 0)
        {
            // Ring 0 is the centre cell alone, examined only if the footprint holds it.
            if (aLeafX >= at.MinX && aLeafX <= at.MaxX && aLeafY >= at.MinY && aLeafY <= at.MaxY)
                Examine(field, aLeafX, aLeafY, hits);
            return;
        }

        // Top and bottom: the full ring, inside this field's clipped footprint only.
        var top = aLeafY - ring;
        var bottom = aLeafY + ring;
        var topInside = top >= at.MinY && top <= at.MaxY;
        var bottomInside = bottom >= at.MinY && bottom <= at.MaxY;
        if (topInside || bottomInside)
        {
            // Clipped to the footprint: with centre x 10, ring 3 and a footprint of x 0 to 11, the
            // loop walks x from 7 to 11.
            for (var x = Math.Max(aLeafX - ring, at.MinX); x <= Math.Min(aLeafX + ring, at.MaxX); x++)
            {
                if (topInside) Examine(field, x, top, hits);
                if (bottomInside) Examine(field, x, bottom, hits);
                // Cancellation is polled once every 256 columns rather than per cell. Hits already
                // added stay in the list, and the caller drops them on cancellation.
                if ((x & 0xFF) == 0 && cancel.IsCancellationRequested) return;
            }
        }

        // Left and right, without the corners already covered.
        var left = aLeafX - ring;
        var right = aLeafX + ring;
        var leftInside = left >= at.MinX && left <= at.MaxX;
        var rightInside = right >= at.MinX && right <= at.MaxX;
        // Neither column lies in the footprint, so this field has nothing more on this ring.
        if (!leftInside && !rightInside) return;

        // Excludes the top and bottom rows: with centre y 10 and ring 3, the loop walks y from 8
        // to 12.
        for (var y = Math.Max(top + 1, at.MinY); y <= Math.Min(bottom - 1, at.MaxY); y++)
        {
            if (leftInside) Examine(field, left, y, hits);
            if (rightInside) Examine(field, right, y, hits);
            if ((y & 0xFF) == 0 && cancel.IsCancellationRequested) return;
        }
    }

    /// <summary>Every listed system whose 2 light-year cell lies within
    /// <paramref name="maximumRing">the walk's limit</paramref>, nearest ring first. A system is
    /// found at its own position whatever its kind: its cell contains that position, so the
    /// spiral names it at the ring it is at. Sol is never listed here.</summary>
    private System.Collections.Generic.List<(Int64 Ring, StarSystemDef System)> ListedWithin(Int64 maximumRing)
    {
        var catalog = _overlay.Catalog;
        var listed = new System.Collections.Generic.List<(Int64, StarSystemDef)>();
        // An id is claimed on first sight, before its position is checked. Catalogue systems come
        // before added ones, so an added system that shares a catalogue id is never considered.
        var seen = new System.Collections.Generic.HashSet<System.String>(System.StringComparer.Ordinal);

        // The catalogue's systems, then those the overlay adds.
        foreach (var system in catalog.Systems) Consider(system);
        foreach (var added in _overlay.AddedSystems) Consider(added);
        // Then every edited system not already considered, as the catalogue holds it.
        foreach (var edited in _overlay.EditedSystemIds)
        {
            if (seen.Contains(edited)) continue;
            // An edited id the catalogue does not hold is skipped.
            var system = catalog.TryById(edited);
            if (system is not null) Consider(system);
        }

        // Nearest first: ExamineListed walks the list in this order.
        listed.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return listed;

        void Consider(StarSystemDef system)
        {
            if (system.Id == "sol" || !seen.Add(system.Id)) return;
            const Double cell = 2.0;
            var p = system.PositionLightYears;
            if (!Double.IsFinite(p.X) || !Double.IsFinite(p.Y)) return;
            var dx = Math.Abs(Math.Floor(p.X / cell) - _centreX);
            var dy = Math.Abs(Math.Floor(p.Y / cell) - _centreY);
            // Chebyshev distance in cells is the square spiral's ring: from centre (1, -1), a
            // system at (7.5, 2.0) sits in cell (3, 1), which is ring 2.
            var ring = Math.Max(dx, dy);
            if (ring > maximumRing) return;
            listed.Add(((Int64)ring, system));
        }
    }

    /// <summary>Files every listed system on <paramref name="ring"/> from the list, no samples
    /// needed (ADR 0037: the listed system <i>is</i> the address). A matching system that needs
    /// composition waits for the ring's candidates to be composed (<see cref="BuildListed"/>);
    /// one that needs none is described at once.</summary>
    private void ExamineListed(Int64 ring, List<GalacticIndexEntry> hits)
    {
        var listed = _listed;
        // The list is sorted and the walk starts at ring 0, so each entry is consumed once, at its
        // own ring.
        while (_listedNext < listed.Count && listed[_listedNext].Ring <= ring)
        {
            var system = listed[_listedNext++].System;
            // A system that does not match is still consumed.
            if (!Query.MatchesStar(system)) continue;

            if (Query.NeedsComposition)
            {
                // Composed with the ring's other candidates, after the examination.
                _listedCandidates.Add(system);
            }
            else
            {
                hits.Add(Describe(system, GalacticIndex.ForSystem(system, 0f)));
            }
        }
    }

    private void Examine(GalaxyStarField field, Int64 leafX, Int64 leafY, List<GalacticIndexEntry> hits)
    {
        if (!field.TryCreateSample(leafX, leafY, 2.0, out var sample)) return;
        if (!Query.MatchesStar(in sample)) return;

        // A sample that needs composition waits for the ring's candidates to be composed together.
        if (Query.NeedsComposition)
        {
            _candidates.Add(sample);
            return;
        }

        var entry = Build(in sample);
        // Build returns null for an edited system, or for a sample with no system.
        if (entry != null) hits.Add(entry);
    }

    /// <summary>Composes every candidate of the ring, fanned across cores when it is worth the
    /// split: each candidate's composed bodies and tags are its own allocations, and each worker
    /// opens its own <see cref="DeepSkyCatalog"/> scope (ADR 0037).</summary>
    /// <remarks>Generation tags are thread-local, so each composition opens its own scope on its
    /// thread. Results keep the candidates' order: generated ones first, then listed ones.</remarks>
    private void Compose(List<GalacticIndexEntry> hits, CancellationToken cancel)
    {
        var generated = _candidates.Count;
        var total = generated + _listedCandidates.Count;
        if (total == 0) return;

        // A small ring composes inline: the fan-out would cost more than the work, and the loop
        // above already owns a calling thread worth of that work.
        if (total < ParallelThreshold)
        {
            // Cancellation is checked per candidate. Entries already added are dropped by the
            // caller, which checks the token next.
            for (var i = 0; i < total && !cancel.IsCancellationRequested; i++)
            {
                var entry = BuildCandidate(i, generated);
                if (entry != null) hits.Add(entry);
            }
            return;
        }

        // Each candidate writes only its own slot, so results keep candidate order however the
        // workers finish.
        var results = new GalacticIndexEntry[total];
        // One core is left to the caller, and the count is held between 1 and 4: eight cores give
        // 4, while two cores or one give 1.
        var options = new System.Threading.Tasks.ParallelOptions
        {
            CancellationToken = cancel,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, MaximumWorkers),
        };

        // Only cancellation is caught, and it leaves hits without this ring's composed entries.
        // Any other failure in a composition leaves Find as an AggregateException.
        try
        {
            System.Threading.Tasks.Parallel.For(0, total, options, i =>
            {
                // One scope per candidate, opened on whichever worker thread runs it.
                using var deepSky = DeepSkyCatalog.Use(_overlay.DeepSky);
                results[i] = BuildCandidate(i, generated);
            });
        }
        catch (System.OperationCanceledException) { return; }

        // Null slots are candidates that did not match or were skipped.
        foreach (var entry in results)
            if (entry is not null) hits.Add(entry);
    }

    /// <summary>One candidate of the ring, generated ones first: procedural samples wait at the
    /// front of the list exactly as they did when every candidate was one.</summary>
    private GalacticIndexEntry BuildCandidate(Int32 index, Int32 generated)
    {
        // Generated candidates take the low indices: with 3 generated and 2 listed, indices 3 and
        // 4 are listed 0 and 1.
        if (index >= generated) return BuildListed(_listedCandidates[index - generated]);
        var candidate = _candidates[index];
        return Build(in candidate);
    }

    /// <summary>A listed system's entry, its bodies composed from the system's own content
    /// through the overlay.</summary>
    private GalacticIndexEntry BuildListed(StarSystemDef system)
    {
        // The tags gathered during composition land in this dictionary, which belongs to this
        // candidate alone, so parallel compositions never share one.
        var tags = new Dictionary<System.String, WorldTag>(StringComparer.Ordinal);
        System.Collections.Generic.IReadOnlyList<BodyDef> bodies;
        using (var gen = GenerationTags.Begin(tags))
        {
            bodies = StarSystemContent.BuildCatalog(system, _overlay);
        }
        return Evaluate(system, GalacticIndex.ForSystem(system, 0f), bodies, tags);
    }

    /// <summary>Turns one star into a matching entry, or null if it does not match or the
    /// system is one the overlay edits.</summary>
    private GalacticIndexEntry Build(in ProceduralStarSample sample)
    {
        var system = ProceduralGalaxySampler.ToSystem(sample);
        if (system == null) return null;

        // An edited system is searched as a listed one, through the overlay, so its generated
        // twin is skipped here.
        if (_overlay.Edits(system.Id)) return null;

        var entry = GalacticIndex.ForSystem(system, 0f);
        // Without composition the star alone decides, and no bodies are built.
        if (!Query.NeedsComposition) return Describe(system, entry);

        // Each thread composes its own candidates, with its own generation tags.
        var tags = new Dictionary<System.String, WorldTag>(StringComparer.Ordinal);
        System.Collections.Generic.IReadOnlyList<BodyDef> bodies;
        using (var gen = GenerationTags.Begin(tags))
        {
            bodies = ProceduralStarSystemGenerator.BuildCatalog(system);
        }

        return Evaluate(system, entry, bodies, tags);
    }

    /// <summary>A black hole's entry also names its mass; every other star's entry is returned as
    /// it is.</summary>
    private static GalacticIndexEntry Describe(StarSystemDef system, GalacticIndexEntry entry)
    {
        if (system.Star.Class != StellarClass.BlackHole) return entry;
        // Invariant culture and "0.#" give at most one decimal: 14.27 prints as 14.3, and 6 prints
        // as 6.
        return WithExtra(entry, Loc.F("{0} solar masses",
            system.Star.MassSolar.ToString("0.#", CultureInfo.InvariantCulture)));
    }

    /// <summary>The shared decision: the first of the star's composed planets that matches, bound
    /// with the Search rows' own Detail/Highlight contract (WithExtra) rather than one duplicated
    /// between the generated and listed paths (ADR 0034: one presentation contract).</summary>
    private GalacticIndexEntry Evaluate(StarSystemDef system, GalacticIndexEntry entry, System.Collections.Generic.IReadOnlyList<BodyDef> bodies, System.Collections.Generic.IReadOnlyDictionary<System.String, WorldTag> tags)
    {
        var match = Query.Evaluate(system, bodies, tags);
        // No match means no entry, so the candidate is dropped.
        if (match is not { } hit) return null;

        // A null or empty highlight leaves the summary on its own; otherwise the highlight follows
        // it after "; ".
        return WithExtra(entry, hit.Highlight is { Length: > 0 } detail
            ? hit.Summary.Line() + "; " + detail
            : hit.Summary.Line());
    }

    /// <summary>Appends one fact after the star's own line, the contract every Search row carries.</summary>
    private static GalacticIndexEntry WithExtra(GalacticIndexEntry entry, System.String extra)
        => entry with { Detail = entry.Detail + ", " + extra };

    /// <summary>One galaxy field the walk examines: the origin's leaf cell in that field and the
    /// leaf cells its disc can cover.</summary>
    private readonly record struct FieldScan(GalaxyStarField Field, Int64 CentreX, Int64 CentreY, Int64 MinX, Int64 MaxX, Int64 MinY, Int64 MaxY);
}
