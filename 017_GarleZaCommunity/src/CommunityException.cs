using System;

namespace GarleZa.Community;

/// <summary>Raised by the marketplace client when the hub's API is unreachable, rejects a
/// request, or answers with something that does not parse.</summary>
/// <remarks>The <see cref="StatusCode"/> is the HTTP status when one was returned, and
/// <see langword="null"/> when the call never reached the hub.</remarks>
public sealed class CommunityException : Exception
{
    /// <summary>Initialises the exception.</summary>
    /// <param name="message">A reason a person can act on.</param>
    /// <param name="statusCode">The HTTP status, or <see langword="null"/> when there was none.</param>
    /// <param name="code">The machine code the hub attached, when there was one.</param>
    public CommunityException(string message, int? statusCode = null, string? code = null) : base(message)
    {
        // Null means the call never reached the hub, which lets callers tell a network failure
        // from a request the hub answered and rejected.
        StatusCode = statusCode;
        // Null when the hub attached no machine code.
        Code = code;
    }

    /// <summary>The HTTP status of the failed call, when there was one.</summary>
    public int? StatusCode { get; }

    /// <summary>The machine code the hub attached to the failure, when there was one.</summary>
    public string? Code { get; }
}
