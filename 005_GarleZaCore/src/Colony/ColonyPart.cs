/*
 * Pairs a part instance id with the role it plays in a colony.
 */
namespace GarleZa.Core.Colony
{
    public readonly record struct ColonyPart(string Id, ColonyPartRole Role);

    public enum ColonyPartRole
    {
        Material,
        LaunchPad,
        Infrastructure
    }
}
