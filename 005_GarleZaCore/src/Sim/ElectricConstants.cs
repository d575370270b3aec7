/*
 * Gathers fixed electrical, power-transfer and crew-health tuning values, and the two resources a
 * transfer can move.
 */
namespace GarleZa.Core.Sim;

public static class ElectricConstants
{
    /// <summary>
    /// Wheel drive draws a hundred times more per newton-metre; a 1000 N·m reaction wheel draws
    /// 0.01 kW.
    /// </summary>
    public const double ReactionWheelDrawKwPerNewtonMetre = 1e-5;
    public const double WheelDriveDrawKwPerNewtonMetre = 0.001;
    public const double CellTransferRateKw = 5.0;
    public const double CellBalanceEpsilon = 0.0001;
    public const double BatteryTransferRateKwhPerSecond = 1.0;
    public const double CrewSurvivalSecondsWithoutPower = 21600.0;
    public const double CrewRecoverySeconds = 5400.0;
    public const double LowCrewHealthWarnFraction = 0.2;
    public const double CriticalCrewHealthFraction = 0.05;
}

public enum TransferResource
{
    Fuel,
    Electric,
}
