namespace GarleZa.UI;

/// <summary>
/// A dismissible notice per vessel and text: dismissing hides it until either changes.
/// </summary>
public sealed class PresenceNoticeState
{
    string _vesselId;
    string _text;
    bool _dismissed;

    /// <summary>Records the current notice and returns whether it shows.</summary>
    public bool Show(string vesselId, string text)
    {
        // A change in either value clears a dismissal; string != compares by value.
        if (_vesselId != vesselId || _text != text)
        {
            _vesselId = vesselId;
            _text = text;
            _dismissed = false;
        }
        // A null vessel or text never shows but is still recorded, so a later non-null value
        // counts as a change.
        return vesselId != null && text != null && !_dismissed;
    }

    /// <summary>Hides the current notice.</summary>
    public void Dismiss() => _dismissed = true;
}
