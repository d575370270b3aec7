using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>One tuning slider of a style: the BodyGeneratedArt key it sets, its label and its hint.</summary>
public sealed record PlanetArtKnob(string Key, string Label, string Hint);

/// <summary>One generated-art style: its id, label, summary, palette slot names and sliders.</summary>
public sealed record PlanetArtStyle(
    string Id, string Label, string Summary, IReadOnlyList<string> PaletteSlots, IReadOnlyList<PlanetArtKnob> Knobs);
