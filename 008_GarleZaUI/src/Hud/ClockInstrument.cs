using System;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using Loc = GarleZa.Loc;

namespace GarleZa.UI.Hud;

/// <summary>
/// The clock: universe time and the time warp, then the vessel's events, each with how long until
/// it, and a warp action on each event.
/// </summary>
public sealed class ClockInstrument : IHudInstrument
{
    /// <summary>
    /// Event rows are rebuilt at most once per 0.1 s of real time; the clock readouts above them
    /// are updated every frame.
    /// </summary>
    const double RefreshSeconds = 0.1;
    const double SoonSeconds = 10.0;
    const double WarpTargetMatchSeconds = 1.0;

    private sealed class EventRow
    {
        public required HBoxContainer Box;
        public required DeckText Name;
        public required DeckText Countdown;
        public required DeckKey Warp;
        public required DeckAnnunciator Stop;
        public bool Active;
        public HudEventKind Kind;
        public string BodyId;
        public bool Bound;
        public bool Soonest;
        /// <summary>
        /// long.MinValue is never produced as a countdown key, so the first refresh after a bind
        /// always writes the countdown text.
        /// </summary>
        public long CountdownKey = long.MinValue;
        public long StopSerial = long.MinValue;
    }

    private readonly HudServices _services;
    /// <summary>
    /// A fixed pool of eight rows: at most eight upcoming events are shown, in timeline order.
    /// </summary>
    private readonly EventRow[] _events = new EventRow[8];
    private DeckPrimaryReadout _met;
    private DeckRowWriter _rows;
    private int _universeRow;
    private int _warpRow;
    private DeckText _empty;
    private long _metKey = long.MinValue;
    private long _universeKey = long.MinValue;
    /// <summary>
    /// Starts at the maximum so the first Refresh passes the interval gate at once.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private string _miniSummary = "";
    private long _miniKey = long.MinValue;
    // The world the rows' warp actions act on.
    private WorldState _world;

    public ClockInstrument(HudServices services) => this._services = services;

    public string Id => "clock";

    public string Title => Loc.T("Clock");

    // The clock carries the universe time and the warp, which have nowhere else to be.
    public bool HasContent => true;

    public string EmptyText => "";

    public string MiniSummary => _miniSummary;

    /// <summary>
    /// The clock stays off only in the Eva and Launch contexts.
    /// </summary>
    public bool IsRelevant(HudContext context) => context != HudContext.Eva && context != HudContext.Launch;

    public Control BuildContent()
    {
        var column = new VBoxContainer
        {
            Name = "Clock",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
        _met = new DeckPrimaryReadout();
        column.AddChild(_met);
        // The value column's width is reserved before any data is known.
        _rows = new DeckRowWriter(new DeckReadoutGrid { MinValueWidth = 96 });
        _universeRow = _rows.Add(Loc.T("Universe time"));
        _warpRow = _rows.Add(Loc.T("Warp"));
        column.AddChild(_rows.Grid);
        column.AddChild(new DeckRule { Vertical = false });
        _empty = new DeckText { Text = Loc.T("No upcoming events"), Color = AppTheme.Deck.Unit };
        column.AddChild(_empty);

        // A fixed pool of rows; events are bound to them on refresh.
        for (int i = 0; i < _events.Length; i++)
        {
            var box = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            box.Visible = false;
            box.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(8)));
            var name = new DeckText { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            var countdown = new DeckText { FontToken = 14, AlignRight = true, HoldWidth = true, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            var warp = new DeckKey { Text = Loc.T("Warp"), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, TooltipText = Loc.T("Warp to this event") };
            var stop = new DeckAnnunciator { Text = Loc.T("Stop"), State = DeckAnnunciator.Lamp.Off, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Visible = false };
            stop.TooltipText = Loc.T("Stop the warp");
            var row = new EventRow { Box = box, Name = name, Countdown = countdown, Warp = warp, Stop = stop };
            warp.Pressed += () => OnWarp(row);
            stop.Pressed += () => OnWarp(row);
            box.AddChild(name);
            box.AddChild(countdown);
            box.AddChild(warp);
            box.AddChild(stop);
            column.AddChild(box);
            _events[i] = row;
        }
        return column;
    }

    private static void SetUsable(DeckKey key, bool usable)
    {
        if (key.Disabled == !usable)
        {
            return;
        }
        key.Disabled = !usable;
        key.Modulate = usable ? Colors.White : Colors.Transparent;
        key.MouseFilter = usable ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Clearing Bound and the countdown key makes the next Bind rewrite the name and countdown,
    /// even if the same kind and body come back.
    /// </summary>
    private static void Unbind(EventRow row)
    {
        if (row.Box.Visible)
        {
            row.Box.Visible = false;
        }
        row.Bound = false;
        row.CountdownKey = long.MinValue;
    }

    // The name is written once while a row's (kind, body) identity holds; the emphasis only when
    // it changes.
    private static void Bind(EventRow row, WorldState world, Vessel vessel, in HudEvent evt, bool soonest)
    {
        // The name is rewritten only on a new (kind, body) pair, so a row keeps its text while the
        // same event counts down.
        if (!row.Bound || row.Kind != evt.Kind || row.BodyId != evt.BodyId)
        {
            row.Bound = true;
            row.Kind = evt.Kind;
            row.BodyId = evt.BodyId;
            row.Name.Text = EventName(world, vessel, in evt);
        }
        if (row.Soonest != soonest)
        {
            row.Soonest = soonest;
            row.Name.Color = soonest ? AppTheme.Deck.Title : AppTheme.Deck.Label;
            row.Name.Bold = soonest;
        }
    }

    private static string EventName(WorldState world, Vessel vessel, in HudEvent evt) => evt.Kind switch
    {
        HudEventKind.Apoapsis => Loc.T("Apoapsis"),
        HudEventKind.Periapsis => Loc.T("Periapsis"),
        HudEventKind.ManeuverNode => Loc.T("Maneuver node"),
        HudEventKind.BurnStart => Loc.T("Start burn"),
        HudEventKind.ClosestApproach => Loc.T("Closest approach"),
        HudEventKind.Impact => Loc.T("Impact"),
        HudEventKind.SoiChange => SoiName(world, vessel, evt.BodyId),
        _ => evt.Kind.ToString(),
    };

    // Which body the vessel enters or leaves.
    private static string SoiName(WorldState world, Vessel vessel, string bodyId)
    {
        // A missing or unknown body falls back to the generic label.
        var body = bodyId == null ? null : world.SolarSystem.TryById(bodyId);
        if (body == null)
        {
            return Loc.T("SOI change");
        }
        // Crossing into the primary's parent means leaving the primary, so the label names the
        // primary. Any other body is one being entered.
        return body != vessel.PrimaryBody.Parent
            ? Loc.F("Enter {0}", Loc.T(body.DisplayName))
            : Loc.F("Leave {0}", Loc.T(vessel.PrimaryBody.DisplayName));
    }

    // Warp to the event the row shows, found in the timeline by the row's kind. While the event's
    // own warp is running the press ends it instead.
    private void OnWarp(EventRow row)
    {
        var world = _world;
        if (world == null || !row.Bound)
        {
            return;
        }
        var evt = new HudEvent();
        // The row's event is looked up again by kind, so the warp targets the timeline's current
        // event of that kind, not a stored copy. If none is found, nothing happens.
        if (!_services.Navigation.Timeline.TryFind(row.Kind, out evt))
        {
            return;
        }
        double lead = MapViewController.BurnPointWarpLeadFor(world);
        // Warp and Stop both land here, and Active decides which one acts: a running warp for this
        // event is cancelled, otherwise a new one is requested.
        if (row.Active)
        {
            WarpToPlanner.Cancel(world);
        }
        else
        {
            WarpToRefusal refusal = WarpToPlanner.TryRequest(world, _services.TimeWarp(), in evt, lead);
            // A refused request returns without the click sound or a forced refresh.
            if (refusal != WarpToRefusal.None)
            {
                return;
            }
        }
        UiAudio.Instance?.PlayClick();
        // The next Refresh rebuilds the rows immediately instead of waiting out the 0.1 s
        // interval.
        _sinceRefresh = double.MaxValue;
    }

    public void Refresh(HudFrame frame)
    {
        // A vessel switch resynchronises the rows' world reference and forces this refresh: the
        // pool is built for one vessel's events.
        if (frame.VesselChanged)
        {
            _world = frame.World;
        }

        // Dirty-gated: the formatted strings differ only when a second goes by.
        frame.Navigation.Update(frame);
        long serial = frame.Navigation.Generation;
        double now = frame.World.EvalTime;
        double lead = MapViewController.BurnPointWarpLeadFor(frame.World);
        bool warping = _services.TimeWarp()?.EffectiveRate > 1;
        // The primary readout is rewritten only when its countdown key changes.
        long metKey = MissionClock.CountdownKey(frame.World.UniverseTime.Seconds);
        if (_metKey != metKey)
        {
            _metKey = metKey;
            _met.Set(Loc.T("Time"), MissionClock.FormatCountdown(frame.World.UniverseTime.Seconds), "", AppTheme.Deck.Ink);
        }
        // The universe-time row changes once per whole second, so the floored second is its key.
        long universeKey = (long)Math.Floor(frame.World.UniverseTime.Seconds);
        if (_universeKey != universeKey)
        {
            _universeKey = universeKey;
            _rows.Text(_universeRow, MissionClock.FormatUniverse(frame.World.UniverseTime.Seconds), AppTheme.Deck.Ink);
        }
        // The warp row has no key and is set on every frame.
        _rows.Text(_warpRow, ReadoutText.Warp(_services.TimeWarp()?.EffectiveRate ?? double.NaN), AppTheme.Deck.Ink);

        _sinceRefresh += frame.RealDelta;
        // While the grid is hidden the row work is skipped but the timer is not reset, so the
        // first visible frame rebuilds at once.
        if ((_sinceRefresh < RefreshSeconds && !frame.VesselChanged) || !_rows.Grid.IsVisibleInTree())
        {
            return;
        }
        _sinceRefresh = 0;

        int shown = 0;
        int soonest = -1;
        // Events are kept in pool order so the soonest index and the second pass can refer back to
        // them.
        var candidates = new HudEvent[_events.Length];
        for (int i = 0; i < frame.Navigation.Timeline.Count && shown < _events.Length; i++)
        {
            var evt = frame.Navigation.Timeline[i];
            if (evt.EvalTime <= now)
            {
                continue;
            }
            candidates[shown] = evt;
            // Kind goes in the high 32 bits and whole seconds remaining in the low 32. For
            // example, kind 2 at 90.3 s gives (2 << 32) | 91. The text changes only when the
            // rounded-up second or the kind changes.
            long key = ((long)(uint)evt.Kind << 32) | (uint)(long)Math.Ceiling(evt.SecondsFrom(now));
            var row = _events[shown];
            if (!row.Box.Visible)
            {
                row.Box.Visible = true;
            }
            row.Active = warping && WarpToPlanner.IsFor(frame.World, in evt, lead);
            // The pair is read together: a still-running warp whose target has been passed reads as
            // ended, and its row claims Warp again rather than Stop.
            bool stoppable = warping && WarpToPlanner.CanStop(frame.World);
            // Exactly one of Warp and Stop is visible on each row.
            row.Stop.Visible = row.Active || (stoppable && WarpToPlanner.IsFor(frame.World, in evt, lead));
            row.Warp.Visible = !row.Stop.Visible;
            SetUsable(row.Warp, WarpToPlanner.Check(frame.World, in evt, lead) == WarpToRefusal.None);
            // The lamp follows the planner only when the timeline serial moves.
            if (serial != row.StopSerial)
            {
                row.StopSerial = serial;
                row.Stop.State = WarpToPlanner.IsFor(frame.World, in evt, lead)
                    ? (WarpToPlanner.CanStop(frame.World) && !WarpToPlanner.Settling(frame.World, _services.TimeWarp(), in evt, lead)
                        ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Caution)
                    : DeckAnnunciator.Lamp.Off;
            }
            if (row.CountdownKey != key)
            {
                row.CountdownKey = key;
                row.Countdown.Text = MissionClock.FormatCountdown(evt.SecondsFrom(now));
            }
            _events[shown] = row;
            // The soonest event is the one with the least time remaining, not the first row.
            if (soonest < 0 || evt.EvalTime < candidates[soonest].EvalTime)
            {
                soonest = shown;
            }
            shown++;
        }
        // The next event of each kind is handed over above, so "the" event is an identity of kind
        // and body, not of position; it reads "settling" while the warp it asked for converges.
        HudEvent wanted = new HudEvent();
        bool haveWanted = warping && WarpToPlanner.TryWantedEvent(frame.World, frame.Navigation.Timeline, lead, out wanted);
#if GARLEZA_OTHER_VERSION // the warp-to jobs' service, keyed by the timeline serial, is another version's (WarpToJobs)
        long jobSerial = frame.Navigation.Timeline.Serial;
        string settling = haveWanted
            ? _services.WarpToJobs.Settling(jobSerial, in wanted)
            : null;
#else
        string settling = haveWanted && WarpToPlanner.Settling(frame.World, _services.TimeWarp(), in wanted, lead)
            ? Loc.T("Settling")
            : null;
#endif
        for (int i = 0; i < shown; i++)
        {
            // A null body id and an empty one count as the same body.
            bool wantedOne = haveWanted && candidates[i].Kind == wanted.Kind
                && (candidates[i].BodyId ?? "") == (wanted.BodyId ?? "");
            // Every shown row is bound before the wanted check, so non-wanted rows get their name
            // and emphasis too.
            Bind(_events[i], frame.World, frame.Vessel, candidates[i], i == soonest);
            if (!wantedOne)
            {
                continue;
            }
            // The job's own readout rides the countdown while the warp still runs, so the row says
            // what the burn's warp is about.
            string note = settling == null
                ? null
                : settling + ((frame.Navigation.ActivityNote ?? "") == ""
                    ? ""
                    : "   " + frame.Navigation.ActivityNote);
            // The note's hash takes the countdown key slot, so the note replaces the countdown on
            // the wanted row and is rewritten only when its text changes.
            long noteKey = note == null ? long.MaxValue : note.GetHashCode();
            if (_events[i].CountdownKey == noteKey)
            {
                continue;
            }
            _events[i].CountdownKey = noteKey;
            _events[i].Countdown.Text = note ?? MissionClock.FormatCountdown(candidates[i].SecondsFrom(now));
        }
        // Rows past the shown count are hidden and unbound.
        for (int i = shown; i < _events.Length; i++)
        {
            Unbind(_events[i]);
        }
        _empty.Visible = shown == 0;

        // The mini line carries the soonest event's countdown, rewritten when the timeline changes.
        if (_miniKey != serial)
        {
            _miniKey = serial;
            // With no shown event the mini summary is empty.
            _miniSummary = shown == 0 || soonest < 0
                ? ""
                : Loc.T("T - ") + MissionClock.FormatCountdown(candidates[soonest].SecondsFrom(now));
        }
    }
}
