using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Colony;

/// <summary>
/// The deposits of a world that was begun before the field map existed, built once from its body id.
///
/// The generator's constants are part of that compatibility and must not move: they reproduce, deposit for
/// deposit, the map those worlds were begun against.
/// </summary>
internal static class LegacyResourceDeposits
{
    const double MinHalfWidthMeters = 400;
    const double MaxHalfWidthMeters = 400 + 1400;

    /// <summary>
    /// The candidates tried per deposit before settling for the flattest of them.
    /// </summary>
    const int PlacementTries = 8;

    const double FlatEnoughSteepness = 0.02;

    /// <summary>
    /// The most deposits one world's map records.
    /// </summary>
    public const int MaxDeposits = 64;

    /// <summary>
    /// One list is kept per body instance, and the entry goes away when the body is collected.
    /// </summary>
    static readonly ConditionalWeakTable<CelestialBody, IReadOnlyList<ResourceDeposit>> Cache = new();

    /// <summary>Every deposit of <paramref name="body"/>, each with its sector and geometry fixed.</summary>
    public static IReadOnlyList<ResourceDeposit> Of(CelestialBody body) =>
        Cache.GetValue(body, Generate);

    /// <summary>
    /// The deposit a survey row names, or <c>null</c>.
    ///
    /// An id that merely begins with the body's id is not enough: it has to be exactly one id this generator
    /// emits for the body.
    /// </summary>
    public static ResourceDeposit ById(CelestialBody body, string depositId)
    {
        // The shape check runs first, so a malformed id never triggers generation.
        if (!IsWellFormedId(body.Id, depositId))
        {
            return null;
        }

        var deposits = Of(body);

        for (var index = 0; index < deposits.Count; index++)
        {
            if (deposits[index].Id == depositId)
            {
                return deposits[index];
            }
        }

        return null;
    }

    static IReadOnlyList<ResourceDeposit> Generate(CelestialBody body)
    {
        var sectors = ResourceDeposits.SectorCount(body);

        if (sectors <= 0)
        {
            return Array.Empty<ResourceDeposit>();
        }

        var profile = ResourceProfile.Of(body);
        var sum = profile.Metal + profile.Rare + profile.Fuel + profile.Exotic;

        if (sum <= 0)
        {
            return Array.Empty<ResourceDeposit>();
        }

        // The seed comes only from the body id, and every draw below comes in a fixed order.
        // Adding, removing or reordering a draw changes the deposits of every old world.
        var random = new ResourceDeposits.Rng(ResourceDeposits.Hash(body.Id));

        // How much there is to find, from the body's total abundance.
        var fraction = Math.Clamp(sum / 1.20, 0.35, 1.5);
        var wanted = profile.DepositCount ?? Math.Clamp((int)Math.Round(sectors * 1.25 * fraction), 1, MaxDeposits);
        // A DepositCount from the profile is capped at MaxDeposits as well.
        wanted = Math.Min(wanted, MaxDeposits);

        var width = Angles.TwoPi / sectors;
        // Deposits take consecutive sectors from a random first one, wrapping round. When more are
        // wanted than there are sectors, a sector is used again.
        var first = (int)(random.Next() * sectors);

        var cap = ResourceDeposits.MineCapFor(body);
        var fullYield = ResourceDeposits.FullYieldMinesFor(cap);
        var deposits = new List<ResourceDeposit>(wanted);

        for (var index = 0; index < wanted; index++)
        {
            var sector = (first + index) % sectors;

            var kind = PickKind(profile, sum, random.Next());
            var richness = ResourceDeposits.PickRichness(ResourceProfile.Abundance(profile, kind), random.Next());
            // Half-widths run from 400 to 1800 metres, matching MinHalfWidthMeters and
            // MaxHalfWidthMeters.
            var width_ = MinHalfWidthMeters + random.Next() * 1400;

            // Never wider than a tenth of the sector's arc.
            width_ = Math.Min(width_, width * body.Radius * 0.1);

            var detection = PickDetection(richness, random.Next());
            var factor = Math.Clamp(0.12 + 0.22 * richness + random.Next() * 0.2, 0.05, 0.95);

            // Nudge within the sector until the ground is flat there, never onto ocean.
            var jitter = random.Next();
            var best = double.NaN;
            var steepest = double.PositiveInfinity;

            for (var move = 0; move < PlacementTries; move++)
            {
                // Steps of 0.618034 spread the tries across the sector. along stays within 0.15 to
                // 0.85 of the sector, away from both edges.
                var along = 0.15 + 0.7 * ResourceDeposits.Frac(jitter + move * 0.618034);
                var angle = (sector + along) * width;

                if (body.IsAuthoredOceanAt(angle))
                {
                    continue;
                }

                var steepness = ResourceDeposits.Steepness(body, angle, width_, steepest);

                if (steepness < steepest)
                {
                    steepest = steepness;
                    best = angle;
                }

                if (steepness <= FlatEnoughSteepness)
                {
                    break;
                }
            }

            // When every try lands on ocean, the deposit is dropped. The index still advances, so
            // ids can have gaps, and fewer than wanted may be returned.
            if (double.IsNaN(best))
            {
                continue;
            }

            deposits.Add(
                new ResourceDeposit(
                    IdOf(body.Id, index, kind, sector),
                    body.Id,
                    sector,
                    kind,
                    richness,
                    best,
                    width_,
                    detection,
                    factor,
                    cap,
                    fullYield,
                    Legacy: true));
        }

        return deposits.ToArray();
    }

    /// <summary>
    /// A stable, save-friendly identifier for one deposit, e.g. <c>"Moon#3:x14"</c>.
    ///
    /// The bodyId and a '#', then the zero-based collection index, the kind letter
    /// (<see cref="ResourceDeposits.KindLetter"/>) and the zero-based generation sector. The explicit
    /// InvariantCulture keeps every digit a plain 0-9 on any machine.
    /// </summary>
    public static string IdOf(string bodyId, int index, ResourceKind kind, int sector)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        return bodyId +
            "#" + index.ToString(culture) +
            ":" + ResourceDeposits.KindLetter(kind) + sector.ToString(culture);
    }

    /// <summary>
    /// Whether <paramref name="depositId"/> is exactly one id this generator emits for a <paramref name="bodyId"/>
    /// world: <c>{bodyId}#{index}:{kind}{sector}</c>, nothing before, after or between.
    /// </summary>
    public static bool IsWellFormedId(string bodyId, string depositId)
    {
        if (string.IsNullOrEmpty(bodyId) || string.IsNullOrEmpty(depositId))
        {
            return false;
        }

        // The length test demands at least one character after the '#'.
        if (depositId.Length <= bodyId.Length + 1 || !depositId.StartsWith(bodyId, StringComparison.Ordinal) ||
            depositId[bodyId.Length] != '#')
        {
            return false;
        }

        var index = bodyId.Length + 1;

        // The index part is bounded by MaxDeposits - 1.
        if (!ResourceDeposits.Number(depositId, ref index, MaxDeposits - 1))
        {
            return false;
        }

        // Room is needed for the ':' and a kind letter after the index.
        if (index + 2 > depositId.Length || depositId[index] != ':')
        {
            return false;
        }

        var kind = depositId[index + 1];

        if (kind != 'f' && kind != 'm' && kind != 'r' && kind != 'x')
        {
            return false;
        }

        index += 2;

        // The sector is bounded by 31. The index must then reach the end, so trailing text is
        // rejected.
        return ResourceDeposits.Number(depositId, ref index, 31) &&
               index == depositId.Length;
    }

    static ResourceKind PickKind(BodyResources profile, double sum, double u)
    {
        // This is a weighted pick. For example, with Metal 0.6, Rare 0.2, Fuel 0.2, Exotic 0 and u
        // 0.7: 0.7 - 0.6 = 0.1, then 0.1 - 0.2 < 0, giving Rare.
        double pick = u * sum;

        if ((pick -= profile.Metal) < 0)
        {
            return ResourceKind.Metal;
        }

        if ((pick -= profile.Rare) < 0)
        {
            return ResourceKind.Rare;
        }

        if ((pick -= profile.Fuel) < 0)
        {
            return ResourceKind.Fuel;
        }

        // A pick left over by rounding goes to Exotic only when Exotic has weight, otherwise to
        // Metal.
        return profile.Exotic > 0 ? ResourceKind.Exotic : ResourceKind.Metal;
    }

    /// <summary>
    /// The arms are tried in order. The first takes every richness except 2 and 3, so only 3
    /// reaches the last arm.
    /// </summary>
    static DepositDetection PickDetection(int richness, double u) => richness switch
    {
        // A poor patch is seen from orbit only as colour, and a clean hard survey finds it.
        not (2 or 3) => u < 0.05 ? DepositDetection.DeepSpace : u < 0.5 ? DepositDetection.Geo : DepositDetection.Sampling,

        // A good one is spotted from geostationary and needs a mission to be proven.
        2 => u < 0.2 ? DepositDetection.DeepSpace : u < 0.7 ? DepositDetection.Geo : DepositDetection.Sampling,

        // The few a generated field gets that are impossible to miss.
        _ => u < 0.5 ? DepositDetection.DeepSpace : DepositDetection.Geo,
    };
}
