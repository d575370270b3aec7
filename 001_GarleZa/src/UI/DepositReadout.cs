/*
 * Keeps a throttled readout of the ore deposit nearest the active vessel, for a caller to draw as
 * a label, a value and a unit. Tick adds real time and re-evaluates at most once per
 * RefreshSeconds. It compares the new prospect with the cached deposit, on-deposit flag, rounded
 * distance key and side. Only when one of these differs does it rewrite the strings and bump
 * Version, so a caller can redraw only when Version moves.
 */
using System;
using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>
/// The nearest ore deposit as a label, a value and a unit: the kind and its pips when the vessel is over it, otherwise the distance to it
/// and the side it lies on. <see cref="Version"/> changes whenever the text does.
/// </summary>
public sealed class DepositReadout
{
    public const double RefreshSeconds = 0.25;

    public bool LayerShown
    {
        get => _layerShown;
        set
        {
            if (value == _layerShown)
            {
                return;
            }
            _layerShown = value;
            // Forces the next Tick to re-evaluate at once instead of waiting out the refresh
            // interval.
            _sinceRefresh = double.MaxValue;
        }
    }

    public bool Shown { get; private set; }

    public int Version { get; private set; }

    public string Label { get; private set; } = "";

    public string Value { get; private set; } = "";

    public string Unit { get; private set; } = "";

    public Color ValueColor { get; private set; } = AppTheme.Deck.Ink;

    public float ViewRotation { get; set; }

    private ResourceDeposit _deposit;
    /// <summary>
    /// Starts at MaxValue so the first Tick always refreshes. Adding a small delta to MaxValue
    /// stays at MaxValue rather than overflowing.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private bool _on;
    private bool _layerShown = true;
    /// <summary>
    /// -1 while over the deposit, so moving around on top of it causes no text change.
    /// </summary>
    private long _distanceKey;
    private bool _right;

    public void Tick(Core.Sim.WorldState world, double realDelta)
    {
        _sinceRefresh += realDelta;
        if (_sinceRefresh < RefreshSeconds)
        {
            return;
        }
        _sinceRefresh = 0;
        if (!_layerShown || !world.HasActiveVessel || DepositProspect.For(world, world.ActiveVessel) is not { } b)
        {
            // Hiding bumps Version only when the readout was shown, so repeated empty ticks cause
            // no redraw.
            if (Shown) { Shown = false; _deposit = null; Version++; }
            return;
        }
        // Which side of the view the deposit lies on.
        Core.Sim.Vessel v = world.ActiveVessel;
        // rot equals sin(ViewRotation − away), the angle between the view rotation and the
        // vessel's direction from the origin. For example, away 0 and ViewRotation π/2 give rot 1.
        double away = Math.Atan2(v.State.Position.Y, v.State.Position.X), rot = -Math.Sin(away) * Math.Cos(ViewRotation) + Math.Cos(away) * Math.Sin(ViewRotation);
        // Right when the sign of SurfaceMeters agrees with the sign of rot. Positive metres with
        // rot 1 give right, and flipping either sign gives left. A rot of exactly 0 counts as
        // negative.
        bool right = b.SurfaceMeters > 0 == rot > 0;
        long distanceKey = b.On ? -1 : ProspectText.DistanceKey(b.SurfaceMeters);
        // The side is only compared when the vessel is away from the deposit, because the
        // on-deposit text shows no arrow.
        if (Shown && ReferenceEquals(_deposit, b.Deposit) && _on == b.On && _distanceKey == distanceKey && (b.On || _right == right))
        {
            return;
        }
        Shown = true;
        _deposit = b.Deposit;
        _on = b.On;
        _distanceKey = distanceKey;
        _right = right;
        ResourceDeposit d = b.Deposit;
        ValueColor = AppTheme.ResourceOnArtwork(d.Kind);
        if (b.On)
        {
            Label = ProspectText.OnDepositLabel;
            Value = ProspectText.ShortName(d.Kind);
            Unit = ProspectText.Pips(d.Richness);
        }
        else
        {
            Label = ProspectText.RowLabel(d.Kind, d.Richness);
            ProspectText.Distance(b.SurfaceMeters, out string number, out string word);
            Value = number;
            // The arrow after the distance word points to the side worked out above.
            Unit = word + " " + (right ? "→" : "←");
        }
        Version++;
    }
}
