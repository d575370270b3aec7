/*
 * Keeps six separate static texture tables keyed by separator id (plain, cap, cap short, and a
 * white form of each) and forwards every call to the matching LazyAssetMap. Each table takes
 * either a ready Texture2D or a Func<Texture2D> loader for an id, and each For method looks up one
 * table by id, possibly returning null. ReleaseLoadedTextures and Clear run across all six tables,
 * so callers never handle them one at a time. Because the tables are static, registrations are
 * shared by every caller.
 */
using Godot;
using System;
using GarleZa.Mods;

namespace GarleZa.Engine;

public static class EngineSleeveTextureCache
{
    /// <summary>
    /// Each table is its own instance, and each For method reads only the table that its own pair
    /// of Register methods writes, so a separator needing cap or white art must be registered in
    /// each of those tables.
    /// </summary>
    private static readonly LazyAssetMap<Texture2D> Map = new();
    private static readonly LazyAssetMap<Texture2D> CapMap = new();
    private static readonly LazyAssetMap<Texture2D> CapShortMap = new();
    private static readonly LazyAssetMap<Texture2D> WhiteMap = new();
    private static readonly LazyAssetMap<Texture2D> CapWhiteMap = new();
    private static readonly LazyAssetMap<Texture2D> CapShortWhiteMap = new();

    /// <summary>
    /// Each Register and RegisterLoader pair feeds the same table, one with a built texture and one
    /// with a loader delegate for that id.
    /// </summary>
    public static void Register(string separatorId, Texture2D texture) => Map.Register(separatorId, texture);
    public static void RegisterLoader(string separatorId, Func<Texture2D> loader) => Map.RegisterLoader(separatorId, loader);
    public static void RegisterCap(string separatorId, Texture2D texture) => CapMap.Register(separatorId, texture);
    public static void RegisterCapLoader(string separatorId, Func<Texture2D> loader) => CapMap.RegisterLoader(separatorId, loader);
    public static void RegisterCapShort(string separatorId, Texture2D texture) => CapShortMap.Register(separatorId, texture);
    public static void RegisterCapShortLoader(string separatorId, Func<Texture2D> loader) => CapShortMap.RegisterLoader(separatorId, loader);
    public static void RegisterWhite(string separatorId, Texture2D texture) => WhiteMap.Register(separatorId, texture);
    public static void RegisterWhiteLoader(string separatorId, Func<Texture2D> loader) => WhiteMap.RegisterLoader(separatorId, loader);
    public static void RegisterCapWhite(string separatorId, Texture2D texture) => CapWhiteMap.Register(separatorId, texture);
    public static void RegisterCapWhiteLoader(string separatorId, Func<Texture2D> loader) => CapWhiteMap.RegisterLoader(separatorId, loader);
    public static void RegisterCapShortWhite(string separatorId, Texture2D texture) => CapShortWhiteMap.Register(separatorId, texture);
    public static void RegisterCapShortWhiteLoader(string separatorId, Func<Texture2D> loader) => CapShortWhiteMap.RegisterLoader(separatorId, loader);

    /// <summary>
    /// The id may be null; the result then, or for an unregistered id, is decided by
    /// LazyAssetMap.For.
    /// </summary>
    public static Texture2D? For(string? separatorId) => Map.For(separatorId);
    public static Texture2D? CapFor(string? separatorId) => CapMap.For(separatorId);
    public static Texture2D? CapShortFor(string? separatorId) => CapShortMap.For(separatorId);
    public static Texture2D? WhiteFor(string? separatorId) => WhiteMap.For(separatorId);
    public static Texture2D? CapWhiteFor(string? separatorId) => CapWhiteMap.For(separatorId);
    public static Texture2D? CapShortWhiteFor(string? separatorId) => CapShortWhiteMap.For(separatorId);
    /// <summary>
    /// Calls ReleaseLoaded on all six tables in declaration order.
    /// </summary>
    public static void ReleaseLoadedTextures()
    {
        Map.ReleaseLoaded();
        CapMap.ReleaseLoaded();
        CapShortMap.ReleaseLoaded();
        WhiteMap.ReleaseLoaded();
        CapWhiteMap.ReleaseLoaded();
        CapShortWhiteMap.ReleaseLoaded();
    }
    /// <summary>
    /// Calls Clear on all six tables in the same order, rather than ReleaseLoaded.
    /// </summary>
    public static void Clear()
    {
        Map.Clear();
        CapMap.Clear();
        CapShortMap.Clear();
        WhiteMap.Clear();
        CapWhiteMap.Clear();
        CapShortWhiteMap.Clear();
    }
}
