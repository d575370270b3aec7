/*
 * Exception that carries only a message string, passed unchanged to the base Exception.
 */
namespace GarleZa.Persistence;

public sealed class BlueprintCodecException : Exception
{
    public BlueprintCodecException(string message) : base(message) { }
}
