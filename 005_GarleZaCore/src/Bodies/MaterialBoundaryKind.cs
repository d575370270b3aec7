namespace GarleZa.Core.Bodies;

/// <summary>The kind of buried interface the player excavated to reveal a boundary lamina.</summary>
public enum MaterialBoundaryKind : byte
{
    /// <summary>The ordinary exposed face of the body.</summary>
    Surface = 0,

    /// <summary>The wall of a shaft, ramp, or cave mouth reaching <see cref="ExcavationMetrics.ExposureStart"/>.</summary>
    Excavated = 1,
}
