/*
 * Builds and draws a repeatable starfield as one textured mesh behind everything else. _Ready
 * bakes a small atlas of white star kernels, with eight prominence columns in a plain row and a
 * spiked row. _Draw builds a square sheet of quads once per viewport size. Each quad's position,
 * magnitude and colour come from hashing grid cells, and it samples the atlas tile for its
 * prominence. _Process watches the viewport size and drops the cached mesh when it changes.
 * Callers place the sheet through one of the two camera-frame methods, which only move, scale or
 * rotate the node.
 */
using System;
using Godot;
using Godot.Collections;
using GarleZa.Core.Maths;
using GodotColor = Godot.Color;
using Vector2I = Godot.Vector2I;

namespace GarleZa.Engine;

/// <summary>
/// Deterministic background starfield drawn behind the scene. The node sits at
/// the view's centre and follows the camera's scale and rotation.
///
///   Stars: a hashed grid of cells, each holding at most one star whose
///          magnitude follows a power-law count and whose tint follows a
///          black-body temperature.
///   Clusters: a coarser hashed grid scatters small elliptical clumps with a
///          dense, slightly brighter core.
///
/// All stars are baked into one mesh textured by a small kernel atlas.</summary>
public partial class StarfieldVisual : Node2D
{
    /// <summary>
    /// Magnitude range of the ordinary grid. SampleMagnitude maps a unit sample onto it, and
    /// StarProminence maps it onto [0, 1].
    /// </summary>
    private const double BrightestMagnitude = -1.0;
    private const double FaintestMagnitude = 7.1;
    /// <summary>
    /// Exponent per magnitude in the cumulative count law used by SampleMagnitude.
    /// </summary>
    private const double MagnitudeCountSlope = 0.34;
    private const int ClusterCellSize = 460;
    private const float ClusterDensity = 0.13f;
    /// <summary>
    /// Stars at or brighter than this magnitude are drawn from the spiked atlas row. In clusters
    /// the same value is also the most a star is brightened at the centre.
    /// </summary>
    private const double DiffractionMagnitude = 0.35;
    /// <summary>
    /// The atlas is KernelBinCount tiles wide and KernelAtlasRows tiles high, each KernelTileSize
    /// pixels square. Kernel centres sit 16 px into each tile.
    /// </summary>
    private const int KernelBinCount = 8;
    private const int KernelTileSize = 32;
    private const int KernelAtlasRows = 2;
    private const uint StarfieldSeed = 0x52465332;
    public const float MinStarVisibility = 0.03f;
    private ArrayMesh? _starMesh;
    private Texture2D? _kernelAtlas;
    /// <summary>
    /// Sheet size the cached mesh was built for. Zero until the first build, so the first _Process
    /// or _Draw always sees a mismatch.
    /// </summary>
    private Vector2I _meshSize = Vector2I.Zero;

    /// <summary>
    /// Star grid pitch in pixels, and the chance that a cell holds a star. UnitFloat stays below 1,
    /// so a Density of 1 or more fills every cell.
    /// </summary>
    public int CellSize { get; set; } = 28;
    public float Density { get; set; } = 0.72f;

    /// <summary>Follows the world camera: the sky is centred on it and scaled
    /// by the inverse of its zoom, without rotation.</summary>
    public void SetWorldCameraFrame(Vector2 cameraPosition, double effectiveZoom)
    {
        // The clamp keeps a zero or negative zoom from dividing by zero. Such a zoom yields a very
        // large scale instead. For example, a zoom of 2 gives a scale of 0.5.
        float depth = (float)(1.0 / Math.Max(effectiveZoom, double.Epsilon));
        SetCameraFrame(cameraPosition, depth, 0.0f);
    }

    /// <summary>Centres the sky in the viewport at unit scale, turned against
    /// the camera's rotation.</summary>
    public void SetScreenCameraFrame(Vector2 viewportSize, float cameraRotation)
    {
        SetCameraFrame(viewportSize * 0.5f, 1f, -cameraRotation);
    }

    /// <summary>
    /// Writes each transform property only when its value differs, so an unchanged frame leaves the
    /// node untouched.
    /// </summary>
    private void SetCameraFrame(Vector2 position, float scale, float rotation)
    {
        if (Position != position)
        {
            Position = position;
        }

        var scaleVector = new Vector2(scale, scale);
        if (Scale != scaleVector)
        {
            Scale = scaleVector;
        }

        if (Rotation != rotation)
        {
            Rotation = rotation;
        }
    }

    public override void _Ready()
    {
        // -4096 with absolute z-ordering is the lowest z-index Godot accepts, which keeps the sky
        // under every other canvas item. Linear filtering smooths the atlas when the node is
        // scaled.
        ZIndex = -4096;
        ZAsRelative = false;
        TextureFilter = TextureFilterEnum.Linear;
        _kernelAtlas = BuildKernelAtlas();
    }

    public override void _Process(double delta)
    {
        // Runs every frame but costs only a size comparison. A rebuild is queued only when the
        // sheet size differs from the cached one.
        if (SheetSize(GetViewportRect().Size) == _meshSize)
        {
            return;
        }

        // The viewport changed size: drop the cached mesh and redraw.
        _starMesh = null;
        QueueRedraw();
    }

    /// <summary>
    /// Returns a square side equal to the rounded-up viewport diagonal. For example, 1920×1080 has
    /// a diagonal of about 2202.9, which gives a 2203×2203 sheet.
    /// </summary>
    private static Vector2I SheetSize(Vector2 view)
    {
        int circumscribedDimension = Mathf.CeilToInt(view.Length());
        return new Vector2I(circumscribedDimension, circumscribedDimension);
    }

    public override void _Draw()
    {
        Vector2 size = GetViewportRect().Size;
        // A zero-sized viewport draws nothing and leaves any cached mesh in place.
        if (size.X <= 0.0f || size.Y <= 0.0f)
        {
            return;
        }

        // Cache a square sheet as wide as the viewport's diagonal so every
        // rotation stays covered; only a change of viewport size rebuilds it.
        Vector2I sheetSize = SheetSize(size);
        if (_starMesh is null || _meshSize != sheetSize)
        {
            _starMesh = BuildStarMesh(sheetSize);
            _meshSize = sheetSize;
        }

        // The atlas is null until _Ready has run, so nothing is drawn before then.
        if (_starMesh is null || _kernelAtlas is null)
        {
            return;
        }

        DrawMesh(_starMesh, _kernelAtlas);
    }

    /// <summary>
    /// Star positions are centred on the node's origin, spanning about ±size/2. That is why the
    /// node's Position acts as the sky's centre.
    /// </summary>
    private ArrayMesh BuildStarMesh(Vector2I size)
    {
        // A capacity hint only: four vertices and six indices per estimated star, with a floor of
        // 64. The lists grow past it if needed.
        int estimatedStars = Math.Max(64, (size.X * size.Y * 4) / (5 * CellSize * CellSize));
        var vertices = new System.Collections.Generic.List<Vector2>(estimatedStars * 4);
        var uvs = new System.Collections.Generic.List<Vector2>(estimatedStars * 4);
        var colors = new System.Collections.Generic.List<GodotColor>(estimatedStars * 4);
        var indices = new System.Collections.Generic.List<int>(estimatedStars * 6);

        // Cells, colours and jitter are derived from hashes, so the sheet is
        // the same every time it is rebuilt.
        var halfWidth = size.X * 0.5;
        var halfHeight = size.Y * 0.5;
        // Covers the sheet plus one extra cell on each side. For a 1000 px sheet with 28 px cells
        // this is cells -19 to 19 on each axis.
        int minCellX = (int)Math.Floor((-halfWidth - CellSize) / CellSize);
        int maxCellX = (int)Math.Ceiling((halfWidth + CellSize) / CellSize);
        int minCellY = (int)Math.Floor((-halfHeight - CellSize) / CellSize);
        int maxCellY = (int)Math.Ceiling((halfHeight + CellSize) / CellSize);
        for (int cellY = minCellY; cellY <= maxCellY; cellY++)
        {
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                // Each property reads its own hash stream of the same cell: 0 for presence, 1–2
                // for jitter, 3 for magnitude and 4 for temperature. The properties therefore vary
                // independently, and the same cell always gives the same star.
                if (UnitFloat(HashCell(cellX, cellY, 0)) <= Density)
                {
                    // Jitter within the middle of the cell; stars up to 8 px
                    // outside the sheet are kept so their kernels reach the edge.
                    float jitterX = 0.1f + 0.8f * UnitFloat(HashCell(cellX, cellY, 1));
                    float jitterY = 0.1f + 0.8f * UnitFloat(HashCell(cellX, cellY, 2));
                    // Jitter keeps each star between 10% and 90% across its cell, so neighbouring
                    // stars are never closer than 0.2 of a cell.
                    float x = (float)((cellX + jitterX) * CellSize);
                    float y = (float)((cellY + jitterY) * CellSize);
                    if (x >= -halfWidth - 8.0 && y >= -halfHeight - 8.0
                        && x < halfWidth + 8.0 && y < halfHeight + 8.0)
                    {
                        // Magnitude drives both alpha, through DisplayIntensity, and chroma,
                        // through VisibleStarColor. Brighter stars are therefore both more opaque
                        // and more tinted.
                        double magnitude = SampleMagnitude(UnitFloat(HashCell(cellX, cellY, 3)));
                        var temperature = SampleTemperatureKelvin(
                            UnitFloat(HashCell(cellX, cellY, 4)));
                        float intensity = DisplayIntensity(magnitude);
                        var tint = VisibleStarColor(temperature, magnitude);
                        AppendStar(vertices, uvs, colors, indices, x, y, tint, intensity, magnitude);
                    }
                }
            }
        }

        // Sparse elliptical clusters on a coarser grid.
        AppendClusters(vertices, uvs, colors, indices, halfWidth, halfHeight);

        var arrays = new Godot.Collections.Array();
        // Unused array slots stay null, which Godot treats as an absent attribute. Only vertex,
        // UV, colour and index data are supplied.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colors.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// Uses cells of ClusterCellSize pixels with their own hash streams, 20–27 per cell and 40 and
    /// up per star. Cluster placement is therefore independent of the ordinary grid even where the
    /// lattice coordinates coincide.
    /// </summary>
    private static void AppendClusters(
        System.Collections.Generic.List<Vector2> vertices,
        System.Collections.Generic.List<Vector2> uvs,
        System.Collections.Generic.List<GodotColor> colors,
        System.Collections.Generic.List<int> indices,
        double halfWidth,
        double halfHeight)
    {
        int minCellX = (int)Math.Floor((-halfWidth - ClusterCellSize) / ClusterCellSize);
        int maxCellX = (int)Math.Ceiling((halfWidth + ClusterCellSize) / ClusterCellSize);
        int minCellY = (int)Math.Floor((-halfHeight - ClusterCellSize) / ClusterCellSize);
        int maxCellY = (int)Math.Ceiling((halfHeight + ClusterCellSize) / ClusterCellSize);
        for (int cellY = minCellY; cellY <= maxCellY; cellY++)
        {
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                if (UnitFloat(HashCell(cellX, cellY, 20)) <= ClusterDensity)
                {
                    // The cluster centre lies between 18% and 82% across its cell. Clusters
                    // centred up to 80 px outside the sheet are kept so their outer stars can
                    // still fall inside it.
                    float originX = (float)(
                        (cellX + 0.18f + 0.64f * UnitFloat(HashCell(cellX, cellY, 21))) * ClusterCellSize);
                    float originY = (float)(
                        (cellY + 0.18f + 0.64f * UnitFloat(HashCell(cellX, cellY, 22))) * ClusterCellSize);
                    if (originX >= -halfWidth - 80.0 && originY >= -halfHeight - 80.0
                        && originX < halfWidth + 80.0 && originY < halfHeight + 80.0)
                    {
                        // Each cluster gets a radius of 26–66 px, an axis ratio of 0.66–0.94 and a
                        // random tilt. It also gets one of three colour bands and 12–26 stars.
                        float radius = 26.0f + 40.0f * UnitFloat(HashCell(cellX, cellY, 23));
                        float flattening = 0.66f + 0.28f * UnitFloat(HashCell(cellX, cellY, 24));
                        float angle = 2.0f * Mathf.Pi * UnitFloat(HashCell(cellX, cellY, 25));
                        int colourMode = (int)(HashCell(cellX, cellY, 26) % 3);
                        int starCount = 12 + (int)(HashCell(cellX, cellY, 27) % 15);
                        float cos = Mathf.Cos(angle);
                        float sin = Mathf.Sin(angle);
                        for (int i = 0; i < starCount; i++)
                        {
                            // Pow concentrates the samples into a dense nucleus
                            // while keeping a looser rim.
                            float radial = UnitFloat(HashClusterStar(cellX, cellY, i, 0));
                            float radiusSample = radius * Mathf.Pow(radial, 1.65f);
                            float starAngle = 2.0f * Mathf.Pi * UnitFloat(HashClusterStar(cellX, cellY, i, 1));
                            float localX = Mathf.Cos(starAngle) * radiusSample;
                            // The sample is squashed along the local y axis, then rotated by the
                            // cluster angle, giving an ellipse around the origin.
                            float localY = Mathf.Sin(starAngle) * radiusSample * flattening;
                            float x = originX + localX * cos - localY * sin;
                            float y = originY + localX * sin + localY * cos;
                            float tighten = UnitFloat(HashClusterStar(cellX, cellY, i, 2));
                            // The base magnitude runs from 1 to nearly 7. Subtracting up to
                            // DiffractionMagnitude at the centre means cluster stars are never
                            // brighter than about 0.65. They therefore stay above the spike
                            // threshold and always use the plain atlas row.
                            double magnitude = 1.0 + 6.0 * Math.Pow(tighten, 0.58);
                            magnitude -= DiffractionMagnitude * (1.0f - radiusSample / radius);
                            float temperatureRank = UnitFloat(HashClusterStar(cellX, cellY, i, 3));
                            double kelvin;
                            // Mode 0 gives hot blue-white clusters, mode 1 mid-range ones, and the
                            // default gives cool yellow-red ones. Within each band the rank sets
                            // the temperature linearly.
                            switch (colourMode)
                            {
                                case 0:
                                    kelvin = Lerp(7500.0, 20000.0, temperatureRank);
                                    break;
                                case 1:
                                    kelvin = Lerp(4800.0, 11000.0, temperatureRank);
                                    break;
                                default:
                                    kelvin = Lerp(2900.0, 6200.0, temperatureRank);
                                    break;
                            }

                            var tint = VisibleStarColor(kelvin, magnitude);
                            AppendStar(
                                vertices,
                                uvs,
                                colors,
                                indices,
                                x,
                                y,
                                tint,
                                DisplayIntensity(magnitude),
                                magnitude);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Emits one quad per star as two triangles sharing its first and third corners. The white
    /// atlas kernel is modulated by the vertex colour: RGB carries the tint and alpha carries the
    /// intensity.
    /// </summary>
    private static void AppendStar(
        System.Collections.Generic.List<Vector2> vertices,
        System.Collections.Generic.List<Vector2> uvs,
        System.Collections.Generic.List<GodotColor> colors,
        System.Collections.Generic.List<int> indices,
        float centreX,
        float centreY,
        GodotColor tint,
        float intensity,
        double magnitude)
    {
        // Quantise prominence into one of the atlas bins; stars at or brighter
        // than the diffraction magnitude use the spiked row.
        int prominenceBin = Mathf.Clamp(
            Mathf.RoundToInt(StarProminence(magnitude) * (KernelBinCount - 1)),
            0,
            KernelBinCount - 1);
        bool diffraction = magnitude <= DiffractionMagnitude;
        int diffractionRow = diffraction ? 1 : 0;
        // The quad size comes from the bin's representative magnitude, not the star's own. Stars
        // in one bin therefore share a size and differ only in colour and alpha.
        double binMagnitude = MagnitudeForProminence(prominenceBin / (float)(KernelBinCount - 1));
        float halfSize = KernelHalfSize(
            prominenceBin / (float)(KernelBinCount - 1),
            diffraction,
            binMagnitude);
        int vertexIndex = vertices.Count;
        vertices.Add(new Vector2(centreX - halfSize, centreY - halfSize));
        vertices.Add(new Vector2(centreX + halfSize, centreY - halfSize));
        vertices.Add(new Vector2(centreX + halfSize, centreY + halfSize));
        vertices.Add(new Vector2(centreX - halfSize, centreY + halfSize));

        const int atlasWidth = KernelBinCount * KernelTileSize;
        const int atlasHeight = KernelAtlasRows * KernelTileSize;

        // The UV rectangle spans exactly halfSize texels around the tile centre. One texel maps to
        // one sheet pixel, and the quad never reads beyond its 32 px tile because halfSize is at
        // most 12.
        float tileLeft = prominenceBin * KernelTileSize + 16.0f;
        float tileTop = diffractionRow * KernelTileSize + 16.0f;
        float u0 = (tileLeft - halfSize) / atlasWidth;
        float u1 = (tileLeft + halfSize) / atlasWidth;
        float v0 = (tileTop - halfSize) / atlasHeight;
        float v1 = (tileTop + halfSize) / atlasHeight;
        uvs.Add(new Vector2(u0, v0));
        uvs.Add(new Vector2(u1, v0));
        uvs.Add(new Vector2(u1, v1));
        uvs.Add(new Vector2(u0, v1));

        // Every corner gets the same colour, so there is no gradient across the quad.
        var quadColor = new GodotColor(tint.R, tint.G, tint.B, intensity);
        colors.Add(quadColor);
        colors.Add(quadColor);
        colors.Add(quadColor);
        colors.Add(quadColor);

        indices.Add(vertexIndex);
        indices.Add(vertexIndex + 1);
        indices.Add(vertexIndex + 2);
        indices.Add(vertexIndex);
        indices.Add(vertexIndex + 2);
        indices.Add(vertexIndex + 3);
    }

    /// <summary>
    /// Column k is painted for prominence k/7. Row 0 holds plain kernels, and row 1 holds the same
    /// kernels with spikes.
    /// </summary>
    private static Texture2D BuildKernelAtlas()
    {
        var image = Image.CreateEmpty(KernelBinCount * KernelTileSize, KernelAtlasRows * KernelTileSize, false, Image.Format.Rgba8);
        // Transparent white rather than transparent black, so linear filtering at kernel edges
        // blends towards white instead of darkening the rim.
        image.Fill(new GodotColor(1.0f, 1.0f, 1.0f, 0.0f));

        for (int col = 0; col < KernelBinCount; col++)
        {
            float prominence = col / (float)(KernelBinCount - 1);
            double magnitude = MagnitudeForProminence(prominence);
            float originX = col * KernelTileSize + 16.0f;
            for (int row = 0; row < KernelAtlasRows; row++)
            {
                bool diffraction = row == 1;
                float originY = row * KernelTileSize + 16.0f;
                PaintKernel(
                    image,
                    originX,
                    originY,
                    prominence,
                    diffraction ? Math.Min(magnitude, DiffractionMagnitude) : magnitude,
                    diffraction);
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Worked values: magnitude -1 gives 1, 7.1 gives 0, and 3 gives (4.1/8.1)^0.72 ≈ 0.61.
    /// Anything outside the range is clamped first.
    /// </summary>
    private static float StarProminence(double magnitude)
    {
        // Relative point-source prominence in [0, 1], maximal at V = -1 and
        // zero at the faintest catalogue magnitude.
        return Mathf.Pow(
            (float)Math.Clamp((FaintestMagnitude - magnitude) / (FaintestMagnitude + 1.0), 0.0, 1.0),
            0.72f);
    }

    private static double MagnitudeForProminence(float prominence)
    {
        // Inverse of StarProminence, for building the atlas bins.
        double relativeMagnitudes = Math.Pow(Math.Clamp(prominence, 0.0f, 1.0f), 1.0 / 0.72);
        // For example, prominence 1 gives -1, and 6/7 gives about 0.56.
        return FaintestMagnitude - relativeMagnitudes * (FaintestMagnitude + 1.0);
    }

    /// <summary>
    /// Uses the same sigmas and radius rule as PaintKernel, so the quad covers the painted kernel
    /// plus one pixel. Prominence 0 gives a half size of 3, and prominence 1 gives 8. On the spiked
    /// row the spike length of 4–11 px can enlarge it, up to 12.
    /// </summary>
    private static float KernelHalfSize(float prominence, bool diffraction, double magnitude)
    {
        float coreSigma = Mathf.Lerp(0.42f, 0.82f, prominence);
        float haloSigma = Mathf.Lerp(0.78f, 2.35f, prominence);
        int radius = Mathf.CeilToInt(Mathf.Max(coreSigma * 2.8f, haloSigma * (1.8f + prominence)));
        if (diffraction)
        {
            float diffractionStrength = (float)Math.Clamp((DiffractionMagnitude - magnitude) / 1.35, 0.0, 1.0);
            radius = Math.Max(radius, Mathf.RoundToInt(Mathf.Lerp(4.0f, 11.0f, diffractionStrength)));
        }

        return radius + 1.0f;
    }

    // Cumulative star counts grow as 10^(0.34·m). Sampling that count
    // uniformly between magnitude -1 and 7.1 and inverting gives the magnitude.
    private static double SampleMagnitude(float unit)
    {
        // With these bounds, unit 0 gives magnitude -1 and unit 1 gives 7.1. At unit 0.5 the
        // cumulative count is about 129.9, giving magnitude ≈ 6.2. Half the stars are therefore
        // fainter than about 6.2.
        double cumulativeAtBright = Math.Pow(10.0, -0.34); // 10^(0.34·-1)
        double cumulativeAtFaint = Math.Pow(10.0, 2.414); // 10^(0.34·7.1)
        double cumulative = cumulativeAtBright + (cumulativeAtFaint - cumulativeAtBright) * unit;
        return Math.Log10(cumulative) / MagnitudeCountSlope;
    }

    private static float DisplayIntensity(double magnitude)
    {
        // Flux relative to magnitude 1, compressed by a roughly cube-root
        // sensation and held between a display floor and full brightness.
        double relativeFlux = Math.Pow(10.0, -0.4 * (magnitude - 1.0));
        // Example: magnitude 1 gives 0.9, magnitude -1 would give about 1.65 and is clamped to 1,
        // and magnitude 7.1 gives about 0.14.
        return (float)Math.Clamp(
            0.9 * Math.Pow(relativeFlux, 0.33),
            0.105,
            1.0);
    }

    // Piecewise temperature distribution: hot blue stars are rare, cool
    // orange and red stars common.
    private static double SampleTemperatureKelvin(float unit)
    {
        // The bands cover 5%, 11%, 26%, 25%, 22% and 11% of the unit range. Each interpolates
        // linearly inside its own kelvin span. For example, unit 0.5 lies in the fourth band at
        // 0.32 of the way, giving 5320 K.
        if (unit < 0.05f)
        {
            return Lerp(12000.0, 24000.0, unit / 0.05f);
        }

        if (unit < 0.16f)
        {
            return Lerp(8000.0, 12000.0, (unit - 0.05f) / 0.11f);
        }

        if (unit < 0.42f)
        {
            return Lerp(6000.0, 8000.0, (unit - 0.16f) / 0.26f);
        }

        if (unit < 0.67f)
        {
            return Lerp(5000.0, 6000.0, (unit - 0.42f) / 0.25f);
        }

        if (unit < 0.89f)
        {
            return Lerp(3700.0, 5000.0, (unit - 0.67f) / 0.22f);
        }

        return Lerp(2800.0, 3700.0, (unit - 0.89f) / 0.11f);
    }

    private static GodotColor VisibleStarColor(double kelvin, double magnitude)
    {
        // Faint stars stay near white; brighter stars show more of their
        // black-body tint, within fixed bounds.
        var rgb = BlackBodyRgb(kelvin);
        // Example: magnitude 5.8 or fainter gets the 0.04 floor, magnitude 1 gets about 0.71, and
        // -1 or brighter is capped at 0.72.
        float chroma = (float)Math.Clamp((5.8 - magnitude) / 6.8, 0.04, 0.72);
        return new GodotColor(
            Mathf.Lerp(1.0f, rgb.R, chroma),
            Mathf.Lerp(1.0f, rgb.G, chroma),
            Mathf.Lerp(1.0f, rgb.B, chroma),
            1.0f);
    }

    private static GodotColor BlackBodyRgb(double kelvin)
    {
        var (r, g, b) = GarleZa.Core.Maths.BlackBody.Rgb(kelvin);
        return new GodotColor((float)r, (float)g, (float)b, 1f);
    }

    private static void PaintKernel(Image image, float centreX, float centreY, float prominence, double magnitude, bool diffraction)
    {
        // A Gaussian core plus a wider, weaker Gaussian halo; both widen and
        // the halo strengthens with prominence.
        float coreSigma = Mathf.Lerp(0.42f, 0.82f, prominence);
        float haloSigma = Mathf.Lerp(0.78f, 2.35f, prominence);
        float haloStrength = Mathf.Lerp(0.008f, 0.14f, prominence * prominence);
        int radius = Mathf.CeilToInt(Mathf.Max(coreSigma * 2.8f, haloSigma * (1.8f + prominence)));
        int minX = Math.Max(0, Mathf.FloorToInt(centreX) - radius);
        int maxX = Math.Min(image.GetWidth() - 1, Mathf.FloorToInt(centreX) + radius);
        int minY = Math.Max(0, Mathf.FloorToInt(centreY) - radius);
        int maxY = Math.Min(image.GetHeight() - 1, Mathf.FloorToInt(centreY) + radius);
        float coreDivisor = 2.0f * coreSigma * coreSigma;
        float haloDivisor = 2.0f * haloSigma * haloSigma;
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                // Distances are measured to pixel centres. With the kernel centre on a pixel
                // corner at 16.0, the four centre pixels get equal weight.
                float dx = x + 0.5f - centreX;
                float dy = y + 0.5f - centreY;
                float distanceSquared = dx * dx + dy * dy;
                float core = Mathf.Exp(-distanceSquared / coreDivisor);
                float halo = Mathf.Exp(-distanceSquared / haloDivisor) * haloStrength;
                float alpha = Mathf.Clamp(core + halo, 0.0f, 1.0f);
                // Contributions below one 8-bit step are skipped because they would not change the
                // stored pixel.
                if (alpha >= (1.0f / 255.0f))
                {
                    BlendPixel(image, x, y, GodotColor.Color8(255, 255, 255, 255), alpha);
                }
            }
        }

        if (diffraction)
        {
            PaintDiffractionSpikes(image, centreX, centreY, GodotColor.Color8(255, 255, 255, 255), 1.0f, magnitude);
        }
    }

    private static void PaintDiffractionSpikes(Image image, float centreX, float centreY, GodotColor tint, float intensity, double magnitude)
    {
        // Strength is 0 at DiffractionMagnitude and 1 at magnitude -1 or brighter. Spike length
        // therefore runs from 4 to 11 px.
        float diffractionStrength = (float)Math.Clamp((DiffractionMagnitude - magnitude) / 1.35, 0.0, 1.0);
        int radius = Mathf.RoundToInt(Mathf.Lerp(4.0f, 11.0f, diffractionStrength));
        int centreXi = Mathf.FloorToInt(centreX);
        int centreYi = Mathf.FloorToInt(centreY);
        for (int step = 1; step <= radius; step++)
        {
            float normalizedRadius = step / (float)radius;
            // Cap spike contrast; spikes fade quadratically towards their tips.
            float alpha = intensity
                * Mathf.Lerp(ClusterDensity, 0.28f, diffractionStrength)
                * (1.0f - normalizedRadius) * (1.0f - normalizedRadius);
            if (alpha >= (1.0f / 255.0f))
            {
                // One pixel per step along each of the four axis directions from the centre pixel.
                BlendPixelIfInside(image, centreXi - step, centreYi, tint, alpha);
                BlendPixelIfInside(image, centreXi + step, centreYi, tint, alpha);
                BlendPixelIfInside(image, centreXi, centreYi - step, tint, alpha);
                BlendPixelIfInside(image, centreXi, centreYi + step, tint, alpha);
            }
        }
    }

    private static void BlendPixelIfInside(Image image, int x, int y, GodotColor tint, float alpha)
    {
        if (x < 0 || y < 0 || x >= image.GetWidth() || y >= image.GetHeight())
        {
            return;
        }

        BlendPixel(image, x, y, tint, alpha);
    }

    private static void BlendPixel(Image image, int x, int y, GodotColor source, float sourceAlpha)
    {
        // Porter–Duff "over" on straight-alpha pixels.
        var destination = image.GetPixel(x, y);
        // Straight-alpha "over": the output alpha is sa + da·(1−sa). The colour is the
        // alpha-weighted mix divided back by that alpha, so the zero check avoids dividing by
        // zero. With white over the white-filled atlas the colour stays white and only alpha
        // accumulates.
        float alpha = sourceAlpha + destination.A * (1.0f - sourceAlpha);
        if (alpha <= 0.0f)
        {
            return;
        }

        float destinationPremultiplied = destination.A * (1.0f - sourceAlpha);
        image.SetPixel(x, y, new GodotColor(
            (source.R * sourceAlpha + destination.R * destinationPremultiplied) / alpha,
            (source.G * sourceAlpha + destination.G * destinationPremultiplied) / alpha,
            (source.B * sourceAlpha + destination.B * destinationPremultiplied) / alpha,
            alpha));
    }

    /// <summary>
    /// Unclamped: amounts outside [0, 1] extrapolate.
    /// </summary>
    private static double Lerp(double from, double to, double amount) => from + (to - from) * amount;

    /// <summary>
    /// The top 24 bits are scaled by 2⁻²⁴, giving a value in [0, 1) that never reaches 1.
    /// </summary>
    private static float UnitFloat(uint hash)
    {
        // 24 bits sit inside a float's exact range.
        return (hash >> 8) * (1.0f / 16777216.0f);
    }

    private static uint HashClusterStar(int clusterX, int clusterY, int starIndex, uint stream)
    {
        // Each cluster star gets its own lattice point derived from the parent
        // cell and its index, on streams apart from the ordinary grid's.
        return HashCell(clusterX * 73 + starIndex * 1009, clusterY * 97 - starIndex * 313, 40 + stream);
    }

    private static uint HashCell(int x, int y, uint stream)
    {
        // Mix the lattice point, the seed and a property stream, then
        // avalanche with a 32-bit xorshift-multiply finalizer.
        unchecked
        {
            // Negative coordinates wrap when cast to uint, and unchecked lets the multiplications
            // wrap modulo 2³². Scaling the stream by 0x9E3779B9 keeps nearby stream numbers far
            // apart before mixing.
            uint h = ((uint)x * 0x8DA6B343) ^ ((uint)y * 0xD8163841)
                                        ^ (StarfieldSeed + stream * 0x9E3779B9);
            h = (h ^ (h >> 16)) * 0x7FEB352D;
            h = (h ^ (h >> 15)) * 0x846CA68B;
            return h ^ (h >> 16);
        }
    }
}
