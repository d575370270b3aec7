using System;
using System.Collections.Generic;
using System.Reflection;
using GarleZa.Community;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>
/// Finds code by type name across every assembly this game is made of.
///
/// Game code no longer sits in one project, so a plain <c>Type.GetType(name)</c> only sees the caller's own
/// assembly.
/// </summary>
internal static class GameCodeAssemblies
{
    /// <summary>
    /// Every place type names live. Checked in order.
    /// </summary>
    static readonly Assembly[] Owners =
    {
        // This assembly itself.
        typeof(GameCodeAssemblies).Assembly,
        // The simulation.
        typeof(WorldState).Assembly,
        // The core maths and the mod catalogs.
        typeof(Vec2D).Assembly,
        typeof(Catalogs).Assembly,
        // Multiplayer.
        typeof(GameSession).Assembly,
        // The community client.
        typeof(CommunityClient).Assembly,
        // The editors, their fields and the UI.
        typeof(PartEditorFields).Assembly,
        typeof(UiKit).Assembly,
        typeof(PartVisualRenderer).Assembly,
        // The map view.
        typeof(MapView).Assembly,
        // The chat overlay and the editor scenes.
        typeof(ChatOverlay).Assembly,
        typeof(BuilderScene).Assembly,
        typeof(BodyStudioScene).Assembly,
        typeof(MissionStudioScene).Assembly,
        // The flight-scene HUD services.
        typeof(HudServices).Assembly,
    };

    /// <summary>Looks a type name up in every owner assembly in order, then in the planet art and paint
    /// assemblies.</summary>
    internal static Type? FindType(string name)
    {
        // The first match wins, so a name present in two assemblies resolves to the earlier owner.
        // Assembly.GetType returns null rather than throwing when the name is absent.
        foreach (Assembly owner in Owners)
        {
            Type? type = owner.GetType(name);
            if (type != null)
                return type;
        }
        // These two assemblies are searched only here. Types() never enumerates them.
        return typeof(PlanetArtBaker).Assembly.GetType(name)
            ?? typeof(PaintCanvas).Assembly.GetType(name);
    }

    /// <summary>Every type that loads from every owner assembly.</summary>
    internal static IEnumerable<Type> Types()
    {
        // This is lazy: GetTypes runs only as the caller enumerates.
        foreach (Assembly owner in Owners)
        {
            Type?[] found;
            try
            {
                found = owner.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                found = error.Types;
            }
            foreach (Type? type in found)
            {
                // Skips the null entries left by a partial load.
                if (type != null)
                    yield return type;
            }
        }
    }
}
