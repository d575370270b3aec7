using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using Godot;

namespace GarleZa.Engine;

/// <summary>Habitable-zone bands, the galaxy-wash worker pool and the cruise-time wording.</summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// Draws the habitable zone around each star of <paramref name="system"/> as a feathered band
    /// and queues a label spot for it. A band fades in from <see cref="HabitableZoneMinWidthPx"/>
    /// to <see cref="HabitableZoneFullWidthPx"/> wide, fades out once its inner edge lies
    /// <see cref="HabitableZoneFadeStartViews"/> to <see cref="HabitableZoneFadeEndViews"/> views
    /// away, and an unstable zone draws at <see cref="UnstableHabitableZoneAlpha"/>.
    /// </summary>
    private void DrawHabitableZones(SolarSystem system, StarSystemDef? star, double pxPerM, Vector2 view,
        Func<CelestialBody, Vector2> bodyToScreen, bool remote, float alpha)
    {
        if (alpha <= 0f || Presenting) return;
        ref HabitableZoneSet zones = ref remote ? ref _hzRemote : ref _hzLocal;
        if (zones.Layout is null || !ReferenceEquals(zones.System, system) || !ReferenceEquals(zones.Star, star))
            zones = new HabitableZoneSet(system, star, HabitableZoneLayout.For(system, star));

        float viewSpan = Mathf.Max(1f, view.Length());
        foreach (HabitableZoneLayout.Zone zone in zones.Layout.Zones)
        {
            if (!(zone.OuterMetres > zone.InnerMetres)) continue;
            Vector2 centre = bodyToScreen(zone.Centre);
            if (!float.IsFinite(centre.X) || !float.IsFinite(centre.Y)) continue;
            float innerPx = (float)(zone.InnerMetres * pxPerM);
            float outerPx = (float)(zone.OuterMetres * pxPerM);
            float width = outerPx - innerPx;
            float widthFade = Mathf.Clamp((width - HabitableZoneMinWidthPx)
                / (HabitableZoneFullWidthPx - HabitableZoneMinWidthPx), 0f, 1f);
            float views = innerPx / viewSpan;
            float zoomFade = 1f - Mathf.Clamp((views - HabitableZoneFadeStartViews)
                / (HabitableZoneFadeEndViews - HabitableZoneFadeStartViews), 0f, 1f);
            float shown = alpha * widthFade * zoomFade * (zone.Stable ? 1f : UnstableHabitableZoneAlpha);
            if (shown <= 0.001f || !AnnulusTouchesView(centre, innerPx, outerPx, view)) continue;
            DrawHabitableBand(centre, innerPx, outerPx, shown);
            // Only a band wider than its label margin offers a label spot.
            if (_hzLabelSpotCount < HabitableZoneLabelSlots && width >= HabitableZoneLabelMarginPx)
                _hzLabelSpots[_hzLabelSpotCount++] = new HabitableZoneLabelSpot(
                    (star?.Id ?? system.Sun.Id) + "/" + zone.Centre.Id, centre, shown, innerPx, outerPx, zone.Stable);
        }
    }

    /// <summary>One galaxy-wash worker per two cores, at least one, so backdrop bakes never
    /// take every core from the frame.</summary>
    private static GalaxyWashWorker[] CreateGalaxyWashWorkers()
    {
        var workers = new GalaxyWashWorker[Math.Max(1, System.Environment.ProcessorCount / 2)];
        for (int i = 0; i < workers.Length; i++) workers[i] = new GalaxyWashWorker();
        return workers;
    }

    /// <summary>A trip time in years, the way the cruise options spell it: "2.5 Gyr", "3.2 Myr" or
    /// "4,500 yr".</summary>
    private static string FormatArrival(double years) =>
        years >= 1e9 ? $"{years / 1e9:0.0} Gyr"
        : years >= 1e6 ? $"{years / 1e6:0.0} Myr"
        : $"{years:N0} yr";
}
