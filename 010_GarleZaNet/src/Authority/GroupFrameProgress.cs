/*
 * Value record holding input, throttle and completed-command sequence numbers, optional safe-zone
 * and resume-throttle values, and a 32-byte size constant.
 */
namespace GarleZa.Net.Authority;

internal readonly record struct GroupFrameProgress(ulong InputSequence,
        ulong ThrottleSequence, ulong CompletedCommand, bool SafeZones = false,
        double ResumeThrottle = double.NaN)
{
        internal const int Bytes = 32;
    }
