using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// One pilot input verb. It is the same value in memory and on the wire: what is submitted
/// is exactly what is applied, because the controls library was always the very same table
/// of verbs — a keyboard is just that table's first client. Part references are STABLE
/// instance ids, never slots or indices, so a part that separates cannot be addressed by
/// the neighbour's position.
///
/// Every transition here already answered to a keyboard — engine toggles, stick, SAS
/// bearing. A networked command uses the SAME transition a local press did, never a new,
/// parallel path: an online pilot flies exactly as one on his own machine.
/// </summary>
public readonly record struct PilotAction(
    PilotActionKind Kind, string? TargetId = null, string? SubjectId = null, double Value = 0)
{
    // Ids no single datagram may exceed. Sized in BYTES — identifiers are opaque UTF-8 and
    // a length cap under a multi-byte alphabet would let far longer ids into one command.
    public const int MaxIdentifierBytes = 256;

    /// <summary>The longest inline EVA build command, in bytes.</summary>
    public const int MaxEvaCommandBytes = 800;
    /// <summary>
    /// No byte-order mark, and throwing on invalid input. A lone surrogate then raises
    /// EncoderFallbackException in Text instead of being silently replaced and counted.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>A board as the passenger rather than the pilot.</summary>
    public const double BoardAsPassenger = 1;

    /// <summary>Ignition keeps the throttle already set rather than cutting to idle.</summary>
    public const double IgnitionKeepsThrottle = 1;

    /// <summary>A robotic joint's target: one turn either way, finite on the wire.</summary>
    public const double MaxJointTargetRadians = 2 * Math.PI;
    public const double MaxJointTargetValue = 20000;

    // Editor stage edit: one in-flight edit made from the console. Packed into the one
    // number the wire already carries: kind, then action, then index+1 (so a part-targeted
    // edit's -1 index still encodes), each in its own slot. An odd double is refused, so a
    // hostile or broken peer cannot decode it to anything the stack below would not accept.
    private const int StageKindSlots = 8;     // the kind slot is 3 bits
    private const int StageActionSlots = 8;   // the action slot is 3 bits
    // Index+1 up to 4096, with every action and kind slot filled.
    private const double MaxStageEditValue =
        (4096 * StageActionSlots + (StageActionSlots - 1)) * StageKindSlots + (StageKindSlots - 1);

    /// <summary>
    /// Whether this verb is something the game understands: a known kind, identifiers
    /// where the kind names a part, a legal quantity when it carries one. Checked before
    /// the ground is examined at all — a forged verb is refused on its own terms, never
    /// by luck of the state it lands on.
    /// </summary>
    public bool IsValid
    {
        get
        {
            // Enum.IsDefined catches integers cast to a kind the game does not name. Refusing a
            // non-finite Value once here keeps NaN and infinities out of every range test below.
            if (!Enum.IsDefined(Kind) || Kind == PilotActionKind.None || !double.IsFinite(Value))
                return false;
            // An edit carries its whole payload in Value, plus an optional part id in TargetId. A
            // subject would be ignored, so its presence refuses the verb.
            if (Kind == PilotActionKind.EditStages)
                return SubjectId is null && TryStageEdit(out _);
            // A build order names its vessel and carries the command inline.
            if (Kind == PilotActionKind.EvaBuild)
                return Identifier(TargetId) && Text(SubjectId, MaxEvaCommandBytes)
                    && Value == 0 && EvaBuildCommand.TryDecode(TargetId, SubjectId, out _);
            if (Kind == PilotActionKind.ExitEva)
                return Identifier(TargetId) && Identifier(SubjectId) && Value == 0;
            if (Kind == PilotActionKind.ColonyRefuel)
                // A refuel names its vessel, and optionally a player key.
                return Identifier(TargetId)
                    && (SubjectId is null || Identifier(SubjectId)) && Value == 0;
            // Only L1 to L5 are accepted. A body cannot be its own partner.
            if (Kind == PilotActionKind.TargetLagrange)   // one body's L-point as the mark
                return Identifier(TargetId) && Identifier(SubjectId) && TargetId != SubjectId
                    && Integral(Value) && Value >= 1 && Value <= 5;
            if (Kind == PilotActionKind.StartTransfer)    // both ends named
                return Identifier(TargetId) && Identifier(SubjectId) && TargetId != SubjectId
                    && Integral(Value) && Enum.IsDefined((TransferResource)Value);
            if (Kind == PilotActionKind.RenameCrew)
                return Identifier(TargetId) && CrewRoster.IsValidName(SubjectId) && Identifier(SubjectId)
                    && Value == 0;
            // Every kind that uses SubjectId is handled above this line, so any remaining kind
            // carrying one is refused. A new verb with a subject must be checked before this
            // point.
            if (SubjectId is not null) return false;
            if (Kind == PilotActionKind.SetCrewSidearmDamage)
                return Identifier(TargetId) && (Value == 0 || Value == 1);
            // A program signal or parameter names its target and carries its value inline.
            if (Kind is PilotActionKind.ProgramSignal or PilotActionKind.SetProgramParameter)
                return Identifier(TargetId);
            // Part verbs are checked only for a well-formed id here. Whether the part is on the
            // vessel is decided against live state in TryApply.
            if (RequiresPart(Kind)
                || Kind is PilotActionKind.RemoveFlag or PilotActionKind.TargetBody or PilotActionKind.TargetVessel)
                // A part or name verb names its target: the forgery stops here, not in
                // every branch that searches by an id that would find nothing.
                return Identifier(TargetId) && Kind switch
                {
                    PilotActionKind.SetCrossfeed => Value == 0 || Value == 1,
                    PilotActionKind.Winch => Integral(Value) && Enum.IsDefined((WinchCommand)Value),
                    PilotActionKind.JointTarget => Math.Abs(Value) <= MaxJointTargetValue,
                    // An undefined byte names nothing, and a verb carrying it must fail
                    // validation rather than fall through to whatever a caller reads.
                    PilotActionKind.SetParachuteDeployment =>
                        Integral(Value) && Enum.IsDefined((ParachuteDeployment)(byte)Value),
                    PilotActionKind.HingeTurnsTo => Math.Abs(Value) <= Math.PI,
                    // Each limit lies between zero and half a turn.
                    PilotActionKind.HingeCwLimit or PilotActionKind.HingeCcwLimit =>
                        Value >= 0 && Value <= Math.PI,
                    PilotActionKind.HingeTurnSpeed or PilotActionKind.HingeReturnSpeed =>
                        Value >= 1.7453292519943294e-06 && Value <= Math.PI,
                    _ => Value == 0,
                };
            // A flag names its decal by id, or none at all.
            if (Kind == PilotActionKind.PlantFlag)
                return (TargetId is null || Identifier(TargetId)) && Value == 0;
            // Past this point no kind takes a target, so PlantFlag, whose target is optional, must
            // stay above it.
            if (TargetId is not null) return false;
            return Kind switch
            {
                PilotActionKind.Board => Value == 0 || Value == BoardAsPassenger,
                PilotActionKind.ToggleEngineMaster =>
                    Value == 0 || Value == IgnitionKeepsThrottle,
                PilotActionKind.SetThrottle => Value >= 0 && Value <= 1,
                PilotActionKind.AdjustThrottle => Value >= -1 && Value <= 1,
                PilotActionKind.SasMode => Integral(Value)
                    && Enum.IsDefined((SasHoldMode)Value) && (SasHoldMode)Value != SasHoldMode.Aim,
                PilotActionKind.SasAimAngle => Math.Abs(Value) <= Math.PI,
                PilotActionKind.SasOffset => Math.Abs(Value) <= Math.PI,
                PilotActionKind.SasCalibration => Math.Abs(Value) <= Math.PI,
                // The target altitude of an ascent, in the band guidance accepts.
                PilotActionKind.SasAscentAltitude => AscentGuidance.ValidTargetAltitude(Value),
                PilotActionKind.ActivateStage =>
                    // A whole, in-range stage number — never NaN/Inf or a fraction.
                    Value >= 0 && Value <= int.MaxValue && Value == (int)Value,
                PilotActionKind.Station => Integral(Value)
                    && Enum.IsDefined((StationCommand)Value),
                PilotActionKind.ProgramPause => Value == 0 || Value == 1,
                // An undefined byte names nothing, and a verb carrying it fails validation
                // here rather than falling through to a setter that gives it meaning.
                PilotActionKind.SetParachutesDeployment => Integral(Value)
                    && Enum.IsDefined((ParachuteDeployment)(byte)Value),
                _ => Value == 0,
            };
        }
    }

    /// <summary>
    /// The verb an in-flight edit is submitted as: the target part (or -1 for the clamp
    /// at the top), its action and its kind, packed losslessly into the one number every
    /// hop already carries. IsValid stays the single authority on what a peer accepts.
    /// </summary>
    public static PilotAction ForStageEdit(in StageEdit edit)
        => new(PilotActionKind.EditStages, edit.PartId, null,
            (((edit.Index + 1) * StageActionSlots) + (int)edit.Action) * StageKindSlots + (int)edit.Kind);

    /// <summary>This verb's edit, when it IS one in range: the one decode every consumer uses.</summary>
    public bool TryStageEdit(out StageEdit edit)
    {
        // Assigned first so every refusal path leaves the out value at its default.
        edit = default;
        // The floor test refuses fractions, so the int cast below is exact rather than a
        // truncation. The upper bound, (4096*8+7)*8+7 = 262207, keeps that cast far inside int
        // range.
        if (Kind != PilotActionKind.EditStages || !double.IsFinite(Value)
            || Value < 0 || Value > MaxStageEditValue || Value != Math.Floor(Value))
            return false;
        // A null part id is accepted, since an edit need not name a part; a non-null one must
        // still pass as a wire identifier.
        if (TargetId is not null && !Identifier(TargetId)) return false;
        // Exact, because Value is already known whole and at most 262207. Worked example: index 2,
        // action 3, kind 5 packs to ((2+1)*8+3)*8+5 = 221, and decodes as 221%8 = 5, 221/8 = 27,
        // 27%8 = 3, 27/8-1 = 2.
        int packed = (int)Value;
        // An index of -1 packs its index+1 as 0, so action 2 and kind 1 travel as 2*8+1 = 17. Any
        // slot may decode to a number the enums do not define; the IsWellFormed check below is
        // what refuses it.
        var decoded = new StageEdit((StageEditKind)(packed % StageKindSlots),
            packed / StageKindSlots / StageActionSlots - 1, TargetId,
            (StagedAction)(packed / StageKindSlots % StageActionSlots));
        // Decoding alone cannot refuse a combination, because any in-range integer splits into
        // three slots. Well-formedness is the only test on what the decoded edit means.
        if (!decoded.IsWellFormed) return false;
        edit = decoded;
        return true;
    }

    /// <summary>Whether a kind acts on a part addressed by instance id (never a name or a claw).</summary>
    public static bool RequiresPart(PilotActionKind kind) => kind is
        PilotActionKind.FireSeparator or PilotActionKind.LaunchEscape or PilotActionKind.FlightTermination
        or PilotActionKind.AdvanceParachute or PilotActionKind.CutParachute
        or PilotActionKind.JettisonFairing or PilotActionKind.ToggleDeployable
        or PilotActionKind.ToggleCabinLights or PilotActionKind.ToggleCargoBay
        or PilotActionKind.ToggleEngine or PilotActionKind.ToggleWheel or PilotActionKind.ToggleDrill
        or PilotActionKind.Winch or PilotActionKind.DrainBattery
        or PilotActionKind.ReactivateBattery
        or PilotActionKind.ToggleGrabber or PilotActionKind.ToggleJoint
        or PilotActionKind.Undock or PilotActionKind.ExitEva or PilotActionKind.DeployParachute
        or PilotActionKind.ToggleLaser
        or PilotActionKind.JointTarget or PilotActionKind.ToggleControlSurface
        or PilotActionKind.DetonateBomb
        or PilotActionKind.SetParachuteDeployment
        or PilotActionKind.SetCrossfeed
        or PilotActionKind.HingeTurnsTo or PilotActionKind.HingeCwLimit
        or PilotActionKind.HingeCcwLimit or PilotActionKind.HingeTurnSpeed
        or PilotActionKind.HingeReturnSpeed
        or PilotActionKind.ToggleGenerator;

    /// <summary>
    /// The hinge setting a mover kind names, or None for any other kind: one mapping every
    /// consumer reads, so a verb and a console cannot disagree about which setting it means.
    /// </summary>
    public static HingeSetting HingeSettingOf(PilotActionKind kind) => kind switch
    {
        PilotActionKind.HingeTurnsTo => HingeSetting.TurnsTo,
        PilotActionKind.HingeCwLimit => HingeSetting.CwLimit,
        PilotActionKind.HingeCcwLimit => HingeSetting.CcwLimit,
        PilotActionKind.HingeTurnSpeed => HingeSetting.TurnSpeed,
        PilotActionKind.HingeReturnSpeed => HingeSetting.ReturnSpeed,
        _ => HingeSetting.None,
    };

    /// <summary>The verb that moves one robotic joint setting — the direct inverse of <see cref="HingeSettingOf"/>.</summary>
    public static PilotActionKind HingeSettingAction(HingeSetting setting) => setting switch
    {
        HingeSetting.TurnsTo => PilotActionKind.HingeTurnsTo,
        HingeSetting.CwLimit => PilotActionKind.HingeCwLimit,
        HingeSetting.CcwLimit => PilotActionKind.HingeCcwLimit,
        HingeSetting.TurnSpeed => PilotActionKind.HingeTurnSpeed,
        HingeSetting.ReturnSpeed => PilotActionKind.HingeReturnSpeed,
        _ => PilotActionKind.None,
    };

    /// <summary>
    /// The one byte cap every id shares; only the inline EVA command uses the longer one.
    /// </summary>
    private static bool Identifier(string? text) => Text(text, MaxIdentifierBytes);

    /// <summary>
    /// Whether <paramref name="text"/> is a wire identifier: present, short, opaque.
    /// Public so every place that folds a peer-supplied name into network state agrees
    /// on one definition of "short enough to have been sent".
    /// </summary>
    public static bool IsIdentifier(string? text) => Identifier(text);

    // Wire text: present, bounded in BYTES, and free of control characters. The encoder
    // is strict, so text that is not valid UTF-8 cannot encode.
    private static bool Text(string? text, int maxBytes)
    {
        // Every UTF-16 char encodes to at least one byte, so more chars than the byte cap can
        // never fit. Refusing here skips the count for oversized input. Whitespace-only text is
        // refused like null.
        if (string.IsNullOrWhiteSpace(text) || text.Length > maxBytes) return false;
        // Control characters are refused whatever the length, before any byte count is taken.
        foreach (char c in text) if (char.IsControl(c)) return false;
        // The byte count is the binding limit. For example, 200 chars of a three-byte script pass
        // the char test but make 600 bytes and are refused at 256.
        try { return Utf8.GetByteCount(text) <= maxBytes; }
        catch (System.Text.EncoderFallbackException) { return false; }
    }

    // A whole byte-sized value: finite, non-negative, and the exact value a peer will
    // cast to — 255.9 would otherwise pass a range test and truncate to a different
    // value than the one it vouched for.
    private static bool Integral(double value) => value is >= 0 and <= byte.MaxValue && value == (int)value;
}

/// <summary>
/// Applying a pilot action to the game: the same resolution whether the pilot sits
/// behind a keyboard or behind a datagram.
/// </summary>
internal static class PilotActionResolver
{
    /// <summary>
    /// A verb a rider may put without control of the vessel: leaving on EVA, or undocking
    /// from the vessel he is docked into.
    /// </summary>
    internal static bool RiderMay(Vessel vessel, EncounterPilot pilot, PilotActionKind kind)
        => kind == PilotActionKind.ExitEva
           || kind == PilotActionKind.Undock && pilot.DockedInto(vessel);

    /// <summary>Whether the list already holds a transfer for the same pair.</summary>
    private static bool Listed(List<FuelTransfer> transfers, FuelTransfer transfer)
    {
        for (int i = 0; i < transfers.Count; i++)
            if (FuelTransfer.SamePair(transfers[i], transfer)) return true;
        return false;
    }

    internal static bool TryApply(WorldState world, EncounterPilot pilot, in PilotAction action)
    {
        // Form is checked before any world lookup, so a malformed verb fails the same way whatever
        // state it lands on.
        if (!action.IsValid) return false;
        Vessel? vessel = world.ById(pilot.VesselId);
        // Only a vessel simulated here accepts commands; a remote one is refused even with
        // control.
        if (vessel is null || vessel.Remote) return false;
        // Without control of the vessel, a rider may still leave it or undock, and each
        // of those is re-checked against live state.
        if (!pilot.HasControl && !RiderMay(vessel, pilot, action.Kind)) return false;

        // A verb naming a part resolves it by INSTANCE id — stable across separation —
        // or refuses: a payload travelling away is not on this vessel any more.
        if (PilotAction.RequiresPart(action.Kind)
            && vessel.Blueprint?.ByInstanceId(action.TargetId!) is null)
            return false;
        // An EVA verb resolves the astronaut: he must be aboard the vessel, on the part
        // the roster shows him against.
        string? subjectId = action.SubjectId;
        if (action.Kind == PilotActionKind.ExitEva
            && (!vessel.State.CrewByPart.TryGetValue(action.TargetId!, out var crew)
                || !crew.Any(member => member.Id == subjectId)))
            return false;

        ControlInput input = pilot.Input;
        switch (action.Kind)
        {
            case PilotActionKind.SetThrottle:
                input.ThrottleAbsolute = action.Value;
                break;
            case PilotActionKind.AdjustThrottle:
                input.ThrottleDelta = action.Value;
                break;
            // ??= leaves an absolute throttle already requested in this input, for example by a
            // SetThrottle in the same batch, in place of the vessel's current one.
            case PilotActionKind.ToggleEngineMaster:
                // An ignition that keeps its throttle pins the vessel's current one,
                // unless a throttle is already requested.
                input.EngineToggle = true;
                if (action.Value == PilotAction.IgnitionKeepsThrottle)
                    input.ThrottleAbsolute ??= vessel.State.Throttle;
                break;
            case PilotActionKind.ToggleRcs:
                input.RcsToggle = true;
                break;
            case PilotActionKind.ToggleSas:
                input.SasToggle = true;
                break;
            case PilotActionKind.SasMode:
                // The cast always names a defined mode other than Active, because IsValid refused
                // every other value.
                input.SasModeRequest = (SasHoldMode)action.Value;
                break;
            case PilotActionKind.SasOffset:
                input.SasAngleOffsetRequest = action.Value;
                break;
            case PilotActionKind.SasCalibration:
                input.SasCalibrationRequest = action.Value;
                break;
            case PilotActionKind.SasAscentAltitude:
                input.SasAscentAltitudeRequest = action.Value;
                break;
            case PilotActionKind.SasAimAngle:
                input.SasAimAngleRequest = action.Value;
                break;
            case PilotActionKind.FireSeparator:
                input.FireSeparatorInstanceId = action.TargetId;
                break;
            case PilotActionKind.LaunchEscape:
                input.ActivateLaunchEscapeInstanceId = action.TargetId;
                break;
            case PilotActionKind.FlightTermination:
                input.ActivateFlightTerminationInstanceId = action.TargetId;
                break;
            case PilotActionKind.DetonateBomb:
                input.DetonateBombInstanceId = action.TargetId;
                break;
            case PilotActionKind.StageNext:
                input.StageNextSeparator = true;
                break;
            case PilotActionKind.ActivateStage:
                // Exact, since IsValid demanded a whole number from 0 to int.MaxValue.
                input.ActivateStageIndex = (int)action.Value;
                break;
            case PilotActionKind.AdvanceParachutes:
                input.AdvanceParachutes = true;
                break;
            case PilotActionKind.CutParachutes:
                input.CutAllParachutes = true;
                break;
            case PilotActionKind.AdvanceParachute:
                input.AdvanceParachuteInstanceId = action.TargetId;
                break;
            case PilotActionKind.CutParachute:
                input.CutParachuteInstanceId = action.TargetId;
                break;
            case PilotActionKind.JettisonFairing:
                input.JettisonFairingInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleDeployable:
                input.ToggleDeployableInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleCabinLights:
                input.ToggleCabinLightsInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleCargoBay:
                input.ToggleCargoBayInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleEngine:
                input.ToggleEngineInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleWheel:
                input.ToggleWheelInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleControlSurface:
                input.ToggleControlSurfaceInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleGenerator:
                input.ToggleGeneratorInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleDrill:
                input.ToggleDrillInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleLaser:
                input.ToggleLaserInstanceId = action.TargetId;
                break;
            case PilotActionKind.DrainBattery:
                input.DrainBatteryInstanceId = action.TargetId;
                break;
            case PilotActionKind.ReactivateBattery:
                input.ReactivateBatteryInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleGrabber:
                input.ToggleGrabberInstanceId = action.TargetId;
                break;
            case PilotActionKind.ToggleJoint:
                input.ToggleJointInstanceId = action.TargetId;
                break;
            case PilotActionKind.JointTarget:
                input.JointTargetInstanceId = action.TargetId;
                input.JointTargetAngle = action.Value;
                break;
            case PilotActionKind.HingeTurnsTo:
            case PilotActionKind.HingeCwLimit:
            case PilotActionKind.HingeCcwLimit:
            case PilotActionKind.HingeTurnSpeed:
            case PilotActionKind.HingeReturnSpeed:
                input.HingeSettingPartInstanceId = action.TargetId;
                input.HingeSettingKind = PilotAction.HingeSettingOf(action.Kind);
                input.HingeSettingValue = action.Value;
                break;
            case PilotActionKind.Undock:
                input.UndockPortInstanceId = action.TargetId;
                break;
            case PilotActionKind.Station:
                input.StationCommand = (StationCommand)action.Value;
                break;
            case PilotActionKind.Board:
                input.BoardRequested = true;
                // Only the exact passenger value boards as passenger; IsValid allows nothing but 0
                // and 1.
                input.BoardAsPassenger = action.Value == PilotAction.BoardAsPassenger;
                break;
            case PilotActionKind.Jump:
                input.JumpRequested = true;
                break;
            case PilotActionKind.RemoveFlag:
                input.RemoveFlagId = action.TargetId;
                break;
            case PilotActionKind.GrabRock:
                input.GrabRockRequested = true;
                break;
            case PilotActionKind.ThrowRock:
                input.ThrowRockRequested = true;
                break;
            case PilotActionKind.TakeRock:
                input.TakeRockRequested = true;
                break;
            case PilotActionKind.EvaBuild:
                input.EvaBuildVesselId = action.TargetId;
                input.EvaBuildCommand = action.SubjectId;
                break;
            case PilotActionKind.ColonyRefuel:
                input.ColonyRefuelVesselId = action.TargetId;
                input.ColonyRefuelPlayerKey = action.SubjectId;
                break;
            case PilotActionKind.ToggleSidearm:
                input.ToggleSidearmRequested = true;
                break;
            case PilotActionKind.ToggleClip:
                input.ToggleClipRequested = true;
                break;
            case PilotActionKind.FireSidearm:
                // A counter rather than a flag, so several presses applied before the input is
                // read each count instead of collapsing into one.
                input.FireSidearmPresses++;
                break;
            case PilotActionKind.MirrorVessel:
                input.MirrorVesselRequested = true;
                break;
            case PilotActionKind.RenameCrew:
                input.RenameCrewMemberId = action.TargetId;
                input.RenameCrewName = action.SubjectId;
                break;
            case PilotActionKind.SetCrewSidearmDamage:
                input.CrewSidearmDamageMemberId = action.TargetId;
                // IsValid admits only 0 and 1, so nonzero means exactly 1 here.
                input.CrewSidearmDamage = action.Value != 0;
                break;
            case PilotActionKind.ForceEngineOff:
                input.EngineForceOff = true;
                break;
            case PilotActionKind.Cutoff:
                // Throttle to zero and the engines forced off.
                input.ThrottleAbsolute = 0;
                input.EngineForceOff = true;
                break;
            case PilotActionKind.SetCrossfeed:
                input.CrossfeedPartInstanceId = action.TargetId;
                // Only 1 opens; 0 closes, and IsValid refuses anything else.
                input.CrossfeedOpen = action.Value == 1;
                break;
            case PilotActionKind.Winch:
                input.WinchPartInstanceId = action.TargetId;
                input.WinchAction = (WinchCommand)action.Value;
                break;
            case PilotActionKind.ExitEva:
                input.EvaExitPartInstanceId = action.TargetId;
                input.EvaExitCrewMemberId = action.SubjectId;
                break;
            case PilotActionKind.PlantFlag:
                input.PlantFlagRequested = true;
                input.PlantFlagDecalId = action.TargetId;
                break;
            case PilotActionKind.TargetBody:
                // Resolve now: an unknown body is refused rather than kept as a target.
                if (world.SolarSystem.TryById(action.TargetId!) is null) return false;
                pilot.Navigation.SetTargetBody(action.TargetId);
                break;
            case PilotActionKind.TargetVessel:
                // Navigation decides acceptance for vessel and Lagrange targets, and its answer is
                // returned unchanged.
                return pilot.Navigation.TrySetTrackedVessel(world, vessel, action.TargetId!);
            case PilotActionKind.TargetLagrange:
                return pilot.Navigation.TrySetLagrangeTarget(
                    world, new LagrangeTarget(action.TargetId!, action.SubjectId!, (int)action.Value));
            case PilotActionKind.ClearTarget:
                pilot.Navigation.SetTargetBody(null);
                break;

            // The manoeuvre planner verbs, delegated to the pilot's navigation and
            // reporting through the same bool every command resolution reports.
            case PilotActionKind.BeginGravityAssistSearch:
                return pilot.Navigation.BeginGravityAssistSearch(world, vessel);
            case PilotActionKind.SelectGravityAssist:
                return pilot.Navigation.SelectGravityAssist(world, vessel);
            case PilotActionKind.DismissGravityAssist:
                pilot.Navigation.DismissGravityAssistProposal();
                break;
            case PilotActionKind.CancelGravityAssistSearch:
                return pilot.Navigation.CancelGravityAssistSearch();
            case PilotActionKind.DeployParachutes:
                input.DeployParachutes = true;
                break;
            case PilotActionKind.DeployParachute:
                input.DeployParachuteInstanceId = action.TargetId;
                break;
            case PilotActionKind.SetParachutesDeployment:
            case PilotActionKind.SetParachuteDeployment:
                // Both kinds share this path. The vessel-wide kind always arrives with a null
                // TargetId and the part kind always with one, as IsValid requires. The cast
                // matches the byte IsValid checked, because Value is whole and within byte range.
                input.ParachuteDeploymentRequest = (ParachuteDeployment)action.Value;
                input.ParachuteDeploymentPartId = action.TargetId;
                break;
            case PilotActionKind.ProgramSignal:
                input.ProgramSignalName = action.TargetId;
                input.ProgramSignalValue = action.Value;
                break;
            case PilotActionKind.SetProgramParameter:
                input.ProgramParameterName = action.TargetId;
                input.ProgramParameterValue = action.Value;
                break;
            case PilotActionKind.ProgramPause:
                input.ProgramPauseRequest = action.Value != 0;
                break;
            case PilotActionKind.ProgramTakeOver:
                input.ProgramTakeOverRequested = true;
                break;
            case PilotActionKind.StartTransfer:
                // The link must accept a pilot command, and the selection is re-examined
                // here against the ship's live state: what the panel shows is never authority.
                if (!CommNetwork.AcceptsPilotCommand(world, vessel))
                    return false;
                if (FuelTransferResolver.Select(vessel,
                        (TransferResource)action.Value, action.TargetId, action.SubjectId)
                    is not FuelTransfer chosen)
                    return false;
                // A second order for a different pair supersedes an incomplete first one,
                // which moves to the background transfers unless it is already listed there.
                if (pilot.Transfer is FuelTransfer current
                    && current.HasDest && !current.Completed
                    && !FuelTransfer.SamePair(current, chosen)
                    && !Listed(world.BackgroundFuelTransfers, current))
                    world.BackgroundFuelTransfers.Add(current);
                // Assigned only after selection succeeded; a refused order leaves the current
                // transfer running.
                pilot.Transfer = chosen;
                break;
            case PilotActionKind.StopTransfer:
                // Only the pilot's own transfer stops; transfers already moved to the background
                // list keep running.
                pilot.Transfer = null;
                break;
            case PilotActionKind.EditStages:
                // A null from Apply is a refused edit, and the vessel's stages are left as they
                // were.
                if (action.TryStageEdit(out StageEdit edit)
                    && edit.Apply(vessel.Stages, vessel.Blueprint) is { } edited)
                    vessel.Stages = edited;
                else
                    return false;
                break;
            default:
                // A kind that passes IsValid but has no case here is refused rather than reported
                // as applied.
                return false;
        }

        // Reaching here means the request was written into the pilot's input. Whether the
        // simulation acts on it is decided later.
        return true;
    }
}
