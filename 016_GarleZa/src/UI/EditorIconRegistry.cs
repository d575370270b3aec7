/*
 * Declares seven plain enums: field kinds, paint tools, hub destinations, cloud sources, part
 * abilities, face reach and builder palette tabs. None sets explicit values, so each member's
 * number is its position counting from zero.
 */
namespace GarleZa.UI;

internal enum BodyFieldKind
{
    Number,
    Integer,
    HexColor,
    Text,
    Toggle
}

public enum PaintTool
{
    Brush,

    /// <summary>Same dabs as the brush, but it erases instead of compositing.</summary>
    Eraser,

    Fill,

    Line,

    Rectangle,

    Ellipse,

    Curve,

    Eyedropper
}

public enum CareerHubDestination
{
    Program,
    OpenWorld
}

internal enum CloudSourceChoice
{
    Off,
    Generated,
    Map,
    Still
}

internal enum PartAbility
{
    Command, Engine, Tank, Rcs, Battery, Solar, Radioisotope, Parachute, Wheel, Docking, HeatShield,
    Fairing, Fin, Wing, Grabber, Rope, Bomb, Ballast, FlightTermination, Drill, Crew, Winch, Laser, Sail,
    ReactionWheel, LaunchEscape, Storage, Balloon, FuelCell
}

internal enum PartFaceReach
{
    Collider,
    Whole,
    Part,
    None
}

public enum BuilderPaletteTab
{
    /// <summary>
    /// Inserting a tab anywhere in this list renumbers every tab after it.
    /// </summary>
    Commands, Tanks, Engines, Safety, Separators, Structures, Fins, Payload, Control, Land, Station, Electricity, Military, AirAndWater, Decals,
    Colony
}
