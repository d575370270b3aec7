using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Turns live world state into galactic-index records for the tracker and for address-bar
/// search.
///
/// Search answers designations too: "Alpha Centauri B", "UY Scuti b" and "M 31" find the
/// body or galaxy a designation names.
/// </summary>
public static class GalacticIndexLookup
{
    /// <summary>
    /// Default rank for VisitedEntries. It sits below ContentSystemPriority (500), so author
    /// content outranks a visited stock system with the same id.
    /// </summary>
    public const float VisitedPriority = 120f;

    /// <summary>
    /// Initial capacity of the candidate list <see cref="ResolveDesignation"/> creates
    /// when no scratch list is passed.
    /// </summary>
    public const int DesignationCandidateCapacity = 32;

    // Beats VisitedPriority: an edited system shadows the stock one of the same id, and
    // an author-added system is the thing an author just went to look at.
    public const float ContentSystemPriority = 500f;

    // Edited systems sort just below added ones.
    private const float EditedSystemPriorityStep = 1f;

    // Designated members sort after their own system's entry.
    private const float DesignatedMemberPriority = -1f;

    /// <summary>
    /// The body id of the stock home star. See
    /// <see cref="ReplacedHomeName(System.Collections.Generic.IReadOnlyList{GarleZa.Core.Bodies.BodyDef})"/>.
    /// </summary>
    public const string StockHomeStarId = "sun";

    /// <summary>
    /// Live systems and dormant stepping stones the player has actually reached, named
    /// from their own body data (Sol may carry a replaced home star name).
    /// </summary>
    public static List<GalacticIndexEntry> VisitedEntries(WorldState world, float priority = VisitedPriority)
    {
        ArgumentNullException.ThrowIfNull(world);

        List<GalacticIndexEntry> entries = new();

        // At most a handful of systems: the current one, one stepping stone, and dormant ones.
        HashSet<string> seen = new(StringComparer.Ordinal);

        // Resolved once, before any system is added. Only the "sol" entry is renamed with it.
        string? homeName = ReplacedHomeName(world);
        void AddSystem(string? id)
        {
            // Skips a missing stellar target and any id already added, so a system that is both
            // current and dormant is listed once.
            if (id == null || !seen.Add(id))
            {
                return;
            }

            StarSystemDef? def = GalacticCatalog.Default.TryById(id);
            // An id the default catalogue does not know produces no entry rather than an error.
            if (def == null)
            {
                return;
            }

            GalacticIndexEntry entry = GalacticIndex.ForSystem(def, priority);
            entries.Add(homeName != null && def.Id == "sol" ? GalacticIndex.Renamed(entry, homeName) : entry);
        }

        // This call order is the list order: current system first, then the stellar target, then
        // dormant systems in dictionary order.
        AddSystem(world.Galaxy.CurrentSystemId);
        AddSystem(world.StellarTarget?.StarSystemId);
        foreach (string id in world.Galaxy.DormantSystems.Keys)
        {
            AddSystem(id);
        }

        return entries;
    }

    /// <summary>
    /// Searchable systems an author's overlay adds or edits. Added systems rank at
    /// <paramref name="priority"/>; edited ones just below it, in ordinal id order.
    /// Sol is never listed here.
    /// </summary>
    public static List<GalacticIndexEntry> ContentSystemEntries(GalaxyOverlay overlay, float priority = ContentSystemPriority)
    {
        ArgumentNullException.ThrowIfNull(overlay);

        List<GalacticIndexEntry> entries = new();

        // Sol is never published from here.
        HashSet<string> seen = new(StringComparer.Ordinal) { "sol" };

        // Added systems claim their ids first, so an id that is both added and edited keeps the
        // higher added priority.
        foreach (StarSystemDef def in overlay.AddedSystems)
        {
            AddContentSystem(def.Id, priority);
        }

        List<string> edited = new(overlay.EditedSystemIds);
        // All edited systems share one priority, so this sort alone fixes their order.
        edited.Sort(StringComparer.Ordinal);
        foreach (string id in edited)
        {
            // With the default 500, edited systems rank at 499.
            AddContentSystem(id, priority - EditedSystemPriorityStep);
        }

        return entries;

        void AddContentSystem(string id, float at)
        {
            // Also rejects "sol", which is in the set from the start.
            if (!seen.Add(id))
            {
                return;
            }

            // Reads the overlay's catalogue, so the edited definition is the one indexed.
            StarSystemDef? def = overlay.Catalog.TryById(id);
            if (def == null)
            {
                return;
            }

            entries.Add(GalacticIndex.ForSystem(def, at));
        }
    }

    /// <summary>
    /// The name the author gave the home star, taken from the root body of
    /// <paramref name="homeBodies"/>; null when the stock star is in effect or the
    /// root body has no name.
    /// </summary>
    public static string? ReplacedHomeName(IReadOnlyList<BodyDef> homeBodies)
    {
        ArgumentNullException.ThrowIfNull(homeBodies);

        for (int i = 0; i < homeBodies.Count; i++)
        {
            BodyDef body = homeBodies[i];
            // The first body with no parent decides, and any later root is ignored. A list with no
            // root gives null.
            if (body.ParentId == null)
            {
                return body.Id != StockHomeStarId && !string.IsNullOrWhiteSpace(body.Name) ? body.Name : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Sol's home star replacement from the live Sun when Sol is current, otherwise from
    /// the dormant stepping stone; null when Sol still names the stock star.
    /// </summary>
    public static string? ReplacedHomeName(WorldState world)
    {
        ArgumentNullException.ThrowIfNull(world);

        // A live Sol takes precedence over a dormant one.
        CelestialBody? sol = world.Galaxy.CurrentSystemId == "sol"
            ? world.SolarSystem.Sun
            : world.Galaxy.DormantSystems.TryGetValue("sol", out DormantStellarSystem north)
                ? north.System.Sun
                : null;

        // Neither a live nor a dormant Sol: fall back to Sol's stock content.
        return sol == null
            ? ReplacedHomeName(StarSystemContent.SolCatalog)
            : !string.IsNullOrWhiteSpace(sol.DisplayName) && sol.Id != StockHomeStarId ? sol.DisplayName : null;
    }

    /// <summary>
    /// Interprets a typed address as a designation. When the whole text resolves, every
    /// candidate is added to <paramref name="entries"/>. Otherwise the text is cut at
    /// each word boundary from the right, and the first prefix that resolves with a
    /// non-empty normalised remainder is used together with that remainder. Returns
    /// false, with <paramref name="entries"/> empty, when the text names nothing.
    ///
    /// <paramref name="scratch"/> defaults to a fresh list — pass a reused one
    /// on any path hot enough to measure an allocation.
    ///
    /// <paramref name="overlay"/> defaults to <see cref="GalaxyOverlay.Current"/>; its
    /// deep-sky catalogue is in scope for the whole resolution.
    ///
    /// Failures are silent: user input that names nothing falls through
    /// the chain and produces no trace.
    /// </summary>
    public static bool ResolveDesignation(
        string text,
        List<GalacticIndexEntry> entries,
        List<GalacticDesignation.Candidate>? scratch = null,
        GalaxyOverlay? overlay = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Cleared before any attempt, so a false return always leaves entries empty.
        entries.Clear();

        // The default is applied before the scope opens. The using declaration keeps the overlay's
        // deep-sky catalogue active until return, across every Resolve call below.
        overlay ??= GalaxyOverlay.Current;
        using DeepSkyCatalog.Scope catalog = DeepSkyCatalog.Use(overlay.DeepSky);
        // The same list serves every Resolve attempt below.
        List<GalacticDesignation.Candidate> candidates = scratch ?? new(DesignationCandidateCapacity);
        if (GalacticDesignation.Resolve(text, candidates))
        {
            AddDesignated(candidates, entries, overlay, rest: "");
            return true;
        }

        // The whole text was no designation: try each shorter prefix ending at a word
        // boundary, keeping the remainder as a suffix of the designation.
        string trimmed = text?.Trim() ?? "";
        // For "Alpha Centauri B" the first try is "Alpha Centauri" with remainder " B", then
        // "Alpha" with " Centauri B". The remainder keeps its leading space until normalised.
        int cut = trimmed.LastIndexOf(' ');
        // Stops before an empty prefix. After Trim the text cannot start with a space, so cut 0
        // never marks a real boundary.
        while (cut > 0)
        {
            if (GalacticDesignation.Resolve(trimmed[..cut], candidates))
            {
                string rest = GalacticDesignation.Normalize(trimmed[cut..]);
                // A prefix that resolves but leaves nothing after normalising is passed over, and
                // shorter prefixes are still tried.
                if (rest.Length > 0)
                {
                    AddDesignated(candidates, entries, overlay, rest);
                    return true;
                }
            }

            // Searches from just before the current cut, so a run of spaces is stepped through one
            // cut at a time.
            cut = trimmed.LastIndexOf(' ', cut - 1);
        }

        return false;
    }

    /// <summary>
    /// Builds the entries for each resolved candidate: a galaxy's own entry when no
    /// <paramref name="rest"/> follows, and for a system its own entry (when no
    /// <paramref name="rest"/> follows) plus its members keyed by the normalised
    /// designation followed by <paramref name="rest"/>.
    /// </summary>
    private static void AddDesignated(
        List<GalacticDesignation.Candidate> candidates,
        List<GalacticIndexEntry> entries,
        GalaxyOverlay overlay,
        string rest)
    {
        foreach (GalacticDesignation.Candidate candidate in candidates)
        {
            if (candidate.Kind == GalacticDesignation.Kind.Galaxy)
            {
                // A galaxy matches only the bare designation: with a remainder it adds nothing.
                // Galaxy ids CosmicWeb does not know are dropped.
                if (rest.Length == 0 && CosmicWeb.TryGalaxyById(candidate.Id) is { } galaxy)
                {
                    // Priority 0, the same as a system's own entry. Designated members at -1 sort
                    // after both.
                    entries.Add(new GalacticIndexEntry(
                        galaxy.Name,
                        GalaxyKindLabel(galaxy),
                        GalacticIndexKind.Galaxy,
                        galaxy.Id,
                        galaxy.PositionLightYears,
                        0f));
                }
            }
            else if (overlay.Catalog.TryById(candidate.Id) is { } system)
            {
                // The system's own entry appears only when nothing follows the designation.
                if (rest.Length == 0)
                {
                    entries.Add(GalacticIndex.ForSystem(system, 0f));
                }

                // Sol's members are never added here.
                if (system.Id != "sol")
                {
                    // Member keys are the normalised system name with the normalised remainder
                    // appended directly.
                    GalacticIndex.AddMembers(
                        system,
                        overlay,
                        GalacticDesignation.Normalize(system.Name) + rest,
                        DesignatedMemberPriority,
                        entries);
                }
            }
        }
    }

    /// <summary>
    /// The galaxy's own kind word for the index detail.
    /// </summary>
    public static string GalaxyKindLabel(GalaxyDef galaxy) => galaxy.KindGalaxyLabel;
}
