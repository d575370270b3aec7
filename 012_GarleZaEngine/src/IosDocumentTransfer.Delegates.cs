using System;

namespace GarleZa.Engine;

public partial class IosDocumentTransfer
{
    private static partial class NativeBridge
    {
        private const string PhotoDelegateClassName = "GarleZaPhotoPickerDelegate";

        /// <summary>
        /// Creates, once, the document picker's delegate: an NSObject subclass registered with
        /// the Objective-C runtime whose pick and cancel callbacks are <see cref="DocumentPicked"/>
        /// and <see cref="DocumentPickerCanceled"/>. Leaves it 0 when the runtime refuses.
        /// </summary>
        private static unsafe void EnsureDelegate()
        {
            if (_delegate != 0) return;
            var cls = DelegateClass(DelegateClassName, pending =>
                class_addMethod(pending, Selector("documentPicker:didPickDocumentsAtURLs:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&DocumentPicked, "v@:@@")
                && class_addMethod(pending, Selector("documentPickerWasCancelled:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&DocumentPickerCanceled, "v@:@"));
            if (cls != 0) _delegate = Send(Send(cls, Selector("alloc")), Selector("init"));
        }

        /// <summary>Creates, once, the Photos picker's delegate, whose finish callback is <see cref="PhotoPicked"/>.</summary>
        private static unsafe void EnsurePhotoDelegate()
        {
            if (_photoDelegate != 0) return;
            var cls = DelegateClass(PhotoDelegateClassName, pending =>
                class_addMethod(pending, Selector("picker:didFinishPicking:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&PhotoPicked, "v@:@@"));
            if (cls != 0) _photoDelegate = Send(Send(cls, Selector("alloc")), Selector("init"));
        }

        /// <summary>The named delegate class: the one registered earlier in the process, or a new
        /// NSObject subclass whose methods <paramref name="addMethods"/> adds before it is registered.</summary>
        private static nint DelegateClass(string name, Func<nint, bool> addMethods)
        {
            var existing = objc_getClass(name);
            if (existing != 0) return existing;
            var pending = objc_allocateClassPair(objc_getClass("NSObject"), name, 0);
            if (pending == 0 || !addMethods(pending)) return 0;
            objc_registerClassPair(pending);
            return pending;
        }
    }
}
