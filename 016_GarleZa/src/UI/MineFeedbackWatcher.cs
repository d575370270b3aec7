using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// Speaks the fate of every mining rig near the active vessel once it
/// becomes judgeable: deployed, owned by the player and part of the colony.
/// A rig is judged again on each refresh until its fate has been spoken or
/// it has waited <see cref="RevealWaitSeconds"/>.
/// </summary>
public sealed class MineFeedbackWatcher
{
    /// <summary>Seconds between two reads of the world.</summary>
    public const double RefreshSeconds = 0.25;

    /// <summary>A rig further than this from the active vessel is not watched.</summary>
    public const double RangeMeters = 5000d;

    /// <summary>How long a mine's fate may wait before the rig counts as told.</summary>
    public const double RevealWaitSeconds = 10d;

    /// <summary>
    /// Counts refreshes. Each rig seen on a pass gets the pass number, and rigs missed on a pass
    /// are dropped at its end.
    /// </summary>
    int _pass;

    /// <summary>Body of the rigs currently watched, so a colony switch can
    /// forget the other body's without stopping the polling.</summary>
    string? _bodyId;

    /// <summary>
    /// Keyed by vessel id and part instance id, so two rigs on one rover are watched apart.
    /// </summary>
    readonly Dictionary<(string, string), Watch> _rigs = new();
    /// <summary>
    /// Kept between ticks. Stale keys are gathered here because a dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    readonly List<(string, string)> _stale = new();

    /// <summary>Seconds since the last read, in real time.</summary>
    double _sinceRefresh = double.MaxValue;

    /// <summary>
    /// Forgets every watched rig and makes the next tick read the world at once.
    /// </summary>
    public void Reset()
    {
        _rigs.Clear();
        _bodyId = null;
        // MaxValue makes the next tick pass the refresh threshold at once.
        _sinceRefresh = double.MaxValue;
    }

    /// <summary>
    /// Polls the rigs in range on the active vessel's body and announces each
    /// one's fate through <paramref name="announce"/>, with the caution flag.
    /// <paramref name="playerKey"/> is the player the rigs are judged for.
    /// </summary>
    public void Tick(WorldState world, string? playerKey, double realDelta, Action<string, bool> announce)
    {
        // Adding a small delta to double.MaxValue leaves it at MaxValue, so the reset marker
        // survives until the read.
        _sinceRefresh += realDelta;
        if (_sinceRefresh < RefreshSeconds)
            return;
        // The first read after a reset has no real elapsed time behind it.
        double elapsed = _sinceRefresh >= double.MaxValue / 2d ? 0d : _sinceRefresh;
        _sinceRefresh = 0d;

        if (!world.HasActiveVessel)
        {
            Reset();
            return;
        }

        Vessel anchor = world.ActiveVessel;
        CelestialBody anchorBody = anchor.PrimaryBody;
        if (world.Galaxy.IsInterstellar(anchor.Id) || !DepositProspect.IsProspectBody(world, anchorBody))
        {
            // Unlike Reset, this leaves the timer running, so polling continues at the normal
            // rate.
            _rigs.Clear();
            _bodyId = null;
            return;
        }
        if (_bodyId != anchorBody.Id)
        {
            _rigs.Clear();
            _bodyId = anchorBody.Id;
        }

        _pass++;
        var list = world.Vessels;
        for (int v = 0; v < list.Count; v++)
        {
            Vessel vessel = list[v];
            // The body matches either by reference or by id.
            if (vessel.Kind != VesselKind.Player || vessel.Blueprint is not { } blueprint ||
                (vessel.PrimaryBody != anchorBody && vessel.PrimaryBody.Id != anchorBody.Id))
                continue;

            Vec2D worldOffset = vessel.State.Position - anchor.State.Position;
            if (worldOffset.Length > RangeMeters)
                continue;

            var blueprintInfo = VesselBlueprintRuntimeInfo.Of(blueprint);
            var parts = blueprintInfo.SurveyParts;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Def.Extractor == null)
                    continue; // only the rigs
                var key = (vessel.Id, parts[i].Part.InstanceId);
                bool judgeable = DepositProspect.RigDeployed(vessel, parts[i].Part)
                              && ColonyOwnership.OwnsPart(world, vessel, parts[i].Part.InstanceId, playerKey)
                              && ColonyBudget.IsColonyMember(world, vessel, anchorBody);
                if (!_rigs.TryGetValue(key, out Watch watch))
                {
                    // A rig already judgeable when first seen counts as told.
                    _rigs[key] = new Watch { State = judgeable ? RigState.Told : RigState.NotReady, SeenPass = _pass };
                    continue;
                }
                watch.SeenPass = _pass;
                // A rig that stops being judgeable goes back to NotReady. Once judgeable again,
                // its wait restarts and its fate is spoken again.
                if (!judgeable)
                    watch.State = RigState.NotReady;
                else if (watch.State != RigState.Told)
                {
                    // Judge runs before the wait is tested, so it is still called on the pass the
                    // wait runs out. After 10 s of pending verdicts the rig counts as told without
                    // a line.
                    watch.WaitedSeconds = watch.State == RigState.NotReady ? 0d : watch.WaitedSeconds + elapsed;
                    watch.State = Judge(world, vessel, parts[i], playerKey, Loc.T(anchorBody.DisplayName), announce)
                                  || watch.WaitedSeconds >= RevealWaitSeconds
                        ? RigState.Told : RigState.Waiting;
                }
                // Watch is a struct, so the changed copy must be written back.
                _rigs[key] = watch;
            }
        }
        _stale.Clear();
        foreach (var pair in _rigs)
            if (pair.Value.SeenPass != _pass)
                _stale.Add(pair.Key);
        for (int i = 0; i < _stale.Count; i++)
            _rigs.Remove(_stale[i]);
    }

    /// <summary>
    /// Judges every deployed rig in range on the active vessel's body at once
    /// and announces each fate, without touching the watched state.
    /// </summary>
    public void AnnounceAll(WorldState world, string? playerKey, Action<string, bool> announce)
    {
        if (!world.HasActiveVessel)
            return;
        Vessel anchor = world.ActiveVessel;
        CelestialBody anchorBody = anchor.PrimaryBody;
        if (!DepositProspect.IsProspectBody(world, anchorBody))
            return;
        var list = world.Vessels;
        for (int v = 0; v < list.Count; v++)
        {
            Vessel vessel = list[v];
            // Unlike Tick, no ownership, colony or interstellar check is made here. The body
            // matches only by id.
            if (vessel.Kind != VesselKind.Player || vessel.Blueprint is not { } blueprint ||
                vessel.PrimaryBody.Id != anchorBody.Id ||
                (vessel.State.Position - anchor.State.Position).Length > RangeMeters)
                continue;
            var blueprintInfo = VesselBlueprintRuntimeInfo.Of(blueprint);
            var parts = blueprintInfo.SurveyParts;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Def.Extractor == null || !DepositProspect.RigDeployed(vessel, parts[i].Part))
                    continue;
                Judge(world, vessel, parts[i], playerKey, Loc.T(anchorBody.DisplayName), announce);
            }
        }
    }

    /// <summary>
    /// Judges one rig and announces its line. False while its fate is still
    /// pending, true once it has been decided.
    /// </summary>
    static bool Judge(WorldState world, Vessel vessel, VesselBlueprintRuntimeInfo.PartEntry entry, string? playerKey, string bodyName, Action<string, bool> announce)
    {
        // A missing report counts as decided, so the rig is not judged again.
        if (DepositProspect.JudgeRig(world, vessel, entry.Part, entry.Def, playerKey) is not { } report)
            return true;
        if (report.Verdict == MineVerdict.NotCounted)
            return false;
        string? line = ProspectText.MineLine(report, bodyName, out bool caution);
        // A decided rig with no line to say still counts as told.
        if (line != null)
            announce(line, caution);
        return true;
    }

    enum RigState : byte
    {
        NotReady = 0,
        Waiting = 1,
        Told = 2,
    }

    struct Watch
    {
        public RigState State;
        public double WaitedSeconds;
        public int SeenPass;
    }
}
