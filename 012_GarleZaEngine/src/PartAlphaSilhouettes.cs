/*
 * Builds a part's outline and alpha-mask geometry from its art pixels. The main art, rotor and
 * fixed deploy pieces are rasterised into one opaque/transparent bitmap. Opaque contours and
 * enclosed transparent holes are traced from it and split into convex polygons, in metres centred
 * on the part. A convex hull is then taken from the smoothed outer vertices. Results are cached
 * per part choice and size preset, and the cache is dropped whenever the catalogue generation
 * changes. Every BeginDecodeBatch must be matched by one DecodeBatch.Dispose so that decoded
 * images shared within the batch are released. Art identity keys and a tiny seam-overlap scaling
 * live alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Godot;

using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

/// <summary>Connected alpha-mask regions and interior holes for one part, in metres.</summary>
public sealed class PartAlphaMask
{
  /// <summary>
  /// Filled on first access by the lazy properties below and reused after that.
  /// </summary>
  private Rect2[]? _regionBounds;
  private MaskBoundsGrid? _regionGrid;
  private MaskBoundsGrid? _holeGrid;

  /// <summary>
  /// The arrays are stored as given and are index-aligned. KeepLeft[i] belongs to Regions[i], while
  /// HoleKeepLeft[i] and HoleBounds[i] belong to Holes[i].
  /// </summary>
  internal PartAlphaMask(
    Vector2[][] regions,
    bool[] keepLeft,
    Vector2[][] holes,
    bool[] holeKeepLeft,
    Rect2[] holeBounds)
  {
    Regions = regions;
    KeepLeft = keepLeft;
    Holes = holes;
    HoleKeepLeft = holeKeepLeft;
    HoleBounds = holeBounds;
  }

  internal Vector2[][] Regions { get; }
  internal bool[] KeepLeft { get; }
  internal Vector2[][] Holes { get; }
  internal bool[] HoleKeepLeft { get; }
  internal Rect2[] HoleBounds { get; }

  internal Rect2[] RegionBounds => _regionBounds ??= BoundsOfRegions();
  internal MaskBoundsGrid RegionGrid => _regionGrid ??= new MaskBoundsGrid(RegionBounds);
  internal MaskBoundsGrid HoleGrid => _holeGrid ??= new MaskBoundsGrid(HoleBounds);

  /// <summary>
  /// Each region is known to be non-empty here, because Analyze only stores polygons of at least
  /// three points and BoundsOf reads element zero.
  /// </summary>
  private Rect2[] BoundsOfRegions()
  {
    var bounds = new Rect2[Regions.Length];
    for (var i = 0; i < bounds.Length; i++)
      bounds[i] = PartAlphaSilhouettes.BoundsOf(Regions[i]);

    return bounds;
  }
}

/// <summary>
/// Convex outlines and alpha masks generated from a part's art pixels.
/// </summary>
public sealed class PartAlphaSilhouettes : IPartSilhouetteOverrides
{
  /// <summary>
  /// Holes are searched on a coarser raster, whose longer side is at most this many pixels.
  /// </summary>
  private const int HoleAnalysisMaxSide = 256;
  /// <summary>
  /// Caps the longer side of the analysis raster without ever upscaling. For example, a 1024x300
  /// source gets scale 0.5 and becomes 512x150.
  /// </summary>
  private const int AlphaAnalysisMaxSide = 512;
  /// <summary>
  /// Passed to IsOpaque as the cut-off for a pixel to count as opaque.
  /// </summary>
  private const float AlphaThreshold = 0.02f;
  /// <summary>
  /// Simplification tolerance, in raster pixels, for outer contours. Holes use the looser value
  /// below.
  /// </summary>
  private const float ContourEpsilonPixels = 1.25f;
  private const float HoleContourEpsilonPixels = 6f;
  private const int AlgorithmVersion = 2;
  private static readonly string GeometryEngineVersion =
    Godot.Engine.GetVersionInfo()["string"].AsString();

  /// <summary>
  /// Writes every tuning constant and the Godot version string after a leading literal 1, so the
  /// byte key changes when any of them changes. Reordering or adding writes also changes the key.
  /// </summary>
  internal static void WriteAlgorithmKey(System.IO.BinaryWriter writer)
  {
    writer.Write(1);
    writer.Write(AlgorithmVersion);
    writer.Write(GeometryEngineVersion);
    writer.Write(AlphaAnalysisMaxSide);
    writer.Write(HoleAnalysisMaxSide);
    writer.Write(AlphaThreshold);
    writer.Write(ContourEpsilonPixels);
    writer.Write(HoleContourEpsilonPixels);
  }

  /// <summary>
  /// Keyed by part choice plus the optional size preset, so sized copies of one part get separate
  /// entries. EntryFor clears it when PartCatalog.Generation moves.
  /// </summary>
  private readonly Dictionary<(PartChoice, (double w, double h)?), CacheEntry> _cache = new();
  private int _catalogGeneration = -1;
  /// <summary>
  /// Shared only while a decode batch is open. It is emptied, with each image disposed, when the
  /// outermost batch ends.
  /// </summary>
  private static readonly Dictionary<Texture2D, Image> DecodedImages = new();
  /// <summary>
  /// Weakly keyed on the texture, so a cached entry does not keep its texture alive. It is cleared
  /// on a catalogue generation change.
  /// </summary>
  private static readonly ConditionalWeakTable<Texture2D, Vector2[][]> TextureRegions = new();
  private static int _textureGeneration = -1;
  /// <summary>
  /// Nesting depth of open batches. ImageFor shares decoded images only while this is above zero.
  /// </summary>
  private static int _decodeBatchDepth;

  /// <summary>
  /// Carries no state, so each Dispose decrements the shared depth once. Only the Dispose that
  /// brings it to zero releases the images.
  /// </summary>
  internal readonly struct DecodeBatch : IDisposable
  {
    public void Dispose()
    {
      if (--_decodeBatchDepth != 0)
        return;
      foreach (var image in DecodedImages.Values)
        image?.Dispose();

      DecodedImages.Clear();
    }
  }

  /// <summary>
  /// Either field may stay null. Hull is null when there are too few outline points, and Mask is
  /// null when no opaque region was found.
  /// </summary>
  internal sealed class CacheEntry
  {
    public IReadOnlyList<Vec2D>? Hull;
    public PartAlphaMask? Mask;
  }

  internal static DecodeBatch BeginDecodeBatch()
  {
    _decodeBatchDepth++;
    return default;
  }

  public static readonly PartAlphaSilhouettes Instance = new();

  /// <summary>Incremented when cached geometry is discarded after a catalogue rebuild.</summary>
  public int Version { get; private set; }

  public IReadOnlyList<Vec2D>? TryGet(string catalogId)
    => EntryFor(catalogId).Hull;

  public PartAlphaMask? TryGetMask(string catalogId)
    => EntryFor(catalogId).Mask;

  public IReadOnlyList<Vec2D>? TryGet(PartDef def) => EntryFor(def).Hull;

  public PartAlphaMask? TryGetMask(PartDef def) => EntryFor(def).Mask;

  /// <summary>
  /// An unknown id yields a fresh empty entry that is not cached.
  /// </summary>
  private CacheEntry EntryFor(string catalogId)
  {
    var def = PartCatalog.TryById(catalogId);
    return def == null ? new CacheEntry() : EntryFor(def);
  }

  /// <summary>
  /// The generation check runs before any lookup, so stale entries are never served. Version goes
  /// up once per rebuild. Empty results are cached too, so a failed analysis is not repeated.
  /// </summary>
  private CacheEntry EntryFor(PartDef def)
  {
    if (_catalogGeneration != PartCatalog.Generation)
    {
      _cache.Clear();
      _catalogGeneration = PartCatalog.Generation;
      Version++;
    }

    var key = (PartChoice.From(def), def.SizePreset);
    if (_cache.TryGetValue(key, out var cached))
      return cached;

    // Returns null for ids that are not rock variants, which lets ??= fall through to a full
    // analysis.
    var result = !def.IsResolved ? ScaledRockVariant(def.Id) : null;
    result ??= Compute(def);
    _cache[key] = result;
    return result;
  }

  // Rock scales uniformly, so its variants derive their alpha geometry from
  // the base asset rather than each reconstructing it from the masked texture.
  private CacheEntry? ScaledRockVariant(string catalogId)
  {
    if (!RockVariant.TryParse(catalogId, out var baseId, out _, out _))
      return null;

    var def = PartCatalog.TryById(catalogId);
    var baseDef = PartCatalog.TryById(baseId);
    // Tiled bases are excluded because their tile counts depend on size, so they do not scale
    // uniformly. A zero base width would divide by zero below.
    if (def == null || baseDef == null
      || baseDef.TextureCellSize != null || baseDef.Width <= 0)
      return null;

    // For example, a 3 m variant of a 1.5 m base gives k = 2, which doubles every hull point,
    // region, hole and hole bound. The winding flags are reused because uniform positive scaling
    // keeps winding.
    var k = def.Width / baseDef.Width;
    // Goes through the cached path, so the base entry is computed once and stored under its own
    // key.
    var baseEntry = EntryFor(baseId);
    var entry = new CacheEntry();
    if (baseEntry.Hull is { } hull)
    {
      var points = new Vec2D[hull.Count];
      for (var i = 0; i < points.Length; i++)
        points[i] = hull[i] * k;

      entry.Hull = points;
    }

    if (baseEntry.Mask is { } baseMask)
    {
      var holeBounds = new Rect2[baseMask.HoleBounds.Length];
      for (var i = 0; i < holeBounds.Length; i++)
        holeBounds[i] = new Rect2(
          baseMask.HoleBounds[i].Position * (float)k,
          baseMask.HoleBounds[i].Size * (float)k);

      entry.Mask = new PartAlphaMask(
        Scale(baseMask.Regions, (float)k),
        baseMask.KeepLeft,
        Scale(baseMask.Holes, (float)k),
        baseMask.HoleKeepLeft,
        holeBounds);
    }

    return entry;
  }

  /// <summary>
  /// Returns new arrays and leaves the input polygons untouched.
  /// </summary>
  private static Vector2[][] Scale(Vector2[][] polygons, float k)
  {
    var scaled = new Vector2[polygons.Length][];
    for (var p = 0; p < polygons.Length; p++)
    {
      var points = new Vector2[polygons[p].Length];
      for (var i = 0; i < points.Length; i++)
        points[i] = polygons[p][i] * k;

      scaled[p] = points;
    }

    return scaled;
  }

  /// <summary>
  /// Baked geometry, when present for these inputs, is used instead of live pixel analysis.
  /// </summary>
  private static CacheEntry Compute(PartDef def)
  {
    var inputs = PartAlphaInputs.For(def);
    return inputs == null
      ? new CacheEntry()
      : (PartAlphaBakedCache.TryGet(inputs, out var baked) ? baked : Compute(inputs));
  }

  /// <summary>
  /// Main art smaller than 2x2 counts as absent, and with no deploy art an empty entry results.
  /// Without a main image, the raster size comes from metres at 64 px each, so a 1.5 m x 0.5 m part
  /// gives 96x32. With an image, MainRegion crops it: a 1024 px wide texture with region width 0.25
  /// gives 256.
  /// </summary>
  internal static CacheEntry Compute(PartAlphaInputs inputs)
  {
    var entry = new CacheEntry();
    var def = inputs.Definition;
    using var mainImage = ImageFor(inputs.MainTexture);
    if ((mainImage is null || mainImage.GetWidth() < 2 || mainImage.GetHeight() < 2)
      && !inputs.HasDeployArt)
      return entry;

    var region = inputs.MainRegion;
    var sourceWidth = mainImage is null
      ? Math.Max(2, (int)Math.Round(def.Width * 64d))
      : Math.Max(2, (int)Math.Round(mainImage.GetWidth() * region.Size.X));
    var sourceHeight = mainImage is null
      ? Math.Max(2, (int)Math.Round(def.Height * 64d))
      : Math.Max(2, (int)Math.Round(mainImage.GetHeight() * region.Size.Y));
    var scale = Math.Min(1d, AlphaAnalysisMaxSide / (double)Math.Max(sourceWidth, sourceHeight));
    var width = Math.Max(2, (int)Math.Round(sourceWidth * scale));
    var height = Math.Max(2, (int)Math.Round(sourceHeight * scale));

    // Each layer only sets bits, so the final mask is the union of every opaque pixel from every
    // layer.
    var raster = new PartAlphaRaster(width, height);
    if (mainImage is not null)
      AddImageAlpha(raster, mainImage, new Rect2(0, 0, 1, 1), width, height, region);

    if (inputs.RotorTexture is not null)
      AddTextureAlpha(raster, inputs.RotorTexture, inputs.RotorRect, width, height);

    // Fixed pieces are placed by their quad pose in metres rather than by a raster fraction.
    foreach (var piece in inputs.FixedPieces)
      using (var pieceImage = ImageFor(piece.Texture))
        if (pieceImage is not null)
          AddQuadAlpha(raster, pieceImage, piece.Pose, def, width, height);

    // For tiled art, the traced image is treated as one tile and each convex part is repeated
    // tilesX by tilesY times. For example, a height of 2 m is 10 cells of 0.2 m, and with
    // tiling.Item2 = 2 that gives 5 rows.
    var tilesX = 1;
    var tilesY = 1;
    if (def.TextureCellSize is { } tiling)
    {
      const double metresPerCell = 0.2;
      tilesX = PartTextureTiling.HorizontalTiles(def);
      tilesY = Math.Max(1, (int)Math.Round(def.Height / metresPerCell / tiling.Item2));
    }

    using var bitmap = raster.ToBitmap();
    return Analyze(bitmap, width, height, def.Width, def.Height, tilesX, tilesY);
  }

  /// <summary>
  /// A fully transparent or fully opaque bitmap yields an empty entry. Otherwise the mask is grown
  /// by one pixel before tracing.
  /// </summary>
  private static CacheEntry Analyze(
    Bitmap bitmap, int width, int height, double authoredWidth, double authoredHeight,
    int tilesX = 1, int tilesY = 1)
  {
    var entry = new CacheEntry();
    var opaqueBits = bitmap.GetTrueBitCount();
    if (opaqueBits == 0 || opaqueBits == (long)width * height)
      return entry;

    bitmap.GrowMask(1, new Rect2I(0, 0, width, height));
    var contours = bitmap.OpaqueToPolygons(
      new Rect2I(0, 0, width, height), ContourEpsilonPixels);
    if (contours.Count == 0)
      return entry;

    var regions = new List<Vector2[]>();
    var orientations = new List<bool>();
    var holes = new List<Vector2[]>();
    var holeOrientations = new List<bool>();
    var hullPoints = new List<Vector2>();
    // Only outer contours are smoothed. Each convex piece gets a shoelace sum (twice its signed
    // area), and its flag is true when that sum is non-negative. A pixel maps to metres as (tx +
    // px/w)*W/tilesX - W/2: with W = 2 and tilesX = 2, pixel 0 of tile 1 lands at 0. Hull points
    // come from region vertices only.
    void AddContour(
      Vector2[] contour, bool isHole, int sourceWidth, int sourceHeight)
    {
      if (contour.Length < 3)
        return;

      if (!isHole)
        contour = SmoothContour(contour, 2);

      var convexParts = Geometry2D.DecomposePolygonInConvex(contour);
      for (var part = 0; part < convexParts.Count; part++)
      {
        var convex = convexParts[part];
        if (convex.Length < 3)
          continue;

        double cross = 0;
        for (var i = 0; i < convex.Length; i++)
        {
          var a = convex[i];
          var b = convex[(i + 1) % convex.Length];
          cross += a.X * b.Y - b.X * a.Y;
        }

        for (var ty = 0; ty < tilesY; ty++)
          for (var tx = 0; tx < tilesX; tx++)
          {
            var tile = new Vector2[convex.Length];
            for (var v = 0; v < convex.Length; v++)
            {
              var p = convex[v];
              tile[v] = new Vector2(
                (float)((tx + p.X / sourceWidth) * authoredWidth / tilesX
                  - authoredWidth * 0.5),
                (float)((ty + p.Y / sourceHeight) * authoredHeight / tilesY
                  - authoredHeight * 0.5));
              if (!isHole)
                hullPoints.Add(tile[v]);
            }

            if (isHole)
            {
              holes.Add(tile);
              holeOrientations.Add(cross >= 0);
            }
            else
            {
              regions.Add(tile);
              orientations.Add(cross >= 0);
            }
          }
      }
    }

    for (var c = 0; c < contours.Count; c++)
      AddContour(contours[c], false, width, height);

    // The hole raster scale is relative to the analysis raster. Its size is passed to AddContour
    // so that holes normalise to the same metres.
    var scale = Math.Min(1d, HoleAnalysisMaxSide / (double)Math.Max(width, height));
    var holeWidth = Math.Max(2, (int)Math.Round(width * scale));
    var holeHeight = Math.Max(2, (int)Math.Round(height * scale));
    using var inverseBitmap = PartAlphaRaster.Inverse(bitmap, holeWidth, holeHeight);
    var holeContours = inverseBitmap.OpaqueToPolygons(
      new Rect2I(0, 0, holeWidth, holeHeight), HoleContourEpsilonPixels);
    for (var c = 0; c < holeContours.Count; c++)
    {
      var rawHole = holeContours[c];
      // A transparent area reaching the raster edge is outside space, not an enclosed hole.
      if (TouchesBoundary(rawHole, holeWidth, holeHeight))
        continue;

      AddContour(rawHole, true, holeWidth, holeHeight);
    }

    // Holes are kept only when at least one opaque region exists.
    if (regions.Count > 0)
    {
      var holeBounds = new Rect2[holes.Count];
      for (var i = 0; i < holes.Count; i++)
        holeBounds[i] = BoundsOf(holes[i]);

      entry.Mask = new PartAlphaMask(
        regions.ToArray(), orientations.ToArray(),
        holes.ToArray(), holeOrientations.ToArray(), holeBounds);
    }

    if (hullPoints.Count < 3)
      return entry;

    // Godot returns the hull closed, with the first point repeated at the end. Fewer than four
    // entries therefore means fewer than three distinct points.
    var hull = Geometry2D.ConvexHull(hullPoints.ToArray());
    if (hull.Length < 4)
      return entry;

    // Drops the repeated closing point and negates Y to turn raster-down coordinates into upward
    // Vec2D.
    var outline = new Vec2D[hull.Length - 1];
    for (var i = 0; i < outline.Length; i++)
    {
      var point = hull[i];
      outline[i] = new Vec2D(point.X, -point.Y);
    }

    entry.Hull = outline;
    return entry;
  }

  /// <summary>
  /// The cache is cleared whenever the catalogue generation changes, and baked regions are
  /// preferred over analysing pixels.
  /// </summary>
  internal static Vector2[][] RegionsForTexture(Texture2D texture)
  {
    if (_textureGeneration != PartCatalog.Generation)
    {
      TextureRegions.Clear();
      _textureGeneration = PartCatalog.Generation;
    }

    if (TextureRegions.TryGetValue(texture, out var cached))
      return cached;

    if (PartAlphaBakedCache.TryGet(texture, out var baked))
    {
      TextureRegions.AddOrUpdate(texture, baked);
      return baked;
    }

    var computed = ComputeTextureRegions(texture);
    TextureRegions.AddOrUpdate(texture, computed);
    return computed;
  }

  /// <summary>
  /// Analyses the whole texture with an authored size of 1x1, so region coordinates fall within
  /// -0.5..0.5 before RegionsFromMask converts them.
  /// </summary>
  internal static Vector2[][] ComputeTextureRegions(Texture2D texture)
  {
    using var _ = PerfProbe.Measure("PartAlpha.TextureAnalysis");
    using var image = ImageFor(texture);
    if (image == null)
      return Array.Empty<Vector2[]>();

    var scale = Math.Min(1d, AlphaAnalysisMaxSide
      / (double)Math.Max(image.GetWidth(), image.GetHeight()));
    var width = Math.Max(2, (int)Math.Round(image.GetWidth() * scale));
    var height = Math.Max(2, (int)Math.Round(image.GetHeight() * scale));
    var raster = new PartAlphaRaster(width, height);
    AddImageAlpha(raster, image, new Rect2(0, 0, 1, 1), width, height);
    using var bitmap = raster.ToBitmap();
    return bitmap.GetTrueBitCount() == 0
      ? Array.Empty<Vector2[]>()
      : ScorchOverlayMesh.RegionsFromMask(
        Analyze(bitmap, width, height, 1, 1).Mask, 1f, 1f, 1f, 1f).ToArray();
  }

  /// <summary>
  /// Outside a batch, every call decodes afresh. Inside one, each texture is decoded once and
  /// callers get a duplicate, so their using-disposal never frees the shared image. A null decode
  /// is cached too and not retried within the batch.
  /// </summary>
  private static Image? ImageFor(Texture2D texture)
  {
    if (texture == null)
      return null;

    if (_decodeBatchDepth == 0)
      return ReadImage(texture);

    // Rotor, fixed pieces and main art may share one texture.
    if (!DecodedImages.TryGetValue(texture, out var image))
    {
      image = ReadImage(texture);
      DecodedImages.Add(texture, image);
    }

    return image == null ? null : (Image)image.Duplicate(false);
  }

  private static Image? ReadImage(Texture2D texture)
  {
    using var _ = PerfProbe.Measure("PartAlpha.ReadbackDecode");
    return TextureReadback.ReadLevelZero(texture, preferCompressed: false);
  }

  private static void AddTextureAlpha(
    PartAlphaRaster target, Texture2D texture, Rect2 destinationFraction,
    int targetWidth, int targetHeight)
  {
    using var image = ImageFor(texture);
    if (image is null || image.GetWidth() <= 0 || image.GetHeight() <= 0)
      return;

    AddImageAlpha(target, image, destinationFraction, targetWidth, targetHeight);
  }

  /// <summary>
  /// The destination fraction is floored and ceiled to pixels, so partly covered pixels are
  /// included. Each target pixel centre samples the nearest source pixel inside the crop. For
  /// example, with cropWidth 256 and outputWidth 100, the first column reads 0.5*256/100 = 1.28,
  /// which truncates to source x 1.
  /// </summary>
  private static void AddImageAlpha(
    PartAlphaRaster target, Image source, Rect2 destinationFraction,
    int targetWidth, int targetHeight, Rect2? sourceFraction = null)
  {
    var left = Math.Clamp((int)Math.Floor(destinationFraction.Position.X * targetWidth), 0, targetWidth);
    var top = Math.Clamp((int)Math.Floor(destinationFraction.Position.Y * targetHeight), 0, targetHeight);
    var right = Math.Clamp((int)Math.Ceiling(destinationFraction.End.X * targetWidth), 0, targetWidth);
    var bottom = Math.Clamp((int)Math.Ceiling(destinationFraction.End.Y * targetHeight), 0, targetHeight);
    var outputWidth = right - left;
    var outputHeight = bottom - top;
    if (outputWidth <= 0 || outputHeight <= 0)
      return;

    var src = new PartAlphaRaster.Source(source);
    var crop = sourceFraction ?? new Rect2(0, 0, 1, 1);
    var cropLeft = (double)crop.Position.X * src.Width;
    var cropTop = (double)crop.Position.Y * src.Height;
    var cropWidth = (double)crop.Size.X * src.Width;
    var cropHeight = (double)crop.Size.Y * src.Height;
    for (var y = top; y < bottom; y++)
    {
      var sourceY = Math.Clamp((int)(cropTop + (y - top + 0.5) * cropHeight
        / outputHeight), 0, src.Height - 1);
      for (var x = left; x < right; x++)
      {
        var sourceX = Math.Clamp((int)(cropLeft + (x - left + 0.5) * cropWidth
          / outputWidth), 0, src.Width - 1);
        if (src.IsOpaque(sourceX, sourceY, AlphaThreshold))
          target.SetBit(x, y, true);
      }
    }
  }

  /// <summary>
  /// The sampled area is the parallelogram TopLeft + u*edgeU + v*edgeV. BottomRight only widens the
  /// pixel bounds. Quad coordinates are metres centred on the part, mapped to pixels by adding 0.5
  /// after dividing by the part size.
  /// </summary>
  private static void AddQuadAlpha(
    PartAlphaRaster target, Image source, in DeployableGeometry.ResolvedPiece piece,
    PartDef def, int targetWidth, int targetHeight)
  {
    if (def.Width <= 0 || def.Height <= 0)
      return;

    var minX = Math.Min(Math.Min(piece.TopLeft.X, piece.TopRight.X),
      Math.Min(piece.BottomRight.X, piece.BottomLeft.X));
    var maxX = Math.Max(Math.Max(piece.TopLeft.X, piece.TopRight.X),
      Math.Max(piece.BottomRight.X, piece.BottomLeft.X));
    var minY = Math.Min(Math.Min(piece.TopLeft.Y, piece.TopRight.Y),
      Math.Min(piece.BottomRight.Y, piece.BottomLeft.Y));
    var maxY = Math.Max(Math.Max(piece.TopLeft.Y, piece.TopRight.Y),
      Math.Max(piece.BottomRight.Y, piece.BottomLeft.Y));
    var left = Math.Clamp((int)Math.Floor((minX / def.Width + 0.5) * targetWidth), 0, targetWidth);
    var right = Math.Clamp((int)Math.Ceiling((maxX / def.Width + 0.5) * targetWidth), 0, targetWidth);
    var top = Math.Clamp((int)Math.Floor((minY / def.Height + 0.5) * targetHeight), 0, targetHeight);
    var bottom = Math.Clamp((int)Math.Ceiling((maxY / def.Height + 0.5) * targetHeight), 0, targetHeight);

    var edgeU = piece.TopRight - piece.TopLeft;
    var edgeV = piece.BottomLeft - piece.TopLeft;
    var denominator = edgeU.X * edgeV.Y - edgeU.Y * edgeV.X;
    // A near-zero determinant means a degenerate quad with no solvable u, v.
    if (Math.Abs(denominator) < 1e-12)
      return;

    var src = new PartAlphaRaster.Source(source);
    for (var y = top; y < bottom; y++)
    {
      var worldY = ((y + 0.5) / targetHeight - 0.5) * def.Height;
      for (var x = left; x < right; x++)
      {
        var worldX = ((x + 0.5) / targetWidth - 0.5) * def.Width - piece.TopLeft.X;
        var localY = worldY - piece.TopLeft.Y;
        // Cramer's rule inverts the 2x2 edge matrix to get this pixel centre's position in the
        // piece's unit square.
        var u = (worldX * edgeV.Y - localY * edgeV.X) / denominator;
        var v = (edgeU.X * localY - edgeU.Y * worldX) / denominator;
        if (u < 0 || u > 1 || v < 0 || v > 1)
          continue;

        // Mirrored art reads the source right to left.
        if (piece.MirroredArt)
          u = 1 - u;

        var sourceX = Math.Clamp((int)(u * src.Width), 0, src.Width - 1);
        var sourceY = Math.Clamp((int)(v * src.Height), 0, src.Height - 1);
        if (src.IsOpaque(sourceX, sourceY, AlphaThreshold))
          target.SetBit(x, y, true);
      }
    }
  }

  internal static Rect2 BoundsOf(Vector2[] polygon)
  {
    var min = polygon[0];
    var max = polygon[0];
    for (var i = 1; i < polygon.Length; i++)
    {
      min = min.Min(polygon[i]);
      max = max.Max(polygon[i]);
    }

    return new Rect2(min, max - min);
  }

  /// <summary>
  /// A point within half a pixel of any raster edge counts as touching it.
  /// </summary>
  private static bool TouchesBoundary(Vector2[] polygon, int width, int height)
  {
    for (var i = 0; i < polygon.Length; i++)
    {
      var point = polygon[i];
      if (point.X <= 0.5f || point.Y <= 0.5f
        || point.X >= width - 0.5f || point.Y >= height - 0.5f)
        return true;
    }

    return false;
  }

  /// <summary>
  /// Each pass replaces a vertex with 1/8 of each neighbour plus 3/4 of itself. Vertices are kept
  /// where the angle is under 120 degrees (cosine above -0.5) and an adjacent edge is longer than
  /// 12 px. A zero-length edge gives cosine -1 and is treated as straight. Contours under four
  /// points are returned unchanged.
  /// </summary>
  private static Vector2[] SmoothContour(Vector2[] source, int passes)
  {
    if (source.Length < 4 || passes <= 0)
      return source;

    var current = source;
    for (var pass = 0; pass < passes; pass++)
    {
      var next = new Vector2[current.Length];
      for (var i = 0; i < current.Length; i++)
      {
        var previous = current[(i + current.Length - 1) % current.Length];
        var point = current[i];
        var following = current[(i + 1) % current.Length];
        var toPrevious = previous - point;
        var toFollowing = following - point;
        var previousLength = toPrevious.Length();
        var followingLength = toFollowing.Length();
        var cornerCosine = previousLength > 1e-5f && followingLength > 1e-5f
          ? toPrevious.Dot(toFollowing) / (previousLength * followingLength)
          : -1f;
        var isCorner = cornerCosine > -0.5f && Math.Max(
          previousLength, followingLength) > 12f;
        next[i] = isCorner
          ? point
          : previous * 0.125f + point * 0.75f + following * 0.125f;
      }

      current = next;
    }

    return current;
  }
}

public static class PartArtKey
{
  /// <summary>
  /// Yields just the id without a configuration, or "id|config:X" with one.
  /// </summary>
  public static string DefaultFor(string id, string? configuration)
    => configuration == null ? id : $"{id}|config:{configuration}";

  /// <summary>Artwork identity for one configuration and derived size.</summary>
  public static string For(PartDef def)
  {
    // A fairing half is keyed by its full fairing definition.
    def = FairingHalves.FullDefOf(def) ?? def;
    if (!def.IsResolved)
      return DefaultFor(def.Id, def.VariantKey);

    var baseDef = PartCatalog.TryById(def.Id);
    if (baseDef == null)
      return DefaultFor(def.Id, def.VariantKey);

    // A matching variant's own definition, when it has one, supplies the listed sizes.
    var artDef = baseDef; // Configurations may replace the surface art.
    if (def.VariantKey != null)
      foreach (var variant in baseDef.Variants)
        if (variant.Key == def.VariantKey)
        {
          artDef = variant.Definition ?? baseDef;
          break;
        }

    // A size suffix is added only when the size matches a listed art size within 1e-6. "R" with
    // the invariant culture gives the same text on every locale.
    var (width, height) = def.SizePreset ?? (def.Width, def.Height);
    foreach (var size in artDef.Sizes)
      if (Math.Abs(size.Width - width) <= 1e-6 && Math.Abs(size.Height - height) <= 1e-6)
        return DefaultFor(def.Id, def.VariantKey)
          + "|size:" + size.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
          + "x" + size.Height.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    return DefaultFor(def.Id, def.VariantKey);
  }

  /// <summary>
  /// Parts the catalogue cannot resolve fall back to their raw catalogue id.
  /// </summary>
  public static string For(GridPart part)
    => PartCatalog.Resolve(part) is { } derived ? For(derived) : part.CatalogId;
}

internal static class PartSeamOverlap
{
  /// <summary>Overlap added on each side of a part's art, in metres.</summary>
  public const float Metres = 0.0001f;

  /// <summary>Joint mechanisms keep their stable mount origins exactly.</summary>
  public static bool Fits(PartDef def)
    => def.Deploy is not { Pieces: { Count: > 0 } } && def.JointKind == JointKind.Weld
    && def.Crew is not { OpenSeat: true };

  /// <summary>
  /// Expands a rectangle centred on the origin by <see cref="Metres"/> on each side.
  /// Use <see cref="ScaleAbout"/> when the origin is not the rectangle centre.
  /// </summary>
  public static Transform2D Scale(float widthMetres, float heightMetres)
  {
    // Written as !(x > 0) so that NaN sizes also return identity.
    if (!(widthMetres > 0f) || !(heightMetres > 0f))
      return Transform2D.Identity;

    // For a 2 m width, the factor is 1 + 0.0002/2 = 1.0001, which widens each side by 0.0001 m.
    return new Transform2D(
      new Vector2(1f + 2f * Metres / widthMetres, 0f),
      new Vector2(0f, 1f + 2f * Metres / heightMetres),
      Vector2.Zero);
  }

  /// <summary>Expands a rectangle about its own centre.</summary>
  public static Transform2D ScaleAbout(Rect2 rectMetres)
  {
    var scaled = Scale(rectMetres.Size.X, rectMetres.Size.Y);
    var center = rectMetres.GetCenter();
    // The translation c - s*c keeps the rectangle centre fixed under the scale.
    return new Transform2D(scaled.X, scaled.Y,
      center - new Vector2(scaled.X.X * center.X, scaled.Y.Y * center.Y));
  }
}
