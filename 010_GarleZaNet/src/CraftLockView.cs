namespace GarleZa.Net;

/// <summary>The ownership lock as experienced by the observer, whichever wire carried it.</summary>
public readonly record struct CraftLockView(
    string OwnerKey,
    string OwnerName,
    bool Unlocked,
    bool Mine,
    string LockedBy,
    string LockedByName,
    bool MyPartUnlocked = false,
    bool MainOwner = false)
{
    /// <summary>True once a value has arrived, from either wire.</summary>
    public bool Applies => OwnerKey != null;

    /// <summary>
    /// What the observer should be shown: their own part's state when the lock is theirs,
    /// otherwise the lock's overall state.
    /// </summary>
    public bool ShownUnlocked => Mine ? MyPartUnlocked : Unlocked;
}
