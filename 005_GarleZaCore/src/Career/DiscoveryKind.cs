namespace GarleZa.Core.Career;

/// <summary>The kind of first achieved at a body.</summary>
public enum DiscoveryKind
{
    /// <summary>
    /// EnteredSoi is zero, so an unset discovery kind reads as EnteredSoi.
    /// </summary>
    EnteredSoi = 0,
    StableOrbit = 1,
    SafeLanding = 2,
    CrewedLanding = 3,
    Eva = 4,
    Flag = 5,
    SampleCollected = 6,
    ReturnedCrewToEarth = 7,
    ReturnedSampleToEarth = 8,
    AtmosphereEntry = 9,
    ClosestApproachRecord = 10,
}
