using System;
using System.Collections.Generic;

namespace GarleZa.UI;

/// <summary>
/// <para>
/// Colour catalogue for the program blocks. Each category has two palette families, a
/// DARK set and a LIGHT set, and every set has a FACE, a SELECTED state and a ZEBRA stripe.
/// </para>
/// <para>
/// A category also carries its dark glyph swatch. Neutral categories
/// (Event, Comment, Convert, Literal) are listed in <see cref="Neutral"/>.
/// </para>
/// </summary>
public static class ProgramBlockColors
{
    /// <summary>White text/icon colour.</summary>
    public const string WhiteText = "FFFFFF";

    /// <summary>Near-black text/icon colour for the light Flow palette.</summary>
    public const string InkText = "0D151C";

    /// <summary>Events.</summary>
    public static readonly Entry Event = new(new Faces("343B47", "434C5B", "2A3039"), new Faces("B9C2CE", "D2D9E2", "A3ADBB"));

    /// <summary>Loops, runs and control flow (marigold).</summary>
    public static readonly Entry Flow = new(new Faces("F5AA31", "FFC466", "CC8721"), new Faces("F0A52E", "F7BE60", "D18A1F"), InkText);

    /// <summary>Effects and instructions (lapisBlue).</summary>
    public static readonly Entry Action = new(new Faces("2774D8", "3B89EF", "2060B3"), new Faces("5596EC", "77ADF4", "4786D8"));

    /// <summary>Guidance, context and coordinate systems (tealBlue).</summary>
    public static readonly Entry Guidance = new(new Faces("06818F", "1397A6", "056B77"), new Faces("42B5C2", "66CDD8", "30919C"));

    /// <summary>Logs (indigo).</summary>
    public static readonly Entry Log = new(new Faces("5B65F0", "6E77FF", "4B54C7"), new Faces("8087ED", "999FF2", "747BE0"));

    /// <summary>Broadcast and data messages (royalPurple).</summary>
    public static readonly Entry Message = new(new Faces("8C52F0", "9D64FF", "7444C7"), new Faces("A47BEC", "B795F2", "986FDF"));

    /// <summary>Waiting and streaming data in (orchid).</summary>
    public static readonly Entry Wait = new(new Faces("AF45CC", "C75AE5", "913AA9"), new Faces("C072D6", "D08DE2", "B366C9"));

    /// <summary>Data, lists and variables (hotPink).</summary>
    public static readonly Entry Data = new(new Faces("DE236E", "FA3986", "B81E5B"), new Faces("E36698", "EE85AF", "D55A8B"));

    /// <summary>Pass / branch-true / mission complete (successGreen).</summary>
    public static readonly Entry Success = new(new Faces("0B8745", "189D56", "097039"), new Faces("3DB374", "5FCA91", "2E965F"));

    /// <summary>Fail / branch-false / mission failed (failureRed).</summary>
    public static readonly Entry Failure = new(new Faces("DF2D33", "FB4249", "BA252A"), new Faces("ED6468", "F68488", "DF575C"));

    /// <summary>Comments and unnecessary code.</summary>
    public static readonly Entry Comment = new(new Faces("6B7685", "7E8A9A", "58626E"), new Faces("959FAB", "ACB5C1", "7D8591"));

    /// <summary>Maths operators (green).</summary>
    public static readonly Entry ReporterOperator = new(new Faces("AEDB30", "CDF266", "87AD1F"), new Faces("ACD638", "CAED6B", "88AD23"), InkText);

    /// <summary>Logic (sportsGreen).</summary>
    public static readonly Entry ReporterLogic = new(new Faces("188820", "279E2F", "14701A"), new Faces("4AB151", "6BC771", "3B9641"));

    /// <summary>Sensors and things that create new reporter values.</summary>
    public static readonly Entry ReporterSensor = new(new Faces("C738AA", "E14CC3", "A52E8D"), new Faces("D16DBD", "DF89CD", "C361AF"));

    /// <summary>Variable get/set and user-defined procedure calls (same as <see cref="Data"/>).</summary>
    public static readonly Entry ReporterVariable = Data;

    /// <summary>Unit / time / base-mass / base-length conversion (grimGrey).</summary>
    public static readonly Entry ReporterConvert = new(new Faces("6F767E", "838A93", "5C6169"), new Faces("BAC0C8", "D4D9E0", "81858B"));

    /// <summary>Constants and maths constants.</summary>
    public static readonly Entry ReporterLiteral = new(new Faces("697687", "7D8A9C", "576270"), new Faces("8E98A7", "A4AEBB", "7B8593"));

    /// <summary>
    /// Names of the neutral categories.
    /// </summary>
    public static IReadOnlyList<string> Neutral { get; } = new[] { "Event", "Comment", "ReporterConvert", "ReporterLiteral" };

    /// <summary>All categories by name.</summary>
    public static IReadOnlyList<KeyValuePair<string, Entry>> All { get; } = new KeyValuePair<string, Entry>[]
    {
        new("Event", Event),
        new("Flow", Flow),
        new("Action", Action),
        new("Guidance", Guidance),
        new("Log", Log),
        new("Message", Message),
        new("Wait", Wait),
        new("Data", Data),
        new("Success", Success),
        new("Failure", Failure),
        new("Comment", Comment),
        new("ReporterOperator", ReporterOperator),
        new("ReporterLogic", ReporterLogic),
        new("ReporterSensor", ReporterSensor),
        new("ReporterVariable", ReporterVariable),
        new("ReporterConvert", ReporterConvert),
        new("ReporterLiteral", ReporterLiteral)
    };

    /// <summary>
    /// The three colours a block uses in each palette: the face is the main colour, the
    /// selected colour is the highlighted state and the zebra colour is the stripe colour.
    /// </summary>
    public readonly record struct Faces(string Face, string Selected, string Zebra);

    /// <summary>One colour category across both palettes.</summary>
    /// <param name="DarkText">
    /// The dark glyph swatch. White on every category except Flow and Operator, which
    /// carry a near-black glyph.
    /// </param>
    public readonly record struct Entry(Faces Dark, Faces Light, string DarkText = WhiteText);
}
