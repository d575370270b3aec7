using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;
/// Expended-parachute art per part id, registered directly or loaded lazily on first use.
public static class ParachuteExpendedArtCache
{
    /// <summary>
    /// Every member forwards to this one static map, so a registration made anywhere is visible to
    /// every caller.
    /// </summary>
    private static readonly LazyAssetMap<Texture2D> Map = new();

    public static void Register(string partId, Texture2D value) => Map.Register(partId, value);

    public static void RegisterLoader(string partId, System.Func<Texture2D> loader)
        => Map.RegisterLoader(partId, loader);

        public static Texture2D For(string partId) => Map.For(partId);

    public static void ReleaseLoadedTextures() => Map.ReleaseLoaded();

    public static void Clear() => Map.Clear();
}
