namespace GarleZa.UI {
using System;
using Godot;

/// <summary>
/// Bakes a lighting effect into a picture: a shape and orientation for the light, a shading
/// strength and a highlight, previewed on a scaled-down copy and applied to the full picture.
/// </summary>
static class PictureShineEditor {
	/// <summary>
	/// The longest side of the preview image, in pixels.
	/// </summary>
	private const int PreviewMaxSide = 384;
	private static readonly string[] StyleLabels = {
		Loc.T("ROUND"), Loc.T("PANEL"), Loc.T("DOME"),
	};
	private static readonly string[] StyleTips = {
		Loc.T("Lit like the stock tanks and engines: brightest a third of the way across, darkest on the right."),
		Loc.T("A flat plate with a lit top-left rim and a shaded bottom-right rim."),
		Loc.T("A ball or a dome with a soft highlight up and to the left."),
	};
	private static readonly string[] AxisLabels = { Loc.T("STANDING"), Loc.T("LYING") };
	private static readonly string[] AxisTips = {
		Loc.T("The part stands upright in the picture: the light runs across its width."),
		Loc.T("The part lies on its side in the picture: the light runs down its height."),
	};

	internal static UiModal Open(Node host, byte[] png, ShineSettings initial,
			Action<byte[], ShineSettings> onApply, Action<string> report) {
		var source = new Image();
		// For unreadable or empty bytes, no modal opens and callers get null.
		if (source.LoadPngFromBuffer(png) != Error.Ok || source.IsEmpty()) {
			report(Loc.T("That picture could not be read."));
			return null;
		}
		// One pixel format for the whole editor, so the shine works on raw RGBA bytes.
		source.Convert(Image.Format.Rgba8);

		// The preview is at most PreviewMaxSide pixels a side.
		var preview = (Image)source.Duplicate();
		int longest = Math.Max(preview.GetWidth(), preview.GetHeight());
		if (longest > PreviewMaxSide) {
			// A 1000×500 picture gives a scale of 0.384, so the preview is 384×192.
			double scale = (double)PreviewMaxSide / longest;
			// Math.Max(1, …) keeps a very thin side at 1 pixel: 4000×5 scales to 384×0.48, which
			// rounds to 0.
			preview.Resize(Math.Max(1, (int)Math.Round(preview.GetWidth() * scale)),
				Math.Max(1, (int)Math.Round(preview.GetHeight() * scale)), Image.Interpolation.Bilinear);
		}
		// The flat preview is kept so ORIGINAL can put it back on screen next to the shaded one.
		var previewData = preview.GetData();
		int pw = preview.GetWidth(), ph = preview.GetHeight();
		// The shaded image is separate from preview, so originalTexture keeps the flat pixels.
		var shadedPreview = Image.CreateFromData(pw, ph, false, Image.Format.Rgba8, previewData);
		var texture = ImageTexture.CreateFromImage(shadedPreview);
		var originalTexture = ImageTexture.CreateFromImage(preview);
		var settings = initial;
		bool showOriginal = false;

		var modal = UiModal.Open(host, Loc.T("Shine"), 640f, placement: UiModal.Placement.Center);
		modal.Content.AddChild(UiKit.BodyLabel(Loc.T("Paints the light the game's own parts have onto a flat picture. "
			+ "Shading darkens it away from the light; Highlight adds the bright streak. Until you "
			+ "leave this part you can open SHINE again to change it, or set both sliders to 0% to "
			+ "remove it. After that, a base picture keeps its shine: choose the flat picture again "
			+ "to redo it."), 11, AppTheme.TextSecondary));

		var previewFrame = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		UiThemeBinding.AddUiStyleboxOverride(previewFrame, "panel", UiKit.RoundBox(
			AppTheme.Canvas, AppTheme.Canvas, 0, AppTheme.S(8f), AppTheme.S(8f)));
		var image = new TextureRect {
			Texture = texture,
			CustomMinimumSize = new Vector2(0f, AppTheme.S(240f)),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		previewFrame.AddChild(image);
		modal.Content.AddChild(previewFrame);

		// Shades a fresh copy of the flat preview bytes and shows the result.
		void Redraw() {
			// Each redraw shades a copy of the flat bytes, so changing a setting never stacks one
			// shine on another.
			var pixels = (byte[])previewData.Clone();
			PictureShine.Apply(pixels, pw, ph, settings);
			shadedPreview.SetData(pw, ph, false, Image.Format.Rgba8, pixels);
			// The shaded preview keeps the same size and format as the first one, so the existing
			// texture can be updated in place.
			texture.Update(shadedPreview);
			// While ORIGINAL is chosen, changes are redrawn but the flat picture stays on screen.
			image.Texture = showOriginal ? originalTexture : texture;
		}

		// ORIGINAL puts the unshaded picture back on screen without reverting anything.
		modal.Content.AddChild(UiKit.ChoiceRow(
			Loc.T("View"), new[] { Loc.T("WITH SHINE"), Loc.T("ORIGINAL") },
			0, i => {
				showOriginal = i == 1;
				image.Texture = showOriginal ? originalTexture : texture;
			}));

		modal.Content.AddChild(UiKit.ChoiceRow(
			Loc.T("Shape"), Array.ConvertAll(StyleLabels, s => Loc.T(s)), (int)settings.Style,
			i => { settings = settings with { Style = (ShineStyle)i }; Redraw(); }, Array.ConvertAll(StyleTips, s => Loc.T(s))));

		modal.Content.AddChild(UiKit.ChoiceRow(
			Loc.T("Part in picture"), Array.ConvertAll(AxisLabels, s => Loc.T(s)), (int)settings.Axis,
			i => { settings = settings with { Axis = (ShineAxis)i }; Redraw(); }, Array.ConvertAll(AxisTips, s => Loc.T(s))));

		// Both sliders step in 5% clicks.
		modal.Content.AddChild(UiKit.SliderRow(
			Loc.T("Shading"), settings.Strength, v => { settings = settings with { Strength = v }; Redraw(); }, 0.05));
		modal.Content.AddChild(UiKit.SliderRow(
			Loc.T("Highlight"), settings.Gloss, v => { settings = settings with { Gloss = v }; Redraw(); }, 0.05));

		// The saved picture is the whole source at its own size; the preview is only a copy.
		void ApplyIt() {
			var pixels = source.GetData();
			// The shine is painted onto the full-size source bytes, not the scaled preview.
			PictureShine.Apply(pixels, source.GetWidth(), source.GetHeight(), settings);
			var shadedSource = Image.CreateFromData(source.GetWidth(), source.GetHeight(), false,
				Image.Format.Rgba8, pixels);
			modal.Close();
			onApply(shadedSource.SavePngToBuffer(), settings);
		}
		modal.AddAction(Loc.T("CANCEL"), () => modal.Close());
		modal.AddAction(Loc.T("APPLY"), ApplyIt, primary: true);

		// Shows the initial settings already applied when the dialog opens.
		Redraw();
		return modal;
	}
}
}
