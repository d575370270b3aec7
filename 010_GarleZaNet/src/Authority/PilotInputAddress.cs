namespace GarleZa.Net.Authority;

/// <summary>An exact capability authenticated outside the shared input frame.</summary>
public readonly record struct PilotInputAddress(ulong Domain, ulong Epoch, ulong Pilot, ulong Lease)
{
    /// <summary>True when every authority identifier is nonzero.</summary>
    public bool IsValid => Domain != 0 && Epoch != 0 && Pilot != 0 && Lease != 0;
}
