namespace GarleZa.Core.Galaxy;

/// <summary>A body that surface generation has classified, and as what.</summary>
/// <param name="Archetype">The archetype the generator drew the body as.</param>
/// <param name="Moon">Set where the generator created the body as a moon, and says what kind.</param>
/// <param name="PlanetId">For a moon, the identifier of the planet it belongs to.</param>
public readonly record struct WorldTag(PlanetArchetype Archetype, MoonKind Moon, string PlanetId)
{
    /// <summary>Whether the generator created this body as a moon.</summary>
    public bool IsMoon => Moon != MoonKind.None;
}

/// <summary>
/// What the surface generator has decided about each body it draws, recorded per thread while a
/// store is being kept. Bodies that are never drawn are never recorded.
/// </summary>
internal static class GenerationTags
{
    /// <summary>The store the generator writes into on this thread, or <see langword="null"/> where none is being kept.</summary>
    [ThreadStatic]
    private static Dictionary<string, WorldTag>? _sink;

    /// <summary>Whether bodies being drawn on this thread should be recorded.</summary>
    public static bool Collecting => _sink is not null;

    /// <summary>Starts recording the body tags drawn on this thread into <paramref name="into"/>.
    /// <see cref="Scope.Dispose"/> restores the previous store.</summary>
    public static Scope Begin(Dictionary<string, WorldTag> into)
    {
        // The outer store is kept so nested scopes restore it; scopes must be disposed in reverse
        // order of Begin.
        var scope = new Scope(_sink);
        _sink = into;
        return scope;
    }

    /// <summary>Attributes the body <paramref name="id"/> to the archetype it is being drawn as.</summary>
    /// <remarks>The first attribution holds; <see cref="Retag"/> corrects one.</remarks>
    public static void Planet(string id, PlanetArchetype archetype)
    {
        // A repeat attribution is ignored, and planets are recorded with a null PlanetId.
        if (_sink is not null && !_sink.ContainsKey(id))
            _sink[id] = new WorldTag(archetype, MoonKind.None, null!);
    }

    /// <summary>
    /// Corrects an attribution, replacing whatever <see cref="Planet"/> recorded first.
    /// </summary>
    public static void Retag(string id, PlanetArchetype archetype)
    {
        // Overwrites unconditionally, so a body first recorded as a moon becomes a planet here.
        if (_sink is not null)
            _sink[id] = new WorldTag(archetype, MoonKind.None, null!);
    }

    /// <summary>Attributes the moon <paramref name="id"/> to its planet and records its kind.</summary>
    public static void Moon(string id, string planetId, MoonKind kind) =>
        _sink?.TryAdd(id, new WorldTag(PlanetArchetype.LavaWorld, kind, planetId));

    /// <summary>Ends the recording and restores the store that was current before; see <see cref="Begin"/>.</summary>
    public readonly struct Scope(Dictionary<string, WorldTag>? previous) : IDisposable
    {
        /// <summary>
        /// The store is per thread, so this must run on the thread that called Begin.
        /// </summary>
        public void Dispose() => _sink = previous;
    }
}
