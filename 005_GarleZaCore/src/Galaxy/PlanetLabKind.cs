namespace GarleZa.Core.Galaxy;

/// <summary>How a planet-lab setting is shown and edited. A field is a record; this decides what the control is.</summary>
public enum PlanetLabKind
{
    /// <summary>A number the generator accepts as given.</summary>
    Number = 0,

    /// <summary>A count or index, so the editor steps it rather than letting a fraction through.</summary>
    Integer = 1,

    /// <summary>A colour, one byte per channel.</summary>
    Color = 2,

    /// <summary>One of a fixed set, given as <see cref="PlanetLabSetting.Choices"/>.</summary>
    Choice = 3,

    /// <summary>Whether something is drawn at all.</summary>
    Toggle = 4,
}
