using System;

namespace GarleZa.Persistence;

/// <summary>
/// Thrown when a career save uses a progression version this build cannot resume.
/// The file is left untouched.
/// </summary>
public sealed class LegacyCareerSaveException : Exception
{
    /// <summary>
    /// The message is localised at construction, in the language active when thrown.
    /// </summary>
    public LegacyCareerSaveException(string saveName)
        : base(Loc.F("Career save '{0}' uses a progression version this build cannot resume. Its file has been kept.", saveName))
    {
    }
}
