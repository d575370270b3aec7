
namespace GarleZa.Core.Sim;

/// <summary>Dynamic state for one astronaut.</summary>
public sealed class AstronautRuntimeState
{
    public string CrewMemberId = "";
    /// <summary>
    /// 7200 seconds gives a new astronaut two hours of oxygen.
    /// </summary>
    public double OxygenSeconds = 7200.0;
    public bool IsDead;
    public double WalkFacing = 1.0;

    /// <summary>Accumulates how long reverse has been held.</summary>
    internal double AirReverseHoldSeconds;

    public double WalkPhaseM;

    public bool GroundedThisTick;

    public double JetpackDutyThisTick;

    /// <summary>The rock in hand — null when empty-handed.</summary>
    public RockSample HeldRock;

    /// <summary>The sidearm is drawn.</summary>
    public bool SidearmDrawn;

    public bool Clipped;

    /// <summary>Set while holding a ladder.</summary>
    public string LadderVesselId;
    public string LadderPartId;

    /// <summary>
    /// Copies every field, including the internal reverse-hold timer. A field added to this class
    /// has to be added here too, or clones silently reset it.
    /// </summary>
    public AstronautRuntimeState Clone() => new()
    {
        CrewMemberId = CrewMemberId,
        OxygenSeconds = OxygenSeconds,
        IsDead = IsDead,
        WalkFacing = WalkFacing,
        AirReverseHoldSeconds = AirReverseHoldSeconds,
        WalkPhaseM = WalkPhaseM,
        GroundedThisTick = GroundedThisTick,
        JetpackDutyThisTick = JetpackDutyThisTick,
        HeldRock = HeldRock,
        SidearmDrawn = SidearmDrawn,
        Clipped = Clipped,
        LadderVesselId = LadderVesselId,
        LadderPartId = LadderPartId,
    };
}
