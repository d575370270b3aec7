using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class PistonGeometry
{
    /// <summary>
    /// Direction is a unit axis from FixedEnd, and BuiltLength is the unstretched length the travel
    /// is scaled against.
    /// </summary>
    public readonly record struct Frame(Vec2D FixedEnd, Vec2D Direction, double BuiltLength)
    {
        /// <summary>
        /// The rest hull point carried along with the travel: pushed along the axis in
        /// proportion to how far from the fixed end it sits. A zero extension leaves the
        /// point where it was.
        /// </summary>
        public Vec2D Stretch(Vec2D restPoint, double extension)
        {
            // A non-positive built length would divide by zero or flip the mapping, so the point
            // is left unmoved.
            if (extension == 0 || BuiltLength <= 0)
            {
                return restPoint;
            }
            double along = (restPoint - FixedEnd).Dot(Direction);
            // With built length 2 and extension 1, a point 2 along moves 1 and a point 1 along
            // moves 0.5. The fixed end does not move.
            return restPoint + Direction * (extension * along / BuiltLength);
        }

        /// <summary>
        /// The body-frame velocity a rest hull point picks up from the travel itself: the
        /// same mapping, run on the rate of travel instead of the travel.
        /// </summary>
        public Vec2D StretchVelocity(Vec2D restPoint, double rate)
        {
            if (rate == 0 || BuiltLength <= 0)
            {
                return Vec2D.Zero;
            }
            double along = (restPoint - FixedEnd).Dot(Direction);
            return Direction * (rate * along / BuiltLength);
        }
    }

    public static Vec2D Axis(GridPart part)
    {
        // Rotation counts quarter turns: 0 gives (0,-1) and 1 gives (1,0).
        double radians = part.Rotation * Math.PI * 0.5;
        return new Vec2D(Math.Sin(radians), -Math.Cos(radians));
    }

    public static Frame RestFrame(Vessel vessel, GridPart part, PartDef def)
    {
        Vec2D centre = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);
        Vec2D axis = Axis(part);
        double built = PistonTravel.BuiltLength(def, part);
        (bool headFree, bool baseFree) = AttachedEnds(vessel, part);
        // Only when the head end is attached and the base end is not does the fixed end sit at the
        // head, with the direction pointing back toward the base. Every other case measures from
        // the base.
        if (headFree && !baseFree)
        {
            return new Frame(centre + axis * (built * 0.5), -axis, built);
        }
        return new Frame(centre - axis * (built * 0.5), axis, built);
    }

    /// <summary>
    /// Which ends of this piston are held: the joint topology's own reading of its host
    /// blueprint, plus any unclipped contact bond on the head face (while the head is not
    /// released) or on the base face.
    /// </summary>
    internal static (bool HeadAttached, bool BaseAttached) AttachedEnds(Vessel vessel, GridPart part)
    {
        Assembly structure = vessel.Structure;
        int segment = structure.SegmentOf(part.InstanceId);
        // A part in no segment is read from the vessel's own blueprint.
        GridBlueprint hostBlueprint = segment >= 0 ? structure.Segments[segment] : vessel.Blueprint;
        JointTopology.PistonEnds struts = JointTopology.PistonEndsOf(hostBlueprint, part.InstanceId);
        bool headAttached = struts.HeadAttached;
        bool baseAttached = struts.BaseAttached;
        // Local face 0 is the head and local face 2 is the base.
        int headFace = PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, 0);
        int baseFace = PartOrientation.WorldDirOfLocalFace(part.Rotation, part.Mirrored, 2);
        for (int i = 0; i < structure.Bonds.Count; i++)
        {
            int face = ContactFace(structure.Bonds[i], part.InstanceId);
            // A released head no longer counts a contact on its face.
            if (face == headFace && !part.PistonHeadReleased)
            {
                headAttached = true;
            }
            else if (face == baseFace)
            {
                baseAttached = true;
            }
        }
        return (headAttached, baseAttached);
    }

    internal static int ContactFace(StructureBond bond, string pistonId)
    {
        // -1 stands for no contact face of this piston: non-contact or clipped bonds, and bonds
        // not touching it.
        if (!bond.IsContact || bond.Clipped)
        {
            return -1;
        }
        if (bond.ParentPartId == pistonId)
        {
            return bond.ParentFaceDir;
        }
        if (bond.ChildPartId == pistonId)
        {
            return bond.ChildFaceDir;
        }
        return -1;
    }

    /// <summary>
    /// The velocity a point picks up from <paramref name="partId"/> travelling at its current
    /// rate, in proportion to how far along the axis from the fixed end it sits. The point is
    /// taken back through <paramref name="chunkToBody"/> and the velocity carried forward
    /// through it again.
    /// </summary>
    public static Vec2D SweepVelocity(Vessel vessel, string partId, Vec2D livePoint, SegmentTransform chunkToBody)
    {
        if (!vessel.State.JointAngularVelocity.TryGetValue(partId, out double rate) || rate == 0)
        {
            return Vec2D.Zero;
        }
        GridPart part = vessel.Blueprint?.ByInstanceId(partId);
        PartDef def = part == null ? null : PartCatalog.Resolve(part);
        if (part == null || def?.Piston == null)
        {
            return Vec2D.Zero;
        }
        Frame frame = RestFrame(vessel, part, def);
        // This divides by the current length, built plus extension, whereas Stretch divides by the
        // built length.
        double builtLength = frame.BuiltLength + Extension(vessel, partId);
        if (builtLength <= 0)
        {
            return Vec2D.Zero;
        }
        // Measure in the body frame, then turn the result back into the chunk's direction.
        Vec2D localPoint = chunkToBody.Unapply(livePoint);
        double along = (localPoint - frame.FixedEnd).Dot(frame.Direction);
        Vec2D axisVelocity = frame.Direction * (rate * along / builtLength);
        return chunkToBody.ApplyDirection(axisVelocity);
    }

    public static double Extension(Vessel vessel, string pistonId)
    {
        // A piston with no stored angle counts as unextended.
        return vessel.State.JointAngle.TryGetValue(pistonId, out double extension) ? extension : 0;
    }
}
