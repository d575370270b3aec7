/*
 * Records the state needed to undo one encounter-time terrain commit. The physics checkpoint is
 * captured at construction. A terrain snapshot is taken for each affected body before it first
 * changes, either from a commit's change list or through the CaptureBeforeMutation delegate.
 * Restore puts every captured body's terrain back first and the physics checkpoint second.
 */
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Physics checkpoint and affected-body terrain restoration for an
/// encounter-time commit.
/// </summary>
internal sealed class EncounterTerrainRollback
{
    private readonly EncounterSimulator _encounter;
    private readonly List<KeyValuePair<CelestialBody, CelestialBody.TerrainSnapshot>> _bodies = new();
    private readonly EncounterCheckpoint _physics;
    internal Action<CelestialBody> CaptureBeforeMutation { get; }

    internal EncounterTerrainRollback(
        EncounterSimulator encounter, EncounterTerrainTimeline driver,
        EncounterCheckpoint? recycled = null,
        RewindFrameScratch? scratch = null)
    {
        _encounter = encounter;
        _physics = encounter.CapturePhysicsCheckpoint(driver, recycled, scratch);
        // The delegate is created once and handed to the simulator's step, so bodies changed
        // during stepping are snapshotted before mutation as well.
        CaptureBeforeMutation = CaptureBody;
    }

    internal EncounterCheckpoint Physics => _physics;

    internal void CaptureCommit(TerrainCommit commit)
    {
        foreach (TerrainBodyChange change in commit.Changes)
            CaptureBody(_encounter.State.SolarSystem.ById(change.BodyId));
    }

    internal void Restore(EncounterTerrainTimeline driver)
    {
        foreach (KeyValuePair<CelestialBody, CelestialBody.TerrainSnapshot> capture in _bodies)
            capture.Key.RestoreTerrainState(capture.Value);
        _encounter.RestorePhysicsCheckpoint(driver, _physics);
    }

    private void CaptureBody(CelestialBody body)
    {
        // Bodies are matched by reference with a linear scan. The first snapshot wins, so a
        // restore always returns to the state from before the earliest change.
        foreach (KeyValuePair<CelestialBody, CelestialBody.TerrainSnapshot> capture in _bodies)
            if (ReferenceEquals(capture.Key, body))
                return;
        _bodies.Add(new(body, body.CaptureTerrainState()));
    }
}
