/*
 * Counts progress toward a timed cruise goal. Each tick it returns the elapsed seconds only when
 * all of these hold: a flown vessel is orbiting the named body, it is at least 50 m above the
 * surface, it moves at 20 m/s or more, and its blueprint has a wing part plus an engine that needs
 * air. Otherwise it returns null.
 */
using System.Linq;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Sustained winged air flight for aircraft breaks.</summary>
public sealed class ProgramAircraftCruiseObjective : ProgressObjective
{
    public required string BodyId { get; init; }
    public override bool ResetsOnBreak => true;
    public override string Describe() =>
        Loc.F("Fly a winged aircraft above 50 m at 20 m/s for {0:0} s", TargetValue);

    public override double? TickDelta(WorldState world, Vessel candidate, double dtSeconds)
    {
        if (candidate.Blueprint == null || candidate.PrimaryBody.Id != BodyId
            || !candidate.HasFlown
            || candidate.PrimaryBody.SurfaceAltitudeAt(candidate.State.Position) < 50d
            || candidate.State.Velocity.Length < 20d) return null;
        // Parts whose definitions do not resolve are dropped, so an unknown part neither qualifies
        // nor blocks the wing and engine checks.
        var defs = candidate.Blueprint.Parts.Select(PartCatalog.Resolve)
            .Where(d => d != null).Cast<PartDef>().ToArray();
        return defs.Any(d => d.Wing != null)
            && defs.Any(d => d.Engine?.AirBehaviour == EngineAirBehaviour.NeedsAir)
            ? dtSeconds : null;
    }
}
