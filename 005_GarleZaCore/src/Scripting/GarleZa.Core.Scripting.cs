namespace GarleZa.Core.Scripting
{
    /// <summary>
    /// Discrete authored actions understood by the current native rocket (PRG 2.1.1).
    /// Every action either executes through an explicit existing vehicle entry point,
    /// or rejects its declared targets loudly.
    /// </summary>
    public enum ActionKind : byte
    {
        /// <summary>
        /// Explicit codes 0 to 76 with no gaps, so the next action takes 77. The byte type leaves
        /// room up to 255.
        /// </summary>
        SetThrottle = 0,
        EngineOn = 1,
        EngineOff = 2,
        StageNext = 3,
        FireSeparator = 4,
        DeployParachutes = 5,
        CutParachutes = 6,
        JettisonFairing = 7,
        OpenCargoBay = 8,
        CloseCargoBay = 9,
        DeployPart = 10,
        RetractPart = 11,
        EnableEngine = 12,
        DisableEngine = 13,
        RcsOn = 14,
        RcsOff = 15,
        SetSasMode = 16,
        SasOff = 17,
        HoldPitch = 18,
        ReleasePitch = 19,
        ArmProgramHandoff = 20,
        CancelProgramHandoff = 21,
        SetWarpIndex = 22,
        SetNavTarget = 23,
        MoveJoint = 24,
        StopJoint = 25,
        GrabWithGrabber = 26,
        ReleaseGrabber = 27,
        Undock = 28,
        LaserOn = 29,
        LaserOff = 30,
        DrillOn = 31,
        DrillOff = 32,
        EnableWheel = 33,
        DisableWheel = 34,
        LightsOn = 35,
        LightsOff = 36,
        /// <summary>
        /// The same three winch actions as StagedAction, but numbered 37 to 39 here and 3 to 5
        /// there, so map between them by name.
        /// </summary>
        WinchReelIn = 37,
        WinchPayOut = 38,
        WinchHold = 39,
        /// <summary>
        /// Has no staged counterpart; StagedAction's winch actions stop at WinchHold.
        /// </summary>
        WinchDetach = 40,
        IsolateBattery = 41,
        ReconnectBattery = 42,
        FireLaunchEscape = 43,
        TerminateFlight = 44,
        SetWheelDrive = 45,
        SetRcsForward = 46,
        SetRcsRight = 47,
        ExtendPiston = 48,
        RetractPiston = 49,
        SetPistonLength = 50,
        StopPiston = 51,
        SetGimbalCentre = 52,
        PlaySound = 53,
        PlayerControlOff = 54,
        PlayerControlOn = 55,
        SetTargetVessel = 56,
        EnableControlSurface = 57,
        DisableControlSurface = 58,
        DetonateBomb = 59,
        StageRow = 60,
        SetRotation = 61,
        SetRcsYaw = 62,
        HoldPitchFromPrograde = 63,
        DeployParachutesReefed = 64,
        DeployParachutesFull = 65,
        StartFuelTransfer = 66,
        StopFuelTransfer = 67,
        SetSasAscentAltitude = 68,
        /// <summary>
        /// CrossfeedOpen is 6 in StagedAction, so this code is not interchangeable with it.
        /// </summary>
        OpenCrossfeed = 69,
        CloseCrossfeed = 70,
        /// <summary>
        /// Codes 71 to 75 follow HingeSetting's order, TurnsTo to ReturnSpeed (1 to 5), so each
        /// action code is the setting value plus 70.
        /// </summary>
        SetHingeTurnsTo = 71,
        SetHingeCwLimit = 72,
        SetHingeCcwLimit = 73,
        SetHingeTurnSpeed = 74,
        SetHingeReturnSpeed = 75,
        StopTransmitting = 76,
    }

    /// <summary>
    /// The manoeuvres the guidance tasks can plan and fly.
    /// </summary>
    public enum BurnKind : byte
    {
        /// <summary>
        /// Explicit codes: the two apsis targets come first, then the four delta-v directions as 2
        /// to 5.
        /// </summary>
        RaiseApoapsisTo = 0,
        RaisePeriapsisTo = 1,
        DeltaVPrograde = 2,
        DeltaVRetrograde = 3,
        DeltaVRadialIn = 4,
        DeltaVRadialOut = 5,
    }

    public enum CircularizeAt : byte
    {
        Apoapsis = 0,
        Periapsis = 1,
    }

    /// <summary>
    /// Codes 0 to 44 match ProgramExpressionKind one for one. From 45 they part (PartSensor is 45
    /// here, Random is 45 there), so a cast between the two is valid only below 45.
    /// </summary>
    public enum ExpressionOpcode : byte
    {
        Number = 0,
        Boolean = 1,
        Parameter = 2,
        Variable = 3,
        OperationArgument = 4,
        Sensor = 5,
        Add = 6,
        Subtract = 7,
        Multiply = 8,
        Divide = 9,
        Remainder = 10,
        Negate = 11,
        Absolute = 12,
        Minimum = 13,
        Maximum = 14,
        Clamp = 15,
        SquareRoot = 16,
        Sine = 17,
        Cosine = 18,
        Tangent = 19,
        ArcSine = 20,
        ArcCosine = 21,
        ArcTangent = 22,
        Floor = 23,
        Ceiling = 24,
        Round = 25,
        Less = 26,
        LessOrEqual = 27,
        Equal = 28,
        NotEqual = 29,
        GreaterOrEqual = 30,
        Greater = 31,
        And = 32,
        Or = 33,
        Not = 34,
        Select = 35,
        AsNumber = 36,
        AsUnit = 37,
        ArcTangent2 = 38,
        Power = 39,
        NaturalLog = 40,
        Exponential = 41,
        Sign = 42,
        WrapAngle = 43,
        PartReference = 44,
        /// <summary>
        /// Answered through TryPartSensor rather than Sensor, so a missing or mismatched part
        /// yields expression.empty instead of a fault.
        /// </summary>
        PartSensor = 45,
        /// <summary>
        /// Codes 46 to 49 exist only as opcodes; ProgramExpressionKind has no jump kinds.
        /// </summary>
        JumpIfFalseKeep = 46,
        JumpIfTrueKeep = 47,
        JumpIfFalsePop = 48,
        Jump = 49,
        /// <summary>
        /// Draws from the host's RandomState, which is the same stream as
        /// CraftControlState.RandomState, so one extra draw shifts every later value on that
        /// stream.
        /// </summary>
        Random = 50,
        RandomInteger = 51,
    }

    /// <summary>
    /// Only Action 0 and SetVariable 1 share codes with ProgramBlockKind. WaitUntil is 6 here but 5
    /// there, so translate by name.
    /// </summary>
    public enum FlightOpcode : byte
    {
        Action = 0,
        SetVariable = 1,
        JumpIfFalse = 2,
        Jump = 3,
        RepeatBegin = 4,
        RepeatEnd = 5,
        WaitUntil = 6,
        WaitSeconds = 7,
        Guidance = 8,
        Call = 9,
        Return = 10,
        SendMessage = 11,
        BroadcastMessage = 12,
        SendTargetMessage = 13,
        Log = 14,
        EndSuccess = 15,
        EndFailure = 16,
        Stop = 17,
        StopEvent = 18,
        SetButtonColor = 19,
        SetButtonText = 20,
        /// <summary>
        /// Ask is 21 here, while the matching block kind, AskPlayer, is 20.
        /// </summary>
        Ask = 21,
        SetLocal = 22,
        ReturnValue = 23,
        RepeatBreak = 24,
        ShowDisplay = 25,
        ClearDisplays = 26,
    }

    /// <summary>
    /// How a guidance task ended, as seen by a program waiting on it.
    /// </summary>
    public enum GuidanceOutcome : byte
    {
        /// <summary>
        /// Running is 0, so a default-initialised outcome reads as still running, not Done.
        /// </summary>
        Running = 0,
        Done = 1,
        TimedOut = 2,
        InsufficientFuel = 3,
        LostControl = 4,
        PlayerOverrode = 5,
        TargetUnreachable = 6,
        EndedEarly = 7,
    }

    /// <summary>
    /// The closed family of vessel tasks a program can hand off (never a raw
    /// thrust vector; the native Launch Pad and Flight Computer remain
    /// authorised to execute what each task implies).
    /// </summary>
    public enum GuidanceTaskKind : byte
    {
        /// <summary>
        /// Circularize is 0 and the default task. Codes are explicit, so a new task takes 5.
        /// </summary>
        Circularize = 0,
        ExecuteBurn = 1,
        AscentProfile = 2,
        PoweredLanding = 3,
        AutoVoyage = 4,
    }

    /// <summary>
    /// The current environment behind one deterministic expression evaluation.
    /// </summary>
    internal interface IProgramExpressionHost
    {
        /// <summary>
        /// Parameter, Variable and OperationArgument back opcodes 2, 3 and 4. Every value crosses
        /// as a double, whatever its ProgramValueKind.
        /// </summary>
        double Parameter(int index);

        double Variable(int index);

        double OperationArgument(int index);

        /// <summary>
        /// op is passed by readonly reference, so the host reads the sensor identity from it but
        /// cannot change it.
        /// </summary>
        double Sensor(in ExpressionInstruction op);

        /// <summary>
        /// PartSensor's own family branch. Returns false when the named part
        /// cannot answer the named field — missing, wrong kind, or not placed
        /// — and Evaluate then records the standard <c>expression.empty</c>
        /// diagnostic at the ORIGINAL TOKEN (missing/mismatch IS
        /// EmptyDiagnostic, never a fault).
        /// </summary>
        bool TryPartSensor(in ExpressionInstruction op, out double value);

        /// <summary>
        /// The hard-failure path, separate from TryPartSensor returning false, which only records
        /// expression.empty.
        /// </summary>
        void Fault(in ExpressionInstruction op, string message);

        /// <summary>
        /// The op's own xoroshiro128+ generator — the SAME stream as
        /// CraftControlState.RandomState, seeded from that random state.
        /// </summary>
        ref ulong RandomState();

        /// <summary>
        /// Whether Sensor results should be streamed to the host's trace
        /// (true only when the session strip's monitored mask selects one —
        /// the live-trace bandwidth economy).
        /// </summary>
        bool TracesReads
        {
            get;
        }

        /// <summary>
        /// Appends one monitored read (tick, block id, source tile,
        /// identity, value) to the host's ascent trace.
        /// </summary>
        void Trace(in ExpressionInstruction op, double value);
    }

    /// <summary>
    /// CurrentDescent is 0, so a default site is the provisional one that moves during descent.
    /// </summary>
    public enum LandingSiteKind : byte
    {
        /// <summary>The spot straight under the descent right now — provisional,
        /// updated while the vessel is still getting down.</summary>
        CurrentDescent,

        /// <summary>A fixed direction on the surface resolved by this program
        /// before it was loaded.</summary>
        SurfaceAngle,

        /// <summary>A structure's footprint, resolved from the program's attached
        /// structure when it is geometry-resolvable.</summary>
        Structure,
    }

    /// <summary>
    /// Clockwise is 0 and is the default.
    /// </summary>
    public enum LaunchDirection : byte
    {
        Clockwise = 0,
        Counterclockwise = 1,
    }

    /// <summary>
    /// Every block kind appended through PRG 2.1.4; the codes are stable and
    /// never reused. Unknown kinds degrade to comments/data in the reference
    /// parser and native decoder.
    /// </summary>
    public enum ProgramBlockKind : byte
    {
        /// <summary>
        /// Explicit codes 0 to 27, so the next block kind takes 28. Comment (15) and Disabled (19)
        /// sit among the executable kinds.
        /// </summary>
        Action = 0,
        SetVariable = 1,
        If = 2,
        Repeat = 3,
        While = 4,
        WaitUntil = 5,
        WaitSeconds = 6,
        Guidance = 7,
        CallOperation = 8,
        SendMessage = 9,
        BroadcastMessage = 10,
        SendTargetMessage = 11,
        Log = 12,
        EndSuccess = 13,
        EndFailure = 14,
        Comment = 15,
        StopEvent = 16,
        SetButtonColor = 17,
        SetButtonText = 18,
        Disabled = 19,
        AskPlayer = 20,
        Return = 21,
        BreakLoop = 22,
        ContinueLoop = 23,
        Verbose = 24,
        ShowValue = 25,
        ShowGauge = 26,
        ClearDisplays = 27,
    }

    /// <summary>
    /// Default is 0, so an unset colour reads as Default.
    /// </summary>
    public enum ProgramColor : byte
    {
        Default = 0,
        Red = 1,
        Orange = 2,
        Green = 3,
        Blue = 4,
        Grey = 5,
    }

    /// <summary>
    /// Every event kind appended through PRG 2.1.4, never reordering
    /// or reusing a code, so new event kinds fall out of
    /// the native decoder's ProgramEventWellFormed (the single authority)
    /// looping its validation tables.
    /// </summary>
    public enum ProgramEventKind : byte
    {
        /// <summary>
        /// Every code is explicit except the last. OnTargetLost becomes 38 only because it follows
        /// OnLinkRestored = 37, so it has to stay last.
        /// </summary>
        OnStart = 0,
        OnHandoff = 1,
        When = 2,
        OnMessage = 3,
        OnSeparation = 4,
        OnSplashdown = 5,
        OnDocked = 6,
        OnCollision = 7,
        OnSoiChanged = 8,
        OnPlayerSignal = 9,
        OnPlayerKey = 10,
        OnUndocked = 11,
        OnSeparationBlocked = 12,
        OnPartLost = 13,
        OnPartCrushed = 14,
        OnPartOverheated = 15,
        OnPartShot = 16,
        OnParachuteDeployed = 17,
        OnParachuteCut = 18,
        OnParachuteRefused = 19,
        OnAbort = 20,
        OnCrewBoarded = 21,
        OnCrewExited = 22,
        OnCrewDied = 23,
        OnLifeSupportCritical = 24,
        OnCargoCaptured = 25,
        OnCargoReleased = 26,
        OnCargoCloseBlocked = 27,
        /// <summary>
        /// The five guidance failure events occupy 28 to 32.
        /// </summary>
        OnGuidanceFailed = 28,
        OnGuidanceTimedOut = 29,
        OnGuidanceOutOfFuel = 30,
        OnGuidanceLostControl = 31,
        OnGuidanceUnreachable = 32,
        OnPlayerStage = 33,

        /// <summary>The player aborted the flight schedule.</summary>
        OnPlayerAbort = 34,
        OnError = 35,

        /// <summary>This vessel fell off the last Connected chain a connect
        /// wire is still live to.</summary>
        OnLinkLost = 36,

        /// <summary>This vessel joined a failure-free Connected chain again.</summary>
        OnLinkRestored = 37,

        /// <summary>A target's identity was superseded (StorageKey mismatch
        /// after the alive bit dropped, or a named target with no surviving
        /// peer).</summary>
        OnTargetLost,
    }

    public enum ProgramExpressionKind : byte
    {
        /// <summary>
        /// Mirrors ExpressionOpcode up to 44. Random and RandomInteger are 45 and 46 here but 50
        /// and 51 there, and PartSensor and the jumps have no kind at all.
        /// </summary>
        Number = 0,
        Boolean = 1,
        Parameter = 2,
        Variable = 3,
        OperationArgument = 4,
        Sensor = 5,
        Add = 6,
        Subtract = 7,
        Multiply = 8,
        Divide = 9,
        Remainder = 10,
        Negate = 11,
        Absolute = 12,
        Minimum = 13,
        Maximum = 14,
        Clamp = 15,
        SquareRoot = 16,
        Sine = 17,
        Cosine = 18,
        Tangent = 19,
        ArcSine = 20,
        ArcCosine = 21,
        ArcTangent = 22,
        Floor = 23,
        Ceiling = 24,
        Round = 25,
        Less = 26,
        LessOrEqual = 27,
        Equal = 28,
        NotEqual = 29,
        GreaterOrEqual = 30,
        Greater = 31,
        And = 32,
        Or = 33,
        Not = 34,
        Select = 35,
        AsNumber = 36,
        AsUnit = 37,
        ArcTangent2 = 38,
        Power = 39,
        NaturalLog = 40,
        Exponential = 41,
        Sign = 42,
        WrapAngle = 43,
        PartReference = 44,
        Random = 45,
        RandomInteger = 46,
    }

    /// <summary>
    /// Explicit codes 0 to 130 with no gaps; the byte type leaves 125 more (131 to 255).
    /// </summary>
    public enum ProgramSensorKind : byte
    {
        /// <summary>
        /// Not the TriggerKind code: MissionElapsed is 0 here and 2 there.
        /// </summary>
        MissionElapsed = 0,
        MessageData = 1,
        AltitudeAgl = 2,
        AltitudeAsl = 3,
        Speed = 4,
        VerticalSpeed = 5,
        HorizontalSpeed = 6,
        DynamicPressure = 7,
        ApoapsisAltitude = 8,
        PeriapsisAltitude = 9,
        TimeToApoapsis = 10,
        TimeToPeriapsis = 11,
        Eccentricity = 12,
        HasOrbit = 13,
        OrbitIsElliptic = 14,
        FuelFraction = 15,
        ElectricChargeFraction = 16,
        Mass = 17,
        ThrustToWeight = 18,
        Angle = 19,
        Pitch = 20,
        VelocityPitch = 21,
        AngularVelocity = 22,
        Throttle = 23,
        InAtmosphere = 24,
        Landed = 25,
        EngineOn = 26,
        EnginesFlamedOut = 27,
        RcsEnabled = 28,
        SasEnabled = 29,
        Thrust = 30,
        MaxThrust = 31,
        MaxThrustToWeight = 32,
        StageFuelMass = 33,
        DryMass = 34,
        LocalGravity = 35,
        AtmosphericPressure = 36,
        AirDensity = 37,
        HasTarget = 38,
        TargetDistance = 39,
        TargetBearing = 40,
        TargetRelativeSpeed = 41,
        TargetClosingSpeed = 42,
        TargetRelativeHorizontalSpeed = 43,
        TargetRelativeVerticalSpeed = 44,
        JointAngle = 45,
        PartMoving = 46,
        PartTouchingGround = 47,
        GrabberHolding = 48,
        DeployProgress = 49,
        PartOnCraft = 50,
        PistonLength = 51,
        EngineHasFuel = 52,
        EngineFiring = 53,
        EngineEnabled = 54,
        SolidBurning = 55,
        EngineThrustLevel = 56,
        PartFuelFraction = 57,
        ParachuteStowed = 58,
        ParachuteReefed = 59,
        ParachuteFull = 60,
        ParachuteCut = 61,
        PartTemperatureFraction = 62,
        LightsOn = 63,
        DrillOn = 64,
        LaserOn = 65,
        WheelEnabled = 66,
        ControlSurfaceEnabled = 67,
        BatteryConnected = 68,
        DeltaVRemaining = 69,
        BurnTimeRemaining = 70,
        OrbitalPeriod = 71,
        HeatFraction = 72,
        CrewAboard = 73,
        CabinCondition = 74,
        SuitOxygen = 75,
        TimeWarpRate = 76,
        PartCount = 77,
        PrimaryBodyIs = 78,
        SasModeIs = 79,
        GuidanceOutcomeIs = 80,
        BodyRadius = 81,
        BodyGravParameter = 82,
        AtmosphereHeight = 83,
        SoiRadius = 84,
        DistanceFromCenter = 85,
        PositionAngle = 86,
        TrueAnomaly = 87,
        PeriapsisAngle = 88,
        SemiMajorAxis = 89,
        CircularOrbitSpeed = 90,
        EscapeSpeed = 91,
        WorldTime = 92,
        DryEngines = 93,
        HasLiquid = 94,
        SeaLevel = 95,
        LiquidDensity = 96,
        HasSolidGround = 97,
        SurfacePressure = 98,
        HighestGround = 99,
        BreathableAir = 100,
        Sunlight = 101,
        TargetEngineFiring = 102,
        TargetLanded = 103,
        TargetInAtmosphere = 104,
        TargetAltitude = 105,
        TargetIsBody = 106,
        TargetIsAstronaut = 107,
        TargetPrimaryBodyIs = 108,
        CrossfeedOpen = 109,
        /// <summary>
        /// Codes 110 to 114 follow HingeSetting's order (1 to 5), so each sensor code is the
        /// setting value plus 109.
        /// </summary>
        HingeTurnsTo = 110,
        HingeCwLimit = 111,
        HingeCcwLimit = 112,
        HingeTurnSpeed = 113,
        HingeReturnSpeed = 114,
        GimbalCenter = 115,
        GimbalAngle = 116,
        PortDocked = 117,
        WinchRopeLength = 118,
        WinchAttached = 119,
        CabinCrew = 120,
        BatteryCharge = 121,
        Connected = 122,
        TargetTransmits = 123,
        TargetTransmitValue = 124,
        TargetTransmitAge = 125,
        TargetTransmitDistance = 126,
        TargetTransmitAngle = 127,
        Piloted = 128,
        FuelTransferRunning = 129,
        TargetInContact = 130,
    }

    public enum ProgramSound : byte
    {
        /// <summary>
        /// Click is 0 and is the default sound.
        /// </summary>
        Click = 0,
        Clack = 1,
        Alert = 2,
        Rewind = 3,
        MissionComplete = 4,
        StageSeparation = 5,
        FairingSeparation = 6,
        DockingLatch = 7,
        UndockingRelease = 8,
        MetalDing = 9,
        HatchClack = 10,
        Countdown = 11,
    }

    /// <summary>
    /// None is 3, not 0, so a default-initialised choice is Nearest, not no target.
    /// </summary>
    public enum ProgramTargetChoice : byte
    {
        Nearest = 0,
        Named = 1,
        MessageSender = 2,
        None = 3,
    }

    public enum ProgramUnit : byte
    {
        /// <summary>
        /// Scalar is 0, so a default unit carries no dimension.
        /// </summary>
        Scalar = 0,
        Fraction = 1,
        Seconds = 2,
        Metres = 3,
        MetresPerSecond = 4,
        MetresPerSecondSquared = 5,
        Pascals = 6,
        Kilograms = 7,
        Radians = 8,
        RadiansPerSecond = 9,
        Newtons = 10,
        KilogramsPerCubicMetre = 11,
    }

    /// <summary>
    /// A typed scalar never carries dimensions ("thrust is 0.8" rejects). A
    /// child-part reference carries no value at all, so it is its own kind
    /// rather than a flag on either scalar.
    /// </summary>
    public enum ProgramValueKind : byte
    {
        /// <summary>
        /// Number is 0 and is the default kind.
        /// </summary>
        Number = 0,
        Boolean = 1,
        Part = 2,
    }

    /// <summary>
    /// Where a phase transition goes: stay, the next phase, a named phase,
    /// or an end of the program.
    /// </summary>
    public enum TransitionKind : byte
    {
        /// <summary>
        /// Stay is 0, so a default transition keeps the current phase.
        /// </summary>
        Stay = 0,
        NextPhase = 1,
        GotoPhase = 2,
        EndSuccess = 3,
        EndFailure = 4,
    }

    /// <summary>
    /// What a transition waits for. The codes are frozen.
    /// </summary>
    public enum TriggerKind : byte
    {
        /// <summary>
        /// Always is 0 and is the default. Each Above/Below pair sits on consecutive codes with
        /// Above first: AltitudeAbove 3 and AltitudeBelow 4, DynamicPressureAbove 21 and
        /// DynamicPressureBelow 22.
        /// </summary>
        Always = 0,
        PhaseElapsed = 1,
        MissionElapsed = 2,
        AltitudeAbove = 3,
        AltitudeBelow = 4,
        VerticalSpeedAbove = 5,
        VerticalSpeedBelow = 6,
        SpeedAbove = 7,
        SpeedBelow = 8,
        ApoapsisAbove = 9,
        ApoapsisBelow = 10,
        PeriapsisAbove = 11,
        PeriapsisBelow = 12,
        FuelFractionBelow = 13,
        EnginesFlamedOut = 14,
        SeparatorFired = 15,
        InAtmosphere = 16,
        NotInAtmosphere = 17,
        PrimaryBodyIs = 18,
        Landed = 19,
        Splashed = 20,
        DynamicPressureAbove = 21,
        DynamicPressureBelow = 22,
    }
}
