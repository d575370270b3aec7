/*
 * Reads a picture either from the iOS general pasteboard or from a Photos item provider, using raw
 * Objective-C runtime calls, and returns it as PNG bytes within limits the caller gives. Both
 * paths end in EncodePng, which redraws the image in a UIKit image context sized in pixels and
 * copies the PNG data out. An asynchronous load stores a PendingImage under a new id in a
 * concurrent dictionary. A hand-built Objective-C block carries that id to the unmanaged
 * ImageLoaded callback, which removes the entry and completes the task. The block class pointer
 * and the descriptor are resolved once, lazily, and shared by all requests.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;

namespace GarleZa.Engine;

internal static class IosImageData
{
	private const string ObjC = "/usr/lib/libobjc.A.dylib";
	private const string UIKit = "/System/Library/Frameworks/UIKit.framework/UIKit";
	private const string LibSystem = "/usr/lib/libSystem.B.dylib";

	/// <summary>
	/// Requests that have not yet completed, keyed by id. Both the callback and the send-failure
	/// path use TryRemove, so whichever removes the entry first is the only one that completes its
	/// task.
	/// </summary>
	private static readonly ConcurrentDictionary<long, PendingImage> Pending = new();
	/// <summary>
	/// The descriptor is allocated once and never freed, because every block built later points at
	/// it.
	/// </summary>
	private static readonly Lazy<IntPtr> Descriptor = new(CreateDescriptor);
	private static readonly Lazy<IntPtr> StackBlockClass = new(ResolveStackBlockClass);
	private static long _nextId;

	[DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
	[DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
	[DllImport(ObjC)] private static extern IntPtr objc_autoreleasePoolPush();
	[DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(IntPtr pool);
	[DllImport(LibSystem)] private static extern IntPtr _Block_copy(IntPtr block);
	[DllImport(LibSystem)] private static extern void _Block_release(IntPtr block);
	/// <summary>
	/// objc_msgSend is bound several times because each selector needs a native signature that
	/// matches its own arguments and return type.
	/// </summary>
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr first, IntPtr second);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(IntPtr receiver, IntPtr selector);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(IntPtr receiver, IntPtr selector, IntPtr argument);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern ulong SendUnsigned(IntPtr receiver, IntPtr selector);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern double SendDouble(IntPtr receiver, IntPtr selector);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern Size SendSize(IntPtr receiver, IntPtr selector);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void SendRect(IntPtr receiver, IntPtr selector, Rect rect);

	[DllImport(UIKit)] private static extern void UIGraphicsBeginImageContextWithOptions(
		Size size, [MarshalAs(UnmanagedType.I1)] bool opaque, double scale);
	[DllImport(UIKit)] private static extern IntPtr UIGraphicsGetCurrentContext();
	[DllImport(UIKit)] private static extern IntPtr UIGraphicsGetImageFromCurrentImageContext();
	[DllImport(UIKit)] private static extern void UIGraphicsEndImageContext();
	[DllImport(UIKit)] private static extern IntPtr UIImagePNGRepresentation(IntPtr image);

	private static IntPtr ResolveStackBlockClass()
	{
		// The stack block's isa must be the address of this exported symbol, so the export address
		// is returned and nothing is read from it.
		IntPtr library = NativeLibrary.Load(LibSystem);
		return NativeLibrary.GetExport(library, "_NSConcreteStackBlock");
	}

	internal static byte[] ReadClipboard(int maxBytes, int maxDimension, long maxPixels)
	{
		// Popping the pool releases autoreleased objects such as the image and its PNG data, so
		// the bytes are copied into a managed array before the pop.
		IntPtr pool = objc_autoreleasePoolPush();
		try
		{
			IntPtr pasteboardClass = objc_getClass("UIPasteboard");
			IntPtr pasteboard = Send(pasteboardClass, Sel("generalPasteboard"));
			IntPtr image = Send(pasteboard, Sel("image"));
			// A pasteboard without an image yields null rather than an exception.
			return image == IntPtr.Zero ? null : EncodePng(image, maxBytes, maxDimension, maxPixels);
		}
		finally { objc_autoreleasePoolPop(pool); }
	}

	internal static bool ClipboardHasImage()
	{
		IntPtr pasteboardClass = objc_getClass("UIPasteboard");
		IntPtr pasteboard = Send(pasteboardClass, Sel("generalPasteboard"));
		return SendBool(pasteboard, Sel("hasImages"));
	}

	internal static byte[] EncodePng(IntPtr image, int maxBytes, int maxDimension, long maxPixels)
	{
		Size size = SendSize(image, Sel("size"));
		double scale = SendDouble(image, Sel("scale"));
		// Pixel size is the point size times the scale, rounded. For example, 100×50 points at
		// scale 3 gives 300×150 pixels, an area of 45000.
		double width = Math.Round(size.Width * scale), height = Math.Round(size.Height * scale);
		// The image is rejected before any context is allocated if it has a non-finite size, a
		// zero or negative side, a side over maxDimension, or an area over maxPixels.
		if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0d || height <= 0d ||
			width > maxDimension || height > maxDimension || width * height > maxPixels)
			throw new InvalidOperationException("The picture is too large to import.");
		// Scale 1 makes the context's points equal pixels. A non-opaque context keeps alpha.
		UIGraphicsBeginImageContextWithOptions(new Size(width, height), false, 1d);
		try
		{
			if (UIGraphicsGetCurrentContext() == IntPtr.Zero)
				throw new InvalidOperationException("Could not decode the picture.");
			SendRect(image, Sel("drawInRect:"), new Rect(0, 0, width, height));
			IntPtr rendered = UIGraphicsGetImageFromCurrentImageContext();
			IntPtr png = rendered == IntPtr.Zero ? IntPtr.Zero : UIImagePNGRepresentation(rendered);
			ulong length = png == IntPtr.Zero ? 0UL : SendUnsigned(png, Sel("length"));
			// A missing or empty PNG gets the same error as one that is over maxBytes.
			if (length == 0 || length > (ulong)maxBytes)
				throw new InvalidOperationException("The picture could not be imported within the image size limit.");
			byte[] bytes = new byte[length];
			Marshal.Copy(Send(png, Sel("bytes")), bytes, 0, bytes.Length);
			return bytes;
		}
		finally { UIGraphicsEndImageContext(); }
	}

	/// <summary>
	/// Asks an item provider (a Photos pick) for its picture and completes with it as PNG bytes
	/// within the limits. The provider answers on a background thread through an Objective-C block
	/// that carries the request's id back to <see cref="ImageLoaded"/>.
	/// </summary>
	internal static unsafe Task<byte[]> LoadProvider(IntPtr provider, int maxBytes, int maxDimension, long maxPixels)
	{
		// Ids start at 1 and are unique across threads.
		long id = System.Threading.Interlocked.Increment(ref _nextId);
		// Continuations run asynchronously so that they do not run on the provider's thread inside
		// the native callback.
		var completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
		Pending[id] = new PendingImage(completion, maxBytes, maxDimension, maxPixels);
		var block = new ImageBlock
		{
			Isa = StackBlockClass.Value,
			Invoke = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&ImageLoaded,
			Descriptor = Descriptor.Value,
			RequestId = id,
		};
		// The stack block is copied to the heap; the provider keeps its own copy until it answers.
		IntPtr heapBlock = _Block_copy((IntPtr)(&block));
		// If sending throws, the pending entry is removed here so that it cannot remain in the
		// dictionary.
		try { Send(provider, Sel("loadObjectOfClass:completionHandler:"), objc_getClass("UIImage"), heapBlock); }
		catch (Exception exception)
		{
			Pending.TryRemove(id, out _);
			completion.TrySetException(exception);
		}
		finally { _Block_release(heapBlock); }
		return completion.Task;
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
	private static unsafe void ImageLoaded(IntPtr block, IntPtr image, IntPtr error)
	{
		// The block pointer is the callback's first argument, and the request id is read from it.
		// An unknown or already-removed id is ignored.
		if (!Pending.TryRemove(((ImageBlock*)block)->RequestId, out PendingImage pending)) return;
		// The callback runs on a provider thread, so it drains its own autoreleased objects.
		IntPtr pool = objc_autoreleasePoolPush();
		try
		{
			if (image == IntPtr.Zero) throw new InvalidOperationException("Photos did not return a picture.");
			pending.Completion.TrySetResult(EncodePng(image, pending.MaxBytes, pending.MaxDimension, pending.MaxPixels));
		}
		catch (Exception exception) { pending.Completion.TrySetException(exception); }
		finally { objc_autoreleasePoolPop(pool); }
	}

	private static unsafe IntPtr CreateDescriptor()
	{
		// Reserved stays zero. Size covers the whole ImageBlock, so copying the block also copies
		// RequestId.
		IntPtr buffer = Marshal.AllocHGlobal(sizeof(BlockDescriptor));
		*(BlockDescriptor*)buffer = new BlockDescriptor
		{
			Size = (nuint)sizeof(ImageBlock),
			Signature = Marshal.StringToCoTaskMemUTF8("v@?@@")
		};
		return buffer;
	}

	private static IntPtr Sel(string name) => sel_registerName(name);

	private sealed record PendingImage(
		TaskCompletionSource<byte[]> Completion, int MaxBytes, int MaxDimension, long MaxPixels);

	private readonly record struct Size(double Width, double Height);
	private readonly record struct Rect(double X, double Y, double Width, double Height);

	private struct BlockDescriptor
	{
		public nuint Reserved, Size;
		public IntPtr Signature;
	}
	/// <summary>
	/// The layout follows an Objective-C block literal (isa, flags, reserved, invoke, descriptor),
	/// with the captured RequestId appended after it.
	/// </summary>
	private struct ImageBlock
	{
		public IntPtr Isa;
		public int Flags, Reserved;
		public IntPtr Invoke;
		public IntPtr Descriptor;
		public long RequestId;
	}
}
