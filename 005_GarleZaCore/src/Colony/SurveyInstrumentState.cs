namespace GarleZa.Core.Colony;

/// <summary>Why a remote-sensing instrument is not producing its resolution.</summary>
public enum SurveyInstrumentState : byte
{
    /// <summary>The instrument is resolving the body.</summary>
    Working = 0,

    /// <summary>The instrument is too high and needs to be lowered.</summary>
    TooHigh = 1,

    /// <summary>There is no ground beneath it to resolve, so it contributes nothing until it is over ground.</summary>
    NoGround = 2,

    /// <summary>The instrument has no power rather than being out of view.</summary>
    NoPower = 3,

    /// <summary>The instrument has landed between stars, so it is out of view of the survey.</summary>
    OnGround = 4,

    /// <summary>The instrument is between stars, so it is out of view of the survey.</summary>
    BetweenStars = 5,

    /// <summary>The instrument's attitude has drifted out of sync. Recoverable by placing its torques.</summary>
    OutOfSync = 6,
}
