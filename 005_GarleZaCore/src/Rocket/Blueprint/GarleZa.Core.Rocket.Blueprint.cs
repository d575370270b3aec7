using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>
    /// All is Top | Bottom | Sides, which is 1 + 2 + 4 = 7. Keeping only the top and the sides
    /// gives 5.
    /// </summary>
    [Flags]
    public enum FairingKeptFaces : byte
    {
        None   = 0,
        Top    = 1,
        Bottom = 2,
        Sides  = 4,
        All    = 7,
    }

    /// <summary>
    /// New hinge settings About Joint transform modes for
    /// PartSettingTarget.WheelHubMount — an ENGINEER gesture, so unseen by
    /// every wire encoder. TurnsTo is the settle angle re-solved so the
    /// craft keeps its shape at the new angle, extension taken up
    /// elsewhere. StageEditKind-style stable values; never reorder.
    /// </summary>
    public enum HingeSetting:byte
    {
        /// <summary>
        /// None is 0, so a zero byte names no hinge setting.
        /// </summary>
        None                  = 0,
        TurnsTo               = 1,
        CwLimit               = 2,
        CcwLimit              = 3,
        TurnSpeed             = 4,
        ReturnSpeed           = 5,
    }

    /// <summary>
    /// All is the four bits together, 1 + 2 + 4 + 8 = 15. A part that uses metal and fuel is 1 | 8
    /// = 9.
    /// </summary>
    [Flags]
    public enum MadeOfKinds:byte
    {
        None    = 0,
        Metal   = 1 << 0,  // PartDef.UsesMetal
        Rare    = 1 << 1,  // PartDef.UsesRareMetal
        Exotic  = 1 << 2,  // PartDef.UsesExoticMetal
        Fuel    = 1 << 3,  // GetFuelUnits > 0 (covers all four propellant
                           // kinds; per-kind predicates finish the split)
        All     = 15,
    }

    public enum OverlapWeldMode
    {
        Legacy,
        ByGroup,
    }

    /// <summary>
    /// Bits run clockwise from Top (1, 2, 4, 8), so All is 15.
    /// </summary>
    [Flags]
    public enum PartFaces:byte
    {
        None   = 0,
        Top    = 1 << 0,
        Right  = 1 << 1,
        Bottom = 1 << 2,
        Left   = 1 << 3,
        All    = Top | Right | Bottom | Left,
    }

    public enum PistonDetachMode
    {
        Off,          // Cut on activation (old: never)
        AtIgnition,   // Cut on the group's ignition (old: Auto)
        WhenTriggered // Cut on an individual trigger (old: Manual)
    }

    /// <summary>
    /// Explicit byte values 0 to 5. A new kind takes 6 so that existing codes keep their meaning.
    /// </summary>
    public enum StageEditKind : byte
    {
        Insert       = 0,
        Delete       = 1,
        SwapWithNext = 2,
        AutoGenerate = 3,
        TogglePart   = 4,
        SetGroupAction = 5,
    }

        /// <summary>
        /// Values are implicit: Toggle is 0 and the default, the winch actions are 3 to 5, and
        /// CrossfeedOpen and CrossfeedClose are 6 and 7. New actions go after CrossfeedClose.
        /// </summary>
        public enum StagedAction
        {
            /// <summary>Flip whatever the part is doing now.</summary>
            Toggle,
            /// <summary>Force on / deployed / open — no-op if already there,
            /// ignition goes through the engine's own fault gating.</summary>
            ForceOn,
            /// <summary>Force off / retracted / closed — inert launch lock.</summary>
            ForceOff,

            // ------------- Winch reel speed --------------
            // Staging moves physical mechanisms too, not just flow switches
            // — the inert rope has always "staged" reel drive as serialised
            // data, it just had no executor. Triggers only — the
            // rope's own serialised drive fields stay authoritative at
            // ordinary ignition.
            WinchReelIn,
            WinchPayOut,
            WinchHold,

            // ------------- Crossfeed valve -------------
            // Appended after the winch actions for the same
            // StageEditKind-wire-contiguity reason as every action added
            // since v11.
            CrossfeedOpen,
            CrossfeedClose,
        }
}
