using GarleZa.Core.Assets;
using GarleZa.Core.Hud;
using System.Text.Json;

namespace GarleZa.Persistence;

/// <summary>
/// Outcome of reading a custom instrument file: the definition when it could be read, any
/// warnings, and an error when it could not.
/// </summary>
public sealed record CustomInstrumentDecodeResult(
    CustomInstrumentDef? Def,
    IReadOnlyList<string> Warnings,
    string? Error
);
