using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// Holds drawing shader override files (<c>.gdshader</c> and shared
/// <c>.gdshaderinc</c> includes) in one directory, by default
/// AppPaths.Root/shader_overrides, together with the markers that suspend
/// them after a launch whose reload did not finish.
/// </summary>
public sealed class ShaderOverrideStore
{
    /// <summary>Ceiling on one file's bytes, checked before any read or write.</summary>
    public const int MaxCodeBytes = 262_144;

    /// <summary>The extension of a shader file.</summary>
    public const string ShaderExtension = ".gdshader";

    /// <summary>The extension of a shared shader include file.</summary>
    public const string IncludeExtension = ".gdshaderinc";

    /// <summary>Longest accepted file-name stem (IsValidName).</summary>
    private const int MaxStemLength = 64;

    /// <summary>
    /// Apply-pending marker: present from a launch that serves shaders until
    /// ConfirmStable clears it.
    /// </summary>
    private const string PendingMarker = "applying.marker";

    /// <summary>Suspension marker: while present, launches serve no shaders.</summary>
    private const string SuspendedMarker = "suspended.marker";

    private readonly string _root;

    public ShaderOverrideStore(string root)
    {
        _root = StoragePaths.Normalize(root);
    }

    /// <summary>
    /// Each access builds a new instance that holds only its root.
    /// </summary>
    public static ShaderOverrideStore Default => new(Path.Combine(AppPaths.Root, "shader_overrides"));

    /// <summary>The directory applied shader files are served from.</summary>
    public string Root => _root;

    /// <summary>
    /// True only for a bare <c>*.gdshader</c> or <c>*.gdshaderinc</c> file name
    /// whose stem is 1 to 64 characters of lower-case ASCII letters, digits, and
    /// underscores.
    /// </summary>
    public static bool IsValidName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        string stem;
        if (name.EndsWith(IncludeExtension, StringComparison.Ordinal))
        {
            // The stem may hold no dot or separator, so a valid name always names a bare file
            // directly in the root. Markers and ".tmp" files never pass.
            stem = name[..^IncludeExtension.Length];
        }
        else if (name.EndsWith(ShaderExtension, StringComparison.Ordinal))
        {
            stem = name[..^ShaderExtension.Length];
        }
        else
        {
            return false;
        }

        // A bare ".gdshader" has an empty stem and is rejected.
        if (stem.Length == 0 || stem.Length > MaxStemLength)
        {
            return false;
        }

        foreach (var c in stem)
        {
            if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True when <paramref name="name"/> is a shared include file name.</summary>
    public static bool IsInclude(string name) => name.EndsWith(IncludeExtension, StringComparison.Ordinal);

    public string Load(string name)
    {
        if (!IsValidName(name))
        {
            return null;
        }

        try
        {
            var path = Path.Combine(_root, name);
            if (!File.Exists(path))
            {
                return null;
            }

            // Ceiling check from the file size before reading a single byte.
            if (new FileInfo(path).Length > MaxCodeBytes)
            {
                return null;
            }

            return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every file in the directory that Load accepts, keyed by file name in
    /// ordinal order. A missing directory yields an empty map.
    /// </summary>
    public SortedDictionary<string, string> LoadAll()
    {
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!Directory.Exists(_root))
            {
                return files;
            }

            // Markers and leftover ".tmp" files fail IsValidName inside Load, so they never appear
            // in the map.
            foreach (var path in OrdinalListing.Files(_root, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(path);
                var code = Load(name);
                if (code != null)
                {
                    files[name] = code;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files read so far are kept.
        }

        return files;
    }

    public bool Has(string name) => IsValidName(name) && File.Exists(Path.Combine(_root, name));

    /// <summary>
    /// Writes one file under its name; false on an invalid name, an
    /// over-ceiling text, or any I/O failure.
    /// </summary>
    public bool Save(string name, string code)
    {
        // The limit counts UTF-8 bytes, not characters. Text made only of 3-byte characters is
        // capped at 87,381 characters (262,144 / 3).
        if (!IsValidName(name) || System.Text.Encoding.UTF8.GetByteCount(code) > MaxCodeBytes)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(_root);
            var path = Path.Combine(_root, name);
            // Written to a temporary file first, then moved over the target.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, code, new System.Text.UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Removes one file; a missing file is not an error.</summary>
    public void Delete(string name)
    {
        if (!IsValidName(name))
        {
            return;
        }

        TryDelete(Path.Combine(_root, name));
    }

    /// <summary>Removes every stored file that Load accepts; the markers stay, and a missing directory is not an error.</summary>
    public void DeleteAll()
    {
        try
        {
            if (!Directory.Exists(_root))
            {
                return;
            }

            foreach (var path in OrdinalListing.Files(_root, "*", SearchOption.TopDirectoryOnly))
            {
                if (IsValidName(Path.GetFileName(path)))
                {
                    TryDelete(path);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files deleted so far stay deleted.
        }
    }

    /// <summary>
    /// True while the suspension marker exists; setting it creates or removes
    /// the marker.
    /// </summary>
    public bool Suspended
    {
        get => File.Exists(Path.Combine(_root, SuspendedMarker));
        set
        {
            if (value)
            {
                // Touch swallows I/O errors, so setting this to true can still leave Suspended
                // false.
                Touch(SuspendedMarker);
            }
            else
            {
                TryDelete(Path.Combine(_root, SuspendedMarker));
            }
        }
    }

    /// <summary>
    /// The files to load this launch. A leftover pending marker means the
    /// previous launch's reload did not finish, so it turns into suspension.
    /// A suspended launch loads nothing and keeps its files; otherwise every
    /// stored file is returned and, if there are any, the pending marker is armed.
    /// </summary>
    public SortedDictionary<string, string> BeginLaunch()
    {
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // A pending marker that survives into this launch means the last reload never reached
        // ConfirmStable.
        if (File.Exists(Path.Combine(_root, PendingMarker)))
        {
            TryDelete(Path.Combine(_root, PendingMarker));
            Suspended = true;
        }

        // Suspension outlasts launches. BeginLaunch never clears it; only setting Suspended to
        // false does.
        if (Suspended)
        {
            return files;
        }

        var loaded = LoadAll();
        // The marker is armed only when there is something to load, so an empty store never
        // becomes suspended.
        if (loaded.Count > 0)
        {
            MarkPending();
        }

        return loaded;
    }

    /// <summary>Arms the apply-pending marker.</summary>
    public void MarkPending() => Touch(PendingMarker);

    /// <summary>Clears the apply-pending marker once the reload has succeeded.</summary>
    public void ConfirmStable() => TryDelete(Path.Combine(_root, PendingMarker));

    /// <summary>True while the apply-pending marker exists.</summary>
    public bool Pending => File.Exists(Path.Combine(_root, PendingMarker));

    private void Touch(string marker)
    {
        try
        {
            Directory.CreateDirectory(_root);
            // The marker's content is empty; only its existence is checked.
            File.WriteAllText(Path.Combine(_root, marker), "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file is a no-op, and I/O or permission failures are swallowed.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
