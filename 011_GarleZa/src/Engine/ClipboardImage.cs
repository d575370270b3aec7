using System;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace GarleZa.Engine;

/// <summary>A picture lifted off the system clipboard.</summary>
/// <remarks>
/// Desktops read the display server's clipboard. iOS reads through the pasteboard helper off the
/// calling thread, as PNG bytes within fixed byte and size ceilings.
/// </remarks>
public static class ClipboardImage
{
    /// <summary>
    /// 1 while a read is in flight, 0 otherwise; changed only through Interlocked and Volatile.
    /// </summary>
    static int _reading;

    /// <summary>Whether the system has a picture to lift. Never throws; a refused pasteboard is "no".</summary>
    public static bool HasImage()
    {
        try
        {
            return IosDocumentTransfer.IsSupported ? IosImageData.ClipboardHasImage() : DisplayServer.ClipboardHasImage();
        }
        catch (Exception error)
        {
            GD.PushWarning("Clipboard picture unavailable: " + error.Message);
            return false;
        }
    }

    /// <summary>Reads the system picture, or says no by returning null.</summary>
    /// <remarks>
    /// At most one read runs at a time; a second call while one is in flight returns null rather
    /// than stacking up behind the first.
    /// </remarks>
    public static async Task<Image> ReadAsync()
    {
        // The test and the set happen in one step, so two callers can never both get past this
        // line.
        if (Interlocked.Exchange(ref _reading, 1) != 0)
            return null;
        try
        {
            if (!IosDocumentTransfer.IsSupported)
            {
                if (!DisplayServer.ClipboardHasImage())
                    return null;
                var desktop = DisplayServer.ClipboardGetImage();
                if (desktop != null && !desktop.IsEmpty())
                    return desktop;
                // An empty image is disposed here instead of being handed back.
                desktop?.Dispose();
                return null;
            }
            // The pasteboard read runs on the thread pool, so the caller's thread is not held
            // while it works.
            var png = await Task.Run(() =>
                IosImageData.ReadClipboard(64 * 1024 * 1024, 16384, 64L * 1024 * 1024));
            if (png == null)
                return null;
            var image = new Image();
            if (image.LoadPngFromBuffer(png) == Error.Ok && !image.IsEmpty())
                return image;
            image.Dispose();
            return null;
        }
        catch (Exception error)
        {
            GD.PushWarning("Clipboard picture could not be read: " + error.Message);
            return null;
        }
        finally
        {
            // Runs on every exit from the try, including exceptions, so a failed read never leaves
            // the gate shut.
            Volatile.Write(ref _reading, 0);
        }
    }

    /// <summary>Reads the system picture as PNG bytes.</summary>
    public static async Task<byte[]> ReadPngAsync()
    {
        // The decoded Image is disposed once it has been encoded; a null read stays null.
        using var picture = await ReadAsync();
        return picture?.SavePngToBuffer();
    }
}
