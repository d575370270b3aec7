/*
 * Lists seven kinds of image file that a body's art can provide.
 */
namespace GarleZa.Mods;

public enum BodyArtFile
{
    Picture,
    SurfacePicture,
    HeightMap,
    CloudMap,
    DepthMap,
    AtmosphereGradient,
    RingProfile
}
