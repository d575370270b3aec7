/*
 * Maps career mission ids to fixed lists of part choices: the parts each mission's craft uses, and
 * for a few missions extra parts granted on top of those. UsedParts looks an id up in the first
 * table and gives an empty list for ids it does not hold. RewardParts starts from that same list
 * and, when the second table also holds the id, returns a new array with the extra parts placed
 * after the used ones. Both tables are filled once, when the class is first used, and nothing here
 * changes them afterwards, so the two methods can be called in any order and any number of times.
 * Lookups compare ids ordinally, so an id must match exactly, including case.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// <summary>
/// Has no mutable state; its results depend only on the mission id passed in and the two tables
/// below.
/// </summary>
internal static class StockCareerMissionHardware
{
    /// <summary>
    /// Each entry gives a part id, then null, then two numbers; every entry in both tables passes
    /// null as the second argument. The same part id can appear more than once in a mission with
    /// different numbers. For example, orbital_handshake lists fuel_tank with (1.6, 0.4), (1.6,
    /// 6.4) and (2.4, 4.8), so an entry is told apart by all its values, not by its id alone. The
    /// initializer sets keys through the indexer, so repeating a mission key would not throw; the
    /// later list would replace the earlier one without notice.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PartChoice[]> UsedByMission =
        new Dictionary<string, PartChoice[]>(StringComparer.Ordinal)
        {
            ["make_it_yours"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_kestrel", null, 1.6, 2.0),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("parachute", null, 0.4, 0.2)),
            ["two_stage_flight"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fin_raked", null, 1.6, 2.4),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["clean_break"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["sideways_is_up"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("reaction_wheel", null, 1.6, 0.4)),
            ["fire_and_water"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_vernier", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 0.4),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["your_first_orbit"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fin", null, 0.8, 1.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["orbital_handshake"] = Parts(
                new PartChoice("command_pallas", null, 2.4, 2.0),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 0.4),
                new PartChoice("fuel_tank", null, 1.6, 6.4),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("probe_core", null, 1.6, 0.4),
                new PartChoice("rcs_2_3", null, 0.4, 0.6)),
            ["electricity"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_kestrel", null, 1.6, 2.0),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["moonbound"] = Parts(
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.4, 0.4),
                new PartChoice("truss_corner", null, 0.2, 0.2)),
            ["long_approach"] = Parts(
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("fuel_tank", null, 1.6, 0.4),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6)),
            ["first_eva"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_vernier", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 0.8),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("separator", null, 1.6, 0.2),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["lunar_return_burnup"] = Parts(
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.4, 0.4),
                new PartChoice("truss_corner", null, 0.2, 0.2)),
            ["separate_launch_docking"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fin", null, 0.8, 1.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["guided_moon_landing"] = Parts(
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("landing_leg", null, 0.4, 0.4),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.4, 0.4),
                new PartChoice("truss_corner", null, 0.2, 0.2)),
            ["lunar_refueling"] = Parts(
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 0.4),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("fuel_tank", null, 1.6, 6.4),
                new PartChoice("landing_leg", null, 0.4, 0.4),
                new PartChoice("probe_core", null, 1.6, 0.4),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.8, 0.8),
                new PartChoice("truss_corner", null, 0.4, 0.4)),
            ["venus_transfer"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.4, 0.4)),
            ["venus_probe"] = Parts(
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fairing_base", null, 2.0, 0.8),
                new PartChoice("fairing_body", null, 2.0, 1.6),
                new PartChoice("fairing_nosecone", null, 2.0, 2.4),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("probe_ishtar", null, 1.6, 1.4)),
            ["venus_return"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("separator", null, 1.6, 0.2),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["venus_orbit_docking"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("decoupler", null, 0.2, 0.8),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fin", null, 0.8, 1.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["mars_transfer"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("truss", null, 0.4, 0.4)),
            ["mars_probe_rover"] = Parts(
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 1.6, 0.8),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("probe_core", null, 2.4, 0.6),
                new PartChoice("separator", null, 1.6, 0.2),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("wheel_rover", null, 0.8, 0.8)),
            ["mars_ascent_return"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("heatshield", null, 1.6, 0.2),
                new PartChoice("landing_leg", null, 0.4, 0.4),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("separator", null, 1.6, 0.2),
                new PartChoice("separator", null, 2.4, 0.2),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["mars_orbit_docking"] = Parts(
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("decoupler", null, 0.2, 0.8),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk", null, 1.6, 2.0),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fin", null, 0.8, 1.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("separator", null, 1.6, 0.2)),
            ["jupiter_refueling_transfer"] = Parts(
                new PartChoice("battery_slim", null, 2.4, 0.6),
                new PartChoice("docking_port", null, 2.4, 0.6),
                new PartChoice("engine_peregrine", null, 2.4, 2.8),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("probe_core", null, 2.4, 0.6),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["io_to_ganymede"] = Parts(
                new PartChoice("battery_slim", null, 2.4, 0.6),
                new PartChoice("docking_port", null, 2.4, 0.6),
                new PartChoice("engine_peregrine", null, 2.4, 2.8),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("landing_leg", null, 0.4, 0.4),
                new PartChoice("probe_core", null, 2.4, 0.6),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
            ["io_surface_link"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_hawk_v", null, 1.6, 2.6),
                new PartChoice("fairing_body", null, 4.0, 1.6),
                new PartChoice("fuel_tank", null, 1.6, 3.2),
                new PartChoice("landing_leg", null, 0.4, 0.4),
                new PartChoice("probe_core", null, 1.6, 0.4),
                new PartChoice("reaction_wheel", null, 1.6, 0.4),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("wheel_rover", null, 0.8, 0.8)),
            ["maiden_flight"] = Parts(
                new PartChoice("battery_slim", null, 1.6, 0.4),
                new PartChoice("engine_ion", null, 0.8, 0.4),
                new PartChoice("probe_core", null, 1.6, 0.4),
                new PartChoice("propeller_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6),
                new PartChoice("stabilizer", null, 1.2, 1.6),
                new PartChoice("truss", null, 3.2, 0.2),
                new PartChoice("truss", null, 0.2, 0.2),
                new PartChoice("truss", null, 0.4, 0.2),
                new PartChoice("truss", null, 0.8, 0.2),
                new PartChoice("truss_corner", null, 0.2, 0.2),
                new PartChoice("wheel_rover", null, 0.8, 0.8),
                new PartChoice("wing", null, 0.8, 3.6)),
            ["harbor_run"] = Parts(
                new PartChoice("battery_deep", null, 1.6, 0.8),
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("pontoon", null, 8.0, 1.2),
                new PartChoice("propeller_2_3", null, 0.4, 0.6),
                new PartChoice("reaction_wheel", null, 3.6, 0.8),
                new PartChoice("solar_panel", null, 0.4, 1.2),
                new PartChoice("truss", null, 0.4, 0.4),
                new PartChoice("truss", null, 6.4, 0.8),
                new PartChoice("truss", null, 0.8, 0.8),
                new PartChoice("truss_corner", null, 0.8, 0.8)),
            ["mars_breakdown_drill"] = Parts(
                new PartChoice("battery_slim", null, 1.6, 0.4),
                new PartChoice("command_probe", null, 0.8, 0.6),
                new PartChoice("command_vesta", null, 1.6, 1.6),
                new PartChoice("flight_termination_system", null, 0.8, 0.4),
                new PartChoice("flotation_block", null, 1.6, 0.8),
                new PartChoice("parachute", null, 0.4, 0.2),
                new PartChoice("reaction_wheel", null, 3.6, 0.8),
                new PartChoice("solar_panel", null, 0.4, 1.2),
                new PartChoice("truss", null, 0.4, 0.4),
                new PartChoice("truss", null, 3.2, 0.2),
                new PartChoice("truss", null, 0.8, 0.4),
                new PartChoice("truss", null, 0.8, 0.8),
                new PartChoice("truss", null, 1.6, 0.2),
                new PartChoice("truss_corner", null, 0.2, 0.2),
                new PartChoice("truss_corner", null, 0.4, 0.4),
                new PartChoice("truss_corner", null, 0.8, 0.8),
                new PartChoice("wheel_rover", null, 1.2, 1.2)),
            ["terminal_descent"] = Parts(
                new PartChoice("battery_slim", null, 2.4, 0.6),
                new PartChoice("command_pallas", null, 2.4, 2.0),
                new PartChoice("docking_port", null, 0.8, 0.2),
                new PartChoice("engine_kite", null, 0.8, 1.2),
                new PartChoice("fuel_tank", null, 2.4, 2.4),
                new PartChoice("landing_leg", null, 0.8, 0.8),
                new PartChoice("rcs_2_3", null, 0.4, 0.6),
                new PartChoice("solar_panel", null, 0.2, 0.6)),
        };

    /// <summary>
    /// Holds parts that RewardParts adds after a mission's used parts. All four keys here also
    /// appear in UsedByMission. An id found only here would still get a reward list, made of just
    /// these extras, because UsedParts gives an empty list for it. Entries are appended as they
    /// are, without checking for overlap. For venus_probe, fairing_body with (2.0, 1.6) is in both
    /// tables, so its reward list of 6 + 15 = 21 entries holds that choice twice. The other fifteen
    /// entries vary the two numbers of fairing_body over 2.0, 2.8 and 4.0 paired with 0.2 through
    /// 3.2.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PartChoice[]> ExplicitRewardExceptions =
        new Dictionary<string, PartChoice[]>(StringComparer.Ordinal)
        {
            ["first_eva"] = Parts(
                new PartChoice("astronaut", null, 0.8, 1.8)),
            ["mars_probe_rover"] = Parts(
                new PartChoice("rover_seat", null, 0.8, 0.8)),
            ["your_first_orbit"] = Parts(
                new PartChoice("command_pallas", null, 2.4, 2.0),
                new PartChoice("engine_peregrine", null, 2.4, 2.8),
                new PartChoice("fuel_tank", null, 2.4, 4.8),
                new PartChoice("nosecone", null, 2.4, 3.6),
                new PartChoice("nosecone_pointed", null, 2.4, 3.6)),
            ["venus_probe"] = Parts(
                new PartChoice("fairing_body", null, 2.0, 0.2),
                new PartChoice("fairing_body", null, 2.0, 0.4),
                new PartChoice("fairing_body", null, 2.0, 0.8),
                new PartChoice("fairing_body", null, 2.0, 1.6),
                new PartChoice("fairing_body", null, 2.0, 3.2),
                new PartChoice("fairing_body", null, 2.8, 0.2),
                new PartChoice("fairing_body", null, 2.8, 0.4),
                new PartChoice("fairing_body", null, 2.8, 0.8),
                new PartChoice("fairing_body", null, 2.8, 1.6),
                new PartChoice("fairing_body", null, 2.8, 3.2),
                new PartChoice("fairing_body", null, 4.0, 0.2),
                new PartChoice("fairing_body", null, 4.0, 0.4),
                new PartChoice("fairing_body", null, 4.0, 0.8),
                new PartChoice("fairing_body", null, 4.0, 1.6),
                new PartChoice("fairing_body", null, 4.0, 3.2)),
        };

    /// <summary>
    /// For a known id this returns the array stored in the table itself, typed as a read-only list.
    /// For an unknown id, such as "First_EVA" (which differs only in case), it returns the shared
    /// empty array and does not throw. A null id reaches Dictionary.TryGetValue, which throws
    /// ArgumentNullException for a null key.
    /// </summary>
    public static IReadOnlyList<PartChoice> UsedParts(string missionId)
        => UsedByMission.TryGetValue(missionId, out var parts) ? parts : Array.Empty<PartChoice>();

    /// <summary>
    /// Result order is fixed: first the used parts in their table order, then the extra parts in
    /// their table order. Callers that rely on positions get the same layout on every call.
    /// </summary>
    public static IReadOnlyList<PartChoice> RewardParts(string missionId)
    {
        // Goes through UsedParts instead of reading the table directly, so an unknown id adds
        // nothing here instead of failing the lookup.
        var used = UsedParts(missionId);
        // Most missions have no entry in the exceptions table, so this early exit is the usual
        // path.
        if (!ExplicitRewardExceptions.TryGetValue(missionId, out var exceptional))
        {
            // Returns the same list UsedParts gives, with no new allocation. For make_it_yours
            // this is its four stored entries: command_vesta, engine_kestrel, fuel_tank and
            // parachute.
            return used;
        }

        // Sized to hold both lists exactly, so nothing is left null at the end. For first_eva that
        // is 10 used parts plus 1 extra, giving 11 slots.
        var rewarded = new PartChoice[used.Count + exceptional.Length];
        // used is typed as IReadOnlyList, which offers no CopyTo method, so its entries are copied
        // one by one into the front of the new array.
        for (var i = 0; i < used.Count; i++)
        {
            // Index i in the result matches index i in the used list, so the used parts keep their
            // order.
            rewarded[i] = used[i];
        }
        // Writes the extra parts starting at index used.Count, right after the last used part. For
        // first_eva, astronaut lands at index 10. When used is empty, the extras fill the array
        // from index 0.
        Array.Copy(exceptional, 0, rewarded, used.Count, exceptional.Length);
        // A fresh array comes back on every call through this path, so one caller's result is
        // never the same array another caller holds. This differs from the early exit above, which
        // hands back the stored list itself.
        return rewarded;
    }

    /// <summary>
    /// The params array built at each call site is returned as it is and becomes the value stored
    /// in the table. This lets each mission's entries be written as a plain argument list inside
    /// the initializers above.
    /// </summary>
    private static PartChoice[] Parts(params PartChoice[] ids) => ids;
}
