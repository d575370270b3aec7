namespace GarleZa.Core.Galaxy;

/// <summary>Where a star id comes from and how it is spelled.</summary>
/// <remarks>
/// <see cref="Cops"/> and <see cref="Scops"/> are general sky catalogues, so their ids give only location and
/// structure class, never a physical star type. Perseus catalogues the same stars under its clean spelling and
/// several anonymous styles, which collapse here to <see cref="Cops"/> and
/// <see cref="Anomaly"/> respectively. <see cref="Pulsar"/> and <see cref="ObjectOfInterest"/> are not stars at
/// all but survive as stellar bodies with their own visual treatment.
/// </remarks>
public enum StarCatalog : byte
{
    /// <summary>COPS. The id gives orientation and dominant stellar population, never a physical type.</summary>
    Cops = 0,

    /// <summary>SCOPS. The id encodes orientation and local density.</summary>
    Scops = 1,

    /// <summary>A pulsar. Not a star, so it never expands into metadata or plausible physical fields.</summary>
    Pulsar = 2,

    /// <summary>An object of interest, such as a black hole candidate. Likewise never star-expanded.</summary>
    ObjectOfInterest = 3,

    /// <summary>An anonymous Perseus coordinate whose style is not one of the named catalogues.</summary>
    Anomaly = 4,
}
