using System.Runtime.CompilerServices;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>How a part's size-dependent stats scale when the part is resized off its authored size: by the width
/// factor raised to <c>WidthPower</c> times the height factor raised to <c>HeightPower</c>, so doubling the width
/// multiplies the outcome by <c>2^WidthPower</c>. The powers let a part say which dimension each quantity belongs to
/// (COR-001.12.2).</summary>
public readonly record struct PartScaleLaw(double WidthPower, double HeightPower)
{
    /// <summary>The largest power a scale law may carry (see <see cref="IsValidPower"/>).</summary>
    public const double MaxPower = 3;

    /// <summary>Area: scaled by the width and the height alike; the default, which a quantity with no authored law
    /// takes.</summary>
    public static readonly PartScaleLaw Area = new(1, 1);

    /// <summary>Width: scaled by the width alone, unchanged by the height.</summary>
    public static readonly PartScaleLaw Width = new(1, 0);

    /// <summary>Height: scaled by the height alone, unchanged by the width.</summary>
    public static readonly PartScaleLaw Height = new(0, 1);

    /// <summary>Volume: scaled by the width twice and the height once.</summary>
    public static readonly PartScaleLaw Volume = new(2, 1);

    /// <summary>Solid: width^1.5 * height^1.5.</summary>
    public static readonly PartScaleLaw Solid = new(1.5, 1.5);

    /// <summary>Fixed: unchanged at every size.</summary>
    public static readonly PartScaleLaw Fixed = new(0, 0);

    /// <summary>Whether this law is <see cref="Area"/>, which a quantity with no authored law is.</summary>
    public bool IsArea => WidthPower == 1 && HeightPower == 1;

    /// <summary>The factor a quantity scales by on a part resized by the given width and height factors, relative to
    /// its authored size. One for a part at its authored size (COR-001.9).</summary>
    public double Factor(double sx, double sy) => Power(sx, WidthPower) * Power(sy, HeightPower);

    // The common powers are computed directly rather than through Math.Pow.
    private static double Power(double value, double power) => power switch
    {
        1 => value,
        1.5 => value * Math.Sqrt(value),
        2 => value * value,
        3 => value * value * value,
        0 => 1,
        _ => Math.Pow(value, power),
    };

    /// <summary>The law's name in a part's JSON, or <c>null</c> for a law with no name: a custom pair.</summary>
    public string? Name =>
        this == Area ? "area" :
        this == Width ? "width" :
        this == Height ? "height" :
        this == Volume ? "volume" :
        this == Solid ? "solid" :
        this == Fixed ? "fixed" :
        null;

    /// <summary>The named law, or <c>false</c> (and <see cref="Area"/>) for a name that is no law.</summary>
    public static bool TryNamed(string? name, out PartScaleLaw law)
    {
        // Names are matched case-sensitively against the same strings Name returns, so every named
        // law reads back as itself. A null name falls to the default branch.
        switch (name)
        {
            case "area":
                law = Area; return true;
            case "width":
                law = Width; return true;
            case "height":
                law = Height; return true;
            case "volume":
                // Example: width doubled, height 1.5 times gives 2^2 * 1.5 = 6.
                law = Volume; return true;
            case "solid":
                // Example: width four times, height unchanged gives 4^1.5 * 1 = 8.
                law = Solid; return true;
            case "fixed":
                law = Fixed; return true;
            default:
                // The fallback is the law a quantity with no authored law takes. The false result
                // still tells an unknown name apart from "area".
                law = Area; return false;
        }
    }

    /// <summary>Whether a power is one a scale can carry, finite and between zero and <see cref="MaxPower"/>.</summary>
    public static bool IsValidPower(double power) =>
        double.IsFinite(power) && power >= 0 && power <= MaxPower;
}
