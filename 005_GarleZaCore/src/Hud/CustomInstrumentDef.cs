using System;
using System.Collections.Generic;

namespace GarleZa.Core.Hud;

/// <summary>
/// One custom instrument, ready to draw: its rows and buttons.
/// </summary>
public sealed record CustomInstrumentDef
{
    /// <summary>
    /// The script's id. InstrumentId prefixes it, so "alt" becomes "custom:alt".
    /// </summary>
    public required string Id { get; init; }

    public required string Title { get; init; }

    public IReadOnlyList<CustomInstrumentRow> Rows { get; init; } =
        Array.Empty<CustomInstrumentRow>();

    public IReadOnlyList<CustomInstrumentButton> Buttons { get; init; } =
        Array.Empty<CustomInstrumentButton>();

    /// <summary>The instrument's id: "custom:" before the script's
    /// id.</summary>
    public string InstrumentId => "custom:" + Id;
}
