using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.Core;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Each slot pairs an art file kind with the dotted field path it is stored under; the four
    /// water and appearance maps follow this pattern, as does the ring profile slot further down.
    /// </summary>
    private readonly ArtMapSlot _heightMap = new(BodyArtFile.HeightMap, "appearance.picture.heightMap");
    private readonly ArtMapSlot _cloudMap = new(BodyArtFile.CloudMap, "appearance.cloudCover.mapFile");
    private readonly ArtMapSlot _depthMap = new(BodyArtFile.DepthMap, "water.depthMapFile");
    private readonly ArtMapSlot _gradientMap = new(BodyArtFile.AtmosphereGradient, "appearance.atmosphereGradient.file");
    /// <summary>
    /// Ordinal string keys; a null value is a legal entry, distinct from a missing key.
    /// </summary>
    private readonly Dictionary<string, ArtCanvas?> _inheritedCanvas = new(StringComparer.Ordinal);
    private readonly List<(Label subtitle, int view)> _terrainCaveSubtitles = new();
    private string _cloudLiveText = "";
    private readonly PaletteShiftSession _paletteShift = new();
    private readonly BodyStudioEditHistory _resourceHistory = new();
    private readonly List<AuthoredResourceRegion> _oreList = new();
    private readonly List<OreRegionOverlay.Arc> _oreArcs = new();
    private readonly List<double> _orePickCenters = new();
    private readonly List<double> _orePickHalves = new();
    private readonly List<(Label Detail, int Index)> _oreRowDetails = new();
    private int _oreSelected = -1;
    private IReadOnlyList<ResourceDeposit> _oreLayout = Array.Empty<ResourceDeposit>();
    private readonly BodyStudioEditHistory _plumeHistory = new();
    private readonly List<PlumeSpec> _plumeList = new();
    private readonly List<PlumeScatter> _plumeGroups = new();
    private BodySurfacePlumes _plumeField = new();
    private PlumeSelection _plumeSel = PlumeSelection.None;
    private Func<PlumeSite, bool> _plumeInclude = _ => true;
    private readonly List<PlumeFieldBinding> _plumeFields = new();
    private readonly List<(Label Name, Label Detail, PlumeSelection Selection)> _plumeRowLabels = new();
    private readonly Dictionary<PlumeSelection, (KeycapPanel Panel, Label Name, Label Detail)> _plumeRowViews = new();
    private readonly List<BodyStudioPlumeOverlay.Vent> _plumeVents = new();
    private readonly List<BodyStudioPlumeOverlay.ArcMark> _plumeArcMarks = new();
    private readonly List<int> _plumeOwners = new();
    private readonly float[] _plumeSamples = new float[160];
    private int _plumeSampledVersion = -1;
    private double _plumeWindowStart = double.NaN;
    private double _plumeWindowSpan = 3600;
    private int _plumeShownConsidered = -1;
    private readonly Dictionary<string, bool> _plumeGroupOpen = new(StringComparer.Ordinal);
    private double _plumeLaunchAngle = double.NaN;
    private readonly ArtMapSlot _ringMap = new(BodyArtFile.RingProfile, "appearance.rings.profileFile");
    /// <summary>
    /// Four bytes per texel, matching the RGBA8 layout the pictures are folded to below.
    /// </summary>
    private readonly byte[] _skyPreviewBytes = new byte[SkyGradientPreviewTexels * 4];
    private readonly List<(TerrainProfileGraph Graph, int View)> _terrainThumbs = new();
    private readonly List<(Label Subtitle, int View)> _terrainLayerSubtitles = new();
    private readonly List<(Label Subtitle, int View)> _terrainFeatureSubtitles = new();
    private readonly List<(Label SightLine, int View)> _terrainFeatureSightLines = new();
    private double _terrainFocusAngle = double.NaN;
    private readonly ModStore _store = new(null, "mods");
    private List<InstalledMod> _installed = new();
    private Dictionary<string, byte[]> _textAssets = new();
    private readonly List<(Label label, Func<BodyDef, string> derive)> _effectHints = new();
    private string _buoyancyAdvancedStatus = "";
    private string _statusText = "";
    private double _previewWarp = 1.0;
    private int _overlayLiveRadiusPx = -1;
    private int _overlayLiveVisiblePct = -1;
    private double _previewZoom = 18;
    private Vec2D _previewDefaultOrigin = Vec2D.Zero;
    private Vec2D _previewPanOffset = Vec2D.Zero;
    private readonly MouseDrag _previewMouseDrag = new();
    /// <summary>
    /// Sorted by touch index, so iterating the touches always visits them in index order.
    /// </summary>
    private readonly SortedDictionary<int, Vector2> _previewTouches = new();
    private int _previewPanTouch = -1;
    private IReadOnlyList<string> _validation = Array.Empty<string>();
    private readonly Dictionary<string, string> _inputErrors = new();
    private readonly List<(Label readout, OrbitShapeInput input, string value)> _orbitShapeReadouts = new();
    private double _previewSurfaceAngle = -Math.PI / 2;
    private double _previewPadAngle = double.NaN;
    private readonly UserSettings _fallbackSettings = new();
    private readonly List<(MeasureQuantity quantity, Button picker, Action refresh)> _unitRows = new();

    /// <summary>
    /// Only the host is set here; every other piece of state comes from the field initializers
    /// above.
    /// </summary>
    public BodyStudioSceneController(BodyStudioScene host)
    {
        _host = host;
    }

    /// <summary>
    /// Throws on an unknown name instead of returning -1, so a caller can never index a tab list
    /// with a negative position.
    /// </summary>
    public static int TabIndex(string name)
    {
        var index = Array.IndexOf(TabNames, name);
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(name), name, "unknown Body Studio tab");
        return index;
    }

    public void DevFocusTerrainAngle(double angle, int view)
    {
        // The view is clamped to a valid window index, so with four window fractions a request for
        // view 9 shows view 3.
        _terrainGraphZoom = Math.Clamp(view, 0, TerrainGraphWindowFractions.Length - 1);
        RefreshTerrainLayerPreview();
        FocusPreviewOnTerrain(angle);
        // The graph's tap surface does not exist until the profiles section has been built, so the scroll
        // waits a frame for the rebuild RefreshTerrainLayerPreview has queued before finding the node.
        Callable.From(DevScrollToTerrainProfile).CallDeferred();
    }

    public void DevTapTerrainProfile(double fraction)
    {
        // The graph's 0..1 width maps to an angle window centred on the graph: fraction 0.5 is the
        // centre, and with a window fraction of 0.25 the span is π/2, so fraction 0 lands π/4
        // before the centre.
        var span = 2 * Math.PI * TerrainGraphWindowFractions[Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)];
        OpenTerrainSpotSheet(TerrainGraphCentre() + (fraction - 0.5) * span);
    }

    public void DevPlaceTerrainFeature(string shape, double fraction)
    {
        // An unknown shape name does nothing, so no feature is added and no evaluation runs.
        if (!TerrainFeatureShapes.TryParse(shape, out var parsed)) return;
        var span = 2 * Math.PI * TerrainGraphWindowFractions[Math.Clamp(_terrainGraphZoom, 0, TerrainGraphWindowFractions.Length - 1)];
        AddTerrainFeature(parsed, TerrainGraphCentre() + (fraction - 0.5) * span);
        // Evaluated at once rather than waiting for the next edit, so the new feature's effects
        // show immediately.
        EvaluateNow();
    }

    private void LoadWaterColor(BodyStudioWorkspace workspace)
    {
        // Reset first, so a workspace with no saved entry, or one that is not an object, ends on
        // the blue rule.
        _waterRule = WaterColorRule.Blue;
        if (workspace.Studio?[WaterColorKey] is not JsonObject value) return;
        // Tolerance is clamped to 0..1; a missing or non-numeric value uses
        // CaveFramingSkyFraction, the same default the preview tap uses when leaving the blue
        // rule.
        var tolerance = value["tolerance"] is JsonValue t && t.TryGetValue(out double d)
            ? Math.Clamp(d, 0.0, 1.0)
            : CaveFramingSkyFraction;
        // A tolerance without a color cannot be decoded and stays the blue rule.
        if (value["color"] is JsonValue c && c.TryGetValue(out string color) && BodyHexColor.TryParse(color, out var argb))
            _waterRule = WaterColorRule.Picked(argb | 0xFF000000u, tolerance);
    }

    /// <summary>
    /// The inverse of LoadWaterColor under the same two keys; a rule with no color yields null, and
    /// tolerance is rounded to four decimals before it is written.
    /// </summary>
    private JsonObject WaterColorState() =>
        _waterRule.Argb is not { } color
            ? null
            : new JsonObject
            {
                ["color"] = BodyHexColor.Format(color),
                ["tolerance"] = Math.Round(_waterRule.Tolerance, 4),
            };

    // The ground picture, wherever its bytes came from: the water map preview is derived from it.
    private Image GroundPictureImage()
    {
        // A cleared picture reads as absent even if bytes or a node reference remain.
        if (_pictureCleared) return null;
        var bytes = GroundPictureBytes();
        if (bytes != null)
        {
            var image = new Image();
            // Bytes that are not a decodable PNG give null here; the node reference is not tried
            // as a fallback.
            return image.LoadPngFromBuffer(bytes) == Error.Ok ? Rgba8(image) : null;
        }
        // The close picture node is used when an overlay exists, the far one otherwise, matching
        // the art file kind chosen for the directory below.
        var node = HasOverlay ? ClosePictureNode() : FarPictureNode();
        if (node == null) return null;
        // The same reference the reader would resolve, through the same policy; a body without a source
        // of its own resolves against the stock art.
        var bodyId = _targetBodyId ?? CandidateId();
        var source = Catalogs.BodySourceFor(bodyId);
        var directory = source?.DirFor(HasOverlay ? BodyArtFile.SurfacePicture : BodyArtFile.Picture) ?? StockBodyArtRoot;
        // A reference the path policy rejects yields no picture rather than a guessed path.
        if (ModAssetPathPolicy.ResolveTextureRef(directory, node) is not { } reference) return null;
        if (reference.StartsWith("res://", StringComparison.Ordinal))
        {
            Image loaded = null;
            if (ResourceLoader.Exists(reference))
                loaded = ResourceLoader.Load<Texture2D>(reference, null, ResourceLoader.CacheMode.Reuse)?.GetImage();
            if (loaded == null)
            {
                GD.PushWarning($"BodyStudio: ground picture '{reference}' of '{bodyId}' could not be read for the water map preview");
                return null;
            }
            // Decompressed first, because format conversion works on raw pixel data.
            if (loaded.IsCompressed()) loaded.Decompress();
            return Rgba8(loaded);
        }
        // An absolute path: read the file as it is.
        var decoded = Image.LoadFromFile(reference);
        return decoded == null ? null : Rgba8(decoded);
    }

    // Pictures are folded to one format, without mipmaps, before they are sampled as four-byte texels.
    private static Image Rgba8(Image image)
    {
        // Mipmaps are dropped so GetData holds only the base level, width × height × 4 bytes,
        // which is what the dominant color scan and the pixel reads expect.
        if (image.HasMipmaps()) image.ClearMipmaps();
        // Converts in place and returns the same instance, so callers keep using the image they
        // passed in.
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return image;
    }

    // Kept at the picture's own size, capped so a very large picture does not make the preview slow.
    private Image MaskSource()
    {
        // Keyed by the picture's bytes or its reference, so a different picture is read again.
        var identity = GroundPictureBytes() ?? (object)(HasOverlay ? ClosePictureNode() : FarPictureNode()) ?? "";
        if (_maskSource != null && Equals(_maskSourceKey, identity)) return _maskSource;
        // The old image is dropped and the new key stored before loading, so a failed load leaves
        // nothing cached and the next call tries again.
        _maskSource = null;
        _maskSourceKey = identity;
        var source = GroundPictureImage();
        if (source == null) return null;
        var longest = Math.Max(source.GetWidth(), source.GetHeight());
        // A picture whose long side is four times the cap shrinks to a quarter on each side, and
        // neither side falls below 2 pixels.
        if (longest > MaskPreviewMaxSide)
        {
            var scale = (double)MaskPreviewMaxSide / longest;
            source.Resize(Math.Max(2, (int)Math.Round(source.GetWidth() * scale)),
                Math.Max(2, (int)Math.Round(source.GetHeight() * scale)),
                Image.Interpolation.Bilinear);
        }
        _maskSource = source;
        return source;
    }

    private void BuildPictureWaterDerivation(VBoxContainer col)
    {
        // All four handles are cleared first, so when the section returns early for lack of a
        // picture the refresh code finds no stale controls from an earlier build.
        _maskPreview = null;
        _maskStats = null;
        _maskWarnings = null;
        _maskBake = null;
        AddSection(col, Loc.T("FROM THE PICTURE"));
        col.AddChild(UiKit.BodyLabel(Loc.T("Make the water map from the ground picture: every pixel close to the water color becomes sea, everything else is land. Check the pink preview, then bake. A baked or imported map always wins, and baking replaces the current one."),
            12, AppTheme.TextSecondary));
        // The section depends on a picture; without one it shows only the import hint and builds
        // no controls.
        var source = MaskSource();
        if (source == null)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("Import a ground picture in LOOK to derive a water map from it."),
                12, AppTheme.TextSecondary));
            return;
        }
        // Index 0 is the blue rule and 1 a picked color; switching to picked seeds the color from
        // SuggestedOrBlue.
        col.AddChild(UiKit.ChoiceRow(Loc.T("Water color"), WaterColorModes.Select(Loc.T).ToArray(),
            _waterRule.UsesBlueRule ? 0 : 1,
            i =>
            {
                _waterRule = i == 0
                    ? WaterColorRule.Blue
                    : WaterColorRule.Picked(SuggestedOrBlue(source));
                MarkDirty(true);
                // A full rebuild is needed because the two modes lay out different rows.
                RebuildForm();
            }));
        if (_waterRule.UsesBlueRule)
            col.AddChild(UiKit.BodyLabel(Loc.T("Blue: the game's own rule. Blue and blue-green pixels are water; white ice stays land. Pick a color for seas of lava, methane or anything not blue."),
                12, AppTheme.TextSecondary));
        else
        {
            AddWaterColorRow(col);
            AddSuggestedWaterColors(col, source);
            // The slider covers 0..0.5 with a 0.005 step and shows percent, even though the loader
            // accepts tolerances up to 1.
            col.AddChild(UiKit.RangedSliderRow(Loc.T("Tolerance"), _waterRule.Tolerance, 0.0, 0.5,
                v =>
                {
                    // The fixed fallback color is the same one SuggestedOrBlue returns for a
                    // picture with no dominant colors.
                    _waterRule = WaterColorRule.Picked(_waterRule.Argb ?? 0xFF2050A0u,
                        // Rounded so the slider's floating step does not leak into the asset as noise.
                        Math.Round(v, 3));
                    MarkDirty(true);
                    // Only the preview is refreshed, not the form, so the slider row stays in
                    // place while it is dragged.
                    RefreshMaskPreview();
                },
                0.005, v => Percent(v), 100));
            col.AddChild(UiKit.BodyLabel(Loc.T("How far a color may be from the water color and still count as sea."),
                12, AppTheme.TextSecondary));
        }
        // The preview and the bake read the same rule, so what is pink here is what the bake will keep.
        _maskPreview = new TextureRect
        {
            Name = "WaterMaskPreview",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, AppTheme.S(240)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Stop,
            TooltipText = Loc.T("Tap the picture to use that color as the water color"),
        };
        // The handler captures the source image of this build, so a later picture change takes
        // effect only after the section is rebuilt.
        _maskPreview.GuiInput += e => PickWaterColorFromPreview(e, source);
        col.AddChild(_maskPreview);
        col.AddChild(UiKit.BodyLabel(Loc.T("Pink is water. Tap the picture to use the color under your finger as the water color."),
            12, AppTheme.TextSecondary));
        _maskStats = UiKit.BodyLabel("", 12, AppTheme.TextPrimary);
        col.AddChild(_maskStats);
        _maskWarnings = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddChild(_maskWarnings);
        _maskBake = UiKit.OutlinedButton(Loc.T("BAKE WATER MAP FROM PICTURE"), BakeWaterMapFromPicture, LucideIcons.Sparkles);
        col.AddChild(_maskBake);
        // Fills the preview, stats and warnings once for the rule as it stands when the section is
        // built.
        RefreshMaskPreview();
    }

    // The dominant color the rule most wants: blue when the picture has any, since a body with blue pixels is the common
    // case and a picked color somewhere else would look like the feature had found nothing. The first dominant color is
    // the fallback, not the answer, because a picture dominated by white cloud has a white first color.
    private uint SuggestedOrBlue(Image source)
    {
        // Asks for six dominant colors, the same request AddSuggestedWaterColors makes, so the
        // suggestion is always one of the swatches shown.
        var dominant = WaterColorRule.DominantColors(source.GetData(), 6);
        foreach (var color in dominant)
            if (WaterColorRule.Blue.IsWater((byte)(color >> 16), (byte)(color >> 8), (byte)color)) return color;
        return dominant.Length == 0 ? 0xFF2050A0u : dominant[0];
    }

    private void AddWaterColorRow(VBoxContainer col)
    {
        // Shows the current color, or opaque black when the rule has none.
        var row = NewFieldRow(Loc.T("Picked color"), false, out var input, out _);
        var edit = new LineEdit
        {
            Name = "WaterColor",
            Text = BodyFieldText.Color(BodyHexColor.Format(_waterRule.Argb ?? 0xFF000000u)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        StyleStudioField(edit, new Vector2(UiKit.StackFormFields ? 0f : FieldInputMinWidth, 38f), 13, true);
        // Enter and losing focus both commit through CommitWaterColor, as does the swatch picker,
        // so every edit path shares one parser.
        edit.TextSubmitted += text => CommitWaterColor(edit, text);
        edit.FocusExited += () => CommitWaterColor(edit, edit.Text);
        input.AddChild(edit);
        AddColorSwatch(input, edit, Loc.T("Water color"), text => CommitWaterColor(edit, text));
        EndFieldRow(input, FieldSlot(UnitSlotWidth()), FieldSlot(EditorTopBarChrome.ToolSide(40f)));
        col.AddChild(row);
    }

    private void AddSuggestedWaterColors(VBoxContainer col, Image source)
    {
        var dominant = WaterColorRule.DominantColors(source.GetData(), 6);
        // With no dominant colors the row is left out entirely rather than shown empty.
        if (dominant.Length == 0) return;
        var row = NewFieldRow(Loc.T("From the picture"), true, out var input, out _);
        var swatch = AppTheme.TouchMin(new Vector2(34, 34));
        var current = _waterRule.Argb;
        foreach (var argb in dominant)
        {
            var chosen = argb;
            var panel = new PanelContainer
            {
                CustomMinimumSize = swatch,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = BodyHexColor.Format(argb),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            };
            var color = Godot.Color.Color8((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            // The swatch equal to the current color gets a two-pixel accent border; the others get
            // a one-pixel edge.
            bool isCurrent = current == argb;
            panel.AddThemeStyleboxOverride("panel", UiKit.RoundBox(
                color,
                isCurrent ? AppTheme.Accent : AppTheme.EdgeColor(0.09f, 0.16f),
                isCurrent ? 2 : 1,
                0f,
                0f,
                null,
                0f,
                2f));
            // Choosing a swatch keeps the current tolerance and rebuilds, which moves the
            // highlight to the new swatch.
            panel.GuiInput += e => { if (SelectsBecauseTouched(e)) { _waterRule = WaterColorRule.Picked(chosen, _waterRule.Tolerance); MarkDirty(true); RebuildForm(); } };
            input.AddChild(panel);
        }
        col.AddChild(row);
    }

    // Picking a color by pressing on the picture, in picture pixels: one press, one pick. The sample is the mean of the
    // 3x3 neighbourhood under the cursor, so a single noisy pixel cannot be what the player picked.
    private void PickWaterColorFromPreview(InputEvent input, Image source)
    {
        // Only left-button presses count; releases and motion are ignored, so one press makes
        // exactly one pick.
        if (input is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left || _maskPreview == null) return;
        var shown = _maskPreview.Size;
        int width = source.GetWidth();
        int height = source.GetHeight();
        // The fit scale is the smaller of the two axis ratios. For a 400×200 control and an
        // 800×200 image it is 0.5, the drawn image is 400×100 with offset (0,50), and a press at
        // (200,100) reads image pixel (400,100).
        float scale = Math.Min(shown.X / width, shown.Y / height);
        // A control with no size yet gives a scale of zero, and the pick is skipped.
        if (scale <= 0f) return;
        // The image is drawn centred and fitted, so its top-left is the control's middle less half the image.
        var drawn = new Vector2(width * scale, height * scale);
        var offset = (shown - drawn) * 0.5f;
        var inImage = (mb.Position - offset) / scale;
        int x = (int)inImage.X;
        int y = (int)inImage.Y;
        // Presses on the letterbox bars around the fitted image fall outside it and are ignored.
        if (x < 0 || y < 0 || x >= width || y >= height) return;
        int r = 0, g = 0, b = 0, n = 0;
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            // Neighbours are clamped to the edges, so at a border the edge pixels are counted more
            // than once and n is always 9.
            var p = source.GetPixel(Math.Clamp(x + dx, 0, width - 1), Math.Clamp(y + dy, 0, height - 1));
            r += p.R8; g += p.G8; b += p.B8;
            n++;
        }
        // Integer division truncates each mean, and alpha is forced to FF.
        uint picked = (uint)(0xFF000000 | ((r / n) << 16) | ((g / n) << 8) | (b / n));
        // Picking while on the blue rule starts from the default tolerance; an existing picked
        // rule keeps its own.
        _waterRule = WaterColorRule.Picked(picked, _waterRule.UsesBlueRule ? CaveFramingSkyFraction : _waterRule.Tolerance);
        MarkDirty(true);
        SetStatus(Loc.F("Water color set to {0} from the picture.", BodyHexColor.Format(picked)), false, false);
    }

    private void BakeWaterMapFromPicture()
    {
        // The ground picture's own bytes carry straight through as the bake's source.
        if (GroundPictureBytes() is { } bytes)
        {
            // The bytes are passed on unchanged, so the bake reads exactly what the picture was
            // imported from.
            ImportWaterMap(bytes, WaterMapSource.Picture);
            return;
        }
        // A picture kept only in memory re-encodes through PNG; its pixels are already what the bake samples.
        if (GroundPictureImage() is { } image)
            ImportWaterMap(image.SavePngToBuffer(), WaterMapSource.Picture);
        else
            SetStatus(Loc.T("The ground picture could not be read, so no water map was baked."), true, false);
    }

    public void DevSetWaterColor(string hex, double tolerance)
    {
        // A hex string that does not parse selects the blue rule.
        _waterRule = BodyHexColor.TryParse(hex, out var argb)
            ? WaterColorRule.Picked(argb | 0xFF000000u, tolerance)
            : WaterColorRule.Blue;
        RebuildForm();
    }

    // A small round test planet: ice caps, green and brown land, one orange spot and blue sea, imported as the
    // ground picture.
    public void DevImportSampleGround()
    {
        const int size = 256;
        // 127.5 is the centre of a 256-pixel grid, so u and v run from -1 at pixel 0 to 1 at pixel
        // 255.
        const double half = 127.5;
        using var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            var u = (x - half) / half;
            var v = (y - half) / half;
            // Pixels outside the unit disc are transparent, leaving a round planet on a clear
            // background.
            if (u * u + v * v > 1.0)
            {
                image.SetPixel(x, y, Godot.Colors.Transparent);
                continue;
            }
            bool land = Math.Sin(u * 5.1 + 0.6) * Math.Cos(v * 4.3 - 0.4) + 0.35 * Math.Sin(u * 13.0 + v * 9.0) > 0.15;
            bool spot = (u - 0.35) * (u - 0.35) + (v + 0.1) * (v + 0.1) < 0.025;
            Godot.Color pixel;
            // Order matters: ice caps where |v| > 0.86 override the orange spot and land, and the
            // spot overrides land.
            if (Math.Abs(v) > 0.86) pixel = Godot.Color.Color8(236, 242, 248);
            else if (spot) pixel = Godot.Color.Color8(232, 112, 24);
            else if (land) pixel = (x + y) % 7 == 0 ? Godot.Color.Color8(120, 92, 60) : Godot.Color.Color8(78, 120, 64);
            else pixel = Godot.Color.Color8(28, 70, 150);
            image.SetPixel(x, y, pixel);
        }
        ImportPicture(image.SavePngToBuffer(), null);
    }

    private void RevealPreview()
    {
        // In short landscape layouts the preview is a separate workspace mode, so it is opened by
        // setting the flag and rebuilding the workspace.
        if (UsesShortLandscape() && !_landscapePreviewOpen)
        {
            _landscapePreviewOpen = true;
            // Set without a signal so the button's own toggle handler does not run a second time.
            _headerPreviewButton.SetPressedNoSignal(true);
            RebuildWorkspace();
            return;
        }
        // The stacked preview may have been freed by an earlier rebuild; in that case there is
        // nothing to reveal.
        if (_stackedPreview == null || !GodotObject.IsInstanceValid(_stackedPreview)) return;
        _stackedPreviewOpen = true;
        _stackedPreview.Expanded = true;
        if (_stackedPageScroll != null && GodotObject.IsInstanceValid(_stackedPageScroll))
            _stackedPageScroll.ScrollVertical = 0;
    }

    // The preview's height once it has been laid out, and a fixed fallback before that.
    private double PreviewViewportHeightPx =>
        _previewContainer is { } viewport && viewport.Size.Y > 1f
            ? viewport.Size.Y
            : PreviewFallbackHeightPx;
}
