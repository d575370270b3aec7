/*
 * Maps each moon variety to a bit flag, a has-air test and three kinds of localized text: a short
 * label, a singular or plural noun, and a one-line description. All lists the eleven varieties,
 * and AirMask is built from Bit, so HasAir depends on both. Label and Description return an empty
 * string for a value outside the named varieties, while Noun falls back to the rocky wording.
 */
namespace GarleZa.Core.Galaxy;

public static class MoonKinds
{
    /// <summary>Every variety, in a fixed order.</summary>
    public static readonly IReadOnlyList<MoonKind> All =
    [
        MoonKind.Lush, MoonKind.Ocean, MoonKind.Titan, MoonKind.Desert,
        MoonKind.Greenhouse, MoonKind.Frozen, MoonKind.Lava, MoonKind.Volcanic,
        MoonKind.Geyser, MoonKind.Icy, MoonKind.Rocky,
    ];

    /// <summary>The bits of the varieties that have air.</summary>
    public static readonly int AirMask =
        Bit(MoonKind.Titan) | Bit(MoonKind.Lush) | Bit(MoonKind.Ocean) | Bit(MoonKind.Desert)
        | Bit(MoonKind.Greenhouse) | Bit(MoonKind.Frozen) | Bit(MoonKind.Lava);

    /// <summary>
    /// The variety's numeric value is the bit position, so a value of 3 gives 8; because C# masks
    /// an int shift count to five bits, a value of 32 or more would wrap back onto a low bit.
    /// </summary>
    public static int Bit(MoonKind kind) => 1 << (byte)kind;

    /// <summary>
    /// Seven varieties have air (Titan, Lush, Ocean, Desert, Greenhouse, Frozen, Lava); Volcanic,
    /// Geyser, Icy and Rocky test false because their bits are absent from the mask.
    /// </summary>
    public static bool HasAir(MoonKind kind) => (AirMask & Bit(kind)) != 0;

    public static string Label(MoonKind kind) => kind switch
    {
        MoonKind.Lush => Loc.T("Lush (Pandora-like)"),
        MoonKind.Ocean => Loc.T("Ocean (water world)"),
        MoonKind.Titan => Loc.T("Hazy (Titan-like)"),
        MoonKind.Desert => Loc.T("Desert (Mars-like)"),
        MoonKind.Greenhouse => Loc.T("Greenhouse (Venus-like)"),
        MoonKind.Frozen => Loc.T("Frozen (ice, cold air)"),
        MoonKind.Lava => Loc.T("Lava (molten, hot air)"),
        MoonKind.Volcanic => Loc.T("Volcanic (Io-like, no air)"),
        MoonKind.Geyser => Loc.T("Geysers (Enceladus-like)"),
        MoonKind.Icy => Loc.T("Icy"),
        MoonKind.Rocky => Loc.T("Rocky"),
        _ => "",
    };

    /// <summary>The noun for the variety, singular or plural.</summary>
    public static string Noun(MoonKind kind, int count)
    {
        // Only exactly one takes the singular, so a count of 0 or a negative count reads as
        // plural.
        bool one = count == 1;
        // The default arm covers Rocky and any unnamed value alike, unlike Label and Description,
        // which give "" for unnamed values.
        return kind switch
        {
            MoonKind.Lush => one ? Loc.T("Pandora-like moon") : Loc.T("Pandora-like moons"),
            MoonKind.Ocean => one ? Loc.T("ocean moon") : Loc.T("ocean moons"),
            MoonKind.Titan => one ? Loc.T("Titan-like moon") : Loc.T("Titan-like moons"),
            MoonKind.Desert => one ? Loc.T("desert moon") : Loc.T("desert moons"),
            MoonKind.Greenhouse => one ? Loc.T("Venus-like moon") : Loc.T("Venus-like moons"),
            MoonKind.Frozen => one ? Loc.T("frozen moon with air") : Loc.T("frozen moons with air"),
            MoonKind.Lava => one ? Loc.T("lava moon") : Loc.T("lava moons"),
            MoonKind.Volcanic => one ? Loc.T("volcanic moon") : Loc.T("volcanic moons"),
            MoonKind.Geyser => one ? Loc.T("geyser moon") : Loc.T("geyser moons"),
            MoonKind.Icy => one ? Loc.T("icy moon") : Loc.T("icy moons"),
            _ => one ? Loc.T("rocky moon") : Loc.T("rocky moons"),
        };
    }

    public static string Description(MoonKind kind) => kind switch
    {
        MoonKind.Lush => Loc.T("Green or red forests and open seas under a blue sky: a Pandora."),
        MoonKind.Ocean => Loc.T("A water world: open sea from pole to pole, broken by a few islands and ice."),
        MoonKind.Titan => Loc.T("Orange haze over methane seas, dunes, craters or mountains, like Titan."),
        MoonKind.Desert => Loc.T("Rust dunes under thin air, like Mars."),
        MoonKind.Greenhouse => Loc.T("Crushing CO2 air and acid clouds, like Venus."),
        MoonKind.Frozen => Loc.T("An ice shell under thin, cold nitrogen air."),
        MoonKind.Lava => Loc.T("A crust kept molten by its planet's tides, under hot volcanic air."),
        MoonKind.Volcanic => Loc.T("Sulfur plumes from a tidally heated crust, like Io."),
        MoonKind.Geyser => Loc.T("Ice plumes venting from cracks, like Enceladus."),
        MoonKind.Icy => Loc.T("An airless world of ice."),
        MoonKind.Rocky => Loc.T("Airless cratered rock."),
        _ => "",
    };
}
