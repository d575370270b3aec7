using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    /// <summary>The hint a denied cheat shows, so a grayed row says why it is grayed.</summary>
    internal static readonly string CheatNotAllowedHint = Loc.Mark("The host has not allowed this cheat.");

    /// <summary>
    /// The craft tab lists its rows in this order.
    /// </summary>
    private static readonly string[] SharedCraftCheats = { "fuel", "oxygen", "indestructible", "noheat", "nogravity", "noscorch", "probes" };
    private static readonly string[] SharedBuildCheats = { "resources", "deposits" };

    private static readonly StringName CancelAction = "ui_cancel";
    private static readonly StringName PauseAction = "pause_toggle";
    private static readonly StringName MirrorAction = "mirror_vessel";
    private static readonly StringName[] ResumeStyleStates = { "normal", "hover", "pressed", "hover_pressed", "disabled" };
    private static readonly Color DisabledRowModulate = new(1f, 1f, 1f, 0.45f);
    private static readonly Color DisabledRowModulateLight = new(1f, 1f, 1f, 0.7f);

    /// <summary>The hint a disabled hinge speed row carries: no hinge is driven past the stock speed.</summary>
    internal static readonly string HingeSpeedRuleHint =
        Loc.Mark("No hinge is driven faster than this, whatever speed its builder set. The stock speed is a hinge's speed when its builder leaves it alone.");
    /// <summary>The hint the command network row carries.</summary>
    internal static readonly string CommNetworkRuleHint = Loc.Mark("Uncrewed craft take commands only with a dish and a line of sight to crew or a ground station. Craft without one stop taking commands until they have one.");

    /// <summary>The hint the allowed cheats rows carry: what the host's checks mean.</summary>
    internal static readonly string AllowedCheatsHint = Loc.Mark("Each player's cheats act only on the craft they fly and the craft they built. The host and co-hosts may always use every cheat.");

    private void Toggle(GridContainer grid, string text, bool value, Func<WorldCheats, bool, WorldCheats> change)
        => AddToggle(grid, text, value, on =>
        {
            // With no world loaded the click changes nothing.
            if (World == null)
            {
                return;
            }
            // Captures every current world cheat, changes only this one and writes the whole set
            // back, so the other switches keep their values.
            change(WorldCheats.Capture(World), on).ApplyTo(World);
        }, true);

    private void OnScreenshotPressed()
    {
        FlightScene flight = FindFlightScene();
        // Play resumes even when no flight scene is found, so the button never leaves the game
        // paused.
        SetPaused(false);
        if (flight == null)
        {
            return;
        }
        flight.Controller.EnterScreenshotMode();
    }

    private void OnFreeCameraPressed()
    {
        FlightScene flight = FindFlightScene();
        // As with the screenshot button, play resumes whether or not a flight scene exists.
        SetPaused(false);
        if (flight == null)
        {
            return;
        }
        flight.Controller.ToggleFreeCamera();
    }

    /// <summary>The cheat toggles for the online craft tab: one per shared craft cheat, grayed where the host's allowed set denies it.</summary>
    private void AddCraftCheatToggles(GridContainer grid, WorldCheats mine, WorldCheats available, GameSession session)
    {
        foreach (string name in SharedCraftCheats)
        {
            AddCheat(grid, name);
        }

        void AddCheat(GridContainer grid, string name)
        {
            bool on = mine.Get(name);
            // The probes row is left out entirely, not grayed, when ProbesCheatShown rejects its
            // current state.
            if (name == "probes" && !ProbesCheatShown(on))
            {
                return;
            }
            // A cheat that is already on stays enabled even when the host denies it, so its owner
            // can still switch it off.
            bool allowed = available.Get(name) || on;
            // The setter builds on session.MyCheats at the moment of the click, not on mine, so
            // flips made on other rows since the tab was built are kept.
            Control row = AddToggle(grid, Loc.T(WorldCheats.Label(name)), on, value => session.SetCheats(session.MyCheats.With(name, value)), allowed);
            if (!allowed)
            {
                row.TooltipText = Loc.T(CheatNotAllowedHint);
            }
        }
    }

    /// <summary>One shared cheat's toggle on the cheats page, grayed where the host's allowed set denies it.</summary>
    private void AddSharedCheat(GridContainer grid, string name, GameSession session, WorldCheats mine, WorldCheats available)
    {
        bool on = mine.Get(name);
        // The probes row is left out entirely when ProbesCheatShown rejects its current state.
        if (name == "probes" && !ProbesCheatShown(on))
        {
            return;
        }
        // A cheat that is already on stays enabled even when the host denies it.
        bool allowed = available.Get(name) || on;
        Control row = AddToggle(grid, Loc.T(WorldCheats.Label(name)), on, value => session.SetCheats(session.MyCheats.With(name, value)), allowed);
        if (!allowed)
        {
            row.TooltipText = Loc.T(CheatNotAllowedHint);
        }
    }

    private readonly record struct SystemGroup(VBoxContainer Box, string SystemName);

    private readonly record struct SharedSettings(WorldCheats Cheats, WorldCheats AllowedCheats, bool Drills, bool Bombs, bool Takeover, bool Teleport, bool EveryoneCoHost, bool Admin);

    private sealed class TeleportSystemChoice
    {
        public required StarSystemDef Star { get; init; }
        public string BodyId { get; init; }
        public SolarSystem Bodies { get; set; }
        public bool FromArchive { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Starts as the empty catalog, so it is not null before a system's structures are read.
        /// </summary>
        public StructureCatalog Structures { get; set; } = StructureCatalog.Empty;
    }

    private sealed class VesselRow
    {
        public required Control Group { get; init; }
        public required string Haystack { get; init; }
        public Func<Control> Build { get; set; }
        public Control Card { get; set; }
    }

    private sealed record ArchivedSystem(string Name, string Distance, double LightYears, List<Vessel> Vessels);

    /// <summary>A waiting craft with its distance and the speed it is travelling at.</summary>
    private sealed record WaitingCraft(Vessel Vessel, double DistanceMetres, string Speed);
}
