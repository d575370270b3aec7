using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// One stored thermal environment step: the three flux components and the
/// atmosphere sample.
/// </summary>
public readonly record struct ThermalEnvironmentSample(
    double DirectSolarWPerM2,
    double ReflectedSolarWPerM2,
    double InfraredWPerM2,
    AtmosphereSample Gas);
