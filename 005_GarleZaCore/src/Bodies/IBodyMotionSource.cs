using GarleZa.Core.Orbit;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Gives bodies motion that is not a closed-form conic, namely the live state of the masses in a gravitating
/// group driven by a numerical integrator.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="BodyMotionProvider"/> resolves a body in two passes. The analytic conic forms first and parent-first,
/// which is correct for a patched-conics star system and removes the order dependence an N-body companion would
/// otherwise inherit. A body this interface covers is then overridden wherever the source reports it, so its
/// descendants inherit the override rather than the stale conic parentage. Whatever the source does not cover keeps
/// the conic, so the two models coexist in one session.
/// </para>
/// <para>
/// The provider discovers the source by <em>pattern</em> rather than naming it, and resolves it from the session's
/// own service locator. <c>GarleZa.Classic.Game</c> references <see cref="BodyMotionProvider"/>, so the
/// provider may not reference the higher-level project that owns the integrator.
/// </para>
/// </remarks>
public interface IBodyMotionSource
{
    /// <summary>A source that integrates bodies numerically can only be authoritative over those bodies.</summary>
    /// <remarks>
    /// While a state has genuinely not been simulated it may not carry a manufactured conic: that would let a
    /// body report a state its history never produced and fabricate an encounter. The one honest answer is
    /// to withhold the state outright. This opt-out exists for a source whose state is <em>composed</em> and so
    /// always defined, such as a co-orbit member that is its parent's motion plus a fixed offset.
    /// </remarks>
    bool AllowsAnalyticFallback { get; }

    /// <summary>The live state of <paramref name="bodyId"/> at <paramref name="evalTime"/>, or false if it is not driven by this source.</summary>
    /// <param name="bodyId">The body to resolve. Only bodies this source drives are meaningful.</param>
    /// <param name="evalTime">Shared simulation clock, in seconds.</param>
    /// <param name="state">The body's inertial state taken from the integrator's recorded history.</param>
    /// <returns>True when the source owns the body's motion and <paramref name="state"/> should be used.</returns>
    bool TryStateAtTime(string bodyId, double evalTime, out OrbitState state);
}
