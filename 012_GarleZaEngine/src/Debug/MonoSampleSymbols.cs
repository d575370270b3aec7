/*
 * On Android under a JIT-compiled runtime, answers a file-based symbol request: it reads hex
 * addresses from a request file in the app root, resolves each through the Mono runtime's
 * mono_pmip, and writes address-tab-description lines to perf-native-symbols.tsv. A request is
 * handled once per file write time, and only when its first line names this process. A missing
 * runtime library or entry point turns the method into a no-op for the rest of the process
 * lifetime.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.Engine.Debug;

internal static class MonoSampleSymbols
{
    private static long _lastRequestStamp;
    private static bool _unavailable;

    [DllImport("libmonosgen-2.0.so", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr mono_pmip(IntPtr address);

    [DllImport("libmonosgen-2.0.so", CallingConvention = CallingConvention.Cdecl)]
    private static extern void mono_free(IntPtr value);

    internal static void ResolveRequest()
    {
        if (_unavailable || !OS.HasFeature("android") || !RuntimeFeature.IsDynamicCodeCompiled)
        {
            return;
        }
        var requestPath = Path.Combine(AppPaths.Root, "perf-native-symbol-request.txt");
        try
        {
            var request = new FileInfo(requestPath);
            if (!request.Exists || request.Length > 1024 * 1024)
            {
                return;
            }
            // The stamp is recorded before the pid check, so a request meant for another process
            // is not re-read until the file is rewritten.
            var stamp = request.LastWriteTimeUtc.Ticks;
            if (stamp == _lastRequestStamp)
            {
                return;
            }
            _lastRequestStamp = stamp;
            var lines = File.ReadAllLines(requestPath);
            // The first line must look like "pid=1234" for this process; it is echoed as the
            // output's first line.
            if (lines.Length == 0 || lines[0] != "pid=" + System.Environment.ProcessId)
            {
                return;
            }

            var output = new StringBuilder();
            output.AppendLine(lines[0]);
            var count = 0;
            // Output is capped at 10,000 resolved addresses; unparsable or zero lines are skipped
            // and do not count.
            for (var i = 1; i < lines.Length && count < 10_000; i++)
            {
                if (!ulong.TryParse(lines[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var address) || address == 0)
                {
                    continue;
                }
                var value = mono_pmip((IntPtr)address);
                // The string from mono_pmip is freed with mono_free in the finally block, even if
                // marshalling throws.
                try
                {
                    output.Append(lines[i]).Append('\t').AppendLine(value == IntPtr.Zero ? "unknown" : Marshal.PtrToStringUTF8(value));
                }
                finally
                {
                    if (value != IntPtr.Zero)
                    {
                        mono_free(value);
                    }
                }
                count++;
            }
            File.WriteAllText(Path.Combine(AppPaths.Root, "perf-native-symbols.tsv"), output.ToString());
            GD.Print("PERF native-symbols pid=", System.Environment.ProcessId, " addresses=", count);
        }
        catch (DllNotFoundException)
        {
            _unavailable = true;
        }
        catch (EntryPointNotFoundException)
        {
            _unavailable = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.Print("PERF native-symbols unavailable: ", e.Message);
        }
    }
}
