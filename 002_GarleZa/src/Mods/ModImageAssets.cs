using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Mods;

/// <summary>
/// Where mod pictures go once a mod set is published: the engine installs its sprite caches as
/// the <see cref="Backend"/>. Without one (headless, tests) pictures are only checked to decode.
/// </summary>
public static class ModImageAssets
{
    public static IModImageBackend? Backend { get; set; }

    public static bool CanDecodePng(byte[] bytes) =>
        Backend?.CanDecodePng(bytes) ?? PngRgba.TryDecode(bytes, out _, out _) is not null;

    public static bool RegisterBodyPng(string id, byte[] bytes) =>
        Backend?.RegisterBodyPng(id, bytes) ?? CanDecodePng(bytes);

    public static bool RegisterStructurePng(string id, string pieceId, byte[] bytes) =>
        Backend?.RegisterStructurePng(id, pieceId, bytes) ?? CanDecodePng(bytes);
}
