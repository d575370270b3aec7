/*
 * Converts a stream length and mix rate into the index of its last frame, and accepts a loop end
 * only if it is after frame 0 and no later than that frame. For example, 2 s at 44100 Hz gives
 * frames 0 to 88199.
 */
namespace GarleZa.Engine.Audio;

/// <summary>
/// Decoder-shape guard for a safe loop contract.
/// </summary>
public static class WavLoopPoints
{
    public static int LastFrame(double lengthSeconds, double mixRate)
    {
        if (!double.IsFinite(lengthSeconds) || !double.IsFinite(mixRate) ||
            lengthSeconds <= 0 || mixRate <= 0)
        {
            return 0;
        }

        double frames = Math.Round(lengthSeconds * mixRate) - 1;
        return (int)Math.Clamp(frames, 0, int.MaxValue);
    }

    public static bool IsUsableLoopEnd(
        int loopEnd,
        double lengthSeconds,
        double mixRate)
    {
        return loopEnd > 0 && loopEnd <= LastFrame(lengthSeconds, mixRate);
    }
}
