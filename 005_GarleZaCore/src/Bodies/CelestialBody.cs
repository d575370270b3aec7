/*
 * Models one body of the star system: its physical constants, its orbit, its environment
 * descriptors and a layered terrain built from several sources. The orbit is the authored Kepler
 * solution, optionally advanced by a clock epoch. StateAtTime turns it into a position by adding
 * each ancestor's state, checking a motion source and the current forecast first. Terrain stacks
 * authored terrain, an optional crater terrain, an authored free-space field merged with dig
 * voids, and a lazily built material field that holds edits. TerrainVersion rises on each change
 * and keys the composed-field cache. Change sets, checkpoints and snapshots copy terrain between
 * bodies that share one definition identity, and most of these steps refuse to run while a
 * recording is open.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Bodies;

/// <summary>One body in the star system — a star, planet, or moon.</summary>
public sealed class CelestialBody
{
    /// <summary>
    /// Non-null only while a recording is open, from BeginTerrainChanges until
    /// CaptureTerrainChanges or CancelTerrainChanges. RequireNoTerrainRecording makes every state
    /// replacement, comparison and checkpoint throw while it is set.
    /// </summary>
    private TerrainRecorder? _terrainRecorder;
    /// <summary>
    /// The single mutation observer. It is called before a crater is carved, before authored
    /// terrain is restored and, through _materialObserver, before each material field edit.
    /// </summary>
    private Action<CelestialBody>? _terrainObserver;
    /// <summary>
    /// Holds the delegate bound to ObserveMaterialMutation, so that material fields created later
    /// can be given the same BeforeEdit hook. It is null while nothing observes.
    /// </summary>
    private Action? _materialObserver;
    /// <summary>
    /// Null when the clock epoch is zero. Orbit and ClockEpoch then fall back to the authored orbit
    /// and PreciseTime.Zero.
    /// </summary>
    private ClockPhase? _clockPhase;
    /// <summary>
    /// Stays null until the first crater is carved or restored. Terrain returns it ahead of the
    /// authored terrain, so every height query then sees the craters.
    /// </summary>
    private CraterTerrain? _craterTerrain;

    /// <summary>
    /// Allows only one observer per body. It also hooks the current material field, if any, so its
    /// edits notify the observer before they are applied. Fields built later receive the hook in
    /// NewMaterialField or EnsureEditableMaterialField.
    /// </summary>
    internal void ObserveTerrainMutations(Action<CelestialBody> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        RequireNoTerrainRecording();
        if (_terrainObserver is not null)
            throw new InvalidOperationException("Body already has a terrain observer.");
        _terrainObserver = observer;
        _materialObserver = ObserveMaterialMutation;
        if (_materialField is not null) _materialField.BeforeEdit = _materialObserver;
    }

    /// <summary>
    /// Only the same delegate instance that registered can unregister; a different delegate, even
    /// an equal one, throws. The hook is removed from the current material field as well.
    /// </summary>
    internal void StopObservingTerrainMutations(Action<CelestialBody> observer)
    {
        RequireNoTerrainRecording();
        if (!ReferenceEquals(_terrainObserver, observer))
            throw new InvalidOperationException("Terrain observer belongs to another owner.");
        _terrainObserver = null;
        _materialObserver = null;
        if (_materialField is not null) _materialField.BeforeEdit = null;
    }

    /// <summary>
    /// Passes this body to the terrain observer, and does nothing when no observer is registered.
    /// </summary>
    private void ObserveMaterialMutation() => _terrainObserver?.Invoke(this);

    /// <summary>
    /// Describes the terrain state by three identities: the shared definition, the crater state and
    /// the material edit state. A missing crater terrain or material field gives a null part, which
    /// matches only another null.
    /// </summary>
    private TerrainStamp CurrentTerrainStamp() =>
        new(_definitionIdentity, _craterTerrain?.CaptureState().Identity, _materialField?.EditIdentity);

    /// <summary>
    /// Two bodies match only when their definition, crater identity and edit identity all match.
    /// Both bodies must have no open recording.
    /// </summary>
    internal bool SharesTerrainState(CelestialBody other)
    {
        RequireNoTerrainRecording();
        other.RequireNoTerrainRecording();
        return CurrentTerrainStamp() == other.CurrentTerrainStamp();
    }

    /// <summary>
    /// With reversible set, the recorder keeps the crater and edit state from the start of
    /// recording. The resulting change set can then be reverted as well as applied.
    /// </summary>
    internal void BeginTerrainChanges(bool reversible = false)
    {
        RequireNoTerrainRecording();
        _terrainRecorder = new(this, reversible);
    }

    /// <summary>
    /// The TerrainChangeSet constructor ends the recording: it clears _terrainRecorder and throws
    /// if no recording was started.
    /// </summary>
    internal TerrainChangeSet CaptureTerrainChanges() => new(this);

    internal TerrainChangeSet PrepareTerrainReplacement(BodyTerrainCheckpoint incoming)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        RequireNoTerrainRecording();
        // The replacement is a detached copy built from the checkpoint under the current parent,
        // so the parent checks in RestoreTerrainCheckpoint pass for a matching checkpoint.
        CelestialBody replacement = RestoreTerrainCheckpoint(incoming, Parent);
        // When the checkpoint content matches this body's own checkpoint, the change set is
        // created as unchanged. Applying it then does nothing.
        bool unchanged = BodyTerrainContent.SemanticallyEquals(
            this.CaptureTerrainCheckpoint(), replacement.CaptureTerrainCheckpoint());
        return new(this, replacement, unchanged);
    }

    /// <summary>
    /// Ends the recording without building a change set. Only the material field's edit tracking is
    /// cancelled here; craters added during the recording are left in place.
    /// </summary>
    internal void CancelTerrainChanges()
    {
        _terrainRecorder?.Material?.CancelEditChanges();
        _terrainRecorder = null;
    }

    internal void ApplyTerrainChanges(TerrainChangeSet changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // The change set checks that the body's current stamp equals its recorded baseline before
        // changing anything.
        changes.ApplyTo(this);
    }

    internal void RevertTerrainChanges(TerrainChangeSet changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // The change set checks that the body is at its recorded result and that undo data was
        // kept.
        changes.RevertFrom(this);
    }

    /// <summary>
    /// Guards two levels: the body-level recorder and a recording inside the material field. Either
    /// one throws.
    /// </summary>
    private void RequireNoTerrainRecording()
    {
        if (_terrainRecorder is not null)
            throw new InvalidOperationException("Finish or cancel terrain recording before replacing its state.");
        _materialField?.RequireNoEditRecording();
    }

    /// <summary>
    /// Drops the composed solid field and raises TerrainVersion, so SolidField and any other caches
    /// keyed by the version rebuild on their next read.
    /// </summary>
    private void InvalidateChangedTerrain()
    {
        _composedSolidField = null;
        _composedFieldVersion = -1;
        TerrainVersion++;
    }

    /// <summary>Captures this body's complete terrain content: craters, material edits and seabed.</summary>
    internal BodyTerrainCheckpoint CaptureTerrainCheckpoint()
    {
        RequireNoTerrainRecording();
        // SeabedRadius is 0 when the body has no material field. RestoreTerrainCheckpoint relies
        // on this to reject a seabed without material.
        return new BodyTerrainCheckpoint
        {
            BodyId = Id,
            ParentId = Parent?.Id,
            TerrainVersion = TerrainVersion,
            Craters = _craterTerrain?.CaptureCheckpoint(),
            Material = _materialField?.CaptureEditCheckpoint(),
            SeabedRadius = _materialField?.SeabedRadius ?? 0.0,
        };
    }

    /// <summary>Creates a fully detached terrain instance from checkpoint content.
    /// Missing craters mean the authored base terrain.</summary>
    internal CelestialBody RestoreTerrainCheckpoint(
        BodyTerrainCheckpoint state, CelestialBody? parent)
    {
        // The checkpoint must name this body and its current parent. A supplied parent must be
        // present exactly when this body has one, and must share the definition of this body's
        // parent.
        if (state.BodyId != Id || state.ParentId != Parent?.Id ||
            (Parent is null) != (parent is null) ||
            (parent is not null && !parent.SharesDefinition(Parent!)))
            throw new ArgumentException(
                "Terrain checkpoint does not match the admitted body definition.");
        // The copy keeps every authored field and the definition identity, but starts with no
        // craters, material field, observers, recorder or caches.
        CelestialBody copy = CopyTerrainDefinition();
        copy.Parent = parent;
        // The craters are rebuilt over the copy's authored terrain. A null crater checkpoint
        // leaves the copy on the authored base terrain.
        copy._craterTerrain = state.Craters is null
            ? null
            : CraterTerrain.RestoreCheckpoint(state.Craters, copy._authoredTerrain);
        if (state.Material is not null)
        {
            // Building the field recomputes the seabed radius from the body's own water and
            // geometry. A checkpoint whose stored seabed differs was made under another material
            // recipe and is rejected.
            MaterialField2D field = copy.EnsureEditableMaterialField();
            if (state.SeabedRadius != field.SeabedRadius)
                throw new ArgumentException(
                    "Terrain checkpoint has a different material recipe.");
            field.RestoreEditCheckpoint(state.Material);
        }
        else if (state.SeabedRadius != 0.0)
        {
            throw new ArgumentException(
                "Terrain checkpoint has no material field for its seabed.");
        }
        // The copy takes the checkpoint's version instead of starting at 0, so readers comparing
        // versions see the restored value.
        copy.TerrainVersion = state.TerrainVersion;
        return copy;
    }

    /// <summary>Stable identifier (e.g., "earth", "luna"). Used for save references and lookups.</summary>
    public string Id { get; }

    /// <summary>Human-readable name.</summary>
    public string DisplayName { get; }

    /// <summary>Which linear scale this body is laid out under.</summary>
    public SolarSystemScale SystemScale { get; }

    /// <summary>Mean radius (metres).</summary>
    public double Radius { get; }

    /// <summary>Surface gravity at mean radius (m/s^2).</summary>
    public double SurfaceGravity { get; }

    /// <summary>Gravitational parameter mu = G*M (metres^3/s^2).</summary>
    public double Mu { get; }

    /// <summary>Sphere of influence radius for patched conics (metres). 0 means no sphere.</summary>
    public double SoiRadius
    {
        get; internal set;
    }

    /// <summary>Parent body this one orbits (null for the central star or free objects).</summary>
    public CelestialBody? Parent
    {
        get; private set;
    }

    /// <summary>
    /// Walks the parent chain by Id, starting at the parent, so a body is never its own ancestor. A
    /// parentless body returns false.
    /// </summary>
    public bool HasAncestor(string ancestorId)
    {
        for (CelestialBody? candidate = Parent; candidate is not null; candidate = candidate.Parent)
            if (candidate.Id == ancestorId)
                return true;
        return false;
    }

    /// <summary>Keplerian solution of this body's orbit about its parent (null for the
    /// central star). Current motion is the authored solution advanced by the clock epoch.</summary>
    public KeplerianElements? Orbit =>
        _clockPhase?.Orbit ?? AuthoredOrbit;

    /// <summary>The base orbital solution, independent of the current clock phase.</summary>
    public KeplerianElements? AuthoredOrbit
    {
        get;
    }

    /// <summary>Orbit epoch. Zero leaves the authored orbit by reference; non-zero values store a
    /// separate current phase without mutating the authored solution.</summary>
    public PreciseTime ClockEpoch =>
        _clockPhase?.Epoch ?? PreciseTime.Zero;

    /// <summary>
    /// Does nothing when the epoch is unchanged. A zero epoch drops the phase. Any other epoch
    /// stores the authored orbit advanced by OrbitSolver, or a null orbit when there is no authored
    /// orbit, in which case Orbit still falls back to AuthoredOrbit.
    /// </summary>
    internal void SetClockEpoch(PreciseTime epoch)
    {
        if (ClockEpoch == epoch)
            return;
        _clockPhase = epoch.IsZero
            ? null
            : new ClockPhase(
                epoch,
                AuthoredOrbit is null
                    ? null
                    : OrbitSolver.Advanced(AuthoredOrbit, epoch));
        // Clears the StateAtTime memo, which is keyed only by time, so a position cached under the
        // old phase is not returned.
        _stateMemoT = double.NaN;
    }

    /// <summary>Single atmosphere model. Null = airless.</summary>
    public Atmosphere? Atmosphere
    {
        get;
    }

    /// <summary>The body's ocean. Null = dry. Terrain below <see cref="Water.SeaLevel"/>
    /// is submerged.</summary>
    public Water? Water
    {
        get; init;
    }

    /// <summary>
    /// Defaults to flat terrain and is replaced by the Terrain init accessor. Craters are layered
    /// over it in _craterTerrain and never change it.
    /// </summary>
    private readonly Terrain _authoredTerrain = FlatTerrain.Instance;

    /// <summary>Authored radial free-space tracks (caves).</summary>
    private readonly RadialSolidField _authoredSolidField = RadialSolidField.Empty;
    /// <summary>
    /// Cache for SolidField. _composedFieldVersion holds the TerrainVersion it was built at, and -1
    /// means never built.
    /// </summary>
    private RadialSolidField? _composedSolidField;
    private int _composedFieldVersion = -1;

    /// <summary>Authored radial free-space pockets.</summary>
    public RadialSolidField AuthoredSolidField
    {
        get => _authoredSolidField;
        init => _authoredSolidField = value;
    }

    /// <summary>The authored field combined with the cave tracks cut by digs. Cached per
    /// <see cref="TerrainVersion"/>.</summary>
    public RadialSolidField SolidField
    {
        get
        {
            // Rebuilds when no composition exists or TerrainVersion has moved since the last
            // build. Any version bump therefore refreshes the dig tracks.
            if (_composedSolidField is null || _composedFieldVersion != TerrainVersion)
            {
                _composedSolidField = ComposeSolidField();
                _composedFieldVersion = TerrainVersion;
            }
            return _composedSolidField;
        }
    }

    /// <summary>Whether any model interpretation has independent free space.</summary>
    public bool HasFreeSpace => HasMaterialField || !SolidField.IsEmpty;

    /// <summary>Free space created by authoring/generation and not by removable mining digs.</summary>
    public bool HasFreeSpaceBesidesDigs =>
        _authoredMaterialMask is not null ||
        _authoredTerrain is WaterMappedTerrain ||
        !SolidField.IsEmpty;

    /// <summary>Authored material coverage mask.</summary>
    public MaterialMask2D? AuthoredMaterialMask
    {
        get => _authoredMaterialMask;
        // Setting a new mask drops the derived geometry and any material field, so both are
        // rebuilt from the mask on first use.
        init
        {
            _authoredMaterialMask = value;
            _authoredMaterialGeometry = null;
            _materialField = null;
        }
    }

    private readonly MaterialMask2D? _authoredMaterialMask;
    private MaterialField2D.BaseGeometry? _authoredMaterialGeometry;
    private MaterialField2D? _materialField;
    private readonly Func<MaterialField2D.BaseGeometry>? _authoredMaterialGeometryFactory;

    /// <summary>Lazily built authored material geometry.</summary>
    internal Func<MaterialField2D.BaseGeometry>? AuthoredMaterialGeometryFactory
    {
        // Setting a factory likewise drops the cached geometry and field. ResolveMaterialGeometry
        // then prefers the factory over the mask.
        init
        {
            _authoredMaterialGeometryFactory = value;
            _authoredMaterialGeometry = null;
            _materialField = null;
        }
    }

    /// <summary>
    /// Resolves in order: the cached geometry, then the factory's result, then geometry built from
    /// the mask. Whatever is produced is cached.
    /// </summary>
    private MaterialField2D.BaseGeometry ResolveMaterialGeometry()
    {
        if (_authoredMaterialGeometry is not null)
            return _authoredMaterialGeometry;
        if (_authoredMaterialGeometryFactory is not null)
            return _authoredMaterialGeometry = _authoredMaterialGeometryFactory();
        var mask = _authoredMaterialMask is null
            ? null
            : MaterialField2D.GeometryFor(_authoredMaterialMask);
        // Water-mapped terrain wraps the mask geometry, which may be null, into a base geometry
        // that carries the water map, the terrain and the mean radius.
        var geometry = _authoredTerrain is WaterMappedTerrain water
            ? new MaterialField2D.BaseGeometry(
                water.Map, water, Radius, mask, null)
            : mask;
        _authoredMaterialGeometry = geometry;
        return geometry!;
    }

    /// <summary>
    /// Calls the geometry builders and reads the coast slope, then discards every result. The calls
    /// are made only for their side effects, and _authoredMaterialGeometry is not set here.
    /// </summary>
    internal void PrepareSurfaceContent()
    {
        if (_authoredMaterialGeometryFactory is not null)
            _ = _authoredMaterialGeometryFactory();
        else if (_authoredMaterialMask is not null)
            _ = MaterialField2D.GeometryFor(_authoredMaterialMask);
        _ = CoastDetailField.For(_authoredTerrain as WaterMappedTerrain, Radius)?.Slope;
    }

    /// <summary>True when rock coverage has an authored/procedural interpretation or edits.</summary>
    public bool HasMaterialField =>
        _authoredMaterialMask is not null ||
        _authoredTerrain is WaterMappedTerrain ||
        (_materialField?.HasEdits ?? false);

    /// <summary>Materialized authored field, or null when the body has no authored material.</summary>
    public MaterialField2D? MaterialField
    {
        // Creates the field lazily, and only for bodies with an authored mask or water-mapped
        // terrain. Once EnsureEditableMaterialField has built a field for a plain body, this
        // getter returns that field as well.
        get
        {
            if (_materialField is not null)
                return _materialField;
            if (_authoredMaterialMask is null && _authoredTerrain is not WaterMappedTerrain)
                return null;
            _materialField = NewMaterialField();
            // A field created during an open recording is tracked at once, so its edits become
            // part of the change set.
            _terrainRecorder?.Track(_materialField);
            return _materialField;
        }
    }

    /// <summary>The material field when it is authored or has edits near the point; otherwise null.</summary>
    public MaterialField2D? MaterialFieldNear(Vec2D point, double reach)
    {
        // Authored and water-mapped fields are returned wherever the point lies. A field made only
        // of edits is returned only when its edits lie within reach of the point.
        MaterialField2D? field = MaterialField;
        if (field is null || field.BaseMask is not null || field.IsWaterMapped)
            return field;
        return field.HasEditsNear(point, reach) ? field : null;
    }

    /// <summary>Upgrades the authored world to an editable material field.</summary>
    private MaterialField2D EnsureEditableMaterialField()
    {
        if (_materialField is not null)
            return _materialField;
        MaterialField2D field;
        if (_authoredMaterialMask is null && _authoredTerrain is not WaterMappedTerrain)
        {
            field = new(BaseMaterialDensityAt, BaseMaterialSupportRadiusAt);
            // Hooks the observer here because this path bypasses NewMaterialField, which sets
            // BeforeEdit itself.
            field.BeforeEdit = _materialObserver;
        }
        else
        {
            field = NewMaterialField();
        }
        _materialField = field;
        _terrainRecorder?.Track(_materialField);
        return _materialField;
    }

    private MaterialField2D NewMaterialField()
    {
        MaterialField2D.BaseGeometry? geometry = ResolveMaterialGeometry();
        var field = new MaterialField2D(
            geometry,
            CoastDetailField.For(_authoredTerrain as WaterMappedTerrain, Radius))
        { BeforeEdit = _materialObserver };
        // The crater cut and seabed apply only to generated water-mapped geometry that has no
        // authored mask part.
        field.Craters = geometry.WaterMap is not null && geometry.Authored is null
            ? new MaterialCraterCut(this)
            : null;
        // Seabed radius is Radius + SeaLevel − MaxDepth, floored at 0. For example, radius 1000,
        // sea level 0 and maximum depth 50 give 950. Without a positive MaxDepth it is 0.
        field.SeabedRadius = geometry.WaterMap is not null && geometry.Authored is null
            && Water is { MaxDepth: > 0 } generatedWater
            ? Math.Max(0.0, Radius + generatedWater.SeaLevel - generatedWater.MaxDepth) : 0;
        return field;
    }

    /// <summary>
    /// Support radius is the mean radius plus the active terrain height, so craters are included.
    /// </summary>
    private double BaseMaterialSupportRadiusAt(double angle) =>
        Radius + Terrain.HeightAt(angle, 0);

    /// <summary>
    /// Maps a signed containment depth to a density, using a 0.25 m ramp centred on the boundary.
    /// Depth 0 gives 0.5, +0.125 m or more gives 1, and −0.125 m or less gives 0. The body centre
    /// is treated as solid.
    /// </summary>
    private double BaseMaterialDensityAt(Vec2D point)
    {
        double radius = point.Length;
        if (radius <= 1e-9)
            return 1;
        double angle = Math.Atan2(point.Y, point.X);
        double support = Radius + Terrain.HeightAt(angle, 0);
        double containedMetres = support - radius;
        // Each authored free interval lowers the containment depth. The depth is negative inside
        // an interval, where it is minus the distance to the nearer end, and positive outside it.
        if (containedMetres > 0 && !_authoredSolidField.IsEmpty)
        {
            Span<double> floors = stackalloc double[8];
            Span<double> roofs = stackalloc double[8];
            Span<int> caveIds = stackalloc int[8];
            int count = _authoredSolidField.FreeIntervalsAt(angle, floors, roofs, caveIds);
            for (int i = 0; i < count; i++)
            {
                // Interval roofs are clipped to the surface, and intervals that lie wholly above
                // the surface are skipped. For example, with support 1000 and an interval from 985
                // to 995, a point at 990 gets −5, giving density 0.
                double intervalRoof = Math.Min(roofs[i], support);
                if (intervalRoof <= floors[i])
                    continue;
                double penetrationMetres = radius <= floors[i]
                    ? floors[i] - radius
                    : radius >= intervalRoof
                        ? radius - intervalRoof
                        : -Math.Min(radius - floors[i], intervalRoof - radius);
                containedMetres = Math.Min(containedMetres, penetrationMetres);
            }
        }
        return Math.Clamp(0.5 + containedMetres / 0.25, 0, 1);
    }

    /// <summary>
    /// Without craters the authored field is used unchanged. With craters, authored tracks are
    /// rebuilt to follow the cratered surface. Dig voids are then traced sample by sample into
    /// chains of bands, and each chain becomes one carved track.
    /// </summary>
    private RadialSolidField ComposeSolidField()
    {
        if (_craterTerrain is not { } terrain)
            return _authoredSolidField;
        var authoredTracks = RecompiledAuthoredTracks();
        if (!terrain.HasCaves)
            return authoredTracks is null ? _authoredSolidField : new RadialSolidField(authoredTracks);
        var tracks = authoredTracks is null
            ? new List<RadialFreeTrack>(_authoredSolidField.Tracks)
            : [..authoredTracks];
        IReadOnlyList<DigSite> digs = terrain.Digs;
        var active = new List<CarveChain>();
        var continued = new List<CarveChain>();
        for (int siteIndex = 0; siteIndex < digs.Count; siteIndex++)
        {
            DigSite site = digs[siteIndex];
            if (!site.HasVoids) continue;
            int sampleCount = site.SampleCount;
            active.Clear();
            int spanIndex = 0;
            for (int localIndex = 0; localIndex < sampleCount; localIndex++)
            {
                double theta = site.StartAngle + localIndex * site.StepRad;
                // Band depths are measured from the pre-dig surface, so floor and roof are heights
                // relative to the mean radius.
                double preDigSurface = terrain.PreDigHeightAt(theta);
                continued.Clear();
                int bands = site.BandCountAt(localIndex);
                for (int bandIndex = 0; bandIndex < bands; bandIndex++)
                {
                    site.GetBandAt(localIndex, bandIndex, out double roofDepth,
                        out double floorDepth);
                    double floor = preDigSurface - floorDepth;
                    double roof = preDigSurface - roofDepth;
                    CarveChain? chain = null;
                    double bestOverlap = 0;
                    // A band continues the open chain whose previous band overlaps it radially by
                    // the most. A zero or negative overlap never matches, so a disjoint band
                    // starts a new chain.
                    foreach (CarveChain candidate in active)
                    {
                        double overlap =
                            Math.Min(candidate.PrevRoofH, roof) -
                            Math.Max(candidate.PrevFloorH, floor);
                        if (overlap > bestOverlap) { bestOverlap = overlap; chain = candidate; }
                    }
                    // Removing the matched chain means no two bands at one sample can extend the
                    // same chain. A second overlapping band starts its own chain.
                    if (chain is not null) active.Remove(chain);
                    else chain = new() { FirstSample = localIndex };
                    chain.FloorHeights.Add(floor);
                    chain.RoofHeights.Add(roof);
                    chain.PrevFloorH = floor; chain.PrevRoofH = roof;
                    continued.Add(chain);
                }
                // Chains that no band continued at this sample are closed and emitted. spanIndex
                // numbers them within the site.
                foreach (CarveChain closed in active)
                    AddCarvedTrack(
                        tracks, terrain, site, siteIndex, spanIndex++, closed);
                (active, continued) = (continued, active);
                continued.Clear();
            }
            // Chains still open at the last sample of the site are closed here.
            foreach (CarveChain closed in active)
                AddCarvedTrack(tracks, terrain, site, siteIndex, spanIndex++, closed);
        }
        return new(tracks.ToArray());
    }

    /// <summary>
    /// Returns null when there are no authored tracks. Otherwise it copies each track's floor and
    /// roof arrays and rebuilds the track with a support function bound to the live Terrain, so the
    /// tracks follow craters.
    /// </summary>
    private RadialFreeTrack[]? RecompiledAuthoredTracks()
    {
        IReadOnlyList<RadialFreeTrack> original = _authoredSolidField.Tracks;
        if (original.Count == 0)
            return null;
        var support = new Func<double, double>(angle => Radius + Terrain.HeightAt(angle, 0));
        var adapted = new RadialFreeTrack[original.Count];
        for (int trackIndex = 0; trackIndex < original.Count; trackIndex++)
        {
            RadialFreeTrack track = original[trackIndex];
            var floors = new double[track.SampleCount];
            var roofs = new double[track.SampleCount];
            for (int sample = 0; sample < track.SampleCount; sample++)
            {
                floors[sample] = track.FloorRadii[sample];
                roofs[sample] = track.RoofRadii[sample];
            }
            adapted[trackIndex] = new(
                track.Id, track.ThetaStart, track.ThetaStep,
                floors, roofs,
                true, null, support, track.Cave);
        }
        return adapted;
    }

    /// <summary>
    /// Chains shorter than two samples are dropped. The roof is pulled below any surface that
    /// reaches it, and the chain is then trimmed to one side of overlapping authored free space
    /// before being added as a carved track.
    /// </summary>
    private void AddCarvedTrack(List<RadialFreeTrack> tracks, CraterTerrain ct,
        DigSite site, int siteIdx, int spanIdx, CarveChain chain)
    {
        int start = chain.FirstSample;
        int count = chain.FloorHeights.Count;
        if (count < 2)
            return;
        var floors = new double[count]; var roofs = new double[count];
        var support = new double[count];
        double lowerHaloExtent = 0;
        double upperHaloExtent = 0;
        var anyAuthoredWindow = false;
        for (int q = 0; q < count; q++)
        {
            int sample = start + q;
            double theta = site.StartAngle + sample * site.StepRad;
            support[q] = Radius + ct.HeightAt(theta, 0);
            floors[q] = Radius + chain.FloorHeights[q];
            roofs[q] = Radius + chain.RoofHeights[q];
            var actualFloorFootprint = double.MaxValue;
            var hasActualFloorFootprint = false;
            // Probes the current surface at this sample and half a step to each side. A probe
            // counts as a floor footprint where the surface reaches the interpolated chain roof.
            for (int angularSample = -1; angularSample <= 1; angularSample++)
            {
                double angularHeight = angularSample == 0
                    ? support[q]
                    : Radius + ct.HeightAt(theta + angularSample * site.StepRad * 0.5, 0);
                if (angularHeight >= ChainRoofRadius(angularSample * 0.5))
                {
                    hasActualFloorFootprint = true;
                    if (angularHeight < actualFloorFootprint)
                        actualFloorFootprint = angularHeight;
                }
            }
            const int radialPatchSamples = 20;
            // Only roofs within 1 m below the lowest footprint are refined. Forty-one probes
            // across one step on each side find the lowest footprint, and the roof is then capped
            // 0.5 m below it, but not below the floor.
            if (hasActualFloorFootprint && roofs[q] > actualFloorFootprint - 1)
            {
                // Use the lowest actual footprint in a small surrounding angle patch.
                var nearestRadialFootprint = actualFloorFootprint;
                for (int offset = -radialPatchSamples; offset <= radialPatchSamples; offset++)
                {
                    double patchAngle = theta + offset * (site.StepRad / radialPatchSamples);
                    double patchActualHeight = Radius + ct.HeightAt(patchAngle, 0);
                    if (patchActualHeight >= ChainRoofRadius(offset / (double)radialPatchSamples) &&
                        patchActualHeight < nearestRadialFootprint)
                        nearestRadialFootprint = patchActualHeight;
                }
                var floorOverlapThreshold = nearestRadialFootprint - 0.5;
                if (roofs[q] > floorOverlapThreshold)
                    roofs[q] = Math.Max(floors[q], floorOverlapThreshold);
            }
            // Records how far the carved interval reaches below and above the authored free space
            // it overlaps in a window of one step.
            if (TryAuthoredWindow(theta, site.StepRad, floors[q], roofs[q],
                out double authoredFloorMin, out double authoredRoofMax))
            {
                anyAuthoredWindow = true;
                lowerHaloExtent += Math.Max(0, authoredFloorMin - floors[q]);
                upperHaloExtent += Math.Max(0, roofs[q] - authoredRoofMax);
            }

            // Interpolates the roof linearly at a fractional sample offset and clamps at the chain
            // ends. For example, q = 3 and offset 0.5 gives the midpoint of RoofHeights[3] and
            // RoofHeights[4], plus Radius.
            double ChainRoofRadius(double offsetSamples)
            {
                double exactSample = q + offsetSamples;
                if (exactSample <= 0) return Radius + chain.RoofHeights[0];
                if (exactSample >= count - 1) return Radius + chain.RoofHeights[count - 1];
                int i = (int)exactSample;
                double f = exactSample - i;
                return Radius + chain.RoofHeights[i] +
                    (chain.RoofHeights[i + 1] - chain.RoofHeights[i]) * f;
            }
        }
        if (anyAuthoredWindow)
        {
            // One side is chosen for the whole chain. If it reaches further below the authored
            // space, every overlapping sample's roof is lowered to the authored floor; otherwise
            // its floor is raised to the authored roof.
            bool preferLower = lowerHaloExtent >= upperHaloExtent;
            for (int q = 0; q < count; q++)
            {
                int sample = start + q;
                double localTheta = site.StartAngle + sample * site.StepRad;
                if (TryAuthoredWindow(localTheta, site.StepRad, floors[q], roofs[q],
                    out double authoredFloorMin, out double authoredRoofMax))
                {
                    if (preferLower) roofs[q] = Math.Max(floors[q], authoredFloorMin);
                    else floors[q] = Math.Min(roofs[q], authoredRoofMax);
                }
            }
        }
        // Carved tracks get negative ids, −(1 + siteIdx·128 + spanIdx); site 2, span 3 gives −260.
        // TryCaveAt relies on the negative sign. The start angle is normalised to [0, τ).
        tracks.Add(new(
            -(1 + siteIdx * 128 + spanIdx),
            NormalizeAngleTau(site.StartAngle + start * site.StepRad),
            site.StepRad,
            floors,
            roofs,
            false,
            support,
            angle => Radius + ct.HeightAt(angle, 0),
            false));
    }

    /// <summary>Bounds of the authored free-space segments within the angular window around
    /// <paramref name="angle"/> that overlap the given floor/roof interval.</summary>
    private bool TryAuthoredWindow(double angle, double halfWindow, double cFloor,
        double cRoof, out double aFloorMin, out double aRoofMax)
    {
        // Starts from sentinels that any real segment replaces. They remain in place when the
        // method returns false.
        aFloorMin = double.MaxValue;
        aRoofMax = double.MinValue;
        bool toggled = false;
        IReadOnlyList<RadialFreeTrack> tracks = _authoredSolidField.Tracks;
        for (int k = 0; k < tracks.Count; k++)
        {
            RadialFreeTrack t = tracks[k];
            for (int periodic = -1; periodic <= 1; periodic++)
            {
                // The window is also tried shifted by ±2π, so tracks that straddle the angular
                // wrap are found.
                double pAngle = angle + periodic * (2 * Math.PI);
                double localStart = Math.Max(pAngle - halfWindow, t.ThetaStart);
                double localEnd = Math.Min(pAngle + halfWindow, t.ThetaEnd);
                if (localEnd < localStart) continue;
                int firstSample = (int)((localStart - t.ThetaStart) / t.ThetaStep);
                int lastSampleExclusive = (int)Math.Ceiling((localEnd - t.ThetaStart) / t.ThetaStep);
                // Clamps the indices so that each i names a valid segment from sample i to i + 1.
                int lo = Math.Clamp(firstSample, 0, t.SampleCount - 2);
                int hi = Math.Clamp(lastSampleExclusive, 1, t.SampleCount - 1);
                for (int i = lo; i < hi; i++)
                {
                    // The segment's lowest floor is the lower of its two floor samples and the
                    // chord's point nearest the centre. The highest roof is the higher of its two
                    // roof samples, each clipped to the surface there.
                    double segMin = Math.Min(ChordMinRadius(t, i, floorSide: true),
                        Math.Min(t.FloorRadii[i], t.FloorRadii[i + 1]));
                    double segMax = Math.Max(
                        Math.Min(t.RoofRadii[i],
                            Radius + Terrain.HeightAt(t.ThetaStart + i * t.ThetaStep, 0)),
                        Math.Min(t.RoofRadii[i + 1],
                            Radius + Terrain.HeightAt(t.ThetaStart + (i + 1) * t.ThetaStep, 0)));
                    // Segments with no thickness, or lying wholly outside the carved interval, are
                    // ignored.
                    if (segMax <= segMin || segMax <= cFloor || segMin >= cRoof)
                        continue;
                    toggled = true;
                    if (segMin < aFloorMin) aFloorMin = segMin;
                    if (segMax > aRoofMax) aRoofMax = segMax;
                }
            }
        }
        return toggled;
    }

    /// <summary>Support radius below a reference radius: the material field's support, else the
    /// floor of the free interval containing the reference, else the contact radius.</summary>
    public double AnchorSupportRadiusAt(double theta, double referenceRadius)
    {
        // A material field decides on its own, searching no higher than the cached upper surface
        // bound.
        MaterialField2D? field = MaterialField;
        if (field is not null)
            return field.SupportRadiusAt(theta, referenceRadius, MaxSurfaceRadiusUpperBound);
        if (HasFreeSpace)
        {
            // Free intervals are clipped to the surface, and the reference must lie below the roof
            // and no more than 2 m under the floor. For example, interval 990–995 with surface
            // 1000 and reference 989 returns 990.
            double cFloor = Radius + Terrain.HeightAt(theta, 0);
            Span<double> floors = stackalloc double[8];
            Span<double> roofs = stackalloc double[8];
            Span<int> caveIds = stackalloc int[8];
            int count = SolidField.FreeIntervalsAt(theta, floors, roofs, caveIds);
            for (int i = 0; i < count; i++)
            {
                double aFloor = Math.Min(floors[i], cFloor);
                double aRoof = Math.Min(roofs[i], cFloor);
                if (aRoof > aFloor && referenceRadius < aRoof && referenceRadius > aFloor - 2)
                    return aFloor;
            }
        }
        // Without a matching interval the contact radius is used: the surface radius including the
        // sea, or the gas core.
        return ContactRadiusAt(theta);
    }

    /// <summary>Horizontal segment-minimum radius of one chain side, not the lower sample radius.</summary>
    private static double ChordMinRadius(RadialFreeTrack t, int i, bool floorSide)
    {
        // Treats the side between two samples as a straight chord in the plane. The point nearest
        // the origin can lie below both sample radii.
        var radii = floorSide ? t.FloorRadii : t.RoofRadii;
        double tA = t.ThetaStart + i * t.ThetaStep, tB = tA + t.ThetaStep;
        double ax = Math.Cos(tA) * radii[i], ay = Math.Sin(tA) * radii[i];
        double bx = Math.Cos(tB) * radii[i + 1], by = Math.Sin(tB) * radii[i + 1];
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        if (len2 < 1e-18)
            return Math.Sqrt(ax * ax + ay * ay);
        // Projects the origin onto the chord and clamps the projection parameter to [0, 1], so the
        // result is either an endpoint or the foot of the perpendicular. A degenerate chord
        // returns the first point's radius.
        double u = -(ax * dx + ay * dy) / len2;
        if (u < 0) u = 0; else if (u > 1) u = 1;
        double px = ax + dx * u, py = ay + dy * u;
        return Math.Sqrt(px * px + py * py);
    }

    private static double NormalizeAngleTau(double a)
    {
        // The remainder keeps the sign of the input, so negative results are shifted up. For
        // example, −1 becomes τ − 1.
        a %= Math.Tau;
        return a < 0 ? a + Math.Tau : a;
    }

    /// <summary>Active terrain: the crater terrain wherever craters exist; otherwise the
    /// authored terrain itself.</summary>
    public Terrain Terrain { get => _craterTerrain ?? _authoredTerrain; init => _authoredTerrain = value; }

    /// <summary>Authored terrain without runtime craters.</summary>
    public Terrain AuthoredTerrain => _authoredTerrain;

    /// <summary>Record a simulated crater on top of the authored terrain.</summary>
    public void CarveCrater(Crater crater)
    {
        // The observer is called before any state changes. The crater terrain is created on first
        // use over the authored terrain.
        _terrainObserver?.Invoke(this);
        _craterTerrain ??= new(_authoredTerrain);
        _craterTerrain.Add(crater);
        // The material field is told its radial base changed, and the version bump makes
        // SolidField recompose on its next read.
        _materialField?.InvalidateRadialBase();
        TerrainVersion++;
    }

    internal bool HasCraters => _craterTerrain is { Count: > 0 };

    internal CraterTerrain? CraterTerrainOrNull => _craterTerrain;

    /// <summary>Crater floor radius at an angle where a crater depresses the terrain.</summary>
    internal bool TryCraterFloorRadius(double angle, out double radius)
    {
        radius = 0;
        // Succeeds only where a crater actually lowers the terrain. The radius then comes from the
        // cratered height.
        if (_craterTerrain is not { Count: > 0 } terrain || !(terrain.CraterDepressionAt(angle) < 0))
            return false;
        radius = Radius + terrain.HeightAt(angle, 0);
        return true;
    }

    /// <summary>
    /// A crater floor counts as dry below sea level only on a body with a water map, where the
    /// floor is under sea level but the angle is not ocean.
    /// </summary>
    public bool CraterDryBelowSeaAt(double angle) =>
        Water is { Map: not null } water && HasCraters &&
        TryCraterFloorRadius(angle, out double crater) &&
        crater < Radius + water.SeaLevel && !IsOceanAt(angle);

    /// <summary>All craters on this body, in creation order. Empty when uncarved.</summary>
    public IReadOnlyList<Crater> Craters => _craterTerrain?.Craters ?? Array.Empty<Crater>();

    /// <summary>Discard every crater, dig and material edit, reverting to the authored terrain.</summary>
    public bool RestoreAuthoredTerrain()
    {
        // Returns false and notifies no one when there are no craters and no material edits.
        var hadRadial = _craterTerrain is not null;
        var hadMaterial = _materialField?.HasEdits ?? false;
        if (!hadRadial && !hadMaterial)
            return false;
        _terrainObserver?.Invoke(this);
        // The open recording, if any, drops its tracked field and marks a replacement. A material
        // field created afterwards can then be tracked without Track throwing.
        _terrainRecorder?.ReplaceMaterial();
        _craterTerrain = null;
        _materialField?.InvalidateRadialBase();
        // The field is rebuilt only when it held edits. Bodies without a mask get null, which the
        // MaterialField getter recreates lazily for water-mapped terrain.
        if (hadMaterial)
            _materialField = _authoredMaterialMask is null ? null : NewMaterialField();
        TerrainVersion++;
        return true;
    }

    /// <summary>Deepest dig floor as a fraction of the radius.</summary>
    public const double MaxDigDepthRadiusFraction = 0.95;

    /// <summary>A dig must clear the sea surface and its waves by this many metres.</summary>
    public const double DigWaterMarginMetres = 0.5;

    /// <summary>The absolute ceiling on how deep a dig may cut beneath the surface. The effective
    /// cap takes the lesser of this and <see cref="MaxDigDepthRadiusFraction"/> of the radius.</summary>
    public const double MaxDigDepthMetres = 500.0;

    /// <summary>Solar constant at one astronomical unit (W/m²).</summary>
    public const double SolarConstantWPerM2 = 1361.0;

    /// <summary>Distance above the maximum surface radius within which readouts measure altitude
    /// against the terrain.</summary>
    public const double ReadoutTerrainMarginMetres = 1000.0;

    /// <summary>The effective maximum dig depth for this body.</summary>
    public double DigDepthCap => Math.Min(MaxDigDepthMetres, MaxDigDepthRadiusFraction * Radius);

    /// <summary>The deepest terrain a dig may reach, relative to the mean radius.</summary>
    public double CoreFloorHeight => -(Radius * MaxDigDepthRadiusFraction);

    /// <summary>Authored/runtime terrain cache version.</summary>
    public int TerrainVersion { get; private set; }

    /// <summary>The effective segmentation threshold.</summary>
    public double HaloInnerDepth => HaloDepth.Fraction(Radius, Terrain.MaxAbsHeightUpperBound, Terrain.MaxCarvedDepressionMetres);

    /// <summary>Angular sample spacing for dig footprints: 0.25 m of arc, capped at 0.01 rad.</summary>
    public double DigStepRad => Math.Min(0.01, 0.25 / Math.Max(Radius, 1.0));

    /// <summary>Dig a disc below the surface at <paramref name="centreAngle"/> with a span derived
    /// from <paramref name="halfWidthRad"/>. Returns the material removed (0 for a refused bite).</summary>
    public double CarveDig(double centreAngle, double halfWidthRad, double depthDelta)
    {
        // Gas bodies refuse every dig and return 0.
        if (Gas is not null)
            return 0;
        // The span is the arc length of the half width, at least 0.25 m. The disc centre sits half
        // a span below the surface, which includes the sea. For example, half width 0.001 rad on
        // radius 6000 gives span 6, with the centre 3 m under the surface.
        double span = Math.Max(0.25, halfWidthRad * Radius);
        double originalContact = SurfaceRadiusAt(centreAngle) - 0.5 * span;
        if (!CanCarveDisc(originalContact, span))
            return 0;
        double actuallyAdded = EnsureEditableMaterialField().CarveDisc(
            new(Math.Cos(centreAngle) * originalContact, Math.Sin(centreAngle) * originalContact),
            span, depthDelta);
        // The version rises only when material was actually removed, so refused or empty cuts
        // leave caches intact.
        if (actuallyAdded > 0)
            TerrainVersion++;
        return actuallyAdded;
    }

    /// <summary>Dig a rounded disc at an explicit body-local point.</summary>
    public double CarveDigDisc(double centreAngle, double centreRadius, double discRadius, double maxDelta)
    {
        if (Gas is not null)
            return 0;
        // The disc is placed exactly at the given polar point, with the same limits as CarveDig.
        if (!CanCarveDisc(centreRadius, discRadius))
            return 0;
        double actuallyAdded = EnsureEditableMaterialField().CarveDisc(
            new(Math.Cos(centreAngle) * centreRadius, Math.Sin(centreAngle) * centreRadius),
            discRadius, maxDelta);
        if (actuallyAdded > 0)
            TerrainVersion++;
        return actuallyAdded;
    }

    public double CarveDigCapsule(Vec2D start, Vec2D end, double radius, double maxDelta)
    {
        // Capsule digs share one set of limits: a gas body or a capsule that fails CanCarveCapsule
        // removes nothing.
        if (Gas is not null || !CanCarveCapsule(start, end, radius))
            return 0;
        double actuallyAdded = EnsureEditableMaterialField().CarveCapsule(start, end, radius, maxDelta);
        if (actuallyAdded > 0) TerrainVersion++;
        return actuallyAdded;
    }

    public double CutDigCapsule(Vec2D start, Vec2D end, double radius, double maxDelta)
    {
        if (Gas is not null || !CanCarveCapsule(start, end, radius))
            return 0;
        // Uses the field's CutCapsule instead of CarveCapsule, under the same limits and version
        // rule.
        double actuallyAdded = EnsureEditableMaterialField().CutCapsule(start, end, radius, maxDelta);
        if (actuallyAdded > 0) TerrainVersion++;
        return actuallyAdded;
    }

    private bool CanCarveCapsule(Vec2D start, Vec2D end, double radius)
    {
        // The radius must be in (0, 32] and the segment at most 64 m long. A NaN radius fails the
        // first test.
        if (!(radius > 0) || radius > 32) return false;
        Vec2D segment = end - start;
        if (segment.Length > 64) return false;
        double lengthSquared = segment.LengthSquared;
        // Finds the segment point nearest the body centre by clamped projection. A near-zero
        // segment uses the start point.
        double t = lengthSquared > 1e-24 ? Math.Clamp(-start.Dot(segment) / lengthSquared, 0, 1) : 0;
        double closestRadius = (start + segment * t).Length;
        // That point, less the capsule radius, must stay above the core floor. On any body with
        // water it must also stay above the sea, its wave envelope and the 0.5 m margin, wherever
        // the dig is.
        if (closestRadius - radius < Radius + CoreFloorHeight) return false;
        if (Water is { } water && closestRadius - radius
            < Radius + water.SeaLevel + water.WaveEnvelopeMetres + DigWaterMarginMetres) return false;
        return true;
    }

    private bool CanCarveDisc(double centreRadius, double discRadius)
    {
        // Discs follow the same limits as capsules, applied to the disc centre radius.
        if (!(discRadius > 0) || discRadius > 32)
            return false;
        if (centreRadius - discRadius < Radius + CoreFloorHeight)
            return false;
        if (Water is { } water &&
            centreRadius - discRadius <
            Radius + water.SeaLevel + water.WaveEnvelopeMetres + DigWaterMarginMetres)
            return false;
        return true;
    }

    public bool TryCaveAt(double angle, out double floorRadius, out double roofRadius)
    {
        floorRadius = roofRadius = 0;
        // An enclosed void in the material field wins. Otherwise only carved tracks in the solid
        // field are considered.
        if (_materialField?.TryTopmostEnclosedVoid(
                angle, MaxSurfaceRadiusUpperBound, out floorRadius, out roofRadius) == true)
            return true;
        if (!HasFreeSpace)
            return false;
        double cFloor = Radius + Terrain.HeightAt(angle, 0);
        Span<double> floors = stackalloc double[8];
        Span<double> roofs = stackalloc double[8];
        Span<int> caveIds = stackalloc int[8];
        int count = SolidField.FreeIntervalsAt(angle, floors, roofs, caveIds);
        // Search outward-in: the topmost carved interval wins.
        for (int i = count - 1; i >= 0; i--)
        {
            // Negative ids mark carved tracks, so authored caves are skipped. Intervals are
            // clipped to the surface, and one that is left with no thickness does not count.
            if (caveIds[i] < 0)
            {
                double metricFloor = Math.Min(floors[i], cFloor), metricRoof = Math.Min(roofs[i], cFloor);
                if (metricRoof > metricFloor) { floorRadius = metricFloor; roofRadius = metricRoof; return true; }
            }
        }
        return false;
    }

    /// <summary>Whether the material field has edits.</summary>
    public bool HasCaves => _materialField?.HasEdits ?? false;

    /// <summary>Whether player mining has changed the material field.</summary>
    public bool HasDigs => _materialField?.HasEdits ?? false;

    /// <summary>Depth carved below the authored surface at this angle.</summary>
    public double CarvedDepthAt(double angle)
    {
        // With edits, the depth is the authored surface minus the edited field's outer support.
        // Without edits but with craters, it is the pre-dig height minus the current height. Both
        // are floored at 0.
        if (_materialField is { HasEdits: true } field)
        {
            double authored = Radius + _authoredTerrain.HeightAt(angle, 0);
            double outsideCurrent = field.OuterSupportRadiusAt(angle, MaxSurfaceRadiusUpperBound);
            double depth = authored - outsideCurrent;
            return depth > 0 ? depth : 0;
        }
        if (_craterTerrain is null)
            return 0;
        double b = _craterTerrain.PreDigHeightAt(angle) - _craterTerrain.HeightAt(angle, 0);
        return b > 0 ? b : 0;
    }

    /// <summary>True if edits or a dig lie within <paramref name="reachMetres"/> of the body-local point.</summary>
    public bool HasDigsNear(Vec2D point, double reachMetres)
    {
        // Edits near the point answer first. Otherwise dig sites in the crater terrain are
        // checked.
        if (_materialField is { HasEdits: true } field && field.HasEditsNear(point, reachMetres))
            return true;
        return LegacyDigNear(point, reachMetres);
    }

    /// <summary>True if an edited chunk or a dig lies within <paramref name="reachMetres"/> of the point.</summary>
    public bool HasDigsWithin(Vec2D point, double reachMetres)
    {
        // Same as HasDigsNear, but tests for edited chunks within reach.
        if (_materialField is { HasEdits: true } field &&
            field.HasEditedChunkWithin(point, reachMetres))
            return true;
        return LegacyDigNear(point, reachMetres);
    }

    /// <summary>
    /// Converts the reach to an angle by dividing by the point's radius. A point at the centre, or
    /// a body without crater terrain, has no dig near it.
    /// </summary>
    private bool LegacyDigNear(Vec2D point, double reachMetres)
    {
        if (_craterTerrain is null)
            return false;
        double radius = point.Length;
        if (radius <= 0)
            return false;
        return _craterTerrain.NearAnyDig(Math.Atan2(point.Y, point.X), reachMetres / radius);
    }

    /// <summary>Exact current-model solid test at a polar point.</summary>
    public bool IsSolidRockAt(double angle, double radius)
    {
        // Gas bodies have no rock. With a material field the point is tested directly in Cartesian
        // form.
        if (Gas is not null)
            return false;
        MaterialField2D? field = MaterialField;
        if (field is not null)
            return field.IsSolidAt(new(Math.Cos(angle) * radius, Math.Sin(angle) * radius));
        // Without a field, everything at or above the terrain surface is open. Below it, rock is
        // solid unless an authored or carved free interval contains the point.
        double support = Radius + Terrain.HeightAt(angle, 0);
        if (radius >= support)
            return false;
        return !HasFreeSpace || SolidField.IsSolidAt(angle, radius, support);
    }

    /// <summary>Every preserved dig, in creation order. Empty when uncarved.</summary>
    public IReadOnlyList<DigSite> Digs => _craterTerrain?.Digs ?? Array.Empty<DigSite>();

    public MaterialEditChunk2D[] SnapshotMaterialEdits() =>
        _materialField?.SnapshotEdits() ?? [];

    public void RestoreMaterialEdits(IReadOnlyList<MaterialEditChunk2D> chunks)
    {
        // An empty list leaves the field, and the version, untouched.
        if (chunks.Count == 0) return;
        EnsureEditableMaterialField().RestoreEdits(chunks);
        TerrainVersion++;
    }

    /// <summary>Rebuild one persisted dig by carving its depths and bands into the material field.</summary>
    public void RestoreDig(DigSite site)
    {
        // Replays a persisted dig as overlapping 0.375 m discs, stepped 0.375 m apart downward
        // from the authored surface.
        MaterialField2D field = EnsureEditableMaterialField();
        for (int i = 0; i < site.SampleCount; i++)
        {
            double theta = site.StartAngle + i * site.StepRad;
            double support = Radius + _authoredTerrain.HeightAt(theta, 0);
            // The first disc sits 0.1875 m deep. For example, a recorded depth of 1.0 gives discs
            // at 0.1875, 0.5625 and 0.9375 m.
            for (double d = 0.1875; d <= site.DepthsMetres[i]; d += 0.375)
                field.CarveDisc(new(Math.Cos(theta) * (support - d), Math.Sin(theta) * (support - d)),
                    0.375, 0.375);
            for (int b = 0; b < site.BandCountAt(i); b++)
            {
                // Each band is carved from its first depth value to its second, with the same disc
                // size and step.
                site.GetBandAt(i, b, out double interiorDepth, out double roofDepth);
                for (double d = interiorDepth; d <= roofDepth; d += 0.375)
                    field.CarveDisc(new(Math.Cos(theta) * (support - d), Math.Sin(theta) * (support - d)),
                        0.375, 0.375);
            }
        }
        // One bump covers the whole replay, whatever material each disc removed.
        TerrainVersion++;
    }

    /// <summary>Authored spawn angle (radians), else null.</summary>
    public double? AuthoredSpawnAngleRad
    {
        get;
        init;
    }

    /// <summary>The body's authored luminosity, or null.</summary>
    public double? AuthoredLuminosity
    {
        get;
        init;
    }

    /// <summary>The authored luminosity; otherwise 1 for a root star and 0 for everything else.</summary>
    public double Luminosity
    {
        get
        {
            // An authored value wins. Barycenters, and bodies whose own binary has a parent, emit
            // nothing. Only a root body gives 1.
            if (AuthoredLuminosity.HasValue) return AuthoredLuminosity.GetValueOrDefault();
            if (IsBarycenter || (BinaryMemberOf ?? this).Parent is not null) return 0;
            return 1;
        }
    }

    /// <summary>
    /// A thermal environment decides by itself when present. Otherwise the body radiates only with
    /// a finite positive authored luminosity.
    /// </summary>
    public bool RadiatesHeat => ThermalEnvironment?.IsActive ??
        (AuthoredLuminosity is { } luminosity && double.IsFinite(luminosity) && luminosity > 0);

    /// <summary>Radiant flux at a centre-to-centre distance, clamped to the body's radius.</summary>
    public double RadiantFluxAt(double distance)
    {
        // Distances inside the body are raised to its radius, so flux there equals the surface
        // value.
        double effectiveDistance = Math.Max(distance, Radius);
        double flux;
        if (ThermalEnvironment is { } thermal)
        {
            if (!thermal.IsActive) return 0;
            // The thermal model falls off as a power of R/d. For example, power 2 at twice the
            // radius gives a quarter of SurfaceFlux.
            flux = thermal.SurfaceFlux * Math.Pow(Radius / effectiveDistance, thermal.FalloffPower);
        }
        else flux = LuminousFlux(AuthoredLuminosity.GetValueOrDefault(), effectiveDistance, SystemScale.LengthFactor);
        // Non-finite or non-positive results are returned as 0.
        return double.IsFinite(flux) && flux > 0 ? flux : 0;
    }

    /// <summary>Inverse-square luminous flux relative to the solar constant at one (scaled) AU.</summary>
    public static double LuminousFlux(
        double luminosity, double distance, double lengthFactor = 1)
    {
        // Zero, negative or NaN luminosity or distance gives 0.
        if (!(luminosity > 0) || !(distance > 0)) return 0;
        // The constant is the astronomical unit in metres, scaled by the system's length factor.
        // Luminosity 1 at one scaled unit gives 1361 W/m², and at two units 340.25.
        double ratio = 1.495978707e11 * lengthFactor / distance;
        double flux = luminosity * SolarConstantWPerM2 * ratio * ratio;
        return double.IsFinite(flux) ? flux : 0;
    }

    /// <summary>The body's thermal environment, or null to use its luminosity.</summary>
    public BodyThermalEnvironment? ThermalEnvironment { get; init; }
    public BodyRadiation Radiation { get; init; }

    /// <summary>This body's resource endowment, or null when it hasn't been surveyed.</summary>
    public BodyResources? Resources { get; init; }

    /// <summary>The gas envelope of a gas body, or null.</summary>
    public GasEnvelope? Gas { get; init; }

    /// <summary>Authored kind override. Null = structural derivation.</summary>
    public string? KindOverride
    {
        get; init;
    }

    /// <summary>The body's kind: override, barycenter, black hole, star, planet or moon.</summary>
    public string Kind
    {
        get
        {
            // A blank or whitespace override is ignored.
            if (!string.IsNullOrWhiteSpace(KindOverride))
                return KindOverride!;
            if (IsBarycenter)
                return BarycenterKind;
            if (IsBlackHole)
                return "black hole";
            // A binary member is classified by the barycenter it belongs to. Something with a
            // parent but no grandparent is a planet, deeper bodies are moons, and parentless
            // bodies are stars.
            CelestialBody body = BinaryMemberOf ?? this;
            if (body.Parent is not null)
                return body.Parent.Parent is null ? "planet" : "moon";
            return "star";
        }
    }
    public BlackHoleDef? BlackHole
    {
        get;
        init;
    }

    public bool IsBlackHole => BlackHole is not null;

    public AccretionDiskDef? Accretion
    {
        get;
        init;
    }

    public const string BarycenterKind = "barycenter";

    /// <summary>Marks a binary centre of mass.</summary>
    public bool IsBarycenter
    {
        get;
        init;
    }

    public CelestialBody? BinaryMemberOf
    {
        get;
        init;
    }

    public bool SoiEnclosesBarycenter
    {
        get
        {
            // Only binary members with an orbit qualify. The sphere must reach past the member's
            // apoapsis, which is its furthest distance from the barycenter.
            if (BinaryMemberOf is null || Orbit is null)
                return false;
            return SoiRadius > Orbit.ApoapsisRadius;
        }
    }

    public CelestialBody? BinaryPartner
    {
        get;
        internal set;
    }

    public CelestialBody? BinaryPrimary
    {
        get;
        internal set;
    }

    public CelestialBody? BinarySecondary
    {
        get;
        internal set;
    }

    /// <summary>Heavier physical companion of a binary. Ties preserve primary authority.</summary>
    public CelestialBody? HeavierBinaryMember =>
        BinaryPrimary is { } primary && BinarySecondary is { } secondary
            ? secondary.Mu > primary.Mu ? secondary : primary
            : null;

    /// <summary>The heavier binary member, or this body.</summary>
    public CelestialBody DominantBody => HeavierBinaryMember ?? this;

    /// <summary>Gravitational parameter used to integrate this body's orbit.</summary>
    public double OrbitMu => DominantBody is { Orbit: { } haloOrbit } dominant
        ? dominant.Mu + haloOrbit.Mu : Parent?.Mu ?? Mu;

    /// <summary>Outer surface radius at an angle, including the sea surface. Gas never creates a surface.</summary>
    public double SurfaceRadiusAt(double angle)
    {
        MaterialField2D? field = MaterialField;
        if (field is not null && Gas is null)
        {
            // A crater floor at this angle disables the exact coast shortcut below.
            bool eligibleCrater = HasCraters && TryCraterFloorRadius(angle, out _);
            // An exact coast away from any edit keeps its coastline radius.
            if (Water is not null && !eligibleCrater && field.CoastDetail is { } coast &&
                coast.TrySurfaceRadius(angle, out double coastExact) &&
                !field.HasEditsNear(new Vec2D(Math.Cos(angle), Math.Sin(angle)) * coastExact, 64))
                return coastExact;
            // The search ceiling is the authored radial bound. Only a positive support radius is
            // taken as a surface.
            double outer = Radius + _authoredTerrain.MaxAbsHeightUpperBound;
            double supported = field.OuterSupportRadiusAt(angle, outer);
            if (supported > 0)
                // A dry crater floor below sea level stays a surface; otherwise the sea covers it.
                return Water is null || (eligibleCrater && CraterDryBelowSeaAt(angle))
                    ? supported
                    : Math.Max(supported, Radius + Water.SeaLevel);
        }
        // The fallback uses the active terrain height and returns the higher of ground and sea
        // level. Gas bodies always take this path.
        double height = Terrain.HeightAt(angle, 0);
        double peak = Radius + height;
        if (Water is null) return peak;
        double seaLevel = Radius + Water.SeaLevel;
        return peak > seaLevel ? peak : seaLevel;
    }

    /// <summary>Altitude above the surface at a body-local position.</summary>
    public double SurfaceAltitudeAt(Vec2D bodyLocalPosition) =>
        bodyLocalPosition.Length - SurfaceRadiusAt(
            Math.Atan2(bodyLocalPosition.Y, bodyLocalPosition.X));

    /// <summary>
    /// Within 1000 m above the cached upper surface bound, readouts use terrain altitude.
    /// </summary>
    public bool ReadoutIsAboveGround(Vec2D bodyLocalPosition) =>
        bodyLocalPosition.Length <= MaxSurfaceRadiusUpperBound + ReadoutTerrainMarginMetres;

    /// <summary>
    /// Further out, altitude is measured from the mean radius, which avoids any terrain lookups.
    /// </summary>
    public double ReadoutAltitudeAt(Vec2D bodyLocalPosition) =>
        ReadoutIsAboveGround(bodyLocalPosition)
            ? SurfaceAltitudeAt(bodyLocalPosition)
            : bodyLocalPosition.Length - Radius;

    /// <summary>
    /// Gas bodies report contact at their core radius, never at a surface.
    /// </summary>
    public double ContactRadiusAt(double angle) =>
        Gas is null ? SurfaceRadiusAt(angle) : Gas.CoreRadius;

    public bool IsOceanAt(double angle)
    {
        if (Water is null)
            return false;
        // A water map decides by positive coast distance. Otherwise the active terrain, craters
        // included, decides by comparing height with sea level.
        if (Water.Map is { } map) return map.DistanceAtAngle(angle) > 0;
        return Terrain.HeightAt(angle, 0) < Water.SeaLevel;
    }

    /// <summary>Ocean test against the authored terrain, independent of any runtime crater.</summary>
    public bool IsAuthoredOceanAt(double angle)
    {
        if (Water is null) return false;
        // Uses placement queries against the authored terrain and map, so craters never change the
        // answer.
        if (Water.Map is { } map) return map.PlacementDistanceAtAngle(angle) > 0;
        return _authoredTerrain.PlacementHeightAt(angle) < Water.SeaLevel;
    }

    /// <summary>Authored ground zones.</summary>
    public GroundZoneMask? GroundZones
    {
        get;
        init;
    }

    public bool IsDesertAt(double angle) => GroundZones?.IsDesertAt(angle) ?? false;

    /// <summary>Continuous water coverage for coast colouring: a taper across the coast width for
    /// mapped oceans, otherwise 0 or 1.</summary>
    public double WaterCoverageAt(double angle)
    {
        if (Water is null) return 0;
        // Coverage tapers linearly across twice the coast width. With width 100, distance 0 gives
        // 0.5, +100 gives 1 and −100 gives 0.
        if (Water.Map is { } map)
            return Math.Clamp(0.5 + map.DistanceAtAngle(angle) / (2 * Water.CoastWidthMetres), 0, 1);
        return IsOceanAt(angle) ? 1 : 0;
    }

    /// <summary>Surface colouring.</summary>
    public BodyAppearance Appearance
    {
        get;
    }

    public double AtmosphereTopAltitude => Atmosphere?.TopAltitude ?? 0;

    public double AtmosphereHeightFactor => Atmosphere?.ProfileAltitudeScale ?? SystemScale.AtmosphereScaleHeightFactor;

    /// <summary>Altitude within the atmosphere at a body-local position.</summary>
    public double AtmosphereAltitudeAt(Vec2D bodyLocalPosition)
    {
        // Solid bodies measure from the oval glow surface or from the mean radius, floored at 0.
        double r = bodyLocalPosition.Length;
        if (Gas is null)
        {
            return AtmosphereFollowsOval
                ? OvalAirAltitude(bodyLocalPosition, r)
                : Math.Max(0, r - Radius);
        }
        // Gas bodies measure from the local surface radius. The result is never below CoreRadius
        // minus that radius.
        double local = SurfaceRadiusAt(Math.Atan2(bodyLocalPosition.Y, bodyLocalPosition.X));
        return Math.Max(Gas.CoreRadius - local, r - local);
    }

    /// <summary>Cached maximum centre distance from which a surface answer may be true.</summary>
    public double MaxContactRadius
    {
        get
        {
            // Computed on first read and then reused; −1 in the field means not computed yet. Gas
            // bodies use the core radius.
            double cached = _maxContactRadius;
            if (cached >= 0) return cached;
            if (Gas is not null) { _maxContactRadius = Gas.CoreRadius; return _maxContactRadius; }
            double solidTop = Radius + Terrain.MaxAbsHeight;
            // The water top includes the wave envelope. A body without water contributes 0.
            double waterTop = Water is null ? 0 : Radius + Water.SeaLevel + Water.WaveEnvelopeMetres;
            cached = solidTop > waterTop ? solidTop : waterTop;
            _maxContactRadius = cached;
            return cached;
        }
    }

    /// <summary>Smallest radius at which a manoeuvre is safe: clear of surface, atmosphere and tides.</summary>
    public double MinSafeManeuverRadius =>
        BarycenterEnvelope() is > 0 and var bary ? bary
        : IsBlackHole ? BlackHoleSafeRadius()
        : Math.Max(Math.Max(MaxContactRadius, AtmosphereOuterRadius), TidalSafeRadius);

    private double TidalSafeRadius => BlackHolePhysics.TidalSafeRadius(Mu);

    /// <summary>
    /// Uses the larger of three body radii and the tidal radius.
    /// </summary>
    private double BlackHoleSafeRadius() => Math.Max(Radius * 3, TidalSafeRadius);

    /// <summary>Lower bound of the safe manoeuvre radius, ignoring terrain and waves.</summary>
    public double MinSafeManeuverRadiusLowerBound =>
        BarycenterEnvelope() is > 0 and var bary ? bary
        : !IsBlackHole ? Math.Max(Radius + AtmosphereTopAltitude, TidalSafeRadius)
        : BlackHoleSafeRadius();

    private double BarycenterEnvelope()
    {
        // Non-barycenters return 0, which makes the pattern checks in the two callers fall through
        // to their other cases.
        if (!IsBarycenter)
            return 0;
        // Takes the larger apoapsis of the two members' orbits, so the envelope encloses both
        // members.
        double envelope = 0;
        if (BinaryPrimary?.Orbit is { } primaryOrbit)
            envelope = Math.Max(envelope, primaryOrbit.ApoapsisRadius);
        if (BinarySecondary?.Orbit is { } secondaryOrbit)
            envelope = Math.Max(envelope, secondaryOrbit.ApoapsisRadius);
        return envelope;
    }

    /// <summary>Upper radial bound of terrain or sea level, excluding waves.</summary>
    public double MaxSurfaceRadius
    {
        get
        {
            // Uses the terrain's maximum height and plain sea level, without waves.
            double solidTop = Radius + Terrain.MaxHeight;
            double seaLevel = Water is null ? 0 : Radius + Water.SeaLevel;
            return solidTop > seaLevel ? solidTop : seaLevel;
        }
    }

    /// <summary>Lower radial bound of the terrain, including carved depressions, floored at 0.</summary>
    public double MinSurfaceRadiusLowerBound => Math.Max(0,
        Radius - Terrain.MaxAbsHeightUpperBound - Terrain.MaxCarvedDepressionMetres);

    /// <summary>Cached upper radial bound of terrain or the sea including waves.</summary>
    public double MaxSurfaceRadiusUpperBound
    {
        get
        {
            // Cached the same way as MaxContactRadius, but built from the terrain's upper height
            // bound.
            double cached = _maxSurfaceRadiusUpperBound;
            if (cached >= 0) return cached;
            double solidTop = Radius + Terrain.MaxAbsHeightUpperBound;
            double wavedSea = Water is null ? 0 : Radius + Water.SeaLevel + Water.WaveEnvelopeMetres;
            cached = solidTop > wavedSea ? solidTop : wavedSea;
            _maxSurfaceRadiusUpperBound = cached;
            return cached;
        }
    }

    public IReadOnlyList<TerrainFeatureDef> MapFeatures
    {
        get;
        init;
    } = Array.Empty<TerrainFeatureDef>();

    private double _maxContactRadius = -1;
    private double _maxSurfaceRadiusUpperBound = -1;
    /// <summary>
    /// NaN marks an empty memo, because NaN never equals any requested time.
    /// </summary>
    private double _stateMemoT = double.NaN;
    /// <summary>
    /// The constructing thread is the only one allowed to read and write the position memo.
    /// </summary>
    private readonly int _ownerThreadId = Environment.CurrentManagedThreadId;
    /// <summary>
    /// A fresh object per constructed body. Clones made by MemberwiseClone keep the same reference,
    /// and that is how copies are recognised as sharing a definition.
    /// </summary>
    private readonly object _definitionIdentity = new();
    /// <summary>
    /// Built on first use by GlowCache.
    /// </summary>
    private BodyGlowEllipse.Cached? _glowEllipse;
    public CelestialBody(
        string id,
        string displayName,
        double radius,
        double surfaceGravity,
        double soiRadius,
        CelestialBody? parent = null,
        KeplerianElements? orbit = null,
        Atmosphere? atmosphere = null,
        BodyAppearance? appearance = null,
        SolarSystemScale? systemScale = null,
        double? muOverride = null)
    {
        Id = id;
        DisplayName = displayName;
        SystemScale = systemScale ?? SolarSystemScale.Full;
        Radius = radius;
        SurfaceGravity = surfaceGravity;
        // Without an override, mu is g·R². For example, g = 9.81 and R = 1000 give 9.81e6.
        Mu = muOverride ?? (surfaceGravity * radius * radius);
        SoiRadius = soiRadius;
        Parent = parent;
        AuthoredOrbit = orbit;
        Atmosphere = atmosphere;
        Appearance = appearance ?? new BodyAppearance();
    }

    /// <summary>Position and velocity at time t. Only the owner thread without a forecast memoizes.</summary>
    public OrbitState StateAtTime(double t, IBodyMotionSource? motion = null)
    {
        // Sources are tried in order: a declared motion source, the current forecast's numerical
        // state, the origin for parentless or orbitless bodies, a forecast local state, and
        // finally the analytic Kepler state.
        if (motion is not null)
        {
            if (motion.TryStateAtTime(Id, t, out OrbitState declared))
                return declared;
            // A motion source that has no state and forbids analytic fallback makes the call
            // throw.
            if (!motion.AllowsAnalyticFallback)
                throw new InvalidOperationException("Canonical body motion is unavailable at this epoch.");
        }

        BodyForecast? forecast = BodyForecast.Current;
        if (forecast is not null && forecast.TryNumericalState(this, t, out OrbitState corrected))
            return corrected;
        if (Parent is null || Orbit is null)
            return new(Vec2D.Zero, Vec2D.Zero);
        if (forecast is not null &&
            forecast.TryLocalState(this, t, out OrbitState correctedLocal))
        {
            // Parents are queried without the motion source, through their own forecast or
            // analytic path.
            OrbitState parentForecast = Parent.StateAtTime(t);
            return new(
                parentForecast.Position + correctedLocal.Position,
                parentForecast.Velocity + correctedLocal.Velocity);
        }
        // The memo is used only without a forecast and on the owner thread. It is keyed by time
        // alone, so SetClockEpoch has to clear it.
        bool shared = forecast is null &&
            Environment.CurrentManagedThreadId == _ownerThreadId;
        if (shared && t == _stateMemoT) return _stateMemo;
        // Local pose about the parent, offset by the parent's own state.
        OrbitState local = OrbitSolver.StateAtTime(Orbit, t);
        OrbitState parentState = Parent.StateAtTime(t);
        OrbitState state = new(parentState.Position + local.Position, parentState.Velocity + local.Velocity);
        if (shared)
        {
            _stateMemoT = t;
            _stateMemo = state;
        }
        return state;
    }
    /// <summary>
    /// Memoised state matching _stateMemoT.
    /// </summary>
    private OrbitState _stateMemo;

    /// <summary>
    /// Prefers the forecast's orbit for this body and falls back to the current orbit. Orbitless
    /// bodies return null.
    /// </summary>
    public KeplerianElements? ForecastOrbit =>
        Orbit is not null && BodyForecast.Current is { } forecast
            ? forecast.OrbitOf(this) ?? Orbit
            : Orbit;

    public Vec2D PositionAtTime(double t, IBodyMotionSource? motion = null) =>
        StateAtTime(t, motion).Position;

    public Vec2D VelocityAtTime(double t, IBodyMotionSource? motion = null) =>
        StateAtTime(t, motion).Velocity;

    // Stock body resolved by Id from the standard system.
    public static CelestialBody Earth => SolarSystem.Standard().ById("earth");

    /// <summary>Implementation identity shared by an authored body and its state copies.</summary>
    internal object DefinitionIdentity => _definitionIdentity;

    /// <summary>
    /// True for a body and all terrain copies cloned from it.
    /// </summary>
    internal bool SharesDefinition(CelestialBody other) =>
        ReferenceEquals(_definitionIdentity, other._definitionIdentity);

    /// <summary>
    /// Captures craters, edits and version together with a detached definition copy.
    /// </summary>
    internal TerrainSnapshot CaptureTerrainState() => new(this);

    internal void RestoreTerrainState(TerrainSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The snapshot checks that the target shares its definition and has no open recording.
        snapshot.RestoreInto(this);
    }

    private CelestialBody CopyTerrainDefinition()
    {
        // A shallow clone keeps the authored fields, the definition identity and the clock phase.
        // Runtime terrain, observers, recorder, composed cache, version and memo are reset below.
        var copy = (CelestialBody)MemberwiseClone();
        copy._craterTerrain = null;
        copy._terrainRecorder = null;
        copy._terrainObserver = null;
        copy._materialObserver = null;
        copy._materialField = null;
        copy._composedSolidField = null;
        copy._composedFieldVersion = -1;
        copy.TerrainVersion = 0;
        copy._stateMemoT = double.NaN;
        copy._stateMemo = default;
        return copy;
    }

    /// <summary>
    /// Built on first access and reused afterwards.
    /// </summary>
    private BodyGlowEllipse.Cached GlowCache =>
        _glowEllipse ?? (_glowEllipse = new BodyGlowEllipse.Cached(this));

    public BodyGlowEllipse GlowEllipse => GlowCache.Value;

    /// <summary>True when a solid body with an atmosphere has an oval glow ellipse.</summary>
    public bool AtmosphereFollowsOval => Gas is null && Atmosphere is not null &&
        GlowCache.Value.IsOval;

    /// <summary>Outer radius of the atmosphere.</summary>
    public double AtmosphereOuterRadius
    {
        get
        {
            // An oval atmosphere starts at the larger of the mean radius and the glow's equatorial
            // radius.
            if (!AtmosphereFollowsOval) return Radius + AtmosphereTopAltitude;
            return Math.Max(Radius, GlowCache.Value.EquatorialRadius) + AtmosphereTopAltitude;
        }
    }

    /// <summary>Lower boundary radius of the atmosphere at an angle.</summary>
    public double AtmosphereFloorRadiusAt(double angle)
    {
        // Gas bodies put the floor at the surface radius, non-oval solid bodies at the mean
        // radius, and oval ones on the ellipse in the angle's direction.
        if (Gas is not null) return SurfaceRadiusAt(angle);
        if (!AtmosphereFollowsOval) return Radius;
        var glow = GlowCache;
        return glow.Value.RadiusToward(Math.Cos(angle), Math.Sin(angle), glow.Cos, glow.Sin);
    }

    /// <summary>Strongest deviation of the oval from the round body: ellipse semiaxis minus R.</summary>
    public double OvalAirReachMetres
    {
        get
        {
            // Measures the largest gap between the ellipse axes and the mean radius, or 0 without
            // an oval.
            if (!AtmosphereFollowsOval) return 0;
            var glow = GlowCache.Value;
            return Math.Max(Math.Abs(glow.EquatorialRadius - Radius),
                Math.Abs(Radius - glow.PolarRadius));
        }
    }

    private double OvalAirAltitude(Vec2D bodyLocalPosition, double r)
    {
        var glow = GlowCache;
        // Distance from the ellipse surface toward the position, floored at 0.
        double oval = glow.Value.RadiusToward(
            bodyLocalPosition.X, bodyLocalPosition.Y, glow.Cos, glow.Sin);
        return Math.Max(0, r - oval);
    }

    /// <summary>
    /// Record-struct equality compares the three parts pairwise with their own Equals.
    /// </summary>
    private readonly record struct TerrainStamp(
        object? Definition, object? Craters, object? Edits);

    /// <summary>
    /// State of one open recording. It keeps the baseline stamp, the one tracked material field
    /// and, when reversible, the prior crater and edit states.
    /// </summary>
    private sealed class TerrainRecorder
    {
        public readonly TerrainStamp Before;
        public MaterialField2D? Material;
        /// <summary>
        /// Set only when the body had no material field at the start, so a target can first be
        /// brought to the field's initial edit state.
        /// </summary>
        public SparseMaterialEdit2D.SnapshotState? InitialEdits;
        /// <summary>
        /// Set when RestoreAuthoredTerrain discarded the field. The change set then carries a full
        /// material replacement instead of incremental edits.
        /// </summary>
        public bool Replaced;
        public readonly bool Reversible;
        public readonly CraterTerrain.SnapshotState? BeforeCraters;
        public readonly SparseMaterialEdit2D.SnapshotState? BeforeEdits;

        public TerrainRecorder(CelestialBody source, bool reversible)
        {
            Before = source.CurrentTerrainStamp();
            Reversible = reversible;
            if (reversible)
            {
                BeforeCraters = source._craterTerrain?.CaptureState();
                BeforeEdits = source._materialField?.CaptureEditState();
            }
            // A field that exists when recording begins is tracked at once.
            if (source._materialField is { } material) Track(material);
        }

        public void Track(MaterialField2D field)
        {
            // Tracking the same field twice does nothing, while a second, different field throws
            // unless ReplaceMaterial has first cleared the tracked one.
            if (ReferenceEquals(Material, field)) return;
            if (Material is not null)
                throw new InvalidOperationException("Material replacement requires a terrain reset boundary.");
            field.BeginEditChanges(Reversible);
            Material = field;
            if (Before.Edits is null) InitialEdits = field.CaptureEditState();
        }

        /// <summary>
        /// Cancels tracking on the discarded field and flags a replacement, so a later field can be
        /// tracked.
        /// </summary>
        public void ReplaceMaterial()
        {
            Material?.CancelEditChanges();
            Material = null;
            InitialEdits = null;
            Replaced = true;
        }
    }

    /// <summary>Recorded terrain changes of one operation, applicable to and revertible from a
    /// body with the matching baseline. An empty set is a no-op.</summary>
    internal sealed class TerrainChangeSet
    {
        /// <summary>
        /// Fixed overhead added to every reservation estimate.
        /// </summary>
        private const int ReservedHeaderBytes = 256;

        private readonly TerrainStamp _before;
        private readonly TerrainStamp _after;
        private readonly CraterTerrain.SnapshotState? _craters;
        private readonly SparseMaterialEdit2D.ChangeSet? _edits;
        private readonly SparseMaterialEdit2D.SnapshotState? _initialEdits;
        private readonly SparseMaterialEdit2D.SnapshotState? _replacementEdits;
        private readonly bool _replaceMaterial;
        private readonly bool _reversible;
        private readonly CraterTerrain.SnapshotState? _beforeCraters;
        private readonly SparseMaterialEdit2D.SnapshotState? _beforeEdits;

        /// <summary>
        /// Craters count as changed when the crater identity before and after are different
        /// references, including one of them being null.
        /// </summary>
        private bool CratersChanged => !ReferenceEquals(_before.Craters, _after.Craters);

        internal bool IsEmpty => _before == _after;
        internal bool AffectsWholeBody => !IsEmpty && (_replaceMaterial || CratersChanged);
        /// <summary>
        /// Uses the edit set's own size, or estimates 32·32·2 bytes per replacement chunk. For
        /// example, 3 chunks give 6144.
        /// </summary>
        internal long SampleBytes =>
            _edits?.SampleBytes ?? (_replacementEdits?.ChunkCount ?? 0) * 32L * 32 * 2;
        internal long ReservedBytes =>
            ReservedHeaderBytes +
            (_craters?.ReservedBytes ?? 0) +
            (_edits?.ReservedBytes ?? 0) +
            (_initialEdits?.ReservedBytes ?? 0) +
            (_replacementEdits?.ReservedBytes ?? 0) +
            (_beforeCraters?.ReservedBytes ?? 0) +
            (_beforeEdits?.ReservedBytes ?? 0);

        /// <summary>
        /// Builds the set from the open recording and ends it. Earlier states are kept only where
        /// the matching part changed and the recording was reversible.
        /// </summary>
        internal TerrainChangeSet(CelestialBody source)
        {
            TerrainRecorder? recorder = source._terrainRecorder ??
                throw new InvalidOperationException("Terrain change recording has not started.");
            _before = recorder.Before;
            // Edit changes are captured before the after-stamp is taken.
            SparseMaterialEdit2D.ChangeSet? editChanges = recorder.Material?.CaptureEditChanges();
            _after = source.CurrentTerrainStamp();
            _replaceMaterial = recorder.Replaced;
            _reversible = recorder.Reversible;
            if (CratersChanged)
                _beforeCraters = recorder.BeforeCraters;
            if (_replaceMaterial) _beforeEdits = recorder.BeforeEdits;
            if (CratersChanged) _craters = source._craterTerrain?.CaptureState();
            // A material replacement stores the whole new edit state. Otherwise only non-empty
            // incremental edits are kept, with the initial state they start from.
            if (_replaceMaterial)
                _replacementEdits = source._materialField?.CaptureEditState();
            else if (editChanges is { ChunkCount: > 0 })
            {
                _edits = editChanges;
                _initialEdits = recorder.InitialEdits;
            }
            // A non-empty set bumps the source's version and clears its composed field.
            if (!IsEmpty) source.InvalidateChangedTerrain();
            source._terrainRecorder = null;
        }

        /// <summary>
        /// Builds a whole-body replacement between two copies of one definition. Unchanged input
        /// yields an empty, reversible set.
        /// </summary>
        internal TerrainChangeSet(
            CelestialBody before, CelestialBody replacement, bool unchanged)
        {
            before.RequireNoTerrainRecording();
            replacement.RequireNoTerrainRecording();
            if (!before.SharesDefinition(replacement))
                throw new InvalidOperationException(
                    "Terrain replacement requires the canonical body definition.");
            _before = before.CurrentTerrainStamp();
            _after = unchanged ? _before : replacement.CurrentTerrainStamp();
            _reversible = true;
            if (unchanged) return;
            _replaceMaterial = true;
            _craters = replacement._craterTerrain?.CaptureState();
            _replacementEdits = replacement._materialField?.CaptureEditState();
            _beforeCraters = before._craterTerrain?.CaptureState();
            _beforeEdits = before._materialField?.CaptureEditState();
        }

        /// <summary>
        /// Bounds exist only for local edit sets. Whole-body sets and sets without edits return
        /// false.
        /// </summary>
        internal bool TryBounds(out Vec2D minimum, out Vec2D maximum)
        {
            minimum = maximum = Vec2D.Zero;
            return !AffectsWholeBody && _edits is not null && _edits.TryBounds(out minimum, out maximum);
        }

        internal void ValidateTarget(CelestialBody target)
        {
            target.RequireNoTerrainRecording();
            // The target must be exactly at the recorded baseline stamp.
            if (target.CurrentTerrainStamp() != _before)
                throw new InvalidOperationException("Terrain changes require their exact body and baseline.");
        }

        /// <summary>
        /// Craters are replaced first. Material is then either replaced wholesale or rebuilt from
        /// its initial state with the edits applied on top.
        /// </summary>
        internal void ApplyTo(CelestialBody target)
        {
            ValidateTarget(target);
            if (IsEmpty) return;
            if (CratersChanged)
                target._craterTerrain = _craters?.CreateTerrain();
            if (_replaceMaterial)
            {
                target._materialField = null;
                if (_replacementEdits is not null)
                    target.EnsureEditableMaterialField().RestoreEditState(_replacementEdits);
            }
            else
            {
                if (CratersChanged)
                    target._materialField?.InvalidateRadialBase();
                if (_edits is not null)
                {
                    MaterialField2D field = target.EnsureEditableMaterialField();
                    if (_initialEdits is not null)
                        field.RestoreEditState(_initialEdits);
                    field.ApplyEditChanges(_edits);
                }
            }
            target.InvalidateChangedTerrain();
        }

        internal void ValidateResult(CelestialBody target)
        {
            target.RequireNoTerrainRecording();
            if (target.CurrentTerrainStamp() != _after)
                throw new InvalidOperationException("Produced terrain differs from the committed result.");
        }

        /// <summary>
        /// Undoes the set in reverse order: material first, then craters, then the caches are
        /// invalidated.
        /// </summary>
        internal void RevertFrom(CelestialBody target)
        {
            ValidateRevert(target);
            if (IsEmpty) return;
            if (_replaceMaterial)
            {
                target._materialField = null;
                if (_beforeEdits is not null)
                    target.EnsureEditableMaterialField().RestoreEditState(_beforeEdits);
            }
            else if (_edits is not null)
            {
                target._materialField!.RevertEditChanges(_edits);
            }
            if (CratersChanged)
            {
                target._craterTerrain = _beforeCraters?.CreateTerrain();
                target._materialField?.InvalidateRadialBase();
            }
            target.InvalidateChangedTerrain();
        }

        internal void ValidateRevert(CelestialBody target)
        {
            // Reverting needs the target to be at the recorded result and the set to have kept
            // undo data.
            ValidateResult(target);
            if (!_reversible)
                throw new InvalidOperationException("Terrain batch did not retain undo data.");
        }
    }

    /// <summary>One current-clock assignment with its advanced orbit.</summary>
    private sealed record ClockPhase(PreciseTime Epoch, KeplerianElements? Orbit);

    /// <summary>A contiguous chain of dig bands across consecutive angular samples.</summary>
    private sealed class CarveChain
    {
        /// <summary>
        /// Local sample index, within its dig site, where the chain begins.
        /// </summary>
        public int FirstSample;
        /// <summary>
        /// Floor and roof heights relative to the mean radius, one entry per consecutive sample.
        /// AddCarvedTrack adds Radius to them.
        /// </summary>
        public readonly List<double> FloorHeights = new();
        public readonly List<double> RoofHeights = new();
        /// <summary>Heights of the chain's most recent band, used to match the next sample's bands.</summary>
        public double PrevFloorH;
        public double PrevRoofH;
    }

    /// <summary>Retained copy of a body's terrain state that can be restored into or rebuilt
    /// from the same body definition.</summary>
    internal sealed class TerrainSnapshot
    {
        /// <summary>
        /// Fixed overhead added to the snapshot's reservation estimate.
        /// </summary>
        private const long ReservedHeaderBytes = 1024;

        /// <summary>
        /// A detached definition copy. It keeps the original parent reference, which the
        /// parameterless CreateBody reuses.
        /// </summary>
        private readonly CelestialBody _definition;
        private readonly CraterTerrain.SnapshotState? _craters;
        private readonly SparseMaterialEdit2D.SnapshotState? _edits;
        private readonly int _cacheVersion;

        internal long ReservedBytes =>
            ReservedHeaderBytes +
            (_craters?.ReservedBytes ?? 0) +
            (_edits?.ReservedBytes ?? 0);

        internal string? ParentId => _definition.Parent?.Id;

        internal TerrainSnapshot(CelestialBody source)
        {
            _craters = source._craterTerrain?.CaptureState();
            _edits = source._materialField?.CaptureEditState();
            _cacheVersion = source.TerrainVersion;
            _definition = source.CopyTerrainDefinition();
        }

        internal CelestialBody CreateBody() => CreateBody(_definition.Parent);

        internal void ValidateTarget(CelestialBody target)
        {
            target.RequireNoTerrainRecording();
            // The target must share the definition and have the same crater and edit identities as
            // when the snapshot was taken.
            if (!target.SharesDefinition(_definition) ||
                _craters?.Identity != target._craterTerrain?.CaptureState().Identity ||
                _edits?.EditIdentity != target._materialField?.EditIdentity)
                throw new InvalidOperationException("Body does not match the retained terrain baseline.");
        }

        internal CelestialBody CreateBody(CelestialBody? parent, int? cacheVersion = null)
        {
            // A supplied parent must be present exactly when the definition has one, and must
            // share that parent's definition.
            if ((_definition.Parent is null) != (parent is null) ||
                (parent is not null && !parent.SharesDefinition(_definition.Parent!)))
                throw new ArgumentException(
                    "Terrain history requires the same authored parent definition.");
            CelestialBody body = _definition.CopyTerrainDefinition();
            body.Parent = parent;
            // RestoreInto bumps the version, but the next line overwrites it with the requested or
            // captured version.
            RestoreInto(body);
            body.TerrainVersion = cacheVersion ?? _cacheVersion;
            return body;
        }

        /// <summary>
        /// Replaces craters and material wholesale and clears the composed cache, without notifying
        /// any observer.
        /// </summary>
        internal void RestoreInto(CelestialBody target)
        {
            ValidateDefinitionTarget(target);
            target._craterTerrain = _craters?.CreateTerrain();
            target._materialField = null;
            if (_edits is not null)
                target.EnsureEditableMaterialField().RestoreEditState(_edits);
            target._composedSolidField = null;
            target._composedFieldVersion = -1;
            target.TerrainVersion++;
        }

        internal void ValidateDefinitionTarget(CelestialBody target)
        {
            target.RequireNoTerrainRecording();
            // Checks only the definition identity, unlike ValidateTarget, which also checks the
            // crater and edit identities.
            if (!ReferenceEquals(_definition._definitionIdentity, target._definitionIdentity))
                throw new InvalidOperationException("Terrain history belongs to a different body definition.");
        }
    }
}
