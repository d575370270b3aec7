namespace GarleZa.UI;

/// <summary>
/// Preferred UI theme plus transient previews that do not overwrite that preference.
/// </summary>
/// <remarks>
/// Only the most recently begun preview can be set or ended; a stale preview handle changes nothing.
/// </remarks>
internal sealed class UiThemeSelection
{
    /// <summary>
    /// Handles start at 1 and only grow, so 0 always means no preview and is never handed out.
    /// </summary>
    private long _nextPreview;
    private long _preview;
    private bool _previewLight;

    /// <summary>Durable Dark/Light selection shown when no scoped preview is active.</summary>
    public bool PreferredLight { get; private set; }

    /// <summary>Theme currently driving pause overlays and artwork readability.</summary>
    public bool IsLight => _preview == 0 ? PreferredLight : _previewLight;

    /// <summary>Increments on each effective theme transition.</summary>
    public long Generation { get; private set; }

    public bool SetPreferred(bool light)
    {
        var before = IsLight;
        // During a preview, IsLight ignores the preference, so this returns false and Generation
        // stays unchanged.
        PreferredLight = light;
        return TrackChange(before);
    }

    /// <summary>Starts a preview that follows the preferred theme until set.</summary>
    public long BeginPreview()
    {
        var before = IsLight;
        // A new preview replaces any earlier one, and the earlier handle stops matching.
        _preview = ++_nextPreview;
        // The preview starts on the preferred theme. It changes IsLight only if a previous preview
        // had differed.
        _previewLight = PreferredLight;
        TrackChange(before);
        return _preview;
    }

    /// <summary>Updates only the preview matching <paramref name="preview"/>.</summary>
    public bool SetPreview(long preview, bool light)
    {
        if (preview == 0 || preview != _preview)
            return false;

        var before = IsLight;
        _previewLight = light;
        return TrackChange(before);
    }

    /// <summary>Ends only the matching preview and returns artwork to its preferred theme.</summary>
    public bool EndPreview(long preview)
    {
        if (preview == 0 || preview != _preview)
            return false;

        var before = IsLight;
        _preview = 0;
        return TrackChange(before);
    }

    /// <summary>
    /// Generation moves only when the effective theme flips, not on every call.
    /// </summary>
    private bool TrackChange(bool before)
    {
        if (before == IsLight)
            return false;

        Generation++;
        return true;
    }
}
