namespace GarleZa.UI {
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Engine;
using static LucideIcons;

/// <summary>
/// Picture chooser: a modal grid of the modpack's own pictures and the built-in art, with a
/// search field and, where the assets can save or the caller takes uploads, upload and paste.
/// </summary>
static class PicturePicker {
	/// <summary>
	/// How many pictures get a thumbnail each frame, so a long library loads a batch at a time.
	/// </summary>
	private const int ThumbnailsPerFrame = 16;

	/// <summary>
	/// Opens the picker; modal.OnClose is the dismiss hook.
	/// <para>
	/// onPicked gets the reference of a clicked tile. With takeUpload an uploaded or pasted image
	/// is handed to takeUpload instead of being saved, and onPicked is not called for it.
	/// </para>
	/// <para>
	/// Without takeUpload and with assets.SaveImage null, none of the upload controls are shown.
	/// </para>
	/// </summary>
	internal static UiModal Open(Node host, MovingPartsEditorAssets assets,
			Action<string> onPicked, Action<string> report, string title = null,
			Action<string, byte[]> takeUpload = null) {
		// Calls made from the modal's actions are deferred rather than run at once.
		var modal = UiModal.Open(host, title != null ? Loc.T(title) : Loc.T("Choose picture"), 720f);

		// Search and upload, one row.
		var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		header.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
		var search = new LineEdit { PlaceholderText = Loc.T("Search pictures"),
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		UiKit.ApplySearchField(search);
		header.AddChild(search);

		// With takeUpload the bytes go to the caller and the saved reference is empty; otherwise
		// the assets save them.
		Func<string, byte[], string> save = takeUpload != null
			? (name, bytes) => { takeUpload(name, bytes); return ""; }
			: assets.SaveImage;
		var picked = onPicked;
		Action<string> pick = reference => {
			modal.Close();
			// With takeUpload the saved reference is always empty, so an upload or paste only
			// closes the picker.
			if (takeUpload == null) picked(reference);
		};
		// save is null only when there is no takeUpload and assets.SaveImage is null; then no
		// UPLOAD or PASTE button appears.
		if (save != null) {
			header.AddChild(UiKit.OutlinedButton(Loc.T("UPLOAD"),
				() => NativeFilePicker.OpenImage(modal, Loc.T("Pick image"), (name, bytes) => pick(save(name, ImageUpload.ToPng(bytes))),
					message => report(Loc.F<string>("Image upload failed: {0}", message))), Upload));
			// PASTE is offered only when the assets can read the clipboard.
			var clipboard = assets.ClipboardImage;
			if (clipboard != null) {
				header.AddChild(UiKit.OutlinedButton(Loc.T("PASTE"), async () => {
					var bytes = await clipboard();
					// The modal may have been closed or freed while the clipboard was read, so
					// nothing is picked then.
					if (!GodotObject.IsInstanceValid(modal) || !modal.IsInsideTree() || modal.IsClosing) return;
					if (bytes == null) { report(Loc.T("No image on the clipboard.")); return; }
					// Falls back to "pasted" when the assets give no name. A save that throws is
					// reported and leaves the picker open.
					try { pick(save(assets.NextPastedName?.Invoke() ?? "pasted", bytes)); }
					catch (Exception exception) { report(Loc.F<string>("Image paste failed: {0}", exception.Message)); }
				}, ClipboardPaste));
			}
		}
		modal.Content.AddChild(header);
		// The modpack's own pictures first, then the built-in art.
		var sources = new List<(string Reference, string Name, string Group)>();
		// A null ListModImages gives no own pictures and only the built-in section.
		foreach (var name in assets.ListModImages?.Invoke() ?? new List<string>())
			sources.Add((name, MovingPartsEditor.DisplayNameFor(name), Loc.T("YOUR PICTURES")));
		foreach (var reference in MovingPartsEditor.StockImageRefs())
			sources.Add((reference, MovingPartsEditor.DisplayNameFor(reference), Loc.T("BUILT-IN ART")));

		// One wrapping grid per group, in order of appearance. Tiles start with empty images; the
		// pages below fill them in once the dialog is on screen.
		var grids = new Dictionary<string, HFlowContainer>();
		var tiles = new List<(Control Panel, TextureRect Rect, string Reference, string Lower)>();
		// Distinct keeps first-appearance order, so the groups follow the order of sources. A
		// group with no pictures gets no section.
		foreach (var group in sources.Select(source => source.Group).Distinct()) {
			modal.Content.AddChild(UiKit.SectionLabel(Loc.T(group)));
			var grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				Alignment = FlowContainer.AlignmentMode.Center };
			grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
			grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8f)));
			modal.Content.AddChild(grid);
			grids[group] = grid;
		}
		foreach (var source in sources) {
			// Each tile's click handler keeps the reference of its own tile.
			var captured = source.Reference;
			// A tile click calls onPicked directly, even when takeUpload is set.
			var panel = UiKit.RowCard(() => { modal.Close(); onPicked(captured); });
			panel.CustomMinimumSize = AppTheme.Size(104f, 112f);
			panel.TooltipText = source.Name;
			var content = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			content.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
			var rect = new TextureRect { CustomMinimumSize = AppTheme.Size(80f, 72f),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = Control.MouseFilterEnum.Ignore };
			content.AddChild(rect);
			var nameLabel = UiKit.SansLabel(source.Name, 11, AppTheme.TextSecondary);
			nameLabel.ClipText = true;
			nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
			nameLabel.CustomMinimumSize = AppTheme.Size(80f, 0f);
			nameLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
			content.AddChild(nameLabel);
			panel.AddChild(content);
			grids[source.Group].AddChild(panel);
			tiles.Add((panel, rect, source.Reference, source.Name.ToLowerInvariant()));
		}
		search.TextChanged += text => {
			var query = text.Trim().ToLowerInvariant();
			// Matches the lower-cased display name, not the reference. An empty or all-space query
			// shows every tile.
			foreach (var tile in tiles) tile.Panel.Visible = query.Length == 0 || tile.Lower.Contains(query);
		};

		// Thumbnails load a batch per frame and stop once the modal closes.
		int next = 0;
		// The first batch is deferred until after the dialog is built.
		Callable.From(() => LoadPage()).CallDeferred();
		void LoadPage() {
			if (!GodotObject.IsInstanceValid(modal) || modal.IsClosing) return;
			// 40 tiles load as 16, 16 and 8 over three calls.
			int end = Math.Min(tiles.Count, next + ThumbnailsPerFrame);
			while (next < end) tiles[next].Rect.Texture = Resolve(assets, tiles[next++].Reference);
			// With no tiles, the first call does nothing and schedules no other.
			if (next < tiles.Count)
				((SceneTree)Godot.Engine.GetMainLoop()).Connect(SceneTree.SignalName.ProcessFrame,
					Callable.From(() => LoadPage()), (uint)GodotObject.ConnectFlags.OneShot);
		}

		if (!AppTheme.IsMobile) search.GrabFocus();
		return modal;
	}

	/// <summary>
	/// The PNG bytes of a built-in res:// picture, or null when the reference is not one or the
	/// picture has no image data.
	/// </summary>
	internal static byte[] BuiltInPng(string reference) {
		if (!reference.StartsWith("res://", StringComparison.Ordinal) || !ResourceLoader.Exists(reference))
			return null;
		var image = GD.Load<Texture2D>(reference)?.GetImage();
		if (image == null || image.IsEmpty()) {
			GD.PushWarning("Picture picker: built-in picture '" + reference + "' has no image data.");
			return null;
		}
		// The image is decompressed first so it can be written out as PNG.
		if (image.IsCompressed()) image.Decompress();
		return image.SavePngToBuffer();
	}

	/// <summary>
	/// The texture for a reference: the assets' own resolver first, then a res:// file; null when
	/// neither has it.
	/// </summary>
	internal static Texture2D Resolve(MovingPartsEditorAssets assets, string reference) {
		var texture = assets.ResolveTexture?.Invoke(reference);
		if (texture != null) return texture;
		if (reference.StartsWith("res://", StringComparison.Ordinal) && ResourceLoader.Exists(reference))
			return GD.Load<Texture2D>(reference);
		// An empty reference gives null with no warning.
		if (reference.Length > 0)
			GD.PushWarning("Picture picker: no texture for '" + reference + "'.");
		return null;
	}
}
}
