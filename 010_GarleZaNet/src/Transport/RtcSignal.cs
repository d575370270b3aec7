namespace GarleZa.Net.Transport;

/// <summary>One offer, answer, or candidate exchanged over signaling.</summary>
public readonly record struct RtcSignal(RtcSignalKind Kind, string Value, string Mid = "0");
