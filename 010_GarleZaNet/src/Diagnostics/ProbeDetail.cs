namespace GarleZa.Net.Diagnostics;

/// <summary>One labelled fact a probe contributes on top of its standard per-check stat set.</summary>
/// <param name="IsAddress">
/// Marks this row as a network address - the consumer displays these in the part of its UI whose
/// direction is fixed to left-to-right, regardless of the language around them.
/// </param>
public sealed record ProbeDetail(string Label, string Value, bool IsAddress = false);
