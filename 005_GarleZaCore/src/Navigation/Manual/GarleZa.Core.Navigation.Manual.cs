using GarleZa.Core.Bodies;

namespace GarleZa.Core.Navigation.Manual
{
    /// <summary>
    /// Any is 0, so an unset approach node accepts either crossing.
    /// </summary>
    public enum ApproachNode
    {
        Any,
        Ascending,
        Descending,
    }

    public enum ManualEfficiencyTone
    {
        Good,
        Fair,
        Poor,
    }

    public enum ManualFinalKind
    {
        Near,
        Closest,
        Encounter,
        Impact,
    }

    public enum ManualGeometry
    {
        /// <summary>The target's geometry is not supported by the manual planner.</summary>
        Unsupported,

        /// <summary>The same body; plan to a future approach state.</summary>
        Local,

        /// <summary>A direct child body; use an explicit capture decision.</summary>
        FromChildBody,

        /// <summary>A captured child body; choose a parent arrival state.</summary>
        ReturnToBody,

        /// <summary>A deeper captured body; route through the captured parent first.</summary>
        ReturnFromMoon,
    }

    /// <summary>
    /// None is 0, so a default-initialised block lets the player choose a target. Every other value
    /// has to be set on purpose.
    /// </summary>
    public enum ManualNavBlock
    {
        /// <summary>The player may choose a target.</summary>
        None,

        /// <summary>No nav target is set.</summary>
        NoTarget,

        /// <summary>The top ship is surface-locked until it launches.</summary>
        OnTheGround,

        /// <summary>The top ship is held by active local thrust and no coast plan was supplied.</summary>
        FullGravity,

        /// <summary>The target is not an orbiting body/station navigation target.</summary>
        UnsupportedTarget,
    }

    /// <summary>
    /// Planned is 0, so a default-initialised status reads as Planned rather than Failed or Hidden.
    /// </summary>
    public enum ManualPlanStatus
    {
        Planned,
        Unsupported,
        NoWindow,
        Failed,
        Hidden,
    }

    public enum ManualTransferMode
    {
        Rendezvous,
        Flyby,
    }
}
