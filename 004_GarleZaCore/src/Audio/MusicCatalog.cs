using System;
using System.Linq;

namespace GarleZa.Core.Audio;

/// <summary>Built-in music tracks and their user-facing names.</summary>
public static class MusicCatalog
{
    /// <summary>User-facing name of a stock track.</summary>
    public static string Title(MusicCue cue) => cue switch
    {
        MusicCue.Menu => Loc.T("Main menu"),
        MusicCue.Workshop => Loc.T("Builder & scripting"),
        MusicCue.Surface => Loc.T("On the surface"),
        MusicCue.Launch => Loc.T("Launch & ascent"),
        MusicCue.Orbit => Loc.T("Orbit & coasting"),
        MusicCue.DeepSpace => Loc.T("Deep space"),
        MusicCue.Reentry => Loc.T("Atmospheric entry"),
        MusicCue.Landing => Loc.T("Landing approach"),
        _ => throw new ArgumentOutOfRangeException(nameof(cue))
    };

    /// <summary>When a stock track plays.</summary>
    public static string Description(MusicCue cue) => cue switch
    {
        MusicCue.Menu => Loc.T("Menus and the community hangar."),
        MusicCue.Workshop => Loc.T("Designing rockets and editing their flight programs."),
        MusicCue.Surface => Loc.T("Waiting on the pad or exploring a world's surface."),
        MusicCue.Launch => Loc.T("Lifting off and climbing away from the ground."),
        MusicCue.Orbit => Loc.T("Coasting above the atmosphere or around an airless world."),
        MusicCue.DeepSpace => Loc.T("Escaping a world or traveling between planets."),
        MusicCue.Reentry => Loc.T("Descending through an atmosphere at high speed."),
        MusicCue.Landing => Loc.T("The final descent toward the surface."),
        _ => throw new ArgumentOutOfRangeException(nameof(cue))
    };

    /// <summary>Engine resource path of a built-in track.</summary>
    public static string StockPath(MusicCue cue) => cue switch
    {
        MusicCue.Menu => "res://audio/menu_music.ogg",
        _ => "res://audio/music/" + cue.ToString().ToLowerInvariant() + ".ogg"
    };
}
