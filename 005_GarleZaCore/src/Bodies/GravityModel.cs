namespace GarleZa.Core.Bodies;

/// <summary>How a system's dynamic bodies are integrated in time.</summary>
public enum GravityModel
{
    /// <summary>Each body travels its own conic around its parent and hands spacecraft off at sphere boundaries.</summary>
    PatchedConics = 0,

    /// <summary>All moving masses are integrated together, so members gravitate toward one another.</summary>
    NBody = 1,
}
