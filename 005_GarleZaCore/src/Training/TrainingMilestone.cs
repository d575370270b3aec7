/*
 * Lists the training steps a player can complete, covering suit, mechanisms, programs, building,
 * survey, launch and interstellar travel, numbered from 0 in declaration order.
 */
namespace GarleZa.Core.Training;

public enum TrainingMilestone
{
    SuitHasSpare,
    SpareStored,
    PistonExtended,
    PistonRetracted,
    JointTurned,
    JointReturned,
    GrabReleased,
    GrabCaptured,
    SpareFitted,
    WinchPaidOut,
    WinchReeledIn,
    ProgramInstalled,
    ProgramRan,
    PrecisePlacement,
    RotatedFrame,
    CustomPaint,
    DecalPlaced,
    SurveyComplete,
    MaterialsProduced,
    LocalLaunch,
    InterstellarDeparted,
    InterstellarArrived,
    ProgramTakenOver,
    BatteryAdded,
    InterstellarDestinationChosen,
    InterstellarOnCourse,
    InterstellarSlowedForArrival,
}
