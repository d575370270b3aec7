using Godot;
using System;
using GarleZa.Core.Sim;
using GarleZa.Core.Hud;
using GarleZa.Core.Colony;

namespace GarleZa.UI.Hud;

/// <summary>
/// Everything a HUD instrument is allowed to touch, in one place.
///
/// Anything an instrument needs that is not here is a signal that it wants something new
/// put on the coordinator — not a new path into the engine.
/// </summary>
public sealed class HudServices
{
    /// <summary>The running world, or null before a mission exists.</summary>
    public WorldState World { get; init; }

    /// <summary>Heat-warning configuration, shared so HUD cues match engine warnings.</summary>
    public HeatWarningPanel HeatWarnings { get; init; }

    /// <summary>Opens the readout settings.</summary>
    public Action OpenReadoutSettings { get; init; }

    /// <summary>Drops the navigation target.</summary>
    public Action ClearNavTarget { get; init; }

    /// <summary>
    /// The manual-transfer console's shared state, so every surface that builds from it
    /// edits the same values.
    /// </summary>
    public ManualNavigationControls ManualNavigation { get; init; }

    /// <summary>
    /// Opens the navigation map over the running surface. A callback rather than a link to
    /// the map, so the window manager does not reach up into the engine for it.
    /// </summary>
    public Action OpenMap { get; init; }

    /// <summary>
    /// Runs a quick-action button. A callback so the manager does not reach up into the
    /// engine for the command owners.
    /// </summary>
    public Action<CustomInstrumentButton> RunAction { get; init; }

    /// <summary>
    /// What a dialog should parent itself under. A function rather than the node, so the
    /// manager does not reach up into the engine for it.
    /// </summary>
    public Func<Node> ModalHost { get; init; }

    /// <summary>Builds a rocket at a colony pad.</summary>
    public Action<ColonyPad> BuildRocketAtColony { get; init; }

    /// <summary>Refuels at a colony.</summary>
    public Action<string> RefuelAtColony { get; init; }

    /// <summary>Turns a colony's sharing on or off; true when the change was accepted.</summary>
    public Func<string, bool, bool> SetColonySharing { get; init; }

    /// <summary>How long until colony sharing may change again.</summary>
    public Func<double> ColonySharingWait { get; init; }

    /// <summary>Why colony sharing is locked, if it is.</summary>
    public Func<string> ColonySharingLocked { get; init; }

    /// <summary>Resolves a player key to a display name.</summary>
    public Func<string, string> PlayerNameOfKey { get; init; }

    /// <summary>The deposit readout.</summary>
    public DepositReadout Deposits { get; init; }

    /// <summary>
    /// Whether Chat is up, read the instant it is asked. A callback rather than a link, for
    /// the same reason as ModalHost.
    /// </summary>
    public Func<ChatOverlay> Chat { get; init; } = () => null;

    /// <summary>
    /// The guidance overlay, read live the way Chat is, so an instrument picks up an overlay
    /// set after it was built.
    /// </summary>
    public Func<GuidanceOverlay> Guidance { get; init; } = () => null;

    /// <summary>
    /// The signed-in player's key, or null before one is known.
    /// </summary>
    public Func<string> ColonyPlayerKey { get; init; } = () => null;

    /// <summary>The automation panel, read live.</summary>
    public Func<ScriptStatusPanel> Automation { get; init; } = () => null;

    /// <summary>
    /// The label of the key bound to a hotkey slot.
    /// </summary>
    public Func<int, string> HotkeyLabel { get; init; } = _ => "";

    /// <summary>The shared event log.</summary>
    public HudEventLog EventLog { get; init; } = new();

    /// <summary>True when the player has the mission's map open; while it is up the
    /// surface's own bare-key bindings stand down.</summary>
    public Func<bool> MapOpen { get; init; } = () => false;

    /// <summary>
    /// Whether the named program has a signal.
    /// </summary>
    public Func<string, bool> ProgramHasSignal { get; init; } = _ => false;

    /// <summary>The running engine's time base, or null.</summary>
    public Func<TimeWarp> TimeWarp { get; init; } = () => null;

    /// <summary>The switchable maneuver-instrument frame and manual-orbit-builder selection state.</summary>
    public HudFormulaFrame Formulas { get; } = new();

    /// <summary>Point-in-time navigation samples, one per surface.</summary>
    public HudNavigationSamples Navigation { get; } = new();
}
