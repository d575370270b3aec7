using System.Globalization;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>One resource's grade as the resource panel shows it: the kind, its grade, the steps that grade
/// is priced at, and the word for it.</summary>
public readonly record struct ResourceGradeRow(ResourceKind Kind, int Grade, int Steps, string Word);

/// <summary>One resource of your own colony on a body: the yearly budget, the mines standing there, a note
/// when storage holds the mines back, and for the best region its mine count, cap, full-yield count and
/// shared mines.</summary>
public readonly record struct ColonyBudgetRow(ResourceKind Kind, string Budget, int Mines, string? Note,
    int RegionMines = 0, int RegionCap = 0, int RegionFullYield = 0, bool Unlimited = false,
    int RegionSharedMines = 0);

/// <summary>The labels and words for one body's or system's resource panel: grades, survey progress and
/// colony rows, plus the facts the keyboard panel reads.</summary>
public sealed class BodyResourceSummary
{
    /// <summary>
    /// These texts are stored untranslated and go through Loc.T where they are shown, so each
    /// display picks up the current language.
    /// </summary>
    public static readonly string NotSurveyedText = Loc.Mark(
        "Not surveyed. Use a telescope, a geo scanner, a drill or rock samples.");
    public static readonly string NoGroundText = Loc.Mark("No ground to mine.");
    public static readonly string HomeText = Loc.Mark("Home world: unlimited.");
    public static readonly string SystemNotSurveyedText = Loc.Mark(
        "Not surveyed by a deep space telescope.");
    public static readonly string UnlimitedHint = Loc.Mark(
        "A region mined up to its cap makes that resource unlimited, once storage holds all that its mines yield.");
    public static readonly string FindMoreHint = Loc.Mark(
        "A telescope spots only some regions, and only of worlds near it. A geo scanner in low orbit finds more, " +
        "and samples find the rest.");

    /// <summary>The steps a grade is priced at: three for a body's own grades, four for a system's.</summary>
    public const int BodyGradeSteps = 3;
    public const int SystemGradeSteps = 4;
    public const string SectionKey = "Mining";

    public bool IsSystem { get; private init; }
    public string? Message { get; private init; }
    public bool ShowsDiscovery { get; private init; }
    public bool ShowsFindMoreHint { get; private init; }
    public int DepositsFound { get; private init; }
    public int SectorsSampled { get; private init; }
    public int SectorCount { get; private init; }

    public string DepositsLine => Loc.P(DepositsFound, "{0} ore region found", "{0} ore regions found");

    public string SectorsLine => SectorCount == 1
        ? Loc.F("{0} of 1 area sampled", SectorsSampled)
        : Loc.F("{0} of {1} areas sampled", SectorsSampled, SectorCount);

    // One panel per body: black holes and barycentres get none, and a colony budget is measured only away
    // from home, on a body with ground that the solar system knows and that has hardware standing on it.
    public static BodyResourceSummary? Of(CelestialBody body, WorldState? world, string viewer)
    {
        // No world, a black hole or a barycentre yields null and so no panel.
        if (world == null || body.IsBlackHole || body.IsBarycenter) return null;
        ColonyBudget? colony = null;
        bool home = IsHomeWorld(body, world);
        // The body must be the very object the solar system holds under its id; another object
        // with the same id gets no budget, and so no colony rows.
        if (!home && ResourceProfile.HasGround(body) && world.SolarSystem.TryById(body.Id) == body
            && ColonyBudget.AnyHardwareOn(world, body))
            colony = ColonyBudget.Measure(world, body, viewer);
        return For(body, world.SurveyView, home, colony);
    }

    // Home is the home body, and only while the current system is the home system.
    public static bool IsHomeWorld(CelestialBody body, WorldState world) =>
        body.Id == world.HomeBodyId && world.Galaxy.CurrentSystemId == world.Galaxy.HomeSystemId;

    // A null colony means no budget was measured, so the panel carries no colony rows.
    public static BodyResourceSummary For(CelestialBody body, ResourceSurvey survey, bool home, ColonyBudget? colony)
    {
        if (!ResourceProfile.HasGround(body))
        {
            // A star has no surface, but its system has grades of its own, so a luminous body shows those.
            if (body.Luminosity > 0 && ResourceProfile.SystemIdOf(body.Id) is { } ownSystem)
                return ForSystem(ownSystem, survey);
            // A body with no ground that is not luminous, or whose system id is unknown, shows a
            // message with no grades and no discovery facts.
            return new BodyResourceSummary
            {
                Message = home ? Loc.T(HomeText) : Loc.T(NoGroundText),
            };
        }
        bool surveyed = survey.IsSurveyed(body.Id);
        int sectors = ResourceDeposits.SectorCount(body);
        int sampled = 0;
        for (int s = 0; s < sectors; s++) if (survey.IsSampled(body.Id, s)) sampled++;
        int regions = survey.RevealedCount(body.Id);

        IReadOnlyList<ResourceGradeRow> grades = NoGrades;
        if (surveyed)
        {
            BodyResources abundance = ResourceProfile.Of(body);
            // Rows follow the order of ResourceKinds.All, one per kind.
            var rows = new ResourceGradeRow[ResourceKinds.All.Length];
            for (int k = 0; k < ResourceKinds.All.Length; k++)
            {
                var kind = ResourceKinds.All[k];
                int grade = ResourceProfile.Grade(ResourceProfile.Abundance(abundance, kind));
                rows[k] = new ResourceGradeRow(kind, grade, BodyGradeSteps, GradeWord(grade));
            }
            grades = rows;
        }

        return new BodyResourceSummary
        {
            Message = home ? Loc.T(HomeText)
                : !surveyed ? Loc.T(NotSurveyedText)
                : null,
            Grades = grades,
            ShowsDiscovery = surveyed || regions > 0 || sampled > 0,
            ShowsFindMoreHint = surveyed && !home && sampled < sectors,
            DepositsFound = regions,
            SectorsSampled = sampled,
            SectorCount = sectors,
            // The home world carries no colony rows, and neither does a body with no measured budget.
            Colony = home || colony == null ? NoColony : ColonyRows(body, colony),
        };
    }

    /// <summary>The panel for a whole system: its grades as a deep space telescope read them.</summary>
    public static BodyResourceSummary ForSystem(string systemId, ResourceSurvey survey)
    {
        // System survey entries live under a "system:" key, apart from body ids, so a system and a
        // body never share a survey flag.
        if (!survey.IsSurveyed("system:" + systemId))
            return new BodyResourceSummary { IsSystem = true, Message = Loc.T(SystemNotSurveyedText) };
        BodyResources normal = ResourceProfile.SystemRichness(systemId);
        var rows = new ResourceGradeRow[ResourceKinds.All.Length];
        for (int k = 0; k < ResourceKinds.All.Length; k++)
        {
            var kind = ResourceKinds.All[k];
            int grade = SystemGrade(ResourceProfile.Abundance(normal, kind));
            rows[k] = new ResourceGradeRow(kind, grade, SystemGradeSteps, SystemGradeWord(grade));
        }
        return new BodyResourceSummary { IsSystem = true, Grades = rows };
    }

    // A one-line note for a surveyed system: the kinds it is rich in, or whether it is poor or ordinary.
    // An unsurveyed system has no note.
    public static string? SystemNote(string? systemId, ResourceSurvey survey)
    {
        BodyResourceSummary summary = ForSystem(systemId!, survey);
        if (summary.Message != null) return null;
        var rich = new List<string>();
        int thin = 0;
        foreach (var row in summary.Grades)
        {
            // Grade 3 or more counts as rich and 1 or less as thin, while grade 2 counts as
            // neither. A system is poor only when every row is thin, so grades 1, 1, 2 read as
            // ordinary.
            if (row.Grade >= 3) rich.Add(Loc.T(ResourceKinds.Name(row.Kind)).ToLowerInvariant());
            else if (row.Grade <= 1) thin++;
        }
        if (rich.Count == 0)
            return thin == summary.Grades.Count
                ? Loc.T("Surveyed: poor in resources.")
                : Loc.T("Surveyed: ordinary resources.");
        // Three kinds "a", "b", "c" give "a, b and c"; two give "a and b".
        string list = rich.Count == 1
            ? rich[0]
            : Loc.F("{0} and {1}", string.Join(", ", rich.GetRange(0, rich.Count - 1)), rich[^1]);
        return Loc.F("Surveyed: rich in {0}.", list);
    }

    /// <summary>Grades a system by its richness multiplier, from 1 (poor) to 4 (very rich).</summary>
    public static int SystemGrade(double multiplier) => multiplier switch
    {
        < 0.8 => 1,
        < 1.2 => 2,
        < 2 => 3,
        _ => 4,
    };

    public static string GradeWord(int grade) => grade switch
    {
        <= 0 => Loc.T("None"),
        1 => Loc.T("Poor"),
        2 => Loc.T("Good"),
        _ => Loc.T("Rich"),
    };

    public static string SystemGradeWord(int grade) => grade switch
    {
        <= 1 => Loc.T("Poor"),
        2 => Loc.T("Normal"),
        3 => Loc.T("Rich"),
        _ => Loc.T("Very rich"),
    };

    /// <summary>
    /// Only positive infinity reads as unlimited. Every other value goes to FormatTonnes.
    /// </summary>
    public static string FormatBudget(double kg) => double.IsPositiveInfinity(kg) ? Loc.T("Unlimited") : FormatTonnes(kg) + " t";

    public static string FormatTonnes(double kg)
    {
        // NaN and infinities show as 0 and negatives clamp to 0. 12,345,000 kg gives "12,345"
        // (with group separators from the culture), 1500 kg gives "1.5", 1000 kg gives "1" and 250
        // kg gives "0.25".
        double tonnes = double.IsFinite(kg) ? Math.Max(0, kg) / 1000.0 : 0;
        string format = tonnes >= 10 ? "N0" : tonnes >= 1 ? "0.#" : "0.##";
        return tonnes.ToString(format, CultureInfo.CurrentCulture);
    }

    private static IReadOnlyList<ColonyBudgetRow> ColonyRows(CelestialBody body, ColonyBudget colony)
    {
        // The list is made only when the first row appears. A budget with no rows returns the
        // shared empty list.
        List<ColonyBudgetRow>? rows = null;
        foreach (var kind in ResourceKinds.All)
        {
            int mines = colony.MineCount(kind);
            double storage = colony.StorageKg(kind);
            // A kind with neither mines nor storage gets no row.
            if (mines <= 0 && storage <= 0) continue;
            ColonyRegion? best = BestRegion(colony, kind);
            (rows ??= []).Add(new ColonyBudgetRow(kind, FormatBudget(colony.Budget(kind)), mines, Note(colony, kind),
                best?.Mines ?? 0, best?.Deposit.MineCap ?? 0, best?.Deposit.FullYieldMines ?? 0,
                colony.IsInfinite(kind), best?.SharedMines ?? 0));
        }
        return rows ?? NoColony;
    }

    /// <summary>The colony region the mine rows answer from: of the regions holding a deposit of the kind,
    /// the one with the most mines, a tie keeping the first.</summary>
    public static ColonyRegion? BestRegion(ColonyBudget colony, ResourceKind kind)
    {
        ColonyRegion? best = null;
        for (int i = 0; i < colony.Regions.Count; i++)
        {
            var region = colony.Regions[i];
            // The strict comparison keeps the earlier region on a tie. With no region of the kind
            // the result is null, and the row's region fields stay 0.
            if (region.Deposit.Kind == kind && (best is not { } top || region.Mines > top.Mines)) best = region;
        }
        return best;
    }

    // Only storage is noted: the shortfall that keeps a resource from being unlimited, full storage, or no
    // storage at all.
    private static string? Note(ColonyBudget colony, ResourceKind kind)
    {
        // The order matters. An unlimited kind gets no note. A shortfall comes before the full or
        // missing storage notes, because it already says how much storage would finish the job.
        if (colony.IsInfinite(kind)) return null;
        double storage = colony.StorageKg(kind), short_ = colony.StorageShortKg(kind);
        if (short_ > 0) return Loc.F("Mine cap reached: {0} more storage makes it unlimited", FormatBudget(short_));
        // More mined than stored means no storage at all when storage is zero, and full storage
        // otherwise.
        if (colony.MinedKg(kind) > storage) return storage <= 0 ? StorageNeeded(kind) : Loc.T("Storage full");
        return null;
    }

    // The building that stores each kind: propellant is held in a fuel depot, every other resource in a
    // warehouse.
    private static string StorageNeeded(ResourceKind kind) => kind == ResourceKind.Fuel
        ? Loc.T("Needs a fuel depot")
        : Loc.T("Needs a warehouse");

    // "2 of 3" where the mines stand in a region with a cap (see BestRegion), the plain mine count where
    // they do not.
    public static string CapText(int mines, int cap) => ResourceDeposits.CapText(mines, cap);

    /// <summary>
    /// A cap of 0 means no capped region holds the mines, so the plain mine count stands in.
    /// </summary>
    public static string MinesText(ColonyBudgetRow row)
        => row.RegionCap > 0 ? CapText(row.RegionMines, row.RegionCap) + ProspectText.SharedSuffix(row.RegionSharedMines) : row.Mines.ToString(CultureInfo.CurrentCulture);

    public static string MinesLine(ColonyBudgetRow row)
        => row.RegionCap > 0 ? Loc.F("{0} mines", CapText(row.RegionMines, row.RegionCap)) + ProspectText.SharedSuffix(row.RegionSharedMines)
            : Loc.P(row.Mines, "{0} mine", "{0} mines");

    /// <summary>
    /// The note appears only when the best region has more mines than its full-yield count. With a
    /// cap of 2 and a full-yield count of 2, 3 mines trigger it.
    /// </summary>
    public static string? YieldNote(ColonyBudgetRow row) =>
        row.RegionCap > 0 && row.RegionMines > row.RegionFullYield
            ? Loc.F("Mines past {0} on a region yield less", row.RegionFullYield.ToString(CultureInfo.CurrentCulture))
            : null;

    public static string? RowNotes(ColonyBudgetRow row)
    {
        string? yieldNote = YieldNote(row);
        // Each note ends in a full stop. When both notes are present they are joined as "note.
        // yield note."
        return row.Note == null ? yieldNote == null ? null : yieldNote + "."
            : yieldNote == null ? row.Note + "." : Loc.F("{0}. {1}.", row.Note, yieldNote);
    }

    /// <summary>
    /// An empty colony list shows no hint, and neither does one where every kind is already
    /// unlimited.
    /// </summary>
    public bool ShowsUnlimitedHint => Colony.Any(row => !row.Unlimited);

    // Keyboard facts for panel navigation.
    public IReadOnlyList<BodyFact> Facts()
    {
        var rows = new List<BodyFact>();

        // Keyboard facts carry only a label and a value; the other two fields stay empty.
        void AddFact(string label, string value) => rows.Add(new BodyFact(label, value, "", ""));

        if (Message != null)
            AddFact(Loc.T(IsSystem ? "System" : "Survey"), Message);

        foreach (var row in Grades)
            AddFact(Loc.T(ResourceKinds.Name(row.Kind)), row.Word);

        if (ShowsDiscovery)
        {
            AddFact(Loc.T("Regions found"), DepositsFound.ToString(CultureInfo.CurrentCulture));
            // This always reads "{0} of {1}", even for a single area, unlike SectorsLine.
            AddFact(Loc.T("Areas sampled"), Loc.F("{0} of {1}", SectorsSampled, SectorCount));
        }
        if (ShowsFindMoreHint)
            AddFact(Loc.T("Finding more"), Loc.T(FindMoreHint));

        foreach (var row in Colony)
        {
            string kind = Loc.T(ResourceKinds.Name(row.Kind));
            AddFact(Loc.F("{0} budget", kind), row.Budget);
            AddFact(Loc.F("{0} mines", kind), MinesText(row));
            if (row.Note != null)
                AddFact(Loc.F("{0} storage", kind), row.Note);
            if (YieldNote(row) is { } yieldNote)
                AddFact(Loc.F("{0} yield", kind), yieldNote);
        }
        if (ShowsUnlimitedHint)
            AddFact(Loc.T("Unlimited"), Loc.T(UnlimitedHint));

        return rows;
    }

    // Used by surface-panel synchronisation to avoid resetting the cursor on identical summary recomputes.
    public int Signature()
    {
        var hash = new HashCode();
        hash.Add(IsSystem);
        hash.Add(Message);
        // The rows are record structs and Message is a string, so all of them hash by value. A
        // recompute with the same contents gives the same signature.
        foreach (var row in Grades) hash.Add(row);
        hash.Add(ShowsDiscovery);
        hash.Add(ShowsFindMoreHint);
        hash.Add(DepositsFound);
        hash.Add(SectorsSampled);
        hash.Add(SectorCount);
        foreach (var row in Colony) hash.Add(row);
        return hash.ToHashCode();
    }

    // A body that is not surveyed leaves the grade rows empty and Message says why. A surveyed body fills a
    // row for every kind, None included.
    public IReadOnlyList<ResourceGradeRow> Grades { get; private init; } = NoGrades;

    // One row per kind the colony mines or stores on the body: name, yearly budget, mines standing, and a
    // note when storage holds the mines back.
    public IReadOnlyList<ColonyBudgetRow> Colony { get; private init; } = NoColony;
    /// <summary>
    /// These empty lists are shared, so a panel without grades or colony rows allocates none.
    /// </summary>
    private static readonly IReadOnlyList<ResourceGradeRow> NoGrades = [];
    private static readonly IReadOnlyList<ColonyBudgetRow> NoColony = [];
}
