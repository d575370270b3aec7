namespace GarleZa.Core.Colony;

/// <summary>Why posted colony sharing is refused, apart from catalog validation carried by its result object.</summary>
public enum ColonySharingRefusal : byte
{
    /// <summary>The sharing is allowed.</summary>
    None = 0,

    /// <summary>A requested body is not a catalogued body in this galaxy.</summary>
    InvalidId = 1,

    /// <summary>Accepting it would exceed the shared-body cap.</summary>
    TooManyBodies = 2,

    /// <summary>The same accepting player already shares a colony on the body.</summary>
    TooManyPlayers = 3,
}
