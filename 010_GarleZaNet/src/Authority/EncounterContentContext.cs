/*
 * Captures the identity of the content one encounter runs under: part catalog generation,
 * definition objects, star and home system, mods and a digest of all definitions. The constructor
 * reads these from the simulator, hashes them into Fingerprint under the current protocol 83, then
 * checks IsCurrent, so a change made while it was reading fails the build. MatchesStored accepts a
 * fingerprint from the current protocol or from any protocol 61 through 82. IsCurrent later
 * detects definition changes by generation, reference and sequence comparison without rehashing.
 * Describe gives a per-category summary to help locate the side of a fingerprint mismatch.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// Content identity for one in-flight encounter. It stores the digest of the content definitions
/// rather than the definitions themselves.
internal sealed class EncounterContentContext
{
    /// <summary>
    /// These snapshots exist only so IsCurrent can compare them against the live simulator later.
    /// </summary>
    private readonly int _partGeneration;
    private readonly object _systemDefinition;
    private readonly StructureCatalog _structures;
    private readonly MissionCatalog _missions;
    private readonly string _starSystemId, _homeSystemId;
    private readonly WorldModReference[] _mods;
    private readonly GalaxyOverlay _galaxyOverlay;
    private readonly string _contentDigest;
    private readonly double _lengthScale;
    private readonly int _terrainGeneration;
    private readonly int _galaxyGeneration;
    internal string Fingerprint { get; }

    internal bool AcceptDifferences { get; }
    internal bool MismatchSeen { get; private set; }
    internal void NoteMismatch() => MismatchSeen = true;

    internal EncounterContentContext(Simulator simulator, bool acceptDifferences = false)
    {
        AcceptDifferences = acceptDifferences;
        ArgumentNullException.ThrowIfNull(simulator);
        // A preview part would be part of the catalog but not of any persisted content, so it is
        // refused here and again in IsCurrent.
        if (PartCatalog.PreviewPart is not null)
            throw new InvalidOperationException("Editor preview parts cannot enter a checkpoint context.");
        WorldState state = simulator.State;
        _partGeneration = PartCatalog.Generation;
        _systemDefinition = state.SolarSystem.DefinitionIdentity;
        _structures = state.Structures;
        _missions = simulator.MissionCatalog;
        _starSystemId = state.Galaxy.CurrentSystemId;
        _homeSystemId = state.Galaxy.HomeSystemId;
        _mods = state.ContentMods.ToArray();
        _galaxyOverlay = GalaxyOverlay.Current;
        string contentDigest = SimulationContentFingerprint.Compute(PartCatalog.All,
            state.SolarSystem.DefinitionCatalog, state.Structures.All.ToArray(), simulator.MissionCatalog.All);
        _contentDigest = contentDigest;
        _lengthScale = state.SolarSystem.LengthScale;
        _terrainGeneration = (int)state.SolarSystem.TerrainGeneration;
        // The galaxy generation is fixed at 9 and is hashed into every fingerprint, including
        // those computed for older protocols.
        _galaxyGeneration = 9;
        Fingerprint = ComputeFingerprint(83, _galaxyGeneration, _mods, _starSystemId,
            _homeSystemId, _contentDigest, _lengthScale, _terrainGeneration);
        // Checking after all reads catches a catalog that changed partway through, which would
        // leave the fields and Fingerprint mixed.
        if (!IsCurrent(simulator))
            throw new InvalidOperationException("Simulation definitions changed while preparing a checkpoint context.");
    }

    /// First checkpoint protocol whose stored fingerprint is still accepted.
    internal const int FirstStoredProtocol = 61;

    /// Whether a stored fingerprint was written for these exact definitions, under the current
    /// or an earlier accepted protocol.
    internal bool MatchesStored(string stored)
    {
        if (stored == Fingerprint) return true;
        // Recomputes one fingerprint for each older protocol 61 through 82, so a mismatch costs 22
        // hash computations.
        for (int protocol = FirstStoredProtocol; protocol < 83; protocol++)
            if (stored == FingerprintUnder(protocol)) return true;
        return false;
    }

    internal string FingerprintUnder(int protocol) => ComputeFingerprint(protocol, _galaxyGeneration, _mods,
        _starSystemId, _homeSystemId, _contentDigest, _lengthScale, _terrainGeneration);

    /// <summary>
    /// Field order and the mod count written before the mod entries define the hash, so reordering
    /// any call changes every fingerprint.
    /// </summary>
    internal static string ComputeFingerprint(int protocol, int galaxyGeneration,
        IReadOnlyList<WorldModReference> mods, string starSystemId, string homeSystemId,
        string contentDigest, double lengthScale, int terrainGeneration)
    {
        using var content = new ContentHashWriter();
        content.Int(protocol);
        content.Int(galaxyGeneration);
        content.Count(mods.Count);
        for (int i = 0; i < mods.Count; i++)
        {
            content.String(mods[i].Id);
            content.String(mods[i].Version);
            content.String(mods[i].ContentHash);
        }

        content.String(starSystemId);
        content.String(homeSystemId);
        content.String(contentDigest);
        content.Double(lengthScale);
        content.Int(terrainGeneration);
        return content.Finish();
    }

    /// Enough to see which side of a mismatch a suspect definition lived on: counts, the partial
    /// digests, the terrain generation and length scale, and the protocol stamp.
    internal static string Describe(Simulator simulator)
    {
        // Hashes one category at a time, with empty lists for the other three, and keeps the first
        // 12 characters of each digest.
        string Hash(IReadOnlyList<PartDef> p, IReadOnlyList<BodyDef> h,
            IReadOnlyList<StructureDef> s, IReadOnlyList<MissionDef> m) =>
            SimulationContentFingerprint.Compute(p, h, s, m)[..12];
        var state = simulator.State;
        return $"protocol={83} system={state.Galaxy.CurrentSystemId} " +
               $"parts={PartCatalog.All.Count}:{Hash(PartCatalog.All, [], [], [])} " +
               $"bodies={state.SolarSystem.DefinitionCatalog.Count}:{Hash([], state.SolarSystem.DefinitionCatalog, [], [])} " +
               $"structures={state.Structures.All.Count()}:{Hash([], [], state.Structures.All.ToArray(), [])} " +
               $"missions={simulator.MissionCatalog.All.Count}:{Hash([], [], [], simulator.MissionCatalog.All)} " +
               $"scale={state.SolarSystem.LengthScale} terrain={state.SolarSystem.TerrainGeneration}";
    }

    /// <summary>
    /// Compares generations, references and ids rather than rehashing, so a catalog object swapped
    /// for an equal copy still counts as changed; mods are compared element by element in order.
    /// </summary>
    internal bool IsCurrent(Simulator simulator) => PartCatalog.Generation == _partGeneration &&
        PartCatalog.PreviewPart is null && ReferenceEquals(
            simulator.State.SolarSystem.DefinitionIdentity, _systemDefinition) &&
        ReferenceEquals(simulator.State.Structures, _structures) &&
        ReferenceEquals(simulator.MissionCatalog, _missions) &&
        simulator.State.Galaxy.CurrentSystemId == _starSystemId && simulator.State.Galaxy.HomeSystemId == _homeSystemId &&
        simulator.State.ContentMods.SequenceEqual(_mods) &&
        ReferenceEquals(GalaxyOverlay.Current, _galaxyOverlay);
}
