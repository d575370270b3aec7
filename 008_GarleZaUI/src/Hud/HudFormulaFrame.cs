using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

// <summary>The one HudFormulaContext a HUD draws from, shared across its mock cockpit and its desktop windows,
// refreshed at most once each render pass so a pass never asks the same sensors the same question twice. Heat is
// the expensive one to read, and without this every window building its own context would ask for it again.</summary>
public sealed class HudFormulaFrame
{
    readonly HudFormulaContext _context = new();
    Vessel _vessel;
    ProgramSensorNeeds _read;
    ProgramSensorNeeds _wanted;
    /// <summary>
    /// No process frame count matches this at start, so the first call always refreshes.
    /// </summary>
    ulong _frame = ulong.MaxValue;

    // <summary>The sensors every window drawn in a pass must have, or a window that reads none of them would
    // blank out the ones that do and make the HUD stutter.</summary>
    public HudFormulaContext For(WorldState world, Vessel vessel, TimeWarp warp, ProgramSensorNeeds needs)
    {
        var frame = Godot.Engine.GetProcessFrames();
        // The union only ever grows, so every refresh reads each sensor any window has ever asked
        // for.
        _wanted = HudFormulaContext.Union(_wanted, needs);
        var covered = Covers(_read, needs);
        // The context refreshes on a new frame, on another vessel, or when a window needs a sensor
        // the current read left out. For example, A needs Fuel and B needs Heat. A reads {Fuel},
        // then B's miss reads {Fuel, Heat}, so A's values stay filled.
        if (frame != _frame || !ReferenceEquals(vessel, _vessel) || !covered)
        {
            _frame = frame;
            _vessel = vessel;
            _read = _wanted;
            _context.Refresh(world, vessel, warp, _read);
        }
        return _context;
    }

    /// <summary>
    /// True when every sensor set in need is also set in have.
    /// </summary>
    static bool Covers(ProgramSensorNeeds have, ProgramSensorNeeds need)
        => (have.Apsides || !need.Apsides) && (have.Fuel || !need.Fuel)
        && (have.BurnBudget || !need.BurnBudget) && (have.Heat || !need.Heat) && (have.Link || !need.Link);
}
