using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim
{
    /// <summary>
    /// Which docking ports of a grid are MATED or have their face COVERED.
    /// MATED: the port instance is listed in <see cref="GridBlueprint.DockBonds"/>.
    /// COVERED: blocks of the same frame sitting directly on the port's outward
    /// face plane overlap at least half of the port's face span.
    /// Covered faces are memoized per grid.
    /// </summary>
    public static class DockedPorts
    {
        /// <summary>The covered-face threshold: half a port's face span.</summary>
        private const double CoveredFaceFraction = 0.5;

        /// <summary>Is this port INSTANCE in a mated bond?</summary>
        public static bool IsMated(GridBlueprint blueprint, string portInstanceId)
        {
            // A null blueprint counts as not mated. Otherwise a linear scan matches either side of
            // each bond.
            if (blueprint == null)
            {
                return false;
            }

            IReadOnlyList<DockBond> bonds = blueprint.DockBonds;
            for (int b = 0; b < bonds.Count; b++)
            {
                DockBond bond = bonds[b];
                if (bond.A == portInstanceId || bond.B == portInstanceId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Is this port INSTANCE's face covered? Instance
        /// ids name the port directly, so two ports of one sort in one grid stay
        /// distinct.</summary>
        public static bool IsFaceCovered(GridBlueprint chunk, string portInstanceId)
        {
            // The memo holds null when no port in the grid is covered, which reads as not covered.
            HashSet<string> covered = CoveredFaces.Get(chunk);
            return covered != null && covered.Contains(portInstanceId);
        }

        private static HashSet<string> ComputeCoveredFaces(GridBlueprint chunk)
        {
            HashSet<string> covered = null;
            IReadOnlyList<GridPart> parts = chunk.Parts;
            for (int i = 0; i < parts.Count; i++)
            {
                GridPart port = parts[i];
                PartDef portDef = PartCatalog.Resolve(port);
                // Parts the catalog cannot resolve, or that have no docking spec, are not ports.
                if (portDef?.Docking == null)
                {
                    continue;
                }

                // A face counts as covered when the blocks on its plane overlap at
                // least half of the port's full face span.
                (double pMinX, double pMinY, double pMaxX, double pMaxY) = PartPlacement.CellSpan(portDef, port);
                // Local face 0 is the docking face, turned into a world direction. Even directions
                // (0, 2) face along Y, so the face runs along X and its span is measured in X.
                int portFace = PartOrientation.WorldDirOfLocalFace(port.Rotation, port.Mirrored, 0);
                bool wallIsX = (portFace & 1) == 0;
                double span = wallIsX ? pMaxX - pMinX : pMaxY - pMinY;
                // A zero span would give a threshold of -eps, and the port would always count as
                // covered.
                if (span <= 1e-4)
                {
                    continue; // zero-area degenerate docking spec
                }

                double plane;
                switch (portFace)
                {
                    case 0: plane = pMaxY; break;
                    case 1: plane = pMaxX; break;
                    case 2: plane = pMinY; break;
                    default: plane = pMinX; break;
                }

                // Directions 0 and 1 face +Y and +X. Directions 2 and 3 face -Y and -X.
                double outward = (portFace == 0 || portFace == 1) ? 1.0 : -1.0;
                const double eps = 1e-4;
                double coveredArea = 0.0;
                for (int j = 0; j < parts.Count; j++)
                {
                    if (j == i)
                    {
                        continue; // the port does not cover its own face
                    }

                    GridPart other = parts[j];
                    if (other.FrameId != port.FrameId)
                    {
                        continue; // same frame only
                    }

                    PartDef otherDef = PartCatalog.Resolve(other);
                    if (otherDef == null)
                    {
                        continue;
                    }

                    (double oMinX, double oMinY, double oMaxX, double oMaxY) = PartPlacement.CellSpan(otherDef, other);
                    // For a negative face the coordinates are negated, so the test below reads
                    // "starts on the plane, extends outward" for either sign. E.g. plane pMinY =
                    // 2, block y 1..2: inner -2 equals outward*plane, outer -1 exceeds it, so the
                    // block counts.
                    double otherInner;
                    double otherOuter;
                    if (wallIsX)
                    {
                        if (outward > 0)
                        {
                            otherInner = oMinY;
                            otherOuter = oMaxY;
                        }
                        else
                        {
                            otherInner = -oMaxY;
                            otherOuter = -oMinY;
                        }
                    }
                    else
                    {
                        if (outward > 0)
                        {
                            otherInner = oMinX;
                            otherOuter = oMaxX;
                        }
                        else
                        {
                            otherInner = -oMaxX;
                            otherOuter = -oMinX;
                        }
                    }

                    // Adjacent plane (a block ON the port's own face) only.
                    if (Math.Abs(otherInner - outward * plane) > eps || otherOuter <= outward * plane + eps)
                    {
                        continue;
                    }

                    // Overlap along the face, summed over blocks. E.g. port x 0..2 (span 2), block
                    // x 1..3: overlap 1, which meets 0.5 × 2.
                    double overlap = wallIsX
                        ? Math.Min(pMaxX, oMaxX) - Math.Max(pMinX, oMinX)
                        : Math.Min(pMaxY, oMaxY) - Math.Max(pMinY, oMinY);
                    if (overlap > eps)
                    {
                        coveredArea += overlap;
                    }
                }

                // The eps slack lets coverage of exactly half count despite rounding.
                if (coveredArea >= CoveredFaceFraction * span - eps)
                {
                    // The set is created only on the first covered port, so a grid with none stays
                    // null.
                    covered ??= new HashSet<string>();
                    covered.Add(port.InstanceId);
                }
            }

            return covered;
        }

        private static readonly BlueprintMemo<HashSet<string>> CoveredFaces =
            new BlueprintMemo<HashSet<string>>(ComputeCoveredFaces, false, false);
    }
}
