using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;

namespace GarleZa.UI.Hud;

/// <summary>
/// The program log: a Mission Lab program's step log, promoted from the gauge's corner and given the
/// whole window to read.
/// </summary>
/// <remarks>
/// <para>
/// One vector list, so it can show the <b>whole</b> log. The gauge showed four lines because four lines
/// was all the space had while the flight instruments matter; a window you opened to watch a program run
/// should show the program's run, which is a hundred lines long and wants to be read the way any other
/// long printout is read in this screen: rows that are already there, scrolling, with TRACE keying wider.
/// Flipping TRACE, or the program finishing, refits the list and keeps the reading position, which is the
/// <see cref="DeckEventList"/> contract and the reason a vector list rather than a table.
/// </para>
/// <para>
/// The mini summary is the last line, because the people who most want a log are the ones flying a
/// program: a surface-track readout can say what the program is doing without the window open.
/// </para>
/// </remarks>
public sealed class ProgramLogInstrument : IHudInstrument, IHudTitleActions
{
    /// <summary>Not the simulation rate: the log's seconds are whole and the text only changes when a
    /// program writes, which is a few times a second. Running it at 60 would rebuild 100 rows 60 times a
    /// second to confirm nothing changed in sixteen milliseconds. The vessel-change refresh covers the
    /// window coming on over a craft that already has a log.</summary>
    private const double RefreshSeconds = 0.1;

    private readonly HudServices _services;
    private readonly Core.Hud.ProgramLogFeed _feed = new();
    private DeckEventList _list;
    private DeckWindow _window;
    private DeckWindow.TitleAction _traceKey;
    /// <summary>
    /// Starts at MaxValue so the first Refresh is already past the interval and syncs at once.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private string _miniSummary = "";
    /// <summary>
    /// No revision has been summarised yet, so the first sync that reports a change builds the
    /// summary.
    /// </summary>
    private long _summaryRevision = -1;

    public ProgramLogInstrument(HudServices services)
    {
        _services = services;
    }

    public string Id => "programlog";
    public string Title => Loc.T("Program log");
    public string EmptyText => Loc.T("Shows while a Mission Lab program flies the craft");
    public string MiniSummary => _miniSummary;

    /// <summary>With a program running. A window that worked out what the player asked for stays open on
    /// the empty notice rather than shutting: starting a program swaps its content in rather than opening
    /// an unasked-for window, and ending one leaves its last lines there to be read.</summary>
    public bool HasContent => _services.Automation()?.ActiveRunner
        is ProgramRunner or FlightProgramRunner;

    public bool IsRelevant(HudContext context) => true;

    public Control BuildContent()
    {
        // Refresh, Sync and ToggleTrace use _list without a check, so this must run before any of
        // them.
        _list = new DeckEventList
        {
            Name = "ProgramLog",
            Source = new Lines(_feed),

            // Twice what the gauge showed, because the window is where you read a program and the
            // scroll still carries the whole run: the gauge is a margin, the window is the place.
            MaxLines = 10,
            TextWidth = 300f,
            EmptyText = _feed.EmptyText,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        return _list;
    }

    /// <inheritdoc/>
    public void AddTitleActions(DeckWindow window)
    {
        _window = window;

        // TRACE is where the trace's volume is paid for: one key on the button plate, lit while the
        // verbose trace is in the log. It belongs to the window rather than to the vector list.
        _traceKey = new DeckWindow.TitleAction
        {
            Text = Loc.T("TRACE"),
            Tooltip = Loc.T("Show the verbose trace instead of the program log"),
            Lamp = () => _feed.Trace ? DeckAnnunciator.Lamp.Warning : default,
            Pressed = ToggleTrace,
        };
        window.AddTitleAction(_traceKey);
    }

    /// <summary>Flips between the program's own voice and the verbose trace.</summary>
    public void ToggleTrace()
    {
        _feed.Trace = !_feed.Trace;

        // Force the next refresh through: the feed's revision does not move, but what it returns did.
        _sinceRefresh = double.MaxValue;
        // Passing true makes the list rewrite its empty text and re-poll, even though the feed
        // reports no change.
        Sync(true);

        // In the reading direction like every programmatic jump, and the key-cap lights here rather
        // than waiting for the player to move the pointer off and back over the window.
        _list.FollowNewest();
        _window?.QueueRedraw();
    }

    public void Refresh(HudFrame frame)
    {
        _sinceRefresh += frame.RealDelta;
        // A vessel change skips the wait, so the log switches with the craft on the same frame.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
        {
            // Settle the wheel between samples; without it can_scroll is stale for up to a hundred ms
            // after the last entry arrives.
            _list.Poll();
            return;
        }
        _sinceRefresh = 0;
        Sync(false);
    }

    private void Sync(bool force)
    {
        // The foreground runner, from the same automation chain the surface-track window asks.
        var runner = _services.Automation()?.ActiveRunner;
        // The feed's Sync comes before the || force. The other way round, a forced sync would
        // short-circuit, and the feed would not see the current runner or vessel.
        var changed = _feed.Sync(runner, _services.World?.ActiveVesselId) || force;

        if (_traceKey is not null)
        {
            // The caption is empty while the feed cannot trace. Comparing first means the title
            // bar is only re-fitted when the caption actually changes.
            var trace = _feed.CanTrace ? Loc.T("TRACE") : "";
            if (_traceKey.Text != trace)
            {
                _traceKey.Text = trace;

                // The title bar re-measures its action strip lazily, when layout is next invalidated.
                // Forcing the re-fit hands the re-measure to the next layout pass, which runs before the
                // paint, so the key never paints zero-wide behind the title.
                _window?.UpdateMinimumSize();
                _window?.QueueRedraw();
            }
        }

        // With nothing new, the list and the summary keep what they had.
        if (!changed) return;

        _list.EmptyText = _feed.EmptyText;
        _list.Poll();

        // The gauge's corner, last line. The revision guards the string: the log rarely changes and
        // the gauge asks every frame.
        if (_summaryRevision != _feed.Revision)
        {
            _summaryRevision = _feed.Revision;
            // An empty feed gives an empty summary rather than indexing at -1.
            _miniSummary = _feed.Count > 0 ? _feed[_feed.Count - 1].Text : "";
        }
    }

    /// <summary>
    /// A program colour with no deck entry falls back to ink.
    /// </summary>
    public static Color ColorOf(ProgramColor color) =>
        ProgramColorStyle.DeckOf(color) ?? AppTheme.Deck.Ink;

    /// <summary>
    /// The feed as the list reads it: seconds so a reflow can reach them without the player's clock, and
    /// revision so a refit is proven unnecessary rather than recomputed by eye.
    /// </summary>
    private sealed class Lines : IDeckLogLines
    {
        /// <summary>
        /// This reads straight through to the shared feed. Indices come from the list, from 0 to
        /// Count - 1, and are not checked here.
        /// </summary>
        private readonly Core.Hud.ProgramLogFeed _feed;

        public Lines(Core.Hud.ProgramLogFeed feed)
        {
            _feed = feed;
        }

        public long Revision => _feed.Revision;
        public int Count => _feed.Count;
        public double StampSeconds(int index) => _feed[index].Seconds;
        public string Text(int index) => _feed[index].Text;
        public Color Color(int index) => ProgramLogInstrument.ColorOf(_feed[index].Color);
    }
}
