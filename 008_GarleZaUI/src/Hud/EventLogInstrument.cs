using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// The event-log instrument: the HUD's event log shown through a deck event list.
/// </summary>
public sealed class EventLogInstrument : IHudInstrument
{
    private readonly HudServices _services;
    private DeckEventList _list = null!;

    public EventLogInstrument(HudServices services)
    {
        _services = services;
    }

    /// <summary>Maps a row's tint to its event tone through the theme's colors.</summary>
    public static HudEventTone ToneOf(UiColor tint)
    {
        // Matching uses exact color equality, so any tint not listed here falls back to Info.
        if (tint == AppTheme.Success) return HudEventTone.Nominal;
        if (tint == AppTheme.Danger || tint == AppTheme.DangerBright) return HudEventTone.Warning;
        if (tint == AppTheme.Caution || tint == AppTheme.Warning || tint == AppTheme.WarningBright) return HudEventTone.Caution;
        return HudEventTone.Info;
    }

    /// <summary>
    /// Exposes the log's revision and count so the list's poll can tell when it changed.
    /// </summary>
    private sealed class Lines(HudEventLog log) : IDeckLogLines
    {
        public long Revision => log.Revision;
        public int Count => log.Count;
        public double StampSeconds(int index) => log[index].MissionSeconds;
        public string Text(int index) => log[index].Text;
        public Color Color(int index) => DeckEventList.ColorOf(log[index].Tone);
    }

    public string Id => "log";
    public string Title => Loc.T("Event log");
    public bool HasContent => true;
    public string EmptyText => "";

    /// <summary>The newest entry of the log, or "" while it is empty.</summary>
    public string MiniSummary => _services.EventLog.Count > 0 ? _services.EventLog[_services.EventLog.Count - 1].Text : "";

    public bool IsRelevant(HudContext context) => true;

    public Control BuildContent()
    {
        _list = new DeckEventList
        {
            Name = "EventLog",
            Source = new Lines(_services.EventLog),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        return _list;
    }

    /// <summary>
    /// BuildContent must have run first, since _list is only set there.
    /// </summary>
    public void Refresh(HudFrame frame) => _list.Poll();
}
