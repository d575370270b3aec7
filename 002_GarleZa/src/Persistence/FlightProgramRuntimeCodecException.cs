/*
 * Exception type holding a message, optionally wrapping the inner exception that caused it.
 */
namespace GarleZa.Persistence;

public sealed class FlightProgramRuntimeCodecException : Exception
{
    public FlightProgramRuntimeCodecException(string message) : base(message) { }
    public FlightProgramRuntimeCodecException(string message, Exception inner) : base(message, inner) { }
}
