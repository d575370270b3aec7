using System;
using System.Globalization;
using System.IO;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.Dev;

public partial class MultiplayerOrbitPlay : Node
{
    private string _lastNav;

    private static string s_blueprintOverride;
    private static double? s_orbitOverride;
    private static string s_bodyOverride;
    private static string s_programKind;
    private static double s_programArg;

    private const double AltitudeMetres = 400000.0;
    private const double SeparationMetres = 40.0;
    private const double PadNeighbourMetres = 5000.0;
    private const int FarWarpIndex = 5;

    private StreamWriter _trace;
    private double _nextCommandPoll;
    private double _nextFlush;
    private double _lastFrameWall;
    private string _capsuleId;
    private bool _pulse;
    private bool _jointWave;
    private double _nextPistonTap;
    private double _nextJointWave;
    private double _pulseStart;

    private const string ProgramLogLine = "program aboard";

    private double _nextJoinAttempt;
    private double _nextMeterLog;
    private double _nextMixLog;
    private SessionClient _talliedClient;
    private ulong _pacedFrameUsec;

    private const int DefaultHeadlessFps = 60;
    private static readonly int s_headlessFps = DefaultHeadlessFps;
    private static readonly (double Percent, int MinMs, int MaxMs, Random Rng)? s_hitch = ParseHitch();

    private string _relCraft;
    private string _relSuit;
    private double _relUntil;

    private string _dockDriveTarget;
    private double _dockDriveSpeed;
    private double _dockDriveUntil;
    private double _dockDriveNextCommand;
    private double _dockDriveNextLog;
    private int _dockDriveBonds;
    private bool _dockDriveAxis;
    private bool _dockDriveIn;

    private int _tagRevisions;

    private static bool ReadyAlone => OS.GetEnvironment("MP_PLAY_READY_ALONE") == "1";

    /// <summary>The word at <paramref name="index"/> parsed as an invariant number,
    /// or <paramref name="fallback"/> when it is missing or not a number.</summary>
    private static double Number(string[] words, int index, double fallback)
    {
        // An index past the end or an unparsable word gives the fallback. Invariant culture makes
        // "2.5" and "1e3" parse the same under any locale.
        if (words.Length <= index
            || !double.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return fallback;
        return value;
    }

    /// <summary>The session player whose name (case-insensitive) or id matches.</summary>
    private static GameSession.PlayerRow? PlayerNamed(GameSession session, string name)
    {
        foreach (var row in session.Players())
        {
            // Names match case-insensitively but ids only exactly; the first matching row wins.
            if (string.Equals(row.Name, name, StringComparison.OrdinalIgnoreCase) || row.Id == name)
                return row;
        }
        return null;
    }

    /// <summary>A vessel by id, or else the active vessel of the player so named.</summary>
    private static Vessel VesselNamed(GameSession session, string name)
    {
        // An id match is tried first, so a vessel whose id equals a player's name shadows that
        // player.
        var vessel = session.World.ById(name);
        if (vessel is not null) return vessel;
        var player = PlayerNamed(session, name);
        if (!player.HasValue) return null;
        return session.ActiveVesselOf(player.Value.Id);
    }

    private void LogSessionEvents(GameSession session)
    {
        // The nav target — a nav move is no event, so it is logged on change.
        var nav = session.World.NavTargetVesselId ?? session.World.NavTargetBodyId ?? "none";
        // _lastNav starts null, so the first call always prints, with "?" as the previous target.
        if (nav != _lastNav)
        {
            GD.Print($"MP_ORBIT nav target: {_lastNav ?? "?"} -> {nav} " +
                     $"(sync={session.SyncState}, t={session.World.SimTime:0.00})");
            _lastNav = nav;
        }
        // A new notice is printed exactly as the player would see it; the last
        // eight are kept.
        var events = session.World.SimEvents;
        // The cursor resumes after the last event already read, so each event is handled once
        // across calls.
        for (var i = _eventCursor.ReadFrom(session.World); i < events.Count; i++)
        {
            var ev = events[i];
            if (ev is SessionNoticeEvent notice)
            {
                GD.Print("MP_ORBIT notice: " + notice.Text);
                _notices.Add(notice.Text);
                if (_notices.Count > 8) _notices.RemoveAt(0);
                continue;
            }
            var name = ev.GetType().Name;
            // High-rate stock effects are not printed.
            if (name is "EngineStateChangedEvent" or "RcsFiredEvent" or "ThrottleChangedEvent")
                continue;
            // A hear event carries its kind and, when refused, the flag refusal.
            if (ev is CraftHeardEvent heard && heard.FlagRefusal != FlagPlantRefusal.None)
                name = $"{name}[{heard.Kind}:{heard.FlagRefusal}]";
            else if (ev is CraftHeardEvent heardKind)
                name = $"{name}[{heardKind.Kind}]";
            // Name every id the event is about — the log line's subject.
            var tail = "";
            foreach (var prop in ev.GetType().GetProperties())
            {
                // Only string properties whose names end in "Id" (case-sensitive) count; a null id
                // is left out of the tail and the dedup key.
                if (prop.PropertyType == typeof(string) && prop.Name.EndsWith("Id", StringComparison.Ordinal))
                {
                    var id = prop.GetValue(ev) as string;
                    if (id != null) tail += " " + prop.Name + "=" + id;
                }
            }
            // Which parts were crushed, how many, and at what impact speed.
            if (ev is PartsCrushedEvent crushed)
                tail += FormattableString.Invariant($" parts={string.Join(",", crushed.CrushedPartIds)} n={crushed.PartCount} impact={crushed.ImpactSpeed:0.0}");
            if (ev is VesselShatteredEvent shattered)
                tail += FormattableString.Invariant($" impact={shattered.ImpactSpeed:0.0} parts={shattered.ShatteredPartCount}");
            if (ev is EvaBuildRefusedEvent refused) tail += $" op={refused.Op} refusal={refused.Refusal}";
            // A null cause logs as "cause=" with nothing after it.
            if (ev is VesselSignalLostEvent lost) tail += " cause=" + lost.Cause?.GetType().Name;
            var now = Godot.Time.GetTicksMsec() / 1000.0;
            var key = name + tail;
            // Wall-clock seconds, not sim time, so warp does not widen the window. A line whose
            // name and subject ids match one printed under a second ago is dropped, e.g. printed
            // at 10.2 s, repeat at 11.0 s skipped, repeat at 11.3 s printed.
            if (_lastEventAt.TryGetValue(key, out var at) && now - at < 1.0) continue;
            _lastEventAt[key] = now;
            GD.Print($"MP_ORBIT event {name}:{tail} t={session.World.SimTime:0.00}");
        }
    }
}
