using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Flags describing how one wall-clock second of a flight played out, OR'd by the sampler.
/// </summary>
[Flags]
public enum TraceFlags : ushort
{
    /// <summary>
    /// Each flag is its own bit in a ushort, with bits 12 to 15 still free. For example, Landed |
    /// Thrusting is 0x500.
    /// </summary>
    None             = 0,
    Map              = 1 << 0,
    Menu             = 1 << 1,
    Ghost            = 1 << 2,
    Remote           = 1 << 3,
    Mine             = 1 << 4,
    OutOfSync        = 1 << 5,
    Predicted        = 1 << 6,
    CameraTransition = 1 << 7,
    Landed           = 1 << 8,
    JointsMoving     = 1 << 9,
    Thrusting        = 1 << 10,
    OrientFrozen     = 1 << 11
}

/// <summary>
/// Everything the sampler knows about one wall-clock second.
/// </summary>
public struct TraceSecond
{
    /// <summary>
    /// This is a mutable struct, so each copy is separate and updates must be made on the stored
    /// instance.
    /// </summary>
    public double Wall;
    public int Frames;
    public float DtMax;
    public float DtSum;
    public float ScreenPath;
    public float ScreenStepMax;
    public float ResidualMax;
    public float CorrectionMax;
    public float RttMs;
    public int LinkQueueMax;
    public double SimAdvance;
    public float Warp;
    public TraceFlags Flags;
}
