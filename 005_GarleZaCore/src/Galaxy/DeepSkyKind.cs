namespace GarleZa.Core.Galaxy;

/// <summary>Broad deep-sky display families kept apart from morphology sequences.</summary>
public enum DeepSkyKind
{
    /// <summary>
    /// Nebula is zero, so an unset deep-sky kind reads as Nebula.
    /// </summary>
    Nebula = 0,
    Cluster = 1,
    Galaxy = 2,
}
