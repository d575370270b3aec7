/*
 * Builds the research tree, decides which research unlocks each buildable part size and variant,
 * and records which research owns each program capability. The private constructor assembles
 * technologies, hardware rules and capability owners, validates them, then expands buildable part
 * families and their buildable variants into a sorted StockChoices list. Choices that no rule
 * classifies are reported in UnclassifiedPartIds. TryRequiredTechnology resolves a choice through
 * TryResolveChoice, picks a hardware rule, and answers with a null id for starter hardware or a
 * technology id otherwise; HardwareForTechnology filters StockChoices by that answer. Stock caches
 * one catalog under a lock and rebuilds it when PartCatalog.StockAll returns a different list.
 */
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>Deterministic, data-driven research and unlock content for one parts set.</summary>
public sealed class ProgramResearchCatalog
{
    /// <summary>
    /// Technology lookup by id with ordinal comparison; it is built from All with ToDictionary, so
    /// duplicate technology ids throw during construction.
    /// </summary>
    private readonly Dictionary<string, ProgramResearchTechnology> _technologies;
    /// <summary>
    /// Part families by id, excluding parts flagged IsResolved; duplicate ids make ToDictionary
    /// throw.
    /// </summary>
    private readonly Dictionary<string, PartDef> _parts;
    /// <summary>
    /// Hardware rules keyed either by a plain part id or by "id#variantKey"; TryRequiredTechnology
    /// tries the variant-specific key first.
    /// </summary>
    private readonly Dictionary<string, HardwareRule> _hardware;
    /// <summary>
    /// Owning technology per capability, where a null value means the capability is listed with no
    /// owning research; ValidateGraph throws unless every enum value has an entry.
    /// </summary>
    private readonly Dictionary<ProgramCapability, string?> _capabilities;
    /// <summary>
    /// Technologies in the order Technologies() declares them.
    /// </summary>
    public IReadOnlyList<ProgramResearchTechnology> All { get; }
    /// <summary>
    /// Buildable families and buildable variant entries, deduplicated and sorted by catalog id,
    /// then variant id, width and height.
    /// </summary>
    public IReadOnlyList<PartChoice> StockChoices { get; }
    /// <summary>
    /// Recomputed on every read by rescanning StockChoices for choices whose required technology is
    /// null.
    /// </summary>
    public IReadOnlyList<PartChoice> StarterHardware => HardwareForTechnology(null);
    /// <summary>
    /// Distinct catalog ids of stock choices for which TryRequiredTechnology fails: the choice did
    /// not resolve, no hardware rule matched, or the rule named a technology outside the tree.
    /// </summary>
    public IReadOnlyList<string> UnclassifiedPartIds { get; }
    private ProgramResearchCatalog(IReadOnlyList<PartDef> parts)
    {
        All = Array.AsReadOnly(Technologies());
        _technologies = All.ToDictionary(t => t.Id, StringComparer.Ordinal);
        _parts = parts.Where(p => !p.IsResolved).ToDictionary(p => p.Id, StringComparer.Ordinal);
        _hardware = HardwareRules();
        // These three capabilities are seeded with a null owner, so a technology that lists one of
        // them makes the TryAdd below fail and throw.
        _capabilities = new Dictionary<ProgramCapability, string?>
        {
            [ProgramCapability.PaintAndDecals] = null,
            [ProgramCapability.PrecisionPlacement] = null,
            [ProgramCapability.OrientationFrames] = null,
        };
        foreach (var technology in All)
        {
            foreach (var capability in technology.Capabilities)
                if (!_capabilities.TryAdd(capability, technology.Id))
                    throw new ArgumentException($"Capability {capability} has multiple research owners.");
        }
        // Runs after the capability map is filled because it checks that every ProgramCapability
        // value has an entry.
        ValidateGraph();
        var choices = new HashSet<PartChoice>();
        // Unbuildable families are skipped together with all their variants; the HashSet drops any
        // choice produced twice.
        foreach (var family in _parts.Values.Where(p => p.Buildable))
        {
            choices.Add(PartChoice.From(family));
            foreach (var entry in PartVariants.EntriesOf(family))
            {
                if (entry.Buildable) choices.Add(PartChoice.From(entry));
            }
        }
        StockChoices = Array.AsReadOnly(
            choices.OrderBy(p => p.CatalogId, StringComparer.Ordinal).ThenBy(p => p.VariantId, StringComparer.Ordinal)
                .ThenBy(p => p.Width).ThenBy(p => p.Height).ToArray());
        UnclassifiedPartIds = Array.AsReadOnly(StockChoices.Where(p => !TryRequiredTechnology(p, out _))
            .Select(p => p.CatalogId).Distinct(StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Builds a fresh catalog for any parts list without touching the cache that Stock uses.
    /// </summary>
    public static ProgramResearchCatalog CreateStock(IReadOnlyList<PartDef> parts) => new(parts);
    public static ProgramResearchCatalog Stock
    {
        get { lock (StockLock)
            {
                // The cache is rebuilt only when PartCatalog.StockAll returns a different list
                // reference; the lookup and any rebuild both happen under StockLock, so concurrent
                // callers share one result.
                var parts = PartCatalog.StockAll; if (_stock is null || _stock.Parts != parts) _stock = new(parts, CreateStock(parts)); return _stock.Catalog;
            } }
    }
    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public ProgramResearchTechnology? TryById(string id) => _technologies.GetValueOrDefault(id);
    internal bool ContainsFamily(string id) => _parts.ContainsKey(id);
    /// <summary>
    /// Maps a choice to a concrete buildable part definition; resolved stays null whenever the
    /// result is false.
    /// </summary>
    internal bool TryResolveChoice(PartChoice choice, out PartDef? resolved)
    {
        resolved = null;
        if (!_parts.TryGetValue(choice.CatalogId, out var def)) return false;
        // A generated fairing half is classified as its full fairing: the "_half" suffix is cut
        // from the id and the width doubled, so a 1.2 m half is checked as a 2.4 m base part.
        if (PartCatalog.IsGeneratedFairingHalf(def))
        {
            var baseId = choice.CatalogId[..^"_half".Length];
            if (!_parts.TryGetValue(baseId, out def)) return false;
            choice = choice with { CatalogId = baseId, Width = choice.Width * 2 };
        }
        // Fails for an unbuildable family, and below, when PartVariants.Resolve gives null or an
        // unbuildable definition.
        if (!def.Buildable) return false;
        resolved = PartVariants.Resolve(def, choice.VariantId, choice.Width, choice.Height);
        return resolved?.Buildable == true;
    }
    /// <summary>
    /// Returns true with a null id for starter hardware, true with a technology id when research is
    /// required, and false when the choice cannot be classified.
    /// </summary>
    public bool TryRequiredTechnology(PartChoice choice, out string? technologyId)
    {
        technologyId = null;
        if (!TryResolveChoice(choice, out var def) || def is null) return false;
        if (!_hardware.TryGetValue($"{def.Id}#{def.VariantKey}", out var rule) && !_hardware.TryGetValue(def.Id, out rule)) return false;
        const double eps = 1e-6;
        // Parts no larger than the rule's starter size need no research; eps absorbs
        // floating-point error in the comparison. Rules made by Own have StarterWidth 0 and never
        // pass this check.
        if (rule.StarterWidth > 0 && def.Width <= rule.StarterWidth + eps && def.Height <= rule.StarterHeight + eps) return true;
        // For size-tiered rules, for example a fuel_tank (starter 1.6 x 6.4): a 1.6 x 8 tank
        // passes width 1.6 <= 2.4 and height 8 <= max(9.6, 9.6), giving orbital_launch, while a
        // 3.2 m wide tank gives heavy_lift. Other rules fall back to their fixed TechnologyId.
        technologyId = rule.LaunchSizeTiers
            ? (def.Width <= 2.4 + eps && def.Height <= Math.Max(9.6, rule.StarterHeight * 1.5) + eps ? "orbital_launch" : "heavy_lift")
            : rule.TechnologyId;
        // Own(null, ...) rules arrive here with a null id and count as starter hardware. The tier
        // ids chosen above are not covered by ValidateGraph, so a missing one is caught here and
        // the choice fails.
        return technologyId is null || _technologies.ContainsKey(technologyId);
    }
    /// <summary>
    /// Returns false only for a capability with no entry, and true with a null id for one that is
    /// registered without an owner.
    /// </summary>
    public bool TryCapabilityTechnology(ProgramCapability capability, out string? technologyId)
        => _capabilities.TryGetValue(capability, out technologyId);
    /// <summary>
    /// Pass null to list starter hardware; unclassified choices never match any id.
    /// </summary>
    public IReadOnlyList<PartChoice> HardwareForTechnology(string? technologyId)
        => Array.AsReadOnly(StockChoices.Where(p => TryRequiredTechnology(p, out var id) && id == technologyId).ToArray());
    /// <summary>
    /// Each GridY equals the previous part's GridY plus its height divided by 0.2: the 2 m engine
    /// puts the tank at 10, the 3.2 m tank puts the separator at 26, and so on up to the parachute
    /// at 36. Part sizes stay within the starter sizes set in HardwareRules.
    /// </summary>
    public static GridBlueprint StarterBlueprint() => new()
    {
        Name = "First Explorer", Parts =
    [
        Part("engine","engine_kestrel",1.6,2,0,0), Part("tank","fuel_tank",1.6,3.2,0,10), Part("separator","separator",1.6,.2,0,26),
        Part("shield","heatshield",1.6,.2,0,27), Part("capsule","command_vesta",1.6,1.6,0,28), Part("parachute","parachute",.4,.2,3,36),
    ],
        Stages = [new() { PartIds = ["engine"], ForceOnIds = new HashSet<string> { "engine" } }, new() { PartIds = ["separator"] }, new() { PartIds = ["parachute"] }]
    };
    private static GridPart Part(string instance, string family, double width, double height, int x, int y)
        => new() { InstanceId = instance, CatalogId = family, WidthMetres = width, HeightMetres = height, GridX = x, GridY = y };
    /// <summary>
    /// Throws ArgumentException on an unknown prerequisite, a prerequisite cycle, a non-positive
    /// science cost, a hardware rule naming an unknown technology, or a capability with no map
    /// entry.
    /// </summary>
    private void ValidateGraph()
    {
        var visited = new HashSet<string>(StringComparer.Ordinal); var visiting = new HashSet<string>(StringComparer.Ordinal);
        // Depth-first walk: visiting holds the current path and visited holds finished ids, so
        // each technology is checked once.
        void Visit(string id)
        {
            if (visited.Contains(id)) return;
            if (!_technologies.TryGetValue(id, out var tech))
                throw new ArgumentException("Unknown research prerequisite '" + id + "'.");
            // Meeting an id that is already on the current path means a prerequisite loop.
            if (!visiting.Add(id))
                throw new ArgumentException("Research cycle at '" + id + "'.");
            if (tech.ScienceCost <= 0) throw new ArgumentException("Invalid science cost for '" + id + "'.");
            foreach (var prerequisite in tech.PrerequisiteIds) Visit(prerequisite);
            // Moves the id from the path to the finished set only after all its prerequisites have
            // passed.
            visiting.Remove(id); visited.Add(id);
        }
        foreach (var technology in All) Visit(technology.Id);
        // Checks only a rule's own TechnologyId, which for Size rules is the fallback.
        foreach (var rule in _hardware.Values)
            if (rule.TechnologyId is string id && !_technologies.ContainsKey(id))
                throw new ArgumentException("Unknown hardware technology '" + id + "'.");
        foreach (var capability in Enum.GetValues<ProgramCapability>()) if (!_capabilities.ContainsKey(capability))
                throw new ArgumentException($"Capability {capability} has no research policy.");
    }
    // Explicit technology ownership keyed by the part's identity token.
    private readonly struct HardwareRule(string? TechnologyId, double StarterWidth = 0, double StarterHeight = 0, bool LaunchSizeTiers = false)
    {
        /// <summary>
        /// The owner for Own rules and the fallback beyond starter size for Size rules; null makes
        /// the part starter hardware.
        /// </summary>
        public string? TechnologyId { get; init; } = TechnologyId;
        /// <summary>
        /// A StarterWidth of 0 turns off the free starter-size check.
        /// </summary>
        public double StarterWidth { get; init; } = StarterWidth;
        public double StarterHeight { get; init; } = StarterHeight;
        /// <summary>
        /// When true, parts beyond starter size are split between orbital_launch and heavy_lift
        /// instead of using TechnologyId.
        /// </summary>
        public bool LaunchSizeTiers { get; init; } = LaunchSizeTiers;
    }
    /// <summary>
    /// Each part id may appear only once, because Dictionary.Add throws on a duplicate.
    /// </summary>
    private static Dictionary<string, HardwareRule> HardwareRules()
    {
        var rules = new Dictionary<string, HardwareRule>(StringComparer.Ordinal);
        // Assigns a fixed technology with no free starter size; null makes the parts starter
        // hardware at every size.
        void Own(string? technology, params string[] ids) { foreach (var id in ids) rules.Add(id, new(technology)); }
        // Parts up to the given width and height are free. Larger ones use the launch tiers by
        // default, or the fallback technology when launchSizes is false, for example a
        // command_probe larger than 0.8 x 0.6 needs precision_control.
        void Size(string id, double width, double height, string fallback = "orbital_launch", bool launchSizes = true) => rules.Add(id, new(fallback, width, height, launchSizes));
        Own(null, "truss", "truss_corner", "concrete_block", "nav_light", "nav_light_round", "flight_termination_system");
        Size("engine_kestrel", 1.6, 2); Size("engine_hawk", 1.6, 2); Size("fuel_tank", 1.6, 6.4); Size("command_vesta", 1.6, 1.6);
        Size("command_probe", .8, .6, "precision_control", false); Size("battery_slim", 1.6, .4, "electric_power", false); Size("battery_deep", 1.6, .8, "electric_power", false);
        Size("reaction_wheel", 1.6, .4, "precision_control", false); Size("solar_panel", .2, .6, "electric_power", false);
        Size("parachute", .4, .2); Size("heatshield", 1.6, .2); Size("separator", 1.6, .2); Size("truss_separator", 1.6, .6); Size("decoupler", .2, .8);
        Size("nosecone", 1.6, 2.4); Size("nosecone_pointed", 1.6, 2.4); Size("half_nosecone", .8, 2.4); Size("half_nosecone_pointed", .8, 2.4);
        foreach (var id in new[] { "fin", "fin_tail", "fin_delta", "fin_delta_clip", "fin_delta_tall", "fin_raked" }) Size(id, 1, 1.6);
        Own("orbital_launch", "engine_hawk_v", "engine_kite", "engine_vernier", "fairing_base", "fairing_body", "fairing_nosecone", "launch_escape_apollo");
        Own("heavy_lift", "engine_raptor", "engine_condor");
        Own("efficient_propulsion", "engine_heron", "engine_peregrine", "engine_shrike", "tank_sphere", "tank_toroid");
        Own("solid_propulsion", "engine_swift", "engine_osprey", "engine_albatross");
        Own("precision_control", "probe_core", "probe_dish", "rcs_2_3", "rcs_4_4", "grid_fin");
        Own("crew_operations", "astronaut", "alien", "ladder", "side_ladder", "cargo_container");
        Own("docking_logistics", "docking_port");
        Own("surface_exploration", "probe_ishtar", "landing_leg", "landing_leg_mantis");
        // A key with "#" applies only to that variant key of the part and is looked up before the
        // plain id.
        Own("mobility", "wheel_rover", "rover_seat", "propeller_2_3", "propeller_2_3#compact", "propeller_piston_2_3");
        Own("aviation", "command_cockpit", "engine_harrier", "wing", "jet_wing", "jet_tail", "stabilizer", "helicopter_rotor", "balloon");
        Own("marine", "propeller_marine", "flotation_block", "pontoon");
        Own("mechanisms", "joint_revolute", "piston", "rope", "grabber_4_4", "winch_4_4");
        Own("surveying", "geo_scanner", "deep_space_telescope");
        Own("construction", "material_bin", "ground_anchor", "drill");
        Own("mining", "mining_rig");
        Own("colonies", "warehouse", "fuel_depot", "colony_launch_pad");
        Own("habitation", "command_pallas", "habitat", "station_airlock", "station_cupola", "station_greenhouse");
        Own("deep_space_power", "rtg", "reactor", "solar_array_wing", "fuel_cell");
        Own("nuclear_propulsion", "engine_phoenix");
        Own("electric_propulsion", "engine_ion", "solar_sail");
        Own("interstellar", "engine_tern", "fuel_cell#exotic");
        Own("experimental_tools", "bomb", "mini_bomb", "laser_cannon", "wave_motion_gun");
        return rules;
    }
    /// <summary>
    /// Every cost must be positive and every prerequisite id must exist here, or ValidateGraph
    /// throws.
    /// </summary>
    private static ProgramResearchTechnology[] Technologies() =>
    [
        Tech("orbital_launch", Loc.Mark("Orbital launch systems"), Loc.Mark("Propulsion"), Loc.Mark("Vacuum engines, medium launch hardware, protective fairings and launch escape systems."), 60,
            capabilities: ProgramCapability.EngineClusters),
        Tech("solid_propulsion", Loc.Mark("Solid propulsion"), Loc.Mark("Propulsion"), Loc.Mark("Solid motors and grain-filled tanks for simple boosters and recoverable launch stages."), 45,
            capabilities: ProgramCapability.SolidPropellant),
        Tech("electric_power", Loc.Mark("Solar power and storage"), Loc.Mark("Power and control"), Loc.Mark("Larger panels and batteries keep probes and crew supplied through longer flights."), 40),
        Tech("precision_control", Loc.Mark("Precision spacecraft control"), Loc.Mark("Power and control"), Loc.Mark("Probe cores, stronger reaction wheels, RCS and aerodynamic grid fins."), 50),
        Tech("crew_operations", Loc.Mark("Crew operations"), Loc.Mark("Crew"), Loc.Mark("EVA, ladders and cargo inventory let crews inspect, carry and repair equipment."), 45,
            capabilities: [ProgramCapability.Eva, ProgramCapability.EvaInventory]),
        Tech("mobility", Loc.Mark("Surface mobility"), Loc.Mark("Mobility"), Loc.Mark("Wheels, rover seats and propellers turn nearby exploration into useful expeditions."), 45),
        Tech("marine", Loc.Mark("Marine operations"), Loc.Mark("Mobility"), Loc.Mark("Pontoons, buoyant blocks and marine propulsion for ocean transport."), 45, ["mobility"]),
        Tech("aviation", Loc.Mark("Atmospheric flight"), Loc.Mark("Mobility"), Loc.Mark("Cockpits, jet engines, wings, tail surfaces and gas balloons for reusable aircraft."), 85, ["mobility"]),
        Tech("docking_logistics", Loc.Mark("Docking and logistics"), Loc.Mark("Logistics"), Loc.Mark("Build docking ships and cargo bays, then transfer fuel and electricity between craft."), 90,
            ["precision_control"], ProgramCapability.CargoBays, ProgramCapability.FuelTransfer, ProgramCapability.ElectricTransfer),
        Tech("surface_exploration", Loc.Mark("Planetary landing systems"), Loc.Mark("Exploration"), Loc.Mark("Landing legs and a rugged probe support intact touchdowns on other worlds."), 70, ["orbital_launch"]),
        Tech("surveying", Loc.Mark("Resource surveying"), Loc.Mark("Exploration"), Loc.Mark("Geo scanners and deep space telescopes reveal ore regions and resources before an expedition."), 100, ["electric_power"],
            ProgramCapability.SurfaceScanning, ProgramCapability.DeepSpaceSurvey),
        Tech("construction", Loc.Mark("Field construction"), Loc.Mark("Industry"), Loc.Mark("Material bins, drills, anchors and EVA fitting support useful repairs and construction in place."), 100, ["crew_operations"],
            ProgramCapability.EvaConstruction),
        Tech("mechanisms", Loc.Mark("Powered mechanisms"), Loc.Mark("Mechanisms"), Loc.Mark("Joints, pistons, ropes, winches and grabbers handle cargo and moving machinery."), 80, ["precision_control"],
            ProgramCapability.Mechanisms),
        Tech("efficient_propulsion", Loc.Mark("Efficient transfer stages"), Loc.Mark("Propulsion"), Loc.Mark("Efficient chemical engines and lightweight tank shapes extend the reach of planetary missions."), 110, ["orbital_launch"]),
        Tech("heavy_lift", Loc.Mark("Heavy launch engineering"), Loc.Mark("Propulsion"), Loc.Mark("Heavy engines and unrestricted launch-hardware sizes deliver stations and industrial payloads."), 160, ["orbital_launch"]),
        Tech("deep_space_power", Loc.Mark("Deep space power"), Loc.Mark("Power and control"), Loc.Mark("Radioisotope generators, fuel cells, reactors and station arrays power distant missions and electric drives."), 180, ["electric_power"]),
        Tech("habitation", Loc.Mark("Orbital habitation"), Loc.Mark("Crew"), Loc.Mark("Larger capsules, habitats, airlocks, cupolas and greenhouses make persistent stations useful."), 140, ["crew_operations", "docking_logistics"]),
        Tech("mining", Loc.Mark("Resource extraction"), Loc.Mark("Industry"), Loc.Mark("Mining rigs work surveyed deposits and fill storage for construction and refueling."), 150, ["surveying", "construction"],
            ProgramCapability.Mining),
        Tech("colonies", Loc.Mark("Off-world industry"), Loc.Mark("Industry"), Loc.Mark("Warehouses, fuel depots and colony pads support local construction, launches and refueling."), 230, ["mining", "docking_logistics"],
            ProgramCapability.ColonyLaunch, ProgramCapability.ColonyRefueling),
        Tech("electric_propulsion", Loc.Mark("Electric propulsion and sails"), Loc.Mark("Propulsion"), Loc.Mark("Ion engines and solar sails trade acceleration for very long, efficient voyages."), 150, ["deep_space_power", "precision_control"]),
        Tech("nuclear_propulsion", Loc.Mark("Nuclear transfer propulsion"), Loc.Mark("Propulsion"), Loc.Mark("The Phoenix nuclear engine supplies efficient high-energy transfers to the outer planets."), 240, ["efficient_propulsion", "deep_space_power"]),
        Tech("automation", Loc.Mark("Flight automation"), Loc.Mark("Automation"), Loc.Mark("Mission Lab programs run maneuvers and operate machinery using actual sensors and guidance tasks."), 100, ["precision_control"],
            ProgramCapability.FlightAutomation),
        Tech("experimental_tools", Loc.Mark("Experimental equipment"), Loc.Mark("Mechanisms"), Loc.Mark("Specialist cutting, beam and explosive equipment for advanced engineering experiments."), 130, ["mechanisms"]),
        Tech("interstellar", Loc.Mark("Interstellar expeditions"), Loc.Mark("Interstellar"), Loc.Mark("The Tern drive, exotic propellant and navigation beyond the home star enable sustained expeditions."), 650, ["nuclear_propulsion", "automation", "habitation"],
            ProgramCapability.ExoticPropellant, ProgramCapability.InterstellarTravel)
    ];
    /// <summary>
    /// A null prerequisite list becomes an empty one, and both lists are wrapped read-only.
    /// </summary>
    internal static ProgramResearchTechnology Tech(string id, string title, string branch, string description, int cost,
        string[]? prerequisites = null, params ProgramCapability[] capabilities)
        => new(id, title, branch, description, cost, Array.AsReadOnly(prerequisites ?? []), Array.AsReadOnly(capabilities));

    /// <summary>
    /// Guards reads and rebuilds of _stock.
    /// </summary>
    private static readonly object StockLock = new();
    /// <summary>
    /// Keeps the parts list reference next to the catalog built from it, so Stock can tell when
    /// StockAll has changed.
    /// </summary>
    private sealed record StockEntry(IReadOnlyList<PartDef> Parts, ProgramResearchCatalog Catalog);
    private static StockEntry? _stock;
    private const string ConfigurationSeparator = "#";
}
