/*
 * Each of the three distant loop voices gets its own bus with a low-pass filter, and callers set
 * that filter's cutoff per voice. Initialize fills the bus-index and filter arrays and resets the
 * per-voice cache to NaN. Each cutoff write is rounded to a 100 Hz step and skipped when it
 * matches what that voice last received.
 */
using Godot;

namespace GarleZa.Engine.Audio;

public static partial class WorldAudioBus
{
    public const string DistantExplosionMaskName = "WorldDistantExplosionMask";
    public const int DistantLoopVoices = 3;
    private static readonly string[] DistantLoopBusNames =
    {
        "WorldDistantLoop0", "WorldDistantLoop1", "WorldDistantLoop2",
    };
    private static int _distantBusIndex = -1;
    private static int _distantDryBusIndex = -1;
    private static double _appliedDistantDryGain = -1d;
    private static int _distantExplosionMaskIndex = -1;
    private static readonly int[] _distantLoopBusIndex = new int[DistantLoopVoices];
    private static readonly AudioEffectLowPassFilter[] _distantLoopFilter = new AudioEffectLowPassFilter[DistantLoopVoices];
    private static float _appliedDistantCutoffHz = float.NaN;
    private static double _appliedDistantExplosionGain = -1d;
    private static float _appliedDistantReverbWet = float.NaN;
    private static readonly float[] _appliedDistantLoopCutoffHz = new float[DistantLoopVoices];

    /// <summary>
    /// An out-of-range voice throws from the array index, because there is no bounds check here.
    /// </summary>
    public static string DistantLoopName(int voice) => DistantLoopBusNames[voice];

    public static void SetDistantLoopCutoff(int voice, float cutoffHz)
    {
        // The unsigned cast turns a negative voice into a huge value, so one compare rejects both
        // negative and too-large voice numbers.
        if ((uint)voice >= DistantLoopVoices || _distantLoopBusIndex[voice] < 0) return;
        // The cutoff is rounded to the nearest 100 Hz, so 1234 Hz becomes 12.34, then 12, then
        // 1200 Hz.
        float cutoff = Mathf.Round(cutoffHz / DistantCutoffQuantizationHz)
            * DistantCutoffQuantizationHz;
        // After Initialize the cache holds NaN, which equals nothing, so the first call per voice
        // always writes the filter.
        if (cutoff == _appliedDistantLoopCutoffHz[voice]) return;
        _appliedDistantLoopCutoffHz[voice] = cutoff;
        AudioEffectLowPassFilter filter = _distantLoopFilter[voice];
        if (filter is not null) filter.CutoffHz = cutoff;
    }
}
