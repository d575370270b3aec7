using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;
using GarleZa.Net;
using static GarleZa.Loc;

namespace GarleZa.Engine;

/// <summary>Turns a status menu's flag choice into one the simulation will accept.</summary>
/// <remarks>
/// A picture choice is "import:" plus its imported picture's id; its fitted PNG is prepared once
/// per id and added to the world's flag pictures.
/// </remarks>
public static class FlagPlanting
{
    /// <summary>Bounds the cache of prepared pictures.</summary>
    const int MaxPrepared = 32;
    static readonly Dictionary<string, string> Prepared = new(StringComparer.Ordinal);

    public static string PlantableId(WorldState world, GameSession session, string chosenId)
    {
        // Null and any id without the prefix pass through unchanged.
        if (chosenId == null || !chosenId.StartsWith("import:", StringComparison.Ordinal))
            return chosenId;
        var libraryImageId = chosenId["import:".Length..];
        // Only successes are cached, so a picture that failed is looked up again on the next
        // choice.
        if (!Prepared.TryGetValue(libraryImageId, out var png))
        {
            png = FlagClothArt.FlagPictureFromLibrary(libraryImageId);
            if (png == null)
            {
                Notice(world, T("That picture is not in your imported pictures any more, so the default flag was planted."));
                return null;
            }
            // The whole cache is dropped when full, holding it to 32 entries.
            if (Prepared.Count >= MaxPrepared)
                Prepared.Clear();
            Prepared[libraryImageId] = png;
        }
        // TryAdd runs on every plant, cached or not, so the world's own picture rules are applied
        // each time.
        if (!world.FlagPictures.TryAdd(png, world.PlantedFlags, out var planted, out var refusal))
        {
            // The refusal may be null, in which case the generic reason is shown.
            Notice(world, F("{0} The default flag was planted.", refusal ?? T("That picture cannot be a flag.")));
            return null;
        }
        // With no session, nothing is shared, but the flag still plants.
        session?.ShareFlagPicture(planted);
        return FlagPictureStore.IdFor(planted);
    }

    static void Notice(WorldState world, string text) =>
        world.SimEvents.Add(new SessionNoticeEvent { Text = text });
}
