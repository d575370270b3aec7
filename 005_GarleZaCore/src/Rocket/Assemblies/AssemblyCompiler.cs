/*
 * Splits a placed craft blueprint into rigid segments and the bonds that join them, and caches the
 * result per blueprint. Compile skips empty crafts and otherwise goes through the memo to
 * CompileUncached. CompileUncached de-duplicates dock bonds, collects each joint's child side and
 * the fairing-shell contacts to cut, then calls Cut repeatedly. Cut partitions the craft into
 * chunks, picks the root chunk as segment 0, and builds one bond per joint, dock and mechanical
 * frame seam. A spanning tree over those bonds supplies the links. After each Cut, shell cuts that
 * leave a segment outside the linked tree are dropped, and the craft is cut again until none are
 * dropped.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Assemblies
{
    /// <summary>
    /// Cuts a placed craft at its revolute, piston and dock joints (and, for multi-frame crafts, at its frame seams)
    /// into a tree of segments (<see cref="Assembly"/>) joined by <see cref="StructureBond"/>s.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Joints bond their child side with a revolute or prismatic bond at the joint; recorded dock bonds become
    /// capture bonds (posed ports) or dock bonds pivoting midway between the two part centres; mechanical frame
    /// seams become welds.
    /// </para>
    /// <para>
    /// Fairing shells reached from a joint past its child side, and fairing shells of the child side touching the
    /// outside, are cut as well. Shell cuts whose two parts end up on opposite sides of an unlinked segment are
    /// dropped again and the craft is re-cut until no segment is stranded.
    /// </para>
    /// <para>
    /// <b>Root chunk:</b> a chunk carrying a Command part is preferred — with several, the one with the heaviest
    /// structural mass (<see cref="CraftMassByPart"/>). With no Command part the heaviest chunk (size tiebreak) wins.
    /// </para>
    /// </remarks>
    public static class AssemblyCompiler
    {
        /// <summary>
        /// Relative tolerance used by CompareMass: two sums count as equal when they differ by at
        /// most this fraction of the larger magnitude.
        /// </summary>
        const double SameMassRelativeTolerance = 1e-09;

        /// <summary>
        /// Memo keyed by blueprint that calls CompileUncached on a miss; Prime and IsPrimed pin and
        /// query entries in the same memo.
        /// </summary>
        static readonly BlueprintMemo<Assembly> Cache = new BlueprintMemo<Assembly>(CompileUncached);

        /// <summary>Cut a placed craft into its <see cref="Assembly"/>, cached per blueprint configuration.</summary>
        public static Assembly Compile(GridBlueprint builderGrid)
        {
            var parts = builderGrid.Parts;
            // A blueprint with no parts short-circuits to the shared empty assembly without
            // touching the cache.
            if (parts.Count == 0) return Assembly.Empty;
            return Cache.Get(builderGrid);
        }

        /// <summary>Pinned-cache lookup.</summary>
        public static bool IsPrimed(GridBlueprint blueprint) => Cache.IsPinned(blueprint);

        /// <summary>Pin a derived assembly to its blueprint.</summary>
        public static void Prime(GridBlueprint blueprint, Assembly assembly)
        { Cache.Pin(blueprint, assembly); }

        /// <summary>The whole cut pass. See <see cref="Compile"/>.</summary>
        static Assembly CompileUncached(GridBlueprint builderGrid)
        {
            // the dock bonds come from the normalized blueprint; everything else reads the placed one
            GridBlueprint normalized = DockSeamDeriver.Normalize(builderGrid);
            // Keep only the first recorded bond for each part pair that Mates reports as already
            // present, so a duplicate bond does not produce two dock bonds between the same parts.
            List<DockBond> bonds = new List<DockBond>(normalized.DockBonds.Count);
            foreach (DockBond bond in normalized.DockBonds)
            {
                // Linear scan over the bonds kept so far; cost is quadratic in the bond count,
                // which stays small per craft.
                bool seen = false;
                foreach (DockBond existing in bonds)
                    if (existing.Mates(bond.A, bond.B)) { seen = true; break; }
                if (!seen) bonds.Add(bond);
            }

            // Each entry pairs a non-weld joint with the set of part ids on its child side, as
            // reported by JointTopology. Cut and the shell pass below both iterate this list in
            // the same order.
            List<(GridPart, IReadOnlySet<string>)> jointChildSides = new List<(GridPart, IReadOnlySet<string>)>();
            foreach (GridPart part in builderGrid.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                // Parts that resolve to no definition, parts outside the Joint category, and weld
                // joints are never cut points.
                if (def?.Category != PartCategory.Joint || def.JointKind == JointKind.Weld) continue;
                IReadOnlySet<string> childSide = JointTopology.FlatChildSideOf(builderGrid, part.InstanceId);
                // A child side that is empty, or that holds every part except the joint (for
                // example 4 of 5 parts), would not split the craft, so that joint is ignored.
                if (childSide.Count <= 0 || childSide.Count >= builderGrid.Parts.Count - 1) continue;
                jointChildSides.Add((part, childSide));
            }
            // True when the craft's parts lie in more than one frame; only then are frame seams
            // cut and segment poses read.
            bool framed = PartFrames.SpansFrames(builderGrid);
            // With no joint, no dock bond and a single frame, there is nothing to cut and the
            // whole craft is one segment.
            if (jointChildSides.Count == 0 && bonds.Count == 0 && !framed)
                return Assembly.Of(builderGrid);

            // Pairs of part ids whose contact must not bond. Each pair is stored in both orders
            // because the partition predicate looks up (a, b) in whichever order the partitioner
            // passes them.
            HashSet<(string, string)> shellCuts = new HashSet<(string, string)>();

            foreach ((GridPart joint, IReadOnlySet<string> childSide) in jointChildSides)
            {
                // fairing shells reached from the joint without crossing its child side are cut from that side
                foreach (string shellId in ShellsReachedPastChild(builderGrid, joint, childSide))
                    foreach (string childPartId in childSide)
                    {
                        // Every child-side part is paired with every shell found past it, so the
                        // shell cannot hold onto the child side through any contact.
                        shellCuts.Add((childPartId, shellId));
                        shellCuts.Add((shellId, childPartId));
                    }
                // child-side fairing shells touching parts outside the child side are cut at that contact too
                foreach ((string panelId, string shellId) in ChildShellsTouchingParent(builderGrid, joint, childSide))
                {
                    // Stored as (shell, outside part) and its reverse; ChildShellsTouchingParent
                    // returns pairs with the child-side shell first.
                    shellCuts.Add((shellId, panelId));
                    shellCuts.Add((panelId, shellId));
                }
            }

            Assembly assembly;
            // Each pass either removes at least one shell cut or stops. The set is finite, so the
            // loop ends, in the worst case once no shell cuts remain.
            do
            {
                assembly = Cut(builderGrid, bonds, jointChildSides, framed, shellCuts);
            } while (KeepStrandingShellWelds(assembly, shellCuts));
            return assembly;
        }

        /// <summary>
        /// Drops every shell cut whose two parts landed on opposite sides of the linked tree (one in a segment the
        /// links reach, one in a stranded segment); true when any cut was dropped and the craft must be cut again.
        /// </summary>
        static bool KeepStrandingShellWelds(Assembly assembly, HashSet<(string, string)> shellCuts)
        {
            // No shell cuts means nothing can be dropped. With at least segments minus one links
            // every segment is already in the tree, so nothing is stranded.
            if (shellCuts.Count == 0 || assembly.Links.Count >= assembly.Segments.Count - 1) return false;
            bool[] linked = new bool[assembly.Segments.Count];
            // Segment 0 is the root and is linked by definition; every other segment counts as
            // linked only if some link names it as its child.
            linked[0] = true;
            foreach (AssemblyLink link in assembly.Links)
                linked[link.ChildSegment] = true;
            bool removed = false;
            // Iterate a copy because the set is modified in the loop. Both orders of a pair are
            // visited, so a dropped cut loses both entries in the same pass.
            foreach ((string a, string b) in new List<(string, string)>(shellCuts))
            {
                int segA = assembly.SegmentOf(a);
                int segB = assembly.SegmentOf(b);
                // Ids that belong to no segment (SegmentOf below zero) are left alone. Only a pair
                // split between a linked and an unlinked segment is dropped.
                if (segA >= 0 && segB >= 0 && linked[segA] != linked[segB])
                    removed |= shellCuts.Remove((a, b));
            }
            return removed;
        }

        /// <summary>One cut of the craft with the given shell cuts, plus every joint, dock and frame-seam cut.</summary>
        static Assembly Cut(GridBlueprint builderGrid, List<DockBond> matedPairs,
            List<(GridPart, IReadOnlySet<string>)> jointChildSides, bool framed, HashSet<(string, string)> shellCuts)
        {
            // Start from a copy so the caller's shell-cut set is not modified by the joint, dock
            // and seam cuts added here.
            HashSet<(string, string)> cutPairs = new HashSet<(string, string)>(shellCuts);
            foreach ((GridPart joint, IReadOnlySet<string> childSide) in jointChildSides)
            {
                // contacts between the joint and its child side are the spoke the joint bond replaces
                foreach (string childPartId in childSide)
                {
                    // Cut the joint from every child-side part, not only the ones it touches, so
                    // the joint stays with the parent side and the child side forms its own chunk.
                    cutPairs.Add((joint.InstanceId, childPartId));
                    cutPairs.Add((childPartId, joint.InstanceId));
                }
            }
            foreach (DockBond bond in matedPairs)
            {
                cutPairs.Add((bond.A, bond.B));
                cutPairs.Add((bond.B, bond.A));
            }

            // frame seams are always cut; the mechanical ones are welded back below
            List<BlueprintContactGraph.Contact> runtimeSeamContacts = null;
            // Seam detection walks every contact of the contact graph and keeps only those whose
            // two parts carry different FrameIds.
            if (framed)
            {
                BlueprintContactGraph runtimeGraph = BlueprintContactGraph.Of(builderGrid);
                for (int i = 0; i < runtimeGraph.Contacts.Count; i++)
                {
                    BlueprintContactGraph.Contact contact = runtimeGraph.Contacts[i];
                    BlueprintContactGraph.PartInfo pa = runtimeGraph.Parts[contact.A];
                    BlueprintContactGraph.PartInfo pb = runtimeGraph.Parts[contact.B];
                    GridPart a = pa.Part; GridPart b = pb.Part;
                    if (a.FrameId == b.FrameId) continue;
                    // A seam contact is remembered for welding only if it was not already cut by a
                    // joint, dock or shell and its faces form a mechanical pair. Checking before
                    // adding it to cutPairs keeps an earlier cut from also producing a weld.
                    if (!cutPairs.Contains((a.InstanceId, b.InstanceId)) &&
                        FrameSeamBonds(runtimeGraph, i))
                    {
                        (runtimeSeamContacts ??= new List<BlueprintContactGraph.Contact>()).Add(contact);
                    }
                    // The seam is cut either way, so every frame becomes its own chunk; mechanical
                    // seams get their rigidity back as weld bonds below.
                    cutPairs.Add((a.InstanceId, b.InstanceId)); cutPairs.Add((b.InstanceId, a.InstanceId));
                }
            }

            // Two parts bond across a face unless the pair was cut; the part definitions, face
            // kinds and face pair are ignored here.
            VesselPartitioner.FaceBondPredicate bonded =
                (GridPart aPart, PartDef _, FaceKind _, GridPart bPart, PartDef _, FaceKind _, FacePair _)
                    => !cutPairs.Contains((aPart.InstanceId, bPart.InstanceId));
            List<HashSet<string>> groups = VesselPartitioner.Partition(builderGrid, bonded);
            // One chunk means no cut separated anything, so the craft is returned whole and no
            // bonds are built.
            if (groups.Count <= 1) return Assembly.Of(builderGrid);  // no joints landed — stay whole

            // the root chunk becomes segment 0; the others follow in partition order
            HashSet<string> parentGroup = ChooseRootGroup(builderGrid, groups);

            // Maps each part id to its segment index: 0 for the root chunk, then 1, 2, ... in
            // partition order, skipping the root.
            Dictionary<string, int> groupOf = new Dictionary<string, int>();
            List<HashSet<string>> orderedGroups = new List<HashSet<string>> { parentGroup };
            foreach (HashSet<string> group in groups)
                if (!ReferenceEquals(group, parentGroup)) orderedGroups.Add(group);
            for (int g = 0; g < orderedGroups.Count; g++)
                foreach (string id in orderedGroups[g]) groupOf[id] = g;

            // Each segment's origin is its own bounds centre, so every pivot below is stored
            // relative to that centre with Y flipped.
            GridBlueprint[] segments = new GridBlueprint[orderedGroups.Count];
            Vec2D[] segmentCentres = new Vec2D[orderedGroups.Count];
            FramePose[] segmentPoses;
            {
                var chunkParts = new List<GridPart>[orderedGroups.Count];
                for (int g = 0; g < orderedGroups.Count; g++)
                    chunkParts[g] = new List<GridPart>(orderedGroups[g].Count);
                // Walking builderGrid.Parts keeps each segment's parts in the craft's original
                // order; ids that belong to no group are dropped.
                foreach (GridPart part in builderGrid.Parts)
                    if (groupOf.TryGetValue(part.InstanceId, out int g))
                        chunkParts[g].Add(part);
                for (int g = 0; g < orderedGroups.Count; g++)
                {
                    segments[g] = new GridBlueprint
                    {
                        Name = builderGrid.Name,
                        Parts = chunkParts[g],
                        // decals and stages stay on the root segment
                        Decals = g == 0 ? builderGrid.Decals : System.Array.Empty<GarleZa.Core.Rocket.Decal.Decal>(),
                        Stages = g == 0 ? builderGrid.Stages : System.Array.Empty<StageSpec>(),
                    };
                    segmentCentres[g] = BlueprintBoundsCentre(segments[g]);
                }

                // A segment's pose is the pose of its first part. In a single-frame craft every
                // pose is identity and SameGrid treats all segments as one frame.
                segmentPoses = new FramePose[orderedGroups.Count];
                for (int g = 0; g < orderedGroups.Count; g++)
                    segmentPoses[g] = framed && segments[g].Parts.Count > 0
                        ? builderGrid.PoseOf(segments[g].Parts[0]) : FramePose.Identity;

                List<StructureBond> carvedBonds = new List<StructureBond>();
                foreach ((GridPart joint, IReadOnlySet<string> childSide) in jointChildSides)
                {
                    PartDef jointDef = PartCatalog.Resolve(joint);
                    // The joint itself is never in its own child side, so it lands in the parent
                    // segment of the bond.
                    int parentSeg = groupOf[joint.InstanceId];
                    // Returns null when no child-side part ended up in another segment, for
                    // example when a shell or seam cut merged it back; such joints get no bond.
                    GridPart childGridPart = FirstAdjacentChildPart(builderGrid, joint, childSide, groupOf, parentSeg);
                    if (childGridPart == null) continue;
                    int childSeg = groupOf[childGridPart.InstanceId];

                    // Prismatic joints pivot at the head centre and slide along the piston axis;
                    // every other joint kind becomes a revolute bond at the joint's centre.
                    if (jointDef.JointKind == JointKind.Prismatic)
                    {
                        // headCentre is in builder metres; axis is already flipped into the flight
                        // frame.
                        var (headCentre, axis) = PistonHeadAndAxis(joint, jointDef);
                        carvedBonds.Add(new StructureBond
                        {
                            Kind = BondKind.Prismatic,
                            ParentPartId = joint.InstanceId,
                            ChildPartId = childGridPart.InstanceId,
                            PivotParent = BuilderToSegment(headCentre, segmentCentres[parentSeg]),
                            PivotChild = PoseToSegment(headCentre, parentSeg, childSeg),
                            RestAngle = AngleBetween(parentSeg, childSeg),
                            Axis = axis,
                        });
                    }
                    else
                    {
                        // The revolute pin sits at the joint part's geometric centre.
                        Vec2D pivot = PartCentreBuilderMetres(joint, jointDef);
                        carvedBonds.Add(new StructureBond
                        {
                            Kind = BondKind.Revolute,
                            ParentPartId = joint.InstanceId,
                            ChildPartId = childGridPart.InstanceId,
                            PivotParent = BuilderToSegment(pivot, segmentCentres[parentSeg]),
                            PivotChild = PoseToSegment(pivot, parentSeg, childSeg),
                            RestAngle = AngleBetween(parentSeg, childSeg),
                        });
                    }
                }

                // Dock bonds come from the normalized blueprint's de-duplicated list, with A taken
                // as parent and B as child.
                foreach (DockBond bond in matedPairs)
                {
                    // Skip docks whose parts are in no segment or ended up in the same segment,
                    // since no cut separates them.
                    if (!groupOf.TryGetValue(bond.A, out int parentSeg) ||
                        !groupOf.TryGetValue(bond.B, out int childSeg) || parentSeg == childSeg) continue;
                    GridPart parentGridPart = builderGrid.ByInstanceId(bond.A);
                    GridPart childGridPart = builderGrid.ByInstanceId(bond.B);
                    PartDef parentDef = PartCatalog.Resolve(parentGridPart);
                    PartDef childDef = PartCatalog.Resolve(childGridPart);

                    if (bond.HasPose)
                    {
                        // a capture: the holder keeps the port at the bond's offset and angle, pivoting on the
                        // port's centre
                        bool portIsB = bond.PosedPort == bond.B;
                        int holderSeg = portIsB ? parentSeg : childSeg;
                        int portSeg = portIsB ? childSeg : parentSeg;
                        string holderId = portIsB ? bond.A : bond.B;
                        string portId = portIsB ? bond.B : bond.A;
                        GridPart portGridPart = portIsB ? childGridPart : parentGridPart;
                        PartDef portDef = portIsB ? childDef : parentDef;
                        // Both pivots start at the port's centre. The holder side adds the
                        // recorded offset, so at rest the port sits at that offset and at the
                        // bond's angle.
                        Vec2D portPivot = PartCentreBuilderMetres(portGridPart, portDef);
                        carvedBonds.Add(new StructureBond
                        {
                            Kind = BondKind.Capture,
                            ParentPartId = holderId,
                            ChildPartId = portId,
                            PivotParent = BuilderToSegment(portPivot, segmentCentres[holderSeg])
                                          + new Vec2D(bond.OffsetX, bond.OffsetY),
                            PivotChild = BuilderToSegment(portPivot, segmentCentres[portSeg]),
                            RestAngle = bond.AngleRad,
                        });
                        // A capture replaces the plain dock bond for this pair.
                        continue;
                    }
                    // pivot on the connection: midway between the two parts' centres, expressed in each chunk
                    Vec2D parentCentre = PartCentreBuilderMetres(parentGridPart, parentDef);
                    // Part centres are in the builder metres of each part's own frame, so the
                    // child centre is moved into the parent's frame before averaging.
                    Vec2D childCentre = PartCentreBuilderMetres(childGridPart, childDef);
                    // When both segments lie in the same frame no mapping is needed. Otherwise the
                    // point is taken into world space by the child pose and back out by the
                    // inverse parent pose.
                    if (!SameGrid(segments[parentSeg], segments[childSeg]))
                        childCentre = segmentPoses[parentSeg].ApplyInverse(segmentPoses[childSeg].Apply(childCentre));
                    // Example: parent centre (0, 0) and child centre (2, 0) give a dock pivot at
                    // (1, 0).
                    Vec2D dockPivot = (parentCentre + childCentre) * 0.5;
                    carvedBonds.Add(new StructureBond
                    {
                        Kind = BondKind.Dock,
                        ParentPartId = bond.A,
                        ChildPartId = bond.B,
                        PivotParent = BuilderToSegment(dockPivot, segmentCentres[parentSeg]),
                        PivotChild = PoseToSegment(dockPivot, parentSeg, childSeg),
                        RestAngle = AngleBetween(parentSeg, childSeg),
                    });
                }

                // one weld per mechanical frame-seam contact, in a deterministic order
                if (runtimeSeamContacts != null)
                {
                    // Seam contacts came from a separately fetched graph; they are read here
                    // through a fresh BlueprintContactGraph.Of call for the same blueprint.
                    BlueprintContactGraph graph = BlueprintContactGraph.Of(builderGrid);
                    // Sorting by part A's id, then part B's id, both ordinal, fixes the weld order
                    // regardless of the graph's contact order.
                    runtimeSeamContacts.Sort((x, y) =>
                    {
                        int c = string.CompareOrdinal(graph.Parts[x.A].Part.InstanceId,
                            graph.Parts[y.A].Part.InstanceId);
                        return c != 0 ? c : string.CompareOrdinal(graph.Parts[x.B].Part.InstanceId,
                            graph.Parts[y.B].Part.InstanceId);
                    });
                    foreach (BlueprintContactGraph.Contact contact in runtimeSeamContacts)
                    {
                        GridPart a = graph.Parts[contact.A].Part;
                        GridPart b = graph.Parts[contact.B].Part;
                        // A seam whose parts were merged into one segment, or that touches a part
                        // in no segment, needs no weld.
                        if (!groupOf.TryGetValue(a.InstanceId, out int parentSeg) ||
                            !groupOf.TryGetValue(b.InstanceId, out int childSeg) || parentSeg == childSeg)
                            continue;

                        // The weld pivot sits at part A's centre, and A is always the parent side
                        // of the weld.
                        Vec2D seam = PartCentreBuilderMetres(a, graph.Parts[contact.A].Def);
                        carvedBonds.Add(new StructureBond
                        {
                            Kind = BondKind.Weld,
                            ParentPartId = a.InstanceId,
                            ChildPartId = b.InstanceId,
                            // overlap welds carry no face direction
                            ParentFaceDir = contact.Overlap ? -1 : contact.AFace,
                            ChildFaceDir = contact.Overlap ? -1 : contact.BFace,
                            Clipped = contact.Overlap,
                            PivotParent = BuilderToSegment(seam, segmentCentres[parentSeg]),
                            PivotChild = PoseToSegment(seam, parentSeg, childSeg),
                            RestAngle = AngleBetween(parentSeg, childSeg),
                        });
                    }
                }

                // Every carved bond is kept in Bonds, but only the bonds the spanning tree selects
                // become Links; the rest stay as extra constraints.
                StructureSpanningTree.Result tree = StructureSpanningTree.Derive(segments, carvedBonds);
                return new Assembly { Segments = segments, Links = tree.Links, Bonds = carvedBonds };
            }

            // Expresses a builder-metre point given in segment from's frame in segment to's local
            // coordinates. The point is mapped between frames first when the two segments lie in
            // different frames.
            Vec2D PoseToSegment(Vec2D builderMetres, int from, int to)
            {
                // Example: with equal poses the mapping changes nothing, and only the centre
                // subtraction and Y flip apply.
                if (from != to && !SameGrid(segments[from], segments[to]))
                    builderMetres = segmentPoses[to].ApplyInverse(segmentPoses[from].Apply(builderMetres));
                return BuilderToSegment(builderMetres, segmentCentres[to]);
            }

            // Rest angle of the child relative to the parent, in radians within (−π, π]; zero when
            // both segments share a frame.
            double AngleBetween(int parent, int child)
            {
                if (SameGrid(segments[parent], segments[child])) return 0;
                return NormalizeRad(segmentPoses[child].AngleRad - segmentPoses[parent].AngleRad);
            }
        }

        /// <summary>
        /// An empty segment counts as sharing every frame, so the pose mapping is skipped for it.
        /// </summary>
        static bool SameGrid(GridBlueprint a, GridBlueprint b)
            => a.Parts.Count == 0 || b.Parts.Count == 0 || a.Parts[0].FrameId == b.Parts[0].FrameId;

        /// <summary>
        /// Wraps an angle into (−π, π]. Example: 3π/2 gives −π/2. An exact −π, which IEEERemainder
        /// can return, becomes π.
        /// </summary>
        static double NormalizeRad(double angle)
        {
            angle = Math.IEEERemainder(angle, Math.PI * 2.0);
            // IEEERemainder yields values in [−π, π]; this moves the lower endpoint up so each
            // angle has exactly one representation.
            if (angle <= -Math.PI) angle += Math.PI * 2.0;
            return angle;
        }

        /// <summary>
        /// True only when the two parts' faces at this contact resolve to a face pair and that pair
        /// is mechanical. A seam that fails either test is cut without a weld.
        /// </summary>
        static bool FrameSeamBonds(BlueprintContactGraph graph, int contactIndex)
        {
            BlueprintContactGraph.Contact contact = graph.Contacts[contactIndex];
            BlueprintContactGraph.PartInfo a = graph.Parts[contact.A];
            BlueprintContactGraph.PartInfo b = graph.Parts[contact.B];
            // Whether the graph marks this contact's faces as bonding; passed through to the face
            // resolution.
            bool bonds = graph.FaceBonds(contactIndex);
            return VesselPartitioner.TryContactFaces(in a, in b, contact.AFace, contact.BFace,
                       contact.Overlap, bonds, out FaceKind aFace, out FaceKind bFace, out FacePair pair) &&
                   VesselPartitioner.MechanicalPair(a.Part, a.Def, aFace, b.Part, b.Def, bFace, pair);
        }

        /// <summary>
        /// The chunk riding in the root segment. Any chunk with a Command part outranks every chunk without one;
        /// among Command chunks the heaviest structural mass (<see cref="CraftMassByPart"/>) wins, ties broken by
        /// <see cref="HeavierGroup"/> over the chunk's own mass. Without a Command chunk the heaviest chunk wins.
        /// </summary>
        static HashSet<string> ChooseRootGroup(GridBlueprint grid, List<HashSet<string>> groups)
        {
            // Two running winners: the best chunk of any kind, and the best chunk holding a
            // Command part. The Command winner is returned if there is one.
            HashSet<string> bestCommand = null;
            // Starts at negative infinity so the first Command chunk always wins its first
            // comparison, even with a craft mass of zero.
            double bestCommandMass = double.NegativeInfinity;
            double bestCommandCarveMass = 0.0;
            HashSet<string> bestAny = null;
            double bestAnyMass = 0.0;
            Dictionary<string, double> craftPairMass = null;

            foreach (HashSet<string> group in groups)
            {
                double mass = GroupMassEstimate(grid, group);
                if (bestAny == null || HeavierGroup(mass, group.Count, bestAnyMass, bestAny.Count))
                {
                    bestAny = group;
                    bestAnyMass = mass;
                }

                if (!ContainsCommandPart(grid, group)) continue;
                // Craft masses are computed once, lazily, only when a Command chunk is found.
                craftPairMass ??= CraftMassByPart(grid);
                // Every part of a chunk maps to the same craft group value, so the first id found
                // in the table gives the chunk's craft mass. If none is found it stays zero.
                double craftMass = 0.0;
                foreach (string id in group)
                    if (craftPairMass.TryGetValue(id, out craftMass)) break;
                // Craft masses are compared exactly; only on an exact tie does the chunk's own
                // mass, with tolerance, and then its part count decide.
                if (bestCommand == null || craftMass > bestCommandMass
                    || (craftMass == bestCommandMass && HeavierGroup(mass, group.Count, bestCommandCarveMass,
                        bestCommand.Count)))
                {
                    bestCommand = group;
                    bestCommandMass = craftMass;
                    bestCommandCarveMass = mass;
                }
            }

            // With no Command chunk the heaviest chunk by estimated mass wins, then the larger
            // one. If every comparison ties, the earliest in partition order stays.
            return bestCommand ?? bestAny;
        }

        /// <summary>
        /// True when the first chunk is strictly heavier (<see cref="CompareMass"/>), or of equal mass and larger.
        /// </summary>
        static bool HeavierGroup(double mass, int count, double otherMass, int otherCount)
        {
            // Example: masses 100 and 100.00000001 differ by 1e-8, below 1e-9 × 100 = 1e-7, so
            // they count as equal and the part counts decide.
            int massCmp = CompareMass(mass, otherMass);
            return massCmp != 0 ? massCmp > 0 : count > otherCount;
        }

        /// <summary>Sum of <see cref="PartMassEstimate"/> in the <paramref name="group"/>.</summary>
        static double GroupMassEstimate(GridBlueprint grid, HashSet<string> group)
        {
            double sum = 0.0;
            foreach (GridPart part in grid.Parts)
            {
                if (!group.Contains(part.InstanceId)) continue;
                PartDef def = PartCatalog.Resolve(part);
                if (def != null) sum += PartMassEstimate(part, def);
            }
            return sum;
        }

        /// <summary>
        /// Compares two chunk masses with a relative tolerance, so sums that differ only by floating-point
        /// rounding count as equal.
        /// </summary>
        internal static int CompareMass(double a, double b)
        {
            // The tolerance scales with the larger magnitude. With both masses zero it is zero,
            // and equal zeros still compare as 0.
            double tolerance = SameMassRelativeTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
            if (Math.Abs(a - b) <= tolerance) return 0;
            return a < b ? -1 : 1;
        }

        /// <summary>
        /// For every part, the mass of the structurally connected group it belongs to, with recorded dock bonds
        /// treated as separations.
        /// </summary>
        static Dictionary<string, double> CraftMassByPart(GridBlueprint grid)
        {
            // Reads the placed blueprint's own dock bonds, not the normalized ones CompileUncached
            // uses for cutting.
            IReadOnlyList<DockBond> recorded = grid.DockBonds;
            // Joint, shell and seam cuts are ignored here; only recorded docks separate crafts, so
            // a jointed craft counts as one mass.
            VesselPartitioner.FaceBondPredicate structural =
                (GridPart aPart, PartDef _, FaceKind _, GridPart bPart, PartDef _, FaceKind _, FacePair _) =>
                {
                    for (int i = 0; i < recorded.Count; i++)
                        if (recorded[i].Mates(aPart.InstanceId, bPart.InstanceId)) return false;
                    return true;
                };
            // Each resulting group is one craft; every part in it is assigned that craft's total
            // estimated mass.
            List<HashSet<string>> groups = VesselPartitioner.Partition(grid, structural);
            Dictionary<string, int> groupOf = new Dictionary<string, int>();
            for (int g = 0; g < groups.Count; g++)
                foreach (string id in groups[g]) groupOf[id] = g;

            double[] groupMass = new double[groups.Count];
            foreach (GridPart part in grid.Parts)
            {
                if (!groupOf.TryGetValue(part.InstanceId, out int g)) continue;
                PartDef def = PartCatalog.Resolve(part);
                if (def != null) groupMass[g] += PartMassEstimate(part, def);
            }

            // Only ids that landed in some partition group get an entry; ChooseRootGroup treats a
            // missing entry as zero craft mass.
            Dictionary<string, double> byPart = new Dictionary<string, double>(groupOf.Count);
            foreach ((string id, int g) in groupOf)
                byPart[id] = groupMass[g];
            return byPart;
        }

        /// <summary>
        /// True when any id in the group resolves to a Command-category part; unknown ids and
        /// unresolved parts are skipped.
        /// </summary>
        static bool ContainsCommandPart(GridBlueprint grid, HashSet<string> group)
        {
            foreach (string id in group)
            {
                GridPart part = grid.ByInstanceId(id);
                PartDef def = part == null ? null : PartCatalog.Resolve(part);
                if (def?.Category == PartCategory.Command) return true;
            }

            return false;
        }

        /// <summary>Untapered dry mass plus, for fuel tanks, the propellant actually loaded.</summary>
        internal static double PartMassEstimate(GridPart part, PartDef def)
        {
            // The override capacity ratio scales tank capacity; it is read before the fuel check
            // even though only fuel parts use it.
            double capacityRatio = TankTaperResolver.OverrideCapacityRatio(def, part);
            double hull = Math.Max(0.0, TankTaperResolver.UntaperedDryMass(part, def));
            // Example: capacity 100, ratio 1, fill 0.5 and multiplier 1 add 50 to the hull mass.
            // Each term is clamped at zero before being added.
            if (def.Category == PartCategory.Fuel)
                hull += Math.Max(0.0, def.FuelCapacity * capacityRatio
                          * part.TankFillFraction
                          * SolidPropellant.CapacityMultiplier(part, def));
            return hull;
        }

        /// <summary>
        /// Every fairing part reached from the joint through contacts, fairing wraps and dock bonds without
        /// entering the joint's child side.
        /// </summary>
        static HashSet<string> ShellsReachedPastChild(GridBlueprint grid, GridPart joint,
            IReadOnlySet<string> childSide)
        {
            // Breadth-first search from the joint that never enters the child side. It collects
            // every Fairing-category part it reaches along the way.
            HashSet<string> shells = new HashSet<string>();
            BlueprintContactGraph graph = BlueprintContactGraph.Of(grid);
            // A joint missing from the contact graph reaches nothing, so no shells are cut for it.
            if (!graph.IndexById.TryGetValue(joint.InstanceId, out int root)) return shells;
            IReadOnlyList<BlueprintContactGraph.PartInfo> parts = graph.Parts;
            // Extra edges beyond contacts: fairing-to-payload wraps and dock bonds, both stored in
            // both directions. Dock ids missing from the graph are skipped.
            Dictionary<int, List<int>> edges = new Dictionary<int, List<int>>();
            foreach (BlueprintContactGraph.FairingWrap wrap in graph.FairingWraps)
            {
                AddEdge(edges, wrap.Fairing, wrap.Payload);
                AddEdge(edges, wrap.Payload, wrap.Fairing);
            }
            foreach (DockBond bond in grid.DockBonds)
            {
                if (!graph.IndexById.TryGetValue(bond.A, out int a) ||
                    !graph.IndexById.TryGetValue(bond.B, out int b))
                    continue;
                AddEdge(edges, a, b);
                AddEdge(edges, b, a);
            }
            // The root is marked before it is enqueued, so Visit never queues it a second time.
            bool[] seen = new bool[parts.Count];
            seen[root] = true;
            Queue<int> queue = new Queue<int>();
            // Parts on the child side are never marked or queued, which is what keeps the search
            // on the joint's far side.
            void Visit(int index)
            {
                if (seen[index] || childSide.Contains(parts[index].Part.InstanceId)) return;
                seen[index] = true;
                queue.Enqueue(index);
            }
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                // Shells are recorded when dequeued, so a fairing is included even if it is
                // reached only through a wrap or a dock edge.
                if (parts[index].Def?.Category == PartCategory.Fairing)
                    shells.Add(parts[index].Part.InstanceId);
                foreach (int contactIndex in graph.ContactIndicesForPart(index))
                {
                    BlueprintContactGraph.Contact c = graph.Contacts[contactIndex];
                    BlueprintContactGraph.PartInfo pa = parts[c.A];
                    BlueprintContactGraph.PartInfo pb = parts[c.B];
                    // A contact is crossed whenever its faces resolve, whether or not they bond,
                    // so shells reached across non-bonding contacts are cut too.
                    if (VesselPartitioner.TryContactFaces(in pa, in pb, c.AFace, c.BFace,
                            c.Overlap, graph.FaceBonds(contactIndex), out _, out _, out _))
                        Visit(c.A == index ? c.B : c.A);
                }
                // After the contacts, follow this part's wrap and dock edges.
                if (edges.TryGetValue(index, out List<int> reached))
                    foreach (int next in reached) Visit(next);
            }
            return shells;
        }

        /// <summary>Every contact between a child-side fairing part and a part outside the child side (other than the joint).</summary>
        static List<(string, string)> ChildShellsTouchingParent(GridBlueprint grid, GridPart joint,
            IReadOnlySet<string> childSide)
        {
            // Unlike the search above, any contact counts here without a face check. Pairs are
            // returned as (child-side fairing, outside part).
            var pairs = new List<(string, string)>();
            BlueprintContactGraph graph = BlueprintContactGraph.Of(grid);
            IReadOnlyList<BlueprintContactGraph.PartInfo> parts = graph.Parts;
            for (int i = 0; i < parts.Count; i++)
            {
                BlueprintContactGraph.PartInfo inner = parts[i];
                if (inner.Def?.Category != PartCategory.Fairing) continue;
                if (!childSide.Contains(inner.Part.InstanceId)) continue;
                foreach (int contactIndex in graph.ContactIndicesForPart(i))
                {
                    BlueprintContactGraph.Contact c = graph.Contacts[contactIndex];
                    GridPart outside = parts[c.A == i ? c.B : c.A].Part;
                    // The joint's own contacts with the child side are already cut as spokes in
                    // Cut.
                    if (outside.InstanceId == joint.InstanceId) continue;
                    if (childSide.Contains(outside.InstanceId)) continue;
                    pairs.Add((inner.Part.InstanceId, outside.InstanceId));
                }
            }
            return pairs;
        }

        static void AddEdge(Dictionary<int, List<int>> edges, int from, int to)
        {
            if (!edges.TryGetValue(from, out List<int> targets))
                edges[from] = targets = new List<int>();
            targets.Add(to);
        }

        /// <summary>
        /// The child part a joint bonds: a part of the joint's child side outside the joint's own chunk, picked
        /// deterministically — rigid plane spoke first, rigid overlap spoke second, any child-side part last.
        /// </summary>
        static GridPart FirstAdjacentChildPart(GridBlueprint grid, GridPart joint, IReadOnlySet<string> childSide,
            Dictionary<string, int> groupOf, int parentSeg)
        {
            // Candidates are ranked by tier, and within a tier the lowest ordinal instance id
            // wins. The tiers are rigid plane contacts with the joint, then rigid overlap
            // contacts, then any child-side part in another segment.
            BlueprintContactGraph graph = BlueprintContactGraph.Of(grid);
            GridPart planeSpokeChoice = null;
            GridPart overlapSpokeChoice = null;
            // When the joint is in the graph, spoke candidates come from its rigid contacts and
            // the footprint test below is skipped.
            bool jointInGraph = graph.IndexById.TryGetValue(joint.InstanceId, out int jointIndex);
            if (jointInGraph)
                foreach (int contactIndex in graph.ContactIndicesForPart(jointIndex))
                {
                    // Only contacts JointTopology reports as rigid joins can be spokes.
                    if (!JointTopology.JoinsRigidly(graph, contactIndex)) continue;
                    BlueprintContactGraph.Contact contact = graph.Contacts[contactIndex];
                    GridPart other = graph.Parts[contact.A == jointIndex ? contact.B : contact.A].Part;
                    if (!childSide.Contains(other.InstanceId) || !groupOf.TryGetValue(other.InstanceId, out int otherSeg))
                        continue;
                    // A child-side part that stayed in the joint's own segment cannot carry a bond
                    // between two segments.
                    if (otherSeg != parentSeg)
                    {
                        if (contact.Overlap) overlapSpokeChoice = OrdinalFirst(overlapSpokeChoice, other);
                        else planeSpokeChoice = OrdinalFirst(planeSpokeChoice, other);
                    }
                }

            // without the joint in the contact graph, a face-adjacent footprint stands in for the spoke; a piston
            // only counts the face its head sits on
            PartDef jointDef = PartCatalog.Resolve(joint);
            (double ax, double ay, double aw, double ah) jointCells = FootprintCells(joint, jointDef);
            // For a piston, local face 0 mapped to a world face direction; -1 lets
            // BoxesFaceAdjacent accept any face.
            int pistonHeadFace = jointDef.Piston != null
                ? PartOrientation.WorldDirOfLocalFace(joint.Rotation, joint.Mirrored, 0)
                : -1;
            // Collected even when the joint is in the graph, so a joint with no rigid spoke still
            // bonds to some child-side part.
            GridPart fallbackChoice = null;
            foreach (string childId in childSide)
            {
                if (!groupOf.TryGetValue(childId, out int childSeg) || childSeg == parentSeg) continue;
                GridPart candidate = grid.ByInstanceId(childId);
                PartDef candidateDef = candidate == null ? null : PartCatalog.Resolve(candidate);
                if (candidate == null || candidateDef == null) continue;
                fallbackChoice = OrdinalFirst(fallbackChoice, candidate);
                // With the joint in the graph, only the fallback is updated; the footprint test is
                // for joints the graph does not index.
                if (jointInGraph) continue;
                (double bx, double by, double bw, double bh) childCells = FootprintCells(candidate, candidateDef);
                // A face-abutting footprint counts as a plane spoke; for a piston only the head
                // face qualifies.
                if (BoxesFaceAdjacent(jointCells.ax, jointCells.ay, jointCells.aw, jointCells.ah,
                        childCells.bx, childCells.by, childCells.bw, childCells.bh, pistonHeadFace))
                    planeSpokeChoice = OrdinalFirst(planeSpokeChoice, candidate);
            }

            // Null only when no child-side part in another segment resolves to a definition.
            return planeSpokeChoice ?? overlapSpokeChoice ?? fallbackChoice;
        }

        /// <summary>
        /// Keeps whichever of the two parts has the smaller ordinal instance id; a null current
        /// best is replaced.
        /// </summary>
        static GridPart OrdinalFirst(GridPart best, GridPart part)
        {
            if (best != null && string.CompareOrdinal(part.InstanceId, best.InstanceId) >= 0) return best;
            return part;
        }


        /// <summary>
        /// Footprint as (x, y, width, height) in grid cells, with width and height taken from
        /// PartOrientation.CellSize for non-Precise parts.
        /// </summary>
        static (double ax, double ay, double aw, double ah) FootprintCells(GridPart part, PartDef def)
        {
            // a Precise piece uses its exact fractional footprint
            if (part.Precise) return PartPlacement.RectCells(def, part);
            // Non-Precise parts start at their integer grid cell.
            var (w, h) = PartOrientation.CellSize(part, def);
            return (part.GridX, part.GridY, w, h);
        }

        /// <summary>
        /// Whether two cell footprints abut edge to edge with overlapping spans; with
        /// <paramref name="aFaceDir"/> 0–3 only that face of A counts.
        /// </summary>
        static bool BoxesFaceAdjacent(double ax, double ay, double aw, double ah, double bx, double by, double bw,
            double bh, int aFaceDir = -1)
        {
            // Tolerance for fractional Precise footprints: edges within 1e-4 cells count as
            // touching.
            const double eps = 1e-4;
            // Spans must overlap by more than eps, so boxes that only meet at a corner are not
            // adjacent.
            bool xOv = ax < bx + bw - eps && bx < ax + aw - eps, yOv = ay < by + bh - eps && by < ay + ah - eps;
            // yFlush: B sits on A's top edge (face 0). xFlush: B sits on A's right edge (face 1).
            // Example: A (0,0,2,1) and B (1,1,2,1) are yFlush.
            bool yFlush = Math.Abs(ay + ah - by) <= eps && xOv, xFlush = Math.Abs(ax + aw - bx) <= eps && yOv;
            bool ySink = Math.Abs(by + bh - ay) <= eps && xOv, xSink = Math.Abs(bx + bw - ax) <= eps && yOv;
            // Directions 0 to 3 are +Y, +X, −Y and −X of A, matching the outward vectors used for
            // pistons. Any other value accepts all four faces.
            return aFaceDir switch
            {
                0 => yFlush,
                1 => xFlush,
                2 => ySink,
                3 => xSink,
                _ => yFlush || xFlush || ySink || xSink,
            };
        }

        /// <summary>The piston's base↔head prismatic bond (head slides from base along the piston axis), null if unbonded.</summary>
        internal static StructureBond PistonBond(GridPart piston, PartDef def, GridBlueprint baseChunk,
            GridBlueprint headChunk)
        {
            // Every head-chunk part is given segment 1 against parent segment 0, so any head part
            // can be chosen as the child.
            var headIds = new HashSet<string>();
            var segmentNo = new Dictionary<string, int>();
            foreach (GridPart p in headChunk.Parts)
            {
                headIds.Add(p.InstanceId);
                segmentNo[p.InstanceId] = 1;
            }
            // If the piston is not indexed in the head chunk's contact graph, the face-adjacency
            // test against its head face picks the child instead.
            GridPart childGridPart = FirstAdjacentChildPart(headChunk, piston, headIds, segmentNo, 0);
            if (childGridPart == null) return null;
            var (headCentre, axis) = PistonHeadAndAxis(piston, def);
            return new StructureBond
            {
                Kind = BondKind.Prismatic,
                ParentPartId = piston.InstanceId,
                ChildPartId = childGridPart.InstanceId,
                PivotParent = BuilderToSegment(headCentre, BlueprintBoundsCentre(baseChunk)),
                PivotChild = BuilderToSegment(headCentre, BlueprintBoundsCentre(headChunk)),
                RestAngle = 0,
                Axis = axis,
            };
        }

        /// <summary>A hinge's parent↔child revolute bond at the hinge pin, null if unbonded.</summary>
        internal static StructureBond HingeBond(GridPart hinge, PartDef def, GridBlueprint parentChunk,
            GridBlueprint childChunk)
        {
            // Every child-chunk part is given segment 1 against parent segment 0, so any child
            // part can be chosen.
            var childIds = new HashSet<string>();
            var segmentNo = new Dictionary<string, int>();
            foreach (GridPart p in childChunk.Parts)
            {
                childIds.Add(p.InstanceId);
                segmentNo[p.InstanceId] = 1;
            }

            // If the hinge is not indexed in the child chunk's graph, footprint face adjacency on
            // any face picks the child.
            GridPart childGridPart = FirstAdjacentChildPart(childChunk, hinge, childIds, segmentNo, 0);
            if (childGridPart == null) return null;
            Vec2D pin = PartCentreBuilderMetres(hinge, def);
            return new StructureBond
            {
                Kind = BondKind.Revolute,
                ParentPartId = hinge.InstanceId,
                ChildPartId = childGridPart.InstanceId,
                PivotParent = BuilderToSegment(pin, BlueprintBoundsCentre(parentChunk)),
                PivotChild = BuilderToSegment(pin, BlueprintBoundsCentre(childChunk)),
                RestAngle = 0,
            };
        }

        /// <summary>The piston head's centre (builder metres) and the piston axis in the flight frame.</summary>
        internal static (Vec2D headCentre, Vec2D axis) PistonHeadAndAxis(GridPart piston, PartDef def)
        {
            // The head lies half the piston's recess outward from the base part's centre along the
            // head face direction.
            Vec2D baseCentre = PartCentreBuilderMetres(piston, def);
            // Recess is the second component of the part's effective size in metres.
            double recess = PartOrientation.EffectiveMetres(def, piston).Item2;
            int faceDir = PartOrientation.WorldDirOfLocalFace(piston.Rotation, piston.Mirrored, 0);
            // World face directions 0 to 3 map to +Y, +X, −Y and −X in builder space.
            Vec2D outward = faceDir switch { 0 => new(0, 1), 1 => new(1, 0), 2 => new(0, -1), _ => new(-1, 0) };
            Vec2D headCentre = baseCentre + outward * (recess * 0.5);
            // Example: face 0 with centre (1, 2) and recess 1 gives head (1, 2.5) and flight axis
            // (0, −1).
            var axis = new Vec2D(outward.X, -outward.Y); // builder to flight frame (Y flips)
            return (headCentre, axis);
        }

        /// <summary>
        /// Centre of a part's rectangle in builder metres, measured from its origin corner.
        /// </summary>
        static Vec2D PartCentreBuilderMetres(GridPart part, PartDef def)
        {
            // Odd rotations (90° or 270°) swap width and height. Example: a 2 × 1 m part at origin
            // (0, 0) rotated once has centre (0.5, 1).
            bool rotated = (part.Rotation & 1) == 1;
            var (baseWidth, baseHeight) = PartOrientation.EffectiveMetres(def, part);
            double definitionWidth = rotated ? baseHeight : baseWidth;
            double definitionHeight = rotated ? baseWidth : baseHeight;
            return new Vec2D(part.OriginXMetres + definitionWidth * 0.5, part.OriginYMetres + definitionHeight * 0.5);
        }

        /// <summary>A chunk's bounds centre in builder metres — the segment origin.</summary>
        static Vec2D BlueprintBoundsCentre(GridBlueprint blueprint)
        {
            // Bounds of every resolvable part's rectangle; parts without a definition do not widen
            // them.
            double minX = double.PositiveInfinity,
                minY = double.PositiveInfinity,
                maxX = double.NegativeInfinity,
                maxY = double.NegativeInfinity;
            foreach (GridPart part in blueprint.Parts)
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def == null) continue;
                bool rotated = (part.Rotation & 1) == 1;
                (double width, double height) = PartOrientation.EffectiveMetres(def, part);
                // Same quarter-turn swap as PartCentreBuilderMetres, so bounds and part centres
                // agree.
                if (rotated) (width, height) = (height, width);
                double left = part.OriginXMetres,
                    bottom = part.OriginYMetres;
                minX = Math.Min(minX, left);
                minY = Math.Min(minY, bottom);
                maxX = Math.Max(maxX, left + width);
                maxY = Math.Max(maxY, bottom + height);
            }
            // A chunk with no resolvable parts has no bounds and uses the builder origin as its
            // centre.
            return double.IsPositiveInfinity(minX) ? Vec2D.Zero : new Vec2D((minX + maxX) * 0.5, (minY + maxY) * 0.5);
        }

        /// <summary>
        /// Makes a builder point relative to a segment centre and flips Y. Example: point (3, 5)
        /// with centre (1, 2) gives (2, −3).
        /// </summary>
        static Vec2D BuilderToSegment(Vec2D builderMetres, Vec2D boundsCentre)
            => new Vec2D(builderMetres.X - boundsCentre.X, -(builderMetres.Y - boundsCentre.Y));
    }
}
