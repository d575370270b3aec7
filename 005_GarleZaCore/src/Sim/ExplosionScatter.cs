using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// Seeds the initial outward drift of every rubble chunk a detonation throws (BACKLOG D3).
/// Both explosion bursts call this from their finish hook, after <see cref="BreakupResolver"/>
/// has minted the debris and before <see cref="RocketWorld"/> spawns it, so the first world
/// stream step can move the shards on its own the same tick they appear.
/// <para>
/// The kick rides the same rules the contact engine answers a created overlap with, so a
/// head-on strike and a shot landing look like the same event a tick later: a fixed-distance
/// separation nudge redeposits the manifold that throws the pair apart, the velocity impulse
/// rides that normal, and the spin a detachment throws is capped by the part's unchanged
/// rim-speed cap (<see cref="DetachedSegmentResolver.MaxRimSpeedMetresPerSec"/>). Each
/// source's direction is spread around its burst's bias with a stable hash, adjacent pieces
/// rotating opposite ways, and the whole scene is a pure function of the two vessels' state
/// — no timers, no RNG.
/// </para>
/// </summary>
public static class ExplosionScatter
{
    // NOTE: chunk-setting surface. NudgeMetres/MinKickMetresPerSec/MaxKickMetresPerSec and
    // MaxSpinRadPerSec are starting points to tune in one place by eye against the shot
    // condition and the reentry burst.
    /// <summary>Separation nudge handed to each shard along its own fixed normal; well inside any pair's overlap, so the first contact pass still sees a created manifold to answer.</summary>
    public const double NudgeMetres = 0.05;

    /// <summary>Lower plate of the radial kick: keeps even the slowest shard's shove above the arena's sleep speed once the first ticks' drag and ramming losses are paid, for every debris mass the game produces.</summary>
    public const double MinKickMetresPerSec = 4;

    /// <summary>Upper plate: nothing throws harder than a clean upper-stage detonation at freeze-frame impact, so scatter stays inside the contact engine's normal regime no matter how heavy the burst was configured.</summary>
    public const double MaxKickMetresPerSec = 45;

    /// <summary>Impact-speed leverage: how hard the fiction says the hull hits the shards versus the other direction, kept moderate so the burst kick reads as a push — the thrust the hole costs is the shot's own load case to make, not this one's.</summary>
    public const double KickFactor = 0.35;

    /// <summary>Angular leverage of the kick, ahead of the rim-speed ceiling each shard sits under.</summary>
    public const double SpinFactor = 0.08;

    /// <summary>The headline spin cap: DebrisTumble.DetachSpinCeiling's per-part rim-speed cap kept down at the game's typical small shard, so the tumble reads as a turn through the blast rather than the blast's macro signature.</summary>
    public const double MaxSpinRadPerSec = 8;

    /// <summary>Large-shard backstop: no shard's rim races past this however wide it is.</summary>
    public const double MaxRimSpeedMetresPerSec = 60;

    /// <summary>Directional mix for a ground detonation: the strike biases the crater outward, but the blast and the hull's continued motion still dominate.</summary>
    public const double GroundKickFactor = 0.26;

    /// <summary>Floor under a shard's ground fling: low enough that the burst reads as pad-side mass larger than the shot's despite the smaller leverage factor alongside it.</summary>
    public const double GroundMinKickMetresPerSec = 2.5;

    /// <summary>Ceiling over a shard's ground fling.</summary>
    public const double GroundMaxKickMetresPerSec = 38;

    /// <summary>Spin floor a shard's tumble is raised to, as long as its own ceiling allows it.</summary>
    public const double GroundMinSpinRadPerSec = 0.8;

    /// <summary>How hard the blast still leans up off the pad: the source's radial is kept dominant, but the kick keeps at least this much along the surface normal.</summary>
    private const double GroundMinNormalDot = 0.20;

    /// <summary>
    /// Shared battlefield burst for both launch pad flavours: the outward radial always leads, and the
    /// surface normal supplies the directional signature. A null normal falls back to the source radial so
    /// the helper stays safe in tests and any future pad-relative burst site without a local reference frame.
    /// </summary>
    public static void ApplyGroundImpact(
        Vessel source,
        List<BreakupResolver.DebrisRecord> debris,
        Vec2D surfaceNormal,
        double impactSpeed)
    {
        // Returning here keeps the mean-mass division below from dividing by zero.
        if (debris.Count == 0)
        {
            return;
        }

        // A near-zero normal falls back to the direction from the world origin to the source, or
        // straight down when the source sits at the origin.
        Vec2D normal = surfaceNormal.LengthSquared > 1e-9
            ? surfaceNormal.Normalized()
            : SafeRadial(source.State.Position);
        // The normal rotated +90°, used for the sideways lean.
        Vec2D tangent = new(-normal.Y, normal.X);

        // Weighted mean shard mass: heavier shells carry more momentum and therefore dip a little less,
        // preserving the old surface-burst feel without privileging any specific pad chunk.
        double meanMass = 0;
        foreach (var record in debris)
        {
            meanMass += record.Vessel.Mass;
        }
        // Plain average over all shards; Count is at least 1 here.
        meanMass /= debris.Count;

        for (int i = 0; i < debris.Count; i++)
        {
            var record = debris[i];
            Vessel vessel = record.Vessel;
            Vec2D radial = vessel.State.Position - source.State.Position;
            // A shard sitting on the source centre has no radial, so it takes the surface normal.
            Vec2D radialDirection = radial.LengthSquared > 1e-9 ? radial.Normalized() : normal;

            // Stable in [0, 1) per source and part, so the same burst always throws the same way;
            // it drives side, speed and spin.
            double roll = Hash01(source.Id, record.Part.InstanceId);
            // A second value spread from roll: roll 0.5 gives Frac(3.828) = 0.828.
            double jitter = Frac((roll * 7.31) + 0.173);
            double sign = roll < 0.5 ? -1 : 1;
            // The normal (0.8) outweighs the radial (0.5); the tangent lean is 0.15 to 0.6 on the
            // side roll picks.
            Vec2D blended = (radialDirection * 0.5)
                + (normal * 0.8)
                + (tangent * (sign * (0.15 + (0.45 * jitter))));
            Vec2D kickDirection = blended.LengthSquared > 1e-9 ? blended.Normalized() : normal;
            double dot = kickDirection.Dot(normal);
            // Lifts the normal component back to the 0.2 floor before renormalising, so the result
            // lands near the floor, not exactly on it.
            if (dot < GroundMinNormalDot)
            {
                kickDirection = (kickDirection + (normal * (GroundMinNormalDot - dot))).Normalized();
            }

            // The 1 kg floor keeps the ratio finite for zero or tiny masses.
            double mass = System.Math.Max(vessel.Mass, 1.0);
            // Lighter shards fly faster: a quarter of the mean mass gives 2, clamped to 1.6; four
            // times the mean gives 0.5, raised to 0.7.
            double speedScale = System.Math.Clamp(System.Math.Sqrt(meanMass / mass), 0.7, 1.6);
            // At 100 m/s impact, roll 0.5 and scale 1, this is 100 × 0.26 × 1.0 = 26 m/s, inside
            // [2.5, 38].
            double kickSpeed = System.Math.Clamp(
                impactSpeed * GroundKickFactor * (0.7 + (0.6 * roll)) * speedScale,
                GroundMinKickMetresPerSec,
                GroundMaxKickMetresPerSec);

            vessel.State.MoveBy(kickDirection * NudgeMetres);
            vessel.State.Velocity += kickDirection * kickSpeed;

            // Neighbours counter-rotate by list index, so the spin pattern depends on debris
            // order.
            double angularSign = (i & 1) == 0 ? 1 : -1;
            // At 50 m/s with roll 0.35, this gives 50 × 0.08 × 1.0 = 4 rad/s, raised to at least
            // 0.8 unless the shard's ceiling is lower.
            vessel.State.AngularVelocity = angularSign * ClampSpin(vessel, impactSpeed * SpinFactor * (0.65 + roll), GroundMinSpinRadPerSec);
            vessel.ContactPersistent = true;
        }
    }

    /// <summary>
    /// Gives every freshly minted shard its outward drift. Call after the burst resolves and
    /// before the children are spawned: each shard moves once along its own fixed normal, gains
    /// that normal scaled by the impact speed, and spins away from the blast. Sources within one
    /// burst are a pure function of the pair's state, in order, and every shard is flagged
    /// contact-persistent so the arena's sleep timer respects the scene it created.
    /// </summary>
    public static void ApplyFreeSpace(
        Vessel source,
        List<BreakupResolver.DebrisRecord> debris,
        Vec2D biasNormal,
        double impactSpeed)
    {
        if (debris.Count == 0)
        {
            return;
        }

        // A near-zero bias falls back to +x so the blend always has a direction.
        Vec2D bias = biasNormal.LengthSquared > 1e-9 ? biasNormal.Normalized() : new Vec2D(1, 0);
        Vec2D side = new Vec2D(-bias.Y, bias.X);
        for (int i = 0; i < debris.Count; i++)
        {
            var record = debris[i];
            Vessel vessel = record.Vessel;
            Vec2D radial = vessel.State.Position - source.State.Position;
            Vec2D radialDirection = radial.LengthSquared > 1e-9 ? radial.Normalized() : bias;

            double roll = Hash01(source.Id, record.Part.InstanceId);
            double sign = roll < 0.5 ? -1 : 1;
            // Fixed weights: radial 0.65, bias 0.45 and a ±0.18 side lean with no jitter.
            Vec2D blended = (radialDirection * 0.65) + (bias * 0.45) + (side * (sign * 0.18));
            Vec2D kickDirection = blended.LengthSquared > 1e-9 ? blended.Normalized() : bias;

            // At 100 m/s the speed runs from 28 m/s (roll 0) to 42 m/s (roll near 1), inside [4,
            // 45].
            double kickSpeed = System.Math.Clamp(impactSpeed * KickFactor * (0.8 + (roll * 0.4)), MinKickMetresPerSec, MaxKickMetresPerSec);
            vessel.State.MoveBy(kickDirection * NudgeMetres);
            vessel.State.Velocity += kickDirection * kickSpeed;

            // Roll shifts the alternation parity, so spin direction depends on both index and
            // hash.
            double angularSign = ((i + (roll >= 0.5 ? 1 : 0)) & 1) == 0 ? 1 : -1;
            vessel.State.AngularVelocity = angularSign * ClampSpin(vessel, impactSpeed * SpinFactor * (0.65 + roll), GroundMinSpinRadPerSec);
            vessel.ContactPersistent = true;
        }
    }

    /// <summary>
    /// Throws every shard of a burst without a preferred direction outward from <paramref name="centre"/>:
    /// each shard's own radial is blended with a golden-angle spread seeded by its stable hash, the result
    /// is kept leaning outward, and the shards spin at their ceiling, adjacent pieces turning opposite ways.
    /// </summary>
    public static void ApplyRadialBurst(
        string sourceId,
        Vec2D centre,
        List<BreakupResolver.DebrisRecord> debris,
        double impulseSpeed)
    {
        if (debris.Count == 0)
        {
            return;
        }

        for (int i = 0; i < debris.Count; i++)
        {
            var record = debris[i];
            Vessel vessel = record.Vessel;
            Vec2D radial = vessel.State.Position - centre;

            double roll = Hash01(sourceId, record.Part.InstanceId);
            // Golden-ratio steps spread successive indices evenly around the circle. For example,
            // i = 1 with roll 0 lands at 0.618 of a turn. Roll shifts a shard by up to 0.2 of a
            // turn.
            double angle = 2 * System.Math.PI * Frac((i * 0.6180339887498949) + (roll * 0.2));
            Vec2D spread = new Vec2D(System.Math.Cos(angle), System.Math.Sin(angle));
            // A shard exactly at the centre has no radial, so its spread direction stands in for
            // it.
            Vec2D radialDirection = radial.LengthSquared > 1e-9 ? radial.Normalized() : spread;
            Vec2D blended = (radialDirection * 0.55) + (spread * 0.85);
            Vec2D kickDirection = blended.LengthSquared > 1e-9 ? blended.Normalized() : spread;
            double dot = kickDirection.Dot(radialDirection);
            // Same 0.2 outward floor as the ground burst, measured against the shard's own radial.
            if (dot < GroundMinNormalDot)
            {
                kickDirection = (kickDirection + (radialDirection * (GroundMinNormalDot - dot))).Normalized();
            }

            double kickSpeed = System.Math.Clamp(impulseSpeed * KickFactor * (0.85 + (roll * 0.45)), MinKickMetresPerSec, MaxKickMetresPerSec);
            vessel.State.MoveBy(kickDirection * NudgeMetres);
            vessel.State.Velocity += kickDirection * kickSpeed;

            double ceiling = SpinCeiling(vessel);
            // Spin is always the full ceiling with no roll scaling; only the sign alternates.
            vessel.State.AngularVelocity = (i & 1) == 0 ? ceiling : -ceiling;
            vessel.ContactPersistent = true;
        }
    }

    private static double ClampSpin(Vessel vessel, double spin, double min)
    {
        double ceiling = SpinCeiling(vessel);
        // The floor is lowered to the ceiling when the ceiling is smaller, so Clamp never gets min
        // above max, which would throw.
        return System.Math.Clamp(spin, System.Math.Min(min, ceiling), ceiling);
    }

    /// <summary>The blast's own spin headline: DebrisTumble.DetachSpinCeiling's per-part
    /// rim-speed cap down at the typical small shard (a ~1 m part keeps the old 8 rad/s), with
    /// MaxRimSpeedMetresPerSec as the backstop that keeps a wider shard's rim off fast forever.</summary>
    public static double SpinCeiling(Vessel vessel)
    {
        // Half the diagonal, so this is the shard's rim radius.
        var hull = 0.5 * System.Math.Sqrt((vessel.Width * vessel.Width) + (vessel.Height * vessel.Height));
        // 7.5 m is where 60 / 8 meets the flat cap, so the ceiling is continuous. A 10 m hull gets
        // 6 rad/s.
        return hull > 7.5 ? MaxRimSpeedMetresPerSec / hull : MaxSpinRadPerSec;
    }

    private static Vec2D SafeRadial(Vec2D position)
    {
        return position.LengthSquared > 1e-9 ? position.Normalized() : new Vec2D(0, -1);
    }

    /// <summary>
    /// Always in [0, 1), negatives included: -0.25 gives 0.75.
    /// </summary>
    private static double Frac(double v) => v - System.Math.Floor(v);

    /// <summary>
    /// Stable (a, b) in [0, 1) — 24-bit quanta, so the same pair yields the same value on
    /// every platform and frame rate. FNV-1a over the combined key, the Bang.Effect helper's
    /// shape (this assembly cannot reference the fixed-pixel renderer project).
    /// </summary>
    public static double Hash01(string a, string b)
    {
        // Standard 32-bit FNV-1a offset basis; the multiplier below is its prime.
        uint hash = 2166136261u;
        void Mix(string value)
        {
            foreach (char c in value)
            {
                // Mixes whole UTF-16 chars, not bytes.
                hash = (hash ^ c) * 16777619u;
            }
        }

        Mix(a);
        // A constant between the two keys, so moving characters across the a/b boundary generally
        // changes the result.
        hash ^= 0x9E3779B9u;
        Mix(b);
        // The low 24 bits over 2^24 give [0, 1), exactly representable in a double.
        return (hash & 0xFFFFFFu) / 16777216.0;
    }
}
