/*
 * Decides which catalog parts and part choices a story-mode player may build, and what text names
 * the unlock source of a locked one. Both constructors read the catalogs and report
 * inconsistencies by adding messages to ValidationErrors instead of throwing. They also precompute
 * inclusion closures, so that a grant of one part or choice covers the smaller variants and
 * equivalents reachable from it. The PartChoice constructor first runs the string-id constructor
 * with parts deduplicated by id and with empty family, group and research lists. It then fills the
 * choice tables and marks the instance as structured. When structured, availability queries go
 * through IsChoiceAvailable; otherwise they use the id tables only.
 */
using GarleZa.Core.Colony;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>
/// Immutable progression policy prepared from the loaded part and mission catalogs.
/// It intentionally uses stable catalog identity rather than display text.
/// </summary>
public sealed class CareerProgressionCatalog
{
    /// <summary>
    /// Set only by the PartChoice constructor. It makes the id-based queries hand over to
    /// IsChoiceAvailable and stops IsChoiceAvailable from falling back to IsPartAvailable.
    /// </summary>
    private bool _structured;

    /// <summary>
    /// The chained string constructor runs first with the field initializers, so every table exists
    /// before this body. Because parts are deduplicated with the first entry for each id kept, that
    /// run never reports a duplicate buildable id, and its id-level research table stays empty.
    /// </summary>
    public CareerProgressionCatalog(IReadOnlyList<PartDef> parts, IReadOnlyList<MissionDef> missions,
        IReadOnlyList<IReadOnlyList<PartChoice>> variantFamilies,
        IReadOnlyList<IReadOnlyList<PartChoice>> equivalentGroups,
        IReadOnlyList<CareerPartChoiceResearchRequirement> researchRequirements)
        : this(parts.GroupBy(p => p.Id).Select(g => g.First()).ToArray(), missions,
            Array.Empty<IReadOnlyList<string>>(), Array.Empty<IReadOnlyList<string>>(),
            Array.Empty<CareerPartResearchRequirement>())
    {
        _structured = true;
        foreach (var part in parts)
            if (part.Buildable)
            {
                // Each buildable part contributes its own choice plus one choice per entry from
                // PartVariants.EntriesOf. These make up the known set that ValidateChoice and the
                // exact-match test in IsChoiceAvailable use.
                _stockChoices.Add(PartChoice.From(part));
                foreach (var variant in PartVariants.EntriesOf(part))
                    _stockChoices.Add(PartChoice.From(variant));
            }

        var edges = new Dictionary<PartChoice, HashSet<PartChoice>>();
        // Within a family, each later entry points at every earlier one, so granting a later entry
        // also grants the earlier ones, and never the reverse.
        foreach (var family in variantFamilies)
            for (int i = 0; i < family.Count; i++)
                for (int j = 0; j < i; j++)
                    Add(family[i], family[j]);
        // Equivalent choices point at each other in both directions. The self-pair is skipped
        // because the closure already adds the start choice.
        foreach (var group in equivalentGroups)
            foreach (var from in group)
                foreach (var to in group)
                {
                    if (from == to) continue;
                    Add(from, to);
                }

        void Add(PartChoice from, PartChoice to)
        {
            if (!edges.TryGetValue(from, out var targets)) edges[from] = targets = new();
            targets.Add(to);
        }

        // The breadth-first walk below starts from each choice that has outgoing edges. Unlike the
        // id closure, the start choice itself is stored in its reached set. The reached set also
        // stops revisits, so cycles from equivalent groups end the walk.
        foreach (var start in edges.Keys)
        {
            var reached = new HashSet<PartChoice>();
            var queue = new Queue<PartChoice>();
            queue.Enqueue(start);
            while (queue.TryDequeue(out var current))
            {
                if (!reached.Add(current)) continue;
                if (edges.TryGetValue(current, out var targets))
                    foreach (var target in targets) queue.Enqueue(target);
            }
            _includedChoices[start] = reached;
        }

        foreach (var requirement in researchRequirements)
        {
            ValidateChoice(requirement.Choice, "research");
            // Assigned by key, so a later requirement for the same choice replaces an earlier one.
            _choiceResearch[requirement.Choice] = requirement.MinimumResearchXp;
        }

        foreach (var mission in missions)
        {
            foreach (var choice in mission.LoanedPartChoices) ValidateChoice(choice, $"{mission.Id} loans");
            // Rewards are expanded before they are recorded, so each included variant is also
            // traced to the mission. TryAdd keeps the first mission in list order that rewards a
            // choice.
            foreach (var choice in ExpandUnlockPartChoices(mission.Reward?.UnlockPartChoices ?? Array.Empty<PartChoice>()))
            {
                ValidateChoice(choice, $"{mission.Id} rewards");
                _choiceMissions.TryAdd(choice, mission.Title);
            }
        }
    }

    /// <summary>
    /// Maps a choice to every choice its grant covers, including itself.
    /// </summary>
    private readonly Dictionary<PartChoice, HashSet<PartChoice>> _includedChoices = new();
    private readonly Dictionary<PartChoice, int> _choiceResearch = new();
    /// <summary>
    /// Holds the title of the first mission whose expanded rewards include the choice.
    /// </summary>
    private readonly Dictionary<PartChoice, string> _choiceMissions = new();
    private readonly HashSet<PartChoice> _stockChoices = new();

    /// <summary>
    /// Unknown choices are reported rather than rejected, so the tables still record them.
    /// </summary>
    private void ValidateChoice(PartChoice choice, string origin)
    {
        if (!_stockChoices.Contains(choice))
            _validationErrors.Add($"{origin} references unknown part choice '{choice}'.");
    }

    /// <summary>Includes every parent/child relation of a selected variant.</summary>
    public IReadOnlyList<PartChoice> ExpandUnlockPartChoices(IReadOnlyList<PartChoice> choices)
    {
        // Using a set removes duplicates across overlapping closures. The order of the returned
        // array follows the set and not the input.
        var result = new HashSet<PartChoice>();
        foreach (var choice in choices)
        {
            result.Add(choice);
            if (_includedChoices.TryGetValue(choice, out var closure)) result.UnionWith(closure);
        }
        return result.ToArray();
    }

    public string? UnlockSourceTitle(PartChoice choice, ProgressionState? progression = null)
    {
        // Solid hardware returns null before anything else is checked. With no progression given,
        // a research-gated choice always shows its XP cost. When no mission rewards the exact
        // choice, the search falls back to the part-id overload, which can only find a mission
        // title in structured mode.
        if (_solidPartIds.Contains(choice.CatalogId)) return null;
        if (_choiceResearch.TryGetValue(choice, out var minimumXp) &&
            (progression == null || progression.ResearchXp < minimumXp)) return Loc.F("{0:N0} XP research", minimumXp);
        return _choiceMissions.GetValueOrDefault(choice) ?? UnlockSourceTitle(choice.CatalogId, progression);
    }

    public bool IsChoiceAvailable(PartChoice choice, ProgressionState progression,
        IReadOnlyList<PartChoice>? loans = null, IReadOnlyList<string>? familyLoans = null)
    {
        // Checks run from most to least general. Outside story mode, and for ids that are not
        // buildable stock parts, the answer is true before any grant is examined.
        if (progression.IsStory && _solidPartIds.Contains(choice.CatalogId)) return false;
        if (!progression.IsStory || !_stockPartIds.Contains(choice.CatalogId)) return true;
        if (progression.UnlockedPartIds.Contains(choice.CatalogId) ||
            familyLoans?.Contains(choice.CatalogId) == true) return true;
        if (!_structured) return IsPartAvailable(choice.CatalogId, progression, familyLoans);
        // The choice is normalised through the catalog definition, so grants are compared against
        // the resolved form. The variable exact records whether that form is a known stock choice.
        var placedDef = PartCatalog.Resolve(choice);
        if (placedDef != null) choice = PartChoice.From(placedDef);
        var exact = _stockChoices.Contains(choice);
        // A grant covers the choice when it is equal to it, or when the choice lies in the grant's
        // closure. A resized choice that is not a stock choice is also covered when it fits inside
        // the grant. For example, a grant of width 2 and height 1 covers a width 1.5, height 1
        // choice of the same part and variant; the 1e-9 tolerance absorbs floating-point rounding.
        bool Grants(PartChoice grant) => grant == choice ||
            (_includedChoices.TryGetValue(grant, out var closure) && closure.Contains(choice)) ||
            // A choice that is not a stock choice is granted by an equal or larger grant of the same part and variant.
            (!exact && grant.CatalogId == choice.CatalogId && grant.VariantId == choice.VariantId &&
             choice.Width <= grant.Width + 1e-9 && choice.Height <= grant.Height + 1e-9);
        foreach (var unlocked in progression.UnlockedPartChoices) if (Grants(unlocked)) return true;
        foreach (var loaned in ExpandUnlockPartChoices(loans ?? Array.Empty<PartChoice>())) if (Grants(loaned)) return true;
        // A research requirement acts as a grant once the player's XP reaches its threshold, so it
        // can unlock a whole closure as well.
        foreach (var requirement in _choiceResearch)
            if (progression.ResearchXp >= requirement.Value && Grants(requirement.Key)) return true;
        return false;
    }

    /// <summary>
    /// Passes no family loans, so only loaned choices and their expansions can act as loans.
    /// </summary>
    public bool IsPartAvailable(PartChoice choice, ProgressionState progression, IReadOnlyList<PartChoice>? loans = null)
        => IsChoiceAvailable(choice, progression, loans);

    /// <summary>
    /// Solid hardware is recorded whether or not it is buildable. Story-mode availability rejects
    /// it before any grant is checked.
    /// </summary>
    private readonly HashSet<string> _solidPartIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _stockPartIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a stock part id to the ids its grant also unlocks, without the id itself. Ids whose
    /// closure is empty have no entry.
    /// </summary>
    private readonly Dictionary<string, string[]> _includedVariantsByPartId = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the title of the first mission in list order whose expanded reward covers the part id.
    /// </summary>
    private readonly Dictionary<string, string> _unlockMissionByPartId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _minimumXpByPartId = new(StringComparer.Ordinal);
    private readonly List<string> _validationErrors = new();

    public CareerProgressionCatalog(IReadOnlyList<PartDef> parts, IReadOnlyList<MissionDef> missions,
        IReadOnlyList<IReadOnlyList<string>> variantFamilies,
        IReadOnlyList<IReadOnlyList<string>> equivalentGroups,
        IReadOnlyList<CareerPartResearchRequirement> researchRequirements)
    {
        // Only the first occurrence of a buildable id counts. BuildablePartIds keeps catalog order
        // without duplicates.
        var buildableIds = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            if (CareerSolidMotorAccess.IsSolidHardware(parts[i])) _solidPartIds.Add(parts[i].Id);
            if (!parts[i].Buildable) continue;
            if (!_stockPartIds.Add(parts[i].Id))
            {
                _validationErrors.Add($"Duplicate buildable part id '{parts[i].Id}'.");
                continue;
            }
            buildableIds.Add(parts[i].Id);
        }
        BuildablePartIds = buildableIds;

        var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var sizedParts = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < variantFamilies.Count; i++)
            AddVariantFamily(variantFamilies[i], edges, sizedParts);

        var groupedParts = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < equivalentGroups.Count; i++)
            AddEquivalentGroup(equivalentGroups[i], edges, groupedParts);
        // The closure has to be built before the mission loop, because ExpandUnlockPartIds reads
        // it.
        BuildVariantClosure(edges);

        for (var i = 0; i < researchRequirements.Count; i++)
        {
            var requirement = researchRequirements[i];
            if (!_stockPartIds.Contains(requirement.PartId))
                _validationErrors.Add($"Research requirement references unknown part '{requirement.PartId}'.");
            else if (requirement.MinimumResearchXp <= 0)
                _validationErrors.Add($"Research requirement for '{requirement.PartId}' must be positive.");
            else if (!_minimumXpByPartId.TryAdd(requirement.PartId, requirement.MinimumResearchXp))
                _validationErrors.Add($"Duplicate research requirement for '{requirement.PartId}'.");
        }

        for (var i = 0; i < missions.Count; i++)
        {
            var mission = missions[i];
            ValidateParts(mission.Id, "loans", mission.LoanedPartIds);
            var directUnlocks = mission.Reward?.UnlockPartIds ?? Array.Empty<string>();
            ValidateParts(mission.Id, "rewards", directUnlocks);
            var allUnlocks = ExpandUnlockPartIds(directUnlocks);
            for (var j = 0; j < allUnlocks.Count; j++) _unlockMissionByPartId.TryAdd(allUnlocks[j], mission.Title);
        }
    }

    public IReadOnlyList<string> BuildablePartIds { get; }
    public IReadOnlyList<string> ValidationErrors => _validationErrors;

    /// <summary>
    /// Names the research cost while a part is still locked by research, otherwise the first
    /// career mission that rewards it. Returns null for solid hardware.
    /// </summary>
    public string? UnlockSourceTitle(string partId, ProgressionState? progression = null)
    {
        // The XP text is returned only while the threshold is unmet. Once it is met, the mission
        // title is returned, or null if no mission rewards the part.
        if (_solidPartIds.Contains(partId)) return null;
        if (_minimumXpByPartId.TryGetValue(partId, out var minimumXp) &&
            (progression == null || progression.ResearchXp < minimumXp))
            return Loc.F("{0:N0} XP research", minimumXp);
        return _unlockMissionByPartId.TryGetValue(partId, out var title) ? title : null;
    }

    /// <summary>
    /// Read-only availability test. Fairing half ids resolve to their source part first.
    /// </summary>
    public bool IsPartAvailable(string partId, ProgressionState progression, IReadOnlyList<string>? loanedPartIds = null)
    {
        // A fairing half id is replaced by the id of its source part, so both halves share the
        // source part's gate.
        partId = FairingHalves.SourceIdOf(partId) ?? partId;
        if (progression.IsStory && _solidPartIds.Contains(partId)) return false;
        // Only ids that PartCatalog can resolve are handed to the choice test. The loaned ids are
        // passed as family loans there, which grant by catalog id alone.
        if (_structured && PartCatalog.TryById(partId) is { } structuredDef)
            return IsChoiceAvailable(PartChoice.From(structuredDef), progression, null, loanedPartIds);
        if (!progression.IsStory || !_stockPartIds.Contains(partId)) return true;
        if (_minimumXpByPartId.TryGetValue(partId, out var minimumXp) && progression.ResearchXp >= minimumXp)
            return true;
        if (progression.UnlockedPartIds.Contains(partId)) return true;
        if (loanedPartIds == null) return false;
        // A loaned id unlocks the requested part when the two ids are equal or when the requested
        // id is in the loaned part's closure.
        for (var i = 0; i < loanedPartIds.Count; i++)
            if (UnlocksPart(loanedPartIds[i], partId)) return true;
        return false;
    }

    public bool IsPlacedPartAvailable(GridPart placed, PartDef def, ProgressionState progression,
        IReadOnlyList<string>? loanedPartIds = null, IReadOnlyList<PartChoice>? loanedPartChoices = null)
    {
        // Without solid-motor access, solid hardware and solid-propellant tanks are unavailable.
        if (!CareerSolidMotorAccess.CanConfigure(progression) &&
            (CareerSolidMotorAccess.IsSolidHardware(def) || SolidPropellant.IsSolidTank(placed, def))) return false;

        // Fairing halves resolve to their full part before progression gates the placement.
        var canonical = FairingHalves.FullDefOf(def) ?? def;
        // Id loans and choice loans are kept apart. Choice loans are expanded through the choice
        // closures, while id loans match only by catalog id.
        return IsChoiceAvailable(PartChoice.From(canonical), progression, loanedPartChoices, loanedPartIds);
    }

    /// <summary>Expands directly granted stock parts to configured variants included with them.</summary>
    public IReadOnlyList<string> ExpandUnlockPartIds(IReadOnlyList<string> directPartIds)
    {
        // For example, with the family ["s","m","l"], the input ["l"] expands to ["l","m","s"].
        // Each requested id is followed by its closure, and the added set keeps the first position
        // of each id. A requested id that is not stock is left out, but its closure entries are
        // still added if it has any.
        if (directPartIds.Count == 0) return Array.Empty<string>();
        var expanded = new List<string>(directPartIds.Count);
        var added = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < directPartIds.Count; i++)
        {
            var requested = directPartIds[i];
            if (_stockPartIds.Contains(requested) && added.Add(requested)) expanded.Add(requested);
            if (!_includedVariantsByPartId.TryGetValue(requested, out var included)) continue;
            for (var j = 0; j < included.Length; j++) if (added.Add(included[j])) expanded.Add(included[j]);
        }
        return expanded;
    }

    private bool UnlocksPart(string grantedPartId, string requestedPartId)
    {
        if (grantedPartId == requestedPartId) return true;
        if (!_includedVariantsByPartId.TryGetValue(grantedPartId, out var included)) return false;
        for (var i = 0; i < included.Length; i++) if (included[i] == requestedPartId) return true;
        return false;
    }

    /// <summary>
    /// The list runs from smallest to largest. A part already placed in another family, and any
    /// unknown id, is reported and gets no outgoing edges here.
    /// </summary>
    private void AddVariantFamily(IReadOnlyList<string> smallToLarge, Dictionary<string, List<string>> edges, HashSet<string> sizedParts)
    {
        for (var larger = 0; larger < smallToLarge.Count; larger++)
        {
            var largerId = smallToLarge[larger];
            if (!_stockPartIds.Contains(largerId))
                _validationErrors.Add($"Variant family references unknown part '{largerId}'.");
            else if (!sizedParts.Add(largerId))
                _validationErrors.Add($"Part '{largerId}' belongs to more than one size family.");
            else
                for (var smaller = 0; smaller < larger; smaller++)
                    AddEdge(edges, largerId, smallToLarge[smaller]);
        }
    }

    /// <summary>
    /// Edges lead only to known stock ids. A part that appears in a second group is reported and
    /// gets no edges from that group.
    /// </summary>
    private void AddEquivalentGroup(IReadOnlyList<string> group, Dictionary<string, List<string>> edges, HashSet<string> groupedParts)
    {
        for (var i = 0; i < group.Count; i++)
        {
            var id = group[i];
            if (!_stockPartIds.Contains(id))
                _validationErrors.Add($"Equivalent group references unknown part '{id}'.");
            else if (!groupedParts.Add(id))
                _validationErrors.Add($"Part '{id}' belongs to more than one equivalent group.");
            else
                for (var j = 0; j < group.Count; j++)
                    if (i != j && _stockPartIds.Contains(group[j])) AddEdge(edges, id, group[j]);
        }
    }

    private void BuildVariantClosure(Dictionary<string, List<string>> edges)
    {
        foreach (var requested in edges.Keys)
        {
            var included = new List<string>();
            // toVisit is used as a queue, read by index. Seeding visited with the requested id
            // keeps it out of its own included list, even when equivalence edges lead back to it.
            var visited = new HashSet<string>(StringComparer.Ordinal) { requested };
            var toVisit = new List<string> { requested };
            for (var visit = 0; visit < toVisit.Count; visit++)
            {
                if (!edges.TryGetValue(toVisit[visit], out var neighbours)) continue;
                for (var i = 0; i < neighbours.Count; i++)
                {
                    if (!visited.Add(neighbours[i])) continue;
                    included.Add(neighbours[i]);
                    toVisit.Add(neighbours[i]);
                }
            }
            if (included.Count > 0) _includedVariantsByPartId[requested] = included.ToArray();
        }
    }

    private static void AddEdge(Dictionary<string, List<string>> edges, string from, string to)
    {
        if (!edges.TryGetValue(from, out var targets))
        {
            targets = new List<string>();
            edges.Add(from, targets);
        }
        // Linear duplicate check. It keeps repeated family or group entries from adding the same
        // edge twice.
        if (!targets.Contains(to)) targets.Add(to);
    }

    private void ValidateParts(string missionId, string role, IReadOnlyList<string> partIds)
    {
        // One message is added for each unknown id, including repeats within the same list.
        for (var i = 0; i < partIds.Count; i++)
            if (!_stockPartIds.Contains(partIds[i])) _validationErrors.Add($"Mission '{missionId}' {role} unknown part '{partIds[i]}'.");
    }
}
