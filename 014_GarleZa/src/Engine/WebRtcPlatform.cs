/*
 * When running in the editor, this points RtcRuntime at the locally built libdatachannel library
 * for the current runtime identifier, and it throws if that file is missing.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using GarleZa.Net.Transport;

namespace GarleZa.Engine;

/// <summary>Explicit native bootstrap keeps the engine project independent of bundled .NET deps.</summary>
internal static class WebRtcPlatform
{
    public static void Initialize()
    {
        // Outside the editor, this returns early and leaves the native library path unchanged.
        if (!OS.HasFeature("editor")) return;
        var rid = RuntimeInformation.RuntimeIdentifier;
        var native = OperatingSystem.IsMacOS() ? "libdatachannel.dylib" : OperatingSystem.IsWindows() ? "datachannel.dll" : "libdatachannel.so";
        var path = ProjectSettings.GlobalizePath($"res://build/webrtc/{rid}/package/{native}");
        if (!System.IO.File.Exists(path))
            throw new System.IO.FileNotFoundException($"Build the WebRTC native package for {rid} with tools/build_webrtc.py.", path);
        RtcRuntime.SetNativeLibraryPath(path);
    }
}
