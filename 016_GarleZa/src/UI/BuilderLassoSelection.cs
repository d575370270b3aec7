using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using System;

namespace GarleZa.UI
{
    // The builder's lasso: a Shift-drag that selects the parts inside the dragged rectangle.
    //     Shift          lasso      + select
    //     Shift+Ctrl     lasso      - deselect
    // Plain left-drag is not a lasso, which is why the lasso takes Shift.
    public enum BuilderLassoMode
    {
        // No modifier: the selection becomes the lassoed parts.
        Replace,

        // Shift held: select the lassoed parts as well, keeping what was selected.
        Add,

        // Shift + Ctrl: drop the lassoed parts, keeping the rest.
        Subtract
    }

    // Pure decision and geometry kernel for the lasso: testable without constructing the
    // view, which holds the live modifier state these read.
    internal static class BuilderLassoSelection
    {
        // Tolerance of the containment comparisons, in cells.
        private const double PlacementEpsilon = 0.0001;

        // The marquee classification matching a lasso mode.
        public static MarqueeMode ToMarquee(BuilderLassoMode mode)
        {
            // Replace is the fallback arm, so any undeclared value maps to Replace.
            return mode switch
            {
                BuilderLassoMode.Add => MarqueeMode.Add,
                BuilderLassoMode.Subtract => MarqueeMode.Subtract,
                _ => MarqueeMode.Replace
            };
        }

        // Which mode a drag belongs to. 'ctrlOrCmd' is pre-resolved for the platform:
        // Ctrl elsewhere, and Cmd as well on macOS.
        public static BuilderLassoMode ModeFor(bool shift, bool ctrlOrCmd)
        {
            // Without Shift, ctrlOrCmd is ignored.
            if (!shift)
            {
                return BuilderLassoMode.Replace;
            }
            return ctrlOrCmd ? BuilderLassoMode.Subtract : BuilderLassoMode.Add;
        }

        // What a left press becomes: null without Shift, so a plain drag arms no lasso.
        public static BuilderLassoMode? LeftDragMode(bool shift, bool ctrlOrCmd)
        {
            // With Shift this is Add or Subtract, never Replace.
            return shift ? ModeFor(shift, ctrlOrCmd) : null;
        }

        // The mode a release commits: the stronger of the mode the press armed and the
        // mode the modifiers give at release.
        public static BuilderLassoMode Combine(BuilderLassoMode atPress, BuilderLassoMode atRelease)
        {
            // Relies on the declaration order Replace < Add < Subtract: pressing with Shift and
            // adding Ctrl before release gives Subtract, and letting go of Ctrl before release
            // still keeps Subtract.
            return atRelease <= atPress ? atPress : atRelease;
        }

        // Whether a part lies wholly within the lasso rectangle, allowing a small tolerance
        // at each edge so a part ending exactly on the boundary counts as within.
        //
        // A part with a warped outline is tested on that outline's bounds; any other stamped
        // part on its cells. An exact-positioned part is tested on its placed footprint.
        public static bool PartWithin(PartDef def, GridPart part,
            double minX, double minY, double maxX, double maxY)
        {
            if (part.Precise)
            {
                var (x, y, width, height) = PartPlacement.RectCells(def, part);
                // Exact positions can be fractional, so the raw rectangle is used with the
                // tolerance rather than the cell-tightened one.
                return x >= minX - PlacementEpsilon && x + width <= maxX + PlacementEpsilon
                    && y >= minY - PlacementEpsilon && y + height <= maxY + PlacementEpsilon;
            }
            // The rectangle tightens inward: its sides cut between cells, and a part's
            // edge is a cell edge, so a part sitting exactly on a side is wholly within
            // it and one straddling a cut is wholly outside.
            var left = Math.Ceiling(minX);
            // With minX 2.3 and maxX 7.8 the sides become 3 and 7; a part at GridX 3 of width 4
            // ends at 7 and is within, one of width 5 is not.
            var right = Math.Floor(maxX);
            var top = Math.Ceiling(minY);
            var bottom = Math.Floor(maxY);
            var (partWidth, partHeight) = PartOrientation.CellSize(part, def);
            var outline = PartFootprint.WarpedOutline(def, part, partWidth, partHeight);
            if (outline != null)
            {
                var (minimumX, minimumY, maximumX, maximumY) = PartFootprint.Bounds(outline);
                // Outline bounds get the tolerance; the stamped-cell test below compares exactly.
                return minimumX >= left - PlacementEpsilon && maximumX <= right + PlacementEpsilon
                    && minimumY >= top - PlacementEpsilon && maximumY <= bottom + PlacementEpsilon;
            }
            return part.GridX >= left && part.GridX + partWidth <= right
                && part.GridY >= top && part.GridY + partHeight <= bottom;
        }
    }

    // One row of the builder's layers panel: a layer and how many parts it holds.
    internal readonly record struct BuilderLayerEntry(int Layer, int PartCount);
}
