using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Splits grid structure into independent vessels. Each compiler segment
/// ("independent grid") is partitioned by
/// <see cref="VesselPartitioner.Partition"/>. Compiled bonds that straddle
/// two of the resulting components are then applied as a final union-find
/// over ALL components, using the same predicate.
/// </summary>
public static class StructurePartition
{
    /// <summary>
    /// With several segments, each one is partitioned on its own first, and compiled bonds that
    /// cross segments are then replayed through the same predicate to merge the resulting
    /// components.
    /// </summary>
    public static List<HashSet<string>> Partition(
        GridBlueprint blueprint, VesselPartitioner.FaceBondPredicate predicate)
    {
        var asm = AssemblyCompiler.Compile(blueprint);
        // With one segment or none, no bond can cross a segment boundary, so the whole blueprint
        // goes straight to the reference partitioner.
        if (asm.Chunks.Count <= 1)
            return VesselPartitioner.Partition(blueprint, predicate);

        // Pass 1: each segment through the reference partitioner.
        var partOwner = new Dictionary<string, int>();
        var comps = new List<HashSet<string>>();
        foreach (var segment in asm.Chunks)
            foreach (var comp in VesselPartitioner.Partition(segment, predicate))
            {
                // partOwner maps each part id to the index its component gets in comps; if an id
                // recurs, the later index wins.
                foreach (var id in comp) partOwner[id] = comps.Count;
                comps.Add(comp);
            }

        // Pass 2 (closure): compiled bonds that straddle two components
        // union them when the same predicate accepts the bond.
        var parent = new int[comps.Count];
        int Find(int i)
        {
            // Path halving: each step repoints a node at its grandparent, shortening later
            // lookups.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }
        for (var i = 0; i < parent.Length; i++) parent[i] = i;
        foreach (var bond in asm.Bonds)
        {
            var pPart = blueprint.ByInstanceId(bond.ParentPartId);
            var cPart = blueprint.ByInstanceId(bond.ChildPartId);
            // A bond whose parts, definitions or owning components can't be found is skipped and
            // merges nothing.
            if (pPart == null || cPart == null) continue;
            var pDef = PartCatalog.Resolve(pPart);
            var cDef = PartCatalog.Resolve(cPart);
            if (pDef == null || cDef == null) continue;
            if (!partOwner.TryGetValue(bond.ParentPartId, out var a) ||
                !partOwner.TryGetValue(bond.ChildPartId, out var b))
                continue;
            FaceKind pFace, cFace;
            FacePair axis;
            if (bond.IsContact)
            {
                var (pw, ph) = PartOrientation.CellSize(pPart, pDef);
                var (cw, ch) = PartOrientation.CellSize(cPart, cDef);
                var p = new BlueprintContactGraph.PartInfo(pPart, pDef, pw, ph, null, null);
                var c = new BlueprintContactGraph.PartInfo(cPart, cDef, cw, ch, null, null);
                // A contact bond has its faces re-derived by the partitioner's own test; a clipped
                // bond counts as bonding without asking FacesBond.
                if (!VesselPartitioner.TryContactFaces(
                        p, c, bond.ParentFaceDir, bond.ChildFaceDir,
                        bond.Clipped,
                        bond.Clipped || VesselPartitioner.FacesBond(
                            pDef, pPart, bond.ParentFaceDir,
                            cDef, cPart, bond.ChildFaceDir),
                        out pFace, out cFace, out axis))
                    continue;
            }
            else
            {
                // Dock and capture bonds are judged as dock-to-dock, all other bonds as structural
                // face to structural face.
                var surface = bond.Kind is BondKind.Dock or BondKind.Capture;
                pFace = cFace = surface
                    ? FaceKind.Dock : FaceKind.Structural;
                axis = new FacePair(false, false);
            }
            if (!predicate(pPart, pDef, pFace, cPart, cDef, cFace, axis))
                continue;
            var (ra, rb) = (Find(a), Find(b));
            if (ra != rb) parent[ra] = rb;
        }
        var merged = new Dictionary<int, HashSet<string>>();
        var order = new List<HashSet<string>>();
        // Groups come out in the order of their lowest component index, and that first HashSet
        // grows in place with the rest.
        for (var i = 0; i < comps.Count; i++)
        {
            var root = Find(i);
            if (merged.TryGetValue(root, out var set))
            {
                set.UnionWith(comps[i]);
            }
            else
            {
                merged[root] = comps[i];
                order.Add(comps[i]);
            }
        }
        return order;
    }
}
