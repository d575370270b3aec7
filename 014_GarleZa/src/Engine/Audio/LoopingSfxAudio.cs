using Godot;
using GarleZa;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Base for a looping sound effect whose volume is set each frame. When
/// <see cref="IdleStopSeconds"/> is finite, the player starts on the first
/// audible volume and stops once it has been silent for that long.
/// </summary>
public abstract partial class LoopingSfxAudio : Node
{
    protected const double SilentThreshold = 0.02;
    /// <summary>
    /// NaN means no silence is being timed; it is reset to NaN whenever the player is started.
    /// </summary>
    private double _silentSince = double.NaN;

    protected AudioStreamPlayer Player = null!;
    protected double CurrentVolume;

    protected abstract string Asset { get; }
    protected virtual StringName Bus => "World";
    protected virtual double IdleStopSeconds => double.PositiveInfinity;

    public override void _Ready()
    {
        // The player starts at -80 dB and is not playing, so nothing is heard until ApplyVolume
        // sets a level.
        Player = new AudioStreamPlayer
        {
            Bus = Bus,
            Autoplay = false,
            VolumeDb = -80f,
            Stream = AudioResourceLoader.Load(Asset, loop: true),
        };
        AddChild(Player);
    }

    public override void _ExitTree() => Shutdown();

    protected void ApplyVolume(double volume)
    {
        if (Player is null) return;
        if (!double.IsPositiveInfinity(IdleStopSeconds))
        {
            var active = (volume > 0);
            // A player is started only when it is idle and still has a stream. After Shutdown
            // clears the stream, later volumes never restart it.
            if (active && !Player.Playing && Player.Stream is not null)
            {
                // The level is set before Play so the first audible frame is not at -80 dB.
                Player.VolumeDb = AudioGain.ToDb(volume);
                CurrentVolume = volume;
                _silentSince = double.NaN;
                Player.Play();
            }
            else if (Player.Playing)
            {
                var now = Time.GetTicksMsec() / 1000.0;
                // This runs only while playing, so the silence timer never advances on a stopped
                // player.
                if (SilenceGrace.HasLasted(ref _silentSince, !active, now, IdleStopSeconds))
                {
                    Player.Stop();
                }
            }
        }

        if (!AudioGain.HasChanged(CurrentVolume, volume)) return;

        CurrentVolume = volume;
        Player.VolumeDb = AudioGain.ToDb(volume);
    }

    /// <summary>Silence this one. A player with an idle stop is stopped at once.</summary>
    public virtual void Silence()
    {
        if (Player is null) return;
        if (!double.IsPositiveInfinity(IdleStopSeconds)) Player.Stop();
        if (CurrentVolume == 0) return;
        CurrentVolume = 0;
        Player.VolumeDb = -80f;
    }

    public void Pause()
    {
        if (Player is not null) Player.StreamPaused = true;
    }

    public void Resume()
    {
        if (Player is not null) Player.StreamPaused = false;
    }

    public virtual void Shutdown()
    {
        if (Player is null) return;
        Player.Stop();
        Player.StreamPaused = false;
        // Clearing the stream stops ApplyVolume from restarting this player.
        Player.Stream = null;
        CurrentVolume = 0;
    }
}
