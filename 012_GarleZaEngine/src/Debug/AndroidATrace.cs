using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Godot;

namespace GarleZa.Engine.Debug;

/// <summary>Named sections on the Android system tracing timeline; inert until a capture enables tracing.</summary>
public static class AndroidATrace
{
    /// <summary>
    /// Encoded names are cached, so each distinct section name is encoded once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> NameBytes = new();
    private static bool _supported;

    [DllImport("libandroid", EntryPoint = "ATrace_isEnabled")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool NativeIsEnabled();

    [DllImport("libandroid", EntryPoint = "ATrace_beginSection")]
    private static extern void NativeBeginSection(byte[] sectionNameUtf8);

    [DllImport("libandroid", EntryPoint = "ATrace_endSection")]
    private static extern void NativeEndSection();

    public static void Initialize()
    {
        if (_supported || !OS.HasFeature("android"))
        {
            return;
        }
        // The probe call fails if the library or symbol is missing. _supported then stays false,
        // and Active stays false.
        try
        {
            NativeIsEnabled();
            _supported = true;
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>Sections emitted now are kept; gate any per-row code that exists only for tracing behind this.</summary>
    public static bool Active => _supported && NativeIsEnabled();

    /// <summary>Call on the Godot main thread so the pairs stay balanced.</summary>
    public static void Begin(string name)
    {
        NativeBeginSection(NameBytes.GetOrAdd(name, static n =>
        {
            // The extra zeroed byte is the NUL terminator the native call expects.
            var bytes = new byte[Encoding.UTF8.GetByteCount(n) + 1];
            Encoding.UTF8.GetBytes(n, 0, n.Length, bytes, 0);
            return bytes;
        }));
    }

    public static void End() => NativeEndSection();
}
