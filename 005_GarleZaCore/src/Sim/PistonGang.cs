/*
 * Groups pistons that bridge the same pair of structure segments into gangs, so that they share
 * limits, speed and state. Of builds a per-Assembly map from piston id to its Gang on first use
 * and caches it. The range, offset and speed helpers narrow a single piston's own PistonTravel
 * figures to what every gang member allows. Sync copies one member's joint state onto the rest.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class PistonGang
{
    public sealed class Gang
    {
        public required string[] Members { get; init; }

        public required string Driver { get; init; }
    }

    private sealed class Slot
    {
        public Dictionary<string, Gang> Value;
    }

    /// <summary>
    /// Keyed weakly on the Assembly instance, so a map is built once per structure object and is
    /// dropped with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Assembly, Slot> Cache = new();
    /// <summary>
    /// Shared empty result returned when no gangs exist; callers only read from it.
    /// </summary>
    private static readonly Dictionary<string, Gang> NoGangs = new();

    public static Gang Of(Vessel vessel, string pistonId)
    {
        Assembly structure = vessel.Structure;
        // With fewer than two bonds, two prismatic bonds cannot share a segment pair, so no gang
        // is possible.
        if (structure.Bonds.Count < 2)
        {
            return null;
        }
        Slot slot = Cache.GetValue(structure, _ => new Slot());
        // Two threads may both see null and both build; each writes a complete map, so the last
        // write wins.
        Dictionary<string, Gang> map = Volatile.Read(ref slot.Value);
        if (map == null)
        {
            map = Build(structure);
            Volatile.Write(ref slot.Value, map);
        }
        return map.TryGetValue(pistonId, out Gang gang) ? gang : null;
    }

    private static Dictionary<string, Gang> Build(Assembly structure)
    {
        Dictionary<(int Lo, int Hi), List<string>> edges = null;
        foreach (StructureBond bond in structure.Bonds)
        {
            if (bond.Kind != BondKind.Prismatic)
            {
                continue;
            }
            int sa = structure.SegmentOf(bond.ParentPartId);
            int sb = structure.SegmentOf(bond.ChildPartId);
            if (sa < 0 || sb < 0 || sa == sb)
            {
                continue;
            }
            (int, int) key = sa < sb ? (sa, sb) : (sb, sa);
            edges ??= new Dictionary<(int, int), List<string>>();
            if (!edges.TryGetValue(key, out List<string> gang))
            {
                edges[key] = gang = new List<string>();
            }
            gang.Add(bond.ParentPartId);
        }
        if (edges == null)
        {
            return NoGangs;
        }
        Dictionary<string, Gang> map = null;
        foreach (List<string> members in edges.Values)
        {
            // A lone piston between two segments is not a gang.
            if (members.Count < 2)
            {
                continue;
            }
            members.Sort(string.CompareOrdinal);
            // The ordinal-first id is the default driver; the first prismatic link anchored on any
            // member overrides it.
            string driver = members[0];
            foreach (AssemblyLink link in structure.Links)
            {
                if (link.Kind == LinkKind.Prismatic && members.Contains(link.AnchorPartId))
                {
                    driver = link.AnchorPartId;
                    break;
                }
            }
            Gang gang = new Gang { Members = members.ToArray(), Driver = driver };
            map ??= new Dictionary<string, Gang>();
            foreach (string piston in members)
            {
                // Every member maps to the same Gang object.
                map[piston] = gang;
            }
        }
        return map ?? NoGangs;
    }

    /// <summary>
    /// Intersects the offsets from built length that each member allows, then widens the result to
    /// include zero. Example: A (built 2, min 1, max 4) gives [-1,2] and B (built 3, min 2, max 4)
    /// gives [-1,1], so the result is [-1,1]. If no member resolves, the result stays (-inf,+inf).
    /// </summary>
    public static (double Min, double Max) ReachRange(Vessel vessel, Gang gang)
    {
        double lo = double.NegativeInfinity;
        double hi = double.PositiveInfinity;
        foreach (string member in gang.Members)
        {
            (GridPart part, PartDef def)? entry = ArticulatedJointControl.PistonPart(vessel, member);
            if (entry == null)
            {
                continue;
            }
            (GridPart part, PartDef def) = entry.Value;
            double built = PistonTravel.BuiltLength(def, part);
            lo = Math.Max(lo, def.Piston.MinLengthMetres - built);
            hi = Math.Min(hi, def.Piston.MaxLengthMetres - built);
        }
        return (Math.Min(lo, 0), Math.Max(hi, 0));
    }

    /// <summary>
    /// Narrows the piston's own travel range by its gang's shared reach; an ungrouped piston keeps
    /// its own range.
    /// </summary>
    public static (double Min, double Max) Range(Vessel vessel, string pistonId, GridPart part, PartDef def)
    {
        (double min, double max) = PistonTravel.Range(def, part);
        Gang gang = Of(vessel, pistonId);
        if (gang == null)
        {
            return (min, max);
        }
        (double gangMin, double gangMax) = ReachRange(vessel, gang);
        return (Math.Max(min, gangMin), Math.Min(max, gangMax));
    }

    public static double TravelOffset(Vessel vessel, string pistonId, GridPart part, PartDef def)
    {
        (double min, double max) = Range(vessel, pistonId, part, def);
        return Math.Clamp(PistonTravel.TravelOffset(def, part), min, max);
    }

    /// <summary>
    /// The slowest resolvable member sets the speed, so the gang moves as one.
    /// </summary>
    public static double SpeedToward(Vessel vessel, string pistonId, GridPart part, PartDef def, double delta)
    {
        double speed = PistonTravel.SpeedToward(def, part, delta);
        Gang gang = Of(vessel, pistonId);
        if (gang == null)
        {
            return speed;
        }
        foreach (string member in gang.Members)
        {
            (GridPart part, PartDef def)? entry = ArticulatedJointControl.PistonPart(vessel, member);
            if (entry == null)
            {
                continue;
            }
            (GridPart slowPart, PartDef slowDef) = entry.Value;
            speed = Math.Min(speed, PistonTravel.SpeedToward(slowDef, slowPart, delta));
        }
        return speed;
    }

    /// <summary>
    /// Makes each other member mirror from exactly: a value missing on from is removed from the
    /// member rather than left stale.
    /// </summary>
    public static void Sync(VesselState state, Gang gang, string from)
    {
        bool hadAngle = state.JointAngle.TryGetValue(from, out double angle);
        bool hadVelocity = state.JointAngularVelocity.TryGetValue(from, out double velocity);
        bool hadTarget = state.JointTargetAngle.TryGetValue(from, out double target);
        bool wasOut = state.PistonOutIds.Contains(from);
        foreach (string member in gang.Members)
        {
            if (member == from)
            {
                continue;
            }
            if (hadAngle) state.JointAngle[member] = angle;
            else state.JointAngle.Remove(member);
            if (hadVelocity) state.JointAngularVelocity[member] = velocity;
            else state.JointAngularVelocity.Remove(member);
            if (hadTarget) state.JointTargetAngle[member] = target;
            else state.JointTargetAngle.Remove(member);
            if (wasOut) state.PistonOutIds.Add(member);
            else state.PistonOutIds.Remove(member);
        }
    }

    public static bool IsMember(Gang gang, string partId)
    {
        if (gang == null)
        {
            return false;
        }
        foreach (string member in gang.Members)
        {
            if (member == partId)
            {
                return true;
            }
        }
        return false;
    }
}
