using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Network statistics card for the main menu. It samples the shared
/// <see cref="SessionClient"/> only while visible so the display follows the
/// Display Settings value without filling a panel nobody is reading.
/// </summary>
public partial class NetworkStatsPanel : DeckCard
{
    private const double RefreshSeconds = 0.25;
    private readonly NetworkStats _stats = new();
    /// <summary>
    /// Last text written per row. Only changed values are pushed to the grid. The size matches the
    /// ten rows built and read below.
    /// </summary>
    private readonly string[] _shown = new string[10];

    /// <summary>Supplies the session used by the main menu.</summary>
    public Func<SessionClient?> Client;

    /// <summary>Supplies the local client's craft so upload bytes are distinguished from peers'.</summary>
    public Func<string?> OwnCraftId;

    /// <summary>Supplies the shared client connection health, when available.</summary>
    public ConnectionHealth? Health;

    private DeckReadoutGrid _grid = null!;
    private double _untilRefresh;

    /// <inheritdoc />
    public override void _Ready()
    {
        base._Ready();
        Title = Loc.T("Network");
        Interactive = false;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _grid = new DeckReadoutGrid { MinValueWidth = 72f };
        for (var i = 0; i < 10; i++)
            _grid.AddRow(HudSentenceCase.Apply(_stats.Key(i)));
        AddChild(_grid);
        // Stays hidden until _Process finds both a client and the setting enabled.
        Visible = false;
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        var client = Client?.Invoke();
        var visible = client != null && Bootstrap.Instance?.Settings.ShowNetworkStats == true;
        if (Visible != visible) Visible = visible;
        if (!visible)
        {
            // Zeroing makes the first visible frame sample at once instead of waiting out a stale
            // countdown.
            _untilRefresh = 0d;
            return;
        }
        _untilRefresh -= delta;
        if (_untilRefresh > 0d) return;
        // At most one sample per 0.25 s, i.e. four per second, however high the frame rate.
        _untilRefresh = RefreshSeconds;
        var counters = client!.ReadNetworkCounters(OwnCraftId?.Invoke());
        // NaN is passed as the server rate when no Health is assigned.
        _stats.Update(ref counters, Health?.ServerRate ?? double.NaN);
        for (var i = 0; i < 10; i++)
        {
            var value = _stats.Value(i);
            if (value == _shown[i]) continue;
            _shown[i] = value;
            _grid.SetValue(i, value, "", AppTheme.Deck.Ink);
        }
    }
}
