using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

// Saves written before authored regions know deposits only as a hashed id and the angle it centred on. The
// code still carries the old placement, so the save is mapped to the matching authored region,
// a loaded machine drills the field it was built on, and the known set follows the survey
// version (formats.md).
public static class ResourceRegionMigration
{
    public static bool Apply(WorldState world)
    {
        var before = world.Survey.Version;
        // First: each revealed deposit with an old id reveals the authored region at its centre,
        // and the old id is forgotten unless a machine still stands over it.
        List<(string, string)>? old = null;
        // Reveal and Forget edit the survey sets, so the pairs are gathered before any change is
        // made.
        foreach (var (bodyId, ids) in world.Survey.RevealedDeposits)
            foreach (var id in ids)
                if (ResourceDeposits.IsLegacyId(bodyId, id))
                    (old ??= []).Add((bodyId, id));
        if (old != null)
            foreach (var (bodyId, id) in old)
            {
                var body = world.SolarSystem.TryById(bodyId);
                // A body that is no longer in the system keeps its old entries untouched.
                if (body == null) continue;
                var legacy = LegacyResourceDeposits.ById(body, id);
                // An old id with no matching hard-coded deposit is dropped outright.
                if (legacy == null) { world.Survey.Forget(bodyId, id); continue; }
                ResourceDeposit? covered;
                if (!KeepsRig(world, body, legacy, out covered)) world.Survey.Forget(bodyId, id);
                // The authored region at the old centre is revealed whether or not the old id
                // survives.
                var authored = ResourceDeposits.At(body, legacy.CenterAngle);
                if (authored != null) world.Survey.Reveal(authored);
                if (covered != null) world.Survey.Reveal(covered);  // a machine's reading, target and survey entry
            }

        // Second: every sampled sector reveals the authored regions that reach it.
        List<(string, int)>? touched = null;
        foreach (var (bodyId, sectors) in world.Survey.SampledSectors)
            foreach (var sector in sectors)
                (touched ??= []).Add((bodyId, sector));
        if (touched != null)
            foreach (var (bodyId, sector) in touched)
            {
                var body = world.SolarSystem.TryById(bodyId);
                if (body == null) continue;
                foreach (var deposit in ResourceDeposits.Of(body))
                    if (ResourceDeposits.Reaches(body, deposit, sector))
                        world.Survey.Reveal(deposit);
            }

        // Returns true only when the survey version moved during this pass.
        return world.Survey.Version != before;
    }

    // Does any machine in the build still stand over this deposit, the old field still its reading
    // or its drill target? A machine on the edge of the old window may stand over an authored
    // region instead, and then it is the machine this pass exists to keep, the field and all:
    // to the authored region it reads, and to the old field as well so its deposit and
    // survey entry outlive the circle that no longer reaches it.
    private static bool KeepsRig(WorldState world, CelestialBody body, ResourceDeposit old, out ResourceDeposit? covered)
    {
        var standing = false;
        covered = null;
        var window = old.HalfWidthRad(body.Radius);
        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (vessel.Kind != VesselKind.Player || vessel.Blueprint is not { } blueprint) continue;
            // The body may be matched by id when the vessel holds a different instance of it.
            if (!ReferenceEquals(vessel.PrimaryBody, body) && vessel.PrimaryBody.Id != body.Id) continue;
            if (ColonyBudget.NearBody(world, vessel) == null) continue;
            for (var p = 0; p < blueprint.Parts.Count; p++)
            {
                var part = blueprint.Parts[p];
                // Only deployed parts that have an extractor count.
                if (!vessel.State.DeployedDeployableIds.Contains(part.InstanceId)) continue;
                if (PartCatalog.Resolve(part) is not { Extractor: not null } def) continue;
                var angle = ColonyBudget.PartSurfaceAngle(vessel, part, def);
                // A part outside the old deposit's window is ignored.
                if (Math.Abs(ResourceDeposits.Delta(angle, old.CenterAngle)) > window) continue;
                var covers = ResourceDeposits.At(body, angle);
                // A part over a same-kind authored region is recorded as covered and also keeps
                // the old id. If several such parts exist, the last one wins.
                if (covers != null && covers.Kind == old.Kind) covered = covers;
                standing = true;
            }
        }
        // Any deployed extractor inside the old window keeps the old id.
        return standing;
    }
}
