/*
 * Names a star in plain words and files it under a population component, reading the same evidence
 * in the same order for both. It checks the star's class for remnants and brown dwarfs first, then
 * Wolf-Rayet or luminous-blue-variable prefixes in the spectral type, then a luminosity class,
 * then temperature. The luminosity class is the roman numeral a spectral type declares, found by a
 * regular expression. When the type declares none, it falls back to the evolutionary stage
 * computed from temperature, radius and luminosity. Describe builds either a translated label or
 * the fixed English one through the same branches, so the two always name the same kind.
 */
namespace GarleZa.Core.Galaxy;

using System.Text.RegularExpressions;

using StarSurface = GarleZa.Core.Bodies.StarSurface;

public static class StellarKindLabel
{
    /// <summary>
    /// Matched only at the start of the type and not anchored at its end, so trailing peculiarity
    /// codes are ignored. The numeral alternatives are tried in order with the longer ones first.
    /// If "I" came ahead of "III" or "IV", giants and subgiants would read as supergiants. For
    /// example, "K0III" captures "III" and "G2V" captures "V".
    /// </summary>
    private static readonly Regex LuminosityClassPattern = new(
        "^[OBAFGKMLTY][0-9][0-9.+]*"
        + "(?:-[OBAFGKMLTY]?[0-9][0-9.+]*)?"
        + "(?:[a-z]{1,3}[OBAFGKM][0-9][0-9.]*)?"
        + "(0|Ia-?ab|Iab|Ia|Ib|III|II|IV|VI|V|I)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Dwarf tiers. A temperature takes the first tier whose minimum it meets, and anything below
    /// the orange minimum is a red dwarf.
    /// </summary>
    private const double BlueMinimumK = 10_000;
    private const double WhiteMinimumK = 7_300;
    private const double YellowWhiteMinimumK = 6_000;
    private const double YellowMinimumK = 5_300;
    private const double OrangeMinimumK = 3_900;
    /// <summary>
    /// Evolved stars use a coarser scale. A 5,800 K star is a yellow giant through this 5,000 K
    /// minimum, and a 5,800 K dwarf is a yellow dwarf through the 5,300 K dwarf minimum.
    /// </summary>
    private const double GiantYellowMinimumK = 5_000;
    private const double GiantOrangeMinimumK = 4_000;

    public static string WithSpectralType(StellarParameters star)
    {
        string label = Of(star);
        string? type = star.SpectralType?.Trim();
        // A null, empty or all-blank type leaves the bare label. Otherwise the trimmed type is
        // appended in parentheses.
        return string.IsNullOrEmpty(type) ? label : Loc.F("{0} ({1})", label, type);
    }

    public static string Of(StellarParameters star) => Describe(star, shown: true);

    /// <summary>
    /// The same classification in its fixed English, untranslated.
    /// </summary>
    public static string EnglishOf(StellarParameters star) => Describe(star, shown: false);

    private static string Describe(StellarParameters star, bool shown)
    {
        // Every fixed phrase passes through K, so only the shown path calls Loc.T and the English
        // path returns the marked text as it stands.
        string K(string english) => shown ? Loc.T(english) : english;

        switch (star.Class)
        {
            case StellarClass.BlackHole:
                return K(Loc.Mark("Black hole"));
            case StellarClass.NeutronStar:
                return K(Loc.Mark("Neutron star"));
            case StellarClass.WhiteDwarf:
                return K(Loc.Mark("White dwarf"));
            case StellarClass.BrownDwarf:
                return K(Loc.Mark("Brown dwarf"));
        }

        // Checked before any luminosity class, so a Wolf-Rayet or luminous-blue-variable prefix
        // wins over a numeral the type may also carry.
        string? type = star.SpectralType;
        if (IsWolfRayet(type))
        {
            return K(Loc.Mark("Wolf-Rayet star"));
        }

        if (IsLuminousBlueVariable(type))
        {
            return K(Loc.Mark("Luminous blue variable"));
        }

        LuminosityClass luminosity = LuminosityClassOf(star);
        double temperature = star.TemperatureK;
        // Supergiants skip orange: a 4,500 K supergiant is named red, while a 4,500 K giant is
        // named orange. The hue is used only by the evolved cases in the next switch.
        string hue =
            temperature >= BlueMinimumK ? Loc.Mark("Blue")
            : temperature >= WhiteMinimumK ? Loc.Mark("White")
            : temperature >= GiantYellowMinimumK ? Loc.Mark("Yellow")
            : temperature >= GiantOrangeMinimumK && luminosity is not LuminosityClass.Supergiant
                ? Loc.Mark("Orange")
            : Loc.Mark("Red");

        switch (luminosity)
        {
            case LuminosityClass.Supergiant:
                // The English path concatenates directly, while the shown path formats the
                // translated hue into a translated phrase.
                return shown ? Loc.F("{0} supergiant", K(hue)) : hue + " supergiant";
            case LuminosityClass.BrightGiant:
                return shown ? Loc.F("{0} bright giant", K(hue)) : hue + " bright giant";
            case LuminosityClass.Giant:
                return shown ? Loc.F("{0} giant", K(hue)) : hue + " giant";
            case LuminosityClass.Subgiant:
                return shown ? Loc.F("{0} subgiant", K(hue)) : hue + " subgiant";
        }

        // Dwarf and Unknown luminosity classes both fall through to these temperature tiers.
        if (temperature >= BlueMinimumK)
        {
            return K(Loc.Mark("Blue star"));
        }

        if (temperature >= WhiteMinimumK)
        {
            return K(Loc.Mark("White star"));
        }

        if (temperature >= YellowWhiteMinimumK)
        {
            return K(Loc.Mark("Yellow-white star"));
        }

        if (temperature >= YellowMinimumK)
        {
            return K(Loc.Mark("Yellow dwarf"));
        }

        return temperature >= OrangeMinimumK ? K(Loc.Mark("Orange dwarf")) : K(Loc.Mark("Red dwarf"));
    }

    /// <summary>
    /// Files a star among the galaxy's population components by what the star is: remnants and
    /// brown dwarfs by their class, evolved stars by their luminosity class, the rest by temperature.
    /// </summary>
    public static StellarPopulationComponent ComponentOf(StellarParameters star)
    {
        ArgumentNullException.ThrowIfNull(star);

        switch (star.Class)
        {
            case StellarClass.BlackHole:
                return StellarPopulationComponent.BlackHole;
            case StellarClass.NeutronStar:
                return StellarPopulationComponent.NeutronStar;
            case StellarClass.WhiteDwarf:
                return StellarPopulationComponent.WhiteDwarf;
            case StellarClass.BrownDwarf:
                return StellarPopulationComponent.BrownDwarf;
        }

        string? spectralType = star.SpectralType;
        if (IsWolfRayet(spectralType) || IsLuminousBlueVariable(spectralType))
        {
            return StellarPopulationComponent.Supergiant;
        }

        switch (LuminosityClassOf(star))
        {
            case LuminosityClass.Supergiant:
                return StellarPopulationComponent.Supergiant;
            // Bright giants and giants share one component; subgiants fall through to the
            // temperature bands.
            case LuminosityClass.BrightGiant:
            case LuminosityClass.Giant:
                return StellarPopulationComponent.Giant;
        }

        double temperature = star.TemperatureK;
        // These cut-offs differ slightly from the label tiers. A 10,200 K dwarf is labelled a blue
        // star but filed under A, and a 5,970 K dwarf is labelled a yellow dwarf but filed under
        // F.
        if (temperature >= 10_400)
        {
            return StellarPopulationComponent.HotMainSequence;
        }

        if (temperature >= WhiteMinimumK)
        {
            return StellarPopulationComponent.A;
        }

        if (temperature >= 5_950)
        {
            return StellarPopulationComponent.F;
        }

        if (temperature >= 5_280)
        {
            return StellarPopulationComponent.G;
        }

        return temperature >= 3_880 ? StellarPopulationComponent.K : StellarPopulationComponent.M;
    }

    /// <summary>
    /// Ordinal prefix tests, so case matters and a lower-case prefix does not count.
    /// </summary>
    private static bool IsWolfRayet(string? type) =>
        type is not null
        && (type.StartsWith("WN", StringComparison.Ordinal)
            || type.StartsWith("WC", StringComparison.Ordinal)
            || type.StartsWith("WO", StringComparison.Ordinal));

    private static bool IsLuminousBlueVariable(string? type) =>
        type is not null && type.StartsWith("LBV", StringComparison.Ordinal);

    private enum LuminosityClass
    {
        /// <summary>
        /// The spectral type carries no class, so the star asks its own numbers.
        /// </summary>
        Unknown,

        Supergiant,
        BrightGiant,
        Giant,
        Subgiant,
        Dwarf,
    }

    /// <summary>
    /// The luminosity class the spectral type declares where it declares one, else the evolutionary
    /// stage read from the star's own temperature, radius and luminosity.
    /// </summary>
    private static LuminosityClass LuminosityClassOf(StellarParameters star)
    {
        // A declared numeral is kept as it is, even V on a star whose class is giant. The stage is
        // computed only when the type declares nothing.
        LuminosityClass declared = Parse(star.SpectralType);
        if (declared is not LuminosityClass.Unknown)
        {
            return declared;
        }

        StarSurface.Stage stage = StellarEvolution.StageOf(
            star.TemperatureK,
            star.RadiusSolar,
            star.LuminositySolar
        );
        // A star classed as a giant reads at least as a giant.
        if (star.Class == StellarClass.Giant && stage < StarSurface.Stage.Giant)
        {
            // The comparison relies on the stage enum ordering the earlier stages below Giant.
            // Raising the stage here gives a giant-classed star at least the Giant class even when
            // its numbers read as main sequence.
            stage = StarSurface.Stage.Giant;
        }

        // Stages below subgiant map to Unknown, which Describe treats like Dwarf and ComponentOf
        // files by temperature.
        return stage switch
        {
            StarSurface.Stage.Supergiant => LuminosityClass.Supergiant,
            StarSurface.Stage.BrightGiant => LuminosityClass.BrightGiant,
            StarSurface.Stage.Giant => LuminosityClass.Giant,
            StarSurface.Stage.Subgiant => LuminosityClass.Subgiant,
            _ => LuminosityClass.Unknown,
        };
    }

    /// <summary>
    /// True where the declared type carries a supergiant, bright giant or giant luminosity class.
    /// </summary>
    public static bool CarriesEvolvedClass(string? spectralType)
    {
        // Subgiant, dwarf, missing and unparsable types all give false.
        LuminosityClass parsed = Parse(spectralType);
        return parsed is LuminosityClass.Supergiant or LuminosityClass.BrightGiant or LuminosityClass.Giant;
    }

    /// <summary>
    /// The luminosity class of an MK spectral type, read from the roman numeral closing the code.
    /// </summary>
    private static LuminosityClass Parse(string? spectralType)
    {
        if (string.IsNullOrEmpty(spectralType))
        {
            return LuminosityClass.Unknown;
        }

        Match match = LuminosityClassPattern.Match(spectralType);
        if (!match.Success)
        {
            return LuminosityClass.Unknown;
        }

        // Any other capture, meaning 0, the Ia, Iab and Ib forms, or plain I, counts as a
        // supergiant.
        return match.Groups[1].Value switch
        {
            "III" => LuminosityClass.Giant,
            "II" => LuminosityClass.BrightGiant,
            "IV" => LuminosityClass.Subgiant,
            "V" or "VI" => LuminosityClass.Dwarf,
            _ => LuminosityClass.Supergiant,
        };
    }
}
