using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Reads any <see cref="Vessel"/> a wheel can settle on as ground, without understanding
/// a particular motion model. The wheel reads the deck's stored motion only, through the same
/// accessors for every kind of vessel.
/// </summary>
public static class WheelDecks
{
    /// <summary>Whether a wheel may treat this vessel as a deck.</summary>
    public static bool IsDeck(Vessel deck) => deck.Sleeping || deck.Kind != VesselKind.Astronaut;

    /// <summary>
    /// Whether <paramref name="wheeled"/> should ride on its suspension over
    /// <paramref name="deck"/>: the wheeled vessel is awake, its wheels act as suspension, and
    /// the other vessel is a deck.
    /// </summary>
    public static bool RidesOnSuspension(Vessel wheeled, Vessel deck) =>
        !wheeled.Sleeping && VesselKindPolicy.WheelsAreSuspension(wheeled) && IsDeck(deck);

    /// <summary>
    /// Whether this deck moves through the solver's own integration. A deck that does not has a
    /// velocity the wheel must not borrow.
    /// </summary>
    internal static bool Moves(Vessel deck) =>
        !deck.Sleeping && !deck.SuspendedByWarp && !deck.FrozenByHost && !deck.Anchored;

    /// <summary>
    /// Whether the contact's impulse is this host's to apply — a remote vessel's motion belongs
    /// to the machine that integrates it, though its velocity may still be read.
    /// </summary>
    internal static bool TakesReaction(Vessel deck) => Moves(deck) && !deck.Remote;

    /// <summary>
    /// The velocity of a point carried by <paramref name="deck"/>, where
    /// <paramref name="worldPoint"/> is that point in world coordinates: the stored velocity at
    /// the point, advanced by the acceleration over the time since the state clock.
    /// </summary>
    internal static Vec2D PointVelocity(Vessel deck, Vec2D worldPoint, double simTime)
    {
        // A deck outside the solver's integration reports zero velocity, whatever velocity it has
        // stored.
        if (!Moves(deck)) { return Vec2D.Zero; }
        Vec2D r = worldPoint - ComWorld(deck);
        Vec2D velocity = StoredPointVelocity(deck, r);
        double age = SinceStateClock(deck, simTime);
        // A simTime before the state clock gives a negative age, which extrapolates backwards.
        return age == 0 ? velocity : velocity + ArmAcceleration(deck, r) * age;
    }

    /// <summary>
    /// The same as the world-space overload, with <paramref name="point"/> expressed in
    /// <paramref name="frame"/>.
    /// </summary>
    internal static Vec2D PointVelocity(in LocalFrame frame, Vessel deck, Vec2D point, double simTime)
    {
        if (!Moves(deck)) { return Vec2D.Zero; }
        // The centre of mass is taken in the same frame as the point, so r is a plain local
        // difference.
        Vec2D r = point - Com(in frame, deck);
        Vec2D velocity = StoredPointVelocity(deck, r);
        double age = SinceStateClock(deck, simTime);
        return age == 0 ? velocity : velocity + ArmAcceleration(deck, r) * age;
    }

    /// <summary>
    /// How far <paramref name="deck"/>'s point has moved since the state clock, with
    /// <paramref name="point"/> expressed in <paramref name="frame"/>.
    /// </summary>
    internal static Vec2D Shift(in LocalFrame frame, Vessel deck, Vec2D point, double simTime)
    {
        if (!Moves(deck)) { return Vec2D.Zero; }
        double age = SinceStateClock(deck, simTime);
        if (age == 0) { return Vec2D.Zero; }
        Vec2D r = point - Com(in frame, deck);
        // s = v·t + ½·a·t². With v = (2, 0), a = (0, 1) and t = 0.1 the shift is (0.2, 0.005).
        return StoredPointVelocity(deck, r) * age + ArmAcceleration(deck, r) * (0.5 * age * age);
    }

    /// <summary>
    /// How far <paramref name="worldPoint"/> has moved with the deck since the state clock,
    /// from the stored velocity and the acceleration.
    /// </summary>
    internal static Vec2D Shift(Vessel deck, Vec2D worldPoint, double simTime)
    {
        if (!Moves(deck)) { return Vec2D.Zero; }
        double age = SinceStateClock(deck, simTime);
        if (age == 0) { return Vec2D.Zero; }
        Vec2D r = worldPoint - ComWorld(deck);
        return StoredPointVelocity(deck, r) * age + ArmAcceleration(deck, r) * (0.5 * age * age);
    }

    internal static Vec2D PointAcceleration(Vessel deck, Vec2D worldPoint)
    {
        if (!Moves(deck)) { return Vec2D.Zero; }
        return ArmAcceleration(deck, worldPoint - ComWorld(deck));
    }

    /// <summary>
    /// The stored linear velocity plus the spin contribution at offset <paramref name="r"/>
    /// from the centre of mass.
    /// </summary>
    private static Vec2D StoredPointVelocity(Vessel deck, Vec2D r)
    {
        VesselState state = deck.State;
        return state.Velocity + Vec2D.SpinVelocity(state.AngularVelocity, r);
    }

    /// <summary>
    /// The acceleration at offset <paramref name="r"/>, from the change between the last motion
    /// sample and the stored state: linear, tangential and centripetal terms.
    /// </summary>
    private static Vec2D ArmAcceleration(Vessel deck, Vec2D r)
    {
        double span = deck.StateClock - deck.MotionSampleClock;
        // No usable span (zero, negative or NaN) means no acceleration estimate.
        if (!(span > 1e-9)) { return Vec2D.Zero; }
        VesselState state = deck.State;
        Vec2D linear = (state.Velocity - deck.MotionSampleVelocity) / span;
        double angular = (state.AngularVelocity - deck.MotionSampleAngularVelocity) / span;
        // Rigid rotation about the centre of mass.
        double omega = state.AngularVelocity;
        // Linear, plus tangential α×r, plus centripetal −ω²·r. With ω = 2 and r = (3, 0) the
        // centripetal term is (−12, 0).
        return linear + Vec2D.SpinVelocity(angular, r) - r * (omega * omega);
    }

    /// <summary>Seconds since the stored state's clock; zero when either clock is not finite.</summary>
    private static double SinceStateClock(Vessel deck, double simTime)
    {
        double stateClock = deck.StateClock;
        // Non-finite clocks give no age, so nothing is extrapolated.
        if (!double.IsFinite(stateClock) || !double.IsFinite(simTime))
        {
            return 0;
        }
        return simTime - stateClock;
    }

    /// <summary>
    /// The reciprocal of the apparent mass a unit impulse along <paramref name="direction"/> meets
    /// at <paramref name="worldPoint"/> — linear plus rotational, never the linear term alone.
    /// </summary>
    internal static double InverseMassAlong(Vessel deck, Vec2D worldPoint, Vec2D direction)
    {
        if (!TakesReaction(deck)) { return 0; }
        // Mass is floored at 0.001, so a zero mass gives 1000 rather than infinity.
        double linear = 1.0 / Math.Max(0.001, VesselFuel.LiveMass(deck));
        // 1/m + (r×n)²/I. With m = 100, arm 2 and I = 400: 0.01 + 4/400 = 0.02.
        double arm = (worldPoint - ComWorld(deck)).Cross(direction);
        return linear + arm * arm * InverseInertia(deck);
    }

    /// <summary>Applies the contact's impulse to the deck, linear and angular.</summary>
    internal static void ApplyReaction(Vessel deck, Vec2D worldPoint, Vec2D impulse)
    {
        // Remote decks and decks outside the integration are never pushed.
        if (!TakesReaction(deck)) { return; }
        VesselState state = deck.State;
        double im = 1.0 / Math.Max(0.001, VesselFuel.LiveMass(deck));
        state.Velocity = state.Velocity + impulse * im;
        state.AngularVelocity = state.AngularVelocity
            + (worldPoint - ComWorld(deck)).Cross(impulse) * InverseInertia(deck);
        // A deck that has been pushed no longer follows its rails.
        if (deck.Rails is not null)
        {
            deck.Rails = null;
            deck.HazardPoint = null;
        }
    }

    private static Vec2D Com(in LocalFrame frame, Vessel deck)
    {
        VesselState state = deck.State;
        return frame.Position(state)
             + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(deck), state.Angle);
    }

    private static Vec2D ComWorld(Vessel deck)
    {
        VesselState state = deck.State;
        return state.Position
             + VesselCollisionGeometry.BodyLocalToWorld(VesselCollisionGeometry.CentreOfMassBodyLocal(deck), state.Angle);
    }

    /// <summary>Inverse of the deck's moment of inertia, with a slab estimate from its size when
    /// it has no physics record.</summary>
    private static double InverseInertia(Vessel deck)
    {
        double moment = deck.Physics is not null
            ? VesselRuntimePhysics.Of(deck).MomentOfInertia
            : deck.Mass * (deck.Width * deck.Width + deck.Height * deck.Height) / 12.0;
        // A tiny or non-finite moment gives zero, so the deck takes no spin from impulses.
        return moment > 1e-9 && double.IsFinite(moment) ? 1.0 / moment : 0;
    }
}
