/*
 * Shows the iOS Files picker (for opening or exporting a file) or the Photos picker on behalf of a
 * Godot node, and hands the outcome back to that node's callbacks. A static factory builds an
 * instance and adds it under the scene root, where _Ready asks NativeBridge to present the right
 * UIKit picker. The Objective-C delegate callbacks run outside Godot's frame loop, so they only
 * store a PickResult under a lock. _Process polls for that result each frame, sends it to one
 * callback, releases any retained URL and frees the node. The bridge's state is static, so at most
 * one picker is open at a time across all instances.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.UI;
namespace GarleZa.Engine;
/// <summary>Uses UIDocumentPicker to open or export documents through the iOS Files picker, and PHPicker for photos.</summary>
public partial class IosDocumentTransfer : Node
{
    /// <summary>
    /// Outcome of one picker session. An empty Error means no error, Url is a retained NSURL
    /// pointer or 0, and ImageBytes is set only for the Photos picker.
    /// </summary>
    private readonly record struct PickResult(
        string Path, string Error, bool Canceled, nint Url, bool HasSecurityScope, byte[]? ImageBytes = null);

    /// <summary>
    /// Comma-separated extension filter used when neither an export path nor an image callback is
    /// set.
    /// </summary>
    private string _extension = "json";
    private Action<string>? _onSelected, _onError;
    private Action? _onCanceled;
    private string? _exportPath;
    private Action<byte[]>? _onImageSelected;
    /// <summary>
    /// Held weakly so that an owner freed during the picker session can be detected before any
    /// callback runs.
    /// </summary>
    private System.WeakReference<Node>? _owner;
    /// <summary>True while an opened picker is waiting for its result.</summary>
    private bool _started;
    /// <summary>Caller cleanup, run after the operation reaches any terminal outcome.</summary>
    private Action? _onFinished;

    /// <summary>Opens the iOS Photos picker for one image.</summary>
    public static void OpenPhotoLibrary(Node owner, Action<byte[]> selected, Action<string> error)
        => new IosDocumentTransfer { _onImageSelected = selected, _onError = error }.Attach(owner);

    /// <summary>
    /// Every factory must reach this method, because adding the node to the tree is what triggers
    /// _Ready and opens the picker.
    /// </summary>
    private void Attach(Node owner)
    {
        _owner = new System.WeakReference<Node>(owner);
        // Always keeps _Process polling while the scene tree is paused, for example under a modal.
        ProcessMode = ProcessModeEnum.Always;
        owner.GetTree().Root.AddChild(this);
    }

    /// <summary>
    /// Callers check this before using the factories, since NativeBridge binds to the iOS
    /// Objective-C runtime.
    /// </summary>
    public static bool IsSupported => OS.GetName() == "iOS";

    /// <summary>Opens the native Files picker filtered to JSON documents.</summary>
    public static void OpenJson(Node owner, Action<string> onSelected, Action<string> onError)
        => Open(owner, "json", onSelected, onError);

    /// <summary>Opens the native Files picker filtered by comma-separated file extensions.</summary>
    public static void Open(Node owner, string fileExtension, Action<string> onSelected, Action<string> onError)
        => new IosDocumentTransfer { _extension = fileExtension, _onSelected = onSelected, _onError = onError }.Attach(owner);

    /// <summary>Exports a file through the native Files picker.</summary>
    public static void Export(Node owner, string path, Action<string> onExported, Action<string> onError, Action? onCanceled = null, Action? onFinished = null)
        => new IosDocumentTransfer { _exportPath = path, _onSelected = onExported, _onError = onError, _onCanceled = onCanceled, _onFinished = onFinished }.Attach(owner);

    /// <summary>
    /// Chooses the mode by which fields the factory set: an image callback opens Photos, an export
    /// path opens export, and anything else opens by extension.
    /// </summary>
    public override void _Ready()
    {
        var opened = _onImageSelected != null ? NativeBridge.TryOpenPhotos(out var error)
            : _exportPath != null ? NativeBridge.TryOpenExport(_exportPath, out error) : NativeBridge.TryOpenExtension(_extension, out error);
        // _Process ignores frames until a picker has actually been presented.
        _started = opened;
        if (!opened)
        {
            // If presenting fails, no result will ever arrive, so the error is reported now and
            // the node is freed at once.
            SetProcess(false);
            try { _onError?.Invoke(error); }
            finally { Finish(); }
        }
    }

    /// <summary>
    /// Runs on Godot's thread. TryTakeResult returns false until a native callback has stored a
    /// result, so most frames exit here.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_started || !NativeBridge.TryTakeResult(out var result)) return;
        // Both are cleared before the callbacks run, so a callback that throws or reopens a picker
        // cannot make this node handle the result twice.
        _started = false;
        SetProcess(false);
        try
        {
            // If the owner is gone, leaving the tree, queued for deletion or a closing UiModal,
            // every callback is skipped. The finally block still releases the URL and frees the
            // node.
            if (_owner == null || !_owner.TryGetTarget(out var owner) || !GodotObject.IsInstanceValid(owner)
                || !owner.IsInsideTree() || owner.IsQueuedForDeletion()
                || (owner is UiModal closing && closing.IsClosing)) return;
            // Error wins over cancel, image and path. For example, an empty document path is
            // stored with an error message, so onError runs even though a URL was returned.
            if (result.Error.Length > 0) _onError?.Invoke(result.Error);
            else if (result.Canceled) _onCanceled?.Invoke();
            else if (result.ImageBytes != null) _onImageSelected?.Invoke(result.ImageBytes);
            else _onSelected?.Invoke(result.Path);
        }
        finally
        {
            // Runs even when callbacks were skipped or threw, so scoped access to the URL always
            // ends.
            try { NativeBridge.ReleaseResult(result); }
            finally { Finish(); }
        }
    }

    private void Finish()
    {
        // Run caller cleanup on every terminal path before the node is freed.
        try { _onFinished?.Invoke(); }
        finally { QueueFree(); }
    }

    private static partial class NativeBridge
    {
        /// <summary>
        /// Guards _pendingResult and _pickerOpen, which are written from UIKit delegate callbacks
        /// and read from Godot's _Process.
        /// </summary>
        private static readonly object ResultLock = new();
        private static PickResult? _pendingResult;
        /// <summary>
        /// Delegate objects are cached for the process lifetime and shared by every picker of their
        /// kind.
        /// </summary>
        private static nint _delegate;
        private static nint _photoDelegate;
        /// <summary>
        /// Loaded on first use and kept, so PhotosUI is loaded at most once.
        /// </summary>
        private static nint _photosFramework;
        /// <summary>
        /// Set just before presenting and cleared only when TryTakeResult consumes a result or an
        /// open attempt throws, so a new picker stays blocked until the last result is taken.
        /// </summary>
        private static bool _pickerOpen;
        private const string ObjectiveCRuntime = "/usr/lib/libobjc.A.dylib";
        private const string DelegateClassName = "GarleZaDocumentPickerDelegate";

        /// <summary>
        /// Each objc_msgSend binding has its own signature, because the call must match the
        /// argument and return types of the target method. This one passes a one-byte BOOL.
        /// </summary>
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")]
        private static extern void SendDismiss(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool animated, nint completion);

        [DllImport(ObjectiveCRuntime)] private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport(ObjectiveCRuntime)] private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport(ObjectiveCRuntime)] private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPStr)] string name, nuint extraBytes);
        [DllImport(ObjectiveCRuntime)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool class_addMethod(nint cls, nint selector, nint implementation, [MarshalAs(UnmanagedType.LPStr)] string types);
        [DllImport(ObjectiveCRuntime)] private static extern void objc_registerClassPair(nint cls);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nint argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nint argument, bool flag);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nint first, nint second);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint SendUtf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, ulong argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern ulong SendUnsigned(nint receiver, nint selector);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(nint receiver, nint selector);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, nint argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, bool argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, ulong argument);
        [DllImport(ObjectiveCRuntime, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, nint first, bool second, nint third);

        /// <summary>
        /// Builds a PHPickerConfiguration limited to images and one selection, then presents a
        /// PHPickerViewController whose delegate is the cached photo delegate.
        /// </summary>
        public static bool TryOpenPhotos(out string error)
        {
            // Starting both handles at 0 lets the finally block release only the objects that were
            // actually created.
            error = ""; nint picker = 0, configuration = 0;
            try
            {
                lock (ResultLock)
                    if (_pickerOpen) { error = Loc.T("A picture or document picker is already open."); return false; }
                // Every early return before _pickerOpen is set leaves the bridge state untouched.
                var root = FrontViewController();
                if (root == 0) { error = Loc.T("The iOS window is not ready."); return false; }
                if (_photosFramework == 0) _photosFramework = NativeLibrary.Load("/System/Library/Frameworks/PhotosUI.framework/PhotosUI");
                EnsurePhotoDelegate();
                if (_photoDelegate == 0) { error = Loc.T("The Photos picker could not be prepared."); return false; }
                configuration = Send(Send(objc_getClass("PHPickerConfiguration"), Selector("alloc")), Selector("init"));
                if (configuration == 0) { error = Loc.T("The Photos picker is unavailable."); return false; }
                SendVoid(configuration, Selector("setFilter:"), Send(objc_getClass("PHPickerFilter"), Selector("imagesFilter")));
                SendVoid(configuration, Selector("setSelectionLimit:"), (nint)1);
                picker = Send(Send(objc_getClass("PHPickerViewController"), Selector("alloc")), Selector("initWithConfiguration:"), configuration);
                if (picker == 0) { error = Loc.T("The Photos picker could not be opened."); return false; }
                SendVoid(picker, Selector("setDelegate:"), _photoDelegate);
                SendVoid(picker, Selector("setModalPresentationStyle:"), (nint)1);
                SendVoid(picker, Selector("setModalInPresentation:"), true);
                // A stale result from an earlier session is dropped before the new picker becomes
                // visible.
                lock (ResultLock) { _pendingResult = null; _pickerOpen = true; }
                SendVoid(root, Selector("presentViewController:animated:completion:"), picker, true, 0);
                return true;
            }
            catch (Exception exception)
            {
                lock (ResultLock) _pickerOpen = false;
                error = Loc.F("The Photos picker failed: {0}", exception.Message);
                return false;
            }
            finally
            {
                // Balances the alloc/init ownership of both objects on every exit path, success
                // included.
                if (picker != 0) SendVoid(picker, Selector("release"));
                if (configuration != 0) SendVoid(configuration, Selector("release"));
            }
        }

        /// <summary>
        /// Delegate entry for the photo results. An empty results array means the user canceled.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static void PhotoPicked(nint self, nint command, nint picker, nint results)
        {
            try
            {
                // The Photos picker is dismissed here before the selection is read.
                SendDismiss(picker, Selector("dismissViewControllerAnimated:completion:"), true, 0);
                if (SendUnsigned(results, Selector("count")) == 0) { Complete(new("", "", true, 0, false)); return; }
                var provider = Send(Send(results, Selector("objectAtIndex:"), 0UL), Selector("itemProvider"));
                if (provider == 0) { Complete(new("", Loc.T("Photos did not return a picture."), false, 0, false)); return; }
                // Retained because reading continues asynchronously after this callback returns.
                // ReadPhoto releases it.
                SendVoid(provider, Selector("retain"));
                _ = ReadPhoto(provider);
            }
            catch (Exception exception) { Complete(new("", exception.Message, false, 0, false)); }
        }

        /// <summary>
        /// Fire-and-forget: every outcome, including exceptions, ends in Complete, so _Process
        /// always receives a result.
        /// </summary>
        private static async Task ReadPhoto(nint provider)
        {
            try
            {
                // ConfigureAwait(false) is allowed because Complete only writes under the lock and
                // needs no Godot thread.
                var data = await IosImageData.LoadProvider(provider, 64 * 1024 * 1024, 16384, 64L * 1024 * 1024).ConfigureAwait(false);
                Complete(new("", "", false, 0, false, data));
            }
            catch (Exception exception) { Complete(new("", exception.Message, false, 0, false)); }
            finally { SendVoid(provider, Selector("release")); }
        }

        /// <summary>
        /// Converts the extension list into UTType filters and presents an opening picker that
        /// imports copies of the files.
        /// </summary>
        public static bool TryOpenExtension(string fileExtension, out string error)
        {
            error = string.Empty;
            try
            {
                lock (ResultLock)
                    if (_pickerOpen)
                    {
                        error = Loc.T("A document picker is already open.");
                        return false;
                    }
                    else _pendingResult = null;
                var root = FrontViewController();
                if (root == 0) { error = Loc.T("The iOS window is not ready."); return false; }
                EnsureDelegate();
                if (_delegate == 0) { error = Loc.T("The iOS document-picker delegate could not be created."); return false; }
                var type = objc_getClass("UTType");
                var contentTypes = Send(objc_getClass("NSMutableArray"), Selector("array"));
                // For example, " json, ,* " yields "json" and "*", because empty entries are
                // removed and the rest are trimmed.
                foreach (var item in fileExtension.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // "*" selects the generic data type.
                    var value = item == "*" ? Send(type, Selector("data")) : Send(type, Selector("typeWithFilenameExtension:"), NSString(item));
                    // Extensions for which UTType returns nil are skipped silently. Only an
                    // entirely empty filter list is treated as an error.
                    if (value != 0) SendVoid(contentTypes, Selector("addObject:"), value);
                }
                if (SendUnsigned(contentTypes, Selector("count")) == 0)
                {
                    error = Loc.T("iOS could not create the file type filters.");
                    return false;
                }
                var picker = Send(Send(objc_getClass("UIDocumentPickerViewController"), Selector("alloc")), Selector("initForOpeningContentTypes:asCopy:"), contentTypes, true);
                if (picker == 0) { error = Loc.T("The iOS document picker could not be created."); return false; }
                SendVoid(picker, Selector("setDelegate:"), _delegate);
                SendVoid(picker, Selector("setAllowsMultipleSelection:"), false);
                SendVoid(picker, Selector("setShouldShowFileExtensions:"), true);
                lock (ResultLock) _pickerOpen = true;
                SendVoid(root, Selector("presentViewController:animated:completion:"), picker, true, (nint)0);
                // Releases the alloc/init ownership once the presentation has been requested.
                SendVoid(picker, Selector("release"));
                return true;
            }
            catch (Exception exception)
            {
                lock (ResultLock) _pickerOpen = false;
                error = Loc.F("The iOS document picker failed: {0}", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Wraps the single file path in an NSArray and presents an export picker that copies the
        /// file to a place the user picks.
        /// </summary>
        public static bool TryOpenExport(string path, out string error)
        {
            error = string.Empty;
            try
            {
                lock (ResultLock) if (_pickerOpen) { error = Loc.T("A document picker is already open."); return false; } else _pendingResult = null;
                var root = FrontViewController();
                if (root == 0) { error = Loc.T("The iOS window is not ready."); return false; }
                EnsureDelegate();
                if (_delegate == 0) { error = Loc.T("The iOS document-picker delegate could not be created."); return false; }
                var urls = Send(objc_getClass("NSArray"), Selector("arrayWithObject:"), FileUrl(path));
                var picker = Send(Send(objc_getClass("UIDocumentPickerViewController"), Selector("alloc")), Selector("initForExportingURLs:asCopy:"), urls, true);
                if (picker == 0) { error = Loc.T("The iOS document picker could not be created."); return false; }
                SendVoid(picker, Selector("setDelegate:"), _delegate);
                SendVoid(picker, Selector("setShouldShowFileExtensions:"), true);
                lock (ResultLock) _pickerOpen = true;
                SendVoid(root, Selector("presentViewController:animated:completion:"), picker, true, (nint)0);
                SendVoid(picker, Selector("release"));
                return true;
            }
            catch (Exception exception)
            {
                lock (ResultLock) _pickerOpen = false;
                error = Loc.F("The iOS document picker failed: {0}", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Consumes the result at most once. It also clears _pickerOpen, which ends the
        /// single-picker lock.
        /// </summary>
        public static bool TryTakeResult(out PickResult result)
        {
            lock (ResultLock)
            {
                if (_pendingResult is not PickResult value) { result = default; return false; }
                result = value; _pendingResult = null; _pickerOpen = false; return true;
            }
        }

        /// <summary>
        /// Undoes exactly what DocumentPicked did: it stops scoped access only if starting it
        /// succeeded, then balances the retain.
        /// </summary>
        public static void ReleaseResult(PickResult result)
        {
            if (result.Url == 0) return;
            if (result.HasSecurityScope) SendVoid(result.Url, Selector("stopAccessingSecurityScopedResource"));
            SendVoid(result.Url, Selector("release"));
        }

        /// <summary>
        /// Delegate entry for a chosen document. Only the first URL is used.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static void DocumentPicked(nint self, nint command, nint picker, nint urls)
        {
            try
            {
                if (SendUnsigned(urls, Selector("count")) == 0) { Complete(new PickResult(string.Empty, Loc.T("iOS did not return a selected document."), false, 0, false)); return; }
                var url = Send(urls, Selector("objectAtIndex:"), 0UL);
                // Keep the URL alive beyond this callback; ReleaseResult ends scoped access and releases it.
                SendVoid(url, Selector("retain"));
                // The returned flag is stored so ReleaseResult calls
                // stopAccessingSecurityScopedResource only when access was granted.
                var scoped = SendBool(url, Selector("startAccessingSecurityScopedResource"));
                var path = Send(url, Selector("path"));
                var pointer = Send(path, Selector("UTF8String"));
                var selected = Marshal.PtrToStringUTF8(pointer) ?? string.Empty;
                // An empty path still keeps the URL in the result, so ReleaseResult can release it
                // even though the error branch runs.
                Complete(new PickResult(selected, selected.Length == 0 ? Loc.T("iOS returned an empty document path.") : string.Empty, false, url, scoped));
            }
            catch (Exception exception) { Complete(new PickResult(string.Empty, Loc.F("The selected document could not be opened: {0}", exception.Message), false, 0, false)); }
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static void DocumentPickerCanceled(nint self, nint command, nint picker)
            => Complete(new PickResult(string.Empty, string.Empty, true, 0, false));

        /// <summary>
        /// Overwrites any result that has not yet been taken, so the latest outcome wins.
        /// </summary>
        private static void Complete(PickResult result)
        {
            lock (ResultLock) _pendingResult = result;
        }

        /// <summary>Returns the topmost UIKit view controller of the key window.</summary>
        private static nint FrontViewController()
        {
            // keyWindow is tried first. If it returns nil, each window is scanned for isKeyWindow.
            var app = Send(objc_getClass("UIApplication"), Selector("sharedApplication"));
            var window = Send(app, Selector("keyWindow"));
            if (window == 0)
            {
                var windows = Send(app, Selector("windows"));
                var count = SendUnsigned(windows, Selector("count"));
                for (ulong index = 0; index < count; index++)
                {
                    var candidate = Send(windows, Selector("objectAtIndex:"), index);
                    if (SendBool(candidate, Selector("isKeyWindow"))) { window = candidate; break; }
                }
            }
            if (window == 0) return 0;
            var controller = Send(window, Selector("rootViewController"));
            // Follows presentedViewController to the end of the chain, so the picker is presented
            // by the controller currently on top.
            while (controller != 0)
            {
                var presented = Send(controller, Selector("presentedViewController"));
                if (presented == 0) break;
                controller = presented;
            }
            return controller;
        }

        private static nint FileUrl(string path) => Send(objc_getClass("NSURL"), Selector("fileURLWithPath:"), NSString(path));
        private static nint NSString(string value) => SendUtf8(objc_getClass("NSString"), Selector("stringWithUTF8String:"), value);
        /// <summary>
        /// sel_registerName returns the same selector for the same name, so looking it up on every
        /// call gives consistent results.
        /// </summary>
        private static nint Selector(string name) => sel_registerName(name);
    }
}
