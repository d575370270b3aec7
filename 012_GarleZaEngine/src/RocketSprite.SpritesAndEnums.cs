using System;
using Godot;

namespace GarleZa.Engine;

public partial class RocketSprite : Node2D
{
    private sealed partial class LiftedPartSprite : Node2D
    {
        /// <summary>
        /// ItemIndex starts at -1, which is outside any zero-based index, and ItemCount starts at
        /// 1.
        /// </summary>
        public int ItemIndex = -1;
        public int ItemCount = 1;
    }
    private sealed partial class RootRunSprite : Node2D
    {
        /// <summary>
        /// Host must be assigned before Godot first draws this node, because _Draw calls into it
        /// without a null check.
        /// </summary>
        public RocketSprite Host;
        public int From;
        public int To;

        public override void _Draw()
        {
            Host.DrawRootRun(this);
        }
    }
    private sealed partial class BayInteriorSprite : Node2D
    {
        public RocketSprite Host;

        public override void _Draw()
        {
            Host.DrawBayInteriorLayer(this);
        }
    }
    private sealed partial class CargoDoorsSprite : Node2D
    {
        public RocketSprite Host;

        public override void _Draw()
        {
            Host.DrawCoveringCargoDoors(this);
        }
    }
    /// <summary>
    /// Each flag is a separate bit and the eight values fill the whole byte, so a ninth flag would
    /// need a wider underlying type; Gimbal | Wheel, for example, equals 3.
    /// </summary>
    [Flags]
    private enum LiftMotion : byte
    {
        None = 0,
        Gimbal = 1,
        Wheel = 2,
        ControlSurface = 4,
        Propeller = 8,
        Rig = 16,
        CabinLights = 32,
        Deploy = 64,
        Piston = 128,
    }

    /// <summary>
    /// Unlike the two [Flags] enums beside it, these values are simply numbered 0 through 4 in
    /// declaration order.
    /// </summary>
    private enum RootOp : byte
    {
        Part,
        Decal,
        Scorch,
        Sleeves,
        OpenDoors,
    }

    [Flags]
    private enum RootTop : byte
    {
        None = 0,
        Guests = 1,
        Shells = 2,
        /// <summary>
        /// All equals Guests | Shells, since 1 | 2 = 3.
        /// </summary>
        All = 3,
    }
}
