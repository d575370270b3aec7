using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The joint-topology queries derived from placement and grammar: which parts move with the
/// active half of a hinge, which half is a piston head versus its base, and which pistons
/// move as one ganged piston. Each is recomputable from the blueprint alone, which is what
/// makes them safe to derive rather than store.
/// </summary>
public static class JointTopology
{
    /// <summary>
    /// Shared empty result for every joint that has no entry. Callers get this same instance back,
    /// so it must never be modified.
    /// </summary>
    private static readonly HashSet<string> EmptyChildSide = new();

    /// <summary>
    /// Cache of <see cref="ChildSideOf"/> for every joint instance, by joint id — see
    /// <see cref="BlueprintMemo{TValue}"/>.
    /// </summary>
    private static readonly BlueprintMemo<Dictionary<string, HashSet<string>>> ChildSides = new(BuildChildSideCache);
    /// <summary>
    /// The flat counterpart to <see cref="ChildSides"/>: the same table computed by the
    /// grammar model alone (<see cref="BuildChildSideCacheFlat"/>). See
    /// <see cref="FlatChildSideOf"/>.
    /// </summary>
    private static readonly BlueprintMemo<Dictionary<string, HashSet<string>>> FlatChildSides = new(BuildChildSideCacheFlat);

    /// <summary>
    /// The set of parts that move with the child half of a hinge or piston, or the empty set
    /// when the joint does not articulate. It is derived from topology, never recorded.
    ///
    /// Callers ask a symmetric question and must use the set itself rather than an orientation:
    /// "does X move with this hinge" is <c>ChildSideOf(hinge).Contains(X)</c>; the other half
    /// of a joint is the complement.
    ///
    /// When the blueprint compiles into several segments, a linking joint's child half is the
    /// subtree of segments behind it; otherwise the flat grammar model decides.
    /// </summary>
    public static IReadOnlySet<string> ChildSideOf(GridBlueprint blueprint, string jointInstanceId)
        => ChildSideSetOf(blueprint, jointInstanceId);

    /// <summary>Mutable-set form of <see cref="ChildSideOf"/>, for in-assembly callers that seed further traversals.</summary>
    internal static HashSet<string> ChildSideSetOf(GridBlueprint blueprint, string jointInstanceId)
    {
        // The set returned is the cached instance (or the shared empty set), not a copy. Adding to
        // or removing from it changes every later lookup for this blueprint.
        return ChildSides.Get(blueprint).TryGetValue(jointInstanceId, out var set) ? set : EmptyChildSide;
    }

    /// <summary>
    /// Like <see cref="ChildSideOf"/>, but always computed by the flat grammar model of the
    /// whole blueprint, ignoring how the assembly links its segments. Empty when the joint
    /// doesn't articulate.
    /// </summary>
    public static IReadOnlySet<string> FlatChildSideOf(GridBlueprint blueprint, string jointInstanceId)
        => FlatChildSides.Get(blueprint).TryGetValue(jointInstanceId, out var set) ? set : EmptyChildSide;

    /// <summary>
    /// True iff <paramref name="partInstanceId"/> is on the moving (<see cref="ChildSideOf"/>)
    /// half of <paramref name="jointInstanceId"/>. Centralised here so the child-side set is the
    /// single definition of that relation.
    /// </summary>
    public static bool IsOnChildSide(GridBlueprint blueprint, string jointInstanceId, string partInstanceId)
        => ChildSideOf(blueprint, jointInstanceId).Contains(partInstanceId);

    /// <summary>
    /// True iff the joint is a revolute whose face-touching neighbours (ropes and joints aside)
    /// stay in one group once the joint is removed, yet fall apart when overlap contacts that
    /// report as clips are ignored as well: the clip, not the structure, holds the two halves
    /// together.
    /// </summary>
    public static bool IsLockedByClipping(GridBlueprint blueprint, string jointInstanceId)
    {
        // Non-overlap contacts are the only ones inspected for neighbours. A neighbour whose part
        // has no definition is skipped as well as ropes and joints.
        var graph = BlueprintContactGraph.Of(blueprint);
        if (!graph.IndexById.TryGetValue(jointInstanceId, out var jointIndex))
            return false;

        var joint = graph.Parts[jointIndex].Def;
        if (joint?.Category != PartCategory.Joint || joint.JointKind != JointKind.Revolute)
            return false;

        // Holds one entry per qualifying face contact, so the count below is a count of contacts
        // rather than of distinct parts.
        var rigidIds = new List<string>();
        var jointContacts = graph.ContactIndicesForPart(jointIndex);
        for (int i = 0; i < jointContacts.Length; i++)
        {
            var contact = graph.Contacts[jointContacts[i]];
            if (contact.Overlap)
                continue;
            var neighbour = graph.Parts[contact.A == jointIndex ? contact.B : contact.A];
            // Ropes and other joints don't count.
            if (neighbour.Def is not null && neighbour.Def.Category is not (PartCategory.Rope or PartCategory.Joint))
                rigidIds.Add(neighbour.Part.InstanceId);
        }
        // If less than 2 it is not conjoined
        if (rigidIds.Count < 2)
            return false;

        // The first partition keeps clip-reporting overlaps as bonds (the parameter's default).
        // The second drops them, so the two differ only by those contacts.
        var noClipComponents = ComponentsWithoutJoint(blueprint, graph, jointIndex, includeDockBonds: true);
        var withClipComponents = ComponentsWithoutJoint(blueprint, graph, jointIndex, includeDockBonds: true, includeClippedOverlaps: false);

        // Locked means the neighbours hold together with clips counted and separate without them.
        // If they stay together either way, the structure holds them rather than the clip.
        return AllInOneGroup(noClipComponents, rigidIds)
            && !AllInOneGroup(withClipComponents, rigidIds);
    }

    /// <summary>
    /// The groups partition the parts, so only the group holding the first id can contain them all.
    /// Requires a non-empty id list; the caller guarantees at least two.
    /// </summary>
    private static bool AllInOneGroup(List<HashSet<string>> groups, List<string> ids)
    {
        foreach (var group in groups)
        {
            if (!group.Contains(ids[0]))
                continue;
            foreach (var id in ids)
                if (!group.Contains(id))
                    return false;
            return true;
        }

        // Also reached when the first id lies in no group, so an unknown id reads as not grouped.
        return false;
    }

    /// <summary>
    /// The child-side table: when the compiled assembly has several segments, each joint link
    /// maps to the parts of the segment subtree behind it, and every other joint is filled in
    /// from its segment's flat table; otherwise the flat table of the whole blueprint.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildChildSideCache(GridBlueprint blueprint)
    {
        // A single segment falls through to the flat model of the whole blueprint, so
        // single-segment results match FlatChildSideOf.
        var assembly = AssemblyCompiler.Compile(blueprint);
        if (assembly.Segments.Count > 1)
        {
            // Keys only for joints in some link.
            var map = new Dictionary<string, HashSet<string>>();
            // Links are filled first so that the TryAdd below keeps a link's segment subtree over
            // a segment's flat entry for the same joint id.
            foreach (var link in assembly.Links)
            {
                if (!link.IsJoint)
                    continue;
                var subtree = new HashSet<string>();
                // The recursion follows parent-to-child links without a visited check, so it
                // relies on the links forming a tree. A link whose subtree has no parts gets no
                // entry and falls back to the flat table.
                CollectSubtreeParts(assembly, link.ChildSegment, subtree);
                if (subtree.Count > 0)
                    map[link.AnchorPartId] = subtree;
            }

            // Joints inside a segment that no link names come from that segment's flat table.
            foreach (var segment in assembly.Segments)
                foreach (var (id, set) in BuildChildSideCacheFlat(segment))
                    map.TryAdd(id, set);
            return map;
        }

        return BuildChildSideCacheFlat(blueprint);
    }

    /// <summary>
    /// Adds every part of <paramref name="assembly"/> segment <paramref name="segment"/> and of
    /// all segments linked below it to <paramref name="into"/>.
    /// </summary>
    private static void CollectSubtreeParts(Assembly assembly, int segment, HashSet<string> into)
    {
        // Segment parts directly.
        foreach (var part in assembly.Segments[segment].Parts)
            into.Add(part.InstanceId);
        // Recursing into all descendants.
        foreach (var link in assembly.Links)
            if (link.ParentSegment == segment)
                CollectSubtreeParts(assembly, link.ChildSegment, into);
    }

    /// <summary>
    /// Child-side table computed by the grammar (joint-flat) model.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildChildSideCacheFlat(GridBlueprint blueprint)
    {
        var map = new Dictionary<string, HashSet<string>>();
        var graph = BlueprintContactGraph.Of(blueprint);
        List<Hinge>? hinges = null;
        HashSet<string>? pistons = null;
        foreach (var part in blueprint.Parts)
        {
            var definition = PartCatalog.Resolve(part);
            if (definition?.Category is not PartCategory.Joint)
                continue;
            // Pistons and hinges get their child sides by different rules, and only pistons that
            // actually split are recorded in the pistons set.
            if (definition.JointKind is JointKind.Prismatic)
            {
                // The traveling half is read off the piston itself rather than ranked like a
                // hinge — see ResolvePistonHeadSide.
                var headSide = ResolvePistonHeadSide(blueprint, part, graph);
                if (headSide.Count > 0)
                {
                    map[part.InstanceId] = headSide;
                    (pistons ??= new()).Add(part.InstanceId);
                }
            }
            else
            {
                // The moving half of a hinge is the best-ranked of the groups left on either
                // side of it.
                var ranked = RankChildSides(blueprint, part, graph);
                if (ranked.Count > 0)
                {
                    // The top-ranked side is the default answer; it may be replaced only by a
                    // lower-ranked side from the same list.
                    map[part.InstanceId] = ranked[0];
                    // Revolute joints with more than one candidate may still be settled
                    // against shared seams below.
                    if (definition.JointKind is JointKind.Revolute && ranked.Count > 1)
                    {
                        (hinges ??= []).Add(new Hinge(part.InstanceId, ranked));
                    }
                }
            }
        }

        // Settling only runs when there are both multi-candidate hinges and split pistons. The
        // piston ids seed the settled set, so pistons count as already settled from the first
        // pass.
        if (hinges is not null && pistons is not null)
        {
            // The pistons set is mutated here: settled hinges are added to it. It is local to this
            // build, so no cached data is affected.
            SettleSharedSeams(blueprint, graph, map, hinges, pistons);
        }
        return map;
    }

    /// <summary>A revolute joint and its candidate sides, most preferred first.</summary>
    private readonly record struct Hinge(string Id, List<HashSet<string>> Ranked);

    /// <summary>
    /// Settles hinges whose chosen side is already taken (see <see cref="SeamTaken"/>): such a
    /// hinge joins <paramref name="settled"/> and switches to the first lower-ranked side that
    /// is not taken. Repeats until a pass changes nothing.
    /// </summary>
    private static void SettleSharedSeams(
        GridBlueprint blueprint,
        BlueprintContactGraph graph,
        Dictionary<string, HashSet<string>> sides,
        List<Hinge> hinges,
        HashSet<string> settled)
    {
        // A host side of parts-count minus one or more covers every part but one, so such a host
        // is not treated as claiming this seam. With 10 parts, a host side of 9 never counts.
        var cutLimit = blueprint.Parts.Count - 1;
        bool progressed;
        // Terminates: each pass that makes progress adds at least one hinge to the settled set,
        // and settled hinges are skipped. That bounds the loop at one pass per hinge plus a final
        // quiet pass.
        do
        {
            progressed = false;
            // A hinge settled earlier in this pass can make a later hinge's seam taken in the same
            // pass. Hinge order therefore affects the result.
            foreach (var hinge in hinges)
            {
                if (settled.Contains(hinge.Id))
                    continue;
                var jointIndex = graph.IndexById[hinge.Id];
                if (SeamTaken(graph, jointIndex, sides[hinge.Id], sides, settled, cutLimit))
                {
                    // The hinge is settled even when every lower-ranked side is also taken. In
                    // that case it keeps its current side.
                    settled.Add(hinge.Id);
                    progressed = true;
                    // Take the first lower-ranked side that is not taken as well.
                    for (int rank = 1; rank < hinge.Ranked.Count; rank++)
                    {
                        // A hinge settled earlier in this pass already counts as a host here.
                        if (!SeamTaken(graph, jointIndex, hinge.Ranked[rank], sides, settled, cutLimit))
                        {
                            sides[hinge.Id] = hinge.Ranked[rank];
                            break;
                        }
                    }
                    
                }
            }
        } while (progressed);
    }

    /// <summary>
    /// True when <paramref name="side"/> touches the joint rigidly and every such touching part
    /// is a settled joint whose own side is smaller than <paramref name="cutLimit"/> and already
    /// contains this joint.
    /// </summary>
    private static bool SeamTaken(
        BlueprintContactGraph graph,
        int jointIndex,
        HashSet<string> side,
        Dictionary<string, HashSet<string>> sides,
        HashSet<string> settled,
        int cutLimit)
    {
        // Only rigid contacts whose neighbour lies in the candidate side are considered.
        var jointId = graph.Parts[jointIndex].Part.InstanceId;
        var contacts = graph.ContactIndicesForPart(jointIndex);
        bool taken = false;
        for (int i = 0; i < contacts.Length; i++)
        {
            if (!JoinsRigidly(graph, contacts[i]))
                continue;
            var contact = graph.Contacts[contacts[i]];
            var neighbour = graph.Parts[contact.A == jointIndex ? contact.B : contact.A];
            if (!side.Contains(neighbour.Part.InstanceId))
                continue;
            // A single rigid neighbour in the side that is not a settled host containing this
            // joint is enough to make the seam free.
            if (!settled.Contains(neighbour.Part.InstanceId)
                || !sides.TryGetValue(neighbour.Part.InstanceId, out var host)
                || host.Count >= cutLimit
                || !host.Contains(jointId))
                return false;
            taken = true;
        }
        // False when no rigid neighbour lies in the side at all, so an untouched side is never
        // taken.
        return taken;
    }

    /// <summary>
    /// A part touching the joint by face, and whether it touches the joint's preferred face
    /// (the joint's local face 0).
    /// </summary>
    private readonly record struct AdjacentPart(string InstanceId, bool Preferred);

    /// <summary>
    /// One side of a joint, before <see cref="RankChildSides"/> orders them:
    /// the parts of the group, whether it touches the joint's preferred face,
    /// whether it holds a command part, and the candidate's grid size and mass.
    /// </summary>
    private readonly record struct CandidateGroup(HashSet<string> Group, bool Preferred, bool HasCommand, int SelectionSize, double SelectionMass);

    /// <summary>
    /// The groups that remain when the joint is removed from the blueprint.
    /// <paramref name="includeDockBonds"/> controls whether docking bonds join
    /// groups; <paramref name="includeClippedOverlaps"/> whether overlap contacts
    /// that report as clips do.
    /// </summary>
    private static List<HashSet<string>> ComponentsWithoutJoint(
        GridBlueprint blueprint,
        BlueprintContactGraph graph,
        int jointIndex,
        bool includeDockBonds,
        bool includeClippedOverlaps = true)
    {
        // The removed joint is left out of every group. Every other part lands in exactly one
        // group, and a part with no rigid contacts forms a group of its own.
        var n = graph.Parts.Count;
        var excluded = new bool[n];
        excluded[jointIndex] = true;
        var roots = ComponentRoots(blueprint, graph, excluded, includeDockBonds, includeClippedOverlaps);
        var groupsByRoot = new Dictionary<int, HashSet<string>>();
        for (int i = 0; i < n; i++)
        {
            if (i == jointIndex)
                continue;
            if (!groupsByRoot.TryGetValue(roots[i], out var set))
            {
                set = [];
                groupsByRoot[roots[i]] = set;
            }
            set.Add(graph.Parts[i].Part.InstanceId);
        }
        // The groups are distinct set instances, one per root. Later code relies on this identity,
        // mapping parts to the same instance and deduplicating by reference.
        return new List<HashSet<string>>(groupsByRoot.Values);
    }

    /// <summary>
    /// Union-find over part indices under one exclusion pattern — face bonds
    /// (<see cref="JoinsRigidly"/>) always, clipped overlaps when
    /// <paramref name="includeClippedOverlaps"/>, docking bonds when
    /// <paramref name="includeDockBonds"/>.
    /// </summary>
    private static int[] ComponentRoots(
        GridBlueprint blueprint,
        BlueprintContactGraph graph,
        bool[] excluded,
        bool includeDockBonds,
        bool includeClippedOverlaps)
    {
        var n = graph.Parts.Count;
        var parent = new int[n];
        // Find uses path halving, pointing each visited node at its grandparent, so later lookups
        // take fewer steps.
        int Find(int index)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }
        void Union(int a, int bIndex)
        {
            int ra = Find(a), rb = Find(bIndex);
            if (ra != rb)
                parent[ra] = rb;
        }

        // Excluded parts keep themselves as root and are never unioned, so each stays a singleton
        // and never links two groups.
        for (int i = 0; i < n; i++)
            parent[i] = i;
        for (int c = 0; c < graph.Contacts.Count; c++)
        {
            var contact = graph.Contacts[c];
            // The exclusion check is tested first, so no contact touching a removed part can bond
            // anything, whatever its kind.
            if (excluded[contact.A] || excluded[contact.B] || !JoinsRigidly(graph, c))
                continue;
            // Docking bond case
            if (!includeDockBonds)
            {
                // Without dock bonds, even a face contact between a bonded pair is cut. This keeps
                // a docked pair apart, not merely unjoined by the bond.
                var aId = graph.Parts[contact.A].Part.InstanceId;
                var bId = graph.Parts[contact.B].Part.InstanceId;
                if (IsDockBondedPair(blueprint.DockBonds, aId, bId))
                    continue;
            }
            // Clipped overlap case
            if (!includeClippedOverlaps && contact.Overlap)
            {
                if (GridBlueprintOverlaps.ReportsAsClip(
                    graph.Parts[contact.A].Def,
                    graph.Parts[contact.B].Def))
                    continue;
            }
            Union(contact.A, contact.B);
        }
        // Dock bonds can join parts that share no contact at all, which is why they are unioned
        // separately from the contact loop.
        if (includeDockBonds)
        {
            foreach (var bond in blueprint.DockBonds)
            {
                // Bonds naming a part absent from the graph, or a removed part, are skipped rather
                // than failing.
                if (!graph.IndexById.TryGetValue(bond.A, out var a)
                    || !graph.IndexById.TryGetValue(bond.B, out var bindex)
                    || excluded[a]
                    || excluded[bindex])
                    continue;
                    var d1 = graph.Parts[a].Def;
                    var d2 = graph.Parts[bindex].Def;
                // A fairing never joins through a dock bond, and a part without a definition does
                // not either.
                if (d1 is null || d2 is null || d1.Category == PartCategory.Fairing
                    || d2.Category == PartCategory.Fairing)
                    continue;
                Union(a, bindex);
            }
        }

        // Flattened so that equal entries in the returned array mean the same group, and callers
        // can compare roots directly without Find.
        for (int i = 0; i < n; i++)
            parent[i] = Find(i);
        return parent;
    }

    /// <summary>True iff this contact joins two rigid pieces: a face bond between defined parts
    /// that is not a rope, not an overlap with a fairing, not a released head clip and not a
    /// piston side contact.</summary>
    internal static bool JoinsRigidly(BlueprintContactGraph graph, int contactIndex)
    {
        // The null-definition check precedes every category test, so those tests never read a
        // missing definition.
        if (!graph.FaceBonds(contactIndex))
            return false;
        var contact = graph.Contacts[contactIndex];
        var definitionA = graph.Parts[contact.A].Def;
        var definitionB = graph.Parts[contact.B].Def;
        // A contact with an undefined part never counts as rigid.
        if (definitionA is null || definitionB is null)
            return false;
        if (definitionA.Category == PartCategory.Rope || definitionB.Category == PartCategory.Rope)
            return false;
        if (contact.Overlap
            && (definitionA.Category == PartCategory.Fairing || definitionB.Category == PartCategory.Fairing))
            return false;
        // Overlap clip that encodes a released piston head is a soft tether, not a rigid seam.
        if (contact.Overlap
            && VesselPartitioner.ReleasedHeadClip(
                graph.Parts[contact.A],
                graph.Parts[contact.B]))
            return false;
        return !IsPistonSideContact(graph, contact);
    }

    /// <summary>True iff this touching (non-overlap) contact lands on a piston face that bonds
    /// nothing (see <see cref="VesselPartitioner.PistonFaceBondsNothing"/>) on either side.</summary>
    internal static bool IsPistonSideContact(BlueprintContactGraph graph, BlueprintContactGraph.Contact contact)
    {
        if (contact.Overlap)
            return false;
        var infoA = graph.Parts[contact.A];
        var infoB = graph.Parts[contact.B];
        return VesselPartitioner.PistonFaceBondsNothing(infoA.Def, infoA.Part, contact.AFace)
            || VesselPartitioner.PistonFaceBondsNothing(infoB.Def, infoB.Part, contact.BFace);
    }

    /// <summary>
    /// True when a <see cref="DockBond"/> mates this unordered pair.
    /// </summary>
    private static bool IsDockBondedPair(IReadOnlyList<DockBond> bonds, string a, string b)
    {
        for (int i = 0; i < bonds.Count; i++)
        {
            if (bonds[i].Mates(a, b))
                return true;
        }

        return false;
    }

    /// <summary>Part &#x2192; its side of a split.</summary>
    private static Dictionary<string, HashSet<string>> GroupMap(IReadOnlyList<HashSet<string>> groups)
    {
        var map = new Dictionary<string, HashSet<string>>();
        foreach (var group in groups)
            foreach (var id in group)
                map[id] = group;
        return map;
    }

    /// <summary>
    /// For the parts touching the joint on one side: whether any of their no-dock groups holds
    /// a command part, the groups' total part count (or the number of touching parts when no
    /// group resolves), and the groups' estimated mass. Each group counts once.
    /// </summary>
    private static (bool HasCommand, int Size, double Mass) TouchingSideMetrics(
        GridBlueprint blueprint,
        BlueprintContactGraph graph,
        IReadOnlyList<string> touchingAdjacent,
        IReadOnlyDictionary<string, HashSet<string>> noDockGroupByPart)
    {
        // Groups are compared by reference, which works because the map hands every part of one
        // group the same set instance.
        var seen = new List<HashSet<string>>();
        bool hasCommand = false;
        int size = 0;
        double mass = 0;
        foreach (var adjacentId in touchingAdjacent)
        {
            // Two touching parts in the same group add its size, mass and command check only once.
            if (noDockGroupByPart.TryGetValue(adjacentId, out var group) && !seen.Contains(group))
            {
                seen.Add(group);
                size += group.Count;
                mass += GroupMassEstimate(graph, group);
                hasCommand |= ContainsCommandPart(blueprint, group);
            }
        }
        // The touching-part count stands in for the size only when none of the touching parts maps
        // to a group.
        if (size == 0)
        {
            size = touchingAdjacent.Count;
        }
        return (hasCommand, size, mass);
    }

    /// <summary>
    /// Every candidate moving half of a hinge, most preferred first.
    ///
    /// The joint is removed and the blueprint split into groups (docking bonds counted); each
    /// group holding a part that touches the joint by face is a candidate. When some candidates
    /// hold a command part and others don't, the command-free ones rank first. Then candidates
    /// order by mass (<see cref="AssemblyCompiler.CompareMass"/>), by size, by touching the
    /// joint's preferred face, and finally by the order they were found in.
    /// </summary>
    private static List<HashSet<string>> RankChildSides(GridBlueprint blueprint, GridPart joint, BlueprintContactGraph graph)
    {
        var ranked = new List<HashSet<string>>();
        var id = joint.InstanceId;
        var adjacentParts = new List<AdjacentPart>();
        // This is a world direction, compared below with the joint's own face on each contact.
        var preferred = PartOrientation.WorldDirOfLocalFace(joint.Rotation, joint.Mirrored, 0);

        if (!graph.IndexById.TryGetValue(id, out var jointIndex))
            return ranked;
        var contactIndices = graph.ContactIndicesForPart(jointIndex);
        for (int i = 0; i < contactIndices.Length; i++)
        {
            var contact = graph.Contacts[contactIndices[i]];
            // Overlaps never make a candidate. Unlike IsLockedByClipping, ropes and joints
            // touching by face do count as adjacent here.
            if (contact.Overlap)
                continue;
            if (contact.A == jointIndex)
            {
                adjacentParts.Add(new AdjacentPart(
                    graph.Parts[contact.B].Part.InstanceId,
                    contact.AFace == preferred));
            }
            else if (contact.B == jointIndex)
            {
                adjacentParts.Add(new AdjacentPart(
                    graph.Parts[contact.A].Part.InstanceId,
                    contact.BFace == preferred));
            }
        }

        // A joint touching nothing by face has no candidates and ends up with no child-side entry.
        if (adjacentParts.Count == 0)
            return ranked;

        // Candidate sides count docking bonds; their size, mass and command parts are measured
        // over the groups that remain without them.
        var groups = ComponentsWithoutJoint(blueprint, graph, jointIndex, includeDockBonds: true);
        // Without dock bonds a docked neighbour falls into a separate group. The metrics then
        // measure only the part that is rigidly on this side.
        var noDockGroupByPart = GroupMap(
            ComponentsWithoutJoint(blueprint, graph, jointIndex, includeDockBonds: false));

        var hasCommandSide = false;
        var hasCommandFreeSide = false;

        var candidates = new List<CandidateGroup>();
        foreach (var group in groups)
        {
            bool preferredTouching = false;
            bool touchesSpar = false;
            var touching = new List<string>();
            foreach (var adjacent in adjacentParts)
            {
                if (group.Contains(adjacent.InstanceId))
                {
                    touchesSpar = true;
                    touching.Add(adjacent.InstanceId);
                    preferredTouching |= adjacent.Preferred;
                }
            }
            if (!touchesSpar)
                continue;

            var (groupHasCommand, groupSize, groupMass) =
                TouchingSideMetrics(blueprint, graph, touching, noDockGroupByPart);
            hasCommandSide |= groupHasCommand;
            hasCommandFreeSide |= !groupHasCommand;
            candidates.Add(new CandidateGroup(group, preferredTouching, groupHasCommand, groupSize, groupMass));
        }
        // Command sides rank last only when the candidates disagree on holding one.
        var commandLastForSize = hasCommandSide && hasCommandFreeSide;
        // The candidates are sorted by their index, so the final tie-break can fall back to
        // discovery order.
        var candidateOrder = new int[candidates.Count];
        for (int i = 0; i < candidateOrder.Length; i++)
            candidateOrder[i] = i;
        // Sorting with a comparison is not stable, so the index tie-break at the end is what keeps
        // equal candidates in a repeatable order.
        Array.Sort(candidateOrder, (a, b) =>
        {
            var x = candidates[a];
            var y = candidates[b];
            // For example, a command side of mass 5 against a command-free side of mass 50 puts
            // the command-free side first. If both sides hold a command part, mass decides
            // instead.
            if (commandLastForSize && x.HasCommand != y.HasCommand)
                return x.HasCommand ? 1 : -1;
            int massCompare = AssemblyCompiler.CompareMass(x.SelectionMass, y.SelectionMass);
            if (massCompare != 0)
                return massCompare;
            if (x.SelectionSize != y.SelectionSize)
                return x.SelectionSize.CompareTo(y.SelectionSize);
            if (x.Preferred != y.Preferred)
                return x.Preferred ? -1 : 1;
            // Indices are distinct, so the comparison never returns zero for two different
            // candidates.
            return a.CompareTo(b);
        });

        foreach (var index in candidateOrder)
        {
            ranked.Add(candidates[index].Group);
        }
        return ranked;
    }

    /// <summary>
    /// The group's estimated mass: the sum of <see cref="AssemblyCompiler.PartMassEstimate"/>
    /// over its parts that resolve to a definition.
    /// </summary>
    private static double GroupMassEstimate(BlueprintContactGraph graph, IReadOnlySet<string> group)
    {
        double mass = 0;
        // Walks every part in the graph and filters by the group, so the cost is graph size for
        // each group.
        for (int i = 0; i < graph.Parts.Count; i++)
        {
            var info = graph.Parts[i];
            var definition = info.Def;
            if (definition is null || !group.Contains(info.Part.InstanceId))
                continue;
            mass += AssemblyCompiler.PartMassEstimate(info.Part, definition);
        }
        return mass;
    }

    /// <summary>
    /// True when any part of the group resolves to a command part.
    /// </summary>
    private static bool ContainsCommandPart(GridBlueprint blueprint, IReadOnlySet<string> group)
    {
        foreach (var part in blueprint.Parts)
        {
            if (!group.Contains(part.InstanceId))
                continue;
            var definition = PartCatalog.Resolve(part);
            if (definition?.Category == PartCategory.Command)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Which ends of a piston are attached, and whether both ends reach the same rigid group
    /// without a gang to resolve it (<see cref="Looped"/>). Derived from placement and grammar,
    /// never recorded.
    ///
    /// Only a piston with both ends attached and no loop splits into a head half
    /// (<see cref="ChildSideOf"/>) and a base half (<see cref="PistonBaseSideOf"/>); otherwise
    /// both are empty. The end parts are read off the piston itself (see
    /// <see cref="CollectPistonEndParts"/>), not ranked by mass like a hinge's sides.
    /// </summary>
    public readonly record struct PistonEnds(bool HeadAttached, bool BaseAttached, bool Looped)
    {
        /// <summary>Only the head end is attached.</summary>
        public bool HeadFixed => HeadAttached && !BaseAttached;
    }

    /// <summary>Cache of <see cref="PistonEndsOf"/>, keyed by piston id.</summary>
    private static readonly BlueprintMemo<ConcurrentDictionary<string, PistonEnds>> PistonEndsCache =
        new(_ => new());

    /// <summary>
    /// Which ends of a piston are attached. See <see cref="PistonEnds"/>. An unknown id
    /// resolves to neither end attached.
    /// </summary>
    public static PistonEnds PistonEndsOf(GridBlueprint blueprint, string pistonInstanceId)
    {
        // Concurrent callers may both miss and compute; both write the same value, so the
        // duplicate is harmless.
        var cache = PistonEndsCache.Get(blueprint);
        if (cache.TryGetValue(pistonInstanceId, out var ends))
            return ends;
        var piston = blueprint.ByInstanceId(pistonInstanceId);
        var resolved = piston is not null
            ? ComputePistonEnds(blueprint, piston, BlueprintContactGraph.Of(blueprint), out _, out _)
            : default;
        // Unknown ids are cached too, as the default value with neither end attached.
        cache[pistonInstanceId] = resolved;
        return resolved;
    }

    /// <summary>The parts that stay with a piston's base half, or empty when
    /// <see cref="PistonEndsOf"/> reports no head/base split.</summary>
    public static IReadOnlySet<string> PistonBaseSideOf(GridBlueprint blueprint, string pistonInstanceId)
    {
        var piston = blueprint.ByInstanceId(pistonInstanceId);
        if (piston is null)
            return EmptyChildSide;
        // Not cached: each call recomputes the ends and the partition.
        var ends = ComputePistonEnds(blueprint, piston, BlueprintContactGraph.Of(blueprint), out _, out var baseSide);
        return ends.HeadAttached && ends.BaseAttached && !ends.Looped ? baseSide! : EmptyChildSide;
    }

    /// <summary>
    /// The traveling (head) half of a piston as the grammar decides it: its head side when both
    /// ends are attached and the piston does not loop (see <see cref="PistonEndsOf"/>), empty
    /// otherwise.
    /// </summary>
    private static HashSet<string> ResolvePistonHeadSide(GridBlueprint blueprint, GridPart piston, BlueprintContactGraph graph)
    {
        var ends = ComputePistonEnds(blueprint, piston, graph, out var headSide, out _);
        return ends.HeadAttached && ends.BaseAttached && !ends.Looped
            ? headSide! : [];
    }

    /// <inheritdoc cref="PistonEndsOf(GridBlueprint, string)"/>
    /// <param name="headSide">
    /// The parts in the groups reached from the piston's head end (excludes the piston). Null
    /// when the piston has no head/base split.
    /// </param>
    /// <param name="baseSide">
    /// The parts in the groups reached from the piston's base end (excludes the piston).
    /// Null in the same cases as <paramref name="headSide"/>.
    /// </param>
    private static PistonEnds ComputePistonEnds(
        GridBlueprint blueprint,
        GridPart piston,
        BlueprintContactGraph graph,
        out HashSet<string>? headSide,
        out HashSet<string>? baseSide
        )
    {
        headSide = null;
        baseSide = null;
        if (!graph.IndexById.TryGetValue(piston.InstanceId, out var pistonIndex))
            return default;
        var headParts = new List<int>();
        var baseParts = new List<int>();
        CollectPistonEndParts(graph, pistonIndex, headParts, baseParts);
        bool headAttached = headParts.Count > 0;
        bool baseAttached = baseParts.Count > 0;
        if (!headAttached || !baseAttached)
            return new PistonEnds(headAttached, baseAttached, Looped: false);

        // Only the piston itself is removed, so a run from head to base through other parts shows
        // as a shared root.
        var excluded = new bool[graph.Parts.Count];
        excluded[pistonIndex] = true;
        // Both head and base parts are then looked up in this partition. If any head part shares a
        // root with any base part, the piston is looped.
        var roots = ComponentRoots(blueprint, graph, excluded, includeDockBonds: true, includeClippedOverlaps: true);
        var looped = false;
        foreach (var headRoot in headParts)
        {
            foreach (var baseRoot in baseParts)
            {
                // Only if a run closes from the piston back to itself does the walk from one end reach
                // the other. Otherwise the piston has a head side and a base side.
                if (roots[headRoot] == roots[baseRoot])
                    looped = true;
            }
        }

        // When the gang resolves, its partition replaces the roots computed above. The other gang
        // members are then removed too, each keeping a singleton root, and so fall in neither
        // side.
        if (looped)
        {
            // A loop can still split when the piston is ganged: then the partition without
            // every gang member decides the sides.
            if (ResolvePistonGang(blueprint, graph, pistonIndex, out roots) is null)
                return new PistonEnds(HeadAttached: true, BaseAttached: true, Looped: true);
        }

        // An end may touch several groups. Every group it reaches becomes part of that side.
        var headRoots = new HashSet<int>();
        foreach (var headRoot in headParts)
        {
            headRoots.Add(roots[headRoot]);
        }

        var baseRoots = new HashSet<int>();
        foreach (var baseRoot in baseParts)
        {
            baseRoots.Add(roots[baseRoot]);
        }

        // Parts in groups reached by neither end are left out of both sets. The head test comes
        // first, so it would win for a root shared by both ends.
        var head = new HashSet<string>();
        var @base = new HashSet<string>();
        for (int i = 0; i < roots.Length; i++)
        {
            if (i == pistonIndex)
                continue;
            // The head test comes first, so a root shared by both ends would land only in the head
            // set.
            if (headRoots.Contains(roots[i]))
            {
                head.Add(graph.Parts[i].Part.InstanceId);
            }
            else if (baseRoots.Contains(roots[i]))
            {
                @base.Add(graph.Parts[i].Part.InstanceId);
            }
        }

        headSide = head;
        baseSide = @base;
        return new PistonEnds(
            HeadAttached: true,
            BaseAttached: true,
            Looped: false
        );
    }


    /// <summary>
    /// Sorts the parts touching a piston into its head end and its base end. A rigid overlap
    /// contact counts by <see cref="ClippedHalf"/>; a face contact with a part that is not a
    /// rope or joint counts by the face it touches (the head face or local face 2), provided
    /// <see cref="OverlapWeld.Joins"/> accepts the pair. A released head takes no head parts.
    /// </summary>
    private static void CollectPistonEndParts(
        BlueprintContactGraph graph,
        int pistonIndex,
        List<int> headParts,
        List<int> baseParts)
    {
        var piston = graph.Parts[pistonIndex].Part;
        // The end that extends.
        var headDir = PistonHeadDir(piston);
        // Local face 2 is taken as the base face. A face contact on any other face (neither head
        // nor base) is ignored.
        var baseDir = PartOrientation.WorldDirOfLocalFace(piston.Rotation, piston.Mirrored, 2);
        var contactIndices = graph.ContactIndicesForPart(pistonIndex);
        for (int j = 0; j < contactIndices.Length; j++)
        {
            var contact = graph.Contacts[contactIndices[j]];
            // The piston may be either end of the contact.
            int other = contact.A == pistonIndex ? contact.B : contact.A;
            // Overlap contacts need the rigid check but not OverlapWeld; face contacts below need
            // OverlapWeld but not the rigid check.
            if (contact.Overlap)
            {
                if (!JoinsRigidly(graph, contactIndices[j]))
                    continue;
                // An overlap on the head side counts only for a piston with a detach mode whose
                // head is not released. A gangable piston therefore gets head parts from face
                // contacts alone.
                var half = ClippedHalf(graph, pistonIndex, other);
                if (half < 0)
                    baseParts.Add(other);
                else if (half > 0 
                // pistons with no detach vector have no release end.
                && piston.PistonDetach != PistonDetachMode.Off 
                && !piston.PistonHeadReleased)
                    headParts.Add(other);
                continue;
            }
            // The piston's own face on the contact, whichever end of the contact the piston is.
            var face = contact.A == pistonIndex ? contact.AFace : contact.BFace;
            var otherInfo = graph.Parts[other];
            // Ropes and other joints never count as an end, matching the neighbour filter in
            // IsLockedByClipping.
            if (otherInfo.Def is null || otherInfo.Def.Category is PartCategory.Rope or PartCategory.Joint)
                continue;
            if (!OverlapWeld.Joins(piston, graph.Parts[pistonIndex].Def, otherInfo.Part, otherInfo.Def))
                continue;
            // A released head drops the head-face neighbour, leaving the head unattached.
            if (face == headDir)
            {
                if (!piston.PistonHeadReleased)
                    headParts.Add(other);
            }
            else if (face == baseDir)
            {
                baseParts.Add(other);
            }
        }
    }

    /// <summary>
    /// The clip read for a piston's overlap pair by graph index: negative when the other part is
    /// on the base side, positive when it is on the head side, zero when undecided or when either
    /// part has no definition.
    /// </summary>
    private static int ClippedHalf(BlueprintContactGraph graph, int pistonIndex, int otherIndex)
    {
        var piston = graph.Parts[pistonIndex];
        var other = graph.Parts[otherIndex];
        if (piston.Def is not null && other.Def is not null)
        {
            return ClippedHalf(piston.Def, piston.Part, other.Def, other.Part);
        }

        return 0;
    }

    /// <summary>
    /// For two parts sharing a frame, which sits down the piston's shaft: negative when it's the base (behind),
    /// positive when it's the head (ahead), zero when undecided (different frames or a perfectly balanced overlap).
    /// The extents along the axis chosen by the head direction come from <see cref="PartPlacement.RectMetres"/>;
    /// the centre of the two parts' common span, measured from the piston's centre toward its head, decides.
    /// </summary>
    internal static int ClippedHalf(PartDef pistonDef, GridPart piston, PartDef otherDef, GridPart other)
    {
        // Parts in different frames give no reading. A missing definition gives none either,
        // through the index overload.
        if (piston.FrameId != other.FrameId)
            return 0;
        var headDir = PistonHeadDir(piston);
        var (px, py, pw, ph) = PartPlacement.RectMetres(pistonDef, piston);
        var (ox, oy, ow, oh) = PartPlacement.RectMetres(otherDef, other);
        // Directions 0 and 2 lie along y and 1 and 3 along x, so parity picks the axis. The same
        // parity test groups pistons onto one axis when ganging.
        bool alongY = headDir is 0 or 2;
        var (pistonMin, pistonMax) = alongY ? (py, py + ph) : (px, px + pw);
        var (otherMin, otherMax) = alongY ? (oy, oy + oh) : (ox, ox + ow);
        // Midpoint of the shared span. For example, a piston on y from 0 to 2 and a part on y from
        // 1.5 to 3 share 1.5 to 2, whose midpoint is 1.75.
        var center = 0.5 * (Math.Max(pistonMin, otherMin) + Math.Min(pistonMax, otherMax));
        // Directions 0 and 1 point toward larger coordinates and 2 and 3 toward smaller ones, so
        // the sign turns depth into "toward the head".
        double sign = headDir is 0 or 1 ? 1 : -1;
        // Continuing the example: the piston centre is 1, so depth is +0.75 with head direction 0,
        // a head reading. With head direction 2 it is -0.75, a base reading.
        var depth = (center - 0.5 * (pistonMin + pistonMax)) * sign;
        return depth < 0 ? -1 : depth > 0 ? 1 : 0;
    }

    /// <summary>World direction of a piston's head face, its local face 0
    /// (<see cref="PartOrientation.WorldDirOfLocalFace"/>).</summary>
    private static int PistonHeadDir(GridPart piston)
        => PartOrientation.WorldDirOfLocalFace(piston.Rotation, piston.Mirrored, 0);

    // A piston can be ganged to others so they all move together. This section deals with
    // distinguishing which blueprints should be ganged together and which shouldn't.

    /// <summary>
    /// The pistons the balance drives off this one's keyboard input (see
    /// <see cref="ResolvePistonGang"/>), this piston included; just it when it is not in a gang. Read
    /// from topology rather than recorded.
    /// </summary>
    public static IReadOnlyList<string> PistonGangOf(GridBlueprint blueprint, string pistonInstanceId)
    {
        var graph = BlueprintContactGraph.Of(blueprint);
        if (!graph.IndexById.TryGetValue(pistonInstanceId, out var pistonIndex))
            return [pistonInstanceId];
        var gang = ResolvePistonGang(blueprint, graph, pistonIndex, out _);
        if (gang is null)
            return [pistonInstanceId];
        var ids = new string[gang.Count];
        for (int i = 0; i < gang.Count; i++)
            ids[i] = graph.Parts[gang[i]].Part.InstanceId;
        return ids;
    }

    /// <summary>
    /// The gang a piston's keyboard input drives — every gangable piston on the same axis whose ends
    /// land on the same two supports, pointing the same way or exactly opposite with its ends swapped.
    /// Null when the piston is not gangable, its ends don't resolve to two distinct supports, or fewer
    /// than two pistons remain. <paramref name="roots"/> is the support partition the gang was
    /// evaluated over, with every gang member removed.
    /// </summary>
    private static List<int>? ResolvePistonGang(GridBlueprint blueprint, BlueprintContactGraph graph, int pistonIndex, out int[] roots)
    {
        // Left empty on every early null return. Only a non-null gang comes with a meaningful
        // partition.
        roots = [];
        var piston = graph.Parts[pistonIndex].Part;
        // The piston asked about must itself be gangable, otherwise no gang is searched.
        if (!Gangable(piston))
            return null;
        var headDir = PistonHeadDir(piston);
        // Other gangable pistons on the same axis with both ends attached.
        var gang = new List<int>();
        var heads = new Dictionary<int, List<int>>();
        var bases = new Dictionary<int, List<int>>();
        // The piston itself passes this same filter and enters the first gang, provided it has
        // both ends.
        for (int i = 0; i < graph.Parts.Count; i++)
        {
            var info = graph.Parts[i];
            if (info.Def?.Piston is null || !Gangable(info.Part))
                continue;
            // Same axis only: matching parity admits both the same direction and the opposite one
            // here; the exact direction is checked later.
            if (PistonHeadDir(info.Part) % 2 != headDir % 2)
                continue;
            var head = new List<int>();
            var @base = new List<int>();
            CollectPistonEndParts(graph, i, head, @base);
            if (head.Count == 0 || @base.Count == 0)
                continue;
            // Every candidate starts in the gang and is excluded from the partition, so pistons in
            // parallel never bridge the supports.
            gang.Add(i);
            heads[i] = head;
            bases[i] = @base;
        }

        // A piston with an unattached end has no support pair to share.
        if (!heads.ContainsKey(pistonIndex))
            return null;
        // Shrink the gang to the pistons riding its two supports until it stops changing.
        while (true)
        {
            // Support partition with every gang member removed.
            var keep = new bool[graph.Parts.Count];
            // Marks gang members for exclusion; this is the exclusion array despite its name.
            foreach (var member in gang)
                keep[member] = true;
            // Compare each member's ends with the one the current gang must share (the piston's own).
            roots = ComponentRoots(blueprint, graph, keep, includeDockBonds: true, includeClippedOverlaps: true);
            // Both ends of this piston must each resolve to a single support and to two different
            // ones, otherwise there is no gang.
            var baseRoot = CommonRoot(roots, bases[pistonIndex]);
            var headRoot = CommonRoot(roots, heads[pistonIndex]);
            // Both ends resolving to the same support means the supports meet elsewhere, so no
            // gang can split them.
            if (baseRoot < 0 || headRoot < 0 || baseRoot == headRoot)
                return null;
            var tally = new List<int>(gang.Count);
            foreach (var member in gang)
            {
                var memberBase = CommonRoot(roots, bases[member]);
                var memberHead = CommonRoot(roots, heads[member]);
                // && binds tighter than ||. A member qualifies either with the same ends and the
                // same direction, or with swapped ends and the opposite direction ((headDir + 2) %
                // 4).
                if (memberBase == baseRoot && memberHead == headRoot
                    && PistonHeadDir(graph.Parts[member].Part) == headDir ||
                    memberBase == headRoot && memberHead == baseRoot
                    && PistonHeadDir(graph.Parts[member].Part) == (headDir + 2) % 4)
                    tally.Add(member);
            }

            // The gang only shrinks, and this piston always matches itself, so the loop ends. A
            // gang of this piston alone counts as none.
            if (tally.Count == gang.Count)
                return tally.Count < 2 ? null : tally;
            // Dropping members changes which parts are excluded, and that can merge supports. So
            // the partition is rebuilt and every survivor is checked again.
            gang = tally;
        }
    }

    /// <summary>Whether a piston can join a gang: it has no detach mode and its head is not released.</summary>
    private static bool Gangable(GridPart piston) => piston.PistonDetach == PistonDetachMode.Off && !piston.PistonHeadReleased;

    /// <summary>The one partition root every part named by a piston end shares, or -1 when the ends don't resolve
    /// to one.</summary>
    private static int CommonRoot(int[] roots, List<int> parts)
    {
        // Requires a non-empty list; callers pass only ends already known to have parts.
        var root = roots[parts[0]];
        for (int j = 1; j < parts.Count; j++)
        {
            if (roots[parts[j]] != root)
                return -1;
        }

        return root;
    }
}
