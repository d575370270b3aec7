using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    /// Steady 0, Pulse 1, Strobe 2: the same codes the BeaconMode part setting stores.
    /// </summary>
    public enum BeaconMode : byte { Steady, Pulse, Strobe }
    /// <summary>
    /// Nuclear is 0, so a default-initialised bomb kind is Nuclear.
    /// </summary>
    public enum BombKind { Nuclear, Conventional }    // REAL_DESTRUCTION.md (v10)
    public enum DeployableAttachAnchor { Center, Tip, Start, TipX }
    public enum DeployableCollisionShape { Rect, Line, Polygon }
    public enum DeployableEasing { Linear, EaseIn, EaseOut, EaseInOut, Overshoot }
    public enum EngineAirBehaviour { LosesThrust, KeepsThrust, NeedsAir, NeedsWater }
    /// <summary>
    /// None is 0, so by default an air failure destroys nothing.
    /// </summary>
    public enum EngineAirFailure { None, DestroysEngine, DestroysCraft }
    /// <summary>
    /// Network is 0 and is the default feed.
    /// </summary>
    public enum EngineFuelFeed { Network, Vessel }

    /// <summary>
    /// The named sockets a face line can carry edge data -- a burn port's
    /// exhaust aim, a tip spire's influence.
    /// </summary>
    public enum FaceKind
    {
        /// <summary>
        /// Values are implicit: Dock is 7, Structural 8, FairingStack 9 and Inert 10. A stored face
        /// kind depends on Structural staying where it is.
        /// </summary>
        StackTop,
        StackBottom,
        EngineTop,
        Mount,
        MountReceiver,
        SeparatorTop,
        SeparatorBottom,
        Dock,
        /// <summary>
        /// Spiral turn parts only (FAIRING_STACK_CONSTRUCTION.md):
        /// a structural radial-weld interface the whole-loop rule
        /// rejects on SidewaysMount/EngineTop/SeparatorTop/Dock/Mount
        /// parts -- this face stays off those lists.
        /// </summary>
        Structural,
        FairingStack,
        Inert,
    }

    /// <summary>
    /// There is no None member. Kerolox is 0, so a default-initialised FuelType reads as Kerolox.
    /// </summary>
    public enum FuelType
    {
        Kerolox,
        Hydrolox,
        Methalox,
        Hypergolic,
        Solid,
        Ion,
        Nuclear,
        /// <summary>No propellant: an RCS or drive that runs on the electric network alone (cold-gas look).</summary>
        ElectricCharge,
    }

    /// <summary>
    /// A composed generic part's display/collision body, diagnosable:
    /// actual movable piece ids plus the always-on static art shape.
    /// Shapes live in design-space pixels relative to the part's
    /// placement origin. Piece motions are intentionally not a
    /// collision source: flexible mesh topology is a render artifact,
    /// never an authoritative hull.
    /// </summary>
    public interface IPartPickShapes
    {
        PartPickShape StaticArt(PartDef def);
        PartPickShape PieceArt(PartDef def, string pieceId);
        /// <summary>
        /// Not keyed by a PartDef; the occupant shape depends only on the alien flag.
        /// </summary>
        PartPickShape OccupantArt(bool alien);
    }

    /// <summary>
    /// A separate vocabulary from BondKind. Here Weld is 0 and Revolute 1, while there Revolute is
    /// 0 and Weld 2, so never cast one to the other.
    /// </summary>
    public enum JointKind { Weld, Revolute, Prismatic }
    public enum LaserMode { Pulse, Beam }

    /// <summary>
    /// Helium is 0 and is the default gas.
    /// </summary>
    public enum LiftingGas { Helium, Hydrogen }

    /// <summary>
    /// The chute's whole life (PARACHUTES.md 8 -- parts can break themselves).
    /// Transitions: Stowed -> SemiDeployed (first reef) -> FullyDeployed (second,
    /// or the dynamic-pressure safety net); any live state -> Cut (S2 separator);
    /// inside Cut a frame of slack -> Recovered. Cut is TERMINAL for the run (the
    /// feature's founding rule: a severed rope is a craft defect, never a rearm).
    /// </summary>
    public enum ParachuteState
    {
        /// <summary>
        /// Declared in transition order, from Stowed 0 to Recovered 4, so Stowed is the default.
        /// </summary>
        Stowed,
        SemiDeployed,
        FullyDeployed,
        Cut,
        Recovered,
    }

    /// <summary>The two GameMarketing channels PartColorMarkup recolors.</summary>
    public enum PartAppearanceChannel
    {
        Marking,
        Surface,
    }

    /// <summary>
    /// Values are implicit: Fairing is 15 and Separator 16. Fin (17) through Sail (24) depend on
    /// both staying in place.
    /// </summary>
    public enum PartCategory
    {
        Command,
        Habitation,
        Fuel,
        Propulsion,
        Rcs,
        Generic,
        SolarPanel,
        Docking,
        Grabber,
        Joint,
        Recovery,
        Wheel,
        Power,
        HeatShield,
        Rope,

        // Standalone rigid mesh on top of a stack -- no bases, faces
        // nothing, surrounding parts bring their own skirts (see
        // ConstructionFeatureExecutor.FairingStackPart).
        Fairing,

        // A near-flush sealant strip between two adjacent halves
        // (FAIRING_STACK_CONSTRUCTION.md seal-fit).
        Separator,
        Fin,
        Aero,
        Bomb,
        FlightTermination,
        Drill,
        Winch,
        Laser,
        Sail,
    }

    /// <summary>
    /// The per-instance settings a placed part can carry. Each setting's
    /// value space is closed and known, so the storage stays a typed
    /// record per setting (controlstate.md: NEVER float values into a
    /// wire-visible channel).
    /// </summary>
    public enum PartSettingTarget
    {
        /// <summary><see cref="PartDef.TankFill"/>: a tank part's current fill units. Requires
        /// <see cref="PartDef.HasTank"/>; clamped at export to this part's
        /// <see cref="PartDef.MaxGameUnits"/>.</summary>
        TankFill,

        /// <summary><see cref="PartDef.TankPropellant"/>: which fuel a tank part carries.
        /// Requires <see cref="PartDef.HasTank"/>; values: 0=Liquid,
        /// 1=Solid, 2=Custom (explicit MixtureParts authored in the part's
        /// settings drawer -- substitutes for kind while set; see the
        /// TankPropellant arm in SourceWithSettings).</summary>
        TankPropellant,

        /// <summary><see cref="PartDef.BatteryFill"/>: a battery part's current charge in power
        /// units. Requires <see cref="PartDef.HasBattery"/>; clamped at
        /// export to this part's <see cref="PartDef.MaxGamePowerUnits"/>.</summary>
        BatteryFill,

        /// <summary>How many times <see cref="EngineDef.MaxThrustNewtons"/> this one engine delivers as a
        /// manufacturing setting — one part standing in for a cluster.
        /// Present only for a live finite value ≥ 2; absent restores the
        /// base thrust exactly.</summary>
        EngineClusterCount,
        /// <summary>
        /// Values are implicit, counted from TankFill 0, so this is 4. Inserting a target above a
        /// stored one renumbers it.
        /// </summary>
        ParachuteCanopyCount,   // G: 2..4, PARA-CAP G1 cable-rate bound
        ParachuteAutoFullDeploy, // G: REF-FULL-9 threshold override
        CrewCount,              // G: 1..8 owned bunks, CREW-BAY-CAP cables
        BombYield,              // ★ C4: real down-yield, BOMB-RISK-3 ladder
        BombImpactToggle,       // ★ C4's impact-trigger switch
        SeparationImpulse,      // SEP-IMPULSE-1 m/s; Decoupler + EngineMount-class only

        /// Whether an engine starts already on at first spawn — the
        /// editor's "Engine defaults on" checkbox (presence = off, the
        /// conventional/backwards-compatible default). Beats
        /// EngineDef.StartEnabled like every other per-instance setting does.
        EngineStartEnabled,

        /// A jet's swivel zone, centre/spread in degrees.
        EngineGimbal,

        BaseStyle,

        /// A skin's texture choice ("PNG default"/"custom..." in the editor) --
        /// an ENGINEER gesture like HullColor, not in any wire encoder.
        TextureSkin,

        /// A pure presentation switch for which swappable band ("marking")
        /// graphic renders over a part -- an ENGINEER gesture, no wire
        /// contribution yet.
        MarkingStyle,

        /// A placed part's determined surface channel — a finish word
        /// (idx+1 = Matte..Iridescent; None is NOT a settable value — a present
        /// setting IS a determination).
        SurfaceStyle,

        /// A wheel's own start switch (Start enabled / Start disabled):
        /// 0=Legacy (StartEnabled carries the toggle), 1=Disable, 2=Enable
        /// (the polarity split that prevents byte 0 from ever meaning
        /// disabled).
        WheelStartEnabled,
        /// <summary>
        /// Two members declared on one line, one per axis; they still take consecutive values.
        /// </summary>
        WheelSuspensionScale, WheelTorqueScale,   // ENG sketch: 1 = stock per axis

        StartDeployed,  // value 0/1: retracted/deployed at construction time
        CargoBay,       // closed 0, opened 1
        CabinLights,    // carried LightsOn override; true 1, false 0
        BeaconMode,     // 0 steady, 1 pulse, 2 strobe
        BeaconPeriod,   // seconds, engineer-range 0.05..5
        WeaponDamage,

        FairingWeldContents,   // bool override of FairingForm.WeldContentsByDefault
        FairingKeptFaces,      // FairingKeptFaces bits
        FairingStayTogether,   // bool override of FairingForm.StayTogetherByDefault
        /// <summary>
        /// Stored in thousandths of m/s: the default 2000 is 2 m/s and the 60000 cap is 60 m/s.
        /// </summary>
        FairingSeparationForce, // milli m/s, 0..60000, default 2000
        HalfFairing,            // PartHalving.Bits value

        // The gray mass marker's own fill setting (GameMarketing.
        // BallastFillStep multiples). An instance NEVER findable in the
        // ammo box or the palette.
        BallastMass,

        /// <summary>
        /// Unlike WheelStartEnabled, 0 here means Disable, not a legacy fallback.
        /// </summary>
        ControlSurfaceStartEnabled,    // 0 = Disable, 1 = Enable; TrySetPartSetting clamps

        EngineGimbalCentre,
        WeaponColor,
        Spares,
        WheelHubMount,          // joint pivot settings: hinge knobs ride here
        BalloonGas,
        BalloonFill,
        GeneratorStartOn,
        FuelCellFuel,
    }

    /// <summary>
    /// Spin 0 to Follow 3. Turn and WheelRoll are usable only with Follow, per their own notes.
    /// </summary>
    public enum PieceMotionKind { Spin, Scroll, Wave, Follow }

    public enum PieceMotionProperty
    {
        Rotation,
        Offset,
        Scale,
        Opacity,
        /// <summary>Follow-only target — integrates the wheel's roll into
        /// TURNS (ROLL), never a rotation value (ROTATION is the steering
        /// yaw's own axis).</summary>
        Turn
    }

    /// <summary>
    /// Throttle 0 to WheelRoll 3 with no gaps; each new source takes the next number.
    /// </summary>
    public enum PieceMotionSource
    {
        /// <summary>The part's own engine throttle (0..100) — mass flow rate
        /// through the SAME scalar the HUD's throttle readout draws.</summary>
        Throttle,
        /// <summary>The part joint's signed angle, already zero-centred by
        /// the renderer's neutral pose.</summary>
        Gimbal,
        /// <summary>A control surface's signed deflection. New values
        /// append at the end of this enum
        /// (PartCommon.PieceMotionSourceFromByte's contiguous-by-name decode).</summary>
        ControlDeflection,
        /// <summary>A Follow-only source resolving the part's OWN wheel's
        /// signed accumulated roll angle in RADIANS.</summary>
        WheelRoll,
    }

    /// <summary>
    /// Always is 0, so a default trigger never gates.
    /// </summary>
    public enum PieceMotionTrigger
    {
        /// <summary>Never gates — the role's own plain behaviour forever.</summary>
        Always,
        /// <summary>Gates on the part's own engine actually PRODUCING THRUST
        /// this frame.</summary>
        EngineFiring,
        /// <summary>Gates on the part's own JointDeployState.DeployProgress
        /// reaching FULLY DEPLOYED (≥ 1).</summary>
        Deployed,
        /// <summary>Gates on the part's own fuel — FuelUnits (tanks) or
        /// BatteryUnits (batteries) — being nonzero. One vocabulary term
        /// covering both families.</summary>
        Powered
    }

    /// <summary>
    /// The shared waveform graphs a piece motion can follow.
    /// </summary>
    public enum PieceMotionWave
    {
        /// <summary>
        /// The four common waves keep 0 to 3, so Sine is the default and Kick is 4.
        /// </summary>
        Sine,
        /// <summary>Linear between -1 and +1.</summary>
        Triangle,
        Saw,
        Square,
        /// <summary>
        /// A steep, low motion-kicker crest. Appended after Square,
        /// preserving the four common-waveform IDs.
        /// </summary>
        Kick,
    }

    /// <summary>
    /// Explicitly numbered, so Standard 0 is the default profile and reordering the lines changes
    /// no value.
    /// </summary>
    public enum SolidGrainProfile
    {
        Standard = 0,
        BoostSustain = 1,
        Progressive = 2,
        Regressive = 3,
    }

    /// <summary>
    /// Liquid 0, Solid 1, Custom 2: the same codes the TankPropellant part setting stores.
    /// </summary>
    public enum TankPropellant { Liquid, Solid, Custom }   // PROPELLANT_KIND.md
}
