using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Points the TLS layer at Android's public CA store before the engine opens any HTTPS
/// connection, by setting <c>SSL_CERT_DIR</c> to the device's own certificate directory
/// (<c>/apex/com.android.conscrypt/cacerts</c>, or <c>/system/etc/security/cacerts</c> on
/// releases without it).
///
/// Skipped when dynamic code is compiled, on anything that is not Android, and when the
/// variable already holds a value.
/// </summary>
internal static partial class AndroidCertificateStore
{
	private const string Variable = "SSL_CERT_DIR";
	private static readonly string[] Candidates = { "/apex/com.android.conscrypt/cacerts", "/system/etc/security/cacerts" };

	[LibraryImport("libc", EntryPoint = "setenv", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
	private static partial int SetEnvironment(string name, string value, int overwrite);

	internal static void Configure()
	{
		// Only ahead-of-time compiled Android builds continue; JIT runs and other platforms keep
		// the TLS defaults.
		if (RuntimeFeature.IsDynamicCodeCompiled || !OS.HasFeature("android")) { return; }
		// A value already present is left as it is.
		if (!string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable(Variable))) { return; }

		// Array order is the preference, so the conscrypt directory wins when both exist.
		string directory = Array.Find(Candidates, Directory.Exists);
		if (directory is null) { GD.PushWarning("No system CA certificate directory found; HTTPS will fail to validate."); return; }
		// 1 overwrites unconditionally.
		if (SetEnvironment(Variable, directory, 1) != 0) { GD.PushWarning($"setenv {Variable} failed (errno {Marshal.GetLastPInvokeError()})."); }
	}
}
