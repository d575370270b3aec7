namespace GarleZa.Core.Sim;

/// <summary>The pilot's controls for one sim step: held axes plus one-shot command edges.</summary>
public sealed class ControlInput
{
}
