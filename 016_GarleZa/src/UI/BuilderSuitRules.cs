using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>Pure rules for astronaut suit parts on the Builder launch path.</summary>
internal static class BuilderSuitRules
{
    public static readonly string OneSuitText = Loc.Mark(
        "the astronaut part launches as a separate astronaut next to the craft, " +
        "seat crew in a cabin to fly them");
    public static readonly string SuitsText = Loc.Mark(
        "astronaut parts launch as separate astronauts next to the craft, " +
        "seat crew in a cabin to fly them");

    /// <summary>The suit parts in <paramref name="blueprint"/> when at least one non-suit
    /// part rides along; empty when every part is a suit.</summary>
    public static List<string> SuitsBesideCraft(GridBlueprint blueprint)
    {
        var suits = new List<string>();
        bool hasRealPart = false;
        foreach (GridPart part in blueprint.Parts)
        {
            // Parts are classified only by catalog id, and a suit is recorded by its instance id.
            if (CrewSpecies.IsSpecies(part.CatalogId))
                suits.Add(part.InstanceId);
            else
                hasRealPart = true;
        }
        // A blueprint made only of suits has no craft to launch beside, so it yields no suits. An
        // empty blueprint also returns an empty list.
        if (!hasRealPart) suits.Clear();
        return suits;
    }

    /// <summary>
    /// Any count other than one, including zero, uses the plural text.
    /// </summary>
    public static string Text(int suitCount)
        => Loc.T(suitCount == 1 ? OneSuitText : SuitsText);
}
