using Godot;

namespace GarleZa.UI;

/// <summary>
/// A private copy of one rendered frame. The copy survives exactly as long
/// as at least one reference owner keeps it.
/// </summary>
public sealed class ScreenSnapshot
{
	private Rid _copy;
	private Texture2Drd _texture;
	private static bool _warned;

	public Vector2 ViewSize { get; private init; }

	/// <summary>
	/// True only for the transition-local copy of a menu HOME root.
	/// </summary>
	public bool IsMenuRoot { get; set; }

	// Several owners may share the same GPU copy. Each retains once; the last
	// owner frees the render-thread resource.
	private int _references = 1;

	private ScreenSnapshot() { }

	/// <summary>
	/// Copies the viewport's current render texture (one frame, one memory copy).
	/// Returns null where the screen texture cannot be read or the copy fails.
	/// </summary>
	public static ScreenSnapshot Capture(Viewport viewport)
	{
		if (viewport == null) return null;
		Rid source = RenderingServer.TextureGetRdTexture(viewport.GetTexture().GetRid());
		if (!source.IsValid) return null;
		return CopyOf(source, viewport.GetVisibleRect().Size);
	}

	/// <summary>
	/// A fresh private copy of this frame for an independent second owner.
	/// It shares no GPU resource with this snapshot and releases independently.
	/// </summary>
	public ScreenSnapshot Duplicate()
	{
		// A released snapshot yields null rather than copying from a freed RID.
		if (_references <= 0 || !_copy.IsValid)
			return null;
		return CopyOf(_copy, ViewSize);
	}

	/// <summary>
	/// Updates this retained GPU copy from the current render texture without
	/// creating or releasing an RD resource. The copy runs on the render thread,
	/// so any display object that already exposes this RID shows the newer pixels.
	/// Returns false when dimensions, format or copy availability no longer match.
	/// </summary>
	public bool Refresh(Viewport viewport)
	{
		RenderingDevice rd = RenderingServer.GetRenderingDevice();
		if (rd == null || viewport == null || _references <= 0 || !_copy.IsValid
			|| !viewport.GetVisibleRect().Size.IsEqualApprox(ViewSize))
			return false;

		Rid source = RenderingServer.TextureGetRdTexture(viewport.GetTexture().GetRid());
		if (!source.IsValid)
			return false;

		bool copied = false;
		Rid target = _copy;
		RenderingServer.CallOnRenderThread(Callable.From(() =>
		{
			RDTextureFormat src = rd.TextureGetFormat(source);
			RDTextureFormat dst = rd.TextureGetFormat(target);
			// The copy needs identical pixel size and format; a mismatch leaves copied false.
			if (src.Width != dst.Width || src.Height != dst.Height || src.Format != dst.Format)
				return;
			copied = rd.TextureCopy(source, target,
				Vector3.Zero, Vector3.Zero,
				new Vector3(src.Width, src.Height, 1),
				0, 0, 0, 0) == Error.Ok;
		}));
		return copied;
	}

	private static ScreenSnapshot CopyOf(Rid source, Vector2 viewSize)
	{
		RenderingDevice rd = RenderingServer.GetRenderingDevice();
		if (rd == null)
			return null;

		// The count starts at one, so the caller holds the first claim.
		ScreenSnapshot snapshot = new() { ViewSize = viewSize };
		// The copy is created, filled and owned on the rendering device's thread.
		RenderingServer.CallOnRenderThread(Callable.From(() =>
			snapshot.CopyOnRenderThread(rd, source)));
		if (snapshot._copy.IsValid)
			return snapshot;

		// The copy failed, so the snapshot is unavailable and the plain backdrop applies.
		if (!_warned)
		{
			// The flag is static, so the warning appears once per run however many captures fail.
			_warned = true;
			GD.PushWarning("Swipe back: the screen could not be copied; pages slide over a plain backdrop.");
		}
		return null;
	}

	private void CopyOnRenderThread(RenderingDevice rd, Rid source)
	{
		RDTextureFormat src = rd.TextureGetFormat(source);
		// Sampling lets the copy be shown, copy-from serves Duplicate and copy-to serves Refresh.
		RDTextureFormat format = new()
		{
			Format = src.Format,
			Width = src.Width,
			Height = src.Height,
			Depth = 1,
			ArrayLayers = 1,
			Mipmaps = 1,
			TextureType = RenderingDevice.TextureType.Type2D,
			Samples = RenderingDevice.TextureSamples.Samples1,
			UsageBits = RenderingDevice.TextureUsageBits.SamplingBit
				| RenderingDevice.TextureUsageBits.CanUpdateBit
				| RenderingDevice.TextureUsageBits.CanCopyFromBit
				| RenderingDevice.TextureUsageBits.CanCopyToBit,
		};

		Rid copy = rd.TextureCreate(format, new RDTextureView());
		if (!copy.IsValid)
			return;
		if (rd.TextureCopy(source, copy,
			Vector3.Zero, Vector3.Zero,
			new Vector3(src.Width, src.Height, 1),
			0, 0, 0, 0) != Error.Ok)
		{
			// Freeing the new texture when the copy fails leaves _copy default, so CopyOf returns
			// null.
			rd.FreeRid(copy);
			return;
		}
		_copy = copy;
	}

	/// <summary>
	/// A lazily cached texture view of the GPU copy, or null once the copy is
	/// released. The view is detached from the copy when the last owner releases it.
	/// </summary>
	public Texture2D Texture
	{
		get
		{
			if (_references <= 0 || !_copy.IsValid)
				return null;
			// Cached so every Photo shares one view that Release can detach.
			return _texture ??= new Texture2Drd { TextureRdRid = _copy };
		}
	}

	/// <summary>The frame as a control that paints it edge to edge.</summary>
	public TextureRect Photo()
	{
		Texture2D texture = Texture;
		if (texture == null)
			return null;
		return new TextureRect
		{
			Texture = texture,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			Size = ViewSize,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
	}

	/// <summary>
	/// A clipping container over a rect that shows the matching part of the
	/// frame. The caller owns the container; the image lives inside it.
	/// </summary>
	public Control Overlay(string name, Rect2 rect, out TextureRect photo)
	{
		photo = Photo();
		if (photo == null)
		{
			// The caller's claim passes to the container, which releases it on leaving the tree;
			// without a photo it is released here.
			Release();
			return null;
		}
		// Shift the photo so the container shows the part of the frame under the rect.
		photo.Position = -rect.Position;

		// With a rect at (100, 40), the container sits at (100, 40) and the photo at (-100, -40),
		// so frame pixel (100, 40) lands at the container's corner.
		Control overlay = new()
		{
			Name = name,
			TopLevel = true,
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			GlobalPosition = rect.Position,
			Size = rect.Size,
		};
		overlay.AddChild(photo);
		overlay.TreeExiting += Release;
		return overlay;
	}

	/// <summary>True while the copy is alive and shows a view of this size.</summary>
	public bool Fits(Vector2 size) => _references > 0 && ViewSize.IsEqualApprox(size);

	/// <summary>
	/// Adds an owner; every owner holds the copy until it releases its own claim.
	/// </summary>
	public ScreenSnapshot Retain()
	{
		_references += 1;
		return this;
	}

	/// <summary>Let go of this owner's claim; the last owner frees the GPU copy.</summary>
	public void Release()
	{
		// Releases past zero are ignored, so the count never goes negative and the copy is freed
		// only once.
		if (_references <= 0 || --_references > 0)
			return;
		// Views are detached before the free, so no texture keeps pointing at a freed RID.
		if (_texture != null)
			_texture.TextureRdRid = default;
		_texture = null;
		Rid copy = _copy;
		// The field is cleared first, so Texture, Duplicate and Refresh see the copy as gone.
		_copy = default;
		if (!copy.IsValid)
			return;
		RenderingDevice rd = RenderingServer.GetRenderingDevice();
		if (rd != null)
			RenderingServer.CallOnRenderThread(Callable.From(() => rd.FreeRid(copy)));
	}
}
