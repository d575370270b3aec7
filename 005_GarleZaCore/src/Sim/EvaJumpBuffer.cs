/*
 * Buffers a jump press for 0.2 seconds of wall time, so a press made just before jumping becomes
 * possible still fires. Each Pump turns the pending press into a jump request once a living
 * astronaut is on a ladder or able to jump, and cancels it for any other vessel.
 */
namespace GarleZa.Core.Sim;

public sealed class EvaJumpBuffer
{
    public const double WindowSeconds = 0.2;
    private double _secondsLeft;

    public bool Pending => _secondsLeft > 0;

    public void Press() => _secondsLeft = WindowSeconds;

    public void Clear() => _secondsLeft = 0;

    public void Pump(WorldState world, Vessel? vessel, ControlInput input, double wallDelta)
    {
        if (_secondsLeft <= 0) return;
        if (vessel is not { Kind: VesselKind.Astronaut, State.Astronaut: { IsDead: false } runtime })
        {
            _secondsLeft = 0;
            return;
        }
        if (runtime.LadderVesselId != null || AstronautLocomotionResolver.CanJump(world, vessel))
        {
            input.JumpRequested = true;
            _secondsLeft = 0;
            return;
        }
        _secondsLeft -= wallDelta;
    }
}
