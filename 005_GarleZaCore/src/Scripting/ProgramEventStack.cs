/*
 * Immutable data types for the pictorial program: an event definition with its settings and
 * blocks, a value type that pairs a kind with a unit, and a node of the expression tree. The
 * constructors normalise their input. Blank ids and labels get fallback text, and other ids and
 * labels are trimmed. Non-finite numbers and canvas coordinates become zero. Block and operand
 * lists are copied into fresh arrays, so later changes to the caller's list don't reach the node.
 * Factory methods on ProgramExpression build the common leaf and operator nodes, and sensor nodes
 * take their type from ProgramSensorTypes.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

/// <summary>
/// A root event definition: its kind, optional condition, message, role and body, its place on
/// the editor canvas, and the blocks it runs.
/// </summary>
public sealed class ProgramEventStack
{
    public ProgramEventStack(string id, string label, ProgramEventKind kind,
        IReadOnlyList<ProgramBlock> blocks, ProgramExpression? condition = null, string? message = null,
        string? role = null, string? bodyId = null, double canvasX = 0, double canvasY = 0,
        ProgramColor color = ProgramColor.Default, bool intercept = false, bool hideInFlight = false)
    {
        // For example, an id of "  launch " becomes "launch", while a null, empty or
        // all-whitespace id becomes "event".
        Id = string.IsNullOrWhiteSpace(id) ? "event" : id.Trim();
        Label = string.IsNullOrWhiteSpace(label) ? "Event" : label.Trim();
        Kind = kind;
        Condition = condition;
        Message = message;
        Role = role;
        BodyId = bodyId;
        // A NaN or infinite position falls back to the canvas origin, so layout arithmetic on it
        // stays finite.
        CanvasX = double.IsFinite(canvasX) ? canvasX : 0d;
        CanvasY = double.IsFinite(canvasY) ? canvasY : 0d;
        Color = color;
        Intercept = intercept;
        HideInFlight = hideInFlight;
        // The copy pins the block list as it was at construction, even if the caller's list
        // changes later.
        var copy = new ProgramBlock[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
        {
            copy[i] = blocks[i];
        }

        Blocks = copy;
    }

    public string Id { get; }
    public string Label { get; }
    public ProgramEventKind Kind { get; }
    public ProgramExpression? Condition { get; }
    public string? Message { get; }
    public string? Role { get; }
    public string? BodyId { get; }
    public double CanvasX { get; }
    public double CanvasY { get; }
    public ProgramColor Color { get; }
    /// <summary>Whether the event declares itself an interception.</summary>
    public bool Intercept { get; }
    /// <summary>Whether the event hides its in-flight display.</summary>
    public bool HideInFlight { get; }
    public IReadOnlyList<ProgramBlock> Blocks { get; }
}

/// <summary>A value type of the pictorial program: its kind and, for numbers, its unit.</summary>
public readonly record struct ProgramType(ProgramValueKind Kind, ProgramUnit Unit = ProgramUnit.Scalar)
{
    /// <summary>
    /// Only Number carries a meaningful unit; Boolean and Part are shared instances left at the
    /// default Scalar unit.
    /// </summary>
    public static ProgramType Number(ProgramUnit unit = ProgramUnit.Scalar) => new(ProgramValueKind.Number, unit);
    public static ProgramType Boolean { get; } = new(ProgramValueKind.Boolean);
    public static ProgramType Part { get; } = new(ProgramValueKind.Part);
}

/// <summary>One immutable node of the typed expression tree.</summary>
public sealed class ProgramExpression
{
    public ProgramExpression(
        string id,
        ProgramExpressionKind kind,
        ProgramType type,
        double number = 0,
        bool boolean = false,
        string? name = null,
        ProgramSensorKind sensor = ProgramSensorKind.MissionElapsed,
        IReadOnlyList<ProgramExpression>? operands = null)
    {
        // Same fallback and trimming as the event id, with "expression" as the default.
        Id = string.IsNullOrWhiteSpace(id) ? "expression" : id.Trim();
        Kind = kind;
        Type = type;
        Number = double.IsFinite(number) ? number : 0d;
        Boolean = boolean;
        Name = name;
        Sensor = sensor;
        // A null operand list becomes empty, so Operands is never null, and walkers such as
        // RenamePart and NamesPart can read Operands.Count directly.
        var source = operands ?? System.Array.Empty<ProgramExpression>();
        var owned = new ProgramExpression[source.Count];
        for (int i = 0; i < source.Count; i++)
        {
            owned[i] = source[i];
        }

        Operands = owned;
    }

    public string Id { get; }
    public ProgramExpressionKind Kind { get; }
    /// <summary>The expression's checked result type.</summary>
    public ProgramType Type { get; }
    /// <summary>The node's number, interpreted per kind; a non-finite value is stored as zero.</summary>
    public double Number { get; }
    public bool Boolean { get; }
    public string? Name { get; }
    public ProgramSensorKind Sensor { get; }
    public IReadOnlyList<ProgramExpression> Operands { get; }

    /// <summary>
    /// A number leaf whose type carries the unit; a non-finite value is stored as zero by the
    /// constructor.
    /// </summary>
    public static ProgramExpression Constant(string id, double value, ProgramUnit unit = ProgramUnit.Scalar)
        => new(id, ProgramExpressionKind.Number, ProgramType.Number(unit), value);

    public static ProgramExpression Flag(string id, bool value)
        => new(id, ProgramExpressionKind.Boolean, ProgramType.Boolean, boolean: value);

    /// <summary>
    /// A sensor reading with its selection, or the sensor's default selection when none is given.
    /// </summary>
    public static ProgramExpression SensorValue(string id, ProgramSensorKind sensor, string? selection = null)
        => new(
            id,
            ProgramExpressionKind.Sensor,
            ProgramSensorTypes.TypeOf(sensor),
            name: selection ?? ProgramSensorTypes.DefaultSelection(sensor),
            sensor: sensor);

    /// <summary>
    /// Name holds the part here, the same field a plain sensor uses for its selection, so
    /// IsPartName tells the two apart by the sensor kind and not by Name.
    /// </summary>
    public static ProgramExpression PartSensorValue(string id, ProgramSensorKind sensor, string part)
        => new(id, ProgramExpressionKind.Sensor, ProgramSensorTypes.TypeOf(sensor), name: part, sensor: sensor);

    public static ProgramExpression PartRef(string id, string part)
        => new(id, ProgramExpressionKind.PartReference, ProgramType.Part, name: part);

    /// <summary>
    /// A leaf that carries only a name and the caller's type, with Number left at zero and no
    /// operands.
    /// </summary>
    public static ProgramExpression Named(string id, ProgramExpressionKind kind, string name, ProgramType type) => new(id, kind, type, name: name);

    /// <summary>
    /// An operator node; the params array is copied by the constructor, so reusing the array
    /// afterwards doesn't alter the node.
    /// </summary>
    public static ProgramExpression Apply(string id, ProgramExpressionKind kind, ProgramType type, params ProgramExpression[] operands)
        => new(id, kind, type, operands: operands);
}
