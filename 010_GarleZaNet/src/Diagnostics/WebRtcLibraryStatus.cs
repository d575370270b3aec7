namespace GarleZa.Net.Diagnostics;

/// <summary>Whether the managed WebRTC binding can run here, and if not, why.</summary>
public sealed record WebRtcLibraryStatus(bool Usable, string? Location, string? Error);
