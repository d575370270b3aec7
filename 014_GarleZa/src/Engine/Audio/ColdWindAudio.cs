/*
 * Plays a two-voice looping cold-wind sound on the "World" bus and forwards gain updates, silence,
 * pause, resume and shutdown to a TwoVoiceAudioLoop. The loop is built in _Ready; until then every
 * forwarding call does nothing because of the null-conditional. _ExitTree shuts the loop down and
 * clears Instance only while it still refers to this node.
 */
using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Two-voice crossfade loop for cold wind.
/// </summary>
public partial class ColdWindAudio : Node
{
    private const string Asset = "res://audio/cold_wind.mp3";
    private const double MaxVolume = 0.8;
    private const double FadeInSeconds = 0.45;
    private const double FadeOutSeconds = 0.3;

    private const double LoopCrossfadeSeconds = 3.0;

    private TwoVoiceAudioLoop? _loop;

    public static ColdWindAudio? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        // The loop receives this node, the loaded stream, a name, the bus, and the volume, fade
        // and crossfade constants declared above.
        _loop = new TwoVoiceAudioLoop(
            this,
            AudioResourceLoader.Load(Asset, false),
            "ColdWind",
            "World",
            MaxVolume,
            FadeInSeconds,
            FadeOutSeconds,
            LoopCrossfadeSeconds);
    }

    public override void _ExitTree()
    {
        // Shutdown runs before the static handle is cleared, so any loop playback is ended as the
        // node leaves the tree.
        Shutdown();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }

    public void Update(double targetGain, double realDeltaSeconds)
    {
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
