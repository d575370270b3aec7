/*
 * Rewrites a loaded save so its star-system and body ids point into the current galaxy catalog,
 * and drops records tied to systems whose content no longer matches. The constructor runs every
 * system id the save mentions through SystemChanged, which resolves the id with SystemId and
 * compares stored fingerprints. Both results are memoized per instance, and fingerprint verdicts
 * are also shared between instances for each overlay. Normalize then rewrites the save from those
 * verdicts. PlacementFor, ParkingBody and Place later decide whether each restored craft is kept,
 * grounded or parked, and spread parked craft around their body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Mods;

namespace GarleZa.Persistence;

/// <summary>The saved galaxy coordinates rewritten against the game's current map.</summary>
/// <remarks>A save stores its galaxy indexes. Once the generation changes, the same indexes
/// may name different systems; the map keeps the old identities where they match and
/// replaces only the changed ones.</remarks>
public sealed class SavedGalaxyMap
{
    /// <summary>
    /// Search radius for the nearest current star, used when a saved id can be located by position
    /// but is not itself in the catalog.
    /// </summary>
    const double ReplacementSearchLightYears = 10;
    /// <summary>
    /// PlacementFor treats a craft orbiting a body that has a parent as settled when it moves
    /// slower than this.
    /// </summary>
    const double RestingSpeedMetresPerSecond = 2;
    const double ParkingStellarFluxSuns = 1;
    /// <summary>
    /// ParkingBody moves up to the parent while the parking radius is at least this share of the
    /// body's sphere of influence.
    /// </summary>
    const double ParkingSoiFraction = 0.5;
    /// <summary>
    /// When one overlay's verdict cache reaches this size it is emptied completely before the next
    /// insert, which bounds its memory without tracking entry age.
    /// </summary>
    const int VerdictCapacity = 1024;
    /// <summary>
    /// The outer table is keyed weakly by overlay, so each cache lasts only as long as its overlay
    /// object. The inner key includes the catalog so that different catalogs under one overlay do
    /// not share verdicts. The inner dictionaries are reached from several instances, which is why
    /// they are locked.
    /// </summary>
    static readonly ConditionalWeakTable<GalaxyOverlay, Dictionary<(GalacticCatalog Catalog, string SystemId, string SavedFingerprint), bool>> Verdicts = new();
    readonly GalacticCatalog _galaxy;
    readonly GalaxyOverlay _overlay;
    readonly bool _generationChanged;
    readonly IReadOnlyDictionary<string, string> _savedFingerprints;
    readonly Dictionary<string, string> _systems = new(StringComparer.Ordinal);
    /// <summary>
    /// Memo of SystemChanged results, also read by KnownChanged, which trusts only entries that are
    /// already computed.
    /// </summary>
    readonly Dictionary<string, bool> _changed = new(StringComparer.Ordinal);
    /// <summary>
    /// Per primary body id, the angle stored by the last Place call, so that later parked craft on
    /// the same body continue along the orbit.
    /// </summary>
    readonly Dictionary<string, double> _nextParkingAngle = new(StringComparer.Ordinal);

    public SavedGalaxyMap(Savegame save, GalacticCatalog galaxy, GalaxyOverlay? overlay = null)
    {
        _galaxy = galaxy;
        _overlay = overlay ?? GalaxyOverlay.Current;
        // This flag is the verdict for a same-id system whose saved fingerprint is missing or in
        // an older format. It is set only when the save left home and its generation differs from
        // the compared constant.
        _generationChanged = save.HasTravelledBeyondHome &&
            save.GalaxyGeneration != 9;
        _savedFingerprints = save.SystemFingerprints;
        bool changed = false;
        // Uses |= instead of stopping at the first change, so every id gets an entry in _changed;
        // KeptSurvey relies on those entries through KnownChanged.
        foreach (string savedSystemId in SavedSystemIds(save))
            changed |= SystemChanged(savedSystemId);
        Regenerated = changed;
    }

    /// <summary>Whether any system this save refers to was regenerated, even if its id
    /// resolves to itself.</summary>
    public bool Regenerated { get; }

    /// <summary>Whether this saved system's bodies were regenerated between versions, or the
    /// generation moved far enough that its indexes resolve elsewhere.</summary>
    public bool SystemChanged(string? savedSystemId)
    {
        // The home system "sol" and null never count as changed, and neither is memoized.
        if (savedSystemId == null || savedSystemId == "sol")
            return false;
        if (_changed.TryGetValue(savedSystemId, out bool known))
            return known;

        string systemId = SystemId(savedSystemId);
        // An id that resolves elsewhere counts as changed without any fingerprint check. For a
        // same-id system, a current-format fingerprint decides; otherwise the generation flag
        // does. For example, a save that never left home, holding an old-format fingerprint for a
        // self-resolving id, gives false.
        bool changed = systemId != savedSystemId
            ? true
            : _savedFingerprints.TryGetValue(savedSystemId, out string? saved) &&
                StarSystemFingerprint.IsCurrentFormat(saved)
                ? FingerprintChanged(systemId, saved)
                : _generationChanged;
        _changed[savedSystemId] = changed;
        return changed;
    }

    bool FingerprintChanged(string systemId, string saved)
    {
        var byCatalog = Verdicts.GetValue(_overlay,
            static _ => new Dictionary<(GalacticCatalog, string, string), bool>());
        var key = (_galaxy, systemId, saved);
        // Only the lookup and the store are locked. The catalog build runs outside the lock, so
        // concurrent callers can compute the same key; each writes the same verdict.
        lock (byCatalog)
        {
            if (byCatalog.TryGetValue(key, out bool cached))
                return cached;
        }

        bool changed;
        // The catalog lookup and the body build run inside the scope returned by
        // DeepSkyCatalog.Use for this overlay, and that scope is disposed when the block ends.
        using (DeepSkyCatalog.Use(_overlay.DeepSky))
        {
            var def = _galaxy.TryById(systemId);
            // A system missing from the current catalog counts as changed; otherwise the saved
            // fingerprint is checked against the bodies built now.
            changed = def == null ||
                !StarSystemFingerprint.Matches(saved, systemId,
                    StarSystemContent.BuildCatalog(def, _overlay));
        }
        lock (byCatalog)
        {
            if (byCatalog.Count >= VerdictCapacity)
                byCatalog.Clear();
            byCatalog[key] = changed;
        }
        return changed;
    }

    static string? SavedSystemOf(string? bodyId)
    {
        if (bodyId == null)
            return null;
        // Takes everything before the last colon: "a:b" gives "a", while "b" or ":b" gives null.
        int colon = bodyId.LastIndexOf(':');
        return colon <= 0 ? null : bodyId[..colon];
    }

    bool BodyChanged(string? bodyId)
    {
        // A body id without a system prefix is never treated as changed.
        string? savedSystemId = SavedSystemOf(bodyId);
        return savedSystemId != null && SystemChanged(savedSystemId);
    }

    /// <summary>
    /// Duplicates are expected; SystemChanged answers repeats from _changed and ignores null.
    /// </summary>
    static IEnumerable<string> SavedSystemIds(Savegame save)
    {
        yield return save.CurrentStarSystemId;
        foreach (var snap in save.Vessels)
            yield return snap.StarSystemId;
        foreach (var recovered in save.RecoveredCrafts)
            yield return recovered.StarSystemId;
        // Vessels and recovered craft carry system ids directly, while the remaining records carry
        // body ids whose system prefix is extracted; ids without a prefix are skipped.
        string? navSystem = SavedSystemOf(save.NavTargetBodyId);
        if (navSystem != null)
            yield return navSystem;
        foreach (var edit in save.MaterialEdits)
        {
            string? savedSystemId = SavedSystemOf(edit.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (var rock in save.DroppedRocks)
        {
            string? savedSystemId = SavedSystemOf(rock.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (var record in save.CollectedRocks)
        {
            string? savedSystemId = SavedSystemOf(record.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (string bodyId in save.GravityMultipliers.Keys)
        {
            string? savedSystemId = SavedSystemOf(bodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (var crater in save.Craters)
        {
            string? savedSystemId = SavedSystemOf(crater.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (var dug in save.Digs)
        {
            string? savedSystemId = SavedSystemOf(dug.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
        foreach (var flag in save.PlantedFlags)
        {
            string? savedSystemId = SavedSystemOf(flag.BodyId);
            if (savedSystemId != null)
                yield return savedSystemId;
        }
    }

    /// <summary>The current-generation system id the saved one names here.</summary>
    public string SystemId(string savedId)
    {
        // Null ids map to "sol" just as unresolvable ones do below.
        if (savedId == null || savedId == "sol")
            return "sol";
        if (_systems.TryGetValue(savedId, out string? cached))
            return cached;

        using var scope = DeepSkyCatalog.Use(_overlay.DeepSky);
        string? direct = _galaxy.TryById(savedId)?.Id;
        Vec2D position = default;
        // Order: exact catalog hit; else the first of three locators that can place the old id
        // gives a position, and the nearest star within ten light-years is taken; else "sol". A
        // located id with no star in range therefore also becomes "sol", and that answer is
        // cached.
        string result = direct ?? (
            ProceduralGalaxySampler.TryLocateId(savedId, out position)
                || StarClusterMembers.TryLocateId(savedId, out position)
                || GalaxyCoreSystem.TryLocateId(savedId, out position)
                ? _galaxy.NearestStar(position, ReplacementSearchLightYears)?.Id
                : null) ?? "sol";
        _systems[savedId] = result;
        return result;
    }

    /// <summary>The body the saved id names, or else its nearest surviving enclosing body,
    /// or else the system's sun.</summary>
    public static CelestialBody? Body(string savedBodyId, string systemId, SolarSystem system)
    {
        var direct = system.TryById(savedBodyId);
        if (direct != null)
            return direct;

        // Ids without a local part give null instead of falling back to the sun.
        string? localId = StarSystemBodyIds.LocalId(savedBodyId);
        if (localId == null)
            return null;
        if (systemId == "sol")
            return system.Sun;
        // Walks outward from the local id through PlanetOfMoon and rebuilds each step under
        // systemId, so a vanished moon falls back to its planet; the loop ends when PlanetOfMoon
        // returns null.
        for (string? current = localId; current != null; current = StarSystemBodyIds.PlanetOfMoon(current))
        {
            var ancestor = system.TryById(StarSystemBodyIds.Body(systemId, current));
            if (ancestor != null)
                return ancestor;
        }
        return system.Sun;
    }

    /// <summary>Makes saved record keys match the live catalog, dropping records whose
    /// bodies were regenerated.</summary>
    public Savegame Normalize(Savegame save)
    {
        // The star navigation target is cleared as a unit (system, object and cruise speed) only
        // when its id resolves to a different system.
        bool unresolved = save.NavTargetStarSystemId is { } nav && SystemId(nav) != nav;
        // These rewrites apply whether or not Regenerated is set.
        var result = save with
        {
            CurrentStarSystemId = SystemId(save.CurrentStarSystemId),
            NavTargetStarSystemId = unresolved ? null : save.NavTargetStarSystemId,
            NavTargetStarObjectId = unresolved ? null : save.NavTargetStarObjectId,
            NavTargetStarCruiseSpeed = unresolved ? null : save.NavTargetStarCruiseSpeed,
            InterstellarVessels = save.InterstellarVessels.Select(craft => craft with
            {
                DepartedSystemId = SystemId(craft.DepartedSystemId),
            }).ToList(),
            Relativity = save.Relativity is { } relativity ? relativity with
            {
                ArchiveOffsets = RemapKeys(relativity.ArchiveOffsets),
            } : null,
        };
        // WithStart reads the home and start ids from the original save, not from the rewritten
        // one.
        result = WithStart(result, save);
        // The stored start orbit belongs to the old start body, so it is dropped whenever that
        // body changes.
        if (result.StartBodyId != save.StartBodyId)
            result = result with { StartOrbit = null };
        // Checked with the saved current-system id, whose verdict is memoized.
        if (SystemChanged(save.CurrentStarSystemId))
            result = result with { BodyEphemeris = null };
        // With nothing regenerated, the body-keyed records below stay exactly as saved.
        if (!Regenerated)
            return result;
        // Body-keyed records are filtered, not re-keyed: records on changed systems are removed,
        // and survivors keep their saved ids.
        return result with
        {
            NavTargetBodyId = !BodyChanged(save.NavTargetBodyId) ? save.NavTargetBodyId : null,
            GravityMultipliers = save.GravityMultipliers
                .Where(entry => !BodyChanged(entry.Key))
                .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal),
            Craters = save.Craters.Where(record => !BodyChanged(record.BodyId)).ToList(),
            Digs = save.Digs.Where(record => !BodyChanged(record.BodyId)).ToList(),
            MaterialEdits = save.MaterialEdits.Where(record => !BodyChanged(record.BodyId)).ToList(),
            PlantedFlags = save.PlantedFlags.Where(flag => !BodyChanged(flag.BodyId)).ToList(),
            DroppedRocks = save.DroppedRocks.Where(rock => !BodyChanged(rock.BodyId)).ToList(),
            CollectedRocks = save.CollectedRocks.Where(record => !BodyChanged(record.BodyId)).ToList(),
            Survey = KeptSurvey(save.Survey),
        };
    }

    /// <summary>The survey with every record this map considers changed dropped.</summary>
    ResourceSurvey KeptSurvey(ResourceSurvey survey)
    {
        // Works on a copy, so the caller's survey object is left unmodified.
        var kept = new ResourceSurvey();
        kept.CopyFrom(survey);
        // Uses KnownChanged, so only systems already evaluated by this map can drop survey
        // records; systems never seen by SystemChanged are kept.
        kept.RetainBodies(bodyId => !KnownChanged(SavedSystemOf(bodyId)));
        kept.RetainSystems(systemId => !KnownChanged(systemId));
        return kept;
    }

    /// <summary>Whether this saved system was already found to have changed.</summary>
    bool KnownChanged(string? savedSystemId)
        => savedSystemId != null && _changed.TryGetValue(savedSystemId, out bool known) && known;

    Savegame WithStart(Savegame normalized, Savegame save)
    {
        string systemId = SystemId(save.HomeStarSystemId);
        // When home resolves to "sol", a save that was already at "sol" passes through; any other
        // save is reset to Sol's home body and loses its start structure.
        if (systemId == "sol")
        {
            return systemId == save.HomeStarSystemId
                ? normalized
                : normalized with
                {
                    HomeStarSystemId = "sol",
                    StartBodyId = SolStartBody(),
                    StartStructureId = null,
                };
        }
        using var scope = DeepSkyCatalog.Use(_overlay.DeepSky);
        // An unchanged home, or one whose definition is not found, only gets its id renamed, and
        // its start body stays.
        if (!SystemChanged(save.HomeStarSystemId) ||
            _galaxy.TryById(systemId) is not { } system)
        {
            return normalized with { HomeStarSystemId = systemId };
        }

        // Chooses the first startable candidate whose id or local part equals the saved start, or
        // else the first startable candidate. For a saved local "p3" with startable p1 and p3, p3
        // wins; without p3, p1 is used.
        var candidates = StarSystemContent.BuildCatalog(system, _overlay);
        BodyDef? match = null;
        string? localStart = StarSystemBodyIds.LocalId(save.StartBodyId);
        foreach (var candidate in candidates)
        {
            if (!StartLocation.CanStartOn(candidate))
                continue;
            if (candidate.Id == save.StartBodyId ||
                (localStart != null &&
                    StarSystemBodyIds.LocalId(candidate.Id) == localStart))
            {
                match = candidate;
                break;
            }
            match ??= candidate;
        }
        // With no startable body the save falls back to Sol. The start structure survives only
        // when the start body id is exactly the same.
        return match == null ? normalized with
        {
            HomeStarSystemId = "sol",
            StartBodyId = SolStartBody(),
            StartStructureId = null,
        } : normalized with
        {
            HomeStarSystemId = systemId,
            StartBodyId = match.Id,
            StartStructureId = match.Id == save.StartBodyId
                ? save.StartStructureId
                : null,
        };
    }

    static string SolStartBody() => WorldContent.HomeBodyId;

    /// <summary>Where a restored craft belongs on the body it remembers.</summary>
    public SavedCraftPlacement PlacementFor(VesselSnapshot snap, CelestialBody primary)
    {
        // A craft restored around a different body than it remembers is parked.
        if (primary.Id != snap.PrimaryBodyId)
            return SavedCraftPlacement.Park;
        // Bodies without a local id, and bodies in systems that did not change, keep the craft as
        // saved.
        if (StarSystemBodyIds.LocalId(primary.Id) == null || !BodyChanged(snap.PrimaryBodyId))
            return SavedCraftPlacement.Keep;
        // Settled craft go to the ground if the body has one, or else to a parking orbit.
        bool settled = snap.Sleeping ||
            (primary.Parent != null && snap.Velocity.Length < RestingSpeedMetresPerSecond);
        if (settled)
            return TeleportPlacement.HasGround(primary)
                ? SavedCraftPlacement.Ground : SavedCraftPlacement.Park;
        // A moving craft is parked only if its position lies inside the contact radius at its own
        // longitude; for example, a position of (0, r) is tested at longitude π/2.
        double longitude = Math.Atan2(snap.Position.Y, snap.Position.X);
        return snap.Position.Length < primary.ContactRadiusAt(longitude)
            ? SavedCraftPlacement.Park : SavedCraftPlacement.Keep;
    }

    /// <summary>The body a parked craft is filed under: the parent is taken while the
    /// parking orbit would reach at least half of the body's sphere of influence.</summary>
    public static CelestialBody ParkingBody(CelestialBody body)
    {
        // For example, with a sphere of influence of 1000 and a parking radius of 600, 600 ≥ 500,
        // so the test repeats on the parent; the climb stops at a body without a parent.
        while (body.Parent is { } parent && ParkingRadius(body) >= ParkingSoiFraction * body.SoiRadius)
            body = parent;
        return body;
    }

    /// <summary>Moves a restored craft onto the ground or into a parking orbit, as its
    /// placement says.</summary>
    public void Place(Vessel vessel, SavedCraftPlacement placement, double mu)
    {
        // Keep leaves everything untouched, including spin and sleep state.
        if (placement == SavedCraftPlacement.Keep)
            return;
        CelestialBody primary = vessel.PrimaryBody;
        if (placement == SavedCraftPlacement.Ground)
        {
            var at = vessel.State.Position;
            // Grounds the craft at the longitude of its current position and stops it.
            vessel.State.Position = TeleportPlacement.GroundedPosition(
                vessel, primary, Math.Atan2(at.Y, at.X), vessel.State.Angle, 0);
            vessel.State.Velocity = Vec2D.Zero;
        }
        else
        {
            double radius = ParkingRadius(primary);
            double gap = VesselCollisionGeometry.BoundingRadius(vessel) + 3;
            // The first craft on a body starts at -π/2. Each call advances by its own gap/radius
            // both before and after placing. With radius 1000 and gaps of 10 and then 20, the
            // first craft sits at -π/2 and the second at -π/2 + 0.03.
            double angle = _nextParkingAngle.TryGetValue(primary.Id, out var taken)
                ? taken + gap / radius : -Math.PI / 2;
            _nextParkingAngle[primary.Id] = angle + gap / radius;

            var (position, velocity, facing) =
                TeleportPlacement.CircularOrbitState(radius, mu, angle, retrograde: false);
            vessel.State.Position = position;
            vessel.State.Velocity = velocity;
            vessel.State.Angle = facing;
            // A prograde circular orbit with the engine cut.
            vessel.State.EngineOn = false;
        }
        // Grounded and parked craft alike stop spinning and are woken.
        vessel.State.AngularVelocity = 0;
        vessel.Sleeping = false;
    }

    /// <summary>
    /// Whichever is larger: the safe radius for the given flux, or the surface radius plus the
    /// minimum altitude.
    /// </summary>
    static double ParkingRadius(CelestialBody body)
        => Math.Max(OrbitSpawn.SafeRadius(body, ParkingStellarFluxSuns), body.Radius + OrbitSpawn.MinimumAltitude(body));

    /// <summary>Every keyed record's offset, with its key rewritten. Several saved systems can
    /// resolve to one current system; the first of them is kept.</summary>
    IReadOnlyDictionary<string, PreciseTime> RemapKeys(IReadOnlyDictionary<string, PreciseTime> offsets)
    {
        var remapped = new Dictionary<string, PreciseTime>(StringComparer.Ordinal);
        // TryAdd keeps the first saved id to reach each resolved key, so the enumeration order of
        // offsets decides which value survives.
        foreach ((string savedId, var offset) in offsets)
            remapped.TryAdd(SystemId(savedId), offset);
        return remapped;
    }
}
