/*
 * Holds a terrain snapshot of a solar system, tagged with a revision, from which a fresh system
 * can be created or an existing target checked and restored.
 */
namespace GarleZa.Core.Sim;

sealed class CanonicalTerrainBaseline
{
    private readonly Bodies.SolarSystem.TerrainSnapshot _terrain;
    internal long ReservedBytes => _terrain.ReservedBytes;
    internal TerrainRevision Revision { get; }
    internal CanonicalTerrainBaseline(Bodies.SolarSystem source,
        TerrainRevision revision)
    {
        // Capture happens only here; every later call uses this one stored snapshot.
        _terrain = source.CaptureTerrainState();
        Revision = revision;
    }
    internal Bodies.SolarSystem CreateSystem() => _terrain.CreateSystem(null);
    internal void ValidateTarget(Bodies.SolarSystem target)
        => _terrain.ValidateTarget(target);
    internal void RestoreInto(Bodies.SolarSystem target)
        => _terrain.RestoreInto(target);
}
