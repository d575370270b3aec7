namespace GarleZa.Net.Diagnostics;

/// <summary>How the send-rate ceiling bound for the window described. Lower values were the deciding limit.</summary>
public enum HostLimit : byte
{
    /// <summary>No measurements within the window.</summary>
    None = 0,
    /// <summary>AFD send-buffer changes: the egress queue rejected datagrams outright.</summary>
    Upload = 1,
    /// <summary>DXGI device-removed or device-reset outcomes from the present path.</summary>
    Device = 2,
    /// <summary>Forward progress of APC callbacks, background DPCs, and dispatch with effective CPU utilisation.</summary>
    Connection = 3
}

/// <summary>
/// Overall state derived from the worst present category.
/// <see cref="Poor"/> means the game's visible present or packet submission cannot meet the tick.
/// Worsen-fast/recover-slow promotion is the verdict aggregator's contract, not this enum's.
/// </summary>
public enum HostLevel : byte
{
    /// <summary>
    /// Values rise with severity, so the worst category is the largest value.
    /// </summary>
    Great = 0,
    Good = 1,
    Marginal = 2,
    Poor = 3
}

/// <summary>Kind of network adapter carrying the session.</summary>
public enum LinkKind : byte
{
    /// <summary>
    /// Unknown is 0, the default. WiredOrWiFi is a separate value from both Ethernet and WiFi.
    /// </summary>
    Unknown = 0,
    Ethernet = 1,
    WiFi = 2,
    Cellular = 3,
    Vpn = 4,
    Virtual = 5,
    WiredOrWiFi = 6
}

/// <summary>Observed address translation behaviour.</summary>
public enum NatKind : byte
{
    /// <summary>
    /// Blocked, not Unknown, is 0, so a default NatKind reads as Blocked.
    /// </summary>
    Blocked = 0,
    Unknown = 1,
    Open = 2,
    EndpointIndependent = 3,
    PerDestination = 4
}

/// <summary>Progress and result of a diagnostic probe.</summary>
public enum ProbeStatus : byte
{
    /// <summary>
    /// Pending is 0, so a probe starts out pending by default.
    /// </summary>
    Pending = 0,
    Running = 1,
    Pass = 2,
    Warn = 3,
    Fail = 4,
    Skipped = 5
}
