using System;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.Core.Hud;

/// <summary>
/// A custom instrument row: the static expressions arrive as source, the
/// readout stats as the stat they read.
/// </summary>
public sealed record CustomInstrumentRow
{
    public required CustomRowKind Kind { get; init; }

    public string Label { get; init; }

    /// <summary>The value widget's readout stat; null on a status widget,
    /// which takes its text from <see cref="Text"/>.</summary>
    public ReadoutStat? Stat { get; init; }

    /// <summary>
    /// Expression source for a static row, carried unevaluated, unlike the already-evaluated Text.
    /// </summary>
    public string? Formula { get; init; }

    public string? Unit { get; init; }

    public int? Decimals { get; init; }

    public string? MaxFormula { get; init; }

    public double? MaxValue { get; init; }

    /// <summary>The status line, already evaluated.</summary>
    public string? Text { get; init; }
}

/// <summary>
/// A custom-instrument button: the host action it triggers, the warp target
/// for a warp action, and the channel for a signal.
/// </summary>
public sealed record CustomInstrumentButton
{
    public required string Label { get; init; }

    public required HudActionKind Action { get; init; }

    /// <summary>
    /// Only meaningful for a warp action, per the record summary.
    /// </summary>
    public HudEventKind? WarpTarget { get; init; }

    /// <summary>The SIGNAL channel name, when <see cref="Action"/> is
    /// <see cref="HudActionKind.PublishSignal"/>.</summary>
    public string? Signal { get; init; }
}
