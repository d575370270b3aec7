using GarleZa.Core.Hud;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

// <summary>The per-render inputs, assembled once for each draw.</summary>
public sealed class HudFrame
{
    /// <summary>
    /// The setters are internal, so only this assembly fills a frame.
    /// </summary>
    public WorldState World { get; internal set; }
    public Vessel Vessel { get; internal set; }
    public HudContext Context { get; internal set; }
    public double RealDelta { get; internal set; }
    public bool TouchHud { get; internal set; }
    // Set when the vessel under them changes: a window's position is kept per vessel, since the one that
    // suited the lander says nothing about the rocket.
    public bool VesselChanged { get; internal set; }
    // The surface's shared navigation samples; an instrument updates them before it reads.
    public HudNavigationSamples Navigation { get; internal set; }
}
