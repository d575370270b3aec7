/*
 * Sends picture, song, open, save and folder requests to the picker that fits the platform.
 * Android goes through AndroidDocumentImport or DisplayServer dialogs, iOS goes through
 * IosDocumentTransfer when it reports support, and everything else uses a Godot FileDialog in
 * native mode. Results come back through callbacks, and read failures reach the error callback as
 * messages. On iOS, a save is written to a staging file in the cache, exported, and then deleted.
 * ReadAllBytes, WriteAllBytes and DisplayName read the chosen files and name them for display.
 */
using System.IO;
using Godot;
using GarleZa.UI;

namespace GarleZa.Engine;

public static class NativeFilePicker
{
    public static void OpenImage(Node owner, string title, Action<string, byte[]> selected,
        Action<string> error, bool allowJpeg = false)
    {
        // Android is tested first, so image picks there never reach OpenFile. The cap 64 << 20 is
        // 67,108,864 bytes, and any exception thrown by the read or by selected itself is passed
        // to error.
        if (OS.HasFeature("android"))
        {
            AndroidDocumentImport.OpenImage(owner, (path, name) =>
            {
                try { selected(name, ReadAllBytes(path, 64 << 20)); }
                catch (Exception e) { error(e.Message); }
            }, error, allowJpeg);
            return;
        }
        // On iOS the user first picks a source. Files reuses OpenFile with the same filter. Photos
        // hands over bytes directly, always under the fixed name "Photo.png".
        if (IosDocumentTransfer.IsSupported)
        {
            ChooseIosImageSource(owner, title,
                () => OpenFile(owner, allowJpeg ? "png,webp,jpg,jpeg,jpe,jfif" : "png,webp",
                    allowJpeg ? Loc.T("PNG, WebP and JPEG images") : Loc.T("PNG and WebP images"), title,
                    path => { try { selected(DisplayName(path), ReadAllBytes(path, 64 << 20)); } catch (Exception e) { error(e.Message); } }, error),
                () => IosDocumentTransfer.OpenPhotoLibrary(owner,
                    bytes => { try { selected("Photo.png", bytes); } catch (Exception e) { error(e.Message); } },
                    error));
            return;
        }
        // The desktop path uses the same extensions and the same catch-and-report wrapping as the
        // iOS Files branch.
        OpenFile(owner, allowJpeg ? "png,webp,jpg,jpeg,jpe,jfif" : "png,webp",
            allowJpeg ? Loc.T("PNG, WebP and JPEG images") : Loc.T("PNG and WebP images"), title,
            path => { try { selected(DisplayName(path), ReadAllBytes(path, 64 << 20)); } catch (Exception e) { error(e.Message); } },
            error);
    }
    /// Asks whether the picture comes from Files or Photos before any system picker opens; only the first
    /// choice counts.
    internal static void ChooseIosImageSource(Node owner, string title, Action openFiles, Action openPhotos)
    {
        var modal = UiModal.Open(owner, title, 420, placement: UiModal.Placement.Bottom);
        var instruction = UiKit.SansLabel(Loc.T("Choose a picture from Photos or Files."), 13, AppTheme.TextPrimary);
        instruction.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(instruction);
        // Both button closures share the chosen flag, so a second tap after the first does nothing
        // and opens no second picker.
        bool chosen = false;
        Action Choose(Action open) => () => { if (chosen) return; chosen = true; modal.Close(); open(); };
        modal.AddAction(Loc.T("FILES"), Choose(openFiles));
        modal.AddAction(Loc.T("PHOTOS"), Choose(openPhotos), primary: true);
    }
    public static void OpenSong(Node owner, Action<string, string> selected, Action<string> error)
    {
        // Elsewhere, selected receives the full path followed by the name built by DisplayName.
        if (OS.HasFeature("android")) { AndroidDocumentImport.OpenSong(owner, selected, error); return; }
        OpenFile(owner, "mp3,ogg,wav", Loc.T("Audio files"), Loc.T("Import song"),
            path => selected(path, DisplayName(path)), error);
    }
    public static void OpenFile(Node owner, string extensions, string description, string title,
        Action<string> onSelected, Action<string> onError = null)
    {
        // Entries are trimmed and blanks dropped, so " png, ,webp" gives ["png", "webp"]. An empty
        // list falls back to "*".
        string[] wanted = extensions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (wanted.Length == 0) wanted = ["*"];
        if (IosDocumentTransfer.IsSupported)
        {
            // iOS receives the bare extensions joined with commas. The raw error is only logged,
            // and the caller gets a fixed localized message.
            IosDocumentTransfer.Open(owner, string.Join(',', wanted), onSelected, error =>
            {
                GD.PushWarning("iOS file picker failed: " + error);
                onError?.Invoke(Loc.T("The Files picker could not be opened."));
            });
            return;
        }
        // With "png,webp" and "PNG and WebP images", the single filter becomes "*.png,*.webp;PNG
        // and WebP images".
        var filters = new[] { string.Join(',', Array.ConvertAll(wanted, e => "*." + e)) + ";" + description };
        if (OS.HasFeature("android"))
        {
            var callback = Callable.From<bool, string[], int>((accepted, paths, _) =>
            {
                // The dialog can return after the owner node is freed or detached, so the result
                // is dropped in that case. Only the first path is used, and a cancel calls neither
                // callback.
                if (accepted && paths.Length != 0 && GodotObject.IsInstanceValid(owner)
                    && owner.IsInsideTree()) onSelected(paths[0]);
            });
            Error result = DisplayServer.FileDialogShow(title, "", "", false,
                DisplayServer.FileDialogMode.OpenFile, filters, callback);
            if (result != Error.Ok)
            {
                GD.PushError($"Could not open the Android file picker: {result}");
                onError?.Invoke(Loc.T("The file picker could not be opened."));
            }
            return;
        }
        // Godot's FileDialog is a last-resort desktop fallback. It must never paint on a mobile device.
        var dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile, Access = FileDialog.AccessEnum.Filesystem };
        dialog.Title = title; dialog.UseNativeDialog = true; dialog.Filters = filters; Popup(owner, dialog, onSelected, onError);
    }
    public static void SaveFile(Node owner, string extension, string description, string title,
        string suggestedName, Func<string, bool> write, Action<string> onSaved = null, Action<string> onError = null)
    {
        // The extension is added only when missing, ignoring case: "map" with "png" becomes
        // "map.png", while "Map.PNG" is left unchanged.
        if (!suggestedName.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            suggestedName += "." + extension;
        if (IosDocumentTransfer.IsSupported)
        {
            string folder = Path.Combine(OS.GetCacheDir(), "exports");
            Directory.CreateDirectory(folder);
            string staging = Path.Combine(folder, suggestedName);
            // A leftover from an earlier export is removed first, so the File.Exists check proves
            // that write produced the file. If write fails, the method returns without calling
            // onSaved or onError.
            TryDelete(staging);
            if (!write(staging) || !File.Exists(staging)) return;
            // onFinished deletes the staging copy once the export picker is done, whether or not a
            // destination was reported.
            IosDocumentTransfer.Export(owner, staging, destination => onSaved?.Invoke(destination), error =>
            {
                GD.PushWarning("iOS export picker failed: " + error);
                onError?.Invoke(Loc.T("The Files picker could not be opened."));
            }, onFinished: () => TryDelete(staging));
            return;
        }
        if (OS.HasFeature("android"))
        {
            var callback = Callable.From<bool, string[], int>((accepted, paths, _) =>
            {
                // write runs only after the user accepts, and onSaved fires only when write
                // returns true.
                if (accepted && paths.Length != 0 && GodotObject.IsInstanceValid(owner)
                    && owner.IsInsideTree() && write(paths[0])) onSaved?.Invoke(paths[0]);
            });
            Error result = DisplayServer.FileDialogShow(title, "", suggestedName, false,
                DisplayServer.FileDialogMode.SaveFile, ["*." + extension + ";" + description], callback);
            if (result != Error.Ok)
            {
                GD.PushError($"Could not open the Android save picker: {result}");
                onError?.Invoke(Loc.T("The file picker could not be opened."));
            }
            return;
        }
        var dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.SaveFile, Access = FileDialog.AccessEnum.Filesystem };
        dialog.Title = title; dialog.UseNativeDialog = true; dialog.CurrentFile = suggestedName;
        dialog.Filters = ["*." + extension + ";" + description];
        Popup(owner, dialog, path => { if (write(path)) onSaved?.Invoke(path); }, onError);
    }
    public static void OpenDirectory(Node owner, string title, Action<string> onSelected,
        Action<string> onError = null)
    {
        // There is no mobile branch here, so on mobile Popup refuses the dialog and reports an
        // error.
        var dialog = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenDir, Access = FileDialog.AccessEnum.Filesystem };
        dialog.Title = title; dialog.UseNativeDialog = true; Popup(owner, dialog, onSelected, onError);
    }
    // A content:// result or any iOS destination is a handle only the platform can act on, not a plain path.
    public static bool IsOpaqueDestination(string path)
        => path.StartsWith("content://", StringComparison.OrdinalIgnoreCase) || IosDocumentTransfer.IsSupported;
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) { GD.PushWarning("Could not remove export staging file: " + e.Message); }
    }
    public static byte[] ReadAllBytes(string path, int maxBytes = int.MaxValue)
    {
        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        if (file == null) throw new IOException($"Could not open \"{path}\": {Godot.FileAccess.GetOpenError()}");
        ulong length = file.GetLength();
        // The size is checked before any bytes are read, so an oversized file is rejected without
        // being loaded.
        if (length > (ulong)maxBytes) throw new IOException("The selected file is too large.");
        byte[] bytes = file.GetBuffer((long)length);
        // A short read throws instead of returning a truncated buffer.
        if (bytes.Length != (long)length) throw new IOException("The selected file could not be read completely.");
        return bytes;
    }
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write);
        if (file == null) throw new IOException($"Could not write \"{path}\": {Godot.FileAccess.GetOpenError()}");
        file.StoreBuffer(bytes);
    }
    // The picker hands back a path; the name shown is its unescaped leaf without the extension.
    public static string DisplayName(string path)
    {
        // For example, "C:\Music\My%20Song.mp3" becomes "My%20Song.mp3", then "My Song.mp3", then
        // "My Song".
        string name = path.Replace('\\', '/');
        int slash = name.LastIndexOf('/');
        if (slash >= 0) name = name[(slash + 1)..];
        name = Uri.UnescapeDataString(name);
        int dot = name.LastIndexOf('.');
        // The check dot > 0 keeps names like ".hidden" whole instead of returning an empty string.
        return dot > 0 ? name[..dot] : name;
    }
    private static void Popup(Node owner, FileDialog dialog, Action<string> onSelected, Action<string> onError)
    {
        // On mobile the dialog was never added to the tree, so it is freed at once and the caller
        // is told the picker is unavailable.
        if (OS.HasFeature("mobile"))
        {
            var mode = dialog.FileMode;
            dialog.Free();
            GD.PushError("Godot's FileDialog must never open on mobile; " +
                $"missing native picker path for {mode}.");
            onError?.Invoke(Loc.T("This file picker is not available on this device."));
            return;
        }
        // Every outcome queues the dialog for freeing, so each popup is used for a single pick.
        // QueueFree defers the removal until the handler has finished.
        dialog.FileSelected += path => { dialog.QueueFree(); onSelected(path); };
        dialog.DirSelected += path => { dialog.QueueFree(); onSelected(path); };
        dialog.Canceled += dialog.QueueFree;
        // The dialog must be in the tree before it pops up, centred at 72% of the viewport size.
        owner.AddChild(dialog); dialog.PopupCenteredRatio(0.72f);
    }
}
