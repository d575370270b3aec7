/*
 * Headless smoke checks for the map body filter's Players toggle and the pause menu's multiplayer
 * Players list. Prepare builds a fresh Earth launch world, hosts a session on it, and adds the
 * filter menu and a pause overlay to one canvas layer; every other member reads the fields it
 * sets, so it must run first. Players rows are found by their visible button text. Taps go through
 * the global Input pipeline. Clear unpauses, closes the host, detaches the global session and
 * frees everything Prepare added.
 */
using System;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI;
namespace GarleZa.Dev;
/// <summary>Headless headed map: Players can be opened and closed independently.</summary>
public partial class MapPlayersSmoke : Node
{
    /// <summary>
    /// Set by Prepare; the null-forgiving initialisers mean any other call made before Prepare
    /// fails on a null reference.
    /// </summary>
    private MapBodyFilterMenu _filter = null!;
    private PauseOverlay _pause = null!;
    private Net.GameSession _session = null!;
    public bool Prepare(bool mobile)
    {
        // Returns false when not headless or the data root variable is unset.
        if (DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")))
            return false;
        AppTheme.SetMobileSimulation(mobile);
        AppTheme.SetMenuContext(false);
        AppTheme.SetViewportSize(GetViewport().GetVisibleRect().Size);
        var world = GarleZa.Persistence.SavegameAdapter.FreshLaunchWorld(
            DefaultBlueprints.Starter(), "earth");
        _session = new Net.GameSession(world);
        _ = new Net.SessionHost(_session, "Pilot2026");
        Bootstrap.Session = _session;
        var layer = new CanvasLayer();
        AddChild(layer);
        _filter = new MapBodyFilterMenu { IncludePlayers = true };
        layer.AddChild(_filter);
        var viewport = GetViewport().GetVisibleRect().Size;
        _filter.OpenBeside(new Rect2(viewport.X - AppTheme.S(60), AppTheme.S(70),
            AppTheme.S(40), AppTheme.S(40)));
        _pause = GD.Load<PackedScene>("res://scenes/pause_overlay.tscn").Instantiate<PauseOverlay>();
        _pause.Controller.World = world;
        layer.AddChild(_pause);
        return true;
    }
    public void RevealPlayers()
    {
        // Single throws unless exactly one UiToggle in the menu reads "Players".
        var playersRow = _filter.FindChildren("*", "Button", true, false)
            .OfType<UiToggle>().Single(r => r.Text == "Players");
        _filter.FindChildren("*", "ScrollContainer", true, false)
            .OfType<ScrollContainer>().First().EnsureControlVisible(playersRow);
    }
    public bool TogglePlayers()
    {
        var playersRow = _filter.FindChildren("*", "Button", true, false)
            .OfType<UiToggle>().Single(r => r.Text == "Players");
        var viewport = GetViewport().GetVisibleRect();
        // Fails early and prints all three rects when the filter card or the Players row is off
        // screen, or Players starts unchecked, so each tap afterwards lands on a visible,
        // known-state toggle.
        if (!viewport.Encloses(_filter.CardRect) || !playersRow.ButtonPressed ||
            !viewport.Encloses(playersRow.GetGlobalRect()))
        {
            GD.Print($"MAP_PLAYERS_BOUNDS view={viewport} filter={_filter.CardRect} row={playersRow.GetGlobalRect()}");
            return false;
        }
        // First tap must hide the "players" category and uncheck the row; the second must undo
        // both.
        Tap(playersRow);
        if (!_filter.HiddenCategories.Contains("players") || playersRow.ButtonPressed)
            return false;
        Tap(playersRow);
        return !_filter.HiddenCategories.Contains("players") && playersRow.ButtonPressed;
    }
    public void OpenPlayers()
    {
        _filter.Close();
        _pause.Controller.SetPaused(true);
        _pause.Controller.DevOpenMultiplayer();
        // Buttons already queued for deletion are skipped, so a menu rebuilt earlier in the frame
        // doesn't leave a second match that would make Single throw.
        _pause.FindChildren("*", "Button", true, false).OfType<Button>()
            .Single(b => b.Text.StartsWith("PLAYERS (") && !b.IsQueuedForDeletion())
            .EmitSignal(BaseButton.SignalName.Pressed);
    }
    public bool CheckLocations()
    {
        // Expects the row OpenPlayers brought up for the hosting player, whose text starts with
        // the host name passed to SessionHost.
        var row = _pause.FindChildren("*", "Button", true, false).OfType<Button>()
            .Single(b => b.Text.StartsWith("Pilot2026 ·") && !b.IsQueuedForDeletion());
        var scroll = _pause.GetNode<ScrollContainer>("MenuLayer/Scroll");
        // The row must fit horizontally, the scroll area must fit vertically, and the location
        // text must name Earth SOI.
        if (row.GetGlobalRect().Position.X < 0f ||
            row.GetGlobalRect().End.X > GetViewport().GetVisibleRect().Size.X ||
            scroll.GetGlobalRect().Size.Y > GetViewport().GetVisibleRect().Size.Y ||
            !row.Text.Contains("Earth SOI"))
            return false;
        _session.InBuilder = true;
        // Each _Process call refreshes the row text from session state. Going into the builder
        // should show "In builder". Coming back out with the vessel's primary body set to the moon
        // should show "Moon SOI" with no builder label.
        _pause._Process(0.5);
        if (!row.Text.Contains("In builder"))
            return false;
        _session.InBuilder = false;
        _session.World.ActiveVessel.PrimaryBody = _session.World.SolarSystem.TryById("moon");
        _pause._Process(0.5);
        return row.Text.Contains("Moon SOI") && !row.Text.Contains("In builder");
    }
    private void Tap(Button button)
    {
        var point = button.GetGlobalRect().GetCenter();
        // Mobile simulation gets a touch press and release at the button centre. Desktop gets a
        // hover, then a left press and release.
        if (AppTheme.IsMobile)
        {
            SendInput(new InputEventScreenTouch
                { Index = 0, Position = point, Pressed = true });
            SendInput(new InputEventScreenTouch
                { Index = 0, Position = point, Pressed = false });
            return;
        }
        SendInput(new InputEventMouseMotion { Position = point });
        SendInput(new InputEventMouseButton
            { Position = point, ButtonIndex = MouseButton.Left, Pressed = true });
        SendInput(new InputEventMouseButton
            { Position = point, ButtonIndex = MouseButton.Left, Pressed = false });
    }
    public void Clear()
    {
        _pause.Controller.SetPaused(false);
        _session.Host.Close();
        Bootstrap.Session = null;
        foreach (var child in GetChildren())
            child.QueueFree();
    }
    internal static void SendInput(InputEvent input)
    {
        // Each event is parsed and flushed immediately, so the button has handled it before the
        // caller reads its state. The event object is disposed afterwards.
        using (input)
        {
            Input.ParseInputEvent(input);
            Input.FlushBufferedEvents();
        }
    }
}
