/*
 * Holds one sampled frame: its timings, GC collection counts, allocation, scene sizes, and a Flags
 * byte made of bit values.
 */
using System;

namespace GarleZa.Persistence.Lag;

public struct LagFrame
{
    public double Time;
    public float RealMs;
    public float TickMs;
    public float FlightMs;
    public float SimSeconds;
    public float Warp;
    public int Vessels;
    public int Gen0, Gen1, Gen2;
    public int AllocatedKb;
    public float GcPauseMs;
    public float ProcessMs;
    public float PhysicsMs;
    public int DrawCalls;
    public int Objects;
    public byte Flags;
    /// <summary>
    /// The flag constants are distinct bits, so set them with OR and test them with AND; paused
    /// while in flight gives Flags 3.
    /// </summary>
    public const byte FlagPaused = 1;
    public const byte FlagInFlight = 2;
    public const byte FlagMap = 4;
}
