/*
 * Declares five install states; Ready, numbered zero, is the enum's default value.
 */
namespace GarleZa.Community;

public enum ModInstallState
{
    Ready,
    Update,
    Missing,
    Bundled,
    BundledMissing,
}
