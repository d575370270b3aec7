namespace GarleZa.Net.Diagnostics {
/// <summary>An apparent fault, classified for what it implies.</summary>
public sealed record BugFinding(int Severity, string Text);
}
