/*
 * Each test builds paint operations, replays them on a blank canvas through the Session and Run
 * helpers, and reads single pixels back to see what each operation changed and what it left alone.
 * Coordinates are in cells of 128 pixels, and the asserts show that a cell's y grows upward: a
 * stroke at y = -0.5 lands on pixel row 64. Two tests go further, one through the recipe encoder
 * and back, one through the undo history directly.
 */
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Tests.Core;

/// <summary>Painting a decal and getting the picture back from its recipe, as the builder's paint tool does.</summary>
public class DecalPaintTests
{
    /// <summary>
    /// ARGB words: Blue reads back as (0x20, 0x50, 0xE0, 255).
    /// </summary>
    private const uint Blue = 0xFF2050E0, Red = 0xFFE04040, Green = 0xFF20C040;

    /// <summary>
    /// Runs along row 64 from x = 0.5·128 = 64 to 3.5·128 = 448. The asserts show it is thinner
    /// than 44 pixels each side, since rows 20 and 110 stay clear.
    /// </summary>
    private static readonly PaintOp Stroke = new()
    {
        Kind = PaintOpKind.Whole, Brush = StockBrushes.HardRound, Argb = Blue,
        Points = [new(0.5, -0.5, 1, 0), new(3.5, -0.5, 1, 100)],
    };

    /// <summary>
    /// The seed's rect spans x 0..511 and y 200..299, so (511, 299) turns red while (512, 250),
    /// (100, 199) and (100, 300) stay clear.
    /// </summary>
    private static readonly PaintOp Fill = new()
    {
        Kind = PaintOpKind.Fill, Argb = Red, Tolerance = 0.1,
        Seeds = [new FillSeed(100, 250, new PixelRect(0, 200, 512, 100))],
    };

    private static PaintSession Session(params PaintOp[] ops) =>
        new() { Start = PaintStartKind.Blank, PixelsPerCell = 128, Ops = ops, Commit = null };

    /// <summary>
    /// StartCanvas gets null for its second argument here.
    /// </summary>
    private static PaintCanvas Run(PaintSession session) =>
        PaintReplay.RunOps(PaintReplay.StartCanvas(session, null)!, session.Ops)!;

    private static (byte R, byte G, byte B, byte A) Pixel(PaintCanvas canvas, int x, int y)
    {
        canvas.TryGetPixel(x, y, out var r, out var g, out var b, out var a);
        return (r, g, b, a);
    }

    [Fact]
    public void StrokeAndFillChangeTheirPixelsAndKeepTheRest()
    {
        var canvas = Run(Session(Stroke, Fill));
        Assert.Equal((0x20, 0x50, 0xE0, 255), Pixel(canvas, 256, 64));
        Assert.Equal(255, Pixel(canvas, 64, 64).A);
        Assert.Equal((0xE0, 0x40, 0x40, 255), Pixel(canvas, 100, 250));
        Assert.Equal((0xE0, 0x40, 0x40, 255), Pixel(canvas, 511, 299));
        foreach (var (x, y) in new[] { (256, 20), (256, 110), (10, 64), (100, 199), (100, 300), (512, 250) })
            Assert.Equal(0, Pixel(canvas, x, y).A);
    }

    [Fact]
    public void FillInsideAStrokeRecoloursOnlyTheStroke()
    {
        // Seeded on the blue line with a rect covering everything. The asserts show the fill
        // spreads only through pixels like the seed's, leaving the red band and the clear gap at
        // row 150 untouched.
        var recolour = new PaintOp
        {
            Kind = PaintOpKind.Fill, Argb = Green, Tolerance = 0.05,
            Seeds = [new FillSeed(256, 64, new PixelRect(0, 0, 1024, 1024))],
        };
        var canvas = Run(Session(Stroke, Fill, recolour));
        Assert.Equal((0x20, 0xC0, 0x40, 255), Pixel(canvas, 256, 64));
        Assert.Equal((0xE0, 0x40, 0x40, 255), Pixel(canvas, 100, 250));
        Assert.Equal(0, Pixel(canvas, 256, 150).A);
    }

    [Fact]
    public void RecipeRoundTripGivesTheSamePicture()
    {
        // A commit is set here so it goes through the codec too.
        var session = Session(Stroke, Fill) with { Commit = new PaintCommit { Area = new PixelRect(0, 0, 512, 320), MaxEdge = 512 } };
        var decoded = PaintRecipeCodec.TryDecode(PaintRecipeCodec.Encode(new PaintRecipe([session])));
        Assert.NotNull(decoded);
        var direct = Run(session);
        var replayed = Run(decoded.Sessions.Single());
        // Every seventh pixel of the 512 × 320 area must match between the direct and the decoded
        // run.
        for (var x = 0; x < 512; x += 7)
            for (var y = 0; y < 320; y += 7)
                Assert.Equal(Pixel(direct, x, y), Pixel(replayed, x, y));
    }

    /// <summary>A green stroke down across the blue line and the blank canvas under it, in each blend the paint
    /// tool offers: locked, it recolours only what is painted; behind, it shows only where the canvas is clear;
    /// erasing, it clears the line where it passes and nowhere else.</summary>
    [Fact]
    public void BlendModesFollowTheirRules()
    {
        // Runs down x = 2·128 = 256 from row 25.6 to row 192, crossing the blue line at row 64 and
        // the blank canvas at row 150.
        PaintCanvas Across(PaintBlend blend) => Run(Session(Stroke, new PaintOp
        {
            Kind = PaintOpKind.Whole, Brush = StockBrushes.HardRound, Argb = Green, Blend = blend,
            Points = [new(2, -0.2, 1, 0), new(2, -1.5, 1, 100)],
        }));

        var locked = Across(PaintBlend.AlphaLock);
        Assert.Equal((0x20, 0xC0, 0x40, 255), Pixel(locked, 256, 64));
        Assert.Equal(0, Pixel(locked, 256, 150).A);
        var behind = Across(PaintBlend.Behind);
        Assert.Equal((0x20, 0x50, 0xE0, 255), Pixel(behind, 256, 64));
        Assert.Equal((0x20, 0xC0, 0x40, 255), Pixel(behind, 256, 150));
        // Column 160 is 96 pixels from the green stroke, outside its brush, so the blue there must
        // survive.
        var erased = Across(PaintBlend.Erase);
        Assert.Equal(0, Pixel(erased, 256, 64).A);
        Assert.Equal((0x20, 0x50, 0xE0, 255), Pixel(erased, 160, 64));
    }

    /// <summary>A stroke whose undo step outgrew the budget is cancelled: the steps painted before it stay undoable.</summary>
    [Fact]
    public void CancelledOversizedStepKeepsTheEarlierUndo()
    {
        var canvas = new PaintCanvas(128);
        var history = new PaintHistory(0);
        var first = canvas.GetOrCreateTile(0, 0);
        history.Begin();
        history.RecordBefore(first);
        // This first step changes tile (0, 0) and must commit.
        first.Pixels[3] = 255;
        Assert.True(history.Commit());

        // A fixed seed gives the same noise each run.
        var noise = new Random(7);
        history.Begin();
        for (var x = 1; x <= 2; x++)
        {
            var tile = canvas.GetOrCreateTile(x, 0);
            noise.NextBytes(tile.Pixels);
            history.RecordBefore(tile);
        }
        // The open step is cancelled before Commit, and the earlier step must still be undoable.
        history.CancelOpen();
        history.Commit();
        Assert.True(history.CanUndo);
    }
}
