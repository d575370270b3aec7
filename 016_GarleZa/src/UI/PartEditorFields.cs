/*
 * Holds fixed tables of editable part fields, each Field giving a storage key, an English caption
 * and hint, how typed input is kept, and whether it is an angle. ForAbility maps a PartAbility to
 * its table, and LabelFor and IsAngleKey search the tables by key, taking the first match.
 * Captions and hints are stored in English and passed through Loc.T each time they are read, so
 * the text follows whichever language is loaded at that moment. The other switches give the
 * editor's titles, hints and choice words for abilities, connector kinds, fuel types, joint kinds,
 * roles and setting targets. Choice arrays are built afresh on every access, and no state can be
 * changed after the tables are first built.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>The data fields behind the part editor's form, and which of them each ability reveals. The screen labels these
/// with <see cref="Loc.T"/>, which gives the player's words when theirs are loaded.</summary>
internal static class PartEditorFields
{
    /// <summary>How one field's value is kept while it is being typed, and what "clear" means for it.</summary>
    internal enum Kind
    {
        /// <summary>One number the part reads.</summary>
        Number,
        /// <summary>An optional number: clearing it leaves the value unset (no limit, or the default).</summary>
        NullableNumber,
        /// <summary>A yes-or-no rather than a number.</summary>
        Bool,
    }

    /// <summary>One editable box: where its value is stored, what to call it, and how to read what the player typed.</summary>
    /// <param name="Key">The part's field name the value is stored under.</param>
    /// <param name="Kind">How the value is kept while it is being typed, and what clearing it means.</param>
    /// <param name="Angle">True for angle boxes, which the player reads in degrees.</param>
    /// <param name="Label">The English caption, looked up through <see cref="Loc"/>; mark it up as such so it reaches the language file.</param>
    /// <param name="Hint">What changing it does, as the hint line under the form.</param>
    internal sealed record Field(string Key, string Label, Kind Kind, string Hint = "", bool Angle = false)
    {
        /// <summary>
        /// Keeps the English caption exactly as it was passed in. The Label property declared below
        /// replaces the one the record would generate, so this field is where the positional
        /// parameter ends up. The compiler-made equality compares instance fields, so two Fields
        /// compare by their English text, not by the translation.
        /// </summary>
        private readonly string _label = Label;
        /// <summary>
        /// The English hint, stored untranslated for the same reason as the caption. It stays fixed
        /// once the record is built, unless a with-expression sets Hint.
        /// </summary>
        private readonly string _hint = Hint;

        /// <summary>The caption the screen draws: the player's translation, or the English this was written in.</summary>
        public string Label { get => Loc.T(_label); init => _label = value; }
        /// <summary>
        /// Each read looks the text up again through Loc.T rather than caching it, so a language
        /// loaded after startup still shows. A with-expression that sets Hint stores new English
        /// text, which is itself translated when read.
        /// </summary>
        public string Hint { get => Loc.T(_hint); init => _hint = value; }
    }

    /// <summary>Every ability touches these, so they are shown for every ability, first.</summary>
    internal static readonly IReadOnlyList<Field> Universal =
    [
        new Field("width", Loc.Mark("Width (m)"), Kind.Number, Loc.Mark("Any size from 0.01 m up. 1 grid unit = 0.2 m; smaller parts place off the grid in the builder")),
        new Field("height", Loc.Mark("Height (m)"), Kind.Number, Loc.Mark("Any size from 0.01 m up. 1 grid unit = 0.2 m; smaller parts place off the grid in the builder")),
        new Field("dryMass", Loc.Mark("Weight empty (kg)"), Kind.Number, Loc.Mark("Mass without fuel")),
        new Field("relativeDensity", Loc.Mark("Relative density"), Kind.NullableNumber, Loc.Mark("Water = 1. Below 1 floats; above 1 sinks. For tanks, measured full. Empty = 0.5, or 1 for tanks.")),
        new Field("dragCoefficient", Loc.Mark("Air resistance"), Kind.Number, Loc.Mark("How hard the atmosphere pushes on it: 0.2 sleek, 0.8 typical, 1.5 blunt")),
        new Field("maxTemperatureK", Loc.Mark("Heat limit (K)"), Kind.Number, Loc.Mark("Destroyed above this temperature: 1200 typical, 2800+ for heat shields")),
        new Field("impactTolerance", Loc.Mark("Impact tolerance (m/s)"), Kind.Number, Loc.Mark("Crushed by contacts faster than this: 6 fragile tank, 12 landing leg, 50 wheel")),
    ];

    /// <summary>
    /// The one box a Tank shows. This array and the other private ability arrays below are handed
    /// out by ForAbility as IReadOnlyList, so the form treats them as read-only lists.
    /// </summary>
    private static readonly Field[] Fuel =
    [
        new Field("fuelCapacity", Loc.Mark("Fuel it holds (kg)"), Kind.Number, Loc.Mark("Propellant weight when full")),
    ];

    /// <summary>
    /// The Drill ability's boxes, covering cut width, dig speed and electrical draw. All three are
    /// plain numbers, so a cleared box has no unset meaning for them.
    /// </summary>
    private static readonly Field[] Drill =
    [
        new Field("drillWidth", Loc.Mark("Bit width (m)"), Kind.Number, Loc.Mark("How wide a cut the bit makes in the ground")),
        new Field("drillRate", Loc.Mark("Dig speed (m/s)"), Kind.Number, Loc.Mark("How fast the ground under the bit is lowered")),
        new Field("drillPower", Loc.Mark("Power draw (kW)"), Kind.Number, Loc.Mark("Electricity used while digging; a dead battery stops the drill")),
    ];

    /// <summary>
    /// The Laser ability's boxes. Both guns share this one list, and LaserFieldApplies decides
    /// which entries are in force. Speed, rate and length count only under the pulse cannon.
    /// Charge, beam time and cooldown count only under the beam. Range, width, power and both
    /// muzzle offsets count under either gun.
    /// </summary>
    private static readonly Field[] Laser =
    [
        new Field("laserSpeed", Loc.Mark("Bolt speed (m/s)"), Kind.Number, Loc.Mark("How fast bolts leave the muzzle")),
        new Field("laserRange", Loc.Mark("Bolt range (m)"), Kind.Number, Loc.Mark("How far a bolt flies before it fades")),
        new Field("laserRate", Loc.Mark("Shots per second"), Kind.Number, Loc.Mark("How often the cannon fires while switched on")),
        new Field("laserLength", Loc.Mark("Bolt length (m)"), Kind.Number, Loc.Mark("Length of each glowing bolt")),
        new Field("laserWidth", Loc.Mark("Bolt or beam width (m)"), Kind.Number, Loc.Mark("Thickness of each bolt's glow, or of the beam's core")),
        new Field("laserCharge", Loc.Mark("Beam charge time (s)"), Kind.Number, Loc.Mark("Build-up before the beam fires")),
        new Field("laserBeamTime", Loc.Mark("Beam duration (s)"), Kind.Number, Loc.Mark("How long the beam stays on")),
        new Field("laserCooldown", Loc.Mark("Beam cooldown (s)"), Kind.Number, Loc.Mark("Wait after the beam before it can fire again")),
        new Field("laserPower", Loc.Mark("Power draw (kW)"), Kind.Number, Loc.Mark("Electricity used while it fires; a dead battery stops it")),
        new Field("laserMuzzleX", Loc.Mark("Muzzle sideways (m)"), Kind.Number, Loc.Mark("Where shots leave, from the middle of the part; + is right")),
        new Field("laserMuzzleY", Loc.Mark("Muzzle height (m)"), Kind.Number, Loc.Mark("From the middle of the part; + is up. Empty = the top edge of the box")),
    ];

    /// <summary>
    /// Public and separate from ForAbility, so showing these two boxes only for solid motors is up
    /// to whoever reads this list. Neither box is an angle or optional.
    /// </summary>
    public static readonly IReadOnlyList<Field> SolidGrain =
    [
        new Field("grainReferenceKg", Loc.Mark("Rated grain (kg)"), Kind.Number, Loc.Mark("Solid motors only. Propellant this thrust is rated for. More propellant burns a longer bore, so thrust grows with it at the same burn time. 0 = thrust never changes")),
        new Field("grainMaxScale", Loc.Mark("Grain thrust limit (×)"), Kind.Number, Loc.Mark("Solid motors only. The most a long grain may raise thrust over the rated value; past it, more propellant burns longer instead")),
    ];

    /// <summary>
    /// Both boxes are NullableNumber, so clearing one leaves the value unset rather than zero. This
    /// list is also not returned by ForAbility.
    /// </summary>
    public static readonly IReadOnlyList<Field> PictureRepeat =
    [
        new Field("textureRepeatCols", Loc.Mark("Repeat width (cells)"), Kind.NullableNumber, Loc.Mark("Tile the base picture instead of stretching it: one copy covers this many grid cells across. Empty = stretch")),
        new Field("textureRepeatRows", Loc.Mark("Repeat height (cells)"), Kind.NullableNumber, Loc.Mark("One copy covers this many grid cells up the part")),
    ];

    /// <summary>
    /// A single field rather than a list, and ForAbility never returns it. It is a plain Number and
    /// not an angle, so IsAngleKey reports false for its key.
    /// </summary>
    public static readonly Field AirFailurePressure = new("airFailurePressureKpa", Loc.Mark("Fails above air pressure (kPa)"), Kind.Number, Loc.Mark("Earth sea level is about 101 kPa, Mars' surface about 0.6. 0.1 fails in any real atmosphere."));

    /// <summary>
    /// The Engine ability's boxes. maxGimbalAngleRad is the only one with Angle set, so it is the
    /// only entry here for which IsAngleKey reports true; the others are plain numbers.
    /// </summary>
    private static readonly Field[] Propulsion =
    [
        new Field("maxThrust", Loc.Mark("Thrust (N)"), Kind.Number, Loc.Mark("Push strength; about 10 N lifts 1 kg off Earth")),
        new Field("ispVacuum", Loc.Mark("Efficiency in space (Isp, s)"), Kind.Number, Loc.Mark("Higher = less fuel per push. Chemical engines ~300–450")),
        new Field("ispSeaLevel", Loc.Mark("Efficiency at sea level (Isp, s)"), Kind.Number, Loc.Mark("Usually a bit lower than the space value. Blends in with air pressure; \"In air\" below sets whether it costs thrust or fuel")),
        new Field("fuelFlowRate", Loc.Mark("Fuel burn (kg/s)"), Kind.Number, Loc.Mark("Fuel used per second at full throttle. 0 = worked out from thrust and efficiency. Electric propellers use no fuel unless a burn rate is set. Negative = the engine makes fuel instead, refilling the tanks it is connected to while it fires")),
        new Field("flameLength", Loc.Mark("Flame length (grid units)"), Kind.Number, Loc.Mark("Visible plume length in grid squares (1 square = 0.2 m, decimals allowed). 0 = auto (scales with engine size). Looks only.")),
        new Field("flameWidth", Loc.Mark("Flame width (grid units)"), Kind.Number, Loc.Mark("Visible plume width in grid squares (1 square = 0.2 m, decimals allowed). 0 = auto (matches the nozzle). Looks only.")),
        new Field("maxGimbalAngleRad", Loc.Mark("Steering range (°)"), Kind.Number, Loc.Mark("How far the nozzle tilts to steer: 0 = fixed, 5–12 typical"), Angle: true),
        new Field("electricDrawKw", Loc.Mark("Electricity used (kW)"), Kind.Number, Loc.Mark("Power drawn at full throttle, for any engine. Negative: power made at full throttle while it fires, charging the batteries")),
    ];

    /// <summary>
    /// The Rcs ability's four boxes. All are plain numbers, and none is an angle.
    /// </summary>
    private static readonly Field[] Rcs =
    [
        new Field("rcsIsp", Loc.Mark("RCS efficiency (Isp, s)"), Kind.Number, Loc.Mark("Higher uses less propellant for the same push. Stock RCS uses 780 s")),
        new Field("rcsElectricDrawKw", Loc.Mark("RCS electricity (kW per nozzle)"), Kind.Number, Loc.Mark("Power for each nozzle at full firing level. 0 needs no electricity; ion RCS needs a connected battery")),
        new Field("rcsFlameLength", Loc.Mark("RCS plume length (grid units)"), Kind.Number, Loc.Mark("Visible plume length, with 1 unit = 0.2 m. 0 sizes it from the part")),
        new Field("rcsFlameWidth", Loc.Mark("RCS plume width (grid units)"), Kind.Number, Loc.Mark("Visible plume width, with 1 unit = 0.2 m. 0 sizes it from the part")),
    ];

    /// <summary>
    /// The Parachute ability's boxes. Every one is a plain Number, so clearing a box gives no unset
    /// value here.
    /// </summary>
    private static readonly Field[] Recovery =
    [
        new Field("parachuteCanopyRadius", Loc.Mark("Canopy size (m)"), Kind.Number, Loc.Mark("Radius of the open parachute; bigger slows you more")),
        new Field("parachuteSafeDeploySpeed", Loc.Mark("Safe opening speed (m/s)"), Kind.Number, Loc.Mark("Opening faster than this rips the chute")),
        new Field("parachuteMinDeploySpeed", Loc.Mark("Min opening speed (m/s)"), Kind.Number, Loc.Mark("Won't open while nearly still")),
        new Field("parachuteDragCoefficient", Loc.Mark("Braking strength"), Kind.Number, Loc.Mark("Drag of the open canopy; 1.5 typical")),
        new Field("chuteCanopyMass", Loc.Mark("Canopy mass (kg)"), Kind.Number, Loc.Mark("The share of the part's weight that is canopy cloth: it flies on the lines, pulling the craft below it. Stock 30")),
        new Field("chutePartialHeights", Loc.Mark("Half-opens below (scale heights)"), Kind.Number, Loc.Mark("Highest it may half-open, above the ground, in the air's scale heights (Earth: 1 = 8.5 km). Stock 0.82, about 7 km")),
        new Field("chuteFullHeights", Loc.Mark("Fully opens below (scale heights)"), Kind.Number, Loc.Mark("Highest it may open fully, in the same units. Stock 0.35, about 3 km on Earth")),
    ];

    /// <summary>
    /// The Wheel ability's boxes. The last three are NullableNumber, so a cleared box leaves them
    /// unset; radius, torque, travel and grip always carry a number.
    /// </summary>
    private static readonly Field[] Wheel =
    [
        new Field("wheelRadius", Loc.Mark("Wheel size (m)"), Kind.Number, Loc.Mark("Rolling radius")),
        new Field("wheelDriveTorque", Loc.Mark("Motor torque (N·m)"), Kind.Number, Loc.Mark("Torque at the axle; push = torque / radius")),
        new Field("wheelSuspensionTravel", Loc.Mark("Suspension travel (m)"), Kind.Number, Loc.Mark("Spring stroke; 0 = a quarter of the radius")),
        new Field("wheelGrip", Loc.Mark("Tire grip µ"), Kind.Number, Loc.Mark("Traction cap as a fraction of wheel load; 1.2 typical")),
        new Field("wheelTargetSpeed", Loc.Mark("Cruise speed (m/s)"), Kind.NullableNumber, Loc.Mark("The speed this wheel's motor eases toward; empty = 14")),
        new Field("wheelMaxAccel", Loc.Mark("Drive acceleration (m/s²)"), Kind.NullableNumber, Loc.Mark("Most the motor may speed the rover up; empty = limited only by the motor torque")),
        new Field("wheelDamping", Loc.Mark("Suspension damping"), Kind.NullableNumber, Loc.Mark("1 = settles without bouncing, lower bounces more; empty = 0.8")),
    ];

    /// <summary>
    /// The single box for the Battery ability, whose list is named Power here.
    /// </summary>
    private static readonly Field[] Power =
    [
        new Field("electricCapacityKwh", Loc.Mark("Battery capacity (kWh)"), Kind.Number, Loc.Mark("How much charge it stores")),
    ];

    /// <summary>
    /// The Rope ability's boxes. The length is always a number. Stiffness and damping are
    /// NullableNumber, so either can be left unset.
    /// </summary>
    private static readonly Field[] Rope =
    [
        new Field("ropeLengthMetres", Loc.Mark("Rope length (m)"), Kind.Number, Loc.Mark("Maximum tether length")),
        new Field("ropeStiffness", Loc.Mark("Stretch pull (N/m)"), Kind.NullableNumber, Loc.Mark("Pulls the ends back harder the further the rope is stretched past its length. Empty = it just stops at full length")),
        new Field("ropeDamping", Loc.Mark("Stretch damping (N·s/m)"), Kind.NullableNumber, Loc.Mark("Extra pull while the rope is still stretching. Empty = none")),
    ];

    /// <summary>
    /// The Winch ability's six boxes, all plain numbers. Nothing in this class checks that the
    /// shortest length stays below the capacity.
    /// </summary>
    private static readonly Field[] Winch =
    [
        new Field("winchMinLength", Loc.Mark("Shortest cable (m)"), Kind.Number, Loc.Mark("Stop reeling at this length")),
        new Field("winchMaxLength", Loc.Mark("Cable capacity (m)"), Kind.Number, Loc.Mark("Maximum paid-out length")),
        new Field("winchSpeed", Loc.Mark("Reel speed (m/s)"), Kind.Number, Loc.Mark("Maximum cable speed")),
        new Field("winchForce", Loc.Mark("Pulling force (N)"), Kind.Number, Loc.Mark("Heavier loads stall the motor")),
        new Field("winchPower", Loc.Mark("Motor power (kW)"), Kind.Number, Loc.Mark("Electrical draw while operating")),
        new Field("winchEfficiency", Loc.Mark("Motor efficiency (0–1)"), Kind.Number, Loc.Mark("Electrical energy available as mechanical work")),
    ];

    /// <summary>
    /// Returned by ForAbility for the Solar ability. It holds the single generation box.
    /// </summary>
    private static readonly Field[] SolarPanel =
    [
        new Field("electricGenerationKw", Loc.Mark("Power made (kW)"), Kind.Number, Loc.Mark("Electricity generated, only while open when the part opens and closes (ANIMATE)")),
    ];

    /// <summary>
    /// Returned by ForAbility for the Sail ability. It holds the rated thrust and the tear
    /// pressure.
    /// </summary>
    private static readonly Field[] Sail =
    [
        new Field("sailThrust", Loc.Mark("Sail thrust at 1 AU (N)"), Kind.Number, Loc.Mark("Fully open, face-on to a Sun-like star. An ideal mirror gives about 0.000009 N per square meter.")),
        new Field("sailTearPressure", Loc.Mark("Sail tear pressure (Pa)"), Kind.Number, Loc.Mark("Dynamic air pressure that destroys an exposed sail. Stowed or enclosed sails are protected.")),
    ];

    /// <summary>
    /// Returned for the Radioisotope ability. Only the off half-life is NullableNumber, so it is
    /// the one box here whose cleared state means unset.
    /// </summary>
    private static readonly Field[] NuclearPower =
    [
        new Field("radioisotopeKw", Loc.Mark("Power made (kW)"), Kind.Number, Loc.Mark("Electricity with a full isotope load, day or night")),
        new Field("radioisotopeHalfLife", Loc.Mark("Half-life (years)"), Kind.Number, Loc.Mark("Output halves this often (plutonium-238: 87.7)")),
        new Field("radioisotopeOffHalfLife", Loc.Mark("Half-life when off (years)"), Kind.NullableNumber, Loc.Mark("Lets the pilot shut it down: no power then, and the core ages at this half-life instead. Empty = no switch (an RTG)")),
    ];

    /// <summary>
    /// Returned for the FuelCell ability. It holds the rated output and the fuel burned per kWh,
    /// both plain numbers.
    /// </summary>
    private static readonly Field[] FuelCellPower =
    [
        new Field("fuelCellKw", Loc.Mark("Power made (kW)"), Kind.Number, Loc.Mark("Most it makes. It only makes what the craft needs, from the fuel tanks it touches (its Custom fuel, or propellant when empty)")),
        new Field("fuelCellKgPerKwh", Loc.Mark("Fuel per kWh (kg)"), Kind.Number, Loc.Mark("Fuel burned for each kWh made (Apollo and Shuttle cells: about 0.4)")),
    ];

    /// <summary>
    /// Not tied to any ability by ForAbility; LabelFor searches it on its own after the ability
    /// lists. None of its boxes is an angle, so IsAngleKey's skipping it changes no answer.
    /// </summary>
    internal static readonly IReadOnlyList<Field> Thermal =
    [
        new Field("specificHeat", Loc.Mark("Heat soak (J/kg·K)"), Kind.Number, Loc.Mark("How much heat it absorbs before warming up; higher survives longer")),
        new Field("heatRetention", Loc.Mark("Heat kept (0–1)"), Kind.Number, Loc.Mark("Ablative shields keep little (0.2); plain metal keeps all (1)")),
        new Field("solarAbsorptivity", Loc.Mark("Sunlight absorbed (0–1)"), Kind.Number, Loc.Mark("Fraction of direct and reflected sunlight absorbed by this part")),
        new Field("infraredEmissivity", Loc.Mark("Infrared emissivity (0–1)"), Kind.Number, Loc.Mark("How efficiently this part emits and absorbs thermal infrared")),
    ];

    /// <summary>
    /// The Wing ability's boxes. The stall angle and the steering range carry Angle, so IsAngleKey
    /// reports true for those two keys and false for the area and slope.
    /// </summary>
    private static readonly Field[] Wing =
    [
        new Field("wingLiftArea", Loc.Mark("Wing area (m²)"), Kind.Number, Loc.Mark("Lifting surface size; lift grows with area and speed")),
        new Field("wingLiftSlope", Loc.Mark("Lift strength (per rad)"), Kind.Number, Loc.Mark("Lift gained per radian of angle of attack; 4.5 typical")),
        new Field("wingStallAngle", Loc.Mark("Stall angle (°)"), Kind.Number, Loc.Mark("Beyond this angle the wing stalls and lift collapses; 15 typical"), Angle: true),
        new Field("wingControlRange", Loc.Mark("Steering range (°)"), Kind.Number, Loc.Mark("How far the surface deflects under the rotate keys: 0 = fixed wing, 15–25 for a tail elevator"), Angle: true),
    ];

    /// <summary>
    /// The Docking ability's boxes. All three are NullableNumber, so each can be left unset. Only
    /// the alignment tolerance is an angle.
    /// </summary>
    private static readonly Field[] Docking =
    [
        new Field("dockingClosingSpeed", Loc.Mark("Max closing speed (m/s)"), Kind.NullableNumber, Loc.Mark("Ports refuse to mate faster than this; empty = default")),
        new Field("dockingAlignmentTolerance", Loc.Mark("Alignment tolerance (°)"), Kind.NullableNumber, Loc.Mark("How far off-axis the ports may be and still mate; empty = default"), Angle: true),
        new Field("dockingAcquireRange", Loc.Mark("Magnet range (m)"), Kind.NullableNumber, Loc.Mark("Distance at which the ports start pulling together; empty = default")),
    ];


    /// <summary>
    /// The Fairing ability's two jettison speeds. Both are NullableNumber, so either may be left
    /// unset.
    /// </summary>
    private static readonly Field[] Fairing =
    [
        new Field("fairingTopSpeed", Loc.Mark("Jettison speed, top (m/s)"), Kind.NullableNumber, Loc.Mark("Outward speed of the shell's top edge on jettison; empty = default")),
        new Field("fairingBottomSpeed", Loc.Mark("Jettison speed, bottom (m/s)"), Kind.NullableNumber, Loc.Mark("Outward speed of the bottom edge. The difference spins the shell as it tumbles away; empty = default")),
    ];

    /// <summary>
    /// The Storage ability's boxes. Both are plain numbers, and nothing here clamps the slot count
    /// to a range.
    /// </summary>
    private static readonly Field[] Storage =
    [
        new Field("storageSlots", Loc.Mark("Slots"), Kind.Number, Loc.Mark("Stacks it holds (small identical parts share a slot), 1 to 24")),
        new Field("storageMaxMass", Loc.Mark("Most stored weight (kg)"), Kind.Number, Loc.Mark("Parts stowed past this weight are refused")),
    ];

    /// <summary>
    /// The Crew ability's boxes. Only crewLaunch is NullableNumber, so it alone can be cleared to
    /// unset. The hatch and seat offsets are plain numbers measured from the part's middle.
    /// </summary>
    private static readonly Field[] Crew =
    [
        new Field("crewCapacity", Loc.Mark("Seats"), Kind.Number, Loc.Mark("Astronaut capacity; each seated crew adds 150 kg")),
        new Field("crewLaunch", Loc.Mark("Crew at launch"), Kind.NullableNumber, Loc.Mark("Seats filled by default; empty = full cabin. Leave a seat free so another player can board")),
        new Field("crewLifeSupportDrawKw", Loc.Mark("Life support (kW/seat)"), Kind.Number, Loc.Mark("Power per OCCUPIED seat; with the battery flat the cabin becomes unsurvivable")),
        new Field("crewHatchX", Loc.Mark("Hatch sideways (m)"), Kind.Number, Loc.Mark("Where an astronaut steps out on EVA, from the middle of the part; + is right")),
        new Field("crewHatchY", Loc.Mark("Hatch height (m)"), Kind.Number, Loc.Mark("From the middle of the part; + is up")),
        new Field("crewSeatX", Loc.Mark("Seat sideways (m)"), Kind.Number, Loc.Mark("Where the seated astronaut's hip is, from the middle of the part; + is right")),
        new Field("crewSeatY", Loc.Mark("Seat height (m)"), Kind.Number, Loc.Mark("From the middle of the part; + is up")),
    ];

    /// <summary>
    /// Returned for the Command ability. Its single box is the avionics draw.
    /// </summary>
    private static readonly Field[] Command =
    [
        new Field("commandIdleDraw", Loc.Mark("Avionics power (kW)"), Kind.Number, Loc.Mark("Electricity used all the time, flying or parked; 0 for a passive core")),
    ];


    /// <summary>
    /// Returned for the LaunchEscape ability. It holds the sideways kick and the jettison speed.
    /// </summary>
    private static readonly Field[] LaunchEscape =
    [
        new Field("escapeKick", Loc.Mark("Sideways kick (m/s)"), Kind.Number, Loc.Mark("Speed added sideways at the abort so the capsule clears the rocket's path")),
        new Field("escapeJettison", Loc.Mark("Jettison speed (m/s)"), Kind.Number, Loc.Mark("How fast the spent tower is thrown off when it is tapped again or staged")),
    ];

    /// <summary>
    /// Returned for the ReactionWheel ability. Its single box is the turning torque.
    /// </summary>
    private static readonly Field[] ReactionWheel =
    [
        new Field("reactionWheelTorque", Loc.Mark("Turning power (N·m)"), Kind.Number, Loc.Mark("How hard it turns the craft: at their smallest size, stock probe cores have 1500 and pods 2500 to 6000")),
    ];

    /// <summary>
    /// A joint-level box rather than an ability's, so LabelFor finds it through its own key check
    /// near the end of the search.
    /// </summary>
    internal static readonly Field SeparationForce = new("separationForce", Loc.Mark("Separation push (m/s)"), Kind.Number, Loc.Mark("Baseline relative speed between both sides. 0 = just detach"));


    /// <summary>
    /// One of the three joint boxes with Angle set. IsAngleKey finds it through its final key
    /// comparison, not through any ability list.
    /// </summary>
    internal static readonly Field JointRestAngle = new("jointRestAngle", Loc.Mark("Hinge rest angle (°)"), Kind.Number, Loc.Mark("Neutral pose of a hinged part"), Angle: true);

    /// <summary>
    /// The hinge's motor draw.
    /// </summary>
    internal static readonly Field HingeServoDraw = new("hingeServoDraw", Loc.Mark("Hinge motor power (kW)"), Kind.Number, Loc.Mark("Electricity used while the hinge turns under command"));

    /// <summary>The slider's length and speed limits and its servo draw.</summary>
    internal static readonly IReadOnlyList<Field> Piston =
    [
        new Field("pistonMinLength", Loc.Mark("Shortest length (m)"), Kind.Number, Loc.Mark("The shortest a placed slider can be set")),
        new Field("pistonMaxLength", Loc.Mark("Longest length (m)"), Kind.Number, Loc.Mark("The longest a placed slider can be set")),
        new Field("pistonSpeed", Loc.Mark("Slide speed (m/s)"), Kind.Number, Loc.Mark("Speed a freshly placed slider starts with")),
        new Field("pistonMinSpeed", Loc.Mark("Slowest speed (m/s)"), Kind.Number, Loc.Mark("The slowest speed the builder offers")),
        new Field("pistonMaxSpeed", Loc.Mark("Fastest speed (m/s)"), Kind.Number, Loc.Mark("The fastest speed the builder offers")),
        new Field("pistonServoDraw", Loc.Mark("Slider motor power (kW)"), Kind.Number, Loc.Mark("Electricity used while it slides under command")),
    ];

    /// <summary>
    /// NullableNumber and an angle, so a cleared box leaves the hinge without a lower limit.
    /// IsAngleKey reports true for its key "jointMin".
    /// </summary>
    internal static readonly Field JointMinAngle = new("jointMin", Loc.Mark("Hinge min (°)"), Kind.NullableNumber, Loc.Mark("Empty = no limit"), Angle: true);
    /// <summary>
    /// Same handling as the lower limit, under the key "jointMax". Nothing in this class checks
    /// that the maximum is at least the minimum.
    /// </summary>
    internal static readonly Field JointMaxAngle = new("jointMax", Loc.Mark("Hinge max (°)"), Kind.NullableNumber, Loc.Mark("Empty = no limit"), Angle: true);

    /// <summary>
    /// Finds the translated caption for a stored key, searching lists in a fixed order and
    /// returning the first match. Universal comes first, then every ability's list, then Thermal,
    /// Piston, the single joint fields and the four side spans. A key found in none of these comes
    /// back unchanged.
    /// </summary>
    internal static string LabelFor(string key)
    {
        // Universal is searched first, so if an ability list reused one of its keys, the Universal
        // caption would win.
        foreach (var f in Universal) if (f.Key == key) return f.Label;
        // Walks every PartAbility value and its ForAbility list. Abilities such as HeatShield,
        // Fin, Grabber, Bomb, Ballast, Balloon and FlightTermination reach the default arm and add
        // nothing to the search. Between abilities, the earlier enum value wins on a repeated key.
        foreach (PartAbility ability in Enum.GetValues<PartAbility>())
            foreach (var f in ForAbility(ability)) if (f.Key == key) return f.Label;
        // Thermal and Piston are not returned by ForAbility, so they are searched here on their
        // own.
        foreach (var f in Thermal) if (f.Key == key) return f.Label;
        // The slider's boxes, searched after Thermal. Any slider key reaches its caption here.
        foreach (var f in Piston) if (f.Key == key) return f.Label;
        // The joint's own boxes are not in any ability's list.
        if (key == HingeServoDraw.Key) return HingeServoDraw.Label;
        // Each single field is checked by its own Key property, so changing the key in the field's
        // declaration keeps this lookup in step.
        if (key == SeparationForce.Key) return SeparationForce.Label;
        // The rest angle, found by its own Key like the joint fields around it.
        if (key == JointRestAngle.Key) return JointRestAngle.Label;
        // The lower hinge limit, "jointMin".
        if (key == JointMinAngle.Key) return JointMinAngle.Label;
        // The upper hinge limit, "jointMax".
        if (key == JointMaxAngle.Key) return JointMaxAngle.Label;
        // Tries faces 0 to 3, matching the four keys FaceSpanKey can produce. For example,
        // "faceRightSpan" matches at face 1 and returns the translated "Right side reach". These
        // captions come from FaceSpanLabel rather than from a Field.
        for (int face = 0; face < 4; face++) if (key == FaceSpanKey(face)) return FaceSpanLabel(face);
        // The fallback is the raw key, untranslated, so an unknown key such as "fooBar" is shown
        // as "fooBar" rather than causing an error.
        return key;
    }

    /// <summary>The keys of a part's four side spans, indexed by local face.</summary>
    internal static string FaceSpanKey(int localFace) => (localFace & 3) switch
    {
        0 => "faceTopSpan",
        1 => "faceRightSpan",
        2 => "faceBottomSpan",
        _ => "faceLeftSpan",
    };

    /// <summary>The caption for a part's reach on one side, naming the side it sits on.</summary>
    internal static string FaceSpanLabel(int localFace) => (localFace & 3) switch
    {
        0 => Loc.T("Top side reach"),
        1 => Loc.T("Right side reach"),
        2 => Loc.T("Bottom side reach"),
        _ => Loc.T("Left side reach"),
    };

    /// <summary>The choices for a part's reach on one side.</summary>
    internal static string[] FaceReachChoices => new[]
    {
        Loc.T("Automatic (follows the part's shape)"),
        Loc.T("Whole side"),
        Loc.T("Part of the side"),
        Loc.T("Nothing connects"),
    };

    /// <summary>The caption of the box for how far along a side a part reaches, 0 is the near end.</summary>
    internal static string FaceSpanRangeLabel => Loc.T("Start and end (m)");

    /// <summary>The hint explaining the reach settings.</summary>
    internal static string FaceSpanHint => Loc.T("How much of each side can connect. Normally the part's shape decides (DRAW SHAPE under COLLISION): a side connects where the shape lies on it, and a part with no drawn shape connects along its whole box. Pick another choice to overrule it for one side. For part of a side, the start and end are meters along it: from the left end for the top and bottom, from the bottom end for the left and right. 1 grid unit = 0.2 m.");

    /// <summary>The fields each ability reveals in the form; none for an ability without numbers of its own.</summary>
    internal static IReadOnlyList<Field> ForAbility(PartAbility ability) => ability switch
    {
        PartAbility.Tank => Fuel,
        PartAbility.Drill => Drill,
        PartAbility.Laser => Laser,
        PartAbility.Engine => Propulsion,
        PartAbility.Rcs => Rcs,
        PartAbility.Parachute => Recovery,
        PartAbility.Wheel => Wheel,
        PartAbility.Battery => Power,
        PartAbility.Rope => Rope,
        PartAbility.Solar => SolarPanel,
        PartAbility.Sail => Sail,
        PartAbility.Radioisotope => NuclearPower,
        PartAbility.FuelCell => FuelCellPower,
        PartAbility.Command => Command,
        PartAbility.ReactionWheel => ReactionWheel,
        PartAbility.LaunchEscape => LaunchEscape,
        PartAbility.Wing => Wing,
        PartAbility.Winch => Winch,
        PartAbility.Docking => Docking,
        PartAbility.Fairing => Fairing,
        PartAbility.Crew => Crew,
        PartAbility.Storage => Storage,
        _ => Array.Empty<Field>(),
    };

    /// <summary>Whether the field with this key is an angle the player types in degrees.</summary>
    internal static bool IsAngleKey(string key)
    {
        // Reads the Angle flag of the first ability field with this key. Universal, Thermal,
        // Piston and the standalone fields hold no Angle entries, so leaving them out of the
        // search gives the same answer. For example, "wingStallAngle" returns true from the Wing
        // list.
        foreach (PartAbility ability in Enum.GetValues<PartAbility>())
            foreach (Field field in ForAbility(ability)) if (field.Key == key) return field.Angle;
        // Covers the three joint angles, which are in no ability list. For example, "jointMax"
        // gives true, while "width" matches neither the ability lists nor these keys and gives
        // false.
        return key == JointRestAngle.Key || key == JointMinAngle.Key || key == JointMaxAngle.Key;
    }

    // -- CARD TEXT: the labels, hints and option words the form and the structured actions show. --
    /// <summary>What a part's ability tag means, shown in the part editor under ABILITY. One line says what the tag does; its
    /// section below holds the numbers and dropdowns that tune it. Returning the formatted pair keeps the English in one table
    /// instead of re-splitting it at each call.</summary>
    internal static (string Title, string Hint) AbilityInfo(PartAbility a) => a switch
    {
        PartAbility.Command => (Loc.T("Command pod"), Loc.T("Makes a rocket flyable: a craft needs one to be controlled. Seats come from Crew cabin, turning from Reaction wheel")),
        PartAbility.LaunchEscape => (Loc.T("Launch escape tower"), Loc.T("On a tap or an abort it cuts the capsule package free, stops the other engines and fires this part's engine to pull the capsule away. Needs the Engine and Fuel tank abilities (its own motor and propellant), and must sit above a command pod")),
        PartAbility.ReactionWheel => (Loc.T("Reaction wheel"), Loc.T("Turns the craft without RCS or fuel, using electricity; the stock pods have one built in")),
        PartAbility.Engine => (Loc.T("Engine"), Loc.T("Main thrust: burn fuel (or electricity) to push")),
        PartAbility.Tank => (Loc.T("Fuel tank"), Loc.T("Stores propellant for engines and matching RCS thrusters")),
        PartAbility.Rcs => (Loc.T("RCS thrusters"), Loc.T("Small nozzles for precise translation + rotation; choose propellant, efficiency and optional electricity use")),
        PartAbility.Battery => (Loc.T("Battery"), Loc.T("Stores electricity")),
        PartAbility.Sail => (Loc.T("Solar sail"), Loc.T("Reflects starlight for fuel-free thrust in vacuum. Make it open and close in ANIMATE to furl it")),
        PartAbility.Solar => (Loc.T("Solar panel"), Loc.T("Makes electricity, only while open if the part opens and closes (ANIMATE)")),
        PartAbility.Radioisotope => (Loc.T("Nuclear power (RTG)"), Loc.T("Steady electricity from decay heat, no sunlight needed. Give it a custom-fuel tank of isotope to make it fade with its half-life")),
        PartAbility.FuelCell => (Loc.T("Fuel cell"), Loc.T("Makes electricity from fuel, only as much as the craft needs. The pilot can switch it on and off")),
        PartAbility.Parachute => (Loc.T("Parachute"), Loc.T("Deployable canopy for atmospheric descent")),
        PartAbility.Wheel => (Loc.T("Wheel"), Loc.T("Powered rover wheel")),
        PartAbility.Docking => (Loc.T("Docking port"), Loc.T("Mates with another port to join vessels")),
        PartAbility.HeatShield => (Loc.T("Heat shield"), Loc.T("Marks the part as a heat shield. Any part shades what is behind it from the airflow; a shield has to survive it: raise its Heat limit, and lower Heat kept under ADVANCED, Heat details")),
        PartAbility.Fairing => (Loc.T("Fairing"), Loc.T("Payload shroud that jettisons in flight")),
        PartAbility.Fin => (Loc.T("Fin"), Loc.T("Aerodynamic stabilizer")),
        PartAbility.Wing => (Loc.T("Wing"), Loc.T("Lifting surface for planes; add a steering range to make it a tail elevator")),
        PartAbility.Grabber => (Loc.T("Grabber"), Loc.T("Grabs terrain or nearby craft/asteroids")),
        PartAbility.Rope => (Loc.T("Rope"), Loc.T("Tether segment")),
        PartAbility.Bomb => (Loc.T("Bomb"), Loc.T("Tap in flight to detonate")),
        PartAbility.Ballast => (Loc.T("Ballast"), Loc.T("Dead weight whose mass each placed part sets in the builder")),
        PartAbility.Balloon => (Loc.T("Balloon"), Loc.T("Gas envelope that floats the craft in thick enough air; gas and fill are set per placed part")),
        PartAbility.FlightTermination => (Loc.T("Flight termination system"), Loc.T("Tap or stage to deliberately destroy its carrier")),
        PartAbility.Drill => (Loc.T("Drill"), Loc.T("Digs into terrain while enabled; tap in flight to toggle")),
        PartAbility.Laser => (Loc.T("Energy weapon"), Loc.T("Fires glowing bolts or a charged beam when tapped in flight; damage is a per-part builder setting")),
        PartAbility.Crew => (Loc.T("Crew cabin"), Loc.T("Astronaut seats; crew can EVA and board")),
        PartAbility.Storage => (Loc.T("Storage"), Loc.T("Holds spare parts packed in the builder or stowed on EVA")),
        PartAbility.Winch => (Loc.T("Powered winch"), Loc.T("Reels an attached rope using electricity; the brake holds without power")),
        // Word nothing else: the type's own name already says it plainly.
        _ => (a.ToString(), ""),
    };

    /// <summary>The two guns on a laser part, in the order the laser actions store them.</summary>
    internal static string[] LaserModeChoices => new[]
    {
        Loc.T("Pulse cannon (a stream of bolts)"),
        Loc.T("Charged beam (charge, fire, cool down)"),
    };

    /// <summary>Whether a laser value is in force under the gun a part is set to: the bolt numbers under a pulse cannon, the
    /// beam's under a beam, and everything else always.</summary>
    internal static bool LaserFieldApplies(string key, LaserMode mode) => key switch
    {
        "laserSpeed" or "laserRate" or "laserLength" => mode == LaserMode.Pulse,
        "laserCharge" or "laserBeamTime" or "laserCooldown" => mode == LaserMode.Beam,
        _ => true,
    };

    /// <summary>What a part's connector kind is called in the editor.</summary>
    internal static string FaceKindLabel(FaceKind kind) => kind switch
    {
        FaceKind.Inert => Loc.T("Nothing connects"),
        FaceKind.StackTop => Loc.T("Stack end, top (passes fuel)"),
        FaceKind.StackBottom => Loc.T("Stack end, bottom (passes fuel)"),
        FaceKind.EngineTop => Loc.T("Engine top (mounts under a tank, takes fuel)"),
        FaceKind.Mount => Loc.T("Side mount (clips onto a hull side)"),
        FaceKind.MountReceiver => Loc.T("Hull side (takes side mounts)"),
        FaceKind.SeparatorTop => Loc.T("Separator top (lets go of what is above it on staging)"),
        FaceKind.SeparatorBottom => Loc.T("Separator bottom (stays with what is below it)"),
        FaceKind.Dock => Loc.T("Docking face"),
        FaceKind.Structural => Loc.T("Structural (holds, passes no fuel)"),
        FaceKind.FairingStack => Loc.T("Fairing (joins other fairing pieces)"),
        _ => kind.ToString(),
    };

    /// <summary>What a fuel tank holds, in the order the editor lists them; the value is what the tank actions store.</summary>
    internal static string FuelTypeLabel(FuelType fuel) => fuel switch
    {
        FuelType.Kerolox => Loc.T("Kerolox (kerosene and oxygen)"),
        FuelType.Hydrolox => Loc.T("Hydrolox (hydrogen and oxygen)"),
        FuelType.Methalox => Loc.T("Methalox (methane and oxygen)"),
        FuelType.Hypergolic => Loc.T("Hypergolic (storable)"),
        FuelType.Solid => Loc.T("Solid"),
        FuelType.Ion => Loc.T("Ion (xenon, electric)"),
        FuelType.Nuclear => Loc.T("Nuclear"),
        _ => fuel.ToString(),
    };

    /// <summary>The kinds a loose part can be, in the order their buttons carry them.</summary>
    internal static string[] JointKindChoices => new[]
    {
        Loc.T("Fixed (normal)"),
        Loc.T("Hinge (turns)"),
        Loc.T("Slider (extends and retracts)"),
    };

    /// <summary>
    /// Read as a property, so the sentence is translated again on every access. It goes with the
    /// three JointKindChoices captions.
    /// </summary>
    internal static string JointKindHint => Loc.T("Fixed parts are rigid. A hinge turns the parts attached to it; a slider pushes them out and back. Players set the angle or length in flight.");

    /// <summary>The roles a part can take, in the order their buttons carry them: the tag stored, the caption shown and
    /// the hint explaining it.</summary>
    internal static (string Tag, string Label, string Hint)[] Roles => new[]
    {
        ("landingLegs", Loc.T("Landing gear"), Loc.T("Automatic landing lowers it, missions count it as landing legs, and it passes on only a quarter of a landing shock to the craft.")),
        ("ladder", Loc.T("Ladder"), Loc.T("Rungs along its height, climbed in clip mode (the astronaut's CLIP key). Turn on \"Can overlap other parts\" to mount it over a hull.")),
        ("sideladder", Loc.T("Side ladder"), Loc.T("A thin ladder on the outside of a hull, climbed from the side without clip mode.")),
        ("flotation", Loc.T("Float"), Loc.T("Lists with the boat and seaplane parts, and the builder shows how much it can carry on water. It only floats if its Relative density is below 1.")),
        ("aircraft", Loc.T("Aircraft part"), Loc.T("Starts lying along the runway when placed, like wings and cockpits.")),
        ("navLight", Loc.T("Blinking lamp"), Loc.T("Players pick steady, pulse or strobe for each placed lamp. Needs a Lit windows picture under MORE PICTURES: that is the light that blinks.")),
        ("pontoon", Loc.T("Pontoon"), Loc.T("Turn on Float too: this only places it right after the floats in the builder. Like a float, it only floats with a Relative density below 1.")),
        ("gridFin", Loc.T("Grid fin"), Loc.T("Lists with the fins in the builder instead of the aircraft parts. Give it the Wing ability so it steers.")),
        ("commDish", Loc.T("Network dish"), Loc.T("Links the craft into the communication network in worlds that use it. If it has a deploy animation, it links only while fully open.")),
    };

    /// <summary>Plain-words caption for the value a setting or action targets, whether it takes a label, and the unit and
    /// range its slider spans.</summary>
    internal static SettingTargetInfo SettingInfo(PartSettingTarget target)
    {
        checked
        {
            // Each arm sets a caption, whether the setting takes a label, and a unit. Where a
            // slider range exists it also sets the bounds; for example, EngineClusterCount spans 1
            // to 9 and WheelSuspensionScale spans 0.25 to 4. Arms that name no bounds keep the
            // record's defaults of negative and positive infinity, and pass null as the unit. A
            // target with no arm gets its enum name as the caption, takes no label, and has no
            // unit or range.
            return target switch
            {
                PartSettingTarget.TankFill => new SettingTargetInfo(Loc.T("Fuel load"), TakesLabel: true, RangeUnit: Loc.T("0 to 1"), Lowest: 0.0, Highest: 1.0),
                PartSettingTarget.TankPropellant => new SettingTargetInfo(Loc.T("Propellant"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BatteryFill => new SettingTargetInfo(Loc.T("Battery charge"), TakesLabel: true, RangeUnit: Loc.T("0 to 1"), Lowest: 0.0, Highest: 1.0),
                PartSettingTarget.EngineClusterCount => new SettingTargetInfo(Loc.T("Cluster size"), TakesLabel: true, RangeUnit: Loc.T("1 to 9"), Lowest: 1.0, Highest: 9.0),
                PartSettingTarget.ParachuteCanopyCount => new SettingTargetInfo(Loc.T("Canopies"), TakesLabel: true, RangeUnit: "count", Lowest: 1.0, Highest: 4.0),
                PartSettingTarget.ParachuteAutoFullDeploy => new SettingTargetInfo(Loc.T("Auto full deploy"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.CrewCount => new SettingTargetInfo(Loc.T("Crew at launch"), TakesLabel: false, RangeUnit: null),
                PartSettingTarget.BombYield => new SettingTargetInfo(Loc.T("Yield"), TakesLabel: true, RangeUnit: "kt", Lowest: 1E-06, Highest: 50000.0),
                PartSettingTarget.BombImpactToggle => new SettingTargetInfo(Loc.T("Explode on impact"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.SeparationImpulse => new SettingTargetInfo(Loc.T("Push force (separator)"), TakesLabel: true, RangeUnit: Loc.T("×"), Lowest: 0.0, Highest: 500.0),
                PartSettingTarget.EngineStartEnabled => new SettingTargetInfo(Loc.T("Engine starts"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.EngineGimbal => new SettingTargetInfo(Loc.T("Gimbal"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.EngineGimbalCentre => new SettingTargetInfo(Loc.T("Gimbal center"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BaseStyle => new SettingTargetInfo(Loc.T("Base look"), TakesLabel: false, RangeUnit: null),
                PartSettingTarget.TextureSkin => new SettingTargetInfo(Loc.T("Paint and skin"), TakesLabel: false, RangeUnit: null),
                PartSettingTarget.MarkingStyle => new SettingTargetInfo(Loc.T("Markings"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.SurfaceStyle => new SettingTargetInfo(Loc.T("Surface"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.WheelHubMount => new SettingTargetInfo(Loc.T("Hub mount"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.WheelStartEnabled => new SettingTargetInfo(Loc.T("Drive starts on"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.WheelSuspensionScale => new SettingTargetInfo(Loc.T("Stiffness"), TakesLabel: true, RangeUnit: Loc.T("×"), Lowest: 0.25, Highest: 4.0),
                PartSettingTarget.WheelTorqueScale => new SettingTargetInfo(Loc.T("Torque"), TakesLabel: true, RangeUnit: Loc.T("×"), Lowest: 0.0, Highest: 10.0),
                PartSettingTarget.StartDeployed => new SettingTargetInfo(Loc.T("At launch"), TakesLabel: false, RangeUnit: null),
                PartSettingTarget.CargoBay => new SettingTargetInfo(Loc.T("Cargo bay"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.CabinLights => new SettingTargetInfo(Loc.T("Lights"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BeaconMode => new SettingTargetInfo(Loc.T("Blink"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BeaconPeriod => new SettingTargetInfo(Loc.T("Blink period"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.WeaponDamage => new SettingTargetInfo(Loc.T("Damage"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.FairingWeldContents => new SettingTargetInfo(Loc.T("Weld to parts inside"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.FairingKeptFaces => new SettingTargetInfo(Loc.T("Stays attached"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.FairingStayTogether => new SettingTargetInfo(Loc.T("Stay together"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.FairingSeparationForce => new SettingTargetInfo(Loc.T("Push force (fairing)"), TakesLabel: true, RangeUnit: Loc.T("×"), Lowest: 0.0, Highest: 2.0),
                PartSettingTarget.HalfFairing => new SettingTargetInfo(Loc.T("Half fairing"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BallastMass => new SettingTargetInfo(Loc.T("Mass (ballast)"), TakesLabel: true, RangeUnit: "kg", Lowest: 1.0, Highest: 1E+09),
                PartSettingTarget.ControlSurfaceStartEnabled => new SettingTargetInfo(Loc.T("Steering starts"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.WeaponColor => new SettingTargetInfo(Loc.T("Shot color"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.Spares => new SettingTargetInfo(Loc.T("Packed spares"), TakesLabel: false, RangeUnit: null),
                PartSettingTarget.BalloonGas => new SettingTargetInfo(Loc.T("Lifting gas"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.BalloonFill => new SettingTargetInfo(Loc.T("Gas fill"), TakesLabel: true, RangeUnit: Loc.T(""), Lowest: 0.01, Highest: 1.0),
                PartSettingTarget.GeneratorStartOn => new SettingTargetInfo(Loc.T("On at launch"), TakesLabel: true, RangeUnit: null),
                PartSettingTarget.FuelCellFuel => new SettingTargetInfo(Loc.T("Fuel cell fuel"), TakesLabel: true, RangeUnit: null),
                _ => new SettingTargetInfo(target.ToString(), TakesLabel: false, RangeUnit: null),
            };
        }
    }

    /// <summary>What a setting or action targets, and how the form offers it.</summary>
    internal readonly record struct SettingTargetInfo(string Name, bool TakesLabel, string? RangeUnit, double Lowest = double.NegativeInfinity, double Highest = double.PositiveInfinity);
}
