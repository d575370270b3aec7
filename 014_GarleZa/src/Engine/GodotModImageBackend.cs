namespace GarleZa.Engine;

using GarleZa.Mods;

/// <summary>
/// Hands mod images to the sprite caches through <see cref="IModImageBackend"/>.
/// </summary>
internal sealed class GodotModImageBackend : IModImageBackend
{
    /// <summary>
    /// Each member forwards to a sprite cache and returns that cache's result unchanged.
    /// </summary>
    public bool CanDecodePng(byte[] bytes) => SpriteCache.CanDecodePng(bytes);
    public bool RegisterBodyPng(string id, byte[] bytes) => BodySpriteCache.RegisterPng(id, bytes);
    public bool RegisterStructurePng(string id, string pieceId, byte[] bytes) =>
        StructureSpriteCache.RegisterPng(id, pieceId, bytes);
}
