/*
 * Bakes a wrapping 512×512 byte tile of gradient noise once, at type initialization, and serves
 * bilinear samples from it. Bake evaluates quintic-faded gradient noise at each texel centre,
 * scales by the largest magnitude seen and quantizes to bytes. Decoded caches the byte-to-[-1, 1]
 * mapping, so Sample does only table lookups and blends. MaxStepPerTexel is measured lazily from
 * the same bytes and bounds how much Sample can change per texel of movement.
 */
namespace GarleZa.Core.Bodies;

// Deterministic tangent detail for terrain. Repeated calls return identical
// normalized values. The tile has 512 texels across 64 quintic lattice
// intervals, with eight samples per interval, and wraps at its edges.
public static class CoastDetailNoise
{
    public const int Size = 512;
    public const int Cells = 64;
    public const int TexelsPerCell = 8;
    public const int Mask = Size - 1;
    private const uint TileSeed = 0x0C0A57U;

    /// <summary>
    /// Twelve integer gradient directions, each of length 5 (for example 3, 4), picked per lattice
    /// corner by hash; the X and Y tables are indexed together.
    /// </summary>
    private static readonly int[] GradientX =
        { 5, -5, 0, 0, 3, -3, 3, -3, 4, -4, 4, -4 };
    private static readonly int[] GradientY =
        { 0, 0, 5, -5, 4, 4, -4, -4, 3, 3, -3, -3 };
    /// <summary>
    /// Static initializers run in textual order, so both gradient tables are filled before Bake
    /// reads them through Corner.
    /// </summary>
    private static readonly byte[] Tile = Bake();
    private static readonly double[] Decoded = DecodeTable();

    public static byte[] R8 => Tile;
    /// <summary>
    /// Maps byte 0 to -1 and byte 255 to +1; no byte decodes to exactly zero, the nearest being 127
    /// and 128 at about ±0.0039.
    /// </summary>
    public static double Decode(byte value) => (value - 127.5) / 127.5;

    private static double[] DecodeTable()
    {
        var values = new double[256];
        for (int i = 0; i < values.Length; i++) values[i] = Decode((byte)i);
        return values;
    }

    private static readonly System.Lazy<double> Slope =
        new(MeasureSlope);

    public static double MaxStepPerTexel => Slope.Value;

    internal static uint Hash(uint x, uint y, uint seed)
    {
        uint h = x * 0x8DA6B343u ^ y * 0xD8163841u ^ seed * 0x9E3779B1u;
        h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
        h = (h ^ (h >> 12)) * 0x297A2D39u;
        return h ^ (h >> 15);
    }

    private static byte[] Bake()
    {
        var raw = new double[Size * Size];
        double peak = 0;
        for (int row = 0; row < Size; row++)
        {
            for (int column = 0; column < Size; column++)
            {
                int cx = column / TexelsPerCell;
                int cy = row / TexelsPerCell;
                // Samples sit at texel centres inside a cell: column 3 gives dx = 3.5 / 8 =
                // 0.4375.
                double dx = (column % TexelsPerCell + 0.5) / TexelsPerCell;
                double dy = (row % TexelsPerCell + 0.5) / TexelsPerCell;
                double top = Corner(cx, cy, dx, dy);
                // At column 511, cx is 63 and cx + 1 is 64, which Corner masks to 0, so the right
                // edge blends into the left one.
                double topRight = Corner(cx + 1, cy, dx - 1, dy);
                double bottom = Corner(cx, cy + 1, dx, dy - 1);
                double bottomRight = Corner(cx + 1, cy + 1, dx - 1, dy - 1);
                double u = Fade(dx), v = Fade(dy);
                double value = top + (topRight - top) * u
                    + (bottom + (bottomRight - bottom) * u
                        - (top + (topRight - top) * u)) * v;
                raw[row * Size + column] = value;
                peak = System.Math.Max(peak, System.Math.Abs(value));
            }
        }

        var bytes = new byte[Size * Size];
        // Dividing by the peak stretches the output so the largest magnitude reaches 0 or 255; the
        // clamp keeps rounding inside the byte range.
        for (int i = 0; i < raw.Length; i++)
            bytes[i] = (byte)System.Math.Clamp(System.Math.Round(
                127.5 + raw[i] / peak * 127.5,
                System.MidpointRounding.ToEven), 0, 255);

        return bytes;
    }

    private static double Corner(int cx, int cy, double dx, double dy)
    {
        // Subtraction binds tighter than &, so this is cx & 63, repeating the lattice every 64
        // cells.
        int gradient = (int)(Hash((uint)(cx & Cells - 1),
            (uint)(cy & Cells - 1), TileSeed) % (uint)GradientX.Length);
        return GradientX[gradient] * dx + GradientY[gradient] * dy;
    }

    /// <summary>
    /// Quintic 6t^5 - 15t^4 + 10t^3, whose first and second derivatives are zero at 0 and 1.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

    /// <summary>
    /// Largest byte difference between horizontal or vertical neighbours, wrapping at the edges, in
    /// decoded units; because Sample blends linearly along each axis, its change per texel cannot
    /// exceed this.
    /// </summary>
    private static double MeasureSlope()
    {
        var tile = R8;
        int maximum = 0;
        for (int row = 0; row < Size; row++)
            for (int column = 0; column < Size; column++)
            {
                byte value = tile[row * Size + column];
                maximum = System.Math.Max(maximum,
                    System.Math.Abs(value - tile[row * Size + (column + 1 & Mask)]));
                maximum = System.Math.Max(maximum,
                    System.Math.Abs(value - tile[(row + 1 & Mask) * Size + column]));
            }
        return maximum / 127.5;
    }

    public static double Sample(double x, double y)
    {
        var tile = Tile;
        var decoded = Decoded;
        // Shifts coordinates so that texel centres fall on whole numbers: x = 0.5 reads texel 0
        // with u = 0.
        x -= .5;
        y -= .5;
        double xFloor = System.Math.Floor(x), yFloor = System.Math.Floor(y);
        double u = x - xFloor, v = y - yFloor;
        // Masking wraps negative coordinates: x = -0.25 becomes -0.75, whose floor -1 masks to
        // 511, with u = 0.25.
        int x0 = (int)(long)xFloor & Mask, y0 = (int)(long)yFloor & Mask;
        int x1 = x0 + 1 & Mask, y1 = y0 + 1 & Mask;
        double a = decoded[tile[y0 * Size + x0]];
        double b = decoded[tile[y0 * Size + x1]];
        double c = decoded[tile[y1 * Size + x0]];
        double d = decoded[tile[y1 * Size + x1]];
        double top = a + (b - a) * u, bottom = c + (d - c) * u;
        return top + (bottom - top) * v;
    }
}
