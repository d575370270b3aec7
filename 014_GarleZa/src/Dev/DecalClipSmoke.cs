/*
 * Runs two decal-clipping checks in a headless Godot session with RF_DATA_ROOT set, and otherwise
 * quits with code 2. Both checks use truss parts that tile. One fires random box queries at a
 * tiled truss's hole and region grids and compares the answers with a brute-force overlap test.
 * The other times the part-shape clip on trusses of two lengths and compares the cost per drawn
 * triangle. Any failed Require throws into the single catch in _Ready, which prints the false pass
 * marker and exits with 1; success prints true and exits with 0.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.Dev;

/// <summary>
/// Proves the part-shape decal clip stays linear in parts that tile.
/// Run inside the headless engine: Godot.exe --headless -- --decal-clip-smoke.
/// </summary>
public partial class DecalClipSmoke : Node
{
    public static bool Requested
        => Array.IndexOf(OS.GetCmdlineUserArgs(), "--decal-clip-smoke") >= 0;

    private const double MaxPerTriangleCostRatio = 5.0;

    public override void _Ready()
    {
        // Both a headless display server and a data root are required; the quit code 2 keeps this
        // apart from a failed check, which uses 1.
        if (DisplayServer.GetName() != "headless" || string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")))
        {
            GetTree().Quit(2);
            return;
        }

        int code = 0;
        try
        {
            // An opaque white 8x8 image, sent as base64 PNG, serves as the decal artwork, so the
            // timing depends on the clip and not on the image content.
            using var image = Image.CreateEmpty(8, 8, false, Image.Format.Rgba8);
            image.Fill(Colors.White);
            string png = Convert.ToBase64String(image.SavePngToBuffer());

            CheckGridsCoverExactTest();
            CheckClipCostStaysLinear(png);

            GD.Print("DECAL_CLIP_SMOKE_PASS true");
        }
        catch (Exception ex)
        {
            GD.PrintErr(ex);
            GD.Print("DECAL_CLIP_SMOKE_PASS false");
            code = 1;
        }
        GetTree().Quit(code);
    }

    /// <summary>
    /// Resolves a truss whose real width equals its preset width and whose height may differ from
    /// its preset height. A null from the catalog becomes an exception.
    /// </summary>
    private static PartDef Truss(double presetWidth, double presetHeight, double height)
    {
        var def = PartCatalog.Resolve(new GridPart
        {
            CatalogId = "truss",
            WidthMetres = presetWidth,
            HeightMetres = height,
            PresetWidthMetres = presetWidth,
            PresetHeightMetres = presetHeight,
        });
        return def ?? throw new InvalidOperationException("Truss did not resolve.");
    }

    private static void CheckGridsCoverExactTest()
    {
        // One- and sixteen-tile rows: the grid must keep at least every entry
        // the exhaustive test kept, ascending, for any offset or size of query.
        var small = PartAlphaSilhouettes.Instance.TryGetMask(Truss(0.4, 0.4, 0.2))
            ?? throw new InvalidOperationException("Truss outline missing.");
        var mask = PartAlphaSilhouettes.Instance.TryGetMask(Truss(6.4, 0.4, 3.2))
            ?? throw new InvalidOperationException("Truss outline missing.");
        // A 6.4 x 3.2 truss built from 0.4 presets must have at least 1000 holes; a smaller count
        // means the outline did not tile and the grid check would prove little.
        Require(mask.Holes.Length >= 1000, $"Expected a tiled truss, got {mask.Holes.Length} holes.");
        // A fixed seed makes every run issue the same 4000 queries per layer, so any failure can
        // be repeated.
        var rng = new Random(7);
        // Query takes this buffer by ref, so the grid may hand back a different array; only the
        // first count entries are read.
        int[] indices = new int[16];
        var seen = new HashSet<int>();
        foreach (var layer in new[]
        {
            (Bounds: mask.HoleBounds, Grid: mask.HoleGrid, Name: "hole"),
            (Bounds: mask.RegionBounds, Grid: mask.RegionGrid, Name: "region"),
        })
        {
            var (bounds, grid, name) = layer;
            for (int trial = 0; trial < 4000; trial++)
            {
                // Queries at, inside, bigger than and far from the mask.
                var center = new Vector2((float)(rng.NextDouble() * 8 - 4), (float)(rng.NextDouble() * 4 - 2));
                // Multiplying two uniform draws skews half-extents toward small boxes while still
                // allowing some up to 2 wide and 1 tall. Centres fall in [-4,4) by [-2,2).
                var half = new Vector2(
                    (float)(rng.NextDouble() * rng.NextDouble() * 2),
                    (float)(rng.NextDouble() * rng.NextDouble()));
                var min = center - half;
                var max = center + half;
                int count = grid.Query(min, max, ref indices);
                seen.Clear();
                for (int i = 0; i < count; i++)
                {
                    Require(i == 0 || indices[i] > indices[i - 1], $"{name} grid result not ascending.");
                    seen.Add(indices[i]);
                }
                for (int i = 0; i < bounds.Length; i++)
                {
                    // The comparisons are strict, so a box that only touches an entry's edge does
                    // not count as overlapping, and the grid may leave that entry out.
                    bool overlaps = max.X > bounds[i].Position.X && min.X < bounds[i].End.X
                        && max.Y > bounds[i].Position.Y && min.Y < bounds[i].End.Y;
                    Require(!overlaps || seen.Contains(i), $"{name} grid dropped entry {i} for query {min}..{max}.");
                }
            }
        }
        GD.Print($"DECAL_CLIP_GRID_PASS holes={mask.Holes.Length} regions={mask.Regions.Length}");
    }

    private void CheckClipCostStaysLinear(string png)
    {
        // _Draw commands are recorded into a RenderingServer command list and
        // no viewport renders, so time the clip itself.
        using var canvas = new Node2D();
        AddChild(canvas);
        // Heights of 1.6 and 25.6 give a 16x longer truss at the same width. The canvas is
        // attached to the tree only while the clips run and is removed before disposal.
        double short_ms = ClipMilliseconds(canvas, png, Truss(6.4, 0.4, 1.6), out int shortTris);
        double long_ms = ClipMilliseconds(canvas, png, Truss(6.4, 0.4, 25.6), out int longTris);
        RemoveChild(canvas);
        Require(shortTris > 0 && longTris > 0, "Clipped truss decal drew nothing.");

        // The short time is floored at 0.05 ms so a near-zero measurement cannot blow up the
        // ratio. For example, 2 ms over 1000 triangles against 40 ms over 16000 gives 0.0025 /
        // 0.002 = 1.25, which is under 5 and passes.
        double perTriangleRatio = (long_ms / longTris) / (Math.Max(short_ms, 0.05) / shortTris);
        GD.Print($"DECAL_CLIP_COST short={short_ms:F1}ms long={long_ms:F1}ms "
            + $"perTriangleRatio={perTriangleRatio:F2} tris={shortTris}/{longTris}");
        Require(perTriangleRatio < MaxPerTriangleCostRatio,
            $"Decal clip cost per triangle grew {perTriangleRatio:F1}x for 16x the truss length.");
    }

    private static double ClipMilliseconds(Node2D canvas, string png, PartDef def, out int triangles)
    {
        // Covers the part with one cell to spare on each side.
        int widthCells = (int)Math.Round(def.Width / 0.2);
        int heightCells = (int)Math.Round(def.Height / 0.2);
        double best = double.MaxValue;
        triangles = 0;
        // The fastest of five runs is kept to damp timer noise. Each run moves the decal one cell
        // further down through LocalY.
        for (int trial = 0; trial < 5; trial++)
        {
            var decal = new global::GarleZa.Core.Rocket.Decal.PartDecal
            {
                AssetId = "custom_draw",
                CustomPngBase64 = png,
                LocalX = -1,
                LocalY = -1 - trial,
                WidthCells = widthCells + 2,
                HeightCells = heightCells + 2,
                ClipToPartShape = true,
            };
            var watch = System.Diagnostics.Stopwatch.StartNew();
            IReadOnlyList<DecalDraw.CapturedMesh> meshes = DecalDraw.CaptureGeometry(() =>
                DecalDraw.DrawPartDecal(canvas, decal, def, true, def.Width, def.Height,
                    Transform2D.Identity, 1f, null, null, null));
            watch.Stop();
            best = Math.Min(best, watch.Elapsed.TotalMilliseconds);
            // The count is reset on each trial, so the triangles reported are those from the last
            // run, at three indices per triangle.
            triangles = 0;
            foreach (var mesh in meshes)
            {
                triangles += mesh.Indices.Length / 3;
            }
        }
        return best;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
