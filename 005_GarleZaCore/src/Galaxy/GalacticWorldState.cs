using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A world's place in the galaxy: the star system it simulates, its home, the systems and
/// formations parked while away, and the craft between stars with the local frame they fly in.
/// </summary>
public sealed class GalacticWorldState
{
    private readonly Dictionary<string, DormantStellarSystem> _dormantSystems = new(StringComparer.Ordinal);

    /// <summary>The star system whose bodies the world simulates.</summary>
    public string CurrentSystemId { get; set; } = "sol";

    /// <summary>The system the world started in.</summary>
    public string HomeSystemId { get; set; } = "sol";

    /// <summary>Universe time minus the world's own clock, grown by each journey's dilation.</summary>
    public PreciseTime UniverseTimeOffset { get; set; } = PreciseTime.Zero;

    /// <summary>Universe time when the current crossing left its system.</summary>
    public PreciseTime TransitDepartureUniverseTime { get; set; } = PreciseTime.Zero;

    /// <summary>Simulation time when the current crossing left its system.</summary>
    public double TransitDepartureSimTime { get; set; }

    /// <summary>The proper velocity of the crossing's local frame, m/s.</summary>
    public Vec2D TransitProperVelocity { get; set; }

    /// <summary>Systems left behind, by id, kept to be restored on return.</summary>
    public IReadOnlyDictionary<string, DormantStellarSystem> DormantSystems => _dormantSystems;

    /// <summary>Formations parked between stars, by formation id.</summary>
    public Dictionary<string, DormantFormation> DormantFormationMap { get; } = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, DormantFormation> DormantFormations => DormantFormationMap;

    /// <summary>Craft flying between stars, by vessel id.</summary>
    public Dictionary<string, InterstellarVesselState> InterstellarVesselMap { get; } = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, InterstellarVesselState> InterstellarVessels => InterstellarVesselMap;

    /// <summary>True while craft fly between stars in a local frame.</summary>
    public bool HasInterstellarLocalFrame { get; private set; }

    /// <summary>Where the local frame's anchor lies in the galaxy, light years; zero without a frame.</summary>
    public PreciseVec2 PreciseFrameOriginLightYears { get; private set; } = PreciseVec2.Zero;

    public bool IsInterstellar(string? vesselId) => vesselId != null && InterstellarVesselMap.ContainsKey(vesselId);

    public InterstellarVesselState? StateFor(string? vesselId) =>
        vesselId != null && InterstellarVesselMap.TryGetValue(vesselId, out var state) ? state : null;

    public void PutInterstellar(InterstellarVesselState state) => InterstellarVesselMap[state.VesselId] = state;

    /// <summary>Takes a craft out of interstellar space; the local frame goes with the last one.</summary>
    public void RemoveInterstellar(string vesselId)
    {
        if (InterstellarVesselMap.Remove(vesselId) && InterstellarVesselMap.Count == 0) ClearFrame();
    }

    /// <summary>Drops every interstellar craft and the local frame.</summary>
    public void ClearInterstellar()
    {
        InterstellarVesselMap.Clear();
        ClearFrame();
    }

    public void SetInterstellarLocalFrameOrigin(Vec2D originLightYears) => SetInterstellarLocalFrameOrigin(PreciseVec2.From(originLightYears));

    public void SetInterstellarLocalFrameOrigin(PreciseVec2 originLightYears)
    {
        PreciseFrameOriginLightYears = originLightYears;
        HasInterstellarLocalFrame = true;
    }

    /// <summary>Shifts the local frame's anchor by <paramref name="deltaLightYears"/>.</summary>
    public void MoveInterstellarLocalFrameOrigin(Vec2D deltaLightYears) =>
        PreciseFrameOriginLightYears = PreciseFrameOriginLightYears.Add(deltaLightYears);

    /// <summary>Puts back the sub-double part of the frame origin that a save kept apart.</summary>
    public void RestoreFrameOriginRemainder(Vec2D remainderLightYears) =>
        PreciseFrameOriginLightYears = PreciseVec2.FromRounded(PreciseFrameOriginLightYears.Value, remainderLightYears);

    /// <summary>A local-frame offset, metres from the anchor, as a galaxy position in light years.</summary>
    public Vec2D FramePointLightYears(Vec2D localOffsetMetres) => FramePointPrecise(localOffsetMetres).Value;

    public PreciseVec2 FramePointPrecise(Vec2D localOffsetMetres) =>
        PreciseFrameOriginLightYears.Add(localOffsetMetres / AstronomicalUnits.MetresPerLightYear);

    public void StoreDormant(DormantStellarSystem system) => _dormantSystems[system.SystemId] = system;

    /// <summary>Removes and returns the parked system, or null.</summary>
    public DormantStellarSystem? TakeDormant(string systemId) =>
        _dormantSystems.Remove(systemId, out var system) ? system : null;

    public void StoreFormation(DormantFormation formation) => DormantFormationMap[formation.Id] = formation;

    /// <summary>The parked formation that holds this vessel, or null.</summary>
    public DormantFormation? FormationOf(string vesselId) =>
        DormantFormationMap.Values.FirstOrDefault(formation => formation.Contains(vesselId));

    /// <summary>Removes and returns the parked formation, or null.</summary>
    public DormantFormation? TakeFormation(string formationId) =>
        DormantFormationMap.Remove(formationId, out var formation) ? formation : null;

    /// <summary>A formation id not yet in use, named after the vessel it forms around.</summary>
    public string NewFormationId(string vesselId)
    {
        string id = "formation-" + vesselId;
        for (int n = 2; DormantFormationMap.ContainsKey(id); n++) id = $"formation-{vesselId}-{n}";
        return id;
    }

    /// <summary>The id of a system's central body (its star or pair), to aim a journey at.</summary>
    public string StarObjectId(string systemId) =>
        GalacticCatalog.Default.TryById(systemId) is { } system
        && StarSystemContent.BuildCatalog(system).FirstOrDefault(body => body.ParentId == null) is { } root
            ? root.Id
            : StarSystemBodyIds.Star(systemId);

    /// <summary>Makes <paramref name="systemId"/> the simulated system, as after loading a world there.</summary>
    public void RestoreCurrentSystem(string systemId) => CurrentSystemId = systemId;

    /// <summary>
    /// Resolves a galactic-map destination: a catalogued star other than the one the craft is in,
    /// and a body of it. The rejection says why not.
    /// </summary>
    public bool TryResolveTarget(GalacticCatalog catalog, string starSystemId, string objectId,
        out InterstellarTarget? target, out string? rejection, Vec2D? fromLightYears = null)
    {
        target = null;
        if (catalog.TryById(starSystemId) is not { } system)
        {
            rejection = Loc.T("That star is not in the catalogue.");
            return false;
        }
        if (starSystemId == CurrentSystemId && fromLightYears is null)
        {
            rejection = Loc.T("The craft is already in this system.");
            return false;
        }
        if (string.IsNullOrEmpty(objectId) || !StarSystemContent.BuildCatalog(system).Any(body => body.Id == objectId))
        {
            rejection = Loc.T("That body is not in this star system.");
            return false;
        }
        target = new InterstellarTarget(starSystemId, objectId);
        rejection = null;
        return true;
    }

    /// <summary>A copy whose craft states can change without touching this one; parked archives are shared.</summary>
    public GalacticWorldState Snapshot()
    {
        var copy = new GalacticWorldState
        {
            CurrentSystemId = CurrentSystemId, HomeSystemId = HomeSystemId, UniverseTimeOffset = UniverseTimeOffset,
            TransitDepartureUniverseTime = TransitDepartureUniverseTime, TransitDepartureSimTime = TransitDepartureSimTime,
            TransitProperVelocity = TransitProperVelocity,
            HasInterstellarLocalFrame = HasInterstellarLocalFrame, PreciseFrameOriginLightYears = PreciseFrameOriginLightYears,
        };
        foreach (var (id, system) in _dormantSystems) copy._dormantSystems[id] = system;
        foreach (var (id, formation) in DormantFormationMap) copy.DormantFormationMap[id] = formation;
        foreach (var (id, state) in InterstellarVesselMap)
            copy.InterstellarVesselMap[id] = new InterstellarVesselState
            {
                VesselId = state.VesselId, DepartedSystemId = state.DepartedSystemId,
                PositionLightYears = state.PositionLightYears, VelocityMetresPerSecond = state.VelocityMetresPerSecond,
                EpochSimTime = state.EpochSimTime, HasClearedDepartureBoundary = state.HasClearedDepartureBoundary,
            };
        return copy;
    }

    private void ClearFrame()
    {
        HasInterstellarLocalFrame = false;
        PreciseFrameOriginLightYears = PreciseVec2.Zero;
    }
}
