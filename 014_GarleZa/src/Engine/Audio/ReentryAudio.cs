using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Aerodynamic wind loop. The caller drives the gain; this node owns only the sample and its two
/// crossfading voices on the WorldReentry bus.
/// </summary>
public partial class ReentryAudio : Node
{
    private const string Asset = "res://audio/reentry_wind.mp3";

    private const double MaxVolume = 0.85;
    private const double FadeInSeconds = 0.18;
    private const double FadeOutSeconds = 0.35;

    // Playback starts 5 s into the sample, stops 2 s before its end, and crossfades each pass
    // into the next over 3 s.
    private const double LoopStartSeconds = 5.0;
    private const double LoopTailSkipSeconds = 2.0;
    private const double LoopCrossfadeSeconds = 3.0;

    private TwoVoiceAudioLoop? _loop;

    public static ReentryAudio? Instance { get; private set; }

    public override void _Ready()
    {
        // The most recently readied node becomes the shared instance.
        Instance = this;
        _loop = new TwoVoiceAudioLoop(this, AudioResourceLoader.Load(Asset), "ReentryWind",
            "WorldReentry", MaxVolume, FadeInSeconds, FadeOutSeconds,
            LoopCrossfadeSeconds, LoopStartSeconds, LoopTailSkipSeconds);
    }

    public override void _ExitTree()
    {
        Shutdown();
        // Clear the shared reference only if it still points here, so a newer node that has
        // already registered stays reachable.
        if (Instance == this) Instance = null;
    }

    /// <summary>Drives the loop toward the target gain.</summary>
    public void Update(double targetGain, double realDeltaSeconds)
    {
        // Before _Ready the loop is null, so this and the other calls do nothing.
        _loop?.Update(targetGain, realDeltaSeconds);
    }

    public void Silence()
    {
        _loop?.Silence();
    }

    public void Pause()
    {
        _loop?.Pause();
    }

    public void Resume()
    {
        _loop?.Resume();
    }

    public void Shutdown()
    {
        _loop?.Shutdown();
    }
}
