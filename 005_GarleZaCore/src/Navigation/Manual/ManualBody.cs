using GarleZa.Core.Sim;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// The narrow body-shaped contract used by the manual planner.
/// It mirrors the conic fields used by <see cref="ConicTrack"/> and does not
/// require catch-all slots for unrelated body data.
/// </summary>
public readonly record struct ManualBody(double Mu, double Radius, double SoiRadius);
