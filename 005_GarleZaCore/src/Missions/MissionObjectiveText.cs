/*
 * Turns body ids into player-facing names for objective text. HumanBodyName maps an id to an
 * English name marked for translation, BodyLabel translates that name, and BodyChoices joins
 * several labels into one phrase.
 */
namespace GarleZa.Core.Missions;

internal static class MissionObjectiveText
{
    public static string BodyChoices(string bodyId, IReadOnlyList<string> alternatives)
    {
        var result = BodyLabel(bodyId);
        for (var i = 0; i < alternatives.Count; i++)
        {
            var next = BodyLabel(alternatives[i]);
            // With alternatives [b, c] the result is "A, B or C": each earlier alternative is
            // joined with a comma and the last one with the translated "or" pattern. With no
            // alternatives, only the first label is returned.
            result = i == alternatives.Count - 1 ? Loc.F("{0} or {1}", result, next) : result + ", " + next;
        }
        return result;
    }

    public static string BodyLabel(string bodyId)
        => Loc.T(HumanBodyName(bodyId));

    public static string HumanBodyName(string bodyId)
    {
        // A null or empty id is returned unchanged, which also protects the bodyId[0] access
        // below.
        if (string.IsNullOrEmpty(bodyId))
            return bodyId;
        // The match ignores case. An unknown id keeps its spelling but gets an upper-case first
        // letter, so "ceres" becomes "Ceres".
        string result = bodyId.ToLowerInvariant() switch
        {
            "sun" => Loc.Mark("the Sun"),
            "mercury" => Loc.Mark("Mercury"),
            "venus" => Loc.Mark("Venus"),
            "earth" => Loc.Mark("Earth"),
            "moon" => Loc.Mark("the Moon"),
            "mars" => Loc.Mark("Mars"),
            "phobos" => Loc.Mark("Phobos"),
            "deimos" => Loc.Mark("Deimos"),
            "jupiter" => Loc.Mark("Jupiter"),
            "io" => Loc.Mark("Io"),
            "europa" => Loc.Mark("Europa"),
            "ganymede" => Loc.Mark("Ganymede"),
            "callisto" => Loc.Mark("Callisto"),
            "saturn" => Loc.Mark("Saturn"),
            "titan" => Loc.Mark("Titan"),
            "enceladus" => Loc.Mark("Enceladus"),
            "uranus" => Loc.Mark("Uranus"),
            "titania" => Loc.Mark("Titania"),
            "oberon" => Loc.Mark("Oberon"),
            "neptune" => Loc.Mark("Neptune"),
            "triton" => Loc.Mark("Triton"),
            "pluto" => Loc.Mark("Pluto"),
            "charon" => Loc.Mark("Charon"),
            _ => char.ToUpperInvariant(bodyId[0]) + bodyId[1..],
        };
        return result;
    }
}
