using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// What a vessel can still add to its speed: the ideal rocket equation over what it holds, and
/// the seconds that takes at the thrust it is currently organized for.
/// </summary>
/// <param name="DeltaV">The ideal rocket equation over what it holds (m/s); 0 when it has nothing expellable that drives it.</param>
/// <param name="BurnSeconds">The burn time at the thrust it is currently organized for (s); 0 when it has no engine and fuel.</param>
public readonly record struct VesselBurnBudget(double DeltaV, double BurnSeconds)
{
    /// <summary>Whether there is any budget at all: an expellable that drives it and a thrust to spend it.</summary>
    public bool Available => DeltaV > 0 && BurnSeconds > 0;

    /// <summary>What a vessel can still add, reading the ambient air, the live mass and the current thrust itself.</summary>
    public static VesselBurnBudget For(Vessel vessel)
    {
        var air = AmbientAir.At(vessel.PrimaryBody, vessel.State.Position);
        return For(vessel, air, VesselFuel.LiveMass(vessel), VesselFuel.CurrentThrust(vessel, air));
    }

    /// <summary>
    /// What <see cref="For(Vessel)"/> computes, with the air, the mass and the current thrust
    /// handed in. Equal to the one-argument form for the same inputs.
    /// </summary>
    public static VesselBurnBudget For(Vessel vessel, AmbientAir air, double mass, double currentThrust)
    {
        // The default budget is (0, 0), so Available is false.
        if (vessel.Blueprint is null || vessel.Kind == VesselKind.Astronaut)
        {
            return default;
        }
        VesselFuel.FullThrottleBurn(vessel, air, out var fullThrust, out var burnRate);
        var stage = VesselFuel.StageFuelKg(vessel);
        // Capped just below the live mass so that mass - spendable stays positive and the log
        // stays finite. With mass 1000 kg and 1200 kg of stage fuel, spendable is 999 and the mass
        // ratio is 1000.
        var spendable = Math.Min(stage, mass * 0.999);
        // Written as !(x > 0) so NaN is rejected along with zero and negatives.
        if (!(burnRate > 0) || !(fullThrust > 0) || !(spendable > 0) || !(mass > 0))
        {
            return default;
        }
        // Thrust over burn rate is the effective exhaust speed. At 30000 N and 10 kg/s that is
        // 3000 m/s, and spending 500 kg of 1000 gives 3000 × ln 2, about 2079 m/s. Throttle does
        // not change this.
        var deltaV = fullThrust / burnRate * Math.Log(mass / (mass - spendable));
        // With no current thrust, or a zero throttle, the time is for full throttle. At half
        // throttle, 500 kg at 10 kg/s takes 100 s.
        var fraction = currentThrust > 0 ? VesselFuel.MasterThrottle(vessel.State) : 1.0;
        var burnSeconds = spendable / (burnRate * (fraction > 0 ? fraction : 1.0));
        return new VesselBurnBudget(deltaV, burnSeconds);
    }
}
