/*
 * Lists game modes, balance and recovery options, flight-log categories and script progress
 * states, plus a profiler interface whose Measure returns an IDisposable for a using-scoped
 * timing.
 */
namespace GarleZa.Core.Sim;

public enum GameMode
{
    Sandbox,
    Story,
    Training,
    Assignment,
}

public enum VehicleBalance
{
    Standard,
    Forgiving,
}

public enum RecoveredCraftService
{
    Refuel,
    Repair,
    Sell,
    Scrap,
}

public enum FlightLogCategory
{
    Milestone,
    Action,
    Caution,
    Loss,
}

public enum FlightScriptProgressState
{
    Complete,
    Active,
    Pending,
}

public interface ISimProfiler
{
    System.IDisposable Measure(string name);

    void Count(string name, double value);
}
