using Godot;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Host-level pause of the non-UI audio <em>players</em>.
/// </summary>
/// <remarks>
/// Each player is paused through its own <c>Pause</c> / <c>Resume</c>; the world
/// bus's menu pause is set before the players are paused and cleared after they
/// are resumed.
/// </remarks>
public static class NonUiAudioPause
{
    public static void SetPaused(bool paused)
    {
        // The world bus is menu-paused before any player pauses and released only after all have
        // resumed. It covers the whole span in which any player is paused.
        if (paused) WorldAudioBus.SetMenuPaused(true);
        SetPlayersPaused(paused);
        if (!paused) WorldAudioBus.SetMenuPaused(false);
    }

    private static void SetPlayersPaused(bool paused)
    {
        if (paused)
        {
            // Instances that are null are skipped, so any subset of players may exist.
            EngineAudio.Instance?.Pause();
            RcsAudio.Instance?.Pause();
            DrillAudio.Instance?.Pause();
            ActuatorAudio.Instance?.Pause();
            WheelAudio.Instance?.Pause();
            PropellerAudio.Instance?.Pause();
            ReentryAudio.Instance?.Pause();
            ColdWindAudio.Instance?.Pause();
            SurfaceAmbienceAudio.Instance?.Pause();
            WorldSoundAudio.Instance?.Pause();
            // Only the non-UI part of UiAudio is paused, so menu sounds keep playing.
            UiAudio.Instance?.SetNonUiPaused(true);
            MusicAudio.Instance?.Pause();
        }
        else
        {
            EngineAudio.Instance?.Resume();
            RcsAudio.Instance?.Resume();
            DrillAudio.Instance?.Resume();
            ActuatorAudio.Instance?.Resume();
            WheelAudio.Instance?.Resume();
            PropellerAudio.Instance?.Resume();
            ReentryAudio.Instance?.Resume();
            ColdWindAudio.Instance?.Resume();
            SurfaceAmbienceAudio.Instance?.Resume();
            WorldSoundAudio.Instance?.Resume();
            UiAudio.Instance?.SetNonUiPaused(false);
            MusicAudio.Instance?.Resume();
        }
    }
}
