using System;
using System.Collections.Generic;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// Everything the window manager needs to know about one instrument: its stable id
/// (which is what the saved layout names it by), what to call it, which hotkey slot it answers to,
/// the column it opens in by default, its rank in that column, which hosts it can take, how
/// to build it, and when it is worth showing at all.
///
/// The point of the catalog is that the instrument itself stays ignorant of hosts and slots —
/// it is the same instrument wherever it is parked, and its stable id keeps a saved layout
/// pointing at the right one.
/// </summary>
public sealed record HudInstrumentInfo(
    string Id,
    string Title,
    int HotkeySlot,
    HudColumn Column,
    int Order,
    HudHosts Hosts,
    Func<HudServices, IHudInstrument> Create,
    Func<HudContext, bool> Relevant);

/// <summary>
/// Every HUD instrument the game ships, in registration order.
///
/// This is a mutable registry rather than a bare static list: a mod that wants a custom
/// instrument in the HUD registers one here, or replaces a built-in by registering an entry
/// with the same id.
///
/// The hotkey slots in use (0 means no slot):
///
///   1  Flight data
///   2  Orbit
///   3  Stages
///   4  Resources
///   5  Navigation
///   6  Rendezvous
///   7  Docking
///   8  Orbit map
///   9  Clock
///  10  Landing
///  11  Colony
/// </summary>
public static class HudInstrumentCatalog
{
    /// <summary>
    /// Ticks every time the registry changes, so a live surface can tell that its instrument
    /// set is out of date.
    /// </summary>
    public static int Generation { get; private set; }

    // Seeded with the game's own instruments. Titles are marked with Loc.Mark rather than
    // translated here.
    private static readonly List<HudInstrumentInfo> Entries = new()
    {
        new("procedure", Loc.Mark("Procedure"), 0, HudColumn.Right, 0, HudHosts.Window,
            s => new ProcedureInstrument(s),
            _ => true),
        new("flight", Loc.Mark("Flight data"), 1, HudColumn.Left, 0, HudHosts.Both,
            s => new FlightDataInstrument(s),
            _ => true),
        new("orbit", Loc.Mark("Orbit"), 2, HudColumn.Left, 10, HudHosts.Both,
            _ => new OrbitInstrument(),
            // The panel is the orbit display and has nothing to show in the hangar,
            // where nothing flies.
            context => context != HudContext.Launch
                && context != HudContext.Surface
                && context != HudContext.Eva
                && context != HudContext.Interstellar),
        new("nav", Loc.Mark("Navigation"), 5, HudColumn.Right, 10, HudHosts.Both,
            s => new NavigationInstrument(s),
            context => context == HudContext.Orbit
                || context == HudContext.Transfer
                || context == HudContext.Rendezvous
                || context == HudContext.Docking
                || context == HudContext.Descent
                || context == HudContext.Interstellar),
        new("rendezvous", Loc.Mark("Rendezvous"), 6, HudColumn.Right, 20, HudHosts.Both,
            s => new RendezvousInstrument(s),
            context => context == HudContext.Rendezvous || context == HudContext.Docking),
        new("docking", Loc.Mark("Docking"), 7, HudColumn.Left, 40, HudHosts.Both,
            s => new DockingInstrument(s),
            context => context == HudContext.Rendezvous || context == HudContext.Docking),
        new("minimap", Loc.Mark("Orbit map"), 8, HudColumn.Left, 30, HudHosts.Both,
            s => new OrbitMapInstrument(s),
            context => context == HudContext.Ascent || context == HudContext.Orbit
                || context == HudContext.Transfer || context == HudContext.Rendezvous),
        new("clock", Loc.Mark("Clock"), 9, HudColumn.Right, 40, HudHosts.Both,
            s => new ClockInstrument(s),
            context => context != HudContext.Launch && context != HudContext.Eva),
        new("landing", Loc.Mark("Landing"), 10, HudColumn.Left, 20, HudHosts.Both,
            _ => new LandingInstrument(),
            context => context == HudContext.Descent || context == HudContext.Surface),
        new("stages", Loc.Mark("Stages"), 3, HudColumn.Right, 20, HudHosts.Both,
            _ => new StagesInstrument(),
            context => context != HudContext.Docking && context != HudContext.Eva),
        new("resources", Loc.Mark("Resources"), 4, HudColumn.Right, 30, HudHosts.Both,
            _ => new ResourcesInstrument(),
            context => context != HudContext.Eva),
        new("log", Loc.Mark("Event log"), 0, HudColumn.Right, 80, HudHosts.Both,
            s => new EventLogInstrument(s),
            _ => true),
        new("colony", Loc.Mark("Colony"), 11, HudColumn.Right, 25, HudHosts.Both,
            s => new ColonyInstrument(s),
            context => context == HudContext.Launch || context == HudContext.Descent
                || context == HudContext.Surface || context == HudContext.Eva),
        new("body", Loc.Mark("Body"), 0, HudColumn.Right, 85, HudHosts.Both,
            _ => new BodyInstrument(),
            context => context != HudContext.Interstellar),
        new("heat", Loc.Mark("Thermal"), 0, HudColumn.Left, 90, HudHosts.Window,
            s => new ThermalInstrument(s),
            context => context != HudContext.Eva),
        new("automation", Loc.Mark("Automation"), 0, HudColumn.Right, 80, HudHosts.Both,
            s => new AutomationInstrument(s),
            _ => true),
        new("programlog", Loc.Mark("Program log"), 0, HudColumn.Right, 82, HudHosts.Both,
            s => new ProgramLogInstrument(s),
            _ => true),
        new("chat", Loc.Mark("Chat"), 0, HudColumn.Left, 95, HudHosts.Window,
            s => new ChatInstrument(s),
            _ => true),
    };

    /// <summary>
    /// The live list itself behind a read-only view, not a copy: registering or unregistering while
    /// a caller is enumerating it makes that enumeration throw. Callers that cache it should
    /// compare Generation instead.
    /// </summary>
    public static IReadOnlyList<HudInstrumentInfo> All => Entries;

    /// <summary>
    /// Ids are unique because Register replaces on a match rather than appending, so the first hit
    /// is the only one. Returns null when no entry carries the id.
    /// </summary>
    public static HudInstrumentInfo TryGet(string id)
    {
        foreach (var info in Entries)
        {
            if (info.Id == id) return info;
        }
        return null;
    }

    /// <summary>
    /// Slot 0 means no hotkey and several entries carry it, so asking for 0 returns the first of
    /// them in list order, which is procedure as seeded. Register does not check slots, so a
    /// repeated slot answers with the earlier entry.
    /// </summary>
    public static HudInstrumentInfo ForSlot(int slot)
    {
        foreach (var info in Entries)
        {
            if (info.HotkeySlot == slot) return info;
        }
        return null;
    }

    /// <summary>
    /// Adds an instrument to the registry, or replaces the one already carrying this id
    /// (so a mod can swap a built-in's builder by entry id).
    /// </summary>
    public static void Register(HudInstrumentInfo info)
    {
        // Checked before any change, so a rejected id leaves both the list and Generation
        // untouched.
        if (!HudInstrumentIds.IsValid(info.Id))
        {
            throw new ArgumentException($"Invalid HUD instrument id '{info.Id}'.");
        }

        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Id == info.Id)
            {
                // Replaced in place so the entry keeps its position, and a swapped built-in keeps
                // its precedence in ForSlot.
                Entries[i] = info;
                // Bumped even when the new record equals the old one, so a successful Register
                // always makes live surfaces rebuild.
                Generation++;
                return;
            }
        }
        // New ids go last, so they lose any ForSlot tie against entries already present.
        Entries.Add(info);
        Generation++;
    }

    /// <summary>Removes an instrument entry; true when one was found.</summary>
    public static bool Unregister(string id)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Id == id)
            {
                // Ids are unique, so stopping at the first match removes the only entry with that
                // id.
                Entries.RemoveAt(i);
                Generation++;
                return true;
            }
        }

        // Nothing changed, so Generation stays put and live surfaces keep their instrument set.
        return false;
    }
}
