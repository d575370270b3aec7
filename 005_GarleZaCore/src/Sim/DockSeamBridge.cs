/*
 * Chooses the bond to cut so that two touching ports end up in separate pieces. It links every
 * bonded pair of the blueprint in both directions, except the direct port-to-port pair and any
 * pair an open wall grips. It then takes the shortest path from the tapped port to the other port.
 * Walking that path from the tapped side, it returns the first bonded pair whose second part
 * reaches past the seam between the ports.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Finds where a blueprint must be split between two touching ports.</summary>
public static class DockSeamBridge
{
    /// <summary>
    /// Returns the bonded pair on the path between the two ports where that path crosses their shared seam.
    /// </summary>
    public static (GridPart Retained, GridPart Released)? Find(
        GridBlueprint blueprint,
        string tappedPortId,
        string otherPortId,
        IReadOnlySet<string>? openWallIds = null)
    {
        var leaf = blueprint.ByInstanceId(tappedPortId);
        var other = blueprint.ByInstanceId(otherPortId);
        var leafDef = leaf is null ? null : PartCatalog.Resolve(leaf);
        var otherDef = other is null ? null : PartCatalog.Resolve(other);
        // Returns null when either id is missing or its part has no catalog definition.
        if (leaf is null || other is null || leafDef is null || otherDef is null)
        {
            return null;
        }

        var links = new Dictionary<string, List<string>>();
        VesselPartitioner.Partition(blueprint, (aPart, _, _, bPart, _, _, _) =>
        {
            var aId = aPart.InstanceId;
            var bId = bPart.InstanceId;
            // Leaving out the direct port-to-port pair forces the path to go around through the
            // rest of the structure.
            if ((aId == tappedPortId && bId == otherPortId)
                || (aId == otherPortId && bId == tappedPortId))
            {
                return false;
            }

            if (openWallIds is not null
                && CargoBays.OpenWallGripsPair(blueprint, openWallIds!, aPart, bPart))
            {
                return false;
            }

            SeparatorBridge.Link(links, aId, bId);
            SeparatorBridge.Link(links, bId, aId);
            return false;
        });
        var path = SeparatorBridge.ShortestPath(
            links,
            new HashSet<string> { tappedPortId },
            new HashSet<string> { otherPortId });
        // Fewer than three ids means there is no path, or no part between the ports whose bond
        // could be cut.
        if (path is null || path.Count < 3)
        {
            return null;
        }

        var (leafMinX, leafMinY, leafMaxX, leafMaxY) = PartPlacement.CellSpan(leafDef, leaf);
        var (otherMinX, otherMinY, otherMaxX, otherMaxY) = PartPlacement.CellSpan(otherDef, other);
        // touchesX holds when the ports overlap no more along Y than along X, so the seam is at a
        // Y value. For example, leaf y 0..2 and other y 2..4, both at x 0..3, give overlaps 0 and
        // 3, so the seam is at (2 + 2) / 2 = 2.
        bool touchesX = Math.Min(leafMaxY, otherMaxY) - Math.Max(leafMinY, otherMinY)
            <= Math.Min(leafMaxX, otherMaxX) - Math.Max(leafMinX, otherMinX);
        double seam = touchesX
            ? ((leafMinY + leafMaxY) * 0.5 < (otherMinY + otherMaxY) * 0.5
                ? (leafMaxY + otherMinY) * 0.5
                : (leafMinY + otherMaxY) * 0.5)
            : ((leafMinX + leafMaxX) * 0.5 < (otherMinX + otherMaxX) * 0.5
                ? (leafMaxX + otherMinX) * 0.5
                : (leafMinX + otherMaxX) * 0.5);
        // lessSide is true when the tapped port's centre lies below the seam on the chosen axis.
        bool lessSide = touchesX
            ? (leafMinY + leafMaxY) * 0.5 < seam
            : (leafMinX + leafMaxX) * 0.5 < seam;

        for (int i = 1; i < path.Count - 1; i++)
        {
            var step = blueprint.ByInstanceId(path[i]);
            var def = step is null ? null : PartCatalog.Resolve(step);
            if (step is null || def is null)
            {
                continue;
            }

            var (minX, minY, maxX, maxY) = PartPlacement.CellSpan(def, step);
            double a = touchesX ? minY : minX;
            double b = touchesX ? maxY : maxX;
            // A part breaks out when it extends past the seam, away from the tapped side, by more
            // than 1e-4. The pair returned is the previous path entry and this part.
            if ((lessSide && !(b <= seam + 1e-4)) || (!lessSide && !(a >= seam - 1e-4)))
            {
                return (blueprint.ByInstanceId(path[i - 1])!, step);
            }
        }

        // If no part crosses, the fallback is the bond just before the other port.
        return (blueprint.ByInstanceId(path[path.Count - 3])!, blueprint.ByInstanceId(path[path.Count - 2])!);
    }
}
