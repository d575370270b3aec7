using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>
/// The suit-oxygen warning a player cannot miss while flying, drawn as a flat <c>DeckLitKey</c> widget. It is
/// visible only while a living astronaut is outside breathable air. It shows the remaining oxygen clock (∞ when
/// oxygen is infinite), lights amber below 20% and red below 5% of a two-hour supply, and is tappable: tapping it
/// navigates to Flight ▸ Data.
/// </summary>
public partial class MobileFlightAlerts : VBoxContainer
{
    private DeckLitKey _oxygen = null!;

    /// <summary>The mission — provides the player's own suit state.</summary>
    public WorldState? World { get; set; }

    /// <summary>Invoked when the warning is tapped — opens Flight ▸ Data.</summary>
    public System.Action? OpenData { get; set; }

    /// <summary>
    /// Starts below any real key (-1 for infinite, otherwise 0 or more), so the first visible
    /// refresh always writes the label.
    /// </summary>
    private long _shownClockKey = long.MinValue;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        // One flat widget for the suit-oxygen warning, hidden while the suit breathes outside air.
        _oxygen = new DeckLitKey
        {
            Name = "SuitOxygen",
            Touch = true,
            Visible = false,
            TooltipText = Loc.T("Suit oxygen remaining: open Flight data"),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        AddChild(_oxygen);
        foreach (var key in new[] { _oxygen })
            GarleZa.UI.TouchTapHandler.Attach(key, () => { if (UiModal.IsBlockingInput) return; OpenData?.Invoke(); });
        Refresh();
    }

    public override void _Process(double delta) => Refresh();

    private void Refresh()
    {
        var world = World;
        var vessel = world is { HasActiveVessel: true } ? world.ActiveVessel : null;
        var suit = vessel is { Kind: VesselKind.Astronaut } ? vessel.State.Astronaut : null;

        // Suit oxygen: a living suit with no breathable outside air.
        var showOxygen = suit is { IsDead: false } && vessel is not null && !OxygenResolver.IsInBreathableAtmosphere(vessel);
        // Writes only on change, since this runs every frame.
        if (_oxygen.Visible != showOxygen) _oxygen.Visible = showOxygen;
        if (Visible != showOxygen) Visible = showOxygen;

        if (!showOxygen) return;

        // showOxygen being true means vessel is non-null, and vessel only comes from a non-null
        // world.
        var godMode = world!.InfiniteOxygenFor(vessel!);
        // Measured against a two-hour supply of 7200 s: 300 s gives about 0.042 (red) and 1000 s
        // about 0.139 (amber). The comparisons are strict, so exactly 360 s is amber, not red.
        var oxygenFraction = System.Math.Clamp(suit!.OxygenSeconds / 7200.0, 0.0, 1.0);

        // Relabel only when the whole-second clock changes; an infinite-O₂ suit shows ∞.
        var clock = godMode ? -1L : (long)System.Math.Max(0.0, suit.OxygenSeconds);
        if (clock != _shownClockKey)
        {
            _shownClockKey = clock;
            _oxygen.Text = godMode ? "O₂  ∞" : $"O₂  {HudConditionBar.FormatClock(suit.OxygenSeconds)}";
        }

        // Red below 5%, amber below 20%; null clears the lamp.
        _oxygen.Lit = godMode
            ? null
            : oxygenFraction < 0.05
                ? (Color?)AppTheme.Deck.Red
                : oxygenFraction < 0.2
                    ? (Color?)AppTheme.Deck.Amber
                    : null;
    }
}
