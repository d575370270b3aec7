using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class VesselRuntimePhysics
{
    /// <summary>
    /// The from-scratch reference compute for a rigid pose: every resolved part at the mass the
    /// statics path gives it and at its posed centre of mass, each a uniform rectangle, summed about
    /// the vessel's centre of mass; the bounding radius is the farthest posed part corner. It sums
    /// the same terms <see cref="ComputeFromStatics"/> splits between its cached and live parts.
    /// </summary>
    private static VesselRuntimePhysicsSnapshot Compute(Vessel vessel, GridBlueprint blueprint,
        GridBlueprintPhysics physics, IVesselPhysicsPose pose)
    {
        var tapers = TankTaperResolver.Resolve(blueprint);
        Span<Vec2D> corners = stackalloc Vec2D[4];
        double mass = 0.0, sumShape = 0.0, sumCentreSq = 0.0, maxRadius2 = 0.0;
        Vec2D moment = Vec2D.Zero;
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null) continue;
            bool quarter = (part.Rotation & 1) == 1;
            var (pw, ph) = PartOrientation.EffectiveMetres(def, part);
            double hw = quarter ? ph : pw, hh = quarter ? pw : ph;
            double shape = (hw * hw + hh * hh) / 12.0;
            var com = pose.PartComBodyLocal(part, def);
            tapers.TryGetValue(part.InstanceId, out var taper);
            // As in BuildStatics: tanks and stores at their live mass, every other part at its dry mass.
            double m = def.Tank is not null || SuitInventory.IsHolder(def)
                ? VesselPoseSnapshot.PartMass(vessel, part, def, taper)
                : Math.Max(0.001, VesselPoseSnapshot.DryPartMass(part, def, taper));
            mass += m;
            moment += com * m;
            sumShape += m * shape;
            sumCentreSq += m * com.LengthSquared;
            pose.PartRectCornersBodyLocal(part, def, corners);
            for (int i = 0; i < corners.Length; i++)
                maxRadius2 = Math.Max(maxRadius2, corners[i].LengthSquared);
        }
        var cofm = mass > 0.0 ? moment * (1.0 / mass) : Vec2D.Zero;
        double momentOfInertia = sumShape + sumCentreSq
            - 2.0 * (cofm.X * moment.X + cofm.Y * moment.Y) + mass * cofm.LengthSquared;
        return new VesselRuntimePhysicsSnapshot(cofm, Math.Max(1e-6, momentOfInertia), Math.Sqrt(maxRadius2));
    }
}
