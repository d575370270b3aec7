namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>Whether a <see cref="ParachuteState"/> holds the canopy out into the air, how wide, and what a
    /// severed one becomes. Shared by the drag solver and the preview.</summary>
    public static class ParachuteStates
    {
        /// <summary>How much of the full canopy's drag a semi-deployed chute adds.</summary>
        public const double SemiDragFraction = 0.08;

        /// <summary>
        /// Only the semi and fully deployed states hold a canopy in the air.
        /// </summary>
        public static bool IsOpen(ParachuteState s) => s == ParachuteState.SemiDeployed || s == ParachuteState.FullyDeployed;

        public static bool IsFull(ParachuteState s) => s == ParachuteState.FullyDeployed;

        /// <summary>Whether it can be cut: only an open canopy can.</summary>
        public static bool IsCuttable(ParachuteState s) => IsOpen(s);

        /// <summary>Whether it has been cut away or recovered, and so must no longer fly.</summary>
        public static bool IsSpent(ParachuteState s) => s == ParachuteState.Cut || s == ParachuteState.Recovered;

        /// <summary>
        /// Any other state, including cut and recovered, adds no drag. A semi-deployed chute gives
        /// 0.08 of full drag.
        /// </summary>
        public static double DragScaleForState(ParachuteState s)
            => s == ParachuteState.SemiDeployed ? SemiDragFraction
             : s == ParachuteState.FullyDeployed ? 1.0
             : 0.0;
    }
}
