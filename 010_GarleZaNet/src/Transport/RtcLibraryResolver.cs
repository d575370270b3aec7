/*
 * Redirects native loading of the datachannel library for this assembly and declares the part of
 * its C API used here, along with the structs passed to it by reference. RtcNative's static
 * constructor installs the resolver before making its own first native call, so every import in
 * RtcNative is resolved through it. That constructor also sets a thread pool size and SCTP buffer
 * limits. If the SCTP settings are rejected, the type fails to initialize and none of its imports
 * can be used.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace GarleZa.Net.Transport;

internal static class RtcLibraryResolver
{
    /// <summary>
    /// This flag is 0 until the first Register call. Interlocked.Exchange makes the check-and-set
    /// atomic, so concurrent callers install the resolver at most once, since
    /// NativeLibrary.SetDllImportResolver throws if the assembly already has a resolver.
    /// </summary>
    private static int _registered;
    internal static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(typeof(RtcLibraryResolver).Assembly, Resolve);
    }

    /// <summary>
    /// Only datachannel is redirected, and library lookup failures leave the
    /// runtime's normal resolution path available. This keeps other native
    /// libraries on their ordinary search order while enabling the private
    /// libdatachannel loader contract for this assembly.
    /// </summary>
    internal static nint Resolve(
        string name,
        Assembly assembly,
        DllImportSearchPath? path)
    {
        // Returning zero tells the runtime to fall back to its default search for this import.
        if (name != RtcNative.Library) return nint.Zero;
        try
        {
            // On iOS the library is looked up in the main program image, so it must be linked into
            // the app. On other systems RtcRuntime.ResolveLibrary supplies the handle.
            return OperatingSystem.IsIOS()
                ? NativeLibrary.GetMainProgramHandle()
                : RtcRuntime.ResolveLibrary();
        }
        catch (Exception)
        {
            // Any exception becomes zero, so the default search still runs. If that search also
            // fails, the P/Invoke call throws DllNotFoundException.
            return nint.Zero;
        }
    }
}

/// <summary>
/// Small libdatachannel subset.
/// </summary>
internal static unsafe class RtcNative
{
    internal const string Library = "datachannel";

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, so field order and widths must
    /// match the native structure this is passed to by reference in rtcCreatePeerConnection.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Configuration
    {
        public nint IceServers; public int IceServersCount;
        public nint ProxyServer; public nint BindAddress;
        public int CertificateType; public int IceTransportPolicy;
        public byte EnableIceTcp; public byte EnableIceUdpMux;
        public byte DisableAutoNegotiation; public byte ForceMediaTransport;
        public ushort PortRangeBegin; public ushort PortRangeEnd;
        public int Mtu; public int MaxMessageSize;
    }
    /// <summary>
    /// ChannelInit embeds Reliability by value, and Protocol is a raw native pointer rather than a
    /// managed string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct ChannelInit { public Reliability Reliability; public nint Protocol; public byte Negotiated; public byte ManualStream; public ushort Stream; }
    [StructLayout(LayoutKind.Sequential)] internal struct Reliability { public byte Unordered; public byte Unreliable; public uint MaxPacketLifeTime; public uint MaxRetransmits; }
    /// <summary>
    /// The static constructor sets only three of these fields and leaves the rest at zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct SctpSettings
    {
        public int ReceiveBufferBytes;
        public int SendBufferBytes;
        public int MaxChunksOnQueue;
        public int InitialCongestionWindow;
        public int MaxBurst;
        public int CongestionControlModule;
        public int DelayedSackTimeMs;
        public int MinRetransmitTimeoutMs;
        public int MaxRetransmitTimeoutMs;
        public int InitialRetransmitTimeoutMs;
        public int MaxRetransmitAttempts;
        public int HeartbeatIntervalMs;
    }

    /// <summary>
    /// These two are private because only the static constructor calls them.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int rtcSetThreadPoolSize(uint count);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int rtcSetSctpSettings(in SctpSettings settings);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreatePeerConnection(in Configuration configuration);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDeletePeerConnection(int peer);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern void rtcSetUserPointer(int id, nint pointer);
    /// <summary>
    /// The callbacks are unmanaged Cdecl function pointers, so they must point at native-callable
    /// entry points such as static UnmanagedCallersOnly methods, not at managed delegates.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalDescriptionCallback(int peer, delegate* unmanaged[Cdecl]<int, nint, nint, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalCandidateCallback(int peer, delegate* unmanaged[Cdecl]<int, nint, nint, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetStateChangeCallback(int peer, delegate* unmanaged[Cdecl]<int, int, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetDataChannelCallback(int peer, delegate* unmanaged[Cdecl]<int, int, nint, void> callback);
    /// <summary>
    /// The string arguments are marshalled as temporary null-terminated UTF-8 copies for the
    /// duration of the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalDescription(int peer, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetRemoteDescription(int peer, [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcAddRemoteCandidate(int peer, [MarshalAs(UnmanagedType.LPUTF8Str)] string candidate, [MarshalAs(UnmanagedType.LPUTF8Str)] string mid);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreateDataChannelEx(int peer, [MarshalAs(UnmanagedType.LPUTF8Str)] string label, in ChannelInit init);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDeleteDataChannel(int channel);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetOpenCallback(int channel, delegate* unmanaged[Cdecl]<int, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetClosedCallback(int channel, delegate* unmanaged[Cdecl]<int, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetErrorCallback(int channel, delegate* unmanaged[Cdecl]<int, nint, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetMessageCallback(int channel, delegate* unmanaged[Cdecl]<int, nint, int, nint, void> callback);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetBufferedAmount(int channel);
    /// <summary>
    /// This takes a raw pointer and a byte count, so the caller must keep the buffer fixed for the
    /// duration of the call.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSendMessage(int channel, byte* data, int size);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetDataChannelReliability(int channel, out Reliability reliability);
    /// <summary>
    /// The caller allocates both byte arrays and passes their sizes, and the native side writes
    /// into them.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetSelectedCandidatePair(int peer, byte[] local, int localSize, byte[] remote, int remoteSize);

    /// <summary>
    /// This runs before the first use of any RtcNative member, so registering the resolver here
    /// comes ahead of the first native call below.
    /// </summary>
    static RtcNative()
    {
        RtcLibraryResolver.Register();
        // Half the processor count is clamped to 2..4. For example, 12 cores gives 6 and then 4,
        // and 2 cores gives 1 and then 2. The return value is ignored.
        _ = rtcSetThreadPoolSize((uint)Math.Clamp(Environment.ProcessorCount / 2, 2, 4));
        var sctp = new SctpSettings
        {
            ReceiveBufferBytes = 128 * 1024,
            SendBufferBytes = 64 * 1024,
            MaxChunksOnQueue = 1024
        };
        // A negative result throws. Because the throw comes from a static constructor, callers see
        // TypeInitializationException and RtcNative stays unusable for the rest of the process.
        if (rtcSetSctpSettings(in sctp) < 0)
            throw new InvalidOperationException("Could not configure WebRTC buffer limits.");
    }
}
