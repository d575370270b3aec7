using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Hand-pins every star-surface knob, overriding the archetype default and
/// anything the auto-derived ramp decided. Unlike the factory
/// looks, a hand look paints the same everywhere the star is seen - that is the
/// point of `star_look` being a per-body hand-look; there is no user prefs
/// toggle to override it.
///
/// A present value always wins, even at archetype-default strength. Only a
/// *key absent from a push-set* falls back to the staged auto-derived look -
/// that is the reserve design, and it belongs at the
/// tool layer where the push-set's key presence is actually knowable.
///
/// Every field is nullable, exactly like [BodyRingsLook]: `null` means "keep
/// the archetype default or the factory look". `Enabled` defaults true so an
/// `empty` value renders as the archetype default rather than silently doing
/// nothing, matching [BodyRingsLook.Automatic].
/// </summary>
public sealed record BodyStarLook
{
    /// <summary>
    /// These caps sit beside the fields they bound. The init setters store values as given, with no
    /// clamping.
    /// </summary>
    public const double MaximumCoronaReach = 8.0;
    public const double MaximumBrightness = 3.0;
    public const double MaximumSpeed = 4.0;
    /// <summary>
    /// The upper bound on <see cref="BeamSpin"/>, in turns per second. The
    /// beam-spin shader (ShaderNode.SolarBeams) computes
    /// <c>rotations = time * Speed * BeamSpin</c>, so a fast-rotator neutron
    /// star's spin chaining would push that product absurdly high - the GPU
    /// angular velocity is a small input and the time value only ever grows.
    /// 0.5 turns/s (period = 2 s) covers every real beamed-emitter's
    /// rotation cap; faster spins are not visible structure anyway. Floored
    /// at 0 by the same reasoning the renderer's guard uses.
    /// </summary>
    public const double MaximumBeamSpin = 0.5;
    /// <summary>
    /// 65535 is the largest 16-bit unsigned value.
    /// </summary>
    public const int MaximumSeed = 65535;

    /// <summary>
    /// One shared instance. Init-only properties mean variants are made with `with`, which copies
    /// instead of changing it.
    /// </summary>
    public static BodyStarLook Automatic { get; } = new();

    public BodyStarLook()
    {
        // Needed because an init-only bool otherwise starts false. An object initializer runs
        // after this, so Enabled = false still takes effect.
        Enabled = true;
    }

    public bool Enabled { get; init; }

    /// <summary>
    /// The evolutionary stage: "ms", "rgb", "agb", "he-ms", or "wd". Unknown ->
    /// the archetype's main sequence.
    /// </summary>
    public string? Stage { get; init; }

    public uint? Color { get; init; }
    public double? LimbDarkening { get; init; }
    public double? Granulation { get; init; }
    public double? CellSize { get; init; }
    public double? Spots { get; init; }
    public double? Activity { get; init; }
    public double? Chromosphere { get; init; }
    public uint? ChromosphereColor { get; init; }
    public uint? CoronaColor { get; init; }
    public double? CoronaBrightness { get; init; }
    public double? CoronaReach { get; init; }
    public double? Streamers { get; init; }
    public double? Glow { get; init; }
    public double? Envelope { get; init; }
    public double? Irregularity { get; init; }
    public double? Beams { get; init; }
    public double? BeamSpin { get; init; }
    public double? BeamWidth { get; init; }
    public double? Jets { get; init; }
    public double? JetAngleDegrees { get; init; }
    public double? Speed { get; init; }
    public int? Seed { get; init; }
    public double? GravityDarkening { get; init; }
    public double? Veil { get; init; }
    public double? Nebula { get; init; }
    public double? ProminenceSize { get; init; }
    /// <summary>
    /// Null keeps the default look, as for every other field.
    /// </summary>
    public StarDimmingDef? Dimming { get; init; }
}

/// <summary>
/// The dimming-dips table the producer ran, echoed to the renderer verbatim
/// (handroll, not the manifest's "dimming_events").
/// One uniform produces every event, dip and occultation alike.
/// </summary>
public sealed record StarDimmingDef
{
    public const double DefaultCycleSeconds = 30.0;
    /// <summary>Echo safety net: a pathological cycle length would just look frozen.</summary>
    public const double MaximumCycleSeconds = 3600.0;
    public const int MaximumDips = 16;

    public StarDimmingDef()
    {
        // A def made without a cycle length gets 30 s instead of 0.
        CycleSeconds = DefaultCycleSeconds;
        // Starts empty so an unset table reads as no dips rather than null.
        Dips = [];
    }

    public double CycleSeconds { get; init; }
    public double PhaseSeconds { get; init; }
    public IReadOnlyList<StarDip> Dips { get; init; }
}

public readonly struct StarDip
{
    /// <summary>
    /// The explicit parameterless struct constructor runs only on new StarDip(). default(StarDip)
    /// and fresh array slots skip it, so they get IngressSeconds and EgressSeconds of 0 instead of
    /// 1.
    /// </summary>
    public StarDip()
    {
        AtSeconds = 0;
        Depth = 0;
        IngressSeconds = 1;
        EgressSeconds = 1;
    }

    public double AtSeconds { get; init; }
    public double Depth { get; init; }
    public double IngressSeconds { get; init; }
    public double EgressSeconds { get; init; }
}
