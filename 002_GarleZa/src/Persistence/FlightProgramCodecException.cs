using System;

namespace GarleZa.Persistence;

// Thrown when a FlightProgram JSON document is structurally malformed in a way
// the codec can attribute to a specific cause.
public sealed class FlightProgramCodecException : Exception
{
    public FlightProgramCodecException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException while the message states the cause.
    /// </summary>
    public FlightProgramCodecException(string message, Exception inner) : base(message, inner) { }
}
