/*
 * Checks PNG bytes and registers body or structure images, each reporting success as a bool.
 */
namespace GarleZa.Mods;

public interface IModImageBackend
{
    bool CanDecodePng(byte[] bytes);

    bool RegisterBodyPng(string id, byte[] bytes);

    bool RegisterStructurePng(string id, string pieceId, byte[] bytes);
}
