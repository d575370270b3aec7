/*
 * Defines three named result values for the GarleZa UI layer.
 */
namespace GarleZa.UI;

public enum PaintBodyResult
{
    /// <summary>
    /// As the first member, Direct has value zero and is this enum's default value.
    /// </summary>
    Direct,
    Raster,
    Impostor
}
