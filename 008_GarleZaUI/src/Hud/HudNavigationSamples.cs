using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// Owns HUD navigation samples and event-derived state separately from the frame
/// coordinator, so instruments do not need to know about either. Orbit and
/// rendezvous prediction refresh every 100ms wall time; event tracking updates
/// each sampling pass from the same inputs.
/// </summary>
public sealed class HudNavigationSamples
{
    private const ulong RefreshMilliseconds = 100;

    private readonly OrbitSummarySampler _orbitSampler = new();
    private readonly RendezvousSummarySampler _rendezvousSampler = new();

    /// <summary>Cached target vessel, resolved when a sample runs.</summary>
    public Vessel TargetVessel { get; private set; }
    /// <summary>The predicted orbit, or an unavailable summary. Refreshed on the
    /// wall-time cadence, not every simulation frame.</summary>
    public OrbitSummary Orbit;
    /// <summary>The rendezvous estimate against the target. Shares the orbit
    /// refresh cadence and invalidates when the target changes.</summary>
    public RendezvousSummary Rendezvous;
    /// <summary>Event-derived state, updated every sampling pass.</summary>
    public readonly HudEventTimeline Timeline = new();

    /// <summary>What the navigation is doing now: the title of the planned maneuver's next move,
    /// or null with no plan in hand. Refreshed with the samples.</summary>
    public string ActivityNote { get; private set; }

    /// <summary>Advances on every sample, so consumers can detect a new result.</summary>
    public int Generation { get; private set; }

    private ulong _sampledAt;
    private string _vesselId;
    private WorldState _world;
    private bool _sampled;

    /// <summary>
    /// Samples navigation and event state when the frame changed or the refresh
    /// interval passed, or always when <paramref name="force"/> is set.
    /// </summary>
    public void Update(HudFrame frame, bool force = false)
    {
        var now = Time.GetTicksMsec();
        var vessel = frame.Vessel;
        // The pass is skipped only when it has sampled before, is not forced, the vessel and world
        // are unchanged, and less than 100 ms have passed. VesselChanged forces a pass, but the
        // samplers reset below only if the id or world differs.
        if (_sampled && !force && !frame.VesselChanged
            && ReferenceEquals(_world, frame.World)
            && _vesselId == vessel.Id
            && now - _sampledAt < RefreshMilliseconds)
            return;
        // Sampler state belongs to one vessel in one world. A different id or world object starts
        // both samplers afresh.
        if (_vesselId != vessel.Id || !ReferenceEquals(_world, frame.World))
        {
            _orbitSampler.Reset();
            _rendezvousSampler.Reset();
        }
        _sampled = true;
        _sampledAt = now;
        _vesselId = vessel.Id;
        _world = frame.World;
        var world = frame.World;
        // The target counts only if its id resolves to a vessel other than the one flown;
        // otherwise it is null.
        TargetVessel = world.NavTargetVesselId is { } id
            && world.VesselAnywhere(id) is { } v && !ReferenceEquals(v, vessel) ? v : null;
        Orbit = _orbitSampler.Sample(world, vessel);
        Rendezvous = _rendezvousSampler.Sample(world, vessel, TargetVessel);
        // Runs after both samplers so it sees this pass's results. They are passed by ref, so it
        // may change them in place.
        Timeline.Refresh(world, vessel, ref Orbit, ref Rendezvous);
        ActivityNote = world.ManeuverPlan is { NextMove: not ManeuverPhase.None } plan
            ? ManeuverGuide.BaseTitleFor(plan.NextMove) : null;
        Generation++;
    }
}
