namespace GarleZa.Core.Sim;

/// <summary>Numeric integration of a vessel under thrust, gravity and aerodynamics, and its rails capture.</summary>
public static class PoweredFlightIntegrator
{
}
