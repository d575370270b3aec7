namespace GarleZa.UI;

/// <summary>
/// One place that writes a warp rate.
/// </summary>
/// <remarks>
/// The ladder, the cap in the ladder's tooltip and the hover on the reason line all read their
/// figures from here, so every surface compacts a rate the same way.
/// </remarks>
public static class WarpRateText
{
    /// <summary>Written before a cap reason, so a surface can tell the device's ceiling from a recorded one by a prefix.</summary>
    public static readonly string CappedPrefix = Loc.Mark("Warp capped: ");

    /// <summary>Share of a tier's rate a held rate has to fall under before the cut is named.</summary>
    public const double HeldNoticeShare = 0.95;

    /// <summary>Rate from which a rate is written compacted.</summary>
    private const double CompactHeldRate = 1000;

    /// <summary>
    /// A held rate below <see cref="CompactHeldRate"/> with one decimal, so a limit that is not a
    /// round tier still reads exactly; from there on as <see cref="FormatRate"/>.
    /// </summary>
    public static string FormatLimitedRate(double rate)
        => rate >= CompactHeldRate ? FormatRate(rate) : $"{rate:0.#}×";

    /// <summary>A warp rate with a multiplication sign, compacted to k, M, B or T from 1000×.</summary>
    public static string FormatRate(double rate)
        => rate switch
        {
            > 0 and < 0.1 => $"{rate:G3}×",
            < 1 => $"{rate:0.##}×",
            1 => "1×",
            >= 1e12 => $"{rate / 1e12:0.#}T×",
            >= 1e9 => $"{rate / 1e9:0.#}B×",
            >= 1e6 => $"{rate / 1e6:0.#}M×",
            >= CompactHeldRate => $"{rate / CompactHeldRate:0.#}k×",
            _ => $"{rate:N0}×"
        };

    /// <summary>
    /// Rate to compare against its tier. Rounds down to three significant figures from
    /// <see cref="CompactHeldRate"/> and to a half below it, and never below 1×.
    /// </summary>
    public static double? ShownHeldRate(double? held)
        => held is not double value ? null : Math.Max(1, FloorToShownStep(value));

    private static double FloorToShownStep(double rate)
    {
        // Below 1000, the rate is floored to a half: 12.7 becomes 12.5.
        if (rate < CompactHeldRate)
            return Math.Floor(rate * 2) / 2;

        // The step keeps three significant figures: 123456 has step 1000 and becomes 123000,
        // written "123k×".
        var step = Math.Pow(10, Math.Floor(Math.Log10(rate)) - 2);
        return Math.Floor(rate / step) * step;
    }

    /// <summary>The sentence that names the rate this device holds the flight at.</summary>
    public static string DeviceLimitText(double shownHeld)
        => Loc.F("This device can only run this flight at {0}", FormatLimitedRate(shownHeld));

    /// <summary>True when the shown rate is below <see cref="HeldNoticeShare"/> of a tier.</summary>
    private static bool HeldBelow(double? shownHeld, double rate, out double held)
    {
        held = shownHeld ?? 0;
        // No held rate never counts as a cut. At a tier of 1000, a held 960 goes unmentioned,
        // while 940 is named.
        return shownHeld is double && held < rate * HeldNoticeShare;
    }

    /// <summary>The warp tooltip's reason: the cap's wording after the cut, alone before one.</summary>
    /// <remarks>
    /// Adding the cut as a second sentence rather than leading with it is what keeps one tooltip
    /// answering both "why won't it go higher" and "what does it hold".
    /// </remarks>
    public static string? BlockedStepUp(string? capReason, double capRate, double? shownHeld)
    {
        // Without a cut, the reason passes through unchanged, null included.
        if (!HeldBelow(shownHeld, capRate, out var held))
            return capReason;

        if (capReason is null)
            return DeviceLimitText(held);

        // A reason that starts with the capped prefix gets the cap's rate written into it.
        var prefix = Loc.T(CappedPrefix);
        // The prefix is compared in translated form because capReason arrives already localized.
        var reason = capReason.StartsWith(prefix, StringComparison.Ordinal)
            ? Loc.F("Warp capped at {0}: {1}", FormatRate(capRate), capReason[prefix.Length..])
            : capReason;
        return Sentences(reason, DeviceLimitText(held));
    }

    /// <summary>Names a cut on the same ladder row's tooltip, plain again when the band is narrower than the figures.</summary>
    public static string LadderTooltip(double tierRate, bool pastCap, bool current,
        string? capReason, double? shownHeld)
    {
        var rate = FormatRate(tierRate);
        var prefix = Loc.T(CappedPrefix);
        // Outside the cap, the tooltip names the current or target warp. Past it, the cap reason
        // is merged in behind the prefix or appended as its own sentence.
        var clamped = !pastCap
            ? current
                ? Loc.F("Current warp {0}", rate)
                : Loc.F("Warp to {0}", rate)
            : capReason is null
                ? Loc.F("{0} capped", rate)
                : capReason.StartsWith(prefix, StringComparison.Ordinal)
                    ? Loc.F("{0} capped: {1}", rate, capReason[prefix.Length..])
                    : Loc.F("{0} capped. {1}", rate, capReason);

        return HeldBelow(shownHeld, tierRate, out var held)
            ? Sentences(clamped, DeviceLimitText(held))
            : clamped;
    }

    /// <summary>
    /// A sentence that already ends in punctuation gets no extra period.
    /// </summary>
    private static string Sentences(string first, string second)
        => first.EndsWith('.') || first.EndsWith('!') || first.EndsWith('?')
            ? $"{first} {second}"
            : $"{first}. {second}";
}
