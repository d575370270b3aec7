/*
 * Assembles the stock career-progression catalog from fixed tables of part choices. Each choice is
 * a part id with an optional variant string, a diameter and a size. Build hands the caller's parts
 * and missions to a CareerProgressionCatalog together with three tables kept here: variant
 * families, equivalent groups and research requirements. The family and group tables are built
 * once during type initialization and shared by every Build call. The requirement list is rebuilt
 * on each read by joining the hand-written stage table with colony rows generated by
 * RequirementsFor. The same id, variant, diameter and size values recur across these tables, so
 * editing one entry leaves its copies elsewhere unchanged.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>
/// Static class with no instance state. Its readonly tables are filled by their initializers in
/// declaration order: StageRequirements first, then VariantFamilies, then EquivalentGroups.
/// </summary>
internal static class StockCareerProgression
{
    /// <summary>
    /// XP cost for the largest group of StageRequirements rows: the 2.4 docking_port and
    /// probe_core, every habitat size, both rtg sizes, all exotic fuel_cell sizes, the 0.4 by 1.8
    /// solar_panel, and the single solar_array_wing, engine_phoenix and station rows.
    /// </summary>
    public const int JovianLargeHardwareResearchXp = 6_400;
    /// <summary>
    /// The lowest cost here, used only for the ladder, side_ladder and cargo_container rows in
    /// StageRequirements.
    /// </summary>
    public const int CrewAccessResearchXp = 800;
    /// <summary>
    /// Cost for the engine_harrier, command_cockpit, propeller_marine, jet_wing and jet_tail rows
    /// in StageRequirements.
    /// </summary>
    public const int AtmosphericCraftResearchXp = 2_400;
    /// <summary>
    /// Cost for the engine_shrike row and every tank_sphere and tank_toroid row in
    /// StageRequirements.
    /// </summary>
    public const int AdvancedStageResearchXp = 3_200;
    /// <summary>
    /// Used by ColonyRequirements for geo_scanner and deep_space_telescope. Equal in value to
    /// FuelCellResearchXp but a separate constant, so changing one leaves the other's parts
    /// unaffected.
    /// </summary>
    public const int SurveyResearchXp = 1_600;
    /// <summary>
    /// Applies only to the three plain fuel_cell sizes. The exotic variant at the same sizes costs
    /// JovianLargeHardwareResearchXp, four times as much (6,400 against 1,600).
    /// </summary>
    public const int FuelCellResearchXp = 1_600;
    /// <summary>
    /// Used for mining_rig, ground_anchor and all twelve material_bin choices (three grades times
    /// four sizes).
    /// </summary>
    public const int MiningResearchXp = 4_000;
    /// <summary>
    /// The highest cost here, used for every warehouse, fuel_depot and colony_launch_pad row in
    /// ColonyRequirements.
    /// </summary>
    public const int ColonyBaseResearchXp = 7_200;

    /// <summary>
    /// Each call passes the same shared VariantFamilies and EquivalentGroups instances but a newly
    /// built requirement list, because ResearchRequirements rebuilds on every read. Parts and
    /// missions are forwarded as given.
    /// </summary>
    public static CareerProgressionCatalog Build(
        IReadOnlyList<PartDef> parts,
        IReadOnlyList<MissionDef> missions) => new(
            parts,
            missions,
            VariantFamilies,
            EquivalentGroups,
            ResearchRequirements);

    /// <summary>
    /// Expression-bodied property, not a cached field: each read calls BuildResearchRequirements
    /// and returns a new list. Because it runs at read time rather than during field
    /// initialization, it always sees StageRequirements already filled, wherever that field is
    /// declared.
    /// </summary>
    private static IReadOnlyList<CareerPartChoiceResearchRequirement> ResearchRequirements =>
        BuildResearchRequirements();

    /// <summary>
    /// Returns a concrete List snapshot. AddRange enumerates the lazy colony sequence in full, so
    /// later reads of ResearchRequirements cannot see a partly built list.
    /// </summary>
    private static IReadOnlyList<CareerPartChoiceResearchRequirement> BuildResearchRequirements()
    {
        // Copies the stage rows first. The result holds the 49 stage requirements in table order,
        // followed by the 37 colony ones.
        var requirements = new List<CareerPartChoiceResearchRequirement>(StageRequirements);
        requirements.AddRange(ColonyRequirements());
        return requirements;
    }

    /// <summary>
    /// Generates research requirements for survey, mining and colony parts. Each id is expanded
    /// over its variants and sizes by RequirementsFor, and the sequences are chained with Concat;
    /// nothing is produced until the caller iterates.
    /// </summary>
    private static IEnumerable<CareerPartChoiceResearchRequirement> ColonyRequirements()
    {
        // Three grades for material_bin and warehouse. The null entry yields choices with no
        // variant, and the other two yield choices tagged with that grade.
        string?[] materialGrades = [null, "rare", "exotic"];
        // A single null entry, so RequirementsFor emits exactly one variant-less choice per size.
        string?[] noVariant = [null];
        // Trace: material_bin expands to 3 grades × 4 sizes = 12 choices, ordered null at 0.4,
        // 0.8, 1.6, 2.4, then rare at the same sizes, then exotic. Warehouse likewise gives 12,
        // colony_launch_pad 5 and fuel_depot 4, and each single-size id gives 1, for 37 in all.
        return RequirementsFor("geo_scanner", noVariant, SurveyResearchXp, (0.8, 0.8))
            .Concat(RequirementsFor("deep_space_telescope", noVariant, SurveyResearchXp, (0.8, 2.4)))
            .Concat(RequirementsFor("mining_rig", noVariant, MiningResearchXp, (1.6, 2.4)))
            .Concat(RequirementsFor("ground_anchor", noVariant, MiningResearchXp, (0.8, 0.8)))
            .Concat(RequirementsFor("material_bin", materialGrades, MiningResearchXp,
                (0.4, 0.4), (0.8, 0.8), (1.6, 1.6), (2.4, 2.4)))
            .Concat(RequirementsFor("warehouse", materialGrades, ColonyBaseResearchXp,
                (1.6, 1.6), (2.4, 2.4), (3.6, 2.4), (4.8, 3.2)))
            .Concat(RequirementsFor("fuel_depot", noVariant, ColonyBaseResearchXp,
                (1.6, 1.6), (2.4, 2.4), (3.6, 3.6), (4.8, 4.8)))
            .Concat(RequirementsFor("colony_launch_pad", noVariant, ColonyBaseResearchXp,
                (4.8, 0.4), (8, 0.6), (12, 0.8), (16, 0.8), (24, 1)));
    }

    /// <summary>
    /// Lazy iterator that yields one requirement per variant-size pair, all at the same xp. An
    /// empty variants or sizes array yields nothing. It is internal rather than private, so other
    /// code in the assembly can build requirement rows the same way.
    /// </summary>
    internal static IEnumerable<CareerPartChoiceResearchRequirement> RequirementsFor(
        string id,
        string?[] variants,
        int xp,
        params (double diameter, double size)[] sizes)
    {
        // Variant is the outer loop, so all sizes for one variant come before the next variant.
        // Each tuple's first value becomes the PartChoice diameter and its second the size.
        foreach (var variant in variants)
        foreach (var (diameter, size) in sizes)
            yield return new CareerPartChoiceResearchRequirement(new PartChoice(id, variant, diameter, size), xp);
    }

    /// <summary>
    /// Builds the variant-family table: each inner array lists choices that differ in dimensions.
    /// Every family lists its members in non-decreasing diameter and size. All families but the rcs
    /// one keep a single id and variant.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<PartChoice>> BuildVariantFamilies()
    {
        // Declared nullable and left unassigned until it is pointed at families below; from then
        // on both names refer to one list.
        List<IReadOnlyList<PartChoice>>? result;
        var families = new List<IReadOnlyList<PartChoice>>();
        // Seven docking_port sizes, the longest family in the table. Only the 2.4 by 0.6 member
        // carries a research requirement in StageRequirements.
        families.Add(Family(
            new PartChoice("docking_port", null, 0.4, 0.2),
            new PartChoice("docking_port", null, 0.8, 0.2),
            new PartChoice("docking_port", null, 1.6, 0.4),
            new PartChoice("docking_port", null, 2.4, 0.6),
            new PartChoice("docking_port", null, 3.6, 0.8),
            new PartChoice("docking_port", null, 5.2, 1),
            new PartChoice("docking_port", null, 8.8, 1.6)));
        families.Add(Family(
            new PartChoice("command_probe", null, 0.4, 0.4),
            new PartChoice("command_probe", null, 0.8, 0.6),
            new PartChoice("command_probe", null, 1.6, 1.2)));
        // Starts at 1.6, where command_probe ends. Its 2.4 member is gated by
        // JovianLargeHardwareResearchXp in StageRequirements.
        families.Add(Family(
            new PartChoice("probe_core", null, 1.6, 0.4),
            new PartChoice("probe_core", null, 2.4, 0.6),
            new PartChoice("probe_core", null, 3.6, 0.8),
            new PartChoice("probe_core", null, 5.2, 1.2),
            new PartChoice("probe_core", null, 8.8, 2)));
        families.Add(Family(
            new PartChoice("reaction_wheel", null, 1.6, 0.4),
            new PartChoice("reaction_wheel", null, 2.4, 0.6),
            new PartChoice("reaction_wheel", null, 3.6, 0.8),
            new PartChoice("reaction_wheel", null, 5.2, 1.2),
            new PartChoice("reaction_wheel", null, 8.8, 2.2)));
        // Separator size stays 0.2 at every diameter, and truss_separator below stays 0.6, so
        // these two families vary in diameter only.
        families.Add(Family(
            new PartChoice("separator", null, 1.6, 0.2),
            new PartChoice("separator", null, 2.4, 0.2),
            new PartChoice("separator", null, 3.6, 0.2),
            new PartChoice("separator", null, 5.2, 0.2),
            new PartChoice("separator", null, 8.8, 0.2)));
        families.Add(Family(
            new PartChoice("truss_separator", null, 1.6, 0.6),
            new PartChoice("truss_separator", null, 2.4, 0.6),
            new PartChoice("truss_separator", null, 3.6, 0.6),
            new PartChoice("truss_separator", null, 5.2, 0.6),
            new PartChoice("truss_separator", null, 8.8, 0.6)));
        // Decoupler size is four times its diameter at every step: 0.2 to 0.8, 0.4 to 1.6, 0.8 to
        // 3.2.
        families.Add(Family(
            new PartChoice("decoupler", null, 0.2, 0.8),
            new PartChoice("decoupler", null, 0.4, 1.6),
            new PartChoice("decoupler", null, 0.8, 3.2)));
        families.Add(Family(
            new PartChoice("heatshield", null, 1.6, 0.2),
            new PartChoice("heatshield", null, 2.4, 0.2),
            new PartChoice("heatshield", null, 3.6, 0.4),
            new PartChoice("heatshield", null, 5.2, 0.6),
            new PartChoice("heatshield", null, 8.8, 1)));
        families.Add(Family(
            new PartChoice("parachute", null, 0.4, 0.2),
            new PartChoice("parachute", null, 0.8, 0.4)));
        families.Add(Family(
            new PartChoice("landing_leg", null, 0.4, 0.4),
            new PartChoice("landing_leg", null, 0.8, 0.8),
            new PartChoice("landing_leg", null, 1.6, 1.6)));
        families.Add(Family(
            new PartChoice("landing_leg_mantis", null, 0.4, 0.4),
            new PartChoice("landing_leg_mantis", null, 0.6, 0.6),
            new PartChoice("landing_leg_mantis", null, 0.8, 0.8),
            new PartChoice("landing_leg_mantis", null, 1.6, 1.6)));
        families.Add(Family(
            new PartChoice("grid_fin", null, 1, 0.2),
            new PartChoice("grid_fin", null, 2, 0.4),
            new PartChoice("grid_fin", null, 4, 0.6)));
        // The plain wheel_rover and its hub variant form separate families. EquivalentGroups pairs
        // each plain size with the hub one step smaller, for example plain 0.8 with hub 0.6.
        families.Add(Family(
            new PartChoice("wheel_rover", null, 0.8, 0.8),
            new PartChoice("wheel_rover", null, 1.2, 1.2),
            new PartChoice("wheel_rover", null, 1.6, 1.6)));
        families.Add(Family(
            new PartChoice("wheel_rover", "hub", 0.6, 0.6),
            new PartChoice("wheel_rover", "hub", 0.8, 0.8),
            new PartChoice("wheel_rover", "hub", 1.2, 1.2)));
        // Solar panel members share diameters in pairs (0.2 and 0.4) and differ in size. The 0.4
        // by 1.8 member is gated in StageRequirements.
        families.Add(Family(
            new PartChoice("solar_panel", null, 0.2, 0.4),
            new PartChoice("solar_panel", null, 0.2, 0.6),
            new PartChoice("solar_panel", null, 0.4, 1.2),
            new PartChoice("solar_panel", null, 0.4, 1.8)));
        families.Add(Family(
            new PartChoice("rtg", null, 0.6, 0.8),
            new PartChoice("rtg", null, 0.6, 1.2)));
        families.Add(Family(
            new PartChoice("fuel_cell", null, 0.8, 0.4),
            new PartChoice("fuel_cell", null, 1.2, 0.6),
            new PartChoice("fuel_cell", null, 1.6, 0.8)));
        // Same three sizes as the plain fuel_cell family but with variant exotic, so it forms its
        // own family. Its members cost JovianLargeHardwareResearchXp instead of
        // FuelCellResearchXp.
        families.Add(Family(
            new PartChoice("fuel_cell", "exotic", 0.8, 0.4),
            new PartChoice("fuel_cell", "exotic", 1.2, 0.6),
            new PartChoice("fuel_cell", "exotic", 1.6, 0.8)));
        // Each corner's size equals its diameter. Each corner also joins the same-diameter truss
        // entries in EquivalentGroups.
        families.Add(Family(
            new PartChoice("truss_corner", null, 0.2, 0.2),
            new PartChoice("truss_corner", null, 0.4, 0.4),
            new PartChoice("truss_corner", null, 0.8, 0.8),
            new PartChoice("truss_corner", null, 1.6, 1.6)));
        // Four truss families follow, one per fixed size (0.2, 0.4, 0.8 and 1.6), each doubling
        // its diameter over five steps. EquivalentGroups regroups these same 20 choices by
        // diameter instead.
        families.Add(Family(
            new PartChoice("truss", null, 0.2, 0.2),
            new PartChoice("truss", null, 0.4, 0.2),
            new PartChoice("truss", null, 0.8, 0.2),
            new PartChoice("truss", null, 1.6, 0.2),
            new PartChoice("truss", null, 3.2, 0.2)));
        families.Add(Family(
            new PartChoice("truss", null, 0.4, 0.4),
            new PartChoice("truss", null, 0.8, 0.4),
            new PartChoice("truss", null, 1.6, 0.4),
            new PartChoice("truss", null, 3.2, 0.4),
            new PartChoice("truss", null, 6.4, 0.4)));
        families.Add(Family(
            new PartChoice("truss", null, 0.8, 0.8),
            new PartChoice("truss", null, 1.6, 0.8),
            new PartChoice("truss", null, 3.2, 0.8),
            new PartChoice("truss", null, 6.4, 0.8),
            new PartChoice("truss", null, 12.8, 0.8)));
        families.Add(Family(
            new PartChoice("truss", null, 1.6, 1.6),
            new PartChoice("truss", null, 3.2, 1.6),
            new PartChoice("truss", null, 6.4, 1.6),
            new PartChoice("truss", null, 12.8, 1.6),
            new PartChoice("truss", null, 25.6, 1.6)));
        // The one family that mixes two ids, rcs_2_3 and rcs_4_4.
        families.Add(Family(
            new PartChoice("rcs_2_3", null, 0.4, 0.6),
            new PartChoice("rcs_4_4", null, 0.8, 0.8)));
        families.Add(Family(
            new PartChoice("joint_revolute", null, 0.4, 0.4),
            new PartChoice("joint_revolute", null, 0.8, 0.8),
            new PartChoice("joint_revolute", null, 1.6, 1.6),
            new PartChoice("joint_revolute", null, 3.2, 3.2)));
        families.Add(Family(
            new PartChoice("piston", null, 0.2, 1),
            new PartChoice("piston", null, 0.4, 1),
            new PartChoice("piston", null, 0.8, 1.6),
            new PartChoice("piston", null, 1.6, 3.2)));
        families.Add(Family(
            new PartChoice("drill", null, 0.6, 1),
            new PartChoice("drill", null, 1.2, 1.6),
            new PartChoice("drill", null, 2.4, 2.4)));
        families.Add(Family(
            new PartChoice("laser_cannon", null, 0.2, 1),
            new PartChoice("laser_cannon", null, 0.4, 2),
            new PartChoice("laser_cannon", null, 0.8, 4)));
        families.Add(Family(
            new PartChoice("wave_motion_gun", null, 0.8, 2),
            new PartChoice("wave_motion_gun", null, 1.6, 4),
            new PartChoice("wave_motion_gun", null, 2.4, 6)));
        families.Add(Family(
            new PartChoice("flotation_block", null, 0.8, 0.8),
            new PartChoice("flotation_block", null, 1.6, 0.8)));
        families.Add(Family(
            new PartChoice("pontoon", null, 4, 0.8),
            new PartChoice("pontoon", null, 8, 1.2)));
        // Six members. Diameter doubles up to 25.6 and then grows by half again to 38.4, while
        // size stays 1.25 times diameter throughout (2 at 1.6, 48 at 38.4).
        families.Add(Family(
            new PartChoice("balloon", null, 1.6, 2),
            new PartChoice("balloon", null, 3.2, 4),
            new PartChoice("balloon", null, 6.4, 8),
            new PartChoice("balloon", null, 12.8, 16),
            new PartChoice("balloon", null, 25.6, 32),
            new PartChoice("balloon", null, 38.4, 48)));
        families.Add(Family(
            new PartChoice("rope", null, 1, 0.2),
            new PartChoice("rope", null, 4, 0.2),
            new PartChoice("rope", null, 12, 0.2)));
        families.Add(Family(
            new PartChoice("battery_slim", null, 1.6, 0.4),
            new PartChoice("battery_slim", null, 2.4, 0.6),
            new PartChoice("battery_slim", null, 3.6, 0.8),
            new PartChoice("battery_slim", null, 5.2, 1.2),
            new PartChoice("battery_slim", null, 8.8, 2.2)));
        families.Add(Family(
            new PartChoice("battery_deep", null, 1.6, 0.8),
            new PartChoice("battery_deep", null, 2.4, 1.2),
            new PartChoice("battery_deep", null, 3.6, 1.8),
            new PartChoice("battery_deep", null, 5.2, 2.6),
            new PartChoice("battery_deep", null, 8.8, 4.4)));
        // All five habitat sizes are gated by JovianLargeHardwareResearchXp in StageRequirements.
        families.Add(Family(
            new PartChoice("habitat", null, 1.6, 1.2),
            new PartChoice("habitat", null, 2.4, 1.6),
            new PartChoice("habitat", null, 3.6, 2.4),
            new PartChoice("habitat", null, 5.2, 3.2),
            new PartChoice("habitat", null, 8.8, 4.8)));

        // From here on, entries are added through result, which is the same list object as
        // families. The final order is therefore simply the order of the Add calls.
        result = families;
        // Five fuel_tank families follow, one per shape across diameters 1.6 to 8.8. The second
        // through fifth keep size at exactly 0.5, 1, 2 and 4 times diameter, and this first one
        // runs 0.4, 0.6, 1, 1.4, 2.2. EquivalentGroups regroups the same 25 choices by diameter;
        // for example, its 2.4 group takes one member from each family: 0.6, 1.2, 2.4, 4.8, 9.6.
        result.Add(Family(
            new PartChoice("fuel_tank", null, 1.6, 0.4),
            new PartChoice("fuel_tank", null, 2.4, 0.6),
            new PartChoice("fuel_tank", null, 3.6, 1),
            new PartChoice("fuel_tank", null, 5.2, 1.4),
            new PartChoice("fuel_tank", null, 8.8, 2.2)));
        result.Add(Family(
            new PartChoice("fuel_tank", null, 1.6, 0.8),
            new PartChoice("fuel_tank", null, 2.4, 1.2),
            new PartChoice("fuel_tank", null, 3.6, 1.8),
            new PartChoice("fuel_tank", null, 5.2, 2.6),
            new PartChoice("fuel_tank", null, 8.8, 4.4)));
        result.Add(Family(
            new PartChoice("fuel_tank", null, 1.6, 1.6),
            new PartChoice("fuel_tank", null, 2.4, 2.4),
            new PartChoice("fuel_tank", null, 3.6, 3.6),
            new PartChoice("fuel_tank", null, 5.2, 5.2),
            new PartChoice("fuel_tank", null, 8.8, 8.8)));
        result.Add(Family(
            new PartChoice("fuel_tank", null, 1.6, 3.2),
            new PartChoice("fuel_tank", null, 2.4, 4.8),
            new PartChoice("fuel_tank", null, 3.6, 7.2),
            new PartChoice("fuel_tank", null, 5.2, 10.4),
            new PartChoice("fuel_tank", null, 8.8, 17.6)));
        result.Add(Family(
            new PartChoice("fuel_tank", null, 1.6, 6.4),
            new PartChoice("fuel_tank", null, 2.4, 9.6),
            new PartChoice("fuel_tank", null, 3.6, 14.4),
            new PartChoice("fuel_tank", null, 5.2, 20.8),
            new PartChoice("fuel_tank", null, 8.8, 35.2)));
        // Five fairing_body families, one per fixed size from 0.2 to 3.2, each spanning diameters
        // 2 to 9.2. The fairing_base and fairing_nosecone families that follow use the same
        // diameters with sizes that grow alongside.
        result.Add(Family(
            new PartChoice("fairing_body", null, 2, 0.2),
            new PartChoice("fairing_body", null, 2.8, 0.2),
            new PartChoice("fairing_body", null, 4, 0.2),
            new PartChoice("fairing_body", null, 5.6, 0.2),
            new PartChoice("fairing_body", null, 9.2, 0.2)));
        result.Add(Family(
            new PartChoice("fairing_body", null, 2, 0.4),
            new PartChoice("fairing_body", null, 2.8, 0.4),
            new PartChoice("fairing_body", null, 4, 0.4),
            new PartChoice("fairing_body", null, 5.6, 0.4),
            new PartChoice("fairing_body", null, 9.2, 0.4)));
        result.Add(Family(
            new PartChoice("fairing_body", null, 2, 0.8),
            new PartChoice("fairing_body", null, 2.8, 0.8),
            new PartChoice("fairing_body", null, 4, 0.8),
            new PartChoice("fairing_body", null, 5.6, 0.8),
            new PartChoice("fairing_body", null, 9.2, 0.8)));
        result.Add(Family(
            new PartChoice("fairing_body", null, 2, 1.6),
            new PartChoice("fairing_body", null, 2.8, 1.6),
            new PartChoice("fairing_body", null, 4, 1.6),
            new PartChoice("fairing_body", null, 5.6, 1.6),
            new PartChoice("fairing_body", null, 9.2, 1.6)));
        result.Add(Family(
            new PartChoice("fairing_body", null, 2, 3.2),
            new PartChoice("fairing_body", null, 2.8, 3.2),
            new PartChoice("fairing_body", null, 4, 3.2),
            new PartChoice("fairing_body", null, 5.6, 3.2),
            new PartChoice("fairing_body", null, 9.2, 3.2)));
        result.Add(Family(
            new PartChoice("fairing_base", null, 2, 0.8),
            new PartChoice("fairing_base", null, 2.8, 1.2),
            new PartChoice("fairing_base", null, 4, 1.6),
            new PartChoice("fairing_base", null, 5.6, 2.2),
            new PartChoice("fairing_base", null, 9.2, 3.6)));
        result.Add(Family(
            new PartChoice("fairing_nosecone", null, 2, 2.4),
            new PartChoice("fairing_nosecone", null, 2.8, 3.4),
            new PartChoice("fairing_nosecone", null, 4, 4.8),
            new PartChoice("fairing_nosecone", null, 5.6, 6.8),
            new PartChoice("fairing_nosecone", null, 9.2, 11)));
        // The fin, fin_delta, fin_delta_clip, fin_delta_tall, fin_raked, fin_tail, stabilizer and
        // wing families share the size ladder 1.6, 2.4, 3.6, 5.2, 8.8 and differ only in their
        // diameters.
        result.Add(Family(
            new PartChoice("fin", null, 0.8, 1.6),
            new PartChoice("fin", null, 1.2, 2.4),
            new PartChoice("fin", null, 1.8, 3.6),
            new PartChoice("fin", null, 2.6, 5.2),
            new PartChoice("fin", null, 4.4, 8.8)));
        result.Add(Family(
            new PartChoice("fin_delta", null, 1, 1.6),
            new PartChoice("fin_delta", null, 1.4, 2.4),
            new PartChoice("fin_delta", null, 2.2, 3.6),
            new PartChoice("fin_delta", null, 3.2, 5.2),
            new PartChoice("fin_delta", null, 5.4, 8.8)));
        result.Add(Family(
            new PartChoice("fin_delta_clip", null, 1, 1.6),
            new PartChoice("fin_delta_clip", null, 1.4, 2.4),
            new PartChoice("fin_delta_clip", null, 2.2, 3.6),
            new PartChoice("fin_delta_clip", null, 3.2, 5.2),
            new PartChoice("fin_delta_clip", null, 5.4, 8.8)));
        result.Add(Family(
            new PartChoice("fin_delta_tall", null, 1, 1.6),
            new PartChoice("fin_delta_tall", null, 1.6, 2.4),
            new PartChoice("fin_delta_tall", null, 2.4, 3.6),
            new PartChoice("fin_delta_tall", null, 3.4, 5.2),
            new PartChoice("fin_delta_tall", null, 5.8, 8.8)));
        result.Add(Family(
            new PartChoice("fin_raked", null, 1, 1.6),
            new PartChoice("fin_raked", null, 1.6, 2.4),
            new PartChoice("fin_raked", null, 2.4, 3.6),
            new PartChoice("fin_raked", null, 3.4, 5.2),
            new PartChoice("fin_raked", null, 5.6, 8.8)));
        result.Add(Family(
            new PartChoice("fin_tail", null, 0.8, 1.6),
            new PartChoice("fin_tail", null, 1.2, 2.4),
            new PartChoice("fin_tail", null, 1.8, 3.6),
            new PartChoice("fin_tail", null, 2.6, 5.2),
            new PartChoice("fin_tail", null, 4.4, 8.8)));
        result.Add(Family(
            new PartChoice("stabilizer", null, 1.2, 1.6),
            new PartChoice("stabilizer", null, 1.8, 2.4),
            new PartChoice("stabilizer", null, 2.8, 3.6),
            new PartChoice("stabilizer", null, 4, 5.2),
            new PartChoice("stabilizer", null, 6.6, 8.8)));
        result.Add(Family(
            new PartChoice("wing", null, 0.4, 1.6),
            new PartChoice("wing", null, 0.6, 2.4),
            new PartChoice("wing", null, 0.8, 3.6),
            new PartChoice("wing", null, 1.2, 5.2),
            new PartChoice("wing", null, 2.2, 8.8)));
        result.Add(Family(
            new PartChoice("nosecone", null, 1.6, 2.4),
            new PartChoice("nosecone", null, 2.4, 3.6),
            new PartChoice("nosecone", null, 3.6, 5.4),
            new PartChoice("nosecone", null, 5.2, 7.8),
            new PartChoice("nosecone", null, 8.8, 13.2)));
        result.Add(Family(
            new PartChoice("half_nosecone", null, 0.8, 2.4),
            new PartChoice("half_nosecone", null, 1.2, 3.6),
            new PartChoice("half_nosecone", null, 1.8, 5.4),
            new PartChoice("half_nosecone", null, 2.6, 7.8),
            new PartChoice("half_nosecone", null, 4.4, 13.2)));
        result.Add(Family(
            new PartChoice("nosecone_pointed", null, 1.6, 2.4),
            new PartChoice("nosecone_pointed", null, 2.4, 3.6),
            new PartChoice("nosecone_pointed", null, 3.6, 5.4),
            new PartChoice("nosecone_pointed", null, 5.2, 7.8),
            new PartChoice("nosecone_pointed", null, 8.8, 13.2)));
        result.Add(Family(
            new PartChoice("half_nosecone_pointed", null, 0.8, 2.4),
            new PartChoice("half_nosecone_pointed", null, 1.2, 3.6),
            new PartChoice("half_nosecone_pointed", null, 1.8, 5.4),
            new PartChoice("half_nosecone_pointed", null, 2.6, 7.8),
            new PartChoice("half_nosecone_pointed", null, 4.4, 13.2)));
        // Adds six families in this order: material_bin then warehouse for null, then for rare,
        // then for exotic. The grade list and sizes match the material_bin and warehouse expansion
        // in ColonyRequirements.
        foreach (var grade in new string?[] { null, "rare", "exotic" })
        {
            result.Add(Family(
                new PartChoice("material_bin", grade, 0.4, 0.4),
                new PartChoice("material_bin", grade, 0.8, 0.8),
                new PartChoice("material_bin", grade, 1.6, 1.6),
                new PartChoice("material_bin", grade, 2.4, 2.4)));
            result.Add(Family(
                new PartChoice("warehouse", grade, 1.6, 1.6),
                new PartChoice("warehouse", grade, 2.4, 2.4),
                new PartChoice("warehouse", grade, 3.6, 2.4),
                new PartChoice("warehouse", grade, 4.8, 3.2)));
        }

        // Same four sizes as the fuel_depot rows in ColonyRequirements.
        result.Add(Family(
            new PartChoice("fuel_depot", null, 1.6, 1.6),
            new PartChoice("fuel_depot", null, 2.4, 2.4),
            new PartChoice("fuel_depot", null, 3.6, 3.6),
            new PartChoice("fuel_depot", null, 4.8, 4.8)));
        // Same five sizes as the colony_launch_pad rows in ColonyRequirements. Diameter climbs
        // from 4.8 to 24 while size stays at 1 or below.
        result.Add(Family(
            new PartChoice("colony_launch_pad", null, 4.8, 0.4),
            new PartChoice("colony_launch_pad", null, 8, 0.6),
            new PartChoice("colony_launch_pad", null, 12, 0.8),
            new PartChoice("colony_launch_pad", null, 16, 0.8),
            new PartChoice("colony_launch_pad", null, 24, 1)));
        // Returns the list that VariantFamilies stores, so this builder runs once per type
        // initialization.
        return result;
    }

    /// <summary>
    /// Returns the params array itself, so each call yields one new array holding its arguments in
    /// order; with no arguments it is empty. The array converts implicitly to
    /// IReadOnlyList&lt;PartChoice&gt;, so every table can store it directly.
    /// </summary>
    private static PartChoice[] Family(params PartChoice[] ids) => ids;

    /// <summary>
    /// 49 hand-listed rows, each tying one exact choice to an XP constant. Several repeat choices
    /// from VariantFamilies, such as every habitat member. Others name ids that appear in no family
    /// here, such as ladder or tank_sphere.
    /// </summary>
    private static readonly CareerPartChoiceResearchRequirement[] StageRequirements =
    [
        new(new PartChoice("docking_port", null, 2.4, 0.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("probe_core", null, 2.4, 0.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("habitat", null, 1.6, 1.2), JovianLargeHardwareResearchXp),
        new(new PartChoice("habitat", null, 2.4, 1.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("habitat", null, 3.6, 2.4), JovianLargeHardwareResearchXp),
        new(new PartChoice("habitat", null, 5.2, 3.2), JovianLargeHardwareResearchXp),
        new(new PartChoice("habitat", null, 8.8, 4.8), JovianLargeHardwareResearchXp),
        new(new PartChoice("rtg", null, 0.6, 0.8), JovianLargeHardwareResearchXp),
        new(new PartChoice("rtg", null, 0.6, 1.2), JovianLargeHardwareResearchXp),
        new(new PartChoice("fuel_cell", null, 0.8, 0.4), FuelCellResearchXp),
        new(new PartChoice("fuel_cell", null, 1.2, 0.6), FuelCellResearchXp),
        new(new PartChoice("fuel_cell", null, 1.6, 0.8), FuelCellResearchXp),
        new(new PartChoice("fuel_cell", "exotic", 0.8, 0.4), JovianLargeHardwareResearchXp),
        new(new PartChoice("fuel_cell", "exotic", 1.2, 0.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("fuel_cell", "exotic", 1.6, 0.8), JovianLargeHardwareResearchXp),
        new(new PartChoice("solar_panel", null, 0.4, 1.8), JovianLargeHardwareResearchXp),
        new(new PartChoice("solar_array_wing", null, 1, 4.8), JovianLargeHardwareResearchXp),
        new(new PartChoice("engine_phoenix", null, 1.6, 3.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("station_cupola", null, 1.6, 1.2), JovianLargeHardwareResearchXp),
        new(new PartChoice("station_airlock", null, 1.6, 1.6), JovianLargeHardwareResearchXp),
        new(new PartChoice("station_greenhouse", null, 2.4, 2.4), JovianLargeHardwareResearchXp),
        new(new PartChoice("ladder", null, 0.4, 1.6), CrewAccessResearchXp),
        new(new PartChoice("ladder", null, 0.4, 3.2), CrewAccessResearchXp),
        new(new PartChoice("ladder", null, 0.4, 6.4), CrewAccessResearchXp),
        new(new PartChoice("side_ladder", null, 0.2, 1.6), CrewAccessResearchXp),
        new(new PartChoice("side_ladder", null, 0.2, 3.2), CrewAccessResearchXp),
        new(new PartChoice("side_ladder", null, 0.2, 6.4), CrewAccessResearchXp),
        new(new PartChoice("cargo_container", null, 0.8, 0.8), CrewAccessResearchXp),
        new(new PartChoice("cargo_container", null, 1.6, 1.6), CrewAccessResearchXp),
        new(new PartChoice("cargo_container", null, 2.4, 2.4), CrewAccessResearchXp),
        new(new PartChoice("engine_harrier", null, 1.6, 3.2), AtmosphericCraftResearchXp),
        new(new PartChoice("command_cockpit", null, 1.6, 3.2), AtmosphericCraftResearchXp),
        new(new PartChoice("propeller_marine", null, 0.8, 1.0), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_wing", null, 0.4, 2.4), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_wing", null, 0.6, 3.6), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_wing", null, 0.8, 5.2), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_tail", null, 1.2, 1.6), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_tail", null, 1.8, 2.4), AtmosphericCraftResearchXp),
        new(new PartChoice("jet_tail", null, 2.8, 3.6), AtmosphericCraftResearchXp),
        new(new PartChoice("engine_shrike", null, 2.4, 2), AdvancedStageResearchXp),
        new(new PartChoice("tank_sphere", null, 0.8, 0.8), AdvancedStageResearchXp),
        new(new PartChoice("tank_sphere", null, 1.6, 1.6), AdvancedStageResearchXp),
        new(new PartChoice("tank_toroid", null, 2.4, 0.8), AdvancedStageResearchXp),
        new(new PartChoice("tank_sphere", null, 2.4, 2.4), AdvancedStageResearchXp),
        new(new PartChoice("tank_sphere", null, 3.6, 3.6), AdvancedStageResearchXp),
        new(new PartChoice("tank_sphere", null, 5.2, 5.2), AdvancedStageResearchXp),
        new(new PartChoice("tank_toroid", null, 1.6, 0.6), AdvancedStageResearchXp),
        new(new PartChoice("tank_toroid", null, 3.6, 1.2), AdvancedStageResearchXp),
        new(new PartChoice("tank_toroid", null, 5.2, 1.8), AdvancedStageResearchXp)
    ];

    /// <summary>
    /// Filled once during type initialization by BuildVariantFamilies; every Build call passes this
    /// same instance.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<PartChoice>> VariantFamilies = BuildVariantFamilies();

    /// <summary>
    /// Groups that cut across VariantFamilies: each gathers choices sharing one diameter, or for
    /// rovers a plain size with a hub size, instead of one shape across diameters. Every fuel_tank,
    /// truss and truss_corner choice in the families appears in exactly one group here, and the
    /// 25.6 group holds a single truss. Example: truss 1.6 by 0.4 sits in the 0.4-size family and
    /// in the 1.6-diameter group beside four other choices.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<PartChoice>> EquivalentGroups = new[]
    {
        Family(
            new PartChoice("wheel_rover", null, 0.8, 0.8),
            new PartChoice("wheel_rover", "hub", 0.6, 0.6)),
        Family(
            new PartChoice("wheel_rover", null, 1.2, 1.2),
            new PartChoice("wheel_rover", "hub", 0.8, 0.8)),
        Family(
            new PartChoice("wheel_rover", null, 1.6, 1.6),
            new PartChoice("wheel_rover", "hub", 1.2, 1.2)),
        Family(
            new PartChoice("fuel_tank", null, 1.6, 0.4),
            new PartChoice("fuel_tank", null, 1.6, 0.8),
            new PartChoice("fuel_tank", null, 1.6, 1.6),
            new PartChoice("fuel_tank", null, 1.6, 3.2),
            new PartChoice("fuel_tank", null, 1.6, 6.4)),
        Family(
            new PartChoice("fuel_tank", null, 2.4, 0.6),
            new PartChoice("fuel_tank", null, 2.4, 1.2),
            new PartChoice("fuel_tank", null, 2.4, 2.4),
            new PartChoice("fuel_tank", null, 2.4, 4.8),
            new PartChoice("fuel_tank", null, 2.4, 9.6)),
        Family(
            new PartChoice("fuel_tank", null, 3.6, 1),
            new PartChoice("fuel_tank", null, 3.6, 1.8),
            new PartChoice("fuel_tank", null, 3.6, 3.6),
            new PartChoice("fuel_tank", null, 3.6, 7.2),
            new PartChoice("fuel_tank", null, 3.6, 14.4)),
        Family(
            new PartChoice("fuel_tank", null, 5.2, 1.4),
            new PartChoice("fuel_tank", null, 5.2, 2.6),
            new PartChoice("fuel_tank", null, 5.2, 5.2),
            new PartChoice("fuel_tank", null, 5.2, 10.4),
            new PartChoice("fuel_tank", null, 5.2, 20.8)),
        Family(
            new PartChoice("fuel_tank", null, 8.8, 2.2),
            new PartChoice("fuel_tank", null, 8.8, 4.4),
            new PartChoice("fuel_tank", null, 8.8, 8.8),
            new PartChoice("fuel_tank", null, 8.8, 17.6),
            new PartChoice("fuel_tank", null, 8.8, 35.2)),
        Family(
            new PartChoice("truss", null, 0.2, 0.2),
            new PartChoice("truss_corner", null, 0.2, 0.2)),
        Family(
            new PartChoice("truss", null, 0.4, 0.2),
            new PartChoice("truss", null, 0.4, 0.4),
            new PartChoice("truss_corner", null, 0.4, 0.4)),
        Family(
            new PartChoice("truss", null, 0.8, 0.2),
            new PartChoice("truss", null, 0.8, 0.4),
            new PartChoice("truss", null, 0.8, 0.8),
            new PartChoice("truss_corner", null, 0.8, 0.8)),
        Family(
            new PartChoice("truss", null, 1.6, 0.2),
            new PartChoice("truss", null, 1.6, 0.4),
            new PartChoice("truss", null, 1.6, 0.8),
            new PartChoice("truss", null, 1.6, 1.6),
            new PartChoice("truss_corner", null, 1.6, 1.6)),
        Family(
            new PartChoice("truss", null, 3.2, 0.2),
            new PartChoice("truss", null, 3.2, 0.4),
            new PartChoice("truss", null, 3.2, 0.8),
            new PartChoice("truss", null, 3.2, 1.6)),
        Family(
            new PartChoice("truss", null, 6.4, 0.4),
            new PartChoice("truss", null, 6.4, 0.8),
            new PartChoice("truss", null, 6.4, 1.6)),
        Family(
            new PartChoice("truss", null, 12.8, 0.8),
            new PartChoice("truss", null, 12.8, 1.6)),
        Family(
            new PartChoice("truss", null, 25.6, 1.6))
    };
}
