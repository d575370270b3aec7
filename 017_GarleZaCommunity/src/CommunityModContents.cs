using System.Collections.Generic;

namespace GarleZa.Community;

/// <summary>What installing a community mod will add.</summary>
/// <remarks>The player reviews this before confirming an install.</remarks>
public sealed record CommunityModContents
{
    /// <summary>Initialises the contents summary, every count defaulting to zero, the flag to
    /// false and the galaxy to <c>stock</c>.</summary>
    /// <param name="Parts">Part definitions.</param>
    /// <param name="Bodies">Celestial bodies.</param>
    /// <param name="Structures">Structures.</param>
    /// <param name="Presets">Structure presets.</param>
    /// <param name="Skins">Part skins.</param>
    /// <param name="Styles">HUD themes.</param>
    /// <param name="Asteroids">Asteroid definitions.</param>
    /// <param name="Systems">Star systems.</param>
    /// <param name="Hud">HUD windows.</param>
    /// <param name="Images">Image assets.</param>
    /// <param name="Shaders">Shaders.</param>
    /// <param name="DeepSky">Deep-sky catalogue sets.</param>
    /// <param name="ReplacesSolarSystem">Whether the mod replaces the stock solar system.</param>
    /// <param name="Galaxy">The galaxy id the mod's star systems belong to.</param>
    public CommunityModContents(int Parts = 0, int Bodies = 0, int Structures = 0,
        int Presets = 0, int Skins = 0, int Styles = 0, int Asteroids = 0, int Systems = 0,
        int Hud = 0, int Images = 0, int Shaders = 0, int DeepSky = 0,
        bool ReplacesSolarSystem = false, string Galaxy = "stock")
    {
        // With every argument omitted the summary is all zeroes in galaxy "stock", and Kinds()
        // returns an empty list.
        this.Parts = Parts;
        this.Bodies = Bodies;
        this.Structures = Structures;
        this.Presets = Presets;
        this.Skins = Skins;
        this.Styles = Styles;
        this.Asteroids = Asteroids;
        this.Systems = Systems;
        this.Hud = Hud;
        this.Images = Images;
        this.Shaders = Shaders;
        this.DeepSky = DeepSky;
        this.ReplacesSolarSystem = ReplacesSolarSystem;
        this.Galaxy = Galaxy;
    }

    /// <summary>Part definitions.</summary>
    public int Parts { get; init; }

    /// <summary>Celestial bodies.</summary>
    public int Bodies { get; init; }

    /// <summary>Structures.</summary>
    public int Structures { get; init; }

    /// <summary>Structure presets.</summary>
    public int Presets { get; init; }

    /// <summary>Part skins.</summary>
    public int Skins { get; init; }

    /// <summary>HUD themes.</summary>
    public int Styles { get; init; }

    /// <summary>Asteroid definitions.</summary>
    public int Asteroids { get; init; }

    /// <summary>Star systems.</summary>
    public int Systems { get; init; }

    /// <summary>HUD windows.</summary>
    public int Hud { get; init; }

    /// <summary>Image assets.</summary>
    public int Images { get; init; }

    /// <summary>Shaders.</summary>
    public int Shaders { get; init; }

    /// <summary>Deep-sky catalogue sets.</summary>
    public int DeepSky { get; init; }

    /// <summary>Whether the mod replaces the stock solar system.</summary>
    public bool ReplacesSolarSystem { get; init; }

    /// <summary>The galaxy id the mod's star systems belong to.</summary>
    public string Galaxy { get; init; }

    /// <summary>The contents as (kind, count) rows in presentation order, zero counts left
    /// out, so a player sees what the mod brings instead of a wall of zeroes.</summary>
    /// <returns>The non-zero counts, in presentation order.</returns>
    public IReadOnlyList<(string Kind, int Count)> Kinds()
    {
        // A new list is built on each call, so callers get their own rows; with every count zero
        // it is empty, never null.
        var kinds = new List<(string, int)>();
        void Add(string kind, int count)
        {
            // Only strictly positive counts make a row, so zero and negative counts are both left
            // out.
            if (count > 0) kinds.Add((kind, count));
        }

        // Rows come out in this call order, not declaration order: star systems are listed before
        // skins.
        Add("part", Parts);
        Add("planet", Bodies);
        // Structures and presets share one row; for example Structures 2 and Presets 3 give
        // ("structure", 5), and Presets 1 alone still gives ("structure", 1).
        Add("structure", Structures + Presets);
        Add("star system", Systems);
        Add("skin", Skins);
        Add("style", Styles);
        Add("asteroid", Asteroids);
        Add("HUD window", Hud);
        Add("shader", Shaders);
        Add("deep-sky set", DeepSky);
        return kinds;
    }

    /// <summary>Splits the contents summary into its parts.</summary>
    public void Deconstruct(out int Parts, out int Bodies, out int Structures, out int Presets,
        out int Skins, out int Styles, out int Asteroids, out int Systems, out int Hud,
        out int Images, out int Shaders, out int DeepSky, out bool ReplacesSolarSystem,
        out string Galaxy)
    {
        // Same order as the constructor's parameters, so deconstruction lines up with positional
        // construction.
        Parts = this.Parts;
        Bodies = this.Bodies;
        Structures = this.Structures;
        Presets = this.Presets;
        Skins = this.Skins;
        Styles = this.Styles;
        Asteroids = this.Asteroids;
        Systems = this.Systems;
        Hud = this.Hud;
        Images = this.Images;
        Shaders = this.Shaders;
        DeepSky = this.DeepSky;
        ReplacesSolarSystem = this.ReplacesSolarSystem;
        Galaxy = this.Galaxy;
    }
}
