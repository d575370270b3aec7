using System.Globalization;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>
/// Shared wording for resource prospecting: richness pips, distances,
/// storage needs, yields and the lines that report a mining rig's state,
/// so every screen speaks about deposits and mines the same way.
/// </summary>
public static class ProspectText
{
    /// <summary>One richness pip.</summary>
    public const char Pip = '●';

    public const string ArrowRight = "→";
    public const string ArrowLeft = "←";

    /// <summary>The line for a rig that stands on no ore region.</summary>
    public static string NoDepositLine => Loc.T("No ore region under this rig. Found regions show on the ground and on the map.");

    /// <summary>Richness as one to three pips.</summary>
    public static string Pips(int richness) => new string(Pip, Math.Clamp(richness, 1, 3));

    /// <summary>A kind's tag with everything after its first character in lower case.</summary>
    public static string ShortName(ResourceKind kind)
    {
        string tag = ResourceKinds.Tag(kind);
        // The first character keeps its case and only the rest is lowered; an empty tag would
        // throw on tag[0].
        return tag[0] + tag[1..].ToLowerInvariant();
    }

    /// <summary>Deposit list lines and map report rows: the short name followed by its pips.</summary>
    public static string RowLabel(ResourceKind kind, int richness) =>
        ShortName(kind) + " " + Pips(richness);

    /// <summary>The label shown while standing on a region.</summary>
    public static string OnDepositLabel => Loc.T("On region");

    /// <summary>
    /// A distance as a figure and its unit: metres below 1 km, kilometres
    /// with one decimal below 100 km and whole kilometres past that.
    /// </summary>
    public static void Distance(double meters, out string value, out string unit)
    {
        // kind is 0 for metres, 1 for kilometres with one decimal and 2 for whole kilometres; step
        // counts 10 m, 100 m or 1 km in that band.
        long step = Step(meters, out int kind);
        switch (kind)
        {
            case 0:
                // Metres return early so the km unit below is never set for them. Example: 994 m
                // gives step 99 and reads "990".
                value = (step * 10L).ToString("0", CultureInfo.CurrentCulture);
                unit = "m";
                return;
            case 1:
                // Step counts 100 m, so 12 reads "1.2".
                value = (step / 10.0).ToString("0.0", CultureInfo.CurrentCulture);
                break;
            default:
                // N0 adds the culture's group separators, so 12345 km reads "12,345" in English
                // cultures.
                value = step.ToString("N0", CultureInfo.CurrentCulture);
                break;
        }
        unit = "km";
    }

    /// <summary>
    /// A stable integer that changes exactly when the reading would read
    /// differently, so a watcher repaints when it has to and nowhere else.
    /// </summary>
    public static long DistanceKey(double meters)
    {
        long step = Step(meters, out int kind);
        // Bands 0 and 1 keep step below 100 and 1,000, and band 2 starts at 2,000,000, so no two
        // readings share a key. Example: 990 m gives 99 and 1.2 km gives 1,000,012.
        return kind * 1_000_000L + step;
    }

    /// <summary>
    /// The rounded figure and its unit: steps of 10 m below 1 km, of 100 m
    /// below 100 km and whole kilometres past that. A non-finite distance
    /// is read as 0.
    /// </summary>
    static long Step(double meters, out int kind)
    {
        // A negative distance reads as its size, and NaN or infinity as 0 m.
        double safe = double.IsFinite(meters) ? Math.Abs(meters) : 0d;
        // Halves round up. Example: 995 m gives 100, which leaves the metre band and reads "1.0
        // km" rather than "1000 m".
        long tenths = (long)Math.Round(safe / 10d, MidpointRounding.AwayFromZero);
        if (tenths < 100)
        {
            kind = 0;
            return tenths;
        }
        // Under 1,000 means below 99,950 m. From there 99,950 m rounds to 100 and reads "100 km".
        long hundredths = (long)Math.Round(safe / 100d, MidpointRounding.AwayFromZero);
        if (hundredths < 1_000)
        {
            kind = 1;
            return hundredths;
        }
        kind = 2;
        return (long)Math.Round(safe / 1_000d, MidpointRounding.AwayFromZero);
    }

    /// <summary>The storage a kind needs before its mine adds to the budget.</summary>
    public static string StorageNeeded(ResourceKind kind) => kind switch
    {
        ResourceKind.Exotic => Loc.T("an exotic matter warehouse"),
        ResourceKind.Fuel => Loc.T("a fuel depot"),
        _ => Loc.F<string>("a {0} warehouse", ResourceKinds.Name(kind).ToLowerInvariant()),
    };

    /// <summary>More of the storage a kind needs once the existing storage is full.</summary>
    static string MoreStorage(ResourceKind kind) => kind == ResourceKind.Fuel
        ? Loc.T("another fuel depot")
        : Loc.F<string>("another {0} warehouse", ResourceKinds.Name(kind).ToLowerInvariant());

    /// <summary>A deposit's tag followed by its richness pips.</summary>
    static string DepositName(ResourceDeposit deposit) => ResourceKinds.Tag(deposit.Kind) + " " + Pips(deposit.Richness);

    /// <summary>The line for a spot with no found region.</summary>
    public static string NoFoundDepositHere => Loc.T("No found region here");

    /// <summary>The count of shared mines in brackets, or nothing when there are none.</summary>
    public static string SharedSuffix(int shared) =>
        shared > 0 ? Loc.F<string>(" ({0} shared)", shared.ToString(CultureInfo.CurrentCulture)) : "";

    /// <summary>0.85 reads as "85%".</summary>
    public static string Percent(double yield) => (Math.Round(Math.Clamp(yield, 0d, 1d) * 100d, MidpointRounding.AwayFromZero)).ToString("0", CultureInfo.CurrentCulture) + "%";

    /// <summary>"90% yield", or "full yield" once the yield rounds to a whole.</summary>
    public static string YieldText(double yield) => yield >= 0.9995 ? Loc.T("full yield") : Loc.F<string>("{0} yield", Percent(yield));

    /// <summary>
    /// The note for a planned rig spot: the region's resource, where its
    /// mines stand against the cap, what the next would add and what it
    /// yields.
    /// </summary>
    public static string RigSpotNote(RigSpotReport report, out bool caution)
    {
        // Caution is cleared only for a Found verdict that carries a deposit. A full region is
        // always a caution.
        caution = report.Verdict != RigSpot.OnDeposit || report.Deposit == null;
        switch (report.Verdict)
        {
            case RigSpot.RegionFull:
                // Full or Found without a deposit falls through to the no-region line.
                if (report.Deposit is { } deposit)
                    return Loc.F<string, string>("Region full: {0} mines{1}",
                        BodyResourceSummary.CapText(report.Mines, deposit.MineCap),
                        SharedSuffix(report.SharedMines));
                break;
            case RigSpot.OnDeposit:
                if (report.Deposit is { } found)
                    return Loc.F<string, string, string, string>("On {0} region: mine {1}{2}, {3}",
                        DepositName(found),
                        BodyResourceSummary.CapText(report.Mines + 1, found.MineCap),
                        SharedSuffix(report.SharedMines),
                        YieldText(report.NextYield));
                break;
        }
        return NoFoundDepositHere;
    }

    /// <summary>
    /// The line spoken about a judged rig: no deposit, a full region, or a
    /// running mine with what its storage allows. Returns null when there
    /// is nothing to say. <paramref name="bodyName"/> names the body the
    /// rig stands on.
    /// </summary>
    public static string MineLine(MineReport report, string bodyName, out bool caution)
    {
        // Caution stays set on every path except an unlimited budget or a positive gain.
        caution = true;
        ResourceDeposit? deposit = report.Deposit;
        switch (report.Verdict)
        {
            case MineVerdict.NoDeposit:
                return NoDepositLine;
            case MineVerdict.RegionFull:
                // The shared count is named only when other players' rigs are part of the cap.
                if (deposit != null)
                    return report.Region.SharedMines <= 0
                        ? Loc.F<string, string, string>(
                            "This {0} region on {1} already has {2} mines, its cap. This rig adds nothing.",
                            DepositName(deposit), bodyName,
                            BodyResourceSummary.CapText(deposit.MineCap, deposit.MineCap))
                        : Loc.F<string, string, string, string>(
                            "This {0} region on {1} already has {2} mines, its cap, {3} of them other players' shared rigs. This rig adds nothing.",
                            DepositName(deposit), bodyName,
                            BodyResourceSummary.CapText(deposit.MineCap, deposit.MineCap),
                            report.Region.SharedMines.ToString(CultureInfo.CurrentCulture));
                break;
            case MineVerdict.Counted:
                if (deposit != null)
                {
                    string mines = BodyResourceSummary.CapText(report.Region.Mines, deposit.MineCap);
                    string started = Loc.F<string, string, string, string>("Mine {0}{1} running: {2} on {3}",
                        mines, SharedSuffix(report.Region.SharedMines),
                        DepositName(deposit), bodyName);
                    // Same threshold as YieldText, so the yield is left out exactly when it would
                    // read "full yield".
                    if (report.Yield < 0.9995)
                        started += Loc.F<string>(", {0}", YieldText(report.Yield));

                    // Unlimited is checked before any storage test, so a rig with an unlimited
                    // budget never asks for storage.
                    if (report.Unlimited)
                    {
                        caution = false;
                        // An infinite gain gets the longer wording that names the resource. Any
                        // other gain gets the short suffix.
                        return !double.IsPositiveInfinity(report.GainKg)
                            ? Loc.F<string>("{0}, budget unlimited", started)
                            : Loc.F<string, string>("{0}. {1} budget is now unlimited here.",
                                started, ResourceKinds.Name(deposit.Kind));
                    }
                    // The order matters: no storage, then a shortfall to unlimited, then full
                    // storage. A rig with no storage and no gain gets the "land or weld" line, not
                    // the "another" one.
                    if (report.StorageKg <= 0d)
                        return Loc.F<string, string, string>("{0}. Land or weld {1} on {2} to use it.",
                            started, StorageNeeded(deposit.Kind), bodyName);
                    if (report.StorageShortKg > 0d)
                        return Loc.F<string, string>(
                            "{0}. Mine cap reached: {1} more storage makes it unlimited.",
                            started, BodyResourceSummary.FormatBudget(report.StorageShortKg));
                    if (report.GainKg <= 0d)
                        return Loc.F<string, string>("{0}. Storage is full: land or weld {1} to use it.",
                            started, MoreStorage(deposit.Kind));
                    caution = false;
                    return Loc.F<string, string>("{0}, budget +{1}",
                        started, BodyResourceSummary.FormatBudget(report.GainKg));
                }
                break;
        }
        // Null for Pending, for a Full or Running verdict without a deposit, and for any other
        // verdict.
        return null;
    }
}
