namespace GarleZa.Core.Galaxy;

/// <summary>
/// The structure of one galaxy: whether it is a disk, the disk's placement and
/// radius, its spiral arms with their dust and weight, the central bulge and the bar.
/// </summary>
public readonly record struct GalaxyStructure(
    bool IsDisk,
    double DiskX,
    double DiskY,
    double DiskRadius,
    double Arms,
    double ArmDust,
    double ArmWeight,
    double Bulge = 0,
    double Bar = 0);
