/*
 * Starts a native GC event probe on Android and logs its events through Godot's print. Start must
 * run before Poll, because Poll does nothing until Start sets the shared active flag, which
 * happens only when the native start returns a non-negative status. Each Poll drains up to 128
 * events into a stack buffer and prints each one with the running drop count.
 */
using System;
using System.Runtime.InteropServices;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Boot-clock GC events read from the native GC probe library.
/// This is an Android diagnostic hook only.
/// </summary>
internal static class PerfGcEvents
{
    private static bool _active;
    /// <summary>
    /// Last drop count that was printed; a new drop line is printed only when the native count
    /// changes.
    /// </summary>
    private static ulong _dropped;

    [DllImport("rf_gc_probe", EntryPoint = "rf_gc_start")]
    private static extern int StartNative();

    [DllImport("rf_gc_probe", EntryPoint = "rf_gc_version")]
    private static extern IntPtr VersionNative();

    [DllImport("rf_gc_probe", EntryPoint = "rf_gc_read")]
    private static unsafe extern int ReadNative(NativeEvent* output, int capacity, out ulong dropped);

    internal static void Start()
    {
        if (_active || !OS.HasFeature("android"))
        {
            return;
        }
        try
        {
            var status = StartNative();
            // A negative status leaves the probe inactive, so Poll returns at once.
            _active = status >= 0;
            GD.Print($"PERF native-gc start status={status} runtime={Marshal.PtrToStringUTF8(VersionNative())} clock=CLOCK_BOOTTIME");
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing or incompatible library leaves _active false instead of crashing startup.
            GD.Print("PERF native-gc unavailable: " + error.GetType().Name);
        }
    }

    internal static unsafe void Poll()
    {
        if (!_active)
        {
            return;
        }
        var batch = stackalloc NativeEvent[128];
        // The loop below uses the returned value as the number of filled entries.
        var count = ReadNative(batch, 128, out var dropped);
        if (dropped != _dropped)
        {
            GD.Print($"PERF native-gc dropped={dropped}");
            _dropped = dropped;
        }
        for (var index = 0; index < count; index++)
        {
            var frame = batch[index];
            GD.Print($"PERF native-gc event seq={frame.Sequence} bootNs={frame.BootTimeNs} tid={frame.ThreadId} generation={frame.Generation} event={frame.Event} serial={frame.IsSerial} dropped={dropped}");
        }
    }

    /// <summary>
    /// Sequential layout keeps the field order as declared, two 64-bit fields then four 32-bit
    /// fields, to match the native record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeEvent
    {
        public ulong Sequence;
        public ulong BootTimeNs;
        public uint ThreadId;
        public uint Generation;
        public uint Event;
        public uint IsSerial;
    }
}
