namespace GarleZa.Core.Rocket.Assemblies
{
    /// <summary>
    /// Values are implicit: Revolute 0, Dock 1, Weld 2, Capture 3, Prismatic 4. Any stored bond
    /// kind depends on this order.
    /// </summary>
    public enum BondKind
    {
        /// <summary>An articulated joint — one part swings relative
        /// to another about a hinge axis. This one is smoothed (see
        /// <see cref="AssemblySmoothing"/>).</summary>
        Revolute,

        /// <summary>A docking couple. In the physics assembly now
        /// (ASSEMBLIES.md "Docking"): a docked vessel is one rigid part
        /// to everything welded inside it, so a dock contributes no
        /// joint at all -- once the player confirms the latch is made,
        /// <see cref="VesselAssemblies.AcceptDocking"/> bonds the two
        /// hulls back into one assembly the same way building a fresh
        /// weld always has, and their samples advance together as one
        /// rigid body from then on. Still its own named bond kind
        /// rather than bond-less geometry alone, because drawing a
        /// flag from "there's just a base" would read as UNLATCHED to
        /// every caller that wants to act on a docking couple — the
        /// states bond, pending, and not-docked are told apart by this
        /// entry, not by guessing from adjacency.</summary>
        Dock,

        /// <summary>A rigid joint. No relative motion — terrain cascade
        /// fragments merged back together, and the general catch-all for
        /// "these two things are one body".</summary>
        Weld,

        /// <summary>
        /// A soft, physically-simulated attachment arising at run time rather
        /// than being construction geometry -- the SAME bond kind whether the
        /// rope is sagging on the pad or snagged around something downrange.
        /// A free pick-up end is a zero-radius assembly; attaching it to a body
        /// is just <see cref="VesselAssemblies.CommitBond"/>. New bond kinds
        /// append at the end of this enum.
        /// </summary>
        Capture,

        /// <summary>
        /// An extend/retract axis: one body slides along the joint's Axis
        /// past the construction pose, blocked at both travel limits
        /// (TranslationLimits, metres past the pose) -- the Revolute angle's
        /// linear twin. Always smoothed like a hinge.
        /// </summary>
        Prismatic,

        /// <summary>A docking couple on a rotating port, undocked like a Dock. Nothing in this
        /// version makes one; the multiplayer test script counts it among undockable bonds.</summary>
        RotatingDock,
    }

    /// <summary>
    /// Matches BondKind by number only up to 2, where Weld and Fixed line up. Prismatic is 3 here
    /// but 4 in BondKind, so convert between the two by name, never by cast.
    /// </summary>
    public enum LinkKind
    {
        Revolute,
        Dock,
        Fixed,
        Prismatic,

        /// <summary>A hinge that turns as the mirror of another one; its anchor follows the other
        /// hinge and is not driven by a stage of its own. Nothing in this version compiles one.</summary>
        RotationMirror,
    }
}
