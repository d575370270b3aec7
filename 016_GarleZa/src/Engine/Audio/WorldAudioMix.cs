/*
 * Turns camera zoom in pixels per metre into decibel attenuation, with a separate silent zoom for
 * each sound category but a shared full-volume zoom of 2 px/m. It also chooses main and child bus
 * volumes when the mix is muffled.
 */
using System.Runtime.CompilerServices;

namespace GarleZa.Engine.Audio;

/// <summary>Pure decisions for hearing the loaded world; no Raylib state.</summary>
public static class WorldAudioMix
{
    public const float MuffleVolumeDb = -2;
    public const double FullVolumeZoomPxPerMetre = 2;
    public const double WorldSilentZoomPxPerMetre = 0.005;
    public const double EngineSilentZoomPxPerMetre = 0.6;
    public const double DingSilentZoomPxPerMetre = 0.2;
    public const double FootstepSilentZoomPxPerMetre = 1;
    public const double WheelSilentZoomPxPerMetre = 0.9;
    const float ZoomFadeDepthDb = -60;
    const double ZoomFadeCurvePower = 2;
    const float ZoomQuantizeDb = 0.5f;
    const float SilenceDb = -80;

    /// <summary>
    /// A zero or negative effective rate counts as paused.
    /// </summary>
    public static bool IsSimulationPaused(double effectiveRate) => effectiveRate <= 0;

    public static float BusVolumeDb(bool muffled, float zoomAttenuationDb) =>
        muffled ? MuffleVolumeDb : zoomAttenuationDb;

    /// <summary>
    /// While muffled, the main bus sits at −2 dB and child buses pass at 0 dB, so the zoom fade is
    /// dropped.
    /// </summary>
    public static float ChildBusVolumeDb(bool muffled, float zoomAttenuationDb) =>
        muffled ? 0 : zoomAttenuationDb;

    /// <summary>Fades ambience and weather as the camera distance changes scale.</summary>
    public static float WorldZoomAttenuationDb(double pxPerMetre) =>
        ZoomAttenuationDb(pxPerMetre, WorldSilentZoomPxPerMetre);

    public static float EngineZoomAttenuationDb(double pxPerMetre) =>
        ZoomAttenuationDb(pxPerMetre, EngineSilentZoomPxPerMetre);

    public static float DingZoomAttenuationDb(double pxPerMetre) =>
        ZoomAttenuationDb(pxPerMetre, DingSilentZoomPxPerMetre);

    public static float FootstepZoomAttenuationDb(double pxPerMetre) =>
        ZoomAttenuationDb(pxPerMetre, FootstepSilentZoomPxPerMetre);

    public static float WheelZoomAttenuationDb(double pxPerMetre) =>
        ZoomAttenuationDb(pxPerMetre, WheelSilentZoomPxPerMetre);

    static float ZoomAttenuationDb(double pxPerMetre, double silentZoomPxPerMetre)
    {
        if (pxPerMetre >= FullVolumeZoomPxPerMetre) return 0;
        if (pxPerMetre <= silentZoomPxPerMetre) return SilenceDb;
        // Progress is the log-scale position between the silent zoom (0) and the full zoom (1).
        // For world sounds the ratio is 2/0.005 = 400, so 0.1 px/m gives ln 20 / ln 400 = 0.5.
        var range = 1 / Math.Log(FullVolumeZoomPxPerMetre / silentZoomPxPerMetre);
        var progress = Math.Log(pxPerMetre / silentZoomPxPerMetre) * range;
        var attenuation = (float)(
            Math.Pow(1 - progress, ZoomFadeCurvePower) * ZoomFadeDepthDb);
        // The result is quantised to 0.5 dB steps.
        return MathF.Round(attenuation / ZoomQuantizeDb) * ZoomQuantizeDb;
    }
}
